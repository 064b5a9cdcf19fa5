using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using HPBarheim.Compat;
using HPBarheim.Hud;
using UnityEngine;

namespace HPBarheim.Config
{
    internal static class HPConfig
    {
        // Bumped on every settings change (see Init).
        public static int Version;

        // ---- 00 Layouts ---------------------------------------------------
        public static ConfigEntry<string> EnemyLayout, BossLayout;
        // ---- 00 Preview ---------------------------------------------------
        public static ConfigEntry<bool> PreviewEnemy, PreviewBoss, PreviewDamageNumbers, PreviewAilments;
        public static ConfigEntry<float> PreviewPositionX, PreviewPositionY;
        public static ConfigEntry<float> PreviewHealthPercent, PreviewMaxHealth, PreviewStaggerPercent;
        public static ConfigEntry<float> PreviewBossHealthPercent, PreviewBossMaxHealth;
        public static ConfigEntry<float> PreviewDamageInterval;
        public static ConfigEntry<string> PreviewName, PreviewBossName;
        public static ConfigEntry<int> PreviewStars, PreviewBossStars, PreviewWeaknessIcons;
        public static ConfigEntry<string> PreviewSlsModifiers, PreviewSlsBossModifiers;
        public static ConfigEntry<string> PreviewPovModifiers, PreviewPovBossModifiers;
        public static ConfigEntry<CllcEffect> PreviewCllcEffect;
        public static ConfigEntry<CllcInfusion> PreviewCllcInfusion;
        public static ConfigEntry<CllcAffix> PreviewCllcBossAffix;
        public static ConfigEntry<HudState> PreviewState;
        public static ConfigEntry<PreviewAwareness> PreviewAwarenessState;
        // ---- 01 General ---------------------------------------------------
        public static ConfigEntry<bool> Enabled, HideVanillaEnemyHud, RequireLineOfSight, ShowForTamed, AlwaysShowHealthBar;
        public static ConfigEntry<float> MaxDistance, ViewAngleDegrees, HudScale;
        public static ConfigEntry<float> DistanceScaleStart, DistanceScaleEnd, DistanceScaleMin;
        public static ConfigEntry<bool> EnableDistanceScaling;
        public static ConfigEntry<bool> EnableLargeEnemyScale;
        public static ConfigEntry<float> LargeEnemyMinHeight, LargeEnemyScale;
        public static ConfigEntry<bool> EnableStarScale;
        public static ConfigEntry<float>[] StarScales;
        public static ConfigEntry<float> WorldHeightOffset, HudOffsetX, HudOffsetY, ScreenEdgeMargin;
        public static ConfigEntry<bool> KeepOnScreenVertically;
        // ---- 02 Health Bar ------------------------------------------------
        public static ConfigEntry<bool> EnableHealthBar, EnablePhantomBar, LowHealthPulse;
        public static ConfigEntry<float> BarWidth, BarHeight, BarOffsetX, BarOffsetY;
        public static ConfigEntry<float> PhantomDelay, PhantomSpeed, LowHealthThreshold;
        public static ConfigEntry<Color> BarHostileColor, BarNeutralColor, BarFriendlyColor, PhantomColor, LowHealthColor;
        public static BarLook BarLook;
        // ---- 03 Enemy Name ------------------------------------------------
        public static ConfigEntry<bool> EnableEnemyName;
        public static ConfigEntry<bool> NameWrap;
        public static ConfigEntry<float> NameWrapExtraWidth;
        public static Placement NamePlace;
        public static TextSet NameText;
        // ---- 04 Health Text -----------------------------------------------
        public static ConfigEntry<bool> EnableHealthText, ShowCurrentHealth, ShowMaxHealth, AbbreviateLargeNumbers;
        public static Placement HealthTextPlace;
        public static TextSet HealthText;
        // ---- 05 Enemy Level -----------------------------------------------
        public static ConfigEntry<bool> EnableEnemyLevel;
        public static ConfigEntry<int> EnemyLevelMinimum;
        public static ConfigEntry<string> EnemyLevelFormat;
        public static Placement LevelPlace;
        public static TextSet LevelText;
        // ---- 06 Enemy Stars -----------------------------------------------
        public static ConfigEntry<bool> EnableEnemyStars;
        public static ConfigEntry<int> EnemyStarMax;
        public static ConfigEntry<string> EnemyStarCountFormat;
        public static ConfigEntry<Color> EnemyStarColor;
        public static Placement StarPlace;
        public static IconLook StarIcons;
        public static TextSet StarCountText;
        // ---- 07 Weakness Icons --------------------------------------------
        public static ConfigEntry<bool> EnableWeaknessIcons;
        public static Placement WeaknessPlace;
        public static IconLook WeaknessIcons;
        // ---- 08 Modifier Icons --------------------------------------------
        public static ConfigEntry<int> ModifierIconMax;
        public static ConfigEntry<string> ModifierIconMoreFormat;
        public static Placement ModifierPlace;
        public static ConfigEntry<BarOrientation> ModifierIconOrientation;
        public static IconLook ModifierIcons;
        public static TextSet ModifierMoreText;
        // ---- 09 Stagger Bar -----------------------------------------------
        public static ConfigEntry<bool> EnableStaggerBar, StaggerBarOnlyWhenActive;
        public static ConfigEntry<BarOrientation> StaggerBarOrientation;
        public static ConfigEntry<float> StaggerBarWidth, StaggerBarHeight, StaggerFlashSeconds;
        public static ConfigEntry<Color> StaggerBarColor, StaggerBarFlashColor;
        public static Placement StaggerPlace;
        public static BarLook StaggerLook;
        // ---- 10 Ailment Bars (Path of Valheiman) ---------------------------
        public static AilmentBarSet Ailment, BossAilment;
        // ---- 11 / 12 Indicators ---------------------------------------------
        public static ConfigEntry<bool> EnableAlertedIndicator, AlertedPulse, AlertedHideWithHealthBar;
        public static ConfigEntry<string> AlertedSymbol;
        public static ConfigEntry<float> AlertedHiddenOffsetX, AlertedHiddenOffsetY;
        public static Placement AlertedPlace;
        public static TextSet AlertedText;
        public static ConfigEntry<bool> EnableAwareIndicator, AwarePulse, AwareHideWithHealthBar;
        public static ConfigEntry<string> AwareSymbol;
        public static ConfigEntry<float> AwareHiddenOffsetX, AwareHiddenOffsetY;
        public static Placement AwarePlace;
        public static TextSet AwareText;
        // ---- 13 Damage Numbers ---------------------------------------------
        public static ConfigEntry<bool> EnableDamageNumbers, HideVanillaDamageNumbers, ShowDamageTaken, EnableHealNumbers,
            EnableBlockedNumbers, EnableTooHardNumbers, DamageNumberShowDecimals, DamageNumberAbbreviate,
            DamageNumberStaggeredAsHeavy, DamageNumberPop;
        public static ConfigEntry<string> WeakNumberFormat, ResistantNumberFormat, HealNumberFormat, BlockedNumberFormat;
        public static ConfigEntry<int> DamageNumberMaxCount;
        public static ConfigEntry<float> DamageNumberHeavyScale, DamageNumberKillScale, DamageNumberHeavyThreshold,
            DamageNumberDuration, DamageNumberRise, DamageNumberDriftX, DamageNumberMaxDistance, DamageNumberMinDamage;
        public static ConfigEntry<Color> DamageNumberColor, DamageNumberWeakColor, DamageNumberResistantColor, DamageNumberHeavyColor,
            DamageNumberKillColor, DamageNumberTakenColor, HealNumberColor, BlockedNumberColor, TooHardNumberColor;
        public static TextSet DamageNumberText;
        // ---- 14 Boss Bar ----------------------------------------------------
        public static ConfigEntry<bool> EnableBossBar, HideVanillaBossHud, BossShowWhenAlerted, BossBarPhantom, BossBarLowHealthPulse;
        public static ConfigEntry<float> BossMaxDistance, BossBarWidth, BossBarHeight, BossBarOffsetX, BossBarOffsetY,
            BossBarStackSpacing, BossBarFadeSeconds, BossBarPhantomDelay, BossBarPhantomSpeed, BossBarLowHealthThreshold;
        public static ConfigEntry<int> BossMaxBars;
        public static ConfigEntry<Color> BossBarFillColor, BossBarPhantomColor, BossBarLowHealthColor;
        public static BarLook BossBarLook;
        // ---- 15 Boss Name ---------------------------------------------------
        public static ConfigEntry<bool> EnableBossName;
        public static Placement BossNamePlace;
        public static TextSet BossNameText;
        // ---- 16 Boss Health Text --------------------------------------------
        public static ConfigEntry<bool> EnableBossHealthText, BossHealthTextAbbreviate;
        public static ConfigEntry<BossHpTextMode> BossHealthTextMode;
        public static Placement BossHealthTextPlace;
        public static TextSet BossHealthText;
        // ---- 18 Boss Stars --------------------------------------------------
        public static ConfigEntry<bool> EnableBossStars;
        public static ConfigEntry<int> BossStarMax;
        public static ConfigEntry<string> BossStarCountFormat;
        public static ConfigEntry<Color> BossStarColor;
        public static Placement BossStarPlace;
        public static IconLook BossStarIcons;
        public static TextSet BossStarCountText;
        // ---- 19 Boss Modifier Icons -----------------------------------------
        public static ConfigEntry<int> BossModifierIconMax;
        public static ConfigEntry<string> BossModifierIconMoreFormat;
        public static Placement BossModifierPlace;
        public static IconLook BossModifierIcons;
        public static TextSet BossModifierMoreText;
        // ---- 20 Creature Level & Loot Control --------------------------------
        public static ConfigEntry<CllcEffectDisplay> CllcEffectMode;
        public static ConfigEntry<CllcShow> CllcInfusionInName;
        public static ConfigEntry<bool> CllcAffixInBossName, CllcInfusionWeakness, CllcMergeTwinBosses;
        public static ConfigEntry<Color> CllcAggressiveColor, CllcQuickColor, CllcRegeneratingColor,
            CllcCuriousColor, CllcSplittingColor, CllcArmoredColor;
        // ---- 98 Compatibility -----------------------------------------------
        public static ConfigEntry<bool> CreatureLevelControlSupport, StarLevelSystemSupport;
        public static ConfigEntry<SlsModifierDisplay> StarLevelSystemModifiers;
        public static ConfigEntry<bool> PathOfValheimanSupport, PathOfValheimanColors,
            PathOfValheimanGauges, PathOfValheimanModifiers;
        public static ConfigEntry<PovModifierIcons> PathOfValheimanModifierIcons;
        // ---- 99 Advanced ----------------------------------------------------
        public static ConfigEntry<bool> DebugLogging, WarnAboutZenTargeting, WarnAboutSeneaLUI;
        public static ConfigEntry<int> CanvasSortingOrder;
        public static ConfigEntry<float> OutlineFaceCompensation;
        public static ConfigEntry<string> AppliedEnemyLayout, AppliedBossLayout;
        public static ConfigEntry<int> ConfigLayout;

        // ------------------------------------------------------------------

        private static ConfigFile _cfg;
        private static string _section;
        private static int _order;
        private static string[] _fonts;
        private static string _defaultFont;
        private static Dictionary<string, object> _defaults;
        private static List<string> _missingDefaults;
        // True when the file held no settings yet.
        internal static bool FreshInstall;
        // Visibility condition of the current section; set by Section(), read by Bind().
        private static Func<bool> _sectionIf;

        // Shared wording, so the panel reads the same in every section.
        private const string HexHelp =
            " Colors are hex RRGGBBAA; the last two digits are the opacity (FF = solid, 80 = half see-through, 00 = invisible).";
        private const string StyleHelp = "Text style. Combine any of Bold, Italic, UpperCase and SmallCaps, separated by commas (None = plain).";
        private const string IntensityHelp = " 1 = as strong as its color allows, 0.5 = half as strong, 0 = invisible.";
        private const string NotFixed = " Fine adjustment on top of Position, Alignment and Distance.";
        private const int CurrentLayout = 13;
        private const string CllcSection = "20. Creature Level & Loot Control";

        // Settings bound after this go into the named section, shown only while
        // visibleIf holds.
        private static void Section(string name, Func<bool> visibleIf = null)
        {
            _section = name;
            _sectionIf = visibleIf;
        }

        private static bool PovInstalled() { return Compat.PathOfValheimanSupport.Installed; }
        private static bool CllcInstalled() { return Compat.CreatureLevelControlSupport.Installed; }
        private static bool SlsInstalled() { return Compat.StarLevelSystemSupport.Installed; }

        private static ConfigEntry<T> Bind<T>(string key, T value, string description,
            AcceptableValueBase values = null, bool advanced = false,
            bool hidden = false, Func<bool> visibleIf = null)
        {
            var attributes = new ConfigurationManagerAttributes { Order = _order-- };
            if (advanced) attributes.IsAdvanced = true;
            if (LayoutManager.NotInLayouts.Contains(key))
                description += " (Not saved in layouts.)";
            if (hidden) attributes.Hidden = true;
            // Both the section's and the setting's own condition must hold.
            var sectionIf = _sectionIf;
            attributes.VisibleIf = sectionIf == null ? visibleIf
                : visibleIf == null ? sectionIf
                : () => sectionIf() && visibleIf();
            return _cfg.Bind(_section, key, value, new ConfigDescription(description, values, attributes));
        }
        // The setting's editing box is replaced by the given drawer.
        private static ConfigEntry<string> BindLayout(string key, string value, string description,
            Action<ConfigEntryBase> drawer)
        {
            var attributes = new ConfigurationManagerAttributes
            {
                Order = _order--,
                CustomDrawer = drawer,
                HideSettingName = true,
                HideDefaultButton = true,
            };
            return _cfg.Bind(_section, key, value, new ConfigDescription(description, null, attributes));
        }

        // Built-in default for a key, from the converted legacy defaults; a key
        // missing there uses the fallback and is reported after Init.
        private static T D<T>(string key, T fallback)
        {
            if (_defaults != null && _defaults.TryGetValue(key, out object value) && value is T t)
                return t;
            _missingDefaults?.Add(key);
            return fallback;
        }

        private static AcceptableValueRange<float> Range(float min, float max)
        {
            return new AcceptableValueRange<float>(min, max);
        }

        private static AcceptableValueRange<int> Range(int min, int max)
        {
            return new AcceptableValueRange<int>(min, max);
        }

        private static ConfigEntry<string> BindFont(string key, string what)
        {
            return Bind(key, _defaultFont,
                "Font of " + what + ". \"Default\" = Valheim's own font. To add more fonts, put .ttf or .otf files next to HPBarheim.dll and restart the game.",
                new AcceptableValueList<string>(_fonts));
        }

        // Where something sits against the bar (or, with an anchor, against the name).
        private static Placement BindPlacement(string p, string what, string against, bool anchor = false,
            string anchorHelp = null, bool nameTakesSpot = false, bool nameSide = false)
        {
            var pl = new Placement();
            if (anchor)
                pl.Anchor = Bind(p + "Anchor", D(p + "Anchor", AnchorTo.Bar),
                    anchorHelp ?? "What " + what + " is placed against. Bar = the health bar. Name = the enemy's name, so it follows the name when it wraps onto two lines or rises over the modifier icons.");
            if (anchor && nameSide)
                pl.NameSide = Bind(p + "NameSide", NameSide.Below,
                    "With Anchor = Name: where " + what + " go around the name. Below = under the name, which rises above them to make room. Above = over the name (the name stays where it is; a name split in two lines, or one with modifier words added, pushes them up). Left / Right = beside the name. Distance and the offsets apply to Above, Left and Right.",
                    visibleIf: () => pl.OnName);
            Func<bool> sideUsed = nameTakesSpot ? new Func<bool>(() => !pl.OnName) : null;
            pl.Position = Bind(p + "Position", D(p + "Position", BarPos.Above),
                "Which side of " + (anchor && !nameTakesSpot ? "what it is anchored to" : against) + " " + what +
                " sits on: Above, Below, Inside (over it), Left or Right.",
                visibleIf: sideUsed);
            pl.Alignment = Bind(p + "Alignment", D(p + "Alignment", EdgeAlign.Center),
                "Where along that side: Start = its left end (its top end on the Left and Right sides), Center = the middle, End = its right end (bottom end).",
                visibleIf: sideUsed);
            pl.Distance = Bind(p + "Distance", D(p + "Distance", 2f),
                "Gap between " + what + " and the edge it sits against, in pixels. Negative values make them overlap. Not used with Inside.",
                Range(-100f, 300f),
                visibleIf: () => (pl.OnName && pl.NameSide != null)
                    ? pl.NameSide.Value != NameSide.Below
                    : pl.Position.Value != BarPos.Inside && (sideUsed == null || sideUsed()));
            pl.OffsetX = Bind(p + "OffsetX", D(p + "OffsetX", 0f),
                "Moves " + what + " left or right, in pixels. Positive = right." + NotFixed, Range(-500f, 500f));
            pl.OffsetY = Bind(p + "OffsetY", D(p + "OffsetY", 0f),
                "Moves " + what + " up or down, in pixels. Positive = up." + NotFixed, Range(-500f, 500f));
            return pl;
        }

        private static TextSet BindText(string p, string what, bool color = true, bool glow = true)
        {
            var t = new TextSet();
            t.Font = BindFont(p + "Font", what);
            t.FontSize = Bind(p + "FontSize", D(p + "FontSize", 16), "Text size of " + what + ".", Range(6, 96));
            t.FontStyle = Bind(p + "FontStyle", D(p + "FontStyle", TextStyle.None), StyleHelp);
            t.LetterSpacing = Bind(p + "LetterSpacing", D(p + "LetterSpacing", 0f),
                "Extra space between letters. 0 = normal, negative = tighter.", Range(-10f, 60f));
            if (color)
            {
                t.Color = Bind(p + "Color", D(p + "Color", Color.white), "Color of " + what + "." + HexHelp,
                    visibleIf: () => !t.Gradient.Value);
                t.Gradient = Bind(p + "Gradient", D(p + "Gradient", false),
                    "Colors " + what + " with a blend of two colors instead of one.");
                t.GradientColorA = Bind(p + "GradientColorA", D(p + "GradientColorA", Color.white),
                    "First color of the blend: top of the letters (Vertical) or left side (Horizontal).",
                    visibleIf: () => t.Gradient.Value);
                t.GradientColorB = Bind(p + "GradientColorB", D(p + "GradientColorB", Color.white),
                    "Second color of the blend: bottom of the letters (Vertical) or right side (Horizontal).",
                    visibleIf: () => t.Gradient.Value);
                t.GradientDirection = Bind(p + "GradientDirection", D(p + "GradientDirection", GradientDirection.Vertical),
                    "Vertical = color A on top, B at the bottom. Horizontal = A on the left, B on the right.",
                    visibleIf: () => t.Gradient.Value);
            }
            t.Outline = Bind(p + "Outline", D(p + "Outline", true),
                "Dark edge around the letters; it keeps the text readable on bright backgrounds.");
            t.OutlineWidth = Bind(p + "OutlineWidth", D(p + "OutlineWidth", 0.3f),
                "Thickness of the edge, from 0 to 1 (very thick).", Range(0f, 1f), visibleIf: () => t.Outline.Value);
            t.OutlineColor = Bind(p + "OutlineColor", D(p + "OutlineColor", Color.black),
                "Color of the edge." + HexHelp, visibleIf: () => t.Outline.Value);
            t.Shadow = Bind(p + "Shadow", D(p + "Shadow", false),
                "Drop shadow under the letters, shifted down and to the right.");
            t.ShadowDistance = Bind(p + "ShadowDistance", D(p + "ShadowDistance", 0.3f),
                "How far the shadow sits from the letters, from 0 to 1.", Range(0f, 1f), visibleIf: () => t.Shadow.Value);
            t.ShadowSoftness = Bind(p + "ShadowSoftness", D(p + "ShadowSoftness", 0.25f),
                "How blurry the shadow is, from 0 (sharp) to 1 (very soft).", Range(0f, 1f), visibleIf: () => t.Shadow.Value);
            t.ShadowIntensity = Bind(p + "ShadowIntensity", D(p + "ShadowIntensity", 1f),
                "How strong the shadow is." + IntensityHelp, Range(0f, 1f), visibleIf: () => t.Shadow.Value);
            t.ShadowColor = Bind(p + "ShadowColor", D(p + "ShadowColor", Color.black),
                "Color of the shadow." + HexHelp, visibleIf: () => t.Shadow.Value);
            if (glow)
            {
                t.Glow = Bind(p + "Glow", D(p + "Glow", false), "Soft halo behind the letters.");
                t.GlowSize = Bind(p + "GlowSize", D(p + "GlowSize", 0.3f),
                    "How far the halo reaches, from 0 to 1 (large).", Range(0f, 1f), visibleIf: () => t.Glow.Value);
                t.GlowIntensity = Bind(p + "GlowIntensity", D(p + "GlowIntensity", 1f),
                    "How strong the halo is." + IntensityHelp, Range(0f, 1f), visibleIf: () => t.Glow.Value);
                t.GlowColor = Bind(p + "GlowColor", D(p + "GlowColor", Color.white),
                    "Color of the halo." + HexHelp, visibleIf: () => t.Glow.Value);
            }
            return t;
        }

        private static BarLook BindBarLook(string p, string what, bool hpBlocks, string gradientHelp)
        {
            var b = new BarLook();
            b.Background = Bind(p + "BackgroundColor", D(p + "BackgroundColor", new Color(0f, 0f, 0f, 0.65f)),
                "Color of the empty part of " + what + "." + HexHelp);
            b.Opacity = Bind(p + "Opacity", D(p + "Opacity", 1f),
                "Transparency of the whole of " + what + " at once (background, fill, frame, effects and texture). 1 = solid, 0.5 = half see-through.",
                Range(0.1f, 1f));
            b.Border = Bind(p + "Border", D(p + "Border", true), "Frame around " + what + ".");
            b.BorderThickness = Bind(p + "BorderThickness", D(p + "BorderThickness", 1f),
                "Thickness of the frame, in pixels.", Range(0f, 30f), visibleIf: () => b.Border.Value);
            b.BorderColor = Bind(p + "BorderColor", D(p + "BorderColor", Color.black),
                "Color of the frame." + HexHelp, visibleIf: () => b.Border.Value);
            b.Gradient = Bind(p + "Gradient", D(p + "Gradient", false), gradientHelp);
            b.GradientColor = Bind(p + "GradientColor", D(p + "GradientColor", Color.white),
                "The other color of the blend." + HexHelp, visibleIf: () => b.Gradient.Value);
            b.GradientDirection = Bind(p + "GradientDirection", D(p + "GradientDirection", GradientDirection.Vertical),
                "Direction of the blend on screen: Vertical = bottom to top, Horizontal = left to right.",
                visibleIf: () => b.Gradient.Value);
            b.Shadow = Bind(p + "Shadow", D(p + "Shadow", false),
                "Drop shadow under " + what + ", shifted down and to the right.");
            b.ShadowDistance = Bind(p + "ShadowDistance", D(p + "ShadowDistance", 2.5f),
                "How far the shadow is shifted, in pixels.", Range(0f, 30f), visibleIf: () => b.Shadow.Value);
            b.ShadowSoftness = Bind(p + "ShadowSoftness", D(p + "ShadowSoftness", 4f),
                "How blurry the shadow's edge is, in pixels. 0 = hard edge.", Range(0f, 30f), visibleIf: () => b.Shadow.Value);
            b.ShadowIntensity = Bind(p + "ShadowIntensity", D(p + "ShadowIntensity", 1f),
                "How strong the shadow is." + IntensityHelp, Range(0f, 1f), visibleIf: () => b.Shadow.Value);
            b.ShadowColor = Bind(p + "ShadowColor", D(p + "ShadowColor", new Color(0f, 0f, 0f, 0.6f)),
                "Color of the shadow." + HexHelp, visibleIf: () => b.Shadow.Value);
            b.Glow = Bind(p + "Glow", D(p + "Glow", false), "Soft glow around " + what + ".");
            b.GlowSize = Bind(p + "GlowSize", D(p + "GlowSize", 6f),
                "How far the glow reaches, in pixels.", Range(0.5f, 30f), visibleIf: () => b.Glow.Value);
            b.GlowIntensity = Bind(p + "GlowIntensity", D(p + "GlowIntensity", 1f),
                "How strong the glow is." + IntensityHelp, Range(0f, 1f), visibleIf: () => b.Glow.Value);
            b.GlowColor = Bind(p + "GlowColor", D(p + "GlowColor", new Color(1f, 1f, 1f, 0.5f)),
                "Color of the glow." + HexHelp, visibleIf: () => b.Glow.Value);
            b.Shine = Bind(p + "Shine", D(p + "Shine", false), "Glossy highlight on one half of " + what + ".");
            b.ShineIntensity = Bind(p + "ShineIntensity", D(p + "ShineIntensity", 0.15f),
                "How strong the highlight is, from 0 to 1.", Range(0f, 1f), visibleIf: () => b.Shine.Value);
            b.Pattern = Bind(p + "Pattern", D(p + "Pattern", BarPattern.None),
                "Texture drawn over the fill (the colors underneath stay the same).\nNone = plain bar.\n" +
                (hpBlocks ? "HpBlocks = a line every N health points, so tougher enemies show more blocks (see " + p + "PatternHpPerBlock).\n" : "") +
                "Segments = equal cells (see " + p + "PatternSegments).\nStripes, Diagonal, DiagonalReverse, Chevrons (>>>) and Diamonds = repeating decorative textures." +
                (hpBlocks ? "" : " (HpBlocks is not available here and counts as None.)"));
            Func<bool> patterned = () => b.Pattern.Value != BarPattern.None;
            Func<bool> repeating = () => b.Pattern.Value != BarPattern.None
                && b.Pattern.Value != BarPattern.Segments && b.Pattern.Value != BarPattern.HpBlocks;
            b.PatternColor = Bind(p + "PatternColor", D(p + "PatternColor", new Color(0f, 0f, 0f, 0.6f)),
                "Color of the texture; its opacity sets how visible it is." + HexHelp, visibleIf: patterned);
            b.PatternFillOnly = Bind(p + "PatternFillOnly", D(p + "PatternFillOnly", false),
                "On = the texture (and the shine) only covers the filled part. Off = it covers the whole bar, including the empty part.",
                visibleIf: patterned);
            b.PatternSegments = Bind(p + "PatternSegments", D(p + "PatternSegments", 10),
                "Segments texture: number of equal cells. 10 = a line every 10%, 4 = every 25%.", Range(2, 65),
                visibleIf: () => b.Pattern.Value == BarPattern.Segments);
            if (hpBlocks)
            {
                b.PatternHpPerBlock = Bind(p + "PatternHpPerBlock", D(p + "PatternHpPerBlock", 0f),
                    "HpBlocks texture: health points per block. 0 = automatic: the first of 25, 50, 100, 250, 500, 1000, 2500... that keeps the bar at or under " + p + "PatternMaxBlocks blocks.",
                    Range(0f, 100000f), visibleIf: () => b.Pattern.Value == BarPattern.HpBlocks);
                b.PatternMaxBlocks = Bind(p + "PatternMaxBlocks", D(p + "PatternMaxBlocks", 20),
                    "HpBlocks texture in automatic mode: the most blocks the bar may show. Lower = fewer, bigger blocks.",
                    Range(2, 65), visibleIf: () => b.Pattern.Value == BarPattern.HpBlocks);
            }
            b.PatternSpacing = Bind(p + "PatternSpacing", D(p + "PatternSpacing", 6f),
                "Stripes, Diagonal, DiagonalReverse, Chevrons and Diamonds: distance between repeats, in pixels.",
                Range(2f, 60f), visibleIf: repeating);
            b.PatternThickness = Bind(p + "PatternThickness", D(p + "PatternThickness", 1.5f),
                "Thickness of the texture lines, in pixels (for Diamonds: the size of each diamond).",
                Range(0.5f, 20f), visibleIf: patterned);
            return b;
        }

        private static IconLook BindIcons(string p, string what, float minSize, float maxSize, float maxOutline)
        {
            var i = new IconLook();
            i.Size = Bind(p + "Size", D(p + "Size", 16f), "Size of each of " + what + ", in pixels.", Range(minSize, maxSize));
            i.Spacing = Bind(p + "Spacing", D(p + "Spacing", 2f), "Gap between " + what + ", in pixels.", Range(0f, 40f));
            i.Outline = Bind(p + "Outline", D(p + "Outline", true), "Dark edge around each of " + what + ", for readability.");
            i.OutlineWidth = Bind(p + "OutlineWidth", D(p + "OutlineWidth", 1f),
                "Thickness of the edge, in pixels.", Range(0f, maxOutline), visibleIf: () => i.Outline.Value);
            i.OutlineColor = Bind(p + "OutlineColor", D(p + "OutlineColor", Color.black),
                "Color of the edge." + HexHelp, visibleIf: () => i.Outline.Value);
            return i;
        }

        private static AilmentBarSet BindAilmentSet(string p, string who)
        {
            var a = new AilmentBarSet();
            a.Orientation = Bind(p + "Orientation", D(p + "Orientation", BarOrientation.Horizontal),
                "Horizontal = the gauges are laid out in a row and fill from left to right. Vertical = each gauge is an upright bar that fills from the bottom up, side by side (works best on the Left or Right side).");
            a.Place = BindPlacement(p, "the gauges", "the health bar of " + who);
            a.Thickness = Bind(p + "Thickness", D(p + "Thickness", 6f), "Thickness of each gauge, in pixels.", Range(1f, 24f));
            a.Length = Bind(p + "Length", D(p + "Length", 0f),
                "Length of the gauges, in pixels. 0 = automatic: as wide as the health bar when Horizontal, 30 pixels tall when Vertical.",
                Range(0f, 600f));
            a.Look = BindBarLook(p, "each gauge", hpBlocks: false,
                "Blends each gauge from its own color into " + p + "GradientColor instead of one flat color.");
            a.GlowFollowsGauge = Bind(p + "GlowFollowsGauge", D(p + "GlowFollowsGauge", true),
                "On = each gauge's glow takes that gauge's own color (fire orange, poison green...), keeping the opacity of " + p +
                "GlowColor. Off = every gauge uses " + p + "GlowColor as it is.",
                visibleIf: () => a.Look.Glow.Value);
            return a;
        }

        // Reads the settings of a file from before 1.3 (one without ConfigLayout)
        // and takes them off the orphaned entries.
        private static Dictionary<string, object> TakeLegacyValues(ConfigFile c)
        {
            try
            {
                var orphans = Orphans(c);
                if (orphans == null || orphans.Count == 0) return null;
                foreach (var key in orphans.Keys)
                    if (key.Key == "ConfigLayout") return null;
                var values = LegacySettings.Defaults();
                var remove = new List<ConfigDefinition>();
                var moves = new List<ConfigDefinition>();
                var taken = new HashSet<string>();
                int changed = 0;
                foreach (var pair in orphans)
                {
                    string key = pair.Key.Key;
                    if (RemovedKeys.Contains(key)) { remove.Add(pair.Key); continue; }
                    if (RenamedKeys.TryGetValue(key, out string renamed)) key = renamed;
                    if (MovedKeys.TryGetValue(key, out var moved))
                    {
                        if (moved[0] == pair.Key.Section) moves.Add(pair.Key);
                        continue;
                    }
                    if (!LegacySettings.Table.TryGetValue(key, out var entry)) continue;
                    remove.Add(pair.Key);
                    // A setting's old value in its own section wins over a copy in
                    // another section.
                    bool own = pair.Key.Section == entry.Section;
                    if (!own && taken.Contains(key)) continue;
                    if (!LegacySettings.TryParse(entry.Type, pair.Value, out object value)) continue;
                    values[key] = value;
                    if (own) taken.Add(key);
                    changed++;
                }
                if (changed == 0 && remove.Count == 0 && moves.Count == 0) return null;
                foreach (var definition in moves)
                {
                    var moved = MovedKeys[definition.Key];
                    var target = new ConfigDefinition(moved[1], definition.Key);
                    if (!orphans.ContainsKey(target)) orphans[target] = orphans[definition];
                    orphans.Remove(definition);
                }
                foreach (var definition in remove) orphans.Remove(definition);
                Plugin.Log.LogInfo("Config: found a config file from before 1.3 (" + changed +
                    " visual settings); converting it to the new layout.");
                return values;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Config: could not read the old settings (" + e.Message +
                    "); they keep their defaults.");
                return null;
            }
        }

        private static string LayoutOfPreset(string preset, bool boss)
        {
            if (boss)
                return !Enum.IsDefined(typeof(BossPreset), preset ?? "") ? null : preset;
            if (!Enum.IsDefined(typeof(HudPreset), preset ?? "")) return null;
            var value = (HudPreset)Enum.Parse(typeof(HudPreset), preset);
            return HudPresetLayouts[(int)value];
        }

        private static void MigratePresetNames(ConfigFile cfg)
        {
            try
            {
                var orphans = Orphans(cfg);
                if (orphans == null || orphans.Count == 0) return;
                Move(orphans, "00. Preset", "Preset", "EnemyHudLayout", boss: false);
                Move(orphans, "00. Preset", "BossBarPreset", "BossBarLayout", boss: true);
                Move(orphans, "99. Advanced", "AppliedPreset", "AppliedEnemyHudLayout", boss: false, "99. Advanced");
                Move(orphans, "99. Advanced", "AppliedBossPreset", "AppliedBossBarLayout", boss: true, "99. Advanced");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Config: could not read the old preset names (" + e.Message + ").");
            }
        }

        private static string SlsNames => string.Join(", ", Compat.StarLevelSystemSupport.ModifierNames);

        // Moves every orphaned setting of one section into another.
        private static void MigrateSection(ConfigFile c, string from, string to)
        {
            try
            {
                var orphans = Orphans(c);
                if (orphans == null || orphans.Count == 0) return;
                var add = new List<ConfigDefinition>();
                foreach (var def in orphans.Keys)
                    if (def.Section == from) add.Add(def);
                foreach (var def in add)
                {
                    var target = new ConfigDefinition(to, def.Key);
                    if (!orphans.ContainsKey(target)) orphans[target] = orphans[def];
                    orphans.Remove(def);
                }
                if (add.Count > 0)
                    Plugin.Log.LogInfo("Config: section \"" + from + "\" is now \"" + to + "\" (" + add.Count + " settings moved).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Config: could not move the settings of \"" + from + "\" (" + e.Message + ").");
            }
        }

        private static void DropSetting(ConfigFile c, string section, string key)
        {
            try
            {
                var orphans = Orphans(c);
                if (orphans != null) orphans.Remove(new ConfigDefinition(section, key));
            }
            catch (Exception) { }
        }

        // Replaces an old preset key with the new layout key, its value turned
        // into the matching layout name.
        private static void Move(Dictionary<ConfigDefinition, string> orphans,
            string section, string key, string newKey, bool boss, string newSection = "00. Layouts")
        {
            var definition = new ConfigDefinition(section, key);
            if (!orphans.TryGetValue(definition, out var value))
                return;
            orphans.Remove(definition);
            var target = new ConfigDefinition(newSection, newKey);
            if (!orphans.ContainsKey(target))
                orphans[target] = LayoutOfPreset(value?.Trim(), boss) ?? "";
        }

        // Writes the converted old values onto the bound settings, after keeping a
        // copy of the old file.
        private static void ApplyLegacyValues(ConfigFile c, Dictionary<string, object> legacy)
        {
            try
            {
                try
                {
                    string path = c.ConfigFilePath;
                    if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                        System.IO.File.Copy(path, path + ".before-1.3.bak", true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Config: could not back up the old file (" + e.Message + ").");
                }
                var values = LegacyConverter.Convert(legacy);
                var bound = new Dictionary<string, ConfigEntryBase>();
                foreach (var definition in c.Keys)
                    bound[definition.Key] = c[definition];
                int applied = 0;
                foreach (var pair in values)
                {
                    if (!bound.TryGetValue(pair.Key, out var entry)) continue;
                    if (pair.Value == null || pair.Value.GetType() != entry.SettingType) continue;
                    entry.BoxedValue = pair.Value;
                    applied++;
                }
                Plugin.Log.LogInfo("Config: " + applied + " settings converted to the 1.3 layout. " +
                    "A copy of the old file was kept as " + System.IO.Path.GetFileName(c.ConfigFilePath) + ".before-1.3.bak.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Config: could not convert the old settings (" + e.Message +
                    "); they keep their defaults.");
            }
        }

        // Entries read from the file that no setting has claimed (a non-public
        // property of ConfigFile).
        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile c)
        {
            return AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                ?.GetValue(c, null) as Dictionary<ConfigDefinition, string>;
        }

        public static void Init(ConfigFile c)
        {
            _cfg = c;
            _order = 100000;
            _fonts = FontProvider.Discover();
            // The bundled Russo One font is the default when it is there; otherwise
            // the game's own font.
            _defaultFont = Array.IndexOf(_fonts, "RussoOne-Regular.ttf") >= 0
                ? "RussoOne-Regular.ttf" : "Default";

            _missingDefaults = new List<string>();
            // The built-in defaults: the 1.2 defaults, converted to the current keys.
            _defaults = LegacyConverter.Convert(LegacySettings.Defaults());

            // No orphaned entries at all: the file is new.
            var orphansBefore = Orphans(c);
            FreshInstall = orphansBefore != null && orphansBefore.Count == 0;

            // Save once at the end instead of after every bound key.
            bool saveOnSet = c.SaveOnConfigSet;
            c.SaveOnConfigSet = false;
            Dictionary<string, object> legacy = TakeLegacyValues(c);
            MigratePresetNames(c);
            MigrateSection(c, "19. Creature Level & Loot Control", CllcSection);
            DropSetting(c, "00. Preview", "PreviewModifierIcons");

            Section("00. Layouts");
            EnemyLayout = BindLayout("EnemyHudLayout", "Default",
                "Layout of the enemy HUD: everything in sections 02 to 13 (sizes, positions, colors, effects, fonts and texts), except the settings marked \"Not saved in layouts\". In the Configuration Manager this is a panel to load, save and share layouts. In this file: the name of the layout to use; change it while the game is closed and it is loaded at the next start.\nBuilt-in layouts: " +
                string.Join(", ", LayoutManager.EnemyBuiltInNames) +
                ".\nYour own layouts are .json files in BepInEx/config/HPBarheim/layouts/enemy.",
                LayoutPanel.DrawEnemy);
            BossLayout = BindLayout("BossBarLayout", "Default",
                "Layout of the boss bar: everything in sections 14 to 19, except the settings marked \"Not saved in layouts\". Works like EnemyHudLayout.\nBuilt-in layouts: " +
                string.Join(", ", LayoutManager.BossBuiltInNames) +
                ".\nYour own layouts are .json files in BepInEx/config/HPBarheim/layouts/boss.",
                LayoutPanel.DrawBoss);

            // Sample enemy HUD, boss bar and damage numbers; turned off at every start.
            Section("00. Preview");
            PreviewEnemy = Bind("PreviewEnemy", false,
                "Shows a sample enemy HUD on the screen, drawn with exactly the same code and settings as the real ones, so you can try every setting without an enemy around. Everything you change in the other sections shows on it right away. Its options are listed below while it is on. Turned off every time the game starts.");
            PreviewBoss = Bind("PreviewBoss", false,
                "Shows a sample boss bar at the top of the screen (under any real boss bars). Its options are listed below while it is on. Turned off every time the game starts.");
            PreviewDamageNumbers = Bind("PreviewDamageNumbers", false,
                "Shows every kind of floating damage number in turn, under the sample enemy HUD (or where it would be): 42 normal, 128 heavy (a critical or big hit), 84 weak, 21 resistant, 57 killing blow, 35 damage taken, +15 healing, 12 blocked and \"too hard\". Kinds turned off in 13. Damage Numbers are skipped. Turned off every time the game starts.");
            PreviewDamageInterval = Bind("PreviewDamageInterval", 0.6f,
                "Seconds between two sample damage numbers.", Range(0.1f, 3f),
                visibleIf: () => PreviewDamageNumbers.Value);
            Func<bool> notPreviewBoss = () => PreviewEnemy.Value || PreviewDamageNumbers.Value;
            PreviewPositionX = Bind("PreviewPositionX", 0.75f,
                "Where the sample enemy HUD (and the sample damage numbers) sit, across the screen: 0 = left edge, 0.5 = middle, 1 = right edge. The default keeps it clear of the Configuration Manager window.",
                Range(0f, 1f), visibleIf: notPreviewBoss);
            PreviewPositionY = Bind("PreviewPositionY", 0.55f,
                "Where the sample enemy HUD (and the sample damage numbers) sit, up the screen: 0 = bottom, 1 = top.",
                Range(0f, 1f), visibleIf: notPreviewBoss);
            PreviewName = Bind("PreviewName", "Greydwarf", "Name of the sample enemy. Try a long one to see how names wrap onto two lines.",
                visibleIf: () => PreviewEnemy.Value);
            PreviewStars = Bind("PreviewStars", 2, "Stars of the sample enemy (its level is stars + 1).",
                Range(0, 10), visibleIf: () => PreviewEnemy.Value);
            PreviewHealthPercent = Bind("PreviewHealthPercent", 65f,
                "Health left on the sample enemy, in percent. Lower it to see the damage trail drain and, under the low-health threshold, the pulse.",
                Range(0f, 100f), visibleIf: () => PreviewEnemy.Value);
            PreviewMaxHealth = Bind("PreviewMaxHealth", 300f, "Maximum health of the sample enemy (for the health text).",
                Range(1f, 1000000f), visibleIf: () => PreviewEnemy.Value);
            PreviewStaggerPercent = Bind("PreviewStaggerPercent", 40f,
                "Stagger of the sample enemy, in percent. 100 = the flash shown when an enemy staggers.",
                Range(0f, 100f), visibleIf: () => PreviewEnemy.Value);
            PreviewState = Bind("PreviewState", HudState.Hostile,
                "Hostile, Neutral or Friendly (tamed): picks which health bar color the sample uses.",
                visibleIf: () => PreviewEnemy.Value);
            PreviewAwarenessState = Bind("PreviewAwareness", PreviewAwareness.Alerted,
                "Symbol over the sample enemy: Alerted (!), Aware (?) or None. Like on real enemies, 11/12 decide whether it shows while the health bar is visible.",
                visibleIf: () => PreviewEnemy.Value);
            PreviewWeaknessIcons = Bind("PreviewWeaknessIcons", 3,
                "How many sample weakness icons to show (in this order: weak to fire, immune to poison, weak to pierce, weak to spirit).",
                Range(0, 4), visibleIf: () => PreviewEnemy.Value);
            PreviewAilments = Bind("PreviewAilments", true,
                "Path of Valheiman: shows sample ailment bars (10/17) on the sample enemy and the sample boss: a full fire gauge (pulsing) and the other six (poison, frost, lightning, bleeding, impale, corrosion) partly filled. Listed while that mod is installed and PathOfValheimanGauges (98) is on.",
                visibleIf: () => (PreviewEnemy.Value || PreviewBoss.Value) && PovInstalled() && PathOfValheimanGauges.Value);
            PreviewBossName = Bind("PreviewBossName", "The Elder", "Name of the sample boss.",
                visibleIf: () => PreviewBoss.Value);
            PreviewBossStars = Bind("PreviewBossStars", 2, "Stars of the sample boss (its level is stars + 1).",
                Range(0, 10), visibleIf: () => PreviewBoss.Value);
            PreviewBossHealthPercent = Bind("PreviewBossHealthPercent", 72f, "Health left on the sample boss, in percent.",
                Range(0f, 100f), visibleIf: () => PreviewBoss.Value);
            PreviewBossMaxHealth = Bind("PreviewBossMaxHealth", 2500f, "Maximum health of the sample boss.",
                Range(1f, 10000000f), visibleIf: () => PreviewBoss.Value);
            PreviewPovModifiers = Bind("PreviewPovModifiers", "Armored, Swift",
                "Path of Valheiman: the modifiers the sample enemy has, separated by commas, drawn as icons (08. Modifier Icons) with the pictures PathOfValheimanModifierIcons (98) picks. Names: Armored, Blast, Blink, Bound, Burning, Charger, Chilling, Furious, Greedy, Hardy, Headsman, Heir, Keen, Leader, Mirror, Piercing, Reeking, Rotten, Runecarver, Shocking, Splitting, Steadfast, Swift, Unbreakable, Venomous, Warded. Empty = none. Listed while that mod is installed and PathOfValheimanModifiers (98) is on.",
                visibleIf: () => PreviewEnemy.Value && Compat.PathOfValheimanModifiers.Active);
            PreviewPovBossModifiers = Bind("PreviewPovBossModifiers", "Warded, Hardy",
                "Path of Valheiman: the modifiers the sample boss has, like PreviewPovModifiers (icons in 19. Boss Modifier Icons). PoV only gives bosses modifiers when its boss stars are on.",
                visibleIf: () => PreviewBoss.Value && Compat.PathOfValheimanModifiers.Active);
            Func<bool> cllc = () => Compat.CreatureLevelControlSupport.Active;
            PreviewCllcEffect = Bind("PreviewCllcEffect", CllcEffect.None,
                "Creature Level & Loot Control: the effect the sample enemy has (Aggressive, Quick...), shown as section 20 says (star color, words in the name, or both). Listed while that mod is installed and CreatureLevelControlSupport (98) is on.",
                visibleIf: () => PreviewEnemy.Value && cllc());
            PreviewCllcInfusion = Bind("PreviewCllcInfusion", CllcInfusion.None,
                "Creature Level & Loot Control: the elemental infusion the sample enemy has (shown in its name, if section 20 says so).",
                visibleIf: () => PreviewEnemy.Value && cllc());
            PreviewCllcBossAffix = Bind("PreviewCllcBossAffix", CllcAffix.None,
                "Creature Level & Loot Control: the affix the sample boss has (shown in its name, if section 20 says so).",
                visibleIf: () => PreviewBoss.Value && cllc());
            Func<bool> sls = () => Compat.StarLevelSystemSupport.PreviewOn;
            PreviewSlsModifiers = Bind("PreviewSlsModifiers", "Fire, Brutal, Fast",
                "Star Level System: the modifiers the sample enemy has, separated by commas, shown as StarLevelSystemModifiers (98) says (icons in 08. Modifier Icons, words in the name, or both; the words are SLS's own, put before the name). Names: " + SlsNames +
                ". Empty = none. Listed while that mod is installed and StarLevelSystemSupport (98) is on.",
                visibleIf: () => PreviewEnemy.Value && sls());
            PreviewSlsBossModifiers = Bind("PreviewSlsBossModifiers", "BossSummoner, LifeLink",
                "Star Level System: the modifiers the sample boss has, like PreviewSlsModifiers (icons in 19. Boss Modifier Icons). By default SLS gives bosses BossSummoner, SoulEater, LifeLink, ResistPierce or Brutal, but its settings can give them any of the others too.",
                visibleIf: () => PreviewBoss.Value && sls());
            // Never left on across restarts.
            PreviewEnemy.Value = false;
            PreviewBoss.Value = false;
            PreviewDamageNumbers.Value = false;

            Section("01. General");
            Enabled = Bind("Enabled", true,
                "Turns the enemy HUD and the boss bar on or off. Enemy health bars appear once an enemy has been damaged. When this is off, Valheim's own enemy and boss bars come back. Damage numbers have their own switch (section 13).");
            HideVanillaEnemyHud = Bind("HideVanillaEnemyHud", true,
                "Hides Valheim's own health bars over every creature except bosses (enemies, tamed animals, the animal you ride), so only HP Barheim's are shown. Turn it off to see both. (Valheim's boss bar is handled by HideVanillaBossHud in section 14.)");
            MaxDistance = Bind("MaxDistance", 50f,
                "Enemies farther than this from your character (in meters) never show a HUD. Higher = you see bars on enemies farther away.",
                Range(5f, 200f));
            ViewAngleDegrees = Bind("ViewAngleDegrees", 20f,
                "How far to the side of where you are looking a damaged enemy can be and still show its health bar, in degrees. Only left/right counts: looking up or down never hides it. Lower = only enemies near the center of your view (20 is the default); higher = more of the screen (45 = wide, 90 = anything in front of you). The Alerted (!) and Aware (?) indicators ignore this.",
                Range(5f, 90f));
            RequireLineOfSight = Bind("RequireLineOfSight", true,
                "Hides an enemy's HUD while walls, terrain or buildings block the view between your camera and the enemy. Turn it off to see bars through walls.");
            AlwaysShowHealthBar = Bind("AlwaysShowHealthBar", false,
                "Shows the health bar on every enemy in range and in view, even one you have not hit yet. Off = the bar only appears once the enemy has lost some health (until then you only see the Alerted (!) and Aware (?) indicators). MaxDistance, ViewAngleDegrees and RequireLineOfSight still apply.");
            ShowForTamed = Bind("ShowForTamed", false,
                "Also shows HUDs and damage numbers for tamed creatures. Off = HP Barheim ignores them.");
            HudScale = Bind("HudScale", 1f,
                "Overall size of every enemy HUD (bar, texts and icons). 1 = normal, 1.5 = 50% bigger, 0.8 = smaller. All sizes and offsets in this mod are measured in pixels of a 1920x1080 screen and scale automatically with your resolution.",
                Range(0.25f, 3f));
            EnableDistanceScaling = Bind("EnableDistanceScaling", true,
                "Makes enemy HUDs smoothly smaller the farther the enemy is from the camera, so distant bars take less space. Only the size changes, never the position.");
            DistanceScaleStart = Bind("DistanceScaleStart", 10f,
                "Up to this distance from the camera (in meters) the HUD keeps its full size.",
                Range(0f, 200f));
            DistanceScaleEnd = Bind("DistanceScaleEnd", 40f,
                "From this distance from the camera (in meters) the HUD has its smallest size (DistanceScaleMin). Between Start and End it shrinks gradually.",
                Range(1f, 300f));
            DistanceScaleMin = Bind("DistanceScaleMin", 0.6f,
                "Size of the farthest HUDs compared to the normal size. 0.6 = 60% of the normal size; 1 = no shrinking.",
                Range(0.1f, 3f));
            EnableLargeEnemyScale = Bind("EnableLargeEnemyScale", true,
                "Makes the whole HUD bigger on very tall enemies (Troll, Stone Golem, Abomination, Lox, Goblin Brute...) so it matches their size. Detected automatically from the creature's height; no list of names. Combines with HudScale and the distance scaling.");
            LargeEnemyMinHeight = Bind("LargeEnemyMinHeight", 3.2f,
                "How tall an enemy must be (in meters) to count as large. Measured in game: Troll 6.6, Abomination 5.0, Stone Golem 4.5, Lox and Goblin Brute 3.5, Fenring 3.0, Draugr Elite 2.5, Greydwarf 2.0. Lower = more enemies get the bigger HUD.",
                Range(1f, 30f));
            LargeEnemyScale = Bind("LargeEnemyScale", 1.5f,
                "How much bigger the HUD is on large enemies. 1.5 = 50% bigger; 1 = the same size as other enemies.",
                Range(0.5f, 3f));
            EnableStarScale = Bind("EnableStarScale", true,
                "Makes the whole HUD bigger on enemies with stars, by how many stars they have (StarScale1 to StarScale6). Combines with HudScale, LargeEnemyScale and the distance scaling. The boss bar is not affected.");
            float[] starScaleDefaults = { 1f, 1.05f, 1.05f, 1.1f, 1.1f, 1.2f };
            StarScales = new ConfigEntry<float>[starScaleDefaults.Length];
            for (int i = 0; i < starScaleDefaults.Length; i++)
            {
                int stars = i + 1;
                bool lastStep = stars == starScaleDefaults.Length;
                StarScales[i] = Bind("StarScale" + stars, starScaleDefaults[i],
                    "Size of the HUD on enemies with " + stars + (lastStep ? " or more stars" : stars == 1 ? " star" : " stars") + " (only with EnableStarScale). 1 = normal, 1.2 = 20% bigger.",
                    Range(0.5f, 3f), visibleIf: () => EnableStarScale.Value);
            }
            WorldHeightOffset = Bind("WorldHeightOffset", 0.3f,
                "Height of the HUD above the enemy's head, in meters. Higher = farther above the head.",
                Range(-2f, 5f));
            HudOffsetX = Bind("HudOffsetX", 0f,
                "Moves the whole enemy HUD (name, bar, texts, stars, icons) left or right, in pixels. Positive = right, negative = left. Each part also has its own offset in its section.");
            HudOffsetY = Bind("HudOffsetY", 50f,
                "Moves the whole enemy HUD up or down, in pixels. Positive = up, negative = down.");
            KeepOnScreenVertically = Bind("KeepOnScreenVertically", true,
                "When an enemy's head is above or below the screen (for example a Troll standing right in front of you), keeps its health bar at the top or bottom edge of the screen instead of letting it disappear. Left/right visibility still follows ViewAngleDegrees.");
            ScreenEdgeMargin = Bind("ScreenEdgeMargin", 120f,
                "How far from the screen edge (in pixels) a bar kept on screen stays, leaving room for its name, stars and icons. Higher = farther from the edge.",
                Range(0f, 400f));

            Section("02. Health Bar");
            EnableHealthBar = Bind("EnableHealthBar", D("EnableHealthBar", true),
                "Shows the health bar. The other parts stay placed where the bar would be.");
            BarOffsetX = Bind("HealthBarOffsetX", D("HealthBarOffsetX", 0f),
                "Moves the bar left or right, in pixels (positive = right). Everything placed against it moves with it. To move the whole HUD use HudOffsetX (01. General).",
                Range(-500f, 500f));
            BarOffsetY = Bind("HealthBarOffsetY", D("HealthBarOffsetY", 0f),
                "Moves the bar up or down, in pixels (positive = up). Everything placed against it moves with it. To move the whole HUD use HudOffsetY (01. General).",
                Range(-500f, 500f));
            BarWidth = Bind("HealthBarWidth", D("HealthBarWidth", 140f), "Bar width in pixels.", Range(20f, 800f));
            BarHeight = Bind("HealthBarHeight", D("HealthBarHeight", 16f), "Bar height (thickness) in pixels.", Range(2f, 100f));
            BarHostileColor = Bind("HealthBarHostileColor", D("HealthBarHostileColor", Color.red),
                "Fill color for creatures that are hostile to you." + HexHelp);
            BarNeutralColor = Bind("HealthBarNeutralColor", D("HealthBarNeutralColor", Color.yellow),
                "Fill color for creatures that are not hostile to you (for example Dvergr you have not angered).");
            BarFriendlyColor = Bind("HealthBarFriendlyColor", D("HealthBarFriendlyColor", Color.green),
                "Fill color for tamed creatures (see ShowForTamed).");
            BarLook = BindBarLook("HealthBar", "the bar", hpBlocks: true,
                "Blends the fill from HealthBarGradientColor (bottom or left) into the creature's color (hostile, neutral or tamed) instead of one flat color.");
            EnablePhantomBar = Bind("HealthBarPhantom", D("HealthBarPhantom", true),
                "When the enemy takes damage, the lost part stays visible for a moment as a light trail and then drains away, so you can see how much each hit took.");
            PhantomColor = Bind("HealthBarPhantomColor", D("HealthBarPhantomColor", Color.white), "Color of the damage trail.",
                visibleIf: () => EnablePhantomBar.Value);
            PhantomDelay = Bind("HealthBarPhantomDelay", D("HealthBarPhantomDelay", 0.45f), "Seconds the trail waits before it starts draining.",
                Range(0f, 3f), visibleIf: () => EnablePhantomBar.Value);
            PhantomSpeed = Bind("HealthBarPhantomSpeed", D("HealthBarPhantomSpeed", 0.6f),
                "How fast the trail drains. 1 = the full bar width per second; lower = slower.",
                Range(0.05f, 5f), visibleIf: () => EnablePhantomBar.Value);
            LowHealthPulse = Bind("HealthBarLowHealthPulse", D("HealthBarLowHealthPulse", true),
                "Makes the bar pulse toward a warning color while the enemy's health is low.");
            LowHealthThreshold = Bind("HealthBarLowHealthThreshold", D("HealthBarLowHealthThreshold", 0.25f),
                "Below this part of its max health an enemy counts as low: 0.25 = under 25%.",
                Range(0f, 1f), visibleIf: () => LowHealthPulse.Value);
            LowHealthColor = Bind("HealthBarLowHealthColor", D("HealthBarLowHealthColor", Color.yellow),
                "Color the bar pulses toward when health is low.", visibleIf: () => LowHealthPulse.Value);

            Section("03. Enemy Name");
            EnableEnemyName = Bind("EnableEnemyName", D("EnableEnemyName", true), "Shows the enemy's name.");
            NameWrap = Bind("EnemyNameWrap", D("EnemyNameWrap", true),
                "A name that is wider than the health bar is split into two lines (the lower line stays where a one-line name would be, the second one goes above it) instead of running far past the bar.");
            NameWrapExtraWidth = Bind("EnemyNameWrapExtraWidth", D("EnemyNameWrapExtraWidth", 20f),
                "How far a name may go past the width of the health bar before it is split into two lines, in pixels. 0 = the bar's width exactly.",
                Range(0f, 300f), visibleIf: () => NameWrap.Value);
            NamePlace = BindPlacement("EnemyName", "the name", "the health bar");
            NameText = BindText("EnemyName", "the name");

            Section("04. Health Text");
            EnableHealthText = Bind("EnableHealthText", D("EnableHealthText", true), "Shows the enemy's health as a number.");
            ShowCurrentHealth = Bind("ShowCurrentHealth", D("ShowCurrentHealth", true),
                "Includes the current health. With ShowMaxHealth also on it reads like 150 / 200.");
            ShowMaxHealth = Bind("ShowMaxHealth", D("ShowMaxHealth", false), "Includes the maximum health.");
            AbbreviateLargeNumbers = Bind("AbbreviateLargeNumbers", D("AbbreviateLargeNumbers", true),
                "Shortens big numbers: 1500 becomes 1.5k.");
            HealthTextPlace = BindPlacement("HealthText", "the health text", "the health bar");
            HealthText = BindText("HealthText", "the health numbers");

            Section("05. Enemy Level");
            EnableEnemyLevel = Bind("EnableEnemyLevel", D("EnableEnemyLevel", false),
                "Shows the enemy's level as text (for example Lv 3 for a two-star enemy).");
            EnemyLevelMinimum = Bind("EnemyLevelMinimum", D("EnemyLevelMinimum", 1),
                "Only shows the level from this level up (1 = always; 2 = only enemies with stars).", Range(1, 10));
            EnemyLevelFormat = Bind("EnemyLevelFormat", D("EnemyLevelFormat", "Lv {0}"),
                "Text of the level. {0} is replaced by the level number.");
            LevelPlace = BindPlacement("EnemyLevel", "the level text", "the health bar");
            LevelText = BindText("EnemyLevel", "the level text");

            Section("06. Enemy Stars");
            EnableEnemyStars = Bind("EnableEnemyStars", D("EnableEnemyStars", true),
                "Shows the enemy's stars, like Valheim does (a two-star enemy shows two stars).");
            EnemyStarMax = Bind("EnemyStarMax", D("EnemyStarMax", 3),
                "Most stars drawn one by one. An enemy with more shows a single star followed by a count (see EnemyStarCountFormat).",
                Range(1, 8));
            EnemyStarCountFormat = Bind("EnemyStarCountFormat", D("EnemyStarCountFormat", "x{0}"),
                "Text after the single star when there are more stars than EnemyStarMax. {0} is replaced by the number of stars.");
            StarPlace = BindPlacement("EnemyStar", "the stars", "the health bar");
            StarIcons = BindIcons("EnemyStar", "the stars", 4f, 64f, 8f);
            EnemyStarColor = Bind("EnemyStarColor", D("EnemyStarColor", Color.yellow), "Star color." + HexHelp);
            StarCountText = BindText("EnemyStarCount", "the star count (x5)");

            Section("07. Weakness Icons");
            EnableWeaknessIcons = Bind("EnableWeaknessIcons", D("EnableWeaknessIcons", true),
                "Shows icons for the damage types the enemy is weak to, and crossed-out icons for the ones it is immune to, while its health bar is visible (up to four).");
            WeaknessPlace = BindPlacement("WeaknessIcon", "the weakness icons", "the health bar");
            WeaknessIcons = BindIcons("WeaknessIcon", "the weakness icons", 8f, 80f, 3f);

            Section("08. Modifier Icons");
            ModifierIconMax = Bind("ModifierIconMax", D("ModifierIconMax", 5),
                "Most icons drawn. A creature with more modifiers shows this many (Path of Valheiman's first, then Star Level System's) followed by a text with how many are left (ModifierIconMoreFormat). Only matters if Path of Valheiman (PathOfValheimanModifiers) or Star Level System (StarLevelSystemModifiers) gives icons; both are in 98. Compatibility.",
                Range(1, 8));
            ModifierIconMoreFormat = Bind("ModifierIconMoreFormat", D("ModifierIconMoreFormat", "+{0}"),
                "Text after the icons when the creature has more modifiers than ModifierIconMax. {0} is how many are not drawn (for example +2). Leave it empty to show no text.");
            ModifierPlace = BindPlacement("ModifierIcon", "the modifier icons", "the health bar", anchor: true,
                anchorHelp: "Name = the icons follow the name, on the side ModifierIconNameSide says (Below: they take the name's spot and the name rises above them; Above, Left or Right of it), so a long name never covers them. Bar = they are placed against the health bar like the other parts (Position, Alignment, Distance) and the name stays where it is.",
                nameTakesSpot: true, nameSide: true);
            ModifierIconOrientation = Bind("ModifierIconOrientation",
                D("ModifierIconOrientation", BarOrientation.Horizontal),
                "Horizontal = the icons are laid out in a row, left to right. Vertical = in a column, top to bottom, with the +N text under it (works best on the Left or Right side of the health bar). Only with ModifierIconAnchor = Bar: with Name they always form a row.",
                visibleIf: () => !ModifierPlace.OnName);
            ModifierIcons = BindIcons("ModifierIcon", "the modifier icons", 8f, 80f, 4f);
            ModifierMoreText = BindText("ModifierIconMore", "the +N text");

            Section("09. Stagger Bar");
            EnableStaggerBar = Bind("EnableStaggerBar", D("EnableStaggerBar", true),
                "Shows a small bar that fills up as you build stagger on the enemy; when it is full the enemy staggers. Only enemies that can be staggered get it.");
            StaggerBarOnlyWhenActive = Bind("StaggerBarOnlyWhenActive", D("StaggerBarOnlyWhenActive", true),
                "Hides the stagger bar while the enemy has no stagger built up. Off = always shown (empty) on enemies that can be staggered.");
            StaggerBarOrientation = Bind("StaggerBarOrientation", D("StaggerBarOrientation", BarOrientation.Horizontal),
                "Horizontal = fills from left to right. Vertical = fills from bottom to top (a thin strip beside the health bar). When you switch it, also swap Width and Height.");
            StaggerPlace = BindPlacement("StaggerBar", "the stagger bar", "the health bar");
            StaggerBarWidth = Bind("StaggerBarWidth", D("StaggerBarWidth", 140f),
                "Width in pixels (when vertical, this is its thickness).", Range(4f, 800f));
            StaggerBarHeight = Bind("StaggerBarHeight", D("StaggerBarHeight", 4f),
                "Height in pixels (when vertical, this is its length).", Range(1f, 400f));
            StaggerBarColor = Bind("StaggerBarColor", D("StaggerBarColor", Color.yellow), "Fill color." + HexHelp);
            StaggerFlashSeconds = Bind("StaggerBarFlashSeconds", D("StaggerBarFlashSeconds", 1.2f),
                "When the enemy staggers, the bar flashes for this many seconds. 0 = no flash.", Range(0f, 5f));
            StaggerBarFlashColor = Bind("StaggerBarFlashColor", D("StaggerBarFlashColor", Color.white),
                "Color the bar flashes to when the enemy staggers.",
                visibleIf: () => StaggerFlashSeconds.Value > 0f);
            StaggerLook = BindBarLook("StaggerBar", "the stagger bar", hpBlocks: false,
                "Blends the fill from StaggerBarColor into StaggerBarGradientColor instead of one flat color.");

            Section("10. Ailment Bars", visibleIf: PovInstalled);
            Ailment = BindAilmentSet("AilmentBar", "the enemy");
            Section("11. Alerted Indicator");
            EnableAlertedIndicator = Bind("EnableAlertedIndicator", D("EnableAlertedIndicator", true),
                "Shows a symbol over enemies that are alerted (hunting you), whether or not they were hit, even outside ViewAngleDegrees.");
            AlertedSymbol = Bind("AlertedSymbol", D("AlertedSymbol", "!"), "The symbol (any text).");
            AlertedHideWithHealthBar = Bind("AlertedHideWithHealthBar", D("AlertedHideWithHealthBar", true),
                "Leaves the symbol out while the enemy's health bar is visible (the bar already says the enemy is in the fight). Off = it shows next to the bar too.");
            AlertedPulse = Bind("AlertedPulse", D("AlertedPulse", true), "Makes the symbol gently pulse.");
            AlertedPlace = BindPlacement("Alerted", "the symbol", "the health bar", anchor: true);
            AlertedHiddenOffsetX = Bind("AlertedHiddenOffsetX", D("AlertedHiddenOffsetX", 0f),
                "When the health bar is not visible the symbol floats alone over the enemy: moves it left or right, in pixels.",
                Range(-500f, 500f));
            AlertedHiddenOffsetY = Bind("AlertedHiddenOffsetY", D("AlertedHiddenOffsetY", 0f),
                "When the health bar is not visible: moves the symbol up or down, in pixels.", Range(-500f, 500f));
            AlertedText = BindText("Alerted", "the symbol");

            Section("12. Aware Indicator");
            EnableAwareIndicator = Bind("EnableAwareIndicator", D("EnableAwareIndicator", true),
                "Shows a symbol over enemies that have noticed you but are not alerted yet. When the enemy becomes alerted, the Alerted symbol replaces this one.");
            AwareSymbol = Bind("AwareSymbol", D("AwareSymbol", "?"), "The symbol (any text).");
            AwareHideWithHealthBar = Bind("AwareHideWithHealthBar", D("AwareHideWithHealthBar", true),
                "Leaves the symbol out while the enemy's health bar is visible. Off = it shows next to the bar too.");
            AwarePulse = Bind("AwarePulse", D("AwarePulse", false), "Makes the symbol gently pulse.");
            AwarePlace = BindPlacement("Aware", "the symbol", "the health bar", anchor: true);
            AwareHiddenOffsetX = Bind("AwareHiddenOffsetX", D("AwareHiddenOffsetX", 0f),
                "When the health bar is not visible the symbol floats alone over the enemy: moves it left or right, in pixels.",
                Range(-500f, 500f));
            AwareHiddenOffsetY = Bind("AwareHiddenOffsetY", D("AwareHiddenOffsetY", 0f),
                "When the health bar is not visible: moves the symbol up or down, in pixels.", Range(-500f, 500f));
            AwareText = BindText("Aware", "the symbol");

            Section("13. Damage Numbers");
            EnableDamageNumbers = Bind("EnableDamageNumbers", D("EnableDamageNumbers", true),
                "Shows floating numbers when creatures are hit, with the exact value and type the game calculated (normal, weak or resistant). Turn it off to keep Valheim's own numbers. This switch works independently of Enabled in section 01.");
            HideVanillaDamageNumbers = Bind("HideVanillaDamageNumbers", D("HideVanillaDamageNumbers", true),
                "Hides Valheim's own floating number for every hit HP Barheim shows, so you don't see both. Hits HP Barheim doesn't show keep Valheim's number.");
            ShowDamageTaken = Bind("ShowDamageTaken", D("ShowDamageTaken", true),
                "Also shows numbers for damage that players take. Off = Valheim shows its own numbers for that damage.");
            EnableHealNumbers = Bind("EnableHealNumbers", D("EnableHealNumbers", true),
                "Shows healing as floating numbers (+12), like Valheim's green numbers.");
            EnableBlockedNumbers = Bind("EnableBlockedNumbers", D("EnableBlockedNumbers", true),
                "Shows how much damage a block absorbed (Blocked 12).");
            EnableTooHardNumbers = Bind("EnableTooHardNumbers", D("EnableTooHardNumbers", true),
                "Shows Valheim's \"too hard\" message when your tool is too weak for what you hit (for example a stone axe on a tree that needs bronze), in your game language.");
            DamageNumberShowDecimals = Bind("DamageNumberShowDecimals", D("DamageNumberShowDecimals", false),
                "Shows the exact value with one decimal, like Valheim (12.5). Off = rounded to a whole number.");
            DamageNumberAbbreviate = Bind("DamageNumberAbbreviate", D("DamageNumberAbbreviate", false),
                "Shortens big numbers: 1500 becomes 1.5k.");
            WeakNumberFormat = Bind("WeakNumberFormat", D("WeakNumberFormat", "{0} Weak"),
                "Text for hits the creature is weak to (it takes extra damage). {0} is replaced by the number; use just {0} to show only the number.");
            ResistantNumberFormat = Bind("ResistantNumberFormat", D("ResistantNumberFormat", "{0} Resistant"),
                "Text for hits the creature resists (it takes less damage). {0} is replaced by the number; use just {0} to show only the number.");
            HealNumberFormat = Bind("HealNumberFormat", D("HealNumberFormat", "+{0}"),
                "Text for healing. {0} is replaced by the amount.");
            BlockedNumberFormat = Bind("BlockedNumberFormat", D("BlockedNumberFormat", "Blocked {0}"),
                "Text for blocked damage. {0} is replaced by the damage absorbed.");
            DamageNumberHeavyThreshold = Bind("DamageNumberHeavyThreshold", D("DamageNumberHeavyThreshold", 0.15f),
                "A hit that takes at least this part of the enemy's max health counts as heavy and is bigger and, unless it is a weak or resistant hit, uses the heavy color. 0.15 = 15% or more; 0 = off. (Valheim has no heavy hits; this is HP Barheim's own highlight.)",
                Range(0f, 1f));
            DamageNumberStaggeredAsHeavy = Bind("DamageNumberStaggeredAsHeavy", D("DamageNumberStaggeredAsHeavy", true),
                "Hits on a staggered enemy (for example right after a parry, when the game adds bonus damage) also count as heavy (bigger, and the heavy color unless the hit is weak or resistant).");
            DamageNumberHeavyScale = Bind("DamageNumberHeavyScale", D("DamageNumberHeavyScale", 1.5f),
                "Size multiplier for heavy hits. 1.5 = 50% bigger.", Range(0.5f, 4f));
            DamageNumberKillScale = Bind("DamageNumberKillScale", D("DamageNumberKillScale", 1.8f),
                "Size multiplier for the killing blow.", Range(0.5f, 4f));
            DamageNumberDuration = Bind("DamageNumberDuration", D("DamageNumberDuration", 1.2f),
                "How long each number stays on screen, in seconds.", Range(0.3f, 4f));
            DamageNumberRise = Bind("DamageNumberRise", D("DamageNumberRise", 90f),
                "How far the number floats up while it fades, in pixels.", Range(0f, 400f));
            DamageNumberDriftX = Bind("DamageNumberDriftX", D("DamageNumberDriftX", 40f),
                "How far the number may drift sideways (randomly left or right), in pixels. 0 = straight up.",
                Range(0f, 300f));
            DamageNumberPop = Bind("DamageNumberPop", D("DamageNumberPop", true),
                "Pop-in animation: the number appears small, briefly grows past its size, then settles.");
            DamageNumberMaxDistance = Bind("DamageNumberMaxDistance", D("DamageNumberMaxDistance", 60f),
                "Only hits within this distance from your character (in meters) get HP Barheim numbers; farther ones keep Valheim's.",
                Range(5f, 200f));
            DamageNumberMaxCount = Bind("DamageNumberMaxCount", D("DamageNumberMaxCount", 40),
                "Most numbers on screen at once. When the limit is reached, the oldest ones disappear first.",
                Range(5, 120));
            DamageNumberMinDamage = Bind("DamageNumberMinDamage", D("DamageNumberMinDamage", 1f),
                "Only used if HP Barheim cannot read the game's damage events (for example after a game update changed them). Numbers are then made from health changes, and changes smaller than this are ignored. In normal play it has no visible effect.",
                Range(0.1f, 1000f), advanced: true);
            DamageNumberColor = Bind("DamageNumberColor", D("DamageNumberColor", Color.white),
                "Color of normal hits. When more than one color could apply, this order wins: damage taken, killing blow, weak or resistant, heavy or staggered, normal." + HexHelp);
            DamageNumberWeakColor = Bind("DamageNumberWeakColor", D("DamageNumberWeakColor", Color.magenta),
                "Color of hits the creature is weak to. It wins over the heavy color; a heavy weak hit is just bigger.");
            DamageNumberResistantColor = Bind("DamageNumberResistantColor", D("DamageNumberResistantColor", Color.grey),
                "Color of hits the creature resists (Valheim shows these in grey). It wins over the heavy color.");
            DamageNumberHeavyColor = Bind("DamageNumberHeavyColor", D("DamageNumberHeavyColor", Color.yellow),
                "Color of heavy hits and hits on staggered enemies that are not weak or resistant hits.");
            DamageNumberKillColor = Bind("DamageNumberKillColor", D("DamageNumberKillColor", Color.red),
                "Color of the killing blow.");
            DamageNumberTakenColor = Bind("DamageNumberTakenColor", D("DamageNumberTakenColor", Color.red),
                "Color of damage taken by players.");
            HealNumberColor = Bind("HealNumberColor", D("HealNumberColor", Color.green), "Color of healing numbers.");
            BlockedNumberColor = Bind("BlockedNumberColor", D("BlockedNumberColor", Color.cyan), "Color of blocked-damage numbers.");
            TooHardNumberColor = Bind("TooHardNumberColor", D("TooHardNumberColor", Color.white), "Color of the \"too hard\" message.");
            DamageNumberText = BindText("DamageNumber", "the numbers (heavy hits and killing blows are scaled up from it)",
                color: false, glow: false);

            Section("14. Boss Bar");
            EnableBossBar = Bind("EnableBossBar", D("EnableBossBar", true),
                "Shows HP Barheim's boss bar at the top of the screen for bosses. It works independently of the normal enemy HUD.");
            HideVanillaBossHud = Bind("HideVanillaBossHud", D("HideVanillaBossHud", true),
                "Hides Valheim's own boss bar while HP Barheim's is on. It is only made invisible, not removed, so boss fights work exactly as normal.");
            BossShowWhenAlerted = Bind("BossShowWhenAlerted", D("BossShowWhenAlerted", true),
                "Shows the bar as soon as the boss is alerted, before it takes any damage, like Valheim does. Off = only after it has been damaged.");
            BossMaxDistance = Bind("BossMaxDistance", D("BossMaxDistance", 0f),
                "Bosses farther than this from your character (in meters) don't show a bar. 0 = use the same distance as Valheim's boss bar.",
                Range(0f, 500f));
            BossMaxBars = Bind("BossMaxBars", D("BossMaxBars", 2),
                "How many boss bars can be shown at once, nearest boss first. Extra bars stack below the first one.", Range(1, 4));
            BossBarFadeSeconds = Bind("BossBarFadeSeconds", D("BossBarFadeSeconds", 0.35f),
                "How long the bar takes to fade in and out, in seconds. 0 = instant.", Range(0f, 3f));
            BossBarOffsetX = Bind("BossBarOffsetX", D("BossBarOffsetX", 0f),
                "Moves the bar left or right from the top center of the screen, in pixels. Positive = right.",
                Range(-960f, 960f));
            BossBarOffsetY = Bind("BossBarOffsetY", D("BossBarOffsetY", 150f),
                "Distance from the top edge of the screen to the top of the bar, in pixels. Higher = lower on the screen.",
                Range(0f, 1000f));
            BossBarStackSpacing = Bind("BossBarStackSpacing", D("BossBarStackSpacing", 72f),
                "Vertical distance between stacked boss bars, in pixels.", Range(10f, 400f));
            BossBarWidth = Bind("BossBarWidth", D("BossBarWidth", 700f),
                "Bar width in pixels (the reference screen is 1920 pixels wide).", Range(100f, 1900f));
            BossBarHeight = Bind("BossBarHeight", D("BossBarHeight", 30f), "Bar height in pixels.", Range(4f, 120f));
            BossBarFillColor = Bind("BossBarFillColor", D("BossBarFillColor", Color.red), "Fill color." + HexHelp);
            BossBarLook = BindBarLook("BossBar", "the boss bar", hpBlocks: true,
                "Blends the fill from BossBarGradientColor (bottom or left) into BossBarFillColor instead of one flat color.");
            BossBarPhantom = Bind("BossBarPhantom", D("BossBarPhantom", true),
                "Damage trail: the lost part stays visible for a moment and then drains away.");
            BossBarPhantomColor = Bind("BossBarPhantomColor", D("BossBarPhantomColor", Color.white), "Color of the damage trail.",
                visibleIf: () => BossBarPhantom.Value);
            BossBarPhantomDelay = Bind("BossBarPhantomDelay", D("BossBarPhantomDelay", 0.7f),
                "Seconds the trail waits before it starts draining.", Range(0f, 3f), visibleIf: () => BossBarPhantom.Value);
            BossBarPhantomSpeed = Bind("BossBarPhantomSpeed", D("BossBarPhantomSpeed", 0.3f),
                "How fast the trail drains. 1 = the full bar width per second.", Range(0.05f, 5f),
                visibleIf: () => BossBarPhantom.Value);
            BossBarLowHealthPulse = Bind("BossBarLowHealthPulse", D("BossBarLowHealthPulse", true),
                "Makes the bar pulse toward a warning color while the boss's health is low.");
            BossBarLowHealthThreshold = Bind("BossBarLowHealthThreshold", D("BossBarLowHealthThreshold", 0.2f),
                "Below this part of its max health the boss counts as low.", Range(0f, 1f), visibleIf: () => BossBarLowHealthPulse.Value);
            BossBarLowHealthColor = Bind("BossBarLowHealthColor", D("BossBarLowHealthColor", Color.yellow),
                "Color the bar pulses toward when health is low.", visibleIf: () => BossBarLowHealthPulse.Value);

            Section("15. Boss Name");
            EnableBossName = Bind("EnableBossName", D("EnableBossName", true), "Shows the boss's name.");
            BossNamePlace = BindPlacement("BossName", "the boss name", "the boss bar");
            BossNameText = BindText("BossName", "the boss name");

            Section("16. Boss Health Text");
            EnableBossHealthText = Bind("EnableBossHealthText", D("EnableBossHealthText", true), "Shows the boss's health as text.");
            BossHealthTextMode = Bind("BossHealthTextMode", D("BossHealthTextMode", BossHpTextMode.CurrentAndMax),
                "CurrentAndMax = 1200 / 2500, Current = 1200, Percent = 48%, CurrentAndPercent = 1200 (48%).");
            BossHealthTextAbbreviate = Bind("BossHealthTextAbbreviate", D("BossHealthTextAbbreviate", false),
                "Shortens big numbers: 1500 becomes 1.5k.");
            BossHealthTextPlace = BindPlacement("BossHealthText", "the boss health text", "the boss bar");
            BossHealthText = BindText("BossHealthText", "the boss health text");

            Section("17. Boss Ailment Bars", visibleIf: PovInstalled);
            BossAilment = BindAilmentSet("BossAilmentBar", "the boss");

            Section("18. Boss Stars");
            EnableBossStars = Bind("EnableBossStars", D("EnableBossStars", true),
                "Shows the boss's stars (its level minus one), like the enemies' stars. Bosses only have stars when their level is raised, for example by Creature Level & Loot Control.");
            BossStarMax = Bind("BossStarMax", D("BossStarMax", 3),
                "Most stars drawn one by one. A boss with more shows a single star followed by a count (see BossStarCountFormat).",
                Range(1, 8));
            BossStarCountFormat = Bind("BossStarCountFormat", D("BossStarCountFormat", "x{0}"),
                "Text after the single star when there are more stars than BossStarMax. {0} is replaced by the number of stars.");
            BossStarPlace = BindPlacement("BossStar", "the stars", "the boss bar");
            BossStarIcons = BindIcons("BossStar", "the stars", 4f, 96f, 8f);
            BossStarColor = Bind("BossStarColor", D("BossStarColor", Color.yellow), "Star color." + HexHelp);
            BossStarCountText = BindText("BossStarCount", "the star count (x5)");

            Section("19. Boss Modifier Icons");
            BossModifierIconMax = Bind("BossModifierIconMax", D("BossModifierIconMax", 5),
                "Most icons drawn. A boss with more modifiers shows this many followed by a text with how many are left (BossModifierIconMoreFormat). Only matters if Star Level System (StarLevelSystemModifiers) or Path of Valheiman (PathOfValheimanModifiers) gives icons; both are in 98. Compatibility.",
                Range(1, 8));
            BossModifierIconMoreFormat = Bind("BossModifierIconMoreFormat", D("BossModifierIconMoreFormat", "+{0}"),
                "Text after the icons when the boss has more modifiers than BossModifierIconMax. {0} is how many are not drawn (for example +2). Leave it empty to show no text.");
            BossModifierPlace = BindPlacement("BossModifierIcon", "the modifier icons", "the boss bar");
            BossModifierIcons = BindIcons("BossModifierIcon", "the modifier icons", 8f, 96f, 8f);
            BossModifierMoreText = BindText("BossModifierIconMore", "the +N text");

            Section(CllcSection, visibleIf: CllcInstalled);
            CllcEffectMode = Bind("CllcEffectDisplay", CllcEffectDisplay.LikeCLLC,
                "How a creature's CLLC effect (Aggressive, Quick, Regenerating, Curious, Splitting, Armored) is shown. Color = its stars take the effect's color (below). Text = the effect's name is added to the creature's name. Both = both. None = not shown. LikeCLLC = what CLLC's own \"Visual extra effect indicator\" setting says.");
            CllcInfusionInName = Bind("CllcInfusionInName", CllcShow.LikeCLLC,
                "Adds the creature's elemental infusion to its name (for example \"Fire-Infused Greydwarf\"). LikeCLLC = what CLLC's own infusion name setting says.");
            CllcAffixInBossName = Bind("CllcAffixInBossName", true,
                "Adds the boss's CLLC affix (Reflective, Shielded, Twin...) to its name on the boss bar, like CLLC does.");
            CllcInfusionWeakness = Bind("CllcInfusionWeakness", true,
                "The weakness icons (07) include what the infusion changes: Fire-Infused = weak to frost, Frost-Infused = weak to fire, Lightning-Infused = weak to spirit, Spirit-Infused = weak to lightning, Poison-Infused = immune to poison; the infused element no longer shows as a weakness. Chaos-Infused changes on every hit, so it adds nothing.");
            CllcMergeTwinBosses = Bind("CllcMergeTwinBosses", true,
                "A boss with the Twin affix comes with a second boss that shares its health. On = one boss bar for both (CLLC also shows only one). Off = a bar for each.");
            CllcAggressiveColor = Bind("CllcAggressiveColor", Color.red,
                "Star color of Aggressive creatures (they attack faster)." + HexHelp);
            CllcQuickColor = Bind("CllcQuickColor", Color.magenta, "Star color of Quick creatures (they move faster).");
            CllcRegeneratingColor = Bind("CllcRegeneratingColor", Color.green, "Star color of Regenerating creatures (they heal over time).");
            CllcCuriousColor = Bind("CllcCuriousColor", Color.cyan, "Star color of Curious creatures (they notice you from farther away).");
            CllcSplittingColor = Bind("CllcSplittingColor", Color.white, "Star color of Splitting creatures (they split in two when they die).");
            CllcArmoredColor = Bind("CllcArmoredColor", Color.blue, "Star color of Armored creatures (they take less damage but move slower).");

            Section("98. Compatibility");
            WarnAboutZenTargeting = Bind("WarnAboutZenTargeting", true,
                "Zen Targeting: if that mod is installed and its top-of-screen target panel (name, stars, health) is on, HP Barheim tells you once per game (two short messages in the top-left corner, a page in the Compendium's Texts list and a note in LogOutput.log) which Zen options to turn off so the same information does not show twice. Turn this off to hide both. HP Barheim never changes Zen's settings. Listed only while Zen Targeting is installed.",
                visibleIf: () => ZenTargetingCheck.Installed);
            WarnAboutSeneaLUI = Bind("WarnAboutSeneaLUI", true,
                "SeneaL UI: if that mod is installed and its own boss panel (its BossBars setting) is on, a boss shows twice. HP Barheim then tells you once per game (two short messages in the top-left corner, a page in the Compendium's Texts list and a note in LogOutput.log) what to turn off. Turn this off to hide those notes. HP Barheim never changes SeneaL's settings. Ignored when HP Barheim's boss bar is off. Listed only while SeneaL UI is installed.",
                visibleIf: () => SeneaLUICheck.Installed);
            PathOfValheimanSupport = Bind("PathOfValheimanSupport", true,
                "Path of Valheiman: only does something if that mod is installed. It replaces Valheim's damage numbers with its own (one number per damage type: physical, fire, frost, lightning, poison, spirit). On = HP Barheim shows those numbers in its own style (Weak and Resistant labels, critical hits drawn as heavy hits). Off = HP Barheim shows none of them and leaves them to Path of Valheiman. Careful: if another mod hides damage texts (for example Zen Combat with \"Damage Text - Visibility\" set to None), turning this off leaves you with no damage numbers at all.",
                visibleIf: PovInstalled);
            PathOfValheimanColors = Bind("PathOfValheimanColors", true,
                "Path of Valheiman: only matters if that mod is installed and PathOfValheimanSupport is on. On = its numbers keep the colors that mod gives them: one color per damage type (fire orange, frost blue, lightning lavender, poison green, spirit pale, bleed dark red), yellow for a weak physical hit, orange for a critical physical hit, and resistant hits fading toward grey. Off = they use HP Barheim's Weak, Resistant, heavy and normal colors instead. Damage taken and the killing blow always keep HP Barheim's colors.",
                visibleIf: PovInstalled);
            PathOfValheimanGauges = Bind("PathOfValheimanGauges", true,
                "Path of Valheiman: only does something if that mod is installed. That mod fills an \"ailment gauge\" on an enemy for each element that hits it (fire, poison, frost, lightning, bleeding); when a gauge is full the ailment starts (burning, poisoned...). Impale (stacks from pierce hits, up to a limit) and Corrosion (armour break: how much of its armour is gone) get a bar too. It draws those gauges on Valheim's own enemy bar, which HP Barheim hides. On = HP Barheim draws them as thin colored bars under its enemy and boss health bars (only the gauges that hold something; a full one pulses). Off = no gauge bars.",
                visibleIf: PovInstalled);
            PathOfValheimanModifiers = Bind("PathOfValheimanModifiers", true,
                "Path of Valheiman: only does something if that mod is installed. That mod gives some creatures modifiers (Swift, Armored, Warded...), one per star by default, and draws an icon for each above its enemy bar, which HP Barheim hides. On = HP Barheim draws an icon for each in a row over the enemy's name while the health bar is visible (which pictures: PathOfValheimanModifierIcons); their look is set in 08. Modifier Icons. Off = no modifier icons.",
                visibleIf: PovInstalled);
            PathOfValheimanModifierIcons = Bind("PathOfValheimanModifierIcons", PovModifierIcons.HPBarheim,
                "Path of Valheiman: which pictures the modifier icons use. HPBarheim = HP Barheim's own hand-painted icons, in the same style as the weakness and Star Level System icons. PathOfValheiman = that mod's own icons, as it draws them. A modifier HP Barheim has no picture for (one added by a newer version of that mod) always uses that mod's own.",
                visibleIf: () => PovInstalled() && PathOfValheimanModifiers.Value);
            CreatureLevelControlSupport = Bind("CreatureLevelControlSupport", true,
                "Creature Level & Loot Control (CLLC): only does something if that mod is installed. CLLC gives creatures effects (shown with colored stars), elemental infusions and boss affixes, and writes them on Valheim's own enemy bars, which HP Barheim hides. On = HP Barheim shows them on its own bars, as section 20 says. Off = they are not shown. (Either way HP Barheim stops CLLC from trying to update the hidden bars, which would fill the log with errors.)",
                visibleIf: CllcInstalled);
            StarLevelSystemSupport = Bind("StarLevelSystemSupport", true,
                "Star Level System (SLS): only does something if that mod is installed. SLS gives creatures their own resistances and weaknesses to each damage type and applies them on hit, outside Valheim's own data, so the weakness icons would not show them. On = they are added to the weakness icons (07. Weakness Icons), combined with the creature's own. Off = the icons show only Valheim's data, and none of the Star Level System options of this section do anything.",
                visibleIf: SlsInstalled);
            StarLevelSystemModifiers = Bind("StarLevelSystemModifiers", SlsModifierDisplay.Icons,
                "Star Level System: only does something if that mod is installed and StarLevelSystemSupport is on. SLS gives creatures modifiers (Fast, Burning, Poisonous, Fire Resistant...) and shows them in the creature's name and on Valheim's own enemy bar, which HP Barheim hides. Icons = each modifier is an icon (HP Barheim's own pictures, in the row of 08. Modifier Icons, and of 19. Boss Modifier Icons for bosses) and the name is only the creature's own. Name = the modifiers are written in the name like SLS does, and there are no icons. Both = the icons and the full name. None = neither: just the creature's name. A tamed creature keeps its name. Bosses follow it too.",
                visibleIf: () => SlsInstalled() && StarLevelSystemSupport.Value);

            Section("99. Advanced");
            DebugLogging = Bind("DebugLogging", false,
                "Writes extra diagnostic lines to the BepInEx log (LogOutput.log): every damage event, health changes, each enemy's raw weakness data, and lists of game methods at startup. Useful for bug reports; leave it off for normal play.",
                advanced: true);
            CanvasSortingOrder = Bind("CanvasSortingOrder", 10,
                "Drawing order of HP Barheim's screen layers against the game's and other mods' UI. Higher = drawn on top of more of them. The enemy HUD uses this value, the boss bars this + 5 and the damage numbers this + 10. The default (10) is above the 3D view (Valheim draws it as a layer at 0 when it renders at a lower resolution, for example with Windows display scaling above 100%) and under Valheim's own HUD (400), inventory (600) and menus. Only change it if the bars or numbers are hidden behind something, or cover something they should not.",
                Range(-1000, 30000), advanced: true);
            OutlineFaceCompensation = Bind("OutlineFaceCompensation", 1f,
                "How text outlines are drawn, for every text of this mod. 1 = the outline goes around the letters, so they keep their full size. 0 = Valheim's normal behavior, where the outline covers the edge of the letters.",
                Range(0f, 2f), advanced: true);
            // The layouts loaded last; hidden from the panel.
            AppliedEnemyLayout = Bind("AppliedEnemyHudLayout", "Default",
                "Managed by the mod: the enemy HUD layout that was last loaded. Do not edit.",
                hidden: true);
            AppliedBossLayout = Bind("AppliedBossBarLayout", "Default",
                "Managed by the mod: the boss bar layout that was last loaded. Do not edit.",
                hidden: true);

            // The layout of the file itself; hidden from the panel.
            ConfigLayout = Bind("ConfigLayout", CurrentLayout,
                "Managed by the mod: the layout of this file (13 = the 1.3 layout). Files without it are converted from the older layout once. Do not edit.",
                hidden: true);

            // Settings from a file older than 1.3 are converted now that every key is bound.
            if (legacy != null)
                ApplyLegacyValues(c, legacy);

            // A built-in default had to come from the fallback values instead of the
            // 1.2 file; say so, so the list in LegacySettings.Defaults gets updated.
            if (_missingDefaults.Count > 0)
                Plugin.Log.LogWarning("Config: no built-in default for " + string.Join(", ", _missingDefaults.ToArray()) +
                    " (using a fallback). Please report this.");
            _defaults = null;
            _missingDefaults = null;

            c.SaveOnConfigSet = saveOnSet;
            c.Save();
            // Counts every settings change.
            c.SettingChanged += (s, e) => { Version++; };
            LayoutManager.Init(c);
        }

        // Keys HP Barheim once used, renamed since.
        private static readonly Dictionary<string, string> RenamedKeys = new Dictionary<string, string>
        {
            { "DamageNumberStaggerBonusOrange", "DamageNumberStaggeredAsHeavy" },
        };
        // Settings retired in 1.3.
        private static readonly HashSet<string> RemovedKeys = new HashSet<string>
        {
            "DistanceScaleMax",
            "ModifierIconRarity",
        };

        // Settings that moved to another section: old section, new section.
        private static readonly Dictionary<string, string[]> MovedKeys = new Dictionary<string, string[]>
        {
            { "WarnAboutZenTargeting", new[] { "99. Advanced", "98. Compatibility" } },
            { "PathOfValheimanSupport", new[] { "11. Damage Numbers", "98. Compatibility" } },
            { "PathOfValheimanColors", new[] { "11. Damage Numbers", "98. Compatibility" } },
        };

        // Layout of each old enemy HUD preset, by the preset's number; null = none.
        private static readonly string[] HudPresetLayouts =
        {
            "Default", "Ember", "Valkyrie", "Iron", "Tidal", "Minimalist",
            null, null, null, null, null, "Royal", "Tactical", "Brutal", "Arcane"
        };
    }
}
