/*
 * Checks the sample enemy HUD, boss bar and damage numbers that settings draw without real
 * creatures. The first test runs two Games over one folder: the first turns the previews on and
 * checks names, values and positions, and the second checks that they start off. The second test
 * puts a sample next to a real boss to check stacking and whether other settings reach the
 * samples.
 */
using System;
using System.IO;
using HPBarheim.Host;
using Xunit;

namespace HPBarheim.Tests
{
    // The sample enemy HUD, boss bar and damage numbers drawn from settings.
    public class PreviewTests
    {
        /// <summary>
        /// The three preview switches; callers append their own commands after them.
        /// </summary>
        private const string On = "set PreviewEnemy true\nset PreviewBoss true\nset PreviewDamageNumbers true\n";

        [Fact]
        public void PreviewsShowWhileOnAndAreOffAtTheNextStart()
        {
            // A fresh folder lets the second Game read the config the first one wrote, and finally
            // deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "hpbarheim-preview-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var g = new Game(dir))
                {
                    string s = g.Run("player 0 0 0\n" + On + "wait 0.7\nshow");
                    // 0.75 / 0.55 of the screen; 65% of 300; two stars; the numbers cycle 42, 128, ...
                    Assert.Contains("Content/Name \"Greydwarf\" (1440,", s);
                    Assert.Contains("Content/HpText \"195\"", s);
                    Assert.Contains("Content/Star1 ", s);
                    // The first number lands near the sample's x of 1440.
                    Assert.InRange(Shown.Pos(s, "Damage \"42\"")[0], 1370, 1510);
                    Assert.Contains("Damage \"128\"", s);
                    Assert.Contains("BossBar/BossName \"The Elder\" (960,955)", s);
                    Assert.Contains("BossBar/Bar/Fill 0.72", s);
                    // Moving the sample to 0.25 gives 0.25 × 1920 = 480.
                    Assert.Contains("Content/Name \"Greydwarf\" (480,", g.Run("set PreviewPositionX 0.25\nwait 0.1\nshow"));
                }
                // Same folder, previews not set: the second start must show none of them.
                using (var g = new Game(dir))
                {
                    string s = g.Run("player 0 0 0\nwait 0.7\nshow");
                    Assert.DoesNotContain("Greydwarf", s);
                    Assert.DoesNotContain("The Elder", s);
                    Assert.DoesNotContain("DamageNumbers/Damage", s);
                    // The saved config holds the preview switched back off.
                    Assert.Contains("PreviewBoss = false", File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "LansaNor.HPBarheim.cfg")));
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        // The sample boss bar goes under the real ones; an empty sample name shows no name; numbers
        // turned off make no sample numbers.
        [Fact]
        public void PreviewsFollowTheOtherSettings()
        {
            using var g = new Game();
            string s = g.Run("player 0 0 0\nspawn 1 Eikthyr 500 1 0 0 20 boss\nhit 1 100\n" + On
                             + "set PreviewName \"\"\nset EnableDamageNumbers false\nwait 0.7\nshow");
            Assert.Contains("BossName \"Eikthyr\" (960,955)", s);
            // The sample boss bar sits 72 pixels below the real one at 955.
            Assert.Contains("BossName \"The Elder\" (960,883)", s);
            Assert.Contains("Content/HpText \"195\"", s);
            // An empty sample name removes the name label while the health text remains.
            Assert.DoesNotContain("Content/Name", s);
            Assert.DoesNotContain("DamageNumbers/Damage", s);
        }
    }
}
