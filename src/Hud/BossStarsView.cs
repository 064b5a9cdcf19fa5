using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud;

/// <summary>
/// The boss's level icon row, placed against the health bar.
///
/// A separate indicator from the modifier row (BossModifierView): it reports the
/// creature's level as (level - 1) stars, so a level-1 boss shows none. Past the cap
/// the row becomes one star and an "xN" count.
/// </summary>
internal sealed class BossStarsView
{
    private const int MaxSlots = 8;   // hard layout limit

    private readonly Image[] _stars   = new Image[MaxSlots];
    private readonly Image[] _outlines = new Image[MaxSlots];
    private readonly RectTransform[] _starRects    = new RectTransform[MaxSlots];
    private readonly RectTransform[] _outlineRects = new RectTransform[MaxSlots];
    private readonly TextMeshProUGUI _count;
    private readonly TextHalo _countHalo;

    public BossStarsView(RectTransform parent, TMP_FontAsset font)
    {
        for (int i = 0; i < MaxSlots; i++)
        {
            // The outline is created before its star so it draws behind it.
            _outlines[i] = CreateStar("BossStarOutline" + i, parent, out _outlineRects[i]);
            _stars[i]    = CreateStar("BossStar" + i, parent, out _starRects[i]);
        }
        _count = UiFactory.Text("BossStarCount", parent, font);
        _count.gameObject.SetActive(false);
        _countHalo = new TextHalo(_count);
    }

    private static Image CreateStar(string name, RectTransform parent, out RectTransform rt)
    {
        var img = UiFactory.Solid(name, parent, out rt);
        img.sprite = StarSprite.Get();
        img.type = Image.Type.Simple;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        img.gameObject.SetActive(false);
        return img;
    }

    /// <summary>
    /// Lays the star row horizontally, placed against the bar's geometry.
    /// `stars` is level - 1 (BossBarWidget passes it that way), so level 1 shows no stars.
    /// </summary>
    public void Layout(int stars, float bx, float by, float bw, float bh)
    {
        IconLook icons = HPConfig.BossStarIcons;
        float size   = icons.Size.Value;
        float pitch  = size + icons.Spacing.Value;
        float outPx  = icons.OutlinePx;

        // Disabled stars or a negative value show an empty row.
        int starCount = HPConfig.EnableBossStars.Value ? Mathf.Max(stars, 0) : 0;

        // Past the cap the row shrinks to one star and an "xN" count.
        Color starCol = HPConfig.BossStarColor.Value;
        int cap = Mathf.Min(HPConfig.BossStarMax.Value, MaxSlots);
        bool capped = starCount > cap;
        // With a cap of 5 and 7 stars the row becomes one star and "x7". The count shows level -
        // 1, not the level.
        int shown = capped ? 1 : starCount;
        float countW = 0f;
        float moreGap = icons.Spacing.Value + 3f;
        _count.gameObject.SetActive(capped);
        if (capped)
        {
            TextFx.ApplyText(_count, HPConfig.BossStarCountText);
            _count.text = FormatCount(starCount);
            countW = _count.preferredWidth;
        }

        float rowW = shown > 0 ? shown * size + (shown - 1) * icons.Spacing.Value : 0f;
        float totalW = rowW + (capped ? moreGap + countW : 0f);

        Spot anchor = Placer.Place(HPConfig.BossStarPlace, bx, by, bw, bh, 0f);
        float x0 = anchor.X - anchor.PivotX * totalW;
        float iconY = anchor.CenterY(size);

        for (int i = 0; i < MaxSlots; i++)
        {
            bool on = i < shown;
            _stars[i].gameObject.SetActive(on);
            bool edge = on && outPx > 0f;
            _outlines[i].gameObject.SetActive(edge);
            if (!on) continue;
            Vector2 pos = new Vector2(x0 + size * 0.5f + i * pitch, iconY);
            _starRects[i].sizeDelta = new Vector2(size, size);
            _starRects[i].anchoredPosition = pos;
            _stars[i].color = starCol;
            if (edge)
            {
                // Grows the outline by outPx on each side. A size of 20 and outPx of 2 give 24.
                _outlineRects[i].sizeDelta = new Vector2(size + outPx * 2f,
                                                         size + outPx * 2f);
                _outlineRects[i].anchoredPosition = pos;
                _outlines[i].color = icons.OutlineColor.Value;
            }
        }

        if (capped)
        {
            RectTransform ct = _count.rectTransform;
            ct.anchorMin = ct.anchorMax = new Vector2(0.5f, 0.5f);
            ct.pivot = new Vector2(0f, 0.5f);
            ct.sizeDelta = new Vector2(200f, 40f);
            _count.alignment = TextAlignmentOptions.MidlineLeft;
            // rowW is one star here, so the count sits one star plus the gap past x0.
            ct.anchoredPosition = new Vector2(x0 + rowW + moreGap, iconY);
        }
        TextFx.ApplyGlow(_countHalo, HPConfig.BossStarCountText, capped);
    }

    private static string FormatCount(int stars)
    {
        // A malformed configured format falls back to "xN".
        try { return string.Format(HPConfig.BossStarCountFormat.Value, stars); }
        catch (System.FormatException) { return "x" + stars; }
    }
}
