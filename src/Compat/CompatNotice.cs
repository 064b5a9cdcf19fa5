/*
 * Shows a compatibility notice once per spawn of the local player. Run attaches a Runner, whose
 * Update waits ten seconds after a player and the message HUD first appear. It then calls Collect,
 * which gathers entries through AddSafe, and UpdatePage, which writes or deletes the Compendium
 * text. When anything was found, Runner logs each entry and sends a two-line top-left message on a
 * timer. Losing the player or the HUD clears Runner's state, so the next spawn repeats all of
 * this.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HPBarheim.Compat
{
    /// <summary>
    ///     Notices about other mods that change HP Barheim's settings. Once the local player has
    ///     been spawned for a while, those mods are checked; if something is found, a page is
    ///     written into the Compendium and a top-left message is shown a few times. Other mods'
    ///     settings are never changed.
    /// </summary>
    internal static class CompatNotice
    {
        /// <summary>
        /// Key of the page in the player's known texts, used both to write and to remove it; the
        /// on-screen hint in Runner spells the same label out, so both must change together.
        /// </summary>
        private const string PageLabel = "HP Barheim - Compatibility";

        internal sealed class Entry
        {
            public string Mod;
            public string Details;
        }

        public static void Run()
        {
            Plugin.Instance.gameObject.AddComponent<Runner>();
        }

        /// <summary>Checks both mods; any failure while checking is logged and ignored.</summary>
        private static List<Entry> Collect()
        {
            var list = new List<Entry>();
            AddSafe(list, ZenTargetingCheck.Evaluate, "Zen Targeting");
            AddSafe(list, SeneaLUICheck.Evaluate, "SeneaL UI");
            return list;
        }

        /// <summary>
        /// A null result adds nothing; an exception is logged under modName and adds nothing
        /// either, so one failing checker does not keep the other from running.
        /// </summary>
        private static void AddSafe(List<Entry> list, Func<Entry> evaluate, string modName)
        {
            try
            {
                var e = evaluate();
                if (e != null)
                {
                    list.Add(e);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogInfo($"Could not check {modName}'s settings: {ex.Message}");
            }
        }

        private static void UpdatePage(List<Entry> entries)
        {
            try
            {
                // The known texts come from a private field read by reflection; when it is missing
                // or its value is not an IDictionary, nothing is written or removed.
                var known = AccessTools.Field(typeof(Player), "m_knownTexts")?.GetValue(Player.m_localPlayer) as IDictionary;
                if (known == null)
                {
                    return;
                }

                // An empty list deletes a page left by an earlier check once no conflict remains.
                if (entries.Count == 0)
                {
                    if (known.Contains(PageLabel))
                    {
                        known.Remove(PageLabel);
                    }

                    return;
                }

                var body = new System.Text.StringBuilder();
                foreach (var e in entries)
                {
                    // Entries A/x and B/y give A, newline, x, blank line, B, newline, y, blank
                    // line, then the closing note.
                    body.Append(e.Mod).Append('\n').Append(e.Details).Append("\n\n");
                }

                body.Append(
                    "HP Barheim never changes other mods' settings. You can turn these notes off in HP Barheim's 98. Compatibility section.");
                known[PageLabel] = body.ToString();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogInfo($"Could not write the compatibility page: {ex.Message}");
            }
        }

        /// <summary>
        ///     Waits for the local player to be spawned, then checks once and repeats the
        ///     message for a short while.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Times are Time.time seconds. With an 8 s repeat inside a 16 s window the message
            /// pair is sent twice, near 0 and near 8 after the first send; the next attempt near 16
            /// meets the total limit first and ends the cycle.
            /// </summary>
            private const float WaitAfterSpawn = 10f;
            private const float Repeat = 8f;
            private const float TotalDuration = 16f;

            private float _spawnedAt = -1f;
            private float _firstShown = -1f;
            private float _lastSent = -1f;
            private string _headline;
            private bool _done;

            private void Update()
            {
                // A missing player or HUD, as on the main menu, resets all state so the next spawn
                // starts over.
                if (Player.m_localPlayer == null || MessageHud.instance == null)
                {
                    _spawnedAt = _firstShown = _lastSent = -1f;
                    _done = false;
                    return;
                }

                if (_done)
                {
                    return;
                }

                if (_spawnedAt < 0f)
                {
                    _spawnedAt = Time.time;
                }

                if (_firstShown < 0f)
                {
                    if (Time.time - _spawnedAt < WaitAfterSpawn)
                    {
                        return;
                    }

                    // Runs once per spawn: _firstShown is set below, and an empty result ends the
                    // cycle through _done.
                    var entries = Collect();
                    UpdatePage(entries);
                    if (entries.Count == 0)
                    {
                        _done = true;
                        return;
                    }

                    var names = new List<string>(entries.Count);
                    foreach (var e in entries)
                    {
                        names.Add(e.Mod);
                        Plugin.Log.LogWarning(
                            $"{e.Mod}: {e.Details.Replace("\n", " ")} (HP Barheim does not change other mods' settings itself.)");
                    }

                    _headline = "HP Barheim: conflict with " + string.Join(", ", names);
                    _firstShown = Time.time;
                }

                var now = Time.time;
                if (now - _firstShown >= TotalDuration)
                {
                    _done = true;
                    return;
                }

                if (_lastSent >= 0f && now - _lastSent < Repeat)
                {
                    return;
                }

                // Stamped before sending so a failure is not retried every frame; the catch also
                // ends the cycle.
                _lastSent = now;
                try
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.TopLeft, _headline, 0, null, false, true);
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.TopLeft,
                        "Details: Compendium > Texts > HP Barheim - Compatibility", 0, null, false, true);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogInfo($"Could not show the compatibility message: {ex.Message}");
                    _done = true;
                }
            }
        }
    }
}
