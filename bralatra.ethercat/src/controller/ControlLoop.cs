/*
 * Base for feedback loops driven by a Controller. Each Loop call reads a process value through the
 * delegate, or takes one passed in, and stores the error as SetPoint minus the process value. The
 * subclass then turns that error into Output. PIDControlLoop adds a proportional term, a clamped
 * integral term and a difference term, uses the controller's ControllerLoopInterval as its time
 * step, and keeps Integral and LastError between calls.
 */
using System;

namespace bralatra.ethercat.controller
{
    public abstract class ControlLoop
    {
        public Controller Controller { get; }
        public LoopGetProcessValueDelegate GetProcessValueDelegate { get; set; }
        public double SetPoint { get; set; }
        public double ErrorValue { get; private set; }
        public double Output { get; private set; }

        public ControlLoop(Controller controller, LoopGetProcessValueDelegate getProcessValueDelegate)
        {
            this.Controller = controller;
            this.GetProcessValueDelegate = getProcessValueDelegate;
        }

        public virtual void Clear()
        {
            ErrorValue = 0;
            Output = 0;
            ClearImplementation();
        }

        /// <summary>
        /// This is the overload the Controller's Cycle calls, once per cycle, for every registered
        /// loop.
        /// </summary>
        public virtual void Loop()
        {
            Loop(GetProcessValueDelegate());
        }

        /// <summary>
        /// ErrorValue must be set before LoopImplementation runs, because implementations read it.
        /// </summary>
        public virtual void Loop(double processValue)
        {
            ErrorValue = SetPoint - processValue;
            Output = LoopImplementation();
        }

        protected abstract double LoopImplementation();
        protected abstract void ClearImplementation();
    }

    public class PIDControlLoop : ControlLoop
    {
        public double Tn
        {
            get => 1 / Ki;
            // Setting Tn to 0 turns the integral term off by making Ki 0; Tn 2 gives Ki 0.5.
            // Reading Tn while Ki is 0 yields infinity.
            set => Ki = (value == 0) ? 0 : 1 / value;
        }

        public double Kp { get; set; } = 1;
        public double Ki { get; set; } = 1;
        public double Kd { get; set; } = 1;

        public double MinIntregal { get; set; } = Double.MinValue;
        public double MaxIntegral { get; set; } = Double.MaxValue;

        public PIDControlLoop(Controller controller, LoopGetProcessValueDelegate getProcessValueDelegate) : base(controller, getProcessValueDelegate)
        {
        }

        public double Integral { get; set; }
        public double LastError { get; private set; }

        protected override void ClearImplementation()
        {
            // Resets the integral to 0, moved into the allowed range. Math.Clamp throws if
            // MinIntregal is greater than MaxIntegral.
            this.Integral = Math.Clamp(0, this.MinIntregal, MaxIntegral);
            this.LastError = 0;
        }

        protected override double LoopImplementation()
        {
            double m = Kp * ErrorValue;      // P
            if (Ki > 0)                      // I
            {
                // With Kp 2, Ki 0.5, an interval of 0.1 s and an error of 1, each call adds 0.1
                // before clamping.
                Integral = Integral + ErrorValue * Controller.ControllerLoopInterval * Ki * Kp;
                Integral = Math.Clamp(Integral, MinIntregal, MaxIntegral);

                m = m + Integral;

            }
            if (Kd != 0)
            {
                // LastError only advances when this branch runs, so with Kd 0 it keeps its
                // previous value.
                m = m + Kd * (ErrorValue - LastError) * Controller.ControllerLoopInterval * Kp;
                LastError = ErrorValue;
            }

            return m;
        }
    }
}
