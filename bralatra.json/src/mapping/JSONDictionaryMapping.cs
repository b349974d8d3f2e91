/*
 * Maps a Dictionary<K,V> to a JSONObject whose member names come from the keys, and back again,
 * passing each value through the mapper so nested values use their own mappings.
 */
using System.Collections.Generic;
using bralatra.type;

namespace bralatra.json.mapping
{
    public class JSONDictionaryMapping<K,V> : JSONMapping
    {
        public JSONDictionaryMapping() : base(typeof(Dictionary<K, V>))
        {
        }

        /// <summary>
        /// Keys are written with ToString, so a key type whose ToString is not unique will
        /// overwrite entries.
        /// </summary>
        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            JSONObject json = new JSONObject();

            foreach(KeyValuePair<K,V> kvp in (Dictionary<K, V>)value)
            {
                json[kvp.Key.ToString()] = mapper.ToJson(kvp.Value);
            }
            return json;
        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            Dictionary<K, V> dictionary = new Dictionary<K, V>();
            // Because of the cast, a JSON value that is not an object throws InvalidCastException.
            // Keys that convert to an equal K overwrite earlier entries through the indexer.
            foreach(string key in ((JSONObject)json).Keys)
            {
                dictionary[Cast.To<K>(key)] = mapper.FromJson<V>(json[key]);
            }
            return dictionary;
        }
    }

}
