/*
 * Checks what loading the plug-in does: the config file and its sections, the registered pieces
 * and Hammer entries, the Harmony patches, the editor component, the ObjectDB census CSV and the
 * piece icons.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using DynamicStorageMaterials;
using HarmonyLib;
using Xunit;

public class LoadTests : Harness
{
    // Runs before the harness loads the plug-in: the census is written once per process and the
    // catalogue is shared, so both are cleared for this load to have to do them again.
    private readonly bool fresh = Forget();

    /// <summary>
    /// Resets the census flag through reflection and empties the validated catalogue. It returns
    /// true only so it can serve as a field initializer.
    /// </summary>
    private static bool Forget()
    {
        typeof(MaterialsItemCensus).GetField("exported", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        MaterialTrialCatalog.Validated.Clear();
        return true;
    }

    [Fact]
    public void LoadingRegistersPiecesConfigPatchesAndCensus()
    {
        // Reads what the load itself printed, because no Run call has cleared the buffer yet.
        string loaded = Output.ToString();
        Assert.Contains("config com.gardetec.DynamicStorageMaterials.cfg written", loaded);
        Assert.Contains("pieces registered: DSM_MaterialBarrel, DSM_FlintPile, DSM_ObsidianPile, DSM_ResinPile, DSM_GreydwarfEyePile, DSM_SurtlingCorePile, DSM_CrystalPile, DSM_FreezeGlandPile, DSM_NeedlePile, DSM_SoftTissuePile, DSM_BlackCorePile, DSM_SulfurPile, DSM_IcePile, DSM_FrostcorePile\n", loaded);
        // "Show Material Build Pieces" is off for a new install: only Material Storage is listed.
        Assert.Contains("in the Hammer menu: DSM_MaterialBarrel (Material Storage)\n", loaded);
        string config = File.ReadAllText(Host.Plugin.Config.ConfigFilePath);
        foreach (string section in new[] { "[General Settings]", "[Performance]", "[Appearance Editor]", "[Quick storage build]", "[Advanced Debug]" })
            Assert.Contains(section, config);
        Assert.Contains("Maximum logs per pile: 100", Run("console dsm_log_limit"));

        // The patches are told apart by their Harmony owner ids, one for appearance and one for
        // restrictions.
        Assert.Contains(Harmony.GetPatchInfo(typeof(Piece).GetMethod("SetCreator")).Postfixes, p => p.owner == "com.gardetec.DynamicStorageMaterials.appearance");
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })).Prefixes, p => p.owner == "com.gardetec.DynamicStorageMaterials.restrictions");
        Assert.NotNull(Host.Plugin.GetComponent<MaterialsAppearanceEditor>());

        // Single fails unless exactly one census file was written.
        string census = Directory.GetFiles(BepInEx.Paths.ConfigPath, "DynamicStorageMaterials_ObjectDB_*.csv").Single();
        // Flint's row is marked SUPPORTED and lists both DSM_FlintPile and flint_pile.
        Assert.Contains("\"Flint\",\"Flint\",\"Material\",\"50\",\"YES\",\"1\",\"0\",\"\",\"DSM_FlintPile;flint_pile\",\"SUPPORTED\"", File.ReadAllText(census));

        Run("frames 2");
        // The icons are checked after two frames and are named after their own prefabs.
        Assert.Equal("DSM_MaterialBarrel", ZNetScene.instance.GetPrefab("DSM_MaterialBarrel").GetComponent<Piece>().m_icon.name);
        Assert.Equal("DSM_FlintPile", ZNetScene.instance.GetPrefab("DSM_FlintPile").GetComponent<Piece>().m_icon.name);
    }
}
