/*
 * Checks the floating numbers the plugin draws in place of the game's damage texts. Each case
 * spawns a troll in front of the player, acts on it through the host script and inspects the
 * DamageNumbers lines of the dump, while "game text" lines show what the game itself still drew.
 * Settings decide format, colour and which texts are taken, and texts left alone keep the game's
 * number. With the hook removed and marked inactive, numbers come from health drops instead.
 */
using System.Reflection;
using HarmonyLib;
using HPBarheim.Host;
using HPBarheim.Patches;
using Xunit;

namespace HPBarheim.Tests
{
    // Floating damage numbers, from the game's damage texts or, without the hook, from health drops.
    public class DamageNumberTests
    {
        /// <summary>
        /// A troll of 1000 health, so the kill-colour cases need exactly 1000 damage in total.
        /// </summary>
        private const string Troll = "player 0 0 0\nspawn 1 Troll 1000 1 0 0 6\nwait 0.1\n";

        [Fact]
        public void HitShowsANumberAtTheCreature()
        {
            using var g = new Game();
            string s = g.Run(Troll + "hit 1 10\nwait 0.1\nshow");
            // The plain hit colour; the taken text replaces the game's, so no game text is drawn.
            Assert.EndsWith("#FFF2BFFF", Shown.Line(s, "DamageNumbers/Damage \"10\""));
            int[] p = Shown.Pos(s, "DamageNumbers/Damage \"10\"");
            // The number is drawn near the troll's place on screen, inside this band.
            Assert.InRange(p[0], 880, 1040);
            Assert.InRange(p[1], 450, 600);
            Assert.DoesNotContain("game text", s);
            // With HideVanillaDamageNumbers off the game's own number shows too.
            s = g.Run("set HideVanillaDamageNumbers false\nhit 1 20\nwait 0.1\nshow");
            Assert.Contains("Damage \"20\"", s);
            Assert.Contains("game text Normal \"20\"", s);
        }

        // The camera behind the player, as the game's third-person one, so the player's own number is in view.
        [Theory]
        [InlineData("hit 1 20", "20", "#FFF2BFFF")]
        [InlineData("hit 1 5 Weak", "5 Weak", "#FF52C0FF")]
        [InlineData("hit 1 3 Resistant", "3 Resistant", "#9E9E9EFF")]
        [InlineData("hit 1 300", "300", "#FFDD00FF")]
        [InlineData("stagger 1\nhit 1 10", "10", "#FFDD00FF")]
        [InlineData("hit 1 1000", "1000", "#FF3B30FF")]
        [InlineData("zdo 1 health 500\nheal 1 4", "+4", "#80FF80FF")]
        [InlineData("hit 1 7 Blocked", "Blocked 7", "#B3FFD8FF")]
        [InlineData("hit 1 0 TooHard", "Too hard", "#E6BFB2FF")]
        [InlineData("hit player 12", "12", "#FF594CFF")]
        public void KindsAreLabelledAndColoured(string action, string text, string color)
        {
            using var g = new Game();
            g.Run(Troll);
            UnityEngine.Camera.main.transform.position = new UnityEngine.Vector3(0f, 2.5f, -4f);
            string s = g.Run(action + "\nwait 0.1\nshow");
            // One number per action and no game text: heals, blocks, too-hard hits and hits on the
            // player are all taken.
            Assert.Equal(1, Shown.Count(s, "DamageNumbers/Damage"));
            // The 1000 hit kills the troll and gets the kill colour; the 300 hit and a hit on a
            // staggered troll share one colour.
            Assert.Contains(color, Shown.Line(s, $"Damage \"{text}\""));
            Assert.DoesNotContain("game text", s);
        }

        [Theory]
        [InlineData("", "hit 1 12.5", "12")]
        [InlineData("", "hit 1 0.3", "1")]
        [InlineData("set DamageNumberShowDecimals true", "hit 1 12.5", "12.5")]
        [InlineData("set DamageNumberAbbreviate true", "hit 1 1540", "1.5k")]
        [InlineData("set WeakNumberFormat {0}!", "hit 1 5 Weak", "5!")]
        [InlineData("set BlockedNumberFormat", "hit 1 7 Blocked", "7")]
        public void NumberSettingsFormatTheText(string setting, string action, string text)
        {
            using var g = new Game();
            // A troll of 100000 health, so no hit here kills it.
            string s = g.Run(setting + "\nplayer 0 0 0\nspawn 1 Troll 100000 1 0 0 6\nwait 0.1\n" + action + "\nwait 0.1\nshow");
            // Without decimals 12.5 shows as 12 and 0.3 as 1; BlockedNumberFormat set to nothing
            // leaves the bare number.
            Assert.Contains($"Damage \"{text}\"", s);
        }

        // Texts the plugin does not take keep the game's own number.
        [Theory]
        [InlineData("text 1 Normal abc", "Normal \"abc\"")]
        [InlineData("text 1 Bonus 5", "Bonus \"5\"")]
        [InlineData("set EnableDamageNumbers false\nhit 1 5", "Normal \"5\"")]
        [InlineData("set DamageNumberMaxDistance 5\nhit 1 5", "Normal \"5\"")]
        [InlineData("set EnableHealNumbers false\nzdo 1 health 50\nheal 1 4", "Heal \"+4\"")]
        public void LeftToTheGame(string action, string gameText)
        {
            using var g = new Game();
            string s = g.Run(Troll + action + "\nwait 0.1\nshow");
            // Untaken texts: an unreadable number, the Bonus type, numbers turned off, a troll
            // beyond a max distance of 5, and heals with heal numbers off.
            Assert.Contains("game text " + gameText, s);
            Assert.DoesNotContain("DamageNumbers/Damage", s);
        }

        // As when the game's DamageText lacks a method the hook can take: numbers come from health drops.
        [Fact]
        public void WithoutTheHookHealthDropsMakeNumbers()
        {
            using var g = new Game();
            g.Run(Troll);
            // Both the prefix and the Active flag are cleared, so the plugin falls back to
            // watching health.
            new Harmony("test").Unpatch(AccessTools.Method(typeof(DamageText), "AddInworldText"), HarmonyPatchType.Prefix, Plugin.PluginGuid);
            typeof(DamageTextHook).GetProperty(nameof(DamageTextHook.Active), BindingFlags.Static | BindingFlags.Public).SetValue(null, false);
            string s = g.Run("hit 1 40 Weak\nhit 1 0 TooHard\nwait 0.1\nshow");
            Assert.Contains("Damage \"40\" ", s);
            // The game's own text now shows beside the plugin's number, and the 0-damage TooHard
            // hit lowers no health, so only one number appears.
            Assert.Contains("game text Weak \"40\"", s);
            Assert.Equal(1, Shown.Count(s, "DamageNumbers/Damage"));
            // Below DamageNumberMinDamage nothing; the last blow in the kill colour.
            s = g.Run("set DamageNumberMinDamage 5\nhit 1 4\nwait 0.1\nhit 1 956\nwait 0.1\nshow");
            Assert.DoesNotContain("Damage \"4\"", s);
            // The hit of 4 is under the minimum and draws nothing; 40 + 4 + 956 brings the troll
            // to 0 of 1000, so 956 is in the kill colour.
            Assert.Contains("#FF3B30FF", Shown.Line(s, "Damage \"956\""));
        }
    }
}
