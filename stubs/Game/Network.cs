// Stand-in for the game's network classes (ZNet, ZNetPeer, ZRpc, ZPackage, ZDO, ZNetView, ZNetScene,
// ZoneSystem) and the helpers ZDOVars, ZDOID and ZSocket, written from ValheimCore's calls.
// The host builds a session by hand: it adds a ZNet component and sets its fields (listen host,
// dedicated server or client), adds ZNetPeers, and links each rpc to an end it plays itself with
// ZRpc.Link. Messages travel as ZPackage bytes, so what one end sends can be kept and delivered later.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZNet
{
    public static ZNet instance;
    /// <summary>The uid of this process's session: new ZDOs are owned by it, IsOwner compares with it.</summary>
    public static long LocalUID => instance ? instance.m_uid : 1L;

    /// <summary>True for a listen host or a dedicated server, false for a client.</summary>
    public bool m_isServer = true;
    /// <summary>Set from Application.isBatchMode in Awake; the host may change it.</summary>
    public bool m_isDedicated;
    public long m_uid = 1L;
    /// <summary>Connected peers (on a server, one per client).</summary>
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>On a client, the connection to the server.</summary>
    public ZNetPeer m_serverPeer;
    /// <summary>Host names (ZRpc socket names) the server treats as admins.</summary>
    public List<string> m_adminList = new List<string>();

    private void Awake() { instance = this; m_isDedicated = Application.isBatchMode; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isServer && m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_serverPeer;
    public bool IsAdmin(string hostName) => hostName != null && m_adminList.Contains(hostName);
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public bool m_ready = true;

    public ZNetPeer() : this(new ZRpc()) { }
    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
    public Vector3 GetRefPos() => m_refPos;
    public bool IsReady() => m_ready;
}

/// <summary>The far side of a connection as the game sees it: only its host name.</summary>
public class ZSocket
{
    public string m_hostName;
    public ZSocket(string hostName = "") { m_hostName = hostName; }
    public string GetHostName() => m_hostName;
}

public partial class ZRpc
{
    public ZSocket m_socket;
    /// <summary>The end that receives what this one sends (set by Link).</summary>
    public ZRpc m_other;
    /// <summary>Every message sent from this end, as bytes, in order (for the host to keep or replay).</summary>
    public readonly List<byte[]> m_sent = new List<byte[]>();
    private readonly Dictionary<string, (Type[] types, Delegate handler)> handlers = new Dictionary<string, (Type[], Delegate)>();

    public ZRpc() : this(new ZSocket()) { }
    public ZRpc(ZSocket socket) { m_socket = socket; }
    public ZSocket GetSocket() => m_socket;

    /// <summary>Connects two ends: what one invokes runs the other's handler.</summary>
    public static void Link(ZRpc a, ZRpc b) { a.m_other = b; b.m_other = a; }

    public void Register(string method, Action<ZRpc> f) => handlers[method] = (Type.EmptyTypes, f);
    public void Register<T>(string method, Action<ZRpc, T> f) => handlers[method] = (new[] { typeof(T) }, f);
    public void Register<T, U>(string method, Action<ZRpc, T, U> f) => handlers[method] = (new[] { typeof(T), typeof(U) }, f);
    public void Register<T, U, V>(string method, Action<ZRpc, T, U, V> f) => handlers[method] = (new[] { typeof(T), typeof(U), typeof(V) }, f);
    public void Register<T, U, V, W>(string method, Action<ZRpc, T, U, V, W> f) => handlers[method] = (new[] { typeof(T), typeof(U), typeof(V), typeof(W) }, f);
    public void Unregister(string method) => handlers.Remove(method);
    public bool IsRegistered(string method) => handlers.ContainsKey(method);

    /// <summary>Writes the method name and the arguments into a package and sends its bytes.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (object p in parameters ?? Array.Empty<object>()) pkg.WriteObject(p);
        byte[] data = pkg.GetArray();
        m_sent.Add(data);
        if (m_other != null) m_other.Receive(data);
    }

    /// <summary>Handles bytes as if they had arrived over the network: the registered handler runs
    /// with the arguments read back. An unknown method is ignored; a handler's exception is logged.</summary>
    public void Receive(byte[] data)
    {
        var pkg = new ZPackage(data);
        string method = pkg.ReadString();
        if (!handlers.TryGetValue(method, out var entry)) return;
        var args = new object[entry.types.Length + 1];
        args[0] = this;
        for (int i = 0; i < entry.types.Length; i++) args[i + 1] = pkg.ReadObject(entry.types[i]);
        try { entry.handler.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }
}

/// <summary>Bytes written and read back in order: ints, floats, bools, strings, longs, byte arrays,
/// nested packages and a few vector types.</summary>
public partial class ZPackage
{
    private MemoryStream stream = new MemoryStream();
    private BinaryWriter writer;
    private BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { Load(data); }
    public ZPackage(string base64) : this() { if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64)); }

    public void Load(byte[] data) { Clear(); writer.Write(data); writer.Flush(); stream.Position = 0; }
    public void Clear() { writer.Flush(); stream.SetLength(0); stream.Position = 0; }
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() { writer.Flush(); return (int)stream.Length; }
    public int GetPos() => (int)stream.Position;
    public void SetPos(int pos) { writer.Flush(); stream.Position = pos; }

    public void Write(int data) => writer.Write(data);
    public void Write(uint data) => writer.Write(data);
    public void Write(long data) => writer.Write(data);
    public void Write(ulong data) => writer.Write(data);
    public void Write(float data) => writer.Write(data);
    public void Write(double data) => writer.Write(data);
    public void Write(bool data) => writer.Write(data);
    public void Write(byte data) => writer.Write(data);
    public void Write(string data) => writer.Write(data ?? "");
    public void Write(byte[] data) { data ??= Array.Empty<byte>(); writer.Write(data.Length); writer.Write(data); }
    public void Write(ZPackage pkg) => Write(pkg == null ? Array.Empty<byte>() : pkg.GetArray());
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion q) { writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); }
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public ulong ReadULong() => reader.ReadUInt64();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public bool ReadBool() => reader.ReadBoolean();
    public byte ReadByte() => reader.ReadByte();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());

    /// <summary>Writes an rpc argument by its runtime type.</summary>
    public void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            default: throw new ArgumentException("ZPackage cannot write " + (o == null ? "null" : o.GetType().Name));
        }
    }

    /// <summary>Reads an rpc argument of the type the handler expects.</summary>
    public object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        throw new ArgumentException("ZPackage cannot read " + t.Name);
    }
}

/// <summary>Identifies a ZDO: the session that created it and a running number.</summary>
public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Hashes of the ZDO value names the plug-in reads and writes.</summary>
public static class ZDOVars
{
    public static readonly int s_fuel = ZDO.Hash("fuel");
    public static readonly int s_queued = ZDO.Hash("queued");
    public static readonly int s_cheatedQueued = ZDO.Hash("cheatedQueued");
    public static readonly int s_cheated = ZDO.Hash("cheated");
    public static readonly int s_inUse = ZDO.Hash("inUse");
}

/// <summary>A networked object's values, by name hash; a string name and its hash are the same key.
/// Bools are kept as ints (1/0). DataRevision counts changes.</summary>
public partial class ZDO
{
    private static uint nextId = 1;
    public ZDOID m_uid;
    public long m_owner;
    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();

    public ZDO() { m_owner = ZNet.LocalUID; m_uid = new ZDOID(m_owner, nextId++); }

    /// <summary>A stable hash of a value name (the same in every run).</summary>
    public static int Hash(string name) => (name ?? "").GetStableHashCode();

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZNet.LocalUID;
    public void SetOwner(long uid) { if (m_owner == uid) return; m_owner = uid; OwnerRevision++; }

    private void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value; DataRevision++;
    }
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(string name, float value) => Set(Hash(name), value);
    public void Set(string name, int value) => Set(Hash(name), value);
    public void Set(string name, bool value) => Set(Hash(name), value);
    public void Set(string name, long value) => Set(Hash(name), value);
    public void Set(string name, string value) => Set(Hash(name), value);
    public void Set(string name, Vector3 value) => Set(Hash(name), value);

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(Hash(name), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(Hash(name), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(Hash(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(Hash(name), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(Hash(name), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(Hash(name), defaultValue);
}

/// <summary>Ties a GameObject to its ZDO. Awake gives every live instance a fresh ZDO owned by the
/// local session; the host may replace m_zdo or change its owner.</summary>
public partial class ZNetView
{
    public ZDO m_zdo;

    private void Awake() { m_zdo = new ZDO(); }
    private void OnDestroy() { m_zdo = null; }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZNet.LocalUID); }
}

public partial class ZNetScene
{
    public static ZNetScene instance;
    /// <summary>Prefabs by name, as the host registers them.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p && ZDO.Hash(p.name) == hash);
}

public partial class ZoneSystem
{
    public static ZoneSystem instance;
    /// <summary>World keys currently set.</summary>
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key);
}
