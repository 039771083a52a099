/*
 * Debugging of one module: on while testing or while alsoOn() says so. Start() checks alsoOn every
 * few seconds and calls onChanged when the state flips; Log writes only while on.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        private readonly bool _testing;
        private Timer _timer = null;
        private bool _wasOn;
        public Func<bool> alsoOn;
        public Action<bool> onChanged;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool testing)
        {
            _testing = testing;
            Logger = new SOLNOTECLogger(module);
        }

        public SOLNOTECLogger Logger { get; }

        public bool isOn
        {
            get { return _testing || (alsoOn?.Invoke() ?? false); }
        }

        public void Start()
        {
            _wasOn = isOn;
            _timer = new Timer(state => check(), null, 2000, 2000);
        }

        public void Log(string line)
        {
            if (!isOn)
                return;
            Logger.Log(line);
            onConsole?.Invoke(line);
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        private void check()
        {
            try
            {
                bool on = isOn;
                if (on == _wasOn)
                    return;
                _wasOn = on;
                onChanged?.Invoke(on);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECDebugSwitch.check()", e);
            }
        }
    }

    /// <summary>
    /// Appends timestamped lines for the module to a log file in the temp folder.
    /// </summary>
    public class SOLNOTECLogger
    {
        private static readonly object _lockFiles = new object();
        private readonly string _path;

        public SOLNOTECLogger(string module)
        {
            _path = Path.Combine(Path.GetTempPath(), module + ".log");
        }

        public void Log(string line)
        {
            lock (_lockFiles)
                File.AppendAllText(_path, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, line, Environment.NewLine));
        }
    }
}
