// Stand-in for FishNet's FishNet.Object.NetworkObject (FishNet runtime): object id, owner and the spawn lifecycle of its NetworkBehaviours, server and client in one process.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using UnityEngine;

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        [NonSerialized] private NetworkManager _networkManager;
        [NonSerialized] private NetworkConnection _owner;
        [NonSerialized] private NetworkBehaviour[] _behaviours;
        [NonSerialized] private int _objectId = -1;
        [NonSerialized] private bool _serverInitialized, _clientInitialized, _networkStarted, _sceneObject, _deinitializing;
        [NonSerialized] internal bool DespawnedSceneObject;   // a scene object the game despawned: not spawned again until the server restarts

        public int ObjectId => _objectId;
        public NetworkConnection Owner => _owner ?? NetworkManager.EmptyConnection;
        public int OwnerId => Owner.ClientId;
        public bool IsOwner => _clientInitialized && Owner.IsLocalClient;
        public bool IsServerInitialized => _serverInitialized;
        public bool IsClientInitialized => _clientInitialized;
        public bool IsHostInitialized => _serverInitialized && _clientInitialized;
        public bool IsSpawned => _serverInitialized || _clientInitialized;
        public bool IsSceneObject => _sceneObject;
        public bool IsDeinitializing => _deinitializing;
        public NetworkManager NetworkManager => (object)_networkManager != null ? _networkManager : InstanceFinder.NetworkManager;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public ClientManager ClientManager => NetworkManager?.ClientManager;
        public TimeManager TimeManager => NetworkManager?.TimeManager;
        public FishNet.Managing.Scened.SceneManager SceneManager => NetworkManager?.SceneManager;
        public NetworkConnection LocalConnection => ClientManager?.Connection ?? NetworkManager.EmptyConnection;
        public bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;
        public bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;

        public NetworkBehaviour[] NetworkBehaviours
        {
            get
            {
                if (_behaviours != null) return _behaviours;
                var list = new List<NetworkBehaviour>();
                foreach (NetworkBehaviour nb in GetComponentsInChildren<NetworkBehaviour>(true))
                    if ((object)FindFor(nb.transform) == this) { list.Add(nb); nb.SetNetworkObject(this); }
                return _behaviours = list.ToArray();
            }
        }

        public void Despawn(DespawnType? despawnType = null)
        {
            if (NetworkManager != null) NetworkManager.ServerManager.Despawn(this, despawnType);
        }

        public void GiveOwnership(NetworkConnection newOwner)
        {
            if (!_serverInitialized) { Debug.LogWarning("Cannot give ownership of " + name + ": it is not spawned on the server."); return; }
            NetworkConnection prev = Owner;
            if (newOwner != null && !newOwner.IsValid) newOwner = null;
            if (Equals(prev, newOwner ?? NetworkManager.EmptyConnection)) return;
            prev.RemoveObject(this);
            _owner = newOwner;
            newOwner?.AddObject(this);
            // Both ownership callbacks run here, in the same call, because server and client share
            // one process. In FishNet, a client's OnOwnershipClient runs only when the ownership
            // message reaches that client.
            ForEachBehaviour(nb => nb.OnOwnershipServer(prev));
            if (_clientInitialized) ForEachBehaviour(nb => nb.OnOwnershipClient(prev));
        }

        public void RemoveOwnership() => GiveOwnership(null);

        // The nearest NetworkObject at or above a transform: the one a NetworkBehaviour belongs to.
        internal static NetworkObject FindFor(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                NetworkObject nob = t.GetComponent<NetworkObject>();
                if (nob != null) return nob;
            }
            return null;
        }

        // This object and the network objects nested under it, this one first.
        internal List<NetworkObject> SelfAndNested()
        {
            var list = new List<NetworkObject>();
            foreach (NetworkObject nob in GetComponentsInChildren<NetworkObject>(true)) list.Add(nob);
            list.Remove(this);
            list.Insert(0, this);
            return list;
        }

        internal void InitializeServer(NetworkManager manager, int objectId, NetworkConnection owner, bool sceneObject)
        {
            _networkManager = manager;
            _objectId = objectId;
            _sceneObject = sceneObject;
            DespawnedSceneObject = false;
            _deinitializing = false;
            _behaviours = null;
            _owner = owner != null && owner.IsValid ? owner : null;
            _owner?.AddObject(this);
            _serverInitialized = true;
            manager.ServerManager.Objects.Add(this);
            // A behaviour on an inactive object has not run Awake: initialize its generated code now, as FishNet does.
            foreach (NetworkBehaviour nb in NetworkBehaviours)
                if ((object)nb != null && !nb.m_Awoken)
                {
                    try { nb.NetworkInitializeIfDisabled(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            StartNetwork();
            ForEachBehaviour(nb => nb.OnStartServer());
            ForEachBehaviour(nb => nb.OnOwnershipServer(NetworkManager.EmptyConnection));
            foreach (NetworkConnection conn in manager.ServerManager.ObserverConnections())
                ForEachBehaviour(nb => nb.OnSpawnServer(conn));
        }

        internal void ObserverAdded(NetworkConnection conn)
        {
            if (_serverInitialized) ForEachBehaviour(nb => nb.OnSpawnServer(conn));
        }

        internal void InitializeClient()
        {
            // An object gets its client side only if it is already spawned on the server. FishNet
            // also spawns objects on a client-only instance from the server's messages, which this
            // stub does not do.
            if (_clientInitialized || !_serverInitialized) return;
            _clientInitialized = true;
            StartNetwork();
            ForEachBehaviour(nb => nb.OnStartClient());
            ForEachBehaviour(nb => nb.OnOwnershipClient(NetworkManager.EmptyConnection));
        }

        internal void DeinitializeClient()
        {
            if (!_clientInitialized) return;
            ForEachBehaviour(nb => nb.OnStopClient());
            _clientInitialized = false;
            if (!_serverInitialized) StopNetwork();
        }

        // Server despawn: OnDespawnServer, OnStopServer, then the client side (OnStopClient), then OnStopNetwork.
        internal void Deinitialize()
        {
            if (!_serverInitialized && !_clientInitialized) return;
            _deinitializing = true;
            ServerManager server = NetworkManager?.ServerManager;
            if (_serverInitialized && server != null)
            {
                foreach (NetworkConnection conn in server.ObserverConnections())
                    ForEachBehaviour(nb => nb.OnDespawnServer(conn));
                ForEachBehaviour(nb => nb.OnStopServer());
            }
            if (_clientInitialized) ForEachBehaviour(nb => nb.OnStopClient());
            _serverInitialized = _clientInitialized = false;
            StopNetwork();
            server?.Objects.Remove(this);
            _owner?.RemoveObject(this);
            _owner = null;
            _objectId = -1;
            _deinitializing = false;
        }

        private void StartNetwork()
        {
            if (_networkStarted) return;
            _networkStarted = true;
            ForEachBehaviour(nb => nb.OnStartNetwork());
        }

        private void StopNetwork()
        {
            if (!_networkStarted) return;
            _networkStarted = false;
            ForEachBehaviour(nb => nb.OnStopNetwork());
        }

        // Each callback runs for every NetworkBehaviour; an exception is logged and the others still run, as in Unity.
        private void ForEachBehaviour(Action<NetworkBehaviour> callback)
        {
            foreach (NetworkBehaviour nb in NetworkBehaviours)
            {
                if ((object)nb == null) continue;   // destroyed behaviours still get their stop callbacks, as during Unity's OnDestroy
                try { callback(nb); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Destroyed while still spawned (Destroy without Despawn): deinitialize as FishNet does.
        private void OnDestroy()
        {
            if (IsSpawned) Deinitialize();
        }
    }
}
