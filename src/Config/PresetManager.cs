/*
 * Builds setting layers for the boss bar themes and a set of overrides for a thin bar. BossVariant
 * writes one theme as a dictionary of setting names and values with the C and D helpers, and
 * LayerOf hands it out. Resolve starts from LegacySettings.Defaults(), applies each layer in order
 * through LegacySettings.Table, converting values whose type differs, and returns what
 * LegacyConverter.Convert makes of the merged result. SmallBar is separate: its string dictionary
 * type cannot be passed to Resolve as a layer.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace HPBarheim.Config
{
    /// <summary>
    ///     Boss bar themes and override layers, merged into the settings.
    /// </summary>
    internal static class PresetManager
    {
        /// <summary>
        /// Alpha defaults to 1, so colors are opaque unless a fourth value is given; components run
        /// from 0 to 1.
        /// </summary>
        private static Color C(float r, float g, float b, float a = 1f) => new Color(r, g, b, a);

        /// <summary>
        /// Takes alternating keys and values: D("A", 1f, "B", 2f) gives A = 1 and B = 2. Keys must
        /// be strings or the cast throws, a repeated key keeps its last value, and an odd last item
        /// is dropped because the loop needs a partner for each key.
        /// </summary>
        private static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>(kv.Length / 2);
            for (var i = 0; i + 1 < kv.Length; i += 2)
            {
                d[(string)kv[i]] = kv[i + 1];
            }

            return d;
        }

        /// <summary>Look per boss theme.</summary>
        private static Dictionary<string, object> BossVariant(BossPreset p)
        {
            // Each call builds a new dictionary, so callers may change it freely. The themes do
            // not set the same keys: Obsidian leaves out pattern spacing, fill-only pattern,
            // low-health color and name outline color, Verdant leaves out fill-only pattern, and
            // only Obsidian sets name shadow distance; in Resolve missing keys keep the default or
            // an earlier layer's value.
            switch (p)
            {
                case BossPreset.Obsidian:
                    // Bar sizes are floats and font sizes ints; Resolve converts either when
                    // LegacySettings.Table records another type.
                    return D(
                        "BossBarWidth", 700f, "BossBarHeight", 30f,
                        "BossBarBackgroundColor", C(0.02f, 0.02f, 0.03f, 0.85f),
                        "BossBarFillColor", C(0.78f, 0.06f, 0.1f),
                        "BossBarGradientStartColor", C(0.18f, 0f, 0.03f),
                        "BossBarGradientDirection", GradientDirection.Vertical,
                        "BossBarBorderThickness", 1.5f, "BossBarBorderColor", C(0.82f, 0.84f, 0.9f, 0.85f),
                        "BossBarGlowSize", 10f, "BossBarGlowColor", C(0f, 0f, 0f, 0.6f),
                        "BossBarShadowDistance", 3f, "BossBarShadowSoftness", 12f,
                        "BossBarPattern", BarPattern.HpBlocks, "BossBarPatternColor", C(0f, 0f, 0f, 0.55f),
                        "BossBarPatternThickness", 2f, "BossBarShine", 0.28f,
                        "BossBarPhantomColor", C(1f, 1f, 1f, 0.5f),
                        "BossNameUseGradient", true,
                        "BossNameGradientColorA", C(1f, 1f, 1f),
                        "BossNameGradientColorB", C(0.7f, 0.73f, 0.8f),
                        "BossNameFontStyle", TextStyle.UpperCase, "BossNameLetterSpacing", 16f,
                        "BossNameFontSize", 28, "BossNameShadowDistance", 0.5f,
                        "BossHealthTextMode", BossHpTextMode.CurrentAndPercent,
                        "BossHealthTextFontSize", 18, "BossHealthTextColor", C(0.92f, 0.93f, 0.96f));
                // Wraith shows percent only, Obsidian and Glacial current and percent, Verdant
                // current and max.
                case BossPreset.Wraith:
                    return D(
                        "BossBarWidth", 700f, "BossBarHeight", 30f,
                        "BossBarBackgroundColor", C(0.04f, 0.02f, 0.07f, 0.8f),
                        "BossBarFillColor", C(0.6f, 0.28f, 0.95f),
                        "BossBarGradientStartColor", C(0.16f, 0.04f, 0.32f),
                        "BossBarGradientDirection", GradientDirection.Horizontal,
                        "BossBarBorderThickness", 2f, "BossBarBorderColor", C(0.1f, 0.05f, 0.16f),
                        "BossBarGlowSize", 12f, "BossBarGlowColor", C(0.62f, 0.35f, 1f, 0.32f),
                        "BossBarShadowDistance", 3f, "BossBarShadowSoftness", 10f,
                        "BossBarPattern", BarPattern.Chevrons, "BossBarPatternColor", C(1f, 1f, 1f, 0.09f),
                        "BossBarPatternSpacing", 16f, "BossBarPatternThickness", 4f,
                        "BossBarPatternFillOnly", true, "BossBarShine", 0.2f,
                        "BossBarPhantomColor", C(0.92f, 0.85f, 1f, 0.6f),
                        "BossBarLowHealthColor", C(1f, 0.45f, 0.8f),
                        "BossNameUseGradient", true,
                        "BossNameGradientColorA", C(1f, 1f, 1f),
                        "BossNameGradientColorB", C(0.74f, 0.6f, 1f),
                        "BossNameOutlineColor", C(0.08f, 0.02f, 0.15f),
                        "BossNameFontStyle", TextStyle.UpperCase, "BossNameLetterSpacing", 12f, "BossNameFontSize", 28,
                        "BossHealthTextMode", BossHpTextMode.Percent,
                        "BossHealthTextFontSize", 18, "BossHealthTextColor", C(0.94f, 0.9f, 1f));
                // Glacial alone uses stripes; like Wraith it limits the pattern to the filled part
                // and sets a low-health color.
                case BossPreset.Glacial:
                    return D(
                        "BossBarWidth", 700f, "BossBarHeight", 30f,
                        "BossBarBackgroundColor", C(0.03f, 0.07f, 0.12f, 0.82f),
                        "BossBarFillColor", C(0.35f, 0.75f, 0.98f),
                        "BossBarGradientStartColor", C(0.05f, 0.16f, 0.36f),
                        "BossBarGradientDirection", GradientDirection.Vertical,
                        "BossBarBorderThickness", 2f, "BossBarBorderColor", C(0.78f, 0.93f, 1f, 0.9f),
                        "BossBarGlowSize", 12f, "BossBarGlowColor", C(0.5f, 0.85f, 1f, 0.35f),
                        "BossBarShadowDistance", 2f, "BossBarShadowSoftness", 8f,
                        "BossBarPattern", BarPattern.Stripes, "BossBarPatternColor", C(1f, 1f, 1f, 0.10f),
                        "BossBarPatternSpacing", 10f, "BossBarPatternThickness", 3f,
                        "BossBarPatternFillOnly", true, "BossBarShine", 0.3f,
                        "BossBarPhantomColor", C(0.85f, 0.95f, 1f, 0.6f),
                        "BossBarLowHealthColor", C(1f, 0.35f, 0.35f),
                        "BossNameUseGradient", true,
                        "BossNameGradientColorA", C(1f, 1f, 1f),
                        "BossNameGradientColorB", C(0.55f, 0.85f, 1f),
                        "BossNameOutlineColor", C(0.02f, 0.06f, 0.1f),
                        "BossNameFontStyle", TextStyle.UpperCase, "BossNameLetterSpacing", 14f, "BossNameFontSize", 28,
                        "BossHealthTextMode", BossHpTextMode.CurrentAndPercent,
                        "BossHealthTextFontSize", 18, "BossHealthTextColor", C(0.88f, 0.96f, 1f));
                case BossPreset.Verdant:
                    return D(
                        "BossBarWidth", 700f, "BossBarHeight", 30f,
                        "BossBarBackgroundColor", C(0.04f, 0.07f, 0.03f, 0.85f),
                        "BossBarFillColor", C(0.45f, 0.78f, 0.25f),
                        "BossBarGradientStartColor", C(0.1f, 0.22f, 0.05f),
                        "BossBarGradientDirection", GradientDirection.Horizontal,
                        "BossBarBorderThickness", 2f, "BossBarBorderColor", C(0.26f, 0.36f, 0.16f, 0.9f),
                        "BossBarGlowSize", 10f, "BossBarGlowColor", C(0.55f, 0.9f, 0.3f, 0.3f),
                        "BossBarShadowDistance", 3f, "BossBarShadowSoftness", 10f,
                        "BossBarPattern", BarPattern.Diamonds, "BossBarPatternColor", C(0.15f, 0.30f, 0.05f, 0.2f),
                        "BossBarPatternSpacing", 20f, "BossBarPatternThickness", 10f, "BossBarShine", 0.18f,
                        "BossBarPhantomColor", C(0.85f, 0.95f, 0.5f, 0.65f),
                        "BossBarLowHealthColor", C(1f, 0.75f, 0.2f),
                        "BossNameUseGradient", true,
                        "BossNameGradientColorA", C(0.92f, 1f, 0.75f),
                        "BossNameGradientColorB", C(0.55f, 0.85f, 0.25f),
                        "BossNameOutlineColor", C(0.05f, 0.10f, 0.02f),
                        "BossNameFontStyle", TextStyle.UpperCase, "BossNameLetterSpacing", 10f, "BossNameFontSize", 28,
                        "BossHealthTextMode", BossHpTextMode.CurrentAndMax,
                        "BossHealthTextFontSize", 18, "BossHealthTextColor", C(0.88f, 0.98f, 0.75f));
                // Any other value yields null rather than an empty layer.
                default: return null;
            }
        }

        /// <summary>Merges layers (names as in HPConfig) into the legacy menus. Later layers win.</summary>
        internal static Dictionary<string, object> Resolve(string name, IEnumerable<Dictionary<string, object>> layers)
        {
            // Every key starts at its default, so a layer only has to list what it changes.
            var legacy = LegacySettings.Defaults();
            foreach (var layer in layers)
            {
                foreach (var kv in layer)
                {
                    // Unknown keys are skipped with a warning naming the preset; name serves only
                    // these messages.
                    if (!LegacySettings.Table.TryGetValue(kv.Key, out var e))
                    {
                        Plugin.Log.LogWarning($"Preset {name}: unknown setting '{kv.Key}' ignored.");
                        continue;
                    }

                    // The type test is exact, so an int given for a float setting goes through
                    // Convert.ChangeType; a null value throws at GetType and, like a failed
                    // conversion such as a Color for a numeric setting, is logged while the key
                    // keeps its earlier value.
                    try
                    {
                        // Values that do not have the setting's type are converted to it.
                        legacy[kv.Key] = kv.Value.GetType() == e.Type
                            ? kv.Value
                            : Convert.ChangeType(kv.Value, e.Type);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning($"Preset {name}: could not set '{kv.Key}': {ex.Message}");
                    }
                }
            }

            // The merged dictionary still uses the table's names; Convert decides what callers get
            // back.
            return LegacyConverter.Convert(legacy);
        }

        /// <summary>
        /// Returns BossVariant's fresh dictionary, or null for values without a theme.
        /// </summary>
        internal static Dictionary<string, object> LayerOf(BossPreset p) => BossVariant(p);

        /// <summary>Thin bar look, as setting overrides written as strings.</summary>
        internal static Dictionary<string, string> SmallBar()
        {
            // Covers the health bar, enemy name, health text, level, stars, weakness icons,
            // stagger bar and damage numbers.
            return new Dictionary<string, string>
            {
                { "HealthBarHeight", "9" },
                { "HealthBarBorderColor", "000000FF" }, { "HealthBarShadow", "false" }, { "HealthBarShadowSoftness", "0" },
                { "HealthBarShadowColor", "00000000" }, { "HealthBarPattern", "None" },
                { "EnemyNameDistance", "2.5" }, { "EnemyNameOffsetY", "4" }, { "EnemyNameFontSize", "15" },
                { "EnemyNameGradientColorA", "FFF266FF" }, { "EnemyNameGradientColorB", "FF0000FF" },
                { "EnemyNameShadow", "true" }, { "EnemyNameShadowDistance", "1" },
                { "EnableHealthText", "false" }, { "HealthTextFontSize", "10" },
                { "EnemyLevelDistance", "9.5" },
                { "EnemyStarDistance", "10" }, { "EnemyStarSize", "14" }, { "EnemyStarCountFontSize", "11" },
                { "WeaknessIconDistance", "10" }, { "WeaknessIconOffsetX", "4" }, { "WeaknessIconSize", "14" },
                { "StaggerBarOrientation", "Horizontal" }, { "StaggerBarPosition", "Below" },
                { "StaggerBarDistance", "0" }, { "StaggerBarOffsetY", "-2" },
                { "StaggerBarWidth", "140" }, { "StaggerBarHeight", "3" },
                { "StaggerBarBackgroundColor", "000000FF" }, { "StaggerBarBorderColor", "000000FF" },
                { "StaggerBarGlowSize", "10" }, { "StaggerBarGlowColor", "FF4C3333" },
                { "DamageNumberFontSize", "20" }
            };
        }
    }
}
