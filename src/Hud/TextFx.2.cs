using System.Globalization;
using HPBarheim.Config;
using TMPro;
using UnityEngine;

namespace HPBarheim.Hud
{
    // Text styling: font, outline, shadow and colour, shared by the HP-number
    // and the level overlays.
    internal static class TextFx
    {
        public static void SetFont(TextMeshProUGUI t, string fontKey)
        {
            var f = FontProvider.Get(fontKey);
            // fontSharedMaterial would re-point the game's shared material.
            if (f != null && t.font != f) t.font = f;
        }

        // One colour or two, in whichever direction. With a gradient the Graphic's colour
        // is white, so the vertex colours show as they are.
        public static void SetColor(TextMeshProUGUI t, bool gradient, Color solid,
            Color a, Color b, GradientDirection direction)
        {
            if (gradient)
            {
                t.color = Color.white;
                t.enableVertexGradient = true;
                // Corner order is top-left, top-right, bottom-left, bottom-right, so horizontal
                // runs a to b left to right and vertical runs top to bottom.
                t.colorGradient = direction == GradientDirection.Horizontal
                    ? new VertexGradient(a, b, a, b)
                    : new VertexGradient(a, a, b, b);
            }
            else
            {
                t.enableVertexGradient = false;
                t.color = solid;
            }
        }

        // Places the text at a Spot, in canvas units from the bar centre.
        public static void PlaceAt(TextMeshProUGUI t, Spot s, float h, Vector2 box)
        {
            var rt = t.rectTransform;
            // anchoredPosition is measured from the anchor, so anchor dead-centre.
            var c = new Vector2(0.5f, 0.5f);
            rt.anchorMin = c;
            rt.anchorMax = c;
            rt.sizeDelta = box;
            // Only X follows the spot's pivot; Y is centred, which is why the centre Y is used as
            // the position.
            rt.pivot = new Vector2(s.PivotX, 0.5f);
            // Anchored at the TEXT's end, so this is its own alignment too,
            // independent of the bar's.
            t.alignment = s.PivotX < 0.25f ? TextAlignmentOptions.MidlineLeft
                        : s.PivotX > 0.75f ? TextAlignmentOptions.MidlineRight
                        : TextAlignmentOptions.Midline;
            rt.anchoredPosition = new Vector2(s.X, s.CenterY(h));
        }

        public static void ApplyText(TextMeshProUGUI t, TextSet s)
        {
            SetFont(t, s.Font.Value);
            t.fontSize = s.FontSize.Value;
            t.fontStyle = s.FontStyle.Value;
            t.characterSpacing = s.LetterSpacing.Value;
            // Only a set that has its own colour applies it.
            if (s.OwnsColor)
                SetColor(t, s.Gradient.Value, s.Color.Value, s.GradientColorA.Value,
                    s.GradientColorB.Value, s.GradientDirection.Value);
            Apply(t,
                s.Outline.Value ? s.OutlineWidth.Value : 0f, s.OutlineColor.Value,
                s.Shadow.Value ? s.ShadowDistance.Value : 0f,
                BarLook.Fade(s.ShadowColor.Value, s.ShadowIntensity.Value), s.ShadowSoftness.Value);
        }

        // A soft halo behind the text, shared by the damage numbers and the bar's name
        // so their glows read the same.
        public static void ApplyGlow(TextHalo halo, TextSet s, bool on)
        {
            bool v = on && s.HasGlow && s.Glow.Value;
            halo.Apply(
                v ? s.GlowSize.Value : 0f,
                v ? BarLook.Fade(s.GlowColor.Value, s.GlowIntensity.Value) : Color.clear);
        }

        // The number as "1.8k" when abbreviated, shared with the boss bar's number so the two read the same.
        public static string Abbreviate(int n, bool abbreviate)
        {
            // Example: 1849 gives "1.8k" and 1000 gives "1k"; invariant culture keeps the dot on
            // every locale.
            if (abbreviate && n >= 1000)
                return (n / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "k";
            return n.ToString(CultureInfo.InvariantCulture);
        }

        // shadowSoftness widens the drop-shadow (underlay softness).
        public static void Apply(TextMeshProUGUI t,
            float outlineWidth, Color outlineColor,
            float shadow, Color shadowColor, float shadowSoftness = 0.25f)
        {
            // Ensures TextMeshPro's property IDs are set up before they are used below.
            ShaderUtilities.GetShaderPropertyIDs();
            // fontMaterial gives this text its own instance, so the changes below do not reach
            // other texts.
            var fm = t.fontMaterial;

            // The face is dilated along with the outline, by the compensation factor.
            float dilate = outlineWidth * HPConfig.OutlineFaceCompensation.Value;

            if ((t.fontStyle & FontStyles.Bold) != 0 && fm.HasProperty(ShaderUtilities.ID_WeightBold))
            {
                // With bold, the outline and the dilate are kept inside what the bold
                // weight leaves of the face.
                float weightBold = Mathf.Max(0f, fm.GetFloat(ShaderUtilities.ID_WeightBold));
                // Example: WeightBold 0.5 gives scale 0.125 and 0.75 of face left; outline plus
                // dilate are kept within that.
                float boldScale = weightBold / 4f;
                // At least 0.05 stays, so a very heavy bold still leaves room for a thin outline.
                float safetyFace = Mathf.Max(0.05f, 1f - 2f * boldScale);

                outlineWidth = Mathf.Min(outlineWidth, safetyFace);

                float safetyDilate = Mathf.Max(0f, safetyFace - outlineWidth);
                if (outlineWidth + dilate > safetyFace)
                    dilate = safetyDilate;
            }

            t.outlineWidth = outlineWidth;
            t.outlineColor = outlineColor;
            if (fm.HasProperty(ShaderUtilities.ID_FaceDilate))
                fm.SetFloat(ShaderUtilities.ID_FaceDilate, dilate);

            if (fm.HasProperty(ShaderUtilities.ID_UnderlayColor))
            {
                if (shadow > 0f)
                {
                    fm.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                    fm.SetColor(ShaderUtilities.ID_UnderlayColor, shadowColor);
                    fm.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, shadow);
                    // The shadow falls down and to the right by the same distance.
                    fm.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -shadow);
                    fm.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0f);
                    fm.SetFloat(ShaderUtilities.ID_UnderlaySoftness, Mathf.Clamp01(shadowSoftness));
                }
                else
                {
                    fm.DisableKeyword(ShaderUtilities.Keyword_Underlay);
                }
            }
            // The padding follows the changed material.
            t.UpdateMeshPadding();
        }
    }
}
