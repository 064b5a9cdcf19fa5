// The host's world: does BepInEx's part (game folder, the other mods, the plugin) and the game's part
// (EnemyHud, DamageText, MessageHud, camera, local player) and runs scenario commands against it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace HPBarheim.Host
{
    public sealed class Game : IDisposable
    {
        private const string CmGuid = "com.bepis.bepinex.configurationmanager";
        // --mods names and the GUIDs of their stand-ins.
        private static readonly Dictionary<string, string> Mods = new Dictionary<string, string>
        {
            ["cllc"] = "org.bepinex.plugins.creaturelevelcontrol", ["sls"] = "MidnightsFX.StarLevelSystem",
            ["pov"] = "treextr.pathofvalheiman", ["talent"] = "TalentTree", ["seneal"] = "seneaL.valheim.ui",
            ["zen"] = "ZenDragon.ZenTargeting",
        };
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly bool _tempDir;
        private readonly BaseUnityPlugin _plugin;
        private readonly Camera _cam;
        private readonly Player _player;
        private readonly ManualLogSource _unityLog = new ManualLogSource("Unity Log");
        private readonly Dictionary<string, Character> _chars = new Dictionary<string, Character>();
        private readonly Dictionary<string, string> _textsShown = new Dictionary<string, string>();
        private int _logShown, _msgShown;
        private bool _disposed;

        public string Dir { get; }

        public Game(string dir = null, string mods = null)
        {
            _tempDir = dir == null;
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "hpbarheim-" + Guid.NewGuid().ToString("N"));
            try
            {
                Paths.SetGameRoot(Dir);
                // BepInEx's Unity log listener: errors thrown in Update land in the log.
                Application.logMessageReceived += OnUnityLog;
                // The other mods load first, as the plugin's soft dependencies make BepInEx do.
                Type[] plugins = Assembly.Load("Mods").GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null).ToArray();
                Type cm = plugins.FirstOrDefault(t => t.GetCustomAttribute<BepInPlugin>().GUID == CmGuid);
                if (cm != null) Chainloader.LoadPlugin(cm);
                foreach (string m in (mods ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (!Mods.TryGetValue(m.ToLowerInvariant(), out string guid)) throw new ArgumentException("unknown mod " + m);
                    Type t = plugins.FirstOrDefault(p => p.GetCustomAttribute<BepInPlugin>().GUID == guid)
                             ?? throw new ArgumentException("no stand-in for mod " + m);
                    Chainloader.LoadPlugin(t);
                }
                _plugin = Chainloader.LoadPlugin(typeof(Plugin));

                EnemyHud.Create(new TMP_FontAsset { name = "AveriaSerifLibre-Bold SDF" });
                new GameObject("DamageText").AddComponent<DamageText>();
                new GameObject("MessageHud").AddComponent<MessageHud>();
                _cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
                _player = Character.Create<Player>("Player", 100f, 1, Vector3.zero);
                _player.SetLocalPlayer();
                Place(Vector3.zero);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void OnUnityLog(string text, string stack, LogType type) => _unityLog.Log(
            type == LogType.Warning ? LogLevel.Warning : type == LogType.Log ? LogLevel.Info : LogLevel.Error, text);

        // The player stands there; the camera at its eyes looks along +Z.
        private void Place(Vector3 p)
        {
            _player.transform.position = p;
            _cam.transform.position = p + Vector3.up * 1.7f;
            _cam.transform.rotation = Quaternion.identity;
        }

        public string Run(string scenario)
        {
            var sb = new StringBuilder();
            foreach (string line in scenario.Split('\n')) sb.Append(Do(line));
            return sb.ToString();
        }

        // Runs one command and returns what it printed; a mistake in the command prints "! ..." instead.
        public string Do(string command)
        {
            List<(string Text, int At)> a = Tokens(command ?? "");
            if (a.Count == 0 || a[0].Text.StartsWith("#")) return "";
            if (_disposed) return "! the game has quit\n";
            try { return Exec(a.Select(x => x.Text).ToArray(), n => n < a.Count ? Unquote(command.Substring(a[n].At).Trim()) : null); }
            catch (Exception e) { return "! " + command.Trim() + ": " + (e.InnerException ?? e).Message + "\n"; }
        }

        private string Exec(string[] a, Func<int, string> rest)
        {
            switch (a[0])
            {
                case "player": Place(V(a, 1)); break;
                case "look": _cam.transform.LookAt(V(a, 1)); break;
                case "spawn":
                    string[] flags = a.Skip(8).ToArray();
                    string h = flags.FirstOrDefault(f => f.StartsWith("height="));
                    _chars[a[1]] = Character.Create<Character>(a[2], F(a[3]), int.Parse(a[4], Inv), V(a, 5),
                        flags.Contains("boss"), flags.Contains("tamed"), flags.Contains("passive"), h != null ? F(h.Substring(7)) : 0f);
                    break;
                case "resist":
                    C(a[1]).m_damageModifiers.SetModifier(Enum.Parse<HitData.DamageType>(a[2], true), Enum.Parse<HitData.DamageModifier>(a[3], true));
                    break;
                case "wall":
                    var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("piece") };
                    wall.transform.position = V(a, 1);
                    wall.AddComponent<BoxCollider>().size = V(a, 4);
                    break;
                case "hit": C(a[1]).Damage(F(a[2]), a.Length > 3 ? TextType(a[3]) : DamageText.TextType.Normal); break;
                case "heal": C(a[1]).Heal(F(a[2])); break;
                case "text": DamageText.instance.ShowText(TextType(a[2]), C(a[1]).GetCenterPoint(), rest(3), false); break;
                case "alert": C(a[1]).GetBaseAI().SetAlerted(true); break;
                case "target": C(a[1]).GetBaseAI().SetTarget(_player); break;
                case "stagger": C(a[1]).Stagger(); break;
                case "kill": C(a[1]).Damage(C(a[1]).GetHealth()); break;
                case "zdo": C(a[1]).GetComponent<ZNetView>().GetZDO().Set(a[2], Value(rest(3))); break;
                case "set":
                    ConfigEntryBase entry = _plugin.Config.Select(kv => kv.Value).FirstOrDefault(e => e.Definition.Key == a[1])
                                            ?? throw new ArgumentException("no setting " + a[1]);
                    entry.SetSerializedValue(rest(2) ?? "");
                    break;
                case "cm":
                    MethodInfo draw = Type.GetType("ConfigurationManager.ConfigurationManager, Mods")?.GetMethod("DrawOnce", new[] { typeof(string), typeof(string) })
                                      ?? throw new InvalidOperationException("no Configuration Manager stand-in");
                    return NewLine((string)draw.Invoke(null, new object[] { a.Length > 1 ? a[1] : null, rest(2) }));
                case "wait":
                    float s = F(a[1]);
                    // The stub engine is stepped in fixed frames of 1/30 second, unlike the real
                    // game, whose frame times vary. The frame count is the time times 30, rounded,
                    // but at least one for any positive time. For example, "wait 0.01" gives 0.3,
                    // which rounds to 0 and is raised to one frame. "wait 2" runs 60 frames. A
                    // time of zero or less runs none.
                    for (int i = s > 0f ? Math.Max(1, (int)Math.Round(s * 30f)) : 0; i > 0; i--) StubEngine.Frame(1f / 30f);
                    break;
                case "show": return Show();
                case "quit": Dispose(); break;
                default: throw new ArgumentException("unknown command");
            }
            return "";
        }

        private Character C(string id) => id == "player" ? _player
            : _chars.TryGetValue(id, out Character c) && c != null ? c : throw new ArgumentException("no creature " + id);

        private static float F(string s) => float.Parse(s, Inv);
        private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
        private static DamageText.TextType TextType(string s) => int.TryParse(s, out int n) ? (DamageText.TextType)n : Enum.Parse<DamageText.TextType>(s, true);
        private static string NewLine(string s) => string.IsNullOrEmpty(s) || s.EndsWith("\n") ? s ?? "" : s + "\n";
        private static string Unquote(string s) => s.Length > 1 && s[0] == '"' && s[^1] == '"' ? s.Substring(1, s.Length - 2) : s;

        // A value typed in a scenario, stored as the type it reads as.
        private static object Value(string s) => int.TryParse(s, NumberStyles.Integer, Inv, out int i) ? i
            : long.TryParse(s, NumberStyles.Integer, Inv, out long l) ? l
            : float.TryParse(s, NumberStyles.Float, Inv, out float f) ? f
            : bool.TryParse(s, out bool b) ? b : (object)s;

        // Words split at spaces; "quoted words" stay one; each with where it starts in the line.
        private static List<(string, int)> Tokens(string line)
        {
            var list = new List<(string, int)>();
            for (int i = 0; i < line.Length;)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                int start = i;
                if (line[i] == '"')
                {
                    int end = line.IndexOf('"', i + 1);
                    if (end < 0) end = line.Length;
                    list.Add((line.Substring(i + 1, Math.Max(0, end - i - 1)), start));
                    i = end + 1;
                }
                else
                {
                    while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
                    list.Add((line.Substring(start, i - start), start));
                }
            }
            return list;
        }

        // The screen, one line per item: UI texts, images and bar fills (by object path), the game's own
        // HUDs and world numbers still shown, then what is new since the last show: messages, Compendium
        // texts and log lines.
        private string Show()
        {
            var sb = new StringBuilder();
            sb.Append("--- screen ").Append(Screen.width).Append('x').Append(Screen.height).Append(" t=").AppendLine(Time.time.ToString("0.00", Inv));
            Transform gameHud = EnemyHud.instance != null ? EnemyHud.instance.transform : null;
            var ui = new StringBuilder();
            foreach (GameObject g in StubEngine.All)
                if (g.transform.parent == null && g.transform != gameHud) Walk(g.transform, g.name, 1f, ui);
            // Runs of the same line (a bar's dividers) are printed once with their count.
            string[] lines = ui.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0, n; i < lines.Length; i += n)
            {
                for (n = 1; i + n < lines.Length && lines[i + n] == lines[i]; n++) { }
                sb.AppendLine(n > 1 ? lines[i] + " x" + n : lines[i]);
            }

            if (EnemyHud.instance != null && typeof(EnemyHud).GetField("m_huds", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(EnemyHud.instance) is IDictionary huds)
                foreach (EnemyHud.HudData h in huds.Values)
                {
                    if (h.m_gui == null || !h.m_gui.activeInHierarchy || h.m_gui.GetComponent<CanvasGroup>()?.alpha == 0f) continue;
                    Character c = h.m_character;
                    sb.Append(c.IsBoss() ? "game boss bar \"" : "game hud \"").Append(h.m_name.text).Append("\" ")
                      .Append(Mathf.CeilToInt(c.GetHealth())).Append('/').Append(Mathf.CeilToInt(c.GetMaxHealth()))
                      .AppendLine(c.IsBoss() ? "" : " " + Pos(h.m_gui.transform.position));
                }
            if (DamageText.instance != null)
                foreach (DamageText.WorldTextInstance w in DamageText.instance.m_worldTexts)
                    sb.Append("game text ").Append(w.m_type).Append(" \"").Append(w.m_text).Append("\" at ")
                      .AppendLine(string.Format(Inv, "({0:0.0},{1:0.0},{2:0.0})", w.m_worldPos.x, w.m_worldPos.y, w.m_worldPos.z));

            if (MessageHud.instance != null)
                for (; _msgShown < MessageHud.instance.m_shown.Count; _msgShown++) sb.Append("message ").AppendLine(MessageHud.instance.m_shown[_msgShown]);
            if (Player.m_localPlayer != null && typeof(Player).GetField("m_knownTexts", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(Player.m_localPlayer) is Dictionary<string, string> known)
                foreach (KeyValuePair<string, string> kv in known)
                    if (!_textsShown.TryGetValue(kv.Key, out string was) || was != kv.Value)
                    {
                        _textsShown[kv.Key] = kv.Value;
                        sb.Append("compendium \"").Append(kv.Key).Append("\": ").AppendLine(Indent(kv.Value));
                    }
            lock (LogSink.Lines)
                for (; _logShown < LogSink.Lines.Count; _logShown++) sb.Append("log ").AppendLine(Indent(LogSink.Lines[_logShown]));
            return sb.ToString();
        }

        // Only what is drawn: active objects, enabled graphics, not faded out by a CanvasGroup.
        private static void Walk(Transform t, string path, float alpha, StringBuilder sb)
        {
            GameObject g = t.gameObject;
            if (!g.activeSelf) return;
            CanvasGroup group = g.GetComponent<CanvasGroup>();
            if (group != null && group.enabled) alpha *= group.alpha;
            if (alpha <= 0f) return;
            string fade = alpha < 0.995f ? " a=" + alpha.ToString("0.##", Inv) : "";

            // A rect stretched over part of its parent along one axis is a bar's fill.
            if (t is RectTransform rt && rt.anchorMin == Vector2.zero && (rt.anchorMax.x == 1f) != (rt.anchorMax.y == 1f)
                && rt.anchorMax.x <= 1f && rt.anchorMax.y <= 1f)
                sb.Append("fill ").Append(path).Append(' ').AppendLine(Mathf.Min(rt.anchorMax.x, rt.anchorMax.y).ToString("0.###", Inv));
            foreach (TextMeshProUGUI x in g.GetComponents<TextMeshProUGUI>())
                if (x.enabled && !string.IsNullOrEmpty(x.text))
                    sb.Append("text ").Append(path).Append(" \"").Append(x.text.Replace("\n", "\\n")).Append("\" ").Append(Pos(t.position))
                      .Append(" size=").Append(x.fontSize.ToString("0.#", Inv)).Append(' ').Append(Hex(x.color)).AppendLine(fade);
            foreach (Image i in g.GetComponents<Image>())
                if (i.enabled)
                {
                    Rect r = i.rectTransform.rect;
                    Vector3 s = t.lossyScale;
                    sb.Append("image ").Append(path).Append(" sprite=").Append(i.sprite == null ? "-" : i.sprite.name.Length > 0 ? i.sprite.name : "?")
                      .Append(' ').Append(Mathf.RoundToInt(r.width * s.x)).Append('x').Append(Mathf.RoundToInt(r.height * s.y))
                      .Append(i.type == Image.Type.Filled ? " fill=" + i.fillAmount.ToString("0.###", Inv) : "")
                      .Append(' ').Append(Hex(i.color)).AppendLine(fade);
                }
            foreach (Transform ch in t) Walk(ch, path + "/" + ch.name, alpha, sb);
        }

        private static string Pos(Vector3 p) => "(" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y) + ")";
        private static string Hex(Color32 c) => "#" + c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        private static string Indent(string s) => s.TrimEnd('\n').Replace("\n", "\n    ");

        // The "quit": destroying the plugin's object runs its OnDestroy (Harmony unpatched), then the
        // world, the plugin list and the log go.
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Application.logMessageReceived -= OnUnityLog;
            if (_plugin != null) Object.Destroy(_plugin.gameObject);
            StubEngine.Reset();
            Chainloader.Reset();
            LogSink.Reset();
            if (_tempDir)
                try { Directory.Delete(Dir, true); }
                catch (IOException) { }
        }
    }
}
