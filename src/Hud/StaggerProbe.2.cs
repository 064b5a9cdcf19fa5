using HarmonyLib;
using UnityEngine;

namespace HPBarheim.Hud
{
    // Character.m_staggerDamage grows from any hit and decays; it becomes "stagger"
    // at m_staggerDamageFactor * max HP. Init() caches the accessors once and a
    // missing field disables the bar - never an exception.
    internal static class StaggerProbe
    {
        private static AccessTools.FieldRef<Character, float> _damage;
        private static AccessTools.FieldRef<Character, float> _factor;

        public static bool Available { get; private set; }

        public static void Init()
        {
            try
            {
                _damage = AccessTools.FieldRefAccess<Character, float>("m_staggerDamage");
                // Both fields are looked up together, so Available is only true if both exist.
                _factor = AccessTools.FieldRefAccess<Character, float>("m_staggerDamageFactor");
                Available = true;
            }
            catch (System.Exception e)
            {
                Available = false;
                Plugin.Log.LogWarning("Stagger bar unavailable (field lookup failed): " + e.Message);
            }
        }

        // 0..1 fill against the stagger threshold. False => treat as 0 / hide.
        public static bool TryGet(Character c, out float fraction)
        {
            fraction = 0f;
            if (!Available) return false;
            float factor = _factor.Invoke(c);
            // A factor of 0 or less also keeps the division below from running against a zero
            // threshold.
            if (factor <= 0f) return false; // this creature never staggers
            float max = c.GetMaxHealth() * factor;
            if (max <= 0f) return false;
            // Example: 1000 max HP with factor 0.5 staggers at 500; 250 damage gives 0.5.
            fraction = Mathf.Clamp01(_damage.Invoke(c) / max);
            return true;
        }
    }
}
