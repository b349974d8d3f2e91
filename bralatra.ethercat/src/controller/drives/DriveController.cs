/*
 * Abstract base for one drive on one EtherCAT slave. A subclass receives the master and the slave
 * number and implements the cycle hooks Initialize, UpdateStates and UpdateDrive. It also
 * implements the state and error reporting, the mode, power and enable control, and the actual and
 * target values. The base adds convenience wrappers for power and enable, and a TargetValue that
 * routes to the target matching the current DriveMode.
 */
namespace bralatra.ethercat.controller.drives
{
    public abstract class DriveController
    {
        
        /// <summary>
        /// Protected, so subclasses can reach the master to look up object handles.
        /// </summary>
        protected ECMaster ECMaster
        {
            get;
        }
        public ushort Slave { get; }

        public bool IgnoredByController { get; set; }


        public DriveController(ECMaster ecMaster, ushort slave)
        {
            this.ECMaster = ecMaster;
            this.Slave = slave;
        }


        public abstract void Initialize();
        public abstract void UpdateStates();
        public abstract void UpdateDrive();

        public abstract DriveStates DriveState { get; }
        public abstract string OEMDriveState { get; }

        public abstract int ErrorCode { get; }
        public abstract string ErrorText { get; }
        public abstract void ClearFault();

        public abstract DriveMode DriveMode { get; set; }
        public abstract string OEMDriveMode { get; }


        /// <summary>
        /// These wrappers only forward to the abstract Power and Enable methods with a fixed
        /// argument.
        /// </summary>
        public void PowerOn() => Power(true);
        public void PowerOff() => Power(false);
        public abstract void Power(bool poweron);

        public void EnableDrive() => Enable(true);
        public void DisableDrive() => Enable(false);
        public abstract void Enable(bool enabled);

        public abstract double ActualPosition { get; }
        public abstract double ActualSpeed { get; }
        public abstract double ActualTorque { get; }

        public abstract double TargetPosition { get; set; }
        public abstract double TargetSpeed { get; set; }
        public abstract double TargetTorque { get; set; }

        public abstract double ActualLoad { get; }

        /// <summary>
        /// Dispatches on DriveMode, so a value lands in whichever target the drive currently
        /// reports. For example, in SPEED, setting 0.5 calls TargetSpeed = 0.5. Under UNDEFINED the
        /// getter returns 0 and the setter discards the value.
        /// </summary>
        public virtual double TargetValue
        {
            get
            {
                switch (DriveMode)
                {
                    case DriveMode.POSITION:
                        return TargetPosition;
                    case DriveMode.SPEED:
                        return TargetSpeed;
                    case DriveMode.TORQUE:
                        return TargetTorque;
                    default:
                        return 0;
                }
            }
            set
            {
                switch (DriveMode)
                {
                    case DriveMode.POSITION:
                        TargetPosition = value;
                        break;
                    case DriveMode.SPEED:
                        TargetSpeed = value;
                        break;
                    case DriveMode.TORQUE:
                        TargetTorque = value;
                        break;
                }
            }
        }
    }

    public enum DriveMode
    {
        UNDEFINED = 0,
        TORQUE = 1,
        SPEED = 2,
        POSITION = 3
    }

    /// <summary>
    /// Generic states that subclasses map their own device states onto, as CIA402Controller does in
    /// DriveState.
    /// </summary>
    public enum DriveStates
    {
        UNDEFINED = 0,
        BOOT = 1,
        INIT = 2,
        READY = 3,
        ERROR = 4,
        POWERED = 5,
        OPERATIONAL = 6
    }
}
