/*
 * A queue whose items are handled later, in batches, on one background thread. Enqueue returns at
 * once from any thread. Every interval milliseconds the thread takes the queued items in the order
 * they came, in arrays of at most batchSize, and hands each array to the action until the queue is
 * empty. The action catches its own exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace lorvovel.MobileServer.Common
{
    /// <summary>
    /// 延迟批量处理队列
    /// </summary>
    public class LazyQueue<T>
    {
        private ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        private int _batchSize;
        private int _interval;
        private Action<T[]> _action;

        /// <summary>
        /// Starts the background thread, named after the queue.
        /// </summary>
        public LazyQueue(string name, int batchSize, int interval, Action<T[]> action)
        {
            _batchSize = batchSize;
            _interval = interval;
            _action = action;
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
        }

        /// <summary>
        /// Adds the item for a later batch and returns at once.
        /// </summary>
        public void Enqueue(T item)
        {
            _queue.Enqueue(item);
        }

        private void Run()
        {
            while (true)
            {
                Thread.Sleep(_interval);
                while (!_queue.IsEmpty)
                {
                    List<T> batch = new List<T>(_batchSize);
                    T item;
                    while (batch.Count < _batchSize && _queue.TryDequeue(out item))
                    {
                        batch.Add(item);
                    }
                    _action(batch.ToArray());
                }
            }
        }
    }
}
