/*
 * Covers saved contents that cannot be loaded. In the scripted test, a barrel whose saved items
 * name an unknown prefab hash refuses to open. Its saved bytes survive an inventory save, and it
 * cannot be removed unless the debug override is on. A copy kept in the base64 string field is
 * also detected. SavedItemGuardRuleTests writes inventory packages by hand and passes them to
 * MaterialSavedItemGuard.CanLoad, checking the first words of each refusal. Its constructor starts
 * a world and Dispose stops it and resets the engine, so the item database that hashes are checked
 * against exists for each test.
 */
using System;
using System.Linq;
using DynamicStorageMaterials;
using Xunit;

public class SavedContentsProtectionTests : Harness
{
    [Fact]
    public void UnloadableSavedItemsBlockOpeningSavingAndRemovalUntilForced()
    {
        // The saved contents name an item the game no longer knows (its item mod is gone).
        Run("give FineWood 20", "give Bronze 4", "give Flint 50", "place DSM_MaterialBarrel as s", "store s Flint 50", "close", "frames 30",
            "saved s ModRuby 5", "save", "reload", "frames 30");
        // Hovering the barrel must show that it is protected, even though nothing has been opened.
        string hover = Run("hover s");
        Assert.Contains("Flint Barrel ( Saved contents protected )", hover);
        Assert.Contains("STORAGE PROTECTED", hover);
        Assert.Contains("not opened\nmessage: Storage is unavailable. A saved item is unavailable", Run("open s"));

        // The game saving the (empty, unloaded) inventory leaves the saved bytes untouched.
        Container container = Host.Piece("s").GetComponent<Container>();
        ZDO zdo = container.GetComponent<ZNetView>().GetZDO();
        byte[] saved = zdo.GetByteArray(ZDOVars.s_items, null);
        // Inventory.Changed makes the container write its items back to the ZDO. The array read
        // just before must come back element for element unchanged.
        container.GetInventory().Changed();
        Assert.Equal(saved, zdo.GetByteArray(ZDOVars.s_items, null));

        Assert.Contains("not removed s\nmessage: Removal blocked: saved contents are protected.", Run("remove s"));
        // With the override on, the same removal goes ahead but warns that the contents may be
        // lost.
        Assert.Contains("\nremoved s\nmessage: Forced removal: saved contents may be lost.",
            Run("config Advanced Debug/Allow deletion of protected piles = true", "remove s"));

        // An empty storage is removed as usual with the override off.
        Run("config Advanced Debug/Allow deletion of protected piles = false", "place DSM_MaterialBarrel as e", "frames 30");
        Assert.Contains("\nremoved e\n", Run("remove e"));

        // Saved contents kept in the item string field rather than the byte array are checked too.
        Run("place DSM_MaterialBarrel as t", "frames 30", "saved t ModRuby 5");
        ZDO legacy = Host.Piece("t").GetComponent<ZNetView>().GetZDO();
        // The bytes are copied into the string field as base64, then the byte array is blanked.
        // Only the string copy now names ModRuby, and a save and reload must still flag it.
        legacy.Set(ZDOVars.s_items, Convert.ToBase64String(legacy.GetByteArray(ZDOVars.s_items, null)));
        legacy.Set(ZDOVars.s_items, new byte[0]);
        Assert.Contains("STORAGE PROTECTED", Run("save", "reload", "frames 30", "hover t"));
    }
}

/// <summary>The saved-item guard reads the game's inventory layout against the running world's item database.</summary>
public class SavedItemGuardRuleTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each fact, so every test starts its own world and Dispose
    /// tears it down.
    /// </summary>
    public SavedItemGuardRuleTests() => GameHost.StartWorld();

    public void Dispose() { GameHost.StopWorld(); UnityEngine.EngineHost.Reset(); }

    /// <summary>
    /// Writes the layout the guard reads: a version int, a ushort item count, then for each item
    /// its stable prefab hash followed by ItemData.Save of a record holding only the stack and grid
    /// position.
    /// </summary>
    private static ZPackage Saved(int version, params (string id, int stack, int x, int y)[] items)
    {
        var package = new ZPackage();
        package.Write(version);
        package.Write((ushort)items.Length);
        foreach (var (id, stack, x, y) in items)
        {
            package.Write(id.GetStableHashCode());
            new ItemDrop.ItemData { m_stack = stack, m_gridPos = new Vector2i(x, y) }.Save(package);
        }
        return package;
    }

    /// <summary>
    /// Optional trailing bytes are appended after the package. The assert keeps the rule that
    /// CanLoad returns true exactly when the warning is empty.
    /// </summary>
    private static string Warning(ZPackage written, byte[] trailing = null)
    {
        byte[] bytes = written.GetArray().Concat(trailing ?? new byte[0]).ToArray();
        bool loadable = MaterialSavedItemGuard.CanLoad(new ZPackage(bytes), out string warning);
        Assert.Equal(loadable, warning.Length == 0);
        return warning;
    }

    [Fact]
    public void UnreadableInventoriesAreRefused()
    {
        const int current = (int)ItemDrop.ItemData.CurrentVersion;
        Assert.Equal("", Warning(Saved(current, ("Flint", 50, 0, 0), ("Flint", 7, 4, 3))));
        // Slot 9,9 is accepted, while x 10 is refused below, so columns 0 to 9 are valid.
        Assert.Equal("", Warning(Saved(current, ("Flint", 50, 9, 9))));
        Assert.StartsWith("A saved item is unavailable (prefab hash " + "ModRuby".GetStableHashCode() + ")", Warning(Saved(current, ("Flint", 50, 0, 0), ("ModRuby", 5, 1, 0))));
        Assert.StartsWith("Saved inventory contains an invalid stack amount.", Warning(Saved(current, ("Flint", 0, 0, 0))));
        // Both a zero stack and a stack of 65536 are refused with the same warning.
        Assert.StartsWith("Saved inventory contains an invalid stack amount.", Warning(Saved(current, ("Flint", 65536, 0, 0))));
        // Two items at the same slot 2,1 count as overlapping.
        Assert.StartsWith("Saved inventory contains invalid or overlapping slots.", Warning(Saved(current, ("Flint", 5, 2, 1), ("Flint", 5, 2, 1))));
        Assert.StartsWith("Saved inventory contains invalid or overlapping slots.", Warning(Saved(current, ("Flint", 5, 10, 0))));
        // A single zero byte after a valid record is enough to refuse it.
        Assert.StartsWith("Saved inventory contains unread trailing data.", Warning(Saved(current, ("Flint", 5, 0, 0)), new byte[] { 0 }));
        Assert.StartsWith("Saved inventory format needs a compatible loader.", Warning(Saved(107, ("Flint", 5, 0, 0))));
        // 81 items fill rows 0 to 8 of ten columns, each in its own valid slot. The count alone is
        // what gets refused.
        Assert.StartsWith("Saved inventory exceeds the safe recovery capacity.",
            Warning(Saved(current, Enumerable.Range(0, 81).Select(i => ("Flint", 1, i % 10, i / 10)).ToArray())));
        byte[] whole = Saved(current, ("Flint", 5, 0, 0)).GetArray();
        // With the last three bytes cut off, CanLoad returns false with a warning instead of
        // failing the test by throwing.
        Assert.False(MaterialSavedItemGuard.CanLoad(new ZPackage(whole.Take(whole.Length - 3).ToArray()), out string cut));
        Assert.StartsWith("Saved inventory could not be verified.", cut);
    }
}
