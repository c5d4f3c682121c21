/*
 * Checks each weapon's on-hit effect against exact health sums, with Chance forced to 1 by Begin
 * so every hit procs. Enemies sit at known positions and health, so every assertion is plain
 * arithmetic on weapon damage plus effect damage. The covered effects are frost fields, chained
 * flames, deep sleep, flurry waves, overdrive lightning and oracle heals. The last two tests check
 * the AAE_Hit confirmation. Procs hand-builds its payload in the order the handler reads it and
 * counts RPC_Damage sends in the outbox to see whether a confirmation was accepted.
 */
using System.Linq;
using AscendantEnchantments;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class HitTests : World
{
    Player player;

    void Begin(string weapon, System.Action<Settings> edit = null)
    {
        // Sets the weapon's own kind to always proc before any further edit, so an edit may still
        // override Chance.
        Settings(s => { s.Effects[Host.KindOf(weapon)].Chance = 1; edit?.Invoke(s); });
        Start();
        player = Host.SpawnPlayer(weapon);
        Host.Run(1);
    }

    static Character Enemy(float x = 0, float z = 1.8f, string name = "Greydwarf", float hp = 1000) => Host.SpawnEnemy(name, new Vector3(x, 0, z), hp);
    static void Attack(Player p, bool secondary = false, float wait = .8f) { Host.Press(p, secondary); Host.Seconds(wait); }
    /// <summary>
    /// Unlike ControlTests, this returns the raw stored milliseconds, so the tests only compare it
    /// with 0.
    /// </summary>
    static long Marker(Character c, string key) => c.m_nview.GetZDO().GetLong(key);

    [Fact]
    public void RulerFrostsSlowsAndOnlyNewestFieldTicks()
    {
        Begin("QuelTaliaAwakened_CL");
        Character a = Enemy(hp: 2000), b = Enemy(1.2f, 2.6f);
        Attack(player, wait: .4f);
        // 0.4 s in, only the 150 weapon hit has landed on the 2000-health target.
        Assert.Equal(1850f, a.GetHealth());
        Host.Seconds(.4f);
        // A further 300 lands in the next 0.4 s, taking it to 1550.
        Assert.Equal(1550f, a.GetHealth());
        // The second enemy was never struck by the swing, yet it loses 450 and is slowed.
        Assert.Equal(550f, b.GetHealth());
        Assert.True(Marker(b, "aae_slow_end") > 0);
        Host.Seconds(1.7f);
        // 1550 minus the second hit's 150, minus 300, minus 7 ticks of 15 leaves 995.
        Attack(player, wait: 10f);
        // The first field ticked twice, then the second replaced it and ticked 5 times.
        Assert.Equal(1550f - 150f - 300f - 7 * 15f, a.GetHealth());
    }

    [Fact]
    public void FlameKingChainsOncePerCreature()
    {
        Begin("IgnaviusInfernal_CL");
        Character a = Enemy(), b = Enemy(0, 4.5f);
        // Half a second in, the enemy 4.5 ahead is still untouched.
        Attack(player, wait: .5f);
        Assert.Equal(1000f, b.GetHealth());
        Host.Seconds(3f);
        // The struck enemy loses 150 from the hit and 450 from the flames, the chained one just
        // 450: each creature is burned once.
        Assert.Equal(850f - 450f, a.GetHealth());
        Assert.Equal(1000f - 450f, b.GetHealth());
    }

    [Theory]
    [InlineData("Greydwarf", .5f, 252f, true)]
    [InlineData("Troll", .5f, 504f, false)]
    [InlineData("Lox", 0f, 504f, false)]
    public void DeepSleepSleepsOrDoublesOnStaggerImmune(string name, float stagger, float damage, bool sleeps)
    {
        // The Troll is listed as stagger immune; the Lox is made immune only through its zero
        // stagger factor.
        Begin("MavanharFearborn_CL", s => s.StaggerImmunePrefabs = new[] { "Troll" });
        Character e = Enemy(name: name, hp: 2000);
        e.m_staggerDamageFactor = stagger;
        Attack(player, wait: .3f);
        // 140 from the weapon plus the effect: 252 on a sleeper, or 504 where the target cannot be
        // staggered.
        Assert.Equal(2000f - 140f - damage, e.GetHealth());
        Assert.Equal(sleeps, e.IsStaggering());
        Assert.Equal(sleeps, Marker(e, "aae_sleep_end") > 0);
    }

    [Fact]
    public void FlurryEveryFifthHitSendsWaves()
    {
        Begin("ExceviorPenumbral_CL");
        Character a = Enemy(), b = Enemy(1.2f, 2.6f);
        // Four hits send no wave, so the second enemy stays at 1000.
        for (int i = 0; i < 4; i++) Attack(player);
        Assert.Equal(1000f, b.GetHealth());
        Attack(player, wait: 1f);
        // The fifth hit sends five waves of 63 to the second enemy.
        Assert.Equal(1000f - 5 * 63f, b.GetHealth());
        // The struck enemy takes the five 105 weapon hits plus the same five waves.
        Assert.Equal(1000f - 5 * 105f - 5 * 63f, a.GetHealth());
    }

    [Fact]
    public void OverdriveHastesThenStacksLightningOnPrimary()
    {
        Begin("ZiraluxEffulgent_CL");
        Character a = Enemy();
        Attack(player);
        Assert.NotNull(player.GetSEMan().GetStatusEffect("AAE_Acceleration".GetStableHashCode()));
        // The first hit grants AAE_Acceleration and writes a haste end time on the player's ZDO.
        Assert.True(Marker(player, "aae_haste_end") > 0);
        Attack(player);
        Attack(player, true);
        // Three weapon hits of 110 plus one 22 lightning proc from the secondary.
        Assert.Equal(1000f - 3 * 110f - 22f, a.GetHealth());
        // Stored haste reaches 0.2 after these hits.
        Assert.Equal(.2f, player.m_nview.GetZDO().GetFloat("aae_haste"), 3);
    }

    [Fact]
    public void OracleSlashesAndHealsPlayerAndAlly()
    {
        Begin("SeraviDeific_CL");
        Character b = Enemy(1.2f, 2.6f), ally = Host.SpawnAlly(new Vector3(-1f, 0, .5f));
        ally.SetHealth(50);
        player.SetHealth(60);
        // The secondary plus 5.5 s lets the slash land and the heals finish.
        Attack(player, true, 5.5f);
        // The ally gains 100 and the player 40: each reaches its full health.
        Assert.Equal(150f, ally.GetHealth());
        Assert.Equal(100f, player.GetHealth());
        Assert.Equal(1000f - 192f, b.GetHealth());
    }

    [Fact]
    public void ConfirmationOncePerTicketFromOwnerForMeWithValidStamp()
    {
        Begin("MavanharFearborn_CL");
        Character e = Enemy();
        // Ownership moves to peer 2, so only peer 2 counts as the target's owner.
        e.m_nview.GetZDO().SetOwner(2);
        ZDOID me = player.GetZDOID(), other = Player.Spawn(Vector3.one, false).GetZDOID();
        // Peer 2 confirms; lightning goes back to it.
        int Procs(long sender, long ticket, ZDOID who, string weapon = "MavanharFearborn_CL", float power = 140)
        {
            // Cleared on every call, so the count covers only this delivery.
            ZRoutedRpc.instance.Outbox.Clear();
            ZPackage p = new ZPackage(), call = new ZPackage();
            // Payload order: kind, ticket, the player the hit is for, power, three flags, weapon
            // name, then the target and its center point.
            p.Write((int)Kind.DeepSleep); p.Write(ticket); p.Write(who); p.Write(power); p.Write(false); p.Write(false); p.Write(false); p.Write(weapon);
            p.Write(e.GetZDOID()); p.Write(e.GetCenterPoint()); call.Write(p);
            // The inner package is wrapped once more, as the routed-RPC delivery expects.
            ZRoutedRpc.instance.Deliver(sender, "AAE_Hit", new ZPackage(call.GetArray()));
            Host.Run(1);
            return ZRoutedRpc.instance.Outbox.Count(s => s.Method == "RPC_Damage");
        }
        // Accepted once: the owner confirms for this player with the right weapon.
        Assert.Equal(1, Procs(2, 7, me));
        // The same ticket again is ignored.
        Assert.Equal(0, Procs(2, 7, me));
        // Peer 3 does not own the target.
        Assert.Equal(0, Procs(3, 8, me));
        // The confirmation names another player.
        Assert.Equal(0, Procs(2, 9, other));
        // The weapon does not match the DeepSleep kind.
        Assert.Equal(0, Procs(2, 10, me, "QuelTaliaAwakened_CL"));
        // A negative power is rejected.
        Assert.Equal(0, Procs(2, 11, me, power: -1));
        // A fresh valid ticket still works after the rejected ones.
        Assert.Equal(1, Procs(2, 12, me));
    }

    [Fact]
    public void UnstampedHitsConfirmNothing()
    {
        Begin("MavanharFearborn_CL");
        // The first player holds the enchanted weapon and the second an unenchanted copy.
        Player other = player, local = Host.SpawnPlayer("MavanharFearborn_CL", enchanted: false);
        Character e = Enemy();
        Attack(other);
        Attack(local);
        // Both hits deal only the plain 140, and no sleep marker is written.
        Assert.Equal(1000f - 2 * 140f, e.GetHealth());
        Assert.Equal(0, Marker(e, "aae_sleep_end"));
    }
}
