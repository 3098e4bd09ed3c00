// Stand-in for the game: the host's handle on it — starting a local world with the placeholder content, saving and reloading it, acting as client or admin, and the player's basic actions.
using UnityEngine;

public static class GameHost
{
    public const long LocalUID = 1001L;
    public const long WorldUID = 2025121401L;
    public const long PlayerID = 76561001L;
    private static GameObject s_world, s_camera, s_terrain, s_player;
    private static byte[] s_save;

    /// <summary>Starts a local world: network (server, admin), scene and item database with the placeholder content, the interface, camera, terrain and the local player (empty inventory) at the origin.</summary>
    public static void StartWorld()
    {
        StopWorld();
        Localization.Setup();
        GameContent.Build(Localization.instance);

        s_world = new GameObject("_GameMain");
        s_world.AddComponent<ZNet>().Setup(LocalUID, WorldUID);
        new ZDOMan(LocalUID);
        new ZRoutedRpc(LocalUID);
        ZNetScene scene = s_world.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(GameContent.Items);
        scene.m_prefabs.AddRange(GameContent.Pieces);
        ObjectDB db = s_world.AddComponent<ObjectDB>();
        db.m_items.AddRange(GameContent.Items);
        db.m_recipes.AddRange(GameContent.Recipes);
        db.UpdateRegisters();
        s_world.AddComponent<MessageHud>();
        s_world.AddComponent<Hud>();
        s_world.AddComponent<Menu>();
        s_world.AddComponent<TextInput>();
        s_world.AddComponent<Console>();
        var gui = new GameObject("InventoryGui");
        gui.transform.SetParent(s_world.transform, false);
        InventoryGui inventoryGui = gui.AddComponent<InventoryGui>();
        inventoryGui.m_playerGrid = Child("PlayerGrid", gui.transform).AddComponent<InventoryGrid>();
        inventoryGui.m_containerGrid = Child("ContainerGrid", gui.transform).AddComponent<InventoryGrid>();

        s_camera = new GameObject("Main Camera") { tag = "MainCamera" };
        s_camera.transform.position = new Vector3(0f, 2f, -4f);
        s_camera.transform.rotation = Quaternion.Euler(20f, 0f, 0f);
        s_camera.AddComponent<Camera>();
        s_camera.AddComponent<GameCamera>();

        s_terrain = new GameObject("Terrain");
        s_terrain.AddComponent<Heightmap>();
        BoxCollider ground = s_terrain.AddComponent<BoxCollider>();
        ground.center = new Vector3(0f, -0.5f, 0f);
        ground.size = new Vector3(200f, 1f, 200f);
        s_terrain.AddComponent<MeshFilter>().sharedMesh = GameContent.BoxMesh("terrain", (new Vector3(0f, -0.005f, 0f), new Vector3(200f, 0.01f, 200f)));
        s_terrain.AddComponent<MeshRenderer>();

        s_player = new GameObject("Player");
        s_player.AddComponent<Player>().SetPlayerID(PlayerID);
        s_save = null;
    }

    private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>Takes the running world down (its objects, interface, player and content).</summary>
    public static void StopWorld()
    {
        if (ZNetScene.instance) ZNetScene.instance.UnloadAll();
        foreach (GameObject go in new[] { s_player, s_terrain, s_camera, s_world, GameContent.Holder })
            if (go) Object.DestroyImmediate(go);
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        Localization.Teardown();
    }

    /// <summary>Writes every persistent ZDO into the in-memory world save.</summary>
    public static void SaveWorld() => s_save = ZDOMan.instance.SaveWorld();

    /// <summary>Unloads every placed object and loads the last world save (saving first if there is none): each object is made again from its ZDO's prefab with that ZDO.</summary>
    public static void ReloadWorld()
    {
        if (s_save == null) SaveWorld();
        if (InventoryGui.instance && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        ZNetScene.instance.UnloadAll();
        foreach (ZDO zdo in ZDOMan.instance.LoadWorld(s_save)) ZNetScene.instance.CreateObject(zdo);
    }

    public static void SetClient(bool client) => ZNet.instance.SetClient(client);
    public static void SetAdmin(bool admin) => ZNet.instance.SetAdmin(admin);

    /// <summary>Gives the local player the item (in stacks of its maximum size); returns how many fitted.</summary>
    public static int Give(string itemId, int amount)
    {
        Inventory inventory = Player.m_localPlayer.GetInventory();
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemId);
        if (!prefab) { Debug.LogWarning("Unknown item: " + itemId); return 0; }
        string token = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        int max = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        int before = inventory.CountItems(token);
        for (int left = amount; left > 0; left -= max)
            if (inventory.AddItem(itemId, Mathf.Min(left, max)) == null) break;
        return inventory.CountItems(token) - before;
    }

    /// <summary>The local player builds the named piece at the position (paying its cost); the new object, or null when it was not built.</summary>
    public static GameObject Place(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
        if (!piece) { Debug.LogWarning("Unknown piece: " + prefabName); return null; }
        Player.m_localPlayer.PlacePiece(piece, position, Quaternion.identity, false, false);
        return Player.m_localPlayer.GetLastPlaced();
    }

    public static void SetHover(GameObject hover) => Player.m_localPlayer.SetHoverObject(hover);

    /// <summary>The text of the last message shown to the player (centre or top-left).</summary>
    public static string LastMessage => MessageHud.instance ? MessageHud.instance.m_lastMessage : "";

    /// <summary>Types a line into the console; returns what it printed.</summary>
    public static string RunConsole(string line) => Console.instance.RunLine(line);
}
