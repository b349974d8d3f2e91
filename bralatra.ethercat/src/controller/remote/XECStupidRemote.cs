/*
 * Declares combinable LED bit flags, with ERROR on bit 15 and the four load levels on bits 2 to 5,
 * plus a plain enum of feeder operations.
 */
using System;

namespace bralatra.ethercat.controller.remote
{
    [Flags]
    public enum StupidLEDs
    {
        NONE = 0,
        ERROR = 1<<15,
        READY = 1<<0,
        RUN = 1<<1,
        LOAD25 = 1<<2,
        LOAD50 = 1<<3,
        LOAD75 = 1<<4,
        LOAD100 = 1<<5,
        /// <summary>
        /// -1 sets every bit.
        /// </summary>
        ALL = -1
    }

    

    public enum FeederOperation
    {
        NONE = 0,
        LEFT = 1,
        RIGHT = 2,
        /// <summary>
        /// Gets 3, one past RIGHT.
        /// </summary>
        TORQUE
    }
}
