/*
 * Controls a CiA 402 drive on one EtherCAT slave. The constructor asks the master to map the
 * profile objects, and Initialize then fetches an SDOValue handle for each of them. On every cycle
 * UpdateStates decodes the status word into CIA402State. UpdateDrive then compares that state with
 * CIA402TargetState, which Enable and Power set, and writes one control word step toward it. It
 * clears the target once it is reached or a fault appears. The mode, actual value and target value
 * properties convert between the drive's raw integers and scaled doubles, using MotorMaxSpeed for
 * speed and a factor of 1000 for torque and current.
 */
using System;
namespace bralatra.ethercat.controller.drives
{
    public class CIA402Controller : DriveController
    {
        /// <summary>
        /// These handles stay null until Initialize assigns them. Most getters guard against that
        /// with ?. and return 0, but TargetPosition, TargetTorque, ErrorCode and every setter would
        /// throw before Initialize.
        /// </summary>
        SDOValue svControlWord;
        SDOValue svStatusWord;
        SDOValue svErrorCode;
        SDOValue svTargetPosition, svTargetSpeed, svTargetTorque;
        SDOValue svActualPosition, svActualSpeed, svActualTorque;
        SDOValue svModesOfOperation, svModesOfOperationDisplay;
        SDOValue svActualCurrent;
        SDOValue svVLTargetVelocity, svVLActualVelocity;

        SDOValue svMaxSpeed;

        /// <summary>
        /// The default of 1000 is used as the speed divisor until Initialize replaces it with
        /// object 0x6080. If 0x6080 reads as 0, the double divisions in the speed getters yield
        /// infinity or NaN rather than throwing.
        /// </summary>
        uint MotorMaxSpeed = 1000;

        public CIA402Controller(ECMaster ecMaster, ushort slave) : base(ecMaster, slave)
        {
            // The bool is true for the control word, the three targets, the requested mode and the
            // VL target, and false for the status word, error code, actual values and mode
            // display. Object 0x6080 is not in this list, although Initialize still fetches a
            // handle for it.
            PDOMappingRequest[] pdoMappingRequests = new PDOMappingRequest[]
            {
                new PDOMappingRequest(slave,0x603f,0,false),
                new PDOMappingRequest(slave,0x6040,0,true),
                new PDOMappingRequest(slave,0x6041,0,false),

                new PDOMappingRequest(slave,0x607a,0,true),
                new PDOMappingRequest(slave,0x60ff,0,true),
                new PDOMappingRequest(slave,0x6071,0,true),

                new PDOMappingRequest(slave,0x6064,0,false), // actual position
                new PDOMappingRequest(slave,0x606c,0,false), // actual speed
                new PDOMappingRequest(slave,0x6077,0,false), // actual torque

                new PDOMappingRequest(slave,0x6060,0,true),
                new PDOMappingRequest(slave,0x6061,0,false),
                new PDOMappingRequest(slave,0x6078,0,false),

                new PDOMappingRequest(slave,0x6042,0,true),
                new PDOMappingRequest(slave,0x6044,0,false)

            };

            // The mapping is requested at construction time, before Initialize looks up any
            // handles.
            ecMaster.RequestPDOMapping(pdoMappingRequests);

        }

        /// <summary>
        /// The || chain stops at the first lookup that fails, so the fields after it are left
        /// unassigned and the method throws. MotorMaxSpeed is only read once every handle has been
        /// found.
        /// </summary>
        public override void Initialize()
        {
            var ecm = ECMaster;

            if (!ecm.GetSDOValue(Slave, 0x603f, 0, out svErrorCode) ||
                !ecm.GetSDOValue(Slave,0x6040,0,out svControlWord) ||
                !ecm.GetSDOValue(Slave,0x6041,0,out svStatusWord) ||

                !ecm.GetSDOValue(Slave,0x607a,0,out svTargetPosition) ||
                !ecm.GetSDOValue(Slave,0x60ff,0,out svTargetSpeed) ||
                !ecm.GetSDOValue(Slave,0x6071,0,out svTargetTorque) ||

                !ecm.GetSDOValue(Slave,0x6064,0,out svActualPosition) ||
                !ecm.GetSDOValue(Slave,0x606c,0,out svActualSpeed) ||
                !ecm.GetSDOValue(Slave,0x6077,0,out svActualTorque) ||
                
                !ecm.GetSDOValue(Slave,0x6060,0,out svModesOfOperation) ||
                !ecm.GetSDOValue(Slave,0x6061,0,out svModesOfOperationDisplay) ||

                !ecm.GetSDOValue(Slave,0x6080,0,out svMaxSpeed) ||

                !ecm.GetSDOValue(Slave,0x6044,0,out svVLActualVelocity) ||
                !ecm.GetSDOValue(Slave,0x6042,0,out svVLTargetVelocity) ||
                
                !ecm.GetSDOValue(Slave,0x6078,0,out svActualCurrent)
                )
            {
                throw new ArgumentOutOfRangeException($"{nameof(CIA402Controller)} could not retrieve SDOvalues for CiA402 profile");
            }

            MotorMaxSpeed = svMaxSpeed.GetValue<uint>();
        }
        /// <summary>
        /// CIA402State is only refreshed here, so this must run before UpdateDrive on each cycle;
        /// otherwise UpdateDrive acts on a stale state.
        /// </summary>
        public override void UpdateStates()
        {
            this.CIA402State = GetCIA402State();
        }
        /// <summary>
        /// Each call writes at most one control word and then waits for the status word to show the
        /// next state. For example, with the target OPERATION_ENABLED from SWITCH_ON_DISABLED: 0x06
        /// leads to READY_TO_SWITCH_ON, 0x07 to SWITCHED_ON and 0x0F to OPERATION_ENABLED, and on
        /// the following call the two states match and the target is cleared.
        /// </summary>
        public override void UpdateDrive()
        {
            if (CIA402TargetState != CIA402States.UNDEFINED)
            {
                if (CIA402State != CIA402TargetState)
                {
                    switch (CIA402State)
                    {
                        // Writes control word 0 and requests cyclic sync torque mode on each call
                        // until the drive leaves this state.
                        case CIA402States.NOT_READY_TO_SWITCH_ON:
                            {
                                svControlWord.SetValue<UInt16>(0x00);
                                ModeOfOperation = CIA402ModesOfOperation.CYCLIC_SYNC_TORQUE;
                            }
                            break; // 0x0000

                        // Any target other than this state leads to 0x06, which moves the drive on
                        // to READY_TO_SWITCH_ON.
                        case CIA402States.SWITCH_ON_DISABLED:
                            {
                                svControlWord.SetValue<UInt16>(0x06);
                            }
                            break;

                        // Targets not listed in the inner switches, such as
                        // NOT_READY_TO_SWITCH_ON, write nothing, and the target stays pending.
                        case CIA402States.READY_TO_SWITCH_ON:
                            {
                                switch (CIA402TargetState)
                                {
                                    case CIA402States.SWITCH_ON_DISABLED:
                                        {
                                            svControlWord.SetValue<UInt16>(0x00);
                                        }
                                        break;
                                    case CIA402States.OPERATION_ENABLED:
                                    case CIA402States.SWITCHED_ON:
                                        {
                                            svControlWord.SetValue<UInt16>(0x07);
                                        }
                                        break;
                                }
                            }
                            break;

                        case CIA402States.SWITCHED_ON:
                            {
                                switch (CIA402TargetState)
                                {
                                    case CIA402States.SWITCH_ON_DISABLED:
                                    case CIA402States.READY_TO_SWITCH_ON:
                                        {
                                            svControlWord.SetValue<UInt16>(0x06);
                                        }
                                        break;
                                    case CIA402States.OPERATION_ENABLED:
                                        {
                                            svControlWord.SetValue<UInt16>(0x0F);
                                        }
                                        break;
                                }
                            }
                            break;

                        case CIA402States.OPERATION_ENABLED:
                            {
                                switch (CIA402TargetState)
                                {
                                    case CIA402States.SWITCH_ON_DISABLED:
                                    case CIA402States.READY_TO_SWITCH_ON:
                                        {
                                            svControlWord.SetValue<UInt16>(0x06);
                                        }
                                        break;
                                    case CIA402States.SWITCHED_ON:
                                        {
                                            svControlWord.SetValue<UInt16>(0x07);
                                        }
                                        break;
                                }
                            }
                            break;

                        // On a fault the request is dropped, so after ClearFault the caller has to
                        // call Enable or Power again. QUICK_STOP_ACTIVE and UNDEFINED have no case
                        // here: nothing is written and the target is kept.
                        case CIA402States.FAULT_REACTION_ACTIVE:
                        case CIA402States.FAULT:
                            {
                                CIA402TargetState = CIA402States.UNDEFINED;
                            }
                            break;
                    }
                }
                else
                {
                    // Clearing the target once it is reached means later state changes are not
                    // driven back toward it.
                    CIA402TargetState = CIA402States.UNDEFINED;
                }
            }

            // Runs every cycle; VL velocity is the default mode while none is requested. The
            // requested mode is read, as the drive's display lags it.
            if (svModesOfOperation.GetValue<SByte>() == (SByte)CIA402ModesOfOperation.NO_MODE_CHANGE)
            {
                // The DriveMode setter turns SPEED into VL_VELOCITY_MODE, so a zero request is
                // replaced with a nonzero mode on the next cycle.
                DriveMode = DriveMode.SPEED;
            }
        }

  

        /// <summary>
        /// Maps the decoded CiA 402 state onto the generic DriveStates; UNDEFINED, and any status
        /// word that matches no mask, gives DriveStates.UNDEFINED.
        /// </summary>
        public override DriveStates DriveState
        {
            get
            {
                switch (CIA402State)
                {
                    case CIA402States.NOT_READY_TO_SWITCH_ON:
                        return DriveStates.INIT;
                    case CIA402States.SWITCH_ON_DISABLED:
                    case CIA402States.READY_TO_SWITCH_ON:
                        return DriveStates.READY;
                    case CIA402States.SWITCHED_ON:
                    case CIA402States.QUICK_STOP_ACTIVE:
                        return DriveStates.POWERED;
                    case CIA402States.OPERATION_ENABLED:
                        return DriveStates.OPERATIONAL;

                    case CIA402States.FAULT:
                    case CIA402States.FAULT_REACTION_ACTIVE:
                        return DriveStates.ERROR;
                }
                return DriveStates.UNDEFINED;
            }
        }

        public override string OEMDriveState => CIA402State.ToString();
        public override string OEMDriveMode => ModeOfOperation.ToString();

        /// <summary>
        /// The getter reflects the mode display (0x6061) through ModeOfOperation, so both velocity
        /// modes read as SPEED. Homing, interpolated position and the not-OPERATIONAL case read as
        /// UNDEFINED. The setter writes the requested mode, and for SPEED it always picks VL
        /// velocity, never cyclic sync velocity.
        /// </summary>
        public override DriveMode DriveMode
        {
            get
            {
                switch (ModeOfOperation)
                {
                    case CIA402ModesOfOperation.CYCLIC_SYNC_POSITION:
                        return DriveMode.POSITION;
                    case CIA402ModesOfOperation.VL_VELOCITY_MODE:
                    case CIA402ModesOfOperation.CYCLIC_SYNC_VELOCITY:
                        return DriveMode.SPEED;

                    case CIA402ModesOfOperation.CYCLIC_SYNC_TORQUE:
                        return DriveMode.TORQUE;

                }
                return DriveMode.UNDEFINED;
            }
            set
            {
                switch (value)
                {
                    case DriveMode.POSITION:
                        ModeOfOperation = CIA402ModesOfOperation.CYCLIC_SYNC_POSITION;
                        break;
                    case DriveMode.SPEED:
                        ModeOfOperation = CIA402ModesOfOperation.VL_VELOCITY_MODE;
                        break;
                    case DriveMode.TORQUE:
                        ModeOfOperation = CIA402ModesOfOperation.CYCLIC_SYNC_TORQUE;
                        break;
                    default:
                        logging.Logging.Log(logging.LogLevel.ERROR, $"{nameof(CIA402Controller)}: DriveMode {value} not supported");
                        break;
                }
            }
        }

        public void SetDriveModePosition()
        {
            DriveMode = DriveMode.POSITION;
        }
        public void SetDriveModeSpeed()
        {
            DriveMode = DriveMode.SPEED;
        }
        public void SetDriveModeTorque()
        {
            DriveMode = DriveMode.TORQUE;
        }

        /// <summary>
        /// The getter reports NO_MODE_CHANGE unless the master is OPERATIONAL, and returns 0 while
        /// the display handle is null. The setter writes 0x6060 without that check, so it needs
        /// Initialize to have run.
        /// </summary>
        public CIA402ModesOfOperation ModeOfOperation
        {
            get
            {
                if (ECMaster.EthercatState != ECSlaveState.OPERATIONAL)
                {
                    return CIA402ModesOfOperation.NO_MODE_CHANGE;
                }
                return (CIA402ModesOfOperation)(svModesOfOperationDisplay?.GetValue<SByte>() ?? 0);
            }
            set
            {
                svModesOfOperation.SetValue<SByte>((SByte)value);
            }
        }

        /// <summary>
        /// Raw position units from 0x6064, returned without scaling.
        /// </summary>
        public override double ActualPosition=> svActualPosition?.GetValue<Int32>() ?? 0;

        /// <summary>
        /// Returns a fraction of MotorMaxSpeed. For example, with MotorMaxSpeed 3000, a cyclic sync
        /// velocity reading of 1,500,000 becomes 1,500,000 / 3,000,000 = 0.5, and in any other mode
        /// a VL reading of 1500 becomes 1500 / 3000 = 0.5.
        /// </summary>
        public override double ActualSpeed
        {
            get
            {
                if (ModeOfOperation == CIA402ModesOfOperation.CYCLIC_SYNC_VELOCITY)
                {
                    return (svActualSpeed?.GetValue<Int32>() ?? 0) / (1000.0 * MotorMaxSpeed);
                }
                else
                {
                    return (svVLActualVelocity?.GetValue<Int16>() ?? 0) / (double)MotorMaxSpeed;
                }
            }
        }

        /// <summary>
        /// The raw value is in thousandths, so 250 becomes 0.25; ActualLoad below scales current
        /// from 0x6078 in the same way.
        /// </summary>
        public override double ActualTorque => (svActualTorque?.GetValue<Int16>() ?? 0) / 1000.0;

        public override double ActualLoad => (svActualCurrent?.GetValue<Int16>() ?? 0) / 1000.0;

        /// <summary>
        /// The setter's cast truncates toward zero, so 10.7 is written as 10.
        /// </summary>
        public override double TargetPosition
        {
            get=>svTargetPosition.GetValue<Int32>();
            set=>svTargetPosition.SetValue<Int32>((Int32)value);
        }
        /// <summary>
        /// The setter always writes the VL target, and also writes the cyclic sync target when that
        /// mode is active. For example, 0.5 with MotorMaxSpeed 3000 gives 1500 for VL and 1,500,000
        /// for cyclic sync. Keep value × MotorMaxSpeed within Int16 range.
        /// </summary>
        public override double TargetSpeed
        {
            get
            {
                if (ModeOfOperation == CIA402ModesOfOperation.CYCLIC_SYNC_VELOCITY)
                {
                    return svTargetSpeed.GetValue<Int32>()/(1000.0*MotorMaxSpeed);
                }
                else
                {
                    return (svVLTargetVelocity?.GetValue<Int16>()??0) / (double)MotorMaxSpeed;
                }
            }
            set
            {
                if (ModeOfOperation == CIA402ModesOfOperation.CYCLIC_SYNC_VELOCITY)
                {
                    svTargetSpeed.SetValue<Int32>((Int32)(value * (1000.0*MotorMaxSpeed)));
                }
                svVLTargetVelocity.SetValue<Int16>((Int16)(value*MotorMaxSpeed));
            }
        }

        /// <summary>
        /// Thousandths, so 0.25 is stored as 250 and 250 reads back as 0.25.
        /// </summary>
        public override double TargetTorque
        {
            get=> svTargetTorque.GetValue<Int16>() / 1000.0;
            set=>svTargetTorque.SetValue<Int16>((Int16)(1000.0 * value));
        }

        /// <summary>
        /// The 0x603f error code read as unsigned; ErrorText is simply its decimal form.
        /// </summary>
        public override int ErrorCode => svErrorCode.GetValue<UInt16>();

        public override string ErrorText=>ErrorCode.ToString();

        /// <summary>
        /// Enable and Power only set a target state; the control words are written by later
        /// UpdateDrive calls. Disabling targets READY_TO_SWITCH_ON, which from OPERATION_ENABLED
        /// writes 0x06.
        /// </summary>
        public override void Enable(bool enable)
        {
            CIA402TargetState = enable ? CIA402States.OPERATION_ENABLED : CIA402States.READY_TO_SWITCH_ON;
        }

        public override void Power(bool poweron)
        {
            CIA402TargetState = poweron ? CIA402States.SWITCHED_ON : CIA402States.READY_TO_SWITCH_ON;
        }

        /// <summary>
        /// 0x86 sets the CiA 402 fault reset bit (bit 7) and is written at once, but only while the
        /// decoded state is FAULT; in any other state the call does nothing.
        /// </summary>
        public override void ClearFault()
        {
            if (CIA402State == CIA402States.FAULT)
            {
                svControlWord.SetValue<UInt16>(0x86);
            }
        }

        /// <summary>
        /// Set only by UpdateStates; it holds the snapshot that UpdateDrive and DriveState work
        /// from.
        /// </summary>
        public CIA402States CIA402State
        {
            get; private set;
        }

        /// <summary>
        /// Set by Enable and Power, and reset to UNDEFINED by UpdateDrive when the target is
        /// reached or a fault occurs.
        /// </summary>
        public CIA402States CIA402TargetState 
        {
            get; private set; 
        }

        /// <summary>
        /// The masks are tried in order: 0x4F ignores bit 5 (quick stop) and 0x6F includes it. For
        /// example, 0x0237 gives 0x07 under 0x4F, which matches neither 0x00 nor 0x40, then 0x27
        /// under 0x6F, so the result is OPERATION_ENABLED. A null status handle reads as 0, which
        /// gives NOT_READY_TO_SWITCH_ON.
        /// </summary>
        public CIA402States GetCIA402State()
        {
            UInt16 statusWord = svStatusWord?.GetValue<UInt16>() ?? 0;

            if ((statusWord & 0x4F) == 0x00)
            {
                return CIA402States.NOT_READY_TO_SWITCH_ON; // 0x0000
            }
            if ((statusWord & 0x4F) == 0x40)
            {
                return CIA402States.SWITCH_ON_DISABLED; //0x0040
            }
            if ((statusWord & 0x6F) == 0x21)
            {
                return CIA402States.READY_TO_SWITCH_ON; //0x0021
            }
            if ((statusWord & 0x6F) == 0x23)
            {
                return CIA402States.SWITCHED_ON; //0x0023
            }
            if ((statusWord & 0x6F) == 0x27)
            {
                return CIA402States.OPERATION_ENABLED; //0x0027
            }
            if ((statusWord & 0x6F) == 0x07)
            {
                return CIA402States.QUICK_STOP_ACTIVE; //0x0007
            }
            if ((statusWord & 0x4F) == 0x0F)
            {
                return CIA402States.FAULT_REACTION_ACTIVE; //0x000f
            }
            if ((statusWord & 0x4F) == 0x08)
            {
                return CIA402States.FAULT; //0x0008
            }

            return CIA402States.UNDEFINED;
        }
    }

    /// <summary>
    /// Declared as byte but written and read through SByte casts; every value listed fits in both
    /// types.
    /// </summary>
    public enum CIA402ModesOfOperation : byte
    {
        NO_MODE_CHANGE = 0,
        VL_VELOCITY_MODE = 2,
        HOMING_MODE = 6,
        INTERPOLATED_POSITION_MODE = 7,
        CYCLIC_SYNC_POSITION = 8,
        CYCLIC_SYNC_VELOCITY = 9,
        CYCLIC_SYNC_TORQUE = 10
    }

    /// <summary>
    /// These numbers are this class's own state codes, not status word bit patterns.
    /// </summary>
    public enum CIA402States
    {
        UNDEFINED = 0,
        NOT_READY_TO_SWITCH_ON = 1,
        SWITCH_ON_DISABLED = 2,
        READY_TO_SWITCH_ON = 3,
        SWITCHED_ON = 4,
        OPERATION_ENABLED = 5,
        QUICK_STOP_ACTIVE = 6,
        FAULT_REACTION_ACTIVE = 7,
        FAULT = 8
    }
}
