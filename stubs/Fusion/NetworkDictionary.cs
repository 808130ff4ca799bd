// Stand-in for Photon Fusion's NetworkDictionary (Fusion): a networked dictionary of fixed
// capacity. Its storage belongs to the behaviour whose [Networked] property it is (the weaver
// gives the property that storage), and the runner compares and restores its contents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Fusion
{
    /// <summary>What the runner needs of a networked collection: its contents as a value.</summary>
    internal interface INetworkCollection
    {
        object Capture();
        void Restore(object state);
        bool StateEquals(object a, object b);
        void Assign(IList<KeyValuePair<object, object>> entries);
        Type KeyType { get; }
        Type ValueType { get; }
    }

    public struct NetworkDictionary<K, V> : IEnumerable<KeyValuePair<K, V>>, INetworkCollection
    {
        sealed class Store
        {
            public int capacity;
            public List<KeyValuePair<K, V>> entries = new List<KeyValuePair<K, V>>();
        }

        readonly Store store;

        internal NetworkDictionary(int capacity)
        {
            store = new Store { capacity = capacity };
        }

        List<KeyValuePair<K, V>> Entries =>
            store?.entries ?? throw new InvalidOperationException("This NetworkDictionary has no storage: it is not the [Networked] property of a woven NetworkBehaviour.");

        public int Count => Entries.Count;
        public int Capacity => store?.capacity ?? 0;

        int IndexOf(K key)
        {
            List<KeyValuePair<K, V>> entries = Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                if (EqualityComparer<K>.Default.Equals(entries[i].Key, key)) return i;
            }
            return -1;
        }

        /// <summary>Adds the entry; false when the key is there already. A full dictionary throws.</summary>
        public bool Add(K key, V value)
        {
            if (IndexOf(key) >= 0) return false;
            if (Count >= Capacity) throw new InvalidOperationException("NetworkDictionary is full (capacity " + Capacity + ")");
            Entries.Add(new KeyValuePair<K, V>(key, value));
            return true;
        }

        /// <summary>Sets the value of a key, adding it when missing.</summary>
        public V Set(K key, V value)
        {
            int i = IndexOf(key);
            if (i < 0) Add(key, value);
            else Entries[i] = new KeyValuePair<K, V>(key, value);
            return value;
        }

        public bool TryGet(K key, out V value)
        {
            int i = IndexOf(key);
            value = i >= 0 ? Entries[i].Value : default;
            return i >= 0;
        }

        public bool ContainsKey(K key) => IndexOf(key) >= 0;

        public void Clear() => Entries.Clear();

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator() => Entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => "{" + string.Join(", ", Entries.Select(e => e.Key + "=" + e.Value)) + "}";

        object INetworkCollection.Capture() => Entries.ToArray();

        void INetworkCollection.Restore(object state)
        {
            Entries.Clear();
            Entries.AddRange((KeyValuePair<K, V>[])state);
        }

        bool INetworkCollection.StateEquals(object a, object b) =>
            ((KeyValuePair<K, V>[])a).SequenceEqual((KeyValuePair<K, V>[])b);

        void INetworkCollection.Assign(IList<KeyValuePair<object, object>> entries)
        {
            if (entries.Count > Capacity) throw new ArgumentException("more entries than the capacity " + Capacity);
            Entries.Clear();
            foreach (KeyValuePair<object, object> e in entries) Entries.Add(new KeyValuePair<K, V>((K)e.Key, (V)e.Value));
        }

        Type INetworkCollection.KeyType => typeof(K);
        Type INetworkCollection.ValueType => typeof(V);
    }
}
