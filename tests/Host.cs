/*
 * Test host for the Modbus driver: builds an Extension on fresh SDK args, records every event id
 * and the last value of each published property, turns "id=value" strings into an
 * ApplyInTransition call, and fires the driver's private poll timer through reflection. Driver
 * callbacks come from timer threads, so the records are filled under lock(this), and waitFor
 * checks its condition under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Wildcard.ModbusRead;
using SOLNOTEC.Support;

namespace ModbusReadTests
{
    /// <summary>
    /// Drives the Modbus driver as the example host does, and records what it hands back.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly DriverControllerCreationArgs Args = new DriverControllerCreationArgs();
        public readonly DriverImplementationResources Resources = new DriverImplementationResources();
        public readonly Extension Driver;
        public readonly List<string> Events = new List<string>();
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public Host()
        {
            Driver = new Extension(Args, Resources);
            Driver.EventRaised += id => { lock (this) Events.Add(id); };
            Driver.PropertyChanged += (id, value) => { lock (this) Values[id] = value; };
        }

        public ConfigurationItemErrors apply(params string[] items)
        {
            var values = new Dictionary<string, DriverEntityValue?>();
            foreach (string item in items)
                values[item.Substring(0, item.IndexOf('='))] = new DriverEntityValue(item.Substring(item.IndexOf('=') + 1));
            return Driver.ConfigurationController.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyInTransition, "ConfigurationStep", values);
        }

        /// <summary>
        /// What the poll timer does when its period ends.
        /// </summary>
        public void pollNow()
        {
            ((SOLNOTECPolling)typeof(Extension).GetField("poll", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Driver)).PollNow();
        }

        public bool waitFor(Func<bool> condition)
        {
            // Gives up after 10 seconds and returns false, which the callers assert on.
            return SpinWait.SpinUntil(() => { lock (this) return condition(); }, 10000);
        }

        public void Dispose()
        {
            Driver.Dispose();
        }
    }
}
