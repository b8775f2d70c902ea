// Stand-in for FishNet's FishNet.Object.Synchronizing.SyncVar<T> (FishNet runtime).
using FishNet.Object.Synchronizing.Internal;
using FishNet.Serializing.Helping;

namespace FishNet.Object.Synchronizing
{
    public class SyncVar<T> : SyncBase
    {
        public delegate void OnChanged(T prev, T next, bool asServer);
        public event OnChanged OnChange;

        private T _value, _initialValue;

        public SyncVar() : this(default(T), new SyncTypeSettings()) { }
        public SyncVar(T initialValue) : this(initialValue, new SyncTypeSettings()) { }
        public SyncVar(SyncTypeSettings settings) : this(default(T), settings) { }
        public SyncVar(T initialValue, SyncTypeSettings settings) : base(settings) => _value = _initialValue = initialValue;

        public T Value
        {
            get => _value;
            set
            {
                // Any caller may change the value here, whatever WritePermission says. FishNet
                // refuses a client's write to a ServerOnly SyncVar.
                T prev = _value;
                _value = value;
                if (!Comparers.EqualityCompare(prev, value)) Raise(asServer => OnChange?.Invoke(prev, value, asServer));
            }
        }

        internal override SyncBase CopyUnbound()
        {
            SyncVar<T> copy = (SyncVar<T>)base.CopyUnbound();
            copy.OnChange = null;
            copy._value = _initialValue;
            return copy;
        }
    }
}
