// Stand-in for the Ascended Arsenal weapon mod (BepInEx plugin "catharis.AscendedArsenal"): placeholder
// prefabs (blank art) for its ten weapons, their ammo, projectiles, effects and status effects.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace AscendedArsenal
{
    [BepInPlugin("catharis.AscendedArsenal", "Ascended Arsenal", "1.0.0")]
    public class AscendedArsenalPlugin : BaseUnityPlugin
    {
        const string ArrowAmmo = "$ammo_arrows", BoltAmmo = "$ammo_bolts";
        // Clip name -> length in seconds: the game sounds the enchantments play.
        static readonly (string Name, float Length)[] Sounds = { ("ZAIceshatterHit", 1.2f), ("CC_SuperExplosion", 2.4f), ("Player_Movement_Sword_Hit_M_02", .45f), ("Player_Movement_Sword_Hit_Overlay_M_04", .7f) };
        GameObject container;
        readonly List<GameObject> prefabs = new List<GameObject>();
        readonly List<StatusEffect> statusEffects = new List<StatusEffect>();
        // Held so the clips stay loaded (Resources.FindObjectsOfTypeAll finds them).
        readonly List<AudioClip> clips = new List<AudioClip>();

        void Awake()
        {
            // Prefabs are assets: kept under an inactive root so their scripts never run; copies made with Instantiate are active.
            container = new GameObject("AscendedArsenal_Prefabs");
            container.SetActive(false);
            DontDestroyOnLoad(container);
            // Each clip is made only from its name, its length in samples (for example 1.2 s ×
            // 44100 = 52920) and a mono 44100 Hz format, with no sample data written, so it plays
            // as silence. The game's own clips of these names carry recorded sound.
            foreach (var (name, length) in Sounds) clips.Add(AudioClip.Create(name, (int)(length * 44100), 1, 44100, false));
            Status("NyphrionEquip2", "$se_nyphrion_windblessed");
            Status("ZiraluxEquip", "$se_ziralux_effulgent");

            // Scene prefabs named by the enchantments' visuals.
            Effect("Ignavius_BasicStrike", new Color(1f, .4f, .05f));
            var ultraExplosion = Effect("Ravalon_UltraExplosion", new Color(1f, .3f, .05f), 2f);
            Effect("Ravalon_FiringShot", new Color(1f, .65f, .2f), .4f);
            Effect("Ziralux_ScatterLightning", new Color(.3f, .8f, 1f));
            var shred = Effect("Excevior_ShredSpecial", new Color(.6f, .15f, 1f));
            var prisExplosions = new[] { Effect("Prisvallia_Explosion1", new Color(1f, .4f, .9f), 1.5f), Effect("Prisvallia_Explosion2", new Color(.5f, .4f, 1f), 1.5f) };
            var prisAoe = AreaOfEffect("Prisvallia_Aoe", new Color(.85f, .45f, 1f), ttl: 4f, radius: 4f, interval: .5f, new HitData.DamageTypes { m_spirit = 12f, m_lightning = 8f });
            var lava = AreaOfEffect("Ignavius_Aoe", new Color(1f, .3f, .02f), ttl: 1f, radius: 3f, interval: 1f, new HitData.DamageTypes { m_fire = 40f, m_blunt = 10f }, friendly: true); // lava burns everyone near

            // Projectiles; their hit effects are scene prefabs too.
            var quelShot = Shot("QuelTaliaAwakened_Projectile", new Color(.4f, .9f, 1f), null, Effect("QuelTalia_IceStrike", new Color(.4f, .9f, 1f)));
            var spear = Shot("HastielRageborn_Projectile", new Color(.7f, .1f, .1f), null, Effect("Hastiel_SpearStrike", new Color(.8f, .1f, .1f)));
            Model(spear, "PoleHandle", Vector3.zero, new Vector3(.05f, .05f, 1.6f), new Color(.2f, .1f, .08f));
            Model(spear, "Blade", new Vector3(0, 0, .95f), new Vector3(.12f, .03f, .45f), new Color(.7f, .1f, .1f));
            var ignaviusShot = Shot("Ignavius_Projectile", new Color(1f, .35f, .05f), lava, Effect("Ignavius_InfernalStrike", new Color(1f, .4f, .05f)));
            var seraviShot = Shot("SeraviDeific_Projectile", new Color(1f, .75f, .15f), null, Effect("Seravi_DeificStrike1", new Color(1f, .75f, .15f)));
            var exceviorShot = Shot("ExceviorPenumbral_Projectile", new Color(.6f, .15f, 1f), null, Effect("Excevior_SpecialStrike", new Color(.6f, .15f, 1f)), shred);
            var prisShot = Shot("PrisvalliaIlluminant_Projectile", new Color(.9f, .4f, 1f), prisAoe, prisExplosions);
            var arrowShot = Shot("NyphrionArrow_Projectile", new Color(.3f, 1f, .45f), null);
            var boltShot = Shot("RavalonGunboltT3_Projectile", new Color(1f, .25f, .1f), null, ultraExplosion);
            var rulerGround = Effect("Mavanhar_RulerGround", new Color(.35f, .1f, .65f), 3f);
            Model(rulerGround, "Ground", Vector3.zero, new Vector3(5f, .05f, 5f), new Color(.35f, .1f, .65f));

            // Weapons: melee primaries, secondaries where the weapon has a special attack.
            var quel = Weapon("QuelTaliaAwakened_CL", ItemDrop.ItemData.ItemType.TwoHandedWeapon, new Color(.4f, .9f, 1f), new HitData.DamageTypes { m_slash = 110f, m_frost = 40f }, Melee(Attack.AttackType.Horizontal, "swing_longsword", 2.6f), Ranged("greatsword_secondary", quelShot, 30f));
            var blade = Model(quel, "Blade", new Vector3(0, .8f, 0), new Vector3(.12f, 1.4f, .04f), new Color(.4f, .9f, 1f));
            Child(blade, "tip", new Vector3(0, .7f, 0)); Child(blade, "base", new Vector3(0, -.6f, 0));
            Weapon("HastielRageborn_CL", ItemDrop.ItemData.ItemType.OneHandedWeapon, new Color(.7f, .1f, .1f), new HitData.DamageTypes { m_pierce = 95f, m_fire = 15f }, Melee(Attack.AttackType.Horizontal, "spear_poke", 2.4f), Ranged("spear_throw", spear, 35f));
            var ignavius = Weapon("IgnaviusInfernal_CL", ItemDrop.ItemData.ItemType.TwoHandedWeapon, new Color(1f, .35f, .05f), new HitData.DamageTypes { m_slash = 100f, m_fire = 50f }, Melee(Attack.AttackType.Horizontal, "battleaxe_attack", 2.5f), Ranged("battleaxe_secondary", ignaviusShot, 25f));
            Particles(Child(ignavius, "IgnaviusFlames", new Vector3(0, .9f, 0)), new Color(1f, .4f, .05f), .6f, "Particles/Standard Unlit");
            Weapon("SeraviDeific_CL", ItemDrop.ItemData.ItemType.OneHandedWeapon, new Color(1f, .75f, .15f), new HitData.DamageTypes { m_blunt = 90f, m_spirit = 30f }, Melee(Attack.AttackType.Vertical, "mace_attack", 2.2f), Ranged("mace_secondary", seraviShot, 30f));
            Weapon("MavanharFearborn_CL", ItemDrop.ItemData.ItemType.TwoHandedWeapon, new Color(.35f, .1f, .65f), new HitData.DamageTypes { m_slash = 105f, m_lightning = 35f }, Melee(Attack.AttackType.Horizontal, "scythe_attack", 2.8f), Melee(Attack.AttackType.Area, "scythe_secondary", 3f, rulerGround));
            Weapon("ExceviorPenumbral_CL", ItemDrop.ItemData.ItemType.OneHandedWeapon, new Color(.6f, .15f, 1f), new HitData.DamageTypes { m_slash = 85f, m_poison = 20f }, Melee(Attack.AttackType.Horizontal, "sword_attack", 2.2f), Ranged("sword_secondary", exceviorShot, 30f));
            Weapon("ZiraluxEffulgent_CL", ItemDrop.ItemData.ItemType.OneHandedWeapon, new Color(.3f, .8f, 1f), new HitData.DamageTypes { m_slash = 80f, m_lightning = 30f }, Melee(Attack.AttackType.Horizontal, "sword_attack", 2.2f), Melee(Attack.AttackType.Horizontal, "sword_secondary", 2.2f));

            // Staff: each shot is recharged through the reload, which drains eitr.
            var staffAttack = Ranged("staff_fireball", prisShot, 40f);
            staffAttack.m_requiresReload = true; staffAttack.m_reloadTime = 2f; staffAttack.m_reloadAnimation = "staff_charge"; staffAttack.m_reloadEitrDrain = 25f;
            Weapon("PrisvalliaIlluminant_CL", ItemDrop.ItemData.ItemType.TwoHandedWeapon, new Color(.9f, .4f, 1f), new HitData.DamageTypes { m_spirit = 60f, m_lightning = 40f }, staffAttack, null);

            // Bow and its arrows (the arrow item's attack names the projectile the bow fires).
            var bowAttack = Ranged("bow_fire", arrowShot, 60f);
            bowAttack.m_bowDraw = true; bowAttack.m_drawDurationMin = .8f; bowAttack.m_drawAnimationState = "bow_aim";
            Weapon("NyphrionWindblessed_CL", ItemDrop.ItemData.ItemType.Bow, new Color(.3f, 1f, .45f), new HitData.DamageTypes { m_pierce = 80f }, bowAttack, Ranged("bow_secondary", arrowShot, 60f), ArrowAmmo);
            Ammo("NyphrionArrow_CL", new Color(.3f, 1f, .45f), new HitData.DamageTypes { m_pierce = 25f }, arrowShot, ArrowAmmo);

            // Crossbow that reloads after each shot, firing Ravalon gunbolts.
            Attack Crossbow(string animation) { var a = Ranged(animation, boltShot, 90f); a.m_requiresReload = true; a.m_reloadTime = 2.5f; a.m_reloadAnimation = "reload_crossbow"; return a; }
            var ravalon = Weapon("RavalonAnnihilating_CL", ItemDrop.ItemData.ItemType.TwoHandedWeapon, new Color(1f, .25f, .1f), new HitData.DamageTypes { m_pierce = 120f, m_fire = 20f }, Crossbow("crossbow_fire"), Crossbow("crossbow_secondary"), BoltAmmo);
            // The musket section lies along +z (forward); its front end is the muzzle.
            Model(Child(ravalon, "Loaded", new Vector3(0, .1f, .2f)), "EliteMusketSection", Vector3.zero, new Vector3(.08f, .08f, .9f), new Color(.3f, .3f, .32f), new Vector3(0, 0, .45f));
            Ammo("RavalonGunboltT3_CL", new Color(1f, .25f, .1f), new HitData.DamageTypes { m_pierce = 40f, m_fire = 10f }, boltShot, BoltAmmo);
        }

        static GameObject Child(GameObject parent, string name, Vector3 localPosition) { var go = new GameObject(name); go.transform.SetParent(parent.transform, false); go.transform.localPosition = localPosition; return go; }
        static Sprite Icon(string name) => new Sprite { name = name };

        // A blank mesh (bounds only) with a plain lit material in the given colour.
        static GameObject Model(GameObject parent, string name, Vector3 localPosition, Vector3 size, Color color, Vector3 center = default)
        {
            var go = Child(parent, name, localPosition);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(center, size) };
            var material = new Material(Shader.Find("Standard")) { name = name, color = color };
            material.SetColor("_EmissionColor", color * .4f);
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        // A particle burst tinted by its start colour and an additive particle material (or an emissive one that can glow).
        static void Particles(GameObject go, Color color, float lifetime, string shader = "Legacy Shaders/Particles/Additive")
        {
            var system = go.AddComponent<ParticleSystem>();
            var main = system.main;
            main.startColor = color; main.startLifetime = lifetime; main.startSize = .3f; main.startSpeed = 2f; main.maxParticles = 48;
            var emission = system.emission;
            emission.rateOverTime = 30f;
            var material = new Material(Shader.Find(shader)) { name = go.name + "_Particles" };
            material.SetColor(material.HasProperty("_TintColor") ? "_TintColor" : "_Color", color);
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        }

        // A scene prefab (ZNetScene) under the inactive container.
        GameObject Prefab(string name, bool item = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(container.transform, false);
            if (item) ObjectDB.instance.m_items.Add(go);
            ZNetScene.instance.m_prefabs.Add(go);
            prefabs.Add(go);
            return go;
        }

        // A visual-only effect: a root with a particle child that removes itself after its lifetime.
        GameObject Effect(string name, Color color, float lifetime = 1f, bool timed = true)
        {
            var go = Prefab(name);
            Particles(Child(go, "Particles", Vector3.zero), color, lifetime);
            if (timed) go.AddComponent<EffectLifetime>().m_timeout = lifetime + .5f;
            return go;
        }

        GameObject AreaOfEffect(string name, Color color, float ttl, float radius, float interval, HitData.DamageTypes damage, bool friendly = false)
        {
            var go = Effect(name, color, ttl, timed: false);
            var aoe = go.AddComponent<Aoe>();
            aoe.m_ttl = ttl; aoe.m_radius = radius; aoe.m_hitInterval = interval; aoe.m_damage = damage; aoe.m_hitFriendly = friendly;
            return go;
        }

        GameObject Shot(string name, Color color, GameObject spawnOnHit, params GameObject[] hitEffects)
        {
            var go = Prefab(name);
            Model(go, "Model", Vector3.zero, new Vector3(.1f, .1f, .6f), color);
            var projectile = go.AddComponent<Projectile>();
            projectile.m_ttl = 4f;
            projectile.m_spawnOnHit = spawnOnHit;
            projectile.m_hitEffects = new EffectList { m_effectPrefabs = System.Array.ConvertAll(hitEffects, e => new EffectList.EffectData { m_prefab = e }) };
            return go;
        }

        static Attack Melee(Attack.AttackType type, string animation, float range, GameObject spawnOnHit = null) =>
            new Attack { m_attackType = type, m_attackAnimation = animation, m_attackRange = range, m_attackHeight = 1f, m_attackAngle = 90f, m_spawnOnHit = spawnOnHit };

        static Attack Ranged(string animation, GameObject projectile, float velocity) =>
            new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = animation, m_attackProjectile = projectile, m_projectileVel = velocity, m_projectiles = 1, m_attackRange = 1f, m_attackHeight = 1.4f, m_attackOffset = .2f };

        GameObject Item(string name, ItemDrop.ItemData.ItemType type, HitData.DamageTypes damage, Attack primary, Attack secondary, string ammoType, int maxStack)
        {
            var go = Prefab(name, item: true);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData = new ItemDrop.ItemData
            {
                m_dropPrefab = go,
                m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = "$" + name, m_itemType = type, m_icons = new[] { Icon(name) }, m_damages = damage,
                    m_attack = primary ?? new Attack { m_attackType = Attack.AttackType.None }, m_secondaryAttack = secondary ?? new Attack { m_attackType = Attack.AttackType.None },
                    m_ammoType = ammoType ?? "", m_maxStackSize = maxStack,
                },
            };
            return go;
        }

        GameObject Weapon(string name, ItemDrop.ItemData.ItemType type, Color color, HitData.DamageTypes damage, Attack primary, Attack secondary, string ammoType = null)
        {
            var go = Item(name, type, damage, primary, secondary, ammoType, 1);
            Model(go, "Model", new Vector3(0, .5f, 0), new Vector3(.15f, 1.2f, .15f), color);
            return go;
        }

        void Ammo(string name, Color color, HitData.DamageTypes damage, GameObject projectile, string ammoType)
        {
            var go = Item(name, ItemDrop.ItemData.ItemType.Ammo, damage, new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = projectile }, null, ammoType, 100);
            Model(go, "Model", Vector3.zero, new Vector3(.03f, .03f, .7f), color);
        }

        void Status(string name, string label)
        {
            var effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = name; effect.m_name = label; effect.m_icon = Icon(name);
            ObjectDB.instance.m_StatusEffects.Add(effect);
            statusEffects.Add(effect);
        }

        // Unloading the mod takes its assets out of the game's databases.
        void OnDestroy()
        {
            if (ObjectDB.instance) { ObjectDB.instance.m_items.RemoveAll(prefabs.Contains); ObjectDB.instance.m_StatusEffects.RemoveAll(statusEffects.Contains); }
            if (ZNetScene.instance) ZNetScene.instance.m_prefabs.RemoveAll(prefabs.Contains);
            foreach (var clip in clips) Destroy(clip);
            foreach (var effect in statusEffects) Destroy(effect);
            Destroy(container);
        }
    }

    // Removes a spawned effect copy after its time, as the mod's effect prefabs do; never runs on the prefab itself.
    public class EffectLifetime : MonoBehaviour
    {
        public float m_timeout = 2f;
        void Start() => Destroy(gameObject, m_timeout);
    }
}
