/*
 * Tests the shared driver base through a small Driver subclass that exposes its protected link
 * helpers. The tests check four things: the keyed background queue keeps only the newest key, the
 * link-again timer lives from linkAgain until linkDone or Dispose, a retryable error is dropped
 * only on the first transition that starts that timer, and establishConfiguration routes the
 * host's configuration call to the driver's own method. Each test builds its own driver, so no
 * test depends on another's timer or queue.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using Xunit;

namespace ModbusReadTests
{
    public class ExtensionTests
    {
        /// <summary>
        /// A driver as one would write it on the shared base, with a Token item.
        /// </summary>
        private class Driver : CPLLCSDKExtension
        {
            /// <summary>
            /// Runs after the base has applied the values and before the errors are built, so a
            /// test can set errors or start the link timer as if from inside an apply.
            /// </summary>
            public Action<Driver> onApply;

            public Driver(bool hasUi = true)
                : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice(), new CPLLCSDKDeviceSettings() { hasUi = hasUi }, "Tests")
            {
                Definition.addText("Token", "Token", "API token", null);
                establishConfiguration(ApplyConfigurationItems);
            }

            protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
            {
                base.ApplyConfigurationItems(action, stepId, values);
                onApply?.Invoke(this);
                // Returns what the base makes of eDict, which the tests read as null when no item
                // kept an error.
                return handleApplyConfigurationItemsReturn();
            }

            public ConfigurationItemErrors apply(DataDrivenConfigurationController.ApplyConfigurationAction action)
            {
                // Goes through the controller the host holds, so the call takes the same path as a
                // real host's and ends in the override above.
                return ConfigurationController.ApplyConfigurationItemValues(action, "ConfigurationStep", new Dictionary<string, DriverEntityValue?>());
            }

            public void again(Action link) => linkAgain(link);
            public void done() => linkDone();
            public void background(string key, Action link) => linkInBackground(key, link);
            public string key => linkedKey;
            public void token() => invalidToken();
            public void retryable() => eDict["Token"] = CPLLCIO.MDM.InvalidAgain;
            /// <summary>
            /// Reads the base's private timer by reflection; it is null whenever no link-again
            /// timer is alive, which is how the tests see linkDone and Dispose end it.
            /// </summary>
            public SOLNOTECPolling timer => (SOLNOTECPolling)typeof(CPLLCSDKExtension).GetField("_linkPolling", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }

        private const DataDrivenConfigurationController.ApplyConfigurationAction transition = DataDrivenConfigurationController.ApplyConfigurationAction.ApplyInTransition;

        [Fact]
        public void OnlyTheNewestKeyRunsInTheLinkQueue()
        {
            using var driver = new Driver();
            var gate = new ManualResetEventSlim();
            var finished = new ManualResetEventSlim();
            var ran = new List<string>();

            // X blocks the queue on the gate, so both A links and B are queued while it runs; once
            // the gate opens only B, the newest key, is expected to run, and both A links are
            // dropped.
            driver.background("X", () => gate.Wait());
            driver.background("A", () => ran.Add("A"));
            driver.background("A", () => ran.Add("A"));
            driver.background("B", () => { ran.Add("B"); finished.Set(); });
            gate.Set();

            Assert.True(finished.Wait(5000));
            Assert.Equal(new[] { "B" }, ran);
            Assert.Equal("B", driver.key);
        }

        [Fact]
        public void LinkAgainRunsFromItsTimerUntilLinkDoneOrDispose()
        {
            // Not in a using block, because the test disposes the driver itself halfway through.
            var driver = new Driver();
            int runs = 0;

            driver.again(() => Interlocked.Increment(ref runs));
            SOLNOTECPolling timer = driver.timer;
            // Forces the first run at once instead of after a period.
            timer.PollNow();
            Assert.True(SpinWait.SpinUntil(() => runs == 1, 5000));

            driver.again(() => Interlocked.Increment(ref runs));
            Assert.Same(timer, driver.timer);
            // Ends the timer; the PollNow below reaches a disposed SOLNOTECPolling, whose arm does
            // nothing, so it must not add a run.
            driver.done();
            Assert.Null(driver.timer);
            timer.PollNow();

            driver.Dispose();
            driver.again(() => Interlocked.Increment(ref runs));
            driver.background("C", () => Interlocked.Increment(ref runs));
            Assert.Null(driver.timer);
            // Leaves time for any link that was queued or timed after Dispose to run; runs must
            // still be the single one from the first PollNow.
            Thread.Sleep(300);
            Assert.Equal(1, runs);
        }

        [Fact]
        public void RetryableErrorsDroppedOnlyOnTheFirstTransitionWithTheTimer()
        {
            // Each apply sets a retryable error on Token and calls linkAgain; the first transition
            // drops the error because it starts the timer, and the second, with the timer already
            // alive, keeps it.
            using var waiting = new Driver() { onApply = d => { d.retryable(); d.again(null); } };
            Assert.Null(waiting.apply(transition));
            Assert.Equal(CPLLCIO.MDM.InvalidAgain, waiting.apply(transition)["Token"]);

            // Without linkAgain the same error comes back on the first transition.
            using var failing = new Driver() { onApply = d => d.retryable() };
            Assert.Equal(CPLLCIO.MDM.InvalidAgain, failing.apply(transition)["Token"]);
        }

        [Fact]
        public void EstablishConfigurationHandsTheDriversFuncToTheHost()
        {
            using var driver = new Driver() { onApply = d => d.token() };
            Assert.Equal(CPLLCIO.MDM.InvalidToken, driver.apply(transition)["Token"]);
            // The null default given to addText reaches the host's definition as an empty string.
            Assert.Equal(string.Empty, driver.Definition.Args.Definition.Items["Token"]?.Value);

            // With hasUi false, setting an interlock mode publishes no property, whereas the Host
            // driver in InterlockSelectsOneModeAtATime publishes one per mode.
            using var hidden = new Driver(false);
            var published = new List<string>();
            hidden.PropertyChanged += (id, value) => published.Add(id);
            new CPLLCSDKDeviceListInterlock(hidden, new SOLNOTECListButtonsDevice(), "Mode", 2).setMode("Mode 1");
            Assert.Empty(published);
        }
    }
}
