using System;
using System.Collections.Generic;
using UnityEngine;

namespace HPBarheim.Hud
{
    // The armor symbol: a shield icon loaded from the mod's files once, and a glow built from its
    // silhouette on demand.
    internal static class ArmorIconSprite
    {
        private static Sprite _sprite;
        /// <summary>
        /// Once the file fails to load it is never tried again.
        /// </summary>
        private static bool _missing;
        private static readonly Dictionary<int, Sprite> _glow = new Dictionary<int, Sprite>();
        /// <summary>
        /// A failed build stops all later builds for every pad; pads already cached are still
        /// returned.
        /// </summary>
        private static bool _glowFailed;
        /// <summary>
        /// The glow is built from a 64 x 64 copy of the icon.
        /// </summary>
        private const int R = 64;

        public static Sprite Get()
        {
            if (_sprite != null) return _sprite;
            if (_missing) return null;
            _sprite = DamageIconSprite.LoadPng("shield-star");
            if (_sprite == null) _missing = true;
            return _sprite;
        }

        // How much larger than the bare icon the glow's canvas is for the given pad.
        public static float CanvasScale(int pad)
        {
            // Uses the same clamp as Glow; pad 16 gives (64 + 32) / 64 = 1.5.
            return (R + 2f * Mathf.Clamp(pad, 2, R)) / R;
        }

        // The icon's silhouette, padded and blurred into a white glow whose alpha is the blurred
        // coverage. Cached per pad.
        public static Sprite Glow(int pad)
        {
            pad = Mathf.Clamp(pad, 2, R);
            Sprite cached;
            // Unity's null check also catches a destroyed cached sprite, which is then rebuilt.
            if (_glow.TryGetValue(pad, out cached) && cached != null) return cached;
            if (_glowFailed) return null;
            try
            {
                Sprite shield = Get();
                if (shield == null) { _glowFailed = true; return null; }
                Color32[] src = ReadSmall(shield.texture);
                if (src == null) { _glowFailed = true; return null; }

                // Pad 16 gives a 96 x 96 canvas with the silhouette's alpha in the centre and zero
                // around it.
                int n = R + 2 * pad;
                float[] grow = new float[n * n];
                for (int y = 0; y < R; y++)
                    for (int x = 0; x < R; x++)
                        grow[(y + pad) * n + x + pad] = src[y * R + x].a / 255f;

                // Three rounds of horizontal and vertical box blur spread the silhouette into a
                // soft falloff.
                int r = Mathf.Max(1, pad / 3);
                // The radius is a third of the pad, at least 1 (pad 16 gives 5, an 11-pixel
                // window). Each round blurs into tmp and back, so the result ends in grow.
                float[] tmp = new float[n * n];
                for (int pass = 0; pass < 3; pass++) { Blur(grow, tmp, n, r, true); Blur(tmp, grow, n, r, false); }

                Color32[] pixels = new Color32[n * n];
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Coverage is tripled and raised to 0.6 to widen the soft edge: a blurred 0.1
                    // becomes 0.3, then about 0.49, alpha 123.
                    float a = Mathf.Clamp01(grow[i] * 3f);
                    // The glow is white, so its colour comes from the Image tint.
                    pixels[i] = new Color32(255, 255, 255, (byte)(Mathf.Pow(a, 0.6f) * 255f));
                }

                Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
                tex.name = "HPBarheim_ArmorGlow" + pad;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.SetPixels32(pixels);
                // The pixels are uploaded and the CPU copy dropped, so the texture is no longer
                // readable afterwards.
                tex.Apply(false, true);
                Sprite s = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), 100f);
                _glow[pad] = s;
                return s;
            }
            catch (Exception e)
            {
                _glowFailed = true;
                Plugin.Log.LogWarning("The armor icon's glow could not be built (the icon is drawn without it): " + e.Message);
                return null;
            }
        }

        // The icon drawn down to R x R through a render texture and read back, so its pixels can
        // be read even when the texture itself is not readable.
        private static Color32[] ReadSmall(Texture2D src)
        {
            RenderTexture small = RenderTexture.GetTemporary(R, R, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // The previous active render texture is restored in finally, whether or not the read
            // succeeds.
            RenderTexture old = RenderTexture.active;
            Texture2D tex = null;
            try
            {
                Graphics.Blit(src, small);
                RenderTexture.active = small;
                tex = new Texture2D(R, R, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0f, 0f, R, R), 0, 0);
                tex.Apply(false, false);
                return tex.GetPixels32();
            }
            finally
            {
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(small);
                // GetPixels32 has already copied the pixels into the returned array, so the
                // texture can go.
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        private static void Blur(float[] from, float[] to, int c, int r, bool horizontal)
        {
            // Running-sum box blur over a window of 2r + 1; samples outside the canvas count as 0,
            // so the edges fade.
            float k = 1f / (2 * r + 1);
            for (int line = 0; line < c; line++)
            {
                float acc = 0f;
                for (int i = -r; i <= r; i++) acc += At(from, c, line, i, horizontal);
                for (int i = 0; i < c; i++)
                {
                    if (horizontal) to[line * c + i] = acc * k; else to[i * c + line] = acc * k;
                    // Slides the window: adds the sample entering on the right and drops the one
                    // leaving on the left.
                    acc += At(from, c, line, i + r + 1, horizontal) - At(from, c, line, i - r, horizontal);
                }
            }
        }

        private static float At(float[] a, int c, int line, int i, bool horizontal)
        {
            if (i < 0 || i >= c) return 0f;
            return horizontal ? a[line * c + i] : a[i * c + line];
        }
    }
}
