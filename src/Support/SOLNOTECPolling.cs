/*
 * A polling timer: onTimedout runs every period, one callback at a time. Failed() doubles the next
 * interval up to backoffMaximum (0: no backoff), Succeeded() brings it back to the period. Every
 * timer and queue is tracked under its scope, so release(owner) can end what is still alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        /// <summary>
        /// The owner that new timers and queues take as their scope.
        /// </summary>
        [ThreadStatic]
        public static object ambient;
        private static readonly Dictionary<IDisposable, object> alive = new Dictionary<IDisposable, object>();

        private readonly object _lockTick = new object();
        private readonly Timer _timer;
        private int _period = 0;
        private int _next = 0;
        private bool _disposed = false;
        /// <summary>
        /// Set by PollNow until a tick starts, so that the tick running meanwhile does not push
        /// the requested poll back by a whole interval.
        /// </summary>
        private bool _pollNow = false;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;
        public int backoffMaximum = 0;

        public SOLNOTECPolling()
        {
            _timer = new Timer(state => tick());
            scope = ambient;
        }

        public object scope
        {
            get { lock (alive) return alive.TryGetValue(this, out object owner) ? owner : null; }
            set { track(this, value); }
        }

        internal static void track(IDisposable item, object owner)
        {
            lock (alive)
                alive[item] = owner;
        }

        internal static void untrack(IDisposable item)
        {
            lock (alive)
                alive.Remove(item);
        }

        public static void release(object owner)
        {
            List<IDisposable> ending;
            lock (alive)
                ending = alive.Where(item => item.Value == owner).Select(item => item.Key).ToList();

            foreach (IDisposable item in ending)
                item.Dispose();

            if (ambient == owner)
                ambient = null;
        }

        public void Start(int seconds)
        {
            onConsole?.Invoke(string.Format("SOLNOTECPolling.Start({0})", seconds));
            lock (_timer)
            {
                _period = seconds;
                _next = seconds;
                arm(seconds * 1000L);
            }
        }

        public void PollNow()
        {
            onConsole?.Invoke("SOLNOTECPolling.PollNow()");
            lock (_timer)
            {
                _pollNow = true;
                arm(0);
            }
        }

        public void Failed()
        {
            onConsole?.Invoke("SOLNOTECPolling.Failed()");
            lock (_timer)
            {
                if (backoffMaximum > 0)
                    _next = Math.Min(_next * 2, backoffMaximum);
            }
        }

        public void Succeeded()
        {
            onConsole?.Invoke("SOLNOTECPolling.Succeeded()");
            lock (_timer)
                _next = _period;
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECPolling.Dispose()");
            lock (_timer)
            {
                _disposed = true;
                _timer.Dispose();
            }
            untrack(this);
        }

        /// <summary>
        /// Called under the _timer lock, which guards the intervals; _lockTick only keeps
        /// callbacks apart.
        /// </summary>
        private void arm(long milliseconds)
        {
            if (!_disposed)
                _timer.Change(milliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Ticks wait for each other, so callbacks never overlap; each one arms the next.
        /// </summary>
        private void tick()
        {
            lock (_lockTick)
            {
                lock (_timer)
                {
                    if (_disposed)
                        return;
                    _pollNow = false;
                }
                try
                {
                    onTimedout?.Invoke();
                }
                catch (Exception e)
                {
                    onException?.Invoke("SOLNOTECPolling.tick()", e);
                }
                lock (_timer)
                    arm(_pollNow ? 0 : _next * 1000L);
            }
        }
    }
}
