/*
 * Maps modifier and CLLC enum values to icon sprites loaded by key, caching each sprite and
 * remembering keys with no file. The CLLC infusion lookup tries its own icon first and otherwise
 * falls back to damage art. Each sprite it returns is recorded, so SizeFactor can scale infusion
 * icons alone by the configured percentage.
 */
using System.Collections.Generic;
using HPBarheim.Config;
using UnityEngine;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Sprites for the modifier rows of an enemy bar.
    ///
    /// Icons are loaded by key from "PovModifiers", "Modifiers" and "CllcModifiers". A missing
    /// file is remembered and yields no sprite.
    /// </summary>
    internal static class ModifierIconSprite
    {
        private static readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();
        private static readonly HashSet<string> _missing = new HashSet<string>();

        public static Sprite Get(string name) => Load("Modifiers." + name);

        public static Sprite GetPov(string name) => Load("PovModifiers." + name);

        // ---- CLLC: Creatures and Locations Leveling and Conditions ------------------

        /// Effect -> icon.
        public static Sprite Cllc(CllcEffect e)
        {
            // Unlisted effects return null, meaning no icon.
            switch (e)
            {
                case CllcEffect.Aggressive:   return Get("Brutal");
                case CllcEffect.Quick:        return Get("Fast");
                case CllcEffect.Regenerating: return Get("Regenerating");
                case CllcEffect.Curious:      return Get("Alert");
                case CllcEffect.Splitting:    return Get("Splitter");
                case CllcEffect.Armored:      return GetPov("Armored");
                default:                      return null;
            }
        }

        /// Infusion -> icon. Without a file of its own, an infusion falls back to the
        /// matching DamageIconSprite art.
        public static Sprite Cllc(CllcInfusion f)
        {
            Sprite s;
            switch (f)
            {
                case CllcInfusion.Fire:
                    // The ?? falls back to DamageIconSprite art only when no CllcModifiers file
                    // exists for the key.
                    s = CllcIcon("Fire") ?? DamageIconSprite.Get(DamageIconSprite.IconType.Fire);
                    break;
                case CllcInfusion.Frost:
                    s = CllcIcon("Frost") ?? DamageIconSprite.Get(DamageIconSprite.IconType.Frost);
                    break;
                case CllcInfusion.Lightning:
                    s = CllcIcon("Lightning") ?? DamageIconSprite.Get(DamageIconSprite.IconType.Lightning);
                    break;
                case CllcInfusion.Poison:
                    s = CllcIcon("Poison") ?? DamageIconSprite.Get(DamageIconSprite.IconType.Poison);
                    break;
                case CllcInfusion.Spirit:
                    s = CllcIcon("Spirit") ?? DamageIconSprite.Get(DamageIconSprite.IconType.Spirit);
                    break;
                case CllcInfusion.Chaos:
                    // Chaos returns before the bookkeeping below, so its sprite is not recorded as
                    // an infusion sprite and keeps normal size.
                    return Get("ElementalChaos");                          // always its own file
                default:
                    return null;
            }
            // Recording the returned sprite object is what lets SizeFactor recognise infusion
            // icons.
            if (s != null) _infusionSprites.Add(s);
            return s;
        }

        private static readonly HashSet<Sprite> _infusionSprites = new HashSet<Sprite>();

        /// Relative size of a CLLC infusion icon, configured in percent (clamped to 25-200).
        /// Other sprites keep their size.
        public static float SizeFactor(Sprite s)
        {
            // A null config entry also yields 1, so calls before the config exists still work.
            if (s == null || HPConfig.CllcInfusionIconScale == null || !_infusionSprites.Contains(s)) return 1f;
            // For example, 150 becomes 1.5, and 300 is clamped to 200, giving 2.0.
            return Mathf.Clamp(HPConfig.CllcInfusionIconScale.Value, 25f, 200f) / 100f;
        }

        public static Sprite Cllc(CllcAffix a)
        {
            switch (a)
            {
                case CllcAffix.Reflective:   return Get("Reflection");
                case CllcAffix.Shielded:     return Get("Shielded");
                // Mending and the Regenerating effect share the same icon.
                case CllcAffix.Mending:      return Get("Regenerating");
                case CllcAffix.Summoner:     return Get("BossSummoner");
                case CllcAffix.Elementalist: return Get("ElementalChaos");
                case CllcAffix.Enraged:      return Get("Brutal");
                case CllcAffix.Twin:         return Get("LifeLink");
                case CllcAffix.Sturdy:       return Get("Stalward");
                case CllcAffix.Godlike:      return Get("Evolving");
                default:                     return null;
            }
        }

        private static Sprite CllcIcon(string name) => Load("CllcModifiers." + name);

        private static Sprite Load(string key)
        {
            // A cached sprite that was destroyed falls through and is loaded again.
            if (_cache.TryGetValue(key, out Sprite s) && s != null) return s;
            if (_missing.Contains(key)) return null;
            s = DamageIconSprite.LoadPng(key);
            // A missing key is stored, so later lookups return null without another load attempt.
            if (s == null) _missing.Add(key);
            else _cache[key] = s;
            return s;
        }
    }
}
