/*
 * Checks the small icon rows on the enemy HUD: weakness and immunity icons taken from a creature's
 * resistances and from the preview sample, the stun icon beside the stagger bar, and how the icon
 * loader handles missing art. Positions are read straight from the engine's object list through
 * At.
 */
using System.Linq;
using BepInEx.Logging;
using HPBarheim.Host;
using HPBarheim.Hud;
using UnityEngine;
using Xunit;

namespace HPBarheim.Tests
{
    public class IconTests
    {
        private const string Troll = "player 0 0 0\nspawn 1 Troll 600 1 0 0 8\n";

        /// <summary>
        /// The first object with the name wins, so the name has to be unique in the scene.
        /// </summary>
        private static Vector3 At(string name) => StubEngine.All.First(o => o.name == name).transform.position;

        [Fact]
        public void WeaknessIcons()
        {
            using var g = new Game();
            // Slash has no immune art of its own, so it is marked with the hollow overlay.
            string s = g.Run(Troll + "resist 1 Fire Weak\nresist 1 Poison Immune\nresist 1 Slash Immune\nhit 1 50\nwait 0.5\nshow");
            Assert.Contains("WeakIcon0 sprite=slash", s);
            Assert.Contains("WeakOverlay0 sprite=immune-hollow", s);
            Assert.Contains("WeakIcon1 sprite=fire", s);
            Assert.Contains("WeakIcon2 sprite=poison-immune", s);
            Assert.DoesNotContain("WeakOverlay1", s);

            // Weak types come before immune ones when the cap cuts the row.
            s = g.Run("set WeaknessIconMax 1\nwait 0.1\nshow");
            Assert.Contains("WeakIcon0 sprite=fire", s);
            Assert.DoesNotContain("WeakIcon1", s);

            Assert.DoesNotContain("WeakIcon", g.Run("set EnableWeaknessIcons false\nwait 0.1\nshow"));
        }

        [Fact]
        public void SampleEnemyShowsPreviewWeaknessIcons()
        {
            using var g = new Game();
            // PreviewWeaknessIcons 2 gives the sample exactly two icons.
            string s = g.Run("player 0 0 0\nset PreviewEnemy true\nset PreviewWeaknessIcons 2\nwait 0.2\nshow");
            Assert.Contains("WeakIcon0 sprite=fire", s);
            Assert.Contains("WeakIcon1 sprite=poison-immune", s);
            Assert.DoesNotContain("WeakIcon2", s);
        }

        [Fact]
        public void StunIconBesideTheStaggerBar()
        {
            using var g = new Game();
            string s = g.Run(Troll + "hit 1 50\nstagger 1\nwait 0.2\nshow");
            Assert.Contains("EnemyHud/Content/StunIcon sprite=stun", s);
            // Placed against the stagger bar's right side, at its height.
            Vector3 bar = At("StaggerBar"), stun = At("StunIcon");
            Assert.True(stun.x > bar.x && Mathf.Abs(stun.y - bar.y) < 1f, stun + " beside " + bar);

            Assert.DoesNotContain("StunIcon", g.Run("set EnableStunIcon false\nwait 0.1\nshow"));
        }

        [Fact]
        public void MissingArtGivesNullAndOneWarning()
        {
            using var g = new Game();
            // An existing name loads; a missing one gives null on every call but warns only once.
            Assert.NotNull(DamageIconSprite.LoadPng("PovModifiers.Burning"));
            Assert.Null(DamageIconSprite.LoadPng("Modifiers.NoSuchIcon"));
            Assert.Null(DamageIconSprite.LoadPng("Modifiers.NoSuchIcon"));
            Assert.Single(LogSink.Lines, l => l.Contains("\"Modifiers.NoSuchIcon\" could not be loaded"));
        }
    }
}
