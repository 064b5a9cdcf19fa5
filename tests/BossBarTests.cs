using HPBarheim.Host;
using Xunit;

namespace HPBarheim.Tests
{
    // Boss bars at the top of the screen.
    public class BossBarTests
    {
        private const string Player = "player 0 0 0\n";

        [Fact]
        public void DamagedBossGetsABarAndTheGameBarFades()
        {
            using var g = new Game();
            string s = g.Run(Player + "spawn 1 Eikthyr 500 1 4 0 20 boss\nhit 1 100\nwait 0.5\nshow");
            Assert.Contains("BossBar/BossName \"Eikthyr\" (960,955)", s);
            Assert.Contains("BossBar/BossHp \"400 / 500\"", s);
            Assert.Contains("BossBar/Bar/Fill 0.8", s);
            // The enemy HUD leaves bosses alone.
            Assert.DoesNotContain("EnemyHud/Content/Name", s);
            // The game's own bar is there (the hit alerted the boss) but faded out.
            Assert.DoesNotContain("game boss bar", s);
            Assert.Contains("game boss bar \"Eikthyr\" 400/500", g.Run("set HideVanillaBossHud false\nwait 0.3\nshow"));
        }

        // Nearest first, up to BossMaxBars, within BossMaxDistance (0 = the game's boss range, 100 here).
        [Fact]
        public void BarsStackNearestFirst()
        {
            using var g = new Game();
            string s = g.Run(Player + "spawn 1 Bonemass 5000 1 -5 0 40 boss\nspawn 2 Elder 2500 1 5 0 30 boss\n"
                             + "spawn 3 Eikthyr 500 1 0 0 20 boss\nspawn 4 Moder 7500 1 0 0 300 boss\n"
                             + "hit 1 100\nhit 2 100\nhit 3 100\nhit 4 100\nwait 0.5\nshow");
            Assert.Contains("BossName \"Eikthyr\" (960,955)", s);
            Assert.Contains("BossName \"Elder\" (960,883)", s);
            Assert.Equal(2, Shown.Count(s, "BossName"));
            s = g.Run("set BossMaxBars 4\nwait 0.5\nshow");
            Assert.Contains("BossName \"Bonemass\" (960,811)", s);
            Assert.DoesNotContain("Moder", s);
            s = g.Run("set BossMaxDistance 25\nwait 0.5\nshow");
            Assert.Equal(1, Shown.Count(s, "BossName"));
        }

        // Health is rounded up: 400.5 of 500 reads 401 and 81%.
        [Theory]
        [InlineData("CurrentAndMax", "401 / 500")]
        [InlineData("Current", "401")]
        [InlineData("Percent", "81%")]
        [InlineData("CurrentAndPercent", "401  (81%)")]
        public void HealthTextMode(string mode, string text)
        {
            using var g = new Game();
            string s = g.Run($"set BossHealthTextMode {mode}\n" + Player + "spawn 1 Eikthyr 500 1 0 0 20 boss\nhit 1 99.5\nwait 0.5\nshow");
            Assert.Contains($"BossHp \"{text}\"", s);
        }

        // An unhurt boss shows only when alerted and BossShowWhenAlerted is on.
        [Theory]
        [InlineData(true, "alert 1", true)]
        [InlineData(false, "alert 1", false)]
        [InlineData(true, "", false)]
        public void UnhurtBossShowsWhenAlerted(bool option, string alert, bool shown)
        {
            using var g = new Game();
            string s = g.Run($"set BossShowWhenAlerted {option}\n" + Player + "spawn 1 Yagluth 9000 1 0 0 10 boss\n" + alert + "\nwait 0.5\nshow");
            Assert.Equal(shown, s.Contains("BossName \"Yagluth\""));
        }
    }
}
