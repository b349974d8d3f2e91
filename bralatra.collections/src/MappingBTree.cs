/*
 * Stores values in a BTree under keys computed from the values themselves by the KeyMapping
 * delegate, so adding, removing and testing membership take only a value. Next and Previous map a
 * value to its key, step to the neighbouring key in the tree and return that key's value, throwing
 * KeyNotFoundException when the key is absent or has no neighbour.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace bralatra.collections {

    public class MappingBTree<K, V> : IEnumerable<V>
    {
        public KeyMapping<K, V> KeyMapping { get; }

        BTree<K, V> tree;

        public MappingBTree(KeyMapping<K,V> keyMapping) { 
            this.KeyMapping= keyMapping;
            this.tree = new BTree<K,V>();
        }
        public MappingBTree(KeyMapping<K, V> keyMapping, Comparison<K> comparison) {
            this.KeyMapping = keyMapping;
            this.tree = new BTree<K, V>(comparison);
        }

        /// <summary>
        /// The setter stores the value under the given key as is, without applying KeyMapping.
        /// </summary>
        public V this[K key] { get=>tree[key]; set=>tree[key]=value; 
        }
        public void Clear() => tree.Clear();
        public int Count => tree.Count;

        public void Add(V v) => tree.Add(KeyMapping(v), v);
        public void TryAdd(V v) => tree.TryAdd(KeyMapping(v), v);

        public void Remove(V v) => tree.Remove(KeyMapping(v));
        public bool TryRemove(V v) => tree.TryRemove(KeyMapping(v));
        public bool TryGet(K key, out V v) => tree.TryGet(key, out v);
        public void RemoveKey(K key) => tree.Remove(key);        
        
        /// <summary>
        /// Membership is by derived key, so any value whose key compares equal counts as contained.
        /// </summary>
        public bool Contains(V v) => tree.ContainsKey(KeyMapping(v));
        public bool ContainsKey(K k) => tree.ContainsKey(k);

        public IEnumerable<K> Keys => tree.Keys;
        public IEnumerable<V> Values => tree.Values;

        public V Next(V value) => tree[tree.Next(KeyMapping(value))];
        public V Previous(V value) => tree[tree.Previous(KeyMapping(value))];

        public IEnumerator<V> GetEnumerator() => Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Values.GetEnumerator();
    }
}
