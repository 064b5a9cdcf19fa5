using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;

namespace HPBarheim.Config
{
    /// <summary>
    ///     Layouts: the look of the enemy HUD (sections 02 to 13) or of the boss bar (14 to 19), with
    ///     their settings of 20 and 21, loaded and saved as a whole under a name.
    /// </summary>
    internal static class LayoutManager
    {
        // Settings of those sections that are behaviour (whether and when something shows), not
        // look: a layout neither saves nor loads them.
        public static readonly HashSet<string> NotInLayouts = new HashSet<string>
        {
            "EnableDamageNumbers", "HideVanillaDamageNumbers", "DamageNumberMaxDistance", "DamageNumberMaxCount",
            "DamageNumberMinDamage", "EnableBossBar", "HideVanillaBossHud", "BossShowWhenAlerted",
            "BossMaxDistance", "BossMaxBars", "CllcInfusionWeakness", "CllcMergeTwinBosses"
        };

        // The defaults come first, then the layouts the code holds data for: the thin bar under
        // the name the old Minimalist preset now has, and the boss themes.
        public static readonly string[] EnemyBuiltInNames =
            { "Barheim-Enemies", HPConfig.HudPresetLayouts[(int)HudPreset.Minimalist] };

        public static readonly string[] BossBuiltInNames = new[] { "Barheim-boss" }.Concat(
            Enum.GetValues<BossPreset>().Where(p => PresetManager.LayerOf(p) != null).Select(p => p.ToString())).ToArray();

        private static ConfigFile _cfg;

        /// <summary>Loads a layout named while the game was closed.</summary>
        public static void Init(ConfigFile c)
        {
            _cfg = c;
            foreach (bool boss in new[] { false, true })
                if (Chosen(boss).Value != Applied(boss).Value)
                    Load(boss, Chosen(boss).Value);
        }

        private static ConfigEntry<string> Chosen(bool boss) => boss ? HPConfig.BossLayout : HPConfig.EnemyLayout;

        internal static ConfigEntry<string> Applied(bool boss) =>
            boss ? HPConfig.AppliedBossLayout : HPConfig.AppliedEnemyLayout;

        private static string[] BuiltIns(bool boss) => boss ? BossBuiltInNames : EnemyBuiltInNames;

        private static string Folder(bool boss) =>
            Path.Combine(Paths.ConfigPath, "HPBarheim", "layouts", boss ? "boss" : "enemy");

        // Sections 02 to 13 are the enemy's, 14 to 19 the boss's; in 20 and 21 "Boss" in the key
        // tells the boss settings apart.
        private static IEnumerable<ConfigEntryBase> Entries(bool boss)
        {
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in _cfg)
            {
                string key = kv.Key.Key;
                if (!int.TryParse(kv.Key.Section.Split('.')[0], out int s) || s < 2 || s > 21 ||
                    NotInLayouts.Contains(key))
                    continue;
                if ((s >= 20 ? key.Contains("Boss") : s >= 14) == boss)
                    yield return kv.Value;
            }
        }

        /// <summary>The built-in layouts, then the own ones (.json files).</summary>
        public static IEnumerable<string> Names(bool boss)
        {
            string dir = Folder(boss);
            return BuiltIns(boss).Concat(Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n)
                : Enumerable.Empty<string>());
        }

        /// <summary>
        ///     Puts a layout onto the settings and records it as applied. A built-in one sets every
        ///     setting of the layout (what its data leaves out gets its default); an own one sets
        ///     what its file holds. An unknown name changes nothing.
        /// </summary>
        public static bool Load(bool boss, string name)
        {
            Dictionary<string, object> typed = null;
            Dictionary<string, string> text = null;
            string file = Path.Combine(Folder(boss), name + ".json");
            int builtIn = Array.IndexOf(BuiltIns(boss), name);
            if (builtIn < 0)
                text = Read(file);
            else
            {
                typed = boss && builtIn > 0
                    ? PresetManager.Resolve(name, new[] { PresetManager.LayerOf(Enum.Parse<BossPreset>(name)) })
                    : new Dictionary<string, object>();
                if (!boss && builtIn > 0)
                    text = PresetManager.SmallBar();
            }
            if (typed == null && text == null)
            {
                // A file that is there but unreadable has already said so.
                if (!File.Exists(file))
                    Plugin.Log.LogWarning("Layout \"" + name + "\" is unknown (not built in, no file " + name +
                                          ".json); nothing changed.");
                return false;
            }

            bool saving = _cfg.SaveOnConfigSet;
            _cfg.SaveOnConfigSet = false;
            foreach (ConfigEntryBase e in Entries(boss))
            {
                string key = e.Definition.Key;
                if (text != null && text.TryGetValue(key, out string s))
                    e.SetSerializedValue(s);
                else if (typed != null)
                    e.BoxedValue = typed.TryGetValue(key, out object v) && v?.GetType() == e.SettingType
                        ? v
                        : e.DefaultValue;
            }

            Chosen(boss).Value = name;
            Applied(boss).Value = name;
            _cfg.SaveOnConfigSet = saving;
            _cfg.Save();
            Plugin.Log.LogInfo("Layout \"" + name + "\" loaded onto the " + (boss ? "boss bar." : "enemy HUD."));
            return true;
        }

        private static Dictionary<string, string> Read(string path)
        {
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                    : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Layout file " + Path.GetFileName(path) + " could not be read: " + e.Message);
                return null;
            }
        }

        /// <summary>Saves the layout's settings as an own layout; message says how it went.</summary>
        public static bool Save(bool boss, string name, out string message)
        {
            name = name?.Trim();
            message = string.IsNullOrEmpty(name) ? "Type a name for the layout first."
                : Array.IndexOf(BuiltIns(boss), name) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    ? "\"" + name + "\" cannot be the name of an own layout."
                    : null;
            if (message != null)
                return false;
            try
            {
                Directory.CreateDirectory(Folder(boss));
                // Values as the config file writes them, so a shared file reads like that file.
                File.WriteAllText(Path.Combine(Folder(boss), name + ".json"), JsonSerializer.Serialize(
                    Entries(boss).ToDictionary(e => e.Definition.Key, e => e.GetSerializedValue()),
                    new JsonSerializerOptions
                        { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Layout \"" + name + "\" could not be saved: " + e.Message);
                message = "Could not save \"" + name + "\": " + e.Message;
                return false;
            }

            Chosen(boss).Value = name;
            Applied(boss).Value = name;
            Plugin.Log.LogInfo("Layout \"" + name + "\" saved in " + name + ".json.");
            message = "Saved as \"" + name + "\".";
            return true;
        }
    }
}
