using System.Linq;
using HPBarheim.Host;
using Xunit;

namespace HPBarheim.Tests
{
    // The enemy HUD over creatures near the player, and the game's own enemy bars it hides.
    public class HudTests
    {
        [Fact]
        public void CreatureInFrontShowsItsHud()
        {
            using var g = new Game();
            string s = g.Run("player 0 0 0\nspawn 1 Troll 600 3 0 0 8\nspawn 2 \"\" 100 1 3 0 30\nset EnableEnemyLevel true\n"
                             + "wait 0.2\nhit 1 120\nwait 0.2\nshow");
            Assert.Contains("Content/Name \"Troll\" (960,", s);
            Assert.Contains("Content/HpText \"480\"", s);
            Assert.Contains("Content/Level \"Lv 3\"", s);
            Assert.Contains("Content/Bar/Fill 0.8", s);
            // Two stars for level 3; 120 of the 300 stagger threshold, drained for 0.2 s.
            Assert.Contains("Content/Star1 ", s);
            Assert.DoesNotContain("Content/Star2 ", s);
            Assert.Contains("StaggerBar/Fill 0.36", s);
            // A format the level text cannot use falls back to the bare number.
            Assert.Contains("Content/Level \"3\"", g.Run("set EnemyLevelFormat Lv {1}\nwait 0.1\nshow"));

            // A nameless creature gets its bar without a name; past MaxDistance nothing.
            s = g.Run("look 3 1.7 30\nwait 0.7\nshow");
            Assert.Contains("HpText \"100\"", s);
            Assert.DoesNotContain("Content/Name", s);
            Assert.DoesNotContain("HpText", g.Run("set MaxDistance 20\nwait 0.1\nshow"));
        }

        // The bar stays TargetedLingerSeconds after the crosshair leaves the creature.
        [Theory]
        [InlineData("0.5", true)]
        [InlineData("0", false)]
        public void TargetedBarLingers(string linger, bool kept)
        {
            using var g = new Game();
            Assert.Contains("Name \"Troll\"", g.Run($"set TargetedLingerSeconds {linger}\nplayer 0 0 0\nspawn 1 Troll 600 1 0 0 8\nwait 0.2\nshow"));
            Assert.Equal(kept, g.Run("look 2 1.7 8\nwait 0.3\nshow").Contains("Name \"Troll\""));
            Assert.DoesNotContain("Name \"Troll\"", g.Run("wait 0.3\nshow"));
        }

        [Fact]
        public void TargetedKeepsHitCreaturesForKeepHitSeconds()
        {
            using var g = new Game();
            string s = g.Run("set TargetedKeepHitSeconds 2\nplayer 0 0 0\nlook 2 1.7 8\nspawn 1 Troll 600 1 0 0 8\nwait 0.2\nshow");
            Assert.DoesNotContain("Name \"Troll\"", s);
            Assert.Contains("Name \"Troll\"", g.Run("hit 1 60\nwait 1.5\nshow"));
            // Past the keep time only the alerted mark is left.
            s = g.Run("wait 1\nshow");
            Assert.DoesNotContain("Name \"Troll\"", s);
            Assert.Contains("Alerted \"!\"", s);
        }

        // Aim is under the crosshair, Hurt has lost health, Idle neither.
        [Theory]
        [InlineData("Targeted", "Aim")]
        [InlineData("Damaged", "Hurt")]
        [InlineData("Always", "Aim,Hurt,Idle")]
        public void ShowHealthBarForPicksTheCreatures(string mode, string names)
        {
            using var g = new Game();
            string s = g.Run($"set ShowHealthBarFor {mode}\nplayer 0 0 0\nspawn 1 Aim 100 1 0 0 8\nspawn 2 Hurt 100 1 1 0 8\n"
                             + "spawn 3 Idle 100 1 -1 0 8\nzdo 2 health 50\nwait 0.2\nshow");
            foreach (string n in new[] { "Aim", "Hurt", "Idle" })
                Assert.Equal(names.Split(',').Contains(n), s.Contains($"Name \"{n}\""));
        }

        // A creature hidden by one rule shows once the setting allows it.
        [Theory]
        [InlineData("spawn 1 Side 100 1 4 0 8", "set ViewAngleDegrees 30")]
        [InlineData("spawn 1 Walled 100 1 1 0 8\nwall 1 1 5 2 3 0.2", "set RequireLineOfSight false")]
        [InlineData("spawn 1 Far 100 1 0 0 60", "set MaxDistance 70")]
        public void HiddenByViewAngleWallOrDistance(string world, string setting)
        {
            using var g = new Game();
            Assert.DoesNotContain("HpText", g.Run("set ShowHealthBarFor Always\nplayer 0 0 0\n" + world + "\nwait 0.2\nshow"));
            Assert.Contains("HpText \"100\"", g.Run(setting + "\nwait 0.2\nshow"));
        }

        // Marks show without the bar, even outside the view angle; alerted wins over aware and does
        // not fall back to it when turned off.
        [Fact]
        public void AlertedAndAwareSymbols()
        {
            using var g = new Game();
            Assert.DoesNotContain("EnemyHud/A", g.Run("player 0 0 0\nspawn 1 Boar 100 1 6 0 8\nwait 0.1\nshow"));
            Assert.Contains("EnemyHud/Aware \"?\"", g.Run("target 1\nwait 0.1\nshow"));
            string s = g.Run("alert 1\nwait 0.1\nshow");
            Assert.Contains("EnemyHud/Alerted \"!\"", s);
            Assert.DoesNotContain("EnemyHud/Aware", s);
            Assert.DoesNotContain("EnemyHud/A", g.Run("set EnableAlertedIndicator false\nwait 0.1\nshow"));
        }

        // Bosses keep the game's bar while the others lose theirs; with the setting or the plugin off both show.
        [Theory]
        [InlineData("HideVanillaBossHud false", false)]
        [InlineData("HideVanillaEnemyHud false\nset HideVanillaBossHud false", true)]
        [InlineData("Enabled false", true)]
        public void GameEnemyBarHiddenExceptBosses(string settings, bool enemyBar)
        {
            using var g = new Game();
            string s = g.Run($"set {settings}\nplayer 0 0 0\nspawn 1 Boar 100 1 0 0 6\nspawn 2 Eikthyr 500 1 4 0 20 boss\nalert 2\nwait 0.5\nshow");
            Assert.Contains("game boss bar \"Eikthyr\" 500/500", s);
            Assert.Equal(enemyBar, s.Contains("game hud \"Boar\" 100/100"));
        }
    

        // The bar look's shine starts HealthBarShineInset pixels below the bar's top edge.
        [Fact]
        public void ShineStartsItsInsetBelowTheTop()
        {
            using var g = new Game();
            g.Run("set HealthBarShine true\nset HealthBarShineInset 4\nplayer 0 0 0\nspawn 1 Troll 600 1 0 0 8\nhit 1 10\nwait 0.2");
            var shine = UnityEngine.StubEngine.All.First(o => o.name == "Shine" && o.activeInHierarchy && o.transform.parent.parent.parent.name == "Bar");
            Assert.Equal(16f - 4f, ((UnityEngine.RectTransform)shine.transform).sizeDelta.y);
        }
    }
}
