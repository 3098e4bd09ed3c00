// Stand-in for the game: the network layer of one local world — ZNet (host or plain client), ZNetPeer, ZRoutedRpc (delivery inside this process), ZNetView (each persistent object's ZDO) and ZNetScene (prefabs and live instances).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISocket { string GetHostName(); }

public partial class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public string m_playerName = "";
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private bool m_isServer = true;
    private bool m_localAdmin = true;
    private long m_uid;
    private long m_worldUID;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    internal void Setup(long uid, long worldUID) { m_uid = uid; m_worldUID = worldUID; }
    /// <summary>Acting as a plain client: not the server and not an admin.</summary>
    public void SetClient(bool client) { m_isServer = !client; if (client) m_localAdmin = false; }
    public void SetAdmin(bool admin) { m_localAdmin = admin; }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_localAdmin;
    public long GetUID() => m_uid;
    public long GetWorldUID() => m_worldUID;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
}

/// <summary>Routed calls: parameters go through a ZPackage; calls for everybody, or for this peer, run the local handlers at once with sender = this peer.</summary>
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(long id) { m_id = id; instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)pkg.ReadObject(typeof(T)));

    /// <summary>The server's peer id: this process while hosting; an absent server while acting as a plain client.</summary>
    public long GetServerPeerID() => ZNet.instance == null || ZNet.instance.IsServer() ? m_id : m_id + 1L;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object parameter in parameters ?? Array.Empty<object>()) pkg.WriteObject(parameter);
        // Only this process is connected, so a call addressed to another peer has nobody to reach.
        if (targetPeerID != Everybody && targetPeerID != m_id) return;
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out var handler)) return;
        pkg.SetPos(0);
        handler(m_id, pkg);
    }
}

public partial class ZNetView : MonoBehaviour
{
    /// <summary>Set while placement ghosts are made, so they get no ZDO.</summary>
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;
    public bool m_persistent;
    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    private void Awake()
    {
        if (m_forceDisableInit || ZNetScene.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null && ZNet.instance) m_zdo.SetOwner(ZNet.instance.GetUID()); }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)pkg.ReadObject(typeof(T)));

    /// <summary>Runs the object's handler here (every copy of the object lives in this process).</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out var handler)) return;
        var pkg = new ZPackage();
        foreach (object parameter in parameters ?? Array.Empty<object>()) pkg.WriteObject(parameter);
        pkg.SetPos(0);
        handler(ZNet.instance ? ZNet.instance.GetUID() : 0L, pkg);
    }

    /// <summary>Removes the object from the world: its ZDO goes and the object is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());

    /// <summary>Looks prefabs up by name hash; prefabs added to m_prefabs later (by mods) are picked up too.</summary>
    public GameObject GetPrefab(int hash) => PrefabIndex.Find(m_namedPrefabs, m_prefabs, hash);

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out ZNetView current) && current == view) m_instances.Remove(zdo); }
    public List<ZNetView> GetInstances() => m_instances.Values.Where(v => v).ToList();

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;

    /// <summary>Removes an object from the world: its ZDO is dropped, then the object is destroyed.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
            view.ResetZDO();
        }
        if (go) UnityEngine.Object.Destroy(go);
    }

    /// <summary>Makes the object a ZDO describes: its prefab at the saved pose, its ZNetView taking this ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) { Debug.LogWarning("Unknown prefab in saved world: hash " + zdo.GetPrefab()); return null; }
        ZNetView.m_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }

    /// <summary>Takes every object with a ZDO out of the scene (their ZDOs stay), as when a world is unloaded.</summary>
    internal void UnloadAll()
    {
        foreach (ZNetView view in m_instances.Values.ToList())
            if (view) { view.ResetZDO(); DestroyImmediate(view.gameObject); }
        m_instances.Clear();
    }
}
