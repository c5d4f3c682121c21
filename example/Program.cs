// The start: loads the plugin into a world on the stand-ins and, given a weapon, plays one attack
// sequence (the same for every weapon) near two enemies and a tamed ally.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using EpicLoot;
using UnityEngine;

namespace Example;

public static class Program
{
    /// <summary>
    /// Flags are stripped before the positional arguments are read, so --dual-wield and --client
    /// may appear anywhere. After that, args[0] is the config folder, args[1] an optional weapon
    /// prefab and args[2] optional seconds of real-time running. Returns 2 when no folder is given,
    /// otherwise 0.
    /// </summary>
    public static int Main(string[] args)
    {
        bool dualWield = args.Contains("--dual-wield"), client = args.Contains("--client");
        args = args.Where(a => a != "--dual-wield" && a != "--client").ToArray();
        if (args.Length < 1) { Console.Error.WriteLine("usage: Example <configFolder> [weaponPrefab [keepSeconds]] [--dual-wield] [--client]"); return 2; }
        // The folder is created before the host starts, so a folder name that does not exist yet
        // can be given; Host.Start gets its full path.
        Directory.CreateDirectory(args[0]);
        Host.Start(Path.GetFullPath(args[0]), dualWield: dualWield);
        // Optionally the world keeps running in real time first, so the config folder can be edited meanwhile.
        if (args.Length > 2) for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < float.Parse(args[2], CultureInfo.InvariantCulture); Thread.Sleep(20)) Host.Run(1);
        Console.WriteLine("Ready: " + AscendantEnchantments.Plugin.Ready);
        foreach (MagicItemEffectDefinition d in MagicItemEffectDefinitions.AllDefinitions.Values.Where(d => d.Type.StartsWith("AAE_")))
            Console.WriteLine($"Effect {d.Type}: {d.DisplayText}, allowed on {string.Join(",", d.Requirements.AllowedItemNames)}, exclusive {d.Requirements.ExclusiveSelf}");
        // Takes the weapon named by each default effect rule and keeps those that
        // DualWieldCore.Equipment.SupportedWeapon accepts. The query is lazy and runs only when
        // the next line joins it. A weapon shared by two rules is listed twice, and DefaultIfEmpty
        // prints "none" when no weapon qualifies.
        var dualWieldable = AscendantEnchantments.Settings.Defaults().Effects.Values.Select(r => r.Weapon).Where(w => DualWieldCore.Equipment.SupportedWeapon(ObjectDB.instance.GetItemPrefab(w).GetComponent<ItemDrop>().m_itemData));
        Console.WriteLine($"DualWieldCore {(dualWield ? "loaded" : "absent")}: dual-wieldable {string.Join(",", dualWieldable.DefaultIfEmpty("none"))}");
        // The attack sequence runs only when a weapon name is given.
        if (args.Length > 1) Sequence(args[1]);
        // Lists every AAE_Config send collected in the outbox so far, with its target peer and
        // payload size.
        foreach (ZRoutedRpc.Sent sent in ZRoutedRpc.instance.Outbox.Where(s => s.Method == "AAE_Config")) Console.WriteLine($"Sent AAE_Config to peer {sent.Target}, {sent.Payload.Length} bytes");
        if (client) Client(Path.GetFullPath(args[0]));
        Host.Stop();
        return 0;
    }

    /// <summary>
    /// A client of this folder's server, the two played one after the other in this process, with
    /// the host carrying the calls between them as the network would.
    /// </summary>
    static void Client(string folder)
    {
        // The client keeps its own config in a "client" subfolder, so its settings stay apart from
        // the server's in the parent folder.
        string own = Path.Combine(folder, "client");
        Directory.CreateDirectory(own);
        Host.Start(own, server: false);
        // Six seconds as a non-server gives the client time to send AAE_RequestConfig, possibly
        // more than once, which the count on the next line shows.
        Host.Seconds(6f);
        ZRoutedRpc.Sent[] asks = ZRoutedRpc.instance.Outbox.Where(s => s.Method == "AAE_RequestConfig").ToArray();
        // The Ruler chance is printed before any server answer has been delivered, so it is the
        // client's own setting at that point.
        Console.WriteLine($"Client (own Ruler chance {AscendantEnchantments.Plugin.Rule(AscendantEnchantments.Kind.Ruler).Chance}) asked server peer {asks[0].Target} {asks.Length} times");
        Host.Start(folder);
        // Host.Start on the parent folder switched the process to the server side. The client's
        // request payload is delivered there as if it came from peer 2.
        ZRoutedRpc.instance.Deliver(2, "AAE_RequestConfig", new ZPackage(asks[0].Payload));
        // The last AAE_Config in the outbox is taken as the server's reply to that request.
        ZRoutedRpc.Sent answer = ZRoutedRpc.instance.Outbox.Last(s => s.Method == "AAE_Config");
        Console.WriteLine($"Server answered peer {answer.Target}");
        Host.Start(own, server: false);
        // Back on the client side, the reply is delivered as if it came from peer 1.
        ZRoutedRpc.instance.Deliver(1, "AAE_Config", new ZPackage(answer.Payload));
        // Requests are counted before the wait, so the final line reports only those sent after
        // the reply arrived; 0 means none were sent.
        int asked = ZRoutedRpc.instance.Outbox.Count(s => s.Method == "AAE_RequestConfig");
        Host.Seconds(6f);
        Console.WriteLine($"Client took the server's settings (Ruler chance {AscendantEnchantments.Plugin.Rule(AscendantEnchantments.Kind.Ruler).Chance}, {AscendantEnchantments.Plugin.Definitions.Count} definitions) and asked {ZRoutedRpc.instance.Outbox.Count(s => s.Method == "AAE_RequestConfig") - asked} times since");
    }

    /// <summary>
    /// Plays a fixed script timed on Time: three primary presses 1.5 s apart, a secondary, three
    /// seconds of holding primary, one more primary, and then a second secondary once 10 s have
    /// passed since the hold began. Report prints the state after each step.
    /// </summary>
    static void Sequence(string weapon)
    {
        Player player = Host.SpawnPlayer(weapon);
        // Watch is created once and prints what happens each frame from then on.
        new GameObject("Watch").AddComponent<Watch>();
        // The ally is others[2]. The order matters because Report prints characters in array order
        // and the ally is wounded below by index.
        Character[] others = { Host.SpawnEnemy("Greydwarf", new Vector3(0f, 0f, 1.8f)), Host.SpawnEnemy("Troll", new Vector3(1.2f, 0f, 2.6f)), Host.SpawnAlly(new Vector3(-1f, 0f, .5f)) };
        // Speeds.Seen reads this component from every character Report prints, the player
        // included.
        foreach (Character c in others.Append(player)) c.gameObject.AddComponent<Speeds>();
        // The player and the ally start wounded, so healing shows.
        player.SetHealth(60f);
        others[2].SetHealth(120f);
        Host.Seconds(1f);
        Report("start", player, others);
        for (int i = 1; i <= 3; i++) { Host.Press(player); Host.Seconds(1.5f); Report("primary " + i, player, others); }
        Host.Press(player, secondary: true); Host.Seconds(2f);
        Report("secondary", player, others);
        // first marks the start of the hold; the wait below uses it to place the second secondary
        // 10 s later.
        float first = Time.time;
        // The second flag is held on for three seconds and then all flags are cleared; the next
        // report labels this as holding primary.
        player.SetControls(false, true, false, false); Host.Seconds(3f); player.SetControls(false, false, false, false); Host.Seconds(1f);
        Report("hold primary", player, others);
        Host.Press(player); Host.Seconds(1.5f);
        Report("primary again", player, others);
        // The hold, the release and the primary take 3 + 1 + 1.5 = 5.5 s, so about 4.5 s remain
        // before the 10 s mark.
        Host.Seconds(first + 10f - Time.time);
        Host.Press(player, secondary: true); Host.Seconds(3f);
        Report("secondary again", player, others);
    }

    // Rampage's live spears (the plugin's own list).
    static readonly System.Reflection.FieldInfo Spears = typeof(AscendantEnchantments.Runtime).GetField("spears", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

    /// <summary>
    /// Prints one line per step. It shows the other characters' health and death and the player's
    /// health and eitr. It also shows whether the weapon is loaded, the ChariotStorage round state
    /// of the weapon's custom data, the NyphrionArrow_CL count and the number of live spears,
    /// followed by the HUD messages shown since the last report.
    /// </summary>
    static void Report(string step, Player player, Character[] others)
    {
        // With no weapon, the ?. passes null custom data to ChariotStorage.Ready.
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        string health = string.Join(", ", others.Select(c => $"{c.m_name} {c.GetHealth():0.#}{(c.IsDead() ? " (dead)" : "")}{Speeds.Seen(c)}"));
        Console.WriteLine($"[{Time.time:0.00}s] {step}: {health}; player {player.GetHealth():0.#} hp{Speeds.Seen(player)}, {player.GetEitr():0.#} eitr, loaded {player.IsWeaponLoaded()}, round ready {AscendantEnchantments.ChariotStorage.Ready(weapon?.m_customData)}, arrows {player.GetInventory().CountItems("NyphrionArrow_CL")}, spears {((System.Collections.IList)Spears.GetValue(null)).Count}");
        foreach (string message in MessageHud.instance.m_shown) Console.WriteLine("  message: " + message);
        // Clearing the list makes each HUD message print only once.
        MessageHud.instance.m_shown.Clear();
    }

    /// <summary>The animation speeds a character ran at during a step, and its movement factor now (shown when not 1).</summary>
    class Speeds : MonoBehaviour
    {
        /// <summary>
        /// Both values start at 1, so a character whose animation speed never changes prints
        /// nothing. The range widens on every physics step.
        /// </summary>
        float min = 1f, max = 1f;
        void FixedUpdate() { var a = GetComponent<Animator>(); min = Mathf.Min(min, a.speed); max = Mathf.Max(max, a.speed); }
        public static string Seen(Character c)
        {
            var s = c.GetComponent<Speeds>();
            // Dead characters print nothing. Example: animation speeds of 1, 0.5 and 1 during a
            // step give min 0.5 and max 1, which prints " (animation x0.5-1)".
            string seen = c.IsDead() ? "" : (s.min != 1f || s.max != 1f ? $" (animation x{s.min:0.##}-{s.max:0.##})" : "") + (c.GetRunSpeedFactor() != 1f ? $" (movement x{c.GetRunSpeedFactor():0.##})" : "");
            // The range is reset even for dead characters, so the next report covers only the next
            // step.
            s.min = s.max = 1f;
            return seen;
        }
    }
}

/// <summary>Prints, in the frame they happen, what the plugin draws (script-free objects shown at the root), the sounds it
/// starts, and changes of the local player's weapon glint and status icons.</summary>
sealed class Watch : MonoBehaviour
{
    /// <summary>
    /// shown holds the ids of the script-free root objects seen in the last frame. fired holds
    /// every projectile ever reported, so each shot prints once.
    /// </summary>
    System.Collections.Generic.HashSet<int> shown = new(), fired = new();
    /// <summary>
    /// The last printed glint-and-icon text; only a change from it is printed.
    /// </summary>
    string look = "no glint";
    void LateUpdate()
    {
        var seen = new System.Collections.Generic.List<string>();
        var now = new System.Collections.Generic.HashSet<int>();
        // An object counts only when it is active, has no parent, has a renderer somewhere below
        // it and has no MonoBehaviour at all, inactive ones included. It must also be new since
        // the last frame.
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            if (go.activeInHierarchy && !go.transform.parent && go.GetComponentInChildren<Renderer>() && go.GetComponentsInChildren<MonoBehaviour>(true).Length == 0 && now.Add(go.GetInstanceID()) && !shown.Contains(go.GetInstanceID()))
                seen.Add($"{go.name} at {go.transform.position}");
        // shown is replaced with this frame's set, so an object that disappears and later comes
        // back is printed again.
        shown = now;
        foreach (Projectile shot in UnityEngine.Object.FindObjectsOfType<Projectile>()) if (fired.Add(shot.GetInstanceID())) seen.Add($"{shot.name} fired");
        // A source's time is 0 only while Time has not advanced since Play, so each sound is
        // reported in the frame it starts.
        foreach (AudioSource source in Resources.FindObjectsOfTypeAll<AudioSource>()) if (source.isPlaying && source.time == 0f) seen.Add($"sound {source.clip.name}");
        Player p = Player.m_localPlayer;
        // The glint is the first player mesh material whose emission channels sum above 2. The 0.4
        // × colour emission that AscendedArsenal's Model gives sums to at most 3 × 0.4 = 1.2, so a
        // plain weapon never counts.
        Color glow = p ? p.GetComponentsInChildren<MeshRenderer>().Select(r => r.sharedMaterial.GetColor("_EmissionColor")).FirstOrDefault(c => c.r + c.g + c.b > 2f) : default;
        // A red glint when red exceeds green, otherwise a green glint. Each AAE_ status effect on
        // the player is then appended as an icon.
        string look = (glow == default ? "no glint" : glow.r > glow.g ? "red glint" : "green glint") + (p ? string.Concat(p.GetSEMan().GetStatusEffects().Where(e => e.name.StartsWith("AAE_")).Select(e => ", icon " + e.name)) : "");
        // The assignment inside Add both stores the new look and queues it for printing.
        if (look != this.look) seen.Add(this.look = look);
        // Identical entries in one frame are merged. Three identical sounds, for example, print as
        // "sound name x3".
        if (seen.Count > 0) Console.WriteLine($"  [{Time.time:0.00}s] " + string.Join("; ", seen.GroupBy(s => s).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key)));
    }
}
