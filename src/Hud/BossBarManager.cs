/*
 * Unity component that decides, every LateUpdate, which boss characters get an on-screen bar, and
 * keeps one BossBarWidget per boss. FindBosses fills _candidates and the parallel _dist list,
 * sorted nearest first, with living, in-range bosses that are damaged or alerted. LateUpdate then
 * marks every widget unwanted and gives each candidate a reused or new widget plus a slot index.
 * It ticks all widgets and pools those whose Tick returns false. A preview widget takes the slot
 * after the real bars, and the vanilla boss HUD is synced at most four times a second.
 */
using System.Collections.Generic;
using HPBarheim.Compat;
using HPBarheim.Config;
using HPBarheim.Util;
using TMPro;
using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Floating boss bars for the bosses around the player — up to
    /// <see cref="HPConfig.BossMaxBars"/> at once, nearest first. Creature Level Control
    /// twins show once, on the nearer one. The vanilla boss HUD can be hidden.
    /// </summary>
    internal sealed class BossBarManager : MonoBehaviour
    {
        /// <summary>
        /// Widgets are recycled through _pool instead of being destroyed and rebuilt.
        /// </summary>
        private readonly List<BossBarWidget> _active = new List<BossBarWidget>(4);
        private readonly Stack<BossBarWidget> _pool = new Stack<BossBarWidget>(4);
        /// <summary>
        /// _candidates and _dist share indexes, and _dist holds squared distances.
        /// </summary>
        private readonly List<Character> _candidates = new List<Character>(4);
        private readonly List<float> _dist = new List<float>(4);
        private Canvas _canvas;
        private float _nextVanillaSync;
        private BossBarWidget _preview;

        private void LateUpdate()
        {
            float now = Time.time;
            bool on = HPConfig.Enabled.Value && HPConfig.EnableBossBar.Value;
            if (now >= _nextVanillaSync)
            {
                // Throttled on Time.time to one sync every 0.25 s.
                _nextVanillaSync = now + 0.25f;
                VanillaBossHud.Sync(on && HPConfig.HideVanillaBossHud.Value);
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // Without a local player, every widget returns to the pool and the preview is
                // hidden; the canvas is kept.
                ReleaseAll();
                HidePreview();
                return;
            }

            TMP_FontAsset font = FontProvider.GetBase();
            if (font == null)
            {
                // With no font yet, the whole frame is skipped before any canvas or widget is
                // created.
                return;
            }

            if (_canvas == null)
            {
                _canvas = UiFactory.CreateOverlayCanvas("HPBarheim_BossBars", 15);
            }

            UiFactory.SyncOrder(_canvas, 5);

            FindBosses(player, on);

            // Reconcile widgets with the chosen bosses, nearest first.
            for (int i = 0; i < _active.Count; i++)
            {
                // Clearing Wanted first means any widget whose boss dropped out stays unwanted.
                // Its own Tick then reports when it can be released.
                _active[i].Wanted = false;
            }

            for (int i = 0; i < _candidates.Count; i++)
            {
                Character character = _candidates[i];
                BossBarWidget w = Find(character);
                if (w == null)
                {
                    // A pooled widget is reused before a new one is built, and Bind points it at
                    // the new boss.
                    w = _pool.Count > 0
                        ? _pool.Pop()
                        : new BossBarWidget(_canvas.transform, font);
                    w.Bind(character);
                    _active.Add(w);
                }

                w.Wanted = true;
                w.Slot = i;
            }

            // Unscaled time keeps bar motion independent of Time.timeScale.
            float dt = Time.unscaledDeltaTime;
            TickPreview(font, dt);
            // Iterating backwards lets RemoveAt drop widgets without skipping the next one.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                BossBarWidget w = _active[i];
                if (!w.Tick(dt))
                {
                    w.Release();
                    _pool.Push(w);
                    _active.RemoveAt(i);
                }
            }
        }

        private void FindBosses(Player player, bool on)
        {
            _candidates.Clear();
            _dist.Clear();
            if (!on)
            {
                return;
            }

            // A range of zero or below falls back to the vanilla boss HUD's distance.
            float maxRange = HPConfig.BossMaxDistance.Value > 0f
                ? HPConfig.BossMaxDistance.Value
                : VanillaBossHud.VanillaMaxDistance();
            // Comparing squared distances avoids a square root per character.
            float maxSqr = maxRange * maxRange;
            bool onlyAlerted = HPConfig.BossShowWhenAlerted.Value;
            int max_bars = Mathf.Max(1, HPConfig.BossMaxBars.Value);
            Vector3 pos = player.transform.position;
            // Creature Level Control can clone a boss into twins: only the nearer twin gets a bar.
            bool merge_twins = CreatureLevelControlSupport.Active && HPConfig.CllcMergeTwinBosses.Value;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || !c.IsBoss() || c.IsDead())
                {
                    continue;
                }

                float d = (c.transform.position - pos).sqrMagnitude;
                if (d > maxSqr)
                {
                    continue;
                }

                // A boss missing more than 0.01 health always qualifies. At full health it needs
                // the alerted option enabled and an AI reporting alerted.
                bool show = c.GetHealth() < c.GetMaxHealth() - 0.01f;
                if (!show && onlyAlerted)
                {
                    BaseAI ai = c.GetBaseAI();
                    show = ai != null && ai.IsAlerted();
                }

                if (!show)
                {
                    continue;
                }

                if (merge_twins)
                {
                    // If the twin is already a candidate at an equal or smaller distance, this
                    // boss is skipped. Otherwise the twin is removed and this one is inserted
                    // below.
                    Character twinOf = CreatureLevelControlSupport.TwinOf(c);
                    int twin = twinOf != null ? _candidates.IndexOf(twinOf) : -1;
                    if (twin >= 0)
                    {
                        if (_dist[twin] <= d)
                        {
                            continue;
                        }

                        _candidates.RemoveAt(twin);
                        _dist.RemoveAt(twin);
                    }
                }

                // k ends after every entry at an equal or smaller distance, so ties keep iteration
                // order. For example, _dist [4, 9] with d = 9 gives k = 2.
                int k = 0;
                while (k < _dist.Count && _dist[k] <= d)
                {
                    k++;
                }

                // A boss is inserted only if it lands within the first max_bars, and the overflow
                // is trimmed from the end. For example, max 2 with [4, 9] and d = 1 gives [1, 4].
                if (k < max_bars)
                {
                    _candidates.Insert(k, c);
                    _dist.Insert(k, d);
                    if (_candidates.Count > max_bars)
                    {
                        _candidates.RemoveAt(max_bars);
                        _dist.RemoveAt(max_bars);
                    }
                }
            }
        }

        private void TickPreview(TMP_FontAsset font, float dt)
        {
            if (!PreviewSample.BossOn)
            {
                HidePreview();
                return;
            }

            if (_preview == null)
            {
                _preview = new BossBarWidget(_canvas.transform, font);
            }

            // The sample is bound only while the preview is idle, so an already shown preview is
            // not rebound every frame.
            if (_preview.Target == null && !_preview.Wanted)
            {
                _preview.BindPreview();
            }

            _preview.Wanted = true;
            // The preview takes the slot right after the real boss bars.
            _preview.Slot = _candidates.Count;
            _preview.Tick(dt);
        }

        private void HidePreview()
        {
            // Released only while wanted, so Release runs once per hide; the preview object is
            // kept for the next time it is shown.
            if (_preview != null && _preview.Wanted)
            {
                _preview.Release();
            }
        }

        private BossBarWidget Find(Character c)
        {
            for (int i = 0; i < _active.Count; i++)
            {
                if (_active[i].Target == c)
                {
                    return _active[i];
                }
            }

            return null;
        }

        private void ReleaseAll()
        {
            for (int i = 0; i < _active.Count; i++)
            {
                _active[i].Release();
                _pool.Push(_active[i]);
            }

            _active.Clear();
        }

        private void OnDestroy()
        {
            if (_canvas != null)
            {
                Destroy(_canvas.gameObject);
            }
        }
    }
}
