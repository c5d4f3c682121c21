/*
 * Replaces the eitr drain of one staff's reload with a flat one-time charge, and shortens one area
 * effect's lifetime. During the local player's weapon-loading update with that staff, the player
 * sits in a thread-static slot, so the eitr check inside that update is answered by the flat-cost
 * rule instead. Queuing a reload is refused when that rule fails. Afterwards the queued action's
 * drain is zeroed and the cost is deducted once.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace AscendantEnchantments;

internal static class ReloadTuning
{
    internal const float EitrCost = 30f;

    [System.ThreadStatic]
    internal static Player Checking;

    private static readonly FieldInfo Queue = AccessTools.Field(typeof(Player), "m_actionQueue");
    /// <summary>
    /// Weakly keyed set of queued actions already charged, so Charge never pays twice for the same
    /// action.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> paid
        = new ConditionalWeakTable<object, object>();

    internal static bool IsStaff(ItemDrop.ItemData w)
    {
        return w != null && w.m_dropPrefab &&
               w.m_dropPrefab.name == "PrisvalliaIlluminant_CL";
    }

    internal static object Action(Player p)
    {
        if (!(Queue.GetValue(p) is System.Collections.IList q)) return null;
        // Returns the first entry whose m_type converts to 2 and whose item is the held weapon, or
        // null if there is none.
        foreach (object a in q)
            if (System.Convert.ToInt32(AccessTools.Field(a.GetType(), "m_type")
                .GetValue(a)) == 2 &&
                AccessTools.Field(a.GetType(), "m_item").GetValue(a) ==
                p.GetCurrentWeapon())
                return a;
        return null;
    }

    internal static bool Active(Player p)
    {
        if (!p || p.InAttack()) return false;
        var w = p.GetCurrentWeapon();
        if (!IsStaff(w))
            if (!w?.m_dropPrefab || w.m_dropPrefab.name != "RavalonAnnihilating_CL")
                return false;
        if (!(Queue.GetValue(p) is System.Collections.IList q)) return false;
        object a = Action(p);
        return q.Count > 0 && q[0] == a &&
               (float)AccessTools.Field(typeof(Player), "m_actionQueuePause")
                   .GetValue(p) <= 0f &&
               (string)AccessTools.Field(typeof(Player), "m_actionAnimation")
                   .GetValue(p) ==
               (string)AccessTools.Field(a.GetType(), "m_animation").GetValue(a);
    }

    internal static bool CanQueue(Player p)
    {
        // Non-staff weapons and an already queued action pass, while otherwise 25 eitr fails and
        // 30 passes.
        if (!IsStaff(p.GetCurrentWeapon()) || Action(p) != null) return true;
        return p.GetEitr() >= EitrCost;
    }

    internal static void Charge(Player p)
    {
        if (!IsStaff(p.GetCurrentWeapon())) return;
        object a = Action(p);
        // Harmony postfixes also run when the queuing prefix refused, and in that case no action
        // is found here.
        if (a == null || paid.TryGetValue(a, out _)) return;
        AccessTools.Field(a.GetType(), "m_eitrDrain").SetValue(a, 0f);
        paid.Add(a, new object());
        p.UseEitr(EitrCost);
    }
}

[HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
internal static class StaffLoadingScope
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance, ItemDrop.ItemData weapon,
                               out Player __state)
    { __state = ReloadTuning.Checking;
      if (Plugin.Ready && __instance == Player.m_localPlayer &&
          ReloadTuning.IsStaff(weapon)) ReloadTuning.Checking = __instance; }

    [HarmonyFinalizer]
    private static System.Exception Finalizer(Player __state,
                                              System.Exception __exception)
    { ReloadTuning.Checking = __state; return __exception; }
}

[HarmonyPatch(typeof(Character), "TryUseEitr")]
internal static class StaffLoadingProbe
{
    [HarmonyPrefix]
    private static bool Prefix(Character __instance, float eitrUse, ref bool __result)
    {
        // Only this player's request that matches the held weapon's reload drain is answered by
        // CanQueue, and returning false skips the original check.
        if (ReloadTuning.Checking == null || __instance != ReloadTuning.Checking ||
            eitrUse != ReloadTuning.Checking.GetCurrentWeapon().m_shared.m_attack
                .m_reloadEitrDrain) return true;
        __result = ReloadTuning.CanQueue(ReloadTuning.Checking);
        return false;
    }
}

[HarmonyPatch(typeof(Player), "QueueReloadAction")]
internal static class FlatStaffRecharge
{
    [HarmonyPrefix]
    private static bool Prefix(Player __instance)
    { return !Plugin.Ready || __instance != Player.m_localPlayer ||
             ReloadTuning.CanQueue(__instance); }

    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    { if (Plugin.Ready && __instance == Player.m_localPlayer)
          ReloadTuning.Charge(__instance); }
}

[HarmonyPatch(typeof(Aoe), "Awake")]
internal static class ShorterPrisvalliaField
{
    [HarmonyPostfix]
    private static void Postfix(Aoe __instance)
    {
        // Cuts one second from the lifetime, floored at 0.1, so a ttl of 4 becomes 3 and one of
        // 0.5 becomes 0.1.
        if (Plugin.Ready && __instance.gameObject.name == "Prisvallia_Aoe(Clone)")
            __instance.m_ttl = System.Math.Max(0.1f, __instance.m_ttl - 1f);
    }
}
