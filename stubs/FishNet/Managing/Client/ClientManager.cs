// Stand-in for FishNet's FishNet.Managing.Client.ClientManager (FishNet runtime): the local clients of the in-process host.
// Several clients can run in one process: the newest started is the acting client (Connection, ServerRpc caller, broadcast sender); SetActingClient chooses another.
// The first (the one started when no other ran) is this machine's own: OnClientConnectionState is raised for it only, as the others are other machines' clients.
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Client
{
    public sealed class ClientManager
    {
        private readonly List<NetworkConnection> _clients = new List<NetworkConnection>();
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        private NetworkConnection _acting, _own;
        private int _nextClientId;

        internal ClientManager(NetworkManager manager) => NetworkManager = manager;

        public NetworkManager NetworkManager { get; }
        public bool Started => _clients.Count > 0;
        public NetworkConnection Connection => _acting ?? NetworkManager.EmptyConnection;
        public IReadOnlyList<NetworkConnection> LocalConnections => _clients;

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;
        public event Action OnAuthenticated;

        // Makes the given local client the one whose calls (ServerRpc, Broadcast, Connection) the client side makes.
        public void SetActingClient(NetworkConnection connection)
        {
            if (connection != null && _clients.Contains(connection)) _acting = connection;
        }

        // Connects a new local client to the in-process server; refused (Starting then Stopped) when the server is not running.
        public bool StartConnection()
        {
            bool first = _clients.Count == 0;
            if (first) ServerManager.Raise(OnClientConnectionState, new ClientConnectionStateArgs(LocalConnectionState.Starting, 0));
            ServerManager server = NetworkManager.ServerManager;
            if (!server.Started)
            {
                if (first) ServerManager.Raise(OnClientConnectionState, new ClientConnectionStateArgs(LocalConnectionState.Stopped, 0));
                return true;
            }
            var conn = new NetworkConnection(NetworkManager, _nextClientId++);
            _clients.Add(conn);
            _acting = conn;
            if (first) _own = conn;
            server.ClientConnected(conn);
            if (first) ServerManager.Raise(OnClientConnectionState, new ClientConnectionStateArgs(LocalConnectionState.Started, 0));
            server.ClientAuthenticated(conn);
            _acting = conn;
            if (!conn.IsActive) return true;
            ServerManager.Raise(OnAuthenticated);
            if (first)
                foreach (NetworkObject nob in server.Objects.SpawnedSnapshot())
                    if (nob != null) nob.InitializeClient();
            return true;
        }

        // Stops the acting client.
        public bool StopConnection() => _acting != null && StopConnection(_acting);

        // Stops one local client: the server sees it leave (its objects despawned), then the last client leaving ends the client side of every
        // object, then, for this machine's own client, its Stopped (acting during its own events).
        public bool StopConnection(NetworkConnection connection)
        {
            if (connection == null || !_clients.Contains(connection)) return false;
            NetworkConnection previous = _acting;
            _acting = connection;
            bool own = connection == _own;
            if (own) ServerManager.Raise(OnClientConnectionState, new ClientConnectionStateArgs(LocalConnectionState.Stopping, 0));
            NetworkManager.ServerManager.ClientDisconnected(connection);
            _clients.Remove(connection);
            if (_clients.Count == 0)
                foreach (NetworkObject nob in NetworkManager.ServerManager.Objects.SpawnedSnapshot())
                    if (nob != null) nob.DeinitializeClient();
            if (own) ServerManager.Raise(OnClientConnectionState, new ClientConnectionStateArgs(LocalConnectionState.Stopped, 0));
            _acting = previous != connection && _clients.Contains(previous) ? previous : (_clients.Count > 0 ? _clients[_clients.Count - 1] : null);
            return true;
        }

        internal void StopAll()
        {
            while (_clients.Count > 0) StopConnection(_clients[_clients.Count - 1]);
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (handler == null) return;
            if (!_handlers.TryGetValue(typeof(T), out List<Delegate> list)) _handlers[typeof(T)] = list = new List<Delegate>();
            if (!list.Contains(handler)) list.Add(handler);
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (handler != null && _handlers.TryGetValue(typeof(T), out List<Delegate> list)) list.Remove(handler);
        }

        // Sends to the server's handlers as the acting client.
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (_acting == null || !_acting.IsActive) { Debug.LogWarning("Cannot send broadcast to server because client is not active."); return; }
            NetworkManager.ServerManager.Receive(_acting, message, channel);
        }

        // A message the server sent to one local client: its handlers run with that client acting.
        internal void Deliver<T>(NetworkConnection target, T message, Channel channel)
        {
            if (!_clients.Contains(target) || !_handlers.TryGetValue(typeof(T), out List<Delegate> list)) return;
            NetworkConnection previous = _acting;
            _acting = target;
            try
            {
                foreach (Delegate d in list.ToArray())
                {
                    try { ((Action<T, Channel>)d)(message, channel); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            finally { if (_clients.Contains(previous)) _acting = previous; }
        }
    }
}
