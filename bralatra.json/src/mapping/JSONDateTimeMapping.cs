/*
 * Stores a DateTime as a JSON number of Unix-epoch seconds, using the FromUnixTimeSeconds and
 * ToUnixTimeSeconds helpers from bralatra.type.
 */
using System;
using bralatra.type;

namespace bralatra.json.mapping
{
    public class JSONDateTimeMapping : JSONMapping
    {
        public JSONDateTimeMapping() : base(typeof(DateTime))
        {
        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            // Read as a double, so fractional seconds in the number reach the conversion.
            return ((JSONNumber)json).AsDouble.FromUnixTimeSeconds();
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            return new JSONNumber(((DateTime)value).ToUnixTimeSeconds());
        }
    }
}
