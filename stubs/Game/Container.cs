// Stand-in for the game: Container (a placed storage whose Inventory lives in its ZDO: loaded when the ZDO changes, saved on every inventory change; hover text, opening, in-use state).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public bool m_autoDestroyEmpty;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Prefabs and placement ghosts have no ZDO and no inventory.
        if (!m_nview || !m_nview.IsValid()) return;
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        WearNTear wear = GetComponent<WearNTear>();
        if (wear) wear.m_onDestroyed += DropAllItems;
        Load();
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid()) CheckForChanges();
    }

    private void CheckForChanges()
    {
        Load();
        if (m_autoDestroyEmpty && m_nview.IsOwner() && !IsInUse() && m_inventory.NrOfItems() == 0) m_nview.Destroy();
    }

    public Inventory GetInventory() => m_inventory;
    public bool CanBeRemoved() => m_inventory == null || m_inventory.NrOfItems() == 0;

    private void OnContainerChanged()
    {
        if (m_loading || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Save();
    }

    /// <summary>Writes the inventory into the ZDO (bytes under "items") and remembers that revision as already seen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reads the inventory back from the ZDO when its data changed since last seen; true when it did.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
        if (data == null || data.Length == 0) return true;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        return true;
    }

    public bool IsInUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;

    public void SetInUse(bool inUse)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || IsInUse() == inUse) return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_inventory != null && m_inventory.NrOfItems() == 0 ? m_name + " ( $piece_container_empty )" : m_name;
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    /// <summary>Opens the container in the inventory window, unless someone else has it open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_inventory == null || !(character is Player player) || player != Player.m_localPlayer) return false;
        if (IsInUse() && !(InventoryGui.instance && InventoryGui.instance.IsContainerOpen() && InventoryGui.instance.m_currentContainer == this))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        m_nview.ClaimOwnership();
        if (InventoryGui.instance) InventoryGui.instance.Show(this);
        return true;
    }

    /// <summary>Drops every stored stack beside the container and empties it.</summary>
    public void DropAllItems()
    {
        if (m_inventory == null) return;
        int i = 0;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * (0.5f + 0.1f * i++), Quaternion.identity);
        m_inventory.RemoveAll();
    }
}
