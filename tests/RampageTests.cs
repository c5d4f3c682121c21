/*
 * Checks the spear summons of the Rampage effect through the RPCs they send. Motions decodes every
 * AAE_Motion send in the outbox into the spear id, position, target, duration and speed. A
 * duration with zero speed is a spawn, speed 30 at the enemy is a launch, and duration 0 ends a
 * spear. The tests count these to follow spears being summoned, hovering, piercing, replenished,
 * retargeted and ended. The last test delivers hand-built AAE_SpearHit receipts to check which
 * ones summon more spears.
 */
using System.Collections.Generic;
using System.Linq;
using AscendantEnchantments;
using EpicLoot.src.Magic;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class RampageTests : World
{
    Player player;
    Character enemy;

    void Begin(float generated = 0, float hp = 1000)
    {
        // GeneratedProcChance lets a spear's own hit summon further spears; 0 keeps the count at
        // the first summon.
        Settings(s => { s.Effects[Kind.Rampage].Chance = 1; s.Effects[Kind.Rampage].GeneratedProcChance = generated; });
        Start();
        player = Host.SpawnPlayer("HastielRageborn_CL");
        enemy = Host.SpawnEnemy("Greydwarf", new Vector3(0, 0, 1.8f), hp);
        Host.Run(1);
        // Cleared after setup, so only RPCs caused by the test's actions are counted.
        ZRoutedRpc.instance.Outbox.Clear();
    }

    // The spears' AAE_Motion calls to the other clients.
    static List<(long Id, Vector3 Pos, ZDOID Target, float Duration, float Speed)> Motions() => ZRoutedRpc.instance.Outbox.Where(s => s.Method == "AAE_Motion").Select(s =>
    {
        // The payload is a package inside a package; skipping one ZDOID and one string leaves the
        // fields in send order.
        ZPackage p = new ZPackage(s.Payload).ReadPackage();
        p.ReadZDOID(); long id = p.ReadLong(); p.ReadString();
        return (id, p.ReadVector3(), p.ReadZDOID(), p.ReadSingle(), p.ReadSingle());
    }).ToList();
    static int Spawned() => Motions().Count(m => m.Duration > 0 && m.Speed == 0);
    ItemDrop.ItemData Item(string name) => player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name), 1);
    int Launched() => Motions().Count(m => m.Speed == 30 && m.Target == enemy.GetZDOID());

    [Fact]
    public void HitSummonsHoveringSpearsThatPierce()
    {
        Begin();
        Host.Press(player); Host.Seconds(.9f);
        // The 110 weapon hit takes the enemy from 1000 to 890.
        Assert.Equal(890f, enemy.GetHealth());
        // Each spear is shown at the hover point that Visuals.HoverPoint gives for the player and
        // that spear's id.
        Assert.All(Motions(), m => Assert.Equal(Visuals.HoverPoint(player, m.Id), m.Pos));
        Assert.Equal(2, Spawned());
        Assert.Equal(0, Launched());
        Host.Seconds(1f);
        Assert.Equal(2, Launched());
        // After another second both spears launch and pierce for 88 each.
        Assert.Equal(890f - 2 * 88f, enemy.GetHealth());
        foreach (string m in new[] { "AAE_Visual", "AAE_Sound" }) Assert.Contains(ZRoutedRpc.instance.Outbox, s => s.Method == m);
    }

    [Fact]
    public void SpearKillReplenishesToMax()
    {
        Begin(hp: 150);
        Host.Press(player); Host.Seconds(2f);
        Assert.True(enemy.IsDead());
        // 2, one struck, then 4 more: 5 alive.
        Assert.Equal(6, Spawned());
        // Exactly one spear was ended.
        Assert.Equal(1, Motions().Count(m => m.Duration == 0));
    }

    [Fact]
    public void SpearHitSummonsMoreAtSameEnemy()
    {
        Begin(generated: 1);
        Host.Press(player); Host.Seconds(1.6f);
        // With GeneratedProcChance 1, six spears are summoned within 1.6 s.
        Assert.Equal(6, Spawned());
        Host.Seconds(1.2f);
        // All six are launched at the same enemy.
        Assert.Equal(6, Launched());
    }

    [Fact]
    public void LaterHitsRetargetSpears()
    {
        Begin();
        Character other = Host.SpawnEnemy("Troll", new Vector3(0, 0, -5f));
        Host.Press(player); Host.Seconds(.7f);
        (enemy.transform.position, other.transform.position) = (other.transform.position, enemy.transform.position);
        Host.Press(player); Host.Seconds(2f);
        Assert.Equal(890f, enemy.GetHealth());
        // The first enemy keeps 890, and the Troll takes the second 110 hit plus four spears of
        // 88, so all spears followed the newer hit.
        Assert.Equal(890f - 4 * 88f, other.GetHealth());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void UnequipChangeOrDeathEndsSpears(int end)
    {
        Begin();
        Host.Press(player); Host.Seconds(.5f);
        ZRoutedRpc.instance.Outbox.Clear();
        // Case 0 unequips, 1 switches to another weapon, and 2 kills the player.
        if (end == 0) player.UnequipItem(player.GetCurrentWeapon());
        if (end == 1) player.EquipItem(Item("QuelTaliaAwakened_CL"));
        if (end == 2) player.SetHealth(0);
        Host.Seconds(2f);
        Assert.Equal(2, Motions().Count(m => m.Duration == 0));
        // Both spears get an end motion and none strikes, so the enemy stays at 890.
        Assert.Equal(890f, enemy.GetHealth());
    }

    [Theory]
    [InlineData(0, 2)] // from the target's owner: Count more
    [InlineData(1, 0)] // from another peer
    [InlineData(2, 0)] // for another target
    [InlineData(3, 0)] // after 15 s
    [InlineData(4, 2)] // twice: once
    [InlineData(5, 0)] // queued before a weapon change
    public void ReceiptOnceFromOwnerForTarget(int receipt, int spawned)
    {
        Begin(generated: 1);
        Host.Press(player); Host.Seconds(.3f);
        // Peer 2 takes over the enemy, so only its receipts count.
        enemy.m_nview.GetZDO().SetOwner(2);
        Host.Seconds(1.5f);
        // The receipt reuses the ticket of the first spear that ended.
        long ticket = Motions().First(m => m.Duration == 0).Id;
        ZRoutedRpc.instance.Outbox.Clear();
        void Send(long sender, ZDOID target)
        {
            ZPackage p = new ZPackage(), call = new ZPackage();
            // The payload holds the ticket, the target and one flag, wrapped once more for
            // delivery.
            p.Write(ticket); p.Write(target); p.Write(false); call.Write(p);
            ZRoutedRpc.instance.Deliver(sender, "AAE_SpearHit", new ZPackage(call.GetArray()));
        }
        // Case 3 lets 15 s pass first.
        if (receipt == 3) Host.Seconds(15f);
        Send(receipt == 1 ? 3 : 2, receipt == 2 ? player.GetZDOID() : enemy.GetZDOID());
        if (receipt == 4) Send(2, enemy.GetZDOID());
        // Case 5 equips a freshly enchanted spear after the receipt is delivered but before the
        // next frame processes it.
        if (receipt == 5) { var item = Item("HastielRageborn_CL"); item.Enchant("Ancient", "AAE_Rampage"); player.EquipItem(item); }
        Host.Run(2);
        // Only the accepted cases summon two more spears.
        Assert.Equal(spawned, Spawned());
    }
}
