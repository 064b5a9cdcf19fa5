using BepInEx.Configuration;
using UnityEngine;

namespace HPBarheim.Config
{
    /// <summary>
    ///     The Configuration Manager's drawers of EnemyHudLayout and BossBarLayout: a panel to load a
    ///     layout and to save the current settings as an own one.
    /// </summary>
    internal static class LayoutPanel
    {
        // IMGUI keeps no state: the typed names and the last message of each panel live here.
        private static readonly string[] Names = { "", "" };
        private static readonly string[] Messages = new string[2];

        public static void DrawEnemy(ConfigEntryBase entry) => Draw(false);

        public static void DrawBoss(ConfigEntryBase entry) => Draw(true);

        private static void Draw(bool boss)
        {
            int i = boss ? 1 : 0;
            string what = boss ? "boss bar" : "enemy HUD";
            GUILayout.Label("Layout of the " + what + ": " + LayoutManager.Applied(boss).Value);
            GUILayout.BeginHorizontal();
            foreach (string name in LayoutManager.Names(boss))
                if (GUILayout.Button("Load " + name))
                    Messages[i] = LayoutManager.Load(boss, name)
                        ? "Loaded \"" + name + "\"."
                        : "\"" + name + "\" could not be loaded.";
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Save as:");
            Names[i] = GUILayout.TextField(Names[i]);
            if (GUILayout.Button("Save " + what + " layout") && LayoutManager.Save(boss, Names[i], out Messages[i]))
                Names[i] = "";
            GUILayout.EndHorizontal();
            if (Messages[i] != null)
                GUILayout.Label(Messages[i]);
        }
    }
}
