/*
 * Implements IDictionary with keys held through weak references, so an entry stops counting once
 * the garbage collector reclaims its key. Entries are grouped in store by the key's hash code,
 * which is saved in each entry because a dead key can no longer supply it. Lookups hash the key,
 * scan that group with KeyEquals and drop any dead entries they meet. Keys and Values also purge
 * dead entries, while Count and enumeration only skip them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace bralatra.collections
{
    public class WeakKeyDictionary<K, V> : IDictionary<K,V> where K : class
    {
        /// <summary>
        /// Weak ref with key hash saved for when GC has finished with it
        /// </summary>
        class WeakKeyValuePair<TK, TV> where TK: class
        {
            /// <summary>
            /// Used with Remove and TryRemove to find the entry's group after the key is gone, and
            /// returned by GetHashCode so the hash stays stable.
            /// </summary>
            public readonly int keyHashCode;
            WeakReference<TK> reference;
            /// <summary>
            /// Null once the key has been collected, and callers treat null as a dead entry.
            /// </summary>
            public TK Key
            {
                get
                {
                    TK key;

                    if (!reference.TryGetTarget(out key)) return null;
                
                    return key;
                }
            }

            public bool IsStrong
            {
                get
                {
                    TK key;

                    return reference.TryGetTarget(out key);
                }
            }

            /// <summary>
            /// Held strongly, so a value that references its own key keeps that key reachable for
            /// as long as the dictionary is.
            /// </summary>
            public V Value { get; set; }

            public WeakKeyValuePair(int keyHashCode, TK key, V value)
            {
                reference = new WeakReference<TK>(key);
                this.keyHashCode = keyHashCode;
                this.Value = value;
            }

            public override int GetHashCode()
            {
                return keyHashCode;
            }

            /// <summary>
            /// Two entries match only when both keys are alive and equal by object.Equals, so an
            /// entry with a collected key equals nothing but itself.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj)) return true;

                TK key = this.Key;

                if (key == null) return false;

                if (obj is WeakKeyValuePair<TK, TV>)
                {
                    var other = obj as WeakKeyValuePair<TK, TV>;
                    return object.Equals(key, other.Key);
                }

                return false;
            }
        }

        /// <summary>
        /// Maps a key hash code to the entries sharing it; keys with the same hash sit under one
        /// code and are told apart by KeyEquals.
        /// </summary>
        BTreeValueList<int, WeakKeyValuePair<K, V>> store = new BTreeValueList<int, WeakKeyValuePair<K, V>>();

        public WeakKeyDictionary()
        {
        }

        /// <summary>
        /// Overridable together with GetKeyHashcode: keys that KeyEquals treats as equal must hash
        /// the same, or FindKeyValuePair searches the wrong group and misses them.
        /// </summary>
        public virtual bool KeyEquals(K key1, K key2)
        {
            return object.Equals(key1, key2);
        }

        /// <summary>
        /// A null key throws NullReferenceException here.
        /// </summary>
        public virtual int GetKeyHashcode(K key)
        {
            return key.GetHashCode();
        }


        /// <summary>
        /// Scans a copy of the group so dead entries can be removed mid-loop, and returns the first
        /// live match or null. E.g. with dead key A and live key B both under hash 42, looking up B
        /// removes A and then returns B's entry.
        /// </summary>
        WeakKeyValuePair<K, V> FindKeyValuePair(K key)
        {
            int keyHashCode = GetKeyHashcode(key);
            if (store.ContainsKey(keyHashCode))
            {
                var found = store[keyHashCode];

                foreach (WeakKeyValuePair<K, V> item in found.ToArray())
                {
                        K possKey = item.Key;

                        if (possKey == null){
                            store.Remove(keyHashCode, item);
                            continue;
                        }
                        
                        if (KeyEquals(key, possKey)) return item;
                }
            }
            return null;
        }

        public bool TryGetValue(K key, out V value)
        {
            WeakKeyValuePair<K, V> item = FindKeyValuePair(key);
            if (item != null)
            {
                value = item.Value;
                return true;
            }
            value = default(V);
            return false;
        }

        /// <summary>
        /// Returns the key instance held by the entry, which under value equality may be a
        /// different object from the argument.
        /// </summary>
        public K GetKeyInstance(K key)
        {
            return FindKeyValuePair(key).Key;
        }




        /// <summary>
        /// Used by Add, so a key that is already present throws ArgumentException.
        /// </summary>
        public void SetValue(K key, V value)
        {
            SetValue(key, value, false);
        }

        /// <summary>
        /// Returns false after inserting and true after replacing; a replaced entry keeps its
        /// original key instance and only its value changes.
        /// </summary>
        public bool SetValue(K key, V value, bool replace)
        {
            WeakKeyValuePair<K, V> found = FindKeyValuePair(key);

            if (found == null)
            {
                var keyHashCode = GetKeyHashcode(key);
                found = new WeakKeyValuePair<K, V>(keyHashCode, key, value);
                store.Add(keyHashCode, found);
                return false;
            }

            if (replace)
            {
                found.Value = value;
                return true;
            }
            throw new ArgumentException("Key already present");
        }

        #region Dictionary implementation
        /// <summary>
        /// Returns a snapshot list that holds strong references to the live keys, removing dead
        /// entries as it goes; iterating a copy lets it remove during the loop.
        /// </summary>
        public ICollection<K> Keys
        {
            get
            {
                List<K> keys = new List<K>();
                foreach (WeakKeyValuePair<K, V> item in store.Values.ToArray())
                {
                    if (item.IsStrong)
                    {
                        keys.Add(item.Key);
                    }
                    else
                    {
                        store.TryRemove(item.keyHashCode, item);
                    }
                }
                return keys;
            }
        }

        /// <summary>
        /// Purges dead entries the same way, and the returned list is a copy that does not follow
        /// later changes.
        /// </summary>
        public ICollection<V> Values
        {
            get
            {
                List<V> values = new List<V>();

                foreach (WeakKeyValuePair<K, V> item in store.Values.ToArray())
                {
                    if (item.IsStrong)
                        values.Add(item.Value);
                    else
                    {
                        store.Remove(item.keyHashCode, item);
                    }
                }

                return values;
            }
        }

        public V this[K key]
        {
            get
            {
                V value;

                if (!this.TryGetValue(key, out value))
                    throw new KeyNotFoundException();

                return value;
            }

            set
            {
                SetValue(key,value,true);
            }
        }

        /// <summary>
        /// Counts the entries whose key is still alive.
        /// </summary>
        public int Count => store.Values.Count(item => item.IsStrong);

        public bool IsReadOnly => false;

        public void Add(K key, V value) => SetValue(key, value);

        public void Add(KeyValuePair<K, V> item) => Add(item.Key, item.Value);

        public void Clear() => store.Clear();

        /// <summary>
        /// Values are compared with object.Equals, so for reference types without an override they
        /// must be the same instance.
        /// </summary>
        public bool Contains(KeyValuePair<K, V> item)
        {
            var found = FindKeyValuePair(item.Key);

            return found != null && found.IsStrong && object.Equals(item.Value, found.Value);
        }

        public bool ContainsKey(K key)
        {
            var found = FindKeyValuePair(key);
            return found != null && found.IsStrong;
        }
        

        /// <summary>
        /// Iterator won't copy instances that don't exist anymore when GC ran since added
        /// </summary>
        /// <param name="array">Array.</param>
        /// <param name="arrayIndex">Array index.</param>
        public void CopyTo(KeyValuePair<K, V>[] array, int arrayIndex)
        {
            // arrayIndex advances only for live entries, e.g. three entries with one dead key fill
            // two slots; nothing is purged here.
            foreach (var item in store.Values)
            {
                if (item.IsStrong)
                {
                    array[arrayIndex++] = new KeyValuePair<K, V>(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Walks store.Values lazily, skipping dead entries without removing them.
        /// </summary>
        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            foreach (var item in store.Values)
            {
                if (item.IsStrong)
                {
                    yield return new KeyValuePair<K, V>(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// The search purges dead entries in the same group even when this returns false.
        /// </summary>
        public bool Remove(K key)
        {
            var item = FindKeyValuePair(key);

            if(item!=null)
            {
                store.Remove(item.keyHashCode, item);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the entry only when its stored value equals the pair's value by object.Equals.
        /// </summary>
        public bool Remove(KeyValuePair<K, V> item)
        {
            var found = FindKeyValuePair(item.Key);

            if(found!=null && object.Equals(item.Value, found.Value))
            {
                store.Remove(found.keyHashCode, found);
                return true;
            }
            return false;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        #endregion
    }

}
