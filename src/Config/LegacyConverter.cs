/*
 * Translates a flat legacy settings dictionary, keyed by old setting names and holding boxed typed
 * values, into a new dictionary keyed by the current setting names. Convert goes through each HUD
 * element in turn. For each one it reads the input through the private Ctx helper and writes
 * output keys: it copies values unchanged, renames them, or derives new ones such as on/off flags
 * and positions relative to the bar. Helpers such as Text, Look, Icons, PlaceText, PlaceSide,
 * Ailments and Symbol each expand one key prefix into a fixed family of output keys. Some later
 * steps read keys that earlier steps wrote to the output, so the order of calls inside Convert
 * matters.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace HPBarheim.Config;

/// <summary>
/// Holds a value type, its default as text, and the name of the section it belongs to; all three
/// are fixed at construction.
/// </summary>
internal sealed class LegacyEntry
{
    public readonly Type Type;
    public readonly string Default;
    public readonly string Section;
    public LegacyEntry(Type type, string def, string section)
    {
        Type = type;
        Default = def;
        Section = section;
    }
}

/// Maps a flat legacy settings snapshot (key -> typed object) onto the current key set.
internal static class LegacyConverter
{
    /// <summary>
    /// Fallback colours, used when a family passes no key name for its shadow, glow, gradient,
    /// outline or bar shadow colour.
    /// </summary>
    private static readonly Color TextShadowColor = new(0f, 0f, 0f, 0.8f);
    private static readonly Color TextGlowColor = new(1f, 1f, 1f, 0.6f);
    private static readonly Color GradientA = new(1f, 0.95f, 0.6f, 1f);
    private static readonly Color GradientB = new(1f, 0.45f, 0.2f, 1f);
    private static readonly Color Black = new(0f, 0f, 0f, 1f);
    private static readonly Color BarShadowColor = new(0f, 0f, 0f, 0.6f);

    /// <summary>
    /// Widths and distances written for text outline, shadow and glow when the legacy size is zero
    /// or missing; in that case the matching enable flag is written as false.
    /// </summary>
    private const float TextOutlineOff = 0.3f;
    private const float TextShadowOff = 0.3f;
    private const float TextGlowOff = 0.3f;
    private const float TextShadowSoftness = 0.25f;

    /// <summary>
    /// Builds and returns a new dictionary; the legacy dictionary is only read. A key absent from
    /// the legacy input is either skipped (Copy) or filled with a default (Set), so the result can
    /// lack keys that the input lacked.
    /// </summary>
    public static Dictionary<string, object> Convert(Dictionary<string, object> legacy)
    {
        // The capacity of 512 only pre-sizes the output; Set and Copy still add keys beyond it.
        var x = new Ctx { In = legacy, Out = new Dictionary<string, object>(512) };

        // The legacy health bar offset and size act as the reference frame. Enemy text, icons and
        // symbols are re-expressed relative to this point, and the bar height decides whether an
        // element sits above, below or inside the bar.
        var anchorX = x.F("HealthBarOffsetX");
        var anchorY = x.F("HealthBarOffsetY");
        var barW = x.F("HealthBarWidth");
        var barH = x.F("HealthBarHeight");

        // ---------------- Health bar ----------------
        foreach (var k in new[] { "EnableHealthBar", "HealthBarWidth", "HealthBarHeight",
                                  "HealthBarOffsetX", "HealthBarOffsetY",
                                  "HealthBarHostileColor", "HealthBarNeutralColor", "HealthBarFriendlyColor" })
            x.Copy(k);
        // Two-argument Copy renames an old phantom or low-health key to its HealthBar-prefixed
        // name, keeping the value unchanged.
        x.Copy("EnablePhantomBar", "HealthBarPhantom");
        x.Copy("PhantomBarColor", "HealthBarPhantomColor");
        x.Copy("PhantomDelay", "HealthBarPhantomDelay");
        x.Copy("PhantomSpeed", "HealthBarPhantomSpeed");
        x.Copy("LowHealthPulse", "HealthBarLowHealthPulse");
        x.Copy("LowHealthThreshold", "HealthBarLowHealthThreshold");
        x.Copy("LowHealthColor", "HealthBarLowHealthColor");
        // Health bar styling keeps its old prefix. Gradient end colour and glow toggle are absent,
        // so glow is on only when the legacy glow size is above zero, with 10 as the stored size
        // otherwise.
        Look(x, "HealthBar", "HealthBar",
             "HealthBarBorderThickness", "HealthBarBorderColor",
             "HealthBarUseGradient", "HealthBarGradientStartColor", null, 10f,
             hpBlocks: true, shadowExisted: true);

        // ---------------- Enemy name ----------------
        x.Copy("EnableEnemyName");
        x.Copy("EnemyNameWrap");
        x.Copy("EnemyNameWrapExtraWidth");
        // The font size is read as an int and widened to float; a legacy size stored as another
        // type yields 0 and shifts the computed distance.
        PlaceText(x, "EnemyName", "EnemyNameAlignment", "EnemyNameOffsetX", "EnemyNameOffsetY",
                  x.I("EnemyNameFontSize"), anchorX, anchorY, barH);
        // Enemy name is the only enemy text family that passes gradient, shadow and glow keys;
        // families that pass null get the fixed defaults instead.
        Text(x, "EnemyName", "EnemyNameFont", "EnemyNameFontSize", "EnemyNameFontStyle",
             TextStyle.None, null,
             "EnemyNameColor",
             "EnemyNameUseGradient", "EnemyNameGradientColorA", "EnemyNameGradientColorB", "EnemyNameGradientDirection",
             "EnemyNameOutlineWidth", "EnemyNameOutlineColor", Black,
             "EnemyNameShadowDistance", "EnemyNameShadowColor",
             "EnemyNameGlowSize", "EnemyNameGlowColor");

        // ---------------- Enemy health number ----------------
        foreach (var k in new[] { "EnableHealthText", "ShowCurrentHealth", "ShowMaxHealth", "AbbreviateLargeNumbers" })
            x.Copy(k);
        PlaceText(x, "HealthText", "HealthTextAlignment", "HealthTextOffsetX", "HealthTextOffsetY",
                  x.I("HealthTextFontSize"), anchorX, anchorY, barH);
        // Health text passes null for the four gradient keys, so its gradient is written as off
        // with the default colours and a vertical direction.
        Text(x, "HealthText", "HealthTextFont", "HealthTextFontSize", "HealthTextFontStyle",
             TextStyle.None, null,
             "HealthTextColor", null, null, null, null,
             "HealthTextOutlineWidth", "HealthTextOutlineColor", Black,
             "HealthTextShadowDistance", "HealthTextShadowColor", "HealthTextGlowSize", "HealthTextGlowColor");

        // ---------------- Enemy level ----------------
        foreach (var k in new[] { "EnableEnemyLevel", "EnemyLevelMinimum", "EnemyLevelFormat" })
            x.Copy(k);
        PlaceText(x, "EnemyLevel", "EnemyLevelAlignment", "EnemyLevelOffsetX", "EnemyLevelOffsetY",
                  x.I("EnemyLevelFontSize"), anchorX, anchorY, barH);
        // A null style key means EnemyLevelFontStyle is always Bold, whatever the legacy data
        // holds.
        Text(x, "EnemyLevel", "EnemyLevelFont", "EnemyLevelFontSize", "EnemyLevelFontStyle",
             TextStyle.Bold, null,
             "EnemyLevelColor", null, null, null, null,
             "EnemyLevelOutlineWidth", "EnemyLevelOutlineColor", Black, null, null, null, null);

        // ---------------- Enemy stars ----------------
        foreach (var k in new[] { "EnableEnemyStars", "EnemyStarMax", "EnemyStarCountFormat", "EnemyStarColor" })
            x.Copy(k);
        // Stars use their icon size, read as a float, in place of a font size when computing how
        // far they sit from the bar.
        PlaceText(x, "EnemyStar", "EnemyStarAlignment", "EnemyStarOffsetX", "EnemyStarOffsetY",
                  x.F("EnemyStarSize"), anchorX, anchorY, barH);
        // An outline width of zero or less writes the outline as off with a stored width of 2.
        Icons(x, "EnemyStar", "EnemyStarSize", "EnemyStarSpacing", "EnemyStarOutlineThickness", "EnemyStarOutlineColor", 2f);
        // The star count text reuses the star outline colour key, and its output prefix
        // EnemyStarCount is what the boss copy loop later searches for.
        Text(x, "EnemyStarCount", "EnemyStarFont", "EnemyStarTextSize", null,
             TextStyle.Bold, null, "EnemyStarCountColor", null, null, null, null,
             "EnemyStarTextOutlineWidth", "EnemyStarOutlineColor", Black, null, null, null, null);

        // ---------------- Weakness icons ----------------
        x.Copy("EnableWeaknessIcons");
        // The icon cap is written as a fixed 4 instead of being read from the legacy data.
        x.Set("WeaknessIconMax", 4);
        PlaceText(x, "WeaknessIcon", "WeaknessIconAlignment", "WeaknessIconOffsetX", "WeaknessIconOffsetY",
                  x.F("WeaknessIconSize"), anchorX, anchorY, barH);
        Icons(x, "WeaknessIcon", "WeaknessIconSize", "WeaknessIconSpacing", "WeaknessIconOutlineWidth", "WeaknessIconOutlineColor", 0.6f);

        // ---------------- Modifier (status effect) icons ----------------
        foreach (var k in new[] { "ModifierIconMax", "ModifierIconMoreFormat" })
            x.Copy(k);
        // Modifier icon placement is not derived from legacy data. It is fixed above the name,
        // centred, 2 units away and laid out horizontally.
        x.Set("ModifierIconAnchor", AnchorTo.Name);
        x.Set("ModifierIconPosition", BarPos.Above);
        x.Set("ModifierIconAlignment", EdgeAlign.Center);
        x.Set("ModifierIconDistance", 2f);
        x.Set("ModifierIconOrientation", BarOrientation.Horizontal);
        x.Copy("ModifierIconOffsetX"); x.Copy("ModifierIconOffsetY");   // Name-anchor offsets carry over
        Icons(x, "ModifierIcon", "ModifierIconSize", "ModifierIconSpacing", "ModifierIconOutlineWidth", "ModifierIconOutlineColor", 1f);
        // A null outline colour key makes the "more" counter outline use the Black fallback.
        Text(x, "ModifierIconMore", "ModifierIconMoreFont", "ModifierIconMoreFontSize", null,
             TextStyle.Bold, null, "ModifierIconMoreColor", null, null, null, null,
             "ModifierIconMoreOutlineWidth", null, Black, null, null, null, null);

        // ---------------- Stagger bar ----------------
        foreach (var k in new[] { "EnableStaggerBar", "StaggerBarOnlyWhenActive", "StaggerBarWidth",
                                  "StaggerBarHeight", "StaggerBarColor", "StaggerBarFlashColor" })
            x.Copy(k);
        x.Copy("StaggerFlashSeconds", "StaggerBarFlashSeconds");
        // The legacy bool picks the orientation; a missing or non-bool value gives Horizontal.
        x.Set("StaggerBarOrientation", x.B("StaggerBarVertical") ? BarOrientation.Vertical : BarOrientation.Horizontal);
        // centerIsFree: true turns a Center legacy position into Inside, with offsets made
        // relative to the health bar anchor.
        PlaceSide(x, "StaggerBar", x.E<BarSide>("StaggerBarPosition"), x.F("StaggerBarDistance"),
                  x.F("StaggerBarOffsetX"), x.F("StaggerBarOffsetY"), anchorX, anchorY, centerIsFree: true);
        // Stagger bar has no legacy shadow, so shadow comes out off with fixed defaults; glow
        // follows the StaggerBarGlow bool rather than the glow size.
        Look(x, "StaggerBar", "StaggerBar",
             "StaggerBarBorderThickness", "StaggerBarBorderColor",
             "StaggerBarUseGradient", "StaggerBarGradientColor", "StaggerBarGlow", 6f,
             hpBlocks: false, shadowExisted: false);

        // ---------------- Ailment bar ----------------
        Ailments(x, "AilmentBar", anchorX, anchorY);

        // ---------------- alert / aware symbols ----------------
        Symbol(x, "Alerted", anchorX, anchorY, barW, barH);
        // Alerted pulse is copied from legacy, while Aware pulse below is forced off.
        x.Copy("AlertedPulse");
        x.Copy("AlertedHideWithHealthBar");
        Symbol(x, "Aware", anchorX, anchorY, barW, barH);
        x.Set("AwarePulse", false);
        x.Copy("AwareHideWithHealthBar");

        // ---------------- damage numbers ----------------
        foreach (var k in new[] { "EnableDamageNumbers", "HideVanillaDamageNumbers", "ShowDamageTaken",
                                  "EnableHealNumbers", "EnableBlockedNumbers", "EnableTooHardNumbers",
                                  "DamageNumberHeavyScale", "DamageNumberKillScale", "DamageNumberShowDecimals",
                                  "DamageNumberAbbreviate", "WeakNumberFormat", "ResistantNumberFormat",
                                  "HealNumberFormat", "BlockedNumberFormat",
                                  "DamageNumberHeavyThreshold", "DamageNumberStaggeredAsHeavy",
                                  "DamageNumberDuration", "DamageNumberRise", "DamageNumberDriftX",
                                  "DamageNumberPop", "DamageNumberMaxDistance", "DamageNumberMaxCount",
                                  "DamageNumberMinDamage", "DamageNumberColor", "DamageNumberWeakColor",
                                  "DamageNumberResistantColor", "DamageNumberHeavyColor", "DamageNumberKillColor",
                                  "DamageNumberTakenColor", "HealNumberColor", "BlockedNumberColor",
                                  "TooHardNumberColor" })
            x.Copy(k);
        // HasNoTint for the colour and glow keys makes Text skip the Color, Gradient* and Glow*
        // outputs for damage numbers; their colours come only from the list copied above.
        Text(x, "DamageNumber", "DamageNumberFont", "DamageNumberFontSize", null,
             TextStyle.Bold, null, HasNoTint,
             null, null, null, null,
             "DamageNumberOutlineWidth", "DamageNumberOutlineColor", Black, null, null, HasNoTint, null);

        // ---------------- Boss bars ----------------
        foreach (var k in new[] { "EnableBossBar", "HideVanillaBossHud", "BossShowWhenAlerted",
                                  "BossMaxDistance", "BossMaxBars", "BossBarWidth", "BossBarHeight", "BossBarOffsetX", "BossBarOffsetY",
                                  "BossBarStackSpacing", "BossBarFadeSeconds", "BossBarFillColor", "BossBarPhantom",
                                  "BossBarPhantomColor", "BossBarPhantomDelay", "BossBarPhantomSpeed",
                                  "BossBarLowHealthPulse", "BossBarLowHealthThreshold", "BossBarLowHealthColor" })
            x.Copy(k);
        // Boss bars use a stored glow size of 14 when legacy glow size is zero or missing.
        Look(x, "BossBar", "BossBar",
             "BossBarBorderThickness", "BossBarBorderColor",
             "BossBarUseGradient", "BossBarGradientStartColor", null, 14f,
             hpBlocks: true, shadowExisted: true);
        // Read after the boss keys are copied; it only reads the legacy input, so the copies do
        // not affect it.
        var bossH = x.F("BossBarHeight");

        x.Copy("EnableBossName");
        // Boss text is placed against a (0, 0) anchor instead of the enemy bar offset, so its
        // legacy offsets are taken as already relative to the boss bar.
        PlaceText(x, "BossName", "BossNameAlignment", "BossNameOffsetX", "BossNameOffsetY",
                  x.I("BossNameFontSize"), 0f, 0f, bossH);
        // Boss name defaults to UpperCase only when no style key is given; since BossNameFontStyle
        // is passed, a missing legacy value yields default(TextStyle), not UpperCase.
        Text(x, "BossName", "BossNameFont", "BossNameFontSize", "BossNameFontStyle",
             TextStyle.UpperCase, "BossNameLetterSpacing",
             "BossNameColor",
             "BossNameUseGradient", "BossNameGradientColorA", "BossNameGradientColorB", "BossNameGradientDirection",
             "BossNameOutlineWidth", "BossNameOutlineColor", Black,
             "BossNameShadowDistance", "BossNameShadowColor", null, null);

        foreach (var k in new[] { "EnableBossHealthText", "BossHealthTextMode", "BossHealthTextAbbreviate" })
            x.Copy(k);
        PlaceText(x, "BossHealthText", "BossHealthTextAlignment", "BossHealthTextOffsetX", "BossHealthTextOffsetY",
                  x.I("BossHealthTextFontSize"), 0f, 0f, bossH);
        Text(x, "BossHealthText", "BossHealthTextFont", "BossHealthTextFontSize", null,
             TextStyle.None, null,
             "BossHealthTextColor", null, null, null, null,
             "BossHealthTextOutlineWidth", "BossHealthTextOutlineColor", Black, null, null, null, null);

        // Boss ailments also use the (0, 0) anchor, and a Center position becomes Below because
        // Ailments passes centerIsFree: false.
        Ailments(x, "BossAilmentBar", 0f, 0f);

        // Boss stars have no legacy keys. Every value is fixed, except colour and spacing, which
        // reuse the enemy star settings when the legacy input has them.
        x.Set("EnableBossStars", true);
        x.Set("BossStarMax", 3);
        x.Set("BossStarCountFormat", "x{0}");
        // Falls back to yellow only when the key is absent; a present value that is not a Color
        // gives white through C.
        x.Set("BossStarColor", x.Has("EnemyStarColor") ? x.C("EnemyStarColor") : Color.yellow);
        x.Set("BossStarPosition", BarPos.Below);
        x.Set("BossStarAlignment", EdgeAlign.Start);
        x.Set("BossStarDistance", 4f);
        x.Set("BossStarOffsetX", 0f);
        x.Set("BossStarOffsetY", 0f);
        x.Set("BossStarSize", 22f);
        // When the key is present but not a float, F returns 0, so spacing becomes 0 rather than
        // 2.
        x.Set("BossStarSpacing", x.Has("EnemyStarSpacing") ? x.F("EnemyStarSpacing") : 2f);
        x.Set("BossStarOutline", true);
        x.Set("BossStarOutlineWidth", 2f);
        x.Set("BossStarOutlineColor", Black);
        // The keys are copied into a list first because the loop adds entries to Out, and changing
        // a Dictionary while enumerating it throws. Example: EnemyStarCountColor is copied to
        // BossStarCountColor.
        foreach (var k in new List<string>(x.Out.Keys))
        {
            // Format is excluded because BossStarCountFormat was already set to "x{0}" above and
            // must not be overwritten.
            if (k.StartsWith("EnemyStarCount", StringComparison.Ordinal) && k != "EnemyStarCountFormat")
                x.Out["BossStarCount" + k.Substring("EnemyStarCount".Length)] = x.Out[k];
        }
        // This overwrites the size copied by the loop. With an int enemy size of 14 it gives 20;
        // when the key is missing or not an int it uses 16, giving 22.
        x.Set("BossStarCountFontSize", (x.Out.TryGetValue("EnemyStarCountFontSize", out var esf) && esf is int esfi ? esfi : 16) + 6);
        x.Set("BossModifierIconMax", 5);
        x.Set("BossModifierIconMoreFormat", "+{0}");
        x.Set("BossModifierIconPosition", BarPos.Below);
        x.Set("BossModifierIconAlignment", EdgeAlign.End);
        x.Set("BossModifierIconDistance", 25f);
        x.Set("BossModifierIconOffsetX", 6.061f);
        x.Set("BossModifierIconOffsetY", 12.121f);
        x.Set("BossModifierIconSize", 50f);
        x.Set("BossModifierIconSpacing", 0f);
        x.Set("BossModifierIconOutline", true);
        x.Set("BossModifierIconOutlineWidth", 1f);
        x.Set("BossModifierIconOutlineColor", Black);
        // Same snapshot-and-copy as the star loop. Each ModifierIconMore* key in the output gets a
        // Boss-prefixed twin, for example ModifierIconMoreColor becomes BossModifierIconMoreColor.
        foreach (var k in new List<string>(x.Out.Keys))
        {
            // Format is skipped so the "+{0}" set above survives.
            if (k.StartsWith("ModifierIconMore", StringComparison.Ordinal) && k != "ModifierIconMoreFormat")
                x.Out["Boss" + k] = x.Out[k];
        }
        // Enlarges the copied size by 4; a missing or non-int enemy size counts as 16, giving 20.
        x.Set("BossModifierIconMoreFontSize", (x.Out.TryGetValue("ModifierIconMoreFontSize", out var emf) && emf is int emfi ? emfi : 16) + 4);
        x.Set("EnableTalentStatusEnemies", true);
        x.Set("EnableTalentStatusBosses", true);
        x.Set("TalentStatusMax", 6);
        x.Set("TalentStatusWarnSeconds", 3f);
        // Talent icon rows have no legacy counterpart. Enemies get 22-unit icons below, and bosses
        // get 32-unit icons above, spaced further from the bar.
        TalentIcons(x, "TalentStatus", BarPos.Below, EdgeAlign.Start, 2f, 22f);
        TalentIcons(x, "BossTalentStatus", BarPos.Above, EdgeAlign.Start, 4f, 32f);
        ArmorBar(x, "TalentArmor", "EnableTalentArmorEnemies", 4f);
        ArmorBar(x, "BossTalentArmor", "EnableTalentArmorBosses", 6f);
        return x.Out;
    }

    /// <summary>
    /// Writes a full default talent armor bar under prefix p and turns on its enable key; nothing
    /// is read from legacy input.
    /// </summary>
    private static void ArmorBar(Ctx x, string p, string enableKey, float thickness)
    {
        // The label size follows bar thickness. The boss bar at 6 gets 14, and the enemy bar at 4
        // gets 11.
        x.Set(p + "TextFontSize", thickness > 5f ? 14 : 11);
        x.Set(p + "TextPosition", BarPos.Right);
        x.Set(p + "TextAlignment", EdgeAlign.Center);
        x.Set(p + "TextDistance", 3f);
        x.Set(enableKey, true);
        x.Set(p + "Orientation", BarOrientation.Horizontal);
        x.Set(p + "Thickness", thickness);
        x.Set(p + "Length", 0f);
        TalentPlace(x, p, BarPos.Below, EdgeAlign.Start, 1f);
        x.Set(p + "ArmorColor", Color.white);
        x.Set(p + "Gradient", true);
        x.Set(p + "GradientColor", new Color(0.53f, 0.81f, 0.92f, 1f));
        x.Set(p + "GradientDirection", GradientDirection.Horizontal);
    }

    /// <summary>
    /// Places an element relative to its bar with zero offsets; shared by the talent icon rows and
    /// armor bars.
    /// </summary>
    private static void TalentPlace(Ctx x, string p, BarPos position, EdgeAlign alignment, float distance)
    {
        x.Set(p + "Position", position);
        x.Set(p + "Alignment", alignment);
        x.Set(p + "Distance", distance);
        x.Set(p + "OffsetX", 0f);
        x.Set(p + "OffsetY", 0f);
    }

    private static void TalentIcons(Ctx x, string p, BarPos position, EdgeAlign alignment,
        float distance, float size)
    {
        TalentPlace(x, p, position, alignment, distance);
        x.Set(p + "Size", size);
        x.Set(p + "Spacing", 2f);
        x.Set(p + "Outline", true);
        x.Set(p + "OutlineWidth", 1f);
        x.Set(p + "OutlineColor", Black);
    }

    /// Sentinel for "this text family has no tint/glow key".
    private const string HasNoTint = "-";

    /// <summary>
    /// Expands one text family into Font, FontSize, FontStyle, LetterSpacing, colour, gradient,
    /// outline, shadow and glow keys under prefix p. A null key name means "use the default". The
    /// HasNoTint sentinel skips the colour block or glow block entirely.
    /// </summary>
    private static void Text(Ctx x, string p, string font, string size, string style, TextStyle styleFallback,
        string spacing, string color, string grad, string gradA, string gradB, string gradDir,
        string outlineW, string outlineC, Color outlineFallback, string shadowD, string shadowC,
        string glowS, string glowC)
    {
        // Font and size are copied only when present, so a missing legacy font leaves no Font key
        // in the output.
        x.Copy(font, p + "Font");
        x.Copy(size, p + "FontSize");
        // The fallback applies only when no style key name is given; a named but missing key
        // yields default(TextStyle).
        x.Set(p + "FontStyle", style != null ? x.E<TextStyle>(style) : styleFallback);
        x.Set(p + "LetterSpacing", spacing != null ? x.F(spacing) : 0f);
        if (color != HasNoTint)
        {
            x.Set(p + "Color", x.C(color));
            x.Set(p + "Gradient", grad != null && x.B(grad));
            x.Set(p + "GradientColorA", gradA != null ? x.C(gradA) : GradientA);
            x.Set(p + "GradientColorB", gradB != null ? x.C(gradB) : GradientB);
            x.Set(p + "GradientDirection", gradDir != null ? x.E<GradientDirection>(gradDir) : GradientDirection.Vertical);
        }
        // Missing or zero outline width turns the outline off but stores 0.3 as its width; a
        // legacy width of 1.5 gives Outline true and width 1.5.
        var ow = outlineW != null ? x.F(outlineW) : 0f;
        x.Set(p + "Outline", ow > 0f);
        x.Set(p + "OutlineWidth", ow > 0f ? ow : TextOutlineOff);
        x.Set(p + "OutlineColor", outlineC != null ? x.C(outlineC) : outlineFallback);
        // Shadow follows the same rule as the outline: a distance above zero enables it, otherwise
        // it is off at 0.3. Softness and intensity are always fixed values.
        var sd = shadowD != null ? x.F(shadowD) : 0f;
        x.Set(p + "Shadow", sd > 0f);
        x.Set(p + "ShadowDistance", sd > 0f ? sd : TextShadowOff);
        x.Set(p + "ShadowSoftness", TextShadowSoftness);
        x.Set(p + "ShadowIntensity", 1f);
        x.Set(p + "ShadowColor", shadowC != null ? x.C(shadowC) : TextShadowColor);
        // A glow size key of null writes glow off with the 0.3 width; only the sentinel suppresses
        // the glow keys completely.
        if (glowS != HasNoTint)
        {
            var gs = glowS != null ? x.F(glowS) : 0f;
            x.Set(p + "Glow", gs > 0f);
            x.Set(p + "GlowSize", gs > 0f ? gs : TextGlowOff);
            x.Set(p + "GlowIntensity", 1f);
            x.Set(p + "GlowColor", glowC != null ? x.C(glowC) : TextGlowColor);
        }
    }

    /// <summary>
    /// Expands bar styling for output prefix p from legacy prefix old: background, opacity, border,
    /// gradient, shadow, glow, shine and pattern keys. Each legacy numeric size above zero turns
    /// its effect on; otherwise a fallback size is stored with the effect off.
    /// </summary>
    private static void Look(Ctx x, string p, string old, string borderT, string borderC, string grad, string gradColor, string glowBool, float glowOff,
        bool hpBlocks, bool shadowExisted)
    {
        x.Copy(old + "BackgroundColor", p + "BackgroundColor");
        // Opacity defaults to 1 when the legacy key is absent.
        x.Set(p + "Opacity", x.Has(old + "Opacity") ? x.F(old + "Opacity") : 1f);
        // A border thickness of zero or missing disables the border and stores 1.
        var bt = x.F(borderT);
        x.Set(p + "Border", bt > 0f);
        x.Set(p + "BorderThickness", bt > 0f ? bt : 1f);
        x.Copy(borderC, p + "BorderColor");
        x.Set(p + "Gradient", x.B(grad));
        x.Copy(gradColor, p + "GradientColor");
        x.Copy(old + "GradientDirection", p + "GradientDirection");
        // When shadowExisted is false no legacy shadow keys are read. Shadow is off, at distance
        // 2.5, softness 4 and the BarShadowColor fallback.
        var sd = shadowExisted ? x.F(old + "ShadowDistance") : 0f;
        x.Set(p + "Shadow", sd > 0f);
        x.Set(p + "ShadowDistance", sd > 0f ? sd : 2.5f);
        x.Set(p + "ShadowSoftness", shadowExisted ? x.F(old + "ShadowSoftness") : 4f);
        x.Set(p + "ShadowIntensity", 1f);
        x.Set(p + "ShadowColor", shadowExisted ? x.C(old + "ShadowColor") : BarShadowColor);
        var gs = x.F(old + "GlowSize");
        // With a glow bool key, glow follows that bool even when the size is zero; without one,
        // glow is on only when the size is above zero.
        bool glowOn = glowBool != null ? x.B(glowBool) : gs > 0f;
        x.Set(p + "Glow", glowOn);
        x.Set(p + "GlowSize", gs > 0f ? gs : glowOff);
        x.Set(p + "GlowIntensity", 1f);
        x.Copy(old + "GlowColor", p + "GlowColor");
        // The legacy shine value acts as both switch and strength: above zero enables shine at
        // that intensity; otherwise shine is off at 0.15.
        var sp = x.F(old + "Shine");
        x.Set(p + "Shine", sp > 0f);
        x.Set(p + "ShineIntensity", sp > 0f ? sp : 0.15f);
        // HP-based bars also carry the per-block HP and block cap pattern keys; other bars copy
        // only the shared six. Missing pattern keys are skipped.
        foreach (var k in hpBlocks
                     ? new[] { "Pattern", "PatternColor", "PatternFillOnly", "PatternSegments", "PatternHpPerBlock", "PatternMaxBlocks", "PatternSpacing", "PatternThickness" }
                     : new[] { "Pattern", "PatternColor", "PatternFillOnly", "PatternSegments", "PatternSpacing", "PatternThickness" })
            x.Copy(old + k, p + k);
    }

    /// <summary>
    /// Sets icon size, spacing and outline for prefix p. An outline width of zero or less disables
    /// the outline and stores outlineOff as its width.
    /// </summary>
    private static void Icons(Ctx x, string p, string size, string spacing, string outlineW, string outlineC, float outlineOff)
    {
        x.Copy(size, p + "Size");
        x.Copy(spacing, p + "Spacing");
        var ow = x.F(outlineW);
        x.Set(p + "Outline", ow > 0f);
        x.Set(p + "OutlineWidth", ow > 0f ? ow : outlineOff);
        x.Copy(outlineC, p + "OutlineColor");
    }

    /// <summary>
    /// Converts an absolute legacy text offset into a side of the bar plus a gap. With bar height
    /// 10 (half 5), anchor Y 0, offset Y 20 and font size 14, the text goes Above with distance 20
    /// − 5 − 7 = 8 and offset Y 0. An offset between −5 and 5 stays Inside with its Y offset kept.
    /// The gap becomes negative when the text is closer than half its font size, for example offset
    /// Y 6 gives −2.
    /// </summary>
    private static void PlaceText(Ctx x, string p, string alignKey, string oxKey, string oyKey, float fontSize,
        float barX, float barY, float barH)
    {
        var align = x.E<HAlign>(alignKey);
        var ox = x.F(oxKey);
        var oy = x.F(oyKey) - barY;
        var half = barH * 0.5f;
        BarPos pos;
        float dist, oyOut;
        if (oy > half) { pos = BarPos.Above; dist = oy - half - fontSize * 0.5f; oyOut = 0f; }
        else if (oy < -half) { pos = BarPos.Below; dist = -oy - half - fontSize * 0.5f; oyOut = 0f; }
        else { pos = BarPos.Inside; dist = 4f; oyOut = oy; }
        x.Set(p + "Position", pos);
        // Right maps to End and Left to Start; any other value, including a missing one, maps to
        // Center.
        x.Set(p + "Alignment", align == HAlign.Right ? EdgeAlign.End : align == HAlign.Left ? EdgeAlign.Start : EdgeAlign.Center);
        x.Set(p + "Distance", dist);
        // The X offset is always re-based on the bar anchor, for Above, Below and Inside alike.
        x.Set(p + "OffsetX", ox - barX);
        x.Set(p + "OffsetY", oyOut);
    }

    /// <summary>
    /// Maps a legacy side to a position with centred alignment. Offsets are re-based on the anchor
    /// only for a free Center. A Center that is not free, and any value outside the listed sides,
    /// becomes Below with offsets unchanged.
    /// </summary>
    private static void PlaceSide(Ctx x, string p, BarSide side, float dist, float ox, float oy, float anchorX, float anchorY, bool centerIsFree)
    {
        BarPos pos;
        switch (side) { case BarSide.Above: pos = BarPos.Above; break; case BarSide.Left: pos = BarPos.Left; break; case BarSide.Right: pos = BarPos.Right; break; case BarSide.Center: pos = centerIsFree ? BarPos.Inside : BarPos.Below; break; default: pos = BarPos.Below; break; }
        var free = side == BarSide.Center && centerIsFree;
        x.Set(p + "Position", pos);
        x.Set(p + "Alignment", EdgeAlign.Center);
        x.Set(p + "Distance", dist);
        x.Set(p + "OffsetX", free ? ox - anchorX : ox);
        x.Set(p + "OffsetY", free ? oy - anchorY : oy);
    }

    /// <summary>
    /// Converts one ailment bar family that uses the same prefix for old and new keys. It copies
    /// size keys, maps the legacy layout to an orientation, places it with PlaceSide and styles it
    /// with Look.
    /// </summary>
    private static void Ailments(Ctx x, string p, float barX, float barY)
    {
        x.Copy(p + "Thickness");
        x.Copy(p + "Length");
        x.Copy(p + "GlowFollowsGauge");
        // Only a Vertical legacy layout gives a vertical bar; any other or missing value gives
        // horizontal.
        x.Set(p + "Orientation", x.E<AilmentBarLayout>(p + "Orientation") == AilmentBarLayout.Vertical ? BarOrientation.Vertical : BarOrientation.Horizontal);
        PlaceSide(x, p, x.E<BarSide>(p + "Position"), x.F(p + "Distance"), x.F(p + "OffsetX"), x.F(p + "OffsetY"), barX, barY, centerIsFree: false);
        Look(x, p, p, p + "OutlineWidth", p + "OutlineColor",
             p + "UseGradient", p + "GradientColor", p + "Glow", 6f,
             hpBlocks: false, shadowExisted: false);
    }

    /// <summary>
    /// Converts an alert-style symbol for prefix p. Free anchoring keeps the symbol inside the bar,
    /// with offsets re-based on the bar anchor. Otherwise it goes above the bar 2 units away, or
    /// beside it at a tenth of its font size, for example 20 giving 2.
    /// </summary>
    private static void Symbol(Ctx x, string p, float barX, float barY, float barW, float barH)
    {
        x.Copy("Enable" + p + "Indicator");
        x.Copy(p + "Symbol");
        x.Copy(p + "HiddenOffsetX");
        x.Copy(p + "HiddenOffsetY");
        var anchorMode = x.E<IndicatorAnchor>(p + "Anchor");
        var side = x.E<HSide>(p + "Side");
        var fontSize = x.I(p + "FontSize");
        float ox = x.F(p + "OffsetX"), oy = x.F(p + "OffsetY");
        // Only a Name anchor maps to Name; every other mode anchors to the bar.
        AnchorTo am = anchorMode == IndicatorAnchor.Name ? AnchorTo.Name : AnchorTo.Bar;
        BarPos pos; float dist;
        // Only the Free branch subtracts the anchor; other modes keep the legacy offsets
        // unchanged.
        if (anchorMode == IndicatorAnchor.Free) { pos = BarPos.Inside; dist = 2f; ox -= barX; oy -= barY; }
        else if (side == HSide.Above) { pos = BarPos.Above; dist = 2f; }
        else { pos = side == HSide.Right ? BarPos.Right : BarPos.Left; dist = fontSize * 0.1f; }
        x.Set(p + "Anchor", am);
        x.Set(p + "Position", pos);
        x.Set(p + "Alignment", EdgeAlign.Center);
        x.Set(p + "Distance", dist);
        x.Set(p + "OffsetX", ox);
        x.Set(p + "OffsetY", oy);
        Text(x, p, p + "Font", p + "FontSize", null, TextStyle.Bold, null, p + "Color", null, null, null, null,
             p + "OutlineWidth", p + "OutlineColor", Black, null, null, null, null);
    }

    // ---------------- helpers ----------------

    private sealed class Ctx
    {
        /// <summary>
        /// Input is only read and Out is only written. The F, I, B, C, S and E readers match the
        /// exact boxed type: a float key holding a boxed int reads as 0, and a wrong or missing
        /// type gives 0, false, white, null or default(T).
        /// </summary>
        public Dictionary<string, object> In;
        public Dictionary<string, object> Out;
        public float F(string k) { return In.TryGetValue(k, out var o) && o is float f ? f : 0f; }
        public int I(string k) { return In.TryGetValue(k, out var o) && o is int i ? i : 0; }
        public bool B(string k) { return In.TryGetValue(k, out var o) && o is bool b && b; }
        public Color C(string k) { return In.TryGetValue(k, out var o) && o is Color c ? c : Color.white; }
        public string S(string k) { return In.TryGetValue(k, out var o) ? o as string : null; }
        public T E<T>(string k) where T : struct { return In.TryGetValue(k, out var o) && o is T e ? e : default; }
        public bool Has(string k) { return In.ContainsKey(k); }
        public void Set(string k, object v) { Out[k] = v; }
        /// <summary>
        /// Does nothing when the source key is missing. With no target name given, the value keeps
        /// its own key, unlike Set, which always writes.
        /// </summary>
        public void Copy(string from, string to = null) { if (In.TryGetValue(from, out var o)) Out[to ?? from] = o; }
    }
}
