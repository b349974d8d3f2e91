/*
 * Stores TimeSpan values as a JSON number of seconds, fractions included; for example 1 minute
 * 30.5 seconds becomes 90.5 and reads back the same.
 */
using System;

namespace bralatra.json.mapping {
    public class JSONTimeSpanMapping : JSONMapping
    {
        public JSONTimeSpanMapping() : base(typeof(TimeSpan))
        {
        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            return TimeSpan.FromSeconds(((JSONNumber)json).AsDouble);
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            return new JSONNumber(((TimeSpan)value).TotalSeconds);
        }
    }

}
