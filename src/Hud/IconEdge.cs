/*
 * Builds and caches an all-white copy of a sprite's shape, keeping its alpha. The result can then
 * be tinted as an outline. A sprite that failed once is remembered and never rebuilt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// The icon's silhouette as a white stencil, used to draw an outline around it.
    ///
    /// A white copy of the shape lets the regular tint colour the edge.
    ///
    /// Sprites whose texture cannot be read back are drawn without an edge.
    /// </summary>
    internal static class IconEdge
    {
        private static readonly Dictionary<Sprite, Sprite> _cache = new Dictionary<Sprite, Sprite>();
        private static readonly HashSet<Sprite> _failed = new HashSet<Sprite>();

        public static Sprite Of(Sprite src)
        {
            if (src == null) return null;
            // The s != null check drops cached sprites whose Unity object has been destroyed, and
            // rebuilds them.
            if (_cache.TryGetValue(src, out var s) && s != null) return s;
            if (_failed.Contains(src)) return null;
            s = Build(src);
            if (s == null) _failed.Add(src);
            else _cache[src] = s;
            return s;
        }

        private static Sprite Build(Sprite src)
        {
            RenderTexture staging = null;
            RenderTexture prev = RenderTexture.active;
            try
            {
                Texture2D srcTex = src.texture;
                Rect rect = src.textureRect;
                int w = Mathf.Max(1, Mathf.RoundToInt(rect.width));
                int h = Mathf.Max(1, Mathf.RoundToInt(rect.height));

                // The texture is first copied to a temporary render texture, so its pixels can be
                // read back through ReadPixels even when the texture itself is not readable.
                staging = RenderTexture.GetTemporary(srcTex.width, srcTex.height, 0,
                                                     RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(srcTex, staging);
                RenderTexture.active = staging;

                var tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: true);
                tex.name = "HPBarheim_IconEdge_" + src.name;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                // Only the sprite's own rectangle is read, so a sprite packed in an atlas yields
                // just its own cell.
                tex.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                Color32[] px = tex.GetPixels32();
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, px[i].a);
                tex.SetPixels32(px);
                // Mipmaps are rebuilt after the recolour, and the CPU copy is dropped.
                tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);

                return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not build the edge of icon " + src.name + " (" + e.Message +
                                      "); it is drawn without an edge.");
                return null;
            }
            finally
            {
                // The previous active render texture is restored and the temporary one released,
                // on success or failure.
                RenderTexture.active = prev;
                if (staging != null) RenderTexture.ReleaseTemporary(staging);
            }
        }
    }
}
