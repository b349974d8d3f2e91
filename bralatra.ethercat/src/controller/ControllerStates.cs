/*
 * Declares the callback types and enums that a Controller works with: per-cycle logic and
 * state-change callbacks, requested actions, controller states, and a delegate that yields a
 * process value as a double.
 */
using System.Timers;

using bralatra.logging;
using bralatra.type;
using bralatra.collections;
using bralatra.ethercat.controller.drives;

namespace bralatra.ethercat.controller
{
    public delegate void ControllerLogicDelegate(Controller controller);

    public enum CRActions
    {
        NONE = 0,
        ENABLE = 1,
        DISABLE = 2,
        CLEARFAULT = 3
    }

    public enum ControllerStates
    {
        NONE = 0,
        NOTREADY = 1,
        FAULT = 2,
        READY = 3,
        DISABLING = 4,
        ENABLING = 5,
        OPERATIONAL = 6
    }

    public delegate void ControllerStateChangeDelegate(Controller controller, ControllerStates newState);
    public delegate double LoopGetProcessValueDelegate();
}
