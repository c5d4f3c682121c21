/*
 * Throttles warning logs for failing combat callbacks and holds hit confirmations until a later
 * flush. Report stores, per stage name, a time ten seconds ahead and drops repeats before it.
 * CombatQueue.Flush hands each pending entry to Net.Confirm and reports its failures under one
 * stage name.
 */
using System;
using System.Collections.Generic;

namespace AscendantEnchantments;

/// <summary>Logs a combat callback fault once per stage per cooldown.</summary>
internal static class CombatFault
{
    private static readonly Dictionary<string, double> next = new();

    internal static void Report(string stage, Exception e)
    {
        if (next.TryGetValue(stage, out double at) && Plugin.Now < at)
        {
            return;
        }
        next[stage] = Plugin.Now + 10;
        Plugin.Log.LogWarning(stage + " failed: " + e);
    }
}

internal static class CombatQueue
{
    private static readonly DeferredQueue<Entry> pending = new();

    private sealed class Entry
    {
        internal Character Target;
        internal Stamp Stamp;
    }

    internal static void Add(Character target, Stamp stamp)
    {
        pending.Add(new Entry { Target = target, Stamp = stamp.Copy() });
    }

    internal static void Flush()
    {
        pending.Drain(e =>
        {
            // Unity's bool conversion skips targets destroyed since they were queued.
            if (e.Target)
            {
                Net.Confirm(e.Target, e.Stamp);
            }
        }, e => CombatFault.Report("Damage confirmation", e));
    }

    internal static void Clear()
    {
        pending.Clear();
    }
}
