using HPBarheim.Compat;
using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;

namespace HPBarheim.Hud;

/// <summary>
/// One boss bar. Bind or BindPreview arms it, Tick drives it every frame and Release hides it.
/// Setting _layoutVersion to -1 forces ApplyLayout on the next Tick.
/// </summary>
internal sealed class BossBarWidget
{
    private readonly RectTransform _root;
    private readonly CanvasGroup _group;
    private readonly HealthBarView _bar;
    private readonly AilmentBarsView _ailments;
    private readonly ArmorBarView _armorBar;
    private readonly StatusEffectsView _status;
    private readonly BossStarsView _stars;
    private readonly BossModifierView _mods;
    private readonly TextMeshProUGUI _name;
    private readonly TextMeshProUGUI _hp;
    private readonly TextHalo _nameHalo;
    private readonly TextHalo _hpHalo;

    /// <summary>Vertical stack index when several bosses are up at once.</summary>
    public int Slot;
    public Character Target { get; private set; }     // null while in preview mode
    public bool Wanted;

    private int _level = 1;
    private int _layoutVersion = -1;
    private float _alpha;
    private float _nextNameRead;
    /// <summary>
    /// Sentinels that make the next UpdateHealthText rewrite the label whatever the health is.
    /// </summary>
    private int _lastCur = int.MinValue;   // last displayed values
    private int _lastMax = int.MinValue;
    private string _rawName = "";
    private string _prefab = "";
    private CllcInfo _cllc;          // CLLC tier source; null when the mod is absent
    private bool _preview;
    private readonly CllcInfo _previewCllc = new CllcInfo();
    private readonly Sprite[] _modSprites = new Sprite[BossModifierView.MaxSlots];
    private readonly Sprite[] _povSprites = new Sprite[BossModifierView.MaxSlots];   // Path of Valheiman glyphs
    private readonly Sprite[] _slsSprites = new Sprite[BossModifierView.MaxSlots];   // Star Level System glyphs
    /// <summary>
    /// -1 marks these caches as unread or the mod as off. RefreshModifiers treats any mismatch as a
    /// change.
    /// </summary>
    private long _slsMask = -1L;
    private int _povMask = -1;
    private int _povSet = -1;
    private int _povCount, _povTotal, _slsCount, _slsTotal;
    private const float ModReadInterval = 1f;
    private float _nextModRead;
    private readonly Sprite[] _cllcSprites = new Sprite[3];
    private CllcInfo _cllcSeen;
    private int _cllcVer = -1;
    private int _cllcCount, _cllcTotal;
    private int _modCount, _modTotal;

    public BossBarWidget(Transform canvasRoot, TMP_FontAsset font)
    {
        _root = UiFactory.Rect("BossBar", canvasRoot);
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 1f);
        _root.pivot = new Vector2(0.5f, 0.5f);
        _root.sizeDelta = Vector2.zero;
        _group = _root.gameObject.AddComponent<CanvasGroup>();
        _group.interactable = false;
        _group.blocksRaycasts = false;

        _bar = new HealthBarView(_root);
        _ailments = new AilmentBarsView(_root, HPConfig.BossAilment);
        _status = new StatusEffectsView(_root, font, boss: true);
        _armorBar = new ArmorBarView(_root, font, boss: true);
        _stars = new BossStarsView(_root, font);
        _mods = new BossModifierView(_root, font);
        _hp = UiFactory.Text("BossHp", _root, font);
        _name = UiFactory.Text("BossName", _root, font);
        _nameHalo = new TextHalo(_name);
        _hpHalo = new TextHalo(_hp);
        _root.gameObject.SetActive(false);
    }

    public void Bind(Character c)
    {
        _preview = false;
        Target = c;
        _rawName = IdentityName(c);
        // Instantiated Unity objects carry a "(Clone)" suffix. It is stripped so the prefab name
        // can serve as the CLLC key.
        _prefab = c.name.Replace("(Clone)", "");
        _level = c.GetLevel();
        // Only acquired when the mod is active. Tick keeps retrying if this yields null.
        _cllc = CreatureLevelControlSupport.Active ? CreatureLevelControlSupport.For(c) : null;
        BindCommon(c.GetHealth(), c.GetMaxHealth());
    }

    public void BindPreview()
    {
        _preview = true;
        Target = null;
        _rawName = PreviewSample.BossDisplayName;
        _prefab = PreviewSample.BossName;
        // _level is 1-based and the star row shows level - 1, so this shows exactly BossStars
        // stars.
        _level = PreviewSample.BossStars + 1;
        _cllc = null;
        BindCommon(PreviewSample.BossHealth, PreviewSample.BossMaxHealth);
    }

    private void BindCommon(float health, float max)
    {
        Wanted = true;
        // Cleared so the first tick writes the label even when the new boss's values match the
        // previous one's.
        _lastCur = _lastMax = int.MinValue;
        _layoutVersion = -1;
        _ailments.Hide();
        _status.Hide();
        _armorBar.Hide();
        _mods.Hide();
        _slsMask = -1L; _povMask = -1; _povCount = _povTotal = _slsCount = _slsTotal = 0;
        _cllcSeen = null; _cllcVer = -1; _cllcCount = _cllcTotal = 0;
        // Per-target modifier caches are cleared, and a zero read time makes the first modifier
        // read immediate.
        _modCount = _modTotal = 0; _nextModRead = 0f;
        // Snap to the current health at bind time rather than sweeping from 0.
        _bar.ResetTo(max > 0f ? Mathf.Clamp01(health / max) : 0f);
        // Starts transparent so Tick fades the bar in.
        _alpha = 0f;
        _group.alpha = 0f;
        _root.gameObject.SetActive(true);
    }

    /// <summary>
    /// Hides at once with no fade. The fade-out in Tick only runs while the widget is still bound
    /// with Wanted false.
    /// </summary>
    public void Release()
    {
        Target = null;
        Wanted = false;
        _preview = false;
        _root.gameObject.SetActive(false);
    }

    /// <summary>Returns true while the bar should stay on screen.</summary>
    public bool Tick(float dt)
    {
        // Live-target checks; the preview sample never changes on its own.
        if (!_preview && Target != null)
        {
            // The level can change after spawn - re-lay when it does.
            int lvl = Target.GetLevel();
            if (lvl != _level)
            {
                _level = lvl;
                _layoutVersion = -1;
            }

            // Re-read the name twice a second; re-lay only when it changed.
            float now = Time.time;
            if (now >= _nextNameRead)
            {
                _nextNameRead = now + 0.5f;
                string name = IdentityName(Target);
                if (name != _rawName)
                {
                    _rawName = name;
                    _layoutVersion = -1;
                }
            }

            // CLLC's tier may arrive late - keep reacquiring, and count a change as a
            // layout bump so the name repositions.
            if (CreatureLevelControlSupport.Active)
            {
                if (_cllc == null)
                {
                    _cllc = CreatureLevelControlSupport.For(Target);
                    _layoutVersion = -1;
                }
                else if (CreatureLevelControlSupport.Refresh(_cllc, Target, false))
                {
                    _layoutVersion = -1;
                }
            }
            else if (_cllc != null)
            {
                _cllc = null;
                _layoutVersion = -1;
            }
        }

        // ApplyLayout also re-reads the modifiers, so the throttled refresh below only runs when
        // no rebuild happens.
        if (_layoutVersion != HPConfig.Version)
        {
            // Re-apply the preview sample on every layout rebuild.
            if (_preview)
            {
                _rawName = PreviewSample.BossDisplayName;
                _prefab = PreviewSample.BossName;
                _level = PreviewSample.BossStars + 1;
                // In preview the modifier sprites come from the sample instead of
                // RefreshModifiers.
                _modCount = PreviewSample.BossModifierSprites(_modSprites, out _modTotal);
            }
            ApplyLayout();
        }
        else if (!_preview && Target != null && RefreshModifiers(Target))
        {
            LayoutModifiers();
        }

        // Offset down from the top edge by half the bar height; each extra boss stacks beneath.
        float y = -(HPConfig.BossBarOffsetY.Value + HPConfig.BossBarHeight.Value * 0.5f)
                - Slot * HPConfig.BossBarStackSpacing.Value;
        _root.anchoredPosition = new Vector2(HPConfig.BossBarOffsetX.Value, y);

        Character c = Target;
        if (_preview)
        {
            // The preview has no live target - it shows the sample's fixed health.
            float max = PreviewSample.BossMaxHealth;
            float cur = PreviewSample.BossHealth;
            _bar.SetMaxHealth(max);
            _bar.Tick(Mathf.Clamp01(cur / max), HudState.Hostile, dt);
            UpdateHealthText(cur, max);
            _ailments.Tick(null, dt, sample: true);
            _status.Tick(null, dt, sample: true);
            _armorBar.Tick(null, sample: true);
        }
        else if (c != null)
        {
            float max = c.GetMaxHealth();
            // A dead boss reads as 0 so the bar empties whatever health it still reports.
            float cur = c.IsDead() ? 0f : c.GetHealth();
            _bar.SetMaxHealth(max);
            _bar.Tick(max > 0f ? Mathf.Clamp01(cur / max) : 0f, HudState.Hostile, dt);
            UpdateHealthText(cur, max);
            if (c.IsDead())
            {
                _ailments.Hide();
                _status.Hide();
                _armorBar.Hide();
            }
            else
            {
                _ailments.Tick(c, dt, sample: false);
                _status.Tick(c, dt, sample: false);
                _armorBar.Tick(c, sample: false);
            }
        }

        float fade = HPConfig.BossBarFadeSeconds.Value;
        // Fully visible only while wanted and bound to a target or showing the preview.
        float targetAlpha = Wanted && (c != null || _preview) ? 1f : 0f;
        // Alpha moves by dt / fade each frame. With fade 0.5 and dt 0.016 that is 0.032 per frame,
        // about 0.5 s end to end. A fade of zero or less snaps, which also avoids dividing by
        // zero.
        _alpha = fade <= 0f ? targetAlpha : Mathf.MoveTowards(_alpha, targetAlpha, dt / fade);
        _group.alpha = _alpha;
        // Stays true during a fade-out so the caller keeps ticking until alpha reaches 0.
        return targetAlpha > 0f || _alpha > 0f;
    }

    private void UpdateHealthText(float cur, float max)
    {
        // Rewrite the label only when the rounded-up values change; the percentage
        // is taken from the unrounded values and rounded up.
        if (!HPConfig.EnableBossHealthText.Value) return;

        // Rounding up keeps a living boss on 0.3 HP showing 1 rather than 0.
        int icur = Mathf.CeilToInt(cur);
        int imax = Mathf.CeilToInt(max);
        if (icur == _lastCur && imax == _lastMax) return;
        _lastCur = icur;
        _lastMax = imax;

        bool abbr = HPConfig.BossHealthTextAbbreviate.Value;
        // With cur 499.2 and max 1000 this gives ceil(49.92) = 50%.
        int pct = imax > 0 ? Mathf.CeilToInt(100f * cur / max) : 0;
        switch (HPConfig.BossHealthTextMode.Value)
        {
            case BossHpTextMode.Current:
                _hp.text = TextFx.Abbreviate(icur, abbr);
                break;
            case BossHpTextMode.Percent:
                _hp.text = pct + "%";
                break;
            case BossHpTextMode.CurrentAndPercent:
                _hp.text = TextFx.Abbreviate(icur, abbr) + "  (" + pct + "%)";
                break;
            // Any other mode shows current / max.
            default:
                _hp.text = TextFx.Abbreviate(icur, abbr) + " / " + TextFx.Abbreviate(imax, abbr);
                break;
        }
        _hpHalo.SyncText();
    }

    private static string IdentityName(Character c)
    {
        // A null hover name becomes an empty string before the Star Level System formatting.
        return StarLevelSystemSupport.DisplayName(c, c.GetHoverName() ?? "");
    }

    /// <summary>
    /// Re-reads the boss's modifier sets at most once a second (ModReadInterval).
    /// Returns true when the shown set changed, so the caller re-lays the row.
    /// </summary>
    private bool RefreshModifiers(Character c)
    {
        float t = Time.time;
        if (t < _nextModRead) return false;
        _nextModRead = t + ModReadInterval;

        bool changed = false;
        if (PathOfValheimanModifiers.Active)
        {
            int mask = PathOfValheimanModifiers.ReadMask(c);
            // Re-fetch while the first sprite is still missing, as the icons may load late.
            bool repair = _povCount > 0 && _povSprites[0] == null;
            int set = PathOfValheimanModifiers.IconSet;
            // A changed icon set re-fetches sprites even when the mask is the same.
            if (mask != _povMask || repair || set != _povSet)
            {
                _povMask = mask;
                _povSet = set;
                _povCount = PathOfValheimanModifiers.Sprites(mask, _povSprites, out _povTotal);
                changed = true;
            }
        }
        else if (_povMask != -1)
        {
            _povMask = -1; _povCount = _povTotal = 0; changed = true;
        }

        if (StarLevelSystemSupport.IconsOn)
        {
            int slsTotal = StarLevelSystemSupport.ReadModifiers(c, out long sls);
            // The total is compared too, so a change only in the count past the glyph buffer still
            // re-lays the row.
            if (sls != _slsMask || slsTotal != _slsTotal)
            {
                _slsMask = sls; _slsTotal = slsTotal;
                _slsCount = StarLevelSystemSupport.Sprites(sls, _slsSprites);
                changed = true;
            }
        }
        else if (_slsMask != -1L)
        {
            _slsMask = -1L; _slsCount = _slsTotal = 0; changed = true;
        }

        // CLLC affix only; effect and infusion are not shown on the boss bar.
        if (CreatureLevelControlSupport.IconsOn && _cllc != null)
        {
            if (!ReferenceEquals(_cllc, _cllcSeen) || _cllc.Version != _cllcVer)
            {
                _cllcSeen = _cllc; _cllcVer = _cllc.Version;
                // Zeroed first because Sprites receives the total by ref.
                _cllcTotal = 0;
                _cllcCount = CreatureLevelControlSupport.Sprites(CllcEffect.None, CllcInfusion.None,
                                                                     _cllc.Affix, _cllcSprites, 0, ref _cllcTotal);
                changed = true;
            }
        }
        else if (_cllcSeen != null)
        {
            _cllcSeen = null; _cllcVer = -1; _cllcCount = _cllcTotal = 0; changed = true;
        }

        if (!changed) return false;
        // Merged in PoV, then SLS, then CLLC order and cut at MaxSlots. _modTotal keeps the full
        // count so the row can show "+N". For example, 6 PoV and 4 SLS give 8 sprites with a total
        // of 10.
        int n = 0;
        for (int i = 0; i < _povCount && n < _modSprites.Length; i++) _modSprites[n++] = _povSprites[i];
        for (int i = 0; i < _slsCount && n < _modSprites.Length; i++) _modSprites[n++] = _slsSprites[i];
        for (int i = 0; i < _cllcCount && n < _modSprites.Length; i++) _modSprites[n++] = _cllcSprites[i];
        _modCount = n; _modTotal = _povTotal + _slsTotal + _cllcTotal;
        return true;
    }

    /// <summary>Placed against the current bar geometry so the row follows a resize/re-anchor.</summary>
    private void LayoutModifiers()
    {
        _mods.Layout(_modSprites, _modCount, _modTotal, 0f, 0f,
                     HPConfig.BossBarWidth.Value, HPConfig.BossBarHeight.Value);
    }

    private string DisplayName()
    {
        if (_preview)
        {
            // The preview dresses its sample with a CLLC affix to show how one reads.
            _previewCllc.Affix = PreviewSample.CllcBossAffix;
            // Shows the sample with a CLLC affix so the preview demonstrates how the affix reads.
            return CreatureLevelControlSupport.PreviewName(_previewCllc, _rawName, boss: true);
        }
        if (_cllc == null) return _rawName;
        return CreatureLevelControlSupport.DisplayName(_cllc, _prefab, _rawName, boss: true);
    }

    private void ApplyLayout()
    {
        // Stamped first. RefreshModifiers and the layout calls below do not reset it.
        _layoutVersion = HPConfig.Version;
        float w = HPConfig.BossBarWidth.Value;
        float h = HPConfig.BossBarHeight.Value;
        _bar.ApplyLayout(BarStyle.Boss());
        _ailments.ApplyLayout(0f, 0f, w, h);
        _status.ApplyLayout(0f, 0f, w, h);
        _armorBar.ApplyLayout(0f, 0f, w, h);
        // Level 1 passes 0, so no stars show.
        _stars.Layout(_level - 1, 0f, 0f, w, h);
        // Re-read the modifiers now so the row lays out with the current set.
        if (!_preview && Target != null)
        {
            _nextModRead = 0f;   // bypass the read interval
            RefreshModifiers(Target);
        }
        LayoutModifiers();

        bool show = HPConfig.EnableBossName.Value;
        _name.gameObject.SetActive(show);
        if (show)
        {
            TextFx.ApplyText(_name, HPConfig.BossNameText);
            _name.text = DisplayName();
            TextFx.PlaceAt(_name, Placer.Place(HPConfig.BossNamePlace, 0f, 0f, w, h, 0f),
                           HPConfig.BossNameText.FontSize.Value, TextBox);
        }
        TextFx.ApplyGlow(_nameHalo, HPConfig.BossNameText, show);

        bool hpShow = HPConfig.EnableBossHealthText.Value;
        _hp.gameObject.SetActive(hpShow);
        if (hpShow)
        {
            TextFx.ApplyText(_hp, HPConfig.BossHealthText);
            TextFx.PlaceAt(_hp, Placer.Place(HPConfig.BossHealthTextPlace, 0f, 0f, w, h, 0f),
                           HPConfig.BossHealthText.FontSize.Value, TextBox);
            // Forces the next UpdateHealthText to repaint with the new style.
            _lastCur = _lastMax = int.MinValue;   // restyle/repaint immediately, don't wait for a change
        }
        TextFx.ApplyGlow(_hpHalo, HPConfig.BossHealthText, hpShow);

        // Keep the name drawn above the rest of the widget.
        _name.rectTransform.SetAsLastSibling();
    }

    /// <summary>
    /// A generous text box: wide enough for long names, and reassigned on every
    /// ApplyLayout so a resize reflows it.
    /// </summary>
    private static readonly Vector2 TextBox = new Vector2(1200f, 80f);
}
