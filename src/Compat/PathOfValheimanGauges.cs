/*
 * Reads a creature's ailment gauges from Path of Valheiman's static Ailments API through
 * reflection, and gives each one a 0..1 fill and a colour for drawing. Bind runs first with the
 * mod's assembly, or with null. It looks up three methods and two fields and sets _ok. Until a
 * Bind succeeds, Active is false and Read gives 0. The kind number picks both the reading rule in
 * Read and the colour in ColorOf.
 */
using System;
using System.Reflection;
using HarmonyLib;
using HPBarheim.Config;
using UnityEngine;

namespace HPBarheim.Compat
{
    /// <summary>
    /// Path of Valheiman's ailment gauges on a creature, read from its Ailments API. Kinds: 0 fire,
    /// 1 poison, 2 bleeding, 3 frost, 4 lightning, 5 impale, 6 corrosion.
    /// </summary>
    internal static class PathOfValheimanGauges
    {
        /// <summary>Drawing order: as the gauge icons are listed (fire, poison, frost, lightning, bleeding, impale, corrosion).</summary>
        public static readonly int[] Kinds = { 0, 1, 3, 4, 2, 5, 6 };

        /// <summary>The mod's gauge names for kinds 0-4.</summary>
        private static readonly string[] Names = { "Fire", "Poison", "Bleeding", "Frost", "Lightning" };

        /// <summary>
        /// Indexed by kind. Kinds 0-4 reuse the element colours of the damage numbers: fire,
        /// poison, bleed, frost, lightning. Impale and corrosion have their own colours.
        /// </summary>
        private static readonly Color[] _colors =
        {
            PathOfValheimanSupport.Colors[1], PathOfValheimanSupport.Colors[4], PathOfValheimanSupport.Colors[6],
            PathOfValheimanSupport.Colors[2], PathOfValheimanSupport.Colors[3],
            new Color(0.7f, 0.72f, 0.78f), new Color(0.8f, 0.55f, 0.2f)
        };

        private static MethodInfo _buildup, _impale, _broken;
        private static FieldInfo _max, _limit;
        private static bool _ok, _logged;
        /// <summary>
        /// Reused by every Read to avoid a new array per call. Read clears the creature slot in its
        /// finally block, so no creature stays referenced here.
        /// </summary>
        private static readonly object[] _arg1 = new object[1], _arg2 = new object[2];

        public static bool Active { get { return _ok && HPConfig.PathOfValheimanGauges.Value; } }

        internal static void Bind(Assembly asm)
        {
            // Binding again resets the state. If the mod is gone or the lookup fails, the gauges
            // stay off, and a later read failure is logged again.
            _ok = _logged = false;
            if (asm == null) return;
            try
            {
                Type t = asm.GetType("PathOfValheiman.Ailments");
                if (t != null)
                {
                    _buildup = AccessTools.Method(t, "Buildup", new[] { typeof(Character), typeof(string) });
                    _impale = AccessTools.Method(t, "ImpaleStacks", new[] { typeof(Character) });
                    _broken = AccessTools.Method(t, "ArmorBroken", new[] { typeof(Character) });
                    _max = AccessTools.Field(t, "GaugeMax");
                    _limit = AccessTools.Field(t, "ImpaleLimit");
                }
                // Read uses all five members, so one missing member turns every gauge off.
                _ok = t != null && _buildup != null && _impale != null && _broken != null && _max != null && _limit != null;
                if (!_ok) Plugin.Log.LogWarning("Path of Valheiman: its ailment gauges were not found; no gauge bars are shown.");
            }
            catch (Exception e)
            {
                _ok = false;
                Plugin.Log.LogWarning("Path of Valheiman: could not read its ailment gauges (" + e.Message + "); no gauge bars are shown.");
            }
        }

        /// <summary>The fill, 0..1: build-up out of the gauge's top, impale stacks out of the
        /// limit, corrosion the share of armour gone. A failed read gives 0 and is logged once.</summary>
        public static float Read(Character c, int kind)
        {
            if (!_ok || c == null) return 0f;
            try
            {
                // Kinds 0-4 are build-up divided by GaugeMax. For example, 30 out of 100 gives a
                // fill of 0.3. Kind 5 is impale stacks divided by ImpaleLimit, so 3 out of 5 gives
                // 0.6. Any other kind takes ArmorBroken's value directly as the share.
                if (kind < Names.Length)
                {
                    _arg2[0] = c; _arg2[1] = Names[kind];
                    return Mathf.Clamp01(Convert.ToSingle(_buildup.Invoke(null, _arg2)) / Convert.ToSingle(_max.GetValue(null)));
                }
                _arg1[0] = c;
                return Mathf.Clamp01(kind == 5
                    ? Convert.ToSingle(_impale.Invoke(null, _arg1)) / Convert.ToSingle(_limit.GetValue(null))
                    : Convert.ToSingle(_broken.Invoke(null, _arg1)));
            }
            catch (Exception e)
            {
                // Logs only the first failure after Bind, because Read runs for every bar and
                // every frame.
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogWarning("Path of Valheiman: reading a gauge failed (" + (e.InnerException ?? e).Message + ").");
                }
                return 0f;
            }
            finally { _arg1[0] = _arg2[0] = null; }
        }

        public static Color ColorOf(int kind)
        {
            // A kind outside the colour table is drawn white.
            return kind >= 0 && kind < _colors.Length ? _colors[kind] : Color.white;
        }
    }
}
