/*
 * Decides whether to raise a compatibility notice about duplicate boss bars. Evaluate returns null
 * unless the warning, the plugin and its boss bar are all on and the other add-on is loaded with a
 * live instance whose boss-bar panel would show; only then does it build an entry saying how to
 * hide one of the two. Option reads a boolean switch from that add-on's own config file.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HPBarheim.Config;

namespace HPBarheim.Compat
{
    /// <summary>
    /// Warns when the other add-on's own boss bars show each boss a second time beside the boss bar.
    /// </summary>
    internal static class SeneaLUICheck
    {
        public const string PluginGuid = "seneaL.valheim.ui";
        private const string Section = "BossBars";

        /// <summary>
        /// Only checks registration; Evaluate also needs a non-null instance, since it reads that
        /// instance's Config.
        /// </summary>
        public static bool Installed { get { return Chainloader.PluginInfos.ContainsKey(PluginGuid); } }

        internal static CompatNotice.Entry Evaluate()
        {
            if (!HPConfig.WarnAboutSeneaLUI.Value || !HPConfig.Enabled.Value || !HPConfig.EnableBossBar.Value) return null;

            BepInEx.PluginInfo ui;
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out ui) || ui == null || ui.Instance == null) return null;

            // Its panel shows while BossBars is on and BossBarsHidden is off.
            ConfigFile cfg = ui.Instance.Config;
            // For example BossBars true and BossBarsHidden false gives a notice; BossBars true
            // with BossBarsHidden true gives none.
            if (!Option(cfg, "BossBars") || Option(cfg, "BossBarsHidden")) return null;

            return new CompatNotice.Entry
            {
                Mod = "SeneaL UI",
                Details = "Its own boss bars show each boss a second time beside HP Barheim's boss bar. "
                    + "Open seneaL.valheim.ui.cfg, section [BossBars], and set BossBars to false or BossBarsHidden to true"
                    + " (or turn off HP Barheim's EnableBossBar). To hide this note, turn off WarnAboutSeneaLUI."
            };
        }

        private static bool Option(ConfigFile cfg, string key)
        {
            ConfigEntry<bool> entry;
            // A null config or an absent key reads as false, so a missing BossBars entry means no
            // notice.
            return cfg != null && cfg.TryGetEntry(new ConfigDefinition(Section, key), out entry) && entry.Value;
        }
    }
}
