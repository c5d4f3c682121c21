/*
 * Links modded combat across Valheim peers with routed RPCs, and carries an attack stamp inside
 * serialized HitData. Net registers its handlers whenever the routed RPC instance changes. It
 * checks most incoming packages for finite values and bounds before passing them on to visuals,
 * audio or Runtime. Clients ask the server for settings every five seconds until one config
 * message is accepted. The HitData patches append a marker and an optional stamp after the normal
 * payload, and rewind the package when the marker is missing or reading fails. The other types are
 * small helpers for rings, expiring receipts, spear counts, dual-wield compatibility and reload
 * tickets.
 */
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;

namespace AscendantEnchantments
{
/// <summary>Routed RPCs between peers: hit confirmations, visuals, sounds and the settings sync.</summary>
internal static class Net
{
    /// <summary>
    /// Cached routed RPC instance; when ZRoutedRpc.instance no longer matches it, Update
    /// re-registers every handler and resets the config handshake.
    /// </summary>
    private static ZRoutedRpc router;
    /// <summary>
    /// Becomes true only after a config message from the server peer passes every check; until then
    /// Update keeps requesting settings.
    /// </summary>
    private static bool acknowledged;
    /// <summary>
    /// Time.time after which Update may send the next config request.
    /// </summary>
    private static float retry;
    /// <summary>
    /// Increments before returning, so the first ticket handed out is 1 and 0 never comes from
    /// NextTicket.
    /// </summary>
    private static long ticket;
    private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    private static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);
    /// <summary>
    /// Read by reflection on each call; Update treats a result of 0 as no known server yet and
    /// skips the request.
    /// </summary>
    private static long ServerPeer() => (long)AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID").Invoke(router, null);
    internal static long NextTicket() => ++ticket;
    /// <summary>
    /// Field order must match Read exactly, since ZPackage has no field names; a null weapon goes
    /// out as an empty string.
    /// </summary>
    internal static void Write(ZPackage p, Stamp s) {
        p.Write((int)s.Kind); p.Write(s.Ticket); p.Write(s.Player); p.Write(s.Power);
        p.Write(s.Generated); p.Write(s.Secondary); p.Write(s.Special); p.Write(s.Weapon ?? "");
    }
    /// <summary>
    /// Throws on an undefined Kind, a NaN, infinite, negative or above 10,000,000 power, or a
    /// weapon that differs from the rule for that Kind. Decode and ReceiveHit catch the exception,
    /// so a bad stamp is dropped instead of applied.
    /// </summary>
    internal static Stamp Read(ZPackage p) {
        var s = new Stamp { Kind = (Kind)p.ReadInt(), Ticket = p.ReadLong(), Player = p.ReadZDOID(), Power = p.ReadSingle(),
            Generated = p.ReadBool(), Secondary = p.ReadBool(), Special = p.ReadBool(), Weapon = p.ReadString() };
        if (!Enum.IsDefined(typeof(Kind), s.Kind) || float.IsNaN(s.Power) || float.IsInfinity(s.Power) || s.Power < 0f ||
            s.Power > 10000000f || s.Weapon != Plugin.Rule(s.Kind).Weapon) throw new Exception("Invalid attack metadata");
        SourceWeapons.Restore(s);
        return s;
    }
    internal static void Update() {
        if (ZRoutedRpc.instance == null) return;
        // A new router means a new session, so handshake state resets and handlers are bound to
        // the new instance.
        if (router != ZRoutedRpc.instance) {
            router = ZRoutedRpc.instance; acknowledged = false; retry = 0f;
            // Accepts a flurry only with 1 to 20 slashes, a delay in (0,5] and a radius in (0,30];
            // malformed packages are swallowed.
            router.Register<ZPackage>("AAE_Flurry", (sender, p) => { try { Vector3 q=p.ReadVector3(), t=p.ReadVector3(); int c=p.ReadInt(); float d=p.ReadSingle(), r=p.ReadSingle(); if(Finite(q)&&Finite(t)&&Finite(d)&&Finite(r)&&c>0&&c<=20&&d>0f&&d<=5f&&r>0f&&r<=30f) SlashFeedback.Enqueue(q,t,c,d,r);}catch(Exception){} });
            // Sounds play only for keys already present in AudioFeedback.Clips, so peers cannot
            // name arbitrary cues.
            router.Register<ZPackage>("AAE_Sound", (sender, p) => { try { string k=p.ReadString(); Vector3 q=p.ReadVector3(); if(AudioFeedback.Clips.ContainsKey(k)&&Finite(q)) AudioFeedback.Enqueue(k,q); } catch(Exception){} });
            router.Register<ZPackage>("AAE_SpearHit", ReceiveSpearHit);
            router.Register<ZPackage>("AAE_RulerField", ReceiveRulerField);
            router.Register<ZPackage>("AAE_Motion", ReceiveMotion);
            router.Register<ZPackage>("AAE_Hit", ReceiveHit);
            router.Register<ZPackage>("AAE_Visual", ReceiveVisual);
            router.Register<ZPackage>("AAE_Config", (sender, p) => {
                // The server ignores this message, and clients accept it only from the server
                // peer.
                if (ZNet.instance.IsServer() || sender != ServerPeer()) return;
                // Plugin state is assigned only after both payloads parse and pass their checks,
                // so a throw here leaves the current settings in place.
                var settings=JsonConvert.DeserializeObject<Settings>(p.ReadString()); settings.Validate();
                var defs=JsonConvert.DeserializeObject<List<MagicItemEffectDefinition>>(p.ReadString());
                // Exactly ten definitions are required; any other count rejects the whole message.
                if(defs.Count!=10) throw new Exception("Invalid definitions");
                Plugin.ConfigValues=settings; Plugin.Definitions.Clear(); Plugin.Definitions.AddRange(defs); Plugin.Register(); acknowledged=true;
            });
            // The server answers only the peer that asked, through Sync with that peer's id.
            router.Register("AAE_RequestConfig", sender => { if (ZNet.instance.IsServer()) Sync(sender); });
        }
        // A client whose settings are not yet accepted polls the server. When the server id is
        // still 0, retry is not advanced, so the next frame tries again.
        if (!acknowledged && ZNet.instance != null && !ZNet.instance.IsServer() && Time.time >= retry) {
            long server = ServerPeer(); if (server != 0L) { router.InvokeRoutedRPC(server, "AAE_RequestConfig"); retry = Time.time + 5f; }
        }
    }
    /// <summary>
    /// Peer 0 means broadcast to everybody. On clients, or before Update has bound a router,
    /// nothing is sent.
    /// </summary>
    internal static void Sync(long peer = 0L) {
        if (router == null || !ZNet.instance.IsServer()) return;
        var p = new ZPackage();
        p.Write(JsonConvert.SerializeObject(Plugin.ConfigValues));
        p.Write(JsonConvert.SerializeObject(Plugin.Definitions));
        router.InvokeRoutedRPC(peer == 0L ? ZRoutedRpc.Everybody : peer, "AAE_Config", p);
    }
    /// <summary>
    /// Only the owner of the target's view reports the hit. It sends the stamp, target id and
    /// centre point to the peer that owns the attacker's ZDO.
    /// </summary>
    internal static void Confirm(Character target, Stamp s) {
        Update();
        var actorView=Plugin.View(Plugin.Find(s.Player)); var targetView=Plugin.View(target);
        if (router == null || actorView == null || targetView == null || !targetView.IsOwner()) return;
        var p = new ZPackage(); Write(p, s); p.Write(target.GetZDOID()); p.Write(target.GetCenterPoint());
        router.InvokeRoutedRPC(actorView.GetZDO().GetOwner(), "AAE_Hit", p);
    }
    /// <summary>
    /// Sends the spear outcome straight to the attacking peer, keyed by the ticket that peer
    /// issued.
    /// </summary>
    internal static void ConfirmSpearHit(long actorPeer, long ticket, ZDOID target, bool killed) {
        Update(); if (router == null) return;
        var p = new ZPackage(); p.Write(ticket); p.Write(target); p.Write(killed);
        router.InvokeRoutedRPC(actorPeer, "AAE_SpearHit", p);
    }
    private static void ReceiveSpearHit(long sender, ZPackage p) {
        try { Runtime.SpearConfirmed(sender, p.ReadLong(), p.ReadZDOID(), p.ReadBool()); }
        catch (Exception e) { CombatFault.Report("Spear kill receipt", e); }
    }
    /// <summary>
    /// Applies a hit only when the local player is the stamped attacker, the stamp is not
    /// generated, and the sender owns the target's ZDO. Other rejections are logged as warnings.
    /// </summary>
    private static void ReceiveHit(long sender, ZPackage p) {
        try {
            Stamp s=Read(p); ZDOID t=p.ReadZDOID(); Vector3 c=p.ReadVector3();
            var local=Player.m_localPlayer; if (!local || local.GetZDOID() != s.Player || s.Generated) return;
            var target=Plugin.Find(t); var view=Plugin.View(target);
            if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender) return;
            Runtime.Hit(s,target,c);
        } catch (Exception e) { Plugin.Log.LogWarning("Rejected AAE hit: "+e.Message); }
    }
    /// <summary>
    /// Sent to everybody, the local peer included, where the AAE_Flurry handler applies the same
    /// bounds.
    /// </summary>
    internal static void Flurry(Vector3 pos, Vector3 dir, int count, float delay, float radius) {
        if (router == null) return; var p=new ZPackage(); p.Write(pos); p.Write(dir); p.Write(count); p.Write(delay); p.Write(radius); router.InvokeRoutedRPC(ZRoutedRpc.Everybody,"AAE_Flurry",p);
    }
    internal static void Sound(string cue, Vector3 point) {
        if (router == null) return; var p=new ZPackage(); p.Write(cue); p.Write(point); router.InvokeRoutedRPC(ZRoutedRpc.Everybody,"AAE_Sound",p);
    }
    /// <summary>
    /// Color goes out as four floats after the point. A missing tint becomes white, and a default
    /// follow id is written as is.
    /// </summary>
    internal static void Visual(string prefab, Vector3 point, Color? tint = null, float duration = 1f, float scale = 1f, ZDOID follow = default) {
        Color color = tint ?? Color.white;
        if (router == null) return; var p=new ZPackage();
        p.Write(prefab); p.Write(point); p.Write(color.r);p.Write(color.g);p.Write(color.b);p.Write(color.a); p.Write(duration); p.Write(scale); p.Write(follow);
        router.InvokeRoutedRPC(ZRoutedRpc.Everybody,"AAE_Visual",p);
    }
    /// <summary>
    /// A bool flag precedes the optional destination, and ReceiveMotion reads in this same order.
    /// </summary>
    internal static void Motion(long id, string visual, Vector3 pos, Character target, float duration, float speed, bool orbit, Vector3? destination = null) {
        if (router == null || !Player.m_localPlayer) return;
        var p=new ZPackage(); p.Write(Player.m_localPlayer.GetZDOID()); p.Write(id); p.Write(visual); p.Write(pos); p.Write(target?target.GetZDOID() : default(ZDOID)); p.Write(duration); p.Write(speed); p.Write(orbit);
        p.Write(destination.HasValue);
        if (destination.HasValue) p.Write(destination.Value);
        router.InvokeRoutedRPC(ZRoutedRpc.Everybody,"AAE_Motion",p);
    }
    internal static void RulerField(ZDOID actor, long generation, Vector3 pos, float duration) {
        if (router == null) return;
        var p=new ZPackage(); p.Write(actor); p.Write(generation); p.Write(pos); p.Write(duration);
        router.InvokeRoutedRPC(ZRoutedRpc.Everybody,"AAE_RulerField",p);
    }
    private static void ReceiveRulerField(long sender, ZPackage p) {
        try {
            ZDOID actor=p.ReadZDOID(); long generation=p.ReadLong(); Vector3 pos=p.ReadVector3(); float duration=p.ReadSingle();
            var character=Plugin.Find(actor); var view=Plugin.View(character);
            // Ignored unless the actor is a Player whose ZDO the sender owns, the position is
            // finite and the duration is in (0,30].
            if (!(character is Player) || view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender || !Finite(pos) || !Finite(duration) || duration <= 0f || duration > 30f) return;
            Visuals.ReplaceRulerField(actor,generation,pos,duration);
        } catch (Exception e) { CombatFault.Report("Ice field visual", e); }
    }
    private static void ReceiveMotion(long sender, ZPackage p) {
        try {
            ZDOID actor=p.ReadZDOID(); long id=p.ReadLong(); string visual=p.ReadString(); Vector3 pos=p.ReadVector3(); ZDOID targetId=p.ReadZDOID(); float duration=p.ReadSingle(), speed=p.ReadSingle(); bool orbit=p.ReadBool();
            Vector3? destination=p.ReadBool() ? p.ReadVector3() : (Vector3?)null;
            var owner=Plugin.View(Plugin.Find(actor));
            // Requires sender ownership of the actor, an allowed visual name, a duration in [0,20]
            // and a speed in [0,100].
            if (owner == null || !owner.IsValid() || owner.GetZDO().GetOwner() != sender || !Visuals.Allowed.Contains(visual) ||
                (destination.HasValue && !Finite(destination.Value)) || !Finite(pos) || !Finite(duration) || !Finite(speed) || duration < 0f || duration > 20f || speed < 0f || speed > 100f) return;
            Visuals.Motion(actor,id,visual,pos,targetId,duration,speed,orbit,destination);
        } catch (Exception) { }
    }
    private static void ReceiveVisual(long sender, ZPackage p) {
        try {
            string prefab=p.ReadString(); Vector3 point=p.ReadVector3();
            Color color=new Color(p.ReadSingle(),p.ReadSingle(),p.ReadSingle(),p.ReadSingle());
            float life=p.ReadSingle(), size=p.ReadSingle();
            ZDOID follow=p.ReadZDOID();
            // Only allowed prefabs with finite values, a life in (0,30] and a scale in (0,10] are
            // spawned.
            if (!Visuals.Allowed.Contains(prefab) || !Finite(point) || !Finite(color.r) || !Finite(color.g) || !Finite(color.b) || !Finite(color.a) || !Finite(life) || !Finite(size) || life <= 0f || life > 30f || size <= 0f || size > 10f) return;
            Visuals.Spawn(prefab,point,color,life,size,follow);
        } catch (Exception) { }
    }
}
/// <summary>Appends an authoritative attack stamp without changing existing saved/vanilla hit data. Old peers ignore the tail.</summary>
[HarmonyPatch(typeof(HitData),nameof(HitData.Serialize))] internal static class Encode { [HarmonyPostfix] static void Postfix(HitData __instance, ref ZPackage pkg) { pkg.Write(1094796593); bool present=Plugin.Tags.TryGetValue(__instance,out var t); pkg.Write(present); if(present) Net.Write(pkg,t); } }
/// <summary>
/// At least 5 bytes must remain, 4 for the marker int and 1 for the presence bool. On a wrong
/// marker or a read failure, the position is restored so later readers see the original bytes.
/// </summary>
[HarmonyPatch(typeof(HitData),nameof(HitData.Deserialize))] internal static class Decode { [HarmonyPostfix] static void Postfix(HitData __instance, ref ZPackage pkg) { int p=pkg.GetPos(); try { if(pkg.Size()-p<5) return; if(pkg.ReadInt()!=1094796593){pkg.SetPos(p);return;} if(pkg.ReadBool()) Plugin.Tag(__instance,Net.Read(pkg)); } catch(Exception e){ pkg.SetPos(p); CombatFault.Report("Attack metadata",e); } } }
/// <summary>
/// The clone gets its own stamp copy instead of sharing the source's instance.
/// </summary>
[HarmonyPatch(typeof(HitData),nameof(HitData.Clone))] internal static class CopyTag { [HarmonyPostfix] static void Postfix(HitData __instance,HitData __result){ if(Plugin.Tags.TryGetValue(__instance,out var s)) Plugin.Tag(__result,s.Copy()); } }
internal static class Shockwave
{
    private sealed class Wave { public GameObject Go; public LineRenderer Line; public double Start; public float Radius, Life; public Color Color; }
    /// <summary>
    /// Holds at most 12 queued rings, and further Enqueue calls are dropped.
    /// </summary>
    private static readonly Queue<System.Tuple<Vector3, float, Color, float>> pending = new Queue<System.Tuple<Vector3, float, Color, float>>();
    private static readonly List<Wave> active = new List<Wave>();
    private static Material material;
    /// <summary>
    /// Default ring is light blue at 0.8 alpha and lasts 0.6 seconds.
    /// </summary>
    internal static void Enqueue(Vector3 point,float radius) => Enqueue(point,radius,new Color(.40f,.90f,1f,.8f),.6f);
    internal static void Enqueue(Vector3 point,float radius,Color color,float life) { if (pending.Count < 12) pending.Enqueue(System.Tuple.Create(point,radius,color,life)); }
    private static void Spawn(Vector3 point,float radius,Color color,float life) {
        // A dequeued ring is discarded when there is no local player or 12 rings are already
        // active.
        if (!Player.m_localPlayer || active.Count >= 12) return;
        if (!material) material=VisualMaterial.Create();
        if (!material) return;
        var o=new GameObject("AAE_IceShockwave");
        o.transform.position=point+Vector3.up*.1f;
        var line=o.AddComponent<LineRenderer>(); line.sharedMaterial=material;
        // 49 points trace 48 segments, with the last point landing on the first, so the circle
        // closes.
        line.useWorldSpace=false; line.positionCount=49; line.widthMultiplier=.13f; line.startColor=line.endColor=color;
        line.shadowCastingMode=ShadowCastingMode.Off;
        active.Add(new Wave {Go=o,Line=line,Start=Plugin.Now,Radius=radius,Color=color,Life=life});
    }
    internal static void Update() {
        while (pending.Count > 0) { var p=pending.Dequeue(); Spawn(p.Item1,p.Item2,p.Item3,p.Item4); }
        for (int i=active.Count-1;i>=0;i--) {
            // t is the elapsed fraction of the ring's life; at 1 or more, or once its object is
            // gone, the ring is removed.
            var w=active[i]; float t=(float)(Plugin.Now-w.Start)/w.Life;
            if (t>=1f||!w.Go) { if(w.Go)UnityEngine.Object.Destroy(w.Go); active.RemoveAt(i); continue; }
            // Ease-out growth. At t=0.5 the radius is R*(1-0.25)=0.75R, so the ring expands fast
            // at first and slows near full size.
            float r=w.Radius*(1f-(1f-t)*(1f-t));
            for(int j=0;j<49;j++){ float a=j*Mathf.PI*2f/48f; w.Line.SetPosition(j,new Vector3(Mathf.Cos(a)*r,0,Mathf.Sin(a)*r)); }
            // Alpha fades linearly from the ring's own alpha to zero over its life.
            w.Line.endColor=w.Line.startColor=new Color(w.Color.r,w.Color.g,w.Color.b,(1f-t)*w.Color.a);
        }
    }
    /// <summary>
    /// Also destroys the shared material; the next Spawn creates a new one.
    /// </summary>
    internal static void Clear() {
        pending.Clear(); foreach (var w in active) if (w.Go) UnityEngine.Object.Destroy(w.Go); active.Clear();
        if (material) UnityEngine.Object.Destroy(material);
    }
}
internal sealed class SpearReceipts<TTarget, TValue>
{
    /// <summary>
    /// Pairs the peer expected to confirm a ticket with its target and stored value, and drops the
    /// entry after its expiry time.
    /// </summary>
    private sealed class Entry { internal long Owner; internal TTarget Target; internal TValue Value; internal double Expires; }
    private readonly Dictionary<long, Entry> entries = new Dictionary<long, Entry>();
    /// <summary>
    /// Prunes expired entries first, then replaces any entry with the same ticket; each receipt
    /// lives 15 seconds.
    /// </summary>
    internal void Track(long ticket, long owner, TTarget target, TValue value, double now) {
        Prune(now);
        entries[ticket] = new Entry { Owner = owner, Target = target, Value = value, Expires = now + 15d };
    }
    /// <summary>
    /// Returns the stored value once. An expired entry is deleted, but a wrong sender or target
    /// leaves the entry for the real confirmation.
    /// </summary>
    internal bool Take(long ticket, long sender, TTarget target, double now, out TValue value) {
        value = default(TValue);
        if (!entries.TryGetValue(ticket, out Entry entry)) return false;
        if (now >= entry.Expires) { entries.Remove(ticket); return false; }
        if (entry.Owner != sender || !EqualityComparer<TTarget>.Default.Equals(entry.Target, target)) return false;
        entries.Remove(ticket); value = entry.Value; return true;
    }
    internal void Prune(double now) {
        var expired=new List<long>();
        foreach (var pair in entries) if (now >= pair.Value.Expires) expired.Add(pair.Key);
        foreach (long ticket in expired) entries.Remove(ticket);
    }
    internal void Clear() => entries.Clear();
}
internal static class SpearPolicy
{
    /// <summary>
    /// Caps new spawns at the free room under the maximum. With current 3, requested 4 and maximum
    /// 5, the result is min(4,2)=2; with current 6 it clamps to 0.
    /// </summary>
    internal static int SpawnCount(int current, int requested, int maximum) => Math.Max(0, Math.Min(requested, maximum - current));
    /// <summary>
    /// Counts only the move from positive health to zero or below, so hits on an already dead
    /// target are not kills.
    /// </summary>
    internal static bool IsKill(float before, float after) => before > 0f && after <= 0f;
}
internal static class Compatibility
{
    internal static void Apply(Harmony harmony) {
        // Does nothing unless a plugin with this id is loaded.
        if (!Chainloader.PluginInfos.TryGetValue("Ketanol.DualWieldCore", out var info)) return;
        var type = info.Instance.GetType().Assembly.GetType("DualWieldCore.Equipment");
        var method = type == null ? null : AccessTools.Method(type, "SupportedWeapon", new Type[] { typeof(ItemDrop.ItemData) });
        // Patches only a static bool method with the expected parameter, and logs a warning
        // otherwise.
        if (method == null || !method.IsStatic || method.ReturnType != typeof(bool)) { Plugin.Log.LogWarning("DualWieldCore compatibility not applied: unsupported API."); return; }
        // Priority.Last makes this postfix run after other postfixes, so its false result stands.
        harmony.Patch(method, postfix: new HarmonyMethod(typeof(Compatibility),nameof(KeepNativeAttacks)){priority=Priority.Last});
    }
    /// <summary>
    /// An item is protected when its drop prefab name without "(Clone)", or its shared name minus a
    /// leading "$", matches a configured effect weapon.
    /// </summary>
    private static bool Protected(ItemDrop.ItemData item) => item != null && Plugin.ConfigValues.Effects.Values.Any(r=>r.Weapon==(item.m_dropPrefab?item.m_dropPrefab.name.Replace("(Clone)",""):"") || item.m_shared.m_name=="$"+r.Weapon);
    /// <summary>
    /// Forces unsupported for protected weapons, so their attacks stay the game's own.
    /// </summary>
    private static void KeepNativeAttacks(ItemDrop.ItemData __0,ref bool __result){ if(__result&&Protected(__0)) __result=false; }
}
/// <summary>A reload fires once per ticket and is marked ready when granted.</summary>
internal sealed class ReloadCredit
{
    internal long Ticket { get; private set; }
    internal bool Ready { get; private set; }
    /// <summary>
    /// Returns false when the same ticket fires twice, and true for any new ticket.
    /// </summary>
    internal bool Fire(long ticket) {
        if (ticket == Ticket) return false;      // same reload already fired
        Ticket = ticket;                          // a later reload may legitimately fire again
        return true;
    }
    /// <summary>
    /// Readiness is granted only for the ticket that last fired; stale grants return false.
    /// </summary>
    internal bool Grant(long ticket) {
        if (ticket != Ticket) return false;
        Ready = true;
        return true;
    }
    internal void Complete() => Ready = false;
    internal void Clear() { Ticket = 0; Ready = false; }
}
internal static class ReloadPolicy
{
    /// <summary>
    /// Applies speed only to the time still left. Duration 2, elapsed 0.5 and speed 3 give
    /// 0.5+1.5/3=1.0. Speeds below 1 count as 1, and past the duration the result is the elapsed
    /// time.
    /// </summary>
    internal static float AcceleratedDeadline(float duration, float elapsed, float speed)
        => elapsed + Math.Max(0f, duration - elapsed) / Math.Max(1f,speed);
}
}
