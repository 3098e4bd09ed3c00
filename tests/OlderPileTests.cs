/*
 * Covers the older fixed-material piles and the restriction registry behind them.
 * OlderPilesInHammer counts Hammer entries named DSM_…Pile, showing that Show Material Build
 * Pieces adds and removes all 13. The pile test saves the appearance from config at placement,
 * refuses other items and reads the fill stages. ForgeRestrictionRuleTests drives
 * ForgeRestrictionRegistry directly: Register binds an inventory to an owner and one exact prefab
 * name, and Allows checks items or game objects by that name. A stale owner's Unregister leaves a
 * newer registration in place, while destroying the current owner removes it.
 */
using System.Linq;
using DynamicStorageMaterials;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class OlderPileTests : Harness
{
    private static int OlderPilesInHammer() =>
        PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Count(p => p.name.StartsWith("DSM_") && p.name.EndsWith("Pile"));

    [Fact]
    public void OlderPileTakesOnlyItsItemFillsItsStagesAndKeepsItsPlacedAppearance()
    {
        // Hidden from the Hammer menu by default; the setting shows and hides all 13.
        Assert.Equal(0, OlderPilesInHammer());
        Run("config General Settings/Show Material Build Pieces = true");
        Assert.Equal(13, OlderPilesInHammer());
        Run("config General Settings/Show Material Build Pieces = false");
        Assert.Equal(0, OlderPilesInHammer());

        Run("config Flint Pile (Storage)/Layout Scale = 1.5", "give Flint 110", "give Stone 10", "place DSM_FlintPile as f");
        // The appearance is saved on the piece at placement, from the pile's config section.
        ZDO zdo = Host.Piece("f").GetComponent<ZNetView>().GetZDO();
        // A nonzero version shows that the appearance was written to the piece when it was placed.
        Assert.NotEqual(0, zdo.GetInt("DSM.Appearance.Version", 0));
        Assert.Equal(1.5f, zdo.GetFloat("DSM.Appearance.LayoutScale", 0f));
        // A later config change leaves the placed pile's saved 1.5 unchanged.
        Run("config Flint Pile (Storage)/Layout Scale = 0.8");
        Assert.Equal(1.5f, zdo.GetFloat("DSM.Appearance.LayoutScale", 0f));

        string stored = Run("store f Stone", "store f Flint 40", "close", "frames 40");
        Assert.Contains("refused Stone\nmessage: This swap does not match the fixed pile material.", stored);
        Assert.Contains("moved 40 Flint", stored);
        // 40 Flint in one of 20 slots shows stage 2 of 27.
        Assert.Equal("2 / 27", ScriptHost.Stages(Host.Piece("f")));     // 1 of 20 slots
        Run("store f Flint 50", "store f Flint 50", "close", "frames 40");
        Assert.Equal(2, Host.Piece("f").GetComponent<Container>().GetInventory().NrOfItems());
        // A second occupied slot moves the pile up one stage.
        Assert.Equal("3 / 27", ScriptHost.Stages(Host.Piece("f")));     // 2 of 20 slots

        const string notice = "<color=#D9B46F>Older pile. New: Material Storage in the build menu.</color>";
        Assert.Contains(notice, Run("hover f"));
        // The notice can be switched off in the Debug section.
        Assert.DoesNotContain(notice, Run("config Debug/Show older-pile notice = false", "hover f"));
    }
}

public class ForgeRestrictionRuleTests
{
    /// <summary>
    /// Builds an item whose drop prefab is a new GameObject with that name, or no prefab when given
    /// null.
    /// </summary>
    private static ItemDrop.ItemData Item(string prefab) =>
        new ItemDrop.ItemData { m_dropPrefab = prefab == null ? null : new GameObject(prefab) };

    [Fact]
    public void RestrictedInventoryAdmitsOnlyTheExactPrefab()
    {
        var inventory = new Inventory("pile", null, 5, 4);
        var owner = new GameObject("pile").AddComponent<ForgeItemRestriction>();
        Assert.True(ForgeRestrictionRegistry.Allows(inventory, Item("Stone")));   // not restricted yet
        ForgeRestrictionRegistry.Register(inventory, owner, "Flint");
        Assert.True(ForgeRestrictionRegistry.Allows(inventory, Item("Flint")));
        Assert.False(ForgeRestrictionRegistry.Allows(inventory, Item("Stone")));
        Assert.False(ForgeRestrictionRegistry.Allows(inventory, Item("flint")));  // ordinal
        Assert.False(ForgeRestrictionRegistry.Allows(inventory, Item(null)));     // no drop prefab
        // Allows also accepts a GameObject and judges it by name in the same way.
        Assert.True(ForgeRestrictionRegistry.Allows(inventory, new GameObject("Flint")));
        Assert.False(ForgeRestrictionRegistry.Allows(inventory, new GameObject("Obsidian")));

        // A stale owner can't drop a newer registration; the holder can.
        var newer = new GameObject("pile").AddComponent<ForgeItemRestriction>();
        ForgeRestrictionRegistry.Register(inventory, newer, "Obsidian");
        // The first owner's Unregister is ignored while the Obsidian registration holds.
        ForgeRestrictionRegistry.Unregister(inventory, owner);
        Assert.False(ForgeRestrictionRegistry.Allows(inventory, Item("Flint")));
        Assert.True(ForgeRestrictionRegistry.Contains(inventory));
        // Destroying the current holder removes the registration.
        Object.DestroyImmediate(newer.gameObject);
        Assert.False(ForgeRestrictionRegistry.Contains(inventory));
        // This class does not derive from Harness, so it resets the engine state itself.
        UnityEngine.EngineHost.Reset();
    }
}
