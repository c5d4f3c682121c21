// The host's part of the start: what the game and BepInEx do around the plugin (a world, the
// loader, the frames), on the stand-ins in stubs/. Tests start their worlds through it too.
using System;
using System.Linq;
using AscendantEnchantments;
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot.src.Magic;
using UnityEngine;

namespace Example;

public static class Host
{
    public const float Frame = .02f;

    /// <summary>A fresh world as the game starts one, then the loader with the plugin and its dependencies.</summary>
    public static void Start(string configFolder, bool server = true, bool dualWield = false)
    {
        Chainloader.Reset();
        Time.Reset();
        // The same rolls every run, so a run can be repeated.
        UnityEngine.Random.InitState(22);
        BepInEx.Logging.Logger.History.Clear();
        Paths.ConfigPath = configFolder;
        ZNet.Create(server, server ? 1L : 2L, server ? 0L : 1L);
        ZNetScene.Create();
        ObjectDB.Create();
        ZoneSystem.Create();
        MessageHud.Create();
        Chainloader.Load(typeof(Jotunn.Main));
        Chainloader.Load(typeof(EpicLoot.EpicLootPlugin));
        Chainloader.Load(typeof(AscendedArsenal.AscendedArsenalPlugin));
        if (dualWield) Chainloader.Load(typeof(DualWieldCore.DualWieldCorePlugin));
        Chainloader.Load(typeof(Plugin));
        Run(1);
    }

    public static void Stop()
    {
        Chainloader.Reset();
        Run(1);
    }

    public static void Run(int frames)
    {
        for (int i = 0; i < frames; i++) Time.Step(Frame);
    }

    public static void Seconds(float seconds) => Run(Mathf.CeilToInt(seconds / Frame));

    public static Kind KindOf(string weapon) => Settings.Defaults().Effects.First(e => e.Value.Weapon == weapon).Key;

    /// <summary>The local player, holding the weapon enchanted with its kind's effect (as EpicLoot's enchanting leaves it), with ammo.</summary>
    public static Player SpawnPlayer(string weapon, bool enchanted = true)
    {
        Player player = Player.Spawn(Vector3.zero);
        ItemDrop.ItemData item = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(weapon), 1);
        if (enchanted) item.Enchant("Ancient", "AAE_" + KindOf(weapon));
        player.EquipItem(item);
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("NyphrionArrow_CL"), 50);
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("RavalonGunboltT3_CL"), 20);
        return player;
    }

    public static Character SpawnEnemy(string name, Vector3 position, float health = 1000f) =>
        Character.Spawn<Character>(name, position, Character.Faction.ForestMonsters, health);

    public static Character SpawnAlly(Vector3 position) =>
        Character.Spawn<Character>("Wolf", position, Character.Faction.ForestMonsters, 200f, tamed: true);

    /// <summary>One physics step of input, then nothing held.</summary>
    public static void Press(Player player, bool secondary = false)
    {
        player.SetControls(!secondary, !secondary, secondary, secondary);
        Run(1);
        player.SetControls(false, false, false, false);
    }
}
