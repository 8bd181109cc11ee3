/*
 * Runs queued callbacks on background threads, which are started only as demand requires and up to
 * a cap. All threads share one queue, and its object also guards the thread table and the idle
 * count. Each thread loops taking items, stamps its own name on the item it runs, and ends after
 * an idle wait times out with nothing queued. A running item can be interrupted by aborting its
 * thread by that name, and the thread then goes on serving the queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using dradaria.agent.framework;

namespace dradaria.agent.framework.Threading
{
    /// <summary>
    /// Runs queued work items on at most a given number of named threads; a thread that waits
    /// longer than the idle time for work ends. A running item's thread can be aborted by name.
    /// </summary>
    public class NASmartThreadPool
    {
        private static NASmartThreadPool instance;
        private static readonly object instanceLock = new object();

        private readonly Queue<KeyValuePair<NASWorkItemInfo, Func<object, object>>> m_queue = new Queue<KeyValuePair<NASWorkItemInfo, Func<object, object>>>();
        private readonly Dictionary<string, Thread> m_threads = new Dictionary<string, Thread>();
        private readonly int m_idleTimeout;
        private readonly int m_maxThreads;
        private readonly IAgentLog m_logger;
        private int m_idleThreads;
        private int m_threadNumber;

        private NASmartThreadPool(int idleTimeout, int maxThreads, IAgentLog logger)
        {
            m_idleTimeout = idleTimeout;
            m_maxThreads = maxThreads;
            m_logger = logger;
        }

        /// <summary>
        /// The agent's scan thread pool, made on the first call.
        /// </summary>
        public static NASmartThreadPool GetNASThreadPool(bool create, int idleTimeout, int maxThreads, IAgentLog logger)
        {
            lock (instanceLock)
            {
                // Once the instance exists, the arguments of later calls are ignored; before that,
                // a call with create false returns null.
                if (instance == null && create)
                    instance = new NASmartThreadPool(idleTimeout, maxThreads, logger);
                return instance;
            }
        }

        public void QueueWorkItem(NASWorkItemInfo info, Func<object, object> callback)
        {
            lock (m_queue)
            {
                m_queue.Enqueue(new KeyValuePair<NASWorkItemInfo, Func<object, object>>(info, callback));
                // With 2 idle threads, the queue now at 3 items and fewer than m_maxThreads
                // threads, a new thread starts; at 2 items the pulse below wakes an idle thread
                // instead.
                if (m_queue.Count > m_idleThreads && m_threads.Count < m_maxThreads)
                {
                    Thread thread = new Thread(Work);
                    thread.Name = "NASThread" + (++m_threadNumber);
                    thread.IsBackground = true;
                    m_threads.Add(thread.Name, thread);
                    thread.Start();
                }
                // Wakes one waiting thread; when none waits, the pulse is lost and a busy thread
                // finds the item the next time it checks the queue.
                Monitor.Pulse(m_queue);
            }
        }

        public void StopThreadWithName(string threadName)
        {
            Thread thread;
            lock (m_queue)
            {
                if (threadName == null || !m_threads.TryGetValue(threadName, out thread))
                    return;
            }
            m_logger.DebugFormat("Aborting thread {0}", threadName);
            thread.Abort();
        }

        private void Work()
        {
            string name = Thread.CurrentThread.Name;
            while (true)
            {
                KeyValuePair<NASWorkItemInfo, Func<object, object>> item;
                lock (m_queue)
                {
                    while (m_queue.Count == 0)
                    {
                        m_idleThreads++;
                        bool signalled = true;
                        try
                        {
                            signalled = Monitor.Wait(m_queue, m_idleTimeout);
                        }
                        catch (ThreadAbortException)
                        {
                            // a stop that came after this thread's item had finished
                            Thread.ResetAbort();
                        }
                        m_idleThreads--;
                        // Wait returns false when the idle timeout passes without a pulse. The
                        // thread leaves only if the queue is still empty then, and it removes
                        // itself from the table so the count allows a replacement later.
                        if (!signalled && m_queue.Count == 0)
                        {
                            m_threads.Remove(name);
                            return;
                        }
                    }
                    item = m_queue.Dequeue();
                    // The name is set before the callback runs, so StopThreadWithName can find the
                    // thread that runs this item.
                    item.Key.ThreadName = name;
                }
                try
                {
                    item.Value(item.Key);
                }
                catch (ThreadAbortException)
                {
                    // ResetAbort cancels the abort, so the thread goes back to the loop and serves
                    // the next item instead of ending.
                    Thread.ResetAbort();
                }
                catch (Exception e)
                {
                    m_logger.ErrorFormat("Work item on {0} failed: {1}", name, e);
                }
            }
        }
    }
}
