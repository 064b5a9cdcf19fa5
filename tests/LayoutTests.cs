/*
 * Covers layouts, named sets of look settings for the enemy HUD and the boss bar, driven through
 * the host's cm command, which draws the Configuration Manager window as text and presses its
 * buttons. Applying a layout copies its values into the config. The file records both the chosen
 * layout and the applied one, and a start loads the chosen layout again only while the two differ.
 * Saved layouts are JSON files under the layouts folder, one folder per target, and hold look
 * settings only.
 */
using System;
using System.IO;
using HPBarheim.Host;
using Xunit;

namespace HPBarheim.Tests
{
    // Layouts (loaded and saved from the panel in the Configuration Manager) and that window.
    public class LayoutTests
    {
        /// <summary>
        /// Reads the config file as the plugin last wrote it.
        /// </summary>
        private static string Cfg(string dir) =>
            File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "LansaNor.HPBarheim.cfg"));

        [Fact]
        public void BuiltInBossThemeLoadsFromThePanel()
        {
            using var g = new Game();
            string s = g.Run("player 0 0 0\nspawn 1 Eikthyr 500 1 0 0 20 boss\nhit 1 100\nwait 0.5\nshow");
            // The default boss bar, to compare against once Obsidian is loaded.
            Assert.Contains("BossName \"Eikthyr\" (960,955) size=30", s);
            Assert.Contains("Bar/Border sprite=- 706x36 #000000FF", s);
            Assert.Contains("Layout of the boss bar: Obsidian", g.Do("cm \"Load Obsidian\""));
            s = g.Run("wait 0.2\nshow");
            Assert.Contains("BossName \"Eikthyr\" (960,955) size=28", s);
            Assert.Contains("Bar/Border sprite=- 703x33 #D1D6E6D9", s);
            Assert.Contains("Bar/Background sprite=- 700x30 #050508D9", s);
            // 500 health less the 100 hit leaves 400, which is 80%.
            Assert.Contains("BossHp \"400  (80%)\"", s);
            // Both the chosen and the applied layout are saved; the leading newline makes the key
            // match whole.
            Assert.Contains("\nBossBarLayout = Obsidian", Cfg(g.Dir));
            Assert.Contains("\nAppliedBossBarLayout = Obsidian", Cfg(g.Dir));
        }

        [Fact]
        public void OwnLayoutComesBackWithoutTheBehaviourSettings()
        {
            using var g = new Game();
            Assert.Contains("Saved as \"Mine\".", g.Do("cm \"Save enemy HUD layout\" Mine"));
            string file = Path.Combine(g.Dir, "BepInEx", "config", "HPBarheim", "layouts", "enemy", "Mine.json");
            // Values are stored as strings and only look settings are kept;
            // DamageNumberMaxDistance is a behaviour setting and stays out.
            Assert.Contains("\"HealthBarWidth\": \"140\"", File.ReadAllText(file));
            Assert.DoesNotContain("DamageNumberMaxDistance", File.ReadAllText(file));
            string s = g.Run("set HealthBarWidth 300\nset DamageNumberMaxDistance 100\ncm \"Load Mine\"");
            Assert.Contains("[Load Barheim-Enemies] [Load Minimalist] [Load Mine]", s);
            // Loading brings the width back to 140 but keeps the distance of 100, since the layout
            // never held it.
            Assert.Contains("\nHealthBarWidth = 140", Cfg(g.Dir));
            Assert.Contains("\nDamageNumberMaxDistance = 100", Cfg(g.Dir));
            // An empty name or a built-in one is refused, and nothing is written.
            Assert.Contains("Type a name for the layout first.", g.Do("cm \"Save boss bar layout\""));
            Assert.Contains("\"Obsidian\" cannot be the name", g.Do("cm \"Save boss bar layout\" Obsidian"));
            // The boss folder is never created, so a refused save writes nothing.
            Assert.False(Directory.Exists(Path.Combine(g.Dir, "BepInEx", "config", "HPBarheim", "layouts", "boss")));
        }

        [Fact]
        public void LayoutNamedBeforeStartIsAppliedOnce()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hpbarheim-layout-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
                // Ember is an old preset name with no layout behind it.
                File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "LansaNor.HPBarheim.cfg"),
                    "[00. Layouts]\nEnemyHudLayout = Ember\nBossBarLayout = Wraith\n[99. Advanced]\nConfigLayout = 13\n");
                using (var g = new Game(dir))
                {
                    string s = g.Do("show");
                    // On first start the named boss layout is applied and reported; the unknown
                    // enemy name falls back to the default layout, whose values, such as
                    // HealthBarHeight 16, are written.
                    Assert.Contains("Layout \"Wraith\" loaded onto the boss bar.", s);
                    Assert.Contains("Layout \"Ember\" is unknown", s);
                    Assert.Contains("\nBossBarFillColor = 9947F2FF", Cfg(dir));
                    Assert.Contains("\nAppliedBossBarLayout = Wraith", Cfg(dir));
                    Assert.Contains("\nAppliedEnemyHudLayout = Barheim-Enemies", Cfg(dir));
                    Assert.Contains("\nHealthBarHeight = 16", Cfg(dir));
                    // A user change made after the layout was applied.
                    g.Do("set BossBarFillColor 00FF00FF");
                }
                using (var g = new Game(dir))
                    Assert.DoesNotContain("Wraith", g.Do("show"));
                Assert.Contains("\nBossBarFillColor = 00FF00FF", Cfg(dir));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UnreadableLayoutFileIsNotCalledUnknown()
        {
            string dir = ConfigTests.Folder("[00. Layouts]\nEnemyHudLayout = Mine\n[99. Advanced]\nConfigLayout = 13\n");
            try
            {
                string enemy = Path.Combine(dir, "BepInEx", "config", "HPBarheim", "layouts", "enemy");
                Directory.CreateDirectory(enemy);
                File.WriteAllText(Path.Combine(enemy, "Mine.json"), "{ broken");
                using var g = new Game(dir);
                string s = g.Do("show");
                // A broken JSON file is reported as unreadable rather than unknown, and the
                // default enemy layout is applied instead.
                Assert.Contains("Layout file Mine.json could not be read", s);
                Assert.DoesNotContain("unknown", s);
                Assert.Contains("\nAppliedEnemyHudLayout = Barheim-Enemies", Cfg(dir));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void WindowListsVisibleSettingsInOrder()
        {
            using var g = new Game();
            string s = g.Do("cm");
            // The layout panels draw without the setting's name and without a Reset button.
            Assert.Contains("[00. Layouts]\nLayout of the enemy HUD: Barheim-Enemies\n", s);
            Assert.DoesNotContain("EnemyHudLayout =", s);
            Assert.Contains("[02. Health Bar] HealthBarPhantomColor = ", s);
            // Within a section the settings appear in a fixed order: EnableHealthBar, then the
            // offset, then the width.
            Assert.True(s.IndexOf("EnableHealthBar =") < s.IndexOf("HealthBarOffsetX =") &&
                        s.IndexOf("HealthBarOffsetX =") < s.IndexOf("HealthBarWidth ="));
            // Hidden, advanced, a section for a mod not installed, previews' options while they are off.
            foreach (string no in new[] { "AppliedEnemyHudLayout", "DebugLogging", "[10. Ailment Bars]", "PreviewName" })
                Assert.DoesNotContain(no, s);
            s = g.Run("set PreviewEnemy true\nset HealthBarPhantom false\ncm");
            // With the preview on its options appear with a Reset button; with the phantom off its
            // colour is hidden.
            Assert.Contains("[00. Preview] PreviewName = Greydwarf [Reset]", s);
            Assert.DoesNotContain("HealthBarPhantomColor", s);
            // The Advanced settings button brings out the advanced section.
            Assert.Contains("[99. Advanced] DebugLogging = false", g.Do("cm \"Advanced settings\""));
        }
    }
}
