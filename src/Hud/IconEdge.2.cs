using System.Collections.Generic;
using UnityEngine;

namespace HPBarheim.Hud
{
    // A white silhouette of an icon. Every pixel is pushed to white and keeps its
    // own alpha, so the shape and its soft edge stay intact and can be drawn behind
    // the icon as an edge. Built once per sprite and cached; a sprite that could
    // not be built is not tried again.
    internal static class IconEdge
    {
        private static readonly Dictionary<Sprite, Sprite> _cache = new Dictionary<Sprite, Sprite>();
        private static readonly HashSet<Sprite> _failed = new HashSet<Sprite>();

        public static Sprite Of(Sprite src)
        {
            if (src == null) return null;
            // A cached sprite that Unity has since destroyed compares equal to null, so it falls
            // through and is built again.
            if (_cache.TryGetValue(src, out var cached) && cached != null) return cached;
            if (_failed.Contains(src)) return null;

            cached = Build(src);
            // Only a failure is remembered in the other set, so a sprite is never in both.
            if (cached != null) _cache[src] = cached;
            else _failed.Add(src);
            return cached;
        }

        private static Sprite Build(Sprite src)
        {
            RenderTexture rt = null;
            var prev = RenderTexture.active;
            try
            {
                var srcTex = src.texture;
                var r = src.textureRect;
                // Clamped to at least 1 so a degenerate rect still makes a valid texture.
                int w = Mathf.Max(1, Mathf.RoundToInt(r.width));
                int h = Mathf.Max(1, Mathf.RoundToInt(r.height));

                // A sprite can live inside a bigger atlas, so the whole texture is
                // blitted out first and only this sprite's rect is read back.
                rt = RenderTexture.GetTemporary(srcTex.width, srcTex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The blit goes through the GPU, so a texture that is not CPU-readable can still
                // be read back.
                Graphics.Blit(srcTex, rt);
                RenderTexture.active = rt;

                var tex = new Texture2D(w, h, TextureFormat.RGBA32, true)
                {
                    name = "HPBarheim_IconEdge_" + src.name,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                };
                // ReadPixels reads from the active RenderTexture, which is why it is set just
                // above.
                tex.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);

                var px = tex.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(255, 255, 255, px[i].a);
                tex.SetPixels32(px);
                // Mipmaps are rebuilt from the white pixels, and the texture is no longer kept
                // readable once uploaded.
                tex.Apply(true, true);

                return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not build the edge of icon " + src.name + " (" + e.Message + "); it is drawn without an edge.");
                return null;
            }
            finally
            {
                // The previous target is restored even on failure, so other rendering is not left
                // pointed at a released texture.
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
