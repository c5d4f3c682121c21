/*
 * Checks the storm bow. Secondary starts a storm only while arrows are in the inventory. Holding
 * primary then fires at tenfold animation speed without spending arrows, and each arrow brings
 * exactly one generated echo that is never echoed again. Secondary during the storm is ignored,
 * and afterwards it shows a cooldown message instead. Other players with the bow still pay for
 * their arrows. Begin spawns the bow holder and a 5000-health Greydwarf 3 units ahead, and
 * optionally starts the storm, so the tests can judge exact damage sums and inventory counts.
 */
using System.Linq;
using AscendantEnchantments;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class GaleTests : World
{
    /// <summary>
    /// The arrow item; the player starts with 50 of them, which is why unchanged counts are
    /// asserted as 50.
    /// </summary>
    const string Bow = "NyphrionWindblessed_CL", Arrow = "NyphrionArrow_CL";
    Player player;
    Character enemy;

    int Arrows => player.GetInventory().CountItems(Arrow);
    /// <summary>
    /// The storm is detected by the AAE_Storm status effect, looked up by its stable hash.
    /// </summary>
    bool Storm => player.GetSEMan().HaveStatusEffect("AAE_Storm".GetStableHashCode());

    void Begin(bool storm = true)
    {
        Start();
        player = Host.SpawnPlayer(Bow);
        enemy = Host.SpawnEnemy("Greydwarf", new Vector3(0f, 0f, 3f), 5000f);
        Host.Run(2);
        // The two-frame runs let the press be processed before a test looks at the state.
        if (storm) { Host.Press(player, secondary: true); Host.Run(2); }
    }

    [Fact]
    public void SecondaryStartsTheStormOnlyWithArrows()
    {
        Begin(storm: false);
        var arrows = player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == Arrow);
        // Removes all 50 arrows, so the next secondary press has none.
        player.GetInventory().RemoveItem(arrows, 50);
        Host.Press(player, secondary: true); Host.Run(2);
        Assert.False(Storm);
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Arrow), 50);
        Host.Press(player, secondary: true); Host.Run(5);
        Assert.True(Storm);
        Assert.True(ControlState.Active(player, "aae_storm_end"));
        // Starting the storm does not leave the player in an attack, and no arrow is taken.
        Assert.False(player.InAttack());
        Assert.Equal(50, Arrows);
        Assert.NotNull(GameObject.Find("AAE_BowSparkles"));
        // The bow glows: at least one material's emission has a green channel above 4.
        Assert.Contains(player.GetComponentsInChildren<MeshRenderer>().SelectMany(r => r.sharedMaterials), m => m.GetColor("_EmissionColor").g > 4f);
        // Eight seconds later the storm has ended and the sparkles object has been destroyed.
        Host.Seconds(8f);
        Assert.False(Storm);
        Assert.Null(GameObject.Find("AAE_BowSparkles"));
    }

    [Fact]
    public void HoldingFiresRepeatedlyWithFreeArrowsEachWithAnEcho()
    {
        Begin();
        player.SetControls(false, true, false, false);
        Host.Run(5);
        Assert.Equal(10f, player.m_animator.speed);
        Host.Seconds(1f);
        player.SetControls(false, false, false, false);
        Host.Seconds(1f);
        float lost = 5000f - enemy.GetHealth();
        // 80 + 25 per arrow, 80 x 0.3 per echo
        Assert.True(lost >= 5 * 129f, "lost " + lost);
        // A remainder of 0 means the damage came in whole arrow-and-echo pairs of 105 + 24, with
        // no arrow landing without its echo.
        Assert.Equal(0f, lost % 129f);
        Assert.Equal(50, Arrows);
    }

    [Fact]
    public void EchoIsGeneratedAndNotEchoedAgain()
    {
        Begin();
        // Moving the enemy to 30 keeps the shots in the air long enough to be counted.
        enemy.transform.position = new Vector3(0f, 0f, 30f);
        player.SetControls(false, true, false, false); Host.Run(8); player.SetControls(false, false, false, false);
        Host.Run(3);
        // Projectiles with no entry in Context.Projectiles map to null, so an untracked shot would
        // show up in the list.
        var stamps = Object.FindObjectsOfType<Projectile>().Select(p => Context.Projectiles.TryGetValue(p, out var s) ? s.Generated : (bool?)null);
        // Exactly one original and one generated shot are in flight; false sorts before true.
        Assert.Equal(new bool?[] { false, true }, stamps.Order());
        Host.Seconds(1f);
        // Only one pair landed, 105 + 24 = 129, so the echo never spawned an echo of its own.
        Assert.Equal(5000f - 129f, enemy.GetHealth());
    }

    [Fact]
    public void SecondaryDuringTheStormDoesNothingThenCooldownIsShown()
    {
        Begin();
        Host.Seconds(4f);
        Host.Press(player, secondary: true); Host.Run(2);
        // Pressing secondary again 4 s into the storm shows no message and does not restart the
        // storm.
        Assert.Empty(MessageHud.instance.m_shown);
        Host.Seconds(4.5f);
        Assert.False(Runtime.StormActive);
        // Three presses 0.8 s apart after the storm show only the two listed messages, with the
        // remaining cooldown falling from 15 to 13 s, and none starts a storm.
        for (int i = 0; i < 3; i++) { Host.Press(player, secondary: true); Host.Seconds(.8f); }
        Assert.Equal(new[] { "Nyphrion is gathering the storm... (15s)", "Nyphrion is gathering the storm... (13s)" }, MessageHud.instance.m_shown);
        Assert.False(Storm);
    }

    [Fact]
    public void AnotherPlayersArrowsAreTakenDuringTheStorm()
    {
        Begin();
        // A second, non-local player at (2, 0, 0) with its own bow and 10 arrows.
        Player other = Player.Spawn(new Vector3(2f, 0f, 0f), local: false);
        other.EquipItem(other.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Bow), 1));
        other.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Arrow), 10);
        other.SetControls(false, true, false, false); Host.Seconds(1f); other.SetControls(false, false, false, false); Host.Seconds(.5f);
        Assert.True(Runtime.StormActive);
        // The other player's shot costs it one arrow, while the storm holder keeps all 50.
        Assert.Equal(9, other.GetInventory().CountItems(Arrow));
        Assert.Equal(50, Arrows);
    }

    [Fact]
    public void HeldSecondaryStartsTheStormOnce()
    {
        // Duration and cooldown are both 1 s, so a held secondary could start a second storm
        // within the wait if it were re-read.
        Settings(s => { s.Effects[Kind.Gale].Duration = 1; s.Effects[Kind.Gale].Cooldown = 1; });
        Begin(storm: false);
        // Holds the last two controls down for the whole test instead of pressing them once.
        player.SetControls(false, false, true, true);
        Host.Run(5);
        Assert.True(Runtime.StormActive);
        Host.Seconds(2.5f);
        // After 2.5 s, past both the storm and its cooldown, no new storm has started and no
        // message was shown.
        Assert.False(Runtime.StormActive);
        Assert.Empty(MessageHud.instance.m_shown);
        Assert.Equal(50, Arrows);
    }
}
