using System;
using System.Globalization;
using HPBarheim.Compat;
using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    // A bar for the share of a mob's armor pierced by talents, placed around the health bar in
    // its own colour, with the share in percent beside it and a shield icon. The boss bar has its
    // own settings.
    internal sealed class ArmorBarView
    {
        private readonly RectTransform _parent;
        private readonly TMP_FontAsset _font;
        private readonly bool _boss;
        private HealthBarView[] _bars;
        private TextMeshProUGUI _text;
        private TextHalo _halo;
        private Image _icon, _iconEdge, _iconGlow;
        private RectTransform _iconRect, _iconEdgeRect, _iconGlowRect;
        private Outline _iconOutline;
        private bool _visible;
        private float _nextRead, _nextBase;
        private float _bx, _by;
        private Character _for;
        private float _base;
        private bool _edgeOn, _glowOn;
        /// <summary>
        /// One style for the single bar, kept so Layout writes into the same object each time.
        /// </summary>
        private readonly BarStyle[] _styles = new BarStyle[] { new BarStyle() };
        /// <summary>
        /// -1 never equals a rounded percent, so the first Draw always writes the text.
        /// </summary>
        private int _shownPercent = -1;
        private bool _dirty = true;
        private bool _layoutDirty = true;
        private float _bw = 140f, _bh = 14f;
        /// <summary>
        /// -1 sentinels differ from any real reading, so the next reading always draws.
        /// </summary>
        private float _vLost = -1f, _vArmor = -1f, _vPierced = -1f;

        /// <summary>
        /// Readings are taken at most four times a second unless a layout change marks the view
        /// dirty.
        /// </summary>
        private const float ReadInterval = 0.25f;
        private const float BaseInterval = 5f; // how often the creature's base armor is re-read

        public ArmorBarView(RectTransform parent, TMP_FontAsset font, bool boss)
        {
            _parent = parent;
            _font = font;
            _boss = boss;
        }

        private ArmorBarSet Cfg { get { return _boss ? HPConfig.BossTalentArmor : HPConfig.TalentArmor; } }

        // How far the bar reaches below the health bar, or 0 while it is not shown or not placed
        // horizontally below it.
        public float StackExtent
        {
            get
            {
                if (!_visible) return 0f;
                ArmorBarSet set = Cfg;
                if (set.Orientation.Value != BarOrientation.Horizontal || set.Place.Position.Value != BarPos.Below) return 0f;
                // For example distance 4, border 1 and thickness 6 give 4 + 2 + 6 = 12.
                return set.Place.Distance.Value + set.Look.BorderPx * 2f + set.Thickness.Value;
            }
        }

        private bool On { get { return Cfg.Enable.Value; } }

        public void ApplyLayout(float barCenterX, float barCenterY, float barWidth, float barHeight)
        {
            _bx = barCenterX; _by = barCenterY;
            _bw = Mathf.Max(20f, barWidth); _bh = Mathf.Max(1f, barHeight);
            // Both flags make the next Tick skip the read interval and lay the bar out again.
            _dirty = _layoutDirty = true;
        }

        public void Hide()
        {
            // Forget the creature too, so the next tick re-reads its base armor.
            _for = null; _nextRead = _nextBase = 0f;
            _vLost = _vArmor = _vPierced = -1f;
            if (!_visible) return;
            _visible = false;
            SetShown(false);
        }

        private void SetShown(bool on)
        {
            // Nothing exists before the first Draw, so hiding earlier has nothing to switch.
            if (_bars == null) return;
            for (int i = 0; i < _bars.Length; i++) _bars[i].Root.gameObject.SetActive(on);
            bool text = on && Cfg.ShowText.Value;
            _text.gameObject.SetActive(text);
            _halo.Show(text);
            ApplyIconState();
        }

        // The icon and its glow and rim are each their own GameObject; every path that hides or
        // shows the bar funnels through here so none of them can end up on their own.
        private void ApplyIconState()
        {
            if (_icon == null) return;
            bool on = _visible && Cfg.ShowIcon.Value && _icon.sprite != null;
            _icon.gameObject.SetActive(on);
            _iconEdge.gameObject.SetActive(on && _edgeOn);
            _iconGlow.gameObject.SetActive(on && _glowOn);
        }

        // Nothing is drawn while the setting is off or no armor is lost.
        public void Tick(Character c, bool sample = false)
        {
            // The preview skips only the creature check; the setting and ArmorActive still gate
            // it.
            if (!On || (!sample && c == null) || !TalentTreeStatusEffects.ArmorActive) { Hide(); return; }
            float now = Time.unscaledTime;
            if (now < _nextRead && !_dirty) return;
            _nextRead = now + ReadInterval;

            float lost, armor, pierced;
            if (sample)
            {
                // The preview shows the configured share for all three values.
                lost = Mathf.Clamp(HPConfig.PreviewTalentArmor.Value, 0f, 100f) / 100f;
                pierced = armor = lost;
            }
            else
            {
                // The base armor is re-read when the creature changes or every five seconds. The
                // comparison is by identity.
                if (!ReferenceEquals(c, _for) || now >= _nextBase) { _for = c; _nextBase = now + BaseInterval; _base = TalentTreeStatusEffects.ArmorBase(c); }
                TalentTreeStatusEffects.ArmorShares(c, _base, out lost, out armor, out pierced);
            }
            // Unlike Hide, this keeps the creature and its base armor and only resets the
            // sentinels, so a loss that returns draws at once.
            if (lost <= 0f) { if (_visible) { _visible = false; SetShown(false); } _vLost = _vArmor = _vPierced = -1f; return; }
            if (_dirty || lost != _vLost || armor != _vArmor || pierced != _vPierced) Draw(lost, armor, pierced);
        }

        private void EnsureBars()
        {
            // Built lazily on the first Draw, so a bar that never shows creates no objects.
            if (_bars != null) return;
            _bars = new HealthBarView[1];
            string name = _boss ? "BossTalentArmor" : "TalentArmor";
            _bars[0] = new HealthBarView(_parent);
            _bars[0].Root.name = name + "Bar";
            _text = UiFactory.Text(name + "Text", _parent, _font);
            _halo = new TextHalo(_text);
            // Glow first, then edge, then icon, so each draws over the last.
            _iconGlow = UiFactory.Solid(name + "IconGlow", _parent, out _iconGlowRect);
            _iconGlow.type = Image.Type.Simple; _iconGlow.raycastTarget = false;
            _iconEdge = UiFactory.Solid(name + "IconEdge", _parent, out _iconEdgeRect);
            _iconEdge.type = Image.Type.Simple; _iconEdge.raycastTarget = false;
            // The rim is drawn by an Outline on its own image under the icon.
            _iconOutline = _iconEdge.gameObject.AddComponent<Outline>();
            _icon = UiFactory.Solid(name + "Icon", _parent, out _iconRect);
            _icon.type = Image.Type.Simple; _icon.raycastTarget = false;
            // Centre anchors make every anchoredPosition an offset from the parent's centre, in
            // the same space as the bar's offsets.
            RectTransform[] rects = { _iconRect, _iconEdgeRect, _iconGlowRect };
            for (int i = 0; i < rects.Length; i++)
            {
                rects[i].anchorMin = rects[i].anchorMax = new Vector2(0.5f, 0.5f);
                rects[i].pivot = new Vector2(0.5f, 0.5f);
            }
            // A null sprite keeps the icon, glow and rim hidden through ApplyIconState.
            _icon.sprite = ArmorIconSprite.Get();
            _icon.color = Color.white;
            _icon.gameObject.SetActive(false);
            _iconGlow.gameObject.SetActive(false);
            _iconEdge.gameObject.SetActive(false);
        }

        // Places and styles the bar around the health bar, the amount and the icon beside it,
        // from the config.
        private void Layout()
        {
            _layoutDirty = false;
            ArmorBarSet cfg = Cfg;
            BarLook look = cfg.Look;
            bool vertical = cfg.Orientation.Value == BarOrientation.Vertical;
            float thickness = cfg.Thickness.Value;
            float length = cfg.Length.Value;
            // A length of 0 or less means automatic: the health bar's height when vertical, its
            // width when horizontal.
            if (length <= 0f) length = vertical ? _bh : _bw;
            float w = vertical ? thickness : length;
            float h = vertical ? length : thickness;

            Spot spot = Placer.Place(cfg.Place, _bx, _by, _bw, _bh, look.BorderPx);
            float x = spot.CenterX(w), y = spot.CenterY(h);
            BarStyle style = _styles[0];
            style.Width = w; style.Height = h;
            style.OffsetX = x; style.OffsetY = y;
            style.FillVertical = vertical;
            style.Phantom = false; style.LowPulse = false; style.LowThreshold = 0f;
            look.ApplyTo(style, false);
            // The fill takes the armor colour, or runs from it to the look's gradient colour.
            style.Background.a *= cfg.BackgroundOpacity.Value;
            style.GradientStart = cfg.ArmorColor.Value;
            style.Hostile = style.Neutral = style.Friendly = look.Gradient.Value ? look.GradientColor.Value : cfg.ArmorColor.Value;
            style.GradientOnFill = true;
            _bars[0].ApplyLayout(style);

            bool textOn = cfg.ShowText.Value;
            _text.gameObject.SetActive(textOn);
            TextFx.ApplyText(_text, cfg.Text);
            // The text and icon are placed around the armor bar's own spot, not the health bar's.
            TextFx.PlaceAt(_text, Placer.Place(cfg.TextPlace, x, y, w, h, look.BorderPx), cfg.Text.FontSize.Value, TextBox);
            TextFx.ApplyGlow(_halo, cfg.Text, textOn);
            _shownPercent = -1; // forces the text to refresh on the next draw

            IconLook iconCfg = cfg.Icon;
            float size = iconCfg.Size.Value;
            Spot iconSpot = Placer.Place(cfg.IconPlace, x, y, w, h, look.BorderPx);
            _iconRect.sizeDelta = new Vector2(size, size);
            _iconRect.anchoredPosition = new Vector2(iconSpot.CenterX(size), iconSpot.CenterY(size));
            _icon.color = cfg.IconColor.Value;
            // Cleared first so a glow that cannot be built stays hidden.
            _glowOn = false;
            if (cfg.IconGlow.Value && _icon.sprite != null)
            {
                // The glow's pad is measured in the icon's 64-pixel canvas.
                int pad = Mathf.RoundToInt((cfg.IconGlowSize.Value + Mathf.Max(0f, iconCfg.OutlinePx)) / Mathf.Max(1f, size) * 64f);
                // Icon size 32 with glow 6 and outline 2 gives pad 16, canvas scale (64 + 32) / 64
                // = 1.5 and a glow 48 wide.
                Sprite glow = ArmorIconSprite.Glow(pad);
                if (glow != null)
                {
                    _glowOn = true;
                    // The glow's canvas is larger than the icon by its pad on each side.
                    float glowSize = size * ArmorIconSprite.CanvasScale(pad);
                    _iconGlow.sprite = glow;
                    _iconGlow.color = BarLook.Fade(cfg.IconGlowColor.Value, cfg.IconGlowIntensity.Value);
                    _iconGlowRect.sizeDelta = new Vector2(glowSize, glowSize);
                    // Copies the icon's position, so it must follow the icon placement above.
                    _iconGlowRect.anchoredPosition = _iconRect.anchoredPosition;
                }
            }
            float lw = iconCfg.OutlinePx;
            Color col = iconCfg.OutlineColor.Value;
            _edgeOn = lw > 0f && col.a > 0f && _icon.sprite != null;
            if (_edgeOn) EnemyHudWidget.SetEdge(_iconEdge, _iconEdgeRect, _iconOutline, _icon.sprite, _iconRect, lw, col);
            // _glowOn and _edgeOn may just have changed, so the objects are switched to match.
            ApplyIconState();
        }

        // The bar fills by the pierced share, scaled so the largest share there can be fills it;
        // the amount beside it is that share in percent.
        private void Draw(float lost, float armor, float pierced)
        {
            _dirty = false;
            _vLost = lost; _vArmor = armor; _vPierced = pierced;
            EnsureBars();
            // A layout left waiting for an inactive bar or text (ApplyLayout runs on every root
            // size change) is applied when there is something to apply it to.
            if (_layoutDirty) Layout();
            // _visible is set before SetShown because ApplyIconState reads it.
            if (!_visible) { _visible = true; SetShown(true); }

            // The 0.01 floor keeps the division finite. With a largest share of 0.5, a pierced
            // share of 0.25 fills half the bar, while the text reads 25%.
            float full = 1f / Mathf.Max(0.01f, TalentTreeStatusEffects.ArmorMaxShare);
            _bars[0].Tick(Mathf.Clamp01(pierced * full), HudState.Hostile, Time.unscaledDeltaTime);

            // The text is rewritten only when the whole percent changes; invariant culture keeps
            // the digits the same under every locale.
            int whole = Mathf.RoundToInt(pierced * 100f);
            if (whole != _shownPercent)
            {
                _shownPercent = whole;
                _text.text = whole.ToString(CultureInfo.InvariantCulture) + "%";
                _halo.SyncText();
            }
        }

        // The size of the box the amount is placed in.
        private static readonly Vector2 TextBox = new Vector2(200f, 40f);
    }
}
