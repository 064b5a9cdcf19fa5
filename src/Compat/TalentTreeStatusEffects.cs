using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using HPBarheim.Config;
using UnityEngine;

namespace HPBarheim.Compat
{
    /// <summary>
    /// TalentTree's status effects on creatures, drawn with that mod's own icons, and the armor it
    /// gives creatures. The plugin declares no dependency on it, so it may load after this one: it
    /// is looked up when first needed (and again if its instance changes), failures logged once.
    /// </summary>
    internal static class TalentTreeStatusEffects
    {
        public const string PluginGuid = "TalentTree";
        /// <summary>TalentTree's top armor: it blocks at most 45% of a hit.</summary>
        public const float ArmorMaxShare = 0.45f;
        /// <summary>
        /// Where TalentTree keeps a creature's effects: "Name:secondsLeft" split by commas, without
        /// seconds for one that does not end by itself.
        /// </summary>
        private const string EffectsKey = "TalentTree_Effects";

        private static BaseUnityPlugin _mod;
        private static bool _ok, _callFailed;
        private static MethodInfo _icon, _armor, _break, _pierce;
        private static string[] _samples;
        private static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();
        private static readonly object[] _arg1 = new object[1];

        public static bool Installed => Chainloader.PluginInfos.ContainsKey(PluginGuid);
        public static bool Active => HPConfig.TalentTreeStatusEffects.Value && Find();
        public static bool ArmorActive => Active && _armor != null;

        private static bool Find()
        {
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out BepInEx.PluginInfo info) || info?.Instance == null) return false;
            if (info.Instance == _mod) return _ok;
            _mod = info.Instance;
            _icons.Clear();
            try
            {
                Type api = _mod.GetType().Assembly.GetType("TalentTree.API");
                Type[] byChar = { typeof(Character) };
                _icon = api != null ? AccessTools.Method(api, "GetStatusIcon", new[] { typeof(string) }) : null;
                _samples = api != null ? AccessTools.Field(api, "StatusEffects")?.GetValue(null) as string[] : null;
                _armor = api != null ? AccessTools.Method(api, "GetArmor", byChar) : null;
                _break = api != null ? AccessTools.Method(api, "GetArmorBreak", byChar) : null;
                _pierce = api != null ? AccessTools.Method(api, "GetArmorPenetration", byChar) : null;
                _ok = _icon != null;
                if (_ok)
                    Plugin.Log.LogInfo("TalentTree detected: its status effects" + (_armor != null ? " and creature armor" : "") + " are shown on HP Barheim's bars.");
                else
                    Plugin.Log.LogWarning("TalentTree: its API was not found (a newer version?); its status effects and armor are not shown.");
            }
            catch (Exception e)
            {
                _ok = false;
                Plugin.Log.LogWarning("TalentTree: could not read its API (" + e.Message + "); its status effects and armor are not shown.");
            }
            return _ok;
        }

        /// <summary>The share of a hit the creature's own armor blocks; slow to work out, so read seldom.</summary>
        public static float ArmorBase(Character c) => Call(_armor, c);

        /// <summary>
        /// lost: the share the creature's own armor blocks; armor: what its debuffs leave of that;
        /// pierced: what the player's armor penetration leaves of that in turn, the real value.
        /// </summary>
        public static void ArmorShares(Character c, float armorBase, out float lost, out float armor, out float pierced)
        {
            lost = armorBase;
            armor = armorBase * (1f - Mathf.Clamp01(Call(_break, c)));
            pierced = armor * (1f - Mathf.Clamp01(Call(_pierce, c)));
        }

        private static float Call(MethodInfo m, Character c)
        {
            if (m == null || c == null) return 0f;
            _arg1[0] = c;
            try { return Convert.ToSingle(m.Invoke(null, _arg1)); }
            catch (Exception e)
            {
                if (!_callFailed) Plugin.Log.LogWarning("TalentTree: reading a creature's armor failed (" + (e.InnerException ?? e).Message + ").");
                _callFailed = true;
                return 0f;
            }
            finally { _arg1[0] = null; }
        }

        /// <summary>Fills the effects of the creature, up to max; seconds is -1 for one that does not end.</summary>
        public static int Read(ZDO zdo, Sprite[] sprites, int[] hashes, float[] seconds, int max)
        {
            string list = zdo != null ? zdo.GetString(EffectsKey) : null;
            if (string.IsNullOrEmpty(list)) return 0;
            int n = 0;
            foreach (string part in list.Split(','))
            {
                if (n >= max) break;
                int colon = part.IndexOf(':');
                string name = (colon < 0 ? part : part.Substring(0, colon)).Trim();
                if (name.Length == 0) continue;
                float s;
                if (colon < 0 || !float.TryParse(part.Substring(colon + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out s)) s = -1f;
                Put(n++, name, s, sprites, hashes, seconds);
            }
            return n;
        }

        /// <summary>The first count of TalentTree's own effects; every second one is about to end, so it blinks.</summary>
        public static int ReadSample(int count, Sprite[] sprites, int[] hashes, float[] seconds, int max)
        {
            int n = _samples == null ? 0 : Math.Min(Math.Min(count, max), _samples.Length);
            for (int i = 0; i < n; i++) Put(i, _samples[i], i % 2 == 1 ? 1f : -1f, sprites, hashes, seconds);
            return n;
        }

        private static void Put(int i, string name, float s, Sprite[] sprites, int[] hashes, float[] seconds)
        {
            sprites[i] = Icon(name);
            hashes[i] = name.GetStableHashCode();
            seconds[i] = s;
        }

        /// <summary>The mod's icon for an effect, asked once per name; null when it has none.</summary>
        private static Sprite Icon(string name)
        {
            if (_icons.TryGetValue(name, out Sprite s)) return s;
            try { s = _icon?.Invoke(null, new object[] { name }) as Sprite; }
            catch (Exception e)
            {
                if (!_callFailed) Plugin.Log.LogWarning("TalentTree: reading an effect's icon failed (" + (e.InnerException ?? e).Message + ").");
                _callFailed = true;
            }
            return _icons[name] = s;
        }
    }
}
