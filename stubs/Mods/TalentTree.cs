// Stands in for TalentTree: the status effects its talents put on creatures, their icons, and the
// armor of creatures. It keeps on the creature's ZDO "TalentTree_Effects" (effects as Name:seconds
// left split by commas; no seconds = no end), counting the seconds down each frame and dropping
// effects that ran out. Its API reads the ZDO's "TalentTree_Armor" (the share of a hit the creature's
// armor blocks, 0 to 0.45), "TalentTree_ArmorBreak" (the share of that armor debuffs took) and
// "TalentTree_Penetration" (the share the player's armor penetration takes of what is left).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace TalentTree
{
    [BepInPlugin("TalentTree", "TalentTree", "1.0.0")]
    public class TalentTreePlugin : BaseUnityPlugin
    {
        private void Update()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                ZDO z = API.Zdo(c);
                string s = z.GetString("TalentTree_Effects");
                if (s.Length == 0) continue;
                z.Set("TalentTree_Effects", string.Join(",", s.Split(',').Select(Tick).Where(e => e != null)));
            }
        }

        private static string Tick(string e)
        {
            string[] p = e.Split(':');
            if (p.Length < 2) return e;
            float t = float.Parse(p[1], CultureInfo.InvariantCulture) - Time.deltaTime;
            return t > 0f ? p[0] + ":" + t.ToString(CultureInfo.InvariantCulture) : null;
        }
    }

    public static class API
    {
        public static readonly string[] StatusEffects = { "Bleeding", "Slowed", "Weakened", "Marked", "Chilled", "Cursed", "Exposed", "Dazed" };
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        public static Sprite GetStatusIcon(string name)
        {
            if (Icons.TryGetValue(name, out Sprite s) && s != null) return s;
            s = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
            s.name = "TalentTree." + name;
            return Icons[name] = s;
        }

        public static float GetArmor(Character c) => Zdo(c).GetFloat("TalentTree_Armor");
        public static float GetArmorBreak(Character c) => Zdo(c).GetFloat("TalentTree_ArmorBreak");
        public static float GetArmorPenetration(Character c) => Zdo(c).GetFloat("TalentTree_Penetration");
        internal static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();
    }
}
