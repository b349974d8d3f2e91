/*
 * Tests for the EtherCAT service, its data-type converter and library parts that run without a
 * bus. The fixture opens a pseudo-terminal and reads its master side on a background thread into a
 * locked buffer. It starts the service's Main on interface sim0 with the terminal's slave path as
 * the serial remote, then waits for the bus to report OPERATIONAL over REST. The service tests
 * share that one process. They use REST on port 7676 and two web sockets: one for process data and
 * subscribed objects, one for controller updates that takes set and action events. Because state
 * carries over between tests, each controller test first brings the controller to READY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using bralatra.ethercat;
using bralatra.ethercat.controller;
using bralatra.ethercat.controller.remote;

namespace bralatra.tests
{
    /// <summary>
    /// The EtherCAT service as Program.Main starts it (`-i sim0 --serial-remote PTY`), on the bus of
    /// the stand-in lib/libecmbind.so, with a pseudo-terminal as the serial remote panel. Port 7676
    /// is fixed, so every test that uses it is in this class.
    /// </summary>
    public class EthercatFixture : IDisposable
    {
        /// <summary>
        /// libc pseudo-terminal calls; the internal ones are reused by the library tests below.
        /// </summary>
        [DllImport("libc")] internal static extern int posix_openpt(int flags);
        [DllImport("libc")] internal static extern int grantpt(int fd);
        [DllImport("libc")] internal static extern int unlockpt(int fd);
        [DllImport("libc")] internal static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] internal static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] internal static extern int close(int fd);

        /// <summary>
        /// Every REST call in the service tests goes through this client, with a 10 s limit.
        /// </summary>
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:7676"), Timeout = TimeSpan.FromSeconds(10) };
        readonly int panel = posix_openpt(0x102); // O_RDWR | O_NOCTTY
        /// <summary>
        /// Written by the reader thread and drained by PanelReceived, so both lock it.
        /// </summary>
        readonly StringBuilder panelOutput = new StringBuilder();

        public EthercatFixture()
        {
            // grantpt and unlockpt must come before the slave side can be opened; ptsname then
            // gives the slave's path, which the service opens as its serial port.
            grantpt(panel);
            unlockpt(panel);
            string pts = Marshal.PtrToStringAnsi(ptsname(panel));
            // Reads whatever the service writes to the panel; a read of zero or less is followed
            // by a 20 ms pause. As a background thread, it does not keep the test process alive.
            new Thread(() =>
            {
                byte[] buffer = new byte[256];
                while (true)
                {
                    nint n = read(panel, buffer, buffer.Length);
                    if (n > 0) lock (panelOutput) panelOutput.Append(Encoding.ASCII.GetString(buffer, 0, (int)n));
                    else Thread.Sleep(20);
                }
            }) { IsBackground = true }.Start();
            // Main is reached through the service assembly's type, and it returns while the bus
            // keeps running.
            typeof(bralatra.ethercat.service.EthercatService).Assembly.GetType("bralatra.ethercat.service.Program")
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { new[] { "-i", "sim0", "--serial-remote", pts } });
            // Get returns null while the service is not answering yet, hence the null-conditional
            // chain.
            EthercatTests.Until(() => Get("/api/v1/master/state")?["bus_state"]?.ToString() == "OPERATIONAL", "bus OPERATIONAL");
        }

        public JsonNode Get(string path)
        {
            // A failed request surfaces from .Result as AggregateException and is turned into
            // null; a body that is not JSON still throws.
            try { return JsonNode.Parse(Http.GetStringAsync(path).Result); }
            catch (AggregateException) { return null; }
        }

        /// <summary>
        /// Appends CR LF; the byte count is the line length plus 2, since ASCII has one byte per
        /// character.
        /// </summary>
        public void PanelSends(string line) => write(panel, Encoding.ASCII.GetBytes(line + "\r\n"), line.Length + 2);

        /// <summary>What the service wrote to the panel since the last call.</summary>
        public string PanelReceived()
        {
            lock (panelOutput)
            {
                string s = panelOutput.ToString();
                panelOutput.Clear();
                return s;
            }
        }

        /// <summary>Stops the bus.</summary>
        public void Dispose()
        {
            // Stops the bus through the REST action before the client is disposed.
            Http.PostAsync("/api/v1/master/action", new FormUrlEncodedContent(new Dictionary<string, string> { ["action"] = "stop" })).Wait();
            Http.Dispose();
        }
    }

    public class EthercatTests : IClassFixture<EthercatFixture>
    {
        readonly EthercatFixture service;
        public EthercatTests(EthercatFixture service) => this.service = service;

        /// <summary>
        /// Checks the condition first, then every 50 ms, failing with "timed out waiting for …"
        /// once the time is up.
        /// </summary>
        public static void Until(Func<bool> condition, string what, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Each call makes a new 10 s token, so every socket operation gets its own limit.
        /// </summary>
        static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

        static async Task<ClientWebSocket> Open(string path)
        {
            ClientWebSocket ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri("ws://127.0.0.1:7676" + path), Timeout());
            return ws;
        }

        static Task Send(ClientWebSocket ws, string json) => ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, Timeout());

        /// <summary>Reads messages until one of the event matches; fails after 10 s.</summary>
        static async Task<JsonNode> Next(ClientWebSocket ws, string eventName, Func<JsonNode, bool> match = null)
        {
            // One token for the whole call, so skipping many unmatched messages still ends after
            // 10 s.
            CancellationToken timeout = Timeout();
            // Fragments are appended until EndOfMessage, so messages larger than the 64 KiB buffer
            // are read whole.
            byte[] buffer = new byte[1 << 16];
            while (true)
            {
                StringBuilder text = new StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, timeout);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);
                JsonNode message = JsonNode.Parse(text.ToString());
                // Messages of other events, or that fail match, are dropped; without match the
                // first message of the event is returned.
                if (message["event"].ToString() == eventName && (match?.Invoke(message["value"]) ?? true))
                    return message["value"];
            }
        }

        static string Drive(int? drive) => drive == null ? "" : ",\"drive\":" + drive;
        /// <summary>
        /// For example, Action(c, "Power", 0, "true") sends
        /// {"event":"action","value":{"method":"Power","arguments":[true],"drive":0}}; without a
        /// drive the drive field is left out.
        /// </summary>
        static Task Action(ClientWebSocket controller, string method, int? drive = null, string arguments = "") => Send(controller, "{\"event\":\"action\",\"value\":{\"method\":\"" + method + "\",\"arguments\":[" + arguments + "]" + Drive(drive) + "}}");
        /// <summary>
        /// value is inserted as raw JSON, so a string has to come quoted, as "\"TORQUE\"" does.
        /// </summary>
        static Task Set(ClientWebSocket controller, string name, string value, int? drive = null) => Send(controller, "{\"event\":\"set\",\"value\":{\"name\":\"" + name + "\",\"value\":" + value + Drive(drive) + "}}");
        static Func<JsonNode, bool> State(string state) => u => u["State"].ToString() == state;

        /// <summary>Brings the controller to READY whatever an earlier test left.</summary>
        static async Task Ready(ClientWebSocket controller, bool remoteWatchdog)
        {
            // The flag is the inverse of remoteWatchdog; clearing faults and disabling drives then
            // lets the controller settle in READY.
            await Set(controller, "DisableRemoteWatchdog", remoteWatchdog ? "false" : "true");
            await Action(controller, "ClearFaults");
            await Action(controller, "DisableDrives");
            await Next(controller, "update", State("READY"));
        }

        /// <summary>
        /// Posts a master action as a form field and blocks for the response.
        /// </summary>
        HttpResponseMessage Action(string action) => service.Http.PostAsync("/api/v1/master/action", new FormUrlEncodedContent(new Dictionary<string, string> { ["action"] = action })).Result;

        [Fact]
        public async Task BusComesUpWithDrivesAndControllerCycles()
        {
            JsonNode state = service.Get("/api/v1/master/state");
            Assert.Equal("OPERATIONAL", state["bus_state"].ToString());
            // Each slave formatted as id:state, in the order the service lists them.
            Assert.Equal("1:OPERATIONAL 2:OPERATIONAL", string.Join(" ", state["slaves"].AsArray().Select(s => s["id"] + ":" + s["state"])));
            using ClientWebSocket controller = await Open("/api/v1/sockets/controller");
            // the drives are found and put into SPEED mode by the controller's cycles
            JsonNode update = await Next(controller, "update", u => u["Drives"].AsArray().All(d => d["DriveMode"].ToString() == "SPEED"));
            Assert.Equal(2, update["Drives"].AsArray().Count);
            long cycles = (long)update["CycleCounter"];
            // A later update with a higher CycleCounter shows that the cycles go on.
            await Next(controller, "update", u => (long)u["CycleCounter"] > cycles);
        }

        [Fact]
        public void RestApi()
        {
            // The slave count comes back as a bare number.
            Assert.Equal("2", service.Http.GetStringAsync("/api/v1/slaves").Result.Trim());
            JsonNode sdo = service.Get("/api/v1/slaves/1/sdo");
            // Slave 1's object dictionary lists 0x6041 as a UINT named Statusword, and 0x2022 as a
            // RECORD.
            Assert.Contains(sdo.AsArray(), d => (int)d["index"] == 0x6041 && d["datatype"].ToString() == "UINT" && d["name"].ToString() == "Statusword");
            Assert.Contains(sdo.AsArray(), d => (int)d["index"] == 0x2022 && d["objectcode"].ToString() == "RECORD");
            // There is no slave 3, so its SDO list comes back as 204 No Content.
            Assert.Equal(HttpStatusCode.NoContent, service.Http.GetAsync("/api/v1/slaves/3/sdo").Result.StatusCode);
            Assert.Contains("OPERATIONAL", service.Http.GetStringAsync("/api/v1/slaves/2/state").Result);
            Assert.Equal("OPERATIONAL", service.Get("/api/v1/master/state")["bus_state"].ToString());
            // both drives' CiA 402 objects, and slave 1's enable outputs that Program maps in PRE_OP
            JsonNode pdos = service.Get("/api/v1/master/pdomap");
            Assert.Equal(30, pdos.AsArray().Count);
            Assert.Contains(pdos.AsArray(), p => (int)p["SDOValue"]["Descriptor"]["Index"] == 0x2022 && (int)p["SDOValue"]["SubIndex"] == 32 && (int)p["BitLength"] == 8);
            // Every mapped object has a different AddressOffset, so no two entries share a place
            // in the process image.
            Assert.Equal(pdos.AsArray().Count, pdos.AsArray().Select(p => (int)p["AddressOffset"]).Distinct().Count());
            // An unknown action is refused with 400, and the body names it.
            HttpResponseMessage bad = Action("restart");
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
            Assert.Contains("restart", bad.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.NoContent, Action("stop").StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Action("start").StatusCode);
            // The bus has to come back before the next test uses it.
            Until(() => service.Get("/api/v1/master/state")?["bus_state"]?.ToString() == "OPERATIONAL", "bus OPERATIONAL again");
        }

        [Fact]
        public async Task EthercatSocketSendsProcessDataAndSubscribedObjects()
        {
            using ClientWebSocket ws = await Open("/api/v1/socket");
            // Next drops other events, so "state" is looked for only among messages after the
            // first pdo.
            JsonNode pdo = await Next(ws, "pdo");
            Assert.Contains(pdo.AsArray(), p => (int)p["Descriptor"]["Index"] == 0x6041 && p["Value"] != null);
            JsonNode state = await Next(ws, "state");
            Assert.Equal("OPERATIONAL", state["state"].ToString());
            Assert.Equal(2, state["slaves"].AsArray().Count);

            // Index 8226 is 0x2022; the updates then carry that object's entries, of which
            // Values[1] is "Output 1".
            await Send(ws, "{\"event\":\"subscribe\",\"value\":[{\"Slave\":1,\"Index\":8226,\"SubIndex\":0}]}");
            Func<JsonNode, JsonNode> output1 = v => v.AsArray().FirstOrDefault(d => (int)d["Index"] == 0x2022)?["Values"][1];
            JsonNode before = output1(await Next(ws, "sdo", v => output1(v) != null));
            Assert.Equal("Output 1", before["Name"].ToString());
            // XOR with the non-zero 0x5A always yields a value other than the current one, so the
            // update below can only match after the write.
            int value = (int)before["Value"] ^ 0x5A;
            await Send(ws, "{\"event\":\"sdowrite\",\"value\":{\"Slave\":1,\"Index\":8226,\"SubIndex\":1,\"Value\":" + value + "}}");
            // The subscription's next update has to show the written value.
            await Next(ws, "sdo", v => (int?)output1(v)?["Value"] == value);

            await Send(ws, "{\"event\":\"unsubscribe\",\"value\":[{\"Slave\":1,\"Index\":8226,\"SubIndex\":0}]}");
            // After unsubscribing, the sdo updates come as empty lists.
            await Next(ws, "sdo", v => v.AsArray().Count == 0);
        }

        [Fact]
        public async Task ControllerSocketEnablesDrives()
        {
            using ClientWebSocket controller = await Open("/api/v1/sockets/controller");
            await Next(controller, "update");
            await Ready(controller, remoteWatchdog: false);
            // DisableRemoteWatchdog true shows that Ready's set has taken effect.
            JsonNode ready = await Next(controller, "update", u => (bool)u["DisableRemoteWatchdog"]);
            // a member that is not for clients is refused: the cycle counter goes on
            await Set(controller, "CycleCounter", "-1000");
            // One update is skipped, so the next one comes after the refused set has been handled.
            await Next(controller, "update");
            Assert.True((long)(await Next(controller, "update"))["CycleCounter"] >= (long)ready["CycleCounter"]);
            // a property and a method of one drive
            await Set(controller, "DriveMode", "\"TORQUE\"", drive: 1);
            await Next(controller, "update", u => u["Drives"][1]["DriveMode"].ToString() == "TORQUE");
            await Action(controller, "SetDriveModeSpeed", drive: 1);
            await Next(controller, "update", u => u["Drives"][1]["DriveMode"].ToString() == "SPEED");
            // a method with arguments; a property getter called as a method is refused, the socket goes on
            await Action(controller, "Power", drive: 0, arguments: "true");
            // Power(true) switches drive 0 on without enabling operation.
            await Next(controller, "update", u => u["Drives"][0]["OEMState"].ToString() == "SWITCHED_ON");
            await Action(controller, "get_ErrorCode", drive: 0);
            // Power(false) still works after the refused getter call, which shows the socket was
            // not dropped.
            await Action(controller, "Power", drive: 0, arguments: "false");
            await Next(controller, "update", u => u["Drives"][0]["OEMState"].ToString() == "READY_TO_SWITCH_ON");
            // Enabling all drives moves the controller to OPERATIONAL.
            await Action(controller, "EnableDrives");
            JsonNode update = await Next(controller, "update", State("OPERATIONAL"));
            Assert.All(update["Drives"].AsArray(), d => Assert.Equal("OPERATION_ENABLED", d["OEMState"].ToString()));
            // Program switches slave 1's enable output on when the controller is OPERATIONAL
            using ClientWebSocket ws = await Open("/api/v1/socket");
            // Slave 1's 0x2022 subindex 32 has to read 1 in the process data.
            await Next(ws, "pdo", v => v.AsArray().Any(p => (int)p["Descriptor"]["Index"] == 0x2022 && (int)p["SubIndex"] == 32 && (int)p["Value"] == 1));
            await Action(controller, "DisableDrives");
            // Leaves the controller in READY for the next test.
            await Next(controller, "update", State("READY"));
        }

        [Fact]
        public async Task SerialRemoteEnablesDrivesByItsLines()
        {
            using ClientWebSocket controller = await Open("/api/v1/sockets/controller");
            // the panel's heartbeat, on a thread of its own that a busy thread pool can't hold up
            ManualResetEventSlim heartbeatEnds = new ManualResetEventSlim();
            // As the library test shows, A2 followed by four hex digits sets the main target to
            // that value over 65535, so 8000 gives about 0.5, the drive 0 target checked below.
            new Thread(() => { do { service.PanelSends("A28000"); service.PanelSends("A04000"); } while (!heartbeatEnds.Wait(100)); }) { IsBackground = true }.Start();
            // The finally stops the heartbeat even when an assertion fails, so the watchdog check
            // at the end runs without it.
            try
            {
                // The remote watchdog is on, so the controller depends on the panel's heartbeat.
                await Ready(controller, remoteWatchdog: true);
                service.PanelSends("BP0000");
                JsonNode update = await Next(controller, "update", u => u["State"].ToString() == "OPERATIONAL" && Math.Abs((double)u["Drives"][0]["TargetValue"] - 0.5) < 0.01);
                // Drops the earlier panel output, so the wait below sees only new lines.
                service.PanelReceived();
                Until(() => service.PanelReceived().Contains("LS0002\r"), "RUN LED");
                service.PanelSends("BD0003");
                await Next(controller, "update", u => Math.Abs((double)u["Drives"][1]["TargetValue"] - 0.25) < 0.01);
                service.PanelSends("BP0001");
                await Next(controller, "update", State("READY"));
                Until(() => service.PanelReceived().Contains("LS0001\r"), "READY LED");
                service.PanelSends("BP0000");
                await Next(controller, "update", State("OPERATIONAL"));
            }
            finally
            {
                heartbeatEnds.Set();
            }
            // without the panel's heartbeat the controller faults, which disables the drives (the
            // FAULT itself lasts only until the next cycle, too short for the updates to show it)
            await Next(controller, "update", u => u["Drives"].AsArray().All(d => d["OEMState"].ToString() == "READY_TO_SWITCH_ON"));
        }

        [Fact]
        public void SpaIsServedAtRoot()
        {
            // The page at / has to reference the controller socket path.
            HttpResponseMessage response = service.Http.GetAsync("/").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("/api/v1/sockets/controller", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public async Task BusRestartFaultsEnabledDrivesUntilCleared()
        {
            using ClientWebSocket controller = await Open("/api/v1/sockets/controller");
            await Ready(controller, remoteWatchdog: false);
            await Action(controller, "EnableDrives");
            await Next(controller, "update", State("OPERATIONAL"));
            // The stop is done over REST while the drives are enabled.
            Assert.Equal(HttpStatusCode.NoContent, Action("stop").StatusCode);
            // the exchange has ended and the bus is back in INIT
            JsonNode stopped = service.Get("/api/v1/master/state");
            // The master and both slaves all report INIT.
            Assert.Equal("INIT 1:INIT 2:INIT", stopped["bus_state"] + " " + string.Join(" ", stopped["slaves"].AsArray().Select(s => s["id"] + ":" + s["state"])));
            Assert.Equal(HttpStatusCode.NoContent, Action("start").StatusCode);
            // After the restart, both the controller and every drive report FAULT.
            JsonNode update = await Next(controller, "update", u => u["State"].ToString() == "FAULT" && u["Drives"].AsArray().All(d => d["OEMState"].ToString() == "FAULT"));
            // enabling is refused until the fault is cleared
            await Action(controller, "EnableDrives");
            await Action(controller, "ClearFaults");
            await Next(controller, "update", State("READY"));
            // Three further updates still show READY, so the EnableDrives sent during the fault
            // was not carried out later.
            for (int i = 0; i < 3; i++)
                update = await Next(controller, "update");
            Assert.Equal("READY", update["State"].ToString());
            Assert.All(update["Drives"].AsArray(), d => Assert.Equal("READY_TO_SWITCH_ON", d["OEMState"].ToString()));
        }
    }

    public class ECDataTypeConverterTests
    {
        [Fact]
        public void DataTypesConvertToAndFromTheBus()
        {
            // values as the sdowrite event brings them (JSON numbers are long)
            foreach (var (type, value, bytes) in new (ECDataTypes, object, string)[] {
                (ECDataTypes.SINT, -1L, "FF"), (ECDataTypes.INT, -2L, "FEFF"), (ECDataTypes.DINT, -3L, "FDFFFFFF"),
                (ECDataTypes.USINT, 200L, "C8"), (ECDataTypes.UINT, 0x8086L, "8680"), (ECDataTypes.UDINT, 3000L, "B80B0000"),
                (ECDataTypes.REAL, 1.5, "0000C03F"), (ECDataTypes.VISIBLE_STRING, "drive", "6472697665"), (ECDataTypes.NONE, "0a0B", "0A0B") })
            {
                // Examples of the byte layout: INT -2 becomes FE FF (little-endian two's
                // complement), UINT 0x8086 becomes 86 80, and REAL 1.5 (0x3FC00000) becomes 00 00
                // C0 3F.
                Assert.True(ECDataTypeConverter.ToEthercat(type, value, out byte[] raw), type.ToString());
                Assert.Equal(bytes, Convert.ToHexString(raw));
                Assert.True(ECDataTypeConverter.FromEthercat(type, raw, out object back));
                // Compared as text, ignoring case, because NONE takes the hex text "0a0B" and
                // gives back "0A0B".
                Assert.Equal(value.ToString(), back.ToString(), ignoreCase: true);
            }
            // UINT is read back as ushort.
            Assert.Equal(typeof(ushort), ECDataTypeConverter.FromEthercat(ECDataTypes.UINT, new byte[] { 0x27, 0x02 }).GetType());
            // 300 does not fit USINT's range of 0 to 255, so the conversion fails.
            Assert.False(ECDataTypeConverter.ToEthercat(ECDataTypes.USINT, 300L, out _));
            // Two bytes are too few for DINT's four, so the read fails.
            Assert.False(ECDataTypeConverter.FromEthercat(ECDataTypes.DINT, new byte[] { 1, 2 }, out _));
            // The test requires BOOL to be refused from a single byte.
            Assert.False(ECDataTypeConverter.FromEthercat(ECDataTypes.BOOL, new byte[] { 1 }, out _));
        }
    }

    /// <summary>
    /// The library's parts that run without the bus, with a controller that has no master.
    /// </summary>
    public class EthercatLibraryTests
    {
        /// <summary>
        /// Counts Shutdown calls; Initialize and Cycle do nothing, so only the loop itself is
        /// tested.
        /// </summary>
        class Remote : ControllerRemote
        {
            public int Shutdowns;
            /// <summary>
            /// A controller built with null for its master.
            /// </summary>
            public Remote() : base(new Controller(null)) { }
            protected override void Initialize() { }
            protected override void Cycle() { }
            protected override void Shutdown() => Shutdowns++;
        }

        [Fact]
        public void RemoteCyclesAndStops()
        {
            // the cycle interval as it comes
            Remote remote = new Remote();
            // Start runs the cycle loop, which keeps raising CycleCounter.
            remote.Start();
            EthercatTests.Until(() => remote.CycleCounter > 0, "a cycle");
            // a stop within a cycle interval longer than 250 ms waits for the loop, which shuts down
            remote.CycleIntervall = 1;
            long cycles = remote.CycleCounter;
            EthercatTests.Until(() => remote.CycleCounter > cycles, "the next cycle");
            remote.Stop();
            // Stop has to call Shutdown exactly once.
            Assert.Equal(1, remote.Shutdowns);
        }

        [Fact]
        public void SerialRemoteStopsAndStartsAgain()
        {
            // A pseudo-terminal of its own, separate from the fixture's.
            int panel = EthercatFixture.posix_openpt(0x102); // O_RDWR | O_NOCTTY
            EthercatFixture.grantpt(panel);
            EthercatFixture.unlockpt(panel);
            StupidSerialRemote remote = new StupidSerialRemote(new Controller(null), Marshal.PtrToStringAnsi(EthercatFixture.ptsname(panel)));
            // Two rounds show the remote can start again after Stop.
            foreach (string knob in new[] { "8000", "FFFF" })
            {
                remote.Start();
                byte[] line = Encoding.ASCII.GetBytes("A2" + knob + "\r\n");
                // Writes the line on every poll until the target matches: 8000 gives 32768/65535 ≈
                // 0.500008 and FFFF gives 1.0.
                EthercatTests.Until(() => EthercatFixture.write(panel, line, line.Length) > 0 && Math.Abs(remote.MainTarget - Convert.ToInt32(knob, 16) / 65535.0) < 1e-9, "the main target " + knob);
                // Shutdown closes the port while the receiver reads
                remote.Stop();
            }
            EthercatFixture.close(panel);
            // the LEDs' bits are told apart
            Assert.False(StupidLEDs.ERROR.HasFlag(StupidLEDs.LOAD100));
        }

        [Fact]
        public void PidLoopClearStartsAfresh()
        {
            // The measured value is always 0 against a set point of 1, so each Loop sees the same
            // error.
            PIDControlLoop loop = new PIDControlLoop(new Controller(null), () => 0) { SetPoint = 1 };
            loop.Loop();
            // The output of one Loop from a fresh state.
            double first = loop.Output;
            loop.Loop();
            // Clear resets the state built up by earlier loops, so the next Loop gives the same
            // output as the first.
            loop.Clear();
            loop.Loop();
            Assert.Equal(first, loop.Output);
        }

        [Fact]
        public void ServiceDescriptorMarshalsFromNative()
        {
            // as the native side fills it: the name inline after the numbers
            IntPtr native = Marshal.AllocHGlobal(Marshal.SizeOf<dto_servicedescriptor>());
            try
            {
                byte[] name = Encoding.ASCII.GetBytes("Statusword\0");
                // The bytes are copied at the name field's offset, and the trailing NUL ends the
                // string.
                Marshal.Copy(name, 0, native + (int)Marshal.OffsetOf<dto_servicedescriptor>("name"), name.Length);
                // Reading the struct back has to yield the name as text.
                Assert.Equal("Statusword", Marshal.PtrToStructure<dto_servicedescriptor>(native).name.ToString());
            }
            finally
            {
                // Freed in finally, so the memory is released even when the assertion fails.
                Marshal.FreeHGlobal(native);
            }
        }
    }
}
