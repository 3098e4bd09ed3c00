using Xunit;

public class AppearanceResetTests : Harness
{
    private const string Reset = "button Advanced Mod Options/Reset placed appearances|Reset Materials appearances";
    private const string Confirm = "button Advanced Mod Options/Reset placed appearances|Confirm reset for this world";

    private float PropScale() => Host.Piece("s").GetComponent<ZNetView>().GetZDO().GetFloat("DSM.Appearance.PropScale", 0f);

    [Fact]
    public void TwoClicksWithinTenSecondsResetLoadedAndLaterLoadedStorages()
    {
        Run("give FineWood 20", "give Bronze 4", "give Flint 50", "place DSM_MaterialBarrel as s", "store s Flint 50", "close",
            "key P s", "click Crate", "set Display scale = 2", "key Escape", "frames 30", "save");
        Assert.Equal(2f, PropScale());

        // Only the host or an admin may use it.
        Assert.Contains("drawn: [disabled] Reset Materials appearances", Run("client", "admin off", Reset));
        Run("host");
        // One click only arms it; a click after ten seconds arms it again instead of confirming.
        Assert.Contains("drawn: Reset Materials appearances", Run(Reset, "frames 30"));
        Assert.Equal(2f, PropScale());
        Assert.DoesNotContain("reset requested", Run("frames 620", Reset, "frames 30"));
        Assert.Equal(2f, PropScale());
        Assert.Contains("message: Materials appearance reset requested.", Run(Confirm, "frames 70"));
        // The loaded storage is back to its material's Crate default, keeping its style and contents.
        Assert.Equal(0.88f, PropScale(), 3);
        string shown = Run("show s");
        Assert.Contains("zdo DSM.Appearance.StorageStyle = Crate", shown);
        Assert.Contains("items: Flint x50 @0,0", shown);

        // A storage loaded later (here: the world saved before the reset) is reset once it loads.
        Run("reload", "frames 5");
        Assert.Equal(2f, PropScale());
        Run("frames 70");
        Assert.Equal(0.88f, PropScale(), 3);
    }
}
