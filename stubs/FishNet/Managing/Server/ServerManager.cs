// Stand-in for FishNet's FishNet.Managing.Server.ServerManager (FishNet runtime): the in-process server: clients, spawning, broadcasts.
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Logging;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Managing.Server
{
    public enum KickReason : short { Unset = 0, ExploitAttempt = 1, UnusualActivity = 2, MalformedData = 3, ExploitExcessiveData = 4, UnexpectedProblem = 5 }

    public sealed class ServerObjects : ManagedObjects
    {
        internal ServerObjects(NetworkManager manager) : base(manager) { }
    }

    public sealed class ServerManager
    {
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        private readonly Dictionary<Delegate, bool> _requireAuth = new Dictionary<Delegate, bool>();
        private int _nextObjectId;

        internal ServerManager(NetworkManager manager)
        {
            NetworkManager = manager;
            Objects = new ServerObjects(manager);
        }

        public NetworkManager NetworkManager { get; }
        public bool Started { get; private set; }
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public ServerObjects Objects { get; }

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        /// <summary>
        /// The body is empty here: no timeout is set and idle clients are never dropped, whereas
        /// FishNet disconnects remote clients idle past the duration.
        /// </summary>
        public void SetRemoteClientTimeout(RemoteTimeoutType timeoutType, ushort duration) { }

        // Starts the server and spawns the network objects already in the loaded scenes (OnStartNetwork/OnStartServer).
        public bool StartConnection()
        {
            // No transport starts, so the server exists only in this process, whereas FishNet's
            // StartConnection starts the server on the transport.
            if (Started) return false;
            Raise(OnServerConnectionState, new ServerConnectionStateArgs(LocalConnectionState.Starting, 0));
            Started = true;
            NetworkManager.TimeManager.ResetTick();
            SpawnSceneObjects(UnityEngine.Object.FindObjectsOfType<NetworkObject>(true), true);
            Raise(OnServerConnectionState, new ServerConnectionStateArgs(LocalConnectionState.Started, 0));
            return true;
        }

        // Stops the server: every client is disconnected, every spawned object despawned.
        public bool StopConnection(bool sendDisconnectMessage)
        {
            // sendDisconnectMessage is ignored here. FishNet uses it to tell clients about the
            // stop before closing.
            if (!Started) return false;
            Raise(OnServerConnectionState, new ServerConnectionStateArgs(LocalConnectionState.Stopping, 0));
            NetworkManager.ClientManager.StopAll();
            foreach (NetworkObject nob in Objects.SpawnedSnapshot())
            {
                if (nob == null || !nob.IsSpawned) continue;
                bool destroy = !nob.IsSceneObject;
                nob.Deinitialize();
                if (destroy && (object)NetworkObject.FindFor(nob.transform.parent) == null) UnityEngine.Object.Destroy(nob.gameObject);
            }
            Started = false;
            Raise(OnServerConnectionState, new ServerConnectionStateArgs(LocalConnectionState.Stopped, 0));
            return true;
        }

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, Scene scene = default)
        {
            if (go == null) { Debug.LogError("Cannot spawn a null GameObject."); return; }
            NetworkObject nob = go.GetComponent<NetworkObject>();
            if (nob == null) { Debug.LogError($"GameObject {go.name} cannot be spawned because it does not have a NetworkObject."); return; }
            Spawn(nob, ownerConnection, scene);
        }

        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null, Scene scene = default)
        {
            if (!Started) { Debug.LogWarning("Cannot spawn object because server is not active."); return; }
            if (nob == null) { Debug.LogError("Cannot spawn a null NetworkObject."); return; }
            if (nob.IsSpawned) { Debug.LogWarning($"{nob.name} is already spawned."); return; }
            if (!nob.gameObject.scene.IsValid()) { Debug.LogError($"{nob.name} is a prefab, not an instance: instantiate it before spawning."); return; }
            if (scene.IsValid() && nob.transform.parent == null) SceneManager.MoveGameObjectToScene(nob.gameObject, scene);
            SpawnTree(nob, ownerConnection, false);
        }

        public void Despawn(GameObject go, DespawnType? despawnType = null)
        {
            if (go == null) { Debug.LogWarning("Cannot despawn a null GameObject."); return; }
            NetworkObject nob = go.GetComponent<NetworkObject>();
            if (nob == null) { Debug.LogError($"GameObject {go.name} cannot be despawned because it does not have a NetworkObject."); return; }
            Despawn(nob, despawnType);
        }

        // Despawns the object and its nested network objects; instantiated objects are destroyed, scene objects and pooled ones disabled.
        public void Despawn(NetworkObject nob, DespawnType? despawnType = null)
        {
            if (nob == null) { Debug.LogWarning("Cannot despawn a null NetworkObject."); return; }
            if (!nob.IsSpawned || nob.IsDeinitializing) { Debug.LogWarning($"{nob.name} is not spawned."); return; }
            List<NetworkObject> tree = nob.SelfAndNested();
            bool sceneObject = nob.IsSceneObject;
            for (int i = tree.Count - 1; i >= 0; i--) { tree[i].DespawnedSceneObject = tree[i].IsSceneObject; tree[i].Deinitialize(); }
            // DespawnType.Pool only deactivates the object here and stores it nowhere, whereas
            // FishNet hands it to the network manager's object pool for reuse.
            if (!sceneObject && despawnType.GetValueOrDefault(DespawnType.Destroy) == DespawnType.Destroy) UnityEngine.Object.Destroy(nob.gameObject);
            else nob.gameObject.SetActive(false);
        }

        public void Kick(NetworkConnection conn, KickReason kickReason, LoggingType loggingType = LoggingType.Common, string log = "")
        {
            // kickReason is not used here. FishNet also raises its OnClientKick event with it, and
            // this stub declares no such event.
            if (!string.IsNullOrEmpty(log) && loggingType != LoggingType.Off) Debug.LogWarning(log);
            conn?.Disconnect(true);
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            if (handler == null) return;
            if (!_handlers.TryGetValue(typeof(T), out List<Delegate> list)) _handlers[typeof(T)] = list = new List<Delegate>();
            if (!list.Contains(handler)) list.Add(handler);
            _requireAuth[handler] = requireAuthentication;
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            if (handler != null && _handlers.TryGetValue(typeof(T), out List<Delegate> list)) list.Remove(handler);
        }

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started) { Debug.LogWarning("Cannot send broadcast to client because server is not active."); return; }
            if (connection == null || !connection.IsActive) return;
            if (requireAuthenticated && !connection.IsAuthenticated) return;
            NetworkManager.ClientManager.Deliver(connection, message, channel);
        }

        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started) { Debug.LogWarning("Cannot send broadcast to clients because server is not active."); return; }
            foreach (NetworkConnection conn in new List<NetworkConnection>(Clients.Values))
                Broadcast(conn, message, requireAuthenticated, channel);
        }

        public void Broadcast<T>(NetworkObject networkObject, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            // The message goes to every client, not only to the object's observers as in FishNet.
            if (networkObject == null || !networkObject.IsSpawned) return;
            Broadcast(message, requireAuthenticated, channel);
        }

        // A message a client sent: the handlers registered for its type run with the sender's connection.
        internal void Receive<T>(NetworkConnection sender, T message, Channel channel)
        {
            if (!_handlers.TryGetValue(typeof(T), out List<Delegate> list)) return;
            foreach (Delegate d in list.ToArray())
            {
                if (_requireAuth.TryGetValue(d, out bool auth) && auth && !sender.IsAuthenticated) continue;
                try { ((Action<NetworkConnection, T, Channel>)d)(sender, message, channel); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Authenticated active clients: they observe every spawned object.
        internal List<NetworkConnection> ObserverConnections()
        {
            // FishNet's observer conditions, such as scene and distance, play no part here: every
            // authenticated active client observes every spawned object.
            var list = new List<NetworkConnection>();
            foreach (NetworkConnection c in Clients.Values) if (c.IsActive && c.IsAuthenticated) list.Add(c);
            return list;
        }

        // A client connected (ClientManager.StartConnection): OnRemoteConnectionState Started, authentication, OnSpawnServer for each spawned object.
        internal void ClientConnected(NetworkConnection conn)
        {
            Clients[conn.ClientId] = conn;
            Raise(OnRemoteConnectionState, conn, new RemoteConnectionStateArgs(RemoteConnectionState.Started, conn.ClientId, 0));
        }

        internal void ClientAuthenticated(NetworkConnection conn)
        {
            conn.IsAuthenticated = true;
            foreach (NetworkObject nob in Objects.SpawnedSnapshot()) nob.ObserverAdded(conn);
        }

        // A client left: OnRemoteConnectionState Stopped, its owned objects despawned, it leaves its scenes.
        internal void ClientDisconnected(NetworkConnection conn)
        {
            if (!Clients.ContainsKey(conn.ClientId)) return;
            conn.SetInactive();
            Raise(OnRemoteConnectionState, conn, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, conn.ClientId, 0));
            Clients.Remove(conn.ClientId);
            foreach (NetworkObject nob in new List<NetworkObject>(conn.Objects))
                if (nob != null && nob.IsSpawned && !nob.IsDeinitializing) Despawn(nob);
            NetworkManager.SceneManager.RemoveConnection(conn);
        }

        // Scene objects: the unspawned network objects in loaded scenes (prefab assets are in none); parents first.
        internal void SpawnSceneObjects(IEnumerable<NetworkObject> candidates, bool includeDespawned)
        {
            var list = new List<NetworkObject>();
            foreach (NetworkObject nob in candidates)
                if (nob != null && !nob.IsSpawned && nob.gameObject.scene.IsValid() && (includeDespawned || !nob.DespawnedSceneObject)) list.Add(nob);
            list.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            foreach (NetworkObject nob in list)
                if (!nob.IsSpawned) nob.InitializeServer(NetworkManager, _nextObjectId++, null, true);
            if (NetworkManager.ClientManager.Started)
                foreach (NetworkObject nob in list) nob.InitializeClient();
        }

        private void SpawnTree(NetworkObject root, NetworkConnection owner, bool sceneObject)
        {
            List<NetworkObject> tree = root.SelfAndNested();
            foreach (NetworkObject nob in tree)
                if (!nob.IsSpawned) nob.InitializeServer(NetworkManager, _nextObjectId++, owner, sceneObject);
            if (NetworkManager.ClientManager.Started)
                foreach (NetworkObject nob in tree) nob.InitializeClient();
        }

        private static int Depth(Transform t) { int d = 0; for (; t.parent != null; t = t.parent) d++; return d; }

        internal static void Raise(Action evt)
        {
            if (evt == null) return;
            foreach (Delegate d in evt.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void Raise<A>(Action<A> evt, A args)
        {
            if (evt == null) return;
            foreach (Delegate d in evt.GetInvocationList())
            {
                try { ((Action<A>)d)(args); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void Raise<A, B>(Action<A, B> evt, A a, B b)
        {
            if (evt == null) return;
            foreach (Delegate d in evt.GetInvocationList())
            {
                try { ((Action<A, B>)d)(a, b); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
