/*
 * Drives a second HealthBarView as a stagger strip, plus an optional stun icon beside it.
 * ApplyLayout copies the stagger size, orientation and look into one reused BarStyle, places it
 * relative to the health bar's rectangle, and remembers the resulting spot. SetStackShift later
 * moves the strip down under stacked bars, and Tick recolours and fills it. The stun icon is
 * created only when first shown and is laid out against the remembered spot. Before any
 * ApplyLayout, that spot is 140 by 4 at the origin.
 */
using HPBarheim.Config;
using HPBarheim.Util;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    /// <summary>
    /// The always-red stagger strip: a real <see cref="HealthBarView"/> configured like the
    /// HP bar (style, placement incl. stacked under Health), fraction = 1 - fill.
    /// </summary>
    internal sealed class StaggerBarView
    {
        private readonly HealthBarView _bar;
        private readonly Transform _parent;

        private Image _stun;
        private Image _stunEdge;
        private RectTransform _stunRect;
        private RectTransform _stunEdgeRect;
        private Outline _stunOutline;
        /// <summary>
        /// The bar's last position, size and border width, used as the anchor rectangle for the
        /// stun icon.
        /// </summary>
        private float _spotX, _spotY, _spotW = 140f, _spotH = 4f, _spotFrame;
        private bool _stunShown;

        public StaggerBarView(Transform parent)
        {
            _parent = parent;
            _bar = new HealthBarView(parent);
            _bar.Root.name = "StaggerBar";
            // The strip starts hidden until SetVisible(true).
            _bar.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// One style object is mutated and reapplied on every layout and tick rather than rebuilt.
        /// </summary>
        private readonly BarStyle _s = new BarStyle();
        private float _baseY, _shift;

        public void ApplyLayout(float barX, float barY, float barWidth, float barHeight)
        {
            bool vertical = HPConfig.StaggerBarOrientation.Value == BarOrientation.Vertical;
            float w = HPConfig.StaggerBarWidth.Value, h = HPConfig.StaggerBarHeight.Value;
            _s.Width = w; _s.Height = h; _s.FillVertical = vertical;
            // The phantom trail and low-health pulse are reset before StaggerLook.ApplyTo runs on
            // the same style.
            _s.Phantom = false; _s.LowPulse = false; _s.LowThreshold = 0f;
            HPConfig.StaggerLook.ApplyTo(_s, false);
            // Placement is computed from the health bar's rectangle and the stagger border width.
            Spot sp = Placer.Place(HPConfig.StaggerPlace, barX, barY, barWidth, barHeight,
                HPConfig.StaggerLook.BorderPx);
            _s.OffsetX = sp.CenterX(w);
            _baseY = sp.CenterY(h);
            // When stacking does not apply, any earlier shift is dropped, so a free-standing bar
            // sits exactly at its placed Y.
            if (!Stacks) _shift = 0f;
            _s.OffsetY = _baseY - _shift;
            _bar.ApplyLayout(_s);
            _spotX = _s.OffsetX; _spotY = _s.OffsetY;
            _spotW = w; _spotH = h; _spotFrame = HPConfig.StaggerLook.BorderPx;
            // The icon is relaid out only if it has already been created.
            if (_stun != null) LayoutStun();
        }

        /// <summary>Only "below, under Health, same width" may stack; anything else is free-standing.</summary>
        private static bool Stacks =>
            HPConfig.StackBelowHealthBar.Value && HPConfig.StaggerBarOrientation.Value == BarOrientation.Horizontal
            && HPConfig.StaggerPlace.Position.Value == BarPos.Below;

        /// <summary>Visible height this bar occupies under Health when stack-below is on, else 0.</summary>
        public float StackExtent => !_bar.Root.gameObject.activeSelf || !Stacks ? 0f
            : HPConfig.StaggerPlace.Distance.Value + HPConfig.StaggerLook.BorderPx * 2f + HPConfig.StaggerBarHeight.Value;

        public void SetStackShift(float dy)
        {
            // dy is a downward offset: base Y 10 with dy 12 gives OffsetY -2. Changes under 0.01
            // are ignored.
            if (!Stacks) dy = 0f;
            if (Mathf.Abs(dy - _shift) < 0.01f) return;
            _shift = dy;
            _s.OffsetY = _baseY - _shift;
            // Only the root position moves; size and look stay as the last ApplyLayout set them.
            _bar.Root.anchoredPosition = new Vector2(_s.OffsetX, _s.OffsetY);
            _spotY = _s.OffsetY;
            if (_stun != null) LayoutStun();
        }

        // -- Stun status icon, takes only the bar's free space, no shifting -------
        public void SetStunIcon(bool show)
        {
            // Shown only if both the caller and EnableStunIcon want it. If the sprite is
            // unavailable, creation fails and nothing appears.
            bool want = show && HPConfig.EnableStunIcon.Value;
            if (want && _stun == null) { if (!CreateStun()) return; LayoutStun(); }
            // Returns early when the icon doesn't exist or its state is unchanged, avoiding
            // repeated SetActive calls.
            if (_stun == null || want == _stunShown) return;
            _stunShown = want;
            _stun.gameObject.SetActive(want);
            _stunEdge.gameObject.SetActive(want && _stunEdge.sprite != null);
        }

        private bool CreateStun()
        {
            var sprite = StunIconSprite.Get();
            if (sprite == null) return false;
            // The edge is created before the icon under the same parent, so the icon draws on top
            // of it.
            _stunEdge = UiFactory.Solid("StunIconEdge", _parent, out _stunEdgeRect);
            _stunEdge.type = Image.Type.Simple;
            _stunEdge.raycastTarget = false;
            _stunOutline = _stunEdge.gameObject.AddComponent<Outline>();
            _stun = UiFactory.Solid("StunIcon", _parent, out _stunRect);
            _stun.type = Image.Type.Simple;
            _stun.raycastTarget = false;
            foreach (var rt in new[] { _stunRect, _stunEdgeRect })
            {
                // Centred anchors and pivot make anchoredPosition the icon centre's offset from
                // the parent's centre.
                rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
            }
            _stun.sprite = sprite; _stun.color = Color.white;
            _stun.gameObject.SetActive(false); _stunEdge.gameObject.SetActive(false);
            _stunShown = false;
            return true;
        }

        private void LayoutStun()
        {
            IconLook lk = HPConfig.StunIconLook;
            float s = lk.Size.Value;
            // The icon is placed relative to the stagger bar's remembered spot, not the health
            // bar.
            Spot sp = Placer.Place(HPConfig.StunIconPlace, _spotX, _spotY, _spotW, _spotH, _spotFrame);
            _stunRect.sizeDelta = new Vector2(s, s);
            _stunRect.anchoredPosition = new Vector2(sp.CenterX(s), sp.CenterY(s));
            float outline = lk.OutlinePx;
            var outlineColor = lk.OutlineColor.Value;
            // The ring needs both a positive width and visible alpha. Otherwise the edge sprite is
            // cleared, which also keeps SetStunIcon from showing it.
            bool ring = outline > 0f && outlineColor.a > 0f;
            if (ring)
                EnemyHudWidget.SetEdge(_stunEdge, _stunEdgeRect, _stunOutline, _stun.sprite, _stunRect, outline, outlineColor);
            else _stunEdge.sprite = null;
            _stunEdge.gameObject.SetActive(_stunShown && ring && _stunEdge.sprite != null);
        }

        public void SetVisible(bool v)
        {
            // Only toggles on a change, avoiding redundant SetActive calls.
            if (_bar.Root.gameObject.activeSelf != v) _bar.Root.gameObject.SetActive(v);
        }

        /// <summary>fraction = STAGGER FILL 0..1 (deplete mode inverts at apply); fixed
        /// stagger red, or the flashColor blend on the existing flash triggers.</summary>
        public void Tick(float fraction, bool flashing)
        {
            Color c = HPConfig.StaggerBarColor.Value;
            Color g = HPConfig.StaggerLook.GradientColor.Value;
            if (flashing)
            {
                // The weight swings 0..1 about 3.2 times a second (20 rad/s ÷ 2π). It uses
                // unscaled time, so Time.timeScale does not affect it.
                float w = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 20f);
                Color f = HPConfig.StaggerBarFlashColor.Value;
                c = Color.Lerp(c, f, w); g = Color.Lerp(g, f, w);
            }
            _s.GradientStart = c;
            // All three state colours get the same value, so the fixed Hostile state passed below
            // always shows the stagger colour. With gradient on, the end colour is g.
            _s.Hostile = _s.Neutral = _s.Friendly = HPConfig.StaggerLook.Gradient.Value ? g : c;
            // The fraction is clamped to 0..1 before it reaches the bar.
            _bar.Tick(Mathf.Clamp01(fraction), HudState.Hostile, Time.unscaledDeltaTime);
        }
    }
}
