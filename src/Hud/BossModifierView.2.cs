using System;
using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Modifier icons for a boss or elite, hosted by the boss bar, laid out as one
    /// horizontal run with a "+N more" chip for the overflow.
    /// </summary>
    /// <remarks>
    /// The host picks how many sprites fill <c>sprites</c>; the row never renders more
    /// than <see cref="MaxSlots"/> icons.
    /// </remarks>
    internal sealed class BossModifierView
    {
        /// <summary>
        /// Pool size for icon images; the configured maximum is clamped to this.
        /// </summary>
        public const int MaxSlots = 8;

        private readonly Image[] _icons = new Image[MaxSlots];
        private readonly Image[] _edges = new Image[MaxSlots];
        private readonly Outline[] _outlines = new Outline[MaxSlots];
        private readonly RectTransform[] _iconRects = new RectTransform[MaxSlots];
        private readonly RectTransform[] _edgeRects = new RectTransform[MaxSlots];
        private readonly TextMeshProUGUI _more;
        private readonly TextHalo _moreHalo;

        public BossModifierView(RectTransform parent, TMP_FontAsset font)
        {
            for (int i = 0; i < MaxSlots; i++)
            {
                // The edge is created before its icon so it renders underneath it.
                _edges[i] = CreateImage("BossModifierIconEdge" + i, parent, out _edgeRects[i]);
                _outlines[i] = _edges[i].gameObject.AddComponent<Outline>();
                _icons[i] = CreateImage("BossModifierIcon" + i, parent, out _iconRects[i]);
            }

            _more = UiFactory.Text("BossModifierMore", parent, font);
            _more.gameObject.SetActive(false);
            _moreHalo = new TextHalo(_more);
        }

        private static Image CreateImage(string name, RectTransform parent, out RectTransform rt)
        {
            Image image = UiFactory.Solid(name, parent, out rt);
            image.type = Image.Type.Simple;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            image.gameObject.SetActive(false);
            return image;
        }

        public void Hide()
        {
            for (int i = 0; i < MaxSlots; i++)
            {
                _icons[i].gameObject.SetActive(false);
                _edges[i].gameObject.SetActive(false);
            }
            _more.gameObject.SetActive(false);
            TextFx.ApplyGlow(_moreHalo, HPConfig.BossModifierMoreText, false);
        }

        /// <summary>
        /// Lay out the icons as a horizontal run centred on the payload anchor, with the
        /// "+N more" chip after them when the mob carries more than <c>Max</c> icons.
        /// </summary>
        /// <param name="sprites">Affix art; only the first <paramref name="count"/> entries are read.</param>
        /// <param name="count">How many of those sprites to actually render - the host may cap this below <paramref name="total"/>.</param>
        /// <param name="total">The mob's full modifier count, which may exceed <paramref name="count"/>.</param>
        public void Layout(Sprite[] sprites, int count, int total,
            float bx, float by, float bw, float bh)
        {
            if (total <= 0) { Hide(); return; }

            int max = Mathf.Min(HPConfig.BossModifierIconMax.Value, MaxSlots);
            // Shown icons are limited by the sprites supplied, the total, and the config cap.
            int shown = Mathf.Min(Mathf.Min(total, count), max);
            // The overflow is every modifier not drawn. Example: total 11, cap 8, count 8 gives 8
            // icons and "+3"; total 10, cap 8, count 3 gives 3 icons and "+7".
            int extra = total - shown;
            string more = extra > 0 ? FormatMore(extra) : "";
            bool haveMore = more.Length > 0;

            IconLook look = HPConfig.BossModifierIcons;
            float size = look.Size.Value;
            float stride = look.Spacing.Value;
            // The chip gets 3 px more gap than the gap between icons.
            float moreGap = stride + 3f;

            float moreW = 0f;
            _more.gameObject.SetActive(haveMore);
            if (haveMore)
            {
                TextFx.ApplyText(_more, HPConfig.BossModifierMoreText);
                _more.text = more;
                moreW = _more.preferredWidth;
            }

            // Center the whole row, icons plus the "+N more" chip, on the anchor.
            float runW = shown > 0 ? shown * size + (shown - 1) * stride : 0f;
            // Example: 3 icons of 24 with stride 4 give runW 80; adding a 40-wide chip gives
            // totalW 80 + 7 + 40 = 127.
            float totalW = runW + (haveMore ? (shown > 0 ? moreGap : 0f) + moreW : 0f);

            Spot spot = Placer.Place(HPConfig.BossModifierPlace, bx, by, bw, bh, 0f);
            // PivotX 0.5 centres the whole row on the spot, 0 left-aligns it, and 1 right-aligns
            // it.
            float left = spot.X - spot.PivotX * totalW;
            float mid = spot.CenterY(size);

            // Every icon gets the SAME treatment, so they read as one set.
            float olPx = look.OutlinePx;
            Color olColor = look.OutlineColor.Value;
            bool outline = olPx > 0f && olColor.a > 0f;

            for (int i = 0; i < MaxSlots; i++)
            {
                // A null sprite leaves a hole, and later icons still keep their own positions.
                bool on = i < shown && sprites[i] != null;
                _icons[i].gameObject.SetActive(on);
                _edges[i].gameObject.SetActive(on && outline);
                if (!on) continue;

                _iconRects[i].sizeDelta = new Vector2(size, size);
                _iconRects[i].anchoredPosition = new Vector2(left + size * 0.5f + i * (size + stride), mid);
                _icons[i].sprite = sprites[i];
                _icons[i].color = Color.white;
                if (outline)
                    EnemyHudWidget.SetEdge(_edges[i], _edgeRects[i], _outlines[i], sprites[i],
                        _iconRects[i], olPx, olColor);
            }

            if (haveMore)
            {
                RectTransform tr = _more.rectTransform;
                tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
                tr.pivot = new Vector2(0f, 0.5f);
                tr.sizeDelta = new Vector2(200f, 40f);
                _more.alignment = TextAlignmentOptions.Left;
                // The chip sits just past the last icon.
                tr.anchoredPosition = new Vector2(left + runW + (shown > 0 ? moreGap : 0f), mid);
            }
            TextFx.ApplyGlow(_moreHalo, HPConfig.BossModifierMoreText, haveMore);
        }

        private static string FormatMore(int extra)
        {
            // A user format string with a bad placeholder falls back to "+N" instead of throwing
            // every layout.
            try { return string.Format(HPConfig.BossModifierIconMoreFormat.Value, extra); }
            catch (FormatException) { return "+" + extra; }
        }

    }
}
