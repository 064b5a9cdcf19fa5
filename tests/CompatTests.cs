/*
 * Checks how the HUD shows data that other mods keep on a creature, loading each of those mods
 * through the Game host with the mods argument. Every test drives the host with a text script:
 * spawn and hit creatures, write network values with zdo, change settings with set, move time on
 * with wait, and read back the drawn interface with show. The Shown helpers pick single lines,
 * counts and positions out of that dump. Without the mods the same values must leave no trace, and
 * when mods clash the plugin posts timed notices and a compendium page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using HPBarheim.Host;
using Xunit;

namespace HPBarheim.Tests
{
    // The other mods' stand-ins answer from the creature's ZDO, which the scenario sets with "zdo".
    public class CompatTests
    {
        // A boar in front of the player with the given network values, hit so its bar shows.
        private static string Boar(string zdo) => "player 0 0 0\nspawn 1 Boar 100 3 0 0 6\n" + zdo + "hit 1 10\nwait 0.5\n";


        [Fact]
        public void CreatureLevelControl()
        {
            // Each test owns its Game and disposes it through using, so the loaded mods and
            // patches are gone before the next test starts.
            using var g = new Game(mods: "cllc");
            // CLLC's own settings say: effect as colour, infusion in the name.
            string s = g.Run(Boar("zdo 1 CLLC_Effect Quick\nzdo 1 CLLC_Infusion Fire\n") + "show");
            // The infusion Fire becomes a prefix of the name, while the effect Quick is shown only
            // through the star's colour.
            Assert.Contains("Name \"Fire Boar\"", s);
            // The colour is the last field of the star's line, so trailing spaces are trimmed
            // before the suffix check; the space after Star0 ends the path so only that node's
            // line matches.
            Assert.EndsWith("#FF00FFFF", Shown.Line(s, "/Star0 ").TrimEnd());
            Assert.Contains("sprite=CllcModifiers.Fire", s);
            Assert.Contains("WeakIcon0 sprite=frost", s);
            Assert.Contains("its star patch now skips the enemy bars HP Barheim hides", s);

            // Effect shown as text, infusion hidden and icons off; the 2.5 s wait comes before
            // show so the bar is drawn again under the new settings.
            s = g.Run("set CllcEffectDisplay Text\nset CllcInfusionInName Hide\nset CllcModifierIcons false\nwait 2.5\nshow");
            // Quick now leads the name and Fire no longer does.
            Assert.Contains("Name \"Quick Boar\"", s);
            Assert.EndsWith("#FFD94CFF", Shown.Line(s, "/Star0 ").TrimEnd());
            Assert.DoesNotContain("CllcModifiers", s);

            // Two bosses of one kind that both carry the Twin affix, each hit so their boss bars
            // show.
            s = g.Run("kill 1\nspawn 2 Eikthyr 500 1 -3 0 20 boss\nspawn 3 Eikthyr 500 1 3 0 22 boss\nzdo 2 CLLC_Affix Twin\nzdo 3 CLLC_Affix Twin\n"
                      + "hit 2 50\nhit 3 50\nwait 1\nshow");
            // With merging on they share one boss bar, and the affix leads the boss name.
            Assert.Equal(1, Shown.Count(s, "BossName \"Twin Eikthyr\""));
            s = g.Run("set CllcMergeTwinBosses false\nset CllcAffixInBossName false\nwait 2.5\nshow");
            // With both options off each boss has its own bar under the plain name.
            Assert.Equal(2, Shown.Count(s, "BossName \"Eikthyr\""));
            // No error line may have reached the log sink at any point in the scenario.
            Assert.DoesNotContain("[Error", string.Join("\n", BepInEx.Logging.LogSink.Lines));

            // Without HP Barheim's prefix, CLLC's star patch fails on every enemy bar HP Barheim hides.
            new Harmony("test").Unpatch(AccessTools.Method(typeof(global::CreatureLevelControl.CreatureLevelControl.ShowStar), "Postfix"),
                HarmonyPatchType.Prefix, Plugin.PluginGuid);
            // The Unpatch call removes only prefixes owned by the plugin's GUID, so other patches
            // on that postfix stay; the boar spawned afterwards is never hit.
            Assert.Contains("[Error:Creature Level & Loot Control] ShowStar", g.Run("spawn 4 Boar 100 1 0 0 5\nwait 0.1\nshow"));
        }

        [Fact]
        public void StarLevelSystem()
        {
            using var g = new Game(mods: "sls");
            // Modifiers arrive as a comma list and damage modifiers as Type=value pairs; Poison=0
            // shows as the poison-immune icon and Frost as a frost icon.
            string s = g.Run(Boar("zdo 1 SLS_Modifiers Fire,Fast\nzdo 1 SLS_Damage Frost=2,Poison=0\n") + "show");
            Assert.Contains("sprite=Modifiers.Fire", s);
            Assert.Contains("sprite=Modifiers.Fast", s);
            Assert.Contains("Name \"Boar\"", s);
            Assert.Contains("WeakIcon0 sprite=poison-immune", s);
            Assert.Contains("WeakIcon1 sprite=frost", s);

            // StarLevelSystemModifiers decides where modifiers go: Name puts them in the name with
            // Fire written as Burning, Both also keeps the icons, None drops both.
            s = g.Run("set StarLevelSystemModifiers Name\nwait 2.5\nshow");
            Assert.Contains("Name \"Burning Fast Boar\"", s);
            Assert.DoesNotContain("Modifiers.Fire", s);
            s = g.Run("set StarLevelSystemModifiers Both\nwait 2.5\nshow");
            Assert.Contains("Name \"Burning Fast Boar\"", s);
            Assert.Contains("sprite=Modifiers.Fire", s);
            s = g.Run("set StarLevelSystemModifiers None\nwait 2.5\nshow");
            Assert.Contains("Name \"Boar\"", s);
            Assert.DoesNotContain("Modifiers.Fire", s);

            // The sample enemy's PreviewSlsModifiers (Fire, Brutal, Fast), in the name and as icons.
            s = g.Run("kill 1\nset StarLevelSystemModifiers Both\nset PreviewEnemy true\nwait 0.5\nshow");
            // The words are not in the preview list's order (Fire, Brutal, Fast gives Burning Fast
            // Brutal), so the name's word order comes from the plugin.
            Assert.Contains("Name \"Burning Fast Brutal Greydwarf\"", s);
            Assert.Contains("sprite=Modifiers.Brutal", s);

            // A modifier with no icon is counted in the "+N" of the enemy and of the boss.
            s = g.Run("set PreviewEnemy false\nspawn 2 Boar 100 1 0 0 6\nspawn 3 Eikthyr 500 1 0 0 20 boss\n"
                      + "zdo 2 SLS_Modifiers Fire,Mystery\nzdo 3 SLS_Modifiers Fire,Mystery\nhit 2 10\nhit 3 50\nwait 1\nshow");
            // Both creatures carry the same two modifiers, so one pair of values checks the enemy
            // row and the boss row alike.
            Assert.Contains("Content/ModifierMore \"+1\"", s);
            Assert.Contains("BossModifierMore \"+1\"", s);
        }

        [Fact]
        public void TalentTree()
        {
            using var g = new Game(mods: "talent");
            // Effects are a comma list in which a :number may follow the name, as Slowed shows it
            // can be left out; the armor 0.4 and armor break 0.25 feed the armor figure below.
            string s = g.Run(Boar("zdo 1 TalentTree_Effects Bleeding:5,Slowed,Marked:20\nzdo 1 TalentTree_Armor 0.4\nzdo 1 TalentTree_ArmorBreak 0.25\n")
                             + "wait 0.5\nshow");
            Assert.Contains("sprite=TalentTree.Bleeding", Shown.Line(s, "TalentStatus/Icon0"));
            // A plain white tint is the first icon's state before any blinking starts.
            Assert.EndsWith("#FFFFFFFF", Shown.Line(s, "TalentStatus/Icon0").TrimEnd());
            Assert.Contains("TalentStatus/Icon2 sprite=TalentTree.Marked", s);
            // 40% armor less a quarter: 30%, two thirds of TalentTree's top of 45%.
            Assert.Contains("TalentArmorText \"30%\"", s);
            Assert.Contains("TalentArmorBar/Fill 0.667", s);
            Assert.Contains("TalentArmorIcon sprite=shield-star", s);
            // With its gradient on, the armor fill runs from ArmorColor to GradientColor over its own length.
            g.Run("set TalentArmorGradient true\nset TalentArmorGradientColor FF0000FF\nwait 0.2");
            // The name alone could match other fills, so the parent and the active state narrow it
            // to the armor bar's own.
            var fill = UnityEngine.StubEngine.All.First(o => o.name == "Fill" && o.activeInHierarchy && o.transform.parent.name == "TalentArmorBar");
            // The last mesh vertex carries the gradient's end colour, here the FF0000FF just set.
            Assert.Equal(new UnityEngine.Color(1f, 0f, 0f, 1f), fill.GetComponent<UnityEngine.UI.Image>().Mesh().Select(v => (UnityEngine.Color)v.color).Last());

            // Bleeding has under TalentStatusWarnSeconds (3) left: it blinks; the rest do not.
            s = g.Run("wait 2.2\nshow");
            Assert.DoesNotContain("#FFFFFFFF", Shown.Line(s, "TalentStatus/Icon0"));
            Assert.Contains("#FFFFFFFF", Shown.Line(s, "TalentStatus/Icon1"));
            // TalentStatusMax 1 caps the row at one icon; after 3 more seconds Bleeding is no
            // longer listed, so Slowed takes the first slot.
            s = g.Run("set TalentStatusMax 1\nwait 3\nshow");
            Assert.Contains("TalentStatus/Icon0 sprite=TalentTree.Slowed", s);
            Assert.DoesNotContain("TalentStatus/Icon1", s);

            // A boss carrying an effect gets a status row on the boss bar as well.
            s = g.Run("spawn 2 Bonemass 5000 1 0 0 20 boss\nzdo 2 TalentTree_Effects Cursed\nhit 2 100\nwait 1\nshow");
            Assert.Contains("BossTalentStatus/Icon0 sprite=TalentTree.Cursed", s);
        }

        [Fact]
        public void Notices()
        {
            // These two mods are the ones the plugin reports as conflicting.
            using (var g = new Game(mods: "zen,seneal"))
            {
                // Timeline: nothing at 9 s, two top-left messages by 10.5 s, still two at 19 s,
                // and none by 28 s.
                Assert.DoesNotContain("message", g.Run("wait 9\nshow"));
                string s = g.Run("wait 1.5\nshow");
                Assert.Equal(2, Shown.Count(s, "message TopLeft"));
                // One message names both mods, a compendium page is added, and each mod also gets
                // its own warning line in the log.
                Assert.Contains("conflict with Zen Targeting, SeneaL UI", s);
                Assert.Contains("compendium \"HP Barheim - Compatibility\"", s);
                Assert.Contains("[Warning:HP Barheim] SeneaL UI: ", s);
                Assert.Contains("[Warning:HP Barheim] Zen Targeting: ", s);
                Assert.Equal(2, Shown.Count(g.Run("wait 8.5\nshow"), "message TopLeft"));
                Assert.DoesNotContain("message", g.Run("wait 9\nshow"));
            }

            // Zen's warning turned off and SeneaL's boss bars hidden: an earlier page goes, nothing shows.
            using (var g = new Game(mods: "zen,seneal"))
            {
                g.Do("set WarnAboutZenTargeting false");
                // The other mod's own setting is changed through BepInEx's plugin table, as a user
                // of that mod would do.
                ConfigFile ui = Chainloader.PluginInfos["seneaL.valheim.ui"].Instance.Config;
                ((ConfigEntry<bool>)ui[new ConfigDefinition("BossBars", "BossBarsHidden")]).Value = true;
                // A stale compendium page is planted in the local player's known texts before the
                // notice time passes.
                Known()["HP Barheim - Compatibility"] = "old";
                // Eleven seconds passes the 10.5 s mark at which the notices appeared above.
                string s = g.Run("wait 11\nshow");
                Assert.DoesNotContain("message", s);
                Assert.DoesNotContain("[Warning", s);
                // With nothing left to report the planted page is removed.
                Assert.False(Known().ContainsKey("HP Barheim - Compatibility"));
            }
        }

        /// <summary>
        /// Reads the local player's private known-texts dictionary by reflection; it needs a
        /// running Game, because with no local player GetValue has no instance to read.
        /// </summary>
        private static Dictionary<string, string> Known() => (Dictionary<string, string>)typeof(Player)
            .GetField("m_knownTexts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Player.m_localPlayer);

        [Fact]
        public void WithoutTheModsNothingOfTheirsShows()
        {
            using var g = new Game();
            // Values for all three mods are written, yet only the plain name shows; the 11 s wait
            // also passes the time at which notices would appear.
            string s = g.Run(Boar("zdo 1 CLLC_Effect Quick\nzdo 1 SLS_Modifiers Fire\nzdo 1 TalentTree_Effects Bleeding\nzdo 1 TalentTree_Armor 0.4\n")
                             + "wait 11\nshow");
            Assert.Contains("Name \"Boar\"", s);
            foreach (string part in new[] { "/ModifierIcon", "/TalentStatus", "/TalentArmor", "message", "compendium", "[Error", "[Warning" })
                Assert.DoesNotContain(part, s);
        }
    }
}
