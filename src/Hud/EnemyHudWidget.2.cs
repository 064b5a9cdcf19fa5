/*
 * Builds and drives a per-enemy overlay on a UI canvas. A root rect is positioned each frame. Its
 * content child holds the health, stagger and ailment bars, the health, name and level text, the
 * stars, and the weakness and modifier icons, while the alert and aware glyphs are parented
 * directly to the root. Bind or BindPreview resets per-target state and shows the root, and Tick
 * then runs every frame: it re-runs ApplyLayout whenever the cached layout version differs from
 * HPConfig.Version, then feeds live health, stagger and indicator state into the views. Costly
 * reads (identity, damage modifiers, modifier masks) are throttled by per-field timers, and icon
 * rows are rebuilt only when a signature, dirty flag or layout version changes. Geometry computed
 * during layout (name box, name base line, indicator positions, modifier anchor) is cached in
 * fields and reused by per-frame placement.
 */
using HPBarheim.Compat;
using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static HPBarheim.Config.HPConfig;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Health bar, name, level, stars, indicators and icons for one enemy.
    /// <para>
    /// When the full content is off, the widget stays active and only <c>_content</c>
    /// (bar + text + icons) is hidden; the alert/aware indicators live on the root.
    /// </para>
    /// </summary>
    internal sealed class EnemyHudWidget
    {
        /// <summary>
        /// Star images created up front. When the level-derived star count exceeds the cap,
        /// LayoutStars shows a single star plus a count text instead.
        /// </summary>
        private const int MaxStarSlots = 8;
        /// <summary>
        /// Upper bound on weakness icons. CollectWeaknessIcons stops picking once it reaches this
        /// count.
        /// </summary>
        private const int MaxWeaknessIcons = 4;

        /// <summary>
        /// Anchored at the parent's bottom-left corner with a bottom-centre pivot, so the
        /// anchoredPosition that Tick writes is a canvas position.
        /// </summary>
        private readonly RectTransform _root;
        private readonly RectTransform _content;       // bar + text + stars: hidden when not shown in full
        private readonly TextMeshProUGUI _name, _hpText, _levelText, _starCountText, _alertText,
            _awareText, _modMoreText;
        /// <summary>
        /// The three bar views all live under _content, so hiding the content hides them together.
        /// </summary>
        private readonly HealthBarView _bar;
        private readonly StaggerBarView _stagger;
        private readonly AilmentBarsView _ailments;
        /// <summary>
        /// One halo per text. It must be kept in step through Show, SyncPosition, SyncText and
        /// ApplyGlow whenever its text moves, changes or toggles.
        /// </summary>
        private readonly TextHalo _nameHalo, _hpHalo, _levelHalo, _starCountHalo, _modMoreHalo,
            _alertHalo, _awareHalo;

        /// <summary>
        /// Starts at 1, which LayoutStars turns into zero stars (stars are level minus one).
        /// </summary>
        private int _level = 1;
        private int _weakIconCount;
        private float _nextWeakRead;
        /// <summary>
        /// int.MinValue marks "never applied", so the next UpdateWeaknessIcons call rebuilds the
        /// icons.
        /// </summary>
        private int _weakAppliedSig = int.MinValue;
        /// <summary>
        /// Config version at which the weakness icons were last rebuilt. -1 marks "not yet
        /// applied".
        /// </summary>
        private int _weakAppliedLayout = -1;
        /// <summary>
        /// Last debug line written. An identical line is not logged again, so a steady target logs
        /// once.
        /// </summary>
        private string _lastWeakLog;
        /// <summary>
        /// Seconds between damage-modifier re-reads for one enemy.
        /// </summary>
        private const float WeakReadInterval = 0.5f;

        private readonly Image[] _stars = new Image[MaxStarSlots],
            _starOutlines = new Image[MaxStarSlots];
        private readonly RectTransform[] _starRects = new RectTransform[MaxStarSlots],
            _starOutlineRects = new RectTransform[MaxStarSlots];

        private readonly Image[] _weakIcons = new Image[MaxWeaknessIcons],
            _weakOverlays = new Image[MaxWeaknessIcons];
        private readonly Outline[] _weakOutlines = new Outline[MaxWeaknessIcons];
        private readonly Image[] _weakEdges = new Image[MaxWeaknessIcons];
        private readonly RectTransform[] _weakEdgeRects = new RectTransform[MaxWeaknessIcons],
            _weakIconRects = new RectTransform[MaxWeaknessIcons],
            _weakOverlayRects = new RectTransform[MaxWeaknessIcons];
        /// <summary>
        /// Parallel buffers filled by CollectWeaknessIcons or PreviewSample.Weakness. Entry i holds
        /// an icon type and whether it is immune (otherwise weak). Only the first _weakIconCount
        /// entries are meaningful.
        /// </summary>
        private readonly DamageIconSprite.IconType[] _weakIconTypesBuf =
            new DamageIconSprite.IconType[MaxWeaknessIcons];
        private readonly bool[] _weakIconImmuneBuf = new bool[MaxWeaknessIcons];

        private const int MaxModifierIcons = 8;
        /// <summary>
        /// PathOfValheimanModifiers masks are polled every 0.25 s. StarLevelSystemSupport modifiers
        /// are polled every second (SlsReadInterval).
        /// </summary>
        private const float ModifierReadInterval = 0.25f;
        private const float SlsReadInterval = 1f;

        /// <summary>
        /// Modifier icon slots, each paired by index with an edge image, its Outline and its rects.
        /// </summary>
        private readonly Image[] _modIcons = new Image[MaxModifierIcons];

        private readonly Outline[] _modOutlines = new Outline[MaxModifierIcons];

        private readonly Image[] _modEdges = new Image[MaxModifierIcons];
        private readonly RectTransform[] _modEdgeRects = new RectTransform[MaxModifierIcons];

        private readonly RectTransform[] _modRects = new RectTransform[MaxModifierIcons];

        /// <summary>
        /// Merged draw list: PathOfValheimanModifiers sprites first, then StarLevelSystemSupport
        /// sprites, up to MaxModifierIcons. _modCount says how many entries are filled.
        /// </summary>
        private readonly Sprite[] _modSprites = new Sprite[MaxModifierIcons];

        /// <summary>
        /// Per-source sprite caches. Each is re-resolved only when its source's mask (or icon set)
        /// changes.
        /// </summary>
        private readonly Sprite[] _povSprites = new Sprite[MaxModifierIcons];

        private readonly Sprite[] _slsSprites = new Sprite[MaxModifierIcons];

        /// <summary>
        /// Count is the number of sprites resolved into a cache. Total is the number of modifiers
        /// the source reports, which can be larger; the gap ends up in the "+N" text.
        /// </summary>
        private int _povCount, _povTotal, _slsCount, _slsTotal;

        /// <summary>
        /// Icon set seen at the last resolve. A different set re-resolves the sprites even when the
        /// mask is unchanged.
        /// </summary>
        private int _povSet = -1;

        /// <summary>
        /// -1 means "no data". A source that switches off is reset to -1, which triggers one merge
        /// that drops its icons and then stays idle.
        /// </summary>
        private int _povMask = -1;

        private long _slsMask = -1L;

        private int _modCount, _modTotal;
        /// <summary>
        /// Together with _modAppliedCount and _modAppliedLayout, this forms the skip test at the
        /// top of UpdateModifierIcons.
        /// </summary>
        private bool _modDirty = true;
        private int _modAppliedCount = -1;
        private int _modAppliedLayout = -1;
        private float _nextModRead, _nextSlsRead;

        /// <summary>
        /// In preview, the config version at which preview modifier sprites were last loaded.
        /// BindPreview sets it to -1 to force a load.
        /// </summary>
        private int _previewModCount = -1;

        /// <summary>
        /// The display name from IdentityName, compared in Tick to spot renames.
        /// </summary>
        private string _rawName = "";
        /// <summary>
        /// Object name with "(Clone)" removed, passed to the CLLC display-name lookup.
        /// </summary>
        private string _prefab = "";
        private float _nameLineH;

        /// <summary>
        /// Name y before any rise, captured in ApplyLayoutCore right after the name is placed.
        /// </summary>
        private float _nameBaseY;

        /// <summary>
        /// Upward shift of the name that makes room for modifier icons placed below it. It equals
        /// band + 2 when active, otherwise 0.
        /// </summary>
        private float _nameRise;

        /// <summary>
        /// Anchor for modifier icons placed on the name: the row centre x and the icon-centre y,
        /// from ApplyLayoutCore.
        /// </summary>
        private float _modBaseX;

        private float _modBaseY;
        /// <summary>
        /// Name text box in content coordinates, measured without the rise. When _nameBoxOn is
        /// false (name off or zero width), KeepOffName does nothing and UpdateModifierIcons turns
        /// Above/Left/Right into Below.
        /// </summary>
        private float _nameBoxL, _nameBoxR, _nameBoxB, _nameBoxT;
        private bool _nameBoxOn;

        /// <summary>
        /// Centre y of the single name line. Left and Right modifier placement uses it as the row's
        /// y.
        /// </summary>
        private float _nameLineY;
        /// <summary>
        /// Extra lift for indicators placed above the name when modifier icons also sit above it:
        /// band plus distance, else 0.
        /// </summary>
        private float _modAboveRise;
        private bool _alertAbove, _awareAbove;

        private BaseAI _ai;
        private bool _preview;
        /// <summary>
        /// Reusable CllcInfo for preview. Effect and infusion are copied into it from
        /// PreviewSample, so colours follow edit-mode changes without a real character.
        /// </summary>
        private readonly CllcInfo _previewCllc = new CllcInfo();
        /// <summary>
        /// Live CLLC data. It is null while support is inactive or For has not yet returned data;
        /// Tick keeps polling until it does.
        /// </summary>
        private CllcInfo _cllc;

        private const float IdentityReadInterval = 0.5f;

        /// <summary>
        /// Height added by wrapping the name to a second line (one line height), or 0 when the name
        /// fits.
        /// </summary>
        private float _nameExtraH;

        private float _nextIdentityRead;

        /// <summary>
        /// Last displayed values, rounded up. int.MinValue guarantees the next UpdateHealthText
        /// call rewrites the text.
        /// </summary>
        private int _lastCur = int.MinValue, _lastMax = int.MinValue;
        /// <summary>
        /// -1 forces ApplyLayout on the next Tick, because it never equals the config version
        /// there.
        /// </summary>
        private int _layoutVersion = -1;
        private bool _textDirty = true, _alertShown, _awareShown, _contentShown;
        /// <summary>
        /// Previous stagger fraction, and the time until which the bar is drawn full as a flash.
        /// </summary>
        private float _prevStagger, _staggerFlashUntil;
        /// <summary>
        /// Indicator positions for the bar-shown state, returned by PlaceIndicator during layout.
        /// </summary>
        private Vector2 _alertPosFull, _awarePosFull;
        private bool _alertOnName, _awareOnName;

        /// <summary>
        /// Fixed rect size handed to TextFx.PlaceAt for the name, health and level texts.
        /// </summary>
        private static readonly Vector2 TextBox = new Vector2(400, 40);

        /// <summary>
        /// Scratch flags shared by every instance, so each CollectWeaknessIcons call overwrites
        /// them. Indexes follow IconPriority.
        /// </summary>
        private static readonly bool[] _selWeak = new bool[DamageIconSprite.NumIcons];
        private static readonly bool[] _selImmune = new bool[DamageIconSprite.NumIcons];
        private static readonly bool[] _selPicked = new bool[DamageIconSprite.NumIcons];

        /// <summary>
        /// Order in which damage types are considered. When more than MaxWeaknessIcons qualify,
        /// earlier entries win, and output order follows this list.
        /// </summary>
        private static readonly DamageIconSprite.IconType[] IconPriority =
        {
            DamageIconSprite.IconType.Pierce, DamageIconSprite.IconType.Slash,
            DamageIconSprite.IconType.Blunt, DamageIconSprite.IconType.Chop,
            DamageIconSprite.IconType.Spirit, DamageIconSprite.IconType.Fire,
            DamageIconSprite.IconType.Poison, DamageIconSprite.IconType.Frost,
            DamageIconSprite.IconType.Lightning, DamageIconSprite.IconType.Pickaxe,
        };

        /// <summary>
        /// Builds the whole hierarchy once. Unity UI draws later siblings on top, so creation order
        /// sets layering: bars, health text, stars, weakness and modifier icons, then level, star
        /// count, "+N" and the name last.
        /// </summary>
        public EnemyHudWidget(Transform canvasRoot, TMP_FontAsset font)
        {
            _root = UiFactory.Rect("EnemyHud", canvasRoot);
            _root.anchorMin = _root.anchorMax = Vector2.zero;
            _root.pivot = new Vector2(0.5f, 0f);
            _root.sizeDelta = Vector2.zero;

            // The root has zero size, so centre anchors place (0,0) of _content at the root's
            // pivot. Every layout offset is therefore relative to the enemy's canvas position.
            _content = UiFactory.Rect("Content", _root);
            _content.anchorMin = _content.anchorMax = new Vector2(0.5f, 0.5f);
            _content.pivot = new Vector2(0.5f, 0.5f);
            _content.sizeDelta = Vector2.zero;
            _content.anchoredPosition = Vector2.zero;

            _bar = new HealthBarView(_content);
            _stagger = new StaggerBarView(_content);
            // Ailment is the config entry reached through the static HPConfig import.
            _ailments = new AilmentBarsView(_content, Ailment);

            _hpText = UiFactory.Text("HpText", _content, font);

            for (int i = 0; i < MaxStarSlots; i++)
            {
                // The outline is created before the fill, so it sits beneath it.
                _starOutlines[i] = CreateStarImage("StarOutline" + i, out _starOutlineRects[i]);
                _stars[i] = CreateStarImage("Star" + i, out _starRects[i]);
            }

            for (int i = 0; i < MaxWeaknessIcons; i++)
            {
                // The edge is created before its icon so the rim draws behind it. The Outline
                // component added next widens the rim.
                _weakEdges[i] = CreateIconImage("WeakIconEdge" + i, out _weakEdgeRects[i]);
                _weakEdges[i].preserveAspect = true;
                _weakEdges[i].raycastTarget = false;
                _weakOutlines[i] = _weakEdges[i].gameObject.AddComponent<Outline>();
                _weakIcons[i] = CreateIconImage("WeakIcon" + i, out _weakIconRects[i]);
                _weakIcons[i].preserveAspect = true;
                // The overlay is created after its icon and sits on top; it is used only for
                // immune entries without dedicated immune art.
                _weakOverlays[i] = CreateIconImage("WeakOverlay" + i, out _weakOverlayRects[i]);
            }

            for (int i = 0; i < MaxModifierIcons; i++)
            {
                _modEdges[i] = CreateIconImage("ModifierIconEdge" + i, out _modEdgeRects[i]);
                _modEdges[i].preserveAspect = true;
                _modEdges[i].raycastTarget = false;
                _modOutlines[i] = _modEdges[i].gameObject.AddComponent<Outline>();
                _modIcons[i] = CreateIconImage("ModifierIcon" + i, out _modRects[i]);
                _modIcons[i].preserveAspect = true;
            }

            _levelText = UiFactory.Text("Level", _content, font);
            _starCountText = UiFactory.Text("StarCount", _content, font);
            _modMoreText = UiFactory.Text("ModifierMore", _content, font);
            _modMoreText.gameObject.SetActive(false);
            _name = UiFactory.Text("Name", _content, font);
            // The alert and aware glyphs hang off _root rather than _content, so they can stay
            // visible while the bar content is hidden.
            _alertText = UiFactory.Text("Alerted", _root, font);
            _awareText = UiFactory.Text("Aware", _root, font);
            _alertText.gameObject.SetActive(false);
            _awareText.gameObject.SetActive(false);

            _nameHalo = new TextHalo(_name);
            _hpHalo = new TextHalo(_hpText);
            _levelHalo = new TextHalo(_levelText);
            _starCountHalo = new TextHalo(_starCountText);
            _modMoreHalo = new TextHalo(_modMoreText);
            _alertHalo = new TextHalo(_alertText);
            _awareHalo = new TextHalo(_awareText);

            // Hidden until Bind or BindPreview.
            _root.gameObject.SetActive(false);
        }

        // One quad child of _content, anchored center, hidden until set. Used for both star fill
        // and star outline (outline is created first, so it is drawn beneath).
        private Image CreateStarImage(string name, out RectTransform rt)
        {
            Image img = UiFactory.Solid(name, _content, out rt);
            img.sprite = StarSprite.Get();
            img.type = Image.Type.Simple;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            img.gameObject.SetActive(false);
            return img;
        }

        /// <summary>
        /// Copies the icon's size and position onto the edge image and gives it the rim sprite and
        /// colour. The Outline draws in the same colour at full alpha, offset by width on both
        /// axes. The caller activates the edge; this method only deactivates it when no rim sprite
        /// exists.
        /// </summary>
        internal static void SetEdge(Image edge, RectTransform edgeRect, Outline outline,
            Sprite icon, RectTransform iconRect, float width, Color color)
        {
            // No edge variant for this icon → no rim.
            Sprite rim = IconEdge.Of(icon);
            if (rim == null)
            {
                edge.gameObject.SetActive(false);
                return;
            }
            edgeRect.sizeDelta = iconRect.sizeDelta;
            edgeRect.anchoredPosition = iconRect.anchoredPosition;
            edge.sprite = rim;
            edge.color = color;
            outline.effectDistance = new Vector2(width, width);
            outline.effectColor = new Color(color.r, color.g, color.b, 1f);
        }

        private Image CreateIconImage(string name, out RectTransform rt)
        {
            Image img = UiFactory.Solid(name, _content, out rt);
            img.type = Image.Type.Simple;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            img.gameObject.SetActive(false);
            return img;
        }

        /// <summary>
        /// Reads the target's identity and health. CLLC data is taken only if support is active
        /// now; otherwise Tick picks it up later.
        /// </summary>
        public void Bind(Character c)
        {
            _preview = false;
            _ai = c.GetBaseAI();
            _level = c.GetLevel();
            _rawName = IdentityName(c);
            // For example, "Troll(Clone)" becomes "Troll".
            _prefab = c.name.Replace("(Clone)", "");
            _cllc = CreatureLevelControlSupport.Active ? CreatureLevelControlSupport.For(c) : null;
            // Stagger this enemy's periodic reads, so a crowd spreads over the window instead of
            // all hitting the same frame.
            _nextIdentityRead = Time.time + Random.Range(0.05f, IdentityReadInterval);
            // Shared resets run last, so the bar snaps to this target's health fraction.
            BindCommon(c.GetHealth(), c.GetMaxHealth());
        }

        /// <summary>
        /// Binds to PreviewSample instead of a character. Resetting _previewModCount makes the
        /// preview modifier sprites load on first use.
        /// </summary>
        public void BindPreview()
        {
            _preview = true;
            _ai = null;
            _level = PreviewSample.Level;
            _rawName = PreviewSample.DisplayName;
            _prefab = PreviewSample.Name;
            _cllc = null;
            _previewModCount = -1;
            BindCommon(PreviewSample.Health, PreviewSample.MaxHealth);
        }

        /// <summary>
        /// Clears every cached per-target value so nothing from the previous enemy carries over. It
        /// hides content until Tick asks for it and snaps the bar without animation. Example:
        /// health 30, max 120 gives 0.25; max 0 gives 0.
        /// </summary>
        private void BindCommon(float health, float max)
        {
            _lastCur = _lastMax = int.MinValue;
            _textDirty = true;
            _prevStagger = 0f;
            _staggerFlashUntil = 0f;
            _contentShown = false;
            _content.gameObject.SetActive(false);
            _ailments.Hide();
            // -1 forces a full ApplyLayout on the next Tick.
            _layoutVersion = -1;
            _weakIconCount = 0;
            _nextWeakRead = 0f;
            // Together with _modDirty below, this makes both icon rows rebuild on the first frame
            // for the new target.
            _weakAppliedSig = int.MinValue;
            _lastWeakLog = null;
            _povMask = -1;
            _povCount = _povTotal = 0;
            _slsMask = -1L;
            _slsCount = _slsTotal = 0;
            _nameRise = 0f;
            _modCount = _modTotal = 0;
            _nextModRead = _nextSlsRead = 0f;
            _modDirty = true;
            _bar.ResetTo(max > 0f ? Mathf.Clamp01(health / max) : 0f);
            _root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Drops the AI reference and hides the root. Per-target state is reset on the next Bind.
        /// </summary>
        public void Release()
        {
            _ai = null;
            _preview = false;
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Uses activeSelf, so it reflects SetVisible, Bind and Release regardless of parent
        /// activity.
        /// </summary>
        public bool IsHidden => !_root.gameObject.activeSelf;

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[0] and c[2]
        /// span the bar's world rect.
        /// </summary>
        public string DebugState()
        {
            Vector3[] c = new Vector3[4];
            _bar.Root.GetWorldCorners(c);
            return "active " + _root.gameObject.activeInHierarchy +
                ", content " + _contentShown +
                ", position " + _root.anchoredPosition +
                ", scale " + _root.localScale +
                ", bar " + _bar.Root.gameObject.activeInHierarchy +
                " from " + c[0] + " to " + c[2];
        }

        /// <summary>
        /// Toggles only on change, avoiding a redundant SetActive call each frame.
        /// </summary>
        public void SetVisible(bool v)
        {
            if (_root.gameObject.activeSelf != v) _root.gameObject.SetActive(v);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
        }

        /// <param name="extraScale">Per-widget multiplier on top of the HUD scale.</param>
        public void Tick(Character c, Vector2 canvasPos, HudState state, float dt, bool full,
            float extraScale = 1f)
        {
            if (!_preview)
            {
                float now = Time.time;
                // Periodic refresh of the identity-derived bits (level + display name) so a
                // level/name change shows live, without per-frame cost.
                if (now >= _nextIdentityRead)
                {
                    _nextIdentityRead = now + IdentityReadInterval;
                    int lv = c.GetLevel();
                    string nm = IdentityName(c);
                    // Any change sets the layout version to -1, so star count, star visibility and
                    // name text are rebuilt below in the same Tick.
                    if (lv != _level || nm != _rawName)
                    {
                        _level = lv;
                        _rawName = nm;
                        _layoutVersion = -1;     // re-apply: star count / star visibility / name text
                    }
                }
                // CLLC: pick up late data and infusion/effect changes by polling. Either change
                // affects star colour / name / elemental weakness → reapply layout + re-read weakness.
                if (CreatureLevelControlSupport.Active)
                {
                    // If For still returns null, _cllc stays null and the lookup is retried on the
                    // next Tick.
                    if (_cllc == null)
                    {
                        _cllc = CreatureLevelControlSupport.For(c);
                        _layoutVersion = -1;
                    }
                    else if (CreatureLevelControlSupport.Refresh(_cllc, c))
                    {
                        _layoutVersion = -1;
                        _weakAppliedSig = int.MinValue;     // force a weakness data re-read
                        _nextWeakRead = 0f;
                    }
                }
                else if (_cllc != null)
                {
                    _cllc = null;
                    _layoutVersion = -1;
                    _nextWeakRead = 0f;
                }
            }
            // Runs when the config version changed or a -1 was set above or by BindCommon.
            if (_layoutVersion != HPBarheim.Config.HPConfig.Version)
            {
                // Preview re-reads the sample identity, so settings edits that change it show
                // immediately.
                if (_preview)
                {
                    _level = PreviewSample.Level;
                    _rawName = PreviewSample.DisplayName;
                    _prefab = PreviewSample.Name;
                }
                ApplyLayout();
            }

            // For example, HudScale 1.2 with extraScale 0.5 gives a uniform scale of 0.6.
            _root.localScale = Vector3.one * (HudScale.Value * extraScale);
            _root.anchoredPosition = canvasPos + new Vector2(HudOffsetX.Value, HudOffsetY.Value);

            // Acts only on a transition. Turning content on goes through ResetContent, so the bar
            // does not animate from a stale value.
            if (full != _contentShown)
            {
                _contentShown = full;
                _content.gameObject.SetActive(full);
                if (full) ResetContent(c);   // snap instantly to the enemy's current state
            }
            if (full)
            {
                float max = _preview ? PreviewSample.MaxHealth : c.GetMaxHealth();
                float cur = _preview ? PreviewSample.Health : c.GetHealth();
                if (EnableHealthBar.Value)
                {
                    _bar.SetMaxHealth(max);
                    // The fraction is clamped. For example, cur 150 and max 100 gives 1; max 0
                    // gives 0.
                    _bar.Tick(max > 0 ? Mathf.Clamp01(cur / max) : 0f, state, dt);
                }
                // The text object was already hidden in ApplyLayoutCore when this is off; skipping
                // the call avoids formatting it.
                if (EnableHealthText.Value) UpdateHealthText(cur, max);
                UpdateStagger(c);
                _ailments.Tick(c, dt, _preview);
            }
            else
            {
                // Ailment bars are hidden whenever content is not shown.
                _ailments.Hide();
            }
            // Runs even when content is hidden, because the glyphs live on the root.
            UpdateIndicators(c);
        }

        /// <summary>
        /// Called when content becomes visible. It snaps the bar, forces a text rewrite, clears
        /// stagger and flash state, and zeroes the weakness and modifier timers so both are read
        /// this frame.
        /// </summary>
        private void ResetContent(Character c)
        {
            float max = _preview ? PreviewSample.MaxHealth : c.GetMaxHealth();
            float cur = _preview ? PreviewSample.Health : c.GetHealth();
            _bar.ResetTo(max > 0 ? Mathf.Clamp01(cur / max) : 0f);
            _lastCur = _lastMax = int.MinValue;
            _textDirty = true;
            _prevStagger = 0f;
            _staggerFlashUntil = 0f;
            _nextWeakRead = 0f;
            _nextModRead = 0f;
        }

        /// <summary>
        /// Decides alert and aware visibility and placement, then drives the weakness and modifier
        /// rows. For a live AI, aware is probed only when not alerted, so a live enemy never
        /// reports both. Preview can show both.
        /// </summary>
        private void UpdateIndicators(Character c)
        {
            bool alerted = false, aware = false;
            if (_preview)
            {
                alerted = PreviewSample.Alerted;
                aware = PreviewSample.Aware && EnableAwareIndicator.Value;
            }
            else if (_ai != null)
            {
                alerted = _ai.IsAlerted();
                if (!alerted && EnableAwareIndicator.Value && AwarenessProbe.Available)
                    aware = AwarenessProbe.IsAware(_ai);
            }

            // The hide-with-health-bar options suppress a glyph only while content is shown.
            bool wantAlert = alerted && EnableAlertedIndicator.Value &&
                (!_contentShown || !AlertedHideWithHealthBar.Value);
            bool wantAware = aware && EnableAwareIndicator.Value &&
                (!_contentShown || !AwareHideWithHealthBar.Value);

            // With the bar shown: the placed position (plus the name rise when on the name);
            // otherwise the hidden-bar offset.
            if (wantAlert)
                _alertText.rectTransform.anchoredPosition = _contentShown
                    ? _alertPosFull + new Vector2(0f,
                        _alertOnName ? _nameRise + (_alertAbove ? _modAboveRise : 0f) : 0f)
                    : new Vector2(AlertedHiddenOffsetX.Value, AlertedHiddenOffsetY.Value);
            // Same rule as the alert glyph, using the aware settings.
            if (wantAware)
                _awareText.rectTransform.anchoredPosition = _contentShown
                    ? _awarePosFull + new Vector2(0f,
                        _awareOnName ? _nameRise + (_awareAbove ? _modAboveRise : 0f) : 0f)
                    : new Vector2(AwareHiddenOffsetX.Value, AwareHiddenOffsetY.Value);

            // SetActive and the halo toggle run only on change.
            if (wantAlert != _alertShown)
            {
                _alertShown = wantAlert;
                _alertText.gameObject.SetActive(wantAlert);
                _alertHalo.Show(wantAlert);
            }

            if (wantAware != _awareShown)
            {
                _awareShown = wantAware;
                _awareText.gameObject.SetActive(wantAware);
                _awareHalo.Show(wantAware);
            }

            // Pulse changes localScale each frame; the halo position is synced afterwards.
            if (wantAlert)
            {
                if (AlertedPulse.Value) Pulse(_alertText);
                _alertHalo.SyncPosition();
            }

            if (wantAware)
            {
                if (AwarePulse.Value) Pulse(_awareText);
                _awareHalo.SyncPosition();
            }

            // Weakness icons — shown only with the bar, read from the target's damage
            // modifiers (CLLC-aware).
            bool wantWeak = _contentShown && EnableWeaknessIcons.Value;
            if (wantWeak)
            {
                if (_preview)
                    _weakIconCount = PreviewSample.Weakness(_weakIconTypesBuf, _weakIconImmuneBuf);
                else
                    RefreshWeaknessData(c);
            }
            // Zero hides every weakness icon. It still passes the signature check, so hiding costs
            // one rebuild, not one per frame.
            UpdateWeaknessIcons(wantWeak ? _weakIconCount : 0);

            // Modifier icons need shown content and at least one active source (in preview, the
            // sample flag).
            bool wantMods = _contentShown && (_preview
                ? PreviewSample.EnemyHasModifierIcons
                : PathOfValheimanModifiers.Active || StarLevelSystemSupport.IconsOn);
            if (wantMods)
            {
                if (_preview) RefreshPreviewModifiers();
                else RefreshModifiers(c);
            }
            // Passes the reported total, not the sprite count. UpdateModifierIcons caps it by
            // _modCount and turns the remainder into "+N".
            UpdateModifierIcons(wantMods ? _modTotal : 0);
        }

        /// <summary>
        /// Scale swings between 0.85 and 1.15 at 9 rad/s, a period of about 0.7 s. Because
        /// unscaledTime is used, it keeps pulsing when timeScale is 0. PlaceIndicator resets the
        /// scale to 1.
        /// </summary>
        private static void Pulse(TextMeshProUGUI t)
        {
            float k = 1f + 0.15f * Mathf.Sin(Time.unscaledTime * 9f);
            t.rectTransform.localScale = new Vector3(k, k, 1f);
        }
        /// <summary>
        /// Polls each modifier source on its own timer and merges the two caches into _modSprites
        /// only when one of them changed, marking the row dirty.
        /// </summary>
        private void RefreshModifiers(Character c)
        {
            float now = Time.time;
            bool changed = false;

            if (PathOfValheimanModifiers.Active)
            {
                if (now >= _nextModRead)
                {
                    _nextModRead = now + ModifierReadInterval;
                    int mask = PathOfValheimanModifiers.ReadMask(c);
                    // Sprites missing last time: resolve again.
                    bool lacking = _povCount > 0 && _povSprites[0] == null;
                    int set = PathOfValheimanModifiers.IconSet;
                    // Only re-resolve sprites when the mask OR the icon set changed (or sprites
                    // were missing) — otherwise cached arrays are still valid.
                    if (mask != _povMask || lacking || set != _povSet)
                    {
                        _povMask = mask;
                        _povSet = set;
                        _povCount = PathOfValheimanModifiers.Sprites(mask, _povSprites, out _povTotal);
                        changed = true;
                    }
                }
            }
            else if (_povMask != -1)
            {
                // Source switched off: cleared once. The -1 sentinel keeps this branch from firing
                // again.
                _povMask = -1; _povCount = _povTotal = 0; changed = true;
            }

            if (StarLevelSystemSupport.IconsOn)
            {
                if (now >= _nextSlsRead)
                {
                    _nextSlsRead = now + SlsReadInterval;
                    int n = StarLevelSystemSupport.ReadModifiers(c, out long mask);
                    // The reported count is compared too, so a changed total with the same mask
                    // still refreshes the "+N" figure.
                    if (mask != _slsMask || n != _slsTotal)
                    {
                        _slsMask = mask; _slsTotal = n;
                        _slsCount = StarLevelSystemSupport.Sprites(mask, _slsSprites);
                        changed = true;
                    }
                }
            }
            else if (_slsMask != -1L)
            {
                _slsMask = -1L; _slsCount = _slsTotal = 0; changed = true;
            }

            if (!changed) return;

            // Merge POV (first), then SLS (fill up to the display budget).
            int n2 = 0;
            // Example: 3 POV sprites and 7 SLS sprites fill 3 + 5 = 8 slots. With totals 3 and 7,
            // _modTotal is 10 and a cap of 8 later shows "+2".
            for (int i = 0; i < _povCount && n2 < MaxModifierIcons; i++) _modSprites[n2++] = _povSprites[i];
            for (int i = 0; i < _slsCount && n2 < MaxModifierIcons; i++) _modSprites[n2++] = _slsSprites[i];
            _modCount = n2;
            _modTotal = _povTotal + _slsTotal;
            _modDirty = true;
        }

        /// <summary>
        /// Passes the hover name (null becomes "") through StarLevelSystemSupport.DisplayName. Tick
        /// compares the result against _rawName to detect renames.
        /// </summary>
        private static string IdentityName(Character c)
        {
            return StarLevelSystemSupport.DisplayName(c, c.GetHoverName() ?? "");
        }

        /// <summary>
        /// Preview sprites reload once per config version, or again when the first sprite came back
        /// null.
        /// </summary>
        private void RefreshPreviewModifiers()
        {
            bool lacking = _modCount > 0 && _modSprites[0] == null;   // sprites missing last time
            int layout = HPBarheim.Config.HPConfig.Version;
            if (layout == _previewModCount && !lacking) return;
            _previewModCount = layout;      // refresh on settings changes
            _modCount = PreviewSample.EnemyModifierSprites(_modSprites, out _modTotal);
            _modDirty = true;
        }

        /// <summary>
        /// Lays out the modifier row only when dirty, when the total changed, or when the config
        /// version changed. It handles cap and "+N", name-relative sides, the vertical stack and
        /// bar-relative placement, and updates the name rise and above-name lift used by the
        /// indicators.
        /// </summary>
        private void UpdateModifierIcons(int total)
        {
            // Skip identical frames: nothing dirty, same total and same layout version.
            if (!_modDirty && total == _modAppliedCount
                && _modAppliedLayout == HPBarheim.Config.HPConfig.Version) return;
            _modDirty = false;
            _modAppliedCount = total;
            _modAppliedLayout = HPBarheim.Config.HPConfig.Version;

            // The cap is the smaller of the user setting and the slot count; "+N" counts
            // everything not drawn, past the cap or past the sprites actually resolved. Example:
            // total 11, cap 8 gives 8 icons and "+3".
            int cap = Mathf.Min(HPBarheim.Config.HPConfig.ModifierIconMax.Value, MaxModifierIcons);
            int shown = Mathf.Min(Mathf.Min(total, _modCount), cap);
            int extra = total - shown;
            string moreText = extra > 0 ? FormatModifierMore(extra) : "";
            bool moreOn = moreText.Length > 0;

            IconLook look = HPBarheim.Config.HPConfig.ModifierIcons;
            float size = look.Size.Value;
            float gap = look.Spacing.Value;
            // The side is read only when placed on the name and a NameSide setting exists;
            // otherwise InPlace.
            bool onName = HPBarheim.Config.HPConfig.ModifierPlace.OnName;
            NameSide side = (onName && HPBarheim.Config.HPConfig.ModifierPlace.NameSide != null)
                ? HPBarheim.Config.HPConfig.ModifierPlace.NameSide.Value : NameSide.InPlace;
            // Without a measured name box, Above, Left and Right cannot be computed, so they all
            // fall back to Below.
            if (onName && side != NameSide.InPlace && !_nameBoxOn) side = NameSide.Below;
            bool any = shown > 0 || moreOn;
            // Band height is the taller of icon size and "+N" font size. For example, size 20 and
            // font 14 gives 20; with no icons and no "+N" it is 0.
            float band = Mathf.Max(shown > 0 ? size : 0f,
                moreOn ? HPBarheim.Config.HPConfig.ModifierMoreText.FontSize.Value : 0f);
            float dist = HPBarheim.Config.HPConfig.ModifierPlace.Distance.Value;
            // Below lifts the name by band + 2 (22 for a band of 20) so the icons take the space
            // under it. ApplyNameRise runs only when the value changes.
            float rise = onName && side == NameSide.Below && any ? band + 2f : 0f;
            if (rise != _nameRise) { _nameRise = rise; ApplyNameRise(); }
            // Indicators placed above the name are lifted by this amount in UpdateIndicators,
            // clearing icons placed above it.
            _modAboveRise = onName && side == NameSide.Above && any ? band + dist : 0f;

            _modMoreText.gameObject.SetActive(moreOn);
            // The "+N" text sits 3 units further from the icons than icons sit from each other.
            float moreW = 0f, moreH = 0f, gapW = gap + 3f;
            if (moreOn)
            {
                TextFx.ApplyText(_modMoreText, HPBarheim.Config.HPConfig.ModifierMoreText);
                _modMoreText.text = moreText;
                moreW = _modMoreText.preferredWidth;
                moreH = HPBarheim.Config.HPConfig.ModifierMoreText.FontSize.Value;
            }

            // Example: 3 icons of size 20 with gap 4 give 60 + 8 = 68. With a "+N" of width 18 and
            // gapW 7, totalW is 68 + 7 + 18 = 93.
            float rowW = shown > 0 ? shown * size + (shown - 1) * gap : 0f;
            float totalW = rowW + (moreOn ? (shown > 0 ? gapW : 0f) + moreW : 0f);

            // Vertical stacking applies only to bar-relative placement. Name-relative placement is
            // always a row.
            if (!onName && HPBarheim.Config.HPConfig.ModifierIconOrientation.Value == BarOrientation.Vertical)
            {
                // Vertical stack: icons first (top → bottom), optional '+N' beneath.
                float totalH = rowW + (moreOn ? (shown > 0 ? gapW : 0f) + moreH : 0f);
                float placeW = Mathf.Max(shown > 0 ? size : 0f, moreW);
                Spot mvp = Placer.Place(HPBarheim.Config.HPConfig.ModifierPlace, HPBarheim.Config.HPConfig.BarOffsetX.Value,
                    HPBarheim.Config.HPConfig.BarOffsetY.Value, HPBarheim.Config.HPConfig.BarWidth.Value, HPBarheim.Config.HPConfig.BarHeight.Value);
                float x0 = mvp.CenterX(placeW);
                // The top edge comes from the pivot. For example, Y 50, pivot 0.5 and totalH 68
                // give a top of 84.
                float iconTop = mvp.Y + (1f - mvp.PivotY) * totalH;          // block's top edge
                LayoutModifierSlots(shown, size, gap, look, x0, iconTop, true);

                if (moreOn)
                {
                    RectTransform drv = _modMoreText.rectTransform;
                    drv.anchorMin = drv.anchorMax = new Vector2(0.5f, 0.5f);
                    drv.pivot = new Vector2(0.5f, 0.5f);
                    drv.sizeDelta = new Vector2(200f, 40f);
                    _modMoreText.alignment = TextAlignmentOptions.Midline;
                    // The "+N" centre sits half its font size below the last icon plus the extra
                    // gap.
                    drv.anchoredPosition = new Vector2(x0, iconTop - rowW - (shown > 0 ? gapW : 0f) - moreH * 0.5f);
                }
                TextFx.ApplyGlow(_modMoreHalo, HPBarheim.Config.HPConfig.ModifierMoreText, moreOn);
                // The vertical stack is done; the row layout below is skipped.
                return;
            }

            float mx, my;
            if (onName)
            {
                float offX = HPBarheim.Config.HPConfig.ModifierPlace.OffsetX.Value;
                float offY = HPBarheim.Config.HPConfig.ModifierPlace.OffsetY.Value;
                switch (side)
                {
                    case NameSide.Above:
                        // Above: centred on the name span, with the band's bottom distance units
                        // above the name box's top.
                        mx = _modBaseX + offX - totalW * 0.5f;
                        my = _nameBoxT + dist + band * 0.5f + offY;
                        break;
                    case NameSide.Left:
                        // Left: the row's right edge ends distance units left of the name box.
                        mx = _nameBoxL - dist - totalW + offX;
                        my = _nameLineY + offY;
                        break;
                    case NameSide.Right:
                        mx = _nameBoxR + dist + offX;
                        my = _nameLineY + offY;
                        break;
                    default:     // Below or InPlace
                        mx = _modBaseX + offX - totalW * 0.5f;
                        my = _modBaseY + offY;
                        break;
                }
            }
            else
            {
                Spot mp = Placer.Place(HPBarheim.Config.HPConfig.ModifierPlace, HPBarheim.Config.HPConfig.BarOffsetX.Value,
                    HPBarheim.Config.HPConfig.BarOffsetY.Value, HPBarheim.Config.HPConfig.BarWidth.Value, HPBarheim.Config.HPConfig.BarHeight.Value);
                // Left edge derived from the pivot. With pivot 0.5 the row is centred on the
                // spot's x.
                mx = mp.X - mp.PivotX * totalW;
                my = mp.CenterY(size);
                // If the row overlaps the measured name box, KeepOffName moves it to just above or
                // below the box.
                my = KeepOffName(mx, totalW, my, Mathf.Max(shown > 0 ? size : 0f,
                    moreOn ? HPBarheim.Config.HPConfig.ModifierMoreText.FontSize.Value : 0f));
            }
            // The first icon's centre is half an icon right of the row's left edge.
            LayoutModifierSlots(shown, size, gap, look, mx + size * 0.5f, my, false);

            if (moreOn)
            {
                RectTransform drow = _modMoreText.rectTransform;
                drow.anchorMin = drow.anchorMax = new Vector2(0.5f, 0.5f);
                drow.pivot = new Vector2(0f, 0.5f);
                drow.sizeDelta = new Vector2(200f, 40f);
                _modMoreText.alignment = TextAlignmentOptions.MidlineLeft;
                // The "+N" text is left-pivoted, starting one gapW after the last icon.
                drow.anchoredPosition = new Vector2(mx + rowW + (shown > 0 ? gapW : 0f), my);
            }
            TextFx.ApplyGlow(_modMoreHalo, HPBarheim.Config.HPConfig.ModifierMoreText, moreOn);
        }

        /// <summary>
        /// First stores a box from the given centre and size. It then tries the exact TextMeshPro
        /// text bounds, offset by the name's anchored position with the rise removed. When the mesh
        /// reports empty bounds, the rectangle estimate stays.
        /// </summary>
        private void MeasureNameBox(bool nameOn, float cx, float w, float cy, float h)
        {
            _nameBoxOn = nameOn && w > 0f;
            if (!_nameBoxOn) return;
            _nameBoxL = cx - w * 0.5f;
            _nameBoxR = cx + w * 0.5f;
            _nameBoxB = cy - h * 0.5f;
            _nameBoxT = cy + h * 0.5f;
            try
            {
                _name.ForceMeshUpdate(true);
                Bounds tb = _name.textBounds;
                if (tb.size.x <= 0f || tb.size.y <= 0f) return;
                Vector2 ap = _name.rectTransform.anchoredPosition;
                ap.y -= _nameRise;              // measure at the base line, without the rise
                _nameBoxL = ap.x + tb.min.x;
                _nameBoxR = ap.x + tb.max.x;
                _nameBoxB = ap.y + tb.min.y;
                _nameBoxT = ap.y + tb.max.y;
            }
            catch (System.Exception) { /* geometry unknown this frame → keep the rect fallback */ }
        }

        /// <summary>
        /// Touching edges count as clear. On overlap, the band moves to the side of the box its
        /// centre is on, 2 units clear. Example: box from 10 to 30, y 22 and height 20 give 12 to
        /// 32, which overlaps; 22 is at or above the midpoint 20, so the result is 30 + 2 + 10 =
        /// 42.
        /// </summary>
        private float KeepOffName(float left, float width, float y, float height)
        {
            if (!_nameBoxOn || width <= 0f || height <= 0f) return y;    // nothing to clear
            float bb = y - height * 0.5f, bt = y + height * 0.5f;
            bool clear = left + width <= _nameBoxL || left >= _nameBoxR
                || bt <= _nameBoxB || bb >= _nameBoxT;
            if (clear) return y;
            return y >= (_nameBoxB + _nameBoxT) * 0.5f
                ? _nameBoxT + 2f + height * 0.5f            // band above
                : _nameBoxB - 2f - height * 0.5f;           // band below
        }

        /// <summary>
        /// In column mode, x is the column centre and y its top edge, with icons descending: top
        /// 84, size 20 and spacing 4 give centres 74, 50, 26. In row mode, x is the first centre
        /// and y the row centre. Slots past shown are hidden.
        /// </summary>
        private void LayoutModifierSlots(int shown, float size, float spacing,
            IconLook look, float x, float y, bool column)
        {
            float o = look.OutlinePx;
            Color oc = look.OutlineColor.Value;
            // A rim is drawn only with a positive outline width and a visible outline colour.
            bool edged = o > 0f && oc.a > 0f;
            for (int i = 0; i < MaxModifierIcons; i++)
            {
                bool on = i < shown;
                _modIcons[i].gameObject.SetActive(on);
                _modEdges[i].gameObject.SetActive(on && edged);
                if (!on) continue;
                _modRects[i].sizeDelta = new Vector2(size, size);
                _modRects[i].anchoredPosition = column
                    ? new Vector2(x, y - size * 0.5f - i * (size + spacing))
                    : new Vector2(x + i * (size + spacing), y);
                _modIcons[i].sprite = _modSprites[i];
                _modIcons[i].color = Color.white;     // art sprites only — never tinted
                if (edged)
                    SetEdge(_modEdges[i], _modEdgeRects[i], _modOutlines[i], _modSprites[i],
                        _modRects[i], o, oc);
            }
        }

        /// <summary>
        /// Only y changes: base plus rise. The halo follows the new position.
        /// </summary>
        private void ApplyNameRise()
        {
            RectTransform r = _name.rectTransform;
            r.anchoredPosition = new Vector2(r.anchoredPosition.x, _nameBaseY + _nameRise);
            _nameHalo.SyncPosition();
        }

        /// <summary>
        /// Applies the user format with the count as {0}. A malformed format string falls back to
        /// "+N".
        /// </summary>
        private static string FormatModifierMore(int extra)
        {
            try { return string.Format(HPBarheim.Config.HPConfig.ModifierIconMoreFormat.Value, extra); }
            catch (System.FormatException) { return "+" + extra; }
        }

        /// <summary>
        /// Throttled to every 0.5 s. When the probe fails, the previous icons stay. The order
        /// matters: base modifiers, then CLLC infusion if enabled, then StarLevelSystemSupport on
        /// top, and only then icon selection.
        /// </summary>
        private void RefreshWeaknessData(Character c)
        {
            float now = Time.time;
            if (now < _nextWeakRead) return;
            _nextWeakRead = now + WeakReadInterval;
            if (!DamageModifierProbe.TryGet(c, out HitData.DamageModifiers m)) return;

            // CLLC infusion adjusts the elemental modifiers (display data only).
            if (_cllc != null && _cllc.Infusion != InfusionEffect.None &&
                CllcInfusionWeakness.Value)
                CreatureLevelControlSupport.ApplyInfusion(ref m, _cllc.Infusion);

            // Star Level System modifiers on top.
            HPBarheim.Compat.StarLevelSystemSupport.Apply(c, ref m);

            _weakIconCount = CollectWeaknessIcons(m, _weakIconTypesBuf, _weakIconImmuneBuf);
            // Logs only while debug logging is on, and LogWeaknessDebug drops repeated lines.
            if (DebugLogging.Value) LogWeaknessDebug(c, m);
        }

        /// <summary>
        /// Builds one line with every damage modifier and writes it only when it differs from the
        /// last line written for this widget.
        /// </summary>
        private void LogWeaknessDebug(Character c, HitData.DamageModifiers m)
        {
            string sig = string.Format(
                "[weakness-icons] {0}: blunt={1} slash={2} pierce={3} chop={4} pickaxe={5} " +
                "fire={6} frost={7} lightning={8} poison={9} spirit={10}",
                c.GetHoverName(), m.m_blunt, m.m_slash, m.m_pierce, m.m_chop, m.m_pickaxe,
                m.m_fire, m.m_frost, m.m_lightning, m.m_poison, m.m_spirit);
            if (sig == _lastWeakLog) return;
            _lastWeakLog = sig;
            Plugin.Log.LogInfo(sig);
        }

        // Weak (any degree) first, then immune, each in IconPriority order; max 4.
        private static int CollectWeaknessIcons(HitData.DamageModifiers m,
            DamageIconSprite.IconType[] outTypes, bool[] outImmune)
        {
            // The static scratch arrays are reused on each call, so nothing is allocated per read.
            int n = IconPriority.Length;
            bool[] weak = _selWeak, immune = _selImmune, picked = _selPicked;
            for (int i = 0; i < n; i++)
            {
                HitData.DamageModifier mod = GetModifier(m, IconPriority[i]);
                // Slightly weak, weak and very weak all count as weak. Resistances other than
                // immune produce no icon.
                weak[i] = mod == HitData.DamageModifier.Weak || mod == HitData.DamageModifier.VeryWeak
                    || mod == HitData.DamageModifier.SlightlyWeak;
                immune[i] = mod == HitData.DamageModifier.Immune;
            }
            int count = 0;
            for (int i = 0; i < n; i++) picked[i] = false;
            // Weak types are picked first in priority order, then immune ones while slots remain.
            // Example: weak to Pierce, Fire, Poison, Frost and Lightning picks the first four;
            // Lightning is dropped.
            for (int i = 0; i < n && count < MaxWeaknessIcons; i++)
                if (weak[i]) { picked[i] = true; count++; }
            for (int i = 0; i < n && count < MaxWeaknessIcons; i++)
                if (immune[i]) { picked[i] = true; count++; }
            int k = 0;
            // Output follows IconPriority, not pick order, so weak and immune icons interleave.
            // Example: immune Pierce and weak Fire output Pierce (immune), then Fire.
            for (int i = 0; i < n; i++)
            {
                if (!picked[i]) continue;
                outTypes[k] = IconPriority[i];
                outImmune[k] = immune[i];
                k++;
            }
            return k;
        }

        /// <summary>
        /// Maps an icon type to the matching modifier field. Any other type yields Normal, which
        /// counts as neither weak nor immune.
        /// </summary>
        private static HitData.DamageModifier GetModifier(HitData.DamageModifiers m, DamageIconSprite.IconType t)
        {
            switch (t)
            {
                case DamageIconSprite.IconType.Blunt: return m.m_blunt;
                case DamageIconSprite.IconType.Slash: return m.m_slash;
                case DamageIconSprite.IconType.Pierce: return m.m_pierce;
                case DamageIconSprite.IconType.Chop: return m.m_chop;
                case DamageIconSprite.IconType.Pickaxe: return m.m_pickaxe;
                case DamageIconSprite.IconType.Fire: return m.m_fire;
                case DamageIconSprite.IconType.Frost: return m.m_frost;
                case DamageIconSprite.IconType.Lightning: return m.m_lightning;
                case DamageIconSprite.IconType.Poison: return m.m_poison;
                case DamageIconSprite.IconType.Spirit: return m.m_spirit;
                default: return HitData.DamageModifier.Normal;
            }
        }

        /// <summary>
        /// The signature folds the count and each entry's type * 2 + immune flag with a factor of
        /// 31. Example: a single immune entry of type t gives 1 * 31 + 2t + 1. An equal signature
        /// at the same config version skips the rebuild.
        /// </summary>
        private void UpdateWeaknessIcons(int count)
        {
            int sig = count;
            for (int i = 0; i < count; i++)
                sig = sig * 31 + ((int)_weakIconTypesBuf[i] * 2 + (_weakIconImmuneBuf[i] ? 1 : 0));
            if (sig == _weakAppliedSig && _weakAppliedLayout == HPBarheim.Config.HPConfig.Version) return;   // unchanged
            _weakAppliedSig = sig;
            _weakAppliedLayout = HPBarheim.Config.HPConfig.Version;

            IconLook look = HPBarheim.Config.HPConfig.WeaknessIcons;
                float size = look.Size.Value, gap = look.Spacing.Value;
                float rowW = count > 0 ? count * size + (count - 1) * gap : 0f;
                float o = look.OutlinePx;
                Color oc = look.OutlineColor.Value;
                bool edged = o > 0f && oc.a > 0f;
                Spot wp = Placer.Place(HPBarheim.Config.HPConfig.WeaknessPlace, HPBarheim.Config.HPConfig.BarOffsetX.Value,
                    HPBarheim.Config.HPConfig.BarOffsetY.Value, HPBarheim.Config.HPConfig.BarWidth.Value, HPBarheim.Config.HPConfig.BarHeight.Value);
                // The row's left edge comes from the pivot, and icons are centred vertically on
                // the placed spot.
                float left = wp.X - wp.PivotX * rowW;
                float cy = wp.CenterY(size);
                for (int i = 0; i < MaxWeaknessIcons; i++)
                {
                    bool on = i < count;
                    // Immune entries use dedicated immune art when DamageIconSprite has it;
                    // otherwise the plain icon gets an overlay.
                    Sprite resist = on && _weakIconImmuneBuf[i]
                        ? DamageIconSprite.GetImmune(_weakIconTypesBuf[i]) : null;
                    _weakIcons[i].gameObject.SetActive(on);
                    _weakEdges[i].gameObject.SetActive(on && edged);
                    // The overlay shows only for immune entries without dedicated art.
                    _weakOverlays[i].gameObject.SetActive(on && _weakIconImmuneBuf[i] && resist == null);
                    if (!on) continue;
                    Vector2 pos = new Vector2(left + size * 0.5f + i * (size + gap), cy);
                    _weakIconRects[i].sizeDelta = new Vector2(size, size);
                    _weakIconRects[i].anchoredPosition = pos;
                    // Dedicated immune art where it exists; plain icon plus overlay otherwise.
                    _weakIcons[i].sprite = resist != null ? resist : DamageIconSprite.Get(_weakIconTypesBuf[i]);
                    if (edged)
                        SetEdge(_weakEdges[i], _weakEdgeRects[i], _weakOutlines[i],
                            _weakIcons[i].sprite, _weakIconRects[i], o, oc);
                    if (_weakIconImmuneBuf[i] && resist == null)
                    {
                        _weakOverlayRects[i].sizeDelta = new Vector2(size, size);
                        _weakOverlayRects[i].anchoredPosition = pos;
                        // Slash asks for the overlay variant requested with true; every other type
                        // uses the false variant.
                        bool overHollow = _weakIconTypesBuf[i] == DamageIconSprite.IconType.Slash;
                        _weakOverlays[i].sprite = DamageIconSprite.GetImmuneOverlay(overHollow);
                    }
                }
        }

        /// <summary>
        /// Hidden when the option is off or no stagger value can be read. Preview draws the sample
        /// directly and treats 0.999 and above as full. A live target flashes the bar full when
        /// stagger falls from above 0.5 to below 0.05, for StaggerFlashSeconds.
        /// </summary>
        private void UpdateStagger(Character c)
        {
            float stam = 0f;
            if (!EnableStaggerBar.Value || !ReadStagger(c, out stam)) { _stagger.SetVisible(false); return; }

            if (_preview)
            {
                bool full = stam >= 0.999f;
                // With only-when-active on, the bar shows only above 0.01.
                bool show = !StaggerBarOnlyWhenActive.Value || stam > 0.01f;
                _stagger.SetVisible(show);
                if (show) _stagger.Tick(stam, full);
                return;
            }

            // Flash the bar full for a moment when stagger drops from high to empty.
            float now = Time.time;
            // Example: 0.8 last frame and 0.0 now with a 0.5 s setting shows a full, flashing bar
            // until now + 0.5.
            if (_prevStagger > 0.5f && stam < 0.05f)
                _staggerFlashUntil = now + HPBarheim.Config.HPConfig.StaggerFlashSeconds.Value;
            _prevStagger = stam;
            bool flashing = now < _staggerFlashUntil;

            // The flash keeps the bar visible even with only-when-active on and stagger at zero.
            bool show2 = !StaggerBarOnlyWhenActive.Value || stam > 0.01f || flashing;
            _stagger.SetVisible(show2);
            if (show2) _stagger.Tick(flashing ? 1f : stam, flashing);
        }

        /// <summary>
        /// Preview always succeeds with the sample value. A live target depends on StaggerProbe.
        /// </summary>
        private bool ReadStagger(Character c, out float f)
        {
            if (_preview) { f = PreviewSample.Stagger; return true; }
            return StaggerProbe.TryGet(c, out f);
        }

        /// <summary>
        /// Values are rounded up, so a sliver of 0.4 health still reads 1. The text is rebuilt only
        /// when the rounded values change or after a reset. Example: 99.2 of 150 shows "100 / 150".
        /// </summary>
        private void UpdateHealthText(float cur, float max)
        {
            int c = Mathf.CeilToInt(cur), m = Mathf.CeilToInt(max);
            if (!_textDirty && c == _lastCur && m == _lastMax) return;
            _lastCur = c; _lastMax = m;
            _textDirty = false;
            bool abbr = AbbreviateLargeNumbers.Value;
            bool showCur = ShowCurrentHealth.Value, showMax = ShowMaxHealth.Value;
            if (showCur && showMax) _hpText.text = TextFx.Abbreviate(c, abbr) + " / " + TextFx.Abbreviate(m, abbr);
            else if (showCur) _hpText.text = TextFx.Abbreviate(c, abbr);
            else if (showMax) _hpText.text = TextFx.Abbreviate(m, abbr);
            else _hpText.text = "";
            // The halo copies the new text.
            _hpHalo.SyncText();
        }

        // ---- layout ----

        // Force the content on around the whole block so inactive `_content` children still get
        // their layout written. Restored at the end: the bar stays hidden until shown in full.
        private void ApplyLayout()
        {
            // Records whether content was off so the finally block restores exactly that state,
            // even if the layout throws.
            bool wasOff = !_content.gameObject.activeSelf;
            if (wasOff) _content.gameObject.SetActive(true);
            try { ApplyLayoutCore(); }
            finally { if (wasOff) _content.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Rebuilds every static piece for the current config and identity. Order matters: bars,
        /// then the name (placement, optional wrap, base y, rise), health text, level, stars, then
        /// the modifier anchor, the name box and the indicators, which all depend on the placed
        /// name.
        /// </summary>
        private void ApplyLayoutCore()
        {
            // The version is stamped first, so Tick treats the layout as applied from here on.
            _layoutVersion = HPBarheim.Config.HPConfig.Version;
            float bx = BarOffsetX.Value, by = BarOffsetY.Value, bw = BarWidth.Value, bh = BarHeight.Value;
            _bar.Root.gameObject.SetActive(EnableHealthBar.Value);
            _bar.ApplyLayout();
            _stagger.ApplyLayout(bx, by, bw, bh);
            _ailments.ApplyLayout(bx, by, bw, bh);

            bool nameOn = EnableEnemyName.Value;
            TextSet nameLook = HPBarheim.Config.HPConfig.NameText;
            float nameSize = nameLook.FontSize.Value;
            _name.gameObject.SetActive(nameOn);
            TextFx.ApplyText(_name, nameLook);
            // No wrap and overflow are set before measuring, so preferredWidth is the single-line
            // width used in the wrap test.
            _name.textWrappingMode = TextWrappingModes.NoWrap;
            _name.overflowMode = TextOverflowModes.Overflow;
            _name.text = DisplayName();
            Spot np = Placer.Place(HPBarheim.Config.HPConfig.NamePlace, bx, by, bw, bh);
            float nameCy = np.CenterY(nameSize);
            TextFx.PlaceAt(_name, np, nameSize, TextBox);
            float nameW = _name.preferredWidth;
            float nameH = _name.preferredHeight;
            float wrapW = bw + HPBarheim.Config.HPConfig.NameWrapExtraWidth.Value;
            _nameExtraH = 0f;
            // Example: bar width 200 plus extra 40 gives wrapW 240. A 300-wide name wraps into a
            // rect two lines tall (2 * nameH + 2). That rect is bottom-pivoted at the single
            // line's bottom, so the second line grows upward, and text past it is ellipsised.
            if (nameOn && NameWrap.Value && nameW > wrapW)
            {
                RectTransform rt = _name.rectTransform;
                _name.textWrappingMode = TextWrappingModes.Normal;
                _name.overflowMode = TextOverflowModes.Ellipsis;
                // Alignment follows the placement pivot: below 0.25 left, above 0.75 right,
                // otherwise centred.
                _name.alignment = np.PivotX < 0.25f ? TextAlignmentOptions.BottomLeft
                    : np.PivotX > 0.75f ? TextAlignmentOptions.BottomRight : TextAlignmentOptions.Bottom;
                rt.pivot = new Vector2(np.PivotX, 0f);
                rt.sizeDelta = new Vector2(wrapW, nameH * 2f + 2f);
                rt.anchoredPosition = new Vector2(np.X, nameCy - nameH * 0.5f);
                nameW = wrapW;
                // One extra line height, later added to the name box height and centre.
                _nameExtraH = nameH;
            }
            // Base name line: rise (modifier band under the name) rides on top of this.
            _nameBaseY = _name.rectTransform.anchoredPosition.y;
            TextFx.ApplyGlow(_nameHalo, nameLook, nameOn);
            _nameLineH = nameH;
            // Re-applies the current rise on the new base y. UpdateModifierIcons changes the rise
            // later if the icon band differs.
            ApplyNameRise();

            bool hpOn = EnableHealthText.Value;
            _hpText.gameObject.SetActive(hpOn);
            TextFx.ApplyText(_hpText, HPBarheim.Config.HPConfig.HealthText);
            TextFx.PlaceAt(_hpText, Placer.Place(HPBarheim.Config.HPConfig.HealthTextPlace, bx, by, bw, bh),
                HPBarheim.Config.HPConfig.HealthText.FontSize.Value, TextBox);
            TextFx.ApplyGlow(_hpHalo, HPBarheim.Config.HPConfig.HealthText, hpOn);

            // The level appears only when enabled and the level reaches the configured minimum.
            bool lvlOn = EnableEnemyLevel.Value && _level >= EnemyLevelMinimum.Value;
            _levelText.gameObject.SetActive(lvlOn);
            if (lvlOn)
            {
                TextFx.ApplyText(_levelText, HPBarheim.Config.HPConfig.LevelText);
                _levelText.text = FormatLevel();
                TextFx.PlaceAt(_levelText, Placer.Place(HPBarheim.Config.HPConfig.LevelPlace, bx, by, bw, bh),
                    HPBarheim.Config.HPConfig.LevelText.FontSize.Value, TextBox);
            }
            TextFx.ApplyGlow(_levelHalo, HPBarheim.Config.HPConfig.LevelText, lvlOn);

            LayoutStars(bx, by, bw, bh);

            // Glyphs are hidden and their flags reset, so UpdateIndicators reactivates them at the
            // new positions on this Tick.
            _alertShown = _awareShown = false;
            _alertText.gameObject.SetActive(false);
            _awareText.gameObject.SetActive(false);

            // Modifier icons on the name sit in one row under it, centred on the name span.
            float nameSpan = nameOn ? nameW : 0f;
            float rowCx = np.CenterX(nameSpan);
            _modBaseX = rowCx;
            _modBaseY = nameCy - _nameLineH * 0.5f
                + HPBarheim.Config.HPConfig.ModifierIcons.Size.Value * 0.5f;
            // Forces UpdateModifierIcons to lay out again with the new anchors and name box.
            _modDirty = true;

            // Measure the placed name box so pieces placed on the name keep clear of it.
            float nameCenterY = nameCy + _nameExtraH * 0.5f;   // centre of the (possibly wrapped) name rect
            // Box height is the font size plus any wrapped line.
            float nameHfull = nameSize + _nameExtraH;
            _nameLineY = nameCy;
            MeasureNameBox(nameOn, rowCx, nameSpan, nameCenterY, nameHfull);
            _alertOnName = AlertedPlace.OnName;
            _awareOnName = AwarePlace.OnName;
            _alertAbove = AlertedPlace.Position.Value == BarPos.Above;
            _awareAbove = AwarePlace.Position.Value == BarPos.Above;
            // The returned positions are cached for the bar-shown state. UpdateIndicators adds the
            // name rise when the glyph sits on the name.
            _alertPosFull = PlaceIndicator(_alertText, _alertHalo, AlertedSymbol.Value,
                    HPBarheim.Config.HPConfig.AlertedText, AlertedPlace, rowCx, nameCenterY, nameSpan, nameHfull,
                    bx, by, bw, bh);
            _awarePosFull = PlaceIndicator(_awareText, _awareHalo, AwareSymbol.Value,
                    HPBarheim.Config.HPConfig.AwareText, AwarePlace, rowCx, nameCenterY, nameSpan, nameHfull,
                    bx, by, bw, bh);
            // Forces a health text rewrite after the text style was re-applied.
            _textDirty = true;
        }

        /// <summary>
        /// In preview, the sample's effect and infusion are copied into _previewCllc first, so the
        /// name follows edit-mode changes. A live target without CLLC data shows the raw name.
        /// </summary>
        private string DisplayName()
        {
            if (_preview)
            {
                _previewCllc.Effect = PreviewSample.CllcEffect;     // live recolor in edit mode
                _previewCllc.Infusion = PreviewSample.CllcInfusion;
                return CreatureLevelControlSupport.PreviewName(_previewCllc,
                    _rawName, false);
            }
            if (_cllc == null) return _rawName;
            return CreatureLevelControlSupport.DisplayName(_cllc, _prefab, _rawName,
                false);
        }

        /// <summary>
        /// Uses the configured star colour unless a CLLC effect is present and effect colouring is
        /// on.
        /// </summary>
        private Color StarColor()
        {
            Color nat = HPBarheim.Config.HPConfig.EnemyStarColor.Value;
            CllcInfo cllc = _preview ? _previewCllc : _cllc;
            // In preview, cllc is _previewCllc, which is never null.
            if (_preview) cllc.Effect = PreviewSample.CllcEffect;   // live recolor
            if (cllc == null || cllc.Effect == InfusionEffect.None) return nat;
            // Effect colouring switched off: plain star colour.
            if (!CreatureLevelControlSupport.EffectAsColor) return nat;
            return CreatureLevelControlSupport.StarColor(cllc.Effect, nat);
        }

        /// <summary>
        /// A malformed level format string falls back to the bare number.
        /// </summary>
        private string FormatLevel()
        {
            try { return string.Format(EnemyLevelFormat.Value, _level); }
            catch (System.FormatException) { return _level.ToString(); }
        }

        /// <summary>
        /// Shows level minus one stars when enabled, so level 3 gives 2. Above the cap, one star
        /// plus a count is shown. Example: level 12 with cap 8 gives 11 stars to show, so one star
        /// and the count text for 11.
        /// </summary>
        private void LayoutStars(float bx, float by, float bw, float bh)
        {
            IconLook look = HPBarheim.Config.HPConfig.StarIcons;
            float size = look.Size.Value, gap = look.Spacing.Value;
            float o = look.OutlinePx;
            int through = HPBarheim.Config.HPConfig.EnableEnemyStars.Value ? Mathf.Max(_level - 1, 0) : 0;
            Color starCol = StarColor();
            int cap = Mathf.Min(HPBarheim.Config.HPConfig.EnemyStarMax.Value, MaxStarSlots);
            bool over = through > cap;
            int shown = over ? 1 : through;

            float countW = 0f;
            float gapW = gap + 3f;   // breathing room: icon → count text
            _starCountText.gameObject.SetActive(over);
            if (over)
            {
                TextFx.ApplyText(_starCountText, HPBarheim.Config.HPConfig.StarCountText);
                _starCountText.text = FormatStarCount(through);
                countW = _starCountText.preferredWidth;
            }

            float rowW = shown > 0 ? shown * size + (shown - 1) * gap : 0f;
            float totalW = rowW + (over ? gapW + countW : 0f);
            Spot sp = Placer.Place(StarPlace, bx, by, bw, bh);
            // The row's left edge comes from the pivot, and the count text is included in the
            // width being centred.
            float mx = sp.X - sp.PivotX * totalW;
            float my = sp.CenterY(size);
            for (int i = 0; i < MaxStarSlots; i++)
            {
                bool on = i < shown;
                _stars[i].gameObject.SetActive(on);
                bool outlined = on && o > 0f;
                _starOutlines[i].gameObject.SetActive(outlined);
                if (!on) continue;
                Vector2 pos = new Vector2(mx + size * 0.5f + i * (size + gap), my);
                _starRects[i].sizeDelta = new Vector2(size, size);
                _starRects[i].anchoredPosition = pos;
                _stars[i].color = starCol;
                if (outlined)
                {
                    // The outline quad is o larger on every side and sits under the fill.
                    _starOutlineRects[i].sizeDelta = new Vector2(size + o * 2f, size + o * 2f);
                    _starOutlineRects[i].anchoredPosition = pos;
                    _starOutlines[i].color = look.OutlineColor.Value;
                }
            }

            if (over)
            {
                RectTransform ct = _starCountText.rectTransform;
                ct.anchorMin = ct.anchorMax = new Vector2(0.5f, 0.5f);
                ct.pivot = new Vector2(0f, 0.5f);
                ct.sizeDelta = new Vector2(200f, 40f);
                _starCountText.alignment = TextAlignmentOptions.MidlineLeft;
                // The count text is left-pivoted, starting gapW after the star row.
                ct.anchoredPosition = new Vector2(mx + rowW + gapW, my);
            }
            TextFx.ApplyGlow(_starCountHalo, HPBarheim.Config.HPConfig.StarCountText, over);
        }

        /// <summary>
        /// A malformed star-count format string falls back to "x" followed by the number.
        /// </summary>
        private string FormatStarCount(int stars)
        {
            try { return string.Format(EnemyStarCountFormat.Value, stars); }
            catch (System.FormatException) { return "x" + stars; }
        }

        // Place the alert/aware glyph and return its anchored position for when the bar is shown.
        // On name → placed against the measured name box; otherwise against the bar.
        private static Vector2 PlaceIndicator(TextMeshProUGUI t, TextHalo halo, string symbol,
            TextSet look, Placement place, float nameCx, float nameCy, float nameW, float nameH,
            float bx, float by, float bw, float bh)
        {
            TextFx.ApplyText(t, look);
            t.text = symbol;
            float size = look.FontSize.Value;
            RectTransform rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(80f, 80f);
            // Undoes any Pulse scale left from earlier frames.
            rt.localScale = Vector3.one;
            t.alignment = TextAlignmentOptions.Midline;
            Spot sp = place.OnName
                ? Placer.Place(place, nameCx, nameCy, nameW, nameH)
                : Placer.Place(place, bx, by, bw, bh);
            // Both axes are centred on the placed spot using the font size as the glyph box.
            Vector2 pos = new Vector2(sp.CenterX(size), sp.CenterY(size));
            rt.anchoredPosition = pos;
            TextFx.ApplyGlow(halo, look, true);
            // The halo starts hidden. UpdateIndicators shows it together with the glyph.
            halo.Show(false);
            return pos;
        }
    }
}
