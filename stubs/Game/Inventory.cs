// Stand-in for the game: Inventory (a real grid of item stacks: adding tops up stacks then fills free cells, moving, removing, Save/Load through ZPackage, Changed callbacks).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Inventory
{
    public Action m_onChanged;
    private string m_name;
    private Sprite m_bkg;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name; m_bkg = bkg; m_width = w; m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    /// <summary>The live list of stacks (not a copy).</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count(InGrid);
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public float SlotsUsedPercentage() => m_width * m_height == 0 ? 0f : (float)m_inventory.Count / (m_width * m_height) * 100f;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name, int quality = -1) => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    private bool InGrid(ItemDrop.ItemData i) => i.m_gridPos.x >= 0 && i.m_gridPos.y >= 0 && i.m_gridPos.x < m_width && i.m_gridPos.y < m_height;

    /// <summary>The first free cell, row by row from the top row (row 0 is a player's hotbar); (-1, -1) when full.</summary>
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    private ItemDrop.ItemData FindFreeStackItem(ItemDrop.ItemData kind) =>
        m_inventory.FirstOrDefault(i => i != kind && InGrid(i) && SameKind(i, kind) && i.m_stack < i.m_shared.m_maxStackSize);

    /// <summary>Room for the given amount (default: the whole stack) in partial stacks and free cells.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1) room += m_inventory.Where(i => i != item && InGrid(i) && SameKind(i, item)).Sum(i => Math.Max(0, max - i.m_stack));
        return room >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = stack <= 0 ? 1 : stack;
        return CanAddItem(item, item.m_stack);
    }

    /// <summary>Tops up existing stacks of the same item, then puts the rest (this very instance) into a free cell.
    /// False when not everything fitted; the item's m_stack then holds what is left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        bool changed = false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            ItemDrop.ItemData free;
            while (item.m_stack > 0 && (free = FindFreeStackItem(item)) != null)
            {
                int moved = Math.Min(item.m_stack, free.m_shared.m_maxStackSize - free.m_stack);
                free.m_stack += moved;
                item.m_stack -= moved;
                changed = true;
            }
        }
        bool complete = item.m_stack <= 0;
        if (!complete)
        {
            Vector2i slot = FindEmptySlot();
            if (slot.x >= 0)
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
                changed = complete = true;
            }
        }
        if (changed) Changed();
        return complete;
    }

    /// <summary>Puts amount of the item into cell (x, y): a copy into a free cell, or (when merge is set) on top of a stack of the same item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool merge = true) => PlaceAt(item, amount, x, y, merge) == amount;

    private int PlaceAt(ItemDrop.ItemData item, int amount, int x, int y, bool merge)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return 0;
        ItemDrop.ItemData at = GetItemAt(x, y);
        int placed;
        if (at == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            placed = copy.m_stack;
        }
        else
        {
            if (!merge || at == item || !SameKind(at, item)) return 0;
            placed = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
            if (placed <= 0) return 0;
            at.m_stack += placed;
        }
        Changed();
        return placed;
    }

    /// <summary>Adds a new stack of the named item (an ObjectDB prefab name); null when unknown or when it did not fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality = 1, int variant = 0, long crafterID = 0L, string crafterName = "", bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (!prefab) { Debug.LogWarning("Failed to find item prefab " + name); return null; }
        ItemDrop.ItemData item = NewItem(prefab, stack);
        if (item == null) return null;
        item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName ?? ""; item.m_pickedUp = pickedUp;
        return AddItem(item) ? item : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = NewItem(prefab, amount);
        return item != null && AddItem(item) ? item : null;
    }

    private static ItemDrop.ItemData NewItem(GameObject prefab, int stack)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, item.m_shared.m_maxStackSize));
        return item;
    }

    /// <summary>Moves the whole stack here (stacking it where it fits) and takes it out of the source.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || item == null) return;
        if (CanAddItem(item))
        {
            AddItem(item);
            // The instance itself may now sit here, or have been stacked away completely.
            if (m_inventory.Contains(item) || item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        }
        Changed();
        fromInventory.Changed();
    }

    /// <summary>Moves amount of the item into cell (x, y); whatever was placed is taken out of the source.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Math.Min(amount, item.m_stack);
        if (fromInventory == this && m_inventory.Contains(item) && amount == item.m_stack && GetItemAt(x, y) == null)
        {
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        int placed = PlaceAt(item, amount, x, y, true);
        if (placed > 0) fromInventory.RemoveItem(item, placed);
        return placed == amount && placed > 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes amount of the named item (its shared m_name token), smallest stacks first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    /// <summary>Raised after every change; listeners (a container saving itself) run through m_onChanged.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool fromLoad = false, bool silent = false)
    {
        if (!silent) m_onChanged?.Invoke();
    }

    /// <summary>Layout: version (int), item count (ushort), then per item the prefab name hash (int) and the item's own data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write((int)ItemDrop.ItemData.CurrentVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0);
            item.Save(pkg);
        }
    }

    /// <summary>Rebuilds the items from a saved package through the ObjectDB prefabs; unknown items are reported and skipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            var (hash, item) = ItemDrop.ItemData.Load(pkg, (ItemDrop.ItemData.SaveVersion)version);
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) { Debug.LogWarning("Inventory " + m_name + ": skipped a saved item with unknown prefab hash " + hash); continue; }
            item.m_dropPrefab = prefab;
            item.m_shared = drop.m_itemData.m_shared;
            m_inventory.Add(item);
        }
        Changed(true);
    }
}
