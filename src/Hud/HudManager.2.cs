/*
 * Each LateUpdate scans all characters and keeps those near the player that are damaged (or always
 * shown) or show an alert or aware indicator. For each kept character it places a pooled
 * EnemyHudWidget at its projected nameplate point on an overlay canvas. Per-character Tracked
 * records hold the view-cone hysteresis flag, a throttled line-of-sight result and a one-time size
 * check. Each record is stamped with the frame counter when kept, and after the scan any unstamped
 * record is dropped and its widget released to the pool. Disabling the mod, or losing the player
 * or camera, releases everything. A separate preview widget is ticked after the scan.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    internal sealed class HudManager : MonoBehaviour
    {
        private Canvas _canvas;
        /// <summary>
        /// Kept apart from the pools. HidePreview releases it, but it is never pushed to
        /// _widgetPool.
        /// </summary>
        private EnemyHudWidget _preview;

        // Per-enemy tracked state — persists between scans so the line-of-sight
        // and in-view caches survive, stale entries prune by frame stamp, and
        // released entries and widgets are reused from the pools.
        private sealed class Tracked
        {
            /// <summary>
            /// Compared with _frame after the scan. Any entry not stamped this frame is pruned.
            /// </summary>
            public int Seen;
            public EnemyHudWidget Widget;
            /// <summary>
            /// The Time.time at which line of sight is tested again.
            /// </summary>
            public float NextLos;
            /// <summary>
            /// Starts true. With NextLos at 0, the first frame runs the linecast anyway.
            /// </summary>
            public bool LosOk;
            /// <summary>
            /// Selects the wider leaving cone (cosOut) while in view and the narrower entering cone
            /// (cosIn) otherwise.
            /// </summary>
            public bool InView;
            /// <summary>
            /// With IsLarge, caches whether the collider is tall enough. Measured once per tracked
            /// entry and reset when an entry is reused.
            /// </summary>
            public bool SizeChecked;
            public bool IsLarge;
        }

        private readonly Dictionary<Character, Tracked> _tracked = new Dictionary<Character, Tracked>(64);
        private readonly Stack<Tracked> _trackedPool = new Stack<Tracked>(64);
        private readonly Stack<EnemyHudWidget> _widgetPool = new Stack<EnemyHudWidget>(64);
        /// <summary>
        /// Stale keys are collected here first, because _tracked cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private readonly List<Character> _stale = new List<Character>(16);
        /// <summary>
        /// Only advances on frames that get past the enable, player, camera and font checks, so
        /// pruning never runs on skipped frames.
        /// </summary>
        private int _frame;

        // Ground + structures + vehicles: only these layers block line of sight.
        // Computed on first tick, after all layers exist.
        private int _losMask;
        private bool _losMaskReady;

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            Camera cam = Utils.GetMainCamera();

            // Runs before the enable check, so diagnostics still report when the HUD is off.
            if (Diagnostics.Due()) Diagnostics.Write(cam, DiagnosticInfo(player, cam));

            // Released widgets go to the pool rather than being destroyed.
            if (!HPConfig.Enabled.Value || player == null || cam == null)
            {
                ReleaseAll();
                HidePreview();
                return;
            }
            TMP_FontAsset font = FontProvider.GetBase();
            // Returning here leaves tracked widgets untouched, and _frame does not advance.
            if (font == null)
                return; // font not ready yet

            if (_canvas == null)
                _canvas = UiFactory.CreateOverlayCanvas("HPBarheim_Canvas", 10);
            UiFactory.SyncOrder(_canvas, 0);

            _frame++;

            if (!_losMaskReady)
            {
                _losMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
                _losMaskReady = true;
            }

            float t = Time.time;
            float dt = Time.unscaledDeltaTime;
            float scale = _canvas.scaleFactor;
            // Squared to compare against sqrMagnitude in IsCandidate; for example, 30 becomes 900.
            float maxSqr = HPConfig.MaxDistance.Value * HPConfig.MaxDistance.Value;
            float offset = HPConfig.WorldHeightOffset.Value;
            bool needLos = HPConfig.RequireLineOfSight.Value;

            bool showAlert = HPConfig.EnableAlertedIndicator.Value;
            bool showAware = HPConfig.EnableAwareIndicator.Value && AwarenessProbe.Available;
            bool distScale = HPConfig.EnableDistanceScaling.Value;
            bool sizeScale = HPConfig.EnableLargeEnemyScale.Value;
            float sizeMin = HPConfig.LargeEnemyMinHeight.Value;
            float sizeFactor = HPConfig.LargeEnemyScale.Value;
            bool keepOnScreen = HPConfig.KeepOnScreenVertically.Value;
            float edgeMargin = HPConfig.ScreenEdgeMargin.Value;
            float screenH = Screen.height;

            // View cone around the camera's flat forward axis, with a few degrees
            // of hysteresis between entering and leaving.
            Vector3 pe = player.transform.position;
            Vector3 ce = cam.transform.position;
            Vector3 camForward = cam.transform.forward;
            Vector3 axisRaw = new Vector3(camForward.x, 0f, camForward.z);
            // 0.0004 is 0.02 squared, so this triggers when the forward's horizontal length is
            // under 0.02, about 1.15 degrees from vertical.
            if (axisRaw.sqrMagnitude < 0.0004f)
            {
                // Camera near vertical: use the screen's up projected onto the ground
                // when looking down, screen-down when looking up.
                Vector3 upFlat = cam.transform.up;
                upFlat.y = 0f;
                axisRaw = camForward.y < 0f ? upFlat : -upFlat;
            }
            Vector3 axis = axisRaw.sqrMagnitude > 1e-6f ? axisRaw.normalized : Vector3.forward;
            // Example: 60 degrees gives cosIn = 0.5, and cosOut = cos 63° ≈ 0.454.
            float coneRad = Mathf.Clamp(HPConfig.ViewAngleDegrees.Value, 1f, 89.9f) * Mathf.Deg2Rad;
            float cosIn = Mathf.Cos(coneRad);
            float cosOut = Mathf.Cos(Mathf.Min(coneRad + (3f * Mathf.Deg2Rad), 89.9f * Mathf.Deg2Rad)); // 3 deg hysteresis

            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (!IsCandidate(c, player, pe, maxSqr))
                    continue;
                // The 0.01 tolerance keeps float noise at full health from counting as damage.
                bool damaged = HPConfig.AlwaysShowHealthBar.Value || c.GetHealth() < c.GetMaxHealth() - 0.01f;
                bool indicator = false;

                // The AI is only probed when an indicator is enabled.
                if (showAlert || showAware)
                {
                    BaseAI ai = c.GetBaseAI();
                    if (ai != null)
                    {
                        // An alerted AI only shows the alert indicator. When that option is off it
                        // shows nothing, even if it is also aware.
                        indicator = ai.IsAlerted() ? showAlert : showAware && AwarenessProbe.IsAware(ai);
                    }
                }
                bool wanted = damaged || indicator;

                // Characters not wanted this frame are not stamped. Their entry is pruned after
                // the scan and their widget returned to the pool.
                if (wanted)
                {
                    Tracked tr;
                    if (!_tracked.TryGetValue(c, out tr))
                    {
                        // Pooled records keep old values, so every field except Seen is reset
                        // here.
                        tr = _trackedPool.Count > 0 ? _trackedPool.Pop() : new Tracked();
                        tr.Widget = null;
                        tr.NextLos = 0f;
                        tr.LosOk = true;
                        tr.InView = false;
                        tr.SizeChecked = false;
                        tr.IsLarge = false;
                        _tracked[c] = tr;
                    }
                    tr.Seen = _frame;

                    Vector3 top = c.GetTopPoint();

                    // Large = collider height at or above the configured minimum,
                    // checked once per enemy.
                    if (sizeScale && !tr.SizeChecked)
                    {
                        tr.SizeChecked = true;
                        Collider col = c.GetCollider();
                        // Uses the world-space bounds height of the collider. A missing collider
                        // counts as not large.
                        tr.IsLarge = col != null && col.bounds.size.y >= sizeMin;
                    }

                    // Horizontal cone test from the camera to the enemy's top; enemies
                    // almost straight above or below the camera count as in view.
                    Vector3 toC = top - ce;
                    Vector3 flat = new Vector3(toC.x, 0f, toC.z);
                    float side = Vector3.Dot(axis, flat);
                    float cosT = tr.InView ? cosOut : cosIn;
                    // Within 0.5 m horizontally counts as in view. Otherwise the angle test is
                    // done squared, and side > 0 rejects points behind. Example with axis (0,0,1)
                    // and flat (3,0,4): side = 4, and 16 ≥ 0.25·25 = 6.25 for cosT 0.5, so it is
                    // in view.
                    tr.InView = flat.sqrMagnitude < 0.25f
                        || (side > 0f && side * side >= cosT * cosT * flat.sqrMagnitude);

                    // In play: damaged and in view.
                    bool inPlay = damaged && tr.InView;

                    // The widget is hidden but stays bound, and the entry stays tracked.
                    if (!inPlay && !indicator)
                    {
                        if (tr.Widget != null) tr.Widget.SetVisible(false);
                        continue;
                    }

                    // Scale from distance, size and stars.
                    float sizeF = distScale ? DistanceFactor(toC.magnitude) : 1f;
                    // GetLevel() - 1 gives the star count. Example: distance factor 0.8, large
                    // factor 1.5 and star scale 1 give 1.2.
                    float finalScale = sizeF * (sizeScale && tr.IsLarge ? sizeFactor : 1f) * StarScale(c.GetLevel() - 1);

                    // Screen point of the nameplate above the enemy's top.
                    Vector3 nameplate = top + (Vector3.up * offset);
                    Vector3 screen = ToScreen(cam, nameplate);
                    // z is the depth in front of the camera, so z ≤ 0 means behind it.
                    if (screen.z <= 0f)
                    {
                        // Nameplate behind the camera: when keeping bars on screen, pin
                        // the bar to the top edge above the enemy's centre (or its feet)
                        // if that point is in front; otherwise hide it.
                        bool edgeTrack = false;
                        if (keepOnScreen && inPlay)
                        {
                            Vector3 centerShot = ToScreen(cam, c.GetCenterPoint());
                            if (centerShot.z <= 0f)
                                centerShot = ToScreen(cam, c.transform.position);
                            if (centerShot.z > 0f)
                            {
                                // Placed at the top edge; the clamp below then pulls it down by
                                // the margin.
                                screen = new Vector3(centerShot.x, screenH, centerShot.z);
                                edgeTrack = true;
                            }
                        }
                        if (!edgeTrack)
                        {
                            // No widget yet means there is nothing to hide.
                            if (tr.Widget == null) continue;
                            tr.Widget.SetVisible(false);
                            continue;
                        }
                    }

                    if (keepOnScreen && inPlay)
                    {
                        // Example: a margin of 20 at finalScale 1.5 and scaleFactor 2 gives 60 px,
                        // so y is clamped to [60, screenH - 60]. The Max keeps the range valid on
                        // very short screens.
                        float margin = edgeMargin * finalScale * scale; // canvas units -> screen pixels
                        screen.y = Mathf.Clamp(screen.y, margin, Mathf.Max(margin, screenH - margin));
                    }


                    if (needLos)
                    {
                        // Throttled to one linecast per enemy every 0.1 s of scaled time, while
                        // widget animation uses unscaled dt.
                        if (t >= tr.NextLos)
                        {
                            tr.NextLos = t + 0.1f;
                            // Casts from the camera, not the player, to the enemy's top, and
                            // ignores trigger colliders.
                            tr.LosOk = !Physics.Linecast(ce, top, _losMask, QueryTriggerInteraction.Ignore);
                        }
                        if (!tr.LosOk)
                        {
                            if (tr.Widget == null) continue;
                            tr.Widget.SetVisible(false);
                            continue;
                        }
                    }

                    if (tr.Widget == null)
                    {
                        // A new widget gets the current base font; a pooled one keeps the font it
                        // was created with.
                        tr.Widget = _widgetPool.Count > 0 ? _widgetPool.Pop() : new EnemyHudWidget(_canvas.transform, font);
                        tr.Widget.Bind(c);
                    }
                    else if (tr.Widget.IsHidden)
                    {
                        tr.Widget.Bind(c);
                    }

                    // Divides by scaleFactor to convert screen pixels into canvas units.
                    Vector2 pos = new Vector2(screen.x / scale, screen.y / scale);
                    tr.Widget.Tick(c, pos, GetState(c, player), dt, inPlay, finalScale);
                }
            }

            TickPreview(font, scale, dt);

            // Entries whose Seen is older than this frame were not wanted, or were no longer
            // candidates, during this scan.
            _stale.Clear();
            foreach (KeyValuePair<Character, Tracked> kv in _tracked)
            {
                if (kv.Value.Seen != _frame)
                    _stale.Add(kv.Key);
            }
            for (int i = 0; i < _stale.Count; i++)
            {
                Character c = _stale[i];
                Tracked old = _tracked[c];
                _tracked.Remove(c);
                ReleaseWidget(old);
                _trackedPool.Push(old);
            }
        }

        // World point -> viewport -> full-screen pixels through the camera's rect.
        // Points behind the camera come back with z <= 0 (callers treat that as
        // not placeable).
        internal static Vector3 ToScreen(Camera cam, Vector3 world)
        {
            Vector3 vp = cam.WorldToViewportPoint(world);
            Rect r = cam.rect;
            // Maps the camera's rect to the full screen. For example, with rect x 0.5 and width
            // 0.5, vp.x 0.5 lands at 0.75 of Screen.width.
            return new Vector3(
                (r.x + vp.x * r.width) * Screen.width,
                (r.y + vp.y * r.height) * Screen.height,
                vp.z);
        }

        /// <summary>
        /// Reports at most one tracked enemy, the first one that has a widget.
        /// </summary>
        private string DiagnosticInfo(Player player, Camera cam)
        {
            StringBuilder sb = new StringBuilder(256);
            TMP_FontAsset font = FontProvider.GetBase();
            sb.Append("Enemy HUD: enabled ").Append(HPConfig.Enabled.Value)
              .Append(", player ").Append(player != null)
              .Append(", camera ").Append(cam != null)
              .Append(", font ").Append(font != null ? font.name : "none")
              .Append(", canvas ").Append(_canvas != null)
              .Append(", tracked ").Append(_tracked.Count);
            if (_canvas != null)
                sb.Append(", canvas scaleFactor ").Append(_canvas.scaleFactor);
            // Preview widget state, when present.
            if (_preview != null)
                sb.Append("\nPreview widget: ").Append(_preview.DebugState());
            foreach (KeyValuePair<Character, Tracked> kv in _tracked)
            {
                if (kv.Value.Widget == null) continue;
                Vector3 top = cam != null && kv.Key != null ? ToScreen(cam, kv.Key.GetTopPoint()) : Vector3.zero;
                sb.Append("\nEnemy ").Append(kv.Key != null ? kv.Key.name : "?")
                  .Append(": screen point ").Append(top)
                  .Append(", in view ").Append(kv.Value.InView)
                  .Append(", line of sight ").Append(kv.Value.LosOk)
                  .Append(", widget ").Append(kv.Value.Widget.DebugState());
                break; // one sample is enough
            }
            return sb.ToString();
        }

        private void TickPreview(TMP_FontAsset font, float scale, float dt)
        {
            // Preview widget at the sample screen point while the preview is on.
            if (!PreviewSample.EnemyOn)
            {
                HidePreview();
                return;
            }
            // Created once with the font current at that time, then reused. It is rebound whenever
            // it reports hidden.
            if (_preview == null)
                _preview = new EnemyHudWidget(_canvas.transform, font);
            if (_preview.IsHidden)
                _preview.BindPreview();

            Vector2 pos = PreviewSample.EnemyScreenPoint;
            // A null character, inPlay true, and a scale taken from the preview star count only.
            _preview.Tick(null, new Vector2(pos.x / scale, pos.y / scale),
                PreviewSample.State, dt, true, StarScale(PreviewSample.Level - 1));
        }

        private void HidePreview()
        {
            if (_preview == null || _preview.IsHidden) return;
            _preview.Release();
        }

        /// <summary>
        /// Clears the reference, so the Tracked entry does not keep the widget once the entry
        /// itself is pooled.
        /// </summary>
        private void ReleaseWidget(Tracked t)
        {
            if (t.Widget == null) return;
            t.Widget.Release();
            _widgetPool.Push(t.Widget);
            t.Widget = null;
        }

        /// <summary>
        /// Distance is measured from the player, not the camera. Bosses and dead characters are
        /// always skipped.
        /// </summary>
        private static bool IsCandidate(Character c, Player player, Vector3 playerPos, float maxSqr)
        {
            if (c == null || c == player) return false;
            if (c.IsBoss() || c.IsDead()) return false;
            if (!HPConfig.ShowForTamed.Value && c.IsTamed()) return false;
            return (c.transform.position - playerPos).sqrMagnitude <= maxSqr;
        }

        // Star scale from the configured per-star table; 0 stars is native size
        // and counts beyond the table use its last entry.
        internal static float StarScale(int stars)
        {
            // Example: with a 3-entry table, 5 stars read index 2 and 1 star reads index 0.
            if (stars <= 0 || !HPConfig.EnableStarScale.Value) return 1f;
            var steps = HPConfig.StarScales;
            return steps[Mathf.Min(stars, steps.Length) - 1].Value;
        }

        /// <summary>
        /// Example: start 10, end 30, minimum 0.5 and distance 20 give s = 0.5, smoothstep 0.5,
        /// result 0.75. Raising end to at least start + 0.01 prevents division by zero.
        /// </summary>
        private static float DistanceFactor(float dist)
        {
            float start = HPConfig.DistanceScaleStart.Value;
            float end = Mathf.Max(HPConfig.DistanceScaleEnd.Value, start + 0.01f);
            float s = Mathf.Clamp01((dist - start) / (end - start));
            s = s * s * (3f - 2f * s); // smoothstep for a soft transition
            return Mathf.Lerp(1f, HPConfig.DistanceScaleMin.Value, s);
        }

        private static HudState GetState(Character c, Player player)
        {
            // Tamed is checked first, so a tamed character is Friendly even if IsEnemy would say
            // otherwise.
            if (c.IsTamed()) return HudState.Friendly;
            if (!BaseAI.IsEnemy(c, player)) return HudState.Neutral;
            return HudState.Hostile;
        }

        // Widgets go back to the pool instead of being destroyed.
        private void ReleaseAll()
        {
            if (_tracked.Count == 0)
                return;
            foreach (KeyValuePair<Character, Tracked> kv in _tracked)
            {
                ReleaseWidget(kv.Value);
                _trackedPool.Push(kv.Value);
            }
            _tracked.Clear();
        }

        /// <summary>
        /// Tracked and pooled widgets are destroyed rather than pooled, and the preview and canvas
        /// are destroyed with them.
        /// </summary>
        private void OnDestroy()
        {
            foreach (KeyValuePair<Character, Tracked> kv in _tracked)
            {
                if (kv.Value.Widget != null)
                    kv.Value.Widget.Destroy();
            }
            while (_widgetPool.Count > 0)
                _widgetPool.Pop().Destroy();
            if (_preview != null)
                _preview.Destroy();
            _tracked.Clear();
            if (_canvas != null)
                UnityEngine.Object.Destroy(_canvas.gameObject);
        }
    }
}
