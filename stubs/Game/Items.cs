// Stand-in for the game: items — ItemDrop (world item with ItemData and SharedData), ObjectDB (the item database) and Recipe.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    [Serializable]
    public partial class ItemData
    {
        /// <summary>Save layouts of one inventory record; the layout of a record depends on the version it was written with.</summary>
        public enum SaveVersion { Compact = 108, WorldLevel = 109 }
        public const SaveVersion CurrentVersion = SaveVersion.WorldLevel;

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }

        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Trophy = 13, Misc = 16, Tool = 19 }

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        /// <summary>Writes this item's own data (everything but the prefab) in the current layout.</summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_stack); pkg.Write(m_durability); pkg.Write(m_gridPos); pkg.Write(m_equipped);
            pkg.Write(m_quality); pkg.Write(m_variant); pkg.Write(m_crafterID); pkg.Write(m_crafterName ?? "");
            var data = m_customData ?? new Dictionary<string, string>();
            pkg.Write(data.Count);
            foreach (var pair in data) { pkg.Write(pair.Key); pkg.Write(pair.Value ?? ""); }
            pkg.Write(m_worldLevel); pkg.Write(m_pickedUp);
        }

        /// <summary>Reads one inventory record: the prefab hash, then the item data in the layout of the given version.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ValueTuple<int, ItemData> Load(ZPackage pkg, SaveVersion version)
        {
            int hash = pkg.ReadInt();
            var item = new ItemData { m_shared = null };
            item.m_stack = pkg.ReadInt(); item.m_durability = pkg.ReadSingle(); item.m_gridPos = pkg.ReadVector2i(); item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt(); item.m_crafterID = pkg.ReadLong(); item.m_crafterName = pkg.ReadString();
            for (int count = pkg.ReadInt(); count > 0; count--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (version >= SaveVersion.WorldLevel) { item.m_worldLevel = pkg.ReadInt(); item.m_pickedUp = pkg.ReadBool(); }
            return (hash, item);
        }
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab && prefab != gameObject)
        {
            // Every copy of an item shares its prefab's SharedData.
            m_itemData.m_dropPrefab = prefab;
            m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }
        if (m_nview && m_nview.IsValid())
        {
            byte[] saved = m_nview.GetZDO().GetByteArray(ZDOVars.s_itemData, null);
            if (saved != null) LoadFromZDO(saved);
            else Save();
        }
    }

    private void LoadFromZDO(byte[] saved)
    {
        var pkg = new ZPackage(saved);
        var (_, data) = ItemData.Load(pkg, ItemData.CurrentVersion);
        data.m_shared = m_itemData.m_shared;
        data.m_dropPrefab = m_itemData.m_dropPrefab;
        m_itemData = data;
    }

    private void Save()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        pkg.Write(m_itemData.m_dropPrefab ? m_itemData.m_dropPrefab.name.GetStableHashCode() : 0);
        m_itemData.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_itemData, pkg.GetArray());
    }

    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize)); Save(); }

    /// <summary>Puts a copy of the item into the world as a loose item; null when it has no prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab) return null;
        GameObject dropped = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = dropped.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_gridPos = new Vector2i(0, 0);
        drop.Save();
        return drop;
    }

    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_itemData.m_shared.m_name) : m_itemData.m_shared.m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    /// <summary>Picks the item up into the character's inventory; what does not fit stays in the world.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !character || !m_nview || !m_nview.IsValid()) return false;
        Inventory inventory = character.GetInventory();
        ItemData taken = m_itemData.Clone();
        if (!inventory.AddItem(taken)) { m_itemData.m_stack = Mathf.Max(0, taken.m_stack); Save(); if (m_itemData.m_stack > 0) return false; }
        m_nview.Destroy();
        return true;
    }
}

[Serializable]
public partial class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    /// <summary>Looks items up by name hash; items added to m_items later (by mods) are picked up too.</summary>
    public GameObject GetItemPrefab(int hash) => PrefabIndex.Find(m_itemByHash, m_items, hash);

    /// <summary>
    /// A lookup in this stub that misses the index rebuilds it from m_items, so items added after
    /// this call are still found, whereas the game's ObjectDB looks only in the index built by its
    /// last call here.
    /// </summary>
    public void UpdateRegisters() => PrefabIndex.Rebuild(m_itemByHash, m_items);

    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

/// <summary>Prefabs by name hash, over a list that mods may add to later: a missing hash rebuilds the index once.</summary>
internal static class PrefabIndex
{
    internal static GameObject Find(Dictionary<int, GameObject> index, List<GameObject> prefabs, int hash)
    {
        if (index.TryGetValue(hash, out GameObject prefab) && prefab) return prefab;
        Rebuild(index, prefabs);
        return index.TryGetValue(hash, out prefab) ? prefab : null;
    }

    internal static void Rebuild(Dictionary<int, GameObject> index, List<GameObject> prefabs)
    {
        index.Clear();
        foreach (GameObject prefab in prefabs) if (prefab) index[prefab.name.GetStableHashCode()] = prefab;
    }
}
