/*
 * Carries the outcome of one RPCCall under that call's Identifier: either the returned value in
 * Result, or the exception together with its text.
 */
using System;

namespace bralatra.type.rpc
{
    public class RPCResult
    {
        public object Identifier { get; set; }

        public object Result { get; set; }

        public string ErrorText { get; set; }

        public Exception Exception { get; set; }

        public RPCResult( RPCCall call )
        {
            Identifier = call.Identifier;
        }

        public RPCResult( RPCCall call, object result )
        {
            Identifier = call.Identifier;
            Result = result;
        }

        public RPCResult( RPCCall call, Exception e )
        {
            Identifier = call.Identifier;
            Exception = e;
            // Exception.ToString includes type, message and stack trace, giving a text form of the
            // error next to the Exception object.
            ErrorText = e.ToString();
        }
    }
}
