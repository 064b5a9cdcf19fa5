using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using HPBarheim.Config;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Shared text styling: font face, solid or gradient color, outline, shadow and glow, so
    /// every text element is styled the same way.
    /// </summary>
    internal static class TextFx
    {
        public static void SetFont(TextMeshProUGUI t, string fontKey)
        {
            var font = FontProvider.Get(fontKey);
            // An unresolved key keeps the current font. The font is assigned only when it differs.
            if (font != null && t.font != font) t.font = font;
        }

        /// <summary>
        /// Vertex gradient when on, plain solid otherwise; raising the graphic color to white
        /// while a vertex gradient runs keeps the ramp at its true colors instead of tinted by
        /// the leftover solid.
        /// </summary>
        public static void SetColor(TextMeshProUGUI t, bool gradient, Color solid, Color a, Color b, GradientDirection direction)
        {
            if (gradient)
            {
                t.color = Color.white;
                t.enableVertexGradient = true;
                // VertexGradient takes top-left, top-right, bottom-left, bottom-right. Horizontal
                // runs a on the left to b on the right, vertical runs a on top to b at the bottom.
                t.colorGradient = direction == GradientDirection.Horizontal ? new VertexGradient(a, b, a, b) : new VertexGradient(a, a, b, b);
            }
            else
            {
                t.enableVertexGradient = false;
                t.color = solid;
            }
        }

        /// <summary>
        /// Puts the text on a spot's left, centre, or right and centres it vertically on
        /// its height band: the pivot x and the alignment always agree.
        /// </summary>
        public static void PlaceAt(TextMeshProUGUI t, Spot s, float h, Vector2 box)
        {
            RectTransform rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = box;
            rt.pivot = new Vector2(s.PivotX, 0.5f);
            // A pivot below 0.25 aligns left and above 0.75 aligns right. Anything between is
            // centred.
            t.alignment = s.PivotX < 0.25f ? TextAlignmentOptions.MidlineLeft : s.PivotX > 0.75f ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.Midline;
            rt.anchoredPosition = new Vector2(s.X, s.CenterY(h));
        }

        /// <summary>The whole appearance of one text element: font face, size, style, color, and outline/shadow.</summary>
        public static void ApplyText(TextMeshProUGUI t, TextSet s)
        {
            SetFont(t, HPConfig.GeneralFont.Value);
            t.fontSize = s.FontSize.Value;
            t.fontStyle = (FontStyles)s.FontStyle.Value;
            t.characterSpacing = s.LetterSpacing.Value;
            // A block without a color entry leaves the text's color as it is.
            if (s.Color != null) SetColor(t, s.Gradient.Value, s.Color.Value, s.GradientColorA.Value, s.GradientColorB.Value, s.GradientDirection.Value);
            // A switched-off outline or shadow is passed as width or distance 0, which Apply
            // treats as off.
            Apply(t, s.Outline.Value ? s.OutlineWidth.Value : 0f, s.OutlineColor.Value, s.Shadow.Value ? s.ShadowDistance.Value : 0f, BarLook.Fade(s.ShadowColor.Value, s.ShadowIntensity.Value), s.ShadowSoftness.Value);
        }

        /// <summary>The soft underlay glow behind a text element, switched off when the element has no glow setting.</summary>
        public static void ApplyGlow(TextHalo halo, TextSet s, bool on)
        {
            bool glow = on && s.HasGlow && s.Glow.Value;
            halo.Apply(glow ? s.GlowSize.Value : 0f, glow ? BarLook.Fade(s.GlowColor.Value, s.GlowIntensity.Value) : Color.clear);
        }

        /// <summary>
        /// Example: 1500 gives "1.5k", 12000 gives "12k", and 999 stays "999". Negative numbers are
        /// never abbreviated.
        /// </summary>
        public static string Abbreviate(int n, bool abbreviate)
            => abbreviate && n >= 1000 ? (n / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "k" : n.ToString(CultureInfo.InvariantCulture);

        public static void Apply(TextMeshProUGUI t, float outlineWidth, Color outlineColor, float shadow, Color shadowColor, float shadowSoftness = 0.25f)
        {
            ShaderUtilities.GetShaderPropertyIDs();
            // fontMaterial is this text's own material instance, so these settings do not reach
            // other texts that share the font.
            Material fm = t.fontMaterial;
            // The face is dilated in proportion to the outline so the outline does not thin the
            // glyph's face.
            float dilate = outlineWidth * HPConfig.OutlineFaceCompensation.Value;
            // With bold text the outline and the face dilate are capped to the range the bold
            // weight leaves in the shader.
            if ((t.fontStyle & FontStyles.Bold) != 0 && fm.HasProperty(ShaderUtilities.ID_WeightBold))
            {
                // Example: a bold weight of 0.75 gives strengthen 0.1875 and usable 0.625. Usable
                // never drops below 0.05.
                float strengthen = Mathf.Max(0f, fm.GetFloat(ShaderUtilities.ID_WeightBold)) / 4f;
                float usable = Mathf.Max(0.05f, 1f - 2f * strengthen);
                if (outlineWidth > usable) outlineWidth = usable;
                // The dilate is trimmed so that outline plus dilate stays within the usable range.
                if (outlineWidth + dilate > usable) dilate = Mathf.Max(0f, usable - outlineWidth);
            }
            t.outlineWidth = outlineWidth;
            t.outlineColor = outlineColor;
            if (fm.HasProperty(ShaderUtilities.ID_FaceDilate)) fm.SetFloat(ShaderUtilities.ID_FaceDilate, dilate);
            if (fm.HasProperty(ShaderUtilities.ID_UnderlayColor))
            {
                if (shadow > 0f)
                {
                    fm.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                    fm.SetColor(ShaderUtilities.ID_UnderlayColor, shadowColor);
                    fm.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, shadow);
                    // The shadow shifts right and down by the same distance, and it is not
                    // dilated, so it keeps the glyph's size.
                    fm.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -shadow);
                    fm.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0f);
                    fm.SetFloat(ShaderUtilities.ID_UnderlaySoftness, Mathf.Clamp01(shadowSoftness));
                }
                else fm.DisableKeyword(ShaderUtilities.Keyword_Underlay);
            }
            // Recomputes padding so the outline and underlay are not clipped at the mesh bounds.
            t.UpdateMeshPadding();
        }
    }

    /// <summary>
    /// Hides the vanilla boss bar by fading its canvas group rather than switching the GameObject
    /// off: EnemyHud toggles that object itself while running its update, so a SetActive from
    /// here would be overwritten.
    /// </summary>
    internal static class VanillaBossHud
    {
        private static bool _resolved, _ok;
        private static System.Reflection.FieldInfo _fHuds;
        private static System.Reflection.FieldInfo _fMaxBoss;
        private static System.Reflection.FieldInfo _fGui;
        private static System.Reflection.FieldInfo _fChar;

        private static void Resolve()
        {
            // Set before the lookup so that a failed resolve is attempted only once.
            _resolved = true;
            try
            {
                _fHuds = AccessTools.Field(typeof(EnemyHud), "m_huds");
                _fMaxBoss = AccessTools.Field(typeof(EnemyHud), "m_maxShowDistanceBoss");
                System.Type data = AccessTools.Inner(typeof(EnemyHud), "HudData");
                if (data != null)
                {
                    _fGui = AccessTools.Field(data, "m_gui");
                    _fChar = AccessTools.Field(data, "m_character");
                }
                // The range field is not required. VanillaMaxDistance falls back to 128 without
                // it.
                _ok = _fHuds != null && _fGui != null && _fChar != null;
                if (!_ok) Plugin.Log.LogWarning("Boss HUD: could not resolve EnemyHud internals; vanilla boss bar cannot be hidden (HP Barheim's boss HUD still works).");
            }
            catch (System.Exception e) { _ok = false; Plugin.Log.LogWarning("Boss HUD: " + e.Message); }
        }

        /// <summary>Last read range of the vanilla boss bar, 128 until a usable value was read.</summary>
        private static float _maxBoss = 128f;

        public static float VanillaMaxDistance()
        {
            if (!_resolved) Resolve();
            try
            {
                if (_fMaxBoss != null && EnemyHud.instance != null && _fMaxBoss.GetValue(EnemyHud.instance) is float current)
                {
                    // Values of 1 or less are ignored and the last read value stays.
                    if (current > 1f) _maxBoss = current;
                }
            }
            catch { /* keeps the last read value */ }
            return _maxBoss;
        }

        /// <summary>
        /// Fades the vanilla boss bars in or out. A bar without a canvas group gets one only
        /// when it is to be hidden.
        /// </summary>
        public static void Sync(bool hide)
        {
            if (!_resolved) Resolve();
            if (!_ok || EnemyHud.instance == null) return;
            try
            {
                // Nothing is done when the field is not a dictionary or when it holds no bars.
                if (!(_fHuds.GetValue(EnemyHud.instance) is System.Collections.IDictionary huds) || huds.Count == 0) return;
                foreach (System.Collections.DictionaryEntry de in huds)
                {
                    if (!(de.Key is Character c) || c == null) continue;
                    // Only boss entries; destroyed characters and GUIs are skipped.
                    if (!c.IsBoss()) continue;
                    if (!(_fGui.GetValue(de.Value) is GameObject go) || go == null) continue;
                    var group = go.GetComponent<CanvasGroup>();
                    if (group == null)
                    {
                        // Nothing to restore when showing a bar that was never faded.
                        if (!hide) continue;
                        group = go.AddComponent<CanvasGroup>();
                    }
                    // Only alpha changes, so EnemyHud's own SetActive calls on the object do not
                    // undo the hiding.
                    group.alpha = hide ? 0f : 1f;
                }
            }
            catch { /* keep last state */ }
        }
    }
}
