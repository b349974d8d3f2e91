/*
 * Writes an enum value as its name and reads it back with Enum.Parse.
 */
using System;

namespace bralatra.json.mapping
{
    public class JSONEnumMapping : JSONMapping
    {
        public JSONEnumMapping(Type targetType) : base(targetType)
        {
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            return new JSONString(value.ToString());
        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            // A number such as 2 gives the long 2, whose text "2" Enum.Parse accepts as the
            // underlying value; an unknown name throws ArgumentException.
            return Enum.Parse(TargetType, json.ToNative().ToString());
        }
    }
}
