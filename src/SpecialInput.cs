/*
 * Takes over the secondary attack for the local player when the held weapon's drop prefab matches
 * the Gale or Chariot rule. The prefix feeds the press and hold flags to SpecialPressGate and
 * calls Runtime.Activate when the gate reports an activation. It also clears those flags and the
 * queued second-attack timer, so the game's PlayerAttackInput sees no secondary attack. The
 * finalizer puts the saved flags back after the game's method, even if it threw. Cooldown shows a
 * localized remaining-time message at most once every 1.5 seconds.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AscendantEnchantments;

[HarmonyPatch(typeof(Player), "PlayerAttackInput")]
internal static class SpecialInput
{
    private static readonly FieldInfo Press = AccessTools.Field(typeof(Character), "m_secondaryAttack");
    private static readonly FieldInfo Hold = AccessTools.Field(typeof(Character), "m_secondaryAttackHold");
    private static readonly FieldInfo Queued = AccessTools.Field(typeof(Player), "m_queuedSecondAttackTimer");
    private static readonly SpecialPressGate gate = new();

    private static ItemDrop.ItemData item;
    private static double messageAt;

    internal static void Reset()
    {
        gate.Reset();
        item = null;
        messageAt = 0;
    }

    internal sealed class State { public bool Pressed, Held; }

    [HarmonyPrefix]
    [HarmonyPriority(1200)]
    private static void Prefix(Player __instance, out State __state)
    {
        __state = null;
        if (!Plugin.Ready || __instance != Player.m_localPlayer)
        {
            return;
        }
        ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
        string drop = weapon?.m_dropPrefab ? weapon.m_dropPrefab.name : "";
        // Building, death or any other weapon resets the gate and forgets the tracked weapon.
        if (__instance.InPlaceMode() || __instance.IsDead()
            || drop != Plugin.Rule(Kind.Gale).Weapon && drop != Plugin.Rule(Kind.Chariot).Weapon)
        {
            gate.Reset();
            item = null;
            return;
        }
        // Switching between the two matching weapons also starts the gate fresh.
        if (item != weapon)
        {
            item = weapon;
            gate.Reset();
        }

        bool pressed = (bool)Press.GetValue(__instance);
        bool held = (bool)Hold.GetValue(__instance);
        // The gate is polled before the early return below, so it also sees frames where the
        // button is up.
        bool activate = gate.Poll(pressed, held);
        if (!pressed && !held && (float)Queued.GetValue(__instance) <= 0f)
        {
            return;
        }

        Stamp stamp = Plugin.Snapshot(__instance, weapon, true);
        // With a null snapshot the game's input is left untouched and __state stays null, so the
        // finalizer restores nothing.
        if (stamp == null)
        {
            return;
        }
        __state = new State { Pressed = pressed, Held = held };
        Press.SetValue(__instance, false);
        Hold.SetValue(__instance, false);
        Queued.SetValue(__instance, 0f);
        if (activate)
        {
            Runtime.Activate(stamp);
        }
    }

    [HarmonyFinalizer]
    private static Exception Finalizer(Player __instance, State __state, Exception __exception)
    {
        if (__state != null)
        {
            Press.SetValue(__instance, __state.Pressed);
            Hold.SetValue(__instance, __state.Held);
        }
        return __exception;
    }

    internal static void Cooldown(Kind kind, double remaining)
    {
        Player p = Player.m_localPlayer;
        if (!p || Plugin.Now < messageAt)
        {
            return;
        }
        messageAt = Plugin.Now + 1.5;
        string key = kind == Kind.Chariot ? "$aae_chariot_cooldown" : "$aae_gale_cooldown";
        // E.g. 2.3 seconds remaining is shown as 3, formatted with the invariant culture.
        string text = Jotunn.Managers.LocalizationManager.Instance.TryTranslate(key)
            .Replace("{0}", System.Math.Ceiling(remaining).ToString(System.Globalization.CultureInfo.InvariantCulture));
        p.Message(MessageHud.MessageType.TopLeft, text);
    }
}
