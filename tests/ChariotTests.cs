/*
 * Drives a hosted scene frame by frame to check the crossbow's special round from start to finish.
 * Begin spawns a player with a loaded crossbow and a 5000-health enemy, and by default loads the
 * round through secondary. Each test then checks one stage: the round loading through the reload,
 * what happens on re-equip, the hit and the rounds that fall afterwards, the cooldown message,
 * burst fire, a repeated secondary, and a cancelled reload.
 */
using System.Collections.Generic;
using System.Linq;
using AscendantEnchantments;
using EpicLoot.src.Magic;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class ChariotTests : World
{
    Player player;
    Character enemy;
    ItemDrop.ItemData Crossbow => player.GetCurrentWeapon();
    /// <summary>
    /// Needs both halves: the status effect on the player and the flag in the weapon's custom data.
    /// </summary>
    bool Ready => player.GetSEMan().HaveStatusEffect("AAE_ChariotReady".GetStableHashCode()) && ChariotStorage.Ready(Crossbow.m_customData);

    // A loaded crossbow, then (with load) the special round loaded through secondary.
    void Begin(bool load = true)
    {
        Start();
        player = Host.SpawnPlayer("RavalonAnnihilating_CL");
        // 5000 health keeps the enemy alive through every hit, so health drops can be summed
        // exactly.
        enemy = Host.SpawnEnemy("Greydwarf", new Vector3(0f, 0f, 3f), 5000f);
        Host.Seconds(3f);
        // Three seconds lets the first load finish, then the extra 3.5 seconds covers the round's
        // reload.
        if (load) { Host.Press(player, secondary: true); Host.Seconds(3.5f); }
    }

    [Fact]
    public void SecondaryLoadsTheRoundThroughTheReload()
    {
        Begin(load: false);
        // With the crossbow unloaded, secondary only queues a reload; the following primary press
        // runs that reload instead of an attack.
        Host.Press(player, secondary: true); Host.Run(1);
        Assert.False(player.IsWeaponLoaded());
        Assert.True(player.IsReloadActionQueued());
        Host.Press(player); Host.Run(2);
        Assert.False(player.InAttack());
        Host.Seconds(3f);
        Assert.True(Ready && player.IsWeaponLoaded());
        Assert.True(Plugin.View(player).GetZDO().GetBool("aae_chariot_glint"));
        Assert.Contains(player.GetComponentsInChildren<MeshRenderer>().SelectMany(r => r.sharedMaterials), m => m.GetColor("_EmissionColor").r > 4f);
        Assert.Equal(20, player.GetInventory().CountItems("RavalonGunboltT3_CL"));
    }

    [Fact]
    public void ReadyRoundSurvivesReequipButNotLosingTheEffect()
    {
        Begin();
        var item = Crossbow;
        // A plain re-equip keeps the round; enchanting the item in between must clear both the
        // stored flag and the runtime state.
        player.UnequipItem(item); Host.Run(2); player.EquipItem(item); Host.Run(2);
        Assert.True(Ready && Runtime.ShellReadyForCurrent);
        player.UnequipItem(item); Host.Run(2);
        item.Enchant("Ancient");
        player.EquipItem(item); Host.Run(2);
        Assert.False(ChariotStorage.Ready(item.m_customData) || Runtime.ShellReadyForCurrent);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FiredRoundHitsForMultiplierThenRoundsFallOnTheEnemyOrImpactPoint(bool hit)
    {
        Begin();
        // Aiming down into the ground and moving the enemy aside makes the shot land on the
        // ground, so health stays at 5000.
        if (!hit) { player.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -1f, 1f)); enemy.transform.position = new Vector3(3f, 0f, 1f); }
        Host.Press(player); Host.Seconds(.4f);
        // (120 + 20 crossbow + 50 bolt) x Multiplier 3
        Assert.Equal(hit ? 5000f - 570f : 5000f, enemy.GetHealth());
        Assert.False(ChariotStorage.Ready(Crossbow.m_customData));
        // the rounds follow the enemy hit
        if (hit) enemy.transform.position = new Vector3(8f, 0f, 8f);
        var healths = new List<float> { enemy.GetHealth() };
        // Records health only when it changes across 150 frames, so each falling round adds one
        // entry.
        for (int i = 0; i < 150; i++) { Host.Run(1); if (healths[^1] != enemy.GetHealth()) healths.Add(enemy.GetHealth()); }
        // each round: Power (120 + 20) x SecondaryMultiplier 1
        Assert.Equal(Enumerable.Range(0, 4).Select(n => healths[0] - n * 140f), healths);
    }

    [Fact]
    public void SecondaryWithinCooldownShowsTheSecondsLeft()
    {
        Begin();
        Host.Press(player); Host.Seconds(1f);
        Host.Press(player, secondary: true); Host.Run(1);
        Assert.Equal(new[] { "Ravalon is recharging its annihilating power... (10s)" }, MessageHud.instance.m_shown);
        Assert.False(Runtime.ShellLoading);
    }

    [Fact]
    public void BurstSpendsTheRoundOnce()
    {
        Begin();
        Crossbow.m_shared.m_attack.m_projectiles = 3;
        Host.Press(player); Host.Seconds(3f);
        // Only the first of three projectiles carries the round, 570; the other two hit for the
        // base (120 + 20 + 50) = 190 each, and the three rounds that follow add 3 × 140, for 1370
        // in all.
        Assert.Equal(5000f - 570f - 2 * 190f - 3 * 140f, enemy.GetHealth());
    }

    [Fact]
    public void SecondSecondaryWhileLoadingOrLoadedDoesNothing()
    {
        Begin(load: false);
        Host.Press(player, secondary: true); Host.Seconds(1f);
        Host.Press(player, secondary: true); Host.Seconds(1.7f);
        Assert.True(Ready);
        // A secondary press once the round is loaded must queue nothing and show no message.
        Host.Press(player, secondary: true); Host.Run(2);
        Assert.True(Ready && player.IsWeaponLoaded() && !player.IsReloadActionQueued());
        Assert.Empty(MessageHud.instance.m_shown);
    }

    [Fact]
    public void CancelledReloadDropsThePendingRound()
    {
        Begin(load: false);
        // A high reload eitr drain is expected to cancel the reload, and the test checks that the
        // pending round and the glint flag go with it.
        Crossbow.m_shared.m_attack.m_reloadEitrDrain = 60f;
        Host.Press(player, secondary: true); Host.Run(2);
        Assert.True(Runtime.ShellLoading);
        Host.Seconds(2f);
        Assert.False(player.IsReloadActionQueued() || Runtime.ShellLoading);
        Assert.False(Plugin.View(player).GetZDO().GetBool("aae_chariot_glint"));
    }
}
