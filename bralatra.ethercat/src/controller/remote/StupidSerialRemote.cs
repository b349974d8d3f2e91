/*
 * Runs a serial-attached panel for the controller. A receiver thread reads text lines carrying
 * analog channels and button events; it stores MainTarget, FeedTarget and FeederOperation and
 * issues enable, disable and clear-fault actions. Cycle runs ten times a second on the
 * ControllerRemote thread. It reads those shared values, writes an LED pattern for the controller
 * state and, when the controller is operational, forwards targets to drives 0 and 1. Initialize
 * opens the port at 57600 baud, 8 data bits, no parity and one stop bit, and starts the receiver;
 * Shutdown closes the port and waits for the receiver to end.
 */
using System;
using System.Threading;
using System.IO.Ports;
using System.Globalization;
using bralatra.ethercat.controller.drives;

namespace bralatra.ethercat.controller.remote
{
    public class StupidSerialRemote : ControllerRemote
    {
        public string SerialPortName { get; }
        SerialPort serialPort;
        bool stopReceiverThread = false;
        Thread threadReceiver;

        public FeederOperation FeederOperation { get; set; }


        public double MainTarget
        {
            get;
            set;
        }

        public double FeedTarget
        {
            get;
            set;
        }

        /// <summary>
        /// Uses the first name from SerialPort.GetPortNames; indexing the array throws
        /// IndexOutOfRangeException when no port is reported.
        /// </summary>
        public StupidSerialRemote(Controller controller) : this(controller, SerialPort.GetPortNames()[0])
        {
        }

        public StupidSerialRemote(Controller controller, string serialDevice) : base(controller)
        {
            SerialPortName = serialDevice;
            // Ten cycles per second, which is an interval of 0.1 s.
            this.CycleFrequency = 10;
        }

        protected override void Cycle()
        {
            // The low four bits of the counter, 0 to 15, serve as the blink phase.
            byte cycleMask = (byte)(this.CycleCounter & 0x0f);

            switch (this.Controller.ControllerState)
            {
                case ControllerStates.NOTREADY:
                    // Bits 0-2 below 4 means on for four cycles and off for four, a 0.8 s period
                    // at 10 Hz; READY below blinks with a 1.6 s period. States not listed here,
                    // such as ENABLING or DISABLING, write no LEDs.
                    SetLEDs(((cycleMask & 0x07) < 4) ? StupidLEDs.ALL : 0);
                    break;

                case ControllerStates.FAULT:
                    SetLEDs(((cycleMask & 0x07) < 4) ? StupidLEDs.ERROR : 0);
                    break;

                case ControllerStates.READY:
                    SetLEDs((cycleMask < 8) ? StupidLEDs.READY : 0);
                    break;

                case ControllerStates.OPERATIONAL:
                    {
                        // The load bars add up: an ActualLoad of 0.6 lights RUN, LOAD25 and
                        // LOAD50, and a load of 1.0 or more also lights ERROR.
                        StupidLEDs leds = StupidLEDs.RUN;

                        if (Controller.ECMaster.DriveControllers[0].ActualLoad >= 0.25) leds |= StupidLEDs.LOAD25;
                        if (Controller.ECMaster.DriveControllers[0].ActualLoad >= 0.50) leds |= StupidLEDs.LOAD50;
                        if (Controller.ECMaster.DriveControllers[0].ActualLoad >= 0.75) leds |= StupidLEDs.LOAD75;
                        if (Controller.ECMaster.DriveControllers[0].ActualLoad >= 1.00) leds |= StupidLEDs.ERROR;

                        SetLEDs(leds);

                        // MainTarget arrives from the receiver in the range 0 to 1.
                        Controller.RemoteUpdateTarget(0, MainTarget);

                        switch (this.FeederOperation)
                        {
                            case FeederOperation.NONE:
                                this.Controller.RemoteUpdateTarget(1, 0);
                                break;

                            case FeederOperation.LEFT:
                                // Changing mode costs one cycle: the drive gets target 0 while its
                                // mode changes, and receives FeedTarget only from the next cycle,
                                // 0.1 s later.
                                if (this.Controller.ECMaster.DriveControllers[1].DriveMode == DriveMode.SPEED)
                                {
                                    this.Controller.RemoteUpdateTarget(1, FeedTarget);
                                }
                                else
                                {
                                    this.Controller.ECMaster.DriveControllers[1].DriveMode = DriveMode.SPEED;
                                    this.Controller.RemoteUpdateTarget(1, 0);
                                }
                                break;

                            case FeederOperation.RIGHT:
                                if (this.Controller.ECMaster.DriveControllers[1].DriveMode == DriveMode.SPEED)
                                {
                                    // RIGHT uses the same speed mode as LEFT, with the sign
                                    // flipped.
                                    this.Controller.RemoteUpdateTarget(1, -FeedTarget);
                                }
                                else
                                {
                                    this.Controller.ECMaster.DriveControllers[1].DriveMode = DriveMode.SPEED;
                                    this.Controller.RemoteUpdateTarget(1, 0);
                                }
                                break;

                            case FeederOperation.TORQUE:
                                if (this.Controller.ECMaster.DriveControllers[1].DriveMode == DriveMode.TORQUE)
                                {
                                    this.Controller.RemoteUpdateTarget(1, FeedTarget);
                                }
                                else
                                {
                                    this.Controller.ECMaster.DriveControllers[1].DriveMode = DriveMode.TORQUE;
                                    this.Controller.RemoteUpdateTarget(1, 0);
                                }
                                break;

                        }
                        break;
                    }
            }
        }

        void Receiver()
        {
            while (!stopReceiverThread)
            {
                string line;
                try
                {
                    line = serialPort.ReadLine();
                }
                catch (Exception)
                {
                    // The port was closed by Shutdown, or the device failed: the receiver ends.
                    break;
                }
                // Shorter lines are dropped. Each message needs a type character, a sub-code
                // character and four hex digits; anything after those is ignored.
                if (line.Length >= (2 + 4))
                {
                    switch (line[0])
                    {
                        case 'A':
                            {
                                // A single digit character, so '2' gives 2. Non-digit characters
                                // give values that no case matches.
                                int channel = line[1] - '0';

                                ushort val;
                                if (!ushort.TryParse(line.Substring(2, 4), NumberStyles.HexNumber, null, out val))
                                {
                                    val = 0;
                                }

                                // Scales to 0-1: "A28000" sets MainTarget to 32768 / 65535, about
                                // 0.5. Hex that cannot be parsed counts as 0.
                                double targetValue = ((double)val / 65535);

                                switch (channel)
                                {
                                    case 0:
                                        FeedTarget = targetValue;
                                        break;
                                    // Only channels 0 and 2 are used; the rest are read but
                                    // discarded.
                                    case 2:
                                        MainTarget = targetValue;
                                        break;
                                }

                                // Any 'A' line feeds the remote watchdog, whatever its channel;
                                // button lines do not.
                                this.Controller.RemoteTriggerWatchdog();
                            }
                            break;

                        case 'B':
                            {
                                char com = line[1];
                                ushort val;
                                if (!ushort.TryParse(line.Substring(2, 4), NumberStyles.HexNumber, null, out val))
                                {
                                    val = 0;
                                }

                                switch (com)
                                {
                                    // 'P' is a press. Value 0 clears faults in FAULT, or in READY
                                    // puts both drives into speed mode before enabling; in any
                                    // other state it does nothing.
                                    case 'P':
                                        switch (val)
                                        {
                                            // Button 1
                                            case 0:
                                                // Clear Fault (if in fault), enable (if not)
                                                if (Controller.ControllerState == ControllerStates.FAULT)
                                                {
                                                    Controller.RemoteAction(CRActions.CLEARFAULT);
                                                }
                                                else if (Controller.ControllerState == ControllerStates.READY)
                                                {
                                                    // reset controller
                                                    Controller.ECMaster.DriveControllers[0].DriveMode = DriveMode.SPEED;
                                                    Controller.ECMaster.DriveControllers[1].DriveMode = DriveMode.SPEED;

                                                    Controller.RemoteAction(CRActions.ENABLE);
                                                }
                                                break;
                                            // Button 2
                                            case 1:
                                                // Disable 
                                                Controller.RemoteAction(CRActions.DISABLE);
                                                break;
                                        }
                                        break;
                                    case 'D':
                                        // D-Pad
                                        switch (val)
                                        {
                                            // Pressing d-pad codes 3, 4 or 14 selects the feeder
                                            // operation that Cycle applies to drive 1.
                                            case 3: FeederOperation = remote.FeederOperation.LEFT; break;
                                            case 4: FeederOperation = remote.FeederOperation.RIGHT; break;
                                            case 14: FeederOperation = remote.FeederOperation.TORQUE; break;
                                        }
                                        break;

                                    case 'U':
                                        // Button Up
                                        switch (val)
                                        {
                                            // Releasing any of those codes returns the feeder to
                                            // NONE, so the feeder only runs while a key is held.
                                            case 3:
                                            case 4:
                                            case 14:
                                                FeederOperation = remote.FeederOperation.NONE;
                                                break;
                                        }
                                        break;

                                }
                            }
                            break;
                    }
                }
            }
        }

        void SetLEDs(StupidLEDs leds)
        {
            // Sends "LS", the flag value as four hex digits, and CRLF; a value of 5 goes out as
            // LS0005.
            serialPort.Write(String.Format("LS{0:X4}\r\n", (ushort)leds));
        }

        protected override void Initialize()
        {
            stopReceiverThread = false;
            // Creates a new port object on each Initialize, because Shutdown closes the previous
            // one.
            serialPort = new SerialPort(SerialPortName)
            {
                BaudRate = 57600,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One
            };

            serialPort.Open();

            // A receiver is started only when none is running. Receiver reads the serialPort field
            // for each line, so it uses the port opened here.
            if (!(threadReceiver?.IsAlive ?? false))
            {
                threadReceiver = new Thread(Receiver);
                threadReceiver.Start();
            }

        }

        protected override void Shutdown()
        {
            // Closing the port ends the receiver's blocking ReadLine. The receiver has ended when
            // Shutdown returns, so a new Start starts another.
            this.stopReceiverThread = true;
            serialPort.Close();
            threadReceiver.Join();
        }

    }

}
