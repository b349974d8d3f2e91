/*
 * Variant of WeakKeyDictionary that matches keys by reference identity and hashes them with
 * RuntimeHelpers.GetHashCode, so any Equals or GetHashCode override on the key type is ignored.
 */
using System.Runtime.CompilerServices;

namespace bralatra.collections
{
    public class WeakKeyReferenceDictionary<K, V> : WeakKeyDictionary<K, V> where K : class
    {
        public WeakKeyReferenceDictionary()
        {
        }

        public override bool KeyEquals(K key1, K key2)
        {
            return object.ReferenceEquals(key1, key2);
        }

        public override int GetKeyHashcode(K key)
        {
            return RuntimeHelpers.GetHashCode(key);
        }
    }
}
