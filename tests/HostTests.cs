using System.IO;
using BepInEx.Logging;
using HPBarheim.Host;
using Xunit;

namespace HPBarheim.Tests
{
    public class HostTests
    {
        [Fact]
        public void PluginStartsThroughTheHost()
        {
            using var g = new Game();
            string cfg = File.ReadAllText(Path.Combine(g.Dir, "BepInEx", "config", "LansaNor.HPBarheim.cfg"));
            Assert.Contains("[01. General]", cfg);
            Assert.Contains("[98. Compatibility]", cfg);
            Assert.Contains("[Info:HP Barheim] HP Barheim 1.5.0 loaded.", LogSink.Lines);
        }
    }
}
