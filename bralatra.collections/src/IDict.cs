/*
 * Declares an object-typed dictionary contract and a generic one that inherits it, hiding its
 * indexer, Keys and Values with typed versions, plus a delegate that derives a key from a value.
 */
using System.Collections;
using System.Collections.Generic;

namespace bralatra.collections
{
	public interface IDict
	{
		object this [object key]{ get; set; }
		void Add (object key, object value);
		void Remove (object key);

		bool ContainsKey (object key);

		IEnumerable Keys { get; }
		IEnumerable Values { get; }

	}

	public interface IDict<K,V> : IDict
	{
		new V this [K key]{ get; set; }

		void Add (K key,V value);
		void Remove (K key);

		bool ContainsKey (K key);

		new IEnumerable<K> Keys { get; }
		new IEnumerable<V> Values { get; }
	}

	public delegate K KeyMapping<K, V> (V value);
}
