/*
 * Draws thin bars next to the health bar, one for each PathOfValheiman gauge kind. The constructor
 * builds a hidden HealthBarView and a BarStyle for every kind under one shared root. ApplyLayout
 * must run each frame before Tick, so Tick places the row against the current health bar
 * rectangle. Tick eases each shown value toward the value it reads. It hides everything when no
 * gauge reaches the minimum and packs the visible gauges into consecutive slots. A slot is
 * restyled only when the config version or its size changes.
 */
using System;
using HPBarheim.Compat;
using HPBarheim.Config;
using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Thin gauge bars for PathOfValheiman's ailment values, placed relative to the
    /// health bar, horizontal or vertical. One bar per gauge that currently shows a value.
    /// </summary>
    internal sealed class AilmentBarsView
    {
        /// <summary>
        /// An eased value below this counts as empty, so its bar is deactivated and takes no slot.
        /// </summary>
        private const float MinShown = 0.02f;
        private const float Gap = 2f;
        /// <summary>
        /// Step rate for MoveTowards in units per second; at 3 a gauge goes from 0 to 1 in about a
        /// third of a second.
        /// </summary>
        private const float FillSpeed = 3f;
        /// <summary>
        /// Bar length for vertical bars when the configured length is zero or negative; horizontal
        /// bars then use the health bar width instead.
        /// </summary>
        private const float AutoVerticalLength = 30f;

        private readonly AilmentBarSet _cfg;
        private readonly RectTransform _root;
        private readonly HealthBarView[] _bars;
        private readonly BarStyle[] _styles;
        /// <summary>
        /// Eased value for each gauge, indexed in the same order as PathOfValheimanGauges.Kinds.
        /// </summary>
        private readonly float[] _shown;
        /// <summary>
        /// Slot width last applied to each bar; -1 marks a bar that must restyle when it next
        /// shows.
        /// </summary>
        private readonly float[] _lastW;
        private readonly float[] _lastH;

        private float _barX, _barY;
        private bool _visible;
        /// <summary>
        /// Config version the bars were last styled for; Tick compares it with HPConfig.Version.
        /// </summary>
        private int _styleVersion = -1;
        /// <summary>
        /// Health bar size used until the first ApplyLayout call.
        /// </summary>
        private float _barW = 140f;
        private float _barH = 14f;

        public AilmentBarsView(Transform parent, AilmentBarSet settings)
        {
            _cfg = settings;
            int n = PathOfValheimanGauges.Kinds.Length;
            _bars = new HealthBarView[n];
            _styles = new BarStyle[n];
            _shown = new float[n];
            _lastW = new float[n];
            _lastH = new float[n];

            _root = Util.UiFactory.Rect("AilmentBars", parent);
            _root.anchorMax = _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = Vector2.zero;

            for (int k = 0; k < n; k++)
            {
                _bars[k] = new HealthBarView(_root);
                _bars[k].Root.name = "Gauge" + k;
                _bars[k].Root.gameObject.SetActive(false);
                _styles[k] = new BarStyle();
            }

            _root.gameObject.SetActive(false);
        }

        /// <summary>Where the health bars live. Called per frame before Tick.</summary>
        public void ApplyLayout(float barCenterX, float barCenterY, float barWidth, float barHeight)
        {
            _barX = barCenterX;
            _barY = barCenterY;
            // The floors keep auto length and placement usable; for example, a width of 10 is
            // treated as 20.
            _barW = Mathf.Max(20f, barWidth);
            _barH = Mathf.Max(1f, barHeight);
        }

        public void Hide()
        {
            // Returns early if already hidden, so repeated calls skip the SetActive call and the
            // reset.
            if (!_visible) return;
            _visible = false;
            _root.gameObject.SetActive(false);
            // Zeroing the eased values makes the bars refill from empty when they next appear.
            for (int k = 0; k < _shown.Length; k++) _shown[k] = 0f;
        }

        public void Tick(Character c, float dt, bool sample = false)
        {
            // Sample mode shows preview values regardless of the character and
            // of whether the gauges are available.
            if (!sample && (c == null || !PathOfValheimanGauges.Active)) { Hide(); return; }

            int n = _shown.Length;

            // Ease each gauge toward its value and count the visible ones.
            int visible = 0;
            // Alpha factor that swings between 0.5 and 1.0 on unscaled time; every full gauge this
            // frame shares it.
            float breath = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 10f);
            for (int k = 0; k < n; k++)
            {
                float val = sample ? PreviewSample.Ailment(k) : PathOfValheimanGauges.Read(c, PathOfValheimanGauges.Kinds[k]);
                // With dt = 0.016 the value moves at most 0.048 per frame.
                _shown[k] = Mathf.MoveTowards(_shown[k], val, FillSpeed * dt);
                if (_shown[k] >= MinShown) visible++;
            }
            if (visible == 0) { Hide(); return; }

            if (!_visible) { _visible = true; _root.gameObject.SetActive(true); }

            // Slots: one per visible gauge; a gauge that is not drawn takes no place.
            bool vertical = _cfg.Orientation.Value == BarOrientation.Vertical;
            float thick = _cfg.Thickness.Value;
            float border = _cfg.Look.BorderPx;
            float length = _cfg.Length.Value;
            if (length <= 0f) length = vertical ? AutoVerticalLength : _barW;

            float slotW, slotH, containerW, containerH;
            if (vertical)
            {
                slotW = thick;
                slotH = length;
                // For example, three visible bars of thickness 6 give 6*3 + 2*2 = 22 wide.
                containerW = thick * visible + Gap * (visible - 1);
                containerH = length;
            }
            else
            {
                // There are at least two columns, so with length 140 a single gauge gets (140-2)/2
                // = 69 rather than the full length. Three gauges get (140-4)/3 ≈ 45.3 each, and
                // the container is then 136 wide.
                int cols = Mathf.Max(2, visible);
                slotW = (length - Gap * (cols - 1)) / cols;
                slotH = thick;
                containerW = slotW * visible + Gap * (visible - 1);
                containerH = thick;
            }

            Spot spot = Placer.Place(_cfg.Place, _barX, _barY, _barW, _barH, border);
            _root.anchoredPosition = new Vector2(
                spot.CenterX(containerW), spot.CenterY(containerH));

            BarLook look = _cfg.Look;
            // A changed config version forces every slot to restyle once; a hidden one restyles
            // when it shows again.
            bool restyle = _styleVersion != HPConfig.Version;
            _styleVersion = HPConfig.Version;
            bool followGauge = _cfg.GlowFollowsGauge.Value;

            // x starts at the centre of the first slot at the container's left edge and moves
            // right by one slot plus Gap for each drawn bar. Vertical bars also step by slotW,
            // which there is the thickness.
            float x = -containerW * 0.5f + slotW * 0.5f;
            for (int k = 0; k < n; k++)
            {
                bool active = _shown[k] >= MinShown;
                HealthBarView bar = _bars[k];
                if (bar.Root.gameObject.activeSelf != active) bar.Root.gameObject.SetActive(active);
                // A bar that is hidden during a restyle frame is marked with -1, so it restyles on
                // its next show even if its size is unchanged.
                if (!active) { if (restyle) _lastW[k] = -1f; continue; }

                BarStyle s = _styles[k];
                float shown = Mathf.Clamp01(_shown[k]);
                Color col = PathOfValheimanGauges.ColorOf(PathOfValheimanGauges.Kinds[k]);

                // A Width at or below zero also forces styling.
                if (restyle || slotW != _lastW[k] || slotH != _lastH[k] || s.Width <= 0f)
                {
                    s.Width = slotW; s.Height = slotH;
                    s.OffsetX = x; s.OffsetY = 0f;
                    s.FillVertical = vertical; s.Phantom = false; s.LowPulse = false; s.LowThreshold = 0f;
                    // The look is applied after the fixed fields, and the glow override comes
                    // after it. That way the gauge colour wins but the look's glow alpha is kept.
                    look.ApplyTo(s, false);
                    if (followGauge) s.GlowColor = new Color(col.r, col.g, col.b, s.GlowColor.a);
                    bar.ApplyLayout(s);
                    _lastW[k] = slotW; _lastH[k] = slotH;
                }

                // Position is set every frame because a slot shifts as other gauges appear or
                // vanish.
                bar.Root.anchoredPosition = new Vector2(x, 0f);
                x += slotW + Gap;

                // A full gauge breathes.
                float pulse = shown >= 0.999f ? breath : 1f;
                Color fill = col;
                fill.a *= pulse;
                Color grad = look.GradientColor.Value;
                grad.a *= pulse;
                s.GradientStart = fill;
                // With Gradient on, all three disposition colours take the gradient colour while
                // GradientStart holds the gauge colour; otherwise all use the flat gauge colour.
                s.Hostile = s.Neutral = s.Friendly = look.Gradient.Value ? grad : fill;

                bar.Tick(shown, HudState.Hostile, dt);
            }
        }
    }
}
