/*
 * Builds and drives one floating enemy HUD: a root rect that holds the alerted and aware
 * indicators, and a content child that holds the health, stagger, ailment, status and armor views
 * plus name, level, HP text, stars, damage-type icons and modifier icons. Bind or BindPreview
 * resets the per-target state and shows the root; Tick is then called every frame. Tick re-reads
 * identity on a timer, reruns ApplyLayout whenever _layoutVersion differs from HPConfig.Version,
 * places and scales the root, and shows or hides the content from its full flag. ApplyLayoutCore
 * stores name geometry that star, icon, modifier and indicator placement read later. Dirty flags
 * and signatures keep the per-frame work down to actual changes.
 */
using System;
using HPBarheim.Compat;
using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Shared enemy HUD layout: bars, text, stars, weakness and modifier icons, and the alerted and
    /// aware indicators.
    /// </summary>
    internal sealed class EnemyHudWidget
    {
        /// <summary>
        /// Fixed pool of star images. LayoutStars collapses any star count above min(EnemyStarMax,
        /// 8) into one star followed by a count text.
        /// </summary>
        private const int MaxStarSlots = 8;
        /// <summary>
        /// Equals the ten entries of IconPriority, so the selection loops below never index past
        /// the static scratch arrays or the output buffers.
        /// </summary>
        private const int MaxWeaknessIcons = 10;

        /// <summary>
        /// Anchored to the canvas bottom-left with a bottom-centre pivot, so canvasPos plus the
        /// configured offset places the HUD's bottom centre at that point.
        /// </summary>
        private readonly RectTransform _root;
        /// <summary>
        /// Holds everything that Tick's full flag shows or hides. The indicators are outside it, on
        /// _root.
        /// </summary>
        private readonly RectTransform _content;
        private readonly TextMeshProUGUI _name;
        private readonly TextMeshProUGUI _hpText;
        private readonly TextMeshProUGUI _levelText;
        private readonly TextMeshProUGUI _starCountText;
        private readonly TextMeshProUGUI _alertText;
        private readonly TextMeshProUGUI _awareText;
        private readonly TextMeshProUGUI _modMoreText;
        private readonly HealthBarView _bar;
        private readonly StaggerBarView _stagger;
        private readonly AilmentBarsView _ailments;
        private readonly ArmorBarView _armorBar;
        private readonly StatusEffectsView _status;
        private readonly TextHalo _nameHalo;
        private readonly TextHalo _hpHalo;
        private readonly TextHalo _levelHalo;
        private readonly TextHalo _starCountHalo;
        private readonly TextHalo _modMoreHalo;
        private readonly TextHalo _alertHalo;
        private readonly TextHalo _awareHalo;
        /// <summary>
        /// Parallel per-slot arrays: index i of each star array belongs to the same slot.
        /// </summary>
        private readonly Image[] _stars = new Image[MaxStarSlots];
        private readonly Image[] _starOutlines = new Image[MaxStarSlots];
        private readonly RectTransform[] _starRects = new RectTransform[MaxStarSlots];
        private readonly RectTransform[] _starOutlineRects = new RectTransform[MaxStarSlots];

        /// <summary>
        /// Damage-type icon slots are created lazily by EnsureWeaknessSlots, so entries at or past
        /// _weakCreated are null.
        /// </summary>
        private readonly Image[] _weakIcons = new Image[MaxWeaknessIcons];
        private readonly Image[] _weakOverlays = new Image[MaxWeaknessIcons];

        // Silhouettes drawn behind the weakness icons.
        private readonly Outline[] _weakOutlines = new Outline[MaxWeaknessIcons];
        /// <summary>
        /// Each edge image carries the Outline component stored at the same index in _weakOutlines.
        /// </summary>
        private readonly Image[] _weakEdges = new Image[MaxWeaknessIcons];
        private readonly RectTransform[] _weakEdgeRects = new RectTransform[MaxWeaknessIcons];

        private readonly RectTransform[] _weakIconRects = new RectTransform[MaxWeaknessIcons];
        private readonly RectTransform[] _weakOverlayRects = new RectTransform[MaxWeaknessIcons];
        /// <summary>
        /// Filled by the collector or by PreviewSample; only the first _weakIconCount entries are
        /// meaningful.
        /// </summary>
        private readonly DamageIconSprite.IconType[] _weakIconTypesBuf = new DamageIconSprite.IconType[MaxWeaknessIcons];
        private readonly bool[] _weakIconImmuneBuf = new bool[MaxWeaknessIcons];
        /// <summary>
        /// int.MinValue acts as a sentinel that forces the next UpdateWeaknessIcons call to lay out
        /// again. Bind, a level-control refresh and UpdateStack all reset it.
        /// </summary>
        private int _weakAppliedSig = int.MinValue;
        /// <summary>
        /// Config version that the damage-type icons were last laid out for; -1 before the first
        /// layout.
        /// </summary>
        private int _weakAppliedLayout = -1;
        private int _weakIconCount;
        /// <summary>
        /// How many icon slots exist so far. It only grows, and UpdateWeaknessIcons loops to it so
        /// that it can hide slots it no longer uses.
        /// </summary>
        private int _weakCreated;
        private float _nextWeakRead;
        /// <summary>
        /// Last debug summary written, so the same line is not logged every half second.
        /// </summary>
        private string _lastWeakLog;
        private const float WeakReadInterval = 0.5f;

        /// <summary>
        /// Eight slots are shared by all modifier sources. The read intervals rate-limit the mask
        /// reads in RefreshModifiers.
        /// </summary>
        private const int MaxModifierIcons = 8;
        private const float ModifierReadInterval = 0.25f;
        private const float SlsReadInterval = 1f;
        /// <summary>
        /// _modSprites is the merged list that is drawn; the _pov, _sls and _cllc arrays hold each
        /// source's own sprites before merging.
        /// </summary>
        private readonly Image[] _modIcons = new Image[MaxModifierIcons];
        private readonly Outline[] _modOutlines = new Outline[MaxModifierIcons];
        private readonly Image[] _modEdges = new Image[MaxModifierIcons];
        private readonly RectTransform[] _modEdgeRects = new RectTransform[MaxModifierIcons];
        private readonly RectTransform[] _modRects = new RectTransform[MaxModifierIcons];
        private readonly Sprite[] _modSprites = new Sprite[MaxModifierIcons];
        private readonly Sprite[] _povSprites = new Sprite[MaxModifierIcons];
        private readonly Sprite[] _slsSprites = new Sprite[MaxModifierIcons];
        /// <summary>
        /// -1 means not read yet or source off; a source switching off is detected by its mask not
        /// being -1.
        /// </summary>
        private int _povMask = -1;
        private int _povSet = -1;
        private int _povCount;
        /// <summary>
        /// Totals count every modifier a source reports; counts are only the sprites stored. The
        /// difference feeds the "+N" text.
        /// </summary>
        private int _povTotal;
        private long _slsMask = -1;
        private int _slsCount;
        private int _slsTotal;
        /// <summary>
        /// Holds at most three level-control sprites.
        /// </summary>
        private readonly Sprite[] _cllcSprites = new Sprite[3];
        /// <summary>
        /// The level-control data is re-read when either the object reference or its Version
        /// changes.
        /// </summary>
        private int _cllcVer = -1;
        private CllcInfo _cllcSeen;
        private int _cllcCount;
        private int _cllcTotal;
        private string _rawName = "";
        private string _prefab = "";
        /// <summary>
        /// Reused scratch object that lets the preview route its sample effect and infusion through
        /// the same name and star-colour code.
        /// </summary>
        private readonly CllcInfo _previewCllc = new CllcInfo();
        /// <summary>
        /// _modCount is the number of sprites in _modSprites (at most 8); _modTotal is the sum of
        /// the source totals and can be larger.
        /// </summary>
        private int _modCount;
        private int _modTotal;
        private float _nextModRead;
        private bool _modDirty = true;
        private float _nextSlsRead;
        /// <summary>
        /// These record the inputs of the last UpdateModifierIcons layout so that an unchanged
        /// frame can return early.
        /// </summary>
        private int _modAppliedCount = -1;
        private int _modAppliedLayout = -1;
        /// <summary>
        /// Holds the HPConfig.Version that the preview modifiers were loaded for; -1 forces a
        /// reload.
        /// </summary>
        private int _previewModCount = -1;
        /// <summary>
        /// Index of the slot that gets half the spacing before it, or -1 when no slot does.
        /// </summary>
        private int _modHalfAt = -1;
        private float _modAppliedStatusW;

        // Name line geometry the modifier row is placed from.
        private float _nameLineH;
        /// <summary>
        /// _nameBaseY is the name's y before any rise; ApplyNameRise adds _nameRise on top of it.
        /// </summary>
        private float _nameBaseY;
        private float _nameRise;
        /// <summary>
        /// Centre x and row-centre y used for a modifier row placed below (or, in x, above) the
        /// name.
        /// </summary>
        private float _modBaseX;
        private float _modBaseY;

        // The name's measured glyph box - where a label on the name's own line must not overlap.
        private float _nameBoxL;
        /// <summary>
        /// Stored without the name rise, so users that need the raised position add _nameRise
        /// themselves, as UpdateStatusAnchor does.
        /// </summary>
        private float _nameBoxR;
        private float _nameBoxB;
        private float _nameBoxT;
        private bool _nameBoxOn;

        // The name line's centre, for modifier rows left or right of the name.
        private float _nameLineY;
        /// <summary>
        /// Sum of the armor and stagger stack extents; stacked stars and damage-type icons move
        /// down by it.
        /// </summary>
        private float _stackShift;

        // How far the modifier column rises above the name line, 0 when it does not.
        private float _modAboveRise;
        private bool _alertAbove;
        private bool _awareAbove;
        /// <summary>
        /// Default level 1 gives zero stars in LayoutStars, which shows level minus one.
        /// </summary>
        private int _level = 1;
        private bool _alertShown;
        private bool _awareShown;
        private BaseAI _ai;
        private bool _preview;
        private CllcInfo _cllc;
        private float _nameExtraH;

        // Level and name are re-read at this interval so a level up or rename shows.
        private const float IdentityReadInterval = 0.5f;
        /// <summary>
        /// Next Time.time at which Tick re-reads level and name.
        /// </summary>
        private float _nextIdentityRead;

        /// <summary>
        /// Mirrors the content's active state, so Tick toggles the content only when the full flag
        /// changes.
        /// </summary>
        private bool _contentShown;
        private float _prevStagger = 0f;
        private float _staggerFlashUntil = 0f;
        /// <summary>
        /// int.MinValue never equals a ceiled HP value in practice, so UpdateHealthText rewrites
        /// the text after a reset.
        /// </summary>
        private int _lastCur = int.MinValue;
        private int _lastMax = int.MinValue;
        /// <summary>
        /// Compared against HPConfig.Version; -1 forces ApplyLayout on the next Tick.
        /// </summary>
        private int _layoutVersion = -1;
        private bool _textDirty = true;

        // Indicator positions while the bars are shown.
        private Vector2 _alertPosFull;
        /// <summary>
        /// Computed by PlaceIndicator during layout; UpdateIndicators adds the name rise to these
        /// when the indicator sits on the name.
        /// </summary>
        private Vector2 _awarePosFull;
        private bool _alertOnName;
        private bool _awareOnName;

        // Text box for name, level and health text; scratch arrays for the weakness selection.
        private static readonly Vector2 TextBox = new Vector2(400f, 40f);
        /// <summary>
        /// Static, so all widgets share these buffers; their contents only matter during a single
        /// call of the collector.
        /// </summary>
        private static readonly bool[] _selWeak = new bool[MaxWeaknessIcons];
        private static readonly bool[] _selImmune = new bool[MaxWeaknessIcons];
        private static readonly bool[] _selPicked = new bool[MaxWeaknessIcons];

        // Order in which damage types are listed.
        private static readonly DamageIconSprite.IconType[] IconPriority = new DamageIconSprite.IconType[]
        {
            DamageIconSprite.IconType.Pierce, DamageIconSprite.IconType.Slash, DamageIconSprite.IconType.Blunt, DamageIconSprite.IconType.Chop,
            DamageIconSprite.IconType.Spirit, DamageIconSprite.IconType.Fire, DamageIconSprite.IconType.Poison, DamageIconSprite.IconType.Frost,
            DamageIconSprite.IconType.Lightning, DamageIconSprite.IconType.Pickaxe,
        };

        /// <summary>
        /// Builds the whole hierarchy once. The bars are created before the texts, star outlines
        /// before their stars, and silhouettes before their modifier icons, so under Unity UI's
        /// later-sibling-on-top drawing each background sits behind its partner. Everything starts
        /// hidden.
        /// </summary>
        public EnemyHudWidget(Transform canvasRoot, TMP_FontAsset font)
        {
            _root = UiFactory.Rect("EnemyHud", canvasRoot);
            _root.anchorMin = _root.anchorMax = Vector2.zero;
            _root.pivot = new Vector2(0.5f, 0f);
            _root.sizeDelta = Vector2.zero;

            _content = UiFactory.Rect("Content", _root);
            _content.anchorMin = _content.anchorMax = new Vector2(0.5f, 0.5f);
            _content.pivot = new Vector2(0.5f, 0.5f);
            _content.sizeDelta = Vector2.zero;
            _content.anchoredPosition = Vector2.zero;

            _bar = new HealthBarView(_content);
            _stagger = new StaggerBarView(_content);
            _ailments = new AilmentBarsView(_content, HPConfig.Ailment);
            _status = new StatusEffectsView(_content, font, boss: false);
            _armorBar = new ArmorBarView(_content, font, boss: false);
            _hpText = UiFactory.Text("HpText", _content, font);

            // Star images, each with an outline image behind it.
            for (int i = 0; i < MaxStarSlots; i++)
            {
                _starOutlines[i] = CreateStarImage("StarOutline" + i, out _starOutlineRects[i]);
                _stars[i] = CreateStarImage("Star" + i, out _starRects[i]);
            }

            // Modifier icons, each with an optional silhouette behind it.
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

            // Indicators live on the root rather than the content so they stay visible when the
            // bars are hidden.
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

            // The root stays inactive until Bind or BindPreview activates it.
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// With centre anchor and pivot, anchoredPosition is the star's centre relative to the
        /// content's centre, which is how LayoutStars computes positions.
        /// </summary>
        private Image CreateStarImage(string name, out RectTransform rt)
        {
            var img = UiFactory.Solid(name, _content, out rt);
            img.sprite = StarSprite.Get();
            img.type = Image.Type.Simple;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            img.gameObject.SetActive(false);
            return img;
        }

        /// <summary>
        /// Lay an outline silhouette under an icon that already has size, anchor and position.
        /// </summary>
        internal static void SetEdge(Image edge, RectTransform edgeRect, Outline outline,
                                     Sprite icon, RectTransform iconRect, float width, Color color)
        {
            // No silhouette sprite for this icon: hide the edge.
            var outlineSprite = IconEdge.Of(icon);
            if (outlineSprite == null) { edge.gameObject.SetActive(false); return; }

            edgeRect.sizeDelta = iconRect.sizeDelta;
            edgeRect.anchoredPosition = iconRect.anchoredPosition;
            edge.sprite = outlineSprite;
            edge.color = color;
            outline.effectDistance = new Vector2(width, width);
            outline.effectColor = new Color(color.r, color.g, color.b, 1f);
        }

        /// <summary>
        /// Same centre-anchored setup as star images, but without a sprite; callers assign sprites
        /// during layout.
        /// </summary>
        private Image CreateIconImage(string name, out RectTransform rt)
        {
            var img = UiFactory.Solid(name, _content, out rt);
            img.type = Image.Type.Simple;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            img.gameObject.SetActive(false);
            return img;
        }

        /// <summary>
        /// Bind the widget to a character and reset the state left by the previous one.
        /// </summary>
        public void Bind(Character c)
        {
            _preview = false;
            _ai = c.GetBaseAI();
            _level = c.GetLevel();
            _rawName = IdentityName(c);
            // Drops the "(Clone)" suffix so the prefab name can be passed to the level-control
            // name lookup.
            _prefab = c.name.Replace("(Clone)", "");
            _cllc = CreatureLevelControlSupport.Active ? CreatureLevelControlSupport.For(c) : null;
            // The first identity read lands at a random point 0.05 to 0.5 s ahead, so widgets
            // bound in the same frame do not all re-read on the same later frame.
            _nextIdentityRead = Time.time + UnityEngine.Random.Range(0.05f, IdentityReadInterval);
            BindCommon(c.GetHealth(), c.GetMaxHealth());
        }

        /// <summary>Bind to the preview sample instead of a character.</summary>
        public void BindPreview()
        {
            _preview = true;
            _ai = null;
            _level = PreviewSample.Level;
            _rawName = PreviewSample.DisplayName;
            _prefab = PreviewSample.Name;
            _cllc = null;
            // -1 never equals a config version, so RefreshPreviewModifiers reloads the sample
            // sprites on its next call.
            _previewModCount = -1;
            BindCommon(PreviewSample.Health, PreviewSample.MaxHealth);
        }

        /// <summary>
        /// Shared reset for both bind paths; ends by activating the root, so the widget is visible
        /// but its content waits for Tick.
        /// </summary>
        private void BindCommon(float health, float max)
        {
            _lastCur = _lastMax = int.MinValue;
            _textDirty = true;
            _prevStagger = 0f;
            _staggerFlashUntil = 0f;

            // Held shut so a widget coming back after a release cannot flash its old content for
            // a frame; the next tick decides what shows.
            _contentShown = false;
            _content.gameObject.SetActive(false);
            _ailments.Hide();
            _status.Hide();
            _armorBar.Hide();

            // Drop the previous character's layout, weakness and modifier state.
            _layoutVersion = -1;
            _weakIconCount = 0;
            _nextWeakRead = 0f;
            _weakAppliedSig = int.MinValue;
            _lastWeakLog = null;
            _povMask = -1;
            _povCount = _povTotal = 0;
            _slsMask = -1;
            _slsCount = _slsTotal = 0;
            _cllcSeen = null;
            _cllcVer = -1;
            _cllcCount = _cllcTotal = 0;
            _nameRise = 0f;
            _modCount = _modTotal = 0;
            _modHalfAt = -1;
            // Detaches the status badges from the modifier row until UpdateModifierIcons places a
            // row again.
            _status.SetBesideRow(false, 0, 0);
            _nextModRead = _nextSlsRead = 0f;
            _modDirty = true;

            // A max of zero or less gives an empty bar instead of dividing by zero; for example,
            // 30 of 120 HP resets to 0.25.
            _bar.ResetTo(max > 0f ? Mathf.Clamp01(health / max) : 0f);

            _root.gameObject.SetActive(true);
        }

        /// <summary>Drop the character; SetVisible(false) only hides, this lets it go.</summary>
        public void Release()
        {
            _ai = null;
            _preview = false;
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reads activeSelf, so a widget counts as hidden after Release or SetVisible(false) even
        /// if a parent is also inactive.
        /// </summary>
        public bool IsHidden { get { return !_root.gameObject.activeSelf; } }

        /// <summary>One line describing this widget's state, for debugging.</summary>
        public string DebugState()
        {
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so c[0] and
            // c[2] are the bar's diagonal corners.
            Vector3[] c = new Vector3[4];
            _bar.Root.GetWorldCorners(c);
            return "active " + _root.gameObject.activeInHierarchy
                + ", content " + _contentShown
                + ", position " + _root.anchoredPosition
                + ", scale " + _root.localScale
                + ", bar " + _bar.Root.gameObject.activeInHierarchy
                + " from " + c[0] + " to " + c[2];
        }

        /// <summary>
        /// Guarded so an unchanged value does not call SetActive again.
        /// </summary>
        public void SetVisible(bool v)
        {
            if (_root.gameObject.activeSelf != v) _root.gameObject.SetActive(v);
        }

        public void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }

        /// <summary>
        /// Per-frame drive. <paramref name="extraScale"/> multiplies the configured HUD scale.
        /// </summary>
        public void Tick(Character c, Vector2 canvasPos, HudState state, float dt, bool full,
                         float extraScale = 1f)
        {
            if (!_preview)
            {
                float now = Time.time;
                // On a level or name change the layout is rebuilt, because the name text, level
                // text and star count are only written in ApplyLayoutCore.
                if (now >= _nextIdentityRead)
                {
                    _nextIdentityRead = now + IdentityReadInterval;
                    int lvl = c.GetLevel();
                    string nm = IdentityName(c);
                    if (lvl != _level || nm != _rawName)
                    {
                        _level = lvl;
                        _rawName = nm;
                        _layoutVersion = -1;
                    }
                }
                if (CreatureLevelControlSupport.Active)
                {
                    // The level control data may only now be available for this character.
                    if (_cllc == null)
                    {
                        // If For still returns null, this branch runs again on the next frame.
                        _cllc = CreatureLevelControlSupport.For(c);
                        _layoutVersion = -1;
                    }
                    else if (CreatureLevelControlSupport.Refresh(_cllc, c))
                    {
                        // Level or effect changed: rebuild the layout and re-read the weaknesses.
                        _layoutVersion = -1;
                        _weakAppliedSig = int.MinValue;
                        _nextWeakRead = 0f;
                    }
                }
                else if (_cllc != null)
                {
                    // Level control went away: drop its data.
                    _cllc = null;
                    _layoutVersion = -1;
                    _nextWeakRead = 0f;
                }
            }
            // The preview re-reads its sample identity first, since a config change can alter the
            // sample that ApplyLayout draws.
            if (_layoutVersion != HPConfig.Version)
            {
                if (_preview) { _level = PreviewSample.Level; _rawName = PreviewSample.DisplayName; _prefab = PreviewSample.Name; }
                ApplyLayout();
            }

            // Applied every frame, so changes to the HUD scale and offset take effect without a
            // layout rebuild.
            _root.localScale = Vector3.one * (HPConfig.HudScale.Value * extraScale);
            _root.anchoredPosition = canvasPos
                + new Vector2(HPConfig.HudOffsetX.Value, HPConfig.HudOffsetY.Value);

            // ResetContent runs only on the hidden-to-shown edge, so the bar snaps to the current
            // health instead of animating from stale values.
            if (full != _contentShown)
            {
                _contentShown = full;
                _content.gameObject.SetActive(full);
                if (full) ResetContent(c);
            }

            if (full)
            {
                float max = _preview ? PreviewSample.MaxHealth : c.GetMaxHealth();
                float cur = _preview ? PreviewSample.Health : c.GetHealth();
                if (HPConfig.EnableHealthBar.Value)
                {
                    _bar.SetMaxHealth(max);
                    // HealthBarView receives a 0 to 1 ratio; a max of zero or less again maps to
                    // 0.
                    _bar.Tick(max > 0f ? Mathf.Clamp01(cur / max) : 0f, state, dt);
                }
                if (HPConfig.EnableHealthText.Value) UpdateHealthText(cur, max);
                UpdateStagger(c);
                _stagger.SetStunIcon(true);
                _ailments.Tick(c, dt, _preview);
                _status.Tick(c, dt, _preview);
                _armorBar.Tick(c, _preview);
                // Runs after the armor and stagger ticks because it reads their StackExtent
                // values.
                UpdateStack();
            }
            else
            {
                _ailments.Hide();
                _status.Hide();
                _armorBar.Hide();
            }
            UpdateIndicators(c);
        }

        /// <summary>Reload the bar and everything else a reappearing widget needs.</summary>
        private void ResetContent(Character c)
        {
            float max = _preview ? PreviewSample.MaxHealth : c.GetMaxHealth();
            float cur = _preview ? PreviewSample.Health : c.GetHealth();
            _bar.ResetTo(max > 0f ? Mathf.Clamp01(cur / max) : 0f);
            _lastCur = _lastMax = int.MinValue;
            _textDirty = true;
            _prevStagger = 0f;
            _staggerFlashUntil = 0f;
            // Re-read weaknesses and modifiers right away.
            _nextWeakRead = 0f;
            _nextModRead = 0f;
        }

        /// <summary>Alert and awareness indicators, weakness and modifier icons.</summary>
        private void UpdateIndicators(Character c)
        {
            bool alerted = false, aware = false;
            if (_preview)
            {
                alerted = PreviewSample.Alerted;
                aware = PreviewSample.Aware && HPConfig.EnableAwareIndicator.Value;
            }
            else if (_ai != null)
            {
                // For a live AI, awareness is only probed when not alerted, so at most one of the
                // two indicators can be shown; the preview can show both.
                alerted = _ai.IsAlerted();
                if (!alerted && HPConfig.EnableAwareIndicator.Value && AwarenessProbe.Available)
                    aware = AwarenessProbe.IsAware(_ai);
            }

            // For example, an alerted enemy with the bars shown and AlertedHideWithHealthBar on
            // gets no alert indicator, while the same enemy with bars hidden shows it at the
            // hidden offsets.
            bool showAlert = alerted && HPConfig.EnableAlertedIndicator.Value
                             && (!_contentShown || !HPConfig.AlertedHideWithHealthBar.Value);
            bool showAware = aware && HPConfig.EnableAwareIndicator.Value
                             && (!_contentShown || !HPConfig.AwareHideWithHealthBar.Value);

            // Place before toggling so the indicator does not flash at its old spot for one frame.
            if (showAlert)
            {
                // On the name, follow the name's rise and an above modifier column.
                _alertText.rectTransform.anchoredPosition = _contentShown
                    ? _alertPosFull + new Vector2(0, (_alertOnName ? _nameRise + (_alertAbove ? _modAboveRise : 0f) : 0f))
                    : new Vector2(HPConfig.AlertedHiddenOffsetX.Value,
                                  HPConfig.AlertedHiddenOffsetY.Value);
            }
            if (showAware)
            {
                _awareText.rectTransform.anchoredPosition = _contentShown
                    ? _awarePosFull + new Vector2(0, (_awareOnName ? _nameRise + (_awareAbove ? _modAboveRise : 0f) : 0f))
                    : new Vector2(HPConfig.AwareHiddenOffsetX.Value,
                                  HPConfig.AwareHiddenOffsetY.Value);
            }

            // SetActive and the halo toggle happen only on a change; the position above is written
            // every frame while shown.
            if (showAlert != _alertShown)
            {
                _alertShown = showAlert;
                _alertText.gameObject.SetActive(showAlert);
                _alertHalo.Show(showAlert);
            }
            if (showAware != _awareShown)
            {
                _awareShown = showAware;
                _awareText.gameObject.SetActive(showAware);
                _awareHalo.Show(showAware);
            }

            // Every frame while shown, so the glow follows the indicator.
            if (showAlert)
            {
                if (HPConfig.AlertedPulse.Value) Pulse(_alertText);
                _alertHalo.SyncPosition();
            }
            if (showAware)
            {
                if (HPConfig.AwarePulse.Value) Pulse(_awareText);
                _awareHalo.SyncPosition();
            }

            // Passing 0 when off makes UpdateWeaknessIcons hide every slot; the zero count also
            // changes its signature.
            bool weakOn = _contentShown && HPConfig.EnableWeaknessIcons.Value;
            if (weakOn)
            {
                if (_preview) _weakIconCount = PreviewSample.Weakness(_weakIconTypesBuf, _weakIconImmuneBuf);
                else RefreshWeaknessData(c);
            }
            UpdateWeaknessIcons(weakOn ? _weakIconCount : 0);

            // Live enemies use the row if any of the three modifier sources is active; the preview
            // decides from its sample alone.
            bool modOn = _contentShown && (_preview
                                           ? PreviewSample.EnemyHasModifierIcons
                                           : PathOfValheimanModifiers.Active
                                             || StarLevelSystemSupport.IconsOn
                                             || CreatureLevelControlSupport.IconsOn);
            if (modOn) { if (_preview) RefreshPreviewModifiers(); else RefreshModifiers(c); }
            UpdateModifierIcons(modOn ? _modTotal : 0);
        }

        /// <summary>
        /// Scale swings between 0.85 and 1.15 with a period of about 0.7 s. Unscaled time keeps it
        /// pulsing while the game's time scale is zero. PlaceIndicator resets the scale to 1.
        /// </summary>
        private static void Pulse(TextMeshProUGUI t)
        {
            float s = 1f + 0.15f * Mathf.Sin(Time.unscaledTime * 9f);
            t.rectTransform.localScale = new Vector3(s, s, 1f);
        }

        /// <summary>
        /// Read modifier icons from the supported mods and rebuild the sprite list when any of
        /// them changed.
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
                    int pov = PathOfValheimanModifiers.ReadMask(c);
                    // A positive count with a null first sprite means the sprites were not
                    // available at the last read, so the read is repeated even when the mask is
                    // unchanged.
                    bool empty = _povCount > 0 && _povSprites[0] == null;
                    int set = PathOfValheimanModifiers.IconSet;
                    if (pov != _povMask || empty || set != _povSet)
                    {
                        _povMask = pov;
                        _povSet = set;
                        _povCount = PathOfValheimanModifiers.Sprites(pov, _povSprites, out _povTotal);
                        changed = true;
                    }
                }
            }
            else if (_povMask != -1)
            {
                _povMask = -1;
                _povCount = _povTotal = 0;
                changed = true;
            }
            if (StarLevelSystemSupport.IconsOn)
            {
                if (now >= _nextSlsRead)
                {
                    _nextSlsRead = now + SlsReadInterval;
                    // ReadModifiers returns the total and writes the mask; both are compared,
                    // since the total can change without the mask.
                    long sls; int total = StarLevelSystemSupport.ReadModifiers(c, out sls);
                    if (sls != _slsMask || total != _slsTotal)
                    {
                        _slsMask = sls; _slsTotal = total;
                        _slsCount = StarLevelSystemSupport.Sprites(sls, _slsSprites);
                        changed = true;
                    }
                }
            }
            else if (_slsMask != -1)
            {
                _slsMask = -1;
                _slsCount = _slsTotal = 0;
                changed = true;
            }
            if (CreatureLevelControlSupport.IconsOn && _cllc != null)
            {
                if (!ReferenceEquals(_cllc, _cllcSeen) || _cllc.Version != _cllcVer)
                {
                    _cllcSeen = _cllc; _cllcVer = _cllc.Version; _cllcTotal = 0;
                    // The total is passed by ref and counts up from zero.
                    _cllcCount = CreatureLevelControlSupport.Sprites(_cllc.Effect, _cllc.Infusion, CllcAffix.None, _cllcSprites, 0, ref _cllcTotal);
                    changed = true;
                }
            }
            else if (_cllcSeen != null)
            {
                _cllcSeen = null; _cllcVer = -1; _cllcCount = _cllcTotal = 0;
                changed = true;
            }
            // With nothing changed, _modSprites and the totals stay as they were and _modDirty is
            // not raised.
            if (!changed) return;

            // Sources are merged in a fixed order and cut at 8 slots. Example: 5 sprites from the
            // first source and 4 from the second give n = 8 with only 3 of the second; the totals
            // still add all 9, so the row shows "+1".
            int n = 0;
            for (int i = 0; i < _povCount && n < MaxModifierIcons; i++) _modSprites[n++] = _povSprites[i];
            for (int i = 0; i < _slsCount && n < MaxModifierIcons; i++) _modSprites[n++] = _slsSprites[i];

            // The level control effect and infusion icons get a half gap between them.
            int head = n;
            for (int i = 0; i < _cllcCount && n < MaxModifierIcons; i++) _modSprites[n++] = _cllcSprites[i];
            // head + 1 is the index of the second level-control icon. It only gets the half gap
            // when both effect and infusion are non-zero, at least two sprites came back, and that
            // second sprite fit in the 8 slots. Example: head 3 and n 5 give 4.
            _modHalfAt = _cllc != null && _cllc.Effect != 0 && _cllc.Infusion != 0 && _cllcCount >= 2 && head + 1 < n ? head + 1 : -1;

            _modCount = n;
            // Uses the source totals, not the stored counts, so modifiers without a slot still
            // count toward "+N".
            _modTotal = _povTotal + _slsTotal + _cllcTotal;
            _modDirty = true;
        }

        /// <summary>
        /// Hover name, passed through the star level system support.
        /// </summary>
        private static string IdentityName(Character c)
        {
            return StarLevelSystemSupport.DisplayName(c, c.GetHoverName() ?? "");
        }

        /// Preview modifier icons, reloaded when the config version changes.
        private void RefreshPreviewModifiers()
        {
            bool empty = _modCount > 0 && _modSprites[0] == null;
            if (HPConfig.Version == _previewModCount && !empty) return;
            _previewModCount = HPConfig.Version;
            _modCount = PreviewSample.EnemyModifierSprites(_modSprites, out _modTotal);
            // A pair index at or past the loaded count means the pair was not drawn, so no half
            // gap is used.
            _modHalfAt = PreviewSample.EnemyCllcPairAt < _modCount ? PreviewSample.EnemyCllcPairAt : -1;
            _modDirty = true;
        }

        /// <summary>
        /// Called every frame from UpdateIndicators; the early return skips all layout unless
        /// sprites changed, the total changed, the config version moved, or the width of the status
        /// badges beside the row changed.
        /// </summary>
        private void UpdateModifierIcons(int total)
        {
            // Status badges beside the modifier row widen it.
            float status = HPConfig.TalentStatusBesideModifiers.Value ? _status.BesideWidth : 0f;
            if (!_modDirty && total == _modAppliedCount && _modAppliedLayout == HPConfig.Version && Mathf.Approximately(status, _modAppliedStatusW)) return;
            _modAppliedStatusW = status;
            _modDirty = false;
            _modAppliedCount = total;
            _modAppliedLayout = HPConfig.Version;

            // Capped at the configured maximum and the slot count; the rest shows as "+N".
            int configured = Mathf.Min(HPConfig.ModifierIconMax.Value, MaxModifierIcons);
            int shown = Mathf.Min(Mathf.Min(total, _modCount), configured);
            int extra = total - shown;
            string moreText = extra > 0 ? FormatModifierMore(extra) : "";
            bool hasMore = moreText.Length > 0;

            IconLook look = HPConfig.ModifierIcons;
            float size = look.Size.Value, spacing = look.Spacing.Value;

            // On the name, the row sits on one of the name's sides; without a measured name box it falls back to below.
            bool onName = HPConfig.ModifierPlace.OnName;
            NameSide side = (onName && HPConfig.ModifierPlace.NameSide != null
                                ? HPConfig.ModifierPlace.NameSide.Value : NameSide.Below);
            // Left and right need the measured name box; without it the row falls back to below
            // the name.
            if (onName && side != NameSide.Below && !_nameBoxOn) side = NameSide.Below;
            bool anySeen = shown > 0 || hasMore;
            // Height of the row: the icons or the "+N" text, whichever is taller.
            float rowH = Mathf.Max(shown > 0 ? size : 0f, hasMore ? HPConfig.ModifierMoreText.FontSize.Value : 0f);
            // A row below the name lifts the name; a row above it lifts the indicators.
            float distance = HPConfig.ModifierPlace.Distance.Value;
            // A row below the name lifts the name by the row height plus 2, so with rowH 20 the
            // name moves up 22. ApplyNameRise runs only when the value changes.
            float rise = onName && side == NameSide.Below && anySeen ? rowH + 2f : 0f;
            if (rise != _nameRise) { _nameRise = rise; ApplyNameRise(); }
            // Only an above row on the name sets this; the other sides leave the indicators where
            // they are.
            _modAboveRise = onName && side == NameSide.Above && anySeen ? rowH + distance : 0f;
            // The status anchor depends on _nameRise and _modAboveRise, which were just updated.
            UpdateStatusAnchor();

            _modMoreText.gameObject.SetActive(hasMore);
            float moreW = 0f, moreGap = spacing + 3f;
            // preferredWidth is read after the text and style are applied, so it measures the
            // actual "+N" string.
            if (hasMore) { TextFx.ApplyText(_modMoreText, HPConfig.ModifierMoreText); _modMoreText.text = moreText; moreW = _modMoreText.preferredWidth; }
            float iconsW = IconsWidth(shown, size, spacing);
            // Example: 3 icons of size 20 with spacing 4 and no half gap give 68; with "+N" the
            // row adds spacing + 3 and the text width.
            float rowW = iconsW + (hasMore ? (shown > 0 ? moreGap : 0f) + moreW : 0f);

            // A vertical row placed off the name is laid out as a column.
            bool column = !onName && HPConfig.ModifierIconOrientation.Value == BarOrientation.Vertical;
            // The column path returns early and never places status badges beside itself, so they
            // are detached here.
            if (column) _status.SetBesideRow(false, 0, 0);
            float w;
            float midH;
            if (column)
            {
                float moreH = hasMore ? HPConfig.ModifierMoreText.FontSize.Value : 0f;
                w = iconsW + (hasMore ? (shown > 0 ? moreGap : 0f) + moreH : 0f);
                midH = Mathf.Max(shown > 0 ? size : 0f, moreW);
                Spot p = Placer.Place(HPConfig.ModifierPlace, HPConfig.BarOffsetX.Value, HPConfig.BarOffsetY.Value,
                    HPConfig.BarWidth.Value, HPConfig.BarHeight.Value);
                float cx = p.CenterX(midH), cy = p.Y + (1f - p.PivotY) * w;
                LayoutModifierSlots(shown, size, spacing, look, cx, cy, true);
                if (hasMore)
                {
                    RectTransform mrt = _modMoreText.rectTransform;
                    mrt.anchorMin = mrt.anchorMax = new Vector2(0.5f, 0.5f);
                    mrt.pivot = new Vector2(0.5f, 0.5f);
                    mrt.sizeDelta = new Vector2(200f, 40f);
                    _modMoreText.alignment = TextAlignmentOptions.Midline;
                    mrt.anchoredPosition = new Vector2(cx, cy - iconsW - (shown > 0 ? moreGap : 0f) - moreH * 0.5f);
                }
                TextFx.ApplyGlow(_modMoreHalo, HPConfig.ModifierMoreText, hasMore);
                return;
            }
            // Status badges beside the row are included in the width used to place the row, so
            // icons and badges shift as one block.
            float totalW = anySeen && status > 0f ? rowW + status : rowW;

            float x, y;
            if (onName)
            {
                float dx = HPConfig.ModifierPlace.OffsetX.Value;
                float dy = HPConfig.ModifierPlace.OffsetY.Value;
                switch (side)
                {
                    case NameSide.Above:
                        // Centred on the name's x; y is the row's centre, placed so its bottom
                        // edge sits the configured distance above the name box top.
                        x = _modBaseX + dx - totalW * 0.5f;
                        y = _nameBoxT + distance + rowH * 0.5f + dy;
                        break;
                    case NameSide.Left:
                        // Right hand edge at the distance outside the glyphs.
                        x = _nameBoxL - distance - totalW + dx;
                        y = _nameLineY + dy;
                        break;
                    case NameSide.Right:
                        x = _nameBoxR + distance + dx;
                        y = _nameLineY + dy;
                        break;
                    default:
                        // Below the name, _modBaseY puts the row's bottom on the name line's
                        // bottom, which is why the name was raised by rowH + 2.
                        x = _modBaseX + dx - totalW * 0.5f;
                        y = _modBaseY + dy;
                        break;
                }
            }
            else
            {
                Spot p = Placer.Place(HPConfig.ModifierPlace, HPConfig.BarOffsetX.Value, HPConfig.BarOffsetY.Value,
                    HPConfig.BarWidth.Value, HPConfig.BarHeight.Value);
                // Left edge from the pivot: pivot 0.5 with totalW 100 starts the row 50 left of
                // the spot. KeepOffName then moves it clear of the name glyphs if they overlap.
                x = p.X - p.PivotX * totalW; y = KeepOffName(x, totalW, p.CenterY(size), rowH);
            }
            // LayoutModifierSlots takes slot 0's centre, so x is moved in by half an icon.
            LayoutModifierSlots(shown, size, spacing, look, x + size * 0.5f, y, false);
            // rowEnd covers icons and "+N" but not the badges, so the status view starts right
            // after the icons' own row.
            float rowEnd = x + rowW;
            _status.SetBesideRow(anySeen && HPConfig.TalentStatusBesideModifiers.Value, rowEnd, y);

            // Left pivot and left alignment make the text grow rightwards from just after the last
            // icon, whatever its width.
            if (hasMore)
            {
                RectTransform mrt = _modMoreText.rectTransform;
                mrt.anchorMin = mrt.anchorMax = new Vector2(0.5f, 0.5f);
                mrt.pivot = new Vector2(0f, 0.5f);
                mrt.sizeDelta = new Vector2(200f, 40f);
                _modMoreText.alignment = TextAlignmentOptions.MidlineLeft;
                mrt.anchoredPosition = new Vector2(
                    x + iconsW + (shown > 0 ? moreGap : 0f), y);
            }
            TextFx.ApplyGlow(_modMoreHalo, HPConfig.ModifierMoreText, hasMore);
        }

        /// <summary>
        /// Measure the name's own glyph box, falling back to the estimate from its width and
        /// height when the text bounds are not available.
        /// </summary>
        private void MeasureNameBox(bool nameOn, float cx, float w, float cy, float h)
        {
            _nameBoxOn = nameOn && w > 0f;
            if (!_nameBoxOn) return;
            _nameBoxL = cx - w * 0.5f; _nameBoxR = cx + w * 0.5f;
            _nameBoxB = cy - h * 0.5f; _nameBoxT = cy + h * 0.5f;
            try
            {
                _name.ForceMeshUpdate(true);
                Bounds b = _name.textBounds;
                if (b.size.x <= 0f || b.size.y <= 0f) return;
                // The rise is removed so the stored box is the unraised name, consistent with the
                // estimate and with callers that add the rise back.
                Vector2 pos = _name.rectTransform.anchoredPosition; pos.y -= _nameRise;
                _nameBoxL = pos.x + b.min.x; _nameBoxR = pos.x + b.max.x;
                _nameBoxB = pos.y + b.min.y; _nameBoxT = pos.y + b.max.y;
            }
            catch (Exception) { /* keep the estimate */ }
        }

        /// <summary>
        /// When the status badges are not placed on the name, or there is no name box, the name
        /// anchor is turned off.
        /// </summary>
        private void UpdateStatusAnchor()
        {
            Placement p = HPConfig.TalentStatusPlace;
            if (p == null || !p.OnName || !_nameBoxOn) { _status.SetNameAnchor(false, 0f, 0f); return; }
            // Above the name's glyph box, past the name's rise and an above modifier column.
            _status.SetNameAnchor(true, (_nameBoxL + _nameBoxR) * 0.5f, _nameBoxT + _nameRise + _modAboveRise + p.Distance.Value);
        }

        /// <summary>
        /// Move a row that overlaps the name's glyph box above or below it, whichever side its
        /// centre is on.
        /// </summary>
        private float KeepOffName(float left, float width, float y, float height)
        {
            if (!_nameBoxOn || width <= 0f || height <= 0f) return y;
            float bottom = y - height * 0.5f, top = y + height * 0.5f;
            if (left + width <= _nameBoxL || left >= _nameBoxR || top <= _nameBoxB || bottom >= _nameBoxT) return y;
            return y >= (_nameBoxB + _nameBoxT) * 0.5f ? _nameBoxT + 2f + height * 0.5f : _nameBoxB - 2f - height * 0.5f;
        }

        /// <summary>
        /// Gap before slot i: half the spacing at the level control pair, the full spacing elsewhere.
        /// </summary>
        private float Gap(int i, float spacing) { return i == _modHalfAt ? spacing * 0.5f : spacing; }

        /// <summary>
        /// Width of n slots with their gaps. Example: n 3, size 20, spacing 4 and _modHalfAt 2 give
        /// 60 + 4 + 2 = 66. Called with n = i, it also gives the span up to slot i.
        /// </summary>
        private float IconsWidth(int n, float size, float spacing)
        {
            if (n <= 0) return 0f;
            float total = n * size;
            for (int i = 1; i < n; i++) total += Gap(i, spacing);
            return total;
        }

        /// <summary>
        /// Slot 0's centre lands at (<paramref name="x"/>, <paramref name="y"/>) for a row; a
        /// <paramref name="column"/> runs downwards from <paramref name="y"/>. Slots past
        /// <paramref name="shown"/> are hidden.
        /// </summary>
        private void LayoutModifierSlots(int shown, float size, float spacing, IconLook look, float x, float y, bool column)
        {
            float outline = look.OutlinePx;
            Color ec = look.OutlineColor.Value;
            bool edged = outline > 0f && ec.a > 0f;
            for (int i = 0; i < MaxModifierIcons; i++)
            {
                bool show = i < shown;
                _modIcons[i].gameObject.SetActive(show);
                _modEdges[i].gameObject.SetActive(show && edged);
                if (!show) continue;
                // Per icon size factor, drawn square.
                float drawn = size * ModifierIconSprite.SizeFactor(_modSprites[i]);
                _modRects[i].sizeDelta = new Vector2(drawn, drawn);
                // Distance from slot 0's centre to slot i's centre: IconsWidth(i) plus the gap
                // before slot i. Example: i 2, size 20, spacing 4 give 40 + 4 + 4 = 48.
                float offset = IconsWidth(i, size, spacing) + (i > 0 ? Gap(i, spacing) : 0f);
                _modRects[i].anchoredPosition = column ? new Vector2(x, y - size * 0.5f - offset) : new Vector2(x + offset, y);
                _modIcons[i].sprite = _modSprites[i];
                _modIcons[i].color = Color.white;
                if (edged) SetEdge(_modEdges[i], _modEdgeRects[i], _modOutlines[i], _modSprites[i], _modRects[i], outline, ec);
            }
        }

        /// <summary>
        /// Keeps the name's x and sets y from the unraised base plus the current rise, so calling
        /// it twice never stacks the rise. The halo is moved along with the name.
        /// </summary>
        private void ApplyNameRise()
        {
            RectTransform rt = _name.rectTransform;
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, _nameBaseY + _nameRise);
            _nameHalo.SyncPosition();
        }

        /// <summary>
        /// A format string that string.Format rejects falls back to "+N", so a bad config value
        /// cannot break the row.
        /// </summary>
        private static string FormatModifierMore(int extra)
        {
            try { return string.Format(HPConfig.ModifierIconMoreFormat.Value, extra); }
            catch (FormatException) { return "+" + extra; }
        }

        /// <summary>
        /// Rate-limited to every 0.5 s. If the probe fails, the buffers keep their previous
        /// contents and the count stays unchanged.
        /// </summary>
        private void RefreshWeaknessData(Character c)
        {
            float now = Time.time;
            if (now < _nextWeakRead) return;
            _nextWeakRead = now + WeakReadInterval;

            if (!DamageModifierProbe.TryGet(c, out HitData.DamageModifiers mods)) return;
            // The level control infusion applies first, then the star level system.
            if (_cllc != null && _cllc.Infusion != 0 && HPConfig.CllcInfusionWeakness.Value)
                CreatureLevelControlSupport.ApplyInfusion(ref mods, _cllc.Infusion);
            StarLevelSystemSupport.Apply(c, ref mods);
            _weakIconCount = CollectWeaknessIcons(mods, _weakIconTypesBuf, _weakIconImmuneBuf);

            // LogWeaknessDebug only writes when the summary text differs from the last one.
            if (HPConfig.DebugLogging.Value) LogWeaknessDebug(c, mods);
        }

        private void LogWeaknessDebug(Character c, HitData.DamageModifiers m)
        {
            string summary = string.Format(
                "[weakness-icons] {0}: blunt={1} slash={2} pierce={3} chop={4} pickaxe={5} " +
                "fire={6} frost={7} lightning={8} poison={9} spirit={10}",
                c.GetHoverName(),
                m.m_blunt, m.m_slash, m.m_pierce, m.m_chop, m.m_pickaxe,
                m.m_fire, m.m_frost, m.m_lightning, m.m_poison, m.m_spirit);
            if (summary == _lastWeakLog) return;
            _lastWeakLog = summary;
            Plugin.Log.LogInfo(summary);
        }

        /// <summary>
        /// Pick <i>N</i> damage types to show, weak types (priority order)
        /// first then immune ones if there's room left. The caller's arrays are filled and the
        /// count returned.
        /// </summary>
        private static int CollectWeaknessIcons(HitData.DamageModifiers m, DamageIconSprite.IconType[] outTypes, bool[] outImmune)
        {
            // Clamped to 1 to 10, so a config of 0 still allows one icon and nothing can overrun
            // the 10-entry buffers.
            int max = Mathf.Clamp(HPConfig.WeaknessIconMax.Value, 1, MaxWeaknessIcons);
            int count = IconPriority.Length;
            bool[] selWeak = _selWeak, selImmune = _selImmune, picked = _selPicked;
            for (int i = 0; i < count; i++)
            {
                var dm = GetModifier(m, IconPriority[i]);
                selWeak[i] = dm == HitData.DamageModifier.Weak || dm == HitData.DamageModifier.VeryWeak
                             || dm == HitData.DamageModifier.SlightlyWeak;
                selImmune[i] = dm == HitData.DamageModifier.Immune;
            }

            int total = 0;
            for (int i = 0; i < count; i++) picked[i] = false;
            // Weak types first, immune types only fill what is left
            for (int i = 0; i < count && total < max; i++) if (selWeak[i])   { picked[i] = true; total++; }
            for (int i = 0; i < count && total < max; i++) if (selImmune[i]) { picked[i] = true; total++; }

            // Emit in priority order
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                if (!picked[i]) continue;
                outTypes[n] = IconPriority[i];
                outImmune[n] = selImmune[i];
                n++;
            }
            return n;
        }

        /// <summary>
        /// Create weakness icon slots on demand, up to <paramref name="n"/>.
        /// </summary>
        private void EnsureWeaknessSlots(int n)
        {
            n = Mathf.Min(n, MaxWeaknessIcons);
            for (int i = _weakCreated; i < n; i++)
            {
                _weakEdges[i] = CreateIconImage("WeakIconEdge" + i, out _weakEdgeRects[i]);
                _weakEdges[i].preserveAspect = true;
                _weakEdges[i].raycastTarget = false;
                _weakOutlines[i] = _weakEdges[i].gameObject.AddComponent<Outline>();
                _weakIcons[i] = CreateIconImage("WeakIcon" + i, out _weakIconRects[i]);
                _weakIcons[i].preserveAspect = true;
                _weakOverlays[i] = CreateIconImage("WeakOverlay" + i, out _weakOverlayRects[i]);
            }
            _weakCreated = Mathf.Max(_weakCreated, n);
        }

        private static HitData.DamageModifier GetModifier(HitData.DamageModifiers m, DamageIconSprite.IconType t)
        {
            switch (t)
            {
                case DamageIconSprite.IconType.Blunt:      return m.m_blunt;
                case DamageIconSprite.IconType.Slash:      return m.m_slash;
                case DamageIconSprite.IconType.Pierce:     return m.m_pierce;
                case DamageIconSprite.IconType.Chop:       return m.m_chop;
                case DamageIconSprite.IconType.Pickaxe:    return m.m_pickaxe;
                case DamageIconSprite.IconType.Fire:       return m.m_fire;
                case DamageIconSprite.IconType.Frost:      return m.m_frost;
                case DamageIconSprite.IconType.Lightning:  return m.m_lightning;
                case DamageIconSprite.IconType.Poison:     return m.m_poison;
                case DamageIconSprite.IconType.Spirit:     return m.m_spirit;
                // Any type not in the switch counts as Normal, which the collector never picks.
                default:                                   return HitData.DamageModifier.Normal;
            }
        }

        /// <summary>
        /// Lay out and colour the weakness icons and hide any beyond <paramref name="count"/>.
        /// Called every Tick; skipped while the icon set and the layout version are unchanged.
        /// </summary>
        private void UpdateWeaknessIcons(int count)
        {
            // Signature over the count, the icon types and their immune flags.
            int sig = count;
            for (int i = 0; i < count; i++)
                sig = sig * 31 + ((int)_weakIconTypesBuf[i] * 2 + (_weakIconImmuneBuf[i] ? 1 : 0));
            if (sig == _weakAppliedSig && _weakAppliedLayout == HPConfig.Version) return;
            _weakAppliedSig = sig;
            _weakAppliedLayout = HPConfig.Version;

            IconLook look = HPConfig.WeaknessIcons;
            float size = look.Size.Value, spacing = look.Spacing.Value;
            // Example: 3 icons of size 18 with spacing 4 give 62, and pivot 0.5 then starts the
            // row 31 left of the spot.
            float total = count > 0 ? count * size + (count - 1) * spacing : 0f;
            float outline = look.OutlinePx;
            Color ec = look.OutlineColor.Value;
            bool edged = outline > 0f && ec.a > 0f;
            float bx = HPConfig.BarOffsetX.Value, by = HPConfig.BarOffsetY.Value;

            // x is the left edge of the row
            Spot p = Placer.Place(HPConfig.WeaknessPlace, bx, by, HPConfig.BarWidth.Value, HPConfig.BarHeight.Value);
            // Stacked placements below the bar move down past the armor and stagger strips, by the
            // amount computed in UpdateStack.
            if (Stacked(HPConfig.WeaknessPlace)) p.Y -= _stackShift;
            float x = p.X - p.PivotX * total, y = p.CenterY(size);

            EnsureWeaknessSlots(count);
            // Loops over every created slot, not just count, so slots left over from a longer
            // earlier list are hidden.
            for (int i = 0; i < _weakCreated; i++)
            {
                bool show = i < count;
                // A dedicated immune sprite replaces the normal icon; without one, the normal icon
                // is shown with an overlay on top.
                var immuneSprite = show && _weakIconImmuneBuf[i] ? DamageIconSprite.GetImmune(_weakIconTypesBuf[i]) : null;
                _weakIcons[i].gameObject.SetActive(show);
                _weakEdges[i].gameObject.SetActive(show && edged);
                _weakOverlays[i].gameObject.SetActive(show && _weakIconImmuneBuf[i] && immuneSprite == null);
                if (!show) continue;

                Vector2 pos = new Vector2(x + size * 0.5f + i * (size + spacing), y);
                _weakIconRects[i].sizeDelta = new Vector2(size, size);
                _weakIconRects[i].anchoredPosition = pos;
                _weakIcons[i].sprite = immuneSprite != null ? immuneSprite : DamageIconSprite.Get(_weakIconTypesBuf[i]);
                if (edged) SetEdge(_weakEdges[i], _weakEdgeRects[i], _weakOutlines[i], _weakIcons[i].sprite, _weakIconRects[i], outline, ec);

                // Only when there is no dedicated immune sprite to read instead.
                if (_weakIconImmuneBuf[i] && immuneSprite == null)
                {
                    _weakOverlayRects[i].sizeDelta = new Vector2(size, size);
                    _weakOverlayRects[i].anchoredPosition = pos;
                    bool slashImmune = _weakIconTypesBuf[i] == DamageIconSprite.IconType.Slash;
                    // Slash gets its own overlay variant; every other immune type uses the shared
                    // one.
                    _weakOverlays[i].sprite = DamageIconSprite.GetImmuneOverlay(slashImmune);
                }
            }
        }

        /// <summary>
        /// The preview shows the sample value without the flash. For a live target, a drop from
        /// above 0.5 to below 0.05 between two frames shows the bar full and flashing for
        /// StaggerFlashSeconds. Example: 0.8 then 0.02 triggers the flash, while 0.3 then 0 does
        /// not.
        /// </summary>
        private void UpdateStagger(Character c)
        {
            float sp = 0f;
            // An unreadable value hides the bar and leaves _prevStagger untouched.
            if (!HPConfig.EnableStaggerBar.Value || !ReadStagger(c, out sp))
            {
                _stagger.SetVisible(false);
                return;
            }

            if (_preview)
            {
                bool full = sp >= 0.999f;
                bool show = !HPConfig.StaggerBarOnlyWhenActive.Value || sp > 0.01f;
                _stagger.SetVisible(show);
                if (show) _stagger.Tick(sp, full);
                return;
            }

            float now = Time.time;
            // Stagger usually decays to zero rather than snapping, so the flash needs the knee
            // of the fall rather than the literal zero frame.
            if (_prevStagger > 0.5f && sp < 0.05f) _staggerFlashUntil = now + HPConfig.StaggerFlashSeconds.Value;
            _prevStagger = sp;
            bool flash = now < _staggerFlashUntil;
            // The flash keeps the bar visible even when it is set to show only while active and
            // the value is near zero.
            bool visible = (!HPConfig.StaggerBarOnlyWhenActive.Value || sp > 0.01f) || flash;
            _stagger.SetVisible(visible);
            if (visible) _stagger.Tick(flash ? 1f : sp, flash);
        }

        /// <summary>
        /// Returns false only when the live probe cannot read a value; the preview always succeeds.
        /// </summary>
        private bool ReadStagger(Character c, out float f)
        {
            if (_preview) { f = PreviewSample.Stagger; return true; }
            return StaggerProbe.TryGet(c, out f);
        }

        /// <summary>
        /// Refresh the HP text only when displayed value changes (whole HP cleanest).
        /// </summary>
        private void UpdateHealthText(float cur, float max)
        {
            int curI = Mathf.CeilToInt(cur);
            int maxI = Mathf.CeilToInt(max);
            if (!_textDirty && curI == _lastCur && maxI == _lastMax) return;
            _lastCur = curI;
            _lastMax = maxI;
            _textDirty = false;

            bool abbrev = HPConfig.AbbreviateLargeNumbers.Value;
            bool showCur = HPConfig.ShowCurrentHealth.Value;
            bool showMax = HPConfig.ShowMaxHealth.Value;
            if (showCur && showMax)
                _hpText.text = TextFx.Abbreviate(curI, abbrev) + " / " + TextFx.Abbreviate(maxI, abbrev);
            else if (showCur)
                _hpText.text = TextFx.Abbreviate(curI, abbrev);
            else if (showMax)
                _hpText.text = TextFx.Abbreviate(maxI, abbrev);
            else
                _hpText.text = "";
            // Keeps the halo's text copy in step with the new string.
            _hpHalo.SyncText();
        }

        /// <summary>
        /// The finally block restores the inactive state even if the layout throws.
        /// </summary>
        private void ApplyLayout()
        {
            // Text is measured during layout, so the content has to be active meanwhile.
            bool wasActive = _content.gameObject.activeSelf;
            if (!wasActive) _content.gameObject.SetActive(true);
            try { ApplyLayoutCore(); }
            finally { if (!wasActive) _content.gameObject.SetActive(false); }
        }

        private void ApplyLayoutCore()
        {
            // Stamped before any work, so a layout that throws partway is not retried every frame
            // until the config version changes.
            _layoutVersion = HPConfig.Version;

            float bx = HPConfig.BarOffsetX.Value;
            float by = HPConfig.BarOffsetY.Value;
            float bw = HPConfig.BarWidth.Value;
            float bh = HPConfig.BarHeight.Value;

            _bar.Root.gameObject.SetActive(HPConfig.EnableHealthBar.Value);
            _bar.ApplyLayout();
            _stagger.ApplyLayout(bx, by, bw, bh);
            _ailments.ApplyLayout(bx, by, bw, bh);
            _status.ApplyLayout(bx, by, bw, bh);
            _armorBar.ApplyLayout(bx, by, bw, bh);

            bool nameOn = HPConfig.EnableEnemyName.Value;
            TextSet ns = HPConfig.NameText;
            float nameFont = ns.FontSize.Value;
            _name.gameObject.SetActive(nameOn);
            TextFx.ApplyText(_name, ns);
            // Reset to no-wrap and overflow on every layout, so preferredWidth measures the
            // single-line width before the wrap decision.
            _name.textWrappingMode = TextWrappingModes.NoWrap;
            _name.overflowMode = TextOverflowModes.Overflow;
            _name.text = DisplayName();
            Spot np = Placer.Place(HPConfig.NamePlace, bx, by, bw, bh);
            float nameCY = np.CenterY(nameFont);
            TextFx.PlaceAt(_name, np, nameFont, TextBox);
            float nameW = _name.preferredWidth, nameH = _name.preferredHeight;

            // Wrap a name wider than the bar plus the allowed extra width onto a second line.
            float wrapW = bw + HPConfig.NameWrapExtraWidth.Value;
            _nameExtraH = 0f;
            // Example: bar width 200 and extra width 40 give wrapW 240. A 300-wide name then wraps
            // into a 240-wide box two lines high with a bottom pivot at the line's bottom, so the
            // second line grows upward. Horizontal alignment follows the placement pivot.
            if (nameOn && HPConfig.NameWrap.Value && nameW > wrapW)
            {
                RectTransform nrt = _name.rectTransform;
                _name.textWrappingMode = TextWrappingModes.Normal;
                _name.overflowMode = TextOverflowModes.Ellipsis;
                _name.alignment = np.PivotX < 0.25f ? TextAlignmentOptions.BottomLeft
                                  : np.PivotX > 0.75f ? TextAlignmentOptions.BottomRight
                                  : TextAlignmentOptions.Bottom;
                nrt.pivot = new Vector2(np.PivotX, 0f);
                nrt.sizeDelta = new Vector2(wrapW, nameH * 2f + 2f);
                nrt.anchoredPosition = new Vector2(np.X, nameCY - nameH * 0.5f);
                nameW = wrapW;
                _nameExtraH = nameH;
            }
            // Read before ApplyNameRise so the base is unraised. ApplyNameRise then reapplies
            // whatever rise the modifier row last set.
            _nameBaseY = _name.rectTransform.anchoredPosition.y;
            TextFx.ApplyGlow(_nameHalo, ns, nameOn);

            _nameLineH = nameH;
            ApplyNameRise();

            bool hpOn = HPConfig.EnableHealthText.Value;
            _hpText.gameObject.SetActive(hpOn);
            TextFx.ApplyText(_hpText, HPConfig.HealthText);
            TextFx.PlaceAt(_hpText, Placer.Place(HPConfig.HealthTextPlace, bx, by, bw, bh), HPConfig.HealthText.FontSize.Value, TextBox);
            TextFx.ApplyGlow(_hpHalo, HPConfig.HealthText, hpOn);

            // The level shows only from the configured minimum level on.
            bool levelOn = HPConfig.EnableEnemyLevel.Value && !(_level < HPConfig.EnemyLevelMinimum.Value);
            TextSet ls = HPConfig.LevelText;
            _levelText.gameObject.SetActive(levelOn);
            if (levelOn)
            {
                TextFx.ApplyText(_levelText, ls);
                _levelText.text = FormatLevel();
                TextFx.PlaceAt(_levelText, Placer.Place(HPConfig.LevelPlace, bx, by, bw, bh), ls.FontSize.Value, TextBox);
            }
            TextFx.ApplyGlow(_levelHalo, ls, levelOn);

            // Uses the current _stackShift, so stars keep their stacked position across a
            // relayout.
            LayoutStars(bx, by, bw, bh);

            // Hidden until the next tick shows them again.
            _alertShown = _awareShown = false;
            _alertText.gameObject.SetActive(false);
            _awareText.gameObject.SetActive(false);

            // The modifier row centres on the name.
            float nameSpanW = nameOn ? nameW : 0f;
            float cx = np.CenterX(nameSpanW);
            _modBaseX = cx;
            // Example: name centre 40, line height 24 and icon size 20 give 38, so the row spans
            // 28 to 48 and its bottom meets the name line's bottom at 28.
            _modBaseY = nameCY - _nameLineH * 0.5f + HPConfig.ModifierIcons.Size.Value * 0.5f;
            _modDirty = true;

            // The name band, including a wrapped second line, that name placements use.
            float nameBandY = nameCY + _nameExtraH * 0.5f, nameBandH = nameFont + _nameExtraH;
            _nameLineY = nameCY;
            MeasureNameBox(nameOn, cx, nameSpanW, nameBandY, nameBandH);
            UpdateStatusAnchor();
            _alertOnName = HPConfig.AlertedPlace.OnName;
            _awareOnName = HPConfig.AwarePlace.OnName;
            _alertAbove = HPConfig.AlertedPlace.Position.Value == BarPos.Above;
            _awareAbove = HPConfig.AwarePlace.Position.Value == BarPos.Above;
            _alertPosFull = PlaceIndicator(_alertText, _alertHalo, HPConfig.AlertedSymbol.Value,
                HPConfig.AlertedText, HPConfig.AlertedPlace, cx, nameBandY, nameSpanW, nameBandH, bx, by, bw, bh);
            _awarePosFull = PlaceIndicator(_awareText, _awareHalo, HPConfig.AwareSymbol.Value,
                HPConfig.AwareText, HPConfig.AwarePlace, cx, nameBandY, nameSpanW, nameBandH, bx, by, bw, bh);

            // Forces the HP text to be rewritten with the freshly applied text style.
            _textDirty = true;
        }

        /// <summary>Display name, through creature level control when it applies.</summary>
        private string DisplayName()
        {
            if (_preview)
            {
                _previewCllc.Effect = PreviewSample.CllcEffect;
                _previewCllc.Infusion = PreviewSample.CllcInfusion;
                return CreatureLevelControlSupport.PreviewName(_previewCllc, _rawName, false);
            }
            return _cllc == null ? _rawName
                : CreatureLevelControlSupport.DisplayName(_cllc, _prefab, _rawName, false);
        }

        /// Star colour from the level control effect when that option is on, the configured colour otherwise.
        private Color StarColor()
        {
            Color fallback = HPConfig.EnemyStarColor.Value;
            CllcInfo c = _preview ? _previewCllc : _cllc;
            if (_preview) c.Effect = PreviewSample.CllcEffect;
            if (c == null || c.Effect == 0) return fallback;
            return CreatureLevelControlSupport.EffectAsColor
                ? CreatureLevelControlSupport.StarColor(c.Effect, fallback) : fallback;
        }

        private string FormatLevel()
        {
            try { return string.Format(HPConfig.EnemyLevelFormat.Value, _level); }
            catch (FormatException) { return _level.ToString(); }
        }

        /// <summary>
        /// Whether a placement below the bar is pushed down by the bars stacked under the health bar.
        /// </summary>
        private static bool Stacked(Placement p) { return HPConfig.StackBelowHealthBar.Value && !p.OnName && p.Position.Value == BarPos.Below; }

        /// <summary>
        /// Shifts below 0.01 are ignored, so small float changes do not relayout every frame.
        /// Example: armor extent 6 and stagger extent 8 move stacked items 14 down and force the
        /// damage-type icons to lay out again.
        /// </summary>
        private void UpdateStack()
        {
            // The armor bar pushes the stagger bar down; both push stacked stars and weakness icons.
            bool on = HPConfig.StackBelowHealthBar.Value;
            float shift = on ? _armorBar.StackExtent : 0f;
            float strip = on ? _stagger.StackExtent : 0f;
            _stagger.SetStackShift(shift);
            float total = shift + strip;
            if (Mathf.Abs(total - _stackShift) < 0.01f) return;
            _stackShift = total;

            LayoutStars(HPConfig.BarOffsetX.Value, HPConfig.BarOffsetY.Value,
                        HPConfig.BarWidth.Value, HPConfig.BarHeight.Value);
            _weakAppliedSig = int.MinValue;
        }

        /// <summary>
        /// Shows level minus one stars; level 3 gives two. When the count passes min(EnemyStarMax,
        /// 8), one star and a count text are drawn instead. Example: EnemyStarMax 5 at level 9
        /// gives one star followed by the formatted 8.
        /// </summary>
        private void LayoutStars(float bx, float by, float bw, float bh)
        {
            IconLook look = HPConfig.StarIcons;
            float size = look.Size.Value;
            float spacing = look.Spacing.Value;
            float outline = look.OutlinePx;
            int stars = HPConfig.EnableEnemyStars.Value ? Mathf.Max(_level - 1, 0) : 0;
            Color col = StarColor();

            int max = Mathf.Min(HPConfig.EnemyStarMax.Value, MaxStarSlots);
            bool overflow = stars > max;
            int visible = overflow ? 1 : stars;

            float countW = 0f;
            float countGap = spacing + 3f;
            _starCountText.gameObject.SetActive(overflow);
            if (overflow)
            {
                TextFx.ApplyText(_starCountText, HPConfig.StarCountText);
                _starCountText.text = FormatStarCount(stars);
                countW = _starCountText.preferredWidth;
            }

            float starsW = visible > 0 ? visible * size + (visible - 1) * spacing : 0f;
            float totalW = starsW + (overflow ? countGap + countW : 0f);

            Spot p = Placer.Place(HPConfig.StarPlace, bx, by, bw, bh);
            if (Stacked(HPConfig.StarPlace)) p.Y -= _stackShift;
            float left = p.X - p.PivotX * totalW;
            float cy = p.CenterY(size);

            for (int i = 0; i < MaxStarSlots; i++)
            {
                bool show = i < visible;
                _stars[i].gameObject.SetActive(show);
                bool outlined = show && outline > 0f;
                _starOutlines[i].gameObject.SetActive(outlined);
                if (!show) continue;
                Vector2 pos = new Vector2(left + size * 0.5f + i * (size + spacing), cy);
                _starRects[i].sizeDelta = new Vector2(size, size);
                _starRects[i].anchoredPosition = pos;
                _stars[i].color = col;
                if (outlined)
                {
                    // The outline image is a larger star behind the real one, grown by the outline
                    // width on every side.
                    _starOutlineRects[i].sizeDelta = new Vector2(size + outline * 2f, size + outline * 2f);
                    _starOutlineRects[i].anchoredPosition = pos;
                    _starOutlines[i].color = look.OutlineColor.Value;
                }
            }

            if (overflow)
            {
                RectTransform crt = _starCountText.rectTransform;
                crt.anchorMin = crt.anchorMax = new Vector2(0.5f, 0.5f);
                // Left pivot, so the count starts just after the last star plus spacing + 3.
                crt.pivot = new Vector2(0f, 0.5f);
                crt.sizeDelta = new Vector2(200f, 40f);
                _starCountText.alignment = TextAlignmentOptions.MidlineLeft;
                crt.anchoredPosition = new Vector2(
                    left + starsW + countGap, cy);
            }
            TextFx.ApplyGlow(_starCountHalo, HPConfig.StarCountText, overflow);
        }

        /// <summary>
        /// A format string that string.Format rejects falls back to "x" plus the count.
        /// </summary>
        private string FormatStarCount(int stars)
        {
            try { return string.Format(HPConfig.EnemyStarCountFormat.Value, stars); }
            catch (FormatException) { return "x" + stars; }
        }

        /// <summary>
        /// Place one indicator, relative to the name or to the bar, and return its position while
        /// the bars are shown.
        /// </summary>
        private static Vector2 PlaceIndicator(TextMeshProUGUI t, TextHalo halo, string symbol, TextSet look,
                                              Placement place, float nameCx, float nameCy, float nameW,
                                              float nameH, float bx, float by, float bw, float bh)
        {
            TextFx.ApplyText(t, look);
            t.text = symbol;
            float f = look.FontSize.Value;
            RectTransform rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(80f, 80f);
            rt.localScale = Vector3.one;
            t.alignment = TextAlignmentOptions.Midline;
            Spot sp = place.OnName
                ? Placer.Place(place, nameCx, nameCy, nameW, nameH) : Placer.Place(place, bx, by, bw, bh);
            Vector2 pos = new Vector2(sp.CenterX(f), sp.CenterY(f));
            rt.anchoredPosition = pos;
            TextFx.ApplyGlow(halo, look, true);
            halo.Show(false);
            return pos;
        }
    }
}
