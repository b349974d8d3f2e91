/*
 * Turns the key-value tree into a key-only set by storing null as every value; TryAdd and
 * TryAddRange skip keys already present, while Add and AddRange throw on them.
 */
using System;
using System.Collections.Generic;
namespace bralatra.collections {
    public class BTree<K> : BTree<K, object> {
        public BTree():base() { }
        public BTree(Comparison<K> comparison):base(comparison) { }

        public void Add(K key) => Add(key, null);
        public void TryAdd(K key) => TryAdd(key, null);
        public void AddRange(IEnumerable<K> keys) { foreach (var key in keys) Add(key, null); }
        public void TryAddRange(IEnumerable<K> keys) { foreach (var key in keys) TryAdd(key, null); }
    }
}
