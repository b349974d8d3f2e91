/*
 * Implements IDictionary with values held through weak references, so a value can be reclaimed by
 * the garbage collector while its key is still held strongly in an ordinary Dictionary.
 * TryGetValue, the indexer and Values remove entries whose value has died. Until that happens,
 * Keys, Count, ContainsKey and Add still see those entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace bralatra.collections
{
    public class WeakValueDictionary<K, V> : IDictionary<K,V> where V: class
    {
        /// <summary>
        /// Each key maps to a weak reference made by SetValue, and a dead reference stays in place
        /// until a read finds it.
        /// </summary>
        Dictionary<K, WeakReference<V>> keyValues = new Dictionary<K, WeakReference<V>>();

        public WeakValueDictionary()
        {
        }

        public V this[K key] { 
            get
            {
                V value;

                if (!TryGetValue(key, out value))
                    throw new KeyNotFoundException();
                
                return value;
            }
            set
            {
                // Overwrites any existing entry, unlike Add.
                SetValue(key, value);
            }
        }

        /// <summary>
        /// A live view over the inner dictionary that includes keys whose value has been collected.
        /// </summary>
        public ICollection<K> Keys => keyValues.Keys;

        public ICollection<V> Values
        {
            get
            {
                var values = new List<V>();
                // Iterates a copy of the keys because removing from a Dictionary while enumerating
                // its keys throws InvalidOperationException.
                foreach (K key in Keys.ToArray())
                {
                    V value;

                    if (keyValues[key].TryGetTarget(out value))
                    {
                        values.Add(value);
                    }
                    else
                        keyValues.Remove(key);
                }
                return values;
            }
        }

        /// <summary>
        /// Dead entries are counted until something removes them.
        /// </summary>
        public int Count => keyValues.Count;

        public bool IsReadOnly => false;

        public void Add(KeyValuePair<K, V> item) => Add(item.Key, item.Value);

        public void Add(K key, V value)
        {
            // Only the key is checked, so this throws even when the existing value has already
            // been collected.
            if (keyValues.ContainsKey(key))
                throw new ArgumentException();
            
            SetValue(key, value);
        }

        public void Clear()=>keyValues.Clear();
        

        public bool Contains(KeyValuePair<K, V> item)
        {
            V value;
            return TryGetValue(item.Key, out value) && Object.Equals(item.Value, value);
        }

        /// <summary>
        /// Also true for a key whose value has died, so a following indexer read can still throw
        /// KeyNotFoundException.
        /// </summary>
        public bool ContainsKey(K key) => keyValues.ContainsKey(key);
        
        /// <summary>
        /// Iterator won't copy instances that don't exist anymore when GC ran since added
        /// </summary>
        /// <param name="array">Array.</param>
        /// <param name="arrayIndex">Array index.</param>
        public void CopyTo(KeyValuePair<K, V>[] array, int arrayIndex)
        {
            // arrayIndex moves only for live values, and nothing is removed.
            foreach (var item in keyValues)
            {
                V value;

                if (item.Value.TryGetTarget(out value))
                {
                    array[arrayIndex++] = new KeyValuePair<K, V>(item.Key, value);
                }
            }
        }

        /// <summary>
        /// Iterator
        /// </summary>
        /// <returns>The enumerator.</returns>
        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            foreach (var item in keyValues)
            {
                V value;

                if (item.Value.TryGetTarget(out value))
                {
                    yield return new KeyValuePair<K, V>(item.Key, value);
                }
            }
        }

        public bool Remove(K key) => keyValues.Remove(key);
        

        public bool Remove(KeyValuePair<K, V> item) => Remove(item.Key);
        

        /// <summary>
        /// A dead reference makes this remove the entry before returning false, so later Count and
        /// ContainsKey calls no longer see it.
        /// </summary>
        public bool TryGetValue(K key, out V value)
        {
            WeakReference<V> weakReference;

            if (keyValues.TryGetValue(key, out weakReference))
            {
                if (weakReference.TryGetTarget(out value))
                {
                    return true;
                }

                keyValues.Remove(key);
            }
            value = default(V);

            return false;
        }


        /// <summary>
        /// A null value gives a reference with no target, which TryGetValue then reports as absent
        /// and removes.
        /// </summary>
        public bool SetValue(K key, V value)
        {
            keyValues[key] = new WeakReference<V>(value);
            return true;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        
    }
}
