// Replacement for EpicLoot (the Valheim loot/enchanting mod, not served here): magic effect definitions,
// magic items on ItemData, the firing-weapon helpers, AnimationSpeedManager and its BepInEx plugin.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using EpicLoot.src.Magic;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using Newtonsoft.Json;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "1.0.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony(Info.Metadata.GUID);
            harmony.PatchAll(typeof(EpicLootPlugin).Assembly);
            // EpicLoot sets its definitions up at start; mods register theirs from the event.
            MagicItemEffectDefinitions.SetupMagicItemEffectDefinitions();
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            AnimationSpeedManager.Clear();
        }
    }

    // Plain JSON data: what a file leaves out stays null.
    public class MagicItemEffectRequirements
    {
        public List<string> AllowedItemNames;
        public List<string> AllowedRarities;
        public bool ExclusiveSelf;
    }

    public class MagicItemEffectDefinition
    {
        public string Type;
        public string DisplayText;
        public string Description;
        public MagicItemEffectRequirements Requirements;
        public float SelectionWeight;
        public bool CanBeRunified;
        public List<string> Prefixes;
        public List<string> Suffixes;
    }

    public static class MagicItemEffectDefinitions
    {
        public static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions = new Dictionary<string, MagicItemEffectDefinition>();
        public static event Action OnSetupMagicItemEffectDefinitions;

        /// <summary>Registers a definition, replacing one of the same Type.</summary>
        public static void Add(MagicItemEffectDefinition definition)
        {
            if (string.IsNullOrEmpty(definition?.Type)) throw new ArgumentException("A magic effect definition needs a Type");
            AllDefinitions[definition.Type] = definition;
        }

        /// <summary>Sets the definitions up again: clears them and lets every mod register its own.</summary>
        public static void SetupMagicItemEffectDefinitions()
        {
            AllDefinitions.Clear();
            OnSetupMagicItemEffectDefinitions?.Invoke();
        }
    }

    public static class AnimationSpeedManager
    {
        public delegate double Handler(Character character, double speed);

        private static readonly List<(int Priority, Handler Handler)> handlers = new List<(int, Handler)>();

        /// <summary>Adds a handler; lower priorities run first, equal ones in the order added. Adding an equal
        /// handler again replaces it (a plugin loaded twice does not apply twice).</summary>
        public static void Add(Handler handler, int priority = 400)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            handlers.RemoveAll(h => h.Handler.Equals(handler));
            int at = handlers.FindIndex(h => h.Priority > priority);
            handlers.Insert(at < 0 ? handlers.Count : at, (priority, handler));
        }

        internal static void Clear() => handlers.Clear();

        internal static double Apply(Character character, double speed)
        {
            foreach (var entry in handlers.ToArray()) speed = entry.Handler(character, speed);
            return speed;
        }

        // The game sets the base animation speed in CustomFixedUpdate; the handler chain starts from it.
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class Patch
        {
            [HarmonyPostfix]
            private static void Postfix(CharacterAnimEvent __instance)
            {
                if (!__instance.m_animator || !__instance.m_character) return;
                __instance.m_animator.speed = (float)Apply(__instance.m_character, __instance.m_animator.speed);
            }
        }
    }
}

namespace EpicLoot.src.Magic
{
    public class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;
    }

    public class MagicItem
    {
        public string Rarity;
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();
        public bool HasEffect(string effectType) => Effects.Any(e => e.EffectType == effectType);
    }

    public static class ItemDataExtensions
    {
        // Kept in the item's custom data as JSON, so it travels with copies of the item.
        private const string Key = "randyknapp.mods.epicloot#MagicItem";

        /// <summary>The magic item this item carries, or null.</summary>
        public static MagicItem GetMagicItem(this ItemDrop.ItemData item)
        {
            if (item?.m_customData == null || !item.m_customData.TryGetValue(Key, out string json)) return null;
            return JsonConvert.DeserializeObject<MagicItem>(json);
        }

        /// <summary>EpicLoot's enchanting: makes the item a magic item of that rarity with those effects, each
        /// checked against its registered definition's requirements; throws on a refused effect.</summary>
        public static MagicItem Enchant(this ItemDrop.ItemData item, string rarity, params string[] effectTypes)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            string itemName = item.m_dropPrefab ? item.m_dropPrefab.name : null;
            var magic = new MagicItem { Rarity = rarity };
            foreach (string type in effectTypes)
            {
                if (!MagicItemEffectDefinitions.AllDefinitions.TryGetValue(type, out var definition)) throw new InvalidOperationException($"Unknown magic effect {type}");
                var req = definition.Requirements ?? new MagicItemEffectRequirements();
                if (req.AllowedItemNames != null && req.AllowedItemNames.Count > 0 && !req.AllowedItemNames.Contains(itemName))
                    throw new InvalidOperationException($"{type} is not allowed on {itemName ?? "an item without drop prefab"}");
                if (req.AllowedRarities != null && req.AllowedRarities.Count > 0 && !req.AllowedRarities.Contains(rarity))
                    throw new InvalidOperationException($"{type} is not allowed at rarity {rarity}");
                if (req.ExclusiveSelf && magic.HasEffect(type)) throw new InvalidOperationException($"{type} is exclusive and already on the item");
                magic.Effects.Add(new MagicItemEffect { EffectType = type, EffectValue = 1 });
            }
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[Key] = JsonConvert.SerializeObject(magic);
            return magic;
        }
    }
}

namespace EpicLoot.src.Magic.MagicItemEffects.Helpers
{
    public static class HitSource
    {
        /// <summary>The weapon a hit in progress is attributed to (set around hits that don't come from the held weapon).</summary>
        public static ItemDrop.ItemData FiringWeapon { get; private set; }
    }

    public static class MagicEffectsHelper
    {
        public static ItemDrop.ItemData GetActiveWeapon(Player player) => HitSource.FiringWeapon ?? (player ? player.GetCurrentWeapon() : null);
    }
}
