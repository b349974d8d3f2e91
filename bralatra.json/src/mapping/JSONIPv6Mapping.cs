/*
 * Maps the bralatra.type IPv6 type to a JSON string, written with ToCIDR and read back with
 * IPv6.Parse.
 */
using bralatra.type;

namespace bralatra.json.mapping
{
    public class JSONIPv6Mapping : JSONMapping
    {
        public JSONIPv6Mapping() : base(typeof(IPv6))
        {

        }

        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            // A JSON value that is not a string fails the cast with InvalidCastException.
            return IPv6.Parse(((JSONString)json).Value);
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            return new JSONString((value as IPv6).ToCIDR());
        }
    }
}
