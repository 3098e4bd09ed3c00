// Stand-in for the game: build pieces — Piece (creator, resources, refund), PieceTable (the hammer's menu), WearNTear (removal), EffectList, HitData, Gibber and TimedDestruction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    /// <summary>Records who built the piece (in its ZDO when it has one).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    /// <summary>A piece holding a container can only be removed once the container is empty.</summary>
    public bool CanBeRemoved()
    {
        Container container = GetComponentInChildren<Container>();
        return !container || container.CanBeRemoved();
    }

    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;

    /// <summary>Gives back the recoverable resources: into the local player's inventory while it has room, the rest dropped at the piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null)
    {
        Inventory inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
        foreach (Requirement requirement in m_resources ?? new Requirement[0])
        {
            if (requirement == null || !requirement.m_resItem || !requirement.m_recover) continue;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(requirement.m_resItem.gameObject)) : null;
            if (!prefab) prefab = requirement.m_resItem.gameObject;
            int amount = IsPlacedByPlayer() ? requirement.m_amount : Mathf.Max(1, requirement.m_amount / 3);
            int max = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int stack = Mathf.Min(amount, max);
                amount -= stack;
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = stack;
                if (inventory != null && inventory.CanAddItem(item) && inventory.AddItem(item)) continue;
                if (item.m_stack > 0) ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
    }
}

public partial class PieceTable : MonoBehaviour
{
    /// <summary>Pieces shown per row in the build menu; a menu cell (x, y) is index y * Columns + x of the selected category.</summary>
    public const int Columns = 15;
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_useCategories = true;
    public Piece.PieceCategory m_selectedCategory;
    private Vector2Int m_selectedPiece;

    public List<Piece> GetPiecesInSelectedCategory() =>
        m_pieces.Where(p => p).Select(p => p.GetComponent<Piece>())
            .Where(p => p && (!m_useCategories || m_selectedCategory == Piece.PieceCategory.All || p.m_category == m_selectedCategory)).ToList();

    public Piece GetPiece(Vector2Int p)
    {
        List<Piece> pieces = GetPiecesInSelectedCategory();
        int index = p.y * Columns + p.x;
        return p.x >= 0 && p.y >= 0 && p.x < Columns && index < pieces.Count ? pieces[index] : null;
    }

    public Vector2Int GetSelectedIndex() => m_selectedPiece;
    public void SetSelected(Vector2Int p) => m_selectedPiece = p;
    public Piece GetSelectedPiece() => GetPiece(m_selectedPiece);
    public void SetCategory(Piece.PieceCategory category) => m_selectedCategory = category;

    /// <summary>Selects the named piece (its category and cell); false when the table does not list it.</summary>
    public bool SelectPiece(string prefabName)
    {
        GameObject prefab = m_pieces.FirstOrDefault(p => p && p.name == prefabName);
        if (!prefab) return false;
        m_selectedCategory = prefab.GetComponent<Piece>().m_category;
        int index = GetPiecesInSelectedCategory().IndexOf(prefab.GetComponent<Piece>());
        m_selectedPiece = new Vector2Int(index % Columns, index / Columns);
        return true;
    }
}

[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns every enabled effect prefab at the pose (under the parent when the effect attaches).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs ?? new EffectData[0])
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) instance.transform.SetParent(baseParent, true);
            instance.transform.localScale *= scale;
            created.Add(instance);
        }
        return created.ToArray();
    }
}

/// <summary>What hit a piece (removal with the hammer passes none).</summary>
public partial class HitData
{
    public Vector3 m_point;
}

/// <summary>Breaks an object into pieces when it is destroyed (its fragments are not simulated here).</summary>
public partial class Gibber : MonoBehaviour
{
    public GameObject[] m_gibs = new GameObject[0];
}

/// <summary>Destroys its object after m_timeout seconds.</summary>
public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;
    private void Awake() { if (m_triggerOnAwake) Trigger(); }
    public void Trigger() => Invoke(nameof(DestroyNow), m_timeout);
    private void DestroyNow() => Destroy(gameObject);
}

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_autoCreateFragments = true;
    public EffectList m_destroyedEffect = new EffectList();
    public Action m_onDestroyed;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    /// <summary>Removal with the hammer: the piece is destroyed, giving back its resources unless blockDrop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        Destroy(null, blockDrop);
    }

    /// <summary>Destroys the piece: listeners (its container dropping the contents), the refund, the effect, then the object with its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_onDestroyed?.Invoke();
        if (!blockDrop && m_piece) m_piece.DropResources(hitData);
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        m_nview.Destroy();
    }
}
