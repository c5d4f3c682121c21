/*
 * Shortens the local player's reload of the current weapon once ReloadCredit accepts a granted
 * ticket. Shot records the weapon and passes the shot's ticket to credit.Fire, and Grant passes a
 * ticket to credit.Grant. Update then finds the queued action of type 2 for that weapon and
 * shortens its duration once through ReloadPolicy. The QueueReloadAction postfix reruns Update
 * when a reload is queued, and the SetWeaponLoaded postfix calls Complete to spend the credit.
 * Switching weapons or dying clears all state.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AscendantEnchantments;

internal static class ImpactReload
{
    private static ItemDrop.ItemData item;
    private static object action;
    private static readonly ReloadCredit credit = new();
    private static readonly FieldInfo Queue = AccessTools.Field(typeof(Player), "m_actionQueue");

    internal static void Clear() { item = null; credit.Clear(); action = null; }

    internal static void Shot(Stamp s)
    {
        ItemDrop.ItemData w = Player.m_localPlayer?.GetCurrentWeapon();
        // A shot with a different weapon, or with none, discards the credit tied to the old one.
        if (item != w)
        {
            Clear();
        }
        if (!credit.Fire(s.Ticket))
        {
            return;
        }
        // While credit is not ready, the remembered action is dropped, so a later Update can
        // accelerate a new one.
        if (!credit.Ready)
        {
            action = null;
        }
        item = w;
    }

    internal static void Grant(Stamp s)
    {
        if (item != Player.m_localPlayer?.GetCurrentWeapon() || !credit.Grant(s.Ticket))
        {
            return;
        }
        Update(Player.m_localPlayer);
    }

    internal static void Update(Player p)
    {
        if (!p)
        {
            return;
        }
        if (item != p.GetCurrentWeapon() || p.IsDead())
        {
            Clear();
            return;
        }
        if (!credit.Ready)
        {
            return;
        }
        IList q = Queue.GetValue(p) as IList;
        if (q == null)
        {
            return;
        }
        foreach (object a in q)
        {
            Type t = a.GetType();
            // Only type-2 actions for the tracked item count, and the first match decides the
            // outcome.
            if (Convert.ToInt32(AccessTools.Field(t, "m_type").GetValue(a)) != 2 || AccessTools.Field(t, "m_item").GetValue(a) != item)
            {
                continue;
            }
            // This action is already shortened, so returning keeps it from being cut twice.
            if (action == a)
            {
                return;
            }
            FieldInfo duration = AccessTools.Field(t, "m_duration");
            float elapsed = (float)AccessTools.Field(t, "m_time").GetValue(a);
            float original = (float)duration.GetValue(a);
            duration.SetValue(a, ReloadPolicy.AcceleratedDeadline(original, elapsed, Plugin.Rule(Kind.Impact).ReloadSpeed));
            action = a;
            return;
        }
    }

    /// <summary>
    /// True only while the shortened action is at the head of the local player's queue.
    /// </summary>
    internal static bool Active(Player p) => credit.Ready && action != null && p == Player.m_localPlayer && Queue.GetValue(p) is IList q && q.Count > 0 && q[0] == action;

    internal static void Complete(ItemDrop.ItemData loaded)
    {
        if (loaded != null && loaded == item)
        {
            credit.Complete();
            action = null;
        }
    }
}

[HarmonyPatch(typeof(Player), "QueueReloadAction")]
internal static class ImpactReloadQueue
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
        {
            ImpactReload.Update(__instance);
        }
    }
}

[HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
internal static class ImpactReloadDone
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance, ItemDrop.ItemData weapon)
    {
        if (__instance == Player.m_localPlayer)
        {
            ImpactReload.Complete(weapon);
        }
    }
}
