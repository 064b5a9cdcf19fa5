/*
 * Reads another plugin's per-character modifiers through reflection and turns them into bar names,
 * icons, colors and damage modifiers. Init must run first: it finds the plugin by PluginGuid, adds
 * a Harmony prefix to its ShowStar.Postfix, and stores API methods, enum types, a name translation
 * and two config entries in static fields, with _ok telling whether the three core getters
 * resolved. For and TwinOf then hand out a CllcInfo cached per Character, which Refresh re-reads
 * at most every ReadInterval seconds.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using HPBarheim.Config;
using UnityEngine;

namespace HPBarheim.Compat
{
    /// <summary>Values last read from Creature Level & Loot Control for one character.</summary>
    internal sealed class CllcInfo
    {
        /// <summary>
        /// Effect, Infusion, Affix and Twin hold the last values read, and only Refresh sets them.
        /// </summary>
        public CllcEffect Effect;
        public CllcInfusion Infusion;
        public CllcAffix Affix;
        public Character Twin;
        /// <summary>
        /// Time.time at or after which Refresh reads again; every read attempt moves it forward by
        /// ReadInterval.
        /// </summary>
        public float NextRead;
        /// <summary>
        /// Incremented each time Refresh stores changed values, so a caller holding an older number
        /// knows the values changed.
        /// </summary>
        public int Version;
        public string NameKey;
        public string Name;
    }

    /// <summary>
    ///     Support for Creature Level & Loot Control: reads its effects, infusions and boss affixes
    ///     through its API, and lets its ShowStar.Postfix run only for characters that still have a
    ///     vanilla enemy bar.
    /// </summary>
    internal static class CreatureLevelControlSupport
    {
        public const string PluginGuid = "org.bepinex.plugins.creaturelevelcontrol";
        private const float ReadInterval = 2f;

        /// <summary>
        /// _installed means the plugin instance exists; _ok means the three core API getters were
        /// found. Each Init resets both.
        /// </summary>
        private static bool _installed;
        private static bool _ok;
        private static MethodInfo _getEffect;
        private static MethodInfo _getInfusion;
        private static MethodInfo _getAffix;
        private static MethodInfo _getTwin;
        private static MethodInfo _translate;
        private static Type _tEffect, _tInfusion, _tAffix;
        /// <summary>
        /// Held as ConfigEntryBase so the other plugin's value types need not be known; values are
        /// read through BoxedValue.
        /// </summary>
        private static ConfigEntryBase _cfgIndicator;
        private static ConfigEntryBase _cfgInfusionName;
        /// <summary>
        /// Reused for every reflected call and cleared right after, so no Character stays
        /// referenced from static memory.
        /// </summary>
        private static readonly object[] _arg1 = new object[1];
        private static readonly object[] _arg5 = new object[5];
        /// <summary>
        /// Entries vanish when their Character object is collected, so no cleanup is needed.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, CllcInfo> _infos = new ConditionalWeakTable<Character, CllcInfo>();

        public static bool Installed => _installed;

        public static bool Active => _ok && HPConfig.CreatureLevelControlSupport.Value;

        public static bool IconsOn => Active && HPConfig.CllcModifierIcons.Value;

        public static void Init(Harmony harmony)
        {
            // The mod counts as installed only when its plugin instance exists, not merely when it
            // is listed. A start without it forgets what an earlier start found.
            _ok = false;
            _installed = Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info)
                         && info?.Instance != null;
            if (!_installed)
            {
                return;
            }

            var asm = info.Instance.GetType().Assembly;

            try
            {
                var showStar = asm.GetType("CreatureLevelControl.CreatureLevelControl+ShowStar");
                var post = showStar != null ? AccessTools.Method(showStar, "Postfix") : null;
                if (post != null)
                {
                    // A Harmony prefix that returns false skips the patched method, so the postfix
                    // does nothing for the characters the prefix rejects.
                    harmony.Patch(post,
                        prefix: new HarmonyMethod(typeof(CreatureLevelControlSupport),
                            nameof(SkipWithoutVanillaHud)));
                    Plugin.Log.LogInfo(
                        "Creature Level & Loot Control detected: its star patch now skips the enemy bars HP Barheim hides.");
                }
                else
                {
                    Plugin.Log.LogWarning(
                        "Creature Level & Loot Control: its star patch was not found (a newer version?). If the log fills with errors, turn off HideVanillaEnemyHud.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Creature Level & Loot Control: could not patch its star display: {e.Message}");
            }

            try
            {
                var api = asm.GetType("CreatureLevelControl.API");
                _tEffect = asm.GetType("CreatureLevelControl.CreatureExtraEffect");
                _tInfusion = asm.GetType("CreatureLevelControl.CreatureInfusion");
                _tAffix = asm.GetType("CreatureLevelControl.BossAffix");
                var cllcType = asm.GetType("CreatureLevelControl.CreatureLevelControl");
                var wrapper = asm.GetType("CreatureLevelControl.LocalizationWrapper");

                // Each getter must take exactly one Character; a missing method leaves the field
                // null.
                _getEffect = api != null ? AccessTools.Method(api, "GetExtraEffectCreature", new[] { typeof(Character) }) : null;
                _getInfusion = api != null ? AccessTools.Method(api, "GetInfusionCreature", new[] { typeof(Character) }) : null;
                _getAffix = api != null ? AccessTools.Method(api, "GetAffixBoss", new[] { typeof(Character) }) : null;
                _getTwin = api != null ? AccessTools.Method(api, "GetTwinBoss", new[] { typeof(Character) }) : null;

                // The translation's last three parameters are nullable forms of the other plugin's
                // enums, so the signature can only be built once all three types exist.
                if (wrapper != null && _tEffect != null && _tInfusion != null && _tAffix != null)
                {
                    _translate = AccessTools.Method(wrapper, "getCreatureTranslation",
                        new[]
                        {
                            typeof(string), typeof(string),
                            typeof(Nullable<>).MakeGenericType(_tAffix), typeof(Nullable<>).MakeGenericType(_tEffect),
                            typeof(Nullable<>).MakeGenericType(_tInfusion)
                        });
                }

                if (cllcType != null)
                {
                    // Both are static fields, hence GetValue(null); a missing field leaves the
                    // entry null and the display properties fall back.
                    _cfgIndicator = AccessTools.Field(cllcType, "visualExtraEffectIndicator")?.GetValue(null) as ConfigEntryBase;
                    _cfgInfusionName = AccessTools.Field(cllcType, "creatureInfusionName")?.GetValue(null) as ConfigEntryBase;
                }

                // Only the three getters decide _ok; without the twin getter Twin stays null, and
                // without the translation Translate uses its own wording.
                _ok = _getEffect != null && _getInfusion != null && _getAffix != null;
                if (_ok)
                {
                    Plugin.Log.LogInfo(
                        "Creature Level & Loot Control: effects, infusions and boss affixes are " +
                        (HPConfig.CreatureLevelControlSupport.Value
                            ? "shown on HP Barheim's bars."
                            : "not shown (CreatureLevelControlSupport is off)."));
                }
                else
                {
                    Plugin.Log.LogWarning(
                        "Creature Level & Loot Control: its API was not found; effects, infusions and affixes are not shown.");
                }
            }
            catch (Exception e)
            {
                _ok = false;
                Plugin.Log.LogWarning(
                    $"Creature Level & Loot Control: could not read its API ({e.Message}); effects, infusions and affixes are not shown.");
            }
        }

        /// <summary>
        /// Harmony passes the postfix's first two arguments by position. The postfix may run unless
        /// the second argument is a dictionary lacking the character as key; a null character, a
        /// non-dictionary argument or any exception also lets it run.
        /// </summary>
        private static bool SkipWithoutVanillaHud(Character __0, object __1)
        {
            try
            {
                return !(__1 is System.Collections.IDictionary levelEffects)
                       || __0 == null
                       || levelEffects.Contains(__0);
            }
            catch
            {
                return true;
            }
        }

        public static CllcInfo For(Character c)
        {
            // Creates the entry on first use and reads at once whatever NextRead says, so the
            // returned values are current.
            var info = _infos.GetValue(c, _ => new CllcInfo());
            Refresh(info, c, true);
            return info;
        }

        /// <summary>Returns true when the mod's values changed.</summary>
        public static bool Refresh(CllcInfo info, Character c, bool now = false)
        {
            // Example: a read at t = 10 sets NextRead to 12; a call at 11 returns false unread,
            // one at 12 reads. NextRead moves even for a null character or missing API, and _ok is
            // checked rather than Active, so values are read while the setting is off.
            var t = Time.time;
            if (!now && t < info.NextRead)
            {
                return false;
            }

            info.NextRead = t + ReadInterval;
            if (c == null || !_ok)
            {
                return false;
            }

            try
            {
                // Bosses never get an effect or infusion and non-bosses never get an affix, so
                // only the matching getters are called.
                var boss = c.IsBoss();
                var effect = boss ? CllcEffect.None : (CllcEffect)Read(_getEffect, c);
                var infusion = boss ? CllcInfusion.None : (CllcInfusion)Read(_getInfusion, c);
                var affix = boss ? (CllcAffix)Read(_getAffix, c) : CllcAffix.None;
                Character twin = null;
                if (affix == CllcAffix.Twin && _getTwin != null)
                {
                    _arg1[0] = c;
                    twin = _getTwin.Invoke(null, _arg1) as Character;
                    _arg1[0] = null;
                }

                if (effect == info.Effect && infusion == info.Infusion && affix == info.Affix && twin == info.Twin)
                {
                    return false;
                }

                info.Effect = effect;
                info.Infusion = infusion;
                info.Affix = affix;
                info.Twin = twin;
                info.Version++;
                return true;
            }
            catch (Exception ex)
            {
                // Failures count as no change and are logged only with DebugLogging on; NextRead
                // has already moved, so the next try waits an interval.
                if (HPConfig.DebugLogging.Value)
                {
                    Plugin.Log.LogWarning($"Creature Level & Loot Control: read failed: {ex.Message}");
                }

                return false;
            }
        }

        /// <summary>
        /// Convert.ToInt32 turns the boxed enum result into a number that callers cast to the local
        /// enums, so the local enums' numeric values must match the other plugin's.
        /// </summary>
        private static int Read(MethodInfo m, Character c)
        {
            _arg1[0] = c;
            try
            {
                return Convert.ToInt32(m.Invoke(null, _arg1));
            }
            finally
            {
                _arg1[0] = null;
            }
        }

        /// <summary>
        /// Unlike For, this returns null while the support is off and honours the read interval, so
        /// the twin may be up to ReadInterval seconds old; a new entry's NextRead of -1 lets its
        /// first Refresh read at once.
        /// </summary>
        public static Character TwinOf(Character c)
        {
            if (!Active || c == null)
            {
                return null;
            }

            var info = _infos.GetValue(c, _ => new CllcInfo { NextRead = -1f });
            Refresh(info, c);
            return info.Twin;
        }

        public static bool EffectAsColor
        {
            get
            {
                // LikeCLLC follows the other plugin's indicator: 0 or 2 mean color, while
                // EffectAsText uses 1 or 2, so 2 turns both on and an unreadable setting, read as
                // 0, means color only.
                switch (HPConfig.CllcEffectMode.Value)
                {
                    case CllcEffectDisplay.Color: return true;
                    case CllcEffectDisplay.LikeCLLC:
                    {
                        var v = CllcIndicator();
                        return v == 0 || v == 2;
                    }
                    case CllcEffectDisplay.Both: return true;
                    default: return false;
                }
            }
        }

        public static bool EffectAsText
        {
            get
            {
                // In the follow mode a missing indicator reads as 0, which leaves text off.
                switch (HPConfig.CllcEffectMode.Value)
                {
                    case CllcEffectDisplay.Text: return true;
                    case CllcEffectDisplay.LikeCLLC:
                    {
                        var v = CllcIndicator();
                        return v == 1 || v == 2;
                    }
                    case CllcEffectDisplay.Both: return true;
                    default: return false;
                }
            }
        }

        public static bool InfusionInName
        {
            get
            {
                // Show and Hide are fixed; any other mode follows the other plugin's setting,
                // treating a missing entry or a read error as on and otherwise requiring its text
                // to be exactly On.
                switch (HPConfig.CllcInfusionInName.Value)
                {
                    case CllcShow.Show: return true;
                    case CllcShow.Hide: return false;
                    default:
                        try
                        {
                            return _cfgInfusionName == null || _cfgInfusionName.BoxedValue.ToString() == "On";
                        }
                        catch
                        {
                            return true;
                        }
                }
            }
        }

        private static int CllcIndicator()
        {
            try
            {
                // Convert.ToInt32 accepts a boxed enum or number; no entry or a failed conversion
                // gives 0.
                return _cfgIndicator != null ? Convert.ToInt32(_cfgIndicator.BoxedValue) : 0;
            }
            catch
            {
                return 0;
            }
        }

        public static Color StarColor(CllcEffect e, Color normal)
        {
            switch (e)
            {
                case CllcEffect.Aggressive: return HPConfig.CllcAggressiveColor.Value;
                case CllcEffect.Quick: return HPConfig.CllcQuickColor.Value;
                case CllcEffect.Regenerating: return HPConfig.CllcRegeneratingColor.Value;
                case CllcEffect.Curious: return HPConfig.CllcCuriousColor.Value;
                case CllcEffect.Splitting: return HPConfig.CllcSplittingColor.Value;
                case CllcEffect.Armored: return HPConfig.CllcArmoredColor.Value;
                default: return normal;
            }
        }

        public static string DisplayName(CllcInfo info, string prefab, string name, bool boss)
        {
            // Parts are chosen by role: effect and infusion only for non-bosses, the affix only
            // for bosses, each behind its own setting. With nothing chosen the plain name comes
            // back and the cache is untouched.
            var effect = !boss && EffectAsText ? info.Effect : CllcEffect.None;
            var infusion = !boss && InfusionInName ? info.Infusion : CllcInfusion.None;
            var affix = boss && HPConfig.CllcAffixInBossName.Value ? info.Affix : CllcAffix.None;
            if (effect == CllcEffect.None && infusion == CllcInfusion.None && affix == CllcAffix.None)
            {
                return name;
            }

            // The key holds every input to Translate, so the reflected call runs only when one of
            // them changes; each character caches one name.
            var key = prefab + "|" + name + "|" + (int)effect + "|" + (int)infusion + "|" + (int)affix;
            if (key == info.NameKey)
            {
                return info.Name;
            }

            info.NameKey = key;
            info.Name = Translate(prefab, name, effect, infusion, affix);
            return info.Name;
        }

        private static string Translate(
            string prefab, string name, CllcEffect effect, CllcInfusion infusion, CllcAffix affix)
        {
            // Absent parts are passed as null for the nullable parameters; present parts are
            // converted to the other plugin's enum types by number. A null or empty result falls
            // through to the built-in wording.
            if (_translate != null)
            {
                try
                {
                    _arg5[0] = prefab ?? "";
                    _arg5[1] = name ?? "";
                    _arg5[2] = affix != CllcAffix.None ? Enum.ToObject(_tAffix, (int)affix) : null;
                    _arg5[3] = effect != CllcEffect.None ? Enum.ToObject(_tEffect, (int)effect) : null;
                    _arg5[4] = infusion != CllcInfusion.None ? Enum.ToObject(_tInfusion, (int)infusion) : null;
                    var t = _translate.Invoke(null, _arg5) as string;
                    if (!string.IsNullOrEmpty(t))
                    {
                        return t;
                    }
                }
                catch (Exception ex)
                {
                    if (HPConfig.DebugLogging.Value)
                    {
                        Plugin.Log.LogWarning($"Creature Level & Loot Control: name translation failed: {ex.Message}");
                    }
                }
                finally
                {
                    for (var i = 0; i < _arg5.Length; i++)
                    {
                        _arg5[i] = null;
                    }
                }
            }

            // Prefixes are added inside out, so the affix ends leftmost: name Wolf with infusion
            // Fire and effect Quick gives Quick Fire-Infused Wolf. Enum names are used as written,
            // untranslated.
            var result = name ?? "";
            if (infusion != CllcInfusion.None)
            {
                result = infusion + "-Infused " + result;
            }

            if (effect != CllcEffect.None)
            {
                result = effect + " " + result;
            }

            if (affix != CllcAffix.None)
            {
                result = affix + " " + result;
            }

            return result;
        }

        /// <summary>
        /// Appends the effect, infusion and affix icons to buf from start while they fit and
        /// returns the next index; total counts every icon, also those that did not fit ("+N").
        /// </summary>
        public static int Sprites(CllcEffect effect, CllcInfusion infusion, CllcAffix affix, Sprite[] buf, int start, ref int total)
        {
            // Order is effect, infusion, affix; a null sprite is neither stored nor counted. With
            // buf.Length 4, start 3 and two sprites, one is stored, 4 is returned and total grows
            // by 2.
            foreach (var s in new[] { Hud.ModifierIconSprite.Cllc(effect), Hud.ModifierIconSprite.Cllc(infusion), Hud.ModifierIconSprite.Cllc(affix) })
            {
                if (s == null) continue;
                total++;
                if (start < buf.Length) buf[start++] = s;
            }
            return start;
        }

        public static string PreviewName(CllcInfo info, string name, bool boss)
        {
            // The name also stands in for the prefab, so both the cache key and the translation
            // receive it twice.
            return DisplayName(info, name, name, boss);
        }

        /// <summary>Adds CLLC's infusion resistances on top.</summary>
        public static void ApplyInfusion(ref HitData.DamageModifiers m, CllcInfusion infusion)
        {
            // Each elemental infusion resists its own element and weakens one other; poison
            // infusion makes poison immune outright. None and any other value leave m unchanged.
            switch (infusion)
            {
                case CllcInfusion.Fire:
                    Resist(ref m.m_fire);
                    Weak(ref m.m_frost);
                    break;
                case CllcInfusion.Frost:
                    Resist(ref m.m_frost);
                    Weak(ref m.m_fire);
                    break;
                case CllcInfusion.Lightning:
                    Resist(ref m.m_lightning);
                    Weak(ref m.m_spirit);
                    break;
                case CllcInfusion.Spirit:
                    Resist(ref m.m_spirit);
                    Weak(ref m.m_lightning);
                    break;
                case CllcInfusion.Poison:
                    m.m_poison = HitData.DamageModifier.Immune;
                    break;
            }
        }

        /// <summary>Makes a damage type weak unless it is immune or very weak.</summary>
        private static void Weak(ref HitData.DamageModifier d)
        {
            if (d != HitData.DamageModifier.Immune && d != HitData.DamageModifier.VeryWeak)
            {
                d = HitData.DamageModifier.Weak;
            }
        }

        private static void Resist(ref HitData.DamageModifier d)
        {
            // Only weak or normal values become Resistant; values outside this list, such as
            // Immune, are kept.
            if (d == HitData.DamageModifier.Weak
                || d == HitData.DamageModifier.VeryWeak
                || d == HitData.DamageModifier.SlightlyWeak
                || d == HitData.DamageModifier.Normal)
            {
                d = HitData.DamageModifier.Resistant;
            }
        }
    }
}
