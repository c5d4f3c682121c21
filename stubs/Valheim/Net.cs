// Stand-in for Valheim's game assembly (assembly_valheim), networking part: object ids, packages,
// ZDOs, ZNet, routed RPCs and the scene of networked objects. One process is one peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// One process plays one peer here: calls meant for other peers only go into ZRoutedRpc.Outbox for
/// a host to carry, local calls run at once, and networked objects are looked up through a static
/// id-to-view dictionary rather than a network scene.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 486187739;
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream, Encoding.UTF8); m_reader = new BinaryReader(m_stream, Encoding.UTF8); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(ZPackage v) => Write(v.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray()
    {
        int n = ReadInt();
        if (n < 0 || n > m_stream.Length - m_stream.Position) throw new EndOfStreamException("byte array past the end of the package");
        return m_reader.ReadBytes(n);
    }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Vector3(x, y, z); }
    public Quaternion ReadQuaternion() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(), w = ReadSingle(); return new Quaternion(x, y, z, w); }
    public ZDOID ReadZDOID() { long user = ReadLong(); return new ZDOID(user, ReadUInt()); }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    internal ZDO(ZDOID uid, long owner) { m_uid = uid; m_owner = owner; }

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZNet.LocalUID;

    public void Set(string name, long value) => m_longs[name] = value;
    public void Set(string name, float value) => m_floats[name] = value;
    public void Set(string name, bool value) => m_bools[name] = value;
    public long GetLong(string name, long defaultValue = 0) => m_longs.TryGetValue(name, out var v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0) => m_floats.TryGetValue(name, out var v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_bools.TryGetValue(name, out var v) ? v : defaultValue;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public double m_timeOffset;
    private bool m_isServer;
    private long m_uid;
    private ZRoutedRpc m_routedRpc;

    // Host: starts this process as one peer (server, or a client that knows the server's id).
    public static ZNet Create(bool server, long uid, long serverPeer = 0)
    {
        if (uid == ZRoutedRpc.Everybody) throw new ArgumentException("peer id 0 means Everybody", nameof(uid));
        var net = new GameObject("_ZNet").AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_uid = uid;
        net.m_routedRpc = ZRoutedRpc.instance = new ZRoutedRpc(server, uid, serverPeer);
        return net;
    }

    internal static long LocalUID => instance ? instance.m_uid : 0L;

    private void Awake() => instance = this;
    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
        if (ReferenceEquals(ZRoutedRpc.instance, m_routedRpc)) ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => Time.timeAsDouble + m_timeOffset;
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    public long m_id;
    public long m_serverPeerID;
    // Calls addressed to other peers (Everybody included), for the host to carry.
    public readonly List<Sent> Outbox = new List<Sent>();
    private readonly bool m_server;
    private readonly Dictionary<string, Method> m_functions = new Dictionary<string, Method>();

    public class Sent { public long Target; public string Method; public byte[] Payload; }

    internal ZRoutedRpc(bool server, long id, long serverPeer) { m_server = server; m_id = id; m_serverPeerID = server ? id : serverPeer; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private long GetServerPeerID() => m_server ? m_id : m_serverPeerID;

    public void Register(string name, Action<long> f) => m_functions[name] = Method.Of(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = Method.Of(f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        byte[] payload = Method.Pack(parameters);
        // Every call aimed at another peer, Everybody included, is only queued here and never
        // leaves the process on its own, unlike the game, which sends routed calls over the
        // network.
        if (targetPeerID != m_id)
            Outbox.Add(new Sent { Target = targetPeerID, Method = methodName, Payload = payload });
        if (targetPeerID == Everybody || targetPeerID == m_id)
            Deliver(m_id, targetZDO, methodName, new ZPackage(payload));
    }

    // Host: plays a call that another peer sent to this one.
    public void Deliver(long sender, string method, ZPackage payload) => Deliver(sender, ZDOID.None, method, payload);

    public void Deliver(long sender, ZDOID target, string method, ZPackage payload)
    {
        if (target.IsNone())
        {
            if (m_functions.TryGetValue(method, out var f)) f.Invoke(sender, payload);
            return;
        }
        var view = ZNetScene.FindView(target);
        if (view) view.HandleRoutedRPC(sender, method, payload);
    }

    // A registered handler: its parameter types and the call. Parameters travel untagged, in order.
    internal sealed class Method
    {
        private readonly Type[] m_types;
        private readonly Action<long, object[]> m_call;
        private Method(Type[] types, Action<long, object[]> call) { m_types = types; m_call = call; }
        internal static Method Of(Action<long> f) => new Method(Type.EmptyTypes, (s, a) => f(s));
        internal static Method Of<T>(Action<long, T> f) => new Method(new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));

        internal void Invoke(long sender, ZPackage pkg)
        {
            var args = new object[m_types.Length];
            for (int i = 0; i < args.Length; i++) args[i] = Read(pkg, m_types[i]);
            m_call(sender, args);
        }

        internal static byte[] Pack(object[] parameters)
        {
            var pkg = new ZPackage();
            if (parameters != null) foreach (var p in parameters) Write(pkg, p);
            return pkg.GetArray();
        }

        private static void Write(ZPackage pkg, object o)
        {
            switch (o)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case HitData v: var sub = new ZPackage(); v.Serialize(ref sub); pkg.Write(sub); break;
                case null: throw new ArgumentNullException(nameof(o), "null RPC parameter");
                default: throw new ArgumentException("unsupported RPC parameter type " + o.GetType());
            }
        }

        private static object Read(ZPackage pkg, Type t)
        {
            if (t == typeof(int)) return pkg.ReadInt();
            if (t == typeof(uint)) return pkg.ReadUInt();
            if (t == typeof(long)) return pkg.ReadLong();
            if (t == typeof(float)) return pkg.ReadSingle();
            if (t == typeof(double)) return pkg.ReadDouble();
            if (t == typeof(bool)) return pkg.ReadBool();
            if (t == typeof(string)) return pkg.ReadString();
            if (t == typeof(byte[])) return pkg.ReadByteArray();
            if (t == typeof(Vector3)) return pkg.ReadVector3();
            if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
            if (t == typeof(ZDOID)) return pkg.ReadZDOID();
            if (t == typeof(ZPackage)) return pkg.ReadPackage();
            if (t == typeof(HitData)) { var sub = pkg.ReadPackage(); var hit = new HitData(); hit.Deserialize(ref sub); return hit; }
            throw new ArgumentException("unsupported RPC parameter type " + t);
        }
    }
}

public class ZNetView : MonoBehaviour
{
    private static uint s_nextID;
    private ZDO m_zdo;
    private Dictionary<string, ZRoutedRpc.Method> m_functions = new Dictionary<string, ZRoutedRpc.Method>();

    private void Awake()
    {
        m_functions = new Dictionary<string, ZRoutedRpc.Method>();
        // A copy of a woken prefab carries the prefab's ZDO: it gets its own.
        if (m_zdo == null || ZNetScene.FindView(m_zdo.m_uid))
        {
            // Each view mints its own ZDO from a static counter, owned by the local peer, unlike
            // the game, whose views take their ZDOs from its ZDO manager.
            long uid = ZNet.LocalUID;
            m_zdo = new ZDO(new ZDOID(uid, ++s_nextID), uid);
        }
        ZNetScene.AddView(this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.RemoveView(m_zdo.m_uid, this);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = ZRoutedRpc.Method.Of(f);

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null) ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, ZPackage payload)
    {
        if (m_functions.TryGetValue(method, out var f)) f.Invoke(sender, payload);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    // Live networked objects by ZDO id (kept by ZNetView Awake/OnDestroy).
    private static readonly Dictionary<ZDOID, ZNetView> s_views = new Dictionary<ZDOID, ZNetView>();

    public static ZNetScene Create() => new GameObject("_ZNetScene").AddComponent<ZNetScene>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    internal static void AddView(ZNetView view) => s_views[view.GetZDO().m_uid] = view;
    internal static void RemoveView(ZDOID id, ZNetView view) { if (s_views.TryGetValue(id, out var v) && ReferenceEquals(v, view)) s_views.Remove(id); }
    internal static ZNetView FindView(ZDOID id) => !id.IsNone() && s_views.TryGetValue(id, out var v) && v ? v : null;

    public GameObject GetPrefab(string name)
    {
        foreach (var p in m_prefabs) if (p && p.name == name) return p;
        return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
    }

    public GameObject FindInstance(ZDOID id) { var v = FindView(id); return v ? v.gameObject : null; }
}
