/*
 * Runs work items from a provider's enumeration either on one thread or across several threads
 * that share one queue. MainWorkerThread (on its own thread) and MainWorkerThreadWrapper (on the
 * caller's thread) enumerate the main provider and feed the items into an
 * UnboundedProducerConsumerQueue. They spawn up to numWorkerThreads - 1 WorkerThread consumers,
 * each with its own provider from CreateWorkerThreadProvider, and then consume the queue
 * themselves. After the last item they enqueue one ShutdownMessage per consumer; since that type
 * derives only from object and is not a WorkItem, a consumer stops when it dequeues one. The
 * AgentCore flag m_UseExceptionBasedWorkerThreads picks whether that stop is detected by a failed
 * cast or by an as-check.
 */
using System;

namespace Microsoft.SqlServer.Replication
{
    internal class WorkerThread : AgentCore.BaseAgentThread
    {
        /// <summary>
        /// Sentinel put on the queue once per consumer, after all real items; it carries no data
        /// and is recognised only by its type.
        /// </summary>
        internal class ShutdownMessage { }

        // worker/work item queue members
        protected UnboundedProducerConsumerQueue m_WorkItemQueue;

        // provider for thread specialization
        protected IWorkerThreadProvider m_WorkerThreadProvider;

        /// <summary>
        /// Leaves the provider and the queue unset and starts nothing.
        /// </summary>
        protected WorkerThread()
            : base()
        {
        }

        /// <summary>
        /// Sets only the provider and does not start a thread; MainWorkerThread uses this
        /// constructor, sets its own fields, calls StartThread itself and creates m_WorkItemQueue
        /// later inside its thread procedure.
        /// </summary>
        internal WorkerThread(IWorkerThreadProvider workerThreadProvider) : base(workerThreadProvider.AgentCore, false)
        {
            m_WorkerThreadProvider = workerThreadProvider;
        }


        public WorkerThread(IWorkerThreadProvider workerThreadProvider, UnboundedProducerConsumerQueue workItemQueue)
            : base(workerThreadProvider.AgentCore, false)
        {
            // A consumer without a queue has nothing to dequeue, so a null queue is rejected
            // before any thread starts.
            if (workItemQueue == null)
                throw new ArgumentNullException("workItemQueue");

            m_WorkerThreadProvider = workerThreadProvider;
            m_WorkItemQueue = workItemQueue;

            // The provider and the queue are assigned before StartThread so that the thread
            // procedure, which reads both, finds them set.
            StartThread();
        }

        /// <summary>
        /// Consumer loop that ends by exception: the cast to WorkItem on each dequeued object
        /// throws InvalidCastException when a ShutdownMessage arrives, and the handler below
        /// decides whether that was the normal stop.
        /// </summary>
        private void ExceptionBasedAgentThreadProc()
        {
            object workItem = null;

            try
            {
                try
                {
                    try
                    {
                        // Initialize is inside the try, so the finally still calls Dispose when
                        // Initialize throws.
                        m_WorkerThreadProvider.Initialize();

                        for (;;)
                        {
                            workItem = m_WorkItemQueue.Dequeue();

                            m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Received work item of type " + workItem.GetType().ToString());

                            // A ShutdownMessage fails this cast before DoWork is reached; an
                            // InvalidCastException thrown from inside DoWork also lands in the
                            // handler, but then workItem is a WorkItem, so the handler rethrows
                            // it.
                            m_WorkerThreadProvider.DoWork((WorkItem)workItem);

                            m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Processed work item");
                        }
                    }
                    catch (InvalidCastException)
                    { // no more work items, see if this is the shutdown message
                        m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Entering InvalidCastException handler");

                        if (System.Threading.Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Aborted)
                        {
                            m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Aborted");
                        }

                        // Only a ShutdownMessage counts as a normal stop; any other cause is
                        // logged with the offending type and rethrown to the outer handler.
                        if (!(workItem is WorkerThread.ShutdownMessage))
                        {
                            if (workItem == null)
                            {
                                m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("workItem == null");
                            }
                            else
                            {
                                m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage(
                                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "workItem.GetType().ToString() = {0}", workItem.GetType().ToString()));
                            }

                            throw;
                        }
                        m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Leaving InvalidCastException handler");
                    }
                }
                finally
                {
                    m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Entering finally block");

                    // Runs on every exit path, clean or failed, so each provider is disposed by
                    // the thread that used it.
                    m_WorkerThreadProvider.Dispose();

                    m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Leaving finally block");
                }
            }
            catch (Exception ex)
            {
                m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Caught unhandled exception in WorkerThread");

                if (System.Threading.Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Aborted)
                {
                    m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Aborted");
                }

                // An InvalidCastException reaching here came from a non-shutdown object or from
                // DoWork; Debugger.Break is called before the exception is rethrown to the
                // thread's caller.
                if (ex is InvalidCastException)
                {
                    m_WorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Caught unhandled InvalidCastException in WorkerThread");

                    System.Diagnostics.Debugger.Break();
                }
                throw;
            }
        }

        /// <summary>
        /// Same consumer loop without exceptions for the normal stop: the as-cast yields null for a
        /// ShutdownMessage, which ends the loop.
        /// </summary>
        private void NonExceptionBasedAgentThreadProc()
        {
            object workItem = null;

            try
            {
                m_WorkerThreadProvider.Initialize();

                WorkItem workItemToProcess;
                while ((workItemToProcess = (workItem = m_WorkItemQueue.Dequeue()) as WorkItem) != null)
                {
                    m_WorkerThreadProvider.DoWork(workItemToProcess);
                }

                // The loop also ends on any other object that is not a WorkItem; that case is
                // reported as an InvalidCastException carrying the object's type name.
                if (!(workItem is WorkerThread.ShutdownMessage))
                {
                    throw new System.InvalidCastException(workItem.GetType().ToString());
                }
            }
            finally
            {
                m_WorkerThreadProvider.Dispose();
            }
        }

        protected override void AgentThreadProc()
        {
            // The flag is read per run, so both procedures must keep the same contract: Initialize
            // first, one DoWork per item, Dispose last.
            if (m_WorkerThreadProvider.AgentCore.m_UseExceptionBasedWorkerThreads)
            {
                ExceptionBasedAgentThreadProc();
            }
            else
            {
                NonExceptionBasedAgentThreadProc();
            }
        }
    }

    /// <summary>
    /// main thread for consuming work items placed on the main thread's work item queue
    /// </summary>
    internal class MainWorkerThread : WorkerThread
    {
        // number of threads to spawn to process work item queue
        private int m_NumWorkerThreads = 1;

        //number of work items initially in the work item queue
        private int m_InitialWorkItemQueueSize = 30;

        // bol hook to ctor with IMainWorkerThreadProvider not in base class
        private IMainWorkerThreadProvider m_MainWorkerThreadProvider;

        // list of worker threads
        private System.Collections.ArrayList m_ThreadList;

        // initialize during thread startup time
        private volatile bool m_bThreadListInitialized = false; 

        private MainWorkerThread()
            : base()
        {
        }

        /// <summary>
        /// numWorkerThreads counts this thread too, so 3 means two spawned WorkerThreads plus this
        /// one; the queue size defaults to 30 because field initializers run before the constructor
        /// body.
        /// </summary>
        public MainWorkerThread(IMainWorkerThreadProvider mainWorkerThreadProvider, int numWorkerThreads) :
            base(mainWorkerThreadProvider)
        {
            InitializeMainWorkerThread(mainWorkerThreadProvider, numWorkerThreads, m_InitialWorkItemQueueSize);
        }

        public MainWorkerThread(IMainWorkerThreadProvider mainWorkerThreadProvider, int numWorkerThreads, int initialWorkItemQueueSize) :
            base(mainWorkerThreadProvider)
        {
            InitializeMainWorkerThread(mainWorkerThreadProvider, numWorkerThreads, initialWorkItemQueueSize);
        }

        private void InitializeMainWorkerThread(IMainWorkerThreadProvider mainWorkerThreadProvider, int numWorkerThreads, int initialWorkItemQueueSize)
        {
            // Counts below 1 are rejected before any thread starts.
            if (numWorkerThreads < 1)
            {
                throw new ArgumentException("numWorkerThreads < 1", "numWorkerThreads");
            }

            m_MainWorkerThreadProvider = mainWorkerThreadProvider;
            m_NumWorkerThreads = numWorkerThreads;
            m_InitialWorkItemQueueSize = initialWorkItemQueueSize;

            // All fields are set before StartThread because AgentThreadProc reads them.
            StartThread();
        }

        private void SpawnAuxiliaryWorkerThread(UnboundedProducerConsumerQueue workItemQueue)
        {
            if (workItemQueue == null)
            {
                throw new ArgumentNullException("workItemQueue");
            }

            // Each auxiliary thread gets its own provider and starts consuming the shared queue at
            // once, since that WorkerThread constructor calls StartThread; its thread is recorded
            // so it can be joined later.
            WorkerThread thread = new WorkerThread(m_MainWorkerThreadProvider.CreateWorkerThreadProvider(), workItemQueue);
            m_ThreadList.Add(thread.GetThread());
        }

        protected override void AgentThreadProc()
        {
            // With one thread no queue is built: items go straight from the provider's enumeration
            // to DoWork, and the list holds only this thread, which
            // WaitForAllWorkerThreadsToFinish joins when called from any other thread.
            if (m_NumWorkerThreads <= 1)
            {
                // add current thread to list of launched threads
                m_ThreadList = new System.Collections.ArrayList();
                m_ThreadList.Add(System.Threading.Thread.CurrentThread);
                m_bThreadListInitialized = true;
                
                try
                {
                    m_MainWorkerThreadProvider.Initialize();

                    foreach (WorkItem workItem in m_MainWorkerThreadProvider)
                    {
                        m_MainWorkerThreadProvider.DoWork(workItem);
                    }
                }
                finally
                {
                    m_MainWorkerThreadProvider.Dispose();
                }
            }
            else
            {
                // Counts spawned threads; it also sets how many ShutdownMessages are queued below.
                int nAuxiliaryWorkerThreadsCreated = 0;

                // NOTE: numWorkerThreads already known to be > 1, so we can pre-calc the size of m_CurrentThreadList
                // Limit initial capacity to 1000, if more is required to build list that's okay, it will grow
                m_ThreadList = new System.Collections.ArrayList((m_NumWorkerThreads > 1000 ? 1000 : m_NumWorkerThreads));

                // The queue is shared with the spawned threads while this thread keeps enqueuing
                // into it.
                m_WorkItemQueue = new UnboundedProducerConsumerQueue(m_InitialWorkItemQueueSize);

                System.Collections.IEnumerator enumerator = m_MainWorkerThreadProvider.GetEnumerator();

                // bootstrap the queue worker threads

                if (enumerator.MoveNext())
                {
                    // The first item goes in without spawning, so a thread is spawned only for
                    // each further item: k items yield min(k - 1, n - 1) auxiliary threads, and a
                    // single item yields none.
                    m_WorkItemQueue.Enqueue(enumerator.Current);
                }

                while (enumerator.MoveNext())
                {
                    m_WorkItemQueue.Enqueue(enumerator.Current);

                    // With n = 3 and items A to E: A goes in; B goes in and thread 1 is spawned; C
                    // goes in and thread 2 is spawned; D goes in and the count equals n - 1 = 2,
                    // so the loop breaks with D queued and no third thread.
                    if (nAuxiliaryWorkerThreadsCreated == (m_NumWorkerThreads - 1))
                    {
                        break;
                    }

                    SpawnAuxiliaryWorkerThread(m_WorkItemQueue);
                    nAuxiliaryWorkerThreadsCreated++;
                }

                // add current thread to list of launched threads
                m_ThreadList.Add(System.Threading.Thread.CurrentThread);
                // Raised only after every spawned thread and this thread are in the list, so a
                // waiter spinning on it never sees a partial list; the field is volatile so that
                // the spin reads this write.
                m_bThreadListInitialized = true;

                // process the rest as the last worker thread
                while (enumerator.MoveNext())
                {
                    // Whatever the bootstrap loop left, E in the example, is queued without
                    // spawning more threads.
                    m_WorkItemQueue.Enqueue(enumerator.Current);
                }

                // One ShutdownMessage per consumer, the spawned threads plus this one (three in
                // the example), queued only after every real item; this thread then consumes as an
                // ordinary WorkerThread whose m_WorkerThreadProvider is the main provider.
                for (int i = 0; i < nAuxiliaryWorkerThreadsCreated + 1; ++i)
                {
                    // send the "shutdown" message, put one in for each spawned auxuliary worker thread

                    m_WorkItemQueue.Enqueue(new WorkerThread.ShutdownMessage());
                }

                // proceed with processing as a normal worker thread
                base.AgentThreadProc();
            }
        }

        /// <summary>
        /// Called from another thread: it busy-waits on the volatile flag until AgentThreadProc has
        /// built the list, joins every listed thread except the caller, and then drops the list.
        /// </summary>
        public void WaitForAllWorkerThreadsToFinish()
        {
            // this gets called from another thread, so there is a chance that we
            // get called before the list is initialized, so spin a bit till it's initialized

            while (!m_bThreadListInitialized)
            {
            }

            foreach (System.Threading.Thread thread in m_ThreadList)
            {
                // don't wait on self if a single-threaded main thread simply invoked this function
                if (!(System.Threading.Thread.CurrentThread.Equals(thread)))
                {
                    // Skipping the current thread keeps a thread that calls this on itself from
                    // joining itself and blocking for good.
                    thread.Join();
                }
            }
            m_ThreadList = null;
        }
    }

    /// <summary>
    /// Runs MainWorkerThread code on calling thread
    /// </summary>
    internal class MainWorkerThreadWrapper
    {
        // number of threads to spawn to process work item queue
        private int m_NumWorkerThreads = 1;

        //number of work items initially in the work item queue
        private int m_InitialWorkItemQueueSize = 30;

        // bol hook to ctor with IMainWorkerThreadProvider not in base class
        private IMainWorkerThreadProvider m_MainWorkerThreadProvider;

        // list of worker threads
        private System.Collections.ArrayList m_ThreadList;

        protected UnboundedProducerConsumerQueue m_WorkItemQueue;

        private MainWorkerThreadWrapper()
        {
        }

        public MainWorkerThreadWrapper(IMainWorkerThreadProvider mainWorkerThreadProvider, int numWorkerThreads)
        {
            // This constructor and the one taking only a queue size run the whole job inside the
            // constructor; passing bStartImmediately as false leaves it to an explicit Run call.
            InitializeMainWorkerThreadWrapper(mainWorkerThreadProvider, numWorkerThreads, true, m_InitialWorkItemQueueSize);
        }

        public MainWorkerThreadWrapper(IMainWorkerThreadProvider mainWorkerThreadProvider, int numWorkerThreads, bool bStartImmediately)
        {
            InitializeMainWorkerThreadWrapper(mainWorkerThreadProvider, numWorkerThreads, bStartImmediately, m_InitialWorkItemQueueSize);
        }

        public MainWorkerThreadWrapper(IMainWorkerThreadProvider mainWorkerThreadProvider, int numWorkerThreads, int initialWorkItemQueueSize)
        {
            InitializeMainWorkerThreadWrapper(mainWorkerThreadProvider, numWorkerThreads, true, initialWorkItemQueueSize);
        }

        public MainWorkerThreadWrapper(IMainWorkerThreadProvider mainWorkerThreadProvider, int numWorkerThreads, bool bStartImmediately, int initialWorkItemQueueSize)
        {
            InitializeMainWorkerThreadWrapper(mainWorkerThreadProvider, numWorkerThreads, bStartImmediately, initialWorkItemQueueSize);
        }

        /// <summary>
        /// No check is made on numWorkerThreads here: 0 or a negative count simply takes the
        /// single-threaded path in Run.
        /// </summary>
        private void InitializeMainWorkerThreadWrapper(IMainWorkerThreadProvider mainWorkerThreadProvider, int numWorkerThreads, bool bStartImmediately, int initialWorkItemQueueSize)
        {
            m_MainWorkerThreadProvider = mainWorkerThreadProvider;
            m_NumWorkerThreads = numWorkerThreads;
            m_InitialWorkItemQueueSize = initialWorkItemQueueSize;

            if (bStartImmediately)
            {
                Run();
            }
        }

        private void SpawnAuxiliaryWorkerThread(UnboundedProducerConsumerQueue workItemQueue)
        {
            if (workItemQueue == null)
            {
                throw new ArgumentNullException("workItemQueue");
            }

            WorkerThread thread = new WorkerThread(m_MainWorkerThreadProvider.CreateWorkerThreadProvider(), workItemQueue);
            m_ThreadList.Add(thread.GetThread());
        }

        public void Run()
        {
            // Single-threaded path: no queue, no list and no spawned threads; the caller's thread
            // handles every item directly.
            if (m_NumWorkerThreads <= 1)
            {
                try
                {
                    m_MainWorkerThreadProvider.Initialize();

                    foreach (WorkItem workItem in m_MainWorkerThreadProvider)
                    {
                        m_MainWorkerThreadProvider.DoWork(workItem);
                    }
                }
                finally
                {
                    m_MainWorkerThreadProvider.Dispose();
                }
            }
            else
            {
                // This list gets capacity n - 1 because, unlike in MainWorkerThread, it holds only
                // spawned threads and never the calling thread.
                int nAuxiliaryWorkerThreadsCreated = 0;

                // NOTE: numWorkerThreads already known to be > 1, so we can pre-calc the size of m_CurrentThreadList
                // Limit initial capacity to 1000, if more is required to build list that's okay, it will grow
                m_ThreadList = new System.Collections.ArrayList((m_NumWorkerThreads > 1000 ? 1000 : m_NumWorkerThreads - 1));

                m_WorkItemQueue = new UnboundedProducerConsumerQueue(m_InitialWorkItemQueueSize);

                // Initialize runs here, before enumeration, and the pseudo thread procedures do
                // not call it again; it sits outside the try whose finally calls Dispose.
                m_MainWorkerThreadProvider.Initialize();

                System.Collections.IEnumerator enumerator = m_MainWorkerThreadProvider.GetEnumerator();

                // bootstrap the queue worker threads

                if (enumerator.MoveNext())
                {
                    m_WorkItemQueue.Enqueue(enumerator.Current);
                }

                while (enumerator.MoveNext())
                {
                    m_WorkItemQueue.Enqueue(enumerator.Current);

                    // Same bootstrap as MainWorkerThread: after n - 1 spawns the loop breaks with
                    // the current item already queued.
                    if (nAuxiliaryWorkerThreadsCreated == (m_NumWorkerThreads - 1))
                    {
                        break;
                    }

                    SpawnAuxiliaryWorkerThread(m_WorkItemQueue);
                    nAuxiliaryWorkerThreadsCreated++;
                }

                // process the rest as the main thread
                while (enumerator.MoveNext())
                {
                    m_WorkItemQueue.Enqueue(enumerator.Current);
                }

                // One ShutdownMessage for each spawned thread plus one for the calling thread.
                for (int i = 0; i < nAuxiliaryWorkerThreadsCreated + 1; ++i)
                {
                    // send the "shutdown" message, put one in for each spawned auxuliary worker thread

                    m_WorkItemQueue.Enqueue(new WorkerThread.ShutdownMessage());
                }

                // The caller's thread now consumes the queue as the last worker; Run returns only
                // after it stops and, on a clean stop, after every spawned thread has been joined.
                PseudoThreadProc();
            }
        }

        /// <summary>
        /// Same exception-driven loop as WorkerThread, but it uses the main provider and waits for
        /// the spawned threads once its own ShutdownMessage arrives.
        /// </summary>
        private void ExceptionBasedPseudoThreadProc()
        {

            object workItem = null;

            try
            {
                try
                {
                    try
                    {
                        for (;;)
                        {
                            workItem = m_WorkItemQueue.Dequeue();

                            m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Received work item of type " + workItem.GetType().ToString());
                            m_MainWorkerThreadProvider.DoWork((WorkItem)workItem);
                            m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Processed work item");
                        }
                    }
                    catch (InvalidCastException)
                    { // no more work items, see if this is the shutdown message
                        m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Entering InvalidCastException handler");

                        if (System.Threading.Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Aborted)
                        {
                            m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Aborted");
                        }

                        if (!(workItem is WorkerThread.ShutdownMessage))
                        {
                            if (workItem == null)
                            {
                                m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("workItem == null");
                            }
                            else
                            {
                                m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage(
                                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "workItem.GetType().ToString() = {0}", workItem.GetType().ToString()));
                            }
    
                            throw;
                        }
    
                        // Spawned threads are joined only on this clean shutdown path, before the
                        // finally disposes the main provider.
                        m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Leaving InvalidCastException handler");

                        // wait for the spawned auxiliary worker threads to finish
                        WaitForAllAuxiliaryWorkerThreadsToFinish();
                    }
                }
                finally
                {

                    m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Entering finally block");

                    m_MainWorkerThreadProvider.Dispose();

                    m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Leaving finally block");
                }
            }
            catch (Exception ex)
            {
                m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Caught unhandled exception in WorkerThread");

                if (System.Threading.Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Aborted)
                {
                    m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Aborted");

                }

                if (ex is InvalidCastException)
                {
                    m_MainWorkerThreadProvider.AgentCore.LogThreadSpecificDebugMessage("Caught unhandled InvalidCastException in WorkerThread");

                    System.Diagnostics.Debugger.Break();
                }

                throw;
            }
        }

        private void NonExceptionBasedPseudoThreadProc()
        {
            object workItem = null;

            try
            {
                WorkItem workItemToProcess;
                // A null from the as-cast means a ShutdownMessage or some other object that is not
                // a WorkItem; the check below tells them apart.
                while ((workItemToProcess = (workItem = m_WorkItemQueue.Dequeue()) as WorkItem) != null)
                {
                    m_MainWorkerThreadProvider.DoWork(workItemToProcess);
                }

                if (!(workItem is WorkerThread.ShutdownMessage))
                {
                    throw new System.InvalidCastException(workItem.GetType().ToString());
                }

                // Joining comes before the finally, so the main provider is disposed only after
                // every spawned thread has ended.
                WaitForAllAuxiliaryWorkerThreadsToFinish();
            }
            finally
            {
                m_MainWorkerThreadProvider.Dispose();
            }
        }

        private void PseudoThreadProc()
        {
            if (m_MainWorkerThreadProvider.AgentCore.m_UseExceptionBasedWorkerThreads)
            {
                ExceptionBasedPseudoThreadProc();
            }
            else
            {
                NonExceptionBasedPseudoThreadProc();
            }
        }

        /// <summary>
        /// Blocks until every spawned WorkerThread has ended; the calling thread is never in this
        /// list, so it never joins itself.
        /// </summary>
        private void WaitForAllAuxiliaryWorkerThreadsToFinish()
        {
            foreach (System.Threading.Thread thread in m_ThreadList)
            {
                thread.Join();
            }
        }
    }
}
