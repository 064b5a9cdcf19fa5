using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HPBarheim.Hud;

/// <summary>Hides the vanilla EnemyHud boss bar.</summary>
/// <remarks>HP Barheim draws its own boss panel, so the vanilla boss hud entries are faded out by
/// driving a CanvasGroup.alpha on each boss entry's gui object.</remarks>
internal static class VanillaBossHud
{
    private static bool _resolved, _ok;
    private static FieldInfo? _fHuds, _fMaxBoss;
    private static FieldInfo? _fGui, _fChar;   // EnemyHud.HudData { GameObject m_gui; Character m_character; }

    /// <summary>
    /// Runs once; after a failure it is not retried, and every caller then falls back or does
    /// nothing.
    /// </summary>
    private static void Resolve()
    {
        _resolved = true;
        try
        {
            _fHuds    = AccessTools.Field(typeof(EnemyHud), "m_huds");
            _fMaxBoss = AccessTools.Field(typeof(EnemyHud), "m_maxShowDistanceBoss");
            var t = AccessTools.Inner(typeof(EnemyHud), "HudData");
            if (t != null) { _fGui = AccessTools.Field(t, "m_gui"); _fChar = AccessTools.Field(t, "m_character"); }
            // The boss distance field is left out of this check, because only the hiding depends
            // on the other three.
            _ok = _fHuds != null && _fGui != null && _fChar != null;
            if (!_ok) Plugin.Log.LogWarning("Boss HUD: could not resolve EnemyHud internals; vanilla boss bar cannot be hidden (HP Barheim's boss HUD still works).");
        }
        catch (Exception e) { _ok = false; Plugin.Log.LogWarning("Boss HUD: " + e.Message); }
    }

    /// <summary>Vanilla's boss hud distance (m_maxShowDistanceBoss, default 128m). Ours tracks
    /// this so both fade out at the same distance.</summary>
    private static float _maxBoss = 128f;

    /// <summary>
    /// Keeps the last good value if the field cannot be read, so a failed read falls back to 128 or
    /// to the earlier value.
    /// </summary>
    public static float VanillaMaxDistance()
    {
        if (!_resolved) Resolve();
        // Values of 1 or below are ignored, which keeps a zero or unset field from shrinking the
        // range to nothing.
        try { if (_fMaxBoss != null && EnemyHud.instance != null && _fMaxBoss.GetValue(EnemyHud.instance) is float f && f > 1f) _maxBoss = f; }
        catch { }
        return _maxBoss;
    }

    public static void Sync(bool hide)
    {
        if (!_resolved) Resolve();
        if (!_ok || EnemyHud.instance == null) return;
        try
        {
            // HudData is reached by reflection, so the dictionary is read untyped and each entry
            // is type-checked.
            if (_fHuds!.GetValue(EnemyHud.instance) is not IDictionary huds || huds.Count == 0) return;
            foreach (DictionaryEntry e in huds)
            {
                if (e.Key is not Character c || c == null || !c.IsBoss()) continue;
                if (_fGui!.GetValue(e.Value) is not GameObject go || go == null) continue;
                var cg = go.GetComponent<CanvasGroup>();
                // A CanvasGroup is added only when hiding; showing never adds a component to an
                // entry that has none.
                if (cg == null) { if (!hide) continue; cg = go.AddComponent<CanvasGroup>(); }
                cg.alpha = hide ? 0f : 1f;
            }
        }
        catch { }
    }
}
