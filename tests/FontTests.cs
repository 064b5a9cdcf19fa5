using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HPBarheim.Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace HPBarheim.Tests
{
    public class FontTests
    {
        // Fonts are read beside HPBarheim.dll; the stand-in tells a font by its file's first bytes.
        private static readonly string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        private static readonly (string Name, byte[] Head)[] Files =
        {
            ("FontTestA.ttf", new byte[] { 0, 1, 0, 0 }), ("fonttestb.otf", "OTTO"u8.ToArray()),
            ("FontTestBroken.ttf", "junk"u8.ToArray()), ("FontTestGone.ttf", new byte[] { 0, 1, 0, 0 }),
        };

        // The font of every text of the plugin that is drawn.
        private static string[] FontsShown() => StubEngine.All.Where(o => o.transform.parent == null && o.name.StartsWith("HPBarheim_"))
            .SelectMany(o => o.GetComponentsInChildren<TextMeshProUGUI>()).Where(t => t.enabled && t.text != "")
            .Select(t => t.font.name).Distinct().ToArray();

        [Fact]
        public void FontsFromFilesBesideThePlugin()
        {
            foreach (var f in Files) File.WriteAllBytes(Path.Combine(Dir, f.Name), f.Head);
            string dir = ConfigTests.Folder("[01. General]\nFont = FontTestA.ttf\n\n[99. Advanced]\nConfigLayout = 13\n");
            try
            {
                using var g = new Game(dir);
                var list = (AcceptableValueList<string>)Plugin.Instance.Config.First(kv => kv.Key.Key == "Font").Value.Description.AcceptableValues;
                Assert.Equal(new[] { "Default", "FontTestA.ttf", "fonttestb.otf", "FontTestBroken.ttf", "FontTestGone.ttf" }, list.AcceptableValues);

                // Built once, used by the enemy HUD, the boss bar and the damage numbers alike.
                g.Run("player 0 0 0\nspawn 1 Troll 600 2 0 0 8\nspawn 2 Elder 2500 1 4 0 30 boss\nalert 2\nhit 1 50\nhit 2 50\nwait 0.3");
                Assert.Contains(StubEngine.All, o => o.name == "HPBarheim_BossBars" && o.GetComponentsInChildren<TextMeshProUGUI>().Length > 0);
                Assert.Equal(new[] { "HPBarheim_FontTestA" }, FontsShown());
                Assert.Single(LogSink.Lines, l => l.Contains("Font loaded: FontTestA.ttf"));

                // A broken file and one gone since the start fall back to the game's font, each with one warning.
                File.Delete(Path.Combine(Dir, "FontTestGone.ttf"));
                foreach (string f in new[] { "FontTestBroken.ttf", "FontTestGone.ttf" })
                {
                    g.Run($"wait 2\nset Font {f}\nhit 1 10\nwait 0.3\nset Font Default\nwait 0.1\nset Font {f}\nhit 1 10\nwait 0.3");
                    Assert.Equal(new[] { "AveriaSerifLibre-Bold SDF" }, FontsShown());
                    Assert.Single(LogSink.Lines, l => l.StartsWith("[Warning:HP Barheim]") && l.Contains(f));
                }
            }
            finally
            {
                foreach (var f in Files) File.Delete(Path.Combine(Dir, f.Name));
                Directory.Delete(dir, true);
            }
        }
    }
}
