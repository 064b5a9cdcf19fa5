/*
 * Holds BepInEx config entries for a health bar's visual effects and copies their current values
 * into a BarStyle through ApplyTo. Every entry must be assigned before ApplyTo runs, and values
 * are read at call time, so calling it again picks up edited settings.
 */
using BepInEx.Configuration;
using HPBarheim.Hud;
using UnityEngine;

namespace HPBarheim.Config
{
    internal sealed class BarFx
    {
        public ConfigEntry<bool> Glow;
        public ConfigEntry<bool> UseGradient;
        public ConfigEntry<bool> PatternFillOnly;
        public ConfigEntry<Color> GlowColor;
        public ConfigEntry<Color> GradientColor;
        public ConfigEntry<Color> PatternColor;
        public ConfigEntry<float> GlowSize;
        public ConfigEntry<float> Shine;
        public ConfigEntry<float> PatternSpacing;
        public ConfigEntry<float> PatternThickness;
        public ConfigEntry<BarPattern> Pattern;
        public ConfigEntry<GradientDirection> GradientDirection;
        public ConfigEntry<int> PatternSegments;

        public void ApplyTo(BarStyle s)
        {
            // Turning Glow off zeroes the size instead of setting a separate flag, e.g. Glow false
            // with GlowSize 4 gives 0.
            s.GlowSize = Glow.Value ? GlowSize.Value : 0f;
            s.GlowColor = GlowColor.Value;
            s.UseGradient = UseGradient.Value;
            // Any direction other than Vertical gives false.
            s.Vertical = GradientDirection.Value == Config.GradientDirection.Vertical;
            // HpBlocks is turned into None, so this method never puts HpBlocks on the style.
            s.Pattern = Pattern.Value == BarPattern.HpBlocks ? BarPattern.None : Pattern.Value;
            s.PatternColor = PatternColor.Value;
            s.PatternCount = PatternSegments.Value;
            s.PatternSpacing = PatternSpacing.Value;
            s.PatternThickness = PatternThickness.Value;
            s.PatternFillOnly = PatternFillOnly.Value;
            s.Shine = Shine.Value;
        }
    }
}
