/*
 * Finds the Character a collider belongs to, and uses it to stop lava explosions from hitting
 * players. Resolve calls Projectile's private static FindHitObject through reflection, then looks
 * for a Character on that object or its parents. LavaSafety's prefix on Aoe.OnHit skips the game's
 * method with a false result for player hits.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AscendantEnchantments;

/// <summary>Resolves a collider to its Character through Valheim's own hit-object lookup.</summary>
internal static class HitTarget
{
    private static readonly MethodInfo Find = AccessTools.Method(typeof(Projectile), "FindHitObject");

    internal static Character Resolve(Component collider)
    {
        if (!collider)
        {
            return null;
        }
        GameObject go = Find.Invoke(null, new object[] { collider }) as GameObject;
        if (!go)
        {
            return null;
        }
        return go.GetComponent<Character>() ?? go.GetComponentInParent<Character>();
    }
}

/// <summary>Lava explosions deal no hit to players.</summary>
[HarmonyPatch(typeof(Aoe), "OnHit")]
internal static class LavaSafety
{
    [HarmonyPrefix]
    private static bool Prefix(Aoe __instance, Component collider, ref bool __result)
    {
        // Before the plugin is ready, or for other Aoe objects, the game's OnHit runs unchanged.
        if (!Plugin.Ready || !LavaPolicy.IsLavaExplosion(__instance.gameObject.name))
        {
            return true;
        }
        Character character = HitTarget.Resolve(collider);
        if (!character || !character.IsPlayer())
        {
            return true;
        }
        __result = false;
        return false;
    }
}
