/*
 * Converts between CLR arrays and JSON arrays, mapping each element through the JSONMapper passed
 * in, so nested and custom element types use that mapper's mappings.
 */
using System;

namespace bralatra.json.mapping
{
    public class JSONArrayMapping : JSONMapping
    {
        Type elementType;
        public JSONArrayMapping(Type type) : base(type)
        {
            // GetElementType returns null for a type that is not an array, so this mapping needs
            // an array type such as int[].
            elementType = type.GetElementType();
        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            JSONArray jArr = (JSONArray)json;
            // The array is sized from the JSON array's Count; a JSON value that is not an array
            // fails the cast with InvalidCastException.
            Array arr = Array.CreateInstance(elementType, jArr.Count);
            for (int i=0;i<arr.Length;i++)
            {
                arr.SetValue(mapper.FromJson(jArr[i], elementType), i);
            }

            return arr;
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            Array arr = (Array)value;
            JSONArray jsonArray = new JSONArray();
            foreach(object item in arr)
            {
                jsonArray.Add(mapper.ToJson(item));
            }
            return jsonArray;
        }
    }
}
