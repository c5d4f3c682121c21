// Stand-in for Valheim's game assembly (assembly_valheim), world part: item/status databases, ground,
// messages, status effects, effect lists, synced animation and hit data.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Singletons for the item and status databases, ground, HUD messages and status-effect
/// bookkeeping, plus effect spawning, animator passthrough and hit data with resistance and
/// packing.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public static ObjectDB Create() => new GameObject("_ObjectDB").AddComponent<ObjectDB>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s && s.NameHash() == nameHash);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_groundHeight;

    public static ZoneSystem Create() => new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    // Flat world.
    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public List<string> m_shown = new List<string>();

    public static MessageHud Create() => new GameObject("_MessageHud").AddComponent<MessageHud>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    /// <summary>
    /// Only the text is recorded; type, amount and icon are ignored and nothing is drawn, unlike
    /// the game's HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_shown.Add(text);
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same value every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;          // 0: lasts until removed
    public Sprite m_icon;
    public float m_time;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => Instantiate(this);
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
    public void UpdateStatusEffect(float dt) => m_time += dt;
    public void ResetTime() => m_time = 0f;
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// Both arguments are ignored in this stub, so effects here never act on the character or its
    /// network view.
    /// </summary>
    public SEMan(Character character, ZNetView nview) { }

    /// <summary>
    /// itemLevel and skillLevel are ignored in this stub.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (!statusEffect) return null;
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        var clone = statusEffect.Clone();
        clone.name = statusEffect.name;
        clone.ResetTime();
        m_statusEffects.Add(clone);
        return clone;
    }

    /// <summary>
    /// quiet is ignored in this stub.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (!se) return false;
        m_statusEffects.Remove(se);
        Object.Destroy(se);
        return true;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        m_statusEffects.RemoveAll(s => !s);
        return m_statusEffects.Find(s => s.NameHash() == nameHash);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public List<StatusEffect> GetStatusEffects()
    {
        m_statusEffects.RemoveAll(s => !s);
        return m_statusEffects;
    }

    public void Update(float dt)
    {
        foreach (var se in GetStatusEffects().ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { m_statusEffects.Remove(se); Object.Destroy(se); }
        }
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public GameObject[] Create(Vector3 pos, Quaternion rot, Transform parent = null, float scale = 1f)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs ?? new EffectData[0])
        {
            if (e == null || !e.m_enabled || !e.m_prefab) continue;
            var go = parent ? Object.Instantiate(e.m_prefab, pos, rot, parent) : Object.Instantiate(e.m_prefab, pos, rot);
            if (scale != 1f) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

// Passes the animation parameters (what the game syncs to other peers) to the Animator.
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private Animator Anim => m_animator ? m_animator : (m_animator = GetComponentInChildren<Animator>());

    public void SetBool(string name, bool value) { if (Anim) Anim.SetBool(name, value); }
    public void SetTrigger(string name) { if (Anim) Anim.SetTrigger(name); }
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, AOE }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // What a creature takes; chop and pickaxe only work on trees and rocks.
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        internal static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return .5f;
                case DamageModifier.VeryResistant: return .25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_backstabBonus = 1f;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public ZDOID m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData Clone() => (HitData)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage.m_damage); pkg.Write(m_damage.m_blunt); pkg.Write(m_damage.m_slash); pkg.Write(m_damage.m_pierce);
        pkg.Write(m_damage.m_chop); pkg.Write(m_damage.m_pickaxe); pkg.Write(m_damage.m_fire); pkg.Write(m_damage.m_frost);
        pkg.Write(m_damage.m_lightning); pkg.Write(m_damage.m_poison); pkg.Write(m_damage.m_spirit);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write((int)m_hitType);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable);
        pkg.Write(m_backstabBonus); pkg.Write(m_pushForce); pkg.Write(m_staggerMultiplier);
        pkg.Write(m_attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle(); m_damage.m_pierce = pkg.ReadSingle();
        m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle(); m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle();
        m_damage.m_lightning = pkg.ReadSingle(); m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_hitType = (HitType)pkg.ReadInt();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool();
        m_backstabBonus = pkg.ReadSingle(); m_pushForce = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle();
        m_attacker = pkg.ReadZDOID();
    }

    // Scales each typed damage by its modifier's factor; the significant modifier is the one on the
    // largest damage type before scaling (Normal when nothing typed hits).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        Resist(ref m_damage.m_blunt, modifiers.m_blunt, ref largest, ref significantModifier);
        Resist(ref m_damage.m_slash, modifiers.m_slash, ref largest, ref significantModifier);
        Resist(ref m_damage.m_pierce, modifiers.m_pierce, ref largest, ref significantModifier);
        Resist(ref m_damage.m_fire, modifiers.m_fire, ref largest, ref significantModifier);
        Resist(ref m_damage.m_frost, modifiers.m_frost, ref largest, ref significantModifier);
        Resist(ref m_damage.m_lightning, modifiers.m_lightning, ref largest, ref significantModifier);
        Resist(ref m_damage.m_poison, modifiers.m_poison, ref largest, ref significantModifier);
        Resist(ref m_damage.m_spirit, modifiers.m_spirit, ref largest, ref significantModifier);
    }

    private static void Resist(ref float damage, DamageModifier mod, ref float largest, ref DamageModifier significant)
    {
        if (damage > largest) { largest = damage; significant = mod; }
        damage *= DamageModifiers.Factor(mod);
    }

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
}
