using System;
using BepInEx.Configuration;

namespace HPBarheim.Config;

/// <summary>
/// Metadata embedded via `new ConfigDescription(...)` that ConfigurationManager reads at runtime:
/// just enough to draw widgets and hide mod-internal entries in the manager window.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public int? Order;
    public bool? IsAdvanced;
    public Action<ConfigEntryBase>? CustomDrawer;
    public bool? HideSettingName, HideDefaultButton;
    public bool Hidden;
    public Func<bool>? VisibleIf;                 // hides mod-menu rows whose feature is switched off
    public bool? Browsable
    {
        // An explicit hide wins; with no VisibleIf the result is null, so ConfigurationManager
        // uses its default.
        get => Hidden ? false : VisibleIf is null ? null : TryVisible();
        // Setting null or true clears the hidden flag; only false hides the row.
        set => Hidden = value == false;
    }
    /// <summary>
    /// A throwing visibility check shows the row instead of breaking the manager window.
    /// </summary>
    private bool TryVisible() { try { return VisibleIf!(); } catch { return true; } }
}
