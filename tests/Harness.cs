using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts the plug-in in a fresh local world, in a fresh working directory (so a fresh
/// config file), the way the example host does.
/// </summary>
public abstract class Harness : IDisposable
{
    private readonly string directory;
    private readonly string previous;
    protected readonly StringWriter Output = new StringWriter();
    protected readonly ScriptHost Host;

    protected Harness()
    {
        previous = Directory.GetCurrentDirectory();
        directory = Path.Combine(Path.GetTempPath(), "dsm-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        Directory.SetCurrentDirectory(directory);
        // The game loads the plug-in once per process; here each test loads it again, after the
        // previous one removed its patches, so the once-only capacity hooks are let to install again.
        typeof(DynamicStorageMaterials.ForgeStorageCapacityPatches).GetField("installed", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
        Host = new ScriptHost(Output);
        Host.Start();
    }

    /// <summary>Runs script lines and returns what they printed.</summary>
    protected string Run(params string[] lines)
    {
        Output.GetStringBuilder().Clear();
        foreach (string line in lines) Host.Execute(line);
        return Output.ToString();
    }

    public void Dispose()
    {
        UnityEngine.EngineHost.Reset();
        Directory.SetCurrentDirectory(previous);
        try { Directory.Delete(directory, true); } catch (IOException) { }
    }
}
