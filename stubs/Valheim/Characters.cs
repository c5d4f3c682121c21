// Stand-in for Valheim's game assembly (assembly_valheim): Character, Humanoid, Player, BaseAI and
// CharacterAnimEvent - health, stagger, eitr, movement, attacks, bow draw, reloads and the host's input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Simulates characters on the peer that owns them. Each physics step, a Player first turns the
/// host's input into attack starts, bow draws and queued reloads. The shared step then counts down
/// stagger, decays stagger damage, regenerates eitr after a delay, advances the current attack and
/// moves the body. Current health is read from and written to the ZDO, so Spawn sets it only after
/// the components exist. Damage always travels through the RPC to the owner, which applies
/// resistances, handles death and builds up stagger. BaseAI splits everyone into the player side
/// and the rest.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();
    private const float StaggerDuration = 1f, EitrRegenDelay = 1f;

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f; // max health; the current value lives in the ZDO ("health")
    public bool m_tamed;
    public float m_staggerDamageFactor = .5f; // staggers once this share of max health was taken; 0 = never
    public HitData.DamageModifiers m_damageModifiers;
    public float m_speed = 4f, m_runSpeed = 7f;
    public float m_maxEitr = 100f, m_eitrRegen = 2f;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;

    protected bool m_run, m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold;
    protected Vector3 m_moveDir;
    private CapsuleCollider m_collider;
    private CharacterAnimEvent m_animEvent;
    private SEMan m_seman;
    private float m_staggerTimer, m_staggerDamage, m_eitr, m_sinceEitrUse;

    public static List<Character> GetAllCharacters() => s_characters;

    // HOST: builds a character the way the game's prefabs are made (ZNetView, capsule, animation, the component).
    public static T Spawn<T>(string name, Vector3 position, Faction faction, float health, bool tamed = false) where T : Character
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = .5f; capsule.height = 2f; capsule.center = new Vector3(0f, 1f, 0f);
        go.AddComponent<Animator>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<CharacterAnimEvent>();
        if (typeof(Humanoid).IsAssignableFrom(typeof(T))) go.AddComponent<VisEquipment>();
        var character = go.AddComponent<T>();
        character.m_name = name; character.m_faction = faction; character.m_tamed = tamed; character.m_health = health;
        character.SetHealth(health);
        return character;
    }

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_collider = GetComponent<CapsuleCollider>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        if (m_animEvent) { m_animEvent.m_character = this; m_animEvent.m_animator = m_animator; }
        m_seman = new SEMan(this, m_nview);
        m_eitr = m_maxEitr;
        s_characters.Add(this);
        if (m_nview && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    // Only the owner simulates its characters.
    protected bool Simulated => m_nview && m_nview.IsValid() && m_nview.IsOwner() && !IsDead();

    protected virtual void FixedUpdate()
    {
        if (Simulated) CustomFixedUpdate(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void CustomFixedUpdate(float dt)
    {
        if (m_animEvent) m_animEvent.CustomFixedUpdate();
        float speed = m_animator ? m_animator.speed : 1f;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt * speed; // a slowed animation staggers longer
        m_staggerDamage = Mathf.MoveTowards(m_staggerDamage, 0f, m_staggerDamageFactor * GetMaxHealth() / 5f * dt);
        m_seman.Update(dt);
        m_sinceEitrUse += dt;
        if (m_sinceEitrUse >= EitrRegenDelay) m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);
        UpdateAttack(dt * speed);
        if (IsStaggering() || m_moveDir.sqrMagnitude < .0001f) return;
        float move = m_run ? m_runSpeed * GetRunSpeedFactor() : m_speed * GetJogSpeedFactor();
        transform.position += Vector3.ClampMagnitude(m_moveDir, 1f) * move * dt;
    }

    protected virtual void UpdateAttack(float dt) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor() => 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f;

    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > .0001f && !IsStaggering() && !IsDead();

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    public void SetHealth(float health) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, m_health)); }
    public float GetMaxHealth() => m_health;
    public bool IsDead() => GetHealth() <= 0f;
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public virtual bool InAttack() => false;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public Vector3 GetCenterPoint() => m_collider ? transform.TransformPoint(m_collider.center) : transform.position + Vector3.up;

    // Distance from a point to the surface of the body (the capsule's axis minus its radius).
    internal float BodyDistance(Vector3 point)
    {
        float radius = m_collider ? m_collider.radius : .5f, height = m_collider ? m_collider.height : 2f;
        Vector3 center = GetCenterPoint(), half = Vector3.up * Mathf.Max(0f, height / 2f - radius);
        Vector3 a = center - half, ab = half * 2f;
        float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
        return Mathf.Max(0f, Vector3.Distance(point, a + ab * t) - radius);
    }

    /// <summary>
    /// showText is ignored here; in Valheim a positive heal also shows floating heal text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (m_nview && m_nview.IsOwner() && !IsDead() && hp > 0f) SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    }

    // Sends the hit to the owner of this character, serialised like every routed call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        hit.ApplyResistance(m_damageModifiers, out _);
        float damage = hit.m_damage.GetTotalDamage();
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        SetHealth(health);
        if (health <= 0f) { if (m_zanim) m_zanim.SetTrigger("death"); return; }
        m_staggerDamage += damage * hit.m_staggerMultiplier;
        if (m_staggerDamageFactor > 0f && m_staggerDamage >= m_staggerDamageFactor * GetMaxHealth())
        {
            m_staggerDamage = 0f;
            Stagger(hit.m_dir);
        }
    }

    public void Stagger(Vector3 forceDirection)
    {
        if (IsDead()) return;
        m_staggerTimer = StaggerDuration;
        if (m_zanim) m_zanim.SetTrigger("stagger");
    }

    public bool IsStaggering() => m_staggerTimer > 0f;

    public float GetEitr() => m_eitr;
    public void UseEitr(float eitr) { if (eitr <= 0f) return; m_eitr = Mathf.Max(0f, m_eitr - eitr); m_sinceEitrUse = 0f; }
    public bool HaveEitr(float amount = 0f) => amount > 0f ? m_eitr >= amount : m_eitr > 0f;

    // A check only: true when the eitr is there (nothing is spent).
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool TryUseEitr(float eitrUse = 0f) => eitrUse <= 0f || HaveEitr(eitrUse);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public VisEquipment m_visEquipment;
    public Attack m_currentAttack;
    public float m_attackDrawTime;
    public ItemDrop.ItemData m_rightItem, m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => m_currentAttack != null;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (IsBow(m_leftItem) ? m_leftItem : null);
    private static bool IsBow(ItemDrop.ItemData item) => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;

    // Bows and shields go to the left hand, other weapons to the right; two-handed ones free both.
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (item == m_rightItem || item == m_leftItem) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Bow: UnequipItem(m_rightItem); UnequipItem(m_leftItem); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: UnequipItem(m_rightItem); if (IsBow(m_leftItem)) UnequipItem(m_leftItem); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: UnequipItem(m_rightItem); UnequipItem(m_leftItem); m_rightItem = item; break;
            default: return false;
        }
        if (m_visEquipment) m_visEquipment.SetItem(item == m_leftItem, item);
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) { m_rightItem = null; if (m_visEquipment) m_visEquipment.SetItem(false, null); }
        if (item == m_leftItem) { m_leftItem = null; if (m_visEquipment) m_visEquipment.SetItem(true, null); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering()) return false;
        var weapon = GetCurrentWeapon();
        var attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || attack.m_attackType == Attack.AttackType.None) return false;
        if (attack.m_requiresReload && this is Player player && !player.IsWeaponLoaded()) return false;
        var current = attack.Clone();
        if (!current.Start(this, weapon)) return false;
        m_currentAttack = current;
        return true;
    }

    protected override void UpdateAttack(float dt)
    {
        if (m_currentAttack == null) return;
        if (IsStaggering()) { m_currentAttack = null; return; } // a stagger interrupts the attack
        m_currentAttack.Update(dt);
        if (m_currentAttack != null && m_currentAttack.IsDone()) m_currentAttack = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage()
    {
        var attack = GetCurrentWeapon()?.m_shared.m_attack;
        if (attack == null || !attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        return attack.m_drawDurationMin > 0f ? Mathf.Clamp01(m_attackDrawTime / attack.m_drawDurationMin) : 1f;
    }
}

public class Player : Humanoid
{
    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_time, m_duration, m_eitrDrain;
        public string m_animation = "";
    }

    public static Player m_localPlayer;
    private const float QueuedSecondAttackTime = .5f, ActionPause = .3f;

    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private float m_actionQueuePause, m_queuedSecondAttackTimer;
    private string m_actionAnimation;
    private ItemDrop.ItemData m_weaponLoaded;

    // HOST: a player character, made the local one when asked.
    public static Player Spawn(Vector3 position, bool local = true)
    {
        var player = Spawn<Player>("Player", position, Faction.Players, 100f);
        if (local) m_localPlayer = player;
        return player;
    }

    // HOST: this frame's input, as the game's input code sets it. A press lasts one physics step;
    // holds, run and the move direction stay until the next call.
    public void SetControls(bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool run = false, Vector3 moveDir = default)
    {
        m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        m_run = run; m_moveDir = moveDir;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void FixedUpdate()
    {
        if (Simulated)
        {
            float dt = Time.fixedDeltaTime;
            PlayerAttackInput(dt);
            var weapon = GetCurrentWeapon();
            if (weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw) UpdateAttackBowDraw(weapon, dt);
            UpdateWeaponLoading(weapon, dt);
            UpdateActionQueue(dt);
            m_attack = m_secondaryAttack = false;
        }
        base.FixedUpdate();
    }

    public bool InPlaceMode() => false; // the stand-in has no building

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt)
    {
        if (InPlaceMode()) return;
        if (m_queuedSecondAttackTimer > 0f) m_queuedSecondAttackTimer -= dt;
        if (m_secondaryAttack || m_secondaryAttackHold || m_queuedSecondAttackTimer > 0f)
        {
            // A press during an attack is kept for a moment and starts once the attack is over.
            if (InAttack()) { if (m_secondaryAttack) m_queuedSecondAttackTimer = QueuedSecondAttackTime; }
            else if (StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
            return;
        }
        var attack = GetCurrentWeapon()?.m_shared.m_attack;
        if ((m_attack || m_attackHold) && attack != null && !attack.m_bowDraw) StartAttack(null, false);
    }

    // Bows: holding the attack draws, releasing a drawn bow shoots.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (InAttack()) return;
        string state = weapon.m_shared.m_attack.m_drawAnimationState;
        if (m_attackHold)
        {
            m_attackDrawTime += dt;
            if (m_zanim && !string.IsNullOrEmpty(state)) m_zanim.SetBool(state, true);
        }
        else if (m_attackDrawTime > 0f)
        {
            if (m_zanim && !string.IsNullOrEmpty(state)) m_zanim.SetBool(state, false);
            StartAttack(null, false);
            m_attackDrawTime = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        var attack = weapon?.m_shared.m_attack;
        if (attack == null || !attack.m_requiresReload || m_weaponLoaded == weapon || IsReloadActionQueued() || InAttack()) return;
        if (attack.m_reloadEitrDrain > 0f && !TryUseEitr(attack.m_reloadEitrDrain)) return;
        QueueReloadAction();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void QueueReloadAction()
    {
        var weapon = GetCurrentWeapon();
        var attack = weapon?.m_shared.m_attack;
        if (attack == null || IsReloadActionQueued()) return;
        m_actionQueue.Add(new MinorActionData
        {
            m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = attack.m_reloadTime,
            m_animation = attack.m_reloadAnimation, m_eitrDrain = attack.m_reloadEitrDrain
        });
    }

    // Runs the head of the action queue: its animation plays, its time and eitr drain run, and a
    // finished reload loads its weapon. Actions wait during attacks and for a short pause after.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueuePause > 0f) { m_actionQueuePause -= dt; SetActionAnimation(null); return; }
        if (InAttack()) { m_actionQueuePause = ActionPause; SetActionAnimation(null); return; }
        if (m_actionQueue.Count == 0) { SetActionAnimation(null); return; }
        var action = m_actionQueue[0];
        SetActionAnimation(action.m_animation);
        action.m_time += dt;
        if (action.m_eitrDrain > 0f)
        {
            float use = action.m_eitrDrain * dt;
            if (GetEitr() < use) { m_actionQueue.RemoveAt(0); SetActionAnimation(null); return; } // out of eitr: cancelled
            UseEitr(use);
        }
        if (action.m_time < action.m_duration) return;
        m_actionQueue.Remove(action);
        SetActionAnimation(null);
        m_actionQueuePause = ActionPause;
        if (action.m_type == MinorActionData.ActionType.Reload) SetWeaponLoaded(action.m_item);
    }

    private void SetActionAnimation(string animation)
    {
        if (m_actionAnimation == animation) return;
        if (m_zanim && !string.IsNullOrEmpty(m_actionAnimation)) m_zanim.SetBool(m_actionAnimation, false);
        m_actionAnimation = animation;
        if (m_zanim && !string.IsNullOrEmpty(animation)) m_zanim.SetBool(animation, true);
    }

    // The loaded state is also kept in the item's "crossbowLoaded" custom data, as the game does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWeaponLoaded(ItemDrop.ItemData weapon)
    {
        var item = weapon ?? m_weaponLoaded;
        m_weaponLoaded = weapon;
        if (item != null) item.m_customData["crossbowLoaded"] = weapon != null ? "true" : "false";
    }

    public bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();
    public bool IsReloadActionQueued() => m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload);

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!base.EquipItem(item, triggerEquipEffects)) return false;
        if (item.m_shared.m_attack != null && item.m_shared.m_attack.m_requiresReload
            && item.m_customData.TryGetValue("crossbowLoaded", out var loaded) && loaded == "true") m_weaponLoaded = item;
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        base.UnequipItem(item, triggerEquipEffects);
        m_actionQueue.RemoveAll(a => a.m_item == item);
        if (m_weaponLoaded == item) m_weaponLoaded = null;
    }
}

// Players and tamed creatures stand on one side, every other creature on the other.
public static class BaseAI
{
    public static bool IsEnemy(Character a, Character b) => a && b && a != b && PlayerSide(a) != PlayerSide(b);
    private static bool PlayerSide(Character c) => c.m_faction == Character.Faction.Players || c.IsTamed();
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    // Sets the base animation speed each physics step; speed modifiers are applied after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate()
    {
        if (m_animator) m_animator.speed = 1f;
    }
}
