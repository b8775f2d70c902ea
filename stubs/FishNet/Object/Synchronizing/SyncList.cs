// Stand-in for FishNet's FishNet.Object.Synchronizing.SyncList<T> and SyncListOperation (FishNet runtime).
using System.Collections;
using System.Collections.Generic;
using FishNet.Object.Synchronizing.Internal;

namespace FishNet.Object.Synchronizing
{
    /// <summary>
    /// Complete is never raised here, unlike FishNet, which raises it on clients after applying
    /// received changes.
    /// </summary>
    public enum SyncListOperation : byte { Add, Insert, Set, RemoveAt, Clear, Complete }

    public class SyncList<T> : SyncBase, IList<T>, IReadOnlyList<T>
    {
        public delegate void SyncListChanged(SyncListOperation op, int index, T oldItem, T newItem, bool asServer);
        public event SyncListChanged OnChange;

        public List<T> Collection { get; private set; } = new List<T>();

        public SyncList() : base(new SyncTypeSettings()) { }
        public SyncList(SyncTypeSettings settings) : base(settings) { }

        /// <summary>
        /// No server-started check guards changes here, unlike FishNet once the behaviour is
        /// initialized.
        /// </summary>
        private void Changed(SyncListOperation op, int index, T oldItem, T newItem) => Raise(asServer => OnChange?.Invoke(op, index, oldItem, newItem, asServer));

        public int Count => Collection.Count;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => Collection[index];
            set
            {
                T old = Collection[index];
                Collection[index] = value;
                Changed(SyncListOperation.Set, index, old, value);
            }
        }

        public void Add(T item)
        {
            Collection.Add(item);
            Changed(SyncListOperation.Add, Collection.Count - 1, default, item);
        }

        public void Insert(int index, T item)
        {
            Collection.Insert(index, item);
            Changed(SyncListOperation.Insert, index, default, item);
        }

        public bool Remove(T item)
        {
            int index = Collection.IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            T old = Collection[index];
            Collection.RemoveAt(index);
            Changed(SyncListOperation.RemoveAt, index, old, default);
        }

        public void Clear()
        {
            Collection.Clear();
            Changed(SyncListOperation.Clear, -1, default, default);
        }

        public bool Contains(T item) => Collection.Contains(item);
        public int IndexOf(T item) => Collection.IndexOf(item);
        public void CopyTo(T[] array, int arrayIndex) => Collection.CopyTo(array, arrayIndex);
        public List<T>.Enumerator GetEnumerator() => Collection.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => Collection.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Collection.GetEnumerator();

        internal override SyncBase CopyUnbound()
        {
            SyncList<T> copy = (SyncList<T>)base.CopyUnbound();
            copy.OnChange = null;
            copy.Collection = new List<T>();
            return copy;
        }
    }
}
