using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Weakness/resistance icons read target.GetDamageModifiers(null) in the bars' Update.
    /// On failure we turn the feature off once and keep rendering.
    /// </summary>
    internal static class DamageModifierProbe
    {
        /// <summary>
        /// Starts true and only ever goes false, so after the first failed read the probe stays off
        /// for the rest of the session.
        /// </summary>
        public static bool Available { get; private set; } = true;

        public static void Init()
        {
            Plugin.Log.LogInfo("Weakness icons use Character.GetDamageModifiers (the same data vanilla's RPC_Damage uses).");
        }

        public static bool TryGet(Character c, out HitData.DamageModifiers mods)
        {
            // Callers must check the return value; on any failure mods is left at its default.
            mods = default;
            if (!Available || c == null) { return false; }
            try { mods = Read(c); return true; }
            catch (Exception e)
            {
                // Flipped before logging so the warning is written once; later calls return false
                // at the guard above.
                Available = false;
                Plugin.Log.LogWarning("Weakness icons disabled: Character.GetDamageModifiers failed: " + e.Message);
                return false;
            }
        }

        // NoInlining so a missing/renamed member throws at the Read() call rather than
        // inside the caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static HitData.DamageModifiers Read(Character c) => c.GetDamageModifiers(null);
    }
}
