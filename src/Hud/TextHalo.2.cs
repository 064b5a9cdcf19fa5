using System.Diagnostics.CodeAnalysis;
using HPBarheim.Util;
using TMPro;
using UnityEngine;

namespace HPBarheim.Hud;

// Underlay-glow halo drawn as a separate text instance behind a source text.
[SuppressMessage("Globalization", "CA1303", Justification = "Static log text.")]
internal sealed class TextHalo
{
    /// <summary>
    /// The text being haloed; it is never changed here except by being mirrored into the halo copy.
    /// </summary>
    private readonly TextMeshProUGUI _src;
    private TextMeshProUGUI? _t;
    private bool _on;
    private static bool _warned;
    public TextHalo(TextMeshProUGUI src) => _src = src;

    public void SyncPosition()
    {
        if (_t != null && _t.gameObject.activeSelf)
        {
            _t.rectTransform.anchoredPosition = _src.rectTransform.anchoredPosition;
            _t.rectTransform.localScale = _src.rectTransform.localScale;
        }
    }

    /// <summary>
    /// The halo shows only while both the caller wants it and the last Apply had a positive size.
    /// </summary>
    public void Show(bool v)
    {
        if (_t != null && _t.gameObject.activeSelf != (v && _on)) _t.gameObject.SetActive(v && _on);
    }

    public void Apply(float size, Color color)
    {
        // A size of zero or less turns the halo off without destroying the spawned copy, so
        // turning it back on reuses it.
        _on = size > 0f;
        if (!_on)
        {
            if (_t != null && _t.gameObject.activeSelf) _t.gameObject.SetActive(false);
            return;
        }
        // lazy spawn at first use
        if (_t == null)
        {
            _t = UiFactory.Text("Halo", _src.transform.parent, _src.font);
            _t.rectTransform.SetSiblingIndex(_src.rectTransform.GetSiblingIndex()); // behind the source
            _t.color = Color.white; // underlay-only shader: a tinted face would just draw a second solid glyph
        }
        // Follows the source's active state, so a hidden source never gets a visible glow.
        _t.gameObject.SetActive(_src.gameObject.activeSelf);
        // mirror the source's layout so the glow lines up with its glyphs
        var a = _src.rectTransform; var h = _t.rectTransform;
        h.anchorMin = a.anchorMin; h.anchorMax = a.anchorMax; h.pivot = a.pivot;
        h.sizeDelta = a.sizeDelta; h.anchoredPosition = a.anchoredPosition;
        h.localScale = a.localScale;
        _t.fontSize = _src.fontSize; _t.fontStyle = _src.fontStyle;
        _t.characterSpacing = _src.characterSpacing; _t.alignment = _src.alignment;
        _t.textWrappingMode = _src.textWrappingMode; _t.overflowMode = _src.overflowMode;
        if (_t.font != _src.font) _t.font = _src.font; // the source font may change at runtime
        _t.faceColor = new Color32(255, 255, 255, 0); // transparent face: only the underlay shows
        _t.outlineWidth = 0f;
        _t.text = _src.text;
        // Ensures the shader property IDs are initialized before they are used below.
        ShaderUtilities.GetShaderPropertyIDs();
        var m = _t.fontMaterial; // instance material; underlay settings don't touch the source
        // Layout and text are already mirrored when this check fails, but the material is left
        // without a glow.
        if (!m.HasProperty(ShaderUtilities.ID_UnderlayColor))
        {
            // Warns only once per session across all halos, since Apply can run every time
            // settings change.
            if (!_warned) { _warned = true; Plugin.Log.LogWarning($"Text glow unavailable: font shader '{m.shader.name}' has no Underlay support."); }
            return;
        }
        m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
        m.SetColor(ShaderUtilities.ID_UnderlayColor, color);
        m.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0f);
        m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, 0f);
        // Size is clamped to 0..1 and scaled, so a size of 1 gives a dilate of 0.7 and anything
        // larger still gives 0.7.
        m.SetFloat(ShaderUtilities.ID_UnderlayDilate, Mathf.Clamp01(size) * 0.7f);
        m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.9f);
        _t.UpdateMeshPadding(); // pad the mesh so the glow isn't clipped
    }

    /// <summary>
    /// Text is copied only while the halo is active; Apply copies it again when the halo is
    /// switched back on.
    /// </summary>
    public void SyncText() { if (_t != null && _t.gameObject.activeSelf) _t.text = _src.text; }
}
