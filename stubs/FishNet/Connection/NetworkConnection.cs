// Stand-in for FishNet's FishNet.Connection.NetworkConnection (FishNet runtime): a client of the in-process server; every client runs in this process.
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine.SceneManagement;

namespace FishNet.Connection
{
    public partial class NetworkConnection : IEquatable<NetworkConnection>
    {
        private bool _active;

        public NetworkConnection() { }
        internal NetworkConnection(NetworkManager networkManager, int clientId)
        {
            NetworkManager = networkManager;
            ClientId = clientId;
            _active = true;
        }

        public NetworkManager NetworkManager { get; private set; }
        public int ClientId { get; private set; } = -1;
        public bool IsValid => ClientId >= 0;
        public bool IsActive => IsValid && _active;
        /// <summary>
        /// Every valid connection counts as the local client here. In FishNet only the host's own
        /// client connection does.
        /// </summary>
        public bool IsLocalClient => IsValid;
        public bool IsHost => IsLocalClient && NetworkManager != null && NetworkManager.IsServerStarted;
        public bool IsAuthenticated { get; internal set; }
        public NetworkObject FirstObject { get; private set; }
        public HashSet<NetworkObject> Objects { get; } = new HashSet<NetworkObject>();
        public HashSet<Scene> Scenes { get; } = new HashSet<Scene>();
        public object CustomData;

        /// <summary>
        /// The address is fixed loopback text here, whereas FishNet asks the transport for the
        /// client's address.
        /// </summary>
        public string GetAddress() => IsValid ? "127.0.0.1" : string.Empty;

        // Server-side disconnect: the same as that client stopping its connection.
        public void Disconnect(bool immediately)
        {
            // immediately is ignored here. FishNet uses it to skip sending pending data first.
            if (IsActive) NetworkManager.ClientManager.StopConnection(this);
        }

        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (NetworkManager != null) NetworkManager.ServerManager.Broadcast(this, message, requireAuthenticated, channel);
        }

        internal void SetInactive() => _active = false;

        internal void AddObject(NetworkObject nob)
        {
            if (!IsValid || nob == null) return;
            Objects.Add(nob);
            if (FirstObject == null) FirstObject = nob;
        }

        internal void RemoveObject(NetworkObject nob)
        {
            if (!IsValid) return;
            Objects.Remove(nob);
            if ((object)FirstObject != nob) return;
            FirstObject = null;
            foreach (NetworkObject other in Objects) { FirstObject = other; break; }
        }

        public override string ToString() => $"Id [{ClientId}] Address [{GetAddress()}]";
        public bool Equals(NetworkConnection other) => other is not null && other.ClientId == ClientId && other.NetworkManager == NetworkManager;
        public override bool Equals(object obj) => obj is NetworkConnection c && Equals(c);
        public override int GetHashCode() => ClientId;
    }
}
