using HarmonyLib;
using HPBarheim.Compat;
using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    /// <summary>
    /// A copy of a text element with a transparent face whose centred, dilated underlay draws a
    /// glow behind the source. Kept in step with the source's rect, font, style and text.
    /// </summary>
    internal sealed class TextHalo
    {
        private readonly TextMeshProUGUI _src;
        private TextMeshProUGUI _t;
        private bool _on;
        /// <summary>
        /// Static, so the missing-Underlay warning appears once per process for all halos together.
        /// </summary>
        private static bool _warned;

        public TextHalo(TextMeshProUGUI src) { _src = src; }

        /// <summary>
        /// Moves the halo onto its source without touching anything else. Called after the text's
        /// own size and pivot are final.
        /// </summary>
        public void SyncPosition()
        {
            if (_t != null && _t.gameObject.activeSelf)
            {
                _t.rectTransform.anchoredPosition = _src.rectTransform.anchoredPosition;
                _t.rectTransform.localScale = _src.rectTransform.localScale;
            }
        }

        /// <summary>Hides or re-shows the halo without switching the effect itself off.</summary>
        public void Show(bool v) { if (_t != null && _t.gameObject.activeSelf != (v && _on)) _t.gameObject.SetActive(v && _on); }

        /// <summary>
        /// Switches the glow off for a size of 0, otherwise creates the copy on first use, syncs
        /// it to the source and sets its underlay. Shaders without Underlay support are
        /// warned about once.
        /// </summary>
        public void Apply(float size, Color color)
        {
            // Any size of 0 or below turns the glow off and hides an existing halo.
            _on = size > 0f;
            if (!_on)
            {
                if (_t != null && _t.gameObject.activeSelf) _t.gameObject.SetActive(false);
                return;
            }
            if (_t == null)
            {
                _t = UiFactory.Text("Halo", _src.transform.parent, _src.font);
                // The glow has to read as caused BY the text, which means it goes under it.
                _t.rectTransform.SetSiblingIndex(_src.rectTransform.GetSiblingIndex());
                _t.color = Color.white;
            }
            // Mirrors the source's active state, so a hidden source never leaves a visible halo.
            _t.gameObject.SetActive(_src.gameObject.activeSelf);
            RectTransform s = _src.rectTransform;
            RectTransform h = _t.rectTransform;
            h.anchorMin = s.anchorMin;
            h.anchorMax = s.anchorMax;
            h.pivot = s.pivot;
            h.sizeDelta = s.sizeDelta;
            h.anchoredPosition = s.anchoredPosition;
            h.localScale = s.localScale;
            _t.fontSize = _src.fontSize;
            _t.fontStyle = _src.fontStyle;
            _t.characterSpacing = _src.characterSpacing;
            _t.alignment = _src.alignment;
            _t.textWrappingMode = _src.textWrappingMode;
            _t.overflowMode = _src.overflowMode;
            if (_t.font != _src.font) _t.font = _src.font;
            // The Underlay shades the glyph, so the face is made transparent: otherwise the
            // pair reads as a second, fainter copy of the text instead of a glow around it.
            _t.faceColor = new Color32(255, 255, 255, 0);
            _t.outlineWidth = 0f;
            _t.text = _src.text;
            // The shader property IDs have to be set up before the material is used.
            ShaderUtilities.GetShaderPropertyIDs();
            Material m = _t.fontMaterial;
            if (!m.HasProperty(ShaderUtilities.ID_UnderlayColor))
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Text glow unavailable: font shader '" + m.shader.name + "' has no Underlay support.");
                }
                // The halo stays active here with a transparent face, so nothing is drawn.
                return;
            }
            m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
            m.SetColor(ShaderUtilities.ID_UnderlayColor, color);
            m.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0f);
            m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, 0f);
            // Example: size 0.5 gives a dilate of 0.35. Sizes above 1 are capped at 0.7.
            m.SetFloat(ShaderUtilities.ID_UnderlayDilate, Mathf.Clamp01(size) * 0.7f);
            m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.9f);
            _t.UpdateMeshPadding();
        }

        public void SyncText()
        {
            // Inactive halos are skipped. Apply copies the text again when they return.
            if (_t != null && _t.gameObject.activeSelf) _t.text = _src.text;
        }
    }
}
