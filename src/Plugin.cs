/*
 * Adds a set of weapon-bound magic effects to EpicLoot and wires them into combat. On load it
 * builds a config folder, reads settings and one effect definition per Kind, registers the
 * definitions with EpicLoot, loads Korean and English text, and applies Harmony patches. Every two
 * seconds, when there is no ZNet instance or this peer is the server, it rereads changed settings
 * and definition files and syncs them. The patches carry a Stamp, which names the local player's
 * enchanted weapon and effect, from StartAttack to the Attack, then through the thread-static
 * Context.Current to the hits and projectiles that attack creates, where Runtime carries out the
 * effect. RulerField schedules repeating area pulses, and WeaponGlint recolours the weapons of
 * players whose storm or loaded round is active.
 */
using BepInEx;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using EpicLoot;
using EpicLoot.src.Magic;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AscendantEnchantments;

[BepInPlugin(Id, "Ascendant Enchantments", "1.0.8")]
[BepInDependency("catharis.AscendedArsenal", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("Ketanol.DualWieldCore", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used both as the BepInEx plugin id and as the Harmony id, so UnpatchSelf removes only this
    /// plugin's patches.
    /// </summary>
    public const string Id = "local.epicloot.ascendantenchantments";
    internal static ManualLogSource Log;
    internal static Settings ConfigValues;
    /// <summary>
    /// Set only at the end of a successful Awake and cleared in OnDestroy; Update, Snapshot and the
    /// attack prefix do nothing while it is false.
    /// </summary>
    internal static bool Ready;
    internal static string Folder;
    /// <summary>
    /// Holds one definition per Kind once loaded; ReloadDefinitions swaps its contents only after
    /// every file has parsed, and Register hands these objects to EpicLoot.
    /// </summary>
    readonly internal static List<MagicItemEffectDefinition> Definitions = new();
    private Harmony harmony;
    private float checkAt;
    private DateTime lastWrite;
    /// <summary>
    /// Last-write ticks of all effect files joined with '|'. It starts empty, so the first
    /// ReloadDefinitions call always loads.
    /// </summary>
    private string definitionSignature = "";

    internal static double Now => Time.time;

    internal static Rule Rule(Kind k) => ConfigValues.Effects[k];

    /// <summary>
    /// Example: Kind.Ruler gives "AAE_Ruler", the Type each definition file must carry and the name
    /// that HasEffect is checked against.
    /// </summary>
    internal static string Effect(Kind k) => "AAE_" + k;

    /// <summary>
    /// The whole setup runs inside one try: any failure leaves Ready false and removes the patches
    /// already applied, so Update and the patches skip their work.
    /// </summary>
    void Awake()
    {
        Log = Logger;
        try
        {
            Folder = Path.Combine(Paths.ConfigPath, "AscendantEnchantments");
            Directory.CreateDirectory(Path.Combine(Folder, "effects"));
            Directory.CreateDirectory(Path.Combine(Folder, "localizations"));
            Migration.Apply(Folder);
            string file = Path.Combine(Folder, "settings.json");
            // Only a missing file is filled with defaults; an existing file is parsed as it is,
            // and Validate must accept it or Awake fails.
            if (!File.Exists(file)) File.WriteAllText(file, JsonConvert.SerializeObject(Settings.Defaults(), Formatting.Indented));
            ConfigValues = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(file));
            ConfigValues.Validate();
            lastWrite = File.GetLastWriteTimeUtc(file);
            foreach (Kind k in System.Enum.GetValues(typeof(Kind)))
            {
                string f = Path.Combine(Folder, "effects", k + ".json");
                // Missing per-Kind files are generated from that Kind's rule, so settings must be
                // loaded before this loop.
                if (!File.Exists(f)) File.WriteAllText(f, DefinitionDefaults.Create(k, Rule(k)));
                Definitions.Add(JsonConvert.DeserializeObject<MagicItemEffectDefinition>(File.ReadAllText(f)));
            }
            // Because definitionSignature starts empty, this rereads every file, checks it and
            // replaces the list just filled with checked copies restricted to the configured
            // weapon.
            ReloadDefinitions();
            LoadLocalization();
            // Subscribing lets Register add these definitions again whenever EpicLoot runs its
            // definition setup; the direct call adds them to the current set.
            MagicItemEffectDefinitions.OnSetupMagicItemEffectDefinitions += Register;
            Register();
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Compatibility.Apply(harmony);
            // AnimationSpeedManager is reached by name. The delegate is built for the type of
            // Add's first parameter, so AnimationSpeed.Modify can be passed without naming that
            // type, and 0 is passed as Add's second argument.
            var animation = AccessTools.Method(AccessTools.TypeByName("EpicLoot.AnimationSpeedManager"), "Add");
            var modifier = Delegate.CreateDelegate(animation.GetParameters()[0].ParameterType, AccessTools.Method(typeof(AnimationSpeed), nameof(AnimationSpeed.Modify)));
            animation.Invoke(null, new object[] { modifier, 0 });
            Ready = true;
        }
        catch (Exception e)
        {
            // harmony is still null if the failure came before patching; otherwise every patch
            // under this id is removed.
            harmony?.UnpatchSelf();
            Log.LogError("Ascendant Enchantments disabled: " + e);
        }
    }

    /// <summary>
    /// Built-in text is indexed by each Kind's numeric value, so the order of Kind must match these
    /// arrays. Keys are "aae_" plus the lowercased Kind name; for example, Kind.Chariot gives
    /// "aae_chariot" and "aae_chariot_desc".
    /// </summary>
    void LoadLocalization()
    {
        string[] English = { "Sovereign", "Rampage", "Flame King", "Oracle", "Deep Sleep", "Flurry", "Overdrive", "Magical Impact", "Raging Wind", "Chariot" };
        string[] EnglishText = {
            "Hits may drop an ice blade, slowing nearby enemies and leaving a damaging frost field.",
            "Hits may summon two seeking spears. Spear hits can also trigger this effect; spear kills replenish up to five.",
            "Hits may ignite an enemy, causing a chain of explosions.",
            "Secondary attacks slash nearby enemies and create a sanctuary that heals you and allies.",
            "Hits may call down nightmare lightning, extending stagger. Stagger-immune enemies take double damage.",
            "Every fifth hit unleashes five rapid slashes against nearby enemies.",
            "Hits may grant acceleration. Further hits increase attack speed and primary attacks call down lightning.",
            "Hits may trigger three rainbow explosions, leave a magic field, and greatly speed up your next recharge.",
            "Secondary attack summons a storm. Rapidly fire without consuming arrows and fire extra arrows from your bow.",
            "Special rounds call down three explosive rounds that track the enemy hit, or strike the impact point on a miss."};
        string[] Korean = { "지배자", "폭주", "염왕", "신탁", "깊은 수면", "난도", "초가속", "매지컬 임팩트", "거센 바람", "전차" };
        string[] KoreanText = {
            "공격 시 일정 확률로 얼음검을 떨어뜨려 주변 적을 둔화시키고 얼음 장판을 남깁니다.",
            "공격 시 추적창 2개를 소환할 수 있습니다. 창의 적중으로도 발동하며, 창으로 처치하면 최대 5개까지 보충됩니다.",
            "공격 시 일정 확률로 적을 점화해 연쇄 폭발을 일으킵니다.",
            "특수공격으로 주변 적을 베고 자신과 아군을 치유하는 성역을 생성합니다.",
            "공격 시 일정 확률로 악몽의 번개를 내립니다. 적을 오래 비틀거리게 하며, 비틀림 면역인 적에게는 피해가 두 배가 됩니다.",
            "5회 적중할 때마다 주변 적을 빠르게 다섯 번 베어냅니다.",
            "공격 시 일정 확률로 가속합니다. 적중할수록 공격이 빨라지고 기본공격에 번개가 발생합니다.",
            "공격 시 일정 확률로 무지개 폭발을 세 번 일으키고 마법 장판을 남기며, 다음 충전이 크게 빨라집니다.",
            "특수공격으로 폭풍을 불러냅니다. 화살 소모 없이 빠르게 연사하며 활에서 추가 화살이 발사됩니다.",
            "특수탄 적중 시 세 발의 폭발탄이 대상을 추적합니다. 빗나가면 착탄 지점을 공격합니다."};
        Dictionary<string,string> ko = new(), en = new();
        foreach (Kind k in System.Enum.GetValues(typeof(Kind)))
        {
            string key = "aae_" + k.ToString().ToLowerInvariant();
            ko[key] = Korean[(int)k];
            en[key] = English[(int)k];
            ko[key + "_desc"] = KoreanText[(int)k];
            en[key + "_desc"] = EnglishText[(int)k];
        }
        ko["aae_acceleration"] = "가속";
        ko["aae_storm"] = "폭풍";
        en["aae_acceleration"] = "Acceleration";
        en["aae_storm"] = "Storm";
        // {0} is filled with the remaining time when the message is formatted.
        ko["aae_chariot_cooldown"] = "라발론이 파멸의 힘을 재충전하고 있다... ({0}초)";
        en["aae_chariot_cooldown"] = "Ravalon is recharging its annihilating power... ({0}s)";
        ko["aae_gale_cooldown"] = "니프리온이 폭풍의 힘을 모으고 있다... ({0}초)";
        en["aae_gale_cooldown"] = "Nyphrion is gathering the storm... ({0}s)";
        ko["aae_chariot_ready"] = "전차 · 특수탄";
        en["aae_chariot_ready"] = "Chariot · Special Round";
        CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
        foreach ((string lang, Dictionary<string,string> data) in new[] {("Korean", ko), ("English", en)})
        {
            string file = Path.Combine(Folder, "localizations", lang + ".json");
            // A missing language file is written with the built-in text. An existing file only
            // gains the keys it lacks, so edited entries are kept.
            if (!File.Exists(file)) File.WriteAllText(file, JsonConvert.SerializeObject(data, Formatting.Indented));
            Dictionary<string,string> translations = JsonConvert.DeserializeObject<Dictionary<string,string>>(File.ReadAllText(file));
            bool changed = false;
            foreach (var entry in data)
                if (!translations.ContainsKey(entry.Key)) { translations[entry.Key] = entry.Value; changed = true; }
            if (changed) File.WriteAllText(file, JsonConvert.SerializeObject(translations, Formatting.Indented));
            // Built-in text is added first and the file second, so for each key the file's value
            // is applied last.
            localization.AddJsonFile(lang, JsonConvert.SerializeObject(data));
            localization.AddJsonFile(lang, File.ReadAllText(file));
        }
    }

    /// <summary>
    /// Does nothing when no effect file's timestamp has changed. Every file is parsed and checked
    /// into a separate list before Definitions is touched. One bad file therefore throws, keeps the
    /// old definitions and leaves the signature unset, so the next check tries again.
    /// </summary>
    private void ReloadDefinitions()
    {
        string[] files = Enum.GetValues(typeof(Kind)).Cast<Kind>().Select(k => Path.Combine(Folder, "effects", k + ".json")).ToArray();
        string signature = string.Join("|", files.Select(f => File.GetLastWriteTimeUtc(f).Ticks));
        if (signature == definitionSignature) return;
        List<MagicItemEffectDefinition> loaded = new();
        foreach (Kind k in System.Enum.GetValues(typeof(Kind)))
        {
            MagicItemEffectDefinition loadedDefinition = JsonConvert.DeserializeObject<MagicItemEffectDefinition>(File.ReadAllText(Path.Combine(Folder, "effects", k + ".json")));
            if (loadedDefinition == null || loadedDefinition.Type != Effect(k) || loadedDefinition.Requirements == null) throw new Exception("Invalid definition " + k);
            // The item restriction and the ExclusiveSelf flag are always set here, whatever the
            // file says, so each effect is limited to its configured weapon.
            loadedDefinition.Requirements.AllowedItemNames = new List<string> { Rule(k).Weapon };
            loadedDefinition.Requirements.ExclusiveSelf = true;
            loaded.Add(loadedDefinition);
        }
        Definitions.Clear();
        Definitions.AddRange(loaded);
        Register();
        definitionSignature = signature;
        Net.Sync();
    }

    /// <summary>
    /// Adds a definition only when EpicLoot has none of that Type or holds a different object for
    /// it, so repeated calls after an unchanged reload add nothing.
    /// </summary>
    internal static void Register()
    {
        foreach (MagicItemEffectDefinition loadedDefinition in Definitions)
            if (!MagicItemEffectDefinitions.AllDefinitions.TryGetValue(loadedDefinition.Type, out MagicItemEffectDefinition registered) || registered != loadedDefinition)
                MagicItemEffectDefinitions.Add(loadedDefinition);
    }

    /// <summary>
    /// Per-frame work runs every frame once Ready is set, and a visual failure is reported without
    /// stopping the later steps. File checks run at most every two seconds and only when there is
    /// no ZNet instance or this peer is the server.
    /// </summary>
    void Update()
    {
        if (!Ready) return;
        Net.Update();
        CombatQueue.Flush();
        Runtime.Update();
        try { Visuals.Update(); }
        catch (Exception error) { CombatFault.Report("Visual update", error); }
        if (Time.time < checkAt) return;
        checkAt = Time.time + 2f;
        if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
        try
        {
            string file = Path.Combine(Folder, "settings.json");
            DateTime time = File.GetLastWriteTimeUtc(file);
            // Settings are validated before they are assigned, so a broken edit leaves the
            // previous settings in force. Because lastWrite is not updated, the file is retried
            // and warned about every two seconds.
            if (time != lastWrite)
            {
                Settings loaded = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(file));
                loaded.Validate();
                ConfigValues = loaded;
                lastWrite = time;
                Net.Sync();
            }
            // Definition files are checked on every pass, whether or not the settings changed.
            ReloadDefinitions();
        }
        catch (Exception e) { Log.LogWarning("Settings unchanged: " + e.Message); }
    }

    /// <summary>
    /// Ready is cleared first, so Update stops before the patches and runtime state are torn down.
    /// </summary>
    void OnDestroy()
    {
        Ready = false;
        MagicItemEffectDefinitions.OnSetupMagicItemEffectDefinitions -= Register;
        harmony?.UnpatchSelf();
        Runtime.Clear();
        Visuals.Clear();
    }

    /// <summary>
    /// Weak keys let a tag disappear together with its HitData, so no manual cleanup is needed.
    /// </summary>
    internal static readonly ConditionalWeakTable<HitData, Stamp> Tags = new();
    internal static ZNetView View(Character c) => c ? c.GetComponent<ZNetView>() : null;
    /// <summary>
    /// True only for a live, non-player, untamed character that BaseAI considers hostile to the
    /// player; a null or destroyed object on either side gives false.
    /// </summary>
    internal static bool Enemy(Character c, Character player) => c && player && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && BaseAI.IsEnemy(player, c);
    /// <summary>
    /// Returns null when there is no scene, when the id has no live instance, or when that instance
    /// has no Character.
    /// </summary>
    internal static Character Find(ZDOID id)
    {
        GameObject o = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        return o ? o.GetComponent<Character>() : null;
    }

    /// <summary>
    /// Returns a Stamp only for the local player holding a magic item whose prefab name is the
    /// weapon configured for some Kind and that carries that Kind's effect; the first matching Kind
    /// in enum order wins. Power is the weapon's total damage at this moment, and each stamp takes
    /// a fresh ticket from Net.
    /// </summary>
    internal static Stamp Snapshot(Player p, ItemDrop.ItemData w, bool secondary = false)
    {
        if (!Ready || !p || p != Player.m_localPlayer || w == null || !w.m_dropPrefab) return null;
        MagicItem item = w.GetMagicItem();
        if (item == null) return null;
        foreach (Kind k in System.Enum.GetValues(typeof(Kind)))
            if (w.m_dropPrefab.name == Rule(k).Weapon && item.HasEffect(Effect(k)))
                return new Stamp { Kind = k, Weapon = w.m_dropPrefab.name, Player = p.GetZDOID(), Power = w.GetDamage().GetTotalDamage(), SourceWeapon = w, Secondary = secondary, Ticket = Net.NextTicket() };
        return null;
    }

    /// <summary>
    /// Uses the weapon EpicLoot reports as active, always as a primary attack.
    /// </summary>
    internal static Stamp Current(Player p) => Snapshot(p, MagicEffectsHelper.GetActiveWeapon(p), false);

    /// <summary>
    /// ConditionalWeakTable.Add throws on an existing key, so any older tag is removed first and
    /// the newest stamp wins.
    /// </summary>
    internal static void Tag(HitData hit, Stamp s) { Tags.Remove(hit); Tags.Add(hit, s); }
}

/// <summary>
/// Only one field pulses at a time: each Start takes a new generation id, and callbacks scheduled
/// under an older id do nothing when they fire.
/// </summary>
internal static class RulerField
{
    private static readonly FieldGeneration generation = new();
    internal static void Clear() { generation.Replace(); }
    internal static void Start(Stamp hit, Vector3 position)
    {
        // The field is placed at ground height under the hit point rather than at the hit's own
        // height.
        if (ZoneSystem.instance) position.y = ZoneSystem.instance.GetGroundHeight(position);
        Rule rule = Plugin.Rule(Kind.Ruler);
        long id = generation.Replace();
        // The field works on a copy marked Special, so the triggering stamp is left unchanged.
        Stamp stamp = hit.Copy();
        stamp.Special = true;
        float duration = rule.FieldDuration, multiplier = rule.FieldMultiplier, radius = rule.Radius;
        Net.RulerField(stamp.Player, id, position, duration);
        // One area pulse per whole second. A duration of 4.5 gives pulses at 1, 2, 3 and 4
        // seconds, and a duration under 1 gives none.
        for (int second = 1; second <= Math.Floor(duration); second++)
            Runtime.Later(second, () => { if (generation.IsCurrent(id)) Runtime.Area(stamp, position, multiplier, radius); });
    }
}

/// <summary>
/// Each entry holds copied materials and the originals, so Dispose can put the originals back.
/// </summary>
internal static class WeaponGlint
{
    private sealed class Surface { public Renderer Renderer; public Material[] Original, Glow; public Color[] Base; }
    private sealed class Entry { public GameObject Weapon; public Color Color; public readonly List<Surface> Surfaces = new(); }
    private static readonly Dictionary<Player, Entry> entries = new();
    private static readonly string[] ColorKeys = { "_Color", "_BaseColor", "_TintColor" };
    private static Texture2D stripes;
    private static Player[] players = new Player[0];
    private static double inspectAt;

    /// <summary>
    /// Builds a 64×64 grey texture once, with diagonal bands repeating every 32 steps of x + 2y.
    /// For example, phase 0.5 gives a value of 1.0; more than 1/6 away from 0.5 the bracket is zero
    /// and the value stays at 0.08, so each bright band covers about a third of the period.
    /// </summary>
    private static void Texture()
    {
        if (stripes) return;
        stripes = new Texture2D(64, 64);
        stripes.wrapMode = TextureWrapMode.Repeat;
        Color[] pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float phase = ((x + y * 2) % 32) / 32f;
                float value = 0.08f + 0.92f * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs(phase - 0.5f) * 6f), 2f);
                pixels[y * 64 + x] = new Color(value, value, value, 1f);
            }
        stripes.SetPixels(pixels);
        stripes.Apply();
    }
    /// <summary>
    /// The bow glow reads the left-hand instance and other weapons the right. If that slot is empty
    /// or has no renderer, the other hand is used; null is returned when there is no VisEquipment.
    /// </summary>
    private static GameObject Weapon(Player p, bool bow)
    {
        VisEquipment equipment = AccessTools.Field(typeof(Humanoid), "m_visEquipment").GetValue(p) as VisEquipment;
        if (!equipment) return null;
        FieldInfo field = AccessTools.Field(typeof(VisEquipment), bow ? "m_leftItemInstance" : "m_rightItemInstance");
        GameObject item = field?.GetValue(equipment) as GameObject;
        if (!item || item.GetComponentsInChildren<Renderer>(true).Length == 0)
        {
            FieldInfo fallback = AccessTools.Field(typeof(VisEquipment), bow ? "m_rightItemInstance" : "m_leftItemInstance");
            item = fallback?.GetValue(equipment) as GameObject;
        }
        return item;
    }
    private static Entry Create(GameObject weapon, bool bow)
    {
        Texture();
        // Green for the storm glow, red for the loaded-round glow.
        Entry entry = new() { Weapon = weapon, Color = bow ? new Color(.04f, 1f, .2f) : new Color(1f, .04f, .01f) };
        try
        {
            foreach (Renderer renderer in weapon.GetComponentsInChildren<Renderer>(true))
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    // Copies are made per renderer, so only this weapon instance changes; null
                    // material slots stay null in the copy array.
                    Material[] originals = renderer.sharedMaterials, copies = new Material[originals.Length];
                    Color[] bases = new Color[originals.Length];
                    for (int index = 0; index < originals.Length; index++)
                        if (originals[index])
                        {
                            copies[index] = new Material(originals[index]);
                            Material copy = copies[index];
                            // The base colour, white when there is no _Color, is the starting
                            // point Update blends from toward the glow colour.
                            bases[index] = copy.HasProperty("_Color") ? copy.GetColor("_Color") : Color.white;
                            copy.EnableKeyword("_EMISSION");
                            if (copy.HasProperty("_EmissionMap")) { copy.SetTexture("_EmissionMap", stripes); copy.SetTextureScale("_EmissionMap", new Vector2(3f, 3f)); }
                        }
                    entry.Surfaces.Add(new Surface { Renderer = renderer, Original = originals, Glow = copies, Base = bases });
                    renderer.sharedMaterials = copies;
                }
            return entry;
        }
        catch { Dispose(entry); throw; }
    }
    /// <summary>
    /// Restores an original only where the renderer still holds this entry's copy, leaving slots
    /// that something else has since replaced. It then destroys every copy.
    /// </summary>
    private static void Dispose(Entry e)
    {
        foreach (Surface s in e.Surfaces)
        {
            if (s.Renderer)
            {
                Material[] current = s.Renderer.sharedMaterials;
                for (int index = 0; index < current.Length && index < s.Glow.Length; index++)
                    if (current[index] == s.Glow[index]) current[index] = s.Original[index];
                s.Renderer.sharedMaterials = current;
            }
            foreach (Material material in s.Glow) if (material) UnityEngine.Object.Destroy(material);
        }
    }
    private static void Remove(Player p)
    {
        if (!entries.TryGetValue(p, out Entry e)) return;
        Dispose(e);
        entries.Remove(p);
    }
    /// <summary>
    /// Only the local player gets an icon. The status effect is found by the key's stable hash. An
    /// existing effect only gets an icon if it has none; a new one is built from a template with
    /// the current weapon's first icon, and the template is destroyed after being added.
    /// </summary>
    private static void Icon(Player p, bool active, bool bow)
    {
        if (p != Player.m_localPlayer) return;
        string key = bow ? "AAE_Storm" : "AAE_ChariotReady";
        SEMan manager = p.GetSEMan();
        if (!active) { manager.RemoveStatusEffect(key.GetStableHashCode(), true); return; }
        StatusEffect effect = manager.GetStatusEffect(key.GetStableHashCode());
        if (effect)
        {
            if (!effect.m_icon)
            {
                Sprite[] sprites = p.GetCurrentWeapon()?.m_shared.m_icons;
                if (sprites != null && sprites.Length > 0) effect.m_icon = sprites[0];
            }
            return;
        }
        StatusEffect status = ScriptableObject.CreateInstance<StatusEffect>();
        status.name = key;
        status.m_name = bow ? "$aae_storm" : "$aae_chariot_ready";
        status.m_ttl = 0f;
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        if (weapon?.m_shared.m_icons != null && weapon.m_shared.m_icons.Length > 0) status.m_icon = weapon.m_shared.m_icons[0];
        manager.AddStatusEffect(status, true);
        UnityEngine.Object.Destroy(status);
    }
    /// <summary>
    /// With no local player, everything is cleared. The player list is refreshed at most every 0.2
    /// seconds, while colours are pulsed every frame.
    /// </summary>
    internal static void Update()
    {
        if (!Player.m_localPlayer)
        {
            if (entries.Count > 0 || players.Length > 0) Clear();
            return;
        }
        if (Plugin.Now >= inspectAt)
        {
            inspectAt = Plugin.Now + .2;
            players = Character.GetAllCharacters().OfType<Player>().ToArray();
            foreach (Player stale in entries.Keys.ToArray()) if (!stale || !players.Contains(stale)) Remove(stale);
        }
        foreach (Player p in players)
        {
            if (!p) continue;
            bool local = p == Player.m_localPlayer;
            ZNetView view = Plugin.View(p);
            // && binds tighter than ||, so the runtime flags count only for the local player. Any
            // player, including the local one, can also be lit by the networked storm state or,
            // for the loaded round, by the ZDO flag.
            bool active = local && Runtime.StormActive || ControlState.Active(p, "aae_storm_end");
            bool ready = local && Runtime.ShellReadyForCurrent || view && view.IsValid() && view.GetZDO().GetBool("aae_chariot_glint");
            if (p.IsDead()) { active = false; ready = false; }
            Icon(p, ready, false);
            Icon(p, active, true);
            // When both glows are on, the storm (bow) glow wins. If the equipped weapon object has
            // changed, the old entry is disposed and a new one is built.
            GameObject target = active || ready ? Weapon(p, active) : null;
            Entry entry = null;
            if (entries.TryGetValue(p, out entry) && entry.Weapon != target) { Remove(p); entry = null; }
            if (!target) continue;
            if (entry == null)
            {
                try { entry = Create(target, active); entries[p] = entry; }
                catch (Exception e) { Plugin.Log.LogWarning("Weapon glow failed: " + e.Message); continue; }
            }
            // pulse swings between 0.35 and 0.75, so the emission is between 6.4 and 8.0 times the
            // glow colour.
            float pulse = .55f + .2f * Mathf.Sin((float)Plugin.Now * 7f);
            foreach (Surface surface in entry.Surfaces)
                for (int index = 0; index < surface.Glow.Length; index++)
                {
                    Material material = surface.Glow[index];
                    if (!material) continue;
                    foreach (string key in ColorKeys)
                        if (material.HasProperty(key))
                        {
                            Color color = Color.Lerp(surface.Base[index], entry.Color, pulse);
                            // Alpha is taken from the original colour, so transparency does not
                            // change.
                            color.a = surface.Base[index].a;
                            material.SetColor(key, color);
                        }
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", entry.Color * (5f + 4f * pulse));
                    // The stripes scroll over time, by 0.4 units per second in x and -0.2 in y.
                    if (material.HasProperty("_EmissionMap")) material.SetTextureOffset("_EmissionMap", new Vector2((float)Plugin.Now * .4f, (float)Plugin.Now * -.2f));
                }
        }
    }
    /// <summary>
    /// Destroying the texture makes the Unity null check in Texture fail, so the next Create
    /// rebuilds it.
    /// </summary>
    internal static void Clear()
    {
        foreach (Player p in entries.Keys.ToArray()) Remove(p);
        players = new Player[0];
        inspectAt = 0;
        if (stripes) UnityEngine.Object.Destroy(stripes);
    }
}

/// <summary>
/// Stamps for attacks and projectiles are held weakly by instance. Current is the stamp of the
/// attack whose code is running on this thread; it is saved and restored around each patched call.
/// </summary>
internal static class Context
{
    internal static readonly ConditionalWeakTable<Attack, Stamp> Attacks = new();
    internal static readonly ConditionalWeakTable<Projectile, Stamp> Projectiles = new();
    internal static readonly FieldInfo Weapon = AccessTools.Field(typeof(Attack), "m_weapon");
    internal static readonly FieldInfo CharacterField = AccessTools.Field(typeof(Attack), "m_character");
    [ThreadStatic] internal static Stamp Current;
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
static class BeginAttack
{
    [HarmonyPrefix]
    static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result, out Stamp __state)
    {
        __state = null;
        try
        {
            if (!Plugin.Ready || __instance != Player.m_localPlayer) return true;
            Player player = __instance as Player;
            Runtime.RestoreShell(player);
            Stamp s = Plugin.Snapshot(player, player.GetCurrentWeapon(), secondaryAttack);
            if (s == null) return true;
            // A Chariot primary attack is refused while a round is loading.
            if (!secondaryAttack && s.Kind == Kind.Chariot && Runtime.ShellLoading) { __result = false; return false; }
            // The secondary attack of Gale and Chariot is replaced by Runtime.Activate, whose
            // result becomes StartAttack's result; the game's own secondary attack does not run.
            if (secondaryAttack && (s.Kind == Kind.Gale || s.Kind == Kind.Chariot)) { __result = Runtime.Activate(s); return false; }
            // Only this branch sets __state. The branches that skip the original leave it null, so
            // the postfix does nothing for them.
            __state = s;
            return true;
        }
        catch (Exception error) { __state = null; CombatFault.Report("Attack snapshot", error); return true; }
    }
    [HarmonyPostfix]
    static void Postfix(Humanoid __instance, bool __result, Stamp __state)
    {
        if (!__result || __state == null) return;
        // The stamp is bound to the Attack the game has just started, read from Humanoid's private
        // field.
        if (AccessTools.Field(typeof(Humanoid), "m_currentAttack").GetValue(__instance) is Attack attack)
        { Context.Attacks.Remove(attack); Context.Attacks.Add(attack, __state); }
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
static class MeleeContext
{
    /// <summary>
    /// Saves the outer Current in __state and makes the attack's stamp current while the trigger
    /// runs; the finalizer restores it even when the trigger throws.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(Attack __instance, out Stamp __state)
    {
        __state = Context.Current;
        if (Context.Attacks.TryGetValue(__instance, out Stamp s)) Context.Current = s;
    }
    [HarmonyPostfix]
    static void Postfix(Attack __instance, bool __runOriginal)
    {
        // The Oracle secondary effect runs after the trigger, and only if the original method
        // actually ran.
        if (__runOriginal && Context.Attacks.TryGetValue(__instance, out Stamp s) && s.Kind == Kind.Oracle && s.Secondary) Runtime.Oracle(s);
    }
    [HarmonyFinalizer]
    static Exception Finalizer(Exception __exception, Stamp __state)
    {
        // Returning the exception unchanged lets it propagate after Current is restored.
        Context.Current = __state; return __exception;
    }
}

[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
static class FireContext
{
    [HarmonyPrefix]
    static void Prefix(Attack __instance, out Stamp __state)
    {
        __state = Context.Current;
        try
        {
            // An attack with no recorded stamp gets one from its own weapon when it belongs to the
            // local player.
            if (Context.Attacks.TryGetValue(__instance, out Stamp s)) { Context.Current = s; return; }
            Player p = Context.CharacterField.GetValue(__instance) as Player;
            if (p && p == Player.m_localPlayer) Context.Current = Plugin.Snapshot(p, Context.Weapon.GetValue(__instance) as ItemDrop.ItemData);
        }
        catch (Exception error) { Context.Current = null; CombatFault.Report("Projectile context", error); }
    }
    [HarmonyFinalizer]
    static Exception Finalizer(Exception __exception, Stamp __state)
    {
        Context.Current = __state; return __exception;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
static class HitContext
{
    [HarmonyPrefix]
    static void Prefix(HitData hit)
    {
        // A hit dealt while an attack's stamp is current carries that stamp; a hit that is already
        // tagged, such as the plugin's own generated damage, keeps its own.
        Stamp s = Context.Current;
        if (s == null || hit == null || Plugin.Tags.TryGetValue(hit, out _)) return;
        Plugin.Tag(hit, s);
        SourceWeapons.Remember(s);
    }
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
static class ShotContext
{
    /// <summary>
    /// __state tells the postfix whether this shot consumed the loaded round.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(HitData hitData, out bool __state)
    {
        __state = false;
        Stamp s = Context.Current;
        if (s == null || hitData == null) return;
        // A Chariot shot spends the loaded round once, and that round hits for Multiplier times its
        // damage.
        if (s.Kind == Kind.Chariot && Runtime.ConsumeShell()) { hitData.ApplyModifier(Plugin.Rule(Kind.Chariot).Multiplier); __state = true; }
        Plugin.Tag(hitData, s);
    }
    [HarmonyPostfix]
    static void Postfix(Projectile __instance, Vector3 velocity, bool __state)
    {
        Stamp s = Context.Current;
        if (s == null) return;
        // Remove comes before Add because ConditionalWeakTable.Add throws on a key already
        // present.
        Context.Projectiles.Remove(__instance);
        Context.Projectiles.Add(__instance, s);
        SourceWeapons.Remember(s);
        if (s.Kind == Kind.Impact) ImpactReload.Shot(s);
        // Only a shot that consumed the round is tracked as a shell.
        if (__state) Runtime.TrackShell(__instance, s);
        // EchoShot sets its arrow up with no context, so an echo is never echoed.
        if (s.Kind == Kind.Gale && Runtime.StormActive) Runtime.EchoShot(s, __instance.transform.position, velocity, __instance.gameObject.name.Replace("(Clone)", ""));
    }
}

/// <summary>
/// Runs before the game handles a projectile hit and passes the hit point and the character
/// resolved from the collider to Runtime; a failure is reported, and the hit still goes ahead.
/// </summary>
[HarmonyPatch(typeof(Projectile), "OnHit")]
static class ShellHit
{
    [HarmonyPrefix]
    static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint)
    {
        try { Runtime.ShellImpact(__instance, hitPoint, HitTarget.Resolve(collider)); }
        catch (Exception error) { CombatFault.Report("Shell impact", error); }
    }
}
