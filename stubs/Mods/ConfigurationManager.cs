// Stands in for the Configuration Manager plugin (BepInEx.ConfigurationManager): its settings
// window, drawn once when asked. As that window does, it lists every loaded plugin's settings,
// reading the ConfigurationManagerAttributes object among a setting's tags by member name, and runs
// the custom drawers, here under the stand-in IMGUI (StubGui), which prints what is drawn.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "18.4.1")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        private static bool _advanced;

        // The window starts with advanced settings hidden.
        private void Awake() => _advanced = false;

        /// <summary>Draws the window once, clicking the button labelled pressButton.</summary>
        public static string DrawOnce(string pressButton, string typedText)
        {
            StubGui.Begin(pressButton, typedText);
            for (int pass = 0; pass < 3; pass++)
            {
                StubGui.StartPass(pass);
                Draw();
            }
            return StubGui.End();
        }

        private static object Get(object a, string member)
        {
            Type t = a?.GetType();
            return t == null ? null : t.GetField(member)?.GetValue(a) ?? t.GetProperty(member)?.GetValue(a);
        }

        // Sections by name, and in each the settings by Order, highest first. Settings whose
        // Browsable is false are left out, and advanced ones unless that box is ticked.
        private static void Draw()
        {
            _advanced = GUILayout.Toggle(_advanced, "Advanced settings");
            foreach (PluginInfo p in Chainloader.PluginInfos.Values.OrderBy(p => p.Metadata.Name))
            {
                var shown = p.Instance.Config.Select(kv => (d: kv.Key, e: kv.Value,
                        a: kv.Value.Description.Tags.FirstOrDefault(t => t?.GetType().Name == "ConfigurationManagerAttributes")))
                    .Where(x => Get(x.a, "Browsable") as bool? != false &&
                                (_advanced || Get(x.a, "IsAdvanced") as bool? != true))
                    .Select(x => (x.e, x.a, cat: Get(x.a, "Category") as string ?? x.d.Section,
                        name: Get(x.a, "DispName") as string ?? x.d.Key))
                    .OrderBy(x => x.cat, StringComparer.Ordinal)
                    .ThenByDescending(x => Get(x.a, "Order") as int? ?? 0).ThenBy(x => x.name).ToList();
                if (shown.Count == 0)
                    continue;
                GUILayout.Label("== " + p.Metadata.Name + " " + p.Metadata.Version + " ==");
                foreach (var x in shown)
                {
                    StubGui.Scope = x.name;
                    var drawer = Get(x.a, "CustomDrawer") as Action<ConfigEntryBase>;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("[" + x.cat + "]" + (Get(x.a, "HideSettingName") as bool? == true ? ""
                        : " " + x.name + (drawer == null ? " = " + x.e.GetSerializedValue() : "")));
                    if (drawer != null)
                    {
                        GUILayout.EndHorizontal();
                        drawer(x.e);
                        GUILayout.BeginHorizontal();
                    }
                    if (Get(x.a, "HideDefaultButton") as bool? != true && GUILayout.Button("Reset"))
                        x.e.BoxedValue = x.e.DefaultValue;
                    GUILayout.EndHorizontal();
                }
            }
        }
    }
}
