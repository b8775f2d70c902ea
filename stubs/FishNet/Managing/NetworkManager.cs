// Stand-in for FishNet's FishNet.Managing.NetworkManager (FishNet runtime): owns the server, client, transport, time and scene managers of the in-process host; driven by the Unity stand-in's player loop.
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    public enum RemoteTimeoutType { Disabled = 0, Release = 1, Development = 2 }

    [DefaultExecutionOrder(short.MinValue)]
    public sealed class NetworkManager : MonoBehaviour
    {
        private static readonly List<NetworkManager> _instances = new List<NetworkManager>();
        public static IReadOnlyList<NetworkManager> Instances => _instances;
        public static readonly NetworkConnection EmptyConnection = new NetworkConnection();

        public ServerManager ServerManager { get; private set; }
        public ClientManager ClientManager { get; private set; }
        public TimeManager TimeManager { get; private set; }
        public TransportManager TransportManager { get; private set; }
        public SceneManager SceneManager { get; private set; }

        public bool Initialized => ServerManager != null;
        public bool IsServerStarted => ServerManager != null && ServerManager.Started;
        public bool IsClientStarted => ClientManager != null && ClientManager.Started;
        public bool IsHostStarted => IsServerStarted && IsClientStarted;
        public bool IsServerOnlyStarted => IsServerStarted && !IsClientStarted;
        public bool IsClientOnlyStarted => IsClientStarted && !IsServerStarted;
        public bool IsOffline => !IsServerStarted && !IsClientStarted;

        /// <summary>
        /// These always log here; FishNet's NetworkManager logs only what its configured logging
        /// level allows.
        /// </summary>
        public void Log(string message) => Debug.Log(message);
        public void LogWarning(string message) => Debug.LogWarning(message);
        public void LogError(string message) => Debug.LogError(message);

        // As FishNet's defaults: the NetworkManager is kept across scene loads, and a newer one (a reloaded scene's) destroys itself.
        private void Awake()
        {
            foreach (NetworkManager other in _instances)
                if (other != null && other != this) { Destroy(gameObject); return; }
            if (transform.parent == null) DontDestroyOnLoad(gameObject);
            Initialize();
        }

        // The managers, and the transport found on this object (a Tugboat is added when there is none).
        private void Initialize()
        {
            if (Initialized) return;
            if (!_instances.Contains(this)) _instances.Add(this);
            Transport transport = GetComponent<Transport>();
            if (transport == null) transport = gameObject.AddComponent<FishNet.Transporting.Tugboat.Tugboat>();
            TransportManager = new TransportManager(this, transport);
            TimeManager = new TimeManager(this);
            ServerManager = new ServerManager(this);
            ClientManager = new ClientManager(this);
            SceneManager = new SceneManager(this);
        }

        private void Update() => TimeManager?.AdvanceFrame(Time.unscaledDeltaTime);

        // Destroyed (the game quits or a test resets): stop the clients and the server, forget this instance.
        private void OnDestroy()
        {
            if (Initialized)
            {
                ClientManager.StopAll();
                ServerManager.StopConnection(true);
            }
            _instances.Remove(this);
        }

        private void OnApplicationQuit()
        {
            if (!Initialized) return;
            ClientManager.StopAll();
            ServerManager.StopConnection(true);
        }
    }
}
