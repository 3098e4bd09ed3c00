/*
 * Checks the Material Storage build cost setting from end to end, along with the receipt format
 * behind it. The first test places barrels under the Iron, Free and Current costs and reads the
 * player's inventory line after each placement. It then removes them to show that each refund
 * comes from the receipt saved on the piece, not from the current setting, and that an altered
 * receipt refunds nothing. The second test calls MaterialBuildCostRules directly: Recipe names a
 * cost option, Encode turns its resources into base64 text, and Decode returns them or a reason
 * for refusing.
 */
using System;
using DynamicStorageMaterials;
using Xunit;

public class BuildCostTests : Harness
{
    [Fact]
    public void BuildCostIsChargedRecordedAndRefunded()
    {
        Run("give FineWood 40", "give Bronze 4", "give Iron 2");
        Run("config General Settings/Material Storage build cost = Iron", "place DSM_MaterialBarrel as iron");
        // The Iron cost takes 10 Fine Wood and 2 Iron from the 40 Fine Wood, leaving 30 Fine Wood
        // and all 4 Bronze.
        Assert.Equal("player: Fine Wood x30 @0,0, Bronze x4 @1,0", Run("inventory").Split('\n')[1]);
        Run("config General Settings/Material Storage build cost = Free", "place DSM_MaterialBarrel as free");
        Run("config General Settings/Material Storage build cost = Current", "place DSM_MaterialBarrel as current", "place DSM_MaterialBarrel as tampered");
        // Free costs nothing, and each Current placement takes 10 Fine Wood and 2 Bronze: 30 minus
        // 20 leaves 10 Fine Wood, and all 4 Bronze are spent.
        Assert.Equal("player: Fine Wood x10 @0,0", Run("inventory").Split('\n')[1]);
        // Gold is not accepted as an option, so the setting still reads Current.
        Assert.Contains("Material Storage build cost = Current", Run("config General Settings/Material Storage build cost = Gold"));

        // Each piece is refunded what it cost, whatever the setting is now; a bad receipt refunds nothing.
        Assert.Contains("removed iron", Run("remove iron", "remove free"));
        // Iron's piece returns its 10 Fine Wood and 2 Iron, and the free piece returns nothing.
        Assert.Equal("player: Fine Wood x20 @0,0, Iron x2 @1,0", Run("inventory").Split('\n')[1]);
        ZDO receipt = Host.Piece("tampered").GetComponent<ZNetView>().GetZDO();
        // Replaces every Q with R in the saved receipt text, so the removal below must give
        // nothing back.
        receipt.Set(MaterialBuildCosts.ReceiptKey, receipt.GetString(MaterialBuildCosts.ReceiptKey, "").Replace('Q', 'R'));
        Assert.Contains("removed tampered", Run("remove tampered"));
        Assert.Equal("player: Fine Wood x20 @0,0, Iron x2 @1,0", Run("inventory").Split('\n')[1]);
        Run("remove current");
        // The untouched Current piece refunds its own 10 Fine Wood and 2 Bronze.
        Assert.Equal("player: Fine Wood x30 @0,0, Iron x2 @1,0, Bronze x2 @2,0", Run("inventory").Split('\n')[1]);
    }
}

public class BuildCostReceiptRuleTests
{
    private static readonly MaterialBuildCostRules.Resource[] Iron = MaterialBuildCostRules.Recipe("Iron");

    [Fact]
    public void ReceiptRoundTripsAndRefusesTampering()
    {
        string receipt = MaterialBuildCostRules.Encode(Iron);
        Assert.True(MaterialBuildCostRules.Decode(receipt, out var read, out string reason), reason);
        // Iron's recipe decodes to 10 Fine Wood and 2 Iron, each marked as recoverable.
        Assert.Equal(new[] { ("FineWood", 10, true), ("Iron", 2, true) }, Array.ConvertAll(read, r => (r.Prefab, r.Amount, r.Recover)));
        Assert.True(MaterialBuildCostRules.Decode(MaterialBuildCostRules.Encode(MaterialBuildCostRules.Recipe("Free")), out read, out _));
        Assert.Empty(read);

        byte[] wire = Convert.FromBase64String(receipt);
        // Flipping a single bit in the decoded bytes must fail the integrity check rather than
        // decode to other amounts.
        wire[14] ^= 1;
        Assert.False(MaterialBuildCostRules.Decode(Convert.ToBase64String(wire), out _, out reason));
        Assert.Equal("Construction recipe integrity check failed.", reason);
        // Truncated, empty and non-base64 text are refused as well. An unknown option and a
        // negative amount throw exceptions instead.
        Assert.False(MaterialBuildCostRules.Decode(receipt.Substring(0, receipt.Length - 4), out _, out _));
        Assert.False(MaterialBuildCostRules.Decode("", out _, out _));
        Assert.False(MaterialBuildCostRules.Decode("not base64!", out _, out _));
        Assert.Throws<ArgumentException>(() => MaterialBuildCostRules.Recipe("Gold"));
        Assert.Throws<System.IO.InvalidDataException>(() => MaterialBuildCostRules.Encode(new[] { new MaterialBuildCostRules.Resource { Prefab = "Iron", Amount = -1 } }));
    }
}
