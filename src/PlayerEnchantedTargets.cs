/*
 * Harmony patches apply enchantment effects through time markers stored in milliseconds on
 * characters' network objects. Stamped hits are handled by the target's owner: a player's own hits
 * are queued, plugin-generated hits set slow or sleep markers, and generated Rampage hits report
 * back whether they killed. Jog, run and animation speed are scaled wherever a marker's end time
 * is still in the future. Further patches serve the local player during an active Gale storm,
 * making the bow fire automatically at a fixed draw time without consuming ammo, and SourceWeapons
 * remembers stamps' source weapons by ticket for four minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace AscendantEnchantments;

[HarmonyPatch(typeof(Character),"RPC_Damage")]
internal static class ControlHit
{
    [HarmonyPrefix][HarmonyPriority(800)]
    static void Prefix(Character __instance,HitData hit,out float __state)
    {
        // Health before the hit goes to the postfix so it can tell whether this hit killed.
        __state=__instance.GetHealth();
        try
        {
            // Only stamped hits are handled, and only by the owner of the target's ZDO: a player's
            // own hit is queued for confirmation, and plugin-generated hits write the markers.
            if(!Plugin.Tags.TryGetValue(hit,out var s))return;
            var view=Plugin.View(__instance);
            if(view==null||!view.IsOwner())return;
            if(!s.Generated){CombatQueue.Add(__instance,s);return;}
            var z=view.GetZDO();var now=ZNet.instance.GetTimeSeconds();
            // End stored as absolute network time in milliseconds: now 100 s with Duration 4 gives
            // 104000. Special Ruler hits set no slow.
            if(s.Kind==Kind.Ruler&&!s.Special)z.Set("aae_slow_end",(long)((now+Plugin.Rule(s.Kind).Duration)*1000));
            if(s.Kind==Kind.DeepSleep)
            {
                // A non-positive stagger damage factor marks a target that cannot be staggered.
                var factor=(float)HarmonyLib.AccessTools.Field(typeof(Character),"m_staggerDamageFactor").GetValue(__instance);
                var prefabName=__instance.gameObject.name.Replace("(Clone)","");
                // Targets that cannot sleep take the hit doubled instead; others get a ten-second
                // sleep marker and stagger along the hit direction.
                if(factor<=0||Plugin.ConfigValues.StaggerImmunePrefabs.Contains(prefabName))hit.ApplyModifier(2);
                else{z.Set("aae_sleep_end",(long)((now+10)*1000));__instance.Stagger(hit.m_dir);}
            }
        }
        catch(Exception e){CombatFault.Report("Hit control",e);}
    }
    /// <summary>
    /// A spear strike (a generated Rampage hit whose ticket is the spear's id) is answered to the
    /// peer that owns the actor, with whether it killed.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(Character __instance,HitData hit,float __state)
    {
        try
        {
            if(!Plugin.Tags.TryGetValue(hit,out var s)||!s.Generated||s.Kind!=Kind.Rampage)return;
            var view=Plugin.View(__instance);var actor=Plugin.View(Plugin.Find(s.Player));
            if(view==null||!view.IsOwner()||actor==null)return;
            // The reply goes to the actor's owner with the ticket, and the kill is judged from
            // health before and after the hit.
            Net.ConfirmSpearHit(actor.GetZDO().GetOwner(),s.Ticket,__instance.GetZDOID(),SpearPolicy.IsKill(__state,__instance.GetHealth()));
        }
        catch(Exception e){CombatFault.Report("Spear kill receipt",e);}
    }
}
internal static class ControlState
{
    /// <summary>
    /// A missing key reads 0, so an unset marker counts as inactive.
    /// </summary>
    internal static bool Active(Character c,string key){var v=Plugin.View(c);return v!=null&&v.IsValid()&&ZNet.instance!=null&&v.GetZDO().GetLong(key,0)/1000d>ZNet.instance.GetTimeSeconds();}
}
/// <summary>
/// Slow 0.3 leaves 70% of jog speed, and the run patch below applies the same factor.
/// </summary>
[HarmonyPatch(typeof(Character),"GetJogSpeedFactor")]internal static class SlowJog{[HarmonyPostfix]static void Postfix(Character __instance,ref float __result){if(ControlState.Active(__instance,"aae_slow_end"))__result*=1-Plugin.Rule(Kind.Ruler).Slow;}}
[HarmonyPatch(typeof(Character),"GetRunSpeedFactor")]internal static class SlowRun{[HarmonyPostfix]static void Postfix(Character __instance,ref float __result){if(ControlState.Active(__instance,"aae_slow_end"))__result*=1-Plugin.Rule(Kind.Ruler).Slow;}}
internal static class AnimationSpeed
{
    /// <summary>
    /// Factors multiply in order: sleep during a stagger halves, otherwise slow applies in attacks,
    /// haste adds its stored fraction, storm multiplies attacks and bow draws by ActionSpeed.
    /// Attack speed 1 with haste 0.5 and ActionSpeed 2 gives 3.
    /// </summary>
    internal static double Modify(Character c,double speed)
    {
        if(!Plugin.Ready||!c)return speed;
        if(c.IsStaggering()&&ControlState.Active(c,"aae_sleep_end"))speed*=.5;
        else if(c.InAttack()&&ControlState.Active(c,"aae_slow_end"))speed*=1-Plugin.Rule(Kind.Ruler).Slow;
        if(c.IsPlayer()&&c.InAttack()&&ControlState.Active(c,"aae_haste_end"))speed*=1+Plugin.View(c).GetZDO().GetFloat("aae_haste",0);
        if(c.IsPlayer()&&ControlState.Active(c,"aae_storm_end")&&(c.InAttack()||(float)HarmonyLib.AccessTools.Field(typeof(Humanoid),"m_attackDrawTime").GetValue(c)>0))speed*=Plugin.Rule(Kind.Gale).ActionSpeed;
        // Reload speed is raised to at least 1, undoing any slow, before Impact can scale it.
        if(c==Player.m_localPlayer&&ReloadTuning.Active(c as Player)){speed=Math.Max(1,speed);if(ImpactReload.Active(c as Player))speed*=Plugin.Rule(Kind.Impact).ReloadSpeed;}
        return speed;
    }
}
[HarmonyPatch(typeof(Character),"CustomFixedUpdate")]
internal static class StaggerClock
{
    /// <summary>
    /// Instance ids of sleeping characters seen mid-stagger, so the marker clears only after that
    /// stagger ends.
    /// </summary>
    static readonly HashSet<int> entered=new();
    [HarmonyPostfix]
    static void Postfix(Character __instance)
    {
        if(!ControlState.Active(__instance,"aae_sleep_end"))return;
        var view=Plugin.View(__instance);
        if(view==null||!view.IsOwner())return;
        if(__instance.IsStaggering()){entered.Add(__instance.GetInstanceID());return;}
        // Only a completed stagger clears the sleep marker.
        if(entered.Remove(__instance.GetInstanceID()))view.GetZDO().Set("aae_sleep_end",0L);
    }
}
/// <summary>
/// Reloads completed by the local player are forwarded to Runtime.
/// </summary>
[HarmonyPatch(typeof(Player),"SetWeaponLoaded")]internal static class ShellReloadComplete{[HarmonyPostfix]static void Postfix(Player __instance,ItemDrop.ItemData weapon){if(__instance==Player.m_localPlayer)Runtime.Loaded(weapon);}}
[HarmonyPatch(typeof(Player),"UpdateAttackBowDraw")]
internal static class AutomaticBow
{
    static readonly System.Reflection.FieldInfo Hold=HarmonyLib.AccessTools.Field(typeof(Character),"m_attackHold");
    static readonly System.Reflection.FieldInfo Draw=HarmonyLib.AccessTools.Field(typeof(Humanoid),"m_attackDrawTime");
    [HarmonyPrefix]
    static void Prefix(Player __instance,out int __state)
    {
        // A __state of 1 means hold was dropped this call and the finalizer must restore it.
        __state=0;
        if(__instance!=Player.m_localPlayer||!Runtime.StormActive)return;
        var hold=(bool)Hold.GetValue(__instance);var draw=(float)Draw.GetValue(__instance);
        // Without hold, the draw resets to zero and the draw animation flag is cleared, cancelling
        // any partial draw.
        if(!hold){Draw.SetValue(__instance,0f);var state=__instance.GetCurrentWeapon()?.m_shared.m_attack.m_drawAnimationState;if(!string.IsNullOrEmpty(state)){var anim=(ZSyncAnimation)HarmonyLib.AccessTools.Field(typeof(Character),"m_zanim").GetValue(__instance);if(anim)anim.SetBool(state,false);}return;}
        // At Gale Delay, hold is set false for the original method's run and flagged for
        // restoring.
        if(draw>=Plugin.Rule(Kind.Gale).Delay){Hold.SetValue(__instance,false);__state=1;return;}
        if(draw<0)Draw.SetValue(__instance,0f);
    }
    [HarmonyFinalizer]
    static Exception Finalizer(Player __instance,int __state,Exception __exception)
    {if(__state==1){Hold.SetValue(__instance,true);Draw.SetValue(__instance,0f);}return __exception;}
}
[HarmonyPatch(typeof(Humanoid),"GetAttackDrawPercentage")]
internal static class DrawPercent
{
    [HarmonyPostfix]
    static void Postfix(Humanoid __instance,ref float __result)
    {if(__instance==Player.m_localPlayer&&Runtime.StormActive)__result=Mathf.Clamp01((float)HarmonyLib.AccessTools.Field(typeof(Humanoid),"m_attackDrawTime").GetValue(__instance)/Plugin.Rule(Kind.Gale).Delay);}
}
[HarmonyPatch(typeof(Attack),"UseAmmo")]
internal static class FreeArrows
{
    [HarmonyPrefix]
    static bool Prefix(Attack __instance,ref ItemDrop.ItemData ammoItem,ref bool __result)
    {
        // Only the local player's attacks with the Gale weapon during a storm skip ammo use.
        if(!Runtime.StormActive||(Character)Context.CharacterField.GetValue(__instance)!=Player.m_localPlayer)return true;
        var item=Context.Weapon.GetValue(__instance) as ItemDrop.ItemData;
        if(item?.m_dropPrefab==null||item.m_dropPrefab.name!=Plugin.Rule(Kind.Gale).Weapon)return true;
        // Ammo is still found and recorded on the attack but not removed; with none found the
        // original runs.
        ammoItem=HarmonyLib.AccessTools.Method(typeof(Attack),"FindAmmo").Invoke(null,new object[]{Player.m_localPlayer,item}) as ItemDrop.ItemData;
        if(ammoItem==null)return true;
        HarmonyLib.AccessTools.Field(typeof(Attack),"m_ammoItem").SetValue(__instance,ammoItem);
        // Returning false skips the original method while reporting success.
        __result=true;return false;
    }
}
internal static class SourceWeapons
{
    private sealed class Entry{internal Stamp Stamp;internal double End;}
    private static readonly Dictionary<long,Entry> entries=new();
    internal static void Remember(Stamp s)
    {
        if(s==null||s.SourceWeapon==null)return;
        // Capped at 4096 entries: expired ones are pruned first, and a table still full drops the
        // new stamp.
        if(entries.Count>=4096)Prune();
        if(entries.Count>=4096)return;
        // A copy is kept for 240 seconds; the same ticket overwrites the earlier entry.
        entries[s.Ticket]=new Entry{Stamp=s.Copy(),End=Plugin.Now+240};
    }
    internal static void Restore(Stamp s)
    {
        // Restores only the local player's own stamps, and only when player, weapon and kind match
        // an unexpired entry.
        if(s==null||Player.m_localPlayer==null||s.Player!=Player.m_localPlayer.GetZDOID())return;
        if(!entries.TryGetValue(s.Ticket,out var entry)||entry.End<=Plugin.Now||entry.Stamp.Player!=s.Player||entry.Stamp.Weapon!=s.Weapon||entry.Stamp.Kind!=s.Kind)return;
        s.SourceWeapon=entry.Stamp.SourceWeapon;
    }
    internal static void Prune()
    {
        var expired=new List<long>();
        // Keys are collected first because a dictionary cannot change while being enumerated.
        foreach(var pair in entries)if(pair.Value.End<=Plugin.Now)expired.Add(pair.Key);
        foreach(var ticket in expired)entries.Remove(ticket);
    }
    internal static void Clear()=>entries.Clear();
}
