using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AscendantEnchantments;

internal static class ImpactReload
{
    private static readonly ReloadCredit credit = new ReloadCredit();
    private static readonly FieldInfo Queue = AccessTools.Field(typeof(Player), "m_actionQueue");
    private static ItemDrop.ItemData item;
    private static object action;

    internal static void Clear()
    {
        item = null;
        credit.Clear();
        action = null;
    }

    internal static void Shot(Stamp s)
    {
        var w = Player.m_localPlayer?.GetCurrentWeapon();
        // Switching weapons drops any credit earned with the previous one.
        if (item != w) Clear();
        if (!credit.Fire(s.Ticket)) return;

        if (!credit.Ready) action = null;
        item = w;
    }

    internal static void Grant(Stamp s)
    {
        // Applying at once speeds up a reload that is already queued when the credit arrives.
        if (item != Player.m_localPlayer?.GetCurrentWeapon() || !credit.Grant(s.Ticket))
            return;
        Update(Player.m_localPlayer);
    }

    internal static void Update(Player p)
    {
        if (!p) return;
        // Death or a weapon change discards the credit.
        if (item != p.GetCurrentWeapon() || p.IsDead()) { Clear(); return; }
        if (!credit.Ready ||
            !(Queue.GetValue(p) is System.Collections.IList q)) return;

        foreach (object a in q)
        {
            var t = a.GetType();
            if (System.Convert.ToInt32(AccessTools.Field(t, "m_type").GetValue(a)) != 2 ||
                AccessTools.Field(t, "m_item").GetValue(a) != item) continue;
            // The duration is rewritten once per action, because later updates for the same action
            // would shorten it again.
            if (action == a) return;
            var dur = AccessTools.Field(t, "m_duration");
            float used = (float)AccessTools.Field(t, "m_time").GetValue(a);
            float total = (float)dur.GetValue(a);
            dur.SetValue(a, ReloadPolicy.AcceleratedDeadline(
                total, used, Plugin.Rule(Kind.Impact).ReloadSpeed));
            action = a;
            return;
        }
    }

    internal static bool Active(Player p)
    {
        if (!credit.Ready || action == null || p != Player.m_localPlayer) return false;
        return Queue.GetValue(p) is System.Collections.IList q && q.Count > 0 && q[0] == action;
    }

    internal static void Complete(ItemDrop.ItemData loaded)
    {
        // Only the tracked weapon finishing uses up the credit, and clearing the action lets a
        // later reload be adjusted.
        if (loaded != null && loaded == item) { credit.Complete(); action = null; }
    }
}

[HarmonyPatch(typeof(Player), "QueueReloadAction")]
internal static class ImpactReloadQueue
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        // A reload queued while credit is ready gets its duration shortened here.
        if (__instance == Player.m_localPlayer) ImpactReload.Update(__instance);
    }
}

[HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
internal static class ImpactReloadDone
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance, ItemDrop.ItemData weapon)
    {
        if (__instance == Player.m_localPlayer) ImpactReload.Complete(weapon);
    }
}
