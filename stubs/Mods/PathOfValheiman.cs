// Stands in for the Path of Valheiman mod: the parts HP Barheim reaches. It answers from the
// creature's ZDO, which a scenario sets with `zdo ID KEY VALUE`:
//   pov_fire, pov_poison, pov_bleeding, pov_frost, pov_lightning  gauge build-up (0..GaugeMax)
//   pov_impale     impale stacks (0..ImpaleLimit)
//   pov_corrosion  share of the armour gone (0..1)
//   pov_modifiers  the modifier names, comma separated (Armored,Swift)
// Its damage numbers go through DamageText with the type TypeOf gives, past the game's TextType:
// TypeBase + kind (0 Normal, 1 Weak, 2 Resistant, 3 Heal, 4 Blocked, 5 TooHard) + element * 8
// (0 physical, 1 fire, 2 frost, 3 lightning, 4 poison, 5 spirit, 6 bleed) + 128 when critical;
// so `text ID 1136 50` is a critical fire hit of 50.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace PathOfValheiman
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public class PathOfValheimanPlugin : BaseUnityPlugin { }

    public static class DamageNumbers
    {
        public const int TypeBase = 1000;
        public static int TypeOf(int kind, int element, bool crit) => TypeBase + kind + element * 8 + (crit ? 128 : 0);
    }

    public static class Ailments
    {
        public static float GaugeMax = 100f;
        public static int ImpaleLimit = 10;

        public static float Buildup(Character c, string gauge) => Zdo(c)?.GetFloat("pov_" + gauge.ToLowerInvariant()) ?? 0f;
        public static int ImpaleStacks(Character c) => Zdo(c)?.GetInt("pov_impale") ?? 0;
        public static float ArmorBroken(Character c) => Zdo(c)?.GetFloat("pov_corrosion") ?? 0f;

        internal static ZDO Zdo(Character c)
        {
            ZNetView v = c.GetComponent<ZNetView>();
            return v != null && v.IsValid() ? v.GetZDO() : null;
        }
    }

    public static class Modifiers
    {
        private static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();

        public static List<string> Get(Character c)
        {
            var list = new List<string>();
            foreach (string s in (Ailments.Zdo(c)?.GetString("pov_modifiers") ?? "").Split(','))
                if (s.Trim().Length > 0) list.Add(s.Trim());
            return list;
        }

        // Its own picture, one per name, made once (again after the engine's objects were reset).
        public static Sprite Icon(string name)
        {
            if (_icons.TryGetValue(name, out Sprite s) && s != null) return s;
            s = Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            s.name = "PathOfValheiman." + name;
            return _icons[name] = s;
        }
    }
}
