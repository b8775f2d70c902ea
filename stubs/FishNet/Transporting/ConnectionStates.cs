// Stand-in for FishNet's FishNet.Transporting channel and connection-state types (FishNet runtime).
namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }
    public enum LocalConnectionState : byte { Stopped = 0, Starting = 1, Started = 2, Stopping = 3 }
    public enum RemoteConnectionState : byte { Stopped = 0, Started = 2 }

    public struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ServerConnectionStateArgs(LocalConnectionState connectionState, int transportIndex) { ConnectionState = connectionState; TransportIndex = transportIndex; }
    }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ClientConnectionStateArgs(LocalConnectionState connectionState, int transportIndex) { ConnectionState = connectionState; TransportIndex = transportIndex; }
    }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;
        public int TransportIndex;
        public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId, int transportIndex) { ConnectionState = connectionState; ConnectionId = connectionId; TransportIndex = transportIndex; }
    }
}
