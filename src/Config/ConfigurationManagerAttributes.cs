using System;
using BepInEx.Configuration;

namespace HPBarheim.Config
{
    /// <summary>
    /// Per entry metadata read by BepInEx.ConfigurationManager, which looks these members up
    /// by name.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Higher numbers are shown on the top of the list.
        /// </summary>
        public int? Order;
        /// <summary>
        /// Marks the setting as advanced.
        /// </summary>
        public bool? IsAdvanced;
        /// <summary>
        /// Custom setting editor (OnGUI code that runs for the setting).
        /// </summary>
        public Action<ConfigEntryBase> CustomDrawer;
        /// <summary>
        /// Hides the setting's name label.
        /// </summary>
        public bool? HideSettingName;
        /// <summary>
        /// Hides the reset to default button.
        /// </summary>
        public bool? HideDefaultButton;
        /// <summary>
        /// When this is set to true, the setting is never shown.
        /// </summary>
        public bool Hidden;
        /// <summary>
        /// Show this setting only while the predicate holds, CM hides it otherwise.
        /// </summary>
        public Func<bool> VisibleIf;

        /// <summary>
        /// Whether to show this setting in CM. Hidden entries never show; otherwise VisibleIf
        /// decides, and a predicate that throws counts as visible.
        /// </summary>
        public bool? Browsable
        {
            get
            {
                if (this.Hidden) return false;
                // Null leaves visibility to ConfigurationManager's default.
                if (this.VisibleIf == null) return null;
                try
                {
                    return this.VisibleIf();
                }
                catch
                {
                    // A failing predicate shows the setting rather than hiding it.
                    return true;
                }
            }
            // Only an explicit false hides the setting. True or null clears Hidden, so VisibleIf
            // decides again.
            set => this.Hidden = (value.GetValueOrDefault() == false && value.HasValue);
        }
    }
}
