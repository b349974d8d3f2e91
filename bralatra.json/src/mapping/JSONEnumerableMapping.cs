/*
 * Maps any IEnumerable of T to a JSON array element by element and reads JSON back as a List of T,
 * mapping each element through the mapper passed in.
 */
using System;
using System.Collections.Generic;

namespace bralatra.json.mapping
{
    /// <summary>
    /// T is the element type; a JSON array is read back as a List&lt;T&gt;.
    /// </summary>
    public class JSONEnumerableMapping<T> : JSONMapping
    {
        Type elementType;

        public JSONEnumerableMapping() : base(typeof(T))
        {
            elementType = typeof(T);
        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            List<T> list = new List<T>();
            // Children works for objects as well as arrays, so an object's property values also
            // become list items; a leaf value throws NotSupportedException.
            foreach (JSONValue item in json.Children)
            {
                // Each mapped element is cast to T, so a mapping that returns another type throws
                // InvalidCastException.
                list.Add((T)mapper.FromJson(item, elementType));
            }
            return list;
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            IEnumerable<T> enumerable = (IEnumerable<T>)value;
            JSONArray jsonArray = new JSONArray();

            foreach(T item in enumerable)
            {
                jsonArray.Add(mapper.ToJson(item));
            }
            return jsonArray;
        }
    }
}
