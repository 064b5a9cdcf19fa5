using System.Reflection;
using HPBarheim.Config;
using HarmonyLib;

namespace HPBarheim.Patches
{
    /// <summary>
    /// Valheim's own enemy bars are shown through EnemyHud.ShowHud, so that is
    /// what we block, keeping bosses.
    /// </summary>
    internal static class VanillaHudPatch
    {
        public static void Apply(Harmony harmony)
        {
            // AccessTools finds the method whatever its visibility; null means this game version
            // lacks it.
            MethodInfo showHud = AccessTools.Method(typeof(EnemyHud), "ShowHud");
            // The method list is dumped when ShowHud is missing, to help find a replacement.
            if (HPConfig.DebugLogging.Value || showHud == null) DumpEnemyHudMethods();

            if (showHud == null)
            {
                Plugin.Log.LogWarning("EnemyHud.ShowHud not found; Valheim's own enemy bars cannot be hidden. HP Barheim still works, but both bars will show.");
                return;
            }

            harmony.Patch(showHud,
                prefix: new HarmonyMethod(typeof(VanillaHudPatch), nameof(ShowHudPrefix)));
            Plugin.Log.LogInfo("Patched EnemyHud.ShowHud.");
        }

        /// <summary>
        /// Return false to swallow the call, so no vanilla bar is shown. Bosses keep theirs.
        /// </summary>
        private static bool ShowHudPrefix(Character __0)
        {
            if (!HPConfig.Enabled.Value || !HPConfig.HideVanillaEnemyHud.Value) return true;
            // Returning true only for bosses keeps boss bars; a null character is blocked too.
            return __0 != null && __0.IsBoss();
        }

        /// <summary>Lists EnemyHud's methods for the log.</summary>
        private static void DumpEnemyHudMethods()
        {
            var sb = new System.Text.StringBuilder("EnemyHud methods:\n");
            foreach (MethodInfo m in typeof(EnemyHud).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                sb.Append("  ").Append(m.ReturnType.Name).Append(' ').Append(m.Name).Append('(');
                ParameterInfo[] ps = m.GetParameters();
                for (int i = 0; i < ps.Length; i++)
                    sb.Append(i > 0 ? ", " : "").Append(ps[i].ParameterType.Name).Append(' ').Append(ps[i].Name);
                sb.Append(")\n");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
    }
}
