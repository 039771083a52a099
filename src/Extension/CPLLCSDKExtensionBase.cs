/*
 * The entity that the host loads for an extension. It holds the device, settings and configuration
 * items; ApplyConfigurationItems stores the host's values, marks the changed ones and records the
 * numbers out of range in eDict, which handleApplyConfigurationItemsReturn hands back to the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Derived extensions fill Entity, Base, Device and Settings, which this class leaves unset,
    /// and implement establishConfiguration to hand the apply function to the host.
    /// </summary>
    public abstract class CPLLCSDKExtensionBase : DriverEntity, ICPLLCOwner, IDisposable
    {
        public DriverEntity Entity { get; protected set; }
        public CPLLCSDKExtensionBase Base { get; protected set; }
        public SOLNOTECBaseDevice Device { get; protected set; }
        public CPLLCSDKDeviceSettings Settings { get; protected set; }
        protected string _module;
        public DriverImplementationResources Resources { get; }
        public CPLLCSDKExtensionDefinition Definition { get; }
        public Action<string> onConsole;
        public bool isTesting { get; protected set; }
        public bool isLicensed { get; protected set; }
        /// <summary>
        /// Starts as true and only removePropertiesUI sets it, to false, so once UI publishing is
        /// suppressed it stays off for the life of the entity.
        /// </summary>
        public bool propertiesUI { get; private set; } = true;
        /// <summary>
        /// Errors of the current apply: item id to message.
        /// </summary>
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();
        protected string _licenseKey;

        protected CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string module)
        {
            _module = module;
            Resources = resources;
            Definition = new CPLLCSDKExtensionDefinition(args);
        }

        public Dictionary<string, CPLLCSDKExtensionAttribute> Attributes
        {
            get { return Definition.Attributes; }
        }

        public void toConsole(string line)
        {
            Console.WriteLine(line);
        }

        public void onException(string where, Exception e)
        {
            toConsole(string.Format("{0} | {1} | {2}", _module, where, e));
        }

        public void removePropertiesUI()
        {
            onConsole?.Invoke("removePropertiesUI()");
            propertiesUI = false;
        }

        public void publishUI(string id, object value)
        {
            // Everything routed through here is dropped after removePropertiesUI; licence state is
            // published directly and is not affected.
            if (propertiesUI)
                PublishProperty(id, value);
        }

        public abstract void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionBase.ApplyConfigurationItems({0},{1})", action, stepId));

            // eDict holds the errors of this apply only, so errors from an earlier apply never
            // reach this answer.
            eDict.Clear();
            foreach (KeyValuePair<string, DriverEntityValue?> value in values)
            {
                CPLLCSDKExtensionAttribute attribute;
                // Values for ids that were never declared are ignored.
                if (!Attributes.TryGetValue(value.Key, out attribute))
                    continue;

                // A null value converts to an empty string, so clearing a text item that had a
                // null default still counts as a change.
                string text = Convert.ToString(value.Value?.Value, CultureInfo.InvariantCulture);
                if (text != attribute.Value)
                {
                    attribute.Value = text;
                    // Changed stays set through later applies until a pass ends with onEnd(true),
                    // so an item changed in an earlier apply still shows as changed.
                    attribute.Changed = true;
                }
            }

            // Every number item is checked, not only those in values, so a stored bad value is
            // reported again on each apply.
            foreach (KeyValuePair<string, CPLLCSDKExtensionAttribute> item in Attributes)
            {
                // An empty optional number is accepted; an empty required one falls through, fails
                // to parse and is reported.
                if (!item.Value.isNumber || (string.IsNullOrWhiteSpace(item.Value.Value) && !item.Value.Required))
                    continue;

                long? number = Definition.getNumber(item.Key);
                // Example: Port with range 1..65535 and value "70000" or "abc" gets InvalidNumber,
                // while "502" passes.
                if (number == null || number < item.Value.Min || number > item.Value.Max)
                    eDict[item.Key] = CPLLCIO.MDM.InvalidNumber;
            }

            return handleApplyConfigurationItemsReturn();
        }

        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionBase.handleApplyConfigurationItemsReturn() | {0}", eDict.Count));
            // Null stands for an apply with no errors; otherwise the entries of eDict are wrapped
            // for the host.
            return (eDict.Count == 0) ? null : new ConfigurationItemErrors(eDict);
        }

        public void onEnd()
        {
            onEnd(true);
        }

        /// <summary>
        /// Ends a successful pass; with reset the Changed marks are cleared.
        /// </summary>
        public virtual void onEnd(bool reset)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionBase.onEnd({0})", reset));

            if (reset)
            {
                // Clears the marks on every item so that the next apply shows only its own
                // changes.
                foreach (CPLLCSDKExtensionAttribute attribute in Attributes.Values)
                    attribute.Changed = false;
            }
        }

        public virtual void onInitialize()
        {
        }

        public virtual void onUpdate()
        {
        }

        public virtual void onIsLicensed()
        {
            onConsole?.Invoke("onIsLicensed()");
            // Licence state goes straight to PublishProperty, so it is still published after
            // removePropertiesUI.
            PublishProperty("isLicensed", true);
        }

        public virtual void onLicenseExpired()
        {
            onConsole?.Invoke("onLicenseExpired()");
            PublishProperty("isLicensed", false);
        }

        public virtual void licenseStateChanged(bool licensed)
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
