/*
 * A device whose configuration is a list of rows, each raising its own automation event. The rows
 * are text items Event1..EventN; their events carry the same ids.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device {

    /// <summary>
    /// establishActions, establishEvents, updateUI and getValues read _rows, which only
    /// RetrieveAttributes fills, so it has to run before them after each apply.
    /// </summary>
    public class CPLLCSDKDeviceEventList : IDisposable {
        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECBaseDevice _device;
        /// <summary>
        /// Maps a row number to the action that raises that row's event; only rows whose first
        /// field is non-empty get one.
        /// </summary>
        private readonly Dictionary<int, Action> _actions = new Dictionary<int, Action>();
        private readonly string[] _rows;
        private bool _initialized = false;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Adds the driver's own configuration items after the rows.
        /// </summary>
        public Action addAttributes;
        public string[] Parameters = new string[0];
        public string Example = string.Empty;

        public CPLLCSDKDeviceEventList(ICPLLCOwner owner, SOLNOTECBaseDevice device, int number) {
            _owner = owner;
            _device = device;
            Number = number;
            // Index 0 is left unused so that rows keep the numbers 1..Number of their items and
            // events.
            _rows = new string[number + 1];
        }

        public int Number { get; }

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc apply) {
            onConsole?.Invoke("establishAttributes()");

            CPLLCSDKExtensionDefinition definition = _owner.Definition;
            CPLLCSDKDeviceSettings settings = _owner.Settings;

            // Items are declared in this order: LicenseKey, then Host and Port for TCP devices
            // only, then the rows, then the driver's own items; only after that is the
            // configuration handed to the owner.
            definition.addText("LicenseKey", "License Key", "License key of this driver", null);
            if (settings.isTcp) {
                definition.addText("Host", "Host", "Host name or IP address of the device", settings.defHost);
                // Port is a required decimal number in 1..65535, so the base's apply reports it
                // when it is empty or out of range.
                definition.addNumber("Port", "Port", "TCP port of the device", settings.defPort, 1, 65535, false, true);
            }
            for (int v = 1; v <= Number; v++)
                definition.addText(id(v), "Event " + v, string.Join(" | ", Parameters) + ", e.g. " + Example, null);

            addAttributes?.Invoke();
            _owner.establishConfiguration(apply);
        }

        public void RetrieveAttributes() {
            onConsole?.Invoke("RetrieveAttributes()");
            for (int v = 1; v <= Number; v++)
                _rows[v] = (_owner.Definition.getString(id(v)) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Row v split on '|', in the order of Parameters.
        /// </summary>
        public string[] getValues(int v) {
            // An empty row splits into one empty field, which entry treats as an unused row.
            return _rows[v].Split('|');
        }

        public void establishActions() {
            onConsole?.Invoke("establishActions()");
            // Actions are rebuilt from scratch, so a row that has been cleared since the last pass
            // loses its action.
            _actions.Clear();
            for (int v = 1; v <= Number; v++) {
                string eventID = id(v);
                // Example: a row "Doorbell | 5" has the entry "Doorbell", so row 1 gets an action
                // that raises "Event1".
                if (entry(v) != string.Empty)
                    _actions[v] = () => _owner.Entity.RaiseEvent(eventID);
            }
        }

        public void establishEvents() {
            onConsole?.Invoke("establishEvents()");
            // The host's event table is emptied and refilled, so it lists exactly the non-empty
            // rows, each labelled by its first field, e.g. Event1 to "Doorbell".
            Dictionary<string, string> events = _owner.Definition.Args.Definition.Events;
            events.Clear();
            for (int v = 1; v <= Number; v++) {
                if (entry(v) != string.Empty)
                    events[id(v)] = entry(v);
            }
        }

        /// <summary>
        /// Runs the row's action; false when there is none or the owner is unlicensed.
        /// </summary>
        public bool trigger(int memberID) {
            onConsole?.Invoke(string.Format("trigger({0}) | isLicensed = {1}", memberID, _owner.isLicensed));

            Action action;
            // The licence check comes first, so an unlicensed owner never runs an action, even for
            // a configured row.
            if (!_owner.isLicensed || !_actions.TryGetValue(memberID, out action))
                return false;
            try {
                action();
                return true;
            }
            catch (Exception e) {
                // An action that throws is reported and counted as not triggered.
                onException?.Invoke("trigger()", e);
                return false;
            }
        }

        public void establishProperties() {
            onConsole?.Invoke("establishProperties()");
            _owner.publishUI("Title", _owner.Settings.uiTitle);
            _owner.publishUI("IconClose", _owner.Settings.iconClose);
        }

        public void updateUIInitialize() {
            onConsole?.Invoke("updateUIInitialize()");
            establishProperties();
            updateUI();
        }

        public void updateUI() {
            onConsole?.Invoke("updateUI()");
            // Status and the Line values go through publishUI, so they stop once the owner
            // suppresses UI properties; Online in Link goes to the entity directly.
            _owner.publishUI("Status", _device.isAvailable ? "Online" : "Offline");
            for (int v = 1; v <= Number; v++)
                _owner.publishUI("Line" + v, _rows[v]);
        }

        public void handleInitialization() {
            onConsole?.Invoke(string.Format("handleInitialization() | initialized = {0}", _initialized));
            // Only the first call runs onInitialize; every later call runs onUpdate instead.
            if (_initialized) {
                _owner.onUpdate();
                return;
            }
            _initialized = true;
            _owner.onInitialize();
        }

        public void update() {
            onConsole?.Invoke("update()");
            Link();
            updateUI();
        }

        /// <summary>
        /// Publishes the device's state to the host.
        /// </summary>
        public void Link() {
            onConsole?.Invoke("Link()");
            _owner.Entity.PublishProperty("Online", _device.isAvailable);
        }

        public void Dispose() {
            onConsole?.Invoke("Dispose()");
            // After this, trigger returns false for every row until establishActions runs again.
            _actions.Clear();
        }

        private static string id(int v) {
            return "Event" + v;
        }

        private string entry(int v) {
            // Only the first '|' field, trimmed, names the row's event; the other fields are left
            // to callers of getValues.
            return getValues(v)[0].Trim();
        }
    }
}
