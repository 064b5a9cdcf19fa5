using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using HPBarheim.Config;
using UnityEngine;

namespace HPBarheim.Compat
{
    /// <summary>
    /// Path of Valheiman sends its damage numbers through DamageText with type values past the
    /// game's TextType. Finds the mod once (its gauges and modifiers too) and decodes those values.
    /// </summary>
    internal static class PathOfValheimanSupport
    {
        public const string PluginGuid = "treextr.pathofvalheiman";

        /// <summary>
        /// The mod's value is its TypeBase + kind (bits 0-2, index here) + element (bits 3-6:
        /// physical, fire, frost, lightning, poison, spirit, bleed) + crit (bit 7).
        /// </summary>
        private static readonly string[] KindNames = { "Normal", "Weak", "Resistant", "Heal", "Blocked", "TooHard" };

        /// <summary>The mod's colour per element; 0 (physical) is white.</summary>
        internal static readonly Color[] Colors =
        {
            Color.white, new Color(1f, 0.5f, 0.1f), new Color(0.4f, 0.7f, 1f), new Color(0.75f, 0.6f, 1f),
            new Color(0.45f, 0.85f, 0.25f), new Color(0.9f, 0.95f, 0.85f), new Color(0.55f, 0.05f, 0.05f)
        };

        private static int _base;
        private static bool _ok;

        public static bool Installed { get; private set; }
        public static bool Active { get { return _ok && HPConfig.PathOfValheimanSupport.Value; } }

        /// <summary>Every lookup is redone here, so a restart without the mod leaves all of it off.</summary>
        public static void Detect()
        {
            _ok = false;
            BepInEx.PluginInfo info;
            Installed = Chainloader.PluginInfos.TryGetValue(PluginGuid, out info) && info != null && info.Instance != null;
            Assembly asm = Installed ? info.Instance.GetType().Assembly : null;
            PathOfValheimanGauges.Bind(asm);
            PathOfValheimanModifiers.Bind(asm);
            if (!Installed) return;
            try
            {
                Type t = asm.GetType("PathOfValheiman.DamageNumbers");
                FieldInfo f = t != null ? AccessTools.Field(t, "TypeBase") : null;
                _ok = f != null;
                if (_ok) _base = Convert.ToInt32(f.GetValue(null));
                if (_ok)
                    Plugin.Log.LogInfo("Path of Valheiman: its damage numbers are " + (HPConfig.PathOfValheimanSupport.Value
                        ? "shown by HP Barheim." : "left to it (PathOfValheimanSupport is off)."));
                else
                    Plugin.Log.LogWarning("Path of Valheiman: its damage number types were not found; its numbers are left to it.");
            }
            catch (Exception e)
            {
                _ok = false;
                Plugin.Log.LogWarning("Path of Valheiman: could not read its damage number types (" + e.Message + "); its numbers are left to it.");
            }
        }

        /// <summary>False for the game's own values and for fields out of range; the outs then stay at no PoV.</summary>
        public static bool TryDecode(int raw, out string type, out bool crit, out int element, out int kind)
        {
            type = null; crit = false; element = -1; kind = 0;
            int v = raw - _base;
            if (v < 0 || v > 255 || (v & 7) >= KindNames.Length || ((v >> 3) & 15) >= Colors.Length) return false;
            kind = v & 7;
            element = (v >> 3) & 15;
            crit = (v & 128) != 0;
            type = KindNames[kind];
            return true;
        }

        /// <summary>The mod's colour: its element's, for physical yellow when weak and orange when
        /// critical; resistant hits fade halfway to grey.</summary>
        public static Color NumberColor(int element, int kind, bool crit)
        {
            Color c = element > 0 && element < Colors.Length ? Colors[element]
                : crit ? new Color(1f, 0.6f, 0f) : kind == 1 ? new Color(1f, 0.9f, 0.2f) : Color.white;
            return kind == 2 ? Color.Lerp(c, Color.grey, 0.5f) : c;
        }
    }
}
