// Stand-in for FishNet's FishNet.Transporting.Transport base and the Tugboat transport (FishNet runtime): they keep their settings, no sockets.
using UnityEngine;

namespace FishNet.Transporting
{
    /// <summary>
    /// FishNet's Transport declares abstract members such as StartConnection, SendToServer and
    /// IterateIncoming for each transport to implement; this one declares none, so Tugboat and
    /// Bayou subclass it with empty bodies.
    /// </summary>
    public abstract class Transport : MonoBehaviour
    {
        [SerializeField] private string _clientAddress = "localhost";
        [SerializeField] private string _serverBindAddress = "";
        [SerializeField] private ushort _port = 7770;
        [SerializeField] private int _maximumClients = 4095;
        [SerializeField] private float _timeout = 15f;

        public virtual string GetClientAddress() => _clientAddress;
        public virtual void SetClientAddress(string address) => _clientAddress = address;
        public virtual string GetServerBindAddress() => _serverBindAddress;
        public virtual void SetServerBindAddress(string address) => _serverBindAddress = address;
        public virtual ushort GetPort() => _port;
        public virtual void SetPort(ushort port) => _port = port;
        public virtual int GetMaximumClients() => _maximumClients;
        public virtual void SetMaximumClients(int value) => _maximumClients = value;
        public virtual float GetTimeout(bool asServer) => _timeout;
        public virtual void SetTimeout(float value, bool asServer) => _timeout = value;
    }
}

namespace FishNet.Transporting.Tugboat
{
    public class Tugboat : Transport { }
}
