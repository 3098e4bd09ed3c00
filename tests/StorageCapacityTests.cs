/*
 * Checks how the Material Pile Slots setting shapes a storage's grid. The scripted tests check
 * that shrinking below the stored stacks keeps every stack in reach. They also check that an older
 * pile loaded with a larger envelope warns about stacks the window cannot show, and that a 25%
 * "looks full" point reaches every stage. The rule tests call the static normalising, grid and
 * parsing helpers directly with boundary inputs.
 */
using System.Linq;
using DynamicStorageMaterials;
using Xunit;

public class StorageCapacityTests : Harness
{
    /// <summary>
    /// Builds a script of the given number of 50-Flint stores, then closes the window and lets 30
    /// frames pass so the change is applied.
    /// </summary>
    private static string[] Store(int stacks) => Enumerable.Repeat("store s Flint 50", stacks).Append("close").Append("frames 30").ToArray();

    [Fact]
    public void MaterialPileSlotsResizeTheGridKeepingEveryStack()
    {
        Run("give FineWood 10", "give Bronze 2", "give Flint 600", "place DSM_MaterialBarrel as s");
        // Each accepted slot count has its own shape: 10 gives 5x2, 60 gives 6x10, and 40 gives
        // 8x5.
        Assert.Contains("grid 5x2", Run("config General Settings/Material Pile Slots = 10", "frames 30", "show s"));
        Assert.Contains("grid 6x10", Run("config General Settings/Material Pile Slots = 60", "frames 30", "show s"));
        Assert.Contains("grid 8x5", Run("config General Settings/Material Pile Slots = 40", "frames 30", "show s"));
        Run(Store(12));

        // 12 stacks don't fit 10 slots: the grid holds at 5x4 and every stack moves inside it.
        Run("config General Settings/Material Pile Slots = 10", "frames 30");
        Inventory inventory = Host.Piece("s").GetComponent<Container>().GetInventory();
        // 12 stacks cannot fit the 10-slot 5x2, so the grid stays at the 20-slot 5x4.
        Assert.Equal((5, 4), (inventory.GetWidth(), inventory.GetHeight()));
        Assert.Equal(12, inventory.GetAllItems().Count);
        Assert.Equal(600, inventory.GetAllItems().Sum(i => i.m_stack));
        Assert.All(inventory.GetAllItems(), i => Assert.True(i.m_gridPos.x < 5 && i.m_gridPos.y < 4));
        // Twelve distinct positions means no two stacks were put in the same slot.
        Assert.Equal(12, inventory.GetAllItems().Select(i => i.m_gridPos).Distinct().Count());
        Assert.Contains("Material Pile Slots = 10", Run("config General Settings/Material Pile Slots = 30"));
    }

    [Fact]
    public void HiddenStacksGiveTheRemoveWarning()
    {
        // After a reload an older pile that nobody has opened yet keeps the 10x10 load envelope;
        // stacks the game adds there can land in columns the window can't show.
        Run("give Flint 100", "place DSM_FlintPile as p", "save", "reload", "frames 30");
        Inventory inventory = Host.Piece("p").GetComponent<Container>().GetInventory();
        // Stacks are added straight to the inventory, bypassing the window, so they may land
        // outside the visible columns.
        for (int i = 0; i < 85; i++) inventory.AddItem("Flint", 50);
        string hover = Run("frames 30", "hover p");
        Assert.Contains("stored stack(s) are currently inaccessible", hover);
        // 85 stacks against a request to remove 5 means 80 of them can be shown.
        Assert.Contains("Remove at least 5 stack(s)", hover);
        Assert.Equal(85, inventory.GetAllItems().Count);
    }

    [Fact]
    public void LooksFullAtAQuarterShowsEveryStageAtFiveStacks()
    {
        // At 25% of the 20-slot grid, the pile looks full at 5 stacks. So 4 stacks of 50 must fall
        // short of all 20 stages, and a fifth must reach them.
        Run("give FineWood 10", "give Bronze 2", "give Flint 250", "place DSM_MaterialBarrel as s", "frames 3", "key P s", "click 25%", "key Escape");
        Run(Store(4));
        Assert.DoesNotContain("stages: 20 / 20", Run("show s"));
        Run(Store(1));
        Assert.Contains("stages: 20 / 20", Run("show s"));
    }
}

public class StorageCapacityRuleTests
{
    /// <summary>
    /// Only 10, 20, 40 and 60 are kept. Counts above 60 clamp to 60, and every other count,
    /// including 0, negatives, 30 and 59, becomes 20. Each kept count then gets the grid shape
    /// listed.
    /// </summary>
    [Theory]
    [InlineData(10, 10, 5, 2)]
    [InlineData(20, 20, 5, 4)]
    [InlineData(40, 40, 8, 5)]
    [InlineData(60, 60, 6, 10)]
    [InlineData(30, 20, 5, 4)]
    [InlineData(0, 20, 5, 4)]
    [InlineData(-10, 20, 5, 4)]
    [InlineData(59, 20, 5, 4)]
    [InlineData(100, 60, 6, 10)]
    public void CapacityNormalisesToASafeGrid(int configured, int slots, int width, int height)
    {
        Assert.Equal(slots, DynamicStorageMaterialsPlugin.NormalizeStorageCapacity(configured));
        DynamicStorageMaterialsPlugin.GetSafeStorageGrid(slots, out int w, out int h);
        Assert.Equal((width, height), (w, h));
    }

    [Fact]
    public void UnknownCapacityGetsTheRecoveryGrid()
    {
        // 80 is not a normalised count, yet it still gets the 8x10 grid.
        DynamicStorageMaterialsPlugin.GetSafeStorageGrid(80, out int w, out int h);
        Assert.Equal((8, 10), (w, h));
    }

    /// <summary>
    /// Parsing ignores case, surrounding spaces and a trailing "slots". "Always Full" gives -1, and
    /// null or empty gives "Match Storage Capacity" and 0. A bare 30, 0 or a negative count falls
    /// back to matching capacity.
    /// </summary>
    [Theory]
    [InlineData("", "Match Storage Capacity", 0)]
    [InlineData("match storage capacity", "Match Storage Capacity", 0)]
    [InlineData("ALWAYS FULL", "Always Full", -1)]
    [InlineData("10", "10 slots", 10)]
    [InlineData(" 20 Slots ", "20 slots", 20)]
    [InlineData("40 slots", "40 slots", 40)]
    [InlineData("60", "60 slots", 60)]
    [InlineData("30", "Match Storage Capacity", 0)]
    [InlineData("5 slots", "Match Storage Capacity", 5)]   // worked out from a percentage
    [InlineData("0 slots", "Match Storage Capacity", 0)]
    [InlineData("-5 slots", "Match Storage Capacity", 0)]
    [InlineData(null, "Match Storage Capacity", 0)]
    public void PileLooksFullParses(string text, string normalised, int slots)
    {
        Assert.Equal(normalised, DynamicStorageMaterialsPlugin.NormalizePileLooksFullAt(text));
        Assert.Equal(slots, DynamicStorageMaterialsPlugin.ParsePileLooksFullSlots(text));
    }
}
