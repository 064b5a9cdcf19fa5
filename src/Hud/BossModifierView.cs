using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud;

/// <summary>
/// The boss health bar's modifier row: the boss's Path of Valheiman and Star Level System
/// glyphs plus its CLLC affix, on one line placed against the bar, with a "+N" count past
/// the cap. Takes the bar's (x,y,w,h) as parameters.
/// </summary>
internal sealed class BossModifierView
{
    /// <summary>
    /// BossBarWidget sizes its merged sprite buffer from this, so both agree on the slot count.
    /// </summary>
    public const int MaxSlots = 8;

    private readonly Image[] _icons   = new Image[MaxSlots];
    private readonly Image[] _edges   = new Image[MaxSlots];
    private readonly Outline[] _outlines = new Outline[MaxSlots];
    private readonly RectTransform[] _iconRects = new RectTransform[MaxSlots];
    private readonly RectTransform[] _edgeRects = new RectTransform[MaxSlots];
    private readonly TextMeshProUGUI _more;
    private readonly TextHalo _moreHalo;

    public BossModifierView(RectTransform parent, TMP_FontAsset font)
    {
        for (int i = 0; i < MaxSlots; i++)
        {
            // The edge is created before its icon so it draws behind it.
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
        var img = UiFactory.Solid(name, parent, out rt);
        img.type = Image.Type.Simple;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        img.gameObject.SetActive(false);
        return img;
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
    /// Lays the shown modifier icons in one horizontal row placed against the boss bar.
    /// `sprites` is laid out in shown order; `count` of them are filled, `total` is the
    /// full count (anything past the cap shows as one "+N").
    /// </summary>
    public void Layout(Sprite[] sprites, int count, int total,
                       float bx, float by, float bw, float bh)
    {
        // A total of zero hides the icons and the count alike.
        if (total <= 0) { Hide(); return; }

        int cap = Mathf.Min(HPConfig.BossModifierIconMax.Value, MaxSlots);
        int shown = Mathf.Min(Mathf.Min(total, count), cap);
        // With a cap of 5 and a total of 7, five icons show with "+2"; a modifier with no icon
        // counts in the "+N" too. A cap above MaxSlots is clamped to 8.
        int extra = total - shown;
        string more = extra > 0 ? FormatMore(extra) : "";
        // A format that yields an empty string hides the count.
        bool showMore = more.Length > 0;

        IconLook icons = HPConfig.BossModifierIcons;
        float size = icons.Size.Value;
        float pitch = size + icons.Spacing.Value;
        float textW = 0f;
        float moreGap = icons.Spacing.Value + 3f;
        _more.gameObject.SetActive(showMore);
        if (showMore)
        {
            TextFx.ApplyText(_more, HPConfig.BossModifierMoreText);
            _more.text = more;
            // Measured after the text is set, so the row width includes it.
            textW = _more.preferredWidth;
        }

        // Row width: the icons plus, when shown, the gap and the count text.
        float slotsW = shown > 0 ? shown * size + (shown - 1) * icons.Spacing.Value : 0f;
        float width = slotsW + (showMore ? (shown > 0 ? moreGap : 0f) + textW : 0f);
        Spot anchor = Placer.Place(HPConfig.BossModifierPlace, bx, by, bw, bh, 0f);
        // With a pivot of 0.5 the whole row, count included, centres on the anchor.
        float x0 = anchor.X - anchor.PivotX * width;
        float iconY = anchor.CenterY(size);

        float outlinePx = icons.OutlinePx;
        Color outC = icons.OutlineColor.Value;
        bool outlined = outlinePx > 0f && outC.a > 0f;

        for (int i = 0; i < MaxSlots; i++)
        {
            // A null sprite leaves its slot hidden, and later slots keep their positions.
            bool on = i < shown && sprites[i] != null;
            _icons[i].gameObject.SetActive(on);
            _edges[i].gameObject.SetActive(on && outlined);
            if (!on) continue;
            // Only the drawn size scales per sprite. Spacing still uses the base size.
            float iconSize = size * ModifierIconSprite.SizeFactor(sprites[i]);
            _iconRects[i].sizeDelta = new Vector2(iconSize, iconSize);
            _iconRects[i].anchoredPosition = new Vector2(x0 + size * 0.5f + i * pitch, iconY);
            _icons[i].sprite = sprites[i];
            _icons[i].color = Color.white;
            if (outlined)
                EnemyHudWidget.SetEdge(_edges[i], _edgeRects[i], _outlines[i],
                                       sprites[i], _iconRects[i], outlinePx, outC);
        }
        if (showMore)
        {
            RectTransform rt = _more.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(200f, 40f);
            _more.alignment = TextAlignmentOptions.MidlineLeft;
            rt.anchoredPosition = new Vector2(x0 + slotsW + (shown > 0 ? moreGap : 0f), iconY);
        }
        TextFx.ApplyGlow(_moreHalo, HPConfig.BossModifierMoreText, showMore);
    }

    private static string FormatMore(int extra)
    {
        // A malformed configured format falls back to "+N".
        try { return string.Format(HPConfig.BossModifierIconMoreFormat.Value, extra); }
        catch (System.FormatException) { return "+" + extra; }
    }
}
