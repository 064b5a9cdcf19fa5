using System;
using HarmonyLib;
using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Reads native game stagger into 0..1 for the HP bar: accumulation over threshold
    /// (m_staggerDamage / (m_health * m_staggerDamageFactor), the same formula
    /// AddStaggerDamage uses per hit — so mob-specific thresholds fall out for free).
    /// Field refs resolved once; a missing field just disables the bar (logged), never throws.
    /// </summary>
    internal static class StaggerProbe
    {
        private static AccessTools.FieldRef<Character, float> _damage, _factor;

        public static bool Available { get; private set; }

        /// <summary>
        /// Must run before TryGet. Until then Available is false and TryGet returns false.
        /// </summary>
        public static void Init()
        {
            try
            {
                _damage = AccessTools.FieldRefAccess<Character, float>("m_staggerDamage");
                _factor = AccessTools.FieldRefAccess<Character, float>("m_staggerDamageFactor");
                Available = true;
            }
            catch (Exception e)
            {
                Available = false;
                Plugin.Log.LogWarning("Stagger bar unavailable (field lookup failed): " + e.Message);
            }
        }

        /// <summary>Fill fraction 0..1 of the stagger threshold; false when unavailable/not staggerable.</summary>
        public static bool TryGet(Character c, out float fraction)
        {
            fraction = 0f;
            if (!Available) return false;
            float factor = _factor.Invoke(c);
            // A factor of zero or less means the creature can't be staggered. The check also keeps
            // the division below off zero.
            if (factor <= 0f) return false;
            float max = c.GetMaxHealth() * factor;
            if (max <= 0f) return false;
            // For example, with max health 200 and factor 0.5 the threshold is 100, so 40 stagger
            // damage gives 0.4.
            fraction = Mathf.Clamp01(_damage.Invoke(c) / max);
            return true;
        }
    }
}
