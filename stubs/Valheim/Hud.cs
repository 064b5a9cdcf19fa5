// Stands in for Valheim's EnemyHud (the game's own enemy and boss bars), DamageText (its world damage
// numbers), MessageHud (top-left messages), Utils and Localization.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public bool m_shown;
    }

    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public GameObject m_baseHudBoss;
    public float m_maxShowDistance = 10f;
    public float m_maxShowDistanceBoss = 100f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private Vector3 m_refPoint;

    public static EnemyHud instance { get; private set; }

    private void Awake()
    {
        instance = this;
        m_baseHud.SetActive(false);
        m_baseHudBoss.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null) m_refPoint = player.transform.position;
        foreach (HudData h in m_huds.Values) h.m_shown = false;
        List<Character> all = Character.GetAllCharacters();
        for (int i = 0; i < all.Count; i++)
            if (all[i] != player && TestShow(all[i])) ShowHud(all[i], false);
        UpdateHuds();
    }

    // Bosses within their range once alerted, everyone else within the plain range.
    private bool TestShow(Character c)
    {
        float d = (c.transform.position - m_refPoint).sqrMagnitude;
        if (c.IsBoss()) return d < m_maxShowDistanceBoss * m_maxShowDistanceBoss && c.GetBaseAI() != null && c.GetBaseAI().IsAlerted();
        return d < m_maxShowDistance * m_maxShowDistance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowHud(Character c, bool isMount)
    {
        if (!m_huds.TryGetValue(c, out HudData hud))
        {
            GameObject prefab = c.IsBoss() ? m_baseHudBoss : m_baseHud;
            hud = new HudData { m_character = c, m_ai = c.GetBaseAI() };
            hud.m_gui = new GameObject(prefab.name + "(Clone)");
            hud.m_gui.transform.SetParent(m_hudRoot.transform, false);
            hud.m_name = AddName(hud.m_gui, prefab.GetComponentInChildren<TextMeshProUGUI>(true).font);
            m_huds.Add(c, hud);
        }
        hud.m_shown = true;
    }

    // Drops the bars of characters gone, dead or out of range; shows a bar this frame only when ShowHud ran
    // for it, bosses at the top of the screen and the rest above their heads while in front of the camera.
    private void UpdateHuds()
    {
        Camera cam = Utils.GetMainCamera();
        foreach (Character c in new List<Character>(m_huds.Keys))
        {
            HudData hud = m_huds[c];
            if (c == null || c.IsDead() || !TestShow(c))
            {
                Destroy(hud.m_gui);
                m_huds.Remove(c);
                continue;
            }
            bool show = hud.m_shown;
            if (show && !c.IsBoss())
            {
                Vector3 sp = cam != null ? cam.WorldToScreenPoint(c.GetTopPoint()) : Vector3.zero;
                show = sp.z > 0f;
                hud.m_gui.transform.position = sp;
            }
            hud.m_gui.SetActive(show);
            hud.m_name.text = c.GetHoverName();
        }
    }

    private static TextMeshProUGUI AddName(GameObject hud, TMP_FontAsset font)
    {
        var go = new GameObject("Name", typeof(RectTransform));
        go.transform.SetParent(hud.transform, false);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        t.font = font;
        return t;
    }

    // World building for the host and tests: the HUD with its two prefabs, whose name labels carry the
    // game's font; the prefab fields are set before Awake, as a scene object's are.
    public static EnemyHud Create(TMP_FontAsset font)
    {
        var go = new GameObject("EnemyHud");
        go.SetActive(false);
        EnemyHud hud = go.AddComponent<EnemyHud>();
        hud.m_hudRoot = new GameObject("HudRoot");
        hud.m_hudRoot.transform.SetParent(go.transform, false);
        hud.m_baseHud = new GameObject("EnemyHud");
        hud.m_baseHudBoss = new GameObject("BossHud");
        foreach (GameObject prefab in new[] { hud.m_baseHud, hud.m_baseHudBoss })
        {
            prefab.transform.SetParent(go.transform, false);
            AddName(prefab, font);
        }
        go.SetActive(true);
        return hud;
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldTextInstance
    {
        public TextType m_type;
        public Vector3 m_worldPos;
        public string m_text;
        public float m_timer;
    }

    public float m_textDuration = 1.5f;
    public float m_maxTextDistance = 30f;
    public readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public static DamageText instance { get; private set; }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // Texts rise and fade out after m_textDuration.
    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        foreach (WorldTextInstance t in m_worldTexts)
        {
            t.m_timer += dt;
            t.m_worldPos += Vector3.up * dt;
        }
        m_worldTexts.RemoveAll(t => t.m_timer > m_textDuration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        string num = dmg.ToString("0.#", CultureInfo.InvariantCulture);
        string text = type == TextType.Immune ? "$msg_immune" : type == TextType.TooHard ? "$msg_toohard"
            : type == TextType.Heal ? "+" + num : num;
        ShowText(type, pos, Localization.instance.Localize(text), player);
    }

    // Texts farther from the camera than m_maxTextDistance are not shown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        Camera cam = Utils.GetMainCamera();
        if (cam == null) return;
        float distance = Vector3.Distance(cam.transform.position, pos);
        if (distance > m_maxTextDistance) return;
        AddInworldText(type, pos, distance, text, player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        // Only records the text, so nothing is drawn; distance and mySelf are unused.
        m_worldTexts.Add(new WorldTextInstance { m_type = type, m_worldPos = pos, m_text = text });
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    // What has been shown, as "TopLeft: text", oldest first.
    public readonly List<string> m_shown = new List<string>();

    public static MessageHud instance { get; private set; }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only records the localized text, so nothing is drawn; amount, icon, showInLog and queued are
    /// ignored.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showInLog = false, bool queued = false)
    {
        m_shown.Add(type + ": " + Localization.instance.Localize(text));
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

public class Localization
{
    private static readonly Dictionary<string, string> s_words = new Dictionary<string, string>
    {
        ["msg_toohard"] = "Too hard", ["msg_immune"] = "Immune",
    };

    public static Localization instance { get; } = new Localization();

    // $tokens read from the table; unknown ones lose their '$'.
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$(\w+)",
        m => s_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Groups[1].Value);
}
