/*
 * Drives an EtherCAT bus through its start-up states via the ECMBind native calls and keeps
 * process data flowing. Start launches a watchdog thread that runs repeated passes. Each pass
 * scans the slaves, waits for PRE_OP, detects drives reporting device type 402, writes the
 * requested PDO mappings and maps the IO map. It then starts a separate process-data thread and
 * raises the bus through SAFE_OP to OPERATIONAL before running the controller cycle; a failed step
 * or loss of OPERATIONAL starts a new pass. SDO access, state reads and writes, and IO-map access
 * all take lockIOMap, so they never overlap an exchange of the shared iomap buffer.
 */
using bralatra.logging;
using bralatra.type;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace bralatra.ethercat
{

    public class ECMaster
    {
        public event ECStateChange OnStateChange;

        public string InterfaceName { get; }

        /// <summary>
        /// Set by the process-data thread from ecmbind_get_expected_wkc_size and replaced after a
        /// successful bus recovery. Every exchange whose returned work counter differs from it
        /// triggers recovery.
        /// </summary>
        public int ExpectedWorkCounter { get; private set; }

        /// <summary>
        /// Holds the result of the last ecmbind_config_init. It bounds slave ids 1..CountSlaves in
        /// scanning and mapping, and GetSlave refuses ids above it.
        /// </summary>
        public int CountSlaves { get; private set; }

        /// <summary>
        /// IO map pointer as provided by ecmbind.
        /// Please note that it has to be used in a lock(lockIOMap) block
        /// </summary>
        public IntPtr IOMapPtr { get; private set; }
        /// <summary>
        /// Set to 0 at the start of every watchdog pass and to the size reported by
        /// ecmbind_config_map once mapping is done.
        /// </summary>
        public int IOMapSize { get; private set; }

        /// <summary>
        /// UpdatePDOMap replaces this list as a whole rather than editing it, so a reader iterating
        /// an older list is not disturbed.
        /// </summary>
        List<PDO> pdoMap = new List<PDO>();

        public ECMasterState MasterState { get; private set; }

        /// <summary>
        /// These timeouts are in milliseconds and go to WaitForState, which polls in 100 ms steps.
        /// TIMEOUT_SAFEOP also bounds the wait for OPERATIONAL.
        /// </summary>
        public int TIMEOUT_PREOP = 3000;
        public int TIMEOUT_SAFEOP = 10000;
        public int TIMEOUT_BACKTO_SAFEOP = 200;
        /// <summary>
        /// Milliseconds the process-data thread sleeps between exchanges, outside the lock so other
        /// threads can take lockIOMap in between.
        /// </summary>
        public int INTERVALL_PROCESSDATA = 1;
        public int INTERVALL_WATCHDOG = 250;

        private ECSlaveState ethercatState;
        public ECSlaveState EthercatState
        {
            get
            {
                return ethercatState;
            }
            private set
            {
                // Only a change raises OnStateChange, and it is raised before the field is
                // updated. Handlers that read EthercatState still see the old state; the new one
                // is in the argument.
                if (value != ethercatState)
                {
                    OnStateChange?.Invoke(this, value);
                    ethercatState = value;
                    Logging.Log(LogLevel.DEBUG, "ECMaster: EthercatState is now {0}", ethercatState);
                }
            }
        }

        /// <summary>
        /// IOMap lock needs to be accquired before IOMap can be accessed. otherwise createing inconsistent data (switching the pointer to the iomap)
        /// </summary>
        private object lockIOMap = new object();

        /// <summary>
        /// the process data are exchanged in this map via ecmbind
        /// it is protected by lockIOMap loke
        /// as we have to pass the IOMap directly to ecmbind_processdata()
        /// the mapping has to start at position 0
        /// </summary>
        private byte[] iomap = new byte[8192];
        /// <summary>
        /// Because this is a HashSet of structs, the same slave, index, subindex and direction
        /// requested twice keeps one entry. Entries are only added, so every pass remaps all
        /// requests made so far.
        /// </summary>
        private HashSet<PDOMappingRequest> mappingRequests = new HashSet<PDOMappingRequest>();

        /// <summary>
        /// Cache of ECSlave objects, filled lazily by GetSlave.
        /// </summary>
        private Dictionary<ushort /*slave*/, ECSlave> slaves = new Dictionary<ushort, ECSlave>();

        public ECMaster(string interfaceName)
        {
            InterfaceName = interfaceName;

            var ret = ECMBind.ecmbind_initialize(interfaceName);
            Logging.Log(LogLevel.INFO, $"ecmbind_initialize({interfaceName}) = {ret}");
            // A result of zero or less means the interface could not be opened; the constructor
            // throws and no controller is created.
            if (ret <= 0)
            {
                throw new Exception("ecmbind_initialize failed");
            }

            Controller = new controller.Controller(this);
        }

        public controller.Controller Controller { get; }
        List<controller.drives.DriveController> driveControllers = new List<controller.drives.DriveController>();

        public controller.drives.DriveController[] DriveControllers { get
            {
                return driveControllers.ToArray();
            } }

        Thread threadProcessData = null;
        Thread threadWatchdog = null;
        /// <summary>
        /// Both flags are volatile so the watchdog and process-data loops see a stop set from
        /// another thread without taking a lock.
        /// </summary>
        volatile bool stopWatchdog = false;
        volatile bool stopProcessData = false;

        public void Start()
        {
            lock (this)
            {
                // A running watchdog means the master is already active, but a finished one can be
                // started again.
                if (threadWatchdog?.IsAlive ?? false)
                {
                    throw new Exception("already started");
                }
                // The field is set directly, so resetting to NONE raises no OnStateChange.
                ethercatState = ECSlaveState.NONE;
                ExpectedWorkCounter = 0;
                stopWatchdog = false;

                threadWatchdog = new Thread(Watchdog);
                threadWatchdog.Start();
            }
        }
        public void Stop()
        {
            lock (this)
            {
                // Stopping a master that is not running does nothing.
                if (threadWatchdog?.IsAlive ?? false)
                {
                    stopWatchdog = true;
                    lock(this)
                    {
                        // Wakes any thread waiting on this object's monitor. Join then waits until
                        // the watchdog finishes its current sleep or controller cycle and sees
                        // stopWatchdog.
                        Monitor.PulseAll(this);
                    }
                    threadWatchdog.Join();
                    // The exchange ends with the watchdog, and the bus goes back to INIT as for a
                    // new pass.
                    stopProcessData = true;
                    threadProcessData?.Join();
                    // Slave 0 is the address every bus-wide transition in this class uses. The
                    // property assignment after it raises OnStateChange for INIT.
                    RequestSlaveState(0, ECSlaveState.INIT);
                    EthercatState = ECSlaveState.INIT;
                }
            }
        }

        /// <summary>
        /// Each outer iteration is one start-up pass. A step that times out sleeps 2500 ms and the
        /// loop begins a new pass; leaving OPERATIONAL in the inner loop does the same without the
        /// sleep.
        /// </summary>
        void Watchdog()
        {
            /*
             * This thread will initialize and monitor the ethercat bus
             * 
             * if master is started it will first go in init state.
             */

            while (!stopWatchdog)
            {
                IOMapSize = 0;

                // A process-data thread from an earlier pass must end before the bus is set up
                // again, or it would keep exchanging the iomap under the old mapping. Join(250) is
                // repeated until it exits.
                if (threadProcessData?.IsAlive ?? false)
                {
                    stopProcessData = true;
                    while (threadProcessData.IsAlive)
                    {
                        threadProcessData.Join(250);
                    }
                }
                stopProcessData = false;

                EthercatState = ECSlaveState.INIT;

                // scan for the slaves connected
                CountSlaves = ECMBind.ecmbind_config_init();

                // A count of zero or less leaves no bus to bring up, so the pass is retried after
                // 2.5 s.
                if (CountSlaves <= 0)
                {
                    Logging.Log(LogLevel.DEBUG, "ECMaster: no slaves connected, scheduling restart...");
                    Thread.Sleep(2500);
                }
                else if(!WaitForState(ECSlaveState.PRE_OP, TIMEOUT_PREOP))
                {
                    Logging.Log(LogLevel.DEBUG, "ECMaster: slaves did not reach PRE_OP. restart...");
                    Thread.Sleep(2500);
                }
                else
                {
                    // Runs while the bus is in PRE_OP, where the SDO reads used to detect drives
                    // can be made.
                    ScanControllers();


                    // sanity: check if it is realy all slaves be in this state
                    EthercatState = ECSlaveState.PRE_OP;

                    // The order matters: the PDO mappings are written by SDO before
                    // ecmbind_config_map sizes the IO map from them, and UpdatePDOMap then reads
                    // back the resulting offsets.
                    ConfigureProcessDataMappings();

                    SetupPDOMapping();
                    UpdatePDOMap();


                    
                    // The exchange thread starts before SAFE_OP is requested, so process data is
                    // already flowing while the slaves change state.
                    threadProcessData = new Thread(ProcessData);
                    threadProcessData.Start();

                    Thread.Sleep(20);
                    // Go to safe Operational mode first
                    RequestSlaveState(0, ECSlaveState.SAFE_OP);
                    if(!WaitForState(ECSlaveState.SAFE_OP, TIMEOUT_SAFEOP))
                    {
                        Logging.Log(LogLevel.DEBUG, "ECMaster: slaves did not reach SAFE_OP. restart...");
                        Thread.Sleep(2500);
                    }
                    else
                    {
                        EthercatState = ECSlaveState.SAFE_OP;
                        Thread.Sleep(20);

                        // Go to Operational mode
                        RequestSlaveState(0, ECSlaveState.OPERATIONAL);
                        Thread.Sleep(250);
                        // OPERATIONAL is also given TIMEOUT_SAFEOP, after a fixed 250 ms pause.
                        if(!WaitForState(ECSlaveState.OPERATIONAL, TIMEOUT_SAFEOP))
                        {
                            Logging.Log(LogLevel.DEBUG, "ECMaster: slaves did not reach OPERATIONAL. restart...");
                            Thread.Sleep(2500);
                        }
                        else
                        {
                            EthercatState = ECSlaveState.OPERATIONAL;


                            // The controller is initialised on every pass that reaches
                            // OPERATIONAL, and only then.
                            Controller.Initialize();
                            var t = DateTime.Now;
                            while (!stopWatchdog)
                            {
                                // Reading the state through the property raises OnStateChange when
                                // the bus leaves OPERATIONAL. The break then returns to the outer
                                // loop for a new pass.
                                EthercatState = IOLocked(() => ECMBind.ecmbind_read_state());
                                if (EthercatState != ECSlaveState.OPERATIONAL)
                                {
                                    break;
                                }
                                var t_now = DateTime.Now;
                                // t is this cycle's deadline, one ControllerLoopInterval (in
                                // seconds) after the last. If it has already passed, whole
                                // intervals are skipped: with a 0.01 s interval and now 25 ms past
                                // t, t is advanced three times and the sleep is 5 ms.
                                t += TimeSpan.FromSeconds(Controller.ControllerLoopInterval);

                                if(t_now > t)
                                {
                                    Logging.Log(LogLevel.WARN, "missed controller cycle");

                                    while(t_now > t)
                                    {
                                        t += TimeSpan.FromSeconds(Controller.ControllerLoopInterval);
                                    }
                                }
                                var sleep_time = t - t_now;
                                try
                                {
                                    // Exceptions from the controller cycle are logged and do not
                                    // end the loop.
                                    Thread.Sleep(sleep_time);
                                    Controller.Cycle();                                    
                                }
                                catch(Exception e)
                                {
                                    Logging.Log(e);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds lockIOMap for each exchange, so SDO calls and IO-map access from other threads
        /// fall between exchanges, not during them.
        /// </summary>
        void ProcessData()
        {
            lock (lockIOMap)
            {
                // request length of workingcounter
                ExpectedWorkCounter = ECMBind.ecmbind_get_expected_wkc_size();
            }

            Logging.Log(LogLevel.INFO, "ECMaster: ProcessData(): start");
            while (!stopProcessData)
            {
                lock (lockIOMap)
                {
                    var wc = ECMBind.ecmbind_processdata2(iomap, iomap.Length);
                    // A work counter that differs from the expected one starts recovery. A
                    // positive result from ecmbind_recover becomes the new expected work counter.
                    if (wc != ExpectedWorkCounter)
                    {
                        // try to recover
                        var newWc = ECMBind.ecmbind_recover();
                        if (newWc > 0)
                        {
                            Logging.Log(LogLevel.ERROR, "ECMaster: bus recovery successfull...");
                            ExpectedWorkCounter = newWc;
                        }
                        else
                        {
                            // On failed recovery the bus is sent to INIT, a restart is queued and
                            // this thread ends. ScheduleRestart runs Stop on the thread pool
                            // because Stop joins this very thread and would wait on itself if
                            // called here.
                            RequestSlaveState(0, ECSlaveState.INIT);
                            Logging.Log(LogLevel.ERROR, "ECMaster: bus recovery failed, scheduling restart...");
                            ScheduleRestart();
                            stopProcessData = true;
                        }
                    }
                }

                Thread.Sleep(INTERVALL_PROCESSDATA);
            }

            Logging.Log(LogLevel.INFO, "ECMaster: ProcessData(): finished");
        }

        /// <summary>
        /// Rebuilds the drive list from scratch on each pass by reading object 0x1000 subindex 0 of
        /// every slave. If the first two bytes, read as a UInt16, equal 402, a CIA402Controller is
        /// added.
        /// </summary>
        public void ScanControllers()
        {
            driveControllers.Clear();
            for (ushort slave = 1; slave <= CountSlaves; slave++)
            {
                try
                {
                    // ReadSDO throws IOException on a failed read instead of returning false,
                    // hence the catch below.
                    if (ReadSDO(slave, 0x1000, 0, out var deviceType))
                    {
                        var deviceId = BitConverter.ToUInt16(deviceType);
                        Logging.Log(LogLevel.INFO, "ECMaster: ScanControllers: Slave {0} has DeviceType {1} [{2}]", slave, deviceId, deviceType.ToHexString());
                        if (deviceId == 402)
                        {
                            driveControllers.Add(new controller.drives.CIA402Controller(this, slave));
                        }
                    }
                }
                catch (IOException)
                {
                    // ReadSDO has logged the failed read; a slave without a device type is no drive.
                }
            }
        }

        /// <summary>
        /// Polls the bus state every 100 ms until it matches or the timeout runs out, then compares
        /// once more. Because the check is timeout &gt; 0, a 250 ms timeout allows three sleeps,
        /// 300 ms in all.
        /// </summary>
        private bool WaitForState(ECSlaveState expectedState, int timeout)
        {
            int delta = 100;

            var state = IOLocked(() => { return ECMBind.ecmbind_read_state(); });

            while (timeout > 0 && state != expectedState)
            {
                Thread.Sleep(delta);
                timeout -= delta;

                state = IOLocked(() => { return ECMBind.ecmbind_read_state(); });
            }

            return state == expectedState;
        }

        void SetupPDOMapping()
        {
            IOMapSize = ECMBind.ecmbind_config_map();
            Logging.Log(LogLevel.DEBUG, "ECMaster: IOMapSize={0}", IOMapSize);

        }

        /// <summary>
        /// setup PDO mappings for RxPDO (rx => rx from view of master = rx from view of slaves) and TxPDO (analog to RxPDO)
        /// </summary>
        public void ConfigureProcessDataMappings()
        {
            Logging.Log(LogLevel.INFO, $"configure PDO mappings");

            // For each slave, collects its requests and writes the RxPDO list to 0x1600 and the
            // TxPDO list to 0x1A00 with complete access, then writes the sync manager assignments.
            // Failed writes are logged and the loop moves on.
            for (ushort slave = 1; slave <= CountSlaves; slave++)
            {
                

                var rxPDO = new List<int>();
                var txPDO = new List<int>();

                MemoryStream rxPDOMemory, txPDOMemory;

                foreach (var pdoRequest in mappingRequests)
                {
                    if (pdoRequest.Slave == slave)
                    {
                        // A request whose object is not found in the slave's descriptors is left
                        // out with a warning, since its bit length is needed for the entry.
                        if (GetSDOValue(pdoRequest.Slave, pdoRequest.Index, pdoRequest.SubIndex, out var sdoValue))
                        {
                            // Packs index, subindex and bit length into one 32-bit entry: index
                            // 0x6040, subindex 0 and 16 bits give 0x60400010.
                            int pdoItem = pdoRequest.Index << 16 | pdoRequest.SubIndex << 8 | sdoValue.BitLength;
                            Logging.Log(LogLevel.DEBUG, "PDO mapping: {0:X8}", pdoItem);

                            if (pdoRequest.RxPDO)
                            {
                                rxPDO.Add(pdoItem);
                            }
                            else
                            {
                                txPDO.Add(pdoItem);
                            }
                        }
                        else
                        {
                            Logging.Log(LogLevel.WARN, "ECMaster: SetupProcessDataMappings(): could not retrieve SDOValue {0}:{1:X4}.{2}", pdoRequest.Slave, pdoRequest.Index, pdoRequest.SubIndex);
                        }
                    }
                }

                rxPDOMemory = new MemoryStream();
                // The buffer starts with the entry count and a zero byte, followed by each packed
                // entry. With no requests for a slave, only these two bytes are written.
                rxPDOMemory.WriteByte((byte)rxPDO.Count);
                rxPDOMemory.WriteByte(0);

                foreach (var pdoItem in rxPDO)
                {
                    rxPDOMemory.WriteBytes(pdoItem.GetBytes());
                }

                Logging.Log(LogLevel.DEBUG, "RxPDO mappings for slave {0} => {1}", slave, rxPDO.Count);

                if (!WriteSDOCA(slave, 0x1600, 0, rxPDOMemory.ToArray()))
                {
                    Logging.Log(LogLevel.WARN, "ECMaster: SetupProcessDataMappings(): could not write RxPDO mappings for slave {0}", slave);
                }

                txPDOMemory = new MemoryStream();
                txPDOMemory.WriteByte((byte)txPDO.Count);
                txPDOMemory.WriteByte(0);

                foreach (var pdoItem in txPDO)
                {
                    txPDOMemory.WriteBytes(pdoItem.GetBytes());
                }

                Logging.Log(LogLevel.DEBUG, "TxPDO mappings for slave {0} => {1}", slave, txPDO.Count);

                if (!WriteSDOCA(slave, 0x1A00, 0, txPDOMemory.ToArray()))
                {
                    Logging.Log(LogLevel.WARN, "ECMaster: SetupProcessDataMappings(): could not write TxPDO mappings for slave {0}", slave);
                }

                // These assignments are written for every slave, whether or not it has any mapping
                // requests.
                if (!WriteSDOCA(slave, 0x1C12, 0, new byte[] { 0x01, 0x00, 0x00, 0x16 }))
                {
                    Logging.Log(LogLevel.WARN, "ECMaster: SetupProcessDataMappings(): could not configure syncmanager 2 PDO assignment for slave {0}", slave);
                }
                if (!WriteSDOCA(slave, 0x1C13, 0, new byte[] { 0x01, 0x00, 0x00, 0x1A }))
                {
                    Logging.Log(LogLevel.WARN, "ECMaster: SetupProcessDataMappings(): could not configure syncmanager 3 PDO assignment for slave {0}", slave);
                }
            }
        }

        public void RequestPDOMapping(ushort slave, ushort index, byte subIndex, bool RxPDO)
        {
            RequestPDOMapping(new PDOMappingRequest[] { new PDOMappingRequest(slave, index, subIndex, RxPDO) });
        }

        public void RequestPDOMapping(IEnumerable<PDOMappingRequest> mappingRequests)
        {
            RequestPDOMapping(mappingRequests.ToArray());
        }

        /// <summary>
        /// Duplicate requests collapse in the HashSet. Requests take effect at the next
        /// ConfigureProcessDataMappings, which runs in the next watchdog pass that reaches PRE_OP.
        /// </summary>
        public void RequestPDOMapping(params PDOMappingRequest[] mappingRequests)
        {
            foreach (var mapping in mappingRequests)
            {
                this.mappingRequests.Add(mapping);
            }
        }

        /// <summary>
        /// Calls Stop and then Start on a pool thread, 500 ms apart.
        /// </summary>
        private void ScheduleRestart()
        {
            ThreadPool.QueueUserWorkItem((o) => {
                Stop();
                Thread.Sleep(500);
                Start();
            });
        }


        #region SDO access

        /// <summary>
        /// Reads into a 128-byte buffer and trims it to the returned length, so a 4-byte object
        /// yields a 4-byte array. A result of zero or less is logged and thrown as IOException, so
        /// the method returns true whenever it returns at all.
        /// </summary>
        public bool ReadSDO(ushort slave, ushort index, byte subIndex, out byte[] rawValue)
        {
            rawValue = new byte[128];
            int ret;

            lock (lockIOMap)
            {
                ret = ECMBind.ecmbind_sdo_read(slave, index, subIndex, rawValue, rawValue.Length);

                if (ret <= 0)
                {
                    Logging.Log(LogLevel.ERROR, $"ECMBind.ecmbind_sdo_read({slave},{index},{subIndex},..,{rawValue.Length}) [{ret}] == {rawValue.ToHexString()}");
                    throw new IOException();
                }
            }

            rawValue = rawValue.Slice(0, ret);


            return true;
        }

        /// <summary>
        /// Follows the same contract as ReadSDO, but uses the complete-access read.
        /// </summary>
        public bool ReadSDOCA(ushort slave, ushort index, byte subIndex, out byte[] rawValue)
        {
            rawValue = new byte[128];
            int ret;

            lock (lockIOMap)
            {
                ret = ECMBind.ecmbind_sdo_read_ca(slave, index, subIndex, rawValue, rawValue.Length);

                if (ret <= 0)
                {
                    Logging.Log(LogLevel.ERROR, $"ECMBind.ecmbind_sdo_read_ca({slave},{index},{subIndex},..,{rawValue.Length}) == {rawValue.ToHexString()}");
                    throw new IOException();
                }
            }

            // sometimes ecmbind_sdo_read_ca returns weird results where the array seems 
            // to be acces from 1 => i think not very healthy
            // so i use the returned length and strip-off 
            rawValue = rawValue.Slice(0, ret);
            return true;
        }

        /// <summary>
        /// Unlike the reads, the writes report failure by returning false, not by throwing.
        /// </summary>
        public bool WriteSDO(ushort slave, ushort index, byte subIndex, byte[] rawValue)
        {
            int ret;

            lock (lockIOMap)
            {
                ret = ECMBind.ecmbind_sdo_write(slave, index, subIndex, rawValue, rawValue.Length);
            }

            return ret > 0;
        }

        public bool WriteSDOCA(ushort slave, ushort index, byte subIndex, byte[] rawValue)
        {
            int ret;

            lock (lockIOMap)
            {
                ret = ECMBind.ecmbind_sdo_write_ca(slave, index, subIndex, rawValue, rawValue.Length);
            }

            return ret > 0;
        }

        #endregion

        /// <summary>
        /// Reads the EtherCAT state from the slave.
        /// </summary>
        /// <param name="slave"></param>
        /// <returns></returns>
        public ECSlaveState ReadSlaveState(int slave)
        {
            return IOLocked(() => { return ECMBind.ecmbind_get_slave_state(slave); });
        }

        /// <summary>
        /// Returns ecmbind's result unchecked; the callers in this class do not use it.
        /// </summary>
        int RequestSlaveState(int slave, ECSlaveState slaveState)
        {
            return IOLocked<int>(() => { return ECMBind.ecmbind_write_slave_state(slave, slaveState); });
        }





        /// <summary>
        /// Creates and caches an ECSlave on first request. An id above CountSlaves is refused, so
        /// before the first scan only id 0 passes. Cached ids are not checked again, even if a
        /// later scan finds fewer slaves.
        /// </summary>
        public bool GetSlave(ushort slave_id, out ECSlave slave)
        {
            if (!slaves.TryGetValue(slave_id,out slave))
            {
                if(slave_id > CountSlaves)
                {
                    return false;
                }
                else
                {
                    slave = new ECSlave(this, slave_id);
                    slaves.Add(slave_id, slave);
                }
            }

            return true;
        }

        public bool GetSDOValue(SDOAddr address,out SDOValue sdoValue)
        {
            return GetSDOValue(address.Slave, address.Index, address.SubIndex, out sdoValue);
        }

        public bool GetSDOValue(ushort slave_id, ushort index, byte subIndex, out SDOValue sdoValue)
        {
            sdoValue = null;

            // The && chain short-circuits: if the slave or its descriptor is missing, sdoValue
            // stays null and the result is false.
            return GetSlave(slave_id, out var slave) && slave.GetDescriptor(index, out var entry) && entry.GetValue(subIndex, out sdoValue);
        }


        public bool GetIOmapData(int offset, int length, out byte[] rawData)
        {
            lock (lockIOMap)
            {
                // Accepts a range only if the offset is non-negative, the length is positive and
                // offset + length is below iomap.Length. With 8192 bytes, offset 8000 length 100
                // passes and offset 8092 length 100 is refused.
                if (offset >= 0 && length > 0 && (offset + length) < iomap.Length)
                {
                    rawData = iomap.Slice(offset, length);
                    return true;
                }
            }

            Logging.Log(LogLevel.ERROR, $"GetIOmapData({offset},{length}) failed");

            rawData = null;
            return false;
        }

        public bool SetIOmapData(int offset, int length, byte[] rawData)
        {
            lock (lockIOMap)
            {
                if (offset >= 0 && length > 0 && (offset + length) < iomap.Length)
                {
                    // rawData must hold at least length bytes, or Buffer.BlockCopy throws. Only
                    // its first length bytes are copied.
                    Buffer.BlockCopy(rawData, 0, iomap, offset, length);
                    return true;
                }
            }

            Logging.Log(LogLevel.ERROR, $"SetIOmapData({offset},{length}) failed");
            rawData = null;
            return false;
        }

        /// <summary>
        /// Linear search that returns the first PDO whose SDOValue equals the given one.
        /// </summary>
        public bool GetPDOItem(SDOValue sdoValue, out PDO pdo)
        {
            foreach(var p in pdoMap)
            {
                if(p.SDOValue.Equals(sdoValue))
                {
                    pdo = p;
                    return true;
                }
            }

            pdo = null;
            return false;
        }

        /// <summary>
        /// Builds the new list outside the shared field, then swaps IOMapPtr and pdoMap together
        /// under lockIOMap. A thread holding the lock therefore never sees a pointer and a map from
        /// different passes.
        /// </summary>
        public void UpdatePDOMap()
        {
            var tmpMap = new List<PDO>();
            
            lock (lockIOMap)
            {
                ECMBind.ecmbind_pdo_enumerate((
                    (slave, index, subindex, addr_offset, addr_bit, bitlength) =>
                    {
                        // Entries that do not start on a byte boundary are dropped with a warning,
                        // so GetPDOItem cannot find them.
                        if (addr_bit != 0)
                        {
                            Logging.Log(LogLevel.WARN, "currently only PDO mappings on byte boundaries are supported");
                        }
                        else
                        {
                            tmpMap.Add(new PDO(this, slave, index, subindex)
                            {
                                AddressOffset = addr_offset,
                                AddressBit = addr_bit,
                                BitLength = bitlength
                            });
                        }
                    }
                ));

            }

            lock(lockIOMap)
            {
                IOMapPtr = ECMBind.ecmbind_get_iomap();
                pdoMap = tmpMap;
            }
        }

        public PDO[] GetPDOMap()
        {
            // Returns a new array, so callers can keep it while UpdatePDOMap replaces the list.
            return pdoMap.ToArray();
        }

        /// <summary>
        /// Runs f while holding lockIOMap and returns its result, so native state calls never
        /// overlap a process-data exchange.
        /// </summary>
        T IOLocked<T>(Func<T> f)
        {
            lock (lockIOMap)
            {
                return f.Invoke();
            }
        }
    }

    /// <summary>
    /// Interop layout of a PDO record: the field order and the MarshalAs on name fix how it is
    /// marshalled. name is held inline as 64 characters, including the terminator.
    /// </summary>
    public struct PDOEntry
    {
        public int slave;
        public short index;
        public byte subindex;
        public int addr_offset;
        public int addr_bit;
        public int bitlength;
        public int type;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string name;

        public override string ToString()
        {
            return $"PDOEntry(slave={slave},index={index},subindex={subindex},addr_offset={addr_offset},addr_bit={addr_bit},bitlength={bitlength},type={type})";
        }
    }
}
