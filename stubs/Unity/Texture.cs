// Stands in for Unity's textures and materials: Texture2D with a real pixel array, PNG decoding
// (StbImageSharp), RenderTexture and Graphics.Blit (a resampling copy), Sprite, Material, Shader,
// and Font (which only records its file).
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        internal Color32[] px;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        // Bilinear sample at u, v in 0..1 (clamped), as a blit reads its source.
        internal Color Sample(float u, float v)
        {
            float fx = Mathf.Clamp(u * width - 0.5f, 0, width - 1), fy = Mathf.Clamp(v * height - 0.5f, 0, height - 1);
            int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
            Color a = Color.Lerp(px[y0 * width + x0], px[y0 * width + x1], fx - x0);
            Color b = Color.Lerp(px[y1 * width + x0], px[y1 * width + x1], fx - x0);
            return Color.Lerp(a, b, fy - y0);
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            px = new Color32[width * height];
        }

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) px[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode says; Unity repeats
        /// them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => px[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels32(Color32[] c) => Array.Copy(c, px, px.Length);
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        /// <summary>
        /// Does nothing because the pixel array is already the texture's only data; in Unity, Apply
        /// uploads changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        // Copies a block of the active RenderTexture into this texture at x, y.
        public void ReadPixels(Rect r, int x, int y)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) throw new InvalidOperationException("ReadPixels: no active RenderTexture");
            for (int j = 0; j < (int)r.height; j++)
                for (int i = 0; i < (int)r.width; i++)
                {
                    int sx = (int)r.x + i, sy = (int)r.y + j;
                    if (sx < src.width && sy < src.height && x + i < width && y + j < height)
                        px[(y + j) * width + x + i] = src.px[sy * src.width + sx];
                }
        }

        // Decodes PNG/JPG bytes into the texture (rows flipped so y = 0 is the bottom, as Unity); false on bad data.
        internal bool Load(byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null) return false;
            width = img.Width;
            height = img.Height;
            px = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int s = ((height - 1 - y) * width + x) * 4;
                    px[y * width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }
    }

    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; px = new Color32[width * height]; }
        /// <summary>
        /// Always makes a new texture, and ReleaseTemporary does nothing; Unity hands out and takes
        /// back pooled textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public static class Graphics
    {
        // Draws the source stretched over the whole target, sampled bilinearly.
        public static void Blit(Texture src, RenderTexture dst)
        {
            for (int y = 0; y < dst.height; y++)
                for (int x = 0; x < dst.width; x++)
                    dst.px[y * dst.width + x] = src.Sample((x + 0.5f) / dst.width, (y + 0.5f) / dst.height);
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot) => Create(tex, rect, pivot, 100f);
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(tex, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = tex, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// Any name gives a shader, which is made and kept on first use; Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!_shaders.TryGetValue(name, out Shader s)) _shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }
    }

    // Keeps property values by id; HasProperty answers for the properties that have a value (the shader's defaults are set by its maker).
    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source._values) _values[kv.Key] = kv.Value; _keywords.UnionWith(source._keywords); }

        public bool HasProperty(int id) => _values.ContainsKey(id);
        public void SetColor(int id, Color c) => _values[id] = c;
        public Color GetColor(int id) => _values.TryGetValue(id, out object v) && v is Color c ? c : default;
        public void SetFloat(int id, float f) => _values[id] = f;
        public float GetFloat(int id) => _values.TryGetValue(id, out object v) && v is float f ? f : 0;
    }

    // Records the font file; Valid says whether the file starts with a TrueType/OpenType header.
    public sealed class Font : Object
    {
        public string path { get; }
        public bool Valid { get; }
        public Font(string name)
        {
            path = name;
            this.name = Path.GetFileNameWithoutExtension(name);
            try
            {
                byte[] h = new byte[4];
                using (FileStream f = File.OpenRead(name)) Valid = f.Read(h, 0, 4) == 4 && IsFontHeader(h);
            }
            catch (Exception) { Valid = false; }
        }
        static bool IsFontHeader(byte[] h)
        {
            string s = System.Text.Encoding.ASCII.GetString(h);
            return (h[0] == 0 && h[1] == 1 && h[2] == 0 && h[3] == 0) || s == "OTTO" || s == "true" || s == "ttcf";
        }
    }
}
