/*
 * Writes an exception as a JSON object with its type name, message and inner exception, the inner
 * one serialized through the mapper again so a chain of causes nests.
 */
using System;

namespace bralatra.json.mapping
{
    public class JSONExceptionMapping : JSONMapping
    {
        public JSONExceptionMapping() : base(typeof(Exception))
        {
        }

        public JSONExceptionMapping(Type exceptionType) : base(exceptionType)
        {
        }

        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            JSONObject exceptionJson = new JSONObject();
            Exception ex = value as Exception;
            // Name is the short type name without namespace, such as InvalidOperationException.
            exceptionJson["ExceptionType"] = mapper.ToJson(value.GetType().Name);
            exceptionJson["Message"] = mapper.ToJson(ex.Message);
            exceptionJson["InnerException"] = mapper.ToJson(ex.InnerException);
            return exceptionJson;
        }
    }
}
