/*
 * Checks how a Material Barrel decides which items it accepts. The first test stores Flint, which
 * sets the lock, then tries Stone through the script and through the game's own Inventory calls.
 * The rule tests call MaterialAdmissionPolicy.Allows against a fixed validated set. They pass in
 * whether the piece has been observed, the saved assignment, the stored contents and any extra
 * allowed items. MaterialExtraItems is tested for strict parsing, sorted writing and the rules for
 * adding an extra.
 */
using System.Collections.Generic;
using System.Linq;
using DynamicStorageMaterials;
using Xunit;

public class MaterialStorageTests : Harness
{
    [Fact]
    public void FirstStackAssignsTheMaterialAndOthersAreRefused()
    {
        Run("give FineWood 10", "give Bronze 2", "give Flint 60", "give Stone 10", "place DSM_MaterialBarrel as s");
        Assert.Contains("Material Barrel ( Empty )", Run("hover s"));
        string stored = Run("store s Flint 50", "store s Stone");
        Assert.Contains("moved 50 Flint", stored);
        Assert.Contains("refused Stone\nmessage: This barrel is locked to Flint. Nothing was moved.", stored);

        // The game's other ways in (quick-stack, pick-up) are refused as well.
        Inventory storage = Host.Piece("s").GetComponent<Container>().GetInventory();
        Inventory player = Player.m_localPlayer.GetInventory();
        ItemDrop.ItemData stone = player.GetAllItems().Single(i => i.m_dropPrefab.name == "Stone");
        ItemDrop.ItemData flint = player.GetAllItems().Single(i => i.m_dropPrefab.name == "Flint");
        // Stone is refused by the capacity check, by AddItem and by a move from the player, and
        // the move leaves the Stone with the player.
        Assert.False(storage.CanAddItem(stone, 1));
        Assert.False(storage.AddItem(stone));
        storage.MoveItemToThis(player, stone);
        Assert.Contains(stone, player.GetAllItems());
        Assert.True(storage.CanAddItem(flint, 1));
        // Only Flint ended up inside the storage.
        Assert.Equal(new[] { "Flint" }, storage.GetAllItems().Select(i => i.m_dropPrefab.name));

        string hover = Run("close", "frames 30", "hover s");
        // After closing and some frames, the hover title names the material as "Flint Barrel"
        // instead of "Material Barrel".
        Assert.StartsWith("Flint Barrel\n", hover.Split("> hover s\n")[1]);
        Assert.Contains("[<color=yellow><b>P</b></color>] Appearance Editor", hover);
        Assert.Contains("zdo DSM.Barrel.Assignment = Flint", Run("show s"));
    }
}

public class MaterialAdmissionRuleTests
{
    /// <summary>
    /// Obsidian is absent from this set, and the row about an unvalidated id relies on that.
    /// </summary>
    private static readonly HashSet<string> Validated = new HashSet<string> { "Flint", "Stone", "Wood", "BronzeNails", "IronNails" };

    [Theory]
    // id, observed, assignment, contents, extra allowed items, admitted
    [InlineData("Flint", true, "", "", null, true)]         // empty and unassigned: the first stack is taken
    [InlineData("Flint", false, "", "", null, false)]       // not yet loaded
    [InlineData("Obsidian", true, "", "", null, false)]     // not in the validated catalogue
    [InlineData("Stone", true, "", "Flint", null, false)]   // contents decide before the assignment is written
    [InlineData("Flint", true, "Flint", "Flint", null, true)]
    [InlineData("Stone", true, "Flint", "Flint", null, false)]
    [InlineData("Stone", true, "Flint", "", null, false)]   // locked while empty
    [InlineData("Stone", true, "Flint", "Flint", "Stone", true)]
    [InlineData("Wood", true, "Flint", "Flint", "Stone", false)]
    [InlineData("Flint", true, "Flint", "Flint,Stone", null, false)] // mismatched contents block deposits
    [InlineData("IronNails", true, "", "BronzeNails", null, true)]  // the Components group mixes
    public void AdmissionFollowsAssignmentContentsAndExtras(string id, bool observed, string assignment, string contents, string extras, bool admitted)
    {
        // Comma-separated contents become one entry per stored stack, and extras stay null when
        // the row gives none.
        string[] stored = contents.Length == 0 ? new string[0] : contents.Split(',');
        Assert.Equal(admitted, MaterialAdmissionPolicy.Allows(id, Validated, observed, assignment, stored, extras?.Split(',')));
    }

    [Fact]
    public void ExtraItemListIsReadStrictlyAndWrittenSorted()
    {
        // TryRead accepts only ids separated by bare commas, with no spaces or empty entries, and
        // returns them sorted.
        Assert.True(MaterialExtraItems.TryRead("Wood,Stone", out string[] groups));
        Assert.Equal(new[] { "Stone", "Wood" }, groups);
        Assert.False(MaterialExtraItems.TryRead("Wood, Stone", out _));
        Assert.False(MaterialExtraItems.TryRead("Wood,,Stone", out _));
        // Write sorts the ids and drops duplicates.
        Assert.Equal("Stone,Wood", MaterialExtraItems.Write(new[] { "Wood", "Stone", "Wood" }));
        // CanAdd refuses the assigned material itself and any id already in the extras.
        Assert.False(MaterialExtraItems.CanAdd("Flint", "Flint", new string[0], Validated));
        Assert.True(MaterialExtraItems.CanAdd("Stone", "Flint", new string[0], Validated));
        Assert.False(MaterialExtraItems.CanAdd("Stone", "Flint", new[] { "Stone" }, Validated));
    }
}
