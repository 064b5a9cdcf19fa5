/*
 * Builds and drives the decorative overlay drawn over a bar: a tiled procedural texture, divider
 * lines that are either evenly spaced or HP-based, and a shine highlight. All of them sit under
 * one rect-masked clip object. Apply takes a BarStyle and sizes an inner content rect in the bar's
 * long-axis frame, rotating it for vertical fills. It also picks a cached texture from
 * PatternTextures, lays out the dividers and decides whether the layer shows at all. SetMaxHealth
 * re-lays HP-block dividers when max health changes, either before or after Apply. SetFill shrinks
 * the clip to the filled fraction in fill-only mode. PatternTextures produces white, alpha-only
 * textures, so the visible color comes from each image's tint.
 */
using System.Collections.Generic;
using HPBarheim.Compat;
using HPBarheim.Config;
using HPBarheim.Util;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    /// <summary>
    /// The bar's pattern layer: all of it lives under one rect-masked layer, so a pattern can
    /// never bleed outside the bar.
    /// <para>
    /// Holds three kinds of part: the catalogue pattern (tiled texture), the dividers
    /// (segments or HP blocks), and the shine. Parts stack — dividers over the tiling,
    /// shine over everything.
    /// </para>
    /// </summary>
    internal sealed class BarPatternLayer
    {
        /// <summary>
        /// Caps the number of divider objects. Segments clamps its count to MaxDividers + 1, and
        /// the HP-block loop stops at MaxDividers, so neither ever places more than 64.
        /// </summary>
        private const int MaxDividers = 64;

        /// <summary>
        /// _clip carries the RectMask2D, and SetClip moves its anchors. _content is its child and
        /// holds every part in the bar's horizontal frame.
        /// </summary>
        private readonly RectTransform _clip;
        private readonly RectTransform _content;
        private readonly RawImage _tiled;
        private readonly RawImage _shine;
        private readonly RectTransform _tiledRect;
        private readonly RectTransform _shineRect;
        private readonly List<Image> _dividers = new List<Image>(16);

        private bool _fillOnly;
        private bool _active;
        private BarStyle _s;
        /// <summary>
        /// Starts at -1 so no HP-block dividers are placed until a positive max health is known.
        /// </summary>
        private float _maxHp = -1f;

        public BarPatternLayer(Transform barRoot)
        {
            _clip = UiFactory.Rect("PatternClip", barRoot);
            // RectMask2D cuts its children to the clip rect, which is what lets SetClip hide the
            // unfilled part of the pattern.
            _clip.gameObject.AddComponent<RectMask2D>();
            _clip.pivot = Vector2.zero;

            _content = UiFactory.Rect("PatternContent", _clip);
            // Anchoring the content at the clip's bottom-left corner with a zero pivot keeps its
            // size independent of the clip's anchors. When the clip narrows, the pattern is cut
            // off rather than squeezed.
            _content.anchorMin = _content.anchorMax = Vector2.zero;
            _content.pivot = Vector2.zero;

            _tiled = NewRaw("Pattern", out _tiledRect);
            _shine = NewRaw("Shine", out _shineRect);
            // Starts fully uncovered until a style or fill fraction narrows it.
            SetClip(1f);
        }

        private RawImage NewRaw(string name, out RectTransform rt)
        {
            rt = UiFactory.Rect(name, _content);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            RawImage img = rt.gameObject.AddComponent<RawImage>();
            // Pattern images ignore raycasts and stay disabled until Apply chooses a part for
            // them.
            img.raycastTarget = false;
            img.enabled = false;
            return img;
        }

        public void Apply(BarStyle s)
        {
            _s = s;
            // Dims swaps Width and Height for vertical fills, so the rest of Apply works as if the
            // bar were horizontal.
            Dims(s, out float width, out float height);

            _fillOnly = s.PatternFillOnly;
            bool vertical = s.FillVertical;
            _content.sizeDelta = new Vector2(width, height);
            // Rotating by 90° about the bottom-left pivot swings the rect into negative x, and
            // shifting it right by height brings it back. Example: a vertical bar with Width 10
            // and Height 100 gives a 100×10 content rect. Rotated, it spans x -10..0 and y 0..100,
            // and anchoredPosition (10, 0) moves it to x 0..10.
            _content.localEulerAngles = vertical ? new Vector3(0f, 0f, 90f) : Vector3.zero;
            _content.anchoredPosition = vertical ? new Vector2(height, 0f) : Vector2.zero;
            _tiledRect.sizeDelta = new Vector2(width, height);
            // The shine is shortened by ShineInset at its top end; the zero pivot keeps its bottom
            // on the content's bottom edge.
            _shineRect.sizeDelta = new Vector2(width, Mathf.Max(0f, height - s.ShineInset));

            // Tiled pattern.
            _tiled.enabled = false;
            // The floors keep both values positive, so thickness / spacing is a valid dash ratio.
            // For example, thickness 4 and spacing 16 give 0.25, which is 16 solid pixels out of
            // each 64-pixel period.
            float thickness = Mathf.Max(s.PatternThickness, 0.5f);
            float spacing = Mathf.Max(s.PatternSpacing, 1f);
            switch (s.Pattern)
            {
                case BarPattern.Stripes:
                    _tiled.texture = PatternTextures.Stripes(thickness / spacing);
                    // A uvRect width of width / spacing repeats the texture once per spacing
                    // pixels, so width 200 with spacing 20 gives 10 stripes. The one-pixel-tall
                    // texture is stretched over the full height.
                    _tiled.uvRect = new Rect(0f, 0f, width / spacing, 1f);
                    _tiled.enabled = true;
                    break;
                case BarPattern.Diagonal:
                case BarPattern.DiagonalReverse:
                    _tiled.texture = PatternTextures.Diagonal(thickness / spacing, s.Pattern == BarPattern.DiagonalReverse);
                    // Tiling both axes by spacing keeps each tile square, so the stripes keep
                    // their 45° slope whatever the bar's aspect.
                    _tiled.uvRect = new Rect(0f, 0f, width / spacing, height / spacing);
                    _tiled.enabled = true;
                    break;
                case BarPattern.Chevrons:
                    // The bar's height / spacing is baked into the chevron slope and one tile is
                    // stretched over the full height, so the chevron angle matches the bar's
                    // aspect.
                    _tiled.texture = PatternTextures.Chevrons(thickness / spacing, height / spacing);
                    _tiled.uvRect = new Rect(0f, 0f, width / spacing, 1f);
                    _tiled.enabled = true;
                    break;
                case BarPattern.Diamonds:
                    // A vertical span of height/spacing keeps the tiles square, centered vertically.
                    float span = height / spacing;
                    _tiled.texture = PatternTextures.Diamonds(thickness / spacing);
                    // Example: height 10 and spacing 20 give span 0.5, so v runs from 0.25 to
                    // 0.75. That samples the middle half of the tile and keeps diamonds square.
                    _tiled.uvRect = new Rect(0f, 0.5f - span * 0.5f, width / spacing, span);
                    _tiled.enabled = true;
                    break;
            }
            if (_tiled.enabled)
            {
                // The tint supplies the color, because every texture is white with the pattern
                // held in alpha.
                _tiled.color = s.PatternColor;
            }

            // Dividers (re-laid out when max health changes).
            int dividers = LayoutDividers();

            // Shine.
            _shine.enabled = s.Shine > 0f;
            if (_shine.enabled)
            {
                _shine.texture = PatternTextures.Shine();
                _shine.uvRect = new Rect(0f, 0f, 1f, 1f);
                // Shine strength only scales alpha, clamped to 0..1.
                _shine.color = new Color(1f, 1f, 1f, Mathf.Clamp01(s.Shine));
            }

            // HpBlocks keeps the layer active even with no dividers yet, for instance before max
            // health is known. Dividers that SetMaxHealth lays out later then appear without
            // another Apply.
            _active = _tiled.enabled || dividers > 0 || _shine.enabled || s.Pattern == BarPattern.HpBlocks;
            _clip.gameObject.SetActive(_active);
            // Outside fill-only mode the clip always covers the whole bar. In fill-only mode it
            // keeps the fraction last passed to SetFill.
            if (!_fillOnly)
            {
                SetClip(1f);
            }

            // Over the fill, under the borders.
            _clip.SetAsLastSibling();
        }

        public void SetMaxHealth(float max)
        {
            // With no style yet, or a non-block pattern, the value is only recorded. A later Apply
            // with HpBlocks then lays out blocks from it.
            if (_s == null || _s.Pattern != BarPattern.HpBlocks)
            {
                _maxHp = max;
                return;
            }

            // Changes under half a point are ignored, so tiny max-health jitter does not re-lay
            // the dividers.
            if (Mathf.Abs(max - _maxHp) < 0.5f)
            {
                return;
            }

            _maxHp = max;
            LayoutDividers();
        }

        /// <summary>
        /// The automatic HP block size for a max HP: the smallest round figure (×1/2.5/5
        /// steps) that gives at most maxBlocks blocks per bar. fine = also offer 25 and 50.
        /// </summary>
        public static float AutoBlock(float maxHp, int maxBlocks, bool fine = false)
        {
            // Example: maxHp 1200 and maxBlocks 10 reject 100 (12 blocks) and return 250 (4.8
            // blocks). With fine set, 25 and 50 are tried first and also rejected (48 and 24
            // blocks). maxHp 30 with fine set returns 25.
            maxBlocks = Mathf.Max(2, maxBlocks);
            if (fine)
            {
                if (maxHp / 25f <= maxBlocks)
                {
                    return 25f;
                }

                if (maxHp / 50f <= maxBlocks)
                {
                    return 50f;
                }
            }

            float step = 100f;
            // Each pass tries step, 2.5 × step and 5 × step, then moves up a decade. If nothing
            // fits within twelve decades, the final step of 100 × 10^12 is returned.
            for (int i = 0; i < 12; i++)
            {
                if (maxHp / step <= maxBlocks)
                {
                    return step;
                }

                if (maxHp / (step * 2.5f) <= maxBlocks)
                {
                    return step * 2.5f;
                }

                if (maxHp / (step * 5f) <= maxBlocks)
                {
                    return step * 5f;
                }

                step *= 10f;
            }

            return step;
        }

        private int LayoutDividers()
        {
            BarStyle s = _s;
            if (s == null)
            {
                return 0;
            }

            int wanted = 0;
            Dims(s, out float width, out float height);
            float thickness = Mathf.Max(s.PatternThickness, 0.5f);

            if (s.Pattern == BarPattern.Segments)
            {
                // The clamp gives 1..64 dividers at equal spacing. For example, count 4 on a width
                // of 120 places dividers at x = 30, 60 and 90.
                int count = Mathf.Clamp(s.PatternCount, 2, MaxDividers + 1);
                wanted = count - 1;
                float step = width / count;
                for (int i = 0; i < wanted; i++)
                {
                    PlaceDivider(i, step * (i + 1), thickness, height, s.PatternColor);
                }
            }
            else if (s.Pattern == BarPattern.HpBlocks && _maxHp > 0f)
            {
                // An explicit HP-per-block value wins. Zero or below falls back to AutoBlock,
                // which never returns less than 25.
                float block = s.PatternHpPerBlock > 0f
                    ? s.PatternHpPerBlock
                    : AutoBlock(_maxHp, s.PatternMaxBlocks, s.PatternFineBlocks);
                for (int k = 1; wanted < MaxDividers; k++)
                {
                    float hp = k * block;
                    // No divider is placed at or past max health. For example, maxHp 1000 with
                    // block 250 places dividers at 250, 500 and 750 HP, which is x = 0.25, 0.5 and
                    // 0.75 of width.
                    if (hp >= _maxHp - 0.01f)
                    {
                        break;
                    }

                    PlaceDivider(wanted, width * hp / _maxHp, thickness, height, s.PatternColor);
                    wanted++;
                }
            }

            // Dividers are pooled: extras are hidden, not destroyed. SetActive is called only when
            // a divider's state actually differs.
            for (int i = 0; i < _dividers.Count; i++)
            {
                bool show = i < wanted;
                if (_dividers[i].gameObject.activeSelf != show)
                {
                    _dividers[i].gameObject.SetActive(show);
                }
            }

            return wanted;
        }

        private void PlaceDivider(int i, float x, float t, float h, Color color)
        {
            // Both callers pass indexes in rising order from 0, so the list grows by appending at
            // most one divider per call.
            while (_dividers.Count <= i)
            {
                // Dividers are children of _content, so they share its rotation and its clip.
                Image d = UiFactory.Solid("Divider", _content, out RectTransform rt);
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.pivot = Vector2.zero;
                _dividers.Add(d);
            }

            Image div = _dividers[i];
            RectTransform r = div.rectTransform;
            r.sizeDelta = new Vector2(t, h);
            // Subtracting half the thickness centers the divider on x.
            r.anchoredPosition = new Vector2(x - t * 0.5f, 0f);
            div.color = color;
        }

        /// <summary>Fill-only mode only: uncovers the filled fraction of the bar.</summary>
        public void SetFill(float fraction)
        {
            // Ignored unless the layer is active and in fill-only mode, so the clip stays
            // full-size otherwise.
            if (_active && _fillOnly)
            {
                SetClip(fraction);
            }
        }

        private static void Dims(BarStyle s, out float w, out float h)
        {
            bool vertical = s.FillVertical;
            // The floor of 1 keeps sizes non-zero and the later divisions by width, height and
            // spacing finite.
            w = Mathf.Max(vertical ? s.Height : s.Width, 1f);
            h = Mathf.Max(vertical ? s.Width : s.Height, 1f);
        }

        private void SetClip(float fraction)
        {
            float f = Mathf.Clamp01(fraction);
            _clip.anchorMin = Vector2.zero;
            bool vertical = _s != null && _s.FillVertical;
            // Anchors stretch from 0 to f along the fill axis, and zero offsets make the rect
            // match them exactly. For example, f = 0.4 on a horizontal bar gives anchorMax (0.4,
            // 1).
            _clip.anchorMax = vertical ? new Vector2(1f, f) : new Vector2(f, 1f);
            _clip.offsetMin = Vector2.zero;
            _clip.offsetMax = Vector2.zero;
        }
    }

    /// <summary>
    /// The procedural pattern textures. Textures are small shared instances, cached by
    /// parameters, so repainting the same bar doesn't rebuild them.
    /// </summary>
    internal static class PatternTextures
    {
        /// <summary>
        /// Maps Key values to generated textures. Entries whose texture has been destroyed fail the
        /// null check at lookup and are rebuilt.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> Cache = new Dictionary<int, Texture2D>();
        private static Texture2D _shine;

        /// <summary>
        /// Example: Stripes with ratio 0.25 gives key 1 × 1000 + 25 = 1025. Ratios within the same
        /// rounded percent share a texture, and values outside 1..99 percent collapse to the ends.
        /// </summary>
        private static int Key(int kind, float ratio) =>
            kind * 1000 + Mathf.Clamp(Mathf.RoundToInt(ratio * 100f), 1, 99);

        private static Texture2D New(int w, int h, string name)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Repeat wrapping is what lets a uvRect larger than 1 tile the texture.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = name;
            return tex;
        }

        /// <summary>Alpha of a 1D dash: solid over the first ratio of each period, antialiased ends.</summary>
        private static float Band(float pos, float period, float ratio)
        {
            // Dash length in pixels. The clamp keeps at least a sliver of dash and of gap in each
            // period.
            float dash = Mathf.Clamp(ratio, 0.01f, 0.99f) * period;
            float m = Mathf.Repeat(pos, period);
            // The first factor fades the dash out over about a pixel at its end, and the second
            // fades it in at the period start. Example: period 64 and ratio 0.25 give dash 16.
            // Alpha is 1 at m = 10, 0.5 at m = 16 and 0 at m = 20.
            return Mathf.Clamp01(dash - m + 0.5f) * Mathf.Clamp01(m + 0.5f);
        }

        public static Texture2D Stripes(float ratio)
        {
            int key = Key(1, ratio);
            if (Cache.TryGetValue(key, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            const int size = 64;
            var tex = New(size, 1, "HPBarheim_Stripes");
            var pixels = new Color32[size];
            for (int x = 0; x < size; x++)
            {
                pixels[x] = new Color32(255, 255, 255, (byte)(Band(x, size, ratio) * 255f));
            }

            tex.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture no longer readable, so its CPU-side
            // pixel copy is released.
            tex.Apply(false, true);
            return Cache[key] = tex;
        }

        public static Texture2D Diagonal(float ratio, bool reverse)
        {
            int key = Key(reverse ? 4 : 3, ratio);
            if (Cache.TryGetValue(key, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            const int size = 64;
            var tex = New(size, size, reverse ? "HPBarheim_DiagonalReverse" : "HPBarheim_Diagonal");
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                // Flipping the row index mirrors the diagonal, so the reverse variant leans the
                // other way.
                int yy = reverse ? size - 1 - y : y;
                for (int x = 0; x < size; x++)
                {
                    // Both axes are one period, so the strip repeats exactly mod 64.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(Band(x + yy, size, ratio) * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return Cache[key] = tex;
        }

        /// <summary>Chevrons pointing along the bar. slope = bar height / spacing.</summary>
        public static Texture2D Chevrons(float ratio, float slope)
        {
            // Quantised: the slope is a runtime float and gets baked in.
            slope = Mathf.Clamp(Mathf.Round(slope * 4f) / 4f, 0.25f, 20f);
            // The slope is stored in quarter steps (1..80), which never reaches 1000, so it cannot
            // collide with the kind/ratio part. Example: ratio 0.25 with slope 2.5 gives 5025 ×
            // 1000 + 10.
            int key = Key(5, ratio) * 1000 + Mathf.RoundToInt(slope * 4f);
            if (Cache.TryGetValue(key, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            const int size = 64;
            var tex = New(size, size, "HPBarheim_Chevrons");
            var pixels = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Each row is shifted by its distance from the center row times the slope. The
                    // dash therefore bends into a V whose tip lies on the middle row.
                    float pos = x + Mathf.Abs(y - center) * slope;
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(Band(pos, size, ratio) * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return Cache[key] = tex;
        }

        /// <summary>One centered diamond per tile.</summary>
        public static Texture2D Diamonds(float ratio)
        {
            int key = Key(6, ratio);
            if (Cache.TryGetValue(key, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            const int size = 64;
            var tex = New(size, size, "HPBarheim_Diamonds");
            var pixels = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            // Half-diagonal of the diamond in pixels. The ratio clamp keeps it between 3.2 and
            // 28.8.
            float r = Mathf.Clamp(ratio, 0.1f, 0.9f) * size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The sum of the absolute offsets (Manhattan distance) makes the
                    // constant-distance outline a diamond. The 0.5 offset in the alpha blends its
                    // edge over about one pixel.
                    float d = Mathf.Abs(x - center) + Mathf.Abs(y - center);
                    pixels[y * size + x] = new Color32(255, 255, 255,
                        (byte)(Mathf.Clamp01(r - d + 0.5f) * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return Cache[key] = tex;
        }

        /// <summary>
        /// Glass highlight, 1×32 stretched over the bar: a soft ramp up to a bright strip
        /// along the top edge.
        /// </summary>
        public static Texture2D Shine()
        {
            // One shared texture, kept outside the keyed Cache because it has no parameters.
            if (_shine != null)
            {
                return _shine;
            }

            const int size = 32;
            _shine = New(1, size, "HPBarheim_Shine");
            // Clamp wrapping stops the bright top rows from bleeding into the bottom edge when the
            // texture is stretched.
            _shine.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size];
            for (int y = 0; y < size; y++)
            {
                float p = (y + 0.5f) / size;
                float a = Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.45f, 1.0f, p));
                // Alpha is 0 below 45% of the height and ramps smoothly to 0.85 at the top. Rows
                // with p above 0.92 get 0.15 more, which with 32 rows means y 29..31.
                a = a * 0.85f + (p > 0.92f ? 0.15f : 0f);
                pixels[y] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
            }

            _shine.SetPixels32(pixels);
            _shine.Apply(false, true);
            return _shine;
        }
    }
}
