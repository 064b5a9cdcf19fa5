using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using HPBarheim.Config;
using HPBarheim.Hud;
using UnityEngine;

namespace HPBarheim.Compat
{
    /// <summary>
    /// Path of Valheiman's creature modifiers as a bit mask (bit i = Names[i]), drawn with HP
    /// Barheim's pictures or the mod's own.
    /// </summary>
    internal static class PathOfValheimanModifiers
    {
        private static readonly string[] Names =
        {
            "Armored", "Blast", "Blink", "Bound", "Burning", "Charger", "Chilling", "Furious", "Greedy",
            "Hardy", "Headsman", "Heir", "Keen", "Leader", "Mirror", "Piercing", "Reeking", "Rotten",
            "Runecarver", "Shocking", "Splitting", "Steadfast", "Swift", "Unbreakable", "Venomous", "Warded"
        };

        private static MethodInfo _get, _icon;
        private static bool _ok, _logged;
        private static readonly object[] _arg1 = new object[1];

        public static bool Active { get { return _ok && HPConfig.PathOfValheimanModifiers.Value; } }
        /// <summary>Which pictures, as a number the bars compare to see a change.</summary>
        public static int IconSet { get { return (int)HPConfig.PathOfValheimanModifierIcons.Value; } }

        internal static void Bind(Assembly asm)
        {
            _ok = _logged = false;
            _get = _icon = null;
            if (asm == null) return;
            try
            {
                Type t = asm.GetType("PathOfValheiman.Modifiers");
                _get = t != null ? AccessTools.Method(t, "Get", new[] { typeof(Character) }) : null;
                _icon = t != null ? AccessTools.Method(t, "Icon", new[] { typeof(string) }) : null;
                _ok = _get != null && _icon != null;
                if (!_ok) Plugin.Log.LogWarning("Path of Valheiman: its modifier list was not found; no modifier icons are shown.");
            }
            catch (Exception e)
            {
                _ok = false;
                Plugin.Log.LogWarning("Path of Valheiman: could not read its modifiers (" + e.Message + "); no modifier icons are shown.");
            }
        }

        /// <summary>Names the mask has no bit for are skipped; a failed read gives 0 and is logged once.</summary>
        public static int ReadMask(Character c)
        {
            if (!_ok || c == null) return 0;
            try
            {
                _arg1[0] = c;
                int mask = 0;
                if (_get.Invoke(null, _arg1) is IEnumerable list)
                    foreach (object o in list)
                    {
                        int i = Array.IndexOf(Names, o as string);
                        if (i >= 0) mask |= 1 << i;
                    }
                return mask;
            }
            catch (Exception e)
            {
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogWarning("Path of Valheiman: reading a creature's modifiers failed (" + (e.InnerException ?? e).Message + ").");
                }
                return 0;
            }
            finally { _arg1[0] = null; }
        }

        /// <summary>
        /// Fills buf in Names order up to its length; total counts every modifier in the mask, so
        /// the bar can show "+N" for the rest. The mod's own picture stands in where HP Barheim has none.
        /// </summary>
        public static int Sprites(int mask, Sprite[] buf, out int total)
        {
            total = 0;
            int n = 0;
            for (int i = 0; i < Names.Length; i++)
            {
                if ((mask & (1 << i)) == 0) continue;
                total++;
                if (n >= buf.Length) continue;
                Sprite s = IconSet == (int)PovModifierIcons.HPBarheim ? ModifierIconSprite.GetPov(Names[i]) : null;
                if (s == null) s = Own(Names[i]);
                if (s != null) buf[n++] = s;
            }
            return n;
        }

        private static Sprite Own(string name)
        {
            try { return _icon != null ? _icon.Invoke(null, new object[] { name }) as Sprite : null; }
            catch (Exception) { return null; }
        }

        /// <summary>Names split by comma, semicolon or space, any case; unknown ones skipped,
        /// repeats counted once. Returns how many.</summary>
        public static int ParseList(string list, out int mask)
        {
            mask = 0;
            if (string.IsNullOrEmpty(list)) return 0;
            int n = 0;
            foreach (string part in list.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = Array.FindIndex(Names, x => string.Equals(x, part, StringComparison.OrdinalIgnoreCase));
                if (i >= 0 && (mask & (1 << i)) == 0) { mask |= 1 << i; n++; }
            }
            return n;
        }
    }
}
