using HPBarheim.Util;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    // One floating HP bar under an enemy: glow, shadow, border, background,
    // phantom and fill, plus the pattern layer. Styled from a BarStyle snapshot
    // `_s` that ApplyLayout replaces.
    internal sealed class HealthBarView
    {
        public readonly RectTransform Root;
        private readonly Image _glow, _shadow, _border, _bg, _phantom, _fill;
        private readonly RectTransform _glowRect, _shadowRect, _borderRect, _bgRect, _phantomRect, _fillRect;
        private readonly BarGradient _gradient;
        private readonly BarPatternLayer _pattern;
        private readonly CanvasGroup _group;

        private BarStyle _s;
        /// <summary>
        /// _shown is the fill fraction in 0..1. _phantomValue trails it after damage, and _hold is
        /// the remaining delay in seconds before the trail starts catching up.
        /// </summary>
        private float _shown;
        private float _phantomValue;
        private float _hold;
        /// <summary>
        /// Starts at -1 so the first Tick can never look like fresh damage.
        /// </summary>
        private float _prevTarget = -1f;

        public HealthBarView(Transform parent)
        {
            Root = UiFactory.Rect("Bar", parent);
            // Anchor at the parent's center and pivot at center, so the bar
            // grows and scales around its middle.
            Root.anchorMax = Root.anchorMin = new Vector2(0.5f, 0.5f);
            Root.pivot = new Vector2(0.5f, 0.5f);

            // Creation order sets sibling order, and later siblings draw on top: glow, shadow,
            // border, background, phantom, fill.
            _glow   = UiFactory.Solid("Glow",       Root, out _glowRect);   // behind everything
            _glow.sprite = GlowSprite.Get();
            _glow.type = Image.Type.Sliced;
            _shadow = UiFactory.Solid("Shadow",     Root, out _shadowRect);
            _border = UiFactory.Solid("Border",     Root, out _borderRect);
            _bg     = UiFactory.Solid("Background", Root, out _bgRect);
            _phantom= UiFactory.Solid("Phantom",    Root, out _phantomRect);
            _fill   = UiFactory.Solid("Fill",       Root, out _fillRect);

            // The background fills the bar rect exactly.
            UiFactory.Inflate(_bgRect, 0f, 0f, 0f);
            _fill.color = Color.white;

            _gradient = _fill.gameObject.AddComponent<BarGradient>();
            _pattern = new BarPatternLayer(Root);

            _group = Root.gameObject.AddComponent<CanvasGroup>();                   // overall opacity + click-through
            _group.interactable = false;
            _group.blocksRaycasts = false;

            // Both fills start empty until ResetTo or Tick provides a real fraction.
            SetFill(_phantomRect, 0f, false);
            SetFill(_fillRect, 0f, false);

            _s = BarStyle.Normal();
        }

        public void ApplyLayout()
        {
            ApplyLayout(BarStyle.Normal());
        }

        // Applies a style snapshot: size, offset, opacity, colors and the
        // border, shadow and glow rings.
        public void ApplyLayout(BarStyle s)
        {
            _s = s;
            Root.sizeDelta = new Vector2(s.Width, s.Height);
            Root.anchoredPosition = new Vector2(s.OffsetX, s.OffsetY);
            _group.alpha = Mathf.Clamp01(s.Opacity);

            _bg.color = s.Background;
            _phantom.color = s.PhantomColor;
            _phantom.enabled = s.Phantom;

            // Border is a ring around the track; thickness 0 hides it entirely.
            float bt = s.BorderThickness;
            _border.enabled = bt > 0f;
            _border.color = s.BorderColor;
            UiFactory.Inflate(_borderRect, bt, 0f, 0f);

            // Shadow: hard drop plate (softness 0) or a soft sliced glow sprite
            // around the border ring, offset by the shadow distance.
            float sh = s.ShadowDistance, soft = s.ShadowSoftness;
            _shadow.enabled = sh > 0f;
            _shadow.color = s.ShadowColor;
            if (soft > 0f)
            {
                _shadow.sprite = GlowSprite.Get();
                _shadow.type = Image.Type.Sliced;
                // A higher multiplier makes the 24px sprite border cover fewer UI units, so the
                // softness value sets the falloff width directly. The 0.5 floor keeps the divisor
                // away from zero.
                _shadow.pixelsPerUnitMultiplier = GlowSprite.BorderPx / Mathf.Max(soft, 0.5f);
                // Half the softness extends past the border ring. The shadow moves right by sh and
                // down by sh.
                UiFactory.Inflate(_shadowRect, bt + soft * 0.5f, sh, -sh);
            }
            else
            {
                _shadow.sprite = null;
                _shadow.type = Image.Type.Simple;
                // Track + border + drop offset.
                UiFactory.Inflate(_shadowRect, bt, sh, -sh);
            }

            // Glow: the soft sliced sprite outside the border ring.
            float gs = s.GlowSize;
            _glow.enabled = gs > 0f;
            if (gs > 0f)
            {
                float gFalloff = Mathf.Max(gs, 0.5f);
                _glow.color = s.GlowColor;
                // For example, GlowSize 6 gives a multiplier of 4, so the 24px ring spans 6 units
                // outside the border.
                _glow.pixelsPerUnitMultiplier = GlowSprite.BorderPx / gFalloff;
                UiFactory.Inflate(_glowRect, bt + gFalloff, 0f, 0f);
            }

            _pattern.Apply(s);
            // The pattern is re-synced to the current fill, because its layout may have changed.
            _pattern.SetFill(_shown);
        }

        public void SetMaxHealth(float max)
        {
            _pattern.SetMaxHealth(max);
        }

        /// <summary>
        /// Snaps the fill and the phantom to the fraction with no trail and no hold. Use this when
        /// binding to a new target, so the trail does not animate across from the previous enemy.
        /// </summary>
        public void ResetTo(float fraction)
        {
            _shown = _phantomValue = _prevTarget = fraction;
            _hold = 0f;
            SetFill(_fillRect, _shown, _s.FillVertical);
            SetFill(_phantomRect, _phantomValue, _s.FillVertical);
            _pattern.SetFill(_shown);
        }

        public void Tick(float target, HudState state, float dt)
        {
            // Fresh damage restarts the phantom's hold.
            if (target < _prevTarget - 0.0001f)
                _hold = _s.PhantomDelay;
            _prevTarget = target;

            // The fill shows the real fraction.
            _shown = target;

            // Phantom trail: holds for PhantomDelay behind fresh damage, then catches up at
            // PhantomSpeed (fraction per second).
            if (_phantomValue <= _shown)
            {
                _phantomValue = _shown;
            }
            else if (_hold > 0f)
            {
                _hold -= dt;
            }
            else
            {
                _phantomValue = Mathf.MoveTowards(_phantomValue, _shown, _s.PhantomSpeed * dt);
            }

            SetFill(_fillRect, _shown, _s.FillVertical);
            if (_phantom.enabled)
                SetFill(_phantomRect, _phantomValue, _s.FillVertical);
            _pattern.SetFill(_shown);

            Color baseColor = StateColor(state);
            Color start = _s.UseGradient ? _s.GradientStart : baseColor;
            float thr = _s.LowThreshold;
            if (_s.LowPulse && thr > 0f && target <= thr)
            {
                // Pulses between the start color and LowColor about once a second (6 rad/s).
                // Unscaled time keeps it moving while the game is paused.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
                Color low = _s.LowColor;
                start = Color.Lerp(start, low, pulse);
                baseColor = Color.Lerp(baseColor, low, pulse);
            }

            // The gradient is fill-local; when its direction matches the fill's,
            // the end color follows how full the bar is, unless the style spans it over the fill.
            bool directionVertical = _s.Vertical;
            // Example: gradient and fill both horizontal at 40% fill gives end = Lerp(start, base,
            // 0.4).
            Color end = directionVertical != _s.FillVertical || _s.GradientOnFill
                ? baseColor                                       // no spectrum visible
                : Color.Lerp(start, baseColor, _shown);           // full spectrum at full fill
            _gradient.Set(start, end, directionVertical);
        }

        private Color StateColor(HudState s)
        {
            if (s == HudState.Neutral) return _s.Neutral;
            if (s == HudState.Friendly) return _s.Friendly;
            return _s.Hostile;
        }

        // vertical=true fills bottom-up.
        private static void SetFill(RectTransform rt, float fraction, bool vertical)
        {
            rt.anchorMin = Vector2.zero;
            float r = Mathf.Clamp01(fraction); // 0 -> anchors collapse -> zero-width bar
            // The anchors span the parent, so the fill scales with the bar without any size math.
            // Zero offsets keep it exactly inside the anchors.
            rt.anchorMax = vertical ? new Vector2(1f, r) : new Vector2(r, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
