// Stand-in for FishNet's FishNet.Object.Synchronizing.Internal.SyncBase (FishNet runtime): what SyncVar/SyncList/SyncDictionary share.
using System;
using FishNet.Object.Synchronizing;

namespace FishNet.Object.Synchronizing.Internal
{
    public abstract class SyncBase
    {
        public SyncTypeSettings Settings;
        // Set when the owning NetworkBehaviour initializes (NetworkBehaviour.NetworkInitialize___Early); before that,
        // changes set the values without callbacks, as FishNet does for values set before the object is initialized.
        public NetworkBehaviour NetworkBehaviour { get; private set; }

        protected SyncBase(SyncTypeSettings settings) => Settings = settings;

        internal void InitializeInstance(NetworkBehaviour behaviour) => NetworkBehaviour = behaviour;

        public virtual void InitializeLate() { }

        // A copy with the same settings, its initial contents, no subscribers and no owner (for a clone that still shares its original's instance).
        internal virtual SyncBase CopyUnbound()
        {
            SyncBase copy = (SyncBase)MemberwiseClone();
            copy.NetworkBehaviour = null;
            return copy;
        }

        // Host mode in one process: the server's callback (asServer true) when the server runs, then the client's
        // (asServer false) when a client runs and may read the value.
        protected void Raise(Action<bool> invoke)
        {
            NetworkBehaviour nb = NetworkBehaviour;
            if (nb == null) return;
            if (nb.IsServerStarted) invoke(true);
            if (nb.IsClientStarted && ClientMayRead(nb)) invoke(false);
        }

        private bool ClientMayRead(NetworkBehaviour nb)
        {
            switch (Settings.ReadPermission)
            {
                case ReadPermission.OwnerOnly: return nb.IsOwner;
                case ReadPermission.ExcludeOwner: return !nb.IsOwner;
                default: return true;
            }
        }
    }
}
