/*
 * With quick storage build enabled, placing a barrel assigns it to the first hotbar stack and
 * moves that stack inside. If the build cost used up that stack, it reports a message instead and
 * the barrel stays unassigned and empty.
 */
using Xunit;

public class QuickBuildTests : Harness
{
    [Fact]
    public void QuickBuildAssignsAndMovesTheFirstHotbarStack()
    {
        Run("config Quick storage build/Enabled = true", "give Flint 30", "give FineWood 10", "give Bronze 2");
        string placed = Run("place DSM_MaterialBarrel as s", "frames 10", "show s", "inventory");
        Assert.Contains("container: Flint Barrel", placed);
        Assert.Contains("items: Flint x30 @0,0", placed);
        // The assignment is written to the piece's ZDO under DSM.Barrel.Assignment.
        Assert.Contains("zdo DSM.Barrel.Assignment = Flint", placed);
        Assert.Contains("player: (empty)", placed);

        // The only stack in slots 1-5 pays for the build, so nothing is left to move in.
        string failed = Run("give FineWood 10", "give Bronze 2", "place DSM_MaterialBarrel as t", "frames 10", "show t");
        Assert.Contains("message: Quick storage build:", failed);
        Assert.Contains("container: Material Barrel", failed);
        Assert.Contains("items: (empty)", failed);
    }
}
