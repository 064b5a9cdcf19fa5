using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HPBarheim.Compat;
using HPBarheim.Config;
using HarmonyLib;
using UnityEngine;

namespace HPBarheim.Patches
{
    /// <summary>
    /// Hooks the world-space damage/heal number pipeline.
    ///
    /// DamageText's method signatures are not stable between versions, so we
    /// search by shape (a TextType parameter, a Vector3, a string, optional
    /// bool) instead of exact signatures.
    ///
    /// The hook is a prefix. Captured hits are queued in Pending; when vanilla
    /// numbers are to be hidden and the hooked method allows it, the prefix
    /// returns false so the game spawns no text of its own.
    /// </summary>
    internal static class DamageTextHook
    {
        /// <summary>One intercepted damage/heal text call, queued for the damage number view.</summary>
        internal struct Hit
        {
            public Character Target;
            public Vector3 Pos;
            public string TypeName;
            public float Value;
            public bool Staggered;
            public bool Crit;       // PoV crit bit
            public int PovElement;  // PoV element, or -1
            public int PovKind;
            public bool MySelf;     // the call's bool argument
        }

        /// <summary>Hits waiting for the damage number view.</summary>
        public static readonly List<Hit> Pending = new List<Hit>(16);

        public static bool Active { get; private set; }
        public static bool CanHideVanilla { get; private set; }

        /// <summary>
        /// Limits prefix failures to a single warning, since the prefix runs for every damage text.
        /// </summary>
        private static bool _loggedError;

        /// <summary>Cached argument indices once resolved against the live signature.</summary>
        private static int _iType = -1, _iPos = -1, _iText = -1, _iSelf = -1;

        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo m = Find("AddInworldText");
                // Only AddInworldText can be suppressed; the ShowText fallback is capture only.
                CanHideVanilla = m != null;
                if (m == null) m = Find("ShowText");

                if (m == null)
                {
                    Plugin.Log.LogWarning("DamageText hook unavailable (no suitable method). Damage " +
                        "numbers fall back to measuring health changes, and vanilla numbers cannot be hidden.");
                    return;
                }

                harmony.Patch(m,
                    prefix: new HarmonyMethod(typeof(DamageTextHook), nameof(Prefix)) { priority = Priority.Last });

                Active = true;
                Plugin.Log.LogInfo("Damage numbers hooked on DamageText." + m.Name
                    + (CanHideVanilla ? " (vanilla numbers can be hidden)." : " (capture only)."));
            }
            catch (Exception e)
            {
                Active = false;
                CanHideVanilla = false;
                Plugin.Log.LogWarning("DamageText hook failed: " + e.Message);
            }
        }

        /// <summary>
        /// Finds a method on DamageText shaped (TextType, Vector3, string, [bool]).
        /// </summary>
        private static MethodInfo Find(string name)
        {
            foreach (MethodInfo m in typeof(DamageText).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != name) continue;

                int iType = -1, iPos = -1, iText = -1, iSelf = -1;
                ParameterInfo[] ps = m.GetParameters();
                for (int i = 0; i < ps.Length; i++)
                {
                    Type t = ps[i].ParameterType;
                    // The first Vector3, string and bool win; a method without TextType, Vector3
                    // and string is rejected.
                    if (t == typeof(DamageText.TextType)) iType = i;
                    else if (t == typeof(Vector3) && iPos < 0) iPos = i;
                    else if (t == typeof(string) && iText < 0) iText = i;
                    else if (t == typeof(bool) && iSelf < 0) iSelf = i;
                }

                if (iType >= 0 && iPos >= 0 && iText >= 0)
                {
                    _iType = iType; _iPos = iPos; _iText = iText; _iSelf = iSelf;
                    return m;
                }
            }
            return null;
        }

        private static bool Prefix(object[] __args)
        {
            try
            {
                // With damage numbers off the game always draws its own.
                if (!HPConfig.EnableDamageNumbers.Value) return true;

                bool crit; int povElement, povKind;
                // Convert.ToInt32 also reads PathOfValheiman's values, which are not valid
                // TextType members.
                string type = ResolveType(__args[_iType], out crit, out povElement, out povKind);

                if (!IsHandledType(type))
                {
                    if (HPConfig.DebugLogging.Value)
                        Plugin.Log.LogInfo("[damage-text] left to the game/other mod: type="
                            + __args[_iType]?.ToString() + " (" + Convert.ToInt32(__args[_iType]) + ") vanillaText=\"" + (__args[_iText] as string) + "\"");
                    return true; // e.g. text from another mod
                }

                Vector3 pos = (Vector3)__args[_iPos];
                string text = __args[_iText] as string;

                // Without a bool parameter every hit counts as not the caller's own.
                bool mySelf = _iSelf >= 0 && (bool)__args[_iSelf];

                float value = 0f;
                Character target = null;

                // TooHard carries no number and no target; it is kept only within the damage
                // number distance of the local player.
                if (type == "TooHard")
                {
                    if (!HPConfig.EnableTooHardNumbers.Value) return true;

                    Player local = Player.m_localPlayer;
                    float maxD = HPConfig.DamageNumberMaxDistance.Value;
                    if (local == null || (pos - local.transform.position).sqrMagnitude > maxD * maxD) return true;
                }
                else
                {
                    // Leading '+' is trimmed so heal text like "+12" parses as 12; text that does
                    // not parse is left to the game.
                    if (!float.TryParse(text == null ? null : text.TrimStart('+'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;

                    if (type == "Heal" || type == "Blocked")
                    {
                        // Zero or negative heals and blocks are left to the game.
                        if (value <= 0f) return true;
                    }

                    // When the call is not flagged as the caller's own, the local player is
                    // excluded as target.
                    target = FindTarget(pos, !mySelf);
                    if (target == null) return true;
                    if (!ShouldHandle(target, type)) return true;
                }

                var h = new Hit();
                h.Target = target; h.Pos = pos; h.TypeName = type;
                h.Value = value; h.Crit = crit; h.PovElement = povElement; h.PovKind = povKind; h.MySelf = mySelf;
                // Stagger state is read at capture time, since it may have ended by the time the
                // view consumes the hit.
                h.Staggered = target != null && !target.IsPlayer() && target.IsStaggering();

                Pending.Add(h);

                if (HPConfig.DebugLogging.Value)
                    Plugin.Log.LogInfo("[damage-text] type=" + type
                        + " vanillaText=\"" + text + "\""
                        + " mySelf=" + mySelf
                        + (crit ? " crit=True" : "")
                        + (type != __args[_iType].ToString() ? " rawType=" + Convert.ToInt32(__args[_iType]) : "")
                        + " target=" + (h.Target != null
                            ? h.Target.GetHoverName()
                                + (h.Target.IsPlayer() ? " (player)" : "")
                                + " hp=" + h.Target.GetHealth().ToString("0.#") + "/" + h.Target.GetMaxHealth().ToString("0.#")
                            : "(none)"));

                // Returning false suppresses the vanilla TMP.
                return !(CanHideVanilla && HPConfig.HideVanillaDamageNumbers.Value);
            }
            catch (Exception e)
            {
                if (!_loggedError)
                {
                    _loggedError = true;
                    Plugin.Log.LogWarning("DamageText hook error (vanilla numbers left untouched): " + e.Message);
                }
                // Any failure returns true, so the game still shows its own number.
                return true;
            }
        }

        /// <summary>
        /// type arrives either as the vanilla enum, or as PathOfValheiman's larger enum
        /// without it being type checked. Decode such values when in play.
        /// </summary>
        private static string ResolveType(object raw, out bool crit, out int povElement, out int povKind)
        {
            crit = false;
            povElement = -1;
            povKind = 0;

            string mapped;
            if (PathOfValheimanSupport.Active
                && PathOfValheimanSupport.TryDecode(Convert.ToInt32(raw),
                    out mapped, out crit, out povElement, out povKind))
            {
                return mapped;
            }

            // Without PathOfValheiman decoding, the enum name is used as the type string.
            return raw.ToString();
        }

        /// <summary>The text types this hook takes over.</summary>
        private static bool IsHandledType(string t)
        {
            return t == "Normal" || t == "Weak" || t == "Resistant"
                || t == "Heal" || t == "Blocked" || t == "TooHard";
        }

        /// <summary>
        /// Whether the number above c is ours to draw. Healing and blocking need their own
        /// toggles, incoming damage on a player needs Damage Taken, tamed creatures need their
        /// toggle, and everything else must lie within the damage number distance.
        /// </summary>
        private static bool ShouldHandle(Character c, string type)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return false;

            if (type == "Heal" && !HPConfig.EnableHealNumbers.Value) return false;
            if (type == "Blocked" && !HPConfig.EnableBlockedNumbers.Value) return false;

            // Players always get heal and blocked numbers; damage on them needs ShowDamageTaken.
            if (c.IsPlayer())
                return type == "Heal" || type == "Blocked" || HPConfig.ShowDamageTaken.Value;

            if (!HPConfig.ShowForTamed.Value && c.IsTamed()) return false;

            float maxD = HPConfig.DamageNumberMaxDistance.Value;
            // Squared distances skip the square root; equal to the limit still counts.
            return (c.transform.position - local.transform.position).sqrMagnitude <= maxD * maxD;
        }

        /// <summary>
        /// The character whose body axis (pivot to top point) lies closest to the point,
        /// within a radius that grows with the character's height.
        /// </summary>
        private static Character FindTarget(Vector3 point, bool notLocalPlayer)
        {
            Character best = null;
            float bestDist = float.MaxValue;
            List<Character> all = Character.GetAllCharacters();

            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || (notLocalPlayer && c == Player.m_localPlayer)) continue;

                Vector3 @base = c.transform.position;
                Vector3 top = c.GetTopPoint();
                // Height is floored at 0.5 so a flat or inverted top point still gives an axis.
                float height = Mathf.Max(top.y - @base.y, 0.5f);
                // Radius is at least 1.5; a 4-unit tall character gets 4*0.5+1 = 3.
                float radius = Mathf.Max(1.5f, height * 0.5f + 1f);

                float d = DistanceToSegment(point, @base, top);
                // Strict < keeps the first character found when two are equally close.
                if (d <= radius && d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }

            return best;
        }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            // A near-zero axis degenerates to the pivot point instead of dividing by almost zero.
            float t = len2 > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        // ---- reconnaissance ----

        /// <summary>
        /// Compact signature dump of DamageText's methods and TextType values for the debug log.
        /// </summary>
        internal static string Describe()
        {
            var sb = new StringBuilder();
            foreach (MethodInfo m in typeof(DamageText).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                sb.Append("  ").Append(m.ReturnType.Name).Append(' ').Append(m.Name).Append('(');
                ParameterInfo[] ps = m.GetParameters();
                for (int i = 0; i < ps.Length; i++)
                    sb.Append(i > 0 ? ", " : "").Append(ps[i].ParameterType.Name).Append(' ').Append(ps[i].Name);
                sb.Append(")\n");
            }
            sb.Append("  TextType values: ").Append(string.Join(", ", Enum.GetNames(typeof(DamageText.TextType))));
            return sb.ToString();
        }
    }
}
