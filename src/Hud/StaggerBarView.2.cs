/*
 * Reuses a HealthBarView as a stagger gauge. ApplyLayout writes size, orientation and look from
 * the stagger options into one shared BarStyle and places the bar against the HP bar through
 * Placer. Tick then writes the colours into that same style each frame before passing the clamped
 * fraction on. The bar starts hidden until SetVisible turns it on.
 */
using HPBarheim.Config;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    // The boss's stagger as a bar of its own, placed against the HP bar.
    internal sealed class StaggerBarView
    {
        private readonly HealthBarView _bar;
        /// <summary>
        /// Shared by ApplyLayout and Tick, so the colours Tick writes sit beside the size and
        /// offsets ApplyLayout set.
        /// </summary>
        private readonly BarStyle _s = new BarStyle();

        public StaggerBarView(Transform parent)
        {
            _bar = new HealthBarView(parent);
            _bar.Root.name = "StaggerBar";
            _bar.Root.gameObject.SetActive(false);
        }

        // Width is the bar's length and Height its thickness, whichever way it fills.
        public void ApplyLayout(float barX, float barY, float barWidth, float barHeight)
        {
            bool v = HPConfig.StaggerBarOrientation.Value == BarOrientation.Vertical;
            float len = HPConfig.StaggerBarWidth.Value;
            float th = HPConfig.StaggerBarHeight.Value;

            _s.Width = len;
            _s.Height = th;
            _s.FillVertical = v;
            _s.Phantom = false;
            _s.LowPulse = false;
            _s.LowThreshold = 0f;
            HPConfig.StaggerLook.ApplyTo(_s, false);

            // The border width is added as extra distance, so the border does not reach into the
            // gap the distance option leaves.
            var sp = Placer.Place(HPConfig.StaggerPlace, barX, barY, barWidth, barHeight, HPConfig.StaggerLook.BorderPx);
            // Placer returns the anchor point, but the style takes the centre: X 100 with pivot 0
            // and length 80 gives 140.
            _s.OffsetX = sp.CenterX(len);
            _s.OffsetY = sp.CenterY(th);
            _bar.ApplyLayout(_s);
        }

        public void SetVisible(bool v)
        {
            // SetActive is only called when the state changes.
            if (_bar.Root.gameObject.activeSelf != v) _bar.Root.gameObject.SetActive(v);
        }

        public void Tick(float fraction, bool flashing)
        {
            // While flashing, both colours pulse towards the flash colour.
            var col = HPConfig.StaggerBarColor.Value;
            var incoming = HPConfig.StaggerLook.GradientColor.Value;
            if (flashing)
            {
                // t swings between 0 and 1 about 3.2 times a second and runs on unscaled time, so
                // it keeps pulsing while the game is paused.
                float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 20f);
                var flash = HPConfig.StaggerBarFlashColor.Value;
                col = Color.Lerp(col, flash, t);
                incoming = Color.Lerp(incoming, flash, t);
            }
            _s.GradientStart = col;
            // All three state colours get the same value, so the fixed Hostile state passed to
            // Tick below shows that colour.
            _s.Hostile = _s.Neutral = _s.Friendly = HPConfig.StaggerLook.Gradient.Value ? incoming : col;
            _bar.Tick(Mathf.Clamp01(fraction), HudState.Hostile, Time.unscaledDeltaTime);
        }
    }
}
