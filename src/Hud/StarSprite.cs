/*
 * Builds a 64x64 white star sprite once and caches it for later calls. Each pixel's alpha comes
 * from 4x4 supersampled point-in-polygon tests against a ten-vertex star outline.
 */
using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Smooth five-point star (crisp antialiased edges, solid white core, no sharp spokes)
    /// for the level badges; one shared instance, coloured white at assign.
    /// </summary>
    internal static class StarSprite
    {
        private const int Size = 64;
        private static Sprite _sprite;

        public static Sprite Get()
        {
            if (_sprite != null) return _sprite;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "HPBarheim_Star",
            };
            // The top tip reaches y = 33 + 30.72 = 63.72, just inside the 64-pixel texture.
            const float cx = 32f, cy = 33f, outer = 30.72f;
            const float inner = outer * 0.42f; // classic five-point ratio
            var pts = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                // Starting at 90° and stepping 36°, even vertices are outer tips and odd ones
                // inner corners, so one tip points straight up.
                float a = Mathf.PI / 2f + i * Mathf.PI / 5f; // upright
                float r = i % 2 == 0 ? outer : inner;
                pts[i] = new Vector2(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r);
            }
            var px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                int hits = 0;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                    if (Inside(pts, new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f))) hits++;
                // There are 16 samples per pixel: 8 hits gives 127.5, which rounds to alpha 128.
                byte a = (byte)Mathf.RoundToInt(255f * hits / 16f);
                px[y * Size + x] = new Color32(255, 255, 255, a);
            }
            tex.SetPixels32(px);
            // No mipmaps are generated, and the texture is made non-readable after upload.
            tex.Apply(false, true);
            _sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            return _sprite;
        }

        private static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool inside = false;
            // Even-odd ray test. The first condition ensures the edge's two y values differ before
            // the division.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }
    }
}
