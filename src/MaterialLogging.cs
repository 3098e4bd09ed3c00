namespace DynamicStorageMaterials;

/// <summary>Debug-log gate taken from the loaded plugin's setting.</summary>
internal static class MaterialLogging
{
    internal static bool DebugEnabled
    {
        get
        {
            DynamicStorageMaterialsPlugin? plugin=DynamicStorageMaterialsPlugin.Current;
            // False when no plugin instance is loaded.
            return plugin!=null&&plugin.DebugLoggingEnabled;
        }
    }
}
