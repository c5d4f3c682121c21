/*
 * Holds the tunable settings for ten weapon-bound effects, plus small combat helpers.
 * Settings.Defaults builds revision 10 with one Rule per Kind. Validate rejects any set that lacks
 * a Kind or rebinds a weapon, then hands each rule to RuleFields. Stamp tags a hit with its effect
 * and source. InstantElement turns fire or frost on generated hits into plain damage. The
 * remaining classes hold the sleep multiplier, hit counting, lava prefab names, item definition
 * JSON and shot cooldowns.
 */
namespace AscendantEnchantments; using HarmonyLib; using Newtonsoft.Json; using System.Collections.Generic; using UnityEngine;
public enum Kind{Ruler,Rampage,FlameKing,Oracle,DeepSleep,Flurry,Overdrive,Impact,Gale,Chariot}
 /// <summary>
 /// Field initializers are the fallback for every value that Defaults does not set on a given Kind.
 /// </summary>
 [JsonConverter(typeof(RuleJsonConverter))] public sealed class Rule{public string Weapon; public float Chance=.2f,GeneratedProcChance=0f,Multiplier=1,Radius=4,Duration=3,Delay=.1f,Cooldown=15,SecondaryMultiplier=1,FieldDuration=5,FieldMultiplier=.05f;
 public int Count=1,MaxCount=5; public float ActionSpeed=1,ReloadSpeed=1,Slow=.6f,HasteStep=.1f,HasteMax=1,Heal=.1f;} public sealed class Settings{ public int Revision;
 /// <summary>
 /// The count of ten matches the members of Kind. Since each weapon must equal its default, only
 /// the numeric fields can be changed.
 /// </summary>
 public static Settings Defaults(){ return new Settings{Revision=10,Effects=new Dictionary<Kind,Rule>{ [Kind.Ruler]=new Rule{Weapon="QuelTaliaAwakened_CL",Chance=.3f,Multiplier=2,Delay=.5f,FieldMultiplier=.1f},[Kind.Rampage]=new Rule{Weapon="HastielRageborn_CL",Chance=.4f,GeneratedProcChance=.2f,Multiplier=.8f,Duration=10,Count=2,MaxCount=5},[Kind.FlameKing]=new Rule{Weapon="IgnaviusInfernal_CL",Multiplier=1.5f,Delay=.6f},[Kind.Oracle]=new Rule{Weapon="SeraviDeific_CL",Chance=1,Multiplier=1.6f,Duration=5,Delay=1},[Kind.DeepSleep]=new Rule{Weapon="MavanharFearborn_CL",Chance=.3f,Multiplier=1.8f},[Kind.Flurry]=new Rule{Weapon="ExceviorPenumbral_CL",Chance=1,Multiplier=.6f,Count=5,MaxCount=5},[Kind.Overdrive]=new Rule{Weapon="ZiraluxEffulgent_CL",Chance=.15f,Multiplier=.2f,Duration=10,HasteMax=2},[Kind.Impact]=new Rule{Weapon="PrisvalliaIlluminant_CL",Chance=.4f,ReloadSpeed=4,Multiplier=.5f,Count=3,Duration=3,SecondaryMultiplier=.2f},[Kind.Gale]=new Rule{Weapon="NyphrionWindblessed_CL",Chance=1,Multiplier=.3f,Duration=8,Delay=.1f,ActionSpeed=10},[Kind.Chariot]=new Rule{Weapon="RavalonAnnihilating_CL",Chance=1,Radius=5.7f,Multiplier=3,Count=3,SecondaryMultiplier=1,Cooldown=10}}}; } public void Validate(){ if(Effects==null||Effects.Count!=10||StaggerImmunePrefabs==null)throw new System.Exception("Expected ten effects and an immunity list");
 foreach(Kind kind in System.Enum.GetValues(typeof(Kind))){ if(!Effects.ContainsKey(kind))throw new System.Exception("Missing "+kind); Rule value=Effects[kind];if(value==null)throw new System.Exception("Missing rule "+kind);if(value.Weapon!=Defaults().Effects[kind].Weapon)throw new System.Exception("Weapon binding is fixed: "+kind);RuleFields.Validate(kind,value);} }
 public Dictionary<Kind,Rule> Effects=new Dictionary<Kind,Rule>(); public string[] StaggerImmunePrefabs=new string[0];}
internal sealed class Stamp {public Kind Kind; public long Ticket; public ZDOID Player; public float Power; public bool Generated,Secondary,Special; public string Weapon;
 /// <summary>
 /// SourceWeapon is not serialized, and Copy is shallow, so copies share the same item reference.
 /// </summary>
 [JsonIgnore] internal ItemDrop.ItemData SourceWeapon; public Stamp Copy(){return (Stamp)MemberwiseClone();} }
/// <summary>
/// An immune target doubles the configured value, so 1.8 becomes 3.6. TickCount with a threshold of
/// 3 returns false, false, true and then starts again from zero. A threshold of 1 or less returns
/// true on every call.
/// </summary>
public static class DamagePolicy{ public static float SleepMultiplier(bool immune,float configured)=>configured*(immune?2:1); public static bool TickCount(ref int count,int threshold){count++;if(count<threshold)return false;count=0;return true;} }
/// <summary>
/// Both the bare prefab name and Unity's "(Clone)" name for spawned copies are matched.
/// </summary>
internal static class LavaPolicy { internal static bool IsLavaExplosion(string prefab)=>prefab=="Ignavius_Aoe"||prefab=="Ignavius_Aoe(Clone)";}
/// <summary>
/// For Kind.Ruler this produces the text keys "$aae_ruler" and "$aae_ruler_desc". The effect is
/// limited to the rule's weapon at Ancient rarity.
/// </summary>
internal static class DefinitionDefaults { internal static string Create(Kind kind,Rule rule)=>JsonConvert.SerializeObject(new{Type=Plugin.Effect(kind),DisplayText="$aae_"+kind.ToString().ToLowerInvariant(),Description="$aae_"+kind.ToString().ToLowerInvariant()+"_desc",Requirements=new{AllowedItemNames=new[]{rule.Weapon},AllowedRarities=new[]{"Ancient"},ExclusiveSelf=true},SelectionWeight=.3,CanBeRunified=false,Prefixes=new[]{"$aae_"+kind.ToString().ToLowerInvariant()},Suffixes=new string[0]},Formatting.Indented); }
/// <summary>
/// The postfix runs after resistances are applied, and only for hits that are stamped and
/// generated. The fire or frost amount moved into plain damage keeps whatever reduction it already
/// received.
/// </summary>
[HarmonyPatch(typeof(HitData),"ApplyResistance")] internal static class InstantElement{ [HarmonyPriority(Priority.Last),HarmonyPostfix] private static void Postfix(HitData __instance){ if(!Plugin.Tags.TryGetValue(__instance,out Stamp stamp)||!stamp.Generated)return; if(stamp.Kind==Kind.FlameKing||stamp.Kind==Kind.Impact){__instance.m_damage.m_damage+=__instance.m_damage.m_fire;__instance.m_damage.m_fire=0;} if(stamp.Kind==Kind.Ruler){__instance.m_damage.m_damage+=__instance.m_damage.m_frost;__instance.m_damage.m_frost=0;} } }
/// <summary>
/// Duration is clamped at zero, so Fired(100,10) gives 110 and Fired(100,-5) gives 100.
/// </summary>
internal sealed class ShotCooldown { internal double ReadyAt{get;private set;} internal void Fired(double now,float duration){ReadyAt=now+System.Math.Max(0,duration);} internal void Clear()=>ReadyAt=0; }
