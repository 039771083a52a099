/*
 * Stand-in for the control system's driver SDK, the host that loads the driver and can't be had
 * here: only the members the driver calls, plus the host's side of them (the definition it shows,
 * the configuration call it makes, and the C# events it subscribes to).
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public struct DriverEntityValue
    {
        public object Value;

        public DriverEntityValue(object value)
        {
            Value = value;
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverDefinition
    {
        /// <summary>
        /// Configuration items the host shows: id to default value.
        /// </summary>
        public Dictionary<string, DriverEntityValue?> Items = new Dictionary<string, DriverEntityValue?>();
        /// <summary>
        /// Automation events the driver offers: id to label.
        /// </summary>
        public Dictionary<string, string> Events = new Dictionary<string, string>();
    }

    public class DriverControllerCreationArgs
    {
        public DriverDefinition Definition = new DriverDefinition();
    }

    public class DriverLogger
    {
        public bool DebugEnabled;
    }

    public class DriverImplementationResources
    {
        public DriverLogger InitLogger = new DriverLogger();
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
        public ConfigurationItemErrors(IDictionary<string, string> errors) : base(errors)
        {
        }
    }

    public class DriverEntity
    {
        public event Action DefinitionChanged;
        public event Action<string> EventRaised;
        public event Action<string, object> PropertyChanged;

        public DataDrivenConfigurationController ConfigurationController { get; set; }

        public void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }

        public void RaiseEvent(string id)
        {
            EventRaised?.Invoke(id);
        }

        public void PublishProperty(string id, object value)
        {
            PropertyChanged?.Invoke(id, value);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Validate, ApplyInTransition, ApplyNonTransitional }

        /// <summary>
        /// The host's call: applies the values and gets back the errors by item, or null.
        /// </summary>
        public abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc _func;

        public DelegateDataDrivenConfigurationController(SDK.DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc func, object validate, object steps)
        {
            _func = func;
        }

        public override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return _func(action, stepId, values);
        }
    }
}
