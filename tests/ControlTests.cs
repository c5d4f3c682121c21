/*
 * Checks the crowd-control and speed effects from the outside. Slow and sleep end times are stored
 * as millisecond longs on a character's ZDO and judged against the server clock. The tests also
 * cover the haste and storm attack speeds, the reload speed floor, how generated elemental hits
 * land after resistances, which explosions spare players, and whether the DualWieldCore
 * compatibility is applied. Each test edits settings, calls Start, spawns a player holding one
 * named weapon plus enemies, then advances simulated time through Host. One test records landed
 * hits with a temporary Harmony postfix whose static list it clears first and unpatches in
 * finally.
 */
using System.Collections.Generic;
using System.Linq;
using AscendantEnchantments;
using BepInEx.Bootstrap;
using EpicLoot;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ControlTests : World
    {
        /// <summary>
        /// Places a Greydwarf on the ground plane, by default 1.8 straight ahead on the z axis; the
        /// second test target in the elemental test sits at (1.2, 2.6).
        /// </summary>
        static Character Foe(float z = 1.8f, float x = 0f) => Host.SpawnEnemy("Greydwarf", new Vector3(x, 0f, z));
        /// <summary>
        /// The ZDO holds end times as whole milliseconds, so a stored 12345 reads back as 12.345
        /// and can be compared with Time.time.
        /// </summary>
        static float Marker(Character c, string key) => c.GetComponent<ZNetView>().GetZDO().GetLong(key) / 1000f;

        [Fact]
        public void RulerHitSlowsMovesAndAttacksUntilItsEndAndFieldTicksDoNotRenew()
        {
            // Chance 1 makes every hit proc, so one press is enough to apply the slow.
            Settings(s => s.Effects[Kind.Ruler].Chance = 1);
            Start();
            Player player = Host.SpawnPlayer("QuelTaliaAwakened_CL");
            // A Skeleton is spawned as a Humanoid with 5000 health so it survives the blade and
            // field and can hold a weapon and start its own attack.
            Humanoid foe = Character.Spawn<Humanoid>("Skeleton", new Vector3(0f, 0f, 1.8f), Character.Faction.Undead, 5000f);
            foe.EquipItem(foe.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("ExceviorPenumbral_CL"), 1));
            Host.Press(player); Host.Seconds(1f);
            float end = Marker(foe, "aae_slow_end");
            Assert.True(end > Time.time);
            // Jog and run are both cut to 0.4 while the marker lies in the future.
            Assert.Equal(.4f, foe.GetJogSpeedFactor(), 3);
            Assert.Equal(.4f, foe.GetRunSpeedFactor(), 3);
            foe.StartAttack(null, false); Host.Run(1);
            // One frame after the attack starts, the attack animation is slowed by the same 0.4
            // factor.
            Assert.Equal(.4f, foe.m_animator.speed, 3);
            float health = foe.GetHealth();
            // Waits until 0.1 s past the stored end.
            Host.Seconds(end - Time.time + .1f);
            Assert.True(foe.GetHealth() < health); // the frost field ticked meanwhile
            // The end time is unchanged even though field damage landed during the wait, so field
            // ticks never push the slow further out.
            Assert.Equal(end, Marker(foe, "aae_slow_end"));
            Assert.Equal(1f, foe.GetJogSpeedFactor());
        }

        [Fact]
        public void MarkerPastItsServerEndTimeIsInactive()
        {
            Settings(s => s.Effects[Kind.Ruler].Chance = 1);
            Start();
            Host.Press(Host.SpawnPlayer("QuelTaliaAwakened_CL"));
            Character foe = Foe();
            Host.Seconds(1f);
            Assert.True(foe.GetRunSpeedFactor() < 1f);
            // Only the server time offset moves here, while Time.time stays where it was.
            ZNet.instance.m_timeOffset = Marker(foe, "aae_slow_end") - Time.time + .1f; // the server clock is past the end
            // The speed factor returns to 1 with no frame run, so a marker counts as active only
            // while the server time is before its end.
            Assert.Equal(1f, foe.GetRunSpeedFactor());
        }

        [Fact]
        public void SleepingTargetAnimatesAtHalfSpeedWhileStaggeredThenWakes()
        {
            Settings(s => s.Effects[Kind.DeepSleep].Chance = 1);
            Start();
            Character foe = Foe();
            Host.Press(Host.SpawnPlayer("MavanharFearborn_CL")); Host.Seconds(.5f);
            Assert.True(foe.IsStaggering() && Marker(foe, "aae_sleep_end") > Time.time);
            // While asleep and staggered, the target's animator runs at 0.5.
            Assert.Equal(.5f, foe.m_animator.speed);
            Host.Seconds(1.2f);
            Assert.True(foe.IsStaggering()); // half speed: the 1 s stagger lasts 2 s
            Host.Seconds(1f);
            Assert.False(foe.IsStaggering());
            // On waking, the marker is reset to 0 rather than left at a past time, and the
            // animation speed returns to 1.
            Assert.Equal(0f, Marker(foe, "aae_sleep_end"));
            Assert.Equal(1f, foe.m_animator.speed);
        }

        [Fact]
        public void HasteAndStormSpeedUpThePlayersAttacks()
        {
            Settings(s => s.Effects[Kind.Overdrive].Chance = 1);
            Start();
            Player player = Host.SpawnPlayer("ZiraluxEffulgent_CL");
            Foe();
            // Two primary hits a second apart build up haste before the third press.
            for (int i = 0; i < 2; i++) { Host.Press(player); Host.Seconds(1f); }
            Host.Press(player); Host.Run(1);
            float haste = player.GetComponent<ZNetView>().GetZDO().GetFloat("aae_haste");
            Assert.True(haste > 0f);
            // The attack animation runs at 1 plus the stored haste, e.g. haste 0.2 gives 1.2.
            Assert.Equal(1f + haste, player.m_animator.speed, 3);
            // Start again resets the world, so the storm half runs without any haste left over.
            Start();
            player = Host.SpawnPlayer("NyphrionWindblessed_CL");
            // The secondary press starts the storm after the bow has had a second to settle.
            Host.Seconds(1f); Host.Press(player, secondary: true); Host.Run(2);
            // Holding primary during the storm makes the attack animation run at 10.
            player.SetControls(false, true, false, false); Host.Run(2);
            Assert.Equal(10f, player.m_animator.speed, 3);
        }

        [Theory]
        [InlineData("PrisvalliaIlluminant_CL")]
        [InlineData("RavalonAnnihilating_CL")]
        public void ReloadNeverRunsSlowerThanNormal(string weapon)
        {
            Start();
            // Registers, at priority -1, a handler that halves every animation speed, standing in
            // for a slow from another mod.
            AnimationSpeedManager.Add((c, speed) => speed * .5, -1); // another mod's slow
            Player player = Host.SpawnPlayer(weapon);
            Host.Seconds(.5f);
            // Mid-reload the speed stays at 1 despite the halving handler, so reloads are never
            // slowed below normal.
            Assert.Equal(1f, player.m_animator.speed);
            Host.Seconds(3f);
            Assert.True(player.IsWeaponLoaded());
            // Once the weapon is loaded, the other handler's 0.5 applies again.
            Assert.Equal(.5f, player.m_animator.speed);
        }

        /// <summary>
        /// Static because the Harmony postfix is static; it outlives each test, so the test clears
        /// it after patching.
        /// </summary>
        static readonly List<(Character Target, HitData Hit)> landed = new();
        /// <summary>
        /// Harmony fills __instance with the character whose RPC_Damage ran, which pairs each
        /// landed hit with its target.
        /// </summary>
        static void Landed(Character __instance, HitData hit) => landed.Add((__instance, hit));

        [Theory]
        [InlineData("IgnaviusInfernal_CL")]
        [InlineData("PrisvalliaIlluminant_CL")]
        [InlineData("QuelTaliaAwakened_CL")]
        public void GeneratedElementalHitsLandAsPlainDamageAfterResistances(string weapon)
        {
            // KindOf maps the weapon name to its effect kind, so each theory row forces its own
            // effect to always proc.
            Settings(s => s.Effects[Host.KindOf(weapon)].Chance = 1);
            Start();
            var spy = new Harmony("tests.landed");
            spy.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), postfix: new HarmonyMethod(typeof(ControlTests), nameof(Landed)));
            landed.Clear();
            try
            {
                Player player = Host.SpawnPlayer(weapon);
                // The second target is made immune to fire and frost so that elemental damage
                // converted before resistances would still show up on it.
                Character foe = Foe(), immune = Foe(2.6f, 1.2f);
                immune.m_damageModifiers.m_fire = immune.m_damageModifiers.m_frost = HitData.DamageModifier.Immune;
                // The first three seconds let the weapon settle, for example the staff's first
                // recharge, before the single press.
                Host.Seconds(3f); Host.Press(player); Host.Seconds(3f);
                // Keeps only landed hits that Plugin.Tags has stamped, dropping unrelated damage.
                var hits = landed.Select(l => (l.Target, l.Hit, Stamp: Plugin.Tags.TryGetValue(l.Hit, out Stamp s) ? s : null)).Where(l => l.Stamp != null).ToList();
                Assert.Contains(hits, l => !l.Stamp.Generated);
                Assert.Contains(hits, l => l.Stamp.Generated && l.Target == foe);
                // Generated hits arrive with fire and frost zeroed and only plain damage, which is
                // positive on the normal foe and zero on the immune one, so resistances were
                // applied before the conversion.
                foreach (var (target, hit, stamp) in hits)
                    if (stamp.Generated) Assert.True(hit.m_damage.m_fire + hit.m_damage.m_frost == 0f && hit.m_damage.m_damage > 0f == (target == foe));
                    else Assert.Equal(0f, hit.m_damage.m_damage); // the player's own hit keeps its elements
            }
            finally { spy.UnpatchSelf(); }
        }

        [Fact]
        public void LavaSparesPlayersAndHitsCreaturesWhileOtherExplosionsHitPlayers()
        {
            Start();
            Player player = Host.SpawnPlayer("IgnaviusInfernal_CL");
            Character foe = Foe(), ally = Host.SpawnAlly(new Vector3(-1f, 0f, .5f));
            // The lava secondary lands next to the player, the ally at (-1, 0, 0.5) and the foe.
            Host.Press(player, secondary: true); Host.Seconds(1.5f);
            // The player stays at full 100 health while the ally and the foe lose health.
            Assert.Equal(100f, player.GetHealth());
            Assert.True(ally.GetHealth() < 200f && foe.GetHealth() < 1000f);
            Object.Instantiate(ZNetScene.instance.GetPrefab("Prisvallia_Aoe"), player.transform.position, Quaternion.identity); // no owner: hits all near
            Host.Run(2);
            // An Aoe with no owner does hurt the player, so only the weapon's own lava spares
            // players.
            Assert.True(player.GetHealth() < 100f);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DualWieldCoreKeepsTheTenWeaponsOutOfDualWielding(bool present)
        {
            // Runs once with DualWieldCore loaded and once without.
            Start(dualWield: present);
            Assert.True(Plugin.Ready);
            // Looks up DualWieldCore.Equipment.SupportedWeapon by reflection in the assembly that
            // holds DualWieldCorePlugin.
            var method = AccessTools.Method(typeof(DualWieldCore.DualWieldCorePlugin).Assembly.GetType("DualWieldCore.Equipment"), "SupportedWeapon");
            var supported = AccessTools.MethodDelegate<System.Func<ItemDrop.ItemData, bool>>(method);
            // A postfix on SupportedWeapon exists only when DualWieldCore is present.
            Assert.Equal(present, Harmony.GetPatchInfo(method)?.Postfixes.Count > 0);
            foreach (Rule rule in Plugin.ConfigValues.Effects.Values)
            {
                var item = ObjectDB.instance.GetItemPrefab(rule.Weapon).GetComponent<ItemDrop>().m_itemData;
                // With DualWieldCore present, none of the effect weapons is supported; without it,
                // support falls back to whether the item is one-handed.
                Assert.Equal(!present && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon, supported(item));
            }
            // An ordinary one-handed iron sword stays supported in both cases, so the postfix
            // removes only the effect weapons.
            Assert.True(supported(new ItemDrop.ItemData { m_shared = { m_name = "$item_sword_iron", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon } }));
        }

        [Fact]
        public void DualWieldCoreOfAnotherShapeIsLeftAloneWithAWarning()
        {
            Start();
            // Replaces the real DualWieldCore with OtherShape under the same plugin id, then loads
            // this plugin again so it meets that DualWieldCore.
            Chainloader.Unload(Plugin.Id);
            Chainloader.Load(typeof(DualWieldCore.OtherShape));
            Chainloader.Load(typeof(Plugin));
            Assert.True(Plugin.Ready);
            // The plugin still reaches Ready and only logs that the compatibility was not applied.
            Assert.Contains(BepInEx.Logging.Logger.History, line => line.Contains("DualWieldCore compatibility not applied"));
        }
    }
}

namespace DualWieldCore
{
    // A DualWieldCore whose SupportedWeapon has another shape (an instance method).
    [BepInEx.BepInPlugin("Ketanol.DualWieldCore", "DualWieldCore", "2.0.0")]
    public class OtherShape : BepInEx.BaseUnityPlugin { }
    /// <summary>
    /// This SupportedWeapon is an instance method, unlike the static one that is turned into a
    /// Func&lt;ItemDrop.ItemData, bool&gt; above.
    /// </summary>
    public class Equipment { public bool SupportedWeapon(ItemDrop.ItemData item) => true; }
}
