using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// The plugin's own star sprite, drawn in code once and cached, so the star count
    /// next to a creature needs no other mod's sprite set.
    /// </summary>
    internal static class StarSprite
    {
        // 64 px, so the edges stay smooth when the star is scaled on screen.
        private const int Size = 64;
        private static Sprite _sprite;

        // A five-pointed star, filled with soft anti-aliased edges. The sprite is white,
        // so it takes whatever colour it is drawn with.
        public static Sprite Get()
        {
            if (_sprite != null) return _sprite;

            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "HPBarheim_Star",
            };

            // The star's 10 vertices around its centre (point up), in pixels.
            const float cx = Size / 2f, cy = Size / 2f + 1f, outer = Size * 0.48f, inner = outer * 0.42f;
            var pts = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                // Starts straight up and steps 36 degrees, alternating outer points and inner
                // notches.
                float a = Mathf.PI / 2f + i * Mathf.PI / 5f;
                float rad = (i % 2 == 0) ? outer : inner;
                pts[i] = new Vector2(cx + Mathf.Cos(a) * rad, cy + Mathf.Sin(a) * rad);
            }

            // Coverage by 4x4 supersampling of the filled shape.
            var px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                int hits = 0;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                    if (Inside(pts, new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f))) hits++;
                // 16 samples per pixel, so alpha runs in steps of 255/16; e.g. 8 hits gives 128.
                byte a = (byte)Mathf.RoundToInt(255f * hits / 16f);
                px[y * Size + x] = new Color32(255, 255, 255, a);
            }
            tex.SetPixels32(px);
            // No mipmaps and no CPU copy are kept, since the pixels are never read again.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            _sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            return _sprite;
        }

        private static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool r = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // Even-odd ray cast: each edge crossing to the right of the point flips inside and
                // outside; the first test rules out horizontal edges before the division.
                if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    r = !r;
            }
            return r;
        }
    }
}
