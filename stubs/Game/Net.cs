// Stand-in for the game's own types (global namespace), as src/ uses them: network state on one machine (server and local client at once). Not the game: plain state, no other machines.
// Host plumbing: new ZDOMan()/new ZRoutedRpc() set ZDOMan.instance/ZRoutedRpc.instance; ZNet and ZNetScene set theirs in Awake.
// ZNetScene.m_prefabs is the public list of registered prefabs (m_namedPrefabs indexes them by name hash); a ZNetView that wakes takes the ZDO ZNetScene.CreateObject hands it,
// or else makes one for its prefab (the object's name without "(Clone)"), unless ZNetView.m_forceDisableInit is set (making prefabs).
// Each frame ZNetScene makes an instance for a ZDO of a known prefab in the active area that has none; destroying a ZDO destroys its instance.
// ZNet.m_peers is empty: this machine is the server and has no remote peers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public static implicit operator Vector2i(Vector2s v) => new Vector2i(v.x, v.y);
    public bool Equals(Vector2s o) => this == o;
    public override bool Equals(object o) => o is Vector2s v && this == v;
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    private readonly long m_userID; private readonly uint m_id;
    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }
    public long UserID => m_userID;
    public uint ID => m_id;
    public bool IsNone() => m_userID == 0L && m_id == 0U;
    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id * 31;
    public override string ToString() => m_userID + ":" + m_id;
}

public static partial class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }
    public enum ConnectionType : byte { None, Portal, SyncTransform, Spawned, Target }
    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        var found = new List<ZDOID>();
        if (ZDOMan.instance == null) return found;
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values) if (zdo.Has(type, hash)) found.Add(zdo.m_uid);
        return found;
    }
}

public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode(), s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode(), s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode(), s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode(), s_creatorIndex = "creatorIndex".GetStableHashCode(), s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode(), s_tamedName = "TamedName".GetStableHashCode(), s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode(), s_items = "items".GetStableHashCode(), s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode(), s_pickedTime = "picked_time".GetStableHashCode(), s_picked = "picked".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode(), s_dead = "dead".GetStableHashCode(), s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode(), s_spawnTime = "spawntime".GetStableHashCode(), s_roomData = "roomData".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode(), s_permitted = "permitted".GetStableHashCode(), s_itemPrefab = "itemPrefab".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode(), s_content = "Content".GetStableHashCode(), s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode(), s_cheatedQueued = "cheatedQueued".GetStableHashCode(), s_spawnOre = "SpawnOre".GetStableHashCode(), s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_itemData = "itemData".GetStableHashCode(), s_growStart = "GrowStart".GetStableHashCode(), s_eventCreature = "EventCreature".GetStableHashCode();
}

public partial class ZDO
{
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid = ZDOID.None;
    private Vector3 m_position; private Quaternion m_rotation = new Quaternion(0f, 0f, 0f, 1f);
    private Vector2s m_sector; private int m_prefab; private long m_owner; private bool m_valid = true;
    private readonly Dictionary<int, object>[] m_values = new Dictionary<int, object>[7];
    private readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    public bool Persistent, Distant;
    public ObjectType Type;
    public uint DataRevision;

    internal bool Has(ZDOExtraData.Type type, int hash) => m_values[(int)type] != null && m_values[(int)type].ContainsKey(hash);
    private void Put(ZDOExtraData.Type type, int hash, object value) { (m_values[(int)type] ??= new Dictionary<int, object>())[hash] = value; DataRevision++; }
    private T Take<T>(ZDOExtraData.Type type, int hash, T fallback) => m_values[(int)type] != null && m_values[(int)type].TryGetValue(hash, out object v) ? (T)v : fallback;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(ZDOExtraData.Type.Float, hash, value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(ZDOExtraData.Type.Vec3, hash, value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => Put(ZDOExtraData.Type.Quat, hash, value);
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value, okForNotOwner);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(ZDOExtraData.Type.Int, hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(ZDOExtraData.Type.Long, hash, value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(ZDOExtraData.Type.String, hash, value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => Put(ZDOExtraData.Type.ByteArray, hash, value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, ZDOID value) { m_zdoids[hash] = value; DataRevision++; }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(ZDOExtraData.Type.Float, hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(ZDOExtraData.Type.Vec3, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(ZDOExtraData.Type.Int, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(ZDOExtraData.Type.Long, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Take(ZDOExtraData.Type.String, hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(ZDOExtraData.Type.ByteArray, hash, defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public ZDOID GetZDOID(int hash) => m_zdoids.TryGetValue(hash, out ZDOID id) ? id : ZDOID.None;
    public bool GetFloat(int hash, out float value) { value = GetFloat(hash); return Has(ZDOExtraData.Type.Float, hash); }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) { m_connections[type] = target; DataRevision++; }
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector == m_sector) return;
        ZDOMan.instance?.RemoveFromSector(this);
        m_sector = sector;
        ZDOMan.instance?.AddToSector(this);
    }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; }
    public Vector2s GetSector() => m_sector;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; DataRevision++; }
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;
    public ZDOID GetZDOID() => m_uid;
    public override string ToString() => m_uid.ToString();
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private uint m_nextUid = 1U;
    public const int SectorWidth = 512;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
    public readonly Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(ZNet.GetUID(), m_nextUid++), position, prefabHash);
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO { m_uid = uid };
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(ZNet.GetUID());
        m_objectsByID[uid] = zdo;
        zdo.SetPosition(position);
        AddToSector(zdo);
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        RemoveFromSector(zdo);
        m_deadZDOs[zdo.m_uid] = ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L;
        m_onZDODestroyed?.Invoke(zdo);
        zdo.Invalidate();
        if (ZNetScene.instance) ZNetScene.instance.DestroyInstance(zdo);
    }
    /// <summary>
    /// Both overloads are empty here: with no remote peers there is nowhere to send a ZDO.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }
    /// <summary>
    /// Only the square of sectors within area of the centre is gathered: distantArea and
    /// distantSectorObjects are ignored, so the distant list is never filled. For area 2 that is
    /// the 5 by 5 block, 25 sectors.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        for (int y = sector.y - area; y <= sector.y + area; y++)
            for (int x = sector.x - area; x <= sector.x + area; x++) FindObjects(new Vector2s(x, y), sectorObjects);
    }
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
        => FindSectorObjects(sector, distance.m_area, distance.m_distantArea, sectorObjects, distantSectorObjects);
    private void FindObjects(Vector2s sector, List<ZDO> objects)
    {
        uint index = ZoneSystem.SectorToIndex(sector.x, sector.y).Sector;
        if (index != 0U && m_objectsBySector[index] != null) objects.AddRange(m_objectsBySector[index]);
    }

    internal void AddToSector(ZDO zdo)
    {
        uint index = ZoneSystem.SectorToIndex(zdo.GetSector().x, zdo.GetSector().y).Sector;
        if (index == 0U || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
        List<ZDO> list = m_objectsBySector[index] ??= new List<ZDO>();
        if (!list.Contains(zdo)) list.Add(zdo);
    }
    internal void RemoveFromSector(ZDO zdo)
    {
        uint index = ZoneSystem.SectorToIndex(zdo.GetSector().x, zdo.GetSector().y).Sector;
        if (index != 0U) m_objectsBySector[index]?.Remove(zdo);
    }
}

public partial struct SimulationDistance
{
    public int m_area, m_distantArea;
    public SimulationDistance(int area, int distantArea, bool includeDistant = true) { m_area = area; m_distantArea = distantArea; }
}

public partial class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer; private BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this() { if (!string.IsNullOrEmpty(base64)) { m_writer.Write(Convert.FromBase64String(base64)); m_stream.Position = 0; } }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Vector2i v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Vector2s v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public byte ReadByte() => m_reader.ReadByte();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => ReadByteArray(m_reader.ReadInt32());
    public byte[] ReadByteArray(int num) => m_reader.ReadBytes(num);
    public ZDOID ReadZDOID() { long user = m_reader.ReadInt64(); return new ZDOID(user, m_reader.ReadUInt32()); }
    public Vector3 ReadVector3() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(); return new Vector3(x, y, m_reader.ReadSingle()); }
    public Vector2i ReadVector2i() { int x = m_reader.ReadInt32(); return new Vector2i(x, m_reader.ReadInt32()); }
    public Quaternion ReadQuaternion() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(); return new Quaternion(x, y, z, m_reader.ReadSingle()); }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0L); m_stream.Position = 0L; }
}

// A call on this machine: the handler registered under the name runs at once with the arguments sent.
internal static class ZRpcCall
{
    internal static object[] Args(object first, object[] parameters)
    {
        var args = new object[parameters.Length + 1];
        args[0] = first;
        // A ZPackage argument is rebuilt from its bytes, so the handler reads from position 0 as a
        // received package would; other arguments reach the handler as the same object, not
        // serialized as a real network send would be.
        for (int i = 0; i < parameters.Length; i++) args[i + 1] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
        return args;
    }
    internal static void Run(Dictionary<int, Delegate> handlers, string name, object first, object[] parameters)
    {
        if (!handlers.TryGetValue(name.GetStableHashCode(), out Delegate handler)) return;
        try { handler.DynamicInvoke(Args(first, parameters ?? Array.Empty<object>())); }
        catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

public partial class ZRpc
{
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    public void Invoke(string method, params object[] parameters) => ZRpcCall.Run(m_functions, method, this, parameters);
    /// <summary>
    /// The connection is always reported as open and the socket is always the local one named
    /// localhost.
    /// </summary>
    public bool IsConnected() => true;
    public ISocket GetSocket() => LocalSocket.Instance;
}

public partial interface ISocket { string GetHostName(); }
internal sealed class LocalSocket : ISocket { internal static readonly LocalSocket Instance = new LocalSocket(); public string GetHostName() => "localhost"; }

public partial class ZNetPeer
{
    public ZRpc m_rpc = new ZRpc();
    public long m_uid;
    public Vector3 m_refPos;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    /// <summary>
    /// Every peer reports ready at once here.
    /// </summary>
    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public ZRoutedRpc(bool server = true) { instance = this; }
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZNet.GetUID(), methodName, parameters);
    /// <summary>
    /// A call aimed at any peer other than this machine or Everybody is dropped without a trace,
    /// since nothing is sent over a network.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID()) ZRpcCall.Run(m_functions, methodName, ZNet.GetUID(), parameters);
    }
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) return;
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view) view.HandleRoutedRPC(ZNet.GetUID(), methodName, parameters);
    }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static long s_uid = 1000L;
    public static object World;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public double m_netTime = 2040.0;
    private float m_timeBase;

    private void Awake() { instance = this; m_timeBase = Time.time; }
    public static long GetUID() => s_uid;
    /// <summary>
    /// This machine always acts as a non-dedicated server in this stub, and IsAdmin grants admin to
    /// every host name, while the game checks its admin list.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public bool IsAdmin(string hostName) => true;
    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime + (Time.time - m_timeBase);
    public void SetNetTime(double time) { m_netTime = time; m_timeBase = Time.time; }
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    /// <summary>
    /// There is no server peer to return here, because this machine is the server; GetNrOfPlayers
    /// counts the local player plus m_peers, which gives 1 while m_peers stays empty.
    /// </summary>
    public ZNetPeer GetServerPeer() => null;
    public int GetNrOfPlayers() => m_peers.Count + 1;
    public Vector3 GetReferencePosition() => Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
}

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    internal static ZDO s_initZDO;
    public bool m_persistent, m_distant, m_syncInitialScale, m_ghost;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent; m_zdo.Type = m_type; m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }
    private void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }
    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; if (IsValid() && m_syncInitialScale) m_zdo.Set("scale", scale); }
    internal void ResetZDO() { m_zdo = null; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : ZNet.GetUID(), method, parameters);
    /// <summary>
    /// Only targets that mean this machine run the handler; any other owner ID makes the call a
    /// no-op, since no other machines exist.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (targetID == Everybody || targetID == ZNet.GetUID()) HandleRoutedRPC(ZNet.GetUID(), method, parameters);
    }
    internal void HandleRoutedRPC(long sender, string method, object[] parameters) => ZRpcCall.Run(m_functions, method, sender, parameters);
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly HashSet<ZDO> m_unmade = new HashSet<ZDO>();

    private void Awake() { instance = this; }
    // Each frame, ZDOs in the active area around the reference position that have no instance get one made from their prefab.
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        var near = new List<ZDO>();
        Vector2s center = ZoneSystem.GetZone(ZNet.instance ? ZNet.instance.GetReferencePosition() : Vector3.zero);
        ZDOMan.instance.FindSectorObjects(center, ZoneSystem.instance ? ZoneSystem.instance.m_activeArea : 2, 0, near);
        foreach (ZDO zdo in near)
        {
            if (!zdo.IsValid() || m_instances.ContainsKey(zdo) || m_unmade.Contains(zdo)) continue;
            CreateObject(zdo);
            if (!m_instances.ContainsKey(zdo)) m_unmade.Add(zdo);
        }
    }
    internal void DestroyInstance(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view) { view.ResetZDO(); UnityEngine.Object.Destroy(view.gameObject); }
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject named) && named) return named;
        foreach (GameObject prefab in m_prefabs) if (prefab && prefab.name.GetStableHashCode() == hash) return prefab;
        return null;
    }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;
    public GameObject FindInstance(ZDOID id) { ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id)); return view ? view.gameObject : null; }
    public bool HaveInstance(ZDO zdo) => zdo != null && m_instances.ContainsKey(zdo);
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.s_initZDO = zdo;
        GameObject made = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.s_initZDO = null;
        return made;
    }
    public void Destroy(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview) { m_instances[zdo] = nview; }
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in m_instances.Keys.ToList())
        {
            if (currentNearObjects.Contains(zdo) || (currentDistantObjects != null && currentDistantObjects.Contains(zdo))) continue;
            DestroyInstance(zdo);
        }
    }
    /// <summary>
    /// Every area counts as loaded at once in this stub.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public static bool InActiveArea(Vector2s zone, Vector3 refPoint) => InActiveArea(zone, ZoneSystem.GetZone(refPoint));
    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int area = ZoneSystem.instance ? ZoneSystem.instance.m_activeArea : 1;
        return Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    }
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(ZoneSystem.GetZone(point), refPoint);
}

// Buttons the host holds (StandInWorld.Press/Release), read as Input reads keys; a reset ends the Down form for that press.
public static partial class ZInput
{
    private static readonly Dictionary<string, int> s_held = new Dictionary<string, int>();
    public static bool GetButton(string name) => s_held.ContainsKey(name);
    /// <summary>
    /// A press stays "down" for the frame it was made in and the one after it, so a press made
    /// after the frame's input reads is still seen; Unity's Input reports a button-down only in its
    /// own frame. ResetButtonStatus backdates the stored frame by two so the Down form ends at once
    /// while GetButton stays true.
    /// </summary>
    public static bool GetButtonDown(string name) => s_held.TryGetValue(name, out int frame) && Time.frameCount <= frame + 1;
    public static void ResetButtonStatus(string name) { if (s_held.ContainsKey(name)) s_held[name] = Time.frameCount - 2; }
    internal static void Press(string name) { s_held[name] = Time.frameCount; }
    internal static void Release(string name) { s_held.Remove(name); }
    /// <summary>
    /// No gamepad is ever reported active here, and the left stick always reads zero.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static Vector2 GetJoyLeftStick() => Vector2.zero;
}

// The owner's transform is written to the ZDO; an instance owned elsewhere follows its ZDO.
public partial class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_characterParentSync;
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private void LateUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.IsOwner())
        {
            if (m_syncPosition && zdo.GetPosition() != transform.position) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
        }
        else
        {
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
        }
    }
}
