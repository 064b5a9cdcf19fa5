/*
 * Draws one thin bar per gauge kind for a character, laid out as a row or column around a health
 * bar given by ApplyLayout, and shows only gauges whose eased value is at least 0.02. Tick reads
 * each gauge, or a preview sample, eases its shown value toward the reading and counts the ones to
 * draw. It then sizes and centres the stack from the config, and lays out, colours and fills each
 * drawn bar in turn. A bar's layout is rebuilt only when its size or the config version changes.
 * Hide, when the view was shown, zeroes the eased values so the view fills up again from empty.
 */
using HPBarheim.Compat;
using HPBarheim.Config;
using HPBarheim.Util;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    // The status ailments tracked on a mob, shown as thin bars placed around the target's health
    // bar in a fixed order, an entry only while it is on. Each bar fills by the ailment's reading,
    // takes the ailment's colour and may carry its symbol; a full bar pulses.
    internal sealed class AilmentBarsView
    {
        private readonly AilmentBarSet _cfg;
        private readonly RectTransform _root;
        private readonly HealthBarView[] _bars;
        private readonly BarStyle[] _styles;
        private readonly Image[] _icons;
        private readonly RectTransform[] _iconRects;

        // Shown values, in the order of the gauge kinds.
        private readonly float[] _shown;
        // Last size each bar was laid out at; only a change rebuilds its layout.
        private readonly float[] _lastW;
        private readonly float[] _lastH;

        private float _barX, _barY;
        private bool _visible;
        /// <summary>
        /// Config version the bar styles were last built for; -1 until the first tick records the
        /// current one.
        /// </summary>
        private int _styleVersion = -1;
        /// <summary>
        /// Health bar size used until ApplyLayout supplies one.
        /// </summary>
        private float _barW = 140f, _barH = 14f;

        private const float MinShown = 0.02f;
        /// <summary>
        /// Change per second of a shown value: a gauge goes from empty to full in a third of a
        /// second, about 0.048 per 16 ms frame.
        /// </summary>
        private const float FillSpeed = 3f;
        private const float AutoVerticalLength = 30f;
        /// <summary>
        /// Gauge kind value whose symbol is the shield and whose icon is tinted with its own
        /// colour.
        /// </summary>
        private const int ArmorKind = 6;

        public AilmentBarsView(Transform parent, AilmentBarSet settings)
        {
            _cfg = settings;
            // Every per-gauge array is indexed by position in Kinds, not by kind value.
            int n = PathOfValheimanGauges.Kinds.Length;
            _bars = new HealthBarView[n];
            _styles = new BarStyle[n];
            _icons = new Image[n];
            _iconRects = new RectTransform[n];
            _shown = new float[n];
            _lastW = new float[n];
            _lastH = new float[n];

            // The root is a zero-size rect; Tick moves it to the stack's centre, and bars and
            // icons are placed relative to it.
            _root = UiFactory.Rect("AilmentBars", parent);
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = Vector2.zero;

            // All bars, styles and icons are made here and start hidden, so Tick only switches
            // them on and off.
            for (int i = 0; i < n; i++)
            {
                _bars[i] = new HealthBarView(_root);
                _bars[i].Root.name = "Gauge" + i;
                _bars[i].Root.gameObject.SetActive(false);
                _styles[i] = new BarStyle();
                _icons[i] = UiFactory.Solid("GaugeIcon" + i, _root, out _iconRects[i]);
                _icons[i].type = Image.Type.Simple;
                _icons[i].preserveAspect = true;
                _iconRects[i].anchorMin = _iconRects[i].anchorMax = new Vector2(0.5f, 0.5f);
                _iconRects[i].pivot = new Vector2(0.5f, 0.5f);
                _icons[i].gameObject.SetActive(false);
            }
            _root.gameObject.SetActive(false);
        }

        // The symbol for an ailment: the damage symbols for the six damage types and the shield
        // for armor.
        private static Sprite IconFor(int kind)
        {
            if (kind == ArmorKind)
                return ArmorIconSprite.Get();
            switch (kind)
            {
                case 0: return DamageIconSprite.Get(DamageIconSprite.IconType.Fire);
                case 1: return DamageIconSprite.Get(DamageIconSprite.IconType.Poison);
                case 2: return DamageIconSprite.Get(DamageIconSprite.IconType.Slash);
                case 3: return DamageIconSprite.Get(DamageIconSprite.IconType.Frost);
                case 4: return DamageIconSprite.Get(DamageIconSprite.IconType.Lightning);
                case 5: return DamageIconSprite.Get(DamageIconSprite.IconType.Pierce);
                // Any other kind has no symbol, and Tick then hides its icon.
                default: return null;
            }
        }

        public void ApplyLayout(float barCenterX, float barCenterY, float barWidth, float barHeight)
        {
            _barX = barCenterX;
            _barY = barCenterY;
            // Width is kept at least 20 and height at least 1; nothing is redrawn here, and the
            // next Tick uses the new values.
            _barW = Mathf.Max(20f, barWidth);
            _barH = Mathf.Max(1f, barHeight);
        }

        public void Hide()
        {
            // While already hidden this does nothing, so the eased values are zeroed only once per
            // hide.
            if (!_visible) return;
            _visible = false;
            _root.gameObject.SetActive(false);
            for (int i = 0; i < _shown.Length; i++) _shown[i] = 0f;
        }

        public void Tick(Character c, float dt, bool sample = false)
        {
            // A preview sample draws even with no character or with the gauges inactive.
            if (!sample && (c == null || !PathOfValheimanGauges.Active)) { Hide(); return; }

            int n = _shown.Length;
            int visible = 0;
            // Opacity for full bars, swinging between 0.5 and 1 about every 0.63 seconds.
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 10f);
            for (int i = 0; i < n; i++)
            {
                float target = sample ?
                    PreviewSample.Ailment(i) :
                    PathOfValheimanGauges.Read(c, PathOfValheimanGauges.Kinds[i]);
                // Example: shown 0.2, target 1 and dt 0.016 give 0.248; the value never overshoots
                // the target.
                _shown[i] = Mathf.MoveTowards(_shown[i], target, FillSpeed * dt);
                // A gauge counts while its shown value reaches MinShown, as it is drawn, so a
                // draining gauge keeps the view open until it empties.
                if (_shown[i] >= MinShown) visible++;
            }
            if (visible == 0) { Hide(); return; }
            if (!_visible) { _visible = true; _root.gameObject.SetActive(true); }

            bool vertical = _cfg.Orientation.Value == BarOrientation.Vertical;
            float thickness = _cfg.Thickness.Value;
            float border = _cfg.Look.BorderPx;
            float length = _cfg.Length.Value;
            float spacing = Mathf.Max(0f, _cfg.Spacing.Value);
            if (length <= 0f) length = vertical ? AutoVerticalLength : _barW;

            float wide, high, stackW, stackH;
            if (vertical)
            {
                wide = thickness; high = length;
                // Vertical bars stand side by side, each one thickness wide.
                stackW = thickness * visible + spacing * (visible - 1);
                stackH = length;
            }
            else
            {
                // The length is split over at least two slots, so a single gauge fills half of it.
                // Example: length 140, spacing 4: one gauge is (140 - 4) / 2 = 68 wide; three are
                // (140 - 8) / 3 = 44 wide, a stack of 140.
                int across = Mathf.Max(2, visible);
                wide = (length - spacing * (across - 1)) / across;
                high = thickness;
                stackW = wide * visible + spacing * (visible - 1);
                stackH = thickness;
            }

            // The stack's centre comes from the health bar's box and border through the configured
            // placement.
            Spot spot = Placer.Place(_cfg.Place, _barX, _barY, _barW, _barH, border);
            _root.anchoredPosition = new Vector2(spot.CenterX(stackW), spot.CenterY(stackH));

            BarLook look = _cfg.Look;
            // The config version is compared once per tick, so a settings change restyles every
            // shown gauge in this pass and marks the hidden ones to restyle when they show again.
            bool restyle = _styleVersion != HPConfig.Version;
            _styleVersion = HPConfig.Version;
            bool glowFollows = _cfg.GlowFollowsGauge.Value;
            // Centre of the first slot; with stackW 140 and wide 44 the slots fall at -48, 0 and
            // 48.
            float slotX = -stackW * 0.5f + wide * 0.5f;

            for (int i = 0; i < n; i++)
            {
                bool on = _shown[i] >= MinShown;
                HealthBarView b = _bars[i];
                if (b.Root.gameObject.activeSelf != on) b.Root.gameObject.SetActive(on);
                bool wantIcon = on && _cfg.ShowIcons.Value;
                if (_icons[i].gameObject.activeSelf != wantIcon) _icons[i].gameObject.SetActive(wantIcon);
                // A hidden gauge keeps its old layout; on a config change its width is set to -1
                // so it is laid out again when it next shows.
                if (!on) { if (restyle) _lastW[i] = -1f; continue; }

                BarStyle s = _styles[i];
                float fill = Mathf.Clamp01(_shown[i]);
                Color element = PathOfValheimanGauges.ColorOf(PathOfValheimanGauges.Kinds[i]);
                if (restyle || wide != _lastW[i] || high != _lastH[i] || s.Width <= 0f)
                {
                    s.Width = wide; s.Height = high;
                    s.OffsetX = slotX; s.OffsetY = 0f;
                    s.FillVertical = vertical;
                    s.Phantom = false; s.LowPulse = false; s.LowThreshold = 0f;
                    look.ApplyTo(s, false);
                    // The glow takes the gauge's colour but keeps the look's glow alpha.
                    if (glowFollows) s.GlowColor = new Color(element.r, element.g, element.b, s.GlowColor.a);
                    b.ApplyLayout(s);
                    _lastW[i] = wide; _lastH[i] = high;
                }
                // The slot shifts whenever other gauges show or hide, which the size check does
                // not catch, so the position is set on every tick.
                b.Root.anchoredPosition = new Vector2(slotX, 0f);

                if (wantIcon)
                {
                    int kind = PathOfValheimanGauges.Kinds[i];
                    // The sprite is looked up once and kept; a kind with no symbol is looked up
                    // again on each tick and stays hidden.
                    if (_icons[i].sprite == null) _icons[i].sprite = IconFor(kind);
                    if (_icons[i].sprite == null) { _icons[i].gameObject.SetActive(false); }
                    else
                    {
                        float size = _cfg.IconSize.Value;
                        // The icon is placed around its own bar's slot, in the same root space as
                        // the bar.
                        Spot iconSpot = Placer.Place(_cfg.IconPlace, slotX, 0f, wide, high, border);
                        _iconRects[i].sizeDelta = new Vector2(size, size);
                        _iconRects[i].anchoredPosition = new Vector2(iconSpot.CenterX(size), iconSpot.CenterY(size));
                        // The damage symbols keep their own colours; the shield takes the armor colour.
                        Color tint = kind == ArmorKind ? PathOfValheimanGauges.ColorOf(kind) : Color.white;
                        tint.a = fill >= 0.999f ? pulse : 1f;
                        _icons[i].color = tint;
                    }
                }

                // Only drawn gauges advance the slot, so the shown bars pack together without
                // gaps.
                slotX += wide + spacing;

                // A full bar (fill at 0.999 or more) fades with the pulse; the colours are set
                // after layout, on every tick.
                float alpha = fill >= 0.999f ? pulse : 1f;
                Color flat = element;
                flat.a *= alpha;
                Color gradient = look.GradientColor.Value;
                gradient.a *= alpha;
                s.GradientStart = flat;
                // All three state colours get the same value, so the Hostile state passed below
                // draws the gauge colour, or the look's gradient colour when the gradient is on.
                s.Hostile = s.Neutral = s.Friendly = look.Gradient.Value ? gradient : flat;
                b.Tick(fill, HudState.Hostile, dt);
            }
        }
    }
}
