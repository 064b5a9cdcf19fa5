// Stands in for TextMeshPro (namespace TMPro) and UnityEngine.TextCore.LowLevel: text with
// approximate metrics (each visible character fontSize x 0.5 wide, lines fontSize x 1.2 high,
// rich-text tags not counted), font assets, and a per-text SDF material with the shader's properties.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    // Horizontal bits: Left 1, Center 2, Right 4; vertical: Top 256, Bottom 1024, Midline 4096.
    public enum TextAlignmentOptions { TopLeft = 257, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum AtlasPopulationMode { Dynamic }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color tl, Color tr, Color bl, Color br) { topLeft = tl; topRight = tr; bottomLeft = bl; bottomRight = br; }
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_FaceDilate = Shader.PropertyToID("_FaceDilate"), ID_WeightBold = Shader.PropertyToID("_WeightBold"),
            ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor"), ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX"),
            ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY"), ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate"),
            ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public const string Keyword_Underlay = "UNDERLAY_ON";
        // The ids are set when the class loads here.
        public static void GetShaderPropertyIDs() { }

        // A new material of the SDF shader with its default property values (the real shader's defaults).
        internal static Material Sdf()
        {
            var m = new Material(Shader.Find("TextMeshPro/Distance Field"));
            m.SetFloat(ID_FaceDilate, 0f);
            m.SetFloat(ID_WeightBold, 0.5f);
            m.SetColor(ID_UnderlayColor, new Color(0f, 0f, 0f, 0.5f));
            foreach (int id in new[] { ID_UnderlayOffsetX, ID_UnderlayOffsetY, ID_UnderlayDilate, ID_UnderlaySoftness }) m.SetFloat(id, 0f);
            return m;
        }
    }

    public class TMP_FontAsset : Object
    {
        public Font sourceFontFile { get; private set; }
        public Material material { get; set; } = ShaderUtilities.Sdf();
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        // Null, as TMP gives, for a font whose file cannot be read as a font.
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
            => font != null && font.Valid ? new TMP_FontAsset { name = font.name, sourceFontFile = font } : null;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public class TextMeshProUGUI : Graphic
    {
        static readonly Regex Tags = new Regex("<[^>]*>");
        private TMP_FontAsset _font;
        private Material _fontMaterial;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color outlineColor { get; set; } = Color.black;
        public Color32 faceColor { get; set; } = Color.white;
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white, Color.white, Color.white, Color.white);

        // A new font drops this text's own material; the next read copies the new font's.
        public TMP_FontAsset font { get => _font; set { _font = value; _fontMaterial = null; } }
        public Material fontMaterial => _fontMaterial ??= new Material(_font?.material ?? ShaderUtilities.Sdf());

        // Metrics are computed when read, so there is no mesh to rebuild.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public void UpdateMeshPadding() { }

        public float preferredWidth => Measure(0f).x;
        public float preferredHeight => Measure(WrapWidth).y;

        // The text's box inside its rect, placed per alignment, relative to the pivot.
        public Bounds textBounds
        {
            get
            {
                Vector2 s = Measure(WrapWidth);
                Rect r = rectTransform.rect;
                int a = (int)alignment;
                float x = (a & 1) != 0 ? r.xMin + s.x / 2 : (a & 4) != 0 ? r.xMax - s.x / 2 : r.center.x;
                float y = (a & 256) != 0 ? r.yMax - s.y / 2 : (a & 1024) != 0 ? r.yMin + s.y / 2 : r.center.y;
                return new Bounds(new Vector3(x, y), new Vector3(s.x, s.y));
            }
        }

        float WrapWidth => textWrappingMode == TextWrappingModes.Normal ? rectTransform.rect.width : 0f;

        // A line wider than a wrap width above 0 takes as many lines as it fills (not word-aware).
        Vector2 Measure(float wrap)
        {
            string shown = Tags.Replace(text ?? "", "");
            if (shown.Length == 0) return Vector2.zero;
            float charW = fontSize * (0.5f + characterSpacing * 0.01f), w = 0f;
            int lines = 0;
            foreach (string line in shown.Split('\n'))
            {
                float lw = line.Length * charW;
                int n = wrap > 0f && lw > wrap ? Mathf.CeilToInt(lw / wrap) : 1;
                lines += n;
                w = Mathf.Max(w, n > 1 ? wrap : lw);
            }
            return new Vector2(w, lines * fontSize * 1.2f);
        }
    }
}
