/*
 * Maps byte arrays to Base64 strings and back.
 */
using System;

namespace bralatra.json.mapping
{
    public class JSONByteArrayMapping : JSONMapping
    {
        public JSONByteArrayMapping() : base(typeof(Byte[]))
        {
        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            // Only a JSON string is accepted; other kinds throw NotSupportedException, and text
            // that is not valid Base64 makes Convert.FromBase64String throw FormatException.
            if (json is JSONString jsonString)
            {
                return Convert.FromBase64String(jsonString.Value);
            }
            throw new NotSupportedException();
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            return new JSONString(Convert.ToBase64String((Byte[])value));
        }
    }
}
