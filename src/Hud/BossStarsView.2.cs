/*
 * Draws the boss's star pips as one row placed against the host bar's box. The constructor builds
 * every pip, its outline and the count label once, all hidden. Layout then only toggles, sizes and
 * positions them, so the host can call it again whenever the star count or config changes. Past
 * the configured cap, the row collapses to a single pip followed by the formatted count.
 */
using System;
using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Star pips for the boss's level, and the numeric count beside a single pip when
    /// the stars exceed the configured maximum. A level-1 boss carries no pips.
    /// </summary>
    internal sealed class BossStarsView
    {
        /// <summary>
        /// This limits both the image pool and the configured cap, so a BossStarMax above 8 still
        /// switches to the count after at most 8 pips.
        /// </summary>
        private const int MaxSlots = 8;

        private readonly Image[] _stars = new Image[MaxSlots];
        private readonly Image[] _outlines = new Image[MaxSlots];
        private readonly RectTransform[] _starRects = new RectTransform[MaxSlots];
        private readonly RectTransform[] _outlineRects = new RectTransform[MaxSlots];
        private readonly TextMeshProUGUI _count;
        private readonly TextHalo _countHalo;

        public BossStarsView(RectTransform parent, TMP_FontAsset font)
        {
            for (int i = 0; i < MaxSlots; i++)
            {
                // The outline is created before its star, which makes it an earlier sibling, so it
                // draws underneath.
                _outlines[i] = CreateStar("BossStarOutline" + i, parent, out _outlineRects[i]);
                _stars[i] = CreateStar("BossStar" + i, parent, out _starRects[i]);
            }

            _count = UiFactory.Text("BossStarCount", parent, font);
            _count.gameObject.SetActive(false);
            _countHalo = new TextHalo(_count);
        }

        private static Image CreateStar(string name, RectTransform parent, out RectTransform rt)
        {
            Image image = UiFactory.Solid(name, parent, out rt);
            image.sprite = StarSprite.Get();
            image.type = Image.Type.Simple;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            image.gameObject.SetActive(false);
            return image;
        }

        /// <summary>Lay out <paramref name="stars"/> pips plus the count when over the cap.</summary>
        /// <param name="stars">Star count to show.</param>
        public void Layout(int stars, float bx, float by, float bw, float bh)
        {
            IconLook look = HPConfig.BossStarIcons;
            float size = look.Size.Value;
            float stride = look.Spacing.Value;
            float olPx = look.OutlinePx;
            // Stars can be switched off in config; then no pips and no count show.
            int n = HPConfig.EnableBossStars.Value ? Mathf.Max(stars, 0) : 0;
            Color starColor = HPConfig.BossStarColor.Value;
            // A configured cap below the count, including 0, turns on overCap.
            int maxStars = Mathf.Min(HPConfig.BossStarMax.Value, MaxSlots);
            bool overCap = n > maxStars;
            // Example: 12 stars with a cap of 5 gives one pip plus the count; 4 stars gives four
            // pips and no count.
            int shown = overCap ? 1 : n;

            float countW = 0f;
            float countGap = stride + 3f;
            _count.gameObject.SetActive(overCap);
            if (overCap)
            {
                TextFx.ApplyText(_count, HPConfig.BossStarCountText);
                _count.text = FormatCount(n);
                countW = _count.preferredWidth;
            }

            // Example: 3 pips of size 20 with stride 4 gives 3*20 + 2*4 = 68.
            float runW = shown > 0 ? shown * size + (shown - 1) * stride : 0f;
            float totalW = runW + (overCap ? countGap + countW : 0f);

            Spot spot = Placer.Place(HPConfig.BossStarPlace, bx, by, bw, bh, 0f);
            // The spot's pivot picks which part of the full row, count included, sits on spot.X:
            // 0.5 centres it, and 0 starts it there.
            float left = spot.X - spot.PivotX * totalW;
            float mid = spot.CenterY(size);

            for (int i = 0; i < MaxSlots; i++)
            {
                bool on = i < shown;
                _stars[i].gameObject.SetActive(on);
                bool outline = on && olPx > 0f;
                _outlines[i].gameObject.SetActive(outline);
                if (!on) continue;

                // Pip i is centred at left + size/2 + i*(size+stride), matching the width summed
                // in runW.
                Vector2 pos = new Vector2(left + size * 0.5f + i * (size + stride), mid);
                _starRects[i].sizeDelta = new Vector2(size, size);
                _starRects[i].anchoredPosition = pos;
                _stars[i].color = starColor;
                if (outline)
                {
                    // Growing by olPx on each side around the same centre leaves an olPx border
                    // showing round the pip.
                    _outlineRects[i].sizeDelta = new Vector2(size + olPx * 2f, size + olPx * 2f);
                    _outlineRects[i].anchoredPosition = pos;
                    _outlines[i].color = look.OutlineColor.Value;
                }
            }

            if (overCap)
            {
                RectTransform tr = _count.rectTransform;
                tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
                tr.pivot = new Vector2(0f, 0.5f);
                tr.sizeDelta = new Vector2(200f, 40f);
                _count.alignment = TextAlignmentOptions.Left;          // mid-left
                // The left pivot and left alignment start the text countGap past the last pip,
                // whatever width the text turns out to have.
                tr.anchoredPosition = new Vector2(left + runW + countGap, mid);
            }
            TextFx.ApplyGlow(_countHalo, HPConfig.BossStarCountText, overCap);
        }

        private static string FormatCount(int stars)
        {
            // A format string that string.Format rejects falls back to "x" and the number, so
            // layout never throws here.
            try { return string.Format(HPConfig.BossStarCountFormat.Value, stars); }
            catch (FormatException) { return "x" + stars; }
        }
    }
}
