/*
 * Bridges to the Star Level System plugin through reflection: Init finds the plugin and binds its
 * API methods, and the flags it sets gate every other entry point. Apply folds the plugin's
 * per-creature damage multipliers into a creature's DamageModifiers, using a per-character cache
 * that Read refreshes at most every two seconds. ReadModifiers turns the plugin's modifier
 * dictionary into a bit mask over ModifierNames, which Sprites turns into icons and PreviewName
 * into words, while ParseList builds the same mask from text. DisplayName swaps the hover name for
 * the localized base name in some display modes. Repeated read failures switch the affected
 * feature off until Init runs again.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using HPBarheim.Config;
using HPBarheim.Hud;

namespace HPBarheim.Compat
{
    internal static class StarLevelSystemSupport
    {
        public const string PluginGuid = "MidnightsFX.StarLevelSystem";

        /// <summary>
        /// Seconds of game time (Time.time) between two reads of one creature's resistances;
        /// between reads Read hands back the cached values.
        /// </summary>
        private const float ReadInterval = 2f;
        /// <summary>
        /// Number of damage keys read from the plugin, 0 to 9, which Apply maps to blunt through
        /// pickaxe.
        /// </summary>
        private const int Types = 10;

        private static bool _installed;
        /// <summary>
        /// Gates the resistance path (Apply, Read); cleared once a read throws and only set again
        /// by Init.
        /// </summary>
        private static bool _ok;
        private static MethodInfo _getAll;
        private static MethodInfo _getMods;
        private static Func<Character, object> _getModsFast;
        /// <summary>
        /// Gates modifier reading, icons and the clean name; cleared after 25 consecutive failed
        /// reads.
        /// </summary>
        private static bool _modsOk;
        /// <summary>
        /// Counts failures in a row; any successful call resets it to zero.
        /// </summary>
        private static int _modFailures;
        private static MethodInfo _inGameName;
        private static bool _inGameNameTried;
        private static Func<string, string> _localize;
        /// <summary>
        /// Unscaled time before which ResolveLocalize won't search again after a failed lookup.
        /// </summary>
        private static float _nextLocalizeTry;

        /// <summary>
        /// Each name's array position is its bit in the long masks used by ReadModifiers,
        /// ParseList, Sprites and PreviewName, and also fixes the order of icons and words;
        /// reordering or inserting names changes the meaning of every mask. The 30 entries fit
        /// within the 64 bits of a long.
        /// </summary>
        public static readonly string[] ModifierNames =
        {
            "BossSummoner", "SoulEater", "LifeLink", "Splitter", "Lootbags",
            "Fire", "Frost", "Poison", "Lightning", "FireNova", "FrostNova", "PoisonNova", "LightningNova",
            "Evolving", "ResistSlash", "ResistBlunt", "ResistPierce", "ResistFire", "ResistFrost",
            "ResistPoison", "ResistSpirit", "Alert", "Big", "Fast", "StaminaDrain", "EitrDrain",
            "Brutal", "ElementalChaos", "Reflection", "Small"
        };

        /// <summary>
        /// Name to bit index, built from ModifierNames so the two always agree.
        /// </summary>
        private static readonly Dictionary<string, int> _bit = MakeBits();
        /// <summary>
        /// Holds only in-game words that were actually found; Spaced fallbacks are not stored and
        /// are recomputed on every call.
        /// </summary>
        private static readonly Dictionary<string, string> _words = new Dictionary<string, string>();

        private static Dictionary<string, int> MakeBits()
        {
            var d = new Dictionary<string, int>(ModifierNames.Length);
            for (int i = 0; i < ModifierNames.Length; i++) d[ModifierNames[i]] = i;
            return d;
        }

        public static bool Installed { get { return _installed; } }
        private static SlsModifierDisplay Mode { get { return HPConfig.StarLevelSystemModifiers.Value; } }
        /// <summary>
        /// Icons need the modifier API, the support switch, and mode Icons or Both.
        /// </summary>
        public static bool IconsOn { get { return _modsOk && HPConfig.StarLevelSystemSupport.Value && (Mode == SlsModifierDisplay.Icons || Mode == SlsModifierDisplay.Both); } }
        /// <summary>
        /// Modes Icons and None show the localized base name instead of the hover name; Name and
        /// Both keep the hover name.
        /// </summary>
        private static bool BaseNameOn { get { return _modsOk && HPConfig.StarLevelSystemSupport.Value && (Mode == SlsModifierDisplay.Icons || Mode == SlsModifierDisplay.None); } }
        /// <summary>
        /// Needs only the plugin to be present, not a bound API, so previews still work when the
        /// modifier method was not found.
        /// </summary>
        public static bool PreviewOn { get { return _installed && HPConfig.StarLevelSystemSupport.Value; } }
        public static bool PreviewIconsOn { get { return PreviewOn && (Mode == SlsModifierDisplay.Icons || Mode == SlsModifierDisplay.Both); } }
        public static bool Active { get { return _ok && HPConfig.StarLevelSystemSupport.Value; } }

        public static void Init()
        {
            BepInEx.PluginInfo info;
            // A start without the add-on forgets what an earlier start found.
            _ok = _modsOk = false;
            // The plugin counts as installed only when its entry exists and has a live instance,
            // whose assembly is searched below.
            _installed = Chainloader.PluginInfos.TryGetValue(PluginGuid, out info) && info != null && info.Instance != null;
            if (!_installed) return;

            try
            {
                Type api = info.Instance.GetType().Assembly.GetType("StarLevelSystem.modules.APIReciever");
                // Binds the overload taking exactly one Character; null when the type or method is
                // absent, which leaves resistance support off.
                _getAll = api != null ? AccessTools.Method(api, "GetAllDamageRecievedModifiers", new Type[] { typeof(Character) }) : null;
                _ok = _getAll != null;
                if (_ok)
                    Plugin.Log.LogInfo("Star Level System: its resistances and weaknesses are " +
                        (HPConfig.StarLevelSystemSupport.Value ? "added to the weakness icons." : "not shown (StarLevelSystemSupport is off)."));
                else
                    Plugin.Log.LogWarning("Star Level System: its API was not found (a newer version?); its resistances and weaknesses are not shown.");

                _getMods = api != null ? AccessTools.Method(api, "GetAllModifiersForCreature", new Type[] { typeof(Character) }) : null;
                _modsOk = _getMods != null;
                if (_modsOk)
                {
                    // A typed delegate skips the per-call cost of MethodInfo.Invoke; if the
                    // method's signature can't bind to Func<Character, object>, CreateDelegate
                    // throws and ReadModifiers falls back to Invoke.
                    try { _getModsFast = (Func<Character, object>)Delegate.CreateDelegate(typeof(Func<Character, object>), _getMods); }
                    catch (Exception) { _getModsFast = null; }
                    Plugin.Log.LogInfo("Star Level System: creature modifiers are shown as " + HPConfig.StarLevelSystemModifiers.Value +
                        (HPConfig.StarLevelSystemSupport.Value ? "." : " (nothing: StarLevelSystemSupport is off)."));
                }
                else
                    Plugin.Log.LogWarning("Star Level System: its modifier list was not found (a newer version?); its modifiers are left in the name and not drawn as icons.");
            }
            catch (Exception e)
            {
                // Any throw above leaves resistance support off.
                _ok = false;
                Plugin.Log.LogWarning("Star Level System: could not read its API (" + e.Message + "); its resistances and weaknesses are not shown.");
            }
        }

        /// <summary>
        /// Adjusts m in place, and leaves it untouched when support is off, the read fails, or
        /// every multiplier is within 0.001 of 1.
        /// </summary>
        public static void Apply(Character c, ref HitData.DamageModifiers m)
        {
            if (!Active || c == null) return;
            Info info = Read(c);
            if (info == null || !info.Any) return;

            // Mult index i is key i in the plugin's dictionary; this order (blunt, slash, pierce,
            // fire, frost, lightning, poison, spirit, chop, pickaxe) fixes which key feeds which
            // damage type.
            Combine(ref m.m_blunt, info.Mult[0]);
            Combine(ref m.m_slash, info.Mult[1]);
            Combine(ref m.m_pierce, info.Mult[2]);
            Combine(ref m.m_fire, info.Mult[3]);
            Combine(ref m.m_frost, info.Mult[4]);
            Combine(ref m.m_lightning, info.Mult[5]);
            Combine(ref m.m_poison, info.Mult[6]);
            Combine(ref m.m_spirit, info.Mult[7]);
            Combine(ref m.m_chop, info.Mult[8]);
            Combine(ref m.m_pickaxe, info.Mult[9]);
        }

        /// <summary>
        /// One-slot argument array reused by Invoke calls to avoid an allocation per call; it is
        /// cleared after a call so it doesn't hold the character.
        /// </summary>
        private static readonly object[] _arg1 = new object[1];

        /// <summary>
        /// Returns the count of modifier keys and sets mask to the bits of those known by name.
        /// Example: keys Fire, Big and an unknown Custom return 3 with mask
        /// (1&lt;&lt;5)|(1&lt;&lt;22); Custom is counted but has no bit.
        /// </summary>
        public static int ReadModifiers(Character c, out long mask)
        {
            mask = 0;
            if (c == null || !_modsOk) return 0;
            try
            {
                object raw;
                if (_getModsFast != null) raw = _getModsFast(c);
                else { _arg1[0] = c; raw = _getMods.Invoke(null, _arg1); _arg1[0] = null; }
                // Success resets the streak, so only 25 failures in a row switch modifiers off.
                _modFailures = 0;

                var d = raw as IDictionary;
                if (d == null) return 0;
                int n = 0;
                foreach (DictionaryEntry e in d)
                {
                    var key = e.Key as string ?? (e.Key != null ? e.Key.ToString() : null);
                    // Empty keys and the literal None entry add neither to the count nor to the
                    // mask.
                    if (string.IsNullOrEmpty(key) || key == "None") continue;
                    n++;
                    int bit;
                    if (_bit.TryGetValue(key, out bit)) mask |= (1L << bit);
                }
                return n;
            }
            catch (Exception e)
            {
                // Warns once per failure streak; the inner exception is preferred because Invoke
                // wraps the real error in a TargetInvocationException.
                if (++_modFailures == 1)
                    Plugin.Log.LogWarning("Star Level System: reading a creature's modifiers failed (" + (e.InnerException ?? e).Message + ").");
                // Clearing _modsOk turns IconsOn and BaseNameOn off until the next Init.
                if (_modFailures >= 25)
                {
                    _modsOk = false;
                    Plugin.Log.LogWarning("Star Level System: reading modifiers kept failing; modifier icons and the clean name are turned off.");
                }
                return 0;
            }
        }

        /// <summary>
        /// Fills buf in ModifierNames order and stops when buf is full; modifiers without a sprite
        /// are skipped, so the result can be smaller than the number of set bits.
        /// </summary>
        public static int Sprites(long mask, Sprite[] buf)
        {
            int n = 0;
            for (int i = 0; i < ModifierNames.Length && n < buf.Length; i++)
            {
                if ((mask & (1L << i)) == 0) continue;
                Sprite s = ModifierIconSprite.Get(ModifierNames[i]);
                if (s != null) buf[n++] = s;
            }
            return n;
        }

        /// <summary>
        /// Example: "fire, Frost;fire bogus" splits into fire, Frost, fire, bogus; case is ignored,
        /// the repeated fire is counted once and bogus matches nothing, giving 2 with bits 5 and 6.
        /// </summary>
        public static int ParseList(string list, out long mask)
        {
            mask = 0;
            if (string.IsNullOrEmpty(list)) return 0;
            int n = 0;
            foreach (string part in list.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                for (int i = 0; i < ModifierNames.Length; i++)
                {
                    if (!string.Equals(ModifierNames[i], part.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    if ((mask & (1L << i)) == 0) { mask |= (1L << i); n++; }
                    break;
                }
            }
            return n;
        }

        public static string PreviewName(string name, long mask)
        {
            // Words are added only in modes Name and Both with preview on; otherwise the name
            // passes through unchanged.
            if (mask == 0 || !PreviewOn || Mode == SlsModifierDisplay.Icons || Mode == SlsModifierDisplay.None) return name;
            var sb = new StringBuilder();
            for (int i = 0; i < ModifierNames.Length; i++)
                if ((mask & (1L << i)) != 0)
                {
                    // Example: Fire and LightningNova with no in-game words found turn name Troll
                    // into "Fire Lightning Nova Troll".
                    string w = InGameWord(ModifierNames[i]);
                    if (!string.IsNullOrEmpty(w)) sb.Append(w).Append(' ');
                }
            return sb.Append(name).ToString();
        }

        /// <summary>
        /// Asks the plugin's QuickConfigureTool.ModifierInGameName for the word, passing the id as
        /// a string or parsed into the parameter's enum type; an id missing from that enum makes
        /// Enum.Parse throw, and Spaced supplies the word.
        /// </summary>
        private static string InGameWord(string id)
        {
            string w;
            if (_words.TryGetValue(id, out w)) return w;
            w = null;
            try
            {
                if (!_inGameNameTried)
                {
                    _inGameNameTried = true;
                    Type toolType = AccessTools.TypeByName("StarLevelSystem.modules.UI.QuickConfigureTool");
                    _inGameName = toolType != null ? AccessTools.Method(toolType, "ModifierInGameName") : null;
                    // Only a one-parameter method is usable; anything else is dropped so the code
                    // below can rely on parameter 0.
                    if (_inGameName != null && _inGameName.GetParameters().Length != 1) _inGameName = null;
                }
                if (_inGameName != null)
                {
                    Type pt = _inGameName.GetParameters()[0].ParameterType;
                    object arg = pt == typeof(string) ? id
                        : pt.IsEnum ? Enum.Parse(pt, id) : null;
                    if (arg != null) w = _inGameName.Invoke(null, new[] { arg }) as string;
                }
            }
            catch (Exception) { w = null; }
            if (string.IsNullOrEmpty(w)) w = Spaced(id);
            else _words[id] = w;
            return w;
        }

        /// <summary>
        /// Inserts a space before every capital except the first: ResistSlash becomes Resist Slash.
        /// </summary>
        private static string Spaced(string id)
        {
            var sb = new StringBuilder(id.Length + 4);
            for (int i = 0; i < id.Length; i++)
            {
                if (i > 0 && char.IsUpper(id[i])) sb.Append(' ');
                sb.Append(id[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tamed creatures keep their hover name; otherwise the localized m_name is returned,
        /// falling back to hoverName when localization isn't ready, returns an empty string or
        /// throws.
        /// </summary>
        public static string DisplayName(Character c, string hoverName)
        {
            if (!BaseNameOn || c == null) return hoverName;
            try
            {
                if (c.IsTamed()) return hoverName;
                Func<string, string> loc = ResolveLocalize();
                string clean = loc != null ? loc(c.m_name) : null;
                return string.IsNullOrEmpty(clean) ? hoverName : clean;
            }
            catch (Exception) { return hoverName; }
        }

        /// <summary>
        /// A found delegate is kept for good; failed lookups are retried at most every 5 seconds of
        /// unscaled time, and the timer is set before searching so a failure also waits.
        /// </summary>
        private static Func<string, string> ResolveLocalize()
        {
            if (_localize != null) return _localize;
            if (Time.unscaledTime < _nextLocalizeTry) return null;
            _nextLocalizeTry = Time.unscaledTime + 5f;

            Type locType = AccessTools.TypeByName("Localization");
            if (locType == null) return null;
            MethodInfo loc = AccessTools.Method(locType, "Localize", new[] { typeof(string) });
            PropertyInfo inst = AccessTools.Property(locType, "instance");
            // The instance comes from a static property, or from a static field when no property
            // exists.
            FieldInfo instField = inst == null ? AccessTools.Field(locType, "instance") : null;

            object instance = inst != null ? inst.GetValue(null, null)
                : instField != null ? instField.GetValue(null) : null;
            if (loc == null || instance == null) return null;

            // Binding Localize to the instance lets later calls skip reflection; a throw here is
            // caught by DisplayName.
            _localize = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), instance, loc);
            return _localize;
        }

        /// <summary>
        /// Per-character resistances: Mult holds one multiplier per damage key, Any is true when
        /// one differs from 1 by more than 0.001, and NextRead is the Time.time of the next
        /// refresh.
        /// </summary>
        private sealed class Info
        {
            public readonly float[] Mult = new float[Types];
            public bool Any;
            public float NextRead;
        }

        /// <summary>
        /// The weak table keys on the Character without keeping it alive, so an entry goes away
        /// with its creature.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Info> _infos = new ConditionalWeakTable<Character, Info>();

        private static Info Read(Character c)
        {
            Info info = _infos.GetOrCreateValue(c);
            float now = Time.time;
            if (now < info.NextRead) return info;
            // NextRead advances before the call, so until the next refresh every caller gets the
            // same cached values.
            info.NextRead = now + ReadInterval;

            try
            {
                _arg1[0] = c;
                var dict = _getAll.Invoke(null, _arg1) as Dictionary<int, float>;
                _arg1[0] = null;
                info.Any = false;
                for (int i = 0; i < Types; i++)
                {
                    float v;
                    // A missing key, or a result that isn't a Dictionary<int, float>, counts as 1,
                    // meaning no change.
                    info.Mult[i] = (dict != null && dict.TryGetValue(i, out v)) ? v : 1f;
                    if (Mathf.Abs(info.Mult[i] - 1f) > 0.001f) info.Any = true;
                }
                return info;
            }
            catch (Exception e)
            {
                // Turns resistance support off through Active until the next Init.
                _ok = false;
                Plugin.Log.LogWarning("Star Level System: reading a creature's resistances failed (" + (e.InnerException ?? e).Message + "); support turned off.");
                return null;
            }
        }

        /// <summary>
        /// Multiplies the modifier's damage factor by mult, clamped at 0, and snaps the product
        /// back to a modifier; Ignore is left alone. Example: Resistant 0.5 × 1.5 = 0.75 gives
        /// SlightlyResistant, Weak 1.5 × 1.4 = 2.1 gives VeryWeak, and any modifier × 0 gives
        /// Immune.
        /// </summary>
        private static void Combine(ref HitData.DamageModifier d, float mult)
        {
            if (Mathf.Abs(mult - 1f) <= 0.001f) return;
            if (d == HitData.DamageModifier.Ignore) return;

            float v = Factor(d) * Mathf.Max(mult, 0f);

            // Thresholds sit between the factors of Factor: 1.75 between 1.5 and 2, 1.375 between
            // 1.25 and 1.5, 0.625 and 0.375 likewise below 1; 0.99 to 1.01 counts as Normal.
            if (v <= 0.001f) d = HitData.DamageModifier.Immune;
            else if (v >= 1.75f) d = HitData.DamageModifier.VeryWeak;
            else if (v >= 1.375f) d = HitData.DamageModifier.Weak;
            else if (v >   1.01f) d = HitData.DamageModifier.SlightlyWeak;
            else if (v >= 0.99f) d = HitData.DamageModifier.Normal;
            else if (v >= 0.625f) d = HitData.DamageModifier.SlightlyResistant;
            else if (v >= 0.375f) d = HitData.DamageModifier.Resistant;
            else d = HitData.DamageModifier.VeryResistant;
        }

        /// <summary>
        /// Normal, Ignore and any other value give a factor of 1.
        /// </summary>
        private static float Factor(HitData.DamageModifier d)
        {
            switch (d)
            {
                case HitData.DamageModifier.Immune:                return 0f;
                case HitData.DamageModifier.VeryResistant:         return 0.25f;
                case HitData.DamageModifier.Resistant:             return 0.5f;
                case HitData.DamageModifier.SlightlyResistant:     return 0.75f;
                case HitData.DamageModifier.SlightlyWeak:          return 1.25f;
                case HitData.DamageModifier.Weak:                  return 1.5f;
                case HitData.DamageModifier.VeryWeak:              return 2f;
                default:                                           return 1f;
            }
        }
    }
}
