// Stand-in for Valheim's game assembly (assembly_valheim): Attack (melee hits, projectile bursts, ammo),
// Projectile (flight, hit, spawn on hit) and Aoe (area damage over time).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Humanoid.StartAttack clones an Attack for each use and calls Start, which checks eitr and ammo.
/// Update then fires OnAttackTrigger once, at a fixed time, either as melee hits on enemies in
/// range and arc or as a burst of Projectiles carrying weapon plus ammo damage. Projectiles step
/// along their velocity until they reach an enemy body or the ground. There they strike, spread
/// area damage and spawn Aoe prefabs owned by the shooter. An Aoe hits enemies in its radius once
/// or at intervals until its time runs out.
/// </summary>
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    private const float TriggerTime = .25f, Duration = .6f; // animation time; runs faster with the animator

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 2f, m_attackHeight = 1.5f, m_attackOffset = .5f;
    public float m_attackAngle; // full melee arc in degrees; 0 (or 360 and more) hits all around
    public GameObject m_attackProjectile;
    public float m_projectileVel = 30f;
    public int m_projectiles = 1;
    public GameObject m_spawnOnHit;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public string m_reloadAnimation = "";
    public float m_reloadEitrDrain;
    public string m_drawAnimationState = "";
    public bool m_bowDraw;
    public float m_drawDurationMin = 1f;
    public float m_attackEitr;
    public float m_damageMultiplier = 1f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private float m_time, m_drawPercentage = 1f;
    private bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    private bool IsRanged => m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile;

    // Refused without the eitr it costs, or without ammo for a weapon that needs some.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (m_attackEitr > 0f && !character.HaveEitr(m_attackEitr)) return false;
        if (IsRanged && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && FindAmmo(character, weapon) == null) return false;
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_triggered = false;
        m_drawPercentage = m_bowDraw ? character.GetAttackDrawPercentage() : 1f;
        character.UseEitr(m_attackEitr);
        if (character.m_zanim && !string.IsNullOrEmpty(m_attackAnimation)) character.m_zanim.SetTrigger(m_attackAnimation);
        return true;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= TriggerTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
    }

    public bool IsDone() => m_time >= Duration;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.None) return;
        if (!IsRanged) { MeleeHit(); return; }
        FireProjectileBurst();
        if (m_requiresReload && m_character is Player player) player.SetWeaponLoaded(null); // fired: empty again
    }

    // Hits every enemy whose body is within range of the attacker's centre (and inside the arc).
    private void MeleeHit()
    {
        var damage = m_weapon.GetDamage();
        damage.Modify(m_damageMultiplier);
        Vector3 center = m_character.GetCenterPoint(), forward = m_character.transform.forward;
        foreach (var target in Character.GetAllCharacters().ToArray())
        {
            if (!target || target.IsDead() || !BaseAI.IsEnemy(m_character, target) || target.BodyDistance(center) > m_attackRange) continue;
            Vector3 to = target.transform.position - m_character.transform.position;
            to.y = 0f;
            bool aside = to.sqrMagnitude > .0001f;
            if (m_attackAngle > 0f && m_attackAngle < 360f && aside && Vector3.Angle(forward, to) > m_attackAngle / 2f) continue;
            var hit = NewHit(damage, target.GetCenterPoint(), aside ? to.normalized : forward);
            target.Damage(hit);
            if (m_spawnOnHit) Object.Instantiate(m_spawnOnHit, hit.m_point, Quaternion.identity);
        }
    }

    // Projectiles of the ammo (or of the attack), with the weapon's plus the ammo's damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        if (!UseAmmo(out var ammo)) return;
        var ammoAttack = ammo?.m_shared.m_attack;
        var prefab = ammoAttack != null && ammoAttack.m_attackProjectile ? ammoAttack.m_attackProjectile : m_attackProjectile;
        if (!prefab) return;
        var damage = m_weapon.GetDamage();
        if (ammo != null) damage = Sum(damage, ammo.GetDamage());
        damage.Modify(m_damageMultiplier);
        var t = m_character.transform;
        Vector3 origin = t.position + Vector3.up * m_attackHeight + t.forward * m_attackOffset, dir = t.forward;
        float speed = m_projectileVel * (m_bowDraw ? Mathf.Lerp(.2f, 1f, m_drawPercentage) : 1f); // a weak draw shoots slower
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            var go = Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
            var projectile = go.GetComponent<Projectile>();
            if (projectile) projectile.Setup(m_character, dir * speed, 0f, NewHit(damage, origin, dir), m_weapon, ammo);
        }
    }

    // Takes one ammo from the stack; a weapon with no ammo type needs none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ammoItem = FindAmmo(m_character, m_weapon);
        if (ammoItem == null) return false;
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        m_ammoItem = ammoItem;
        return true;
    }

    private static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        string type = weapon?.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(type) || !character) return null;
        return character.GetInventory().GetAllItems().FirstOrDefault(i => i != weapon && i.m_stack > 0 && i.m_shared.m_ammoType == type);
    }

    private HitData NewHit(HitData.DamageTypes damage, Vector3 point, Vector3 dir)
    {
        var hit = new HitData { m_damage = damage, m_point = point, m_dir = dir, m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
        hit.SetAttacker(m_character);
        return hit;
    }

    private static HitData.DamageTypes Sum(HitData.DamageTypes a, HitData.DamageTypes b)
    {
        a.m_damage += b.m_damage; a.m_blunt += b.m_blunt; a.m_slash += b.m_slash; a.m_pierce += b.m_pierce;
        a.m_chop += b.m_chop; a.m_pickaxe += b.m_pickaxe; a.m_fire += b.m_fire; a.m_frost += b.m_frost;
        a.m_lightning += b.m_lightning; a.m_poison += b.m_poison; a.m_spirit += b.m_spirit;
        return a;
    }
}

public class Projectile : MonoBehaviour
{
    private const float HitReach = .5f, Step = .25f;

    public float m_ttl = 4f;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public bool m_spawnOnTtl;
    public bool m_respawnItemOnHit;
    public float m_aoe;
    public EffectList m_hitEffects = new EffectList();
    public HitData.DamageTypes m_damage; // used when set up without hit data

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_ammo;
    private ZNetView m_nview;
    private float m_age;
    private bool m_launched, m_didHit;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_ammo = ammo;
        m_originalHitData = hitData;
        if (m_originalHitData == null)
        {
            m_originalHitData = new HitData { m_damage = m_damage };
            if (owner) m_originalHitData.SetAttacker(owner);
        }
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
        m_launched = true;
    }

    // Moves in small steps; hits the first enemy body it passes close to, or the ground.
    private void FixedUpdate()
    {
        if (!m_launched || m_didHit || (m_nview && m_nview.IsValid() && !m_nview.IsOwner())) return;
        float dt = Time.fixedDeltaTime;
        Vector3 from = transform.position, to = from + m_vel * dt;
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / Step));
        for (int i = 1; i <= steps; i++)
        {
            Vector3 point = Vector3.Lerp(from, to, (float)i / steps);
            var target = Character.GetAllCharacters().Where(CanHit).Where(c => c.BodyDistance(point) <= HitReach)
                .OrderBy(c => c.BodyDistance(point)).FirstOrDefault();
            if (target)
            {
                transform.position = point;
                OnHit(target.GetComponent<Collider>(), point, false);
                return;
            }
            if (ZoneSystem.instance && point.y <= ZoneSystem.instance.GetGroundHeight(point))
            {
                point.y = ZoneSystem.instance.GetGroundHeight(point);
                transform.position = point;
                OnHit(null, point, false);
                return;
            }
        }
        transform.position = to;
        m_age += dt;
        if (m_age < m_ttl) return;
        m_didHit = true;
        if (m_spawnOnTtl) SpawnOnHit(to);
        Destroy(gameObject);
    }

    // Living bodies with a collider; never the owner or the owner's friends.
    private bool CanHit(Character c) => c && c != m_owner && !c.IsDead() && c.GetComponent<Collider>() && (!m_owner || BaseAI.IsEnemy(m_owner, c));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        if (m_didHit) return;
        m_didHit = true;
        var hitObject = collider ? FindHitObject(collider) : null;
        var target = hitObject ? hitObject.GetComponent<Character>() : null;
        if (target) Strike(target, hitPoint);
        if (m_aoe > 0f)
            foreach (var c in Character.GetAllCharacters().ToArray())
                if (c != target && CanHit(c) && c.BodyDistance(hitPoint) <= m_aoe) Strike(c, hitPoint);
        SpawnOnHit(hitPoint);
        if (m_hitEffects != null) m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_respawnItemOnHit && m_ammo != null && m_ammo.m_dropPrefab) Instantiate(m_ammo.m_dropPrefab, hitPoint, Quaternion.identity);
        Destroy(gameObject);
    }

    private void Strike(Character target, Vector3 point)
    {
        var hit = m_originalHitData.Clone();
        hit.m_point = point;
        hit.m_dir = m_vel.normalized;
        target.Damage(hit);
    }

    private void SpawnOnHit(Vector3 point)
    {
        var prefabs = new List<GameObject>();
        if (m_spawnOnHit) prefabs.Add(m_spawnOnHit);
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0) prefabs.Add(m_randomSpawnOnHit[Random.Range(0, m_randomSpawnOnHit.Count)]);
        foreach (var prefab in prefabs)
        {
            if (!prefab) continue;
            var aoe = Instantiate(prefab, point, Quaternion.identity).GetComponent<Aoe>();
            if (aoe) aoe.m_owner = m_owner;
        }
    }

    // The object that carries the struck collider's Character (or its network object).
    internal static GameObject FindHitObject(Collider collider)
    {
        if (!collider) return null;
        var character = collider.GetComponentInParent<Character>();
        if (character) return character.gameObject;
        var view = collider.GetComponentInParent<ZNetView>();
        return view ? view.gameObject : collider.gameObject;
    }
}

public class Aoe : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_radius = 4f;
    public HitData.DamageTypes m_damage;
    public float m_hitInterval; // 0: hits once
    public Character m_owner;   // the attacker; with an owner only its enemies are hit, unless m_hitFriendly
    public bool m_hitFriendly;  // friendly fire: also hits the owner and the owner's side

    private ZNetView m_nview;
    private float m_age, m_hitTimer;
    private bool m_hitOnce;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Hits on its first physics step, then every m_hitInterval; gone after m_ttl.
    private void FixedUpdate()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (m_hitOnce && m_hitInterval > 0f) m_hitTimer -= dt;
        if (!m_hitOnce || (m_hitInterval > 0f && m_hitTimer <= 0f))
        {
            m_hitOnce = true;
            m_hitTimer = m_hitInterval;
            foreach (var c in Character.GetAllCharacters().ToArray())
            {
                if (!c || c.IsDead() || (!m_hitFriendly && (c == m_owner || (m_owner && !BaseAI.IsEnemy(m_owner, c))))) continue;
                var collider = c.GetComponent<Collider>();
                if (collider && c.BodyDistance(transform.position) <= m_radius) OnHit(collider, c.GetCenterPoint());
            }
        }
        m_age += dt;
        if (m_age >= m_ttl) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        var hitObject = Projectile.FindHitObject(collider);
        var target = hitObject ? hitObject.GetComponent<Character>() : null;
        if (!target || target.IsDead()) return false;
        Vector3 dir = target.GetCenterPoint() - transform.position;
        var hit = new HitData
        {
            m_damage = m_damage, m_point = hitPoint, m_dir = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.up,
            m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        if (m_owner) hit.SetAttacker(m_owner);
        target.Damage(hit);
        return true;
    }
}
