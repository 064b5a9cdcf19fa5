using System;
using HarmonyLib;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Awareness = BaseAI.HaveTarget(), the same test vanilla's EnemyHud uses.
    /// Pure AI state: no foreign reference, no harmony patch.
    /// </summary>
    internal static class AwarenessProbe
    {
        public static bool Available { get; private set; }

        /// <summary>The awareness rule, and the only place it is stated: aware when the AI has a target.</summary>
        public static bool IsAware(BaseAI ai)
        {
            // A null AI counts as unaware.
            return ai != null && ai.HaveTarget();
        }

        public static void Init()
        {
            try
            {
                // Vanilla's EnemyHud uses the same test.
                IsAware(null);
                Available = true;
                Plugin.Log.LogInfo("Aware indicator uses BaseAI.HaveTarget() (same as vanilla's EnemyHud).");
            }
            catch (Exception e)
            {
                Available = false;
                Plugin.Log.LogWarning("Aware indicator unavailable: " + e.Message);
            }
        }
    }
}
