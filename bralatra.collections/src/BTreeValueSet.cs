/*
 * Groups distinct values under each sorted key: an inner BTree orders the keys and a HashSet per
 * key holds its values. A key enters the tree with its first value and is removed from the tree
 * when its last value is removed. Add throws ArgumentException for a pair already present, while
 * TryAdd just returns false.
 */
using System;
using System.Linq;
using System.Collections.Generic;
namespace bralatra.collections {
    public class BTreeValueSet<K, V> {
        BTree<K, HashSet<V>> bTree;

        public bool Empty => bTree.Empty;

        public BTreeValueSet() { 
            bTree = new BTree<K, HashSet<V>>();
        }

        public BTreeValueSet(Comparison<K> comparison) {
            bTree = new BTree<K, HashSet<V>>(comparison);
        }

        public IEnumerable<V> this[K key] {
            get { 
                if (TryGet(key,out var set)) return set;
                throw new KeyNotFoundException();
            }
        }
        public void Add(K key, V value) { if (!TryAdd(key, value)) throw new ArgumentException("duplicate key"); }
        public void Remove(K key,V value) { if (!TryRemove(key,value)) throw new KeyNotFoundException(); }
        public void Remove(K key) { if (!TryRemove(key)) throw new KeyNotFoundException(); }
        
        /// <summary>
        /// A new key enters the tree before HashSet.Add, so a key exists from its first value on;
        /// the result is false only for a value already in that key's set.
        /// </summary>
        public bool TryAdd(K key, V value) {
            if (!bTree.TryGet(key,out HashSet<V> set)) {
                set = new HashSet<V>();
                bTree.Add(key, set);
            }
            return set.Add(value);
        }
        /// <summary>
        /// When the key is missing, values is set to null.
        /// </summary>
        public bool TryGet(K key, out IEnumerable<V> values) { 
            if (!bTree.TryGet(key,out var set)) {
                values = set;
                return false;
            }
            if (set.Count == 0) { 
                values = set; 
                return false; 
            }
            values = set;
            return true;
        }
        public bool TryRemove(K key) => bTree.TryRemove(key);
        /// <summary>
        /// Returns false for a missing key or for a value not in that key's set.
        /// </summary>
        public bool TryRemove(K key, V value) { 
            if(bTree.TryGet(key,out var set)) {
                var removed = set.Remove(value);
                if(set.Count==0) bTree.Remove(key);
                return removed;
            }
            return false; 
        }
        public bool ContainsKey(K key) {
            if(!bTree.TryGet(key,out var set)) return false;
            return set.Count > 0;
        }
        /// <summary>
        /// Linear scan through every set using object.Equals, not the sets' own lookup.
        /// </summary>
        public bool ContainsValue(V value) {
            foreach(var values in bTree.Values) {
                foreach(var v in values) {
                    if (object.Equals(v, value)) return true;
                }
            }
            return false;
        }

        public int Count(K key) { 
            if (!bTree.TryGet(key,out var set) || set.Count==0) return 0;
            return set.Count;
        }
        public void Clear() => bTree.Clear();
        public K First => bTree.First();

        public K Last => bTree.Last();
        public IEnumerable<K> Keys => bTree.Keys;

        /// <summary>
        /// Keys come in sorted order, and the values of each key in HashSet enumeration order.
        /// </summary>
        public IEnumerable<V> Values => bTree.Values.SelectMany(vl => vl);

        public IEnumerable<KeyValuePair<K,V>> GetKeyValuePairs()
        {
            foreach (var key in Keys)
            {
                var vl = bTree[key];
                foreach (var v in vl)
                {
                    yield return new KeyValuePair<K, V>(key, v);
                }
            }
        }
        public void AddRange(IEnumerable<KeyValuePair<K, V>> keyValuePairs) { foreach (var kvp in keyValuePairs) Add(kvp.Key, kvp.Value); }
    }
}
