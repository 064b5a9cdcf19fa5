/*
 * Shows a row of status effect icons for one enemy or boss and keeps it up to date each frame
 * through Tick. Every quarter second Tick reads effects from the character's ZDO, or from sample
 * data in preview mode, into parallel per-slot arrays. It rebuilds the row only when the layout is
 * marked dirty or the set of effect hashes changed. Between reads it counts the remaining seconds
 * down locally and pulses icons that are close to expiring. ApplyLayout, SetNameAnchor and
 * SetBesideRow store placement inputs and mark the row dirty, and LayoutRow picks the matching
 * placement mode.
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
    /// The talent tree's status effect icon row, drawn on the bar widget: beside the name, above
    /// the name, or at a spot placed around the bar.
    /// </summary>
    internal sealed class StatusEffectsView
    {
        /// <summary>
        /// Caps every per-slot array, and the configured maximum is clamped to it in ReadNow.
        /// </summary>
        private const int MaxSlots = 8;
        private const float ReadInterval = 0.25f;

        private readonly RectTransform _parent;
        private readonly TMP_FontAsset _font;
        private readonly bool _boss;

        private RectTransform _root;
        private Image[] _icons;
        private Image[] _edges;
        private Outline[] _outlines;
        private RectTransform[] _iconRects, _edgeRects;

        /// <summary>
        /// Parallel arrays indexed by slot, and only the first _count entries are meaningful. A
        /// negative entry in _seconds means the effect has no timer.
        /// </summary>
        private readonly Sprite[] _sprites = new Sprite[MaxSlots];
        private readonly int[] _hashes = new int[MaxSlots];
        private readonly float[] _seconds = new float[MaxSlots];
        private readonly bool[] _blink = new bool[MaxSlots];
        private int _count;
        private bool _visible;

        /// <summary>
        /// Starts true so the first read always leads to a layout.
        /// </summary>
        private bool _dirty = true;
        private float _bw = 140f, _bh = 14f;

        private float _nextRead;
        /// <summary>
        /// Snapshot of the hashes last laid out. A _laidCount of -1 never equals a real count, so
        /// the next read is forced to rebuild the row.
        /// </summary>
        private readonly int[] _laidHashes = new int[MaxSlots];
        private int _laidCount = -1;

        private bool _onName;
        private float _nameCx, _nameBottom;
        private bool _beside;
        private float _besideX, _besideY;

        private float _bx, _by;
        /// <summary>
        /// Character whose ZDO is cached in _zdo, so the ZNetView lookup runs only when the target
        /// changes.
        /// </summary>
        private Character _for;
        private ZDO _zdo;

        public StatusEffectsView(RectTransform parent, TMP_FontAsset font, bool boss)
        {
            _parent = parent;
            _font = font;
            _boss = boss;
        }

        private bool On => _boss ? HPConfig.EnableTalentStatusBosses.Value : HPConfig.EnableTalentStatusEnemies.Value;
        private Placement Place => _boss ? HPConfig.BossTalentStatusPlace : HPConfig.TalentStatusPlace;
        private IconLook Look => _boss ? HPConfig.BossTalentStatusIcons : HPConfig.TalentStatusIcons;

        public void ApplyLayout(float barCenterX, float barCenterY, float barWidth, float barHeight)
        {
            _bx = barCenterX;
            _by = barCenterY;
            // Clamped so a zero or negative bar size cannot collapse the placement maths.
            _bw = Mathf.Max(20f, barWidth);
            _bh = Mathf.Max(1f, barHeight);
            _dirty = true;
        }

        public void SetNameAnchor(bool on, float centerX, float bottom)
        {
            // Returns early when nothing changed; coordinates are ignored while off. Approximately
            // keeps tiny float jitter from forcing a relayout every frame.
            if (on == _onName && (!on || (Mathf.Approximately(centerX, _nameCx) && Mathf.Approximately(bottom, _nameBottom)))) return;
            _onName = on; _nameCx = centerX; _nameBottom = bottom;
            _dirty = true;
        }

        /// <summary>Pixel width the row occupies when drawn beside the name, 0 when it is idle.</summary>
        public float BesideWidth
        {
            get
            {
                if (_boss || _count <= 0 || !On || !TalentTreeStatusEffects.Active) return 0f;
                IconLook look = Look;
                float size = look.Size.Value;
                float gap = look.Spacing.Value;
                // Includes one leading gap, to match LayoutRow's beside start of _besideX + gap.
                // With size 24, gap 4 and 3 icons: 4 + 72 + 8 = 84.
                return gap + _count * size + (_count - 1) * gap;
            }
        }

        /// <summary>
        /// The row sits on the name's own line, starting right of <paramref name="leftX"/> and
        /// vertically centred at <paramref name="y"/>. Never used for bosses.
        /// </summary>
        public void SetBesideRow(bool on, float leftX, float y)
        {
            // Forced off for bosses, so a boss view never switches into beside mode.
            if (_boss) on = false;
            if (on == _beside && (!on || (Mathf.Approximately(leftX, _besideX) && Mathf.Approximately(y, _besideY)))) return;
            _beside = on; _besideX = leftX; _besideY = y;
            _dirty = true;
        }

        public void Hide()
        {
            // Resets the read timer, the laid count and the cached target, so the next Tick reads
            // at once, re-resolves the ZDO and rebuilds the row.
            _count = 0;
            _laidCount = -1;
            _for = null;
            _zdo = null;
            _nextRead = 0f;
            if (_visible)
            {
                _visible = false;
                if (_root != null) _root.gameObject.SetActive(false);
            }
        }

        public void Tick(Character c, float dt, bool sample = false)
        {
            // Preview mode (sample) may run with a null character. A preview count of 0 or less
            // hides the row, like a disabled feature does.
            if (!On || (!sample && c == null) || !TalentTreeStatusEffects.Active || (sample && HPConfig.PreviewTalentStatusEffects.Value <= 0))
            {
                Hide();
                return;
            }

            float now = Time.unscaledTime;
            if (now >= _nextRead || _dirty)
            {
                // A dirty layout without a due read only lays out again with the current data.
                if (now >= _nextRead)
                {
                    // Live views get a random extra of up to 0.05 s, so several views do not all
                    // read on the same frames. Previews keep the fixed interval.
                    _nextRead = now + ReadInterval + (sample ? 0f : UnityEngine.Random.value * 0.05f);
                    ReadNow(c, sample);
                }

                // Rebuilds on a dirty layout, a changed count, or the same count with different
                // hashes.
                if (_dirty || _laidCount != _count || !SameSet())
                    LayoutRow();
            }
            else
            {
                for (int i = 0; i < _count; i++)
                {
                    // Seconds without a timer (negative) are left alone. Timed ones stop at 0
                    // until the next read replaces them.
                    if (_seconds[i] >= 0f)
                        _seconds[i] = Mathf.Max(0f, _seconds[i] - dt);
                }
            }

            if (_count > 0) UpdateBlink();
        }

        private void ReadNow(Character c, bool sample)
        {
            // A configured maximum above 8 still fills at most MaxSlots entries.
            int max = Mathf.Min(HPConfig.TalentStatusMax.Value, MaxSlots);
            if (sample)
            {
                _count = TalentTreeStatusEffects.ReadSample(HPConfig.PreviewTalentStatusEffects.Value, _sprites, _hashes, _seconds, max);
                return;
            }

            if (c != _for)
            {
                _for = c;
                var view = c.GetComponent<ZNetView>();
                // An invalid or missing ZNetView leaves _zdo null, and that null is passed to
                // Read.
                _zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            }
            _count = TalentTreeStatusEffects.Read(_zdo, _sprites, _hashes, _seconds, max);
        }

        private bool SameSet()
        {
            // Compares only the first _count hashes; a count mismatch is caught separately in Tick
            // before this runs.
            for (int i = 0; i < _count; i++)
                if (_laidHashes[i] != _hashes[i]) return false;
            return true;
        }

        // ------------------------------------------------------------------ layout

        private void EnsureSlots()
        {
            // Slots are built once, on the first non-empty layout, and then reused.
            if (_root != null) return;
            _root = UiFactory.Rect(_boss ? "BossTalentStatus" : "TalentStatus", _parent);
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = Vector2.zero;
            _icons = new Image[MaxSlots];
            _edges = new Image[MaxSlots];
            _outlines = new Outline[MaxSlots];
            _iconRects = new RectTransform[MaxSlots];
            _edgeRects = new RectTransform[MaxSlots];
            for (int i = 0; i < MaxSlots; i++)
            {
                // Edge first so the icon is painted over its centre.
                _edges[i] = CreateImage("Edge" + i, out _edgeRects[i]);
                _outlines[i] = _edges[i].gameObject.AddComponent<Outline>();
                _icons[i] = CreateImage("Icon" + i, out _iconRects[i]);
            }
        }

        private Image CreateImage(string name, out RectTransform rt)
        {
            Image img = UiFactory.Solid(name, _root, out rt);
            img.type = Image.Type.Simple;
            img.raycastTarget = false;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            img.gameObject.SetActive(false);
            return img;
        }

        private void LayoutRow()
        {
            // The snapshot is taken before the empty check, so an empty set also counts as laid
            // and is not rebuilt every read.
            _dirty = false;
            _laidCount = _count;
            for (int i = 0; i < _count; i++) _laidHashes[i] = _hashes[i];
            if (_count <= 0)
            {
                if (_visible)
                {
                    _visible = false;
                    if (_root != null) _root.gameObject.SetActive(false);
                }
                return;
            }
            EnsureSlots();
            if (!_visible)
            {
                _visible = true;
                _root.gameObject.SetActive(true);
            }

            IconLook look = Look;
            float size = look.Size.Value;
            float gap = look.Spacing.Value;
            // With 3 icons of size 24 and gap 4, the width is 72 + 8 = 80.
            float width = _count * size + (_count - 1) * gap;

            float left, centerY;
            if (_beside)
            {
                // Beside mode starts one gap right of the name's end and centres the icons on the
                // name's line.
                left = _besideX + gap + Place.OffsetX.Value;
                centerY = _besideY + Place.OffsetY.Value;
            }
            else if (_onName && !_boss)
            {
                left = _nameCx - width * 0.5f + Place.OffsetX.Value;
                // Name mode centres the row on the name and lifts its centre half an icon above
                // _nameBottom, so the icons' lower edge sits on the name's bottom.
                centerY = _nameBottom + size * 0.5f + Place.OffsetY.Value;
            }
            else
            {
                Spot spot = Placer.Place(Place, _bx, _by, _bw, _bh, 0f);
                // The spot's pivot picks which part of the row lands on spot.X. With pivot 0.5 and
                // width 80, left = X - 40.
                left = spot.X - spot.PivotX * width;
                centerY = spot.CenterY(size);
            }

            float outPx = look.OutlinePx;
            Color outColor = look.OutlineColor.Value;
            // Edges are drawn only when both the outline width and the outline alpha are positive.
            bool edged = outPx > 0f && outColor.a > 0f;

            // Runs over all slots so that slots beyond _count are switched off. A slot with a null
            // sprite stays hidden but keeps its place, leaving a gap.
            for (int i = 0; i < MaxSlots; i++)
            {
                bool on = i < _count && _sprites[i] != null;
                _icons[i].gameObject.SetActive(on);
                _edges[i].gameObject.SetActive(on && edged);
                if (!on) continue;

                _iconRects[i].sizeDelta = new Vector2(size, size);
                _iconRects[i].anchoredPosition = new Vector2(left + size * 0.5f + i * (size + gap), centerY);
                _icons[i].sprite = _sprites[i];
                // Resets any alpha left over from blinking whenever the row is rebuilt.
                _icons[i].color = Color.white;
                if (edged) EnemyHudWidget.SetEdge(_edges[i], _edgeRects[i], _outlines[i], _sprites[i], _iconRects[i], outPx, outColor);
            }
        }

        /// <summary>
        /// Pulses the icon of a buff that is about to run out. Driven every frame off unscaled
        /// time rather than the 0.25 s read tick, so the pulse is smooth.
        /// </summary>
        private void UpdateBlink()
        {
            if (_root == null || !_visible) return;

            float warn = HPConfig.TalentStatusWarnSeconds.Value;
            // Sine pulse between full and dim.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 9f);

            for (int i = 0; i < _count && i < MaxSlots; i++)
            {
                if (_icons[i] == null) continue;
                if (!_icons[i].gameObject.activeSelf) continue;

                float s = _seconds[i];
                // A warn time of 0 turns blinking off, and effects without a timer (negative
                // seconds) never blink.
                bool blink = warn > 0f && s >= 0f && s <= warn;
                // Skips icons that are neither blinking nor just stopped blinking, so full alpha
                // is restored only once, on the frame blinking ends.
                if (!blink && !_blink[i]) continue;
                _blink[i] = blink;

                var col = Color.white;
                col.a = blink ? pulse : 1f;
                _icons[i].color = col;
            }
        }
    }
}
