// Stand-in for FishNet's FishNet.Object.NetworkBehaviour (FishNet runtime): network state, managers and spawn callbacks; the RPC plumbing is in NetworkBehaviour.Rpc.cs.
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using UnityEngine;

namespace FishNet.Object
{
    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        [System.NonSerialized] private NetworkObject _networkObjectCache;

        public NetworkObject NetworkObject
        {
            get
            {
                // Found on first read by walking up the hierarchy, then cached. FishNet instead
                // keeps this reference serialized on the behaviour rather than searching for it at
                // run time.
                if ((object)_networkObjectCache == null && gameObject != null) _networkObjectCache = NetworkObject.FindFor(transform);
                return _networkObjectCache;
            }
        }
        internal void SetNetworkObject(NetworkObject nob) => _networkObjectCache = nob;

        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : InstanceFinder.NetworkManager;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public ClientManager ClientManager => NetworkManager?.ClientManager;
        public TimeManager TimeManager => NetworkManager?.TimeManager;
        public FishNet.Managing.Scened.SceneManager SceneManager => NetworkManager?.SceneManager;

        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;
        public bool IsHostInitialized => IsServerInitialized && IsClientInitialized;
        public bool IsServerOnlyInitialized => IsServerInitialized && !IsClientInitialized;
        public bool IsClientOnlyInitialized => IsClientInitialized && !IsServerInitialized;
        public bool IsServer => IsServerInitialized;
        public bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;
        public bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;
        public bool IsHostStarted => NetworkManager != null && NetworkManager.IsHostStarted;
        public bool IsServerOnlyStarted => NetworkManager != null && NetworkManager.IsServerOnlyStarted;
        public bool IsClientOnlyStarted => NetworkManager != null && NetworkManager.IsClientOnlyStarted;
        public bool IsOffline => NetworkManager == null || NetworkManager.IsOffline;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;

        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : NetworkManager.EmptyConnection;
        public int OwnerId => Owner.ClientId;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public NetworkConnection LocalConnection => ClientManager?.Connection ?? NetworkManager.EmptyConnection;

        // Generated FishNet code overrides Awake (`public override void Awake() { base.Awake(); ... }`).
        public virtual void Awake() { }

        public virtual void OnStartNetwork() { }
        public virtual void OnStopNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnOwnershipServer(NetworkConnection prevOwner) { }
        public virtual void OnOwnershipClient(NetworkConnection prevOwner) { }
        public virtual void OnSpawnServer(NetworkConnection connection) { }
        public virtual void OnDespawnServer(NetworkConnection connection) { }

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, UnityEngine.SceneManagement.Scene scene = default) => ServerManager?.Spawn(go, ownerConnection, scene);
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null, UnityEngine.SceneManagement.Scene scene = default) => ServerManager?.Spawn(nob, ownerConnection, scene);
        public void Despawn(GameObject go, DespawnType? despawnType = null) => ServerManager?.Despawn(go, despawnType);
        public void Despawn(NetworkObject nob, DespawnType? despawnType = null) => ServerManager?.Despawn(nob, despawnType);
        public void Despawn(DespawnType? despawnType = null) { if (NetworkObject != null) NetworkObject.Despawn(despawnType); }
        public void GiveOwnership(NetworkConnection newOwner) { if (NetworkObject != null) NetworkObject.GiveOwnership(newOwner); }
        public void RemoveOwnership() { if (NetworkObject != null) NetworkObject.RemoveOwnership(); }

        // Inserted by CodeGen at the top of each [ServerRpc] whose last parameter is `NetworkConnection conn = null`:
        // the calling client is the owner when ownership is required, else the acting local client (or the owner when none).
        public static NetworkConnection ServerRpcCaller(NetworkBehaviour behaviour, bool requireOwnership)
        {
            if (behaviour == null) return null;
            if (requireOwnership) return behaviour.Owner;
            NetworkConnection acting = behaviour.ClientManager?.Connection;
            return acting != null && acting.IsValid ? acting : behaviour.Owner;
        }
    }
}
