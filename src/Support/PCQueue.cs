/*
 * A producer-consumer queue: one worker thread hands each item to onDequeued in order.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class PCQueue<T> : IDisposable
    {
        private readonly Queue<T> _items = new Queue<T>();
        private readonly int _capacity;
        private readonly Thread _worker;
        private bool _stopped = false;
        public Action<T> onDequeued;
        public Action<string, Exception> onException;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            _capacity = capacity;
            // The queue is registered here and unregistered in Stop, so it is tracked for as long
            // as it runs.
            SOLNOTECPolling.track(this, SOLNOTECPolling.ambient);
            // A background thread, so a queue that is never stopped does not keep the process
            // alive.
            _worker = new Thread(work) { Name = name, Priority = priority, IsBackground = true };
            _worker.Start();
        }

        /// <summary>
        /// False when the queue is full or stopped.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            lock (_items)
            {
                // A capacity of 0 or less refuses every item; at capacity the caller must retry or
                // drop the item.
                if (_stopped || _items.Count >= _capacity)
                    return false;
                _items.Enqueue(item);
                // Wakes the worker if it is waiting for an item.
                Monitor.Pulse(_items);
                return true;
            }
        }

        /// <summary>
        /// Drops what waits; joins the worker only if wait.
        /// </summary>
        public void Stop(bool wait)
        {
            lock (_items)
            {
                _stopped = true;
                // Items still waiting are discarded and never handed to onDequeued; an item
                // already taken out finishes normally.
                _items.Clear();
                Monitor.Pulse(_items);
            }
            SOLNOTECPolling.untrack(this);

            // Joining from the worker itself, as from inside onDequeued, would wait forever, so in
            // that case Stop returns at once.
            if (wait && Thread.CurrentThread != _worker)
                _worker.Join();
        }

        public void Dispose()
        {
            Stop(false);
        }

        private void work()
        {
            while (true)
            {
                T item;
                lock (_items)
                {
                    while (!_stopped && _items.Count == 0)
                        Monitor.Wait(_items);
                    if (_stopped)
                        return;
                    item = _items.Dequeue();
                }
                try
                {
                    // The handler runs outside the lock, so producers can enqueue while it works;
                    // an exception is reported and the worker moves on.
                    onDequeued?.Invoke(item);
                }
                catch (Exception e)
                {
                    onException?.Invoke(_worker.Name, e);
                }
            }
        }
    }
}
