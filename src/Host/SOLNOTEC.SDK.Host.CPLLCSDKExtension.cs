/*
 * Provides the shared base for driver extensions. The constructor wires up the device, settings,
 * debug switch and license, in that order. Configuration then passes through
 * ApplyConfigurationItems, which applies license-key changes. Through
 * handleApplyConfigurationItemsReturn it also drops retryable errors once a reconnect timer is
 * running. Derived classes request connection attempts in one of two ways: linkAgain retries one
 * link action from a polling timer, and linkInBackground runs keyed link actions on a worker queue
 * where only the newest key is honoured. Both paths share _lockLinks and the _linkCancel counter,
 * so linkDone or Dispose invalidates any pending or running attempt, and after Dispose no link
 * request does any work.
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
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Host
{
    public class CPLLCSDKExtension : CPLLCSDKExtensionBase
    {
        private LicenseKey _license = null;
        private SOLNOTECDebugSwitch _debugging = null;
        public bool isLicenseManager { private set; get; } = false;
        public bool useNativePools { private set; get; } = false;
        private readonly object _lockLinks = new object();
        private SOLNOTECPolling _linkPolling = null;
        /// <summary>
        /// Generation counter for link work: every cancel increments it, and any timer callback or
        /// queued item captured under an older value does nothing.
        /// </summary>
        private int _linkCancel = 0;
        private Thread _linkThread = null;
        /// <summary>
        /// Generation that the current link thread belongs to. When a cancel comes from another
        /// thread, this stays behind _linkCancel and the thread's later retry requests are ignored.
        /// When the link thread cancels itself, this is moved forward so that thread may still ask
        /// again.
        /// </summary>
        private int _linkThreadCancel = 0;
        /// <summary>
        /// Set only by linkStopQueue(true); once set, every link entry point returns without doing
        /// anything.
        /// </summary>
        private volatile bool _linkQuit = false;
        /// <summary>
        /// Stays true until the first non-Validate apply on a step other than
        /// EstablishedViewInitialStep.
        /// </summary>
        private bool _initializing = true;
        /// <summary>
        /// Recomputed on every ApplyConfigurationItems call and read by
        /// handleApplyConfigurationItemsReturn.
        /// </summary>
        private bool _safeToEstablish = false;
        private PCQueue<Tuple<string,Action>> _linkQueue = null;
        /// <summary>
        /// Key of the most recent linkInBackground request; volatile because linkedKey reads it
        /// without taking the lock.
        /// </summary>
        private volatile string _linkKey;

        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module)
            : base(args, resources, module)
        {
            // Assigned before the try so it holds even if later setup throws; Dispose hands it
            // back through SOLNOTECPolling.release.
            SOLNOTECPolling.ambient = this;

            try
            {
                Entity = this;
                Base = this;
                Device = device;
                Settings = settings;
                _module = module;

                useNativePools = nativePools(args);

                // The debug switch is created before onConsole points at debugLog, because
                // debugLog forwards straight to debug.Log.
                _debugging = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting());
                onConsole = debugLog;
                isTesting = debug.isOn;
                Settings.isTesting = isTesting;

                if (!Settings.hasUi)
                    removePropertiesUI();

                onConsole?.Invoke(string.Format("isTesting: {0}", isTesting));
 
                // Settings must already be assigned, since establishLicense reads its licenseKey
                // and licenseBundle.
                establishLicense();
                establishDebugging();
            }
            catch (Exception e)
            {
                // Errors are reported rather than rethrown, so construction completes even if a
                // later step such as the license setup was skipped.
                onException("CPLLCSDKExtension()", e);
            }
      }

        internal LicenseKey license
        {
            get { return _license; }
            set { _license = value; }
        }

        internal SOLNOTECDebugSwitch debug
        {
            get { return _debugging; }
            set { _debugging = value; }
        }

        internal SOLNOTECLogger log
        {
            get { return debug.Logger; }
        }

        public override void Dispose()
        {
            onConsole?.Invoke("Dispose()");
            
            license?.Dispose();
            debug?.Dispose();

            // Passes stop=true, so _linkQuit blocks all later link requests and both the retry
            // timer and the background queue are shut down.
            linkStopQueue(true);

            SOLNOTECPolling.release(this);
            base.Dispose();
        }

        /// <summary>
        /// Schedules a retry of link on one shared polling timer. The first call creates that
        /// timer, started at 60 seconds with a backoff ceiling of 60*15 = 900 seconds. Later calls
        /// reuse the timer and only replace its timeout callback with this link and the current
        /// generation. Every call ends by reporting Failed() to the timer.
        /// </summary>
        protected void linkAgain(Action link)
        {
            int capture = 0;

            onConsole?.Invoke("linkAgain()");

            lock (_lockLinks)
            {
                if (_linkQuit)
                    return;
                // A link that was canceled from another thread while it ran cannot schedule itself
                // again.
                if (_linkThread == Thread.CurrentThread && _linkThreadCancel != _linkCancel)
                {
                    onConsole?.Invoke("linkAgain() - ignored after cancelation");
                    return;
                }

                // Captured so that a timer firing after a cancel finds a stale generation in
                // linkNow and skips the link.
                capture = _linkCancel;

                bool created = (_linkPolling == null);
                if (created)
                {
                    _linkPolling = new SOLNOTECPolling();
                    _linkPolling.scope = this;
                    _linkPolling.onException = onException;
                    _linkPolling.backoffMaximum = (60 * 15);
                }

                _linkPolling.onTimedout = () => linkNow(link, capture);
                if (created)
                    _linkPolling.Start(60);

                _linkPolling.Failed();
            }
        }

        /// <summary>
        /// Runs when the retry timer times out. It marks the calling thread as the link thread for
        /// the requested generation, so a linkAgain or linkInBackground made from inside link can
        /// tell whether it was canceled meanwhile. Its own mark is cleared in finally even if link
        /// throws.
        /// </summary>
        private void linkNow(Action link, int capture)
        {
            onConsole?.Invoke(string.Format("linkNow({0})", capture));

            lock (_lockLinks)
            {
                if (_linkQuit)
                    return;
                if (capture != _linkCancel)
                    return;

                _linkThread = Thread.CurrentThread;
                _linkThreadCancel = capture;
            }
            try
            {
                if (link == null)
                    return;
                link();
            }
            finally
            {
                lock (_lockLinks)
                {
                    if (_linkThread == Thread.CurrentThread)
                        _linkThread = null;
                }
            }
        }

        /// <summary>
        /// Cancels pending retries and disposes the retry timer after a successful link, but keeps
        /// the background queue alive.
        /// </summary>
        protected void linkDone()
        {
            onConsole?.Invoke("linkDone()");
            linkStopQueue(false);
        }

        /// <summary>
        /// Cancels by bumping the generation; with stop true it also sets quit and detaches the
        /// queue. The timer and queue are disposed after the lock is released, so their teardown
        /// does not run while holding the lock that their own callbacks take.
        /// </summary>
        private void linkStopQueue(bool stop)
        {
            onConsole?.Invoke(string.Format("linkStopQueue({0})", stop));

            SOLNOTECPolling dirtyPolling = null;
            PCQueue<Tuple<string,Action>> dirtyLinkQueue = null;

            lock (_lockLinks)
            {
                if (stop)
                    _linkQuit = true;

                _linkCancel += 1;

                // When called from inside a running link, the thread is kept current so its own
                // follow-up requests are not treated as canceled.
                if (_linkThread == Thread.CurrentThread)
                    _linkThreadCancel = _linkCancel;

                dirtyPolling = _linkPolling;
                _linkPolling = null;

                if (stop)
                {
                    dirtyLinkQueue = _linkQueue;
                    _linkQueue = null;
                }
            } 

            dirtyPolling?.Dispose();
            dirtyLinkQueue?.Stop(false);
        }

        protected string linkedKey
        {
            get { return _linkKey; }
        }

        /// <summary>
        /// Queues link under key. A key that differs from the previous one cancels the current
        /// generation and its retry timer, while a repeated key queues again without cancelling.
        /// Example: requests "A", "A", then "B" leave only "B" able to run, since linkInQueue skips
        /// any entry whose key is no longer the latest.
        /// </summary>
        protected void linkInBackground(string key, Action link)
        {
            onConsole?.Invoke("linkInBackground() - " + key);

            SOLNOTECPolling dirtyPolling = null;

            lock (_lockLinks)
            {
                if (_linkQuit)
                    return;
                if (_linkThread == Thread.CurrentThread && _linkThreadCancel != _linkCancel)
                {
                    onConsole?.Invoke("linkInBackground() - " + key + " | ignored after cancelation");
                    return;
                }

                if (key != _linkKey)
                {
                    _linkCancel += 1;

                    if (_linkThread == Thread.CurrentThread)
                        _linkThreadCancel = _linkCancel;

                    dirtyPolling = _linkPolling;
                    _linkPolling = null;
                }

                _linkKey = key;

                // Created lazily on first use and reused until linkStopQueue(true) detaches it.
                if (_linkQueue == null)
                {
                    // Ambient points at this extension only while the queue is built; the previous
                    // value is restored even if construction throws.
                    object previousAmbient = SOLNOTECPolling.ambient;
                    try
                    {
                        SOLNOTECPolling.ambient = this;
                        _linkQueue = new PCQueue<Tuple<string,Action>>(_module + " <-", ThreadPriority.Normal, 100);
                        _linkQueue.onDequeued = linkInQueue;
                        _linkQueue.onException = onException;
                    }
                    finally
                    {
                        SOLNOTECPolling.ambient = previousAmbient;
                    }
                }

                // When the queue refuses the item, the request is only logged and is lost.
                if (!_linkQueue.TryEnqueue(Tuple.Create(key, link)))
                    onConsole?.Invoke("linkInBackground() - " + key + " | dropped");
            }
            dirtyPolling?.Dispose();
        }

        /// <summary>
        /// Runs on the queue worker thread. Entries for an outdated key, or arriving after quit,
        /// are skipped. Otherwise the thread is marked as the link thread under the current
        /// generation for the duration of link.
        /// </summary>
        private void linkInQueue(string key, Action link)
        {
            onConsole?.Invoke("linkInQueue() - " + key);

            lock (_lockLinks)
            {
                if (_linkQuit || key != _linkKey)
                {
                    onConsole?.Invoke("linkInQueue() - " + key + " | recently... " + _linkKey);
                    return;
                }

                _linkThread = Thread.CurrentThread;
                _linkThreadCancel = _linkCancel;
            }
            try
            {
                if (link == null)
                    return;
                link();
            }
            finally
            {
                lock (_lockLinks)
                {
                    // The retry timer's linkNow may have taken over _linkThread meanwhile, so only
                    // this thread's own mark is cleared.
                    if (_linkThread == Thread.CurrentThread)
                        _linkThread = null;
                }
            }
        }

        /// <summary>
        /// Console output from the debug switch is routed only while testing; Start is called after
        /// every callback is assigned.
        /// </summary>
        protected void establishDebugging()
        {
            onConsole?.Invoke("establishDebugging()");
            debug.onException = onException;
            debug.onConsole = isTesting ? toConsole : null;
            debug.onChanged = debugChanged;
            debug.alsoOn = alsoOn;
            debug.Start();
        }

        /// <summary>
        /// Uses debug.isOn rather than the parameter. It pushes that state to isTesting, Settings,
        /// the debug console and Definition when present, then lets derived classes react through
        /// debuggingChanged.
        /// </summary>
        private void debugChanged(bool on)
        {
            bool nowDebugging = debug.isOn;

            isTesting = nowDebugging;
            Settings.isTesting = nowDebugging;
            debug.onConsole = nowDebugging ? toConsole : null;

            onConsole?.Invoke(string.Format("debugChanged({0}) - {1}", nowDebugging, Definition != null));

            if (Definition != null)
                Definition.onConsole = nowDebugging ? toConsole : null;

            debuggingChanged(nowDebugging);
        }

        public virtual void debuggingChanged(bool on)
        {
        }

        protected void establishLicense()
        {
            string licensable = Assembly.GetExecutingAssembly().GetName().Name;

            // The assembly named SOLNOTEC.Wildcard is always licensed and never creates a
            // LicenseKey, so license stays null for it. This is why ApplyConfigurationItems skips
            // license handling when isLicenseManager is set.
            isLicenseManager = (licensable == "SOLNOTEC.Wildcard");

            onConsole?.Invoke(string.Format("establishLicense() - {0} | licenseManager = {1}", licensable, isLicenseManager));

            if (isLicenseManager)
            {
                isLicensed = true;
                return;
            }

            license = new LicenseKey(Assembly.GetExecutingAssembly(), 7200);
            license.setID(Settings.licenseKey);
            license.setBundle(Settings.licenseBundle);

            isLicensed = license.isLicensed;

            // The handler is attached after the initial state is read; later changes arrive
            // through licenseChanged.
            license.onLicensed = licenseChanged;
        }

        public override void onEnd(bool reset)
        {
            onConsole?.Invoke(string.Format("onEnd({0}) | isLicensed = {1}", reset, isLicensed));

            base.onEnd(reset);
            // An unlicensed extension gets onLicenseExpired every time onEnd runs, after the base
            // work is done.
            if (!isLicensed)
                onLicenseExpired();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("ApplyConfigurationItems({0},{1})", action, stepId));

            // Computed before _initializing is cleared below. Example: the first ApplyInTransition
            // on ConfigurationStep sets this true, and every later call sets it false. Validate
            // calls never clear _initializing.
            _safeToEstablish = _initializing && (action == DataDrivenConfigurationController.ApplyConfigurationAction.ApplyInTransition);

            if ((action != DataDrivenConfigurationController.ApplyConfigurationAction.Validate) && (stepId != "EstablishedViewInitialStep"))
                _initializing = false;

            if (stepId == "EstablishedViewInitialStep")
                return null;

            base.ApplyConfigurationItems(action, stepId, values);

            // The license key is only applied when no configuration errors were recorded. A
            // changed key is re-read from Definition; otherwise the previously stored _licenseKey
            // is passed again.
            if ((eDict.Count == 0) && !isLicenseManager)
            {
                bool foundLicenseKey = Attributes.ContainsKey("LicenseKey");
                bool changedLicenseKey = foundLicenseKey && Attributes[ "LicenseKey" ].Changed;
                if (changedLicenseKey)
                    _licenseKey = Definition.getString("LicenseKey");

                license.applyKey(foundLicenseKey, changedLicenseKey, _licenseKey);
            }

            onConsole?.Invoke("ApplyConfigurationItems() | exiting...");

            return handleApplyConfigurationItemsReturn();
        }

        public override void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke("establishConfiguration()");
            CPLLCIO.fillIn(Definition.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(Definition.Args, func, null, null);
            Definition.ConfigurationController = ConfigurationController;
        }

        /// <summary>
        /// Always returns false, whatever args holds.
        /// </summary>
        public static bool nativePools(DriverControllerCreationArgs args)
        {
            return false;
        }

        /// <summary>
        /// When establishing during initialization while the linkAgain retry timer already exists,
        /// entries equal to CPLLCIO.MDM.InvalidAgain are removed from eDict before the base builds
        /// its result. Keys are collected first and removed afterwards, because a Dictionary cannot
        /// be changed while it is being enumerated.
        /// </summary>
        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            onConsole?.Invoke(string.Format("handleApplyConfigurationItemsReturn() | safeToEstablish = {0}", _safeToEstablish));
            if (_safeToEstablish)
            {
                bool pollStarted = false;
                lock (_lockLinks)
                {
                    pollStarted = (_linkPolling != null);
                }

                if (pollStarted)
                {
                    List<string> keysToClear = new List<string>();
                    foreach (KeyValuePair<string,string> error in eDict)
                    {
                        if (error.Value == CPLLCIO.MDM.InvalidAgain)
                            keysToClear.Add(error.Key);
                    }

                    foreach (string key in keysToClear)
                        eDict.Remove(key);

                    if (keysToClear.Count > 0)
                        onConsole?.Invoke("handleApplyConfigurationItemsReturn() | reapply should succeed");
                }
            }

            return base.handleApplyConfigurationItemsReturn();
        }

        protected void invalidIPAddress()
        {
            onConsole?.Invoke("invalidIPAddress()");
            CPLLCIO.invalidIPAddress(eDict, Definition);
        }

        protected void invalidUsernamePassword()
        {
            onConsole?.Invoke("invalidUsernamePassword()");
            CPLLCIO.invalidUsernamePassword(eDict, Definition);
        }

        protected void invalidToken()
        {
            onConsole?.Invoke("invalidToken()");
            CPLLCIO.invalidToken(eDict, Definition);
        }

        protected void invalidURL()
        {
            onConsole?.Invoke("invalidURL()");
            CPLLCIO.invalidURL(eDict, Definition);
        }

        private void debugLog(string log)
        {
            debug.Log(log);
        }

        private void linkInQueue(Tuple<string,Action> queuedLink)
        {
            linkInQueue(queuedLink.Item1, queuedLink.Item2);
        }

        /// <summary>
        /// Debugging is also treated as on when the platform init logger has debug enabled; it is
        /// false when Resources or the logger is missing.
        /// </summary>
        private bool alsoOn()
        {
            return Resources?.InitLogger?.DebugEnabled ?? false;
        }

        /// <summary>
        /// Acts only on a real transition, so onIsLicensed or onLicenseExpired fires once per
        /// change, followed by licenseStateChanged.
        /// </summary>
        private void licenseChanged()
        {
            onConsole?.Invoke(string.Format("licenseChanged() | license = {0}, isLicensed = {1}", license.isLicensed, isLicensed));

            if (isLicensed == license.isLicensed)
                return;

            isLicensed = license.isLicensed;

            if (isLicensed)
                onIsLicensed();
            else
                onLicenseExpired();

            licenseStateChanged(isLicensed);
        }
    }
}
