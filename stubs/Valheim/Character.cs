// Stands in for Valheim's Character, Player, BaseAI and HitData: health (kept in the ZDO as the game
// keeps it), level, boss/tamed flags, damage modifiers, stagger, and the game actions the host drives
// (hurt, heal, stagger, kill, alert, target).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, Boss, Dverger }

    private static readonly List<Character> s_characters = new List<Character>();
    // How long a stagger lasts; the game plays an animation of about this length.
    private const float StaggerTime = 1.5f;

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public int m_level = 1;
    public float m_staggerDamageFactor = 0.5f;
    public HitData.DamageModifiers m_damageModifiers;
    private float m_staggerDamage;
    private float m_staggerUntil = -1f;
    private bool m_dead;
    protected ZNetView m_nview;
    private BaseAI m_baseAI;
    private Collider m_collider;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_collider = GetComponent<Collider>();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    private void Update()
    {
        // Stagger damage drains away over five seconds, as in the game's UpdateStagger.
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * m_staggerDamageFactor / 5f * Time.deltaTime);
    }

    private void LateUpdate()
    {
        // The game destroys a dead creature; Unity does it at the end of the frame, after everyone's LateUpdate.
        if (m_dead && !IsPlayer()) Destroy(gameObject);
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_nview.GetZDO().GetBool("tamed");
    public int GetLevel() => m_level;
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat("max_health", m_health);
    public float GetHealth() => m_nview.GetZDO().GetFloat("health", GetMaxHealth());
    public void SetHealth(float health) => m_nview.GetZDO().Set("health", health);
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public BaseAI GetBaseAI() => m_baseAI;
    public Collider GetCollider() => m_collider;
    public Vector3 GetCenterPoint() => m_collider.bounds.center;
    public Vector3 GetTopPoint()
    {
        Bounds b = m_collider.bounds;
        return new Vector3(b.center.x, b.max.y, b.center.z);
    }
    public HitData.DamageModifiers GetDamageModifiers(object weakSpot = null) => m_damageModifiers;
    public bool IsStaggering() => Time.time < m_staggerUntil;

    // A hit as the game's ApplyDamage does it: health drops (not for immune, too hard or blocked), stagger
    // builds, the AI is alerted, the damage text shows at the body, and at zero health it dies.
    public void Damage(float damage, DamageText.TextType type = DamageText.TextType.Normal)
    {
        if (m_dead) return;
        bool hurts = type == DamageText.TextType.Normal || type == DamageText.TextType.Weak || type == DamageText.TextType.Resistant;
        if (hurts)
        {
            SetHealth(Mathf.Max(0f, GetHealth() - damage));
            AddStaggerDamage(damage);
            if (m_baseAI != null) m_baseAI.SetAlerted(true);
        }
        if (DamageText.instance != null) DamageText.instance.ShowText(type, GetCenterPoint(), damage, IsPlayer());
        if (hurts && GetHealth() <= 0f) m_dead = true;
    }

    public void Heal(float hp, bool showText = true)
    {
        float health = GetHealth();
        if (hp <= 0f || health <= 0f || m_dead) return;
        float now = Mathf.Min(health + hp, GetMaxHealth());
        if (now <= health) return;
        SetHealth(now);
        if (showText && DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), hp, IsPlayer());
    }

    // Past the threshold (max health x factor) the creature staggers and the count starts over.
    public void AddStaggerDamage(float damage)
    {
        if (m_staggerDamageFactor <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * m_staggerDamageFactor) return;
        m_staggerDamage = 0f;
        m_staggerUntil = Time.time + StaggerTime;
    }

    // The host's "stagger": the rest of the threshold at once.
    public void Stagger() => AddStaggerDamage(Mathf.Max(0.001f, GetMaxHealth() * m_staggerDamageFactor - m_staggerDamage));

    // World building for the host and tests: a creature as its prefab would be, with a collider on the
    // "character" layer, its network view and (not for players) an AI; fields are set before Awake.
    public static T Create<T>(string name, float maxHealth, int level, Vector3 pos, bool boss = false,
        bool tamed = false, bool passive = false, float height = 0f) where T : Character
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("character");
        go.transform.position = pos;
        if (height <= 0f) height = boss ? 5f : 2f;
        BoxCollider col = go.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, height / 2f, 0f);
        col.size = new Vector3(height / 3f, height, height / 3f);
        go.AddComponent<ZNetView>();
        if (!typeof(Player).IsAssignableFrom(typeof(T))) go.AddComponent<BaseAI>();
        T c = go.AddComponent<T>();
        c.m_name = name;
        c.m_health = maxHealth;
        c.m_level = level;
        c.m_boss = boss;
        c.m_faction = c.IsPlayer() ? Faction.Players : passive ? Faction.Dverger : boss ? Faction.Boss : Faction.ForestMonsters;
        go.SetActive(true);
        if (tamed) c.m_nview.GetZDO().Set("tamed", true);
        return c;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private readonly Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();

    public override bool IsPlayer() => true;
    public void SetLocalPlayer() => m_localPlayer = this;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class BaseAI : MonoBehaviour
{
    private bool m_alerted;
    private Character m_targetCreature;

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool HaveTarget() => m_targetCreature != null;
    public void SetTarget(Character target) => m_targetCreature = target;

    // The game's faction rules, cut to the factions here: tamed creatures side with players, a faction is
    // no enemy of itself, and the passive folk (Dverger) are no one's enemy unless provoked.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        bool ta = a.IsTamed(), tb = b.IsTamed();
        if (ta || tb) return !(ta && tb) && !(ta && b.IsPlayer()) && !(tb && a.IsPlayer());
        if (a.m_faction == b.m_faction) return false;
        return a.m_faction != Character.Faction.Dverger && b.m_faction != Character.Faction.Dverger;
    }
}

public class HitData
{
    [System.Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64,
        Lightning = 128, Poison = 256, Spirit = 512
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // The host's "resist": one damage type's modifier.
        public void SetModifier(DamageType type, DamageModifier mod)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break;
                case DamageType.Slash: m_slash = mod; break;
                case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break;
                case DamageType.Pickaxe: m_pickaxe = mod; break;
                case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break;
                case DamageType.Lightning: m_lightning = mod; break;
                case DamageType.Poison: m_poison = mod; break;
                case DamageType.Spirit: m_spirit = mod; break;
            }
        }
    }
}
