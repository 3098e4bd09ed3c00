// Stand-in for Jotunn: SynchronizationManager, which tells whether the local player may change server-synced settings.
namespace Jotunn.Managers
{
    public partial class SynchronizationManager
    {
        private static SynchronizationManager instance;
        public static SynchronizationManager Instance => instance ??= new SynchronizationManager();

        /// <summary>True when the game's local ZNet is the host or the local player is an admin.</summary>
        public bool PlayerIsAdmin => ZNet.instance && ZNet.instance.LocalPlayerIsAdminOrHost();
    }
}
