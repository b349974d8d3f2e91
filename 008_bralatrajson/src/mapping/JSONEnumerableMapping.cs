using System;
using System.Collections.Generic;

namespace bralatra.json.mapping
{
    /// <summary>
    /// T is the enumerable type itself; its first generic argument is kept as elementType.
    /// </summary>
    public class JSONEnumerableMapping<T> : JSONMapping
    {
        Type elementType;

        public JSONEnumerableMapping() : base(typeof(T))
        {
            elementType = typeof(T).GetGenericArguments()[0];
        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            throw new NotSupportedException("IEnumerable<> can not be set from JSON");
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            IEnumerable<T> enumerable = (IEnumerable<T>)value;
            JSONArray jsonArray = new JSONArray();

            // Each item is boxed so the mapper chooses a mapping by its runtime type.
            foreach(T item in enumerable)
            {
                object o = item;
                jsonArray.Add(mapper.ToJson(o));
            }
            return jsonArray;
        }
    }
}
