// Stands in for BepInEx 5's plugin side: BaseUnityPlugin, the plugin attributes, PluginInfo, Paths
// and the Chainloader, which here loads one plugin type at a time when the host asks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version.TryParse(Version, out System.Version v);
            this.Version = v;
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = Bootstrap.Chainloader.MetadataOf(GetType());
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info)
                ? info
                : new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            // BepInEx passes false here, so a plugin's .cfg first appears on its first Bind. This
            // stub writes the file at once, header only, when it is missing.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        public static void SetGameRoot(string dir)
        {
            GameRootPath = Path.GetFullPath(dir);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        internal static BepInPlugin MetadataOf(Type t) => t.GetCustomAttribute<BepInPlugin>(false)
            ?? throw new InvalidOperationException("Can't create an instance of " + t.FullName +
                                                   " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");

        // As BepInEx does per plugin: the PluginInfo is listed before the component is added (so
        // its Instance is still null during its own Awake), then the instance is filled in.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            PluginInfo info = new PluginInfo { Metadata = MetadataOf(pluginType) };
            Log.LogInfo("Loading [" + info + "]");
            PluginInfos[info.Metadata.GUID] = info;
            // Each plugin gets its own GameObject named after its GUID. BepInEx adds every plugin
            // as a component of one shared manager object.
            info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.GUID).AddComponent(pluginType);
            return info.Instance;
        }

        public static void Reset() => PluginInfos.Clear();
    }
}
