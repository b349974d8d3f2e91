/*
 * Prints the native binding version, then builds the EtherCAT service from the first command-line
 * argument and lets the argument parser fill both this class's static options and the service's
 * options. After Initialize it hooks two state handlers that drive one slave value, then starts
 * the service, and, if a serial port was given, a serial remote.
 */
using System.Text;

using bralatra.application;
using bralatra.ethercat.controller;
using bralatra.ethercat.controller.remote;
using bralatra.logging;


namespace bralatra.ethercat.service
{
    class Program
    {
        [StaticArgument(LongOption ="serial-remote")]
        static string SerialRemotePort { get; set; }
        static void Main(string[] args)
        {
            Logging.Log(LogLevel.CONSOLE, ".NET EtherCAT service host");

            {
                // The native call writes the version text into this buffer.
                StringBuilder versionString = new StringBuilder(1024);
                ECMBind.ecmbind_version(versionString);
                Logging.Log(LogLevel.CONSOLE, "ECMBind version: {0}", versionString.ToString());
            }



            EthercatService ethercatService = new EthercatService( args[0] );
            ArgumentContainer argumentContainer = new ArgumentContainer();
            // SerialRemotePort is filled by Parse only if the serial-remote option is present.
            argumentContainer.AddStaticOptions<Program>();
            argumentContainer.AddOptions(ethercatService);
            argumentContainer.Parse(ref args);
            ethercatService.Initialize();
            {
                // Handlers are attached after Initialize and before Start, so state changes during
                // Start reach them.
                ethercatService.ECMaster.OnStateChange += (ECMaster ecMaster, ECSlaveState newState) =>
                {
                    if (newState == ECSlaveState.OPERATIONAL)
                    {
                        SDOValue sdoEnable;
                        // When the master reaches OPERATIONAL, sub-index 32 is written 0, so
                        // enable stays low until the controller is also OPERATIONAL.
                        if (ecMaster.GetSDOValue(1, 0x2022, 32, out sdoEnable))
                        {
                            sdoEnable.SetValue((byte)0x00);
                        }
                    }
                    else if (newState == ECSlaveState.PRE_OP)
                    {
                        // Mapped in PRE_OP, so later reads and writes of these sub-indices go
                        // through the IO map.
                        ecMaster.RequestPDOMapping(1, 0x2022, 31, true);
                        ecMaster.RequestPDOMapping(1, 0x2022, 32, true);
                    }
                };
                ethercatService.ECMaster.Controller.OnStateChanged += (Controller controller, ControllerStates state) =>
                {
                    Logging.Log(LogLevel.DEBUG, "ControllerState=={0}", state);

                    SDOValue sdoEnable;
                    if (state == ControllerStates.OPERATIONAL)
                    {
                        if (controller.ECMaster.GetSDOValue(1, 0x2022, 32, out sdoEnable))
                        {
                            Logging.Log(LogLevel.DEBUG, "ControllerState=={0} powering up enable signals", state);
                            // Writing 1 is done only on controller OPERATIONAL.
                            sdoEnable.SetValue((byte)0x01);
                        }
                    }
                };
            }

            ethercatService.Start();
            // Without the option, no remote is started.
            if (SerialRemotePort!=null)
            {
                new StupidSerialRemote(
                    ethercatService.ECMaster.Controller,
                    SerialRemotePort).Start();
            }
        }
    }
}
