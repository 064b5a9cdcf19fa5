/*
 * Groups BepInEx config entries into styling bundles for bars, icons, the armor bar and the
 * ailment bars. BarLook is the only class with behavior: ApplyTo copies its entries' current
 * values into a BarStyle, turns disabled effects into zero sizes and scales shadow and glow alpha
 * by their intensities. The other classes only hold entries and placements for callers to read.
 */
using BepInEx.Configuration;
using HPBarheim;
using HPBarheim.Hud;
using UnityEngine;

namespace HPBarheim.Config
{
    internal sealed class BarLook
    {
        public ConfigEntry<Color> Background, BorderColor, GradientColor;
        public ConfigEntry<float> Opacity, BorderThickness;
        public ConfigEntry<bool> Border, Gradient;
        public ConfigEntry<GradientDirection> GradientDirection;

        public ConfigEntry<bool> Shadow, Glow, Shine;
        public ConfigEntry<float> ShadowDistance, ShadowSoftness, ShadowIntensity;
        public ConfigEntry<Color> ShadowColor;
        public ConfigEntry<float> GlowSize, GlowIntensity; public ConfigEntry<Color> GlowColor;
        public ConfigEntry<float> ShineIntensity, ShineInset;

        public ConfigEntry<BarPattern> Pattern;
        public ConfigEntry<Color> PatternColor;
        public ConfigEntry<int> PatternSegments;
        public ConfigEntry<int> PatternMaxBlocks;
        public ConfigEntry<float> PatternHpPerBlock, PatternSpacing, PatternThickness;
        public ConfigEntry<bool> PatternFillOnly;

        /// <summary>
        /// Border thickness in pixels, or 0 when the border toggle is off, so the drawing code
        /// needs no separate check.
        /// </summary>
        public float BorderPx => Border.Value ? BorderThickness.Value : 0f;

        /// <summary>
        /// Reads every entry on each call, so it must run again after settings change. Only
        /// PatternMaxBlocks and PatternHpPerBlock are null-checked, so all other entries must be
        /// bound first.
        /// </summary>
        public void ApplyTo(BarStyle s, bool hpBlocksAllowed)
        {
            s.Background = Background.Value;
            s.Opacity = Opacity.Value;
            s.BorderThickness = BorderPx;
            s.BorderColor = BorderColor.Value;

            s.UseGradient = Gradient.Value;
            s.Vertical = GradientDirection.Value == HPBarheim.Config.GradientDirection.Vertical;

            s.ShadowDistance = Shadow.Value ? ShadowDistance.Value : 0f;
            s.ShadowSoftness = ShadowSoftness.Value;
            s.ShadowColor = Fade(ShadowColor.Value, ShadowIntensity.Value);

            s.GlowSize = Glow.Value ? GlowSize.Value : 0f;
            s.GlowColor = Fade(GlowColor.Value, GlowIntensity.Value);

            s.Shine = Shine.Value ? ShineIntensity.Value : 0f;
            s.ShineInset = ShineInset.Value;

            BarPattern pat = Pattern.Value;
            // HpBlocks falls back to None when the caller disallows it. Every other pattern passes
            // through unchanged.
            s.Pattern = (pat == BarPattern.HpBlocks && !hpBlocksAllowed) ? BarPattern.None : pat;

            s.PatternColor = PatternColor.Value;
            s.PatternCount = PatternSegments.Value;
            // If these two entries are unbound, the style gets 20 blocks and 0 HP per block.
            s.PatternMaxBlocks = PatternMaxBlocks is not null ? PatternMaxBlocks.Value : 20;
            s.PatternHpPerBlock = PatternHpPerBlock is not null ? PatternHpPerBlock.Value : 0f;
            s.PatternSpacing = PatternSpacing.Value;
            s.PatternThickness = PatternThickness.Value;
            s.PatternFillOnly = PatternFillOnly.Value;
        }

        /// <summary>
        /// Multiplies alpha by intensity, treating a negative intensity as 0 and capping the result
        /// at 1. For example, alpha 0.8 gives 1 at intensity 2 and 0.4 at intensity 0.5. Color is a
        /// struct, so the caller's value is not changed.
        /// </summary>
        public static Color Fade(Color c, float intensity) { c.a = Mathf.Clamp01(c.a * Mathf.Max(0f, intensity)); return c; }
    }

    internal sealed class IconLook
    {
        public ConfigEntry<float> Size, OutlineWidth, Spacing;
        public ConfigEntry<bool> Outline;
        public ConfigEntry<Color> OutlineColor;
        public float OutlinePx => Outline.Value ? OutlineWidth.Value : 0f;
    }

    /// <summary>
    /// The armor bar has its own BarLook, plus separate placements for the bar, its text and its
    /// icon.
    /// </summary>
    internal sealed class ArmorBarSet
    {
        public ConfigEntry<bool> Enable;
        public ConfigEntry<BarOrientation> Orientation;
        public ConfigEntry<float> Thickness, Length;
        public Placement Place;

        public ConfigEntry<Color> ArmorColor;
        public BarLook Look;
        public ConfigEntry<float> BackgroundOpacity;

        public ConfigEntry<bool> ShowText;
        public Placement TextPlace;
        public TextSet Text;

        public ConfigEntry<bool> ShowIcon;
        public Placement IconPlace;
        public IconLook Icon;
        public ConfigEntry<Color> IconColor;
        public ConfigEntry<bool> IconGlow;
        public ConfigEntry<float> IconGlowSize, IconGlowIntensity;
        public ConfigEntry<Color> IconGlowColor;
    }

    internal sealed class AilmentBarSet
    {
        public ConfigEntry<BarOrientation> Orientation;
        public ConfigEntry<float> Thickness, Length, Spacing;
        public ConfigEntry<bool> GlowFollowsGauge;
        public Placement Place;
        public BarLook Look;
        public ConfigEntry<bool> ShowIcons;
        public Placement IconPlace;
        public ConfigEntry<float> IconSize;
    }
}
