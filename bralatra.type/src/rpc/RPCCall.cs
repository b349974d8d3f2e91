/*
 * Describes one remote call by module, method name and arguments; the constructor gives each call
 * a new Guid that its RPCResult copies back.
 */
using System;

namespace bralatra.type.rpc
{
    public class RPCCall
    {
        public object Identifier { get; set; }

        public string ModuleName { get; set; }

        public string MethodName { get; set; }

        public object[] Parameters { get; set; }

        public RPCCall()
        {
            Identifier = Guid.NewGuid();
        }
    }
}
