/*
 * Defines the state-change callback signature, the master's lifecycle states, and the slave state
 * codes that the native calls in ECMBind return and accept.
 */
using System;
using System.Timers;

using bralatra.logging;
using bralatra.collections;

namespace bralatra.ethercat
{
    public delegate void ECStateChange(ECMaster sender,ECSlaveState newState );

    public enum ECMasterState : int
    {
        INITIALIZED = 0,
        STARTING = 1,
        STOPPING = 2,
        RUNNING = 3
    }

    [Flags]
    public enum ECSlaveState : UInt16
    {
        NONE = 0,
        INIT = 1,
        PRE_OP =2,
        BOOT = 3,
        SAFE_OP = 4,
        OPERATIONAL = 8,
        ERROR = 0x10
    }

}
