using HPBarheim.Compat;
using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    /// <summary>
    /// One boss/elite health bar. A pool of these is stacked when several bosses are
    /// live nearby; each one shows its Character's HP, ailments, name, stars and
    /// modifier icons.
    /// </summary>
    internal sealed class BossBarWidget
    {
        private readonly RectTransform _root;
        private readonly CanvasGroup _group;
        private readonly HealthBarView _bar;
        private readonly AilmentBarsView _ailments;
        private readonly BossStarsView _stars;
        private readonly BossModifierView _mods;
        private readonly TextMeshProUGUI _name;
        private readonly TextMeshProUGUI _hp;
        private readonly TextHalo _nameHalo, _hpHalo;

        /// <summary>The slot this bar stacks at (assigned by the Hud each tick).</summary>
        public int Slot;

        private int _level = 1;
        /// <summary>
        /// -1 never equals HPConfig.Version, so resetting to -1 forces ApplyLayout on the next
        /// Tick.
        /// </summary>
        private int _layoutVersion = -1;
        /// <summary>
        /// int.MinValue is a sentinel that no ceiling of health can match, so the next
        /// UpdateHealthText always retypes the line.
        /// </summary>
        private int _lastCur = int.MinValue;
        private int _lastMax = int.MinValue;

        // Modifier sprites are cached and refreshed on a throttle rather than every frame.
        private string _rawName = "";
        private string _prefab = "";
        private CllcInfo _cllc;
        private readonly Sprite[] _modSprites = new Sprite[BossModifierView.MaxSlots];
        private readonly Sprite[] _povSprites = new Sprite[BossModifierView.MaxSlots];
        private readonly Sprite[] _slsSprites = new Sprite[BossModifierView.MaxSlots];
        /// <summary>
        /// -1 means "not read yet"; any real mask differs, so the first RefreshModifiers after a
        /// bind marks the set as changed.
        /// </summary>
        private long _slsMask = -1;
        private int _povMask = -1;
        private int _povSet = -1;
        private bool _preview;
        private readonly CllcInfo _previewCllc = new CllcInfo();
        private const float ModReadInterval = 1.0f;
        private const float NameReadInterval = 0.5f;
        private int _modCount = 0, _modTotal = 0;
        private int _povCount = 0, _povTotal = 0;
        private int _slsCount = 0, _slsTotal = 0;
        private float _nextModRead;
        private float _nextNameRead;

        /// <summary>
        /// Fixed box given to TextFx.PlaceAt for the name and HP text; it is wide so long names fit
        /// on one line.
        /// </summary>
        private static readonly Vector2 TextBox = new Vector2(1200f, 80f);

        /// <summary>The Character being tracked, or null when this slot is idle.</summary>
        public Character Target { get; private set; }

        private float _alpha;

        /// <summary>
        /// Set by the Hud before <see cref="Tick"/> whenever this bar wants to be
        /// showing. False means the bar may fade out and then be released.
        /// </summary>
        public bool Wanted;

        public BossBarWidget(UnityEngine.Transform canvasRoot, TMP_FontAsset font)
        {
            _root = UiFactory.Rect("BossBar", canvasRoot);
            // Anchored at top-centre of the canvas; Tick sets anchoredPosition relative to it,
            // with negative Y going downward.
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 1f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            // Zero size: every child piece is placed by its own offsets from this point, not
            // stretched to the root.
            _root.sizeDelta = Vector2.zero;

            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.interactable = false;
            // The bar only displays, so it must not catch clicks meant for the game.
            _group.blocksRaycasts = false;

            _bar = new HealthBarView(_root);
            _ailments = new AilmentBarsView(_root, HPConfig.BossAilment);
            _stars = new BossStarsView(_root, font);
            _mods = new BossModifierView(_root, font);

            _hp = UiFactory.Text("BossHp", _root, font);
            _name = UiFactory.Text("BossName", _root, font);
            _nameHalo = new TextHalo(_name);
            _hpHalo = new TextHalo(_hp);

            // Starts hidden; Bind or BindPreview activates it.
            _root.gameObject.SetActive(false);
        }

        public void Bind(Character c)
        {
            _preview = false;
            Target = c;
            _rawName = IdentityName(c);
            // Instantiated objects carry a "(Clone)" suffix, which is stripped so the prefab name
            // can be passed to Creature Level Control naming.
            _prefab = c.name.Replace("(Clone)", "");
            _level = c.GetLevel();
            _cllc = CreatureLevelControlSupport.Active ? CreatureLevelControlSupport.For(c) : null;
            BindCommon(c.GetHealth(), c.GetMaxHealth());
        }

        /// <summary>Show the bar with sample values so settings can be tuned without a boss.</summary>
        public void BindPreview()
        {
            _preview = true;
            Target = null;
            _rawName = PreviewSample.BossDisplayName;
            _prefab = PreviewSample.BossName;
            // Level is stars + 1, matching ApplyLayout, which draws _level - 1 pips.
            _level = PreviewSample.BossStars + 1;
            _cllc = null;
            BindCommon(PreviewSample.BossHealth, PreviewSample.BossMaxHealth);
        }

        private void BindCommon(float health, float max)
        {
            Wanted = true;
            // Clearing these caches lets a reused pooled bar show nothing left over from its
            // previous target.
            _lastCur = _lastMax = int.MinValue;
            _layoutVersion = -1;
            _ailments.Hide();
            _mods.Hide();
            _slsMask = -1;
            _povMask = -1;
            _povCount = _povTotal = _slsCount = _slsTotal = _modCount = _modTotal = 0;
            // Zero makes the first RefreshModifiers read immediately, whatever Time.time is.
            _nextModRead = 0f;

            // Snap the bar to the current fraction so it does not animate from the previous
            // target's value. A zero max shows an empty bar rather than dividing by zero.
            _bar.ResetTo(max > 0f ? Mathf.Clamp01(health / max) : 0f);

            // Each bind fades in from transparent.
            _alpha = 0f;
            _group.alpha = 0f;
            _root.gameObject.SetActive(true);
        }

        /// <summary>Release the bar </summary>
        public void Release()
        {
            Target = null;
            Wanted = false;
            _preview = false;
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Advance this bar one frame, and report whether it needs to keep ticking.
        /// Returns false once an idle bar has fully faded out, so the Hud can release
        /// it; a bound bar always reports true.
        /// </summary>
        public bool Tick(float dt)
        {
            if (!_preview && Target != null)
            {
                int lv = Target.GetLevel();
                // A level change alters the star count, so the layout is rebuilt.
                if (lv != _level) { _level = lv; _layoutVersion = -1; }

                float now = Time.time;
                // Hover names are read at most every NameReadInterval (0.5 s) rather than every
                // frame.
                if (now >= _nextNameRead)
                {
                    _nextNameRead = now + NameReadInterval;
                    string raw = IdentityName(Target);
                    if (raw != _rawName) { _rawName = raw; _layoutVersion = -1; }
                }

                // The Creature Level Control info is created, refreshed, or dropped as that mod
                // becomes active or inactive, and any change forces a relayout because it feeds
                // the name.
                if (CreatureLevelControlSupport.Active)
                {
                    if (_cllc == null)
                    {
                        _cllc = CreatureLevelControlSupport.For(Target);
                        _layoutVersion = -1;
                    }
                    else if (CreatureLevelControlSupport.Refresh(_cllc, Target, false))
                    {
                        _layoutVersion = -1;          // the affix lives in the bar's name
                    }
                }
                else if (_cllc != null)
                {
                    _cllc = null;
                    _layoutVersion = -1;
                }
            }

            // A config change bumps HPConfig.Version, so any settings change rebuilds the whole
            // layout here.
            if (_layoutVersion != HPConfig.Version)
            {
                if (_preview)
                {
                    // Re-seed alongside the layout or a slider change here would type the line
                    // now and blank it on the next frame.
                    _rawName = PreviewSample.BossDisplayName;
                    _prefab = PreviewSample.BossName;
                    _level = PreviewSample.BossStars + 1;
                    _modCount = PreviewSample.BossModifierSprites(_modSprites, out _modTotal);
                }
                ApplyLayout();
            }
            else if (!_preview && Target != null && RefreshModifiers(Target))
            {
                LayoutModifiers();                    // a new affix icon, not a whole new layout
            }

            // Stacked downward from the config's own anchor - slot 0 is the anchor position.
            float top = -(HPConfig.BossBarOffsetY.Value + HPConfig.BossBarHeight.Value * 0.5f)
                        - Slot * HPConfig.BossBarStackSpacing.Value;
            // Example: offset 40, height 20, spacing 30, slot 2 gives top = -(40 + 10) - 60 =
            // -110.
            _root.anchoredPosition = new Vector2(HPConfig.BossBarOffsetX.Value, top);

            Character c = Target;
            if (_preview)
            {
                // Fixed values so the name/HP settings can be seen answering without a boss.
                float max = PreviewSample.BossMaxHealth;
                float cur = PreviewSample.BossHealth;
                _bar.SetMaxHealth(max);
                _bar.Tick(Mathf.Clamp01(cur / max), HudState.Hostile, dt);
                UpdateHealthText(cur, max);
                _ailments.Tick(null, dt, true);
            }
            else if (c != null)
            {
                float max = c.GetMaxHealth();
                // A dead target reads as zero even if its health value has not reached zero.
                float cur = c.IsDead() ? 0f : c.GetHealth();
                _bar.SetMaxHealth(max);
                _bar.Tick(max > 0f ? Mathf.Clamp01(cur / max) : 0f, HudState.Hostile, dt);
                UpdateHealthText(cur, max);

                if (c.IsDead()) _ailments.Hide();
                else _ailments.Tick(c, dt, false);
            }

            float fade = HPConfig.BossBarFadeSeconds.Value;
            // The bar fades out when not wanted or when the target is gone, except in preview.
            float target = Wanted && (c != null || _preview) ? 1f : 0f;
            // MoveTowards by dt / fade crosses 0..1 in fade seconds; a fade of zero or less snaps
            // straight to the target.
            _alpha = fade <= 0f ? target : Mathf.MoveTowards(_alpha, target, dt / fade);
            _group.alpha = _alpha;

            // Keep ticking while visible or still fading out; false only after the alpha reaches 0
            // while unwanted.
            return target > 0f || _alpha > 0f;
        }

        private void UpdateHealthText(float cur, float max)
        {
            if (!HPConfig.EnableBossHealthText.Value) return;

            // Ceiling, so a boss at 0.3 HP shows 1 and not 0 until it is really empty.
            int c = Mathf.CeilToInt(cur);
            int m = Mathf.CeilToInt(max);
            // Text is retyped only when the rounded numbers change, to avoid rebuilding the
            // TextMeshPro mesh every frame.
            if (c == _lastCur && m == _lastMax) return;
            _lastCur = c;
            _lastMax = m;

            bool abbr = HPConfig.BossHealthTextAbbreviate.Value;
            // Ceiling again: 99.2% shows 100 only when cur equals max; for example 995/1000 gives
            // 100, and 1/1000 gives 1, not 0.
            int pct = m > 0 ? Mathf.CeilToInt(100f * cur / max) : 0;
            switch (HPConfig.BossHealthTextMode.Value)
            {
                case BossHpTextMode.Current:
                    _hp.text = TextFx.Abbreviate(c, abbr);
                    break;
                case BossHpTextMode.Percent:
                    _hp.text = pct + "%";
                    break;
                case BossHpTextMode.CurrentAndPercent:
                    _hp.text = TextFx.Abbreviate(c, abbr) + "  (" + pct + "%)";
                    break;
                default:
                    _hp.text = TextFx.Abbreviate(c, abbr) + " / " + TextFx.Abbreviate(m, abbr);
                    break;
            }
            _hpHalo.SyncText();
        }

        /// <summary>
        /// The boss's hover name, passed through StarLevelSystem's naming.
        /// </summary>
        private static string IdentityName(Character c)
        {
            // Null is coerced to empty so the name comparison in Tick never sees null.
            string hover = c.GetHoverName() ?? "";
            return StarLevelSystemSupport.DisplayName(c, hover);
        }

        /// <summary>
        /// Refreshes the cached modifier sprite set for the bound Character, throttled to
        /// once per <see cref="ModReadInterval"/>. Returns true when the set changed.
        /// </summary>
        private bool RefreshModifiers(Character c)
        {
            float now = Time.time;
            if (now < _nextModRead) return false;   // not this interval
            _nextModRead = now + ModReadInterval;

            bool changed = false;

            // --- Path of Valheiman: rank modifiers, read by mask ---
            // Both readers cap the renderable entries and report the total - the "+N more" chip takes the overflow.
            if (PathOfValheimanModifiers.Active)
            {
                int mask = PathOfValheimanModifiers.ReadMask(c);
                // A cached count whose first sprite is still null means the icons were not loaded
                // yet, so they are read again.
                bool needRead = _povCount > 0 && _povSprites[0] == null;
                int iconSet = PathOfValheimanModifiers.IconSet;
                if (mask != _povMask || needRead || iconSet != _povSet)
                {
                    _povMask = mask;
                    _povSet = iconSet;
                    _povCount = PathOfValheimanModifiers.Sprites(mask, _povSprites, out _povTotal);
                    changed = true;
                }
            }
            else if (_povMask != -1) { _povMask = -1; _povCount = _povTotal = 0; changed = true; }

            // --- StarLevelSystem: modifier icons ---
            if (StarLevelSystemSupport.IconsOn)
            {
                // StarLevelSystem reports its total separately from the mask, so both are
                // compared.
                int total = StarLevelSystemSupport.ReadModifiers(c, out long mask);
                if (mask != _slsMask || total != _slsTotal)
                {
                    _slsMask = mask;
                    _slsTotal = total;
                    _slsCount = StarLevelSystemSupport.Sprites(mask, _slsSprites);
                    changed = true;
                }
            }
            else if (_slsMask != -1) { _slsMask = -1; _slsCount = _slsTotal = 0; changed = true; }

            if (!changed) return false;

            // PathOfValheiman rank mods, then StarLevelSystem modifiers.
            int n = 0;
            // PathOfValheiman entries come first, and both loops stop at the array length, so the
            // merged list never exceeds MaxSlots.
            for (int i = 0; i < _povCount && n < _modSprites.Length; i++) _modSprites[n++] = _povSprites[i];
            for (int i = 0; i < _slsCount && n < _modSprites.Length; i++) _modSprites[n++] = _slsSprites[i];
            _modCount = n;
            // The true total across both readers - the rendered list can be capped shorter than this.
            _modTotal = _povTotal + _slsTotal;
            return true;
        }

        private void LayoutModifiers()
        {
            _mods.Layout(_modSprites, _modCount, _modTotal,
                0f, 0f, HPConfig.BossBarWidth.Value, HPConfig.BossBarHeight.Value);
        }

        /// <summary>
        /// The name to show, through Creature Level Control's own naming when it has
        /// info for the bound boss.
        /// </summary>
        private string DisplayName()
        {
            if (_preview)
            {
                _previewCllc.Affix = PreviewSample.CllcBossAffix;
                return CreatureLevelControlSupport.PreviewName(_previewCllc, _rawName, true);
            }

            if (_cllc == null) return _rawName;   // no Creature Level Control info
            return CreatureLevelControlSupport.DisplayName(_cllc, _prefab, _rawName, true);
        }

        /// <summary>
        /// Push the boss tunables onto live pieces so open sliders take effect, and
        /// re-place the stars, modifier icons and text.
        /// </summary>
        private void ApplyLayout()
        {
            // Stamped first so a relayout from Tick matches the version and does not repeat next
            // frame.
            _layoutVersion = HPConfig.Version;

            float w = HPConfig.BossBarWidth.Value, h = HPConfig.BossBarHeight.Value;
            _bar.ApplyLayout(BarStyle.Boss());

            _ailments.ApplyLayout(0f, 0f, w, h);
            // Level 1 means no stars, because stars = level - 1.
            _stars.Layout(_level - 1, 0f, 0f, w, h);
            // Force a fresh modifier read for a live boss; the preview seeds its own sprites.
            if (!_preview && Target != null)
            {
                _nextModRead = 0f;
                // Refreshed before LayoutModifiers so the new layout uses current sprites, and the
                // throttle is bypassed for it.
                RefreshModifiers(Target);
            }
            LayoutModifiers();

            bool showName = HPConfig.EnableBossName.Value;
            _name.gameObject.SetActive(showName);
            if (showName)
            {
                TextFx.ApplyText(_name, HPConfig.BossNameText);
                _name.text = DisplayName();
                TextFx.PlaceAt(_name, Placer.Place(HPConfig.BossNamePlace, 0f, 0f, w, h, 0f),
                    HPConfig.BossNameText.FontSize.Value, TextBox);
            }
            TextFx.ApplyGlow(_nameHalo, HPConfig.BossNameText, showName);

            bool showHp = HPConfig.EnableBossHealthText.Value;
            _hp.gameObject.SetActive(showHp);
            if (showHp)
            {
                TextFx.ApplyText(_hp, HPConfig.BossHealthText);
                TextFx.PlaceAt(_hp, Placer.Place(HPConfig.BossHealthTextPlace, 0f, 0f, w, h, 0f),
                    HPConfig.BossHealthText.FontSize.Value, TextBox);
                _lastCur = _lastMax = int.MinValue;    // re-type the line at the new size
            }
            TextFx.ApplyGlow(_hpHalo, HPConfig.BossHealthText, showHp);

            // The name always draws over the other pieces.
            _name.rectTransform.SetAsLastSibling();
        }
    }
}
