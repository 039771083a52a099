/*
 * Runs the Modbus driver end to end against the local ModbusSlave. The tests cover polling and
 * event rows, the SOLNOTECModbus client on its own, configuration errors, licensing, the platform
 * debug flag and the mode interlock. Tests that need a device open the slave on port 0 and pass on
 * the port the system chose, so they never clash over a fixed port.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Wildcard.ModbusRead;
using SOLNOTEC.Support;
using Xunit;

namespace ModbusReadTests
{
    public class ModbusReadTests
    {
        /// <summary>
        /// An event row: the id, then name | table | address and an optional condition; here the
        /// condition is coil 5 being on.
        /// </summary>
        private const string row = "Event1=Pump | coil | 5 | on";

        [Fact]
        public void PollsTheSlaveAndRaisesTheRowsEvents()
        {
            var slave = new ModbusSlave(0);
            slave.Set("coil", 5, 0);
            slave.Set("holding", 40, 90);
            slave.Set("input", 3, 4);

            using var host = new Host();
            // Event4 names the table "coils" and Event5 "relay"; both still appear among the
            // definition's events, and only Event4 is ever expected to fire.
            Assert.Null(host.apply("Host=127.0.0.1", "Port=" + slave.Port, "SlaveID=1", row, "Event2=Level | holding | 40 | > 100", "Event3=Count | input | 3", "Event4=Valve | coils | 6", "Event5=Bad | relay | 1"));
            Assert.Equal(new[] { "Event1", "Event2", "Event3", "Event4", "Event5" }, host.Args.Definition.Events.Keys);
            // The first poll sees coil 5 off, 90 not above 100 and input 3 at 4, so Online turns
            // true without any event.
            Assert.True(host.waitFor(() => true.Equals(host.Values.GetValueOrDefault("Online"))));
            Assert.Empty(host.Events);

            // Each change now meets a row: coil 5 on, 150 above 100, input 3 moving from 4 to 7
            // for the row without a condition, and coil 6 on; all four events are expected, in row
            // order, from one poll.
            slave.Set("coil", 5, 1);
            slave.Set("holding", 40, 150);
            slave.Set("input", 3, 7);
            slave.Set("coil", 6, 1);
            host.pollNow();
            Assert.True(host.waitFor(() => host.Events.Count == 4));
            Assert.Equal(new[] { "Event1", "Event2", "Event3", "Event4" }, host.Events);

            // Holding 160 is still above 100, so Event2 is not expected again, while input 3
            // moving to 8 raises Event3 a second time.
            slave.Set("holding", 40, 160);
            slave.Set("input", 3, 8);
            host.pollNow();
            Assert.True(host.waitFor(() => host.Events.Count == 5));
            Assert.Equal("Event3", host.Events[4]);

            // With the slave gone the next poll fails: Online turns false and no event is raised.
            slave.Dispose();
            host.pollNow();
            Assert.True(host.waitFor(() => false.Equals(host.Values["Online"])));
            Assert.Equal(5, host.Events.Count);
        }

        [Fact]
        public void ModbusClientReadsEachTableAndFails()
        {
            var slave = new ModbusSlave(0);
            slave.Set("coil", 1, 1);
            slave.Set("discrete", 9, 1);
            slave.Set("holding", 40, 65535);
            slave.Set("input", 3, 258);

            using var modbus = new SOLNOTECModbus();
            // Reading before Connect gives null instead of throwing.
            Assert.Null(modbus.ReadCoils(1, 1, 1));
            Assert.True(modbus.Connect("127.0.0.1", slave.Port));
            // Coil 1 is the only one set, so addresses 0 to 2 read false, true, false.
            Assert.Equal(new[] { false, true, false }, modbus.ReadCoils(1, 0, 3));
            Assert.Equal(new[] { false, true }, modbus.ReadDiscrete(1, 8, 2));
            Assert.Equal(new ushort[] { 65535, 0 }, modbus.ReadHolding(1, 40, 2));
            // 258 is 0x0102, which reads back whole only if the high byte comes first.
            Assert.Equal(new ushort[] { 258 }, modbus.ReadInput(1, 3, 1));
            // 65535 plus 2 runs past the last address, so the slave answers with exception 2; the
            // client returns null and names the code in lastError.
            Assert.Null(modbus.ReadInput(1, 65535, 2));
            Assert.Contains("exception code 2", modbus.lastError);

            slave.Dispose();
            // The stopped listener refuses the connection, and the failure leaves a message in
            // lastError.
            Assert.False(modbus.Connect("127.0.0.1", slave.Port));
            Assert.NotEmpty(modbus.lastError);
        }

        [Fact]
        public void ConfigurationErrorsComeBackOnTheirItems()
        {
            using var host = new Host();
            // Each bad value is reported under its own item: a blank Host, port 0, and slave id
            // 100, which is the only key in its result.
            Assert.Contains("Host", host.apply("Host= ", "Port=502", row).Keys);
            Assert.Contains("Port", host.apply("Host=127.0.0.1", "Port=0", row).Keys);
            Assert.Equal(new[] { "SlaveID" }, host.apply("Host=127.0.0.1", "Port=502", "SlaveID=100", row).Keys);
            // No failed apply defines any event.
            Assert.Empty(host.Args.Definition.Events);

            // The test expects "FF" to be accepted as a slave id, and only then is the row's name
            // defined.
            Assert.Null(host.apply("Host=127.0.0.1", "Port=502", "SlaveID=FF", row));
            Assert.Equal("Pump", host.Args.Definition.Events["Event1"]);
        }

        [Fact]
        public void TrialIsLicensedAndARefusedKeyChangesNothing()
        {
            // The driver starts licensed; the licence server stub refuses every key, so a key
            // given in the configuration leaves the licence as it was and the apply still
            // succeeds.
            using var host = new Host();
            Assert.True(host.Driver.isLicensed);
            Assert.Null(host.apply("Host=127.0.0.1", "Port=502", "LicenseKey=ABCD-EFGH-IJKL-MNOP", row));
            Assert.True(host.Driver.isLicensed);
        }

        [Fact]
        public void AnExpiredTrialRaisesNoEvent()
        {
            using var host = new Host();
            host.apply("Host=127.0.0.1", "Port=502", row);
            Extension driver = host.Driver;
            // Swaps in a new LicenseKey whose onLicensed counts its calls and passes each on to
            // the original's, then disposes the original so only the new key is in effect.
            LicenseKey original = driver.license;
            int calls = 0;
            var key = new LicenseKey(typeof(Extension).Assembly, 1);
            key.onLicensed = () => { Interlocked.Increment(ref calls); original.onLicensed(); };
            driver.license = key;
            original.Dispose();

            // An event list of one row for this driver; RetrieveAttributes and establishActions
            // run before any trigger.
            var rows = new CPLLCSDKDeviceEventList(driver, driver.Device, 1);
            rows.RetrieveAttributes();
            rows.establishActions();
            // The first trigger raises Event1; after that the test expects isLicensed to be
            // published as false, later triggers to be refused, and onLicensed to run exactly
            // once.
            Assert.True(rows.trigger(1));

            Assert.True(host.waitFor(() => false.Equals(host.Values.GetValueOrDefault("isLicensed"))));
            Assert.False(driver.isLicensed);
            Assert.False(rows.trigger(1));
            Assert.Equal(new[] { "Event1" }, host.Events);
            Assert.Equal(1, calls);
        }

        /// <summary>
        /// Records every debuggingChanged call; the list is locked because the test sets only a
        /// flag, so the calls come from the driver's own thread.
        /// </summary>
        private class Watched : Extension
        {
            public readonly List<bool> changes = new List<bool>();

            public Watched(DriverImplementationResources resources) : base(new DriverControllerCreationArgs(), resources)
            {
            }

            public override void debuggingChanged(bool on)
            {
                base.debuggingChanged(on);
                lock (changes)
                    changes.Add(on);
            }
        }

        [Fact]
        public void PlatformDebugFlagTurnsDebuggingOnAndOff()
        {
            var resources = new DriverImplementationResources();
            using var driver = new Watched(resources);
            Assert.False(driver.isTesting);

            // Only the flag on the resources is set; the driver is expected to notice it by itself
            // within 10 seconds and call debuggingChanged.
            resources.InitLogger.DebugEnabled = true;
            Assert.True(SpinWait.SpinUntil(() => driver.changes.Count == 1, 10000));
            Assert.True(driver.isTesting);

            resources.InitLogger.DebugEnabled = false;
            Assert.True(SpinWait.SpinUntil(() => driver.changes.Count == 2, 10000));
            Assert.False(driver.isTesting);
            Assert.Equal(new[] { true, false }, driver.changes);
        }

        [Fact]
        public void InterlockSelectsOneModeAtATime()
        {
            using var host = new Host();
            // Creating the interlock publishes all four modes as false.
            var modes = new CPLLCSDKDeviceListInterlock(host.Driver, new SOLNOTECListButtonsDevice() { Name = "Modes" }, "Mode", 4);
            Assert.Equal(new object[] { false, false, false, false }, new[] { "Mode 1", "Mode 2", "Mode 3", "Mode 4" }.Select(mode => host.Values[mode]));

            modes.setMode("Mode 2");
            Assert.Equal("Mode 2", modes.Current);
            Assert.Equal(true, host.Values["Mode 2"]);

            // Selecting a mode publishes false for the previous one and true for the new one.
            modes.setMode("Mode 3");
            Assert.Equal(false, host.Values["Mode 2"]);
            Assert.Equal(true, host.Values["Mode 3"]);

            // An unknown mode clears Current to an empty string and turns the previous mode off.
            modes.setMode("Mode 9");
            Assert.Equal(string.Empty, modes.Current);
            Assert.Equal(false, host.Values["Mode 3"]);
        }
    }
}
