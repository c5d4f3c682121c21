/*
 * Exercises the visual receivers by delivering hand-built packages as if from peer Other, stepping
 * the Host clock, then inspecting the scene for clones, line renderers, audio sources, materials
 * and status effects. Helpers write the arguments in each receiver's order and find active root
 * clones by name. Each test starts the World and spawns a local player or a remote owner first.
 * The tests cover spawning, caps, motion, replacement, rings, timing, sounds, glow and dropped
 * packets.
 */
using System.Collections.Generic;
using System.Linq;
using AscendantEnchantments;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class VisualTests : World
{
    /// <summary>
    /// Peer id every package claims to come from; Remote hands its players to this id, and a player
    /// owned by another peer gets its motion packet dropped.
    /// </summary>
    const long Other = 7;
    const string Z = "Ziralux_ScatterLightning", Spear = "HastielRageborn_Projectile";
    static readonly Color White = Color.white;
    void Begin(float warm = 0) { Start(); Host.SpawnPlayer("QuelTaliaAwakened_CL"); Host.Seconds(warm); }
    /// <summary>
    /// Each value goes through the ZPackage.Write overload picked at runtime by dynamic, and that
    /// package is nested inside a second one before delivery, so the receiver finds the arguments
    /// in an inner package.
    /// </summary>
    static void Send(string method, params object[] values)
    {
        ZPackage p = new(), routed = new();
        foreach (dynamic v in values) p.Write(v);
        routed.Write(p); ZRoutedRpc.instance.Deliver(Other, method, new ZPackage(routed.GetArray()));
    }
    /// <summary>
    /// Wire order for AAE_Visual: name, position, colour split into r, g, b, a floats, life, size,
    /// then the ZDOID to follow.
    /// </summary>
    static void Visual(string name, Vector3 at, Color c, float life = 1, float size = 1, ZDOID follow = default) => Send("AAE_Visual", name, at, c.r, c.g, c.b, c.a, life, size, follow);
    /// <summary>
    /// Packs owner ZDOID, motion id, prefab, start, target ZDOID or default, life and speed, then
    /// two flags saying whether a goal follows, and the goal itself when one is given.
    /// </summary>
    static void Motion(Player p, long id, string name, Vector3 at, Character to, float life, float speed, params object[] goal) =>
        Send("AAE_Motion", new object[] { p.GetZDOID(), id, name, at, to ? to.GetZDOID() : default, life, speed, goal.Length == 0, goal.Length > 0 }.Concat(goal).ToArray());
    static Vector3 V(float x, float y, float z) => new(x, y, z);
    static T[] All<T>() where T : Object => Resources.FindObjectsOfTypeAll<T>();
    /// <summary>
    /// Only active root objects with the (Clone) suffix stripped count, so prefabs and child
    /// effects are never matched.
    /// </summary>
    static GameObject[] Shown(string name) => All<GameObject>().Where(g => g.name.Replace("(Clone)", "") == name && g.activeInHierarchy && !g.transform.parent).ToArray();
    static Color Tint(GameObject g, string key = "_TintColor") => g.GetComponentInChildren<Renderer>().sharedMaterial.GetColor(key);
    static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Spawns a non-local player at x owned by Other; given a weapon name it adds one of that
    /// prefab and equips it.
    /// </summary>
    static Player Remote(float x, string weapon = null)
    {
        Player p = Player.Spawn(V(x, 0, 0), local: false); Zdo(p).SetOwner(Other);
        if (weapon != null) p.EquipItem(p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(weapon), 1));
        return p;
    }

    [Fact]
    public void VisualIsATintedSizedFollowingCloneForItsLife()
    {
        Begin();
        Character troll = Host.SpawnEnemy("Troll", V(0, 0, 5));
        Visual(Z, V(0, 1.5f, 5), Color.red, 2, 2, troll.GetZDOID());
        Visual("Prisvallia_Explosion1", Vector3.one, White);
        Host.Run(3); GameObject clone = Shown(Z).Single();
        Assert.Equal((V(0, 1.5f, 5), Vector3.one * 2, Color.red), (clone.transform.position, clone.transform.localScale, Tint(clone)));
        // A white request on this prefab still comes out as (1, .4, .9), and the clone keeps no
        // MonoBehaviour, inactive children included.
        Assert.True(Tint(Shown("Prisvallia_Explosion1")[0]) == new Color(1, .4f, .9f) && clone.GetComponentsInChildren<MonoBehaviour>(true).Length == 0);
        // The clone follows the troll, so it moves by the same one unit; destroyed Unity objects
        // compare false, so it is gone after its 2 s life.
        troll.transform.position += Vector3.right; Host.Run(1);
        Assert.Equal(V(1, 1.5f, 5), clone.transform.position);
        Host.Seconds(2); Assert.False(clone);
    }

    [Fact]
    public void CapsHoldTheIceBladeFallsAndAnIgnitionGrowsAndHeats()
    {
        Begin();
        float start = Time.time;
        Visual("QuelTaliaAwakened_CL", V(0, 5, 3), new Color(.4f, .9f, 1, .2f), 2);
        foreach (string name in new[] { "AAE_Ignition", "AAE_FlameBurst", "AAE_FlameExplosion" })
            for (int i = 0; i < 30; i++) Visual(name, Vector3.one, Color.red, 2);
        for (int i = 0; i < 60; i++) Visual(Z, Vector3.one, White, 5);
        // Thirty requests per AAE name and sixty of Z leave only 24, 12, 12 and 47 shown objects
        // of the listed prefabs, so spawns are capped below the request count.
        Host.Run(3); Assert.Equal(new[] { 24, 12, 12, 47 }, new[] { "IgnaviusFlames", "Ignavius_InfernalStrike", "Ravalon_UltraExplosion", Z }.Select(n => Shown(n).Length));
        Transform tip = Shown("QuelTaliaAwakened_CL")[0].GetComponentsInChildren<Transform>().Single(t => t.name == "tip");
        GameObject flames = Shown("IgnaviusFlames")[0];
        float scale = flames.transform.localScale.x, heat = Tint(flames, "_EmissionColor").g;
        // With t as elapsed time over the 2 s life the tip sits at 5 - 5t², so after .5 s t = .25
        // and y = 4.6875, falling from 5 to 0.
        for (int i = 0; i < 3; i++) { Host.Seconds(.5f); float t = (Time.time - start) / 2; Assert.Equal(5 - 5 * t * t, tip.position.y, 3); }
        // The flames grow and their emission green rises over the same second.
        Assert.True(flames.transform.localScale.x > scale && Tint(flames, "_EmissionColor").g > heat);
    }

    [Fact]
    public void MotionStartsSteersAndEndsSpearsAndRounds()
    {
        Begin();
        Player owner = Remote(3);
        Character troll = Host.SpawnEnemy("Troll", V(3, 0, 12));
        // Speed 0 and no target only starts the spear: after 3 frames just the smoke is shown, and
        // 1.5 s later the spear hovers at the owner's hover point for id 7.
        Motion(owner, 7, Spear, owner.GetCenterPoint(), null, 10, 0);
        Host.Run(3); Assert.Equal((1, 0), (Shown("AAE_BlackSpearSmoke").Length, Shown(Spear).Length));
        Host.Seconds(1.5f); GameObject spear = Shown(Spear).Single();
        Assert.True(Vector3.Distance(spear.transform.position, Visuals.HoverPoint(owner, 7)) < .05f);
        // Resending id 7 with a target but speed 0 keeps it hovering, and moving the owner carries
        // the hover point along.
        Motion(owner, 7, Spear, spear.transform.position, troll, 10, 0); owner.transform.position += Vector3.right;
        Host.Seconds(1.5f); Assert.True(Vector3.Distance(spear.transform.position, Visuals.HoverPoint(owner, 7)) < .05f);
        // Speed 30 launches it; the last position seen before destruction must be within .6 of the
        // troll's centre, with smoke left there.
        Motion(owner, 7, Spear, spear.transform.position, troll, 10, 30);
        Vector3 last = default, goal = V(-4, 0, 8);
        for (int i = 0; i < 50 && spear; i++) { last = spear.transform.position; Host.Run(1); }
        Assert.True(!spear && Vector3.Distance(last, troll.GetCenterPoint()) < .6f);
        Assert.Contains(Shown("AAE_BlackSpearSmoke"), g => Vector3.Distance(g.transform.position, last) < .6f);
        // Two rounds start 20 above the goal; resending id 101 with life 0 ends only that one,
        // while id 100 runs on to end within .6 of the goal.
        for (int id = 100; id < 102; id++) Motion(owner, id, "AAE_AnnihilationRound", goal + Vector3.up * 20, null, 5, 35, goal);
        Host.Run(3); GameObject[] rounds = Shown("RavalonGunboltT3_Projectile");
        Motion(owner, 101, "AAE_AnnihilationRound", goal, null, 0, 0, goal);
        Host.Run(1); Assert.True(rounds.Length == 2 && !rounds[1]);
        for (int i = 0; i < 60 && rounds[0]; i++) { last = rounds[0].transform.position; Host.Run(1); }
        Assert.True(!rounds[0] && Vector3.Distance(last, goal) < .6f);
    }

    [Fact]
    public void ANewerIceFieldReplacesAnOlderIsIgnored()
    {
        Begin();
        ZDOID owner = Remote(3).GetZDOID();
        // Sequence 5 places the field at y .1 with the ice tint, 6 replaces it, and 4 arriving
        // afterwards is older and ignored.
        Send("AAE_RulerField", owner, 5L, V(0, 0, 4), 10f);
        Host.Run(3); GameObject first = Shown("Mavanhar_RulerGround").Single();
        Assert.Equal((V(0, .1f, 4), new Color(.4f, .9f, 1, .8f)), (first.transform.position, first.GetComponentInChildren<MeshRenderer>().sharedMaterial.color));
        Send("AAE_RulerField", owner, 6L, V(0, 0, 8), 10f);
        Send("AAE_RulerField", owner, 4L, V(0, 0, 12), 10f);
        Host.Run(3); Assert.True(!first && Shown("Mavanhar_RulerGround").Single().transform.position == V(0, .1f, 8));
    }

    [Fact]
    public void IceAndFlameShocksBecomeExpandingFadingRings()
    {
        Begin();
        Visual("AAE_IceShock", V(0, 0, 4), White, .6f, 5);
        Visual("AAE_FlameShock", V(0, 0, 8), White, .45f, 3);
        // Both shocks become LineRenderer rings, one with green under .5; over .2 s the first ring
        // widens but stays under size 5 while its alpha drops, and both are gone after the .6 s
        // life.
        Host.Run(2); LineRenderer[] rings = All<LineRenderer>();
        float radius = rings[0].GetPosition(0).x, alpha = rings[0].startColor.a;
        Assert.True(rings.Length == 2 && rings[1].startColor.g < .5f);
        Host.Seconds(.2f); Assert.True(rings[0].GetPosition(0).x > radius && rings[0].GetPosition(0).x < 5 && rings[0].startColor.a < alpha);
        Host.Seconds(.5f); Assert.Empty(All<LineRenderer>());
    }

    [Fact]
    public void FlurrySlashesPlayPooledCopiesDelayApartWithSound()
    {
        Begin(1);
        // Count 5 and delay .3: each distinct z rotation of a size-2 slash at the point is timed
        // once, so five slashes must come .299 to .321 s apart.
        Send("AAE_Flurry", V(0, 1, 4), Vector3.forward, 5, .3f, 8f);
        Dictionary<float, float> steps = new(); int sounds = 0;
        for (int i = 0; i < 70; i++)
        {
            Host.Run(1);
            foreach (GameObject g in Shown("Seravi_DeificStrike1").Where(g => (g.transform.position - V(0, 1, 4)).magnitude < .01f && g.transform.localScale.x == 2))
                steps.TryAdd(Mathf.Round(g.transform.eulerAngles.z), Time.time);
            // A source counts only on the frame it plays at time 0, so each newly started sound is
            // counted once.
            sounds += All<AudioSource>().Count(a => a.isPlaying && a.time == 0 && a.clip.name == "Player_Movement_Sword_Hit_M_02");
        }
        float[] times = steps.Values.ToArray(); Assert.Equal((5, 5), (steps.Count, sounds));
        Assert.All(times.Skip(1).Zip(times, (b, a) => b - a), gap => Assert.InRange(gap, .299f, .321f));
    }

    [Fact]
    public void SoundsPlayTheClipOnPooledSourcesNearAndNotTwice()
    {
        Begin(1);
        // The second Ice cue at the same spot does not play again and the Explosion 61 units away
        // plays not at all; each remaining cue has its own clip, volume and pitch.
        foreach (var (cue, z) in new[] { ("Ice", 5f), ("Ice", 5f), ("SpearSmoke", 6f), ("Explosion", 61f) }) Send("AAE_Sound", cue, V(0, 0, z));
        Host.Run(1); var playing = All<AudioSource>().Where(a => a.isPlaying).Select(a => (a.clip.name, a.transform.position.z, a.volume, a.pitch));
        Assert.Equal(new[] { ("ZAIceshatterHit", 5f, .85f, 1f), ("Player_Movement_Sword_Hit_Overlay_M_04", 6f, .55f, .7f) }, playing.OrderBy(a => a.z));
    }

    static Material[] Looks(Player p) => p.GetComponentsInChildren<MeshRenderer>().Select(r => r.sharedMaterial).ToArray();
    /// <summary>
    /// Red means emission red above four times green; otherwise green must exceed four times red.
    /// </summary>
    static void Glows(Player p, bool red) => Assert.All(Looks(p), m => Assert.True(m.GetColor("_EmissionColor") is var e && (red ? e.r > 4 * e.g : e.g > 4 * e.r)));

    [Fact]
    public void GlintsAndIconsFollowTheReadyRoundAndTheStorm()
    {
        Start();
        Player player = Host.SpawnPlayer("RavalonAnnihilating_CL"), archer = Remote(3, "NyphrionWindblessed_CL");
        Material[] crossbow = Looks(player), bow = Looks(archer);
        StatusEffect Icon() => player.GetSEMan().GetStatusEffect("AAE_ChariotReady".GetStableHashCode());
        // The secondary press readies the round: the crossbow glows red and AAE_ChariotReady
        // carries the weapon's first icon.
        Host.Run(1); Host.Press(player, secondary: true); Host.Seconds(3);
        Glows(player, red: true);
        Assert.Equal(player.GetCurrentWeapon().m_shared.m_icons[0], Icon().m_icon);
        // A storm end one second ahead, in milliseconds on the archer's ZDO, makes the bow glow
        // green; after the primary press and the storm's end both weapons regain their own
        // materials and the icon is gone.
        Zdo(archer).Set("aae_storm_end", (long)((ZNet.instance.GetTimeSeconds() + 1) * 1000));
        Host.Seconds(.5f); Glows(archer, red: false);
        Host.Press(player); Host.Seconds(1.5f);
        Assert.True(crossbow.SequenceEqual(Looks(player)) && bow.SequenceEqual(Looks(archer)) && !Icon());
    }

    [Fact]
    public void ReceiversDropPacketsOutOfRangeAndPrefablessVisuals()
    {
        // Each packet below breaks one rule: life 0 or 31, a character prefab, a NaN position, an
        // owner that is not the sender, 21 slashes, a 31 s field, an unknown cue, or 96 requests
        // for a prefab no longer in ZNetScene; none may leave a renderer or a sound.
        Begin(1);
        Player stranger = Remote(3); Zdo(stranger).SetOwner(8);
        Visual(Z, Vector3.one, White, 0);
        Visual(Z, Vector3.one, White, 31);
        Visual("Troll", Vector3.one, White, 5);
        Visual(Z, Vector3.one * float.NaN, White, 5);
        Motion(stranger, 1, Spear, Vector3.one, null, 5, 0);
        Send("AAE_Flurry", Vector3.one, Vector3.forward, 21, .1f, 4f);
        Send("AAE_RulerField", Remote(-3).GetZDOID(), 1L, Vector3.one, 31f);
        Send("AAE_Sound", "Boom", Vector3.one);
        ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == "Ravalon_FiringShot");
        for (int i = 0; i < 96; i++) Visual("Ravalon_FiringShot", Vector3.one, White, 5);
        Host.Seconds(1); Assert.False(All<Renderer>().Any(r => r.gameObject.activeInHierarchy && !r.GetComponentInParent<Character>()) || All<AudioSource>().Any(a => a.isPlaying));
        // A valid request afterwards still spawns, so the rejected packets leave the receiver
        // working.
        Visual(Z, Vector3.one, White);
        Host.Run(3); Assert.Single(Shown(Z));
    }
}
