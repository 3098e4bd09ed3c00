// Stand-in for the game: ZDO (a placed object's key-value store with owner and DataRevision), ZDOVars and ZDOMan (all ZDOs of the running world, with the in-memory world save).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class ZDOVars
{
    public static readonly int s_items = ZDO.Key("items");
    public static readonly int s_inUse = ZDO.Key("InUse");
    public static readonly int s_creator = ZDO.Key("creator");
    public static readonly int s_itemData = ZDO.Key("itemData");
}

public partial class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;

    public ZDOID m_uid;
    public bool Persistent;
    /// <summary>Rises by one every time a stored value actually changes.</summary>
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID uid) { m_uid = uid; }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    /// <summary>
    /// Only the field changes in this stub, and DataRevision stays as it was; the game's ZDO also
    /// moves into the zone sector of the new position.
    /// </summary>
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner != 0L && ZNet.instance != null && m_owner == ZNet.instance.GetUID();

    private void Store<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value;
        DataRevision++;
    }
    private static T Fetch<T>(Dictionary<int, T> map, int hash, T defaultValue) => map.TryGetValue(hash, out T value) ? value : defaultValue;

    public void Set(string name, int value) => Set(Key(name), value);
    public void Set(string name, long value) => Set(Key(name), value);
    public void Set(string name, float value) => Set(Key(name), value);
    public void Set(string name, bool value) => Set(Key(name), value);
    public void Set(string name, string value) => Set(Key(name), value);
    public void Set(string name, Vector3 value) => Set(Key(name), value);
    public void Set(string name, Quaternion value) => Set(Key(name), value);
    public void Set(string name, byte[] value) => Set(Key(name), value);
    public void Set(int hash, int value) => Store(m_ints, hash, value);
    public void Set(int hash, long value) => Store(m_longs, hash, value);
    public void Set(int hash, float value) => Store(m_floats, hash, value);
    public void Set(int hash, bool value) => Store(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Store(m_strings, hash, value ?? "");
    public void Set(int hash, Vector3 value) => Store(m_vec3, hash, value);
    public void Set(int hash, Quaternion value) => Store(m_quats, hash, value);
    public void Set(int hash, byte[] value)
    {
        if (m_bytes.TryGetValue(hash, out byte[] old) && old != null && value != null && old.SequenceEqual(value)) return;
        m_bytes[hash] = value == null ? null : (byte[])value.Clone();
        DataRevision++;
    }

    public int GetInt(string name, int defaultValue = 0) => GetInt(Key(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(Key(name), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(Key(name), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(Key(name), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(Key(name), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(Key(name), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(Key(name), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(Key(name), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Fetch(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Fetch(m_longs, hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Fetch(m_floats, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Fetch(m_strings, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Fetch(m_vec3, hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Fetch(m_quats, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_bytes.TryGetValue(hash, out byte[] value) && value != null ? (byte[])value.Clone() : defaultValue;

    /// <summary>Every stored value by key name (the name a key was last set or read by; "#hash" when none is known), for the host to print.</summary>
    public IEnumerable<KeyValuePair<string, object>> GetAllValues()
    {
        var all = m_ints.Select(p => (p.Key, (object)p.Value)).Concat(m_longs.Select(p => (p.Key, (object)p.Value)))
            .Concat(m_floats.Select(p => (p.Key, (object)p.Value))).Concat(m_strings.Select(p => (p.Key, (object)p.Value)))
            .Concat(m_vec3.Select(p => (p.Key, (object)p.Value))).Concat(m_quats.Select(p => (p.Key, (object)p.Value)))
            .Concat(m_bytes.Select(p => (p.Key, (object)p.Value)));
        return all.Select(p => new KeyValuePair<string, object>(KeyName(p.Key), p.Item2)).OrderBy(p => p.Key, System.StringComparer.Ordinal);
    }

    private static readonly Dictionary<int, string> s_keyNames = new Dictionary<int, string>();
    internal static int Key(string name) { int hash = name.GetStableHashCode(); s_keyNames[hash] = name; return hash; }
    public static string KeyName(int hash) => s_keyNames.TryGetValue(hash, out string name) ? name : "#" + hash;

    internal void Save(ZPackage pkg)
    {
        // The layout written here (fixed fields, then a count and key-value pairs for each value
        // type, in the order Load reads them back) is this stub's own and is not the game's world
        // file format.
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write(m_owner); pkg.Write(DataRevision);
        pkg.Write(m_ints.Count); foreach (var p in m_ints) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_longs.Count); foreach (var p in m_longs) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_floats.Count); foreach (var p in m_floats) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_strings.Count); foreach (var p in m_strings) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_vec3.Count); foreach (var p in m_vec3) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_quats.Count); foreach (var p in m_quats) { pkg.Write(p.Key); pkg.Write(p.Value); }
        var bytes = m_bytes.Where(p => p.Value != null).ToList();
        pkg.Write(bytes.Count); foreach (var p in bytes) { pkg.Write(p.Key); pkg.Write(p.Value); }
    }

    internal static ZDO Load(ZPackage pkg)
    {
        var zdo = new ZDO(pkg.ReadZDOID()) { Persistent = true };
        zdo.m_prefab = pkg.ReadInt(); zdo.m_position = pkg.ReadVector3(); zdo.m_rotation = pkg.ReadQuaternion(); zdo.m_owner = pkg.ReadLong(); zdo.DataRevision = pkg.ReadUInt();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_vec3[pkg.ReadInt()] = pkg.ReadVector3();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_bytes[pkg.ReadInt()] = pkg.ReadByteArray();
        return zdo;
    }
}

/// <summary>The ZDOs of the running world; saves the persistent ones into bytes and rebuilds them from bytes.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;
    private readonly long m_sessionID;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        while (m_objectsByID.ContainsKey(new ZDOID(m_sessionID, m_nextUid))) m_nextUid++;
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++));
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(ZNet.instance ? ZNet.instance.GetUID() : m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }

    /// <summary>Writes every persistent ZDO (the world save).</summary>
    public byte[] SaveWorld()
    {
        var pkg = new ZPackage();
        var saved = m_objectsByID.Values.Where(z => z.Persistent).OrderBy(z => z.m_uid.ID).ToList();
        pkg.Write(saved.Count);
        foreach (ZDO zdo in saved) zdo.Save(pkg);
        return pkg.GetArray();
    }

    /// <summary>Replaces every ZDO with the ones in a world save.</summary>
    public List<ZDO> LoadWorld(byte[] save)
    {
        m_objectsByID.Clear();
        var pkg = new ZPackage(save);
        var loaded = new List<ZDO>();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            ZDO zdo = ZDO.Load(pkg);
            m_objectsByID[zdo.m_uid] = zdo;
            loaded.Add(zdo);
        }
        return loaded;
    }
}
