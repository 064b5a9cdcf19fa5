// Stands in for Star Level System: its API (a creature's damage multipliers and modifiers), the
// in-game words of its modifiers, and its patch that writes those words in front of a creature's
// name. Reads the creature's ZDO: "SLS_Modifiers" (modifier names split by commas, e.g. "Fire,Fast")
// and "SLS_Damage" (multipliers by damage type, e.g. "Fire=0.5,Frost=2").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using StarLevelSystem.modules;
using StarLevelSystem.modules.UI;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "0.9.0")]
    public class StarLevelSystem : BaseUnityPlugin
    {
        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.Patch(AccessTools.Method(typeof(Character), "GetHoverName"), postfix: new HarmonyMethod(typeof(StarLevelSystem), nameof(NamePostfix)));
        }

        private void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);

        private static void NamePostfix(Character __instance, ref string __result)
        {
            __result = string.Join(" ", APIReciever.GetAllModifiersForCreature(__instance).Keys.Select(QuickConfigureTool.ModifierInGameName).Append(__result));
        }
    }
}

namespace StarLevelSystem.modules
{
    public static class APIReciever
    {
        // The order of the damage types in the multiplier table.
        private static readonly string[] Types = { "Blunt", "Slash", "Pierce", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Chop", "Pickaxe" };

        public static Dictionary<int, float> GetAllDamageRecievedModifiers(Character c)
        {
            var d = new Dictionary<int, float>();
            foreach (string part in Zdo(c, "SLS_Damage"))
            {
                string[] kv = part.Split('=');
                int i = Array.IndexOf(Types, kv[0].Trim());
                if (i >= 0 && kv.Length == 2) d[i] = float.Parse(kv[1], CultureInfo.InvariantCulture);
            }
            return d;
        }

        public static Dictionary<string, float> GetAllModifiersForCreature(Character c)
        {
            var d = new Dictionary<string, float>();
            foreach (string m in Zdo(c, "SLS_Modifiers")) d[m.Trim()] = 1f;
            return d;
        }

        private static string[] Zdo(Character c, string key) =>
            c.GetComponent<ZNetView>().GetZDO().GetString(key).Split(',', StringSplitOptions.RemoveEmptyEntries);
    }
}

namespace StarLevelSystem.modules.UI
{
    public static class QuickConfigureTool
    {
        public static string ModifierInGameName(string id) =>
            id switch { "Fire" => "Burning", "Poison" => "Poisonous", "ResistFire" => "Fire Resistant", _ => id };
    }
}
