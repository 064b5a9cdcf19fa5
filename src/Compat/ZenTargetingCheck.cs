/*
 * Detects whether the Zen Targeting plugin is loaded and which of its three UI options repeat what
 * this mod's bar shows, then builds a notice entry naming the options to switch off. Evaluate
 * gathers the enabled options through EnabledOptions and returns null whenever there is nothing to
 * report.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using HPBarheim.Config;

namespace HPBarheim.Compat
{
    internal static class ZenTargetingCheck
    {
        public const string PluginGuid = "ZenDragon.ZenTargeting";
        private const string Section = "UI";

        internal static readonly string[] OverlappingOptions =
        {
            "Target HUD - Show Name",
            "Target HUD - Show Stars",
            "Target HUD - Show Health",
        };

        /// <summary>
        /// Checks only that the GUID is registered; Evaluate also needs a live instance to reach
        /// its config.
        /// </summary>
        public static bool Installed { get { return Chainloader.PluginInfos.ContainsKey(PluginGuid); } }

        internal static CompatNotice.Entry Evaluate()
        {
            // No notice when the warning or the mod itself is switched off.
            if (!HPConfig.WarnAboutZenTargeting.Value || !HPConfig.Enabled.Value) return null;

            BepInEx.PluginInfo zen;
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out zen) || zen == null || zen.Instance == null) return null;

            List<string> on = EnabledOptions(zen.Instance.Config);
            if (on.Count == 0) return null;

            return new CompatNotice.Entry
            {
                Mod = "Zen Targeting",
                Details = "Its top-of-screen panel repeats the name, stars and health that HP Barheim's bar already shows. "
                    + "Open ZenDragon.ZenTargeting.cfg, section [UI], and set to false: " + string.Join(", ", on.ToArray())
                    + ". To hide this note, turn off WarnAboutZenTargeting."
            };
        }

        /// <summary>
        /// Lists the overlapping options that exist as bool entries in section UI and are true; a
        /// null config or a missing entry adds nothing.
        /// </summary>
        internal static List<string> EnabledOptions(ConfigFile zenConfig)
        {
            var list = new List<string>(OverlappingOptions.Length);
            if (zenConfig == null) return list;
            foreach (string option in OverlappingOptions)
            {
                ConfigEntry<bool> entry;
                if (zenConfig.TryGetEntry(new ConfigDefinition(Section, option), out entry) && entry.Value) list.Add(option);
            }
            return list;
        }
    }
}
