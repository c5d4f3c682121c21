/*
 * Checks the staff's Impact effect and its reload credit. A shot carries its stamp to the hit. A
 * proc sets off blasts a delay apart and then a field. A hit earns a credit that makes the next
 * recharge shorter and faster. The credit is lost on a weapon change, on death, or when it belongs
 * to an older shot. Recharging costs a flat 30 eitr once and can be cancelled by sprinting. Queue
 * reads the player's private action queue and Credit reads the static credit inside ImpactReload,
 * both by reflection. Staffed and Loaded start the world with eitr regeneration off, so every eitr
 * change comes from recharge costs alone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AscendantEnchantments;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

public class ImpactTests : World
{
    const string Staff = "PrisvalliaIlluminant_CL";
    /// <summary>
    /// The first queued action is the running recharge, whose m_duration the tests compare.
    /// </summary>
    static List<Player.MinorActionData> Queue(Player p) => (List<Player.MinorActionData>)AccessTools.Field(typeof(Player), "m_actionQueue").GetValue(p);
    /// <summary>
    /// The credit lives in a static field, so there is one for the whole process rather than one
    /// per player.
    /// </summary>
    static bool Credit => ((ReloadCredit)AccessTools.Field(typeof(ImpactReload), "credit").GetValue(null)).Ready;

    // The staff in hand, eitr without regeneration.
    Player Staffed()
    {
        Start();
        Player p = Host.SpawnPlayer(Staff);
        p.m_eitrRegen = 0;
        return p;
    }

    // The staff loaded (its first recharge paid), eitr without regeneration, an enemy ahead.
    Player Loaded(float chance, System.Action<Rule> edit = null, float enemyAt = 3f)
    {
        Settings(s => { s.Effects[Kind.Impact].Chance = chance; edit?.Invoke(s.Effects[Kind.Impact]); });
        Player p = Staffed();
        Host.SpawnEnemy("Greydwarf", new Vector3(0f, 0f, enemyAt));
        // Three seconds cover the first 2 s recharge, so the staff is loaded when the test begins.
        Host.Seconds(3f);
        return p;
    }

    [Fact]
    public void ProjectileCarriesItsStampToRuntimeHit()
    {
        Player p = Loaded(0);
        // 0.27 s after the press the shot is still in flight.
        Host.Press(p); Host.Seconds(.27f);
        // The in-flight projectile is stamped with Impact even at Chance 0.
        Assert.True(Context.Projectiles.TryGetValue(Object.FindObjectsOfType<Projectile>().Single(), out Stamp s) && s.Kind == Kind.Impact);
        Host.Seconds(.5f);
        // After landing, its ticket is in the table of tickets Runtime has already handled.
        Assert.True(((IDictionary)AccessTools.Field(typeof(Runtime), "seen").GetValue(null)).Contains(s.Ticket));
    }

    [Fact]
    public void HitSetsOffBlastsDelayApartThenTheField()
    {
        Player p = Loaded(1, r => { r.Delay = .5f; r.Radius = 8f; });
        // Six units beside the target, inside the 8 blast radius.
        Character bystander = Host.SpawnEnemy("Troll", new Vector3(6f, 0f, 3f)); // outside the staff's own field
        Host.Press(p);
        var drops = new List<(float At, float Damage)>();
        // Runs 400 frames one at a time, logging the time and size of every health drop.
        for (float h = bystander.GetHealth(), i = 0; i < 400; i++, h = bystander.GetHealth())
        { Host.Run(1); if (bystander.GetHealth() < h) drops.Add((Time.time, h - bystander.GetHealth())); }
        // Three blasts of 50, then three field ticks of 20.
        Assert.Equal(new[] { 50f, 50, 50, 20, 20, 20 }, drops.Select(d => d.Damage));
        // The blasts are 0.5 s apart, matching Delay; the field's first tick comes 1.5 s after the
        // last blast, then ticks follow each second.
        Assert.Equal(new[] { .5, .5, 1.5, 1, 1 }, drops.Zip(drops.Skip(1), (a, b) => System.Math.Round(b.At - a.At, 1)));
    }

    [Fact]
    public void HitShortensAndSpeedsTheNextRechargeUntilLoaded()
    {
        Player p = Loaded(1);
        Host.Press(p); Host.Seconds(.8f);
        Assert.Equal(.5f, Queue(p)[0].m_duration); // 2 s / ReloadSpeed 4
        // The recharge animation is sped up by the same factor of 4.
        Assert.Equal(4f, p.m_animator.speed);
        Host.Seconds(.5f);
        Assert.True(p.IsWeaponLoaded());
        // Loading consumes the credit.
        Assert.False(Credit);
        // Turning around makes the next shot miss, so it earns no credit.
        p.transform.forward = Vector3.back; // a shot that hits nothing
        Host.Press(p); Host.Seconds(.8f);
        // Without credit the recharge is back to the full 2 s at normal speed.
        Assert.Equal(2f, Queue(p)[0].m_duration);
        Assert.Equal(1f, p.m_animator.speed);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void CreditIsDroppedOnWeaponChangeOrDeath(bool death)
    {
        Player p = Loaded(1);
        // By 0.4 s the shot has landed and the credit is held.
        Host.Press(p); Host.Seconds(.4f);
        Assert.True(Credit);
        ItemDrop.ItemData staff = p.GetCurrentWeapon();
        // 1000 blunt damage kills the player.
        if (death) p.Damage(new HitData { m_damage = { m_blunt = 1000f } });
        else p.UnequipItem(staff);
        Host.Run(2);
        Assert.False(Credit);
        if (death) return;
        p.EquipItem(staff); Host.Seconds(.5f);
        // The re-equipped staff recharges for the full 2 s.
        Assert.Equal(2f, Queue(p)[0].m_duration);
    }

    [Fact]
    public void RechargeCostsAFlat30OnceNeedsThemAndSprintingCancelsIt()
    {
        Player p = Staffed();
        Host.Run(1);
        // 30 of the starting 100 is already paid for the first recharge.
        Assert.Equal(70f, p.GetEitr());
        Host.Seconds(2.1f);
        Assert.True(p.IsWeaponLoaded());
        // Finishing that recharge costs nothing more.
        Assert.Equal(70f, p.GetEitr());
        Host.Press(p); Host.Seconds(1f);
        // Firing starts the next recharge, which charges another 30 up front.
        Assert.Equal(40f, p.GetEitr());
        p.SetControls(false, false, false, false, run: true, moveDir: Vector3.forward); Host.Run(1);
        // Sprinting empties the action queue, cancelling the recharge.
        Assert.Empty(Queue(p));
        p.SetControls(false, false, false, false); Host.Run(1);
        // The cancelled 30 is not returned, and the restarted recharge charges 30 again: 40 − 30 =
        // 10.
        Assert.Equal(10f, p.GetEitr());
        Host.Seconds(2.5f);
        Host.Press(p); Host.Seconds(1f);
        Assert.Empty(Queue(p));
        // With 10 eitr, below 30, no recharge is queued and nothing is taken.
        Assert.Equal(10f, p.GetEitr());
    }

    [Fact]
    public void StaffFieldLastsASecondLessFlooredAtATenth()
    {
        Player p = Loaded(0);
        Host.Press(p); Host.Seconds(.4f);
        // The staff's field lives for 3 s.
        Assert.Equal(3f, Object.FindObjectsOfType<Aoe>().Single().m_ttl);
        GameObject prefab = ZNetScene.instance.GetPrefab("Prisvallia_Aoe");
        prefab.GetComponent<Aoe>().m_ttl = .5f;
        // A 0.5 s prefab would become −0.5 after the shortening, so it is raised to 0.1.
        Assert.Equal(.1f, Object.Instantiate(prefab).GetComponent<Aoe>().m_ttl);
        // Ignavius_Aoe comes out at 1 s.
        Assert.Equal(1f, Object.Instantiate(ZNetScene.instance.GetPrefab("Ignavius_Aoe")).GetComponent<Aoe>().m_ttl);
    }

    [Fact]
    public void CreditForAnOlderShotIsIgnored()
    {
        // With the enemy 150 away, the first shot is still in flight when the second is fired.
        Player p = Loaded(1, enemyAt: 150f); // the first shot lands after the second is fired
        Host.Press(p); Host.Seconds(3f);
        Host.Press(p); Host.Seconds(1.3f);
        // The second recharge is the full 2 s, and the first shot's late hit leaves no credit
        // behind.
        Assert.Equal(2f, Queue(p)[0].m_duration);
        Assert.False(Credit);
    }

    [Fact]
    public void PaidRechargeIsNotChargedAgainAndOtherReloadsAndEitrUsesAreUntouched()
    {
        Player p = Staffed();
        Host.Run(1);
        // 70 − 65 leaves 5 eitr.
        p.UseEitr(65f);
        Assert.Equal(5f, p.GetEitr());
        Host.Seconds(2.1f);
        Assert.True(p.IsWeaponLoaded());
        // The already-paid first recharge takes none of the 5.
        Assert.Equal(5f, p.GetEitr());
        ItemDrop.ItemData crossbow = p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("RavalonAnnihilating_CL"), 1);
        // A drain of 1.6 per second over the 2.5 s reload is 4, so the crossbow's reload takes 4
        // of the 5 eitr and leaves 1.
        crossbow.m_shared.m_attack.m_reloadEitrDrain = 1.6f; // drained over its 2.5 s, though under 30
        p.EquipItem(crossbow); Host.Seconds(3f);
        Assert.True(p.IsWeaponLoaded());
        Assert.Equal(1f, p.GetEitr(), 1);
    }
}
