/*
 * Exercises the plugin's config-file handling through a Game started in a private temp folder:
 * conversion of a pre-1.3 file with a backup, files that must stay untouched, and debug logging.
 * It also covers the parsing, converting and preset-resolving rules these rest on. Folder builds
 * the BepInEx layout with optional config text, Game loads the plugin from it, and Val and Log
 * read back the live settings and the captured log. Each folder test deletes its folder in
 * finally, so a failed assertion leaves nothing behind. The rule tests call LegacySettings,
 * LegacyConverter and PresetManager directly, with no game running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HPBarheim.Config;
using HPBarheim.Host;
using UnityEngine;
using Xunit;

namespace HPBarheim.Tests
{
    // Config-file jobs: conversion of a file from before 1.3, the branches left alone, debug logging,
    // and the rules they rest on.
    public class ConfigTests
    {
        private const string Cfg = "LansaNor.HPBarheim.cfg";

        // A game folder holding the plugin's config file with this text (null: no file).
        internal static string Folder(string cfg)
        {
            // A new GUID per call keeps every folder apart from any other test's.
            string dir = Path.Combine(Path.GetTempPath(), "hpbarheim-cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // Null leaves the folder with no config file at all; an empty string still creates an
            // empty one.
            if (cfg != null) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Cfg), cfg);
            return dir;
        }

        /// <summary>
        /// Gives the setting's serialized text as the file would hold it; First throws when no
        /// setting has that key, so a renamed key fails loudly.
        /// </summary>
        internal static string Val(string key) =>
            Plugin.Instance.Config.First(kv => kv.Key.Key == key).Value.GetSerializedValue();

        /// <summary>
        /// The log as one string, so Contains checks can span lines, as the debug output checks do.
        /// </summary>
        private static string Log => string.Join("\n", LogSink.Lines);

        /// <summary>
        /// An old-style file: numbered sections that have since moved or been renumbered, preset
        /// names, and keys that no longer exist.
        /// </summary>
        private const string Old = @"[00. Preset]
Preset = Full_Variant2
BossBarPreset = Obsidian

[02. Enemy Name]
EnemyNameFontSize = 20

[03. Health Bar]
HealthBarWidth = 200
HealthBarHostileColor = #00FF00
HealthBarBorderThickness = 0

[11. Damage Numbers]
DamageNumberStaggerBonusOrange = false
DistanceScaleMax = 3
PathOfValheimanColors = false

[17. Modifier Icons]
ModifierIconRarity = true

[19. Creature Level & Loot Control]
CllcModifierIcons = false

[00. Preview]
PreviewModifierIcons = true

[99. Advanced]
WarnAboutZenTargeting = false
";

        [Fact]
        public void OldFileIsConverted()
        {
            string dir = Folder(Old);
            try
            {
                using var g = new Game(dir);
                string path = Path.Combine(dir, "BepInEx", "config", Cfg);
                // The backup keeps the old text exactly.
                Assert.Equal(Old, File.ReadAllText(path + ".before-1.3.bak"));
                Assert.Contains("found a config file from before 1.3 (5 visual settings)", Log);
                // Carried through the converter: copied, hex without alpha, a border of 0 = off, renamed.
                Assert.Equal("200", Val("HealthBarWidth"));
                // A six-digit hex colour gains a full alpha of FF.
                Assert.Equal("00FF00FF", Val("HealthBarHostileColor"));
                // HealthBarBorderThickness 0 becomes the switch HealthBarBorder set to false.
                Assert.Equal("false", Val("HealthBarBorder"));
                Assert.Equal("20", Val("EnemyNameFontSize"));
                // DamageNumberStaggerBonusOrange carries over as DamageNumberStaggeredAsHeavy.
                Assert.Equal("false", Val("DamageNumberStaggeredAsHeavy"));
                // Moved to 98. Compatibility, and the CLLC section renumbered.
                Assert.Equal("false", Val("WarnAboutZenTargeting"));
                Assert.Equal("false", Val("PathOfValheimanColors"));
                Assert.Equal("false", Val("CllcModifierIcons"));
                // Old preset names become layout names.
                Assert.Equal("Tactical", Val("EnemyHudLayout"));
                Assert.Equal("Obsidian", Val("BossBarLayout"));
                Assert.Equal("13", Val("ConfigLayout"));
                string now = File.ReadAllText(path);
                // Dropped or renamed sections and keys must not linger in the rewritten file.
                foreach (string gone in new[] { "[00. Preset]", "[19. Creature", "StaggerBonusOrange", "DistanceScaleMax", "ModifierIconRarity", "PreviewModifierIcons" })
                    Assert.DoesNotContain(gone, now);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void OldDefaultPresetsBecomeTheDefaultLayouts()
        {
            // Default on either side maps to the named default layout, and no unknown-layout
            // warning is logged.
            string dir = Folder("[00. Preset]\nPreset = Default\nBossBarPreset = Default\n[03. Health Bar]\nHealthBarWidth = 180\n");
            try
            {
                using var g = new Game(dir);
                Assert.Equal("180", Val("HealthBarWidth"));
                Assert.Equal("Barheim-Enemies", Val("EnemyHudLayout"));
                Assert.Equal("Barheim-boss", Val("BossBarLayout"));
                Assert.DoesNotContain("unknown", Log);
            }
            finally { Directory.Delete(dir, true); }
        }

        // A file in the 1.3 layout, an empty file and a fresh install are not converted.
        [Theory]
        [InlineData("[02. Health Bar]\nHealthBarWidth = 200\n\n[99. Advanced]\nConfigLayout = 13\n")]
        [InlineData("")]
        [InlineData(null)]
        public void OtherFilesAreLeftAlone(string cfg)
        {
            string dir = Folder(cfg);
            try
            {
                using var g = new Game(dir);
                Assert.DoesNotContain("before 1.3", Log);
                Assert.False(File.Exists(Path.Combine(dir, "BepInEx", "config", Cfg + ".before-1.3.bak")));
                // FreshInstall is true only for a missing or empty file; the 1.3-layout file keeps
                // its width of 200 while fresh ones get the default 140.
                Assert.Equal(cfg == null || cfg.Length == 0, HPConfig.FreshInstall);
                Assert.Equal(cfg == null || cfg.Length == 0 ? "140" : "200", Val("HealthBarWidth"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Theory]
        [InlineData(true, 3)]
        [InlineData(false, 0)]
        public void DebugLogging(bool on, int reports)
        {
            string dir = Folder("[99. Advanced]\nDebugLogging = " + (on ? "true" : "false") + "\nConfigLayout = 13\n");
            try
            {
                // The report's clock is a static: a plugin started afresh starts it afresh.
                typeof(Util.Diagnostics).GetField("_next", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
                using var g = new Game(dir);
                // The scenario feeds the debug output: a troll of 600 hit for 120 as Weak, then a
                // text of type 99 that the plugin leaves to the game.
                g.Run("player 0 0 0\nspawn 1 Troll 600 2 0 0 8\nwait 0.5\nhit 1 120 Weak\ntext 1 99 hello\nwait 25");
                string log = Log;
                // Each expectation equals on, so with logging off none of these lines may appear.
                Assert.Equal(on, log.Contains("EnemyHud methods:") && log.Contains("Void ShowHud(Character c, Boolean isMount)"));
                Assert.Equal(on, log.Contains("DamageText:\n") && log.Contains("Void AddInworldText("));
                Assert.Equal(on, log.Contains("[damage-text] type=Weak vanillaText=\"120\" mySelf=False target=Troll hp=480/600"));
                Assert.Equal(on, log.Contains("[damage-text] left to the game/other mod: type=99 (99) vanillaText=\"hello\""));
                // One report at the first frame, then at most one every 10 seconds.
                Assert.Equal(reports, LogSink.Lines.Count(l => l.Contains("=== HP Barheim display report ===")));
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Colours are compared as TOML text through BepInEx's converter, which gives RRGGBBAA hex.
        /// </summary>
        private static string Hex(object c) => TomlTypeConverter.ConvertToString(c, typeof(Color));

        [Theory]
        [InlineData(typeof(Color), "#D92626", "D92626FF")]
        [InlineData(typeof(Color), " 000000A6 ", "000000A6")]
        [InlineData(typeof(Color), "FFF", null)]
        [InlineData(typeof(Color), "##FFFFFF", null)]
        [InlineData(typeof(Color), "GGGGGGGG", null)]
        [InlineData(typeof(bool), "False", "False")]
        [InlineData(typeof(bool), "1", null)]
        [InlineData(typeof(int), "16.0", null)]
        [InlineData(typeof(float), "0.45", "0.45")]
        [InlineData(typeof(GradientDirection), "horizontal", "Horizontal")]
        [InlineData(typeof(GradientDirection), "Diagonal", null)]
        [InlineData(typeof(string), "  +{0} ", "+{0}")]
        [InlineData(typeof(float), null, null)]
        public void LegacyParse(Type t, string text, string expected)
        {
            bool ok = LegacySettings.TryParse(t, text, out object v);
            // A null expectation means the parse must fail: three hex digits, a doubled #, non-hex
            // letters, "1" for a bool, "16.0" for an int, an unknown enum name and null all do.
            Assert.Equal(expected != null, ok);
            // Invariant culture keeps "0.45" independent of the machine's decimal separator; the
            // cases also show trimmed text and enum names matched regardless of case.
            if (ok) Assert.Equal(expected, t == typeof(Color) ? Hex(v) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
        }

        private static Dictionary<string, object> Convert1(params (string, object)[] set)
        {
            // Starts from the full set of old defaults, so each case gives only the keys it is
            // about.
            Dictionary<string, object> d = LegacySettings.Defaults();
            foreach ((string k, object v) in set) d[k] = v;
            return LegacyConverter.Convert(d);
        }

        // An indicator on the name stays on the name; a free one goes inside the bar, re-based on its anchor.
        [Theory]
        [InlineData("Name", "Above", "Name", "Above", 2f, 10f)]
        [InlineData("Bar", "Right", "Bar", "Right", 3f, 10f)]
        [InlineData("Free", "Above", "Bar", "Inside", 2f, 6f)]
        public void IndicatorAnchorMapping(string anchor, string side, string to, string pos, float dist, float ox)
        {
            // Worked case for Free: AlertedOffsetX 10 is re-based against HealthBarOffsetX 4 to
            // give 6, and the indicator moves inside the bar.
            var o = Convert1(("AlertedAnchor", Enum.Parse<IndicatorAnchor>(anchor)), ("AlertedSide", Enum.Parse<HSide>(side)),
                ("AlertedFontSize", 30), ("AlertedOffsetX", 10f), ("HealthBarOffsetX", 4f));
            Assert.Equal(to, o["AlertedAnchor"].ToString());
            Assert.Equal(pos, o["AlertedPosition"].ToString());
            Assert.Equal(dist, o["AlertedDistance"]);
            Assert.Equal(ox, o["AlertedOffsetX"]);
        }

        // An absolute text offset becomes a side of the bar and a gap (bar at Y 10, 20 high, font 16).
        [Theory]
        [InlineData(40f, "Above", 12f, 0f)]
        [InlineData(-40f, "Below", 32f, 0f)]
        [InlineData(15f, "Inside", 4f, 5f)]
        public void TextOffsetBecomesSide(float y, string pos, float dist, float oy)
        {
            // Worked case: half the font is 8 and the bar's top edge is 10 + 20/2 = 20, so a name
            // at 40 sits 40 − 8 − 20 = 12 above it, and one at −40 sits 32 below the bottom edge
            // at 0.
            var o = Convert1(("HealthBarOffsetY", 10f), ("HealthBarHeight", 20f), ("EnemyNameFontSize", 16),
                ("EnemyNameOffsetY", y), ("EnemyNameAlignment", HAlign.Right));
            Assert.Equal(pos, o["EnemyNamePosition"].ToString());
            Assert.Equal(dist, o["EnemyNameDistance"]);
            Assert.Equal(oy, o["EnemyNameOffsetY"]);
            // HAlign.Right becomes EdgeAlign.End.
            Assert.Equal(EdgeAlign.End, o["EnemyNameAlignment"]);
        }

        [Fact]
        public void BossThemesResolve()
        {
            // A fresh log source and an empty sink, so the check below sees only this test's
            // lines; presets without a layer are skipped.
            Plugin.Log = new ManualLogSource("HP Barheim");
            LogSink.Reset();
            foreach (BossPreset p in Enum.GetValues<BossPreset>().Where(p => PresetManager.LayerOf(p) != null))
                Assert.Equal(700f, PresetManager.Resolve(p.ToString(), new[] { PresetManager.LayerOf(p) })["BossBarWidth"]);
            Assert.Empty(LogSink.Lines);

            // Later layers win, values are converted to the setting's type, unknown keys are skipped.
            var o = PresetManager.Resolve("Test", new[] { PresetManager.LayerOf(BossPreset.Obsidian),
                new Dictionary<string, object> { { "BossBarWidth", 650 }, { "BossBarWidht", 1f } } });
            // The int 650 from the later layer overrides Obsidian and comes back as a float; keys
            // that layer leaves alone keep Obsidian's values.
            Assert.Equal(650f, o["BossBarWidth"]);
            Assert.Equal(true, o["BossBarBorder"]);
            Assert.Equal(1.5f, o["BossBarBorderThickness"]);
            Assert.Equal(BarPattern.HpBlocks, o["BossBarPattern"]);
            // The misspelt key yields the only log line, a single warning naming the preset.
            Assert.Equal(new[] { "[Warning:HP Barheim] Preset Test: unknown setting 'BossBarWidht' ignored." }, LogSink.Lines);
            // The sink is left empty on the way out.
            LogSink.Reset();
        }
    }
}
