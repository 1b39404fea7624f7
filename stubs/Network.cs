/*
 * Stand-in for the host game's network layer (global namespace): ZDOs (the shared world objects,
 * keyed by ZDOID, holding values by name hash), the ZDO manager, ZNetView linking an object to its
 * ZDO, ZNetScene with its named prefabs, the session (ZNet) with its peers, their RPC channel and
 * the byte package sent over it. Nothing leaves the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The value names the plug-in reads on ZDOs, as hashes.</summary>
public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
}

public sealed class ZDO
{
    readonly Dictionary<int, object> values = new();
    Vector3 position;
    long owner;
    int prefab;
    public ZDOID m_uid;

    public ZDO(ZDOID id, Vector3 position, int prefab, long owner) { m_uid = id; this.position = position; this.prefab = prefab; this.owner = owner; }
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public int GetPrefab() => prefab;
    public long GetOwner() => owner;
    public void SetOwner(long value) => owner = value;

    T Get<T>(int key, T fallback) => values.TryGetValue(key, out object value) && value is T found ? found : fallback;
    public long GetLong(int key, long fallback = 0) => Get(key, fallback);
    public long GetLong(string key, long fallback = 0) => GetLong(key.GetStableHashCode(), fallback);
    public bool GetBool(int key, bool fallback = false) => Get(key, fallback);
    public bool GetBool(string key, bool fallback = false) => GetBool(key.GetStableHashCode(), fallback);
    public float GetFloat(int key, float fallback = 0) => Get(key, fallback);
    public string GetString(int key, string fallback = "") => Get(key, fallback);
    public void Set(int key, long value) => values[key] = value;
    public void Set(int key, bool value) => values[key] = value;
    public void Set(int key, float value) => values[key] = value;
    public void Set(int key, string value) => values[key] = value;
    public void Set(string key, long value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, bool value) => Set(key.GetStableHashCode(), value);
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> objects = new();
    readonly long sessionID;
    uint next;

    public ZDOMan(long sessionID) { this.sessionID = sessionID; instance = this; }
    public static long GetSessionID() => instance?.sessionID ?? 0;
    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>A new ZDO of the given session (this one by default), owned by it.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefab, long session = 0)
    {
        if (session == 0) session = sessionID;
        ZDO zdo = new ZDO(new ZDOID(session, ++next), position, prefab, session);
        objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => objects.Remove(zdo.m_uid);
    public IEnumerable<ZDO> All() => objects.Values;
}

public sealed class ZNetView : MonoBehaviour
{
    /// <summary>The ZDO the next instance takes instead of a new one (ZNetScene.CreateObject sets it).</summary>
    internal static ZDO m_initZDO;
    ZDO zdo;
    public bool m_persistent = true;

    /// <summary>A new instance gets a ZDO of this session, or the one handed in.</summary>
    void Awake()
    {
        zdo = m_initZDO; m_initZDO = null;
        if (zdo == null && ZDOMan.instance != null)
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
    }

    /// <summary>The owner keeps the ZDO's position on the object's; another session's object follows its ZDO.</summary>
    void Update()
    {
        // Here ZNetView copies the position itself; in the host game ZNetView does not, and a
        // separate sync component moves the position between the object and its ZDO.
        if (IsOwner()) zdo.SetPosition(transform.position);
        else if (IsValid()) transform.position = zdo.GetPosition();
    }

    public void SetZDO(ZDO value) => zdo = value;
    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null && ZDOMan.instance?.GetZDO(zdo.m_uid) == zdo;
    public bool IsOwner() => IsValid() && zdo.GetOwner() == ZDOMan.GetSessionID();
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    void Awake() => instance = this;

    /// <summary>Another session's ZDO with a known prefab gets an instance here, once.</summary>
    void Update()
    {
        HashSet<ZDOID> shown = FindObjectsOfType<ZNetView>().Where(v => v.GetZDO() != null).Select(v => v.GetZDO().m_uid).ToHashSet();
        // Every other session's ZDO with a registered prefab gets an instance, however far away it
        // is; the host game only creates objects in the zones around the reference position.
        foreach (ZDO zdo in ZDOMan.instance.All().ToArray())
            if (zdo.GetOwner() != ZDOMan.GetSessionID() && !shown.Contains(zdo.m_uid) && GetPrefab(zdo.GetPrefab())) CreateObject(zdo);
    }

    /// <summary>An instance of the ZDO's prefab bound to that ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        return Instantiate(GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), Quaternion.identity);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject FindInstance(ZDOID id) =>
        id == ZDOID.None ? null : FindObjectsOfType<ZNetView>().FirstOrDefault(v => v.GetZDO()?.m_uid == id)?.gameObject;
    /// <summary>
    /// Always true here; the host game answers from whether the zones around the point are loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        // The ZDO is removed even when another session owns it; the host game destroys only a ZDO
        // this session owns.
        if (view && view.GetZDO() != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public sealed class ZPackage
{
    readonly MemoryStream stream = new();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }
    public int Size() => (int)stream.Length;
    public void SetPos(int position) => stream.Position = position;
    public byte[] GetArray() => stream.ToArray();
    public void Write(int value) => writer.Write(value);
    public void Write(uint value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

/// <summary>One connection's channel: handlers by name, and every package sent over it.</summary>
public sealed class ZRpc
{
    readonly Dictionary<string, Action<ZRpc, ZPackage>> handlers = new();
    public readonly List<(string Method, ZPackage Package)> Sent = new();
    public bool connected = true;

    public bool IsConnected() => connected;
    public void Register<T>(string method, Action<ZRpc, T> handler) where T : class =>
        handlers[method] = (rpc, package) => handler(rpc, package as T);
    /// <summary>
    /// Nothing is sent: only a call with one package argument is recorded, as a copy in Sent, and
    /// any other call is dropped, whereas the host game's ZRpc serializes every parameter onto the
    /// connection.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (parameters.Length == 1 && parameters[0] is ZPackage package) Sent.Add((method, new ZPackage(package.GetArray())));
    }

    /// <summary>Hands a package received on this connection to its handler.</summary>
    public void Deliver(string method, ZPackage package)
    {
        if (handlers.TryGetValue(method, out var handler)) handler(this, package);
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public ZRpc m_rpc = new();
    public bool m_ready = true;
    public bool IsReady() => m_ready;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    readonly List<ZNetPeer> peers = new();
    public bool m_server = true, m_dedicated;
    public long m_worldUID;
    public Vector3 m_referencePosition;

    void Awake() => instance = this;
    public bool IsServer() => m_server;
    public bool IsDedicated() => m_dedicated;
    public List<ZNetPeer> GetPeers() => peers;
    public ZNetPeer GetPeer(long uid) => peers.FirstOrDefault(p => p.m_uid == uid);
    /// <summary>A client's connection to the server: its one peer.</summary>
    public ZRpc GetServerRPC() => m_server ? null : peers.FirstOrDefault()?.m_rpc;
    public long GetWorldUID() => m_worldUID;
    public void SetReferencePosition(Vector3 point) => m_referencePosition = point;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) => peers.Add(peer);
}
