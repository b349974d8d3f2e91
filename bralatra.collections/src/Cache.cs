/*
 * Keeps a bounded key-value cache that evicts the entry whose key was ensured longest ago. values
 * holds the data, items lists the keys from oldest to newest Ensure, and itemTree maps each key to
 * its list item so the item can be moved or removed directly. Clear, TryGet, Forget and Ensure
 * lock the cache object, and the private Forget removes a key from all three structures together.
 */
using System;

namespace bralatra.collections {
    public class Cache<K,V>
    {
        LinkedList<K> items = new LinkedList<K>();

        BTree<K, V> values;
        BTree<K, LinkedListItem<K>> itemTree;

        public int Count => values.Count;

        int maxCacheSize = 4096;

        public Cache() {
            this.values = new BTree<K, V>();
            this.itemTree = new BTree<K, LinkedListItem<K>>();
        }

        public Cache(Comparison<K> compare) {
            this.values = new BTree<K, V>(compare);
            this.itemTree = new BTree<K, LinkedListItem<K>>(compare);
        }
    
        public int MaxCacheSize {
            get => maxCacheSize;
            set { 
                maxCacheSize = value;
                // Shrinking the limit evicts oldest entries until Count fits; Ensure evicts the
                // oldest entry once a new key goes over it.
                while(maxCacheSize<values.Count) { 
                    Forget();
                }
            }
        }

        public void Clear() {
            lock (this)
            {
                values.Clear();
                itemTree.Clear();
                items.Clear();
            }
        }

        /// <summary>
        /// Reading does not change a key's place in the eviction order; only Ensure does.
        /// </summary>
        public bool TryGet(K key, out V value) { lock (this) return values.TryGet(key, out value); }

        public void Forget()
        {
            lock (this)
            {
                // FirstItem is the oldest key, or null when the cache is empty, which the private
                // Forget ignores.
                Forget(items.FirstItem);
            }
        }

        public void Forget(K key)
        {
            lock (this)
            {
                if (itemTree.TryGet(key, out var item)) { 
                    Forget(item);
                }
            }
        }

        void Forget(LinkedListItem<K> item) { 
            if (item == null) return;
            values.Remove(item.Value);
            itemTree.Remove(item.Value);
            items.Remove(item);
        }
        /// <summary>
        /// A key already present keeps its old value and only moves to the newest end. Example with
        /// MaxCacheSize 2: ensuring a, b, c adds c and then evicts a, the oldest.
        /// </summary>
        public void Ensure(K key,V value) { 
            lock(this) {
                if (!itemTree.TryGet(key, out var item)) {
                    item = new LinkedListItem<K>(key);
                    values.Add(key, value);
                }
                Ensure(item);
                if (maxCacheSize < values.Count) Forget(items.FirstItem);
            }
        }

        void Ensure(LinkedListItem<K> item)
        {
            // IsLinked tells a new item from one already in the list, so only new items enter
            // itemTree.
            if (!item.IsLinked) itemTree.Add(item.Value, item);
            items.Add(item);
        }
    }
}
