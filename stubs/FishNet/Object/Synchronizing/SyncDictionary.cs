// Stand-in for FishNet's FishNet.Object.Synchronizing.SyncDictionary<TKey, TValue> and SyncDictionaryOperation (FishNet runtime).
using System.Collections;
using System.Collections.Generic;
using FishNet.Object.Synchronizing.Internal;

namespace FishNet.Object.Synchronizing
{
    /// <summary>
    /// Complete is never raised by this stub; FishNet raises it on clients once a batch of received
    /// changes has been applied.
    /// </summary>
    public enum SyncDictionaryOperation : byte { Add, Clear, Remove, Set, Complete }

    public class SyncDictionary<TKey, TValue> : SyncBase, IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        public delegate void SyncDictionaryChanged(SyncDictionaryOperation op, TKey key, TValue value, bool asServer);
        public event SyncDictionaryChanged OnChange;

        public Dictionary<TKey, TValue> Collection { get; private set; } = new Dictionary<TKey, TValue>();

        public SyncDictionary() : base(new SyncTypeSettings()) { }
        public SyncDictionary(SyncTypeSettings settings) : base(settings) { }

        /// <summary>
        /// Changes are made and reported wherever this is called, with no check that the server is
        /// started, unlike FishNet, which refuses the change and logs a warning once the behaviour
        /// is initialized.
        /// </summary>
        private void Changed(SyncDictionaryOperation op, TKey key, TValue value) => Raise(asServer => OnChange?.Invoke(op, key, value, asServer));

        public int Count => Collection.Count;
        public bool IsReadOnly => false;
        public ICollection<TKey> Keys => Collection.Keys;
        public ICollection<TValue> Values => Collection.Values;
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => Collection.Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Collection.Values;

        public TValue this[TKey key]
        {
            get => Collection[key];
            set
            {
                bool existed = Collection.ContainsKey(key);
                Collection[key] = value;
                Changed(existed ? SyncDictionaryOperation.Set : SyncDictionaryOperation.Add, key, value);
            }
        }

        public void Add(TKey key, TValue value)
        {
            Collection.Add(key, value);
            Changed(SyncDictionaryOperation.Add, key, value);
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Remove(TKey key)
        {
            if (!Collection.TryGetValue(key, out TValue value)) return false;
            Collection.Remove(key);
            Changed(SyncDictionaryOperation.Remove, key, value);
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);

        public void Clear()
        {
            Collection.Clear();
            Changed(SyncDictionaryOperation.Clear, default, default);
        }

        public bool ContainsKey(TKey key) => Collection.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => Collection.TryGetValue(key, out value);
        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)Collection).Contains(item);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)Collection).CopyTo(array, arrayIndex);
        public Dictionary<TKey, TValue>.Enumerator GetEnumerator() => Collection.GetEnumerator();
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => Collection.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Collection.GetEnumerator();

        internal override SyncBase CopyUnbound()
        {
            SyncDictionary<TKey, TValue> copy = (SyncDictionary<TKey, TValue>)base.CopyUnbound();
            copy.OnChange = null;
            copy.Collection = new Dictionary<TKey, TValue>();
            return copy;
        }
    }
}
