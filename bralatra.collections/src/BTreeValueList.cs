/*
 * Groups several values under each key, keeping the keys sorted in an inner BTree and the values
 * of each key in a List in insertion order. A key enters the tree with its first value and is
 * removed from the tree when its last value goes, so a key in the tree has at least one value.
 * Shift takes the oldest value of the smallest key and Pop the newest value of the largest key, so
 * the class can serve as a sorted multi-queue.
 */
using System;
using System.Linq;
using System.Collections.Generic;
namespace bralatra.collections {
    public class BTreeValueList<K, V> {
        BTree<K, List<V>> bTree;

        public bool Empty => bTree.Empty;

        public BTreeValueList() { 
            bTree = new BTree<K, List<V>>();
        }

        public BTreeValueList(Comparison<K> comparison) {
            bTree = new BTree<K, List<V>>(comparison);
        }

        public IEnumerable<V> this[K key] {
            get { 
                if (TryGet(key,out var list)) return list;
                throw new KeyNotFoundException();
            }
        }
        /// <summary>
        /// TryAdd always reports true, since a list accepts repeated values, so a repeated
        /// key-value pair is stored twice.
        /// </summary>
        public void Add(K key, V value) { if (!TryAdd(key, value)) throw new ArgumentException("duplicate key"); }
        public void Remove(K key,V value) { if (!TryRemove(key,value)) throw new KeyNotFoundException(); }
        public void Remove(K key) { if (!TryRemove(key)) throw new KeyNotFoundException(); }
        
        public bool TryAdd(K key, V value) {
            if (!bTree.TryGet(key,out List<V> list)) {
                list = new List<V>();
                bTree.Add(key, list);
            }
            list.Add(value);
            return true;
        }
        /// <summary>
        /// When the key is missing, values is set to null, the default left in the list variable.
        /// </summary>
        public bool TryGet(K key, out IEnumerable<V> values) { 
            if (!bTree.TryGet(key,out var list)) {
                values = list;
                return false;
            }
            if (list.Count == 0) { 
                values = list; 
                return false; 
            }
            values = list;
            return true;
        }
        public bool TryRemove(K key) => bTree.TryRemove(key);
        /// <summary>
        /// List.Remove drops only the first equal occurrence; the key itself is removed once its
        /// list is empty.
        /// </summary>
        public bool TryRemove(K key, V value) { 
            if(bTree.TryGet(key,out var list)) {
                var removed = list.Remove(value);
                if(list.Count==0) bTree.Remove(key);
                return removed;
            }
            return false; 
        }
        public bool ContainsKey(K key) {
            if(!bTree.TryGet(key,out var list)) return false;
            return list.Count > 0;
        }
        /// <summary>
        /// Linear scan over every key's list using object.Equals.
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
            if (!bTree.TryGet(key,out var list) || list.Count==0) return 0;
            return list.Count;
        }
        public void Clear() => bTree.Clear();

        /// <summary>
        /// An empty tree throws KeyNotFoundException through First. Example: key 1 holding a then b
        /// returns a and leaves b under key 1.
        /// </summary>
        public V Shift() { 
            var key = bTree.First();
            if(bTree.TryGet(key,out var list)) {
                var value = list[0];
                Remove(key,value);
                return value;
            }
            throw new Exception("Serious BUG");
        }
        /// <summary>
        /// Takes the last value of the largest key by index, so key 9 holding a then b returns b;
        /// the key is removed once its list is empty.
        /// </summary>
        public V Pop()
        {
            var key = bTree.Last();
            if (bTree.TryGet(key, out var list))
            {
                var value = list[list.Count-1];
                list.RemoveAt(list.Count-1);
                if (list.Count == 0) bTree.Remove(key);
                return value;
            }
            throw new Exception("Serious BUG");
        }
        public K First => bTree.First();

        public K Last => bTree.Last();
        public IEnumerable<K> Keys => bTree.Keys;

        /// <summary>
        /// Flattens the lists in key order, each list in insertion order.
        /// </summary>
        public IEnumerable<V> Values => bTree.Values.SelectMany(vl => vl);

        /// <summary>
        /// Looks up each key again through the indexer while walking the keys lazily.
        /// </summary>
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
