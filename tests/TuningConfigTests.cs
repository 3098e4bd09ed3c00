using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using DynamicStorageMaterials;
using UnityEngine;
using Xunit;

public class TuningConfigTests : Harness
{
    [Fact]
    public void GroupSectionsAreMigratedAndUsedAsDefaultsAndUnderLiveTuning()
    {
        // A config saved by an older version kept a pile's tuning under the group id; the game starts again with it.
        string path = Host.Plugin.Config.ConfigFilePath;
        File.WriteAllText(path, "[Pile tuning - WolfClaw]\nLayout Scale = 1.7\nModel Scale = 1.3\n");
        var host = new ScriptHost(Output);
        host.Start();
        string Go(params string[] lines)
        {
            Output.GetStringBuilder().Clear();
            foreach (string line in lines) host.Execute(line);
            return Output.ToString();
        }
        Assert.Contains("Pile tuning - Fenris Claw/Layout Scale = 1.7", Go("config Pile tuning - Fenris Claw/Layout Scale"));
        Assert.Contains("Pile tuning - Fenris Claw/Model Scale = 1.3", Go("config Pile tuning - Fenris Claw/Model Scale"));
        Assert.DoesNotContain("[Pile tuning - WolfClaw]", File.ReadAllText(path));

        // New storage takes the group's pile and barrel tuning as its defaults.
        Go("config Advanced Debug/Apply config to legacy pile with R = true", "config Barrel tuning - Fenris Claw/Pile scale = 1.5",
            "give FineWood 10", "give Bronze 2", "give WolfClaw 20", "place DSM_MaterialBarrel as s", "store s WolfClaw", "close", "frames 30");
        Assert.Contains("PILE APPEARANCE | Barrel | Grausten | Stored item\nLayout 1.70 / 0.21 | Model 1.30", Go("hover s"));
        Assert.Equal(1.5f, host.Piece("s").GetComponent<MaterialBarrelAppearance>().Read().PileScale);

        // Once saved, the storage keeps its appearance; live tuning shows the current config instead.
        Go("key P s", "click Pile", "key Escape", "config Pile tuning - Fenris Claw/Layout Scale = 1.1", "frames 30");
        Assert.Contains("Layout 1.70 / 0.21", Go("hover s"));
        Assert.Contains("Layout 1.10 / 0.21", Go("config Advanced Debug/Force configuration pile appearance = true", "frames 30", "hover s"));

        // Boss mini-pile rows move their group inside a Boss Rewards pile (the remembered style).
        Go("give FineWood 10", "give Bronze 2", "give HardAntler 1", "place DSM_MaterialBarrel as b", "store b HardAntler", "close", "frames 30");
        float before = DisplayCentreX(host.Piece("b"));
        Go("config Boss mini-pile tuning - Hard Antler/Position X = 1", "frames 30");
        Assert.True(DisplayCentreX(host.Piece("b")) > before + 0.3f);
    }

    /// <summary>Mean world x of the visible display models.</summary>
    private static float DisplayCentreX(GameObject piece) =>
        piece.transform.Find("DSM_MaterialDisplay").GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled).Average(r => r.bounds.center.x);
}

public class ConfigMigrationRuleTests : IDisposable
{
    private readonly string path = Path.Combine(Path.GetTempPath(), "dsm-migration-" + Guid.NewGuid().ToString("N") + ".cfg");

    public void Dispose() => File.Delete(path);

    private ConfigEntry<float> Migrate(ConfigFile config, out bool migrated)
    {
        var migration = new MaterialConfigMigration(config);
        ConfigEntry<float> entry = migration.Bind("Pile tuning - Root", "Layout Scale", "Pile tuning - Roots", "Layout Scale", 1f, new ConfigDescription("scale"));
        migrated = migration.Migrated;
        config.Save();
        return entry;
    }

    [Fact]
    public void OldKeyValueMovesToTheNewEntryOnce()
    {
        File.WriteAllText(path, "[Pile tuning - Root]\nLayout Scale = 2.5\n");
        var config = new ConfigFile(path, false);
        Assert.Equal(2.5f, Migrate(config, out bool migrated).Value);
        Assert.True(migrated);
        Assert.False(config.ContainsKey(new ConfigDefinition("Pile tuning - Root", "Layout Scale")));
        Assert.DoesNotContain("[Pile tuning - Root]", File.ReadAllText(path));

        // Loaded again, the moved value stays the entry's own and nothing migrates a second time.
        var again = new ConfigFile(path, false);
        ConfigEntry<float> entry = Migrate(again, out migrated);
        Assert.Equal(2.5f, entry.Value);
        Assert.False(migrated);

        // A value already saved under the new key is never shadowed by a leftover old one, which is still removed.
        File.WriteAllText(path, "[Pile tuning - Root]\nLayout Scale = 2.5\n\n[Pile tuning - Roots]\nLayout Scale = 0.75\n");
        Assert.Equal(0.75f, Migrate(new ConfigFile(path, false), out migrated).Value);
        Assert.True(migrated);
        Assert.DoesNotContain("[Pile tuning - Root]", File.ReadAllText(path));
    }
}
