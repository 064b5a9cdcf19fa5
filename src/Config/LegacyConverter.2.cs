/*
 * Builds a new key-value config from a dictionary in the previous layout and returns it; the input
 * dictionary is only read. Convert reads the health bar's offset and size once, then goes through
 * each HUD group in turn. Plain keys are copied or renamed through Ctx. Text, Look and Icons turn
 * styling values into enable flags plus values, and PlaceText, PlaceSide and Symbol turn absolute
 * offsets into a position relative to the bar. Boss star and modifier text settings are cloned
 * from keys already written to the output, so those steps must run after the enemy groups.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HPBarheim.Config
{
    /// <summary>
    /// Recomposes a config written under the previous layout into the current
    /// keys. Keys with a direct equivalent are copied; placement is recomputed
    /// relative to the bar, and settings without an old equivalent get defaults.
    /// </summary>
    internal static class LegacyConverter
    {
        private const float TextOutlineOff = 0.3f;
        private const float TextShadowOff = 0.3f;
        private const float TextGlowOff = 0.3f;
        /// <summary>
        /// Written as ShadowSoftness for every text group, because the legacy text settings have no
        /// softness value to carry over.
        /// </summary>
        private const float TextShadowSoftness = 0.25f;

        /// <summary>
        /// Text shadow colour used when a group passes no legacy shadow colour key.
        /// </summary>
        private static readonly Color TextShadowColor = new Color(0f, 0f, 0f, 0.8f);
        /// <summary>
        /// Text glow colour used when a group passes no legacy glow colour key.
        /// </summary>
        private static readonly Color TextGlowColor = new Color(1f, 1f, 1f, 0.6f);
        /// <summary>
        /// GradientA and GradientB fill the text gradient colours for groups that had no gradient
        /// keys, so every converted text group still has both colours set.
        /// </summary>
        private static readonly Color GradientA = new Color(1f, 0.95f, 0.6f, 1f);
        private static readonly Color GradientB = new Color(1f, 0.45f, 0.2f, 1f);
        /// <summary>
        /// Outline colour fallback that Convert passes to Text for every group, used when no legacy
        /// outline colour key is named.
        /// </summary>
        private static readonly Color Black = new Color(0f, 0f, 0f, 1f);
        /// <summary>
        /// Bar shadow colour used by Look when the old layout had no shadow for that bar, such as
        /// the stagger and ailment bars.
        /// </summary>
        private static readonly Color BarShadowColor = new Color(0f, 0f, 0f, 0.6f);

        /// <summary>
        /// Holds the legacy input and the output being built, so the helpers can share both without
        /// passing two dictionaries around.
        /// </summary>
        private sealed class Ctx
        {
            /// <summary>
            /// Only read from, through the typed accessors, Has and Copy.
            /// </summary>
            public Dictionary<string, object> In;   // legacy keys
            /// <summary>
            /// Filled by Set and Copy; a later write to the same key replaces the earlier one.
            /// </summary>
            public Dictionary<string, object> Out;   // current keys

            /// <summary>
            /// The type must match exactly: a boxed int or double under a float key yields 0, just
            /// like a missing key.
            /// </summary>
            public float F(string k) => In.TryGetValue(k, out var v) && v is float f ? f : 0f;
            public int I(string k) => In.TryGetValue(k, out var v) && v is int n ? n : 0;
            public bool B(string k) => In.TryGetValue(k, out var v) && v is bool b && b;
            /// <summary>
            /// A missing or non-Color value reads as white, not black or transparent.
            /// </summary>
            public Color C(string k) => In.TryGetValue(k, out var v) && v is Color c ? c : Color.white;
            public string S(string k) => In.TryGetValue(k, out var v) ? v as string : null;
            /// <summary>
            /// Falls back to default(T), which for an enum is the member with value 0.
            /// </summary>
            public T E<T>(string k) where T : struct =>
                In.TryGetValue(k, out var v) && v is T t ? t : default;
            /// <summary>
            /// True whenever the key exists, whatever type its value has, so it can tell "absent"
            /// apart from a value that reads as zero.
            /// </summary>
            public bool Has(string k) => In.ContainsKey(k);

            public void Set(string k, object v) => Out[k] = v;
            /// <summary>
            /// Writes nothing when the legacy key is absent, so the output key stays unset rather
            /// than getting a default; a null target keeps the same name.
            /// </summary>
            public void Copy(string from, string to = null) { if (In.TryGetValue(from, out var v)) Out[to ?? from] = v; }
        }

        /// <summary>
        /// Groups are converted in a fixed order, and the boss section at the end depends on keys
        /// written earlier. Example: BossStarCountFontSize is derived from EnemyStarCountFontSize,
        /// which exists only after Text has run for the star count.
        /// </summary>
        public static Dictionary<string, object> Convert(Dictionary<string, object> legacy)
        {
            var x = new Ctx { In = legacy, Out = new Dictionary<string, object>(512) };

            // The legacy health bar offset and size are the reference that legacy offsets are made
            // relative to in the placement helpers.
            float bx = x.F("HealthBarOffsetX"), by = x.F("HealthBarOffsetY");
            float bw = x.F("HealthBarWidth"), bh = x.F("HealthBarHeight");

            // ── health bar ──────────────────────────────────────────────────
            foreach (string k in new[] { "EnableHealthBar", "HealthBarWidth", "HealthBarHeight",
                "HealthBarOffsetX", "HealthBarOffsetY", "HealthBarHostileColor", "HealthBarNeutralColor",
                "HealthBarFriendlyColor" }) x.Copy(k);
            // These keys have a current equivalent under a new name, so they are copied with a
            // rename instead of under the same key.
            x.Copy("EnablePhantomBar", "HealthBarPhantom");
            x.Copy("PhantomBarColor", "HealthBarPhantomColor");
            x.Copy("PhantomDelay", "HealthBarPhantomDelay");
            x.Copy("PhantomSpeed", "HealthBarPhantomSpeed");
            x.Copy("LowHealthPulse", "HealthBarLowHealthPulse");
            x.Copy("LowHealthThreshold", "HealthBarLowHealthThreshold");
            x.Copy("LowHealthColor", "HealthBarLowHealthColor");
            // Bar styling for the health bar: hpBlocks adds the HP-per-block pattern keys, and
            // shadowExisted reads the legacy shadow values instead of the bar defaults.
            Look(x, "HealthBar", "HealthBar", "HealthBarBorderThickness", "HealthBarBorderColor",
                "HealthBarUseGradient", "HealthBarGradientStartColor", null, 10f, hpBlocks: true, shadowExisted: true);

            // ── name ────────────────────────────────────────────────────────
            x.Copy("EnableEnemyName");
            x.Copy("EnemyNameWrap");
            x.Copy("EnemyNameWrapExtraWidth");
            // The font size is passed as the item's height, so the distance from the bar edge is
            // measured to the middle of the text.
            PlaceText(x, "EnemyName", "EnemyNameAlignment", "EnemyNameOffsetX", "EnemyNameOffsetY",
                x.I("EnemyNameFontSize"), bx, by, bh);
            // Only the name group passes gradient and glow keys besides the boss name, so other
            // groups get the fixed gradient defaults instead.
            Text(x, "EnemyName", "EnemyNameFont", "EnemyNameFontSize", "EnemyNameFontStyle", TextStyle.None, null,
                "EnemyNameColor", "EnemyNameUseGradient", "EnemyNameGradientColorA", "EnemyNameGradientColorB",
                "EnemyNameGradientDirection", "EnemyNameOutlineWidth", "EnemyNameOutlineColor", Black,
                "EnemyNameShadowDistance", "EnemyNameShadowColor", "EnemyNameGlowSize", "EnemyNameGlowColor");

            // ── health text ─────────────────────────────────────────────────
            foreach (string k in new[] { "EnableHealthText", "ShowCurrentHealth", "ShowMaxHealth", "AbbreviateLargeNumbers" }) x.Copy(k);
            PlaceText(x, "HealthText", "HealthTextAlignment", "HealthTextOffsetX", "HealthTextOffsetY",
                x.I("HealthTextFontSize"), bx, by, bh);
            Text(x, "HealthText", "HealthTextFont", "HealthTextFontSize", "HealthTextFontStyle", TextStyle.None, null,
                "HealthTextColor", null, null, null, null, "HealthTextOutlineWidth", "HealthTextOutlineColor", Black,
                "HealthTextShadowDistance", "HealthTextShadowColor", "HealthTextGlowSize", "HealthTextGlowColor");

            // ── level ───────────────────────────────────────────────────────
            foreach (string k in new[] { "EnableEnemyLevel", "EnemyLevelMinimum", "EnemyLevelFormat" }) x.Copy(k);
            PlaceText(x, "EnemyLevel", "EnemyLevelAlignment", "EnemyLevelOffsetX", "EnemyLevelOffsetY",
                x.I("EnemyLevelFontSize"), bx, by, bh);
            Text(x, "EnemyLevel", "EnemyLevelFont", "EnemyLevelFontSize", "EnemyLevelFontStyle", TextStyle.Bold, null,
                "EnemyLevelColor", null, null, null, null, "EnemyLevelOutlineWidth", "EnemyLevelOutlineColor", Black, null, null, null, null);

            // ── stars ───────────────────────────────────────────────────────
            foreach (string k in new[] { "EnableEnemyStars", "EnemyStarMax" }) x.Copy(k);
            x.Copy("EnemyStarCountFormat");
            x.Copy("EnemyStarColor");
            PlaceText(x, "EnemyStar", "EnemyStarAlignment", "EnemyStarOffsetX", "EnemyStarOffsetY",
                x.F("EnemyStarSize"), bx, by, bh);
            Icons(x, "EnemyStar", "EnemyStarSize", "EnemyStarSpacing", "EnemyStarOutlineThickness",
                "EnemyStarOutlineColor", 2f);
            // The star count text has no legacy style key, so it gets Bold; its outline colour
            // reuses the star icon outline colour.
            Text(x, "EnemyStarCount", "EnemyStarFont", "EnemyStarTextSize", null,
                TextStyle.Bold, null, "EnemyStarCountColor", null, null, null, null, "EnemyStarTextOutlineWidth",
                "EnemyStarOutlineColor", Black, null, null, null, null);

            // ── weakness ────────────────────────────────────────────────────
            x.Copy("EnableWeaknessIcons");
            PlaceText(x, "WeaknessIcon", "WeaknessIconAlignment", "WeaknessIconOffsetX", "WeaknessIconOffsetY",
                x.F("WeaknessIconSize"), bx, by, bh);
            Icons(x, "WeaknessIcon", "WeaknessIconSize", "WeaknessIconSpacing", "WeaknessIconOutlineWidth",
                "WeaknessIconOutlineColor", 0.6f);

            // ── effect and abilities ────────────────────────────────────────
            foreach (string k in new[] { "ModifierIconMax", "ModifierIconMoreFormat" }) x.Copy(k);
            // The old layout had no anchor or position for modifier icons, so they get a fixed
            // placement above the name, while the legacy offsets are copied unchanged.
            x.Set("ModifierIconAnchor", AnchorTo.Name);
            x.Set("ModifierIconPosition", BarPos.Above);
            x.Set("ModifierIconAlignment", EdgeAlign.Center);
            x.Set("ModifierIconDistance", 2f);
            x.Set("ModifierIconOrientation", BarOrientation.Horizontal);
            x.Copy("ModifierIconOffsetX");
            x.Copy("ModifierIconOffsetY");
            Icons(x, "ModifierIcon", "ModifierIconSize", "ModifierIconSpacing", "ModifierIconOutlineWidth",
                "ModifierIconOutlineColor", 1f);
            // A null outline colour key makes Text use the Black fallback.
            Text(x, "ModifierIconMore", "ModifierIconMoreFont", "ModifierIconMoreFontSize", null,
                TextStyle.Bold, null, "ModifierIconMoreColor", null, null, null, null, "ModifierIconMoreOutlineWidth", null,
                Black, null, null, null, null);

            // ── stagger bar ─────────────────────────────────────────────────
            foreach (string k in new[] { "EnableStaggerBar", "StaggerBarOnlyWhenActive", "StaggerBarWidth",
                "StaggerBarHeight", "StaggerBarColor", "StaggerBarFlashColor" }) x.Copy(k);
            x.Copy("StaggerFlashSeconds", "StaggerBarFlashSeconds");
            // The old boolean becomes the orientation enum; a missing key reads as false and gives
            // Horizontal.
            x.Set("StaggerBarOrientation", x.B("StaggerBarVertical") ? BarOrientation.Vertical : BarOrientation.Horizontal);
            // centerIsFree maps a legacy Center side to a free position inside the bar, with
            // offsets made relative to the bar.
            PlaceSide(x, "StaggerBar", x.E<BarSide>("StaggerBarPosition"), x.F("StaggerBarDistance"),
                x.F("StaggerBarOffsetX"), x.F("StaggerBarOffsetY"), bx, by, centerIsFree: true);
            Look(x, "StaggerBar", "StaggerBar", "StaggerBarBorderThickness", "StaggerBarBorderColor",
                "StaggerBarUseGradient", "StaggerBarGradientColor", "StaggerBarGlow", 6f, false, false);

            // ── ailment bar ─────────────────────────────────────────────────
            Ailments(x, "AilmentBar", bx, by);

            // ── indicators ──────────────────────────────────────────────────
            Symbol(x, "Alerted", bx, by, bw, bh);
            x.Copy("AlertedPulse");
            x.Copy("AlertedHideWithHealthBar");
            Symbol(x, "Aware", bx, by, bw, bh);
            // Aware gets pulse turned off, unlike Alerted, whose pulse setting is copied.
            x.Set("AwarePulse", false);
            x.Copy("AwareHideWithHealthBar");

            // ── damage numbers ──────────────────────────────────────────────
            foreach (string k in new[] {
                "EnableDamageNumbers", "HideVanillaDamageNumbers", "ShowDamageTaken",
                "EnableHealNumbers", "EnableBlockedNumbers", "EnableTooHardNumbers",
                "DamageNumberHeavyScale", "DamageNumberKillScale", "DamageNumberShowDecimals",
                "DamageNumberAbbreviate", "WeakNumberFormat", "ResistantNumberFormat", "HealNumberFormat",
                "BlockedNumberFormat", "DamageNumberHeavyThreshold", "DamageNumberStaggeredAsHeavy",
                "DamageNumberDuration", "DamageNumberRise", "DamageNumberDriftX", "DamageNumberPop",
                "DamageNumberMaxDistance", "DamageNumberMaxCount", "DamageNumberMinDamage",
                "DamageNumberColor", "DamageNumberWeakColor", "DamageNumberResistantColor",
                "DamageNumberHeavyColor", "DamageNumberKillColor", "DamageNumberTakenColor",
                "HealNumberColor", "BlockedNumberColor", "TooHardNumberColor" }) x.Copy(k);
            // The "-" colour and glow keys leave the text colour, gradient and glow unset for
            // damage numbers, since their colours are copied above.
            Text(x, "DamageNumber", "DamageNumberFont", "DamageNumberFontSize", null, TextStyle.Bold, null, "-",
                null, null, null, null, "DamageNumberOutlineWidth", "DamageNumberOutlineColor", Black, null, null, "-", null);

            // ── boss bars ───────────────────────────────────────────────────
            foreach (string k in new[] { "EnableBossBar", "HideVanillaBossHud", "BossShowWhenAlerted",
                "BossMaxDistance", "BossMaxBars", "BossBarWidth", "BossBarHeight", "BossBarOffsetX",
                "BossBarOffsetY", "BossBarStackSpacing", "BossBarFadeSeconds", "BossBarFillColor",
                "BossBarPhantom", "BossBarPhantomColor", "BossBarPhantomDelay", "BossBarPhantomSpeed",
                "BossBarLowHealthPulse", "BossBarLowHealthThreshold", "BossBarLowHealthColor" }) x.Copy(k);
            Look(x, "BossBar", "BossBar", "BossBarBorderThickness", "BossBarBorderColor",
                "BossBarUseGradient", "BossBarGradientStartColor", null, 14f, true, true);
            // Boss text is placed against the boss bar with a zero reference offset, so its legacy
            // offsets are taken as already relative to that bar.
            float bossH = x.F("BossBarHeight");
            x.Copy("EnableBossName");
            PlaceText(x, "BossName", "BossNameAlignment", "BossNameOffsetX", "BossNameOffsetY",
                x.I("BossNameFontSize"), 0f, 0f, bossH);
            Text(x, "BossName", "BossNameFont", "BossNameFontSize", "BossNameFontStyle", TextStyle.UpperCase,
                "BossNameLetterSpacing", "BossNameColor", "BossNameUseGradient", "BossNameGradientColorA",
                "BossNameGradientColorB", "BossNameGradientDirection", "BossNameOutlineWidth", "BossNameOutlineColor", Black,
                "BossNameShadowDistance", "BossNameShadowColor", null, null);
            foreach (string k in new[] { "EnableBossHealthText", "BossHealthTextMode", "BossHealthTextAbbreviate" }) x.Copy(k);
            PlaceText(x, "BossHealthText", "BossHealthTextAlignment", "BossHealthTextOffsetX",
                "BossHealthTextOffsetY", x.I("BossHealthTextFontSize"), 0f, 0f, bossH);
            Text(x, "BossHealthText", "BossHealthTextFont", "BossHealthTextFontSize", null, TextStyle.None, null,
                "BossHealthTextColor", null, null, null, null, "BossHealthTextOutlineWidth", "BossHealthTextOutlineColor", Black, null, null, null, null);
            Ailments(x, "BossAilmentBar", 0f, 0f);

            // Boss stars and boss effect and ability icons take fixed defaults,
            // partly derived from the enemy settings.
            x.Set("EnableBossStars", true);
            x.Set("BossStarMax", 3);
            x.Set("BossStarCountFormat", "x{0}");
            // Color.yellow applies only when the key is absent; a present value of another type
            // reads as white through C.
            x.Set("BossStarColor", x.Has("EnemyStarColor") ? x.C("EnemyStarColor") : Color.yellow);
            x.Set("BossStarPosition", BarPos.Below);
            x.Set("BossStarAlignment", EdgeAlign.Start);
            x.Set("BossStarDistance", 4f);
            x.Set("BossStarOffsetX", 0f);
            x.Set("BossStarOffsetY", 0f);
            x.Set("BossStarSize", 22f);
            x.Set("BossStarSpacing", x.Has("EnemyStarSpacing") ? x.F("EnemyStarSpacing") : 2f);
            x.Set("BossStarOutline", true);
            x.Set("BossStarOutlineWidth", 2f);
            x.Set("BossStarOutlineColor", Black);
            // The output is copied to a list first, because adding keys to a Dictionary while
            // enumerating it throws. Every EnemyStarCount key except the format is cloned under
            // the boss prefix, for example EnemyStarCountColor becomes BossStarCountColor.
            foreach (var kv in new List<KeyValuePair<string, object>>(x.Out))
                if (kv.Key.StartsWith("EnemyStarCount", System.StringComparison.Ordinal) && kv.Key != "EnemyStarCountFormat")
                    x.Out["BossStarCount" + kv.Key.Substring("EnemyStarCount".Length)] = kv.Value;
            // Replaces the cloned font size: a legacy size of 18 becomes 24, and a missing or
            // non-int value becomes 16 + 6 = 22.
            x.Set("BossStarCountFontSize", (x.Out.TryGetValue("EnemyStarCountFontSize", out object legacyStarFontSize) && legacyStarFontSize is int starInt ? starInt : 16) + 6);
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
            // Same snapshot pattern: each ModifierIconMore key except the format gets a Boss
            // prefix, because the boss format is set separately just above.
            foreach (var kv in new List<KeyValuePair<string, object>>(x.Out))
                if (kv.Key.StartsWith("ModifierIconMore", System.StringComparison.Ordinal) && kv.Key != "ModifierIconMoreFormat")
                    x.Out["Boss" + kv.Key] = kv.Value;
            // A legacy size of 12 becomes 16; without an int value it becomes 16 + 4 = 20.
            x.Set("BossModifierIconMoreFontSize", (x.Out.TryGetValue("ModifierIconMoreFontSize", out object legacyModifierFontSize) && legacyModifierFontSize is int modifierInt ? modifierInt : 16) + 4);
            return x.Out;
        }

        // ──────────────────────────────────────────────────────────────────
        // shape helpers

        private static void Text(Ctx x, string p,
            string font, string size, string style, TextStyle styleFallback, string spacing,
            string color, string grad, string gradA, string gradB, string gradDir,
            string outlineW, string outlineC, Color outlineFallback,
            string shadowD, string shadowC, string glowS, string glowC)
        {
            // Expands one text group. Font and size are copied only if present, while style,
            // letter spacing, outline and shadow are always written. A null key falls back to its
            // default, and "-" skips the colour or glow block entirely.
            x.Copy(font, p + "Font");
            x.Copy(size, p + "FontSize");
            // A null style key uses the group's fallback, for example Bold for the level and star
            // count text.
            x.Set(p + "FontStyle", style != null ? x.E<TextStyle>(style) : styleFallback);
            x.Set(p + "LetterSpacing", spacing != null ? x.F(spacing) : 0f);
            // A colour key of "-" leaves the colour and gradient keys unset.
            if (color != "-")
            {
                x.Set(p + "Color", x.C(color));
                x.Set(p + "Gradient", grad != null && x.B(grad));
                x.Set(p + "GradientColorA", gradA != null ? x.C(gradA) : GradientA);
                x.Set(p + "GradientColorB", gradB != null ? x.C(gradB) : GradientB);
                x.Set(p + "GradientDirection", gradDir != null ? x.E<GradientDirection>(gradDir) : GradientDirection.Vertical);
            }
            // A width of zero or less turns the outline off but still stores 0.3 as its width, so
            // enabling it later starts from a usable value. The shadow and glow below follow the
            // same rule.
            float ow = outlineW != null ? x.F(outlineW) : 0f;
            x.Set(p + "Outline", ow > 0f);
            x.Set(p + "OutlineWidth", ow > 0f ? ow : 0.3f);
            x.Set(p + "OutlineColor", outlineC != null ? x.C(outlineC) : outlineFallback);

            float sd = shadowD != null ? x.F(shadowD) : 0f;
            x.Set(p + "Shadow", sd > 0f);
            x.Set(p + "ShadowDistance", sd > 0f ? sd : 0.3f);
            x.Set(p + "ShadowSoftness", TextShadowSoftness);
            x.Set(p + "ShadowIntensity", 1f);
            x.Set(p + "ShadowColor", shadowC != null ? x.C(shadowC) : TextShadowColor);

            // A glow key of "-" leaves the glow keys unset.
            if (glowS != "-")
            {
                float gs = glowS != null ? x.F(glowS) : 0f;
                x.Set(p + "Glow", gs > 0f);
                x.Set(p + "GlowSize", gs > 0f ? gs : 0.3f);
                x.Set(p + "GlowIntensity", 1f);
                x.Set(p + "GlowColor", glowC != null ? x.C(glowC) : TextGlowColor);
            }
        }

        private static void Look(Ctx x, string p, string old,
            string borderT, string borderC, string grad, string gradColor, string glowBool, float glowOff,
            bool hpBlocks, bool shadowExisted)
        {
            // Expands one bar's look. p is the target prefix and old is the legacy prefix; both
            // are the same for the health, stagger, boss and ailment bars.
            x.Copy(old + "BackgroundColor", p + "BackgroundColor");
            // Opacity is 1 when the legacy key is missing.
            x.Set(p + "Opacity", x.Has(old + "Opacity") ? x.F(old + "Opacity") : 1f);

            float bt = x.F(borderT);
            x.Set(p + "Border", bt > 0f);
            // A legacy thickness of 0 disables the border but stores 1 as the thickness.
            x.Set(p + "BorderThickness", bt > 0f ? bt : 1f);
            x.Copy(borderC, p + "BorderColor");

            x.Set(p + "Gradient", x.B(grad));
            x.Copy(gradColor, p + "GradientColor");
            x.Copy(old + "GradientDirection", p + "GradientDirection");

            // When shadowExisted is false, the shadow is off with a distance of 2.5, softness 4
            // and BarShadowColor.
            float sd = shadowExisted ? x.F(old + "ShadowDistance") : 0f;
            x.Set(p + "Shadow", sd > 0f);
            x.Set(p + "ShadowDistance", sd > 0f ? sd : 2.5f);
            x.Set(p + "ShadowSoftness", shadowExisted ? x.F(old + "ShadowSoftness") : 4f);
            x.Set(p + "ShadowIntensity", 1f);
            x.Set(p + "ShadowColor", shadowExisted ? x.C(old + "ShadowColor") : BarShadowColor);

            float gs = x.F(old + "GlowSize");
            // With no legacy glow flag, a glow size above zero enables the glow; otherwise the
            // flag decides, and glowOff supplies the size if the legacy size is zero.
            bool glow = glowBool != null ? x.B(glowBool) : gs > 0f;
            x.Set(p + "Glow", glow);
            x.Set(p + "GlowSize", gs > 0f ? gs : glowOff);
            x.Set(p + "GlowIntensity", 1f);
            x.Copy(old + "GlowColor", p + "GlowColor");

            // A legacy shine value above zero both enables shine and becomes its intensity;
            // otherwise shine is off with 0.15 stored.
            float sh = x.F(old + "Shine");
            x.Set(p + "Shine", sh > 0f);
            x.Set(p + "ShineIntensity", sh > 0f ? sh : 0.15f);
            // Only bars with hpBlocks set, the health and boss bars, carry the per-HP block count
            // and block limit keys.
            string[] keys = hpBlocks
                ? new[] { "Pattern", "PatternColor", "PatternFillOnly", "PatternSegments", "PatternHpPerBlock", "PatternMaxBlocks", "PatternSpacing", "PatternThickness" }
                : new[] { "Pattern", "PatternColor", "PatternFillOnly", "PatternSegments", "PatternSpacing", "PatternThickness" };
            foreach (string k in keys) x.Copy(old + k, p + k);
        }

        private static void Icons(Ctx x, string p, string size, string spacing,
            string outlineW, string outlineC, float outlineOff)
        {
            x.Copy(size, p + "Size");
            x.Copy(spacing, p + "Spacing");
            // outlineOff is the stored width when the legacy outline is zero or less: 2 for stars,
            // 0.6 for the type icons and 1 for modifier icons.
            float w = x.F(outlineW);
            x.Set(p + "Outline", w > 0f);
            x.Set(p + "OutlineWidth", w > 0f ? w : outlineOff);
            x.Copy(outlineC, p + "OutlineColor");
        }

        private static void PlaceText(Ctx x, string p, string alignKey,
            string oxKey, string oyKey, float h, float bx, float by, float bh)
        {
            HAlign align = x.E<HAlign>(alignKey);
            // oy is the text's vertical offset from the bar's centre line, and half is half the
            // bar height.
            float ox = x.F(oxKey), oy = x.F(oyKey) - by, half = bh * 0.5f;
            BarPos pos; float dist, offY;
            // Text above the bar's top edge goes Above, below its bottom edge goes Below, and
            // anything between stays Inside with its offset kept and a distance of 4. Example: by
            // 10, bar height 20, legacy offset 40, height 16: oy 30, half 10, so Above with
            // distance 30 - 10 - 8 = 12.
            if (oy > half) { pos = BarPos.Above; dist = oy - half - h * 0.5f; offY = 0f; }
            else if (oy < -half) { pos = BarPos.Below; dist = -oy - half - h * 0.5f; offY = 0f; }
            else { pos = BarPos.Inside; dist = 4f; offY = oy; }
            x.Set(p + "Position", pos);
            // Right maps to End and Left to Start; any other alignment, including the enum
            // default, becomes Center.
            x.Set(p + "Alignment", align == HAlign.Right ? EdgeAlign.End : align == HAlign.Left ? EdgeAlign.Start : EdgeAlign.Center);
            x.Set(p + "Distance", dist);
            // The horizontal offset is always made relative to the bar, whichever position was
            // chosen.
            x.Set(p + "OffsetX", ox - bx);
            x.Set(p + "OffsetY", offY);
        }

        private static void PlaceSide(Ctx x, string p, BarSide side, float dist, float ox, float oy,
            float bx, float by, bool centerIsFree)
        {
            BarPos pos;
            switch (side)
            {
                case BarSide.Above: pos = BarPos.Above; break;
                case BarSide.Left: pos = BarPos.Left; break;
                case BarSide.Right: pos = BarPos.Right; break;
                // Center becomes Inside only for the stagger bar; the ailment bars pass false and
                // get Below. Any unlisted side also falls back to Below.
                case BarSide.Center: pos = centerIsFree ? BarPos.Inside : BarPos.Below; break;
                default: pos = BarPos.Below; break;
            }
            bool freeCenter = side == BarSide.Center && centerIsFree;
            x.Set(p + "Position", pos);
            x.Set(p + "Alignment", EdgeAlign.Center);
            x.Set(p + "Distance", dist);
            // Only a free Center placement subtracts the bar offset, because only there is the
            // legacy offset absolute; edge placements keep their offsets as given.
            x.Set(p + "OffsetX", freeCenter ? ox - bx : ox);
            x.Set(p + "OffsetY", freeCenter ? oy - by : oy);
        }

        private static void Ailments(Ctx x, string p, float bx, float by)
        {
            // The same legacy key name is used in the output for these ailment bar settings.
            x.Copy(p + "Thickness", null);
            x.Copy(p + "Length", null);
            x.Copy(p + "GlowFollowsGauge", null);
            // Only the Vertical legacy layout maps to a vertical bar; every other value, including
            // a missing key, becomes Horizontal.
            x.Set(p + "Orientation", x.E<AilmentBarLayout>(p + "Orientation") == AilmentBarLayout.Vertical
                ? BarOrientation.Vertical : BarOrientation.Horizontal);
            PlaceSide(x, p, x.E<BarSide>(p + "Position"), x.F(p + "Distance"),
                x.F(p + "OffsetX"), x.F(p + "OffsetY"), bx, by, false);
            // The ailment bars had no legacy shadow, so Look gives them the bar shadow defaults.
            Look(x, p, p, p + "OutlineWidth", p + "OutlineColor", p + "UseGradient", p + "GradientColor",
                p + "Glow", 6f, false, false);
        }

        private static void Symbol(Ctx x, string p, float bx, float by, float bw, float bh)
        {
            x.Copy("Enable" + p + "Indicator", null);
            x.Copy(p + "Symbol", null);
            x.Copy(p + "HiddenOffsetX");
            x.Copy(p + "HiddenOffsetY");
            IndicatorAnchor anchor = x.E<IndicatorAnchor>(p + "Anchor");
            HSide side = x.E<HSide>(p + "Side");
            // The int font size is read into a float so it can scale the side distance.
            float size = x.I(p + "FontSize");
            float ox = x.F(p + "OffsetX"), oy = x.F(p + "OffsetY");
            // Only the WhenHidden anchor attaches to the marker; every other anchor attaches to
            // the name.
            AnchorTo at = anchor == IndicatorAnchor.WhenHidden ? AnchorTo.Marker : AnchorTo.Name;
            BarPos pos; float dist;
            // A free indicator sits inside the bar with its offsets made relative to the bar,
            // while edge placements keep their legacy offsets.
            if (anchor == IndicatorAnchor.Free)
            {
                pos = BarPos.Inside; dist = 2f; ox -= bx; oy -= by;
            }
            else if (side == HSide.Above)
            {
                pos = BarPos.Above; dist = 2f;
            }
            else
            {
                // Any side other than Left goes Right, and the gap is a tenth of the font size,
                // for example 2 for a size of 20.
                pos = side == HSide.Left ? BarPos.Left : BarPos.Right; dist = size * 0.1f;
            }
            x.Set(p + "Anchor", at);
            x.Set(p + "Position", pos);
            x.Set(p + "Alignment", EdgeAlign.Center);
            x.Set(p + "Distance", dist);
            x.Set(p + "OffsetX", ox);
            x.Set(p + "OffsetY", oy);
            // Indicator text gets Bold, has no gradient, shadow or glow keys, and uses the Black
            // outline fallback.
            Text(x, p, p + "Font", p + "FontSize", null, TextStyle.Bold, null, p + "Color", null, null, null, null,
                p + "OutlineWidth", p + "OutlineColor", Black, null, null, null, null);
        }

    }
}
