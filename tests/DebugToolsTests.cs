/*
 * Switches each debug option through config lines and checks what it changes: the hover text, the
 * fill stage reported by ScriptHost.Stages, the values saved on a piece, and the console output.
 * The mesh debug keys move the shown stage, and forced fullness overrides it until saved settings
 * are used again. The test also covers R on an older pile, the placement cycle, hover text on a
 * dropped item, and the extra messages from debug logging.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class DebugToolsTests : Harness
{
    [Fact]
    public void DebugHoversKeysOverridesPlacementCycleAndLogging()
    {
        Run("give FineWood 40", "give Bronze 8", "give Flint 120", "place DSM_MaterialBarrel as s", "store s Flint 50", "close", "frames 30");
        GameObject s = Host.Piece("s");
        Assert.Contains("MATERIAL STORAGE DEBUG", Run("config Advanced Debug/Show Storage Debug Tooltip = true", "hover s"));
        Assert.DoesNotContain("MATERIAL STORAGE DEBUG", Run("config Advanced Debug/Show Storage Debug Tooltip = false", "hover s"));

        // Mesh debug: [ and ] step the fill sequence, arrows pick and hide a layer, Right Ctrl follows the fill again.
        Assert.Contains("MESH DEBUG | 2 / 27 stages", Run("config Debug/Show Mesh Debug On Hover = true", "hover s"));
        // Two steps forward and one back from stage 2 leave stage 3 of 27.
        Run("key RightBracket s", "key RightBracket s", "key LeftBracket s");
        Assert.Equal("3 / 27", ScriptHost.Stages(s));
        Run("key RightArrow s", "key DownArrow s");
        Assert.Equal("2 / 27", ScriptHost.Stages(s));
        // Right Ctrl and 30 frames leave the view at stage 2, the stage that 50 Flint in one slot
        // shows without overrides.
        Run("key RightControl s", "frames 30");
        Assert.Equal("2 / 27", ScriptHost.Stages(s));
        Assert.Contains("TECHNICAL DEBUG | Flint | ID Flint", Run("config Debug/Show Technical Debug On Hover = true", "hover s"));

        // Forcing full shows the last stage, 27 of 27. Switching back to saved settings restores
        // stage 2.
        Run("config Advanced Debug/Force looks full at = Always Full", "frames 30");
        Assert.Equal("27 / 27", ScriptHost.Stages(s));
        Run("config Advanced Debug/Force looks full at = Use saved settings", "frames 30");
        Assert.Equal("2 / 27", ScriptHost.Stages(s));
        Assert.Contains("LIVE CONFIG TUNING | Flint", Run("config Advanced Debug/Force configuration pile appearance = true", "hover s"));

        // R on an older pile saves its section's current config on the placed piece.
        Run("place DSM_FlintPile as f", "config Flint Pile (Storage)/Layout Scale = 1.5", "config Advanced Debug/Apply config to legacy pile with R = true", "key R f");
        Assert.Equal(1.5f, Host.Piece("f").GetComponent<ZNetView>().GetZDO().GetFloat("DSM.Appearance.LayoutScale", 0f));

        // Placement cycle: Pile, Barrel, Crate of the chosen material, then the next material.
        Run("config Advanced Debug/Placement cycle material = Flint", "config Advanced Debug/Cycle material placements = true",
            "place DSM_MaterialBarrel as a", "frames 10", "place DSM_MaterialBarrel as b", "frames 10", "config Advanced Debug/Cycle material placements = false");
        // The second hover line names the material and style: the first placement in the cycle is
        // a Pile, the next a Barrel.
        Assert.StartsWith("Flint Pile ( Empty )", Run("hover a").Split('\n')[1]);
        Assert.StartsWith("Flint Barrel ( Empty )", Run("hover b").Split('\n')[1]);

        // The dropped-model hover measures a loose item.
        ItemDrop.ItemData flint = Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Flint");
        ItemDrop dropped = ItemDrop.DropItem(flint, 1, new Vector3(0f, 0f, -2f), Quaternion.identity);
        Assert.DoesNotContain("DROPPED MODEL DEBUG", dropped.GetHoverText());
        Run("config Debug/Show Dropped Model Debug On Hover = true");
        Assert.Contains("DSM DROPPED MODEL DEBUG — Flint", dropped.GetHoverText());

        // Debug logging adds the informational messages.
        TextWriter console = System.Console.Out;
        // Console output goes into a buffer and is restored in finally, even if a step throws.
        var log = new StringWriter();
        System.Console.SetOut(log);
        try { Run("config General Settings/Show Material Build Pieces = true", "config Debug/Enable debug logging = true", "config General Settings/Show Material Build Pieces = false"); }
        finally { System.Console.SetOut(console); }
        // The first toggle happens before debug logging is on, so only the later toggle's
        // blueprint message is written, and exactly once.
        Assert.Single(log.ToString().Split('\n'), l => l.Contains("Materials Hammer blueprints"));
    }
}
