// Stand-in for FishNet's FishNet.Managing.Object.ManagedObjects (FishNet runtime): the spawned objects by object id.
using System.Collections.Generic;
using FishNet.Object;

namespace FishNet.Managing.Object
{
    public abstract class ManagedObjects
    {
        private readonly Dictionary<int, NetworkObject> _spawned = new Dictionary<int, NetworkObject>();

        protected ManagedObjects(NetworkManager manager) => NetworkManager = manager;

        public NetworkManager NetworkManager { get; }
        public IReadOnlyDictionary<int, NetworkObject> Spawned => _spawned;

        internal void Add(NetworkObject nob) => _spawned[nob.ObjectId] = nob;
        internal void Remove(NetworkObject nob)
        {
            if (_spawned.TryGetValue(nob.ObjectId, out NetworkObject found) && (object)found == nob) _spawned.Remove(nob.ObjectId);
        }
        internal List<NetworkObject> SpawnedSnapshot()
        {
            var list = new List<NetworkObject>(_spawned.Values);
            list.Sort((a, b) => a.ObjectId.CompareTo(b.ObjectId));
            return list;
        }
    }
}
