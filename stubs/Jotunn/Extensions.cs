// Stand-in for Jotunn: the BindConfig extension on BepInEx's ConfigFile.
using BepInEx.Configuration;
using Jotunn.Configs;

namespace Jotunn.Extensions
{
    public static partial class ConfigFileExtensions
    {
        /// <summary>
        /// Binds an entry whose description carries ConfigurationManagerAttributes; a synced entry
        /// is marked IsAdminOnly.
        /// </summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description,
            bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null)
        {
            var attributes = new ConfigurationManagerAttributes { IsAdminOnly = synced, Order = order };
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, attributes));
        }
    }
}
