/*
 * Exercises the Path of Valheiman support through the scripted Game host. Each test starts a game
 * with the "pov" mod loaded, or without it, and feeds newline-separated commands to Run. It then
 * checks the text dump that "show" returns. Damage numbers come from raw DamageText types built
 * with DamageNumbers.TypeOf, and gauges and modifier icons come from creature ZDO keys. Each
 * feature is then switched off by a setting to check that it disappears. The last tests call
 * TryDecode, NumberColor and ParseList directly to pin down their decoding, colour and parsing
 * rules.
 */
using System.Linq;
using HPBarheim.Compat;
using HPBarheim.Config;
using HPBarheim.Host;
using PathOfValheiman;
using TMPro;
using UnityEngine;
using Xunit;

namespace HPBarheim.Tests
{
    // Path of Valheiman's stand-in answers from the creature's ZDO (pov_fire..., pov_modifiers) and
    // sends its numbers as DamageText types from DamageNumbers.TypeOf.
    public class PathOfValheimanTests
    {
        /// <summary>
        /// Shared opening script: a player, then creature 1 named Troll, which later commands
        /// address by the id 1.
        /// </summary>
        private const string Troll = "player 0 0 0\nspawn 1 Troll 600 2 0 0 8\n";
        /// <summary>
        /// The TryDecode test shows the argument order is (kind, element, critical), so this is
        /// kind 0, element 1, critical.
        /// </summary>
        private static readonly int CritFire = DamageNumbers.TypeOf(0, 1, true);

        /// <summary>
        /// Formats as uppercase #RRGGBBAA, e.g. (255,0,0,255) gives "#FF0000FF". A Color passed in
        /// is converted to bytes by Unity's implicit Color32 conversion.
        /// </summary>
        private static string Hex(Color32 c) => "#" + c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        /// <summary>
        /// Returns the local x scale of the first TextMeshProUGUI whose text matches exactly. First
        /// throws if no label has that text.
        /// </summary>
        private static float Scale(string text) =>
            StubEngine.All.Select(o => o.GetComponent<TextMeshProUGUI>()).First(t => t != null && t.text == text).transform.localScale.x;

        [Fact]
        public void CriticalHitsAreHeavyNumbersInTheModsColours()
        {
            using var g = new Game(mods: "pov");
            // Sends a critical mod number of 50 and a plain kind 0, element 0 number of 20.
            string s = g.Run(Troll + $"text 1 {CritFire} 50\ntext 1 {DamageNumbers.TypeOf(0, 0, false)} 20\nwait 0.5\nshow");
            // NumberColor takes (element, kind, critical), so CritFire's type maps to (1, 0, true)
            // here.
            Assert.Contains(Hex(PathOfValheimanSupport.NumberColor(1, 0, true)), Shown.Line(s, "Damage \"50\""));
            // The ratio equals the heavy scale to three decimals. For example, a heavy scale of
            // 1.5 draws the 50 at 1.5 times the size of the 20.
            Assert.Equal(HPConfig.DamageNumberHeavyScale.Value, Scale("50") / Scale("20"), 3);
            // While support is on, mod types never fall through to the game's own damage text.
            Assert.DoesNotContain("game text", s);

            // With the mod's colours off, a critical number still shows but takes the generic
            // heavy colour.
            s = g.Run($"set PathOfValheimanColors false\ntext 1 {CritFire} 51\nwait 0.1\nshow");
            Assert.Contains(Hex(HPConfig.DamageNumberHeavyColor.Value), Shown.Line(s, "Damage \"51\""));

            // With support off, the raw type goes to the game unchanged and no Damage label is
            // made.
            s = g.Run($"set PathOfValheimanSupport false\ntext 1 {CritFire} 52\nwait 0.1\nshow");
            Assert.Contains($"game text {CritFire} \"52\"", s);
            Assert.DoesNotContain("Damage \"52\"", s);
        }

        [Fact]
        public void AilmentGaugesUnderEnemyAndBossBars()
        {
            using var g = new Game(mods: "pov");
            // Creature 2 is an alerted boss, so its gauges go under the boss bar instead of the
            // enemy HUD.
            string s = g.Run(Troll + "zdo 1 pov_fire 100\nzdo 1 pov_frost 40\nzdo 1 pov_impale 5\nhit 1 10\n"
                             + "spawn 2 Moder 2500 1 4 0 30 boss\nzdo 2 pov_corrosion 0.25\nalert 2\nhit 2 300\nwait 1\nshow");
            // Slots follow Kinds: 0 fire, 2 frost, 5 impale; poison (1) holds nothing.
            Assert.Contains("EnemyHud/Content/AilmentBars/GaugeIcon0 sprite=fire", s);
            // Frost 40 fills to 0.4, while impale 5 fills to 0.5, so each kind is measured against
            // its own full value.
            Assert.Contains("EnemyHud/Content/AilmentBars/Gauge2/Fill 0.4", s);
            Assert.Contains("EnemyHud/Content/AilmentBars/Gauge5/Fill 0.5", s);
            Assert.DoesNotContain("EnemyHud/Content/AilmentBars/Gauge1", s);
            Assert.Contains("BossBar/AilmentBars/Gauge6/Fill 0.25", s);
            Assert.Contains("BossBar/AilmentBars/GaugeIcon6 sprite=shield-star", s);
            // The boss carries no fire value, so its fire slot is never created.
            Assert.DoesNotContain("BossBar/AilmentBars/Gauge0", s);
            // The full fire gauge pulses: its icon's alpha moves while the frost one's stays.
            string later = g.Run("wait 0.1\nshow");
            Assert.NotEqual(Shown.Line(s, "GaugeIcon0 "), Shown.Line(later, "GaugeIcon0 "));
            Assert.Equal(Shown.Line(s, "GaugeIcon2 "), Shown.Line(later, "GaugeIcon2 "));
            // A setting changed while the frost gauge is empty reaches it when it fills again.
            s = g.Run("zdo 1 pov_frost 0\nwait 1\nset AilmentBarBackgroundColor FF0000FF\nwait 0.2\nzdo 1 pov_frost 40\nwait 1\nshow");
            Assert.EndsWith("#FF0000FF", Shown.Line(s, "EnemyHud/Content/AilmentBars/Gauge2/Background").TrimEnd());

            Assert.DoesNotContain("AilmentBars", g.Run("set PathOfValheimanGauges false\nwait 0.1\nshow"));
        }

        [Fact]
        public void ModifierIconsWithMoreCount()
        {
            using var g = new Game(mods: "pov");
            // Of six names, "Bogus" is unknown and five are valid. With a cap of 3, three icons
            // show and "+2" counts the rest.
            string s = g.Run(Troll + "zdo 1 pov_modifiers Swift,Armored,Bogus,Warded,Hardy,Keen\nset ModifierIconMax 3\nhit 1 10\nwait 1\nshow");
            // Icons are not in ZDO order: Armored, listed second, takes slot 0.
            Assert.Contains("ModifierIcon0 sprite=PovModifiers.Armored", s);
            Assert.Contains("ModifierIcon2 sprite=PovModifiers.Keen", s);
            Assert.DoesNotContain("ModifierIcon3 ", s);
            Assert.Contains("ModifierMore \"+2\"", s);

            // This setting picks the sprite set prefix for the icons.
            Assert.Contains("ModifierIcon0 sprite=PathOfValheiman.Armored", g.Run("set PathOfValheimanModifierIcons PathOfValheiman\nwait 1\nshow"));
            Assert.DoesNotContain("ModifierIcon", g.Run("set PathOfValheimanModifiers false\nwait 1\nshow"));
        }

        [Fact]
        public void SamplesShowPreviewModifiersAndAilments()
        {
            using var g = new Game(mods: "pov");
            // The preview list mixes case and uses a "; " separator, which ParseList accepts.
            string s = g.Run("set PreviewEnemy true\nset PreviewBoss true\nset PreviewPovModifiers swift; Rotten\nwait 1\nshow");
            Assert.Contains("EnemyHud/Content/ModifierIcon0 sprite=PovModifiers.Rotten", s);
            Assert.Contains("EnemyHud/Content/ModifierIcon1 sprite=PovModifiers.Swift", s);
            // The boss sample shows Warded without it being listed, and no ZDO values are set for
            // the sample gauges checked below.
            Assert.Contains("BossModifierIcon1 sprite=PovModifiers.Warded", s);
            Assert.Contains("EnemyHud/Content/AilmentBars/Gauge3/Fill 0.8", s);
            Assert.Contains("BossBar/AilmentBars/Gauge6/Fill 0.7", s);

            Assert.DoesNotContain("AilmentBars", g.Run("set PreviewAilments false\nwait 0.5\nshow"));
        }

        [Fact]
        public void WithoutTheModNothingShows()
        {
            using var g = new Game();
            // Sends the same ZDO keys and mod number type with the mod absent.
            string s = g.Run(Troll + "zdo 1 pov_fire 100\nzdo 1 pov_modifiers Armored\nhit 1 60 Weak\n"
                             + $"text 1 {CritFire} 50\nset PreviewEnemy true\nwait 0.5\nshow");
            Assert.False(PathOfValheimanSupport.Installed);
            Assert.DoesNotContain("AilmentBars", s);
            Assert.DoesNotContain("PovModifiers", s);
            Assert.DoesNotContain("Path of Valheiman", s);
            // The game's own "Weak" hit still shows as a Damage label.
            Assert.Contains("Damage \"60 Weak\"", s);
            Assert.Contains($"game text {CritFire} \"50\"", s);
        }

        [Fact]
        public void TryDecodeRules()
        {
            using var g = new Game(mods: "pov");
            // Decoding round-trips TypeOf: kind 2 is "Resistant" and kind 5 is "TooHard".
            Assert.True(PathOfValheimanSupport.TryDecode(DamageNumbers.TypeOf(2, 6, true), out string t, out bool crit, out int el, out int kind));
            Assert.Equal(("Resistant", true, 6, 2), (t, crit, el, kind));
            Assert.True(PathOfValheimanSupport.TryDecode(DamageNumbers.TypeOf(5, 0, false), out t, out crit, out el, out kind));
            Assert.Equal(("TooHard", false, 0, 5), (t, crit, el, kind));
            // The game's own types, a kind or element past the known ones, and values past the fields are not the mod's.
            foreach (int raw in new[] { (int)DamageText.TextType.Weak, DamageNumbers.TypeBase - 1, DamageNumbers.TypeOf(6, 0, false),
                                        DamageNumbers.TypeOf(0, 7, false), DamageNumbers.TypeBase + 256 })
            {
                Assert.False(PathOfValheimanSupport.TryDecode(raw, out t, out crit, out el, out kind));
                // On rejection, the out values are reset each time to null, false, -1 and 0, even
                // though the variables are reused.
                Assert.Equal((null, false, -1, 0), (t, crit, el, kind));
            }
        }

        [Fact]
        public void NumberColourRules()
        {
            // Element 0 with kind 1 is yellow, turning orange when critical. Element 0 with kind 0
            // is plain white.
            Assert.Equal(new Color(1f, 0.9f, 0.2f), PathOfValheimanSupport.NumberColor(0, 1, false));
            Assert.Equal(new Color(1f, 0.6f, 0f), PathOfValheimanSupport.NumberColor(0, 1, true));
            Assert.Equal(Color.white, PathOfValheimanSupport.NumberColor(0, 0, false));
            // Kind 2 takes the kind 0 colour of the same element halfway to grey.
            Assert.Equal(Color.Lerp(PathOfValheimanSupport.NumberColor(2, 0, false), Color.grey, 0.5f), PathOfValheimanSupport.NumberColor(2, 2, false));
        }

        [Fact]
        public void ParseListRules()
        {
            // Entries split on semicolons, spaces and commas and match without regard to case.
            // Empty entries, the unknown "Nope" and the duplicate Swift are dropped, which leaves
            // 3.
            Assert.Equal(3, PathOfValheimanModifiers.ParseList(" warded;SWIFT Armored,, Swift, Nope", out int mask));
            // Armored is bit 0, Swift bit 22 and Warded bit 25.
            Assert.Equal((1 << 0) | (1 << 22) | (1 << 25), mask);
            // A null list gives a count of 0 and an empty mask.
            Assert.Equal(0, PathOfValheimanModifiers.ParseList(null, out mask));
            Assert.Equal(0, mask);
        }
    }
}
