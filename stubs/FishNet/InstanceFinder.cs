// Stand-in for FishNet's FishNet.InstanceFinder (FishNet runtime): the managers of the one NetworkManager.
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;

namespace FishNet
{
    public static class InstanceFinder
    {
        /// <summary>
        /// Searched on each read for the first non-null manager, uncached and without FishNet's
        /// warning when several exist.
        /// </summary>
        public static NetworkManager NetworkManager
        {
            get
            {
                var all = NetworkManager.Instances;
                for (int i = 0; i < all.Count; i++)
                    if (all[i] != null) return all[i];
                return null;
            }
        }
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static TimeManager TimeManager => NetworkManager?.TimeManager;
        public static TransportManager TransportManager => NetworkManager?.TransportManager;
        public static SceneManager SceneManager => NetworkManager?.SceneManager;
        public static bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;
        public static bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;
        public static bool IsHostStarted => NetworkManager != null && NetworkManager.IsHostStarted;
        public static bool IsServerOnlyStarted => NetworkManager != null && NetworkManager.IsServerOnlyStarted;
        public static bool IsClientOnlyStarted => NetworkManager != null && NetworkManager.IsClientOnlyStarted;
        public static bool IsOffline => NetworkManager == null || NetworkManager.IsOffline;
    }
}
