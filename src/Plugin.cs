/*
 * Registers the mod with BepInEx; the soft dependencies only affect load order when those mods are
 * present. Awake reads the config first, then applies the Harmony patches. It then runs the
 * compatibility detection and probes, and last adds the three manager components to the plugin's
 * GameObject. OnDestroy removes only the patches made under this plugin's Harmony id.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using HPBarheim.Util;
using HPBarheim.Hud;
using HPBarheim.Patches;
using HPBarheim.Config;
using HPBarheim.Compat;

namespace HPBarheim
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("ZenDragon.ZenTargeting", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.creaturelevelcontrol", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "LansaNor.HPBarheim";
        public const string PluginName = "HP Barheim";
        public const string PluginVersion = "1.5.0";

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        private Harmony _harmony;

        void Awake()
        {
            // Log is assigned before anything else because every later step may log through
            // Plugin.Log.
            Instance = this;
            Log = Logger;

            // Config is initialised before the patches, since their Apply methods and prefixes
            // read HPConfig values.
            HPConfig.Init(Config);

            _harmony = new Harmony(PluginGuid);
            VanillaHudPatch.Apply(_harmony);
            DamageTextHook.Apply(_harmony);

            // Listing DamageText uses reflection; a failure is only logged, and loading continues.
            if (HPConfig.DebugLogging.Value)
            {
                try { Log.LogInfo("DamageText:\n" + DamageTextHook.Describe()); }
                catch (Exception e) { Log.LogWarning("Could not list DamageText methods: " + e.Message); }
            }

            CompatNotice.Run();

            // Detection and probes run before AddComponent, so their flags are already set when
            // each manager's Awake runs.
            PathOfValheimanSupport.Detect();
            CreatureLevelControlSupport.Init(_harmony);
            StarLevelSystemSupport.Init();
            DamageIconSprite.Preload();
            StaggerProbe.Init();
            AwarenessProbe.Init();
            DamageModifierProbe.Init();

            gameObject.AddComponent<HudManager>();
            gameObject.AddComponent<DamageNumberManager>();
            gameObject.AddComponent<BossBarManager>();

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        }
    }
}
