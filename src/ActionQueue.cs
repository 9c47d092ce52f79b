using System;
using System.Collections.Generic;
using System.Threading;

namespace SelbeRix
{
    /// <summary>
    /// Runs queued actions on a fixed set of worker threads. With the default single worker,
    /// actions run one at a time in enqueue order; with more workers, the order across workers is
    /// not kept.
    /// </summary>
    public class ActionQueue
    {
        // This object is used to synchronize access to the Queue
        private readonly object _locker;
        
        // Worker queue thread
        private Thread[] _workers;
        
        private Queue<Action> _itemQ;

        public ActionQueue() : this(1) { }
        
        public ActionQueue(int workerCount)
        {
            _locker = new object();
            _itemQ = new Queue<Action>();
            _workers = new Thread[workerCount];

            // Create and start a separate thread for each worker
            for (int i = 0; i < workerCount; i++)
            {
                (_workers[i] = new Thread(Consume)).Start();      
            }
        }

        public int ActionInQueueCount
        {
            // Read without taking the lock, so the value can be stale while workers are dequeuing.
            get { return _itemQ.Count; }
        }

        /// <summary>
        /// The null items queue up behind any pending actions, so those actions still run before
        /// each worker exits.
        /// </summary>
        public void Shutdown(bool waitForWorkers)
        {
            // Enqueue one null item per worker to make each exit.
            foreach (Thread worker in _workers) EnqueueAction(null);
            
            // Wait for workers to finish
            if (waitForWorkers)
                foreach (Thread worker in _workers)
                    worker.Join();
        }

        public void Abort()
        {
            foreach (Thread worker in _workers)
            {
                worker.Abort();
            }
        }

        public void EnqueueAction(Action item)
        {
            lock (_locker)
            {
                _itemQ.Enqueue(item);           // We must pulse because we're
                Monitor.Pulse(_locker);         // changing a blocking condition.
            }
        }

        void Consume()
        {
            while (true)                    // Keep consuming until
            {                               // told otherwise.
                Action item;
                lock (_locker)
                {
                    while (_itemQ.Count == 0) Monitor.Wait(_locker);
                    item = _itemQ.Dequeue();
                }

                // A null action is the exit marker, so EnqueueAction(null) stops exactly one
                // worker.
                if (item == null) return;   // This signals our exit.
                // Runs outside the lock so other workers can dequeue meanwhile. An exception
                // thrown by the action is not caught here.
                item();                     // Execute item.
            }
        }
    }
}
