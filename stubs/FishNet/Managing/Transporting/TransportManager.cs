// Stand-in for FishNet's FishNet.Managing.Transporting.TransportManager (FishNet runtime): holds the transport and its MTU settings.
using FishNet.Transporting;

namespace FishNet.Managing.Transporting
{
    public sealed class TransportManager
    {
        private int _mtuReserve = 5;

        internal TransportManager(NetworkManager manager, Transport transport)
        {
            NetworkManager = manager;
            Transport = transport;
        }

        public NetworkManager NetworkManager { get; }
        public Transport Transport { get; set; }

        public int GetMTUReserve() => _mtuReserve;
        public void SetMTUReserve(int value) => _mtuReserve = value;
    }
}
