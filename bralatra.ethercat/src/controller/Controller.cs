/*
 * Supervises the drives of an ECMaster and runs control loops once per Cycle. Each cycle reads
 * drive states, derives one controller state from them, runs the registered ControlLoops and the
 * ControllerLogic event, and then writes drive outputs. A background watchdog thread, started by
 * Initialize, moves the controller to FAULT when Cycle stops being called or when a remote stops
 * calling RemoteTriggerWatchdog. State changes from the cycle, the watchdog and remote actions all
 * pass through ChangeState under a lock on the instance. ControllerRemote runs a fixed-rate thread
 * for a remote front end: Initialize, then Cycle once per interval, then Shutdown after Stop.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using bralatra.ethercat;
using bralatra.ethercat.controller.drives;
using bralatra.logging;

namespace bralatra.ethercat.controller
{
    public class Controller
    {
        public ECMaster ECMaster { get; }
        
        public event ControllerLogicDelegate ControllerLogic;
        public event ControllerStateChangeDelegate OnStateChanging;
        public event ControllerStateChangeDelegate OnStateChanged;

        public bool IgnoreRemoteInterface { get; set; }

        /// <summary>
        /// Returns a copy, so callers cannot change the loop list through it.
        /// </summary>
        public ControlLoop[] ControlLoops => controlLoops.ToArray();
        List<ControlLoop> controlLoops = new List<ControlLoop>();

        public ControllerStates ControllerState { get; private set; }
        /// <summary>
        /// In seconds. It also sets the watchdog's tick and the PID time step.
        /// </summary>
        public double ControllerLoopInterval { get; set; } = 0.1;
        public double ControllerLoopFrequency { get => 1 / ControllerLoopInterval; set => ControllerLoopInterval = 1 / value; }

        public long CycleCounter { get; private set; }

        public bool DisableRemoteWatchdog { get; set; } = false;
        /// <summary>
        /// Number of watchdog ticks that one Cycle call buys; at the default interval, 5 ticks is
        /// about 0.5 s.
        /// </summary>
        public int WatchdogReset { get; set; } = 5;

        Thread threadWatchdog;
        int wdogCounter = 0;
        int remoteWatchdogCounter = 0;

        public Controller(ECMaster ecMaster)
        {
            this.ECMaster = ecMaster;
        }

        public void Add(ControlLoop controlLoop)
        {
            controlLoops.Add(controlLoop);
        }

        public void Remove(ControlLoop controlLoop)
        {
            controlLoops.Remove(controlLoop);
        }

        /// <summary>
        /// If a watchdog thread from an earlier call is still alive, it is kept rather than started
        /// a second time.
        /// </summary>
        public void Initialize()
        {
            this.CycleCounter = 0;
            if (!(threadWatchdog?.IsAlive ?? false))
            {
                threadWatchdog = new Thread(Watchdog) { IsBackground = true };
                threadWatchdog.Start();
            }
            foreach (var driveController in ECMaster.DriveControllers)
            {
                driveController.Initialize();
            }
        }

        void UpdateControllerState()
        {
            // The minimum by the enum's order wins, so the worst-ranked drive decides; with no
            // drive taking part, the result is OPERATIONAL. Because this runs every cycle, a state
            // set by the watchdog or a client is replaced as soon as the derived state differs.
            ControllerStates lowestState = ControllerStates.OPERATIONAL;

            foreach (var driveController in ECMaster.DriveControllers)
            {
                if (!driveController.IgnoredByController)
                {
                    ControllerStates stateOfDrive;
                    switch (driveController.DriveState)
                    {
                        case DriveStates.OPERATIONAL: stateOfDrive = ControllerStates.OPERATIONAL; break;
                        case DriveStates.ERROR: stateOfDrive = ControllerStates.FAULT; break;
                        case DriveStates.INIT:
                        case DriveStates.BOOT: stateOfDrive = ControllerStates.NOTREADY; break;
                        // Any other drive state counts as READY.
                        default: stateOfDrive = ControllerStates.READY; break;
                    }
                    if (stateOfDrive < lowestState)
                    {
                        lowestState = stateOfDrive;
                    }
                }
            }


            this.ChangeState(lowestState);
        }

        void ChangeState(ControllerStates newState)
        {
            // One change at a time: the cycle, the watchdog and the clients change the state from
            // their own threads.
            lock (this)
            {
                // Repeated requests, such as the watchdog asking for FAULT on every expired tick,
                // return here without raising events.
                if (newState == this.ControllerState)
                {
                    return;
                }

                this.OnStateChanging?.Invoke(this, newState);

                switch (newState)
                {
                    case ControllerStates.FAULT:
                        // Re-enters ChangeState on the same thread, and the lock is reentrant.
                        // Starting from a state other than DISABLING, the events run as
                        // Changing(FAULT), Changing(DISABLING), Changed(DISABLING),
                        // Changed(FAULT), and the final state is FAULT.
                        this.DisableDrives();
                        break;

                    case ControllerStates.DISABLING:
                        // Disables every drive, including those ignored by the controller, unlike
                        // the enabling branch below.
                        foreach (var driveController in ECMaster.DriveControllers)
                        {
                            driveController.DisableDrive();
                        }
                        break;

                    case ControllerStates.ENABLING:
                        foreach (var driveController in ECMaster.DriveControllers)
                        {
                            if (!driveController.IgnoredByController)
                            {
                                driveController.EnableDrive();
                            }
                        }
                        break;
                }

                this.ControllerState = newState;
                this.OnStateChanged?.Invoke(this, newState);
            }
        }

        public void DisableDrives()
        {
            this.ChangeState(ControllerStates.DISABLING);
        }

        public void EnableDrives()
        {
            // The lock covers both the check and the change, so no other thread can move the state
            // in between.
            lock (this)
            {
                if (this.ControllerState == ControllerStates.READY)
                {
                    this.ChangeState(ControllerStates.ENABLING);
                }
                else
                {
                    Logging.Log(LogLevel.Debug, "Controller: EnableDrives(): Current ControllerState={0}. Refusing to enable drives", this.ControllerState.ToString());
                }
            }
        }

        /// <summary>
        /// Only clears drives; the controller state follows on the next cycle's
        /// UpdateControllerState.
        /// </summary>
        public void ClearFaults()
        {
            foreach (var driveController in this.ECMaster.DriveControllers)
            {
                if (driveController.DriveState == DriveStates.ERROR)
                {
                    driveController.ClearFault();
                }
            }
        }

        public void RemoteAction(CRActions action)
        {
            if (!this.IgnoreRemoteInterface)
            {
                switch (action)
                {
                    case CRActions.CLEARFAULT:
                        this.ClearFaults();
                        break;
                    case CRActions.ENABLE:
                        this.EnableDrives();
                        break;
                    case CRActions.DISABLE:
                        this.DisableDrives();
                        break;
                }
            }
        }

        public void RemoteTriggerWatchdog()
        {
            // Feeds only the remote watchdog, and works even when IgnoreRemoteInterface is set; 5
            // ticks is about 0.5 s at the default interval.
            remoteWatchdogCounter = 5;
        }

        public void RemoteUpdateTarget(int drive, double targetValue)
        {
            if (!this.IgnoreRemoteInterface)
            {
                // Clamping happens before the index checks, so any value that reaches a drive lies
                // within -1 to 1.
                targetValue = Math.Clamp(targetValue, -1, 1);

                if (drive < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(targetValue));
                }

                if (drive >= this.ECMaster.DriveControllers.Length)
                {
                    Logging.Log(LogLevel.Warning, "Controller: RemoteUpdateTarget(): trying to update non-existent drive {0}", drive);
                }
                else
                {
                    // update target values
                    this.ECMaster.DriveControllers[drive].TargetValue = targetValue;
                }
            }
        }

        public void Cycle()
        {
            // Rearms the watchdog first, so a cycle that throws later still counts as alive.
            this.wdogCounter = this.WatchdogReset;
            this.CycleCounter++;

            foreach (var driveController in ECMaster.DriveControllers)
            {
                // update drive state variables
                driveController.UpdateStates();
            }

            UpdateControllerState();

            // Process Controllers
            foreach (var controlLoop in controlLoops)
            {
                controlLoop.Loop();
            }

            ControllerLogic?.Invoke(this);

            foreach (var driveController in ECMaster.DriveControllers)
            {
                driveController.UpdateDrive();
            }
        }

        void Watchdog()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(TimeSpan.FromSeconds(ControllerLoopInterval));

                    if (wdogCounter > 0)
                    {
                        wdogCounter--;
                    }
                    else
                    {
                        // Keeps requesting FAULT on each tick until Cycle rearms the counter.
                        ChangeState(ControllerStates.FAULT);
                    }

                    if (remoteWatchdogCounter > 0)
                    {
                        remoteWatchdogCounter--;
                    }
                    else
                    {
                        // remoteWatchdogCounter starts at 0, so unless a remote triggers it first
                        // or DisableRemoteWatchdog is set, the very first tick requests FAULT.
                        if (DisableRemoteWatchdog == false)
                            ChangeState(ControllerStates.FAULT);
                    }
                }
                catch (Exception e)
                {
                    // The loop never ends; errors are logged and ticking continues.
                    Logging.Log(e);
                }
            }
        }

    }

    public abstract class ControllerRemote
    {
        protected Controller Controller;
        private bool stopCycleThread = false;

        /// <summary>
        /// Seconds between cycle deadlines. CycleThread reads it on every iteration, so a change
        /// takes effect at the next deadline.
        /// </summary>
        public double CycleIntervall { get; set; } = 0.1;
        public double CycleFrequency { get => 1 / CycleIntervall; set => CycleIntervall = 1 / value; }
        public long CycleCounter { get; private set; }

        public bool IsRunning => threadCycle?.IsAlive ?? false;

        public ControllerRemote(Controller controller)
        {
            this.Controller = controller;
        }

        Thread threadCycle;
        /// <summary>
        /// If a thread is already running, it is stopped first, which runs its Shutdown, before the
        /// new thread runs Initialize.
        /// </summary>
        public void Start()
        {
            lock (this)
            {
                if (threadCycle?.IsAlive ?? false)
                {
                    Stop();
                }

                this.stopCycleThread = false;
                threadCycle = new Thread(CycleThread);
                threadCycle.Start();
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (threadCycle?.IsAlive ?? false)
                {
                    this.stopCycleThread = true;
                    // Waits for the loop to leave, at most a cycle interval, so that Shutdown runs.
                    threadCycle.Join();
                    threadCycle = null;
                }
            }
        }

        public void SetTargetValue(int drive, double targetValue)
        {
            Controller.RemoteUpdateTarget(drive, targetValue);
        }

        public void Action(CRActions action)
        {
            Controller.RemoteAction(action);
        }

        private void CycleThread()
        {
            this.CycleCounter = 0;
            this.Initialize();

            DateTime bgnLoop = DateTime.Now;

            // Schedules against absolute deadlines, so sleep and cycle time do not add up to
            // drift.
            while (!this.stopCycleThread)
            {
                DateTime now = DateTime.Now;
                bgnLoop = bgnLoop + TimeSpan.FromSeconds(CycleIntervall);

                // Skips whole missed intervals. For example, with a 0.1 s interval, deadline 10.2
                // and now 10.35, the deadline moves to 10.3 and then 10.4, and the sleep is 0.05
                // s.
                if (now > bgnLoop)
                {
                    Logging.Log(LogLevel.Warning, "ControllerRemote: missed controller cycle");
                    do
                    {
                        bgnLoop = bgnLoop + TimeSpan.FromSeconds(CycleIntervall);
                    } while (now > bgnLoop);
                }

                TimeSpan ts = bgnLoop - now;

                try
                {
                    Thread.Sleep(ts);
                    // Counted before Cycle runs, so the first Cycle sees CycleCounter 1.
                    this.CycleCounter++;
                    Cycle();
                }
                catch (Exception e)
                {
                    // If Cycle throws, the exception is logged and the schedule continues.
                    Logging.Log(e);
                }
                
            }

            Shutdown();

        }

        protected abstract void Initialize();
        protected abstract void Cycle();
        protected abstract void Shutdown();

    }

}
