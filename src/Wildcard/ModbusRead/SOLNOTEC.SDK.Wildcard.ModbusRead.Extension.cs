/*
 * Reads Modbus TCP points and raises driver events from them. Configuration rows (Entry, Match
 * Type, Number, Scale) are parsed by handleValue into PointInfo records. applyPoints then swaps in
 * the whole list together with host, port and slave ID under _lockPoints. The poll timer calls
 * doPoll, which snapshots those values, connects, reads each distinct address once and
 * disconnects. It then updates device availability and, back under the lock, decides which rows
 * fire. A row without a Scale fires whenever its value changes, a row with a comparison fires when
 * the comparison turns true, and events are raised outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Wildcard.ModbusRead
{
    public class Extension : CPLLCSDKExtension
    {
        private readonly object _lockPoints = new object();
        /// <summary>
        /// Set first in Dispose; doPoll and handleDevice check it so a poll still running during
        /// teardown stops touching the device.
        /// </summary>
        private volatile bool _cancellation = false;
        private CPLLCSDKDeviceEventList device = null;
        /// <summary>
        /// Always replaced as a whole and never modified in place. doPoll can therefore iterate a
        /// snapshot outside the lock and detect a swap by reference.
        /// </summary>
        private List<PointInfo> _points = new List<PointInfo>();
        private string _host = string.Empty;
        private int _port = 0;
        /// <summary>
        /// Sent with every read; applyPoints clamps it to 0..255.
        /// </summary>
        private byte _slaveID = 0;

        private SOLNOTECModbus Modbus = null;
        private SOLNOTECPolling poll = null;

        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, defaultDevice(), defaultSettings(), "SOLNOTEC.SDK.Wildcard.ModbusRead")
        {
            try
            {
                onConsole?.Invoke(string.Format("Extension({0}) | isTesting = {1}", _module, isTesting));

                Modbus = new SOLNOTECModbus();
                Modbus.onConsole = isTesting ? toConsole : null;
                Modbus.onException = onException;

                poll = new SOLNOTECPolling();
                poll.onConsole = isTesting ? toConsole : null;
                poll.onException = onException;
                // The poll timer drives every read cycle; its interval is only set once
                // ApplyConfigurationItems starts it.
                poll.onTimedout = doPoll;

                device = new CPLLCSDKDeviceEventList(this, Device, 20);
                device.onConsole = toConsole;
                device.onException = onException;
                // Each event row holds these four columns, and handleValue reads them by position.
                device.Parameters = new string[]
                {
                    "Entry",
                    "Match Type",
                    "Number",
                    "Scale"
                };
                device.Example = "95 | != | 9 | Coils";
                // Assigned before establishAttributes, which receives ApplyConfigurationItems as
                // its apply callback; Link comes last, once attributes and properties exist.
                device.addAttributes = addScriptItems;
                device.establishAttributes(ApplyConfigurationItems);
                device.establishProperties();
                device.Link();
            }
            catch (Exception e)
              {
                onException("Extension()", e);
              }
        }

        public override void Dispose()
        {
            onConsole?.Invoke("Dispose()");

            // Raised before poll, Modbus and device are disposed, so a poll in progress stops
            // updating the device first.
            _cancellation = true;

            poll?.Dispose();
            Modbus?.Dispose();

            device?.Dispose();

            base.Dispose();
        }

        public override void debuggingChanged(bool on)
        {
            onConsole?.Invoke(string.Format("debuggingChanged({0}) - {1}", _module, on));

            if (Modbus != null)
                Modbus.onConsole = on ? toConsole : null;

            if (poll != null)
                poll.onConsole = on ? toConsole : null;
        }

        private static SOLNOTECBaseDevice defaultDevice()
        {
            return new SOLNOTECBaseDevice()
            {
                Name = "SOLNOTEC.SDK.Wildcard.ModbusRead",
                URL = "modbus.tcp.read"
            };
        }

        private static CPLLCSDKDeviceSettings defaultSettings()
        {
            return new CPLLCSDKDeviceSettings()
            {
                isExtension = true,

                licenseKey = "CPL-P3C-LBS-MBR3",
                licenseBundle = "CPL-02CC-4311-P3CG",

                isDevice = false,

                isTcp = true,
                defHost = "0.0.0.0",
                defPort = 502,

                uiTitle = "SOLNOTEC.SDK.Wildcard.ModbusRead",
                iconClose = "Exit_24",

                promptScreen = true,

                defHome = false,
                defRoom = true
            };
        }

        /// <summary>
        /// Adds the slave ID (default 1, range 0 to 255) and the polling interval (default 30 s,
        /// range 30 to 3600 s).
        /// </summary>
        private void addScriptItems()
        {
            onConsole?.Invoke("addScriptItems()");

            Definition.addNumber("SlaveID",
                                 "Hex Slave ID",
                                 "Hexadecimal Slave ID for slave devices", 1, 0, 255, true, false);

            Definition.addPollingSeconds(30, 30, 3600, "Polling in Seconds to read points values", null);
        }

        /// <summary>
        /// One poll cycle. Configuration is snapshotted under the lock, the network reads happen
        /// without holding it, and the results are applied under the lock only if the snapshot is
        /// still current.
        /// </summary>
        private void doPoll()
        {
            onConsole?.Invoke("doPoll()");

            List<PointInfo> points = null;
            string host;
            int port;
            byte slaveID;

            lock (_lockPoints)
            {
                points = _points;
                host = _host;
                port = _port;
                slaveID = _slaveID;
            }

            // With no configured rows, no connection is made and the timer gets neither Succeeded
            // nor Failed.
            if (points.Count == 0 || _cancellation)
                return;

            if (!Modbus.Connect(host, port))
            {
                onConsole?.Invoke("doPoll() | connection failed | " + Modbus.lastError);
                poll.Failed();
                handleDevice(false);
                return;
            }

            var readValues = new Dictionary<string, int?>();
            bool connectionGood = false;

            foreach (PointInfo point in points)
            {
                // Rows sharing an address share a read. Example: two rows on Holding 40 both map
                // to "Holding:40", so only one request is sent; a failed read stores null under
                // that key.
                string key = string.Format("{0}:{1}", point.Match_Type, point.Number);

                if (readValues.ContainsKey(key))
                    continue;

                int? value = getValue(slaveID, point.Match_Type, point.Number);
                
                if (value != null)
                    connectionGood = true;
                else
                    onConsole?.Invoke("doPoll() | read failed | " + key + " | " + Modbus.lastError);

                readValues[key] = value;
            }

            // The connection is closed every cycle and reopened on the next poll.
            Modbus.Disconnect();

            if (connectionGood)
                poll.Succeeded();
            else
                poll.Failed();

            handleDevice(connectionGood);

            var triggers = new List<int>();
            lock (_lockPoints)
            {
                // If applyPoints swapped in a new list during the reads, these results are
                // discarded and the new rows start fresh on the next poll.
                if (points != _points)
                    return;

                foreach (PointInfo point in points)
                {
                    int? value = readValues[ string.Format("{0}:{1}", point.Match_Type, point.Number) ];
                    if (!value.HasValue)
                        continue;

                    // For a row without a Scale, condition means the value changed since the last
                    // reading. For a comparison row, it is the comparison result against Operand.
                    bool condition = point.Scale == string.Empty ? (point.Value.HasValue && (point.Value.Value != value.Value)) : valueCheck(point.Scale, value.Value, point.Operand);

                    // Nothing fires on a row's first reading, since Value is still null. A
                    // comparison row fires only on a false-to-true edge. Example with "> 100":
                    // readings 90, 150, 160, 80, 120 fire at 150 and 120 only. A row without a
                    // Scale fires on every change, e.g. 5 then 7.
                    if (point.Value != null && condition && !(point.Scale != string.Empty && point.Condition))
                        triggers.Add(point.MemberID);

                    point.Condition = condition;
                    point.Value = value.Value;
                }
            }

            // Checked again because Dispose may have started while the reads were running.
            if (_cancellation)
                return;

            foreach (int memberID in triggers)
            {
                bool invoked = device.trigger(memberID);

                onConsole?.Invoke(string.Format("doPoll() | triggered | {0} | {1} | {2}", _module, memberID, invoked));
            }
        }

        /// <summary>
        /// Updates the device only when availability actually changes and no teardown is in
        /// progress.
        /// </summary>
        private void handleDevice(bool connectionGood)
        {
            onConsole?.Invoke(string.Format("handleDevice({0}) | {1} | isAvailable = {2}", _module, connectionGood, Device.isAvailable));

            if ((Device.isAvailable == connectionGood) || _cancellation)
                return;

            Device.isAvailable = connectionGood;
            device.update();
        }

        /// <summary>
        /// Reads one item at Number. Bits become 0 or 1, and a register becomes its unsigned value
        /// from 0 to 65535. The default branch serves Input, the only other type handleValue
        /// produces. Returns null when the read returns null.
        /// </summary>
        private int? getValue(byte slaveID, string Match_Type, int Number)
        {
            onConsole?.Invoke(string.Format("getValue({0}) | {1} | {2}", _module, Match_Type, Number));

            switch (Match_Type)
            {
                case "Coils":
                    {
                        bool[] coils = Modbus.ReadCoils(slaveID, Number, 1);
                        if (coils != null)
                            return coils[0] ? 1 : 0;
                    }
                    break;

                case "Discrete":
                    {
                        bool[] pins = Modbus.ReadDiscrete(slaveID, Number, 1);
                        if (pins != null)
                            return pins[0] ? 1 : 0;
                    }
                    break;

                case "Holding":
                    {
                        ushort[] regs = Modbus.ReadHolding(slaveID, Number, 1);
                        if (regs != null)
                            return regs[0];
                    }
                    break;

                default:
                    {
                        ushort[] regs = Modbus.ReadInput(slaveID, Number, 1);
                        if (regs != null)
                            return regs[0];
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Any Scale not listed, including "==", falls through to equality. Example: "&gt;" with
        /// value 150 and other 100 gives true.
        /// </summary>
        private static bool valueCheck(string Scale, int value, int other)
        {
            switch (Scale)
            {
                case "!=":
                    return (value != other);
                case ">":
                    return (value > other);
                case ">=":
                    return (value >= other);
                case "<":
                    return (value < other);
                case "<=":
                    return (value <= other);
            }
            return (value == other);
        }

        /// <summary>
        /// Parses every row into a new list, so each PointInfo starts with Value null and the first
        /// poll after a reapply only primes the rows.
        /// </summary>
        private void applyPoints()
        {
            onConsole?.Invoke("applyPoints()");

            var points = new List<PointInfo>();

            for (int v = 1; v <= device.Number; v++)
            {
                string[] values = device.getValues(v);

                var point = handleValue(v, values);
                if (point != null)
                    points.Add(point);
            }

            string host = (Definition.getString("Host") ?? string.Empty).Trim();
            long portLong = Definition.getLong("Port");
            // Clamped to a byte, e.g. 300 becomes 255 and -5 becomes 0.
            byte slaveID = (byte)Math.Max(0, Math.Min(255, Definition.getLong("SlaveID")));

            lock (_lockPoints)
            {
                _points = points;
                _host = host;
                // The port range 1..65535 is checked by validHostPort, not here.
                _port = (int)portLong;
                _slaveID = slaveID;
            }
        }

        /// <summary>
        /// Returns null for a blank Entry or an invalid row, which leaves that row out of polling.
        /// Match Type and Scale are lowercased so comparisons below ignore case.
        /// </summary>
        private PointInfo handleValue(int MemberID, string[] values)
        {
            onConsole?.Invoke(string.Format("handleValue({0}) | {1}", _module, MemberID));

            string Entry = values.Length > 0 ? values[0].Trim() : string.Empty;
            string Match_Type = values.Length > 1 ? values[1].Trim().ToLowerInvariant() : string.Empty;
            string Number = values.Length > 2 ? values[2].Trim() : string.Empty;
            string Scale = values.Length > 3 ? values[3].Trim().ToLowerInvariant() : string.Empty;

            if (Entry == string.Empty)
            {
                if (Match_Type != string.Empty || Number != string.Empty || Scale != string.Empty)
                    onConsole?.Invoke(string.Format("handleValue({0}) | {1} | empty Entry but non-empty Match Type, Number, or Scale", _module, MemberID));

                return null;
            }

            // Accepted spellings are coil or coils, discrete, holding or register, and input.
            if (Match_Type == "coil" || Match_Type == "coils")
                Match_Type = "Coils";
            else if (Match_Type == "discrete")
                Match_Type = "Discrete";
            else if (Match_Type == "holding" || Match_Type == "register")
                Match_Type = "Holding";
            else if (Match_Type == "input")
                Match_Type = "Input";

            if (Match_Type != "Coils" && Match_Type != "Discrete" && Match_Type != "Holding" && Match_Type != "Input")
            {
                onConsole?.Invoke(string.Format("handleValue({0}) | {1} | in {2} found unrecognized Match Type {3}", _module, MemberID, Entry, Match_Type));
                return null;
            }

            int NumberInt;
            if (!int.TryParse(Number, NumberStyles.Integer, CultureInfo.InvariantCulture, out NumberInt) || NumberInt < 0 || NumberInt > 65535)
            {
                onConsole?.Invoke(string.Format("handleValue({0}) | {1} | in {2} found invalid point Number {3}", _module, MemberID, Entry, Number));
                return null;
            }

            var point = new PointInfo()
            {
                MemberID = MemberID,
                Entry = Entry,
                Match_Type = Match_Type,
                Number = NumberInt,
                Scale = string.Empty
            };

            // With no Scale, the row fires on any change of value.
            if (Scale == string.Empty)
                return point;

            // Bit types take only a boolean word or digit as Scale, always compared with ==.
            // Example: "on" gives operand 1.
            if (Match_Type == "Coils" || Match_Type == "Discrete")
            {
                point.Scale = "==";

                if (Scale == "true" || Scale == "on" || Scale == "1")
                    point.Operand = 1;
                else if (Scale == "false" || Scale == "off" || Scale == "0")
                    point.Operand = 0;
                else
                {
                    onConsole?.Invoke(string.Format("handleValue({0}) | {1} | in {2} found unrecognized Scale {3}", _module, MemberID, Entry, Scale));
                    return null;
                }

                return point;
            }

            // Two-character operators come before the one-character ones they start with. Thus ">=
            // 100" becomes ">=" with operand 100, not ">" with "= 100". Text without an operator,
            // e.g. "250", is treated as "==" 250.
            string[] comparisons = new string[] { "!=", ">=", "<=", ">", "<", "==" };

            foreach (string comparison in comparisons)
            {
                if (Scale.StartsWith(comparison, StringComparison.Ordinal))
                {
                    point.Scale = comparison;
                    Scale = Scale.Substring(comparison.Length).Trim();
                    break;
                }
            }

            if (point.Scale == string.Empty)
                point.Scale = "==";

            int ScaleInt;
            // The operand must fit the 0..65535 range a register can hold.
            if (!int.TryParse(Scale, NumberStyles.Integer, CultureInfo.InvariantCulture, out ScaleInt) || ScaleInt < 0 || ScaleInt > 65535)
            {
                onConsole?.Invoke(string.Format("handleValue({0}) | {1} | in {2} found unrecognized Operand {3}", _module, MemberID, Entry, Scale));
                return null;
            }

            point.Operand = ScaleInt;
            return point;
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke(string.Format("ApplyConfigurationItems({0},{1}) | {2}", _module, action, stepId));

                if (stepId == "EstablishedViewInitialStep")
                    return null;

                base.ApplyConfigurationItems(action, stepId, values);

                // Host and port are checked only for a transitional apply or a non-transitional
                // apply on ConfigurationStep.
                bool reapply = (((action == DataDrivenConfigurationController.ApplyConfigurationAction.ApplyInTransition)) || ((action == DataDrivenConfigurationController.ApplyConfigurationAction.ApplyNonTransitional) && (stepId == "ConfigurationStep")));

                // If invalidIPAddress records an entry in eDict, the count check below fails and
                // the points are not established.
                if (eDict.Count == 0 && reapply && !validHostPort())
                    invalidIPAddress();

                // Actions, events and points are set up before the poll starts, so the immediate
                // PollNow already reads the new list.
                if (eDict.Count == 0)
                {
                    device.RetrieveAttributes();
                    device.establishActions();
                    device.establishEvents();

                    device.handleInitialization();

                    applyPoints();

                    poll.Start(Definition.getPollingSeconds(null));
                    poll.PollNow();

                    RaiseDefinitionChangedEvent();
                    onEnd();
                    onConsole?.Invoke("ApplyConfigurationItems() | exiting ... valid points");
                }
            }
            catch (Exception e)
            {
                // Errors are logged, and the accumulated error state is still returned below.
                onException("ApplyConfigurationItems()", e);
            }
            return handleApplyConfigurationItemsReturn();
        }

        private bool validHostPort()
        {
            onConsole?.Invoke("validHostPort()");

            string Host = (Definition.getString("Host") ?? string.Empty).Trim();
            long Port = Definition.getLong("Port");

            // True only when the trimmed host is non-empty and the port lies in 1..65535.
            return
                (
                    (!string.IsNullOrEmpty(Host)) &&
                    (Port >= 1 && Port <= 65535)
                );
        }

        public override void onInitialize()
        {
            onConsole?.Invoke("onInitialize()");
            device.updateUIInitialize();
        }

        public override void onUpdate()
        {
            onConsole?.Invoke("onUpdate()");
            device.updateUI();
        }

        /// <summary>
        /// Per-row state. After creation it is only read and written under _lockPoints.
        /// </summary>
        private sealed class PointInfo
        {
            public int MemberID;
            public string Entry;
            public string Match_Type;
            public int Number;
            public string Scale;
            public int Operand;
            /// <summary>
            /// Stays null until the first successful read, so that first reading never fires.
            /// </summary>
            public int? Value;
            /// <summary>
            /// Previous comparison or change result; for comparison rows it suppresses repeat
            /// firing while the condition stays true.
            /// </summary>
            public bool Condition;
        }
    }
}
