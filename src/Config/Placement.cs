using BepInEx.Configuration;

namespace HPBarheim.Config;

/// <summary>Where a status-effect bar sits: one anchor axis, one offset from it.</summary>
internal sealed class Placement
{
    public ConfigEntry<AnchorTo>   Anchor    = null!;
    public ConfigEntry<BarPos>     Position  = null!;
    public ConfigEntry<EdgeAlign>  Alignment = null!;
    public ConfigEntry<float>      Distance  = null!;
    public ConfigEntry<float>      OffsetX   = null!;
    public ConfigEntry<float>      OffsetY   = null!;

    public ConfigEntry<NameSide>? NameSide;
    /// <summary>
    /// False when the anchor entry was never bound, so callers need no null check.
    /// </summary>
    public bool OnName => Anchor is not null && Anchor.Value == AnchorTo.Name;
}

/// <summary>Font + appearance for one text element (every element has its own set).</summary>
internal sealed class TextSet
{
    public ConfigEntry<string>         Font        = null!;
    public ConfigEntry<int>            FontSize    = null!;
    public ConfigEntry<TextStyle>      FontStyle   = null!;
    public ConfigEntry<float>          LetterSpacing = null!;
    public ConfigEntry<UnityEngine.Color> Color    = null!;
    public ConfigEntry<UnityEngine.Color> GradientColorA = null!, GradientColorB = null!;
    public ConfigEntry<bool>           Gradient    = null!;
    public ConfigEntry<GradientDirection> GradientDirection = null!;
    public ConfigEntry<bool>           Outline     = null!, Shadow = null!, Glow = null!;
    public ConfigEntry<float>          OutlineWidth, ShadowDistance, ShadowSoftness, ShadowIntensity;
    public ConfigEntry<float>          GlowSize = null!, GlowIntensity = null!;
    public ConfigEntry<UnityEngine.Color> OutlineColor = null!, ShadowColor = null!, GlowColor = null!;
    /// <summary>
    /// Glow entries are bound only for some text elements; a null GlowSize means this element has
    /// no glow settings.
    /// </summary>
    public bool HasGlow => GlowSize is not null;
}

/// <summary>
/// Every appearance knob of one bar as a BepInEx entry; this type stays a pure schema.
/// </summary>
internal sealed class BarLook
{
    public ConfigEntry<UnityEngine.Color> Background, BorderColor, GradientColor, ShadowColor, GlowColor;
    public ConfigEntry<float>       Opacity, BorderThickness;
    public ConfigEntry<bool>        Border, Gradient, Shadow, Glow, Shine, PatternFillOnly;
    public ConfigEntry<float>       ShadowDistance, ShadowSoftness, ShadowIntensity,
                                    GlowSize, GlowIntensity, ShineIntensity;
    public ConfigEntry<GradientDirection> GradientDirection = null!;
    public ConfigEntry<BarPattern>  Pattern = null!;
    public ConfigEntry<UnityEngine.Color> PatternColor = null!;
    public ConfigEntry<int>         PatternSegments = null!, PatternMaxBlocks = null!;
    public ConfigEntry<float>       PatternHpPerBlock = null!, PatternSpacing, PatternThickness;

    /// <summary>Border only exists as pixels when the switch is on (0 = no frame).</summary>
    public float BorderPx => Border.Value ? BorderThickness.Value : 0f;

    /// <summary>Fill this root's runtime <see cref="Hud.BarStyle"/>. The HP-block
    /// pattern is only allowed where <paramref name="hpBlocksAllowed"/> is true;
    /// elsewhere it falls back to no pattern.</summary>
    public void ApplyTo(Hud.BarStyle s, bool hpBlocksAllowed)
    {
        s.Background = Background.Value;
        s.Opacity = Opacity.Value;
        s.BorderThickness = BorderPx; s.BorderColor = BorderColor.Value;
        s.UseGradient = Gradient.Value; s.Vertical = GradientDirection.Value == HPBarheim.Config.GradientDirection.Vertical;
        // A shadow or glow that is switched off becomes a zero distance or size, while its color
        // and softness are still copied.
        s.ShadowDistance = Shadow.Value ? ShadowDistance.Value : 0f;
        s.ShadowSoftness = ShadowSoftness.Value; s.ShadowColor = Fade(ShadowColor.Value, ShadowIntensity.Value);
        s.GlowSize = Glow.Value ? GlowSize.Value : 0f; s.GlowColor = Fade(GlowColor.Value, GlowIntensity.Value);
        s.Shine = Shine.Value ? ShineIntensity.Value : 0f;
        var pattern = Pattern.Value;
        // Only HpBlocks is affected; every other pattern is passed through as set.
        s.Pattern = pattern == BarPattern.HpBlocks && !hpBlocksAllowed ? BarPattern.None : pattern;
        s.PatternColor = PatternColor.Value;
        // Falls back to 20 blocks and 0 HP per block when a bar has no such entries bound.
        s.PatternCount = PatternSegments.Value; s.PatternMaxBlocks = PatternMaxBlocks?.Value ?? 20;
        s.PatternHpPerBlock = PatternHpPerBlock?.Value ?? 0f;
        s.PatternSpacing = PatternSpacing.Value; s.PatternThickness = PatternThickness.Value;
        s.PatternFillOnly = PatternFillOnly.Value;
    }

    /// <summary>
    /// Intensity scales alpha and is clamped, so alpha 0.5 with intensity 3 gives 1, and a negative
    /// intensity gives 0.
    /// </summary>
    public static UnityEngine.Color Fade(UnityEngine.Color c, float intensity)
    { c.a = UnityEngine.Mathf.Clamp01(c.a * UnityEngine.Mathf.Max(0f, intensity)); return c; }
}

/// <summary>Icon geometry knobs the status rows (effects + ailments) share.</summary>
internal sealed class IconLook
{
    public ConfigEntry<float> Size, Spacing, OutlineWidth;
    public ConfigEntry<bool>  Outline;
    public ConfigEntry<UnityEngine.Color> OutlineColor;
    /// <summary>0 when the outline switch is off.</summary>
    public float OutlinePx => Outline.Value ? OutlineWidth.Value : 0f;
}

/// <summary>The ailment (poison/burning/frost) bar: its own shape/size/look, no icons.</summary>
internal sealed class AilmentBarSet
{
    public ConfigEntry<BarOrientation> Orientation = null!;
    public ConfigEntry<float>          Thickness, Length;
    public ConfigEntry<bool>           GlowFollowsGauge;
    public Placement                   Place = null!;
    public BarLook                     Look = null!;
}
