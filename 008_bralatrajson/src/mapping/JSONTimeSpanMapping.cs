using System;

namespace bralatra.json.mapping {
    public class JSONTimeSpanMapping : JSONMapping
    {
        public JSONTimeSpanMapping() : base((typeof(TimeSpan)))
        {
        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            // The value is cut to whole seconds, so 1.5 written out is read back as 1 second.
            return TimeSpan.FromSeconds((long)((JSONNumber)json).Decimal);
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            return new JSONNumber(((TimeSpan)value).TotalSeconds);
        }
    }

}
