// The start: loads the plugin into a world on the stand-ins and, given a weapon, plays one attack
// sequence (the same for every weapon) near two enemies and a tamed ally.
using System;
using System.IO;
using System.Linq;
using EpicLoot;
using UnityEngine;

namespace Example;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Example <configFolder> [weaponPrefab]"); return 2; }
        Directory.CreateDirectory(args[0]);
        Host.Start(Path.GetFullPath(args[0]));
        Console.WriteLine("Ready: " + AscendantEnchantments.Plugin.Ready);
        foreach (MagicItemEffectDefinition d in MagicItemEffectDefinitions.AllDefinitions.Values.Where(d => d.Type.StartsWith("AAE_")))
            Console.WriteLine($"Effect {d.Type}: {d.DisplayText}, allowed on {string.Join(",", d.Requirements.AllowedItemNames)}, exclusive {d.Requirements.ExclusiveSelf}");
        if (args.Length > 1) Sequence(args[1]);
        Host.Stop();
        return 0;
    }

    static void Sequence(string weapon)
    {
        Player player = Host.SpawnPlayer(weapon);
        Character[] others = { Host.SpawnEnemy("Greydwarf", new Vector3(0f, 0f, 1.8f)), Host.SpawnEnemy("Troll", new Vector3(1.2f, 0f, 2.6f)), Host.SpawnAlly(new Vector3(-1f, 0f, .5f)) };
        Host.Seconds(1f);
        Report("start", player, others);
        for (int i = 1; i <= 3; i++) { Host.Press(player); Host.Seconds(1.5f); Report("primary " + i, player, others); }
        Host.Press(player, secondary: true); Host.Seconds(2f);
        Report("secondary", player, others);
        float first = Time.time;
        player.SetControls(false, true, false, false); Host.Seconds(3f); player.SetControls(false, false, false, false); Host.Seconds(1f);
        Report("hold primary", player, others);
        Host.Press(player); Host.Seconds(1.5f);
        Report("primary again", player, others);
        Host.Seconds(first + 10f - Time.time);
        Host.Press(player, secondary: true); Host.Seconds(3f);
        Report("secondary again", player, others);
    }

    // Rampage's live spears (the plugin's own list).
    static readonly System.Reflection.FieldInfo Spears = typeof(AscendantEnchantments.Runtime).GetField("spears", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

    static void Report(string step, Player player, Character[] others)
    {
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        string health = string.Join(", ", others.Select(c => $"{c.m_name} {c.GetHealth():0.#}{(c.IsDead() ? " (dead)" : "")}"));
        Console.WriteLine($"[{Time.time:0.00}s] {step}: {health}; player {player.GetHealth():0.#} hp, {player.GetEitr():0.#} eitr, loaded {player.IsWeaponLoaded()}, round ready {AscendantEnchantments.ChariotStorage.Ready(weapon?.m_customData)}, arrows {player.GetInventory().CountItems("NyphrionArrow_CL")}, spears {((System.Collections.IList)Spears.GetValue(null)).Count}");
        foreach (string message in MessageHud.instance.m_shown) Console.WriteLine("  message: " + message);
        MessageHud.instance.m_shown.Clear();
    }
}
