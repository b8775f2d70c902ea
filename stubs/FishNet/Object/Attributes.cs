// Stand-in for FishNet's RPC and method attributes and DespawnType (FishNet.Object, FishNet runtime). In one process they are markers: the method body runs.
using System;

namespace FishNet.Object
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
        public bool RunLocally = false;
        public int DataLength = -1;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class TargetRpcAttribute : Attribute
    {
        public bool RunLocally = false;
        public bool ValidateTarget = true;
        public int DataLength = -1;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class ObserversRpcAttribute : Attribute
    {
        public bool BufferLast = false;
        public bool ExcludeOwner = false;
        public bool ExcludeServer = false;
        public bool RunLocally = false;
        public int DataLength = -1;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class ServerAttribute : Attribute
    {
        public FishNet.Managing.Logging.LoggingType Logging = FishNet.Managing.Logging.LoggingType.Warning;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class ClientAttribute : Attribute
    {
        public FishNet.Managing.Logging.LoggingType Logging = FishNet.Managing.Logging.LoggingType.Warning;
        public bool RequireOwnership = false;
    }

    public enum DespawnType : byte { Destroy = 0, Pool = 1 }
}
