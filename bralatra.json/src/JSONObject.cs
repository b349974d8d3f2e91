/*
 * Holds JSON properties in a BTree keyed by property name and renders them as object text. The
 * parser adds each key/value pair through Add, and the conversions between CLR objects and JSON
 * (Add with an object, ToObject, From) all go through JSONMapper.DefaultMapper. Keys, Children and
 * ToString follow the tree's own key enumeration.
 */
using System.Collections.Generic;
using System.Text;
using bralatra.collections;
using bralatra.json.mapping;

namespace bralatra.json
{
    public class JSONObject : JSONValue
    {
        private BTree<string, JSONValue> values = new BTree<string, JSONValue>();

        public IEnumerable<string> Keys
        {
            get { return values.Keys; }
        }

        public override JSONValue this[string property]
        {
            get { return values[property]; }
            set { values[property] = value; }
        }

        public override IEnumerable<JSONValue> Children
        {
            get { return values.Values; }
        }

        public override bool HasChildren
        {
            get { return true; }
        }

        public int Count
        {
            get { return values.Count; }
        }

        public JSONObject() : base(JSONValueType.OBJECT)
        {
        }

        public JSONObject Add(string propertyName, JSONValue value)
        {
            values[propertyName] = value;
            return this;
        }

        /// <summary>
        /// Serializes value with the default mapper; when Serialize reports failure the property is
        /// left out and no error is raised.
        /// </summary>
        public JSONObject Add(string propertyName, object value)
        {
            JSONValue jsonValue;
            if (JSONMapper.DefaultMapper.Serialize(value, out jsonValue))
            {
                values[propertyName] = jsonValue;
            }

            return this;
        }

        public bool ContainsKey(string key)
        {
            return values.ContainsKey(key);
        }

        /// <summary>
        /// Throws NotSupportedException when the default mapper cannot deserialize this object to
        /// T.
        /// </summary>
        public T ToObject<T>()
        {
            object o; 
            if(JSONMapper.DefaultMapper.Deserialize(this,typeof(T), out o))
            {
                return (T)o;
            }
            throw new System.NotSupportedException();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append('{');

            // Walks the keys and looks each value up again in the tree; keys are escaped with
            // JSONString.Escape and quoted, values write their own text, and no keys gives {}.
            var enumerator = values.Keys.GetEnumerator();

            if (enumerator.MoveNext())
            {
                while (true)
                {
                    sb.Append('"');
                    sb.Append(JSONString.Escape(enumerator.Current));
                    sb.Append('"');
                    sb.Append(':');
                    sb.Append(values[enumerator.Current].ToString());

                    if (!enumerator.MoveNext())
                        break;
                    sb.Append(',');
                }
            }

            sb.Append('}');

            return sb.ToString();
        }

        /// <summary>
        /// The serialized value is cast to JSONObject, so a value the mapper turns into another
        /// JSON kind, such as a number, raises InvalidCastException; a failed serialization raises
        /// NotSupportedException.
        /// </summary>
        public static JSONObject From(object value)
        {
            JSONValue json;
            if (JSONMapper.DefaultMapper.Serialize(value,out json))
            {
                return (JSONObject)json;
            }

            throw new System.NotSupportedException();
        }
    }   
}
