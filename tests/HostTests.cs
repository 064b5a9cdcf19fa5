/*
 * Starts the plugin through the Game host and checks its whole lifetime: a config file with its
 * sections, the load line in the log, its Harmony prefixes, the three managers building their
 * canvases on the first frame, and the prefixes gone once the game is disposed.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using BepInEx.Logging;
using HPBarheim.Host;
using Xunit;

namespace HPBarheim.Tests
{
    public class HostTests
    {
        /// <summary>
        /// True only when a prefix owned by the plugin's GUID sits on the method; an unpatched
        /// method gives null info, which compares as false.
        /// </summary>
        private static bool Patched(string method) =>
            Harmony.GetPatchInfo(AccessTools.Method(method))?.Prefixes.Any(p => p.owner == Plugin.PluginGuid) == true;

        [Fact]
        public void PluginStartsThroughTheHost()
        {
            using var g = new Game();
            string cfg = File.ReadAllText(Path.Combine(g.Dir, "BepInEx", "config", "LansaNor.HPBarheim.cfg"));
            Assert.Contains("[01. General]", cfg);
            Assert.Contains("[98. Compatibility]", cfg);
            Assert.Contains("[Info:HP Barheim] HP Barheim 1.5.0 loaded.", LogSink.Lines);
            Assert.True(Patched("EnemyHud:ShowHud") && Patched("DamageText:AddInworldText"));
            // The three managers tick: each makes its canvas in its first frame.
            g.Run("player 0 0 0\nwait 0.1");
            string[] names = UnityEngine.StubEngine.All.Select(o => o.name).ToArray();
            Assert.Subset(names.ToHashSet(), new[] { "HPBarheim_Canvas", "HPBarheim_BossBars", "HPBarheim_DamageNumbers" }.ToHashSet());
            g.Dispose(); // the "quit"
            Assert.False(Patched("EnemyHud:ShowHud") || Patched("DamageText:AddInworldText"));
        }
    }
}
