/*
 * Turns hits and health changes on nearby non-player characters into floating numbers that rise,
 * drift, pop and fade on a screen-space canvas. Each LateUpdate first drains
 * DamageTextHook.Pending into floaters. It then compares every tracked character's health with the
 * value from the previous frame. Those deltas spawn numbers only while the hook is inactive.
 * Otherwise they are only logged when debug logging is on. Health tracks and text floaters are
 * both pooled and reused, and Emit evicts the oldest floater once the configured count is reached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using HPBarheim.Compat;
using HPBarheim.Config;
using HPBarheim.Patches;
using HPBarheim.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Floating pooled text for damage/heal/blocked, screen-space overlay. Fed by
    /// DamageTextHook's pending hits, and by a per-frame health delta when the hook
    /// isn't active.
    /// </summary>
    internal sealed class DamageNumberManager : MonoBehaviour
    {
        /// <summary>
        /// Created on the first frame that has a base font and destroyed in OnDestroy.
        /// </summary>
        private Canvas _canvas;
        /// <summary>
        /// Incremented once per processed frame and stamped into HpTrack.Seen, so any track not
        /// stamped this frame counts as stale.
        /// </summary>
        private int _frame;
        /// <summary>
        /// Unscaled-time moment when the next preview sample may be emitted.
        /// </summary>
        private float _nextPreview;
        private int _previewIndex;
        /// <summary>
        /// Nine kinds, matching cases 0 to 7 of EmitPreview plus its default branch.
        /// </summary>
        private const int PreviewKinds = 9;

        private void LateUpdate()
        {
            var player = Player.m_localPlayer;
            var cam = Utils.GetMainCamera();
            if (!HPConfig.EnableDamageNumbers.Value || player == null || cam == null)
            {
                // Queued hits are dropped while numbers are off, so they are not replayed when the
                // feature comes back on.
                DamageTextHook.Pending.Clear();
                // Forgetting the health tracks also means the first frame after re-enabling sets
                // fresh baselines instead of reporting one large delta.
                Clear();
                return;
            }
            // Returns before draining Pending, so queued hits wait until a base font exists.
            if (FontProvider.GetBase() == null) { return; }
            if (_canvas == null) { _canvas = UiFactory.CreateOverlayCanvas("HPBarheim_DamageNumbers", 20); }
            UiFactory.SyncOrder(_canvas, 10);
            _frame++;
            var now = Time.time;

            var pending = DamageTextHook.Pending;
            for (var i = 0; i < pending.Count; i++) { SpawnFromEvent(pending[i], now); }
            pending.Clear();

            // per-character health delta, shown when the damage hook isn't active
            var range = HPConfig.DamageNumberMaxDistance.Value;
            // Squared distances avoid a square root per character: a range of 30 compares against
            // 900.
            var rangeSq = range * range;
            var minDmg = HPConfig.DamageNumberMinDamage.Value;
            var showTamed = HPConfig.ShowForTamed.Value;
            var hookActive = DamageTextHook.Active;
            var debug = HPConfig.DebugLogging.Value;
            var selfPos = player.transform.position;
            var all = Character.GetAllCharacters();
            for (var i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null || c == player || c.IsPlayer()) { continue; }
                if (!showTamed && c.IsTamed()) { continue; }
                if ((c.transform.position - selfPos).sqrMagnitude > rangeSq) { continue; }
                var health = c.GetHealth();
                if (!_hp.TryGetValue(c, out var t))
                {
                    // A new track starts at the current health, so the first frame a character is
                    // seen gives a delta of 0, not a false hit.
                    t = _hpPool.Count > 0 ? _hpPool.Pop() : new HpTrack();
                    t.LastHp = health;
                    _hp[c] = t;
                }
                t.Seen = _frame;
                // Positive d means health was lost: LastHp 100 and health 58 give d = 42, which is
                // shown when minDmg is 42 or less.
                var d = t.LastHp - health;
                if (d >= minDmg)
                {
                    if (!hookActive)
                    {
                        // The kill threshold is 0.01 rather than 0 to catch health left slightly
                        // above zero. "Normal" gets no weak or resistant styling, and isPlayer is
                        // false because players were skipped above.
                        SpawnNumber(c, d, health <= 0.01f, "Normal", false, false, now);
                    }
                    else if (debug)
                    {
                        Plugin.Log.LogInfo("[hp-delta] " + c.GetHoverName() + " lost " + d.ToString("0.##") + " (hp " + t.LastHp.ToString("0.#") + " -> " + health.ToString("0.#") + ")");
                    }
                }
                // The baseline moves every frame whether or not a number was shown, so small
                // losses below minDmg never add up into a visible number.
                t.LastHp = health;
            }
            _stale.Clear();
            // Stale keys are gathered first because the dictionary cannot be changed inside its
            // own foreach.
            foreach (var kv in _hp) { if (kv.Value.Seen != _frame) { _stale.Add(kv.Key); } }
            // Characters that left range, were filtered out or were destroyed return their track
            // to the pool. If they come back, their baseline starts over.
            for (var i = 0; i < _stale.Count; i++) { _hpPool.Push(_hp[_stale[i]]); _hp.Remove(_stale[i]); }

            if (PreviewSample.NumbersOn) { TickPreview(); }
            Animate(cam, now);
        }

        // Cycle through the enabled styles at a slow pace. Values are fixed samples.
        private void TickPreview()
        {
            // Unscaled time keeps previews cycling while the game is paused or time scale is zero.
            var t = Time.unscaledTime;
            if (t < _nextPreview) { return; }
            // The interval is clamped to at least 0.1 seconds.
            _nextPreview = t + Mathf.Max(0.1f, HPConfig.PreviewDamageInterval.Value);
            // Starting at the current index, the loop tries kinds in turn and stops at the first
            // one that emits, advancing the index on every try. Kinds 0 to 4 always emit, so a
            // sample is produced within five tries.
            for (var i = 0; i < PreviewKinds; i++)
            {
                var k = _previewIndex;
                _previewIndex = (_previewIndex + 1) % PreviewKinds;
                if (EmitPreview(k)) { return; }
            }
        }

        private bool EmitPreview(int kind)
        {
            var abb = HPConfig.DamageNumberAbbreviate.Value;
            var dec = HPConfig.DamageNumberShowDecimals.Value;
            string text;
            Color color;
            float scale = 1f;
            switch (kind)
            {
                case 0: // normal hit
                    text = Fmt(42f, abb, dec);
                    color = HPConfig.DamageNumberColor.Value;
                    break;
                case 1: // heavy hit
                    text = Fmt(128f, abb, dec);
                    color = HPConfig.DamageNumberHeavyColor.Value;
                    scale = HPConfig.DamageNumberHeavyScale.Value;
                    break;
                case 2: // weak to the damage type
                    text = Format(HPConfig.WeakNumberFormat.Value, Fmt(84f, abb, dec));
                    color = HPConfig.DamageNumberWeakColor.Value;
                    break;
                case 3: // resistant to the damage type
                    text = Format(HPConfig.ResistantNumberFormat.Value, Fmt(21f, abb, dec));
                    color = HPConfig.DamageNumberResistantColor.Value;
                    break;
                case 4: // kill blow
                    text = Fmt(57f, abb, dec);
                    color = HPConfig.DamageNumberKillColor.Value;
                    scale = HPConfig.DamageNumberKillScale.Value;
                    break;
                case 5: // damage you take
                    if (!HPConfig.ShowDamageTaken.Value) { return false; }
                    text = Fmt(35f, abb, dec);
                    color = HPConfig.DamageNumberTakenColor.Value;
                    break;
                case 6: // healing
                    if (!HPConfig.EnableHealNumbers.Value) { return false; }
                    text = Format(HPConfig.HealNumberFormat.Value, Fmt(15f, abb, dec));
                    color = HPConfig.HealNumberColor.Value;
                    break;
                case 7: // shield block
                    if (!HPConfig.EnableBlockedNumbers.Value) { return false; }
                    text = Format(HPConfig.BlockedNumberFormat.Value, Fmt(12f, abb, dec));
                    color = HPConfig.BlockedNumberColor.Value;
                    break;
                default: // too hard to damage
                    if (!HPConfig.EnableTooHardNumbers.Value) { return false; }
                    text = Localize("$msg_toohard", "Too hard");
                    color = HPConfig.TooHardNumberColor.Value;
                    break;
            }
            // The screen point is divided by the canvas scale factor to convert it to canvas
            // units. It is then moved 70 units down, since anchors sit at the bottom-left corner,
            // and jittered up to 30 units sideways.
            var p = PreviewSample.EnemyScreenPoint / _canvas.scaleFactor;
            p.y -= 70f;
            p.x += UnityEngine.Random.Range(-30f, 30f);
            // The world anchor is unused: OnScreen makes Animate use ScreenPos. Born uses unscaled
            // time to match how Animate ages on-screen floaters.
            var f = Emit(Vector3.zero, text, color, scale, 0f, UnityEngine.Time.unscaledTime);
            f.OnScreen = true;
            f.ScreenPos = p;
            return true;
        }

        private void SpawnFromEvent(DamageTextHook.Hit h, float now)
        {
            // Handled before the null-target check because it only needs the hit position.
            if (h.TypeName == "TooHard")
            {
                Emit(h.Pos, Localize("$msg_toohard", "Too hard"), HPConfig.TooHardNumberColor.Value, 1f, 0f, now);
                return;
            }
            var c = h.Target;
            if (c == null) { return; }
            if (h.TypeName == "Heal")
            {
                // Heals are anchored above the character, not at the hit position.
                Emit(c.GetTopPoint(), Format(HPConfig.HealNumberFormat.Value, Fmt(h.Value, HPConfig.DamageNumberAbbreviate.Value, HPConfig.DamageNumberShowDecimals.Value)),
                    HPConfig.HealNumberColor.Value, 1f, 0f, now);
                return;
            }
            if (h.TypeName == "Blocked")
            {
                Emit(h.Pos, Format(HPConfig.BlockedNumberFormat.Value, Fmt(h.Value, HPConfig.DamageNumberAbbreviate.Value, HPConfig.DamageNumberShowDecimals.Value)),
                    HPConfig.BlockedNumberColor.Value, 1f, 0f, now);
                return;
            }
            // Hits flagged MySelf are styled as damage taken even when the target is not a player.
            var isPlayer = c.IsPlayer() || h.MySelf;
            // Only non-players can show a kill number, either at 0.01 health or less or when
            // already dead.
            var kill = !isPlayer && (c.GetHealth() <= 0.01f || c.IsDead());
            SpawnNumber(c, h.Value, kill, h.TypeName, isPlayer, h.Staggered, now, h.Pos, h.Crit, h.PovElement, h.PovKind);
        }

        private void SpawnNumber(Character c, float damage, bool kill, string typeName, bool isPlayer, bool staggered, float now,
            Vector3? hitPoint = null, bool crit = false, int povElement = -1, int povKind = 0)
        {
            // scale / heavy styling is for monster damage only
            var max = c.GetMaxHealth();
            Color color;
            float scale = 1f;
            // Example with the ratio test: threshold 0.25, max health 200 and damage 60 give 0.3,
            // which is heavy. A threshold of 0 or less turns the ratio test off, and max > 0
            // guards the division.
            var heavy = !isPlayer && !kill && (crit
                || (staggered && HPConfig.DamageNumberStaggeredAsHeavy.Value)
                || (HPConfig.DamageNumberHeavyThreshold.Value > 0f && max > 0f && damage / max >= HPConfig.DamageNumberHeavyThreshold.Value));
            if (heavy) { scale = HPConfig.DamageNumberHeavyScale.Value; }
            // Colors are checked in order: taken, kill, Path of Valheiman element, weak,
            // resistant, heavy, default. A heavy hit that is weak keeps the heavy scale but gets
            // the weak color, while a kill replaces the scale with the kill scale.
            if (isPlayer) { color = HPConfig.DamageNumberTakenColor.Value; }
            else if (kill) { color = HPConfig.DamageNumberKillColor.Value; scale = HPConfig.DamageNumberKillScale.Value; }
            // Path of Valheiman's native colors for elemental and charged hits
            else if (povElement >= 0 && HPConfig.PathOfValheimanColors.Value) { color = PathOfValheimanSupport.NumberColor(povElement, povKind, crit); }
            else if (typeName == "Weak") { color = HPConfig.DamageNumberWeakColor.Value; }
            else if (typeName == "Resistant") { color = HPConfig.DamageNumberResistantColor.Value; }
            else if (heavy) { color = HPConfig.DamageNumberHeavyColor.Value; }
            else { color = HPConfig.DamageNumberColor.Value; }
            var valueText = Fmt(damage, HPConfig.DamageNumberAbbreviate.Value, HPConfig.DamageNumberShowDecimals.Value);
            // Prefix/suffix decoration only on defenses, so it doesn't hide regular hits
            if (!isPlayer && !kill)
            {
                if (typeName == "Resistant") { valueText = Format(HPConfig.ResistantNumberFormat.Value, valueText); }
                else if (typeName == "Weak") { valueText = Format(HPConfig.WeakNumberFormat.Value, valueText); }
            }
            // The health-delta path passes no hit point, so its numbers appear at the character's
            // top point.
            Emit(hitPoint ?? c.GetTopPoint(), valueText, color, scale, 0f, now);
        }

        private Floater Emit(Vector3 anchor, string text, Color color, float scale, float extraUp, float now)
        {
            var max = HPConfig.DamageNumberMaxCount.Value;
            // The oldest floater, at index 0, is evicted first. The Count > 0 guard keeps a cap of
            // 0 or less from looping forever; in that case the list is emptied and the new floater
            // is still added.
            while (_active.Count >= max && _active.Count > 0) { Release(_active[0]); _active.RemoveAt(0); }
            var f = Acquire();
            f.OnScreen = false;
            // Lifted 0.2 plus extraUp above the anchor, with up to 0.3 units of random offset on
            // both x and z.
            f.World = anchor + Vector3.up * (0.2f + extraUp) + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0f, UnityEngine.Random.Range(-0.3f, 0.3f));
            f.Born = now;
            f.Duration = HPConfig.DamageNumberDuration.Value;
            // A random sign times 0.4 to 1 of the configured sideways drift.
            f.Drift = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(0.4f, 1f) * HPConfig.DamageNumberDriftX.Value;
            f.BaseScale = scale;
            f.Color = color;
            var t = f.Text;
            // The shared style is applied first, and the per-hit color and text are assigned after
            // it.
            TextFx.ApplyText(t, HPConfig.DamageNumberText);
            t.color = color;
            t.text = text;
            _active.Add(f);
            return f;
        }

        private void Animate(Camera cam, float now)
        {
            var scaleF = _canvas.scaleFactor;
            var rise = HPConfig.DamageNumberRise.Value;
            var pop = HPConfig.DamageNumberPop.Value;
            // Walking backwards lets RemoveAt(i) run without skipping the next floater.
            for (var i = _active.Count - 1; i >= 0; i--)
            {
                var f = _active[i];
                // On-screen floaters age by unscaled time and world floaters by Time.time,
                // matching how each was stamped.
                var frac = ((f.OnScreen ? UnityEngine.Time.unscaledTime : now) - f.Born) / f.Duration;
                if (frac >= 1f) { Release(f); _active.RemoveAt(i); continue; }
                Vector2 pos;
                if (f.OnScreen) { pos = f.ScreenPos; }
                else
                {
                    var s = HudManager.ToScreen(cam, f.World);
                    // A floater behind the camera is hidden but keeps aging, so it still expires
                    // on time.
                    if (s.z <= 0f) { if (f.Text.enabled) { f.Text.enabled = false; } continue; }
                    pos = new Vector2(s.x / scaleF, s.y / scaleF);
                }
                if (!f.Text.enabled) { f.Text.enabled = true; }
                // Quadratic ease-out: at frac 0.5, e is 0.75, so most of the rise and drift
                // happens early.
                var e = 1f - (1f - frac) * (1f - frac);
                f.Rt.anchoredPosition = new Vector2(pos.x + f.Drift * e, pos.y + rise * e);
                var scale = f.BaseScale;
                if (pop)
                {
                    // The pop grows from 0.4 to 1.3 over the first 10% of the lifetime, then
                    // settles back to 1 by 22%. For example, frac 0.05 gives 0.85.
                    if (frac < 0.1f) { scale *= Mathf.Lerp(0.4f, 1.3f, frac / 0.1f); }
                    else if (frac < 0.22f) { scale *= Mathf.Lerp(1.3f, 1f, (frac - 0.1f) / 0.12f); }
                }
                f.Rt.localScale = new Vector3(scale, scale, 1f);
                // Fully opaque until 60% of the lifetime, then a linear fade: frac 0.8 gives alpha
                // 0.5.
                var alpha = frac < 0.6f ? 1f : 1f - (frac - 0.6f) / 0.4f;
                var c = f.Color;
                // Multiplies the stored color's alpha, so a translucent configured color fades
                // from its own alpha.
                c.a *= alpha;
                f.Text.color = c;
            }
        }

        /// <summary>
        /// Last seen health per character, with finished tracks reused from _hpPool.
        /// </summary>
        private readonly Dictionary<Character, HpTrack> _hp = new Dictionary<Character, HpTrack>(64);
        private readonly Stack<HpTrack> _hpPool = new Stack<HpTrack>(64);
        private readonly List<Character> _stale = new List<Character>(16);
        private sealed class HpTrack { public float LastHp; public int Seen; }

        private readonly List<Floater> _active = new List<Floater>(48);
        private readonly Stack<Floater> _pool = new Stack<Floater>(48);
        /// <summary>
        /// One pooled text element plus its animation state; World is used unless OnScreen is set.
        /// </summary>
        private sealed class Floater
        {
            public RectTransform Rt;
            public TextMeshProUGUI Text;
            public Vector3 World;
            public bool OnScreen;
            public Vector2 ScreenPos;   // already canvas units, used when OnScreen
            public float Born, Duration, Drift, BaseScale;
            public Color Color;
        }

        /// <summary>
        /// New floaters are built under the canvas and anchored bottom-left, so anchoredPosition is
        /// in canvas units. SetAsLastSibling draws the newest number on top.
        /// </summary>
        private Floater Acquire()
        {
            Floater f;
            if (_pool.Count > 0)
            { f = _pool.Pop(); }
            else
            {
                f = new Floater();
                f.Text = UiFactory.Text("Damage", _canvas.transform, FontProvider.GetBase());
                f.Rt = f.Text.rectTransform;
                f.Rt.anchorMin = f.Rt.anchorMax = Vector2.zero;
                f.Rt.pivot = new Vector2(0.5f, 0.5f);
                f.Rt.sizeDelta = new Vector2(400f, 100f);
                f.Text.alignment = TextAlignmentOptions.Midline;
            }
            f.Rt.gameObject.SetActive(true);
            f.Text.enabled = true;
            f.Rt.SetAsLastSibling();
            return f;
        }

        /// <summary>
        /// Only deactivates and pools the floater; callers remove it from _active themselves.
        /// </summary>
        private void Release(Floater f)
        {
            f.Rt.gameObject.SetActive(false);
            _pool.Push(f);
        }

        /// <summary>
        /// Keeps the canvas and the pooled objects.
        /// </summary>
        private void Clear()
        {
            for (var i = 0; i < _active.Count; i++) { Release(_active[i]); }
            _active.Clear(); _hp.Clear();
        }

        // Reflection-based to avoid taking a hard dependency on Valheim's Localization helper.
        private static MethodInfo _localize;
        private static object _localizationInstance;
        private static bool _localizeResolved;

        /// <summary>
        /// The method lookup is done only once: _localizeResolved is set before the lookup, so a
        /// failed lookup is not retried. The instance is looked up again on each call while it is
        /// still null. A null or empty result, or any exception, returns the fallback.
        /// </summary>
        private static string Localize(string key, string fallback)
        {
            try
            {
                if (!_localizeResolved)
                {
                    _localizeResolved = true;
                    var t = AccessTools.TypeByName("Localization");
                    _localize = t != null ? AccessTools.Method(t, "Localize", new[] { typeof(string) }) : null;
                }
                if (_localize == null) { return fallback; }
                if (_localizationInstance == null)
                {
                    var type = _localize.DeclaringType;
                    var p = AccessTools.Property(type, "instance");
                    var f = p == null ? AccessTools.Field(type, "instance") : null;
                    _localizationInstance = p != null ? p.GetValue(null, null) : (f != null ? f.GetValue(null) : null);
                }
                var r = _localizationInstance != null ? _localize.Invoke(_localizationInstance, new object[] { key }) as string : null;
                return string.IsNullOrEmpty(r) ? fallback : r;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Replaces every "{0}" with the value: "-{0}" with "42" gives "-42". An empty format
        /// yields the bare value.
        /// </summary>
        private static string Format(string fmt, string value)
        {
            if (string.IsNullOrEmpty(fmt)) { return value; }
            return fmt.Replace("{0}", value);
        }

        /// <summary>
        /// Without decimals, positive values are rounded with a floor of 1, so 0.3 shows as 1, and
        /// zero or negative values show as 0. With abbreviation, 1500 gives "1.5k". Invariant
        /// culture always uses a dot as the decimal separator.
        /// </summary>
        private static string Fmt(float v, bool abbreviate, bool decimals)
        {
            if (!decimals) { v = v > 0f ? Mathf.Max(1f, Mathf.Round(v)) : 0f; }
            if (abbreviate && v >= 1000f) { return (v / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "k"; }
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The canvas lives on its own GameObject, so it is destroyed here along with the manager.
        /// </summary>
        private void OnDestroy() { if (_canvas != null) { UnityEngine.Object.Destroy(_canvas.gameObject); } }
    }
}
