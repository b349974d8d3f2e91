/*
 * Maps a Guid to its string form and parses it back.
 */
using System;

namespace bralatra.json.mapping
{
    public class JSONGuidMapping : JSONMapping
    {
        public JSONGuidMapping() : base(typeof(Guid))
        {
        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            // A JSON value that is not a string fails the cast; Guid.Parse throws FormatException
            // for text that is not a GUID.
            return Guid.Parse(((JSONString)json).Value);
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            return new JSONString(((Guid)value).ToString());
        }
    }
}
