// Stands in for Creature Level & Loot Control: its API (a creature's effect and infusion, a boss's
// affix and twin), its name translation, the two display settings HP Barheim follows and its star
// patch on EnemyHud.ShowHud. Reads the creature's ZDO: "CLLC_Effect" (CreatureExtraEffect),
// "CLLC_Infusion" (CreatureInfusion), "CLLC_Affix" (BossAffix), each a name or number.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace CreatureLevelControl
{
    public enum CreatureExtraEffect { None, Aggressive, Quick, Regenerating, Curious, Splitting, Armored }
    public enum CreatureInfusion { None, Lightning, Fire, Frost, Poison, Chaos, Spirit }
    public enum BossAffix { None, Reflective, Shielded, Mending, Summoner, Elementalist, Enraged, Twin, Sturdy, Godlike }
    public enum EffectIndicator { Color, Text, Both }
    public enum Toggle { Off, On }

    [BepInPlugin("org.bepinex.plugins.creaturelevelcontrol", "Creature Level & Loot Control", "4.6.0")]
    public class CreatureLevelControl : BaseUnityPlugin
    {
        public static ConfigEntry<EffectIndicator> visualExtraEffectIndicator;
        public static ConfigEntry<Toggle> creatureInfusionName;
        private static ManualLogSource _log;
        private Harmony _harmony;

        private void Awake()
        {
            _log = Logger;
            visualExtraEffectIndicator = Config.Bind("Creatures", "Extra effect indicator", EffectIndicator.Color, "How a creature's extra effect shows.");
            creatureInfusionName = Config.Bind("Creatures", "Infusion in name", Toggle.On, "Writes a creature's infusion in its name.");
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.Patch(AccessTools.Method(typeof(EnemyHud), "ShowHud"), postfix: new HarmonyMethod(typeof(ShowStar), nameof(ShowStar.Postfix)));
        }

        private void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);

        public static class ShowStar
        {
            // The mod colours the stars on the creature's own game bar here, taking the bar from the
            // table without checking it is there: for a creature the game showed no bar, an error.
            public static void Postfix(Character __0, Dictionary<Character, EnemyHud.HudData> ___m_huds)
            {
                if (!___m_huds.ContainsKey(__0)) _log.LogError("ShowStar: KeyNotFoundException: " + __0.m_name + " has no enemy bar");
            }
        }
    }

    public static class API
    {
        public static CreatureExtraEffect GetExtraEffectCreature(Character c) => Read<CreatureExtraEffect>(c, "CLLC_Effect");
        public static CreatureInfusion GetInfusionCreature(Character c) => Read<CreatureInfusion>(c, "CLLC_Infusion");
        public static BossAffix GetAffixBoss(Character c) => Read<BossAffix>(c, "CLLC_Affix");

        // A Twin boss's partner: the other one of the same name with the Twin affix.
        public static Character GetTwinBoss(Character c) =>
            Character.GetAllCharacters().FirstOrDefault(o => o != c && o.m_name == c.m_name && GetAffixBoss(o) == BossAffix.Twin);

        private static T Read<T>(Character c, string key) where T : struct =>
            Enum.TryParse(c.GetComponent<ZNetView>().GetZDO().GetString(key), out T v) ? v : default;
    }

    public static class LocalizationWrapper
    {
        public static string getCreatureTranslation(string prefab, string name, BossAffix? affix, CreatureExtraEffect? effect, CreatureInfusion? infusion) =>
            string.Join(" ", new object[] { affix, effect, infusion, name }.Where(o => o != null));
    }
}
