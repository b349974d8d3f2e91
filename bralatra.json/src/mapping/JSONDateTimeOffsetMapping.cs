/*
 * Stores a DateTimeOffset as whole Unix-epoch seconds; the offset and sub-second part are not
 * written, and reading back gives an offset of zero.
 */
using System;

namespace bralatra.json.mapping
{
    public class JSONDateTimeOffsetMapping : JSONMapping
    {
        public JSONDateTimeOffsetMapping() : base(typeof(DateTimeOffset))
        {
        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            // The cast truncates toward zero, so 1700.9 becomes 1700 seconds.
            return DateTimeOffset.FromUnixTimeSeconds((long)((JSONNumber)json).Decimal);
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            return new JSONNumber(((DateTimeOffset)value).ToUnixTimeSeconds());
        }
    }
}
