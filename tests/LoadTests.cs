using System.IO;
using Xunit;

public class LoadTests : Harness
{
    [Fact]
    public void LoadingRegistersPiecesConfigAndCommand()
    {
        string loaded = Output.ToString();
        Assert.Contains("config com.gardetec.DynamicStorageMaterials.cfg written", loaded);
        Assert.Contains("DSM_MaterialBarrel, DSM_FlintPile", loaded);
        Assert.Contains("DSM_FrostcorePile", loaded);
        Assert.Contains("in the Hammer menu: DSM_MaterialBarrel (Material Storage)\n", loaded);
        Assert.Contains("[General Settings]", File.ReadAllText(Host.Plugin.Config.ConfigFilePath));
        Assert.Contains("Maximum logs per pile: 100", Run("console dsm_log_limit"));
    }
}
