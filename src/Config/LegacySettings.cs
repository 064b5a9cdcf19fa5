/*
 * Holds a static table that maps each setting name to a target type, a default value written as a
 * string, and a group label. It turns those strings into typed values. Defaults walks the table
 * and hands each entry to TryParse, keeping only the values that parse. TryParse picks a
 * conversion by the exact target type: invariant-culture numbers, bool parsing, hex colours
 * through TryHex, or case-insensitive enum names. The only shared state is the static Table, built
 * when the type is first used. No call order is needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace HPBarheim.Config
{
    /// <summary>
    /// Default values for the per-feature settings, keyed by setting name, with
    /// parsing of their string form into the target type.
    /// </summary>
    internal static class LegacySettings
    {
        /// <summary>Parses every table entry's default string into its target type.</summary>
        public static Dictionary<string, object> Defaults()
        {
            // Sets the capacity to Table.Count so that adding every entry never triggers a resize.
            // Each call builds and returns a new dictionary and re-parses every entry. A caller
            // can therefore change the result without touching Table, and later calls see any
            // change made to Table itself. The result can hold fewer keys than Table, because
            // entries whose strings fail to parse are never added.
            Dictionary<string, object> d = new Dictionary<string, object>(Table.Count);
            // Enumeration order does not matter here because the result is keyed. Each table entry
            // adds at most one key, and since Table's keys are unique the indexer assignment below
            // never overwrites an earlier value.
            foreach (KeyValuePair<string, LegacyEntry> kv in Table)
            {
                // Receives the boxed result from TryParse, which is typed as object. A consumer
                // must unbox it with the entry's exact type: (float)d["PhantomDelay"] works, but
                // (double)d["PhantomDelay"] throws InvalidCastException, because the box holds a
                // float.
                object v;
                // Stores the value only when parsing succeeds. A failed entry is skipped with no
                // exception and no log, so the key is simply absent. For example, an int entry
                // whose default were "1.5" would make int.Parse throw, TryParse would return
                // false, and a later lookup through the indexer would throw KeyNotFoundException.
                if (TryParse(kv.Value.Type, kv.Value.Default, out v)) d[kv.Key] = v;
            }
            // The returned dictionary uses the default string comparer, which is ordinal and
            // case-sensitive, the same as Table. "EnableEnemyName" is found, but "enableenemyname"
            // is not.
            return d;
        }

        /// <summary>
        /// Each entry holds the target type, the default string, and a label that repeats the
        /// numbered group comment above it. The collection initializer calls Add, so a duplicate
        /// key would throw when the type is initialised, and every use of the class would then fail
        /// with TypeInitializationException. readonly only stops the field from being reassigned;
        /// entries can still be changed through it. Defaults must be written for TryParse: '.' as
        /// the decimal separator, colours as six or eight hex digits, and enum names matching a
        /// member of the listed enum.
        /// </summary>
        public static readonly Dictionary<string, LegacyEntry> Table =
            new Dictionary<string, LegacyEntry>
        {
            // 02. Enemy Name
            { "EnableEnemyName",         new LegacyEntry(typeof(bool), "true", "02. Enemy Name") },
            { "EnemyNameWrap",           new LegacyEntry(typeof(bool), "true", "02. Enemy Name") },
            { "EnemyNameWrapExtraWidth", new LegacyEntry(typeof(float), "20", "02. Enemy Name") },
            { "EnemyNameFont",         new LegacyEntry(typeof(string), "RussoOne-Regular.ttf", "02. Enemy Name") },
            { "EnemyNameFontSize",     new LegacyEntry(typeof(int),    "16",                   "02. Enemy Name") },
            { "EnemyNameFontStyle",    new LegacyEntry(typeof(TextStyle), "None",              "02. Enemy Name") },
            { "EnemyNameAlignment",    new LegacyEntry(typeof(HAlign), "Center",               "02. Enemy Name") },
            { "EnemyNameOffsetX",      new LegacyEntry(typeof(float),  "0",                    "02. Enemy Name") },
            { "EnemyNameOffsetY",      new LegacyEntry(typeof(float),  "22",                   "02. Enemy Name") },
            { "EnemyNameColor",        new LegacyEntry(typeof(UnityEngine.Color), "FFFFFFFF",  "02. Enemy Name") },
            { "EnemyNameUseGradient",      new LegacyEntry(typeof(bool), "true",                "02. Enemy Name") },
            { "EnemyNameGradientColorA",   new LegacyEntry(typeof(UnityEngine.Color), "FFF299FF", "02. Enemy Name") },
            { "EnemyNameGradientColorB",   new LegacyEntry(typeof(UnityEngine.Color), "FF7333FF", "02. Enemy Name") },
            { "EnemyNameGradientDirection", new LegacyEntry(typeof(GradientDirection), "Vertical", "02. Enemy Name") },
            { "EnemyNameOutlineWidth", new LegacyEntry(typeof(float), "1",                     "02. Enemy Name") },
            { "EnemyNameOutlineColor", new LegacyEntry(typeof(UnityEngine.Color), "000000FF",  "02. Enemy Name") },
            { "EnemyNameShadowDistance", new LegacyEntry(typeof(float), "0",                   "02. Enemy Name") },
            { "EnemyNameShadowColor",    new LegacyEntry(typeof(UnityEngine.Color), "000000CC", "02. Enemy Name") },
            { "EnemyNameGlowSize",       new LegacyEntry(typeof(float), "0",                   "02. Enemy Name") },
            { "EnemyNameGlowColor",      new LegacyEntry(typeof(UnityEngine.Color), "FFFFFFFF", "02. Enemy Name") },
            // 03. Health Bar
            { "EnableHealthBar",       new LegacyEntry(typeof(bool),  "true",                 "03. Health Bar") },
            { "HealthBarWidth",        new LegacyEntry(typeof(float), "140",                  "03. Health Bar") },
            { "HealthBarHeight",       new LegacyEntry(typeof(float), "16",                   "03. Health Bar") },
            { "HealthBarOffsetX",      new LegacyEntry(typeof(float), "0",                    "03. Health Bar") },
            { "HealthBarOffsetY",      new LegacyEntry(typeof(float), "0",                    "03. Health Bar") },
            { "HealthBarHostileColor", new LegacyEntry(typeof(UnityEngine.Color), "D92626FF", "03. Health Bar") },
            { "HealthBarNeutralColor", new LegacyEntry(typeof(UnityEngine.Color), "F2CC33FF", "03. Health Bar") },
            { "HealthBarFriendlyColor", new LegacyEntry(typeof(UnityEngine.Color), "4CD94CFF", "03. Health Bar") },
            { "HealthBarBackgroundColor", new LegacyEntry(typeof(UnityEngine.Color), "000000A6", "03. Health Bar") },
            { "HealthBarUseGradient",      new LegacyEntry(typeof(bool), "true",               "03. Health Bar") },
            { "HealthBarGradientStartColor", new LegacyEntry(typeof(UnityEngine.Color), "660000FF", "03. Health Bar") },
            { "HealthBarGradientDirection", new LegacyEntry(typeof(GradientDirection), "Vertical", "03. Health Bar") },
            { "HealthBarOpacity",      new LegacyEntry(typeof(float), "1",                     "03. Health Bar") },
            { "EnablePhantomBar",        new LegacyEntry(typeof(bool), "true",                   "03. Health Bar") },
            { "PhantomBarColor",         new LegacyEntry(typeof(UnityEngine.Color), "FFFFFF8C", "03. Health Bar") },
            { "PhantomDelay",            new LegacyEntry(typeof(float), "0.45",                  "03. Health Bar") },
            { "PhantomSpeed",            new LegacyEntry(typeof(float), "0.6",                   "03. Health Bar") },
            { "LowHealthPulse",          new LegacyEntry(typeof(bool), "true",                   "03. Health Bar") },
            { "LowHealthThreshold",      new LegacyEntry(typeof(float), "0.25",                  "03. Health Bar") },
            { "LowHealthColor",          new LegacyEntry(typeof(UnityEngine.Color), "FF801AFF", "03. Health Bar") },
            { "HealthBarBorderThickness", new LegacyEntry(typeof(float), "1",                    "03. Health Bar") },
            { "HealthBarBorderColor",    new LegacyEntry(typeof(UnityEngine.Color), "000000E6", "03. Health Bar") },
            { "HealthBarShadowDistance", new LegacyEntry(typeof(float), "2.5",                  "03. Health Bar") },
            { "HealthBarShadowSoftness", new LegacyEntry(typeof(float), "6",                    "03. Health Bar") },
            { "HealthBarShadowColor",    new LegacyEntry(typeof(UnityEngine.Color), "00000099", "03. Health Bar") },
            { "HealthBarGlowSize",       new LegacyEntry(typeof(float), "10",                   "03. Health Bar") },
            { "HealthBarGlowColor",      new LegacyEntry(typeof(UnityEngine.Color), "FF4C3333", "03. Health Bar") },
            { "HealthBarShine",          new LegacyEntry(typeof(float), "0.15",                 "03. Health Bar") },
            { "HealthBarPattern",        new LegacyEntry(typeof(BarPattern), "HpBlocks",        "03. Health Bar") },
            { "HealthBarPatternColor",   new LegacyEntry(typeof(UnityEngine.Color), "000000CC", "03. Health Bar") },
            { "HealthBarPatternFillOnly", new LegacyEntry(typeof(bool), "false",                "03. Health Bar") },
            { "HealthBarPatternSegments", new LegacyEntry(typeof(int), "10",                    "03. Health Bar") },
            { "HealthBarPatternHpPerBlock", new LegacyEntry(typeof(float), "0",                 "03. Health Bar") },
            { "HealthBarPatternMaxBlocks", new LegacyEntry(typeof(int), "20",                   "03. Health Bar") },
            { "HealthBarPatternSpacing", new LegacyEntry(typeof(float), "6",                    "03. Health Bar") },
            { "HealthBarPatternThickness", new LegacyEntry(typeof(float), "1.5",                "03. Health Bar") },
            // 04. Health Text
            { "EnableHealthText",      new LegacyEntry(typeof(bool), "true",                    "04. Health Text") },
            { "ShowCurrentHealth",     new LegacyEntry(typeof(bool), "true",                    "04. Health Text") },
            { "ShowMaxHealth",         new LegacyEntry(typeof(bool), "false",                   "04. Health Text") },
            { "AbbreviateLargeNumbers", new LegacyEntry(typeof(bool), "true",                   "04. Health Text") },
            { "HealthTextFont",        new LegacyEntry(typeof(string), "RussoOne-Regular.ttf",  "04. Health Text") },
            { "HealthTextFontSize",    new LegacyEntry(typeof(int), "13",                       "04. Health Text") },
            { "HealthTextFontStyle",   new LegacyEntry(typeof(TextStyle), "None",               "04. Health Text") },
            { "HealthTextAlignment",   new LegacyEntry(typeof(HAlign), "Center",                "04. Health Text") },
            { "HealthTextOffsetX",     new LegacyEntry(typeof(float), "0",                      "04. Health Text") },
            { "HealthTextOffsetY",     new LegacyEntry(typeof(float), "0.5",                    "04. Health Text") },
            { "HealthTextColor",       new LegacyEntry(typeof(UnityEngine.Color), "FFFFFFFF",   "04. Health Text") },
            { "HealthTextOutlineWidth", new LegacyEntry(typeof(float), "0.37",                  "04. Health Text") },
            { "HealthTextOutlineColor", new LegacyEntry(typeof(UnityEngine.Color), "000000FF",  "04. Health Text") },
            { "HealthTextShadowDistance", new LegacyEntry(typeof(float), "0",                   "04. Health Text") },
            { "HealthTextShadowColor", new LegacyEntry(typeof(UnityEngine.Color), "000000CC",  "04. Health Text") },
            { "HealthTextGlowSize",    new LegacyEntry(typeof(float), "0",                      "04. Health Text") },
            { "HealthTextGlowColor",   new LegacyEntry(typeof(UnityEngine.Color), "FFFFFF99",  "04. Health Text") },
            // 05. Stagger Bar
            { "EnableStaggerBar",      new LegacyEntry(typeof(bool), "true",                    "05. Stagger Bar") },
            { "StaggerBarOnlyWhenActive", new LegacyEntry(typeof(bool), "true",                 "05. Stagger Bar") },
            { "StaggerBarVertical",    new LegacyEntry(typeof(bool), "true",                    "05. Stagger Bar") },
            { "StaggerBarWidth",       new LegacyEntry(typeof(float), "6",                      "05. Stagger Bar") },
            { "StaggerBarHeight",      new LegacyEntry(typeof(float), "58",                     "05. Stagger Bar") },
            { "StaggerBarOffsetX",     new LegacyEntry(typeof(float), "0",                      "05. Stagger Bar") },
            { "StaggerBarOffsetY",     new LegacyEntry(typeof(float), "1",                      "05. Stagger Bar") },
            { "StaggerBarColor",       new LegacyEntry(typeof(UnityEngine.Color), "FFC733FF",   "05. Stagger Bar") },
            { "StaggerBarBackgroundColor", new LegacyEntry(typeof(UnityEngine.Color), "000000A6", "05. Stagger Bar") },
            { "StaggerFlashSeconds",   new LegacyEntry(typeof(float), "1.2",                    "05. Stagger Bar") },
            { "StaggerBarFlashColor",  new LegacyEntry(typeof(UnityEngine.Color), "FFFFFFFF",   "05. Stagger Bar") },
            { "StaggerBarBorderThickness", new LegacyEntry(typeof(float), "1",                  "05. Stagger Bar") },
            { "StaggerBarBorderColor", new LegacyEntry(typeof(UnityEngine.Color), "000000E6",   "05. Stagger Bar") },
            { "StaggerBarPosition",    new LegacyEntry(typeof(BarSide), "Left",                  "05. Stagger Bar") },
            { "StaggerBarDistance",    new LegacyEntry(typeof(float), "25",                      "05. Stagger Bar") },
            { "StaggerBarGlow",        new LegacyEntry(typeof(bool), "false",                    "05. Stagger Bar") },
            { "StaggerBarGlowColor",   new LegacyEntry(typeof(UnityEngine.Color), "FFBA0080",   "05. Stagger Bar") },
            { "StaggerBarGlowSize",    new LegacyEntry(typeof(float), "6",                      "05. Stagger Bar") },
            { "StaggerBarUseGradient", new LegacyEntry(typeof(bool), "false",                    "05. Stagger Bar") },
            { "StaggerBarGradientColor", new LegacyEntry(typeof(UnityEngine.Color), "FFF299FF", "05. Stagger Bar") },
            { "StaggerBarGradientDirection", new LegacyEntry(typeof(GradientDirection), "Vertical", "05. Stagger Bar") },
            { "StaggerBarShine",       new LegacyEntry(typeof(float), "0.2",                    "05. Stagger Bar") },
            { "StaggerBarPattern",     new LegacyEntry(typeof(BarPattern), "None",               "05. Stagger Bar") },
            { "StaggerBarPatternColor", new LegacyEntry(typeof(UnityEngine.Color), "00000099",  "05. Stagger Bar") },
            { "StaggerBarPatternFillOnly", new LegacyEntry(typeof(bool), "false",               "05. Stagger Bar") },
            { "StaggerBarPatternSegments", new LegacyEntry(typeof(int), "4",                    "05. Stagger Bar") },
            { "StaggerBarPatternSpacing", new LegacyEntry(typeof(float), "4",                   "05. Stagger Bar") },
            { "StaggerBarPatternThickness", new LegacyEntry(typeof(float), "1",                 "05. Stagger Bar") },
            // 06. Enemy Level
            { "EnableEnemyLevel",      new LegacyEntry(typeof(bool), "false",                   "06. Enemy Level") },
            { "EnemyLevelMinimum",     new LegacyEntry(typeof(int), "1",                        "06. Enemy Level") },
            { "EnemyLevelFormat",      new LegacyEntry(typeof(string), "Lv {0}",                "06. Enemy Level") },
            { "EnemyLevelFont",        new LegacyEntry(typeof(string), "RussoOne-Regular.ttf",  "06. Enemy Level") },
            { "EnemyLevelFontSize",    new LegacyEntry(typeof(int), "13",                       "06. Enemy Level") },
            { "EnemyLevelFontStyle",   new LegacyEntry(typeof(TextStyle), "Bold",               "06. Enemy Level") },
            { "EnemyLevelAlignment",   new LegacyEntry(typeof(HAlign), "Left",                  "06. Enemy Level") },
            { "EnemyLevelOffsetX",     new LegacyEntry(typeof(float), "0",                      "06. Enemy Level") },
            { "EnemyLevelOffsetY",     new LegacyEntry(typeof(float), "-21",                    "06. Enemy Level") },
            { "EnemyLevelColor",       new LegacyEntry(typeof(UnityEngine.Color), "FFFFFFFF",   "06. Enemy Level") },
            { "EnemyLevelOutlineWidth", new LegacyEntry(typeof(float), "0.5",                    "06. Enemy Level") },
            { "EnemyLevelOutlineColor", new LegacyEntry(typeof(UnityEngine.Color), "000000FF",  "06. Enemy Level") },
            // 07. Enemy Stars
            { "EnableEnemyStars",      new LegacyEntry(typeof(bool), "true",                    "07. Enemy Stars") },
            { "EnemyStarMax",          new LegacyEntry(typeof(int), "3",                        "07. Enemy Stars") },
            { "EnemyStarCountFormat",  new LegacyEntry(typeof(string), "x{0}",                  "07. Enemy Stars") },
            { "EnemyStarSize",         new LegacyEntry(typeof(float), "16",                     "07. Enemy Stars") },
            { "EnemyStarSpacing",      new LegacyEntry(typeof(float), "2",                      "07. Enemy Stars") },
            { "EnemyStarAlignment",    new LegacyEntry(typeof(HAlign), "Left",                  "07. Enemy Stars") },
            { "EnemyStarOffsetX",      new LegacyEntry(typeof(float), "0",                      "07. Enemy Stars") },
            { "EnemyStarOffsetY",      new LegacyEntry(typeof(float), "-22",                    "07. Enemy Stars") },
            { "EnemyStarColor",        new LegacyEntry(typeof(UnityEngine.Color), "FFD94CFF",   "07. Enemy Stars") },
            { "EnemyStarOutlineThickness", new LegacyEntry(typeof(float), "2",                  "07. Enemy Stars") },
            { "EnemyStarOutlineColor", new LegacyEntry(typeof(UnityEngine.Color), "000000E6",   "07. Enemy Stars") },
            { "EnemyStarFont",         new LegacyEntry(typeof(string), "RussoOne-Regular.ttf",  "07. Enemy Stars") },
            { "EnemyStarTextSize",     new LegacyEntry(typeof(int), "16",                       "07. Enemy Stars") },
            { "EnemyStarCountColor",   new LegacyEntry(typeof(UnityEngine.Color), "FFFFFFFF",   "07. Enemy Stars") },
            { "EnemyStarTextOutlineWidth", new LegacyEntry(typeof(float), "0.5",                "07. Enemy Stars") },
            // 08. Weakness Icons
            { "EnableWeaknessIcons",   new LegacyEntry(typeof(bool), "true",                    "08. Weakness Icons") },
            { "WeaknessIconSize",      new LegacyEntry(typeof(float), "16",                     "08. Weakness Icons") },
            { "WeaknessIconSpacing",   new LegacyEntry(typeof(float), "2",                      "08. Weakness Icons") },
            { "WeaknessIconAlignment", new LegacyEntry(typeof(HAlign), "Right",                 "08. Weakness Icons") },
            { "WeaknessIconOffsetX",   new LegacyEntry(typeof(float), "5",                      "08. Weakness Icons") },
            { "WeaknessIconOffsetY",   new LegacyEntry(typeof(float), "-22",                    "08. Weakness Icons") },
            { "WeaknessIconOutlineWidth", new LegacyEntry(typeof(float), "0.6",                 "08. Weakness Icons") },
            { "WeaknessIconOutlineColor", new LegacyEntry(typeof(UnityEngine.Color), "000000D9", "08. Weakness Icons") },
            // 09. Alerted Indicator
            { "EnableAlertedIndicator", new LegacyEntry(typeof(bool), "true",                   "09. Alerted Indicator") },
            { "AlertedSymbol",         new LegacyEntry(typeof(string), "!",                     "09. Alerted Indicator") },
            { "AlertedFont",           new LegacyEntry(typeof(string), "RussoOne-Regular.ttf",  "09. Alerted Indicator") },
            { "AlertedFontSize",       new LegacyEntry(typeof(int), "24",                       "09. Alerted Indicator") },
            { "AlertedAnchor",         new LegacyEntry(typeof(IndicatorAnchor), "Name",        "09. Alerted Indicator") },
            { "AlertedSide",           new LegacyEntry(typeof(HSide), "Above",                  "09. Alerted Indicator") },
            { "AlertedOffsetX",        new LegacyEntry(typeof(float), "0",                      "09. Alerted Indicator") },
            { "AlertedOffsetY",        new LegacyEntry(typeof(float), "0",                      "09. Alerted Indicator") },
            { "AlertedHiddenOffsetX",  new LegacyEntry(typeof(float), "0",                      "09. Alerted Indicator") },
            { "AlertedHiddenOffsetY",  new LegacyEntry(typeof(float), "0",                      "09. Alerted Indicator") },
            { "AlertedPulse",          new LegacyEntry(typeof(bool), "true",                    "09. Alerted Indicator") },
            { "AlertedHideWithHealthBar", new LegacyEntry(typeof(bool), "true",                 "09. Alerted Indicator") },
            { "AlertedColor",          new LegacyEntry(typeof(UnityEngine.Color), "FF3B30FF",   "09. Alerted Indicator") },
            { "AlertedOutlineWidth",   new LegacyEntry(typeof(float), "0.5",                    "09. Alerted Indicator") },
            { "AlertedOutlineColor",   new LegacyEntry(typeof(UnityEngine.Color), "000000FF",   "09. Alerted Indicator") },
            // 10. Aware Indicator
            { "EnableAwareIndicator",  new LegacyEntry(typeof(bool), "true",                    "10. Aware Indicator") },
            { "AwareSymbol",           new LegacyEntry(typeof(string), "?",                     "10. Aware Indicator") },
            { "AwareFont",             new LegacyEntry(typeof(string), "RussoOne-Regular.ttf",  "10. Aware Indicator") },
            { "AwareFontSize",         new LegacyEntry(typeof(int), "22",                       "10. Aware Indicator") },
            { "AwareAnchor",           new LegacyEntry(typeof(IndicatorAnchor), "Name",        "10. Aware Indicator") },
            { "AwareSide",             new LegacyEntry(typeof(HSide), "Above",                  "10. Aware Indicator") },
            { "AwareOffsetX",          new LegacyEntry(typeof(float), "0",                      "10. Aware Indicator") },
            { "AwareOffsetY",          new LegacyEntry(typeof(float), "0",                      "10. Aware Indicator") },
            { "AwareHiddenOffsetX",    new LegacyEntry(typeof(float), "0",                      "10. Aware Indicator") },
            { "AwareHiddenOffsetY",    new LegacyEntry(typeof(float), "0",                      "10. Aware Indicator") },
            { "AwareHideWithHealthBar", new LegacyEntry(typeof(bool), "true",                   "10. Aware Indicator") },
            { "AwareColor",            new LegacyEntry(typeof(UnityEngine.Color), "FFD94CFF",   "10. Aware Indicator") },
            { "AwareOutlineWidth",     new LegacyEntry(typeof(float), "0.5",                    "10. Aware Indicator") },
            { "AwareOutlineColor",     new LegacyEntry(typeof(UnityEngine.Color), "000000FF",   "10. Aware Indicator") },
            // 11. Damage Numbers
            { "EnableDamageNumbers",   new LegacyEntry(typeof(bool), "true",                    "11. Damage Numbers") },
            { "HideVanillaDamageNumbers", new LegacyEntry(typeof(bool), "true",                 "11. Damage Numbers") },
            { "ShowDamageTaken",       new LegacyEntry(typeof(bool), "true",                    "11. Damage Numbers") },
            { "EnableHealNumbers",     new LegacyEntry(typeof(bool), "true",                    "11. Damage Numbers") },
            { "EnableBlockedNumbers",  new LegacyEntry(typeof(bool), "true",                    "11. Damage Numbers") },
            { "EnableTooHardNumbers",  new LegacyEntry(typeof(bool), "true",                    "11. Damage Numbers") },
            { "DamageNumberFont",      new LegacyEntry(typeof(string), "RussoOne-Regular.ttf",  "11. Damage Numbers") },
            { "DamageNumberFontSize",  new LegacyEntry(typeof(int), "25",                       "11. Damage Numbers") },
            { "DamageNumberHeavyScale", new LegacyEntry(typeof(float), "1.5",                   "11. Damage Numbers") },
            { "DamageNumberKillScale", new LegacyEntry(typeof(float), "1.8",                    "11. Damage Numbers") },
            { "DamageNumberShowDecimals", new LegacyEntry(typeof(bool), "false",                "11. Damage Numbers") },
            { "DamageNumberAbbreviate", new LegacyEntry(typeof(bool), "false",                  "11. Damage Numbers") },
            { "WeakNumberFormat",      new LegacyEntry(typeof(string), "{0} Weak",              "11. Damage Numbers") },
            { "ResistantNumberFormat", new LegacyEntry(typeof(string), "{0} Resistant",         "11. Damage Numbers") },
            { "HealNumberFormat",      new LegacyEntry(typeof(string), "+{0}",                  "11. Damage Numbers") },
            { "BlockedNumberFormat",   new LegacyEntry(typeof(string), "Blocked {0}",           "11. Damage Numbers") },
            { "DamageNumberHeavyThreshold", new LegacyEntry(typeof(float), "0.15",              "11. Damage Numbers") },
            { "DamageNumberStaggeredAsHeavy", new LegacyEntry(typeof(bool), "true",             "11. Damage Numbers") },
            { "DamageNumberDuration",  new LegacyEntry(typeof(float), "1.2",                    "11. Damage Numbers") },
            { "DamageNumberRise",      new LegacyEntry(typeof(float), "90",                     "11. Damage Numbers") },
            { "DamageNumberDriftX",    new LegacyEntry(typeof(float), "40",                     "11. Damage Numbers") },
            { "DamageNumberPop",       new LegacyEntry(typeof(bool), "true",                    "11. Damage Numbers") },
            { "DamageNumberMaxDistance", new LegacyEntry(typeof(float), "60",                   "11. Damage Numbers") },
            { "DamageNumberMaxCount",  new LegacyEntry(typeof(int), "40",                       "11. Damage Numbers") },
            { "DamageNumberMinDamage", new LegacyEntry(typeof(float), "1",                      "11. Damage Numbers") },
            { "DamageNumberColor",     new LegacyEntry(typeof(UnityEngine.Color), "FFF2BFFF",   "11. Damage Numbers") },
            { "DamageNumberWeakColor", new LegacyEntry(typeof(UnityEngine.Color), "FF52C0FF",   "11. Damage Numbers") },
            { "DamageNumberResistantColor", new LegacyEntry(typeof(UnityEngine.Color), "9E9E9EFF", "11. Damage Numbers") },
            { "DamageNumberHeavyColor", new LegacyEntry(typeof(UnityEngine.Color), "FFDD00FF", "11. Damage Numbers") },
            { "DamageNumberKillColor", new LegacyEntry(typeof(UnityEngine.Color), "FF3B30FF",   "11. Damage Numbers") },
            { "DamageNumberTakenColor", new LegacyEntry(typeof(UnityEngine.Color), "FF594CFF",  "11. Damage Numbers") },
            { "HealNumberColor",       new LegacyEntry(typeof(UnityEngine.Color), "80FF80FF",   "11. Damage Numbers") },
            { "BlockedNumberColor",    new LegacyEntry(typeof(UnityEngine.Color), "B3FFD8FF",   "11. Damage Numbers") },
            { "TooHardNumberColor",    new LegacyEntry(typeof(UnityEngine.Color), "E6BFB2FF",   "11. Damage Numbers") },
            { "DamageNumberOutlineWidth", new LegacyEntry(typeof(float), "0.5",                 "11. Damage Numbers") },
            { "DamageNumberOutlineColor", new LegacyEntry(typeof(UnityEngine.Color), "000000FF", "11. Damage Numbers") },
            // 12. Boss Bar
            { "EnableBossBar",         new LegacyEntry(typeof(bool), "true",                    "12. Boss Bar") },
            { "HideVanillaBossHud",    new LegacyEntry(typeof(bool), "true",                    "12. Boss Bar") },
            { "BossShowWhenAlerted",   new LegacyEntry(typeof(bool), "true",                    "12. Boss Bar") },
            { "BossMaxDistance",       new LegacyEntry(typeof(float), "0",                      "12. Boss Bar") },
            { "BossMaxBars",           new LegacyEntry(typeof(int), "2",                        "12. Boss Bar") },
            { "BossBarWidth",          new LegacyEntry(typeof(float), "700",                    "12. Boss Bar") },
            { "BossBarHeight",         new LegacyEntry(typeof(float), "30",                     "12. Boss Bar") },
            { "BossBarOffsetX",        new LegacyEntry(typeof(float), "0",                      "12. Boss Bar") },
            { "BossBarOffsetY",        new LegacyEntry(typeof(float), "150",                    "12. Boss Bar") },
            { "BossBarStackSpacing",   new LegacyEntry(typeof(float), "72",                     "12. Boss Bar") },
            { "BossBarFadeSeconds",    new LegacyEntry(typeof(float), "0.35",                   "12. Boss Bar") },
            { "BossBarFillColor",      new LegacyEntry(typeof(UnityEngine.Color), "DB1F14FF",   "12. Boss Bar") },
            { "BossBarBackgroundColor", new LegacyEntry(typeof(UnityEngine.Color), "0A0505C7", "12. Boss Bar") },
            { "BossBarUseGradient",    new LegacyEntry(typeof(bool), "true",                    "12. Boss Bar") },
            { "BossBarGradientStartColor", new LegacyEntry(typeof(UnityEngine.Color), "520005FF", "12. Boss Bar") },
            { "BossBarGradientDirection", new LegacyEntry(typeof(GradientDirection), "Vertical", "12. Boss Bar") },
            { "BossBarOpacity",        new LegacyEntry(typeof(float), "1",                      "12. Boss Bar") },
            { "BossBarPhantom",        new LegacyEntry(typeof(bool), "true",                    "12. Boss Bar") },
            { "BossBarPhantomColor",   new LegacyEntry(typeof(UnityEngine.Color), "FFDB8CBF",  "12. Boss Bar") },
            { "BossBarPhantomDelay",   new LegacyEntry(typeof(float), "0.7",                    "12. Boss Bar") },
            { "BossBarPhantomSpeed",   new LegacyEntry(typeof(float), "0.3",                    "12. Boss Bar") },
            { "BossBarLowHealthPulse", new LegacyEntry(typeof(bool), "true",                    "12. Boss Bar") },
            { "BossBarLowHealthThreshold", new LegacyEntry(typeof(float), "0.2",                "12. Boss Bar") },
            { "BossBarLowHealthColor", new LegacyEntry(typeof(UnityEngine.Color), "FF8C26FF",  "12. Boss Bar") },
            { "BossBarBorderThickness", new LegacyEntry(typeof(float), "3",                     "12. Boss Bar") },
            { "BossBarBorderColor",    new LegacyEntry(typeof(UnityEngine.Color), "000000FF",  "12. Boss Bar") },
            { "BossBarShadowDistance", new LegacyEntry(typeof(float), "4",                      "12. Boss Bar") },
            { "BossBarShadowSoftness", new LegacyEntry(typeof(float), "10",                     "12. Boss Bar") },
            { "BossBarShadowColor",    new LegacyEntry(typeof(UnityEngine.Color), "000000B2",  "12. Boss Bar") },
            { "BossBarGlowSize",       new LegacyEntry(typeof(float), "14",                     "12. Boss Bar") },
            { "BossBarGlowColor",      new LegacyEntry(typeof(UnityEngine.Color), "E62E1480",  "12. Boss Bar") },
            { "BossBarShine",          new LegacyEntry(typeof(float), "0.12",                   "12. Boss Bar") },
            { "BossBarPattern",        new LegacyEntry(typeof(BarPattern), "HpBlocks",          "12. Boss Bar") },
            { "BossBarPatternColor",   new LegacyEntry(typeof(UnityEngine.Color), "000000B2",  "12. Boss Bar") },
            { "BossBarPatternFillOnly", new LegacyEntry(typeof(bool), "false",                  "12. Boss Bar") },
            { "BossBarPatternSegments", new LegacyEntry(typeof(int), "10",                      "12. Boss Bar") },
            { "BossBarPatternHpPerBlock", new LegacyEntry(typeof(float), "0",                   "12. Boss Bar") },
            { "BossBarPatternMaxBlocks", new LegacyEntry(typeof(int), "30",                     "12. Boss Bar") },
            { "BossBarPatternSpacing", new LegacyEntry(typeof(float), "10",                     "12. Boss Bar") },
            { "BossBarPatternThickness", new LegacyEntry(typeof(float), "2",                    "12. Boss Bar") },
            // 13. Boss Name
            { "EnableBossName",        new LegacyEntry(typeof(bool), "true",                    "13. Boss Name") },
            { "BossNameFont",          new LegacyEntry(typeof(string), "RussoOne-Regular.ttf",  "13. Boss Name") },
            { "BossNameFontSize",      new LegacyEntry(typeof(int), "30",                       "13. Boss Name") },
            { "BossNameFontStyle",     new LegacyEntry(typeof(TextStyle), "UpperCase",         "13. Boss Name") },
            { "BossNameLetterSpacing", new LegacyEntry(typeof(float), "10",                     "13. Boss Name") },
            { "BossNameAlignment",     new LegacyEntry(typeof(HAlign), "Center",                "13. Boss Name") },
            { "BossNameOffsetX",       new LegacyEntry(typeof(float), "0",                      "13. Boss Name") },
            { "BossNameOffsetY",       new LegacyEntry(typeof(float), "40",                     "13. Boss Name") },
            { "BossNameColor",         new LegacyEntry(typeof(UnityEngine.Color), "FAE6BDFF",   "13. Boss Name") },
            { "BossNameUseGradient",   new LegacyEntry(typeof(bool), "true",                    "13. Boss Name") },
            { "BossNameGradientColorA", new LegacyEntry(typeof(UnityEngine.Color), "FFF299FF", "13. Boss Name") },
            { "BossNameGradientColorB", new LegacyEntry(typeof(UnityEngine.Color), "FF7333FF", "13. Boss Name") },
            { "BossNameGradientDirection", new LegacyEntry(typeof(GradientDirection), "Vertical", "13. Boss Name") },
            { "BossNameOutlineWidth",  new LegacyEntry(typeof(float), "0.3",                    "13. Boss Name") },
            { "BossNameOutlineColor",  new LegacyEntry(typeof(UnityEngine.Color), "000000FF",  "13. Boss Name") },
            { "BossNameShadowDistance", new LegacyEntry(typeof(float), "0.6",                   "13. Boss Name") },
            { "BossNameShadowColor",   new LegacyEntry(typeof(UnityEngine.Color), "000000D9",  "13. Boss Name") },
            // 14. Boss Health Text
            { "EnableBossHealthText",  new LegacyEntry(typeof(bool), "true",                    "14. Boss Health Text") },
            { "BossHealthTextMode",    new LegacyEntry(typeof(BossHpTextMode), "CurrentAndMax", "14. Boss Health Text") },
            { "BossHealthTextAbbreviate", new LegacyEntry(typeof(bool), "false",                "14. Boss Health Text") },
            { "BossHealthTextFont",    new LegacyEntry(typeof(string), "RussoOne-Regular.ttf",  "14. Boss Health Text") },
            { "BossHealthTextFontSize", new LegacyEntry(typeof(int), "20",                      "14. Boss Health Text") },
            { "BossHealthTextAlignment", new LegacyEntry(typeof(HAlign), "Center",               "14. Boss Health Text") },
            { "BossHealthTextOffsetX", new LegacyEntry(typeof(float), "0",                      "14. Boss Health Text") },
            { "BossHealthTextOffsetY", new LegacyEntry(typeof(float), "0.5",                    "14. Boss Health Text") },
            { "BossHealthTextColor",   new LegacyEntry(typeof(UnityEngine.Color), "FFFFFFFF",   "14. Boss Health Text") },
            { "BossHealthTextOutlineWidth", new LegacyEntry(typeof(float), "0.35",              "14. Boss Health Text") },
            { "BossHealthTextOutlineColor", new LegacyEntry(typeof(UnityEngine.Color), "000000FF", "14. Boss Health Text") },
            // 15. Ailment Bars
            { "AilmentBarPosition",    new LegacyEntry(typeof(BarSide), "Right",               "15. Ailment Bars") },
            { "AilmentBarOrientation", new LegacyEntry(typeof(AilmentBarLayout), "Vertical",   "15. Ailment Bars") },
            { "AilmentBarThickness",   new LegacyEntry(typeof(float), "6",                      "15. Ailment Bars") },
            { "AilmentBarLength",      new LegacyEntry(typeof(float), "58",                     "15. Ailment Bars") },
            { "AilmentBarDistance",    new LegacyEntry(typeof(float), "0",                      "15. Ailment Bars") },
            { "AilmentBarOffsetX",     new LegacyEntry(typeof(float), "25",                     "15. Ailment Bars") },
            { "AilmentBarOffsetY",     new LegacyEntry(typeof(float), "1",                      "15. Ailment Bars") },
            { "AilmentBarOutlineWidth", new LegacyEntry(typeof(float), "1",                     "15. Ailment Bars") },
            { "AilmentBarOutlineColor", new LegacyEntry(typeof(UnityEngine.Color), "000000E6", "15. Ailment Bars") },
            { "AilmentBarBackgroundColor", new LegacyEntry(typeof(UnityEngine.Color), "00000099", "15. Ailment Bars") },
            { "AilmentBarGlow",        new LegacyEntry(typeof(bool), "false",                   "15. Ailment Bars") },
            { "AilmentBarGlowColor",   new LegacyEntry(typeof(UnityEngine.Color), "FFFFFF80",  "15. Ailment Bars") },
            { "AilmentBarGlowSize",    new LegacyEntry(typeof(float), "6",                      "15. Ailment Bars") },
            { "AilmentBarUseGradient", new LegacyEntry(typeof(bool), "false",                   "15. Ailment Bars") },
            { "AilmentBarGradientColor", new LegacyEntry(typeof(UnityEngine.Color), "FFFFFFFF", "15. Ailment Bars") },
            { "AilmentBarGradientDirection", new LegacyEntry(typeof(GradientDirection), "Vertical", "15. Ailment Bars") },
            { "AilmentBarShine",       new LegacyEntry(typeof(float), "0.2",                    "15. Ailment Bars") },
            { "AilmentBarPattern",     new LegacyEntry(typeof(BarPattern), "None",               "15. Ailment Bars") },
            { "AilmentBarPatternColor", new LegacyEntry(typeof(UnityEngine.Color), "00000099",  "15. Ailment Bars") },
            { "AilmentBarPatternFillOnly", new LegacyEntry(typeof(bool), "false",               "15. Ailment Bars") },
            { "AilmentBarPatternSegments", new LegacyEntry(typeof(int), "4",                    "15. Ailment Bars") },
            { "AilmentBarPatternSpacing", new LegacyEntry(typeof(float), "4",                   "15. Ailment Bars") },
            { "AilmentBarPatternThickness", new LegacyEntry(typeof(float), "1",                 "15. Ailment Bars") },
            { "AilmentBarGlowFollowsGauge", new LegacyEntry(typeof(bool), "true",               "15. Ailment Bars") },
            // 16. Boss Ailment Bars
            { "BossAilmentBarPosition", new LegacyEntry(typeof(BarSide), "Below",              "16. Boss Ailment Bars") },
            { "BossAilmentBarOrientation", new LegacyEntry(typeof(AilmentBarLayout), "Horizontal", "16. Boss Ailment Bars") },
            { "BossAilmentBarThickness", new LegacyEntry(typeof(float), "10",                   "16. Boss Ailment Bars") },
            { "BossAilmentBarLength",  new LegacyEntry(typeof(float), "0",                      "16. Boss Ailment Bars") },
            { "BossAilmentBarDistance", new LegacyEntry(typeof(float), "10",                    "16. Boss Ailment Bars") },
            { "BossAilmentBarOffsetX", new LegacyEntry(typeof(float), "0",                      "16. Boss Ailment Bars") },
            { "BossAilmentBarOffsetY", new LegacyEntry(typeof(float), "0",                      "16. Boss Ailment Bars") },
            { "BossAilmentBarOutlineWidth", new LegacyEntry(typeof(float), "1",                 "16. Boss Ailment Bars") },
            { "BossAilmentBarOutlineColor", new LegacyEntry(typeof(UnityEngine.Color), "000000E6", "16. Boss Ailment Bars") },
            { "BossAilmentBarBackgroundColor", new LegacyEntry(typeof(UnityEngine.Color), "00000099", "16. Boss Ailment Bars") },
            { "BossAilmentBarGlow",    new LegacyEntry(typeof(bool), "false",                   "16. Boss Ailment Bars") },
            { "BossAilmentBarGlowColor", new LegacyEntry(typeof(UnityEngine.Color), "FFFFFF80", "16. Boss Ailment Bars") },
            { "BossAilmentBarGlowSize", new LegacyEntry(typeof(float), "6",                    "16. Boss Ailment Bars") },
            { "BossAilmentBarUseGradient", new LegacyEntry(typeof(bool), "false",               "16. Boss Ailment Bars") },
            { "BossAilmentBarGradientColor", new LegacyEntry(typeof(UnityEngine.Color), "FFFFFFFF", "16. Boss Ailment Bars") },
            { "BossAilmentBarGradientDirection", new LegacyEntry(typeof(GradientDirection), "Vertical", "16. Boss Ailment Bars") },
            { "BossAilmentBarShine",   new LegacyEntry(typeof(float), "0.1",                    "16. Boss Ailment Bars") },
            { "BossAilmentBarPattern", new LegacyEntry(typeof(BarPattern), "None",              "16. Boss Ailment Bars") },
            { "BossAilmentBarPatternColor", new LegacyEntry(typeof(UnityEngine.Color), "00000099", "16. Boss Ailment Bars") },
            { "BossAilmentBarPatternFillOnly", new LegacyEntry(typeof(bool), "false",           "16. Boss Ailment Bars") },
            { "BossAilmentBarPatternSegments", new LegacyEntry(typeof(int), "4",                "16. Boss Ailment Bars") },
            { "BossAilmentBarPatternSpacing", new LegacyEntry(typeof(float), "4",               "16. Boss Ailment Bars") },
            { "BossAilmentBarPatternThickness", new LegacyEntry(typeof(float), "1",             "16. Boss Ailment Bars") },
            { "BossAilmentBarGlowFollowsGauge", new LegacyEntry(typeof(bool), "true",           "16. Boss Ailment Bars") },
            // 17. Modifier Icons
            { "ModifierIconSize",      new LegacyEntry(typeof(float), "25",                     "17. Modifier Icons") },
            { "ModifierIconSpacing",   new LegacyEntry(typeof(float), "3.5",                    "17. Modifier Icons") },
            { "ModifierIconMax",       new LegacyEntry(typeof(int), "5",                        "17. Modifier Icons") },
            { "ModifierIconMoreFormat", new LegacyEntry(typeof(string), "+{0}",                 "17. Modifier Icons") },
            { "ModifierIconMoreFont",  new LegacyEntry(typeof(string), "RussoOne-Regular.ttf",  "17. Modifier Icons") },
            { "ModifierIconMoreFontSize", new LegacyEntry(typeof(int), "18",                    "17. Modifier Icons") },
            { "ModifierIconMoreColor", new LegacyEntry(typeof(UnityEngine.Color), "FFFFFFFF",   "17. Modifier Icons") },
            { "ModifierIconMoreOutlineWidth", new LegacyEntry(typeof(float), "0.5",             "17. Modifier Icons") },
            { "ModifierIconOffsetX",   new LegacyEntry(typeof(float), "0",                      "17. Modifier Icons") },
            { "ModifierIconOffsetY",   new LegacyEntry(typeof(float), "0",                      "17. Modifier Icons") },
            { "ModifierIconOutlineWidth", new LegacyEntry(typeof(float), "1",                   "17. Modifier Icons") },
            { "ModifierIconOutlineColor", new LegacyEntry(typeof(UnityEngine.Color), "000000FF", "17. Modifier Icons") },
        };

        /// <summary>
        /// Converts a string into a boxed value of exactly type t. On success it returns true with
        /// the value; on any failure it returns false with value null. Every parse call runs inside
        /// the try, so bad input gives false instead of an exception. Only string, float, int,
        /// bool, UnityEngine.Color and enum types are handled; any other type, such as double or
        /// Vector2, returns false.
        /// </summary>
        public static bool TryParse(System.Type t, string s, out object value)
        {
            // The out parameter must be assigned on every path, and setting it to null first means
            // every false return leaves null. The success branches assign only after the parse
            // returns, so a throwing parse never leaves a partial value.
            value = null;
            // A null string is rejected before Trim is called. An empty string is not null and
            // passes this check: for string it becomes a valid empty value, while for numbers,
            // bools, colours and enums it fails later.
            if (s == null) return false;
            // Trimming lets values such as " 16 " or "true " parse. It also changes string values:
            // a format such as " {0}" is stored as "{0}", so leading or trailing spaces in text
            // settings cannot survive this method.
            s = s.Trim();
            // Wraps all the parse calls below. FormatException, OverflowException, an
            // ArgumentException from Enum.Parse, and the NullReferenceException from t.IsEnum when
            // t is null all land in the catch and end as false.
            try
            {
                // Strings are checked first and accepted as they are after trimming. Format
                // strings such as "x{0}" are not validated here, so a malformed placeholder only
                // shows up when the consumer formats it.
                if (t == typeof(string)) { value = s; return true; }
                // NumberStyles.Float allows a sign, a decimal point and an exponent, for example
                // "-21", "0.45" or "1e2". The invariant culture makes '.' the only decimal
                // separator on every machine. "0,45" therefore throws FormatException and gives
                // false, even on a system whose locale uses commas.
                if (t == typeof(float))
                { value = float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); return true; }
                // NumberStyles.Integer allows only an optional sign and digits. "13.0" throws
                // FormatException, and "3000000000" exceeds int.MaxValue and throws
                // OverflowException. Both are caught, so the entry becomes false rather than being
                // rounded or clamped.
                if (t == typeof(int))
                { value = int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture); return true; }
                // bool.Parse matches "true" or "false" in any letter case. Other spellings such as
                // "1", "yes" or "on" throw FormatException and give false. Its result does not
                // depend on the culture.
                if (t == typeof(bool)) { value = bool.Parse(s); return true; }
                // The type check is exact equality, so only UnityEngine.Color itself takes this
                // branch. Colour strings are decoded by TryHex rather than by any Unity parsing
                // method.
                if (t == typeof(UnityEngine.Color))
                {
                    // Filled in by TryHex. If TryHex fails, this local holds white, but it is not
                    // exposed, because the branch returns false and leaves value null.
                    UnityEngine.Color c;
                    // TryHex reports bad input by returning false instead of throwing. This branch
                    // therefore exits directly without going through the catch.
                    if (!TryHex(s, out c)) return false;
                    // Boxes the Color struct, so consumers must unbox it with the
                    // UnityEngine.Color type.
                    value = c; return true;
                }
                // Tested after the fixed types, so it covers every enum in the table, such as
                // HAlign, BarPattern or BossHpTextMode, with one generic call. None of the types
                // tested earlier is an enum, so this order never changes which branch is taken.
                if (t.IsEnum)
                {
                    // With ignoreCase set to true, "hpblocks" matches HpBlocks. Enum.Parse also
                    // accepts a numeric string such as "2", and comma-separated names, even when
                    // the result matches no named member. An unknown name throws
                    // ArgumentException, which is caught and becomes false. The boxed result has
                    // the enum type t.
                    value = Enum.Parse(t, s, true); return true;
                }
            }
            catch (Exception) { /* fall through */ }
            // Reached after a caught exception or when t matches none of the handled types. Value
            // is still null at this point, because the branches assign it only after a successful
            // parse.
            return false;
        }

        /// <summary>#RRGGBBAA or #RRGGBB (leading '#' optional) -> UnityEngine.Color.</summary>
        private static bool TryHex(string s, out UnityEngine.Color c)
        {
            // The out parameter must be set before every return, so white is the value left behind
            // on each failed check below. TryParse ignores it whenever this method returns false.
            c = UnityEngine.Color.white;
            // Removes only one leading '#', so "#336699" and "336699" decode the same way.
            // "##336699" keeps one '#' and is seven characters long, so the length check rejects
            // it.
            if (s.StartsWith("#")) s = s.Substring(1);
            // Only RRGGBB or RRGGBBAA are accepted. Shorthand forms such as "FFF" or "FFFF" are
            // rejected. Eight hex digits at most also guarantees the number fits in a uint, so the
            // parse below cannot overflow.
            if (s.Length != 6 && s.Length != 8) return false;
            // Holds the colour packed as 0xRRGGBBAA after the six-digit case has been widened.
            uint v;
            // HexNumber accepts 0-9, a-f and A-F with no sign and no "0x" prefix. A string such as
            // "GG0000" returns false here. Whitespace inside the digits was already counted by the
            // length check, so it cannot slip through.
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return false;
            // Six digits carry no alpha byte. Shifting left by eight bits moves RRGGBB into the
            // top three bytes, and OR-ing 0xFF makes the colour fully opaque. For example,
            // "336699" parses to 0x00336699 and becomes 0x336699FF.
            if (s.Length == 6) v = (v << 8) | 0xFF;
            // Each byte is shifted down, masked to 0-255 and divided by 255f, giving channels from
            // 0 to 1. Continuing the example 0x336699FF: red 0x33=51 gives 0.2, green 0x66=102
            // gives 0.4, blue 0x99=153 gives 0.6, and alpha 0xFF gives 1.0. With eight digits,
            // "33669980" has alpha 0x80=128, which gives about 0.502.
            c = new UnityEngine.Color(
                ((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f,
                ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            // Reached only after the length check and the hex parse have both succeeded, so c now
            // holds the decoded colour rather than the white placeholder.
            return true;
        }
    }
}
