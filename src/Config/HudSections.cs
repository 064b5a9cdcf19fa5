using BepInEx.Configuration;
using HPBarheim.Hud;
using HPBarheim.Util;
using UnityEngine;
using static HPBarheim.Config.HPConfig;

namespace HPBarheim.Config
{
    /// <summary>
    /// The config entries that place one element relative to the bar or to the name.
    /// </summary>
    internal sealed class Placement
    {
        public ConfigEntry<AnchorTo> Anchor;
        public ConfigEntry<BarPos> Position;
        public ConfigEntry<EdgeAlign> Alignment;
        public ConfigEntry<float> Distance, OffsetX, OffsetY;
        public ConfigEntry<NameSide> NameSide;

        /// <summary>
        /// A placement without an Anchor entry never counts as anchored to the name.
        /// </summary>
        public bool OnName => Anchor != null && Anchor.Value == AnchorTo.Name;
    }

    /// <summary>
    /// The config entries that style one text element: font size, style, spacing, color or
    /// gradient, outline, shadow and glow.
    /// </summary>
    internal sealed class TextSet
    {
        public ConfigEntry<int> FontSize;
        public ConfigEntry<TextStyle> FontStyle;
        public ConfigEntry<float> LetterSpacing;
        /// <summary>
        /// Color may be null. ApplyText then skips the color and gradient entries.
        /// </summary>
        public ConfigEntry<Color> Color, GradientColorA, GradientColorB;
        public ConfigEntry<bool> Gradient;
        public ConfigEntry<GradientDirection> GradientDirection;
        public ConfigEntry<bool> Outline, Shadow, Glow;
        public ConfigEntry<float> OutlineWidth, ShadowDistance, ShadowSoftness, ShadowIntensity;
        /// <summary>
        /// HasGlow checks only GlowSize before ApplyGlow reads Glow, GlowColor and GlowIntensity,
        /// so a block that sets GlowSize needs those three as well.
        /// </summary>
        public ConfigEntry<float> GlowSize, GlowIntensity;
        public ConfigEntry<Color> OutlineColor, ShadowColor, GlowColor;

        /// <summary>False where the block carries no glow entries at all.</summary>
        public bool HasGlow => GlowSize != null;
    }
}
