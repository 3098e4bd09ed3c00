/*
 * Drives the Appearance Editor through the script host: it places and fills storages, opens the
 * window with the P key, clicks buttons and sets fields, then checks both the printed window text
 * and the values saved on each piece's ZDO. Z and Zdo look up a placed piece by its script alias
 * and read its ZDO, and Zdo returns an empty string for a missing key. The first test covers
 * per-style profiles, undo, fullness, the tuning subpages, refusal once another player owns the
 * piece, and the older fixed pile. The second covers the wood log controls and the frozen branch
 * layout.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AppearanceEditorTests : Harness
{
    /// <summary>
    /// Turns a script alias such as "s" into that piece's network data object, so saved values can
    /// be checked directly.
    /// </summary>
    private ZDO Z(string piece) => Host.Piece(piece).GetComponent<ZNetView>().GetZDO();
    private string Zdo(string piece, string key) => Z(piece).GetString(key, "");

    [Fact]
    public void EditorOpensOnKeyEditsOwnedStorageAndCloses()
    {
        // The wood and bronze cover the barrel's build cost. Storing 50 Flint gives the header
        // below its "50 items in 1/20 slots".
        Run("give FineWood 10", "give Bronze 2", "give Flint 100", "place DSM_MaterialBarrel as s", "store s Flint 50", "close");
        string opened = Run("key P s", "window");
        Assert.Contains("[button] THIS STORAGE\n[button] MOD SETTINGS\n[button] INFORMATION", opened);
        Assert.Contains("Flint Barrel / 50 items in 1/20 slots · Looks full at 100%", opened);

        // Each display style keeps its own profile: Pile's scale survives a switch to Crate and back.
        Run("click Pile", "set Display scale = 1.7", "click Crate");
        // 0.88 is Crate's own default for Flint, so Pile's 1.7 has not leaked into it.
        Assert.Contains("Display scale\n0.88", Run("window"));
        Assert.Contains("Display scale\n1.70", Run("click Pile", "window"));
        // The first undo button takes Pile's scale back to 1, and the fullness choice is saved as
        // the text "25%".
        Run("click ↶ #1", "click 25%");
        Assert.Equal("Pile", Zdo("s", "DSM.Appearance.StorageStyle"));
        Assert.Equal(1f, Z("s").GetFloat("DSM.Appearance.PropScale"));
        Assert.Equal("25%", Zdo("s", "DSM.Appearance.StorageFullness"));
        Assert.Contains("Flint | Advanced pile appearance", Run("click Advanced pile tuning", "window"));
        Assert.Contains("Flint | Crate tuning", Run("click ‹ Back to Flint appearance", "click Crate", "click Crate tuning", "window"));
        Run("set Square mask (%) = 40");
        // The percentage field is stored as a fraction, so 40 becomes 0.4, compared to three
        // decimals.
        Assert.Equal(.4f, Z("s").GetFloat("DSM.Appearance.ContainerTune.MaskStrength"), 3);

        // Once another player owns the piece, edits are refused and nothing is saved.
        Z("s").SetOwner(42);
        // The value is read before the refused edits so the checks below can show that it kept its
        // saved value of about 1.17.
        float pileScale = Z("s").GetFloat("DSM.Appearance.ContainerTune.PileScale");
        string refused = Run("set Pile scale = 2", "click ‹ Back to Flint appearance", "click 50%", "window");
        Assert.Contains("Appearance unchanged: this piece is owned by another player.", refused);
        Assert.Contains("Read only: owned by another player", refused);
        Assert.Equal("25%", Zdo("s", "DSM.Appearance.StorageFullness"));
        Assert.Equal(1.17f, pileScale, 2);
        Assert.Equal(pileScale, Z("s").GetFloat("DSM.Appearance.ContainerTune.PileScale"));
        Assert.Contains("(no window open)", Run("key Escape", "window"));
        // Ownership goes back to the local peer so that later steps can edit again.
        Z("s").SetOwner(ZNet.instance.GetUID());

        // The older fixed-material pile opens too, with slot-count fullness; the key closes it.
        Run("place DSM_FlintPile as old", "store old Flint 10", "close");
        string legacy = Run("key P old", "window");
        // The older pile reports fullness by slot count, shown as Match Storage Capacity, and
        // offers fixed slot-count buttons.
        Assert.Contains("Flint Pile / 10 items in 1/20 slots · Looks full at Match Storage Capacity", legacy);
        Assert.Contains("[button] 60 slots", legacy);
        // P with no target closes the open window. The chosen style is saved under
        // DSM.Editor.VisualStyle, a different key from the one the new storage uses.
        Run("click Crate", "key P");
        Assert.Contains("(no window open)", Run("window"));
        Assert.Equal("Crate", Zdo("old", "DSM.Editor.VisualStyle"));
    }

    [Fact]
    public void WoodShowsLogControlsAndFrozenBranchItsOwnDesign()
    {
        Run("give FineWood 20", "give Bronze 4", "give Wood 50", "give BarkaBranch 50", "place DSM_MaterialBarrel as wood",
            "place DSM_MaterialBarrel as branch", "store wood Wood 50", "close", "store branch BarkaBranch 50", "close");
        string wood = Run("key P wood", "click Pile", "set Logs across = 7", "set Stack height (rows) = 2", "window");
        Assert.Contains("Wood stack\nLogs across\n7", wood);
        // 7 logs across with 2 rows gives 13 logs at full display, under the server cap of 100.
        Assert.Contains("13 logs at full display | server limit 100", wood);
        Assert.Equal(7, Z("wood").GetInt("DSM.Appearance.ModelTune.WoodBottomLogs"));

        string branch = Run("key Escape", "key P branch", "click Pile", "click Advanced pile tuning", "window");
        Assert.Contains("Layout\n[dropdown] Frozen branch pile", branch);
        Assert.Contains("Frozen branches form a compact, shallow mound", branch);
        Assert.DoesNotContain("Wood stack", branch);
        // Finds the dropdown that shares a parent with the "Layout" label and checks that a branch
        // storage is not offered the wood-only ordered stack.
        var layouts = Object.FindObjectsOfType<Text>().First(t => t.text == "Layout").transform.parent.GetComponentInChildren<Dropdown>().options;
        Assert.DoesNotContain(layouts, o => o.text == "Ordered log stack");
    }
}
