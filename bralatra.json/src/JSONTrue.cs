/*
 * Defines the three JSON literals true, false and null as singletons: each private constructor
 * runs only for its static Instance, which the parser returns for every occurrence, so one object
 * per literal is shared across all parsed trees.
 */
namespace bralatra.json
{
    public class JSONTrue : JSONValue
    {
        public static JSONTrue Instance { get; } = new JSONTrue();

        private JSONTrue() : base(JSONValueType.TRUE)
        {

        }

        public override string ToString()
        {
            return "true";
        }

        /// <summary>
        /// ToNative gives the matching CLR value: true here, false for JSONFalse and null for
        /// JSONNull.
        /// </summary>
        public override object ToNative()
        {
            return true;
        }
    }
    
    public class JSONFalse : JSONValue
    {
        public static JSONFalse Instance { get; } = new JSONFalse();

        private JSONFalse() : base(JSONValueType.FALSE)
        {

        }

        public override string ToString()
        {
            return "false";
        }

        public override object ToNative()
        {
            return false;
        }
    }

    public class JSONNull : JSONValue
    {
        public static JSONNull Instance { get; } = new JSONNull();

        private JSONNull() : base(JSONValueType.NULL)
        {

        }

        public override string ToString()
        {
            return "null";
        }

        public override object ToNative()
        {
            return null;
        }
    }

}
