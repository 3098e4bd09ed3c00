/*
 * Walks through the editor's material browser on an empty barrel: browsing a category, searching,
 * locking to a material, adding an extra allowed item and adding a custom prefab id. Assignment
 * reads the lock saved on the piece and is empty when there is none.
 */
using Xunit;

public class MaterialLockTests : Harness
{
    private string Assignment => Host.Piece("s").GetComponent<ZNetView>().GetZDO().GetString("DSM.Barrel.Assignment", "");

    [Fact]
    public void BrowserLocksEmptyStorageAddsExtrasAndCustomIds()
    {
        Run("give FineWood 10", "give Bronze 2", "give Stone 5", "place DSM_MaterialBarrel as s", "key P s");
        Assert.Contains("Not locked yet.", Run("window"));
        string stones = Run("click Choose material ›", "click Stones & crystals", "window");
        Assert.Contains("15 choices · scroll for the full list", stones);
        Assert.Contains("[button] Obsidian\n[button] Proustite Powder", stones);
        string found = Run("set Search all materials = obsid", "window");
        Assert.Contains("1 search results · all categories\n[button] Obsidian\n", found);
        Assert.Contains("Material choice saved.", Run("click Obsidian", "window"));
        Assert.Equal("Obsidian", Assignment);

        Run("click Add allowed item ›", "set Search all materials = stone", "click Stone");
        Assert.Contains("Stone\n0 stored", Run("window"));
        // The added extra lets Stone into a barrel locked to Obsidian.
        Assert.Contains("moved 5 Stone", Run("key Escape", "store s Stone", "close"));

        // Holding items, the storage keeps its lock.
        Assert.Contains("Lock unchanged. Requires ownership and an empty, fully loaded storage.",
            Run("key P s", "click Change material ›", "set Search all materials = flint", "click Flint", "window"));
        // With Stone inside, choosing Flint is refused and the lock stays Obsidian.
        Assert.Equal("Obsidian", Assignment);

        // A custom prefab id: a wrong one is refused with a message, a right one is added by the host.
        Run("key Escape", "take s Stone", "close", "key P s", "click Change material ›", "click Add by prefab ID ›");
        // Prefab ids are matched with case sensitivity, so "copper" is refused.
        Assert.Contains("[field] copper\nUnknown item prefab. Enter the exact, case-sensitive prefab ID.",
            Run("set Exact prefab ID = copper", "click Add and use this item", "window"));
        Assert.Equal("Obsidian", Assignment);
        Assert.Contains("Custom item · Copper", Run("set Exact prefab ID = Copper", "click Add and use this item", "window"));
        Assert.Equal("Copper", Assignment);
        Run("set Overall scale = 2.5");
        Assert.Equal(2.5f, Host.Piece("s").GetComponent<ZNetView>().GetZDO().GetFloat("DSM.Appearance.CustomTune.CustomScale"));
        // Adding a custom id also records it in the Additional Material Prefab IDs setting.
        Assert.Contains("Additional Material Prefab IDs = Copper", Run("config General Settings/Additional Material Prefab IDs"));
    }
}
