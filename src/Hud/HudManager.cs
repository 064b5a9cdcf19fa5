/*
 * Draws health bars and alert markers for nearby characters on one overlay canvas, rebuilt in
 * LateUpdate each frame. Each pass walks the list from GetAllCharacters, filters it by distance
 * and config, and decides whether a bar, a marker or both are wanted. It then projects the
 * character's top point to the screen and ticks a pooled widget. Tracked and HitInfo records are
 * stamped with the frame counter. After the loop, any record not stamped in the pass is swept, and
 * its objects go back to their pools. The canvas is created lazily before the loop because widgets
 * are parented to it.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// The in-world enemy widget layer.
    ///
    /// There are no per-character components: every character is found once per frame
    /// with <see cref="Character.GetAllCharacters"/>, filtered by the configured rules, and drawn
    /// into a single overlay canvas. Widgets are pooled and reused.
    /// </summary>
    internal sealed class HudManager : MonoBehaviour
    {
        // Characters reported this pass.
        private readonly Dictionary<Character, HitInfo> _hitInfo = new Dictionary<Character, HitInfo>(64);
        /// <summary>
        /// Recycled HitInfo records: entries swept from _hitInfo are pushed here and popped again
        /// by RecentlyHit.
        /// </summary>
        private readonly Stack<HitInfo> _hitPool = new Stack<HitInfo>(64);
        /// <summary>
        /// Holds HitInfo keys to remove, because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<Character> _staleHits = new List<Character>(16);
        /// <summary>
        /// Reused buffer for RaycastNonAlloc, which reports at most as many hits as the buffer
        /// holds.
        /// </summary>
        private readonly RaycastHit[] _rayHits = new RaycastHit[16];
        /// <summary>
        /// Per-character display state, kept across frames while the character keeps being stamped.
        /// </summary>
        private readonly Dictionary<Character, Tracked> _tracked = new Dictionary<Character, Tracked>(64);
        private readonly Stack<Tracked> _trackedPool = new Stack<Tracked>(64);
        private readonly Stack<EnemyHudWidget> _widgetPool = new Stack<EnemyHudWidget>(64);
        private readonly List<Character> _stale = new List<Character>(16);

        private int _targetMask;
        private Character _target;
        private Canvas _canvas;
        private EnemyHudWidget _preview;
        /// <summary>
        /// Pass counter. Records whose Seen differs from it after the loop were not visited this
        /// pass and are swept.
        /// </summary>
        private int _frame;
        private int _losMask;
        /// <summary>
        /// The layer masks are built on the first active frame and reused after that.
        /// </summary>
        private bool _losMaskReady;

        private sealed class Tracked
        {
            public int Seen;
            public EnemyHudWidget Widget;
            /// <summary>
            /// Time.time at which the cached line-of-sight result expires.
            /// </summary>
            public float NextLos;
            public bool LosOk;
            /// <summary>
            /// Last in-view result. It selects the wider exit angle on the next frame, so a bar at
            /// the cone's edge does not toggle.
            /// </summary>
            public bool InView;
            /// <summary>
            /// IsLarge is computed once per tracker lifetime, guarded by SizeChecked.
            /// </summary>
            public bool SizeChecked, IsLarge;
            /// <summary>
            /// Time.time until which a once-targeted enemy keeps its bar after the crosshair leaves
            /// it.
            /// </summary>
            public float TargetUntil;
        }

        private sealed class HitInfo
        {
            public float Health;
            /// <summary>
            /// Time.time of the last detected health drop.
            /// </summary>
            public float HitAt;
            public int Seen;
        }

        /// <summary>
        /// Runs after the regular updates, so characters and the camera have already moved this
        /// frame when positions are projected.
        /// </summary>
        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            Camera cam = Utils.GetMainCamera();

            // Diagnostics are written before the enabled check, so they also report a disabled or
            // player-less state.
            if (Diagnostics.Due()) Diagnostics.Write(cam, DiagnosticInfo(player, cam));

            // With nothing to draw, tracked widgets are released into the pool and the preview is
            // hidden.
            if (!HPConfig.Enabled.Value || player == null || cam == null)
            {
                ReleaseAll();
                HidePreview();
                return;
            }

            TMP_FontAsset font = FontProvider.GetBase();
            // Without a font no widget can be built, so the whole frame is skipped and existing
            // widgets are left untouched.
            if (font == null) return;
            if (_canvas == null) _canvas = UiFactory.CreateOverlayCanvas("HPBarheim_Canvas", 10);
            UiFactory.SyncOrder(_canvas, 0);
            _frame++;

            if (!_losMaskReady)
            {
                _losMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
                // The target mask adds the character and hitbox layers to the world layers. The
                // crosshair ray can then hit characters and still be stopped by geometry.
                _targetMask = _losMask | LayerMask.GetMask(
                    "character", "character_net", "character_ghost", "character_noenv", "hitbox");
                _losMaskReady = true;
            }

            float now = Time.time;
            // Unscaled time keeps widget animation moving even when Time.timeScale is zero.
            float dt = Time.unscaledDeltaTime;
            // The widget is built in canvas space and the canvas scales it up by its own factor,
            // so positions are converted every frame.
            float canvasScale = _canvas.scaleFactor;
            float maxDist = HPConfig.MaxDistance.Value;
            // Squared so the candidate distance test needs no square root.
            float maxSqr = maxDist * maxDist;
            float heightOffset = HPConfig.WorldHeightOffset.Value;
            bool lineOfSight = HPConfig.RequireLineOfSight.Value;
            bool alertOn = HPConfig.EnableAlertedIndicator.Value;
            bool awareOn = HPConfig.EnableAwareIndicator.Value && AwarenessProbe.Available;
            bool distScale = HPConfig.EnableDistanceScaling.Value;
            bool largeScale = HPConfig.EnableLargeEnemyScale.Value;
            float largeMinHeight = HPConfig.LargeEnemyMinHeight.Value;
            float largeFactor = HPConfig.LargeEnemyScale.Value;
            bool keepVisible = HPConfig.KeepOnScreenVertically.Value;
            float edgeMargin = HPConfig.ScreenEdgeMargin.Value;
            float screenH = Screen.height;

            Vector3 pPos = player.transform.position;
            Vector3 cPos = cam.transform.position;
            Vector3 camFwd = cam.transform.forward;
            Vector3 fwd = new Vector3(camFwd.x, 0f, camFwd.z);
            // Looking straight up or down leaves no horizontal direction; fall back to the camera's
            // own up vector so nothing flips unexpectedly.
            if (fwd.sqrMagnitude < 0.0004f)
            {
                Vector3 up = cam.transform.up;
                up.y = 0f;
                // Looking down, the camera's up vector points along the view. Looking up, it
                // points behind, hence the sign flip.
                fwd = camFwd.y < 0f ? up : -up;
            }
            // A direction that is still degenerate falls back to world forward.
            fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : Vector3.forward;
            // Half-angle of the horizontal view cone. Entering uses cosIn, and staying uses
            // cosOut, 3 degrees wider. With 30, cosIn ≈ 0.866 and cosOut = cos 33° ≈ 0.839.
            float limit = Mathf.Clamp(HPConfig.ViewAngleDegrees.Value, 1f, 89.9f);
            float cosIn = Mathf.Cos(limit * Mathf.Deg2Rad);
            float cosOut = Mathf.Cos(Mathf.Min(limit + 3f, 89.9f) * Mathf.Deg2Rad);

            // Which enemies carry a health bar at all. "Targeted" additionally shows the one under the
            // crosshair and any enemy hit recently — those stay on screen for a configured time.
            HealthBarMode barMode = HPConfig.ShowHealthBarFor.Value;
            bool targeted = barMode == HealthBarMode.Targeted;
            float lingerSeconds = HPConfig.TargetedLingerSeconds.Value;
            float keepHitSeconds = HPConfig.TargetedKeepHitSeconds.Value;
            bool trackHits = targeted && keepHitSeconds > 0f;
            // Hit history is only fed in Targeted mode with a positive keep time. Otherwise it is
            // emptied into the pool.
            if (!trackHits && _hitInfo.Count > 0) ClearHits();
            // The ray starts at the camera, so the camera-to-player distance is added to the
            // reach. For example, 40 m plus a 4 m camera offset gives a 44 m ray.
            _target = targeted ? FindTarget(cam, player, HPConfig.MaxDistance.Value + (pPos - cPos).magnitude) : null;

            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (!IsCandidate(c, player, pPos, maxSqr)) continue;

                // What this enemy is allowed to show is decided before anything else: when it is not a
                // health bar candidate, the alerted check below may still decide to show its markers.
                bool isTarget = false;
                bool wantsBar;
                if (barMode == HealthBarMode.Always) wantsBar = true;
                else if (barMode == HealthBarMode.Damaged)
                    wantsBar = c.GetHealth() < c.GetMaxHealth() - 0.01f;
                else
                {
                    isTarget = c == _target;
                    bool hitRecently = trackHits && RecentlyHit(c, now, keepHitSeconds);
                    // A remembered target keeps its bar while TargetUntil is still ahead, even
                    // after the crosshair has moved off. This lookup only finds trackers that
                    // already exist.
                    wantsBar = isTarget || hitRecently
                               || (_tracked.TryGetValue(c, out Tracked remembered) && remembered.TargetUntil > now);
                }

                // Marker candidates — an alerted or aware enemy — need a BaseAI.
                bool wantsMarker = false;
                if (alertOn || awareOn)
                {
                    BaseAI ai = c.GetBaseAI();
                    // An alerted AI gets a marker only when alerted markers are on. Awareness is
                    // probed only for a non-alerted AI and only when aware markers are on.
                    if (ai != null) wantsMarker = ai.IsAlerted() ? alertOn : awareOn && AwarenessProbe.IsAware(ai);
                }
                // With nothing wanted, no tracker is created or stamped, so an existing one is
                // swept after the loop.
                if (!wantsBar && !wantsMarker) continue;

                if (!_tracked.TryGetValue(c, out Tracked t))
                {
                    // A pooled tracker still holds a previous character's values, so each field
                    // except Seen is reset here. Seen is set right below.
                    t = _trackedPool.Count > 0 ? _trackedPool.Pop() : new Tracked();
                    t.Widget = null;
                    t.NextLos = 0f;
                    t.LosOk = true;
                    t.InView = false;
                    t.SizeChecked = false;
                    t.IsLarge = false;
                    t.TargetUntil = 0f;
                    _tracked[c] = t;
                }
                t.Seen = _frame;
                // Refreshed on every frame under the crosshair, so the linger time counts from the
                // moment the crosshair leaves.
                if (isTarget) t.TargetUntil = now + lingerSeconds;

                Vector3 topPoint = c.GetTopPoint();
                // Collider height is checked once per tracker. For example, with
                // LargeEnemyMinHeight 3, a collider 3.5 units tall counts as large.
                if (largeScale && !t.SizeChecked)
                {
                    t.SizeChecked = true;
                    Collider col = c.GetCollider();
                    t.IsLarge = col != null && col.bounds.size.y >= largeMinHeight;
                }
                Vector3 d = topPoint - cPos;
                Vector3 flat = new Vector3(d.x, 0f, d.z);
                float dot = Vector3.Dot(fwd, flat);
                float threshold = t.InView ? cosOut : cosIn;
                // Comparing squares tests dot/|flat| ≥ threshold without a square root, and dot >
                // 0 rules out points behind. Anything within 0.5 units horizontally (0.25 squared)
                // counts as in view, since the direction there is unreliable.
                t.InView = flat.sqrMagnitude < 0.25f || (dot > 0f && dot * dot >= threshold * threshold * flat.sqrMagnitude);
                // The current target shows its bar even when it is outside the cone.
                bool showBar = wantsBar && (isTarget || t.InView);
                if (!showBar && !wantsMarker)
                {
                    // Only the widget is hidden. The tracker stays stamped and keeps its widget
                    // while the enemy remains a candidate.
                    if (t.Widget != null) t.Widget.SetVisible(false);
                    continue;
                }

                // The multipliers combine. For example, distance 0.75, large 1.5 and stars 1.2
                // give 1.35.
                float scale = (distScale ? DistanceFactor(d.magnitude) : 1f)
                              * (largeScale && t.IsLarge ? largeFactor : 1f)
                              * StarScale(c.GetLevel() - 1);
                Vector3 sp = ToScreen(cam, topPoint + Vector3.up * heightOffset);

                // z ≤ 0 means the point is behind the camera, and its x and y cannot be used.
                if (sp.z <= 0f)
                {
                    bool pinned = false;
                    if (keepVisible && showBar)
                    {
                        // When pinning is on, the bar survives if the centre point, or else the
                        // transform position, is in front. x comes from that point, y is set to
                        // the top edge, and the clamp below pulls it in.
                        Vector3 core = ToScreen(cam, c.GetCenterPoint());
                        if (core.z <= 0f) core = ToScreen(cam, c.transform.position);
                        if (core.z > 0f)
                        {
                            sp = new Vector3(core.x, screenH, core.z);
                            pinned = true;
                        }
                    }
                    if (!pinned) { if (t.Widget != null) t.Widget.SetVisible(false); continue; }
                }
                if (keepVisible && showBar)
                {
                    float margin = edgeMargin * scale * canvasScale;
                    // The margin is in pixels, hence the multiplication by widget scale and canvas
                    // scale. For example, 20 × 1 × 1.5 keeps y within [30, H−30]. Max keeps the
                    // range valid when the margin exceeds half the screen height.
                    sp.y = Mathf.Clamp(sp.y, margin, Mathf.Max(margin, screenH - margin));
                }

                // The line-of-sight query runs against world geometry only; the result is reused for
                // a tenth of a second per enemy. The current target skips the check.
                if (lineOfSight && !isTarget)
                {
                    if (now >= t.NextLos)
                    {
                        t.NextLos = now + 0.1f;
                        // Only world layers are in this mask, so characters, including this one,
                        // never block the line.
                        t.LosOk = !Physics.Linecast(cPos, topPoint, _losMask, QueryTriggerInteraction.Ignore);
                    }
                    if (!t.LosOk)
                    {
                        if (t.Widget != null) t.Widget.SetVisible(false);
                        continue;
                    }
                }

                if (t.Widget == null)
                {
                    // A new widget is parented to the canvas ensured earlier this frame.
                    t.Widget = _widgetPool.Count > 0 ? _widgetPool.Pop() : new EnemyHudWidget(_canvas.transform, font);
                    t.Widget.Bind(c);
                }
                else if (t.Widget.IsHidden) t.Widget.Bind(c);

                // Screen pixels become canvas units by dividing by the scale factor. For example,
                // (960, 540) at a factor of 1.5 becomes (640, 360).
                t.Widget.Tick(c, new Vector2(sp.x / canvasScale, sp.y / canvasScale), GetState(c, player), dt, showBar, scale);
            }

            TickPreview(font, canvasScale, dt);

            // Harvest widgets whose character is gone.
            _stale.Clear();
            // Trackers not stamped this pass belong to characters that are gone, out of range,
            // filtered out or wanting nothing. Keys are collected first because removing entries
            // during enumeration throws.
            foreach (KeyValuePair<Character, Tracked> kv in _tracked)
                if (kv.Value.Seen != _frame) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++)
            {
                Character c = _stale[i];
                Tracked t = _tracked[c];
                _tracked.Remove(c);
                ReleaseWidget(t);
                _trackedPool.Push(t);
            }

            // HitInfo entries that RecentlyHit did not refresh this pass are recycled. A character
            // that leaves and later returns starts with a fresh first sighting.
            if (_hitInfo.Count > 0)
            {
                _staleHits.Clear();
                foreach (KeyValuePair<Character, HitInfo> kv in _hitInfo)
                    if (kv.Value.Seen != _frame) _staleHits.Add(kv.Key);
                for (int i = 0; i < _staleHits.Count; i++)
                {
                    _hitPool.Push(_hitInfo[_staleHits[i]]);
                    _hitInfo.Remove(_staleHits[i]);
                }
            }
        }

        /// <summary>The character owning the closest hit of the crosshair ray, if any. One raycast per frame.</summary>
        private Character FindTarget(Camera cam, Player player, float range)
        {
            Transform t = cam.transform;
            int n = Physics.RaycastNonAlloc(t.position, t.forward, _rayHits, range, _targetMask,
                                            QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Character bestChar = null;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _rayHits[i];
                // Buffer order is not by distance, so the nearest hit is kept. A geometry hit has
                // no Character but can still be nearest, so a wall in front of an enemy yields
                // null.
                if (h.distance >= best || h.collider == null) continue;
                Character c = h.collider.GetComponentInParent<Character>();
                // The player's own colliders are skipped so the ray sees past them.
                if (c != null && c == player) continue;
                best = h.distance;
                bestChar = c;
            }
            return bestChar;
        }

        /// <summary>
        /// Whether the character's health dropped recently. The first sighting only records the
        /// current health and does not count as a hit.
        /// </summary>
        private bool RecentlyHit(Character c, float now, float keep)
        {
            float health = c.GetHealth();
            if (!_hitInfo.TryGetValue(c, out HitInfo h))
            {
                h = _hitPool.Count > 0 ? _hitPool.Pop() : new HitInfo();
                // First sighting: HitAt is set far in the past, so the comparison below is false
                // for ordinary keep times.
                h.HitAt = -1000f;
                _hitInfo[c] = h;
            }
            else if (health < h.Health - 0.01f) h.HitAt = now;
            h.Health = health;
            h.Seen = _frame;
            return now - h.HitAt <= keep;
        }

        private void ClearHits()
        {
            foreach (KeyValuePair<Character, HitInfo> kv in _hitInfo) _hitPool.Push(kv.Value);
            _hitInfo.Clear();
        }

        /// <summary>Screen position in width x height space; z &lt;= 0 means behind the camera.</summary>
        internal static Vector3 ToScreen(Camera cam, Vector3 world)
        {
            // Viewport coordinates are mapped through the camera's rect, so a camera that draws
            // into part of the screen lands on the right pixels. For example, rect x 0.5, width
            // 0.5 and vp.x 0.5 give 0.75 × Screen.width.
            Vector3 vp = cam.WorldToViewportPoint(world);
            Rect r = cam.rect;
            return new Vector3((r.x + vp.x * r.width) * Screen.width,
                               (r.y + vp.y * r.height) * Screen.height, vp.z);
        }

        private string DiagnosticInfo(Player player, Camera cam)
        {
            var sb = new StringBuilder(256);
            TMP_FontAsset font = FontProvider.GetBase();
            sb.Append("Enemy HUD: enabled ").Append(HPConfig.Enabled.Value)
              .Append(", player ").Append(player != null)
              .Append(", camera ").Append(cam != null)
              .Append(", font ").Append(font != null ? font.name : "none")
              .Append(", canvas ").Append(_canvas != null)
              .Append(", tracked ").Append(_tracked.Count);
            if (_canvas != null) sb.Append(", canvas scaleFactor ").Append(_canvas.scaleFactor);
            if (_preview != null) sb.Append("\nPreview widget: ").Append(_preview.DebugState());

            foreach (KeyValuePair<Character, Tracked> kv in _tracked)
            {
                if (kv.Value.Widget == null) continue;
                Vector3 sp = cam != null && kv.Key != null ? ToScreen(cam, kv.Key.GetTopPoint()) : Vector3.zero;
                sb.Append("\nEnemy ").Append(kv.Key != null ? kv.Key.name : "?")
                  .Append(": screen point ").Append(sp)
                  .Append(", in view ").Append(kv.Value.InView)
                  .Append(", line of sight ").Append(kv.Value.LosOk)
                  .Append(", widget ").Append(kv.Value.Widget.DebugState());
                // The loop stops after the first tracked entry that has a widget, so only one
                // enemy is described.
                break;
            }
            return sb.ToString();
        }

        private void TickPreview(TMP_FontAsset font, float canvasScale, float dt)
        {
            if (!PreviewSample.EnemyOn) { HidePreview(); return; }
            if (_preview == null) _preview = new EnemyHudWidget(_canvas.transform, font);
            // A released preview is bound to the sample again before it is ticked.
            if (_preview.IsHidden) _preview.BindPreview();
            Vector2 sp = PreviewSample.EnemyScreenPoint;
            // The preview has no character and always shows its bar.
            _preview.Tick(null, new Vector2(sp.x / canvasScale, sp.y / canvasScale), PreviewSample.State, dt,
                          true, StarScale(PreviewSample.Level - 1));
        }

        private void HidePreview()
        {
            if (_preview != null && !_preview.IsHidden) _preview.Release();
        }

        private void ReleaseWidget(Tracked t)
        {
            if (t.Widget == null) return;
            // The widget goes back to the pool released, and the reference is cleared so a reused
            // tracker starts without one.
            t.Widget.Release();
            _widgetPool.Push(t.Widget);
            t.Widget = null;
        }

        private static bool IsCandidate(Character c, Player player, Vector3 playerPos, float maxSqr)
        {
            if (c == null || c == player) return false;
            if (c.IsBoss() || c.IsDead()) return false;
            if (!HPConfig.ShowForTamed.Value && c.IsTamed()) return false;
            // Distance is measured from the player, not the camera, and compared squared.
            return (c.transform.position - playerPos).sqrMagnitude <= maxSqr;
        }

        /// <summary>Multiplier for a star level, where 0 stars is the untouched size. 1.0 when scaling is off.</summary>
        internal static float StarScale(int stars)
        {
            // Stars beyond the configured steps use the last step. With 3 steps, 1 star reads
            // steps[0] and 5 stars read steps[2].
            if (stars <= 0 || !HPConfig.EnableStarScale.Value) return 1f;
            ConfigEntry<float>[] steps = HPConfig.StarScales;
            return steps[Mathf.Min(stars, steps.Length) - 1].Value;
        }

        private static float DistanceFactor(float dist)
        {
            float start = HPConfig.DistanceScaleStart.Value;
            // End is kept at least 0.01 above start, so the divisor below is always positive.
            float end = Mathf.Max(HPConfig.DistanceScaleEnd.Value, start + 0.01f);
            float t = Mathf.Clamp01((dist - start) / (end - start));
            // Smoothstep easing. With start 10, end 30 and distance 20, t = 0.5 stays 0.5, giving
            // halfway between 1 and DistanceScaleMin.
            t = t * t * (3f - 2f * t);
            return Mathf.Lerp(1f, HPConfig.DistanceScaleMin.Value, t);
        }

        /// <summary>Whether the character is friendly, neutral or hostile toward the player.</summary>
        private static HudState GetState(Character c, Player player)
        {
            // Tamed is checked first, so a tamed character is friendly whatever IsEnemy would say.
            if (c.IsTamed()) return HudState.Friendly;
            if (!BaseAI.IsEnemy(c, player)) return HudState.Neutral;
            return HudState.Hostile;
        }

        private void ReleaseAll()
        {
            // Each tracker goes back to the pool after its widget is released.
            if (_tracked.Count == 0) return;
            foreach (KeyValuePair<Character, Tracked> kv in _tracked)
            {
                ReleaseWidget(kv.Value);
                _trackedPool.Push(kv.Value);
            }
            _tracked.Clear();
        }

        private void OnDestroy()
        {
            // On teardown, widgets are destroyed instead of pooled: those held by trackers, those
            // in the pool and the preview. The canvas goes last.
            foreach (KeyValuePair<Character, Tracked> kv in _tracked)
                if (kv.Value.Widget != null) kv.Value.Widget.Destroy();
            while (_widgetPool.Count > 0) _widgetPool.Pop().Destroy();
            if (_preview != null) _preview.Destroy();
            _tracked.Clear();
            if (_canvas != null) Object.Destroy(_canvas.gameObject);
        }
    }
}
