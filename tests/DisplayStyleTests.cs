/*
 * Choosing Crate in the editor becomes the Preferred display style for the next storage placed,
 * while turning Remember display style off places a plain Barrel.
 */
using Xunit;

public class DisplayStyleTests : Harness
{
    [Fact]
    public void NewStorageTakesTheLastChosenStyle()
    {
        Run("give FineWood 30", "give Bronze 6", "place DSM_MaterialBarrel as a", "frames 5", "key P a", "click Crate", "key Escape", "frames 5");
        Assert.Contains("Preferred display style = Crate", Run("config Appearance Editor/Preferred display style"));
        string crate = Run("place DSM_MaterialBarrel as b", "frames 5", "show b");
        Assert.Contains("container: Material Crate", crate);
        Assert.Contains("zdo DSM.Appearance.StorageStyle = Crate", crate);

        // Storage b is checked again to show that the setting change does not restyle storage
        // already placed.
        string plain = Run("config Appearance Editor/Remember display style = false", "place DSM_MaterialBarrel as c", "frames 5", "show c");
        Assert.Contains("container: Material Barrel", plain);
        Assert.Contains("zdo DSM.Appearance.StorageStyle = Barrel", plain);
        Assert.Contains("container: Material Crate", Run("show b"));
    }
}
