using System;
using System.Threading;
using System.Collections;
using System.Globalization;
using System.Data;
using System.Data.SqlClient;
using System.Security.Permissions;



namespace Microsoft.SqlServer.Replication
{
    [System.Runtime.InteropServices.ComVisible(false)]
    [StrongNameIdentityPermissionAttribute(SecurityAction.InheritanceDemand, Name="Microsoft.SqlServer.Replication", PublicKey="0024000004800000940000000602000000240000525341310004000001000100272736ad6e5f9586bac2"+
                                           "d531eabc3acc666c2f8ec879fa94f8f7b0327d2ff2ed523448f83c3d5c5dd2dfc7bc99c5286b2c125117bf5cbe242b9d41750732b2bdffe649c6efb8e5526d526fdd130095ecdb7bf2"+
                                           "10809c6cdad8824faa9ac0310ac3cba2aa0523567b2dfa7fe250b30facbd62d4ec99b94ac47c7d3b28f1f6e4c8")]
	public abstract partial class AgentCore : MarshalByRefObject
	{
        /// <summary>
        /// Volatile because every registered thread reads it in its abort and failure handlers to
        /// decide whether to start a shutdown. Run sets it to Running and NotRunning, and
        /// ShutdownAgentThreads sets the shutdown reason before it aborts any thread.
        /// </summary>
        internal volatile ExecutionState    m_ExecutionState;

        /// <summary>
        /// Built only when a run ends with AbortingOnFailure, from the first collected exception
        /// plus the whole list. Run clears it at the start, so FlatExceptionCollection describes
        /// the latest run only.
        /// </summary>
        private ReplicationAgentContainerException    m_ContainerException = null;

        /// <summary>
        /// Set by Run to the thread that called it. It is excluded from the join loop in
        /// ShutdownAgentThreads, and it is the only thread that delivers ComStatus events at once.
        /// </summary>
        private Thread                      m_MainThread = null;
        /// <summary>
        /// Substituted for the main thread's name in debug messages; the thread itself is not
        /// renamed.
        /// </summary>
        private string                      m_MainThreadName = null;

        /// <summary>
        /// Registered IAgentThread objects, guarded by lock(this). ShutdownAgentThreads swaps it
        /// for a new list and may leave it null if that allocation fails. While it is null,
        /// register, unregister and shutdown calls return at once until Run allocates a new list.
        /// </summary>
        private ArrayList                   m_ThreadList = new ArrayList();

        /// <summary>
        /// Null outside a run; DispatchMessage drops messages while it is null.
        /// </summary>
        internal MessageRouter              m_MessageRouter = null;

        internal HistoryLogger              m_HistoryLogger = null;

        /// <summary>
        /// Dereferenced without a null check by the LogMessage overloads that build messages, so it
        /// must be assigned before any of them is called. The LogOutputMessage and LogStatusMessage
        /// overloads do not use it.
        /// </summary>
        internal IAgentMessageFactory       m_MessageFactory = null;

        /// <summary>
        /// Synchronized wrapper because auxiliary threads and the main thread register exceptions
        /// concurrently. Run replaces it at the start of each run.
        /// </summary>
        private ArrayList                   m_ExceptionList = ArrayList.Synchronized(new ArrayList());

        /// <summary>
        /// 0 to 100 is a percentage and 255 means busy with no known progress. UpdateProgress
        /// always replaces 255.
        /// </summary>
        internal volatile byte              m_PercentCompleted = 255;   // inidicate busy state
        /// <summary>
        /// Guards the read-compare-write in UpdateProgress, because the byte being volatile does
        /// not make that sequence atomic.
        /// </summary>
        internal ReaderWriterLock           m_PercentCompletedLock = new ReaderWriterLock();

        /// <summary>
        /// Run holds this for the whole run, so two Run calls on one instance are serialized. Every
        /// parameter is built with the same mutex.
        /// </summary>
        internal SwitchableMutex            m_Mutex = new SwitchableMutex(false);
        internal string                     m_AgentName = "";

        internal volatile string            m_StartTimeString = "";

        /// <summary>
        /// ShutdownAgentThreads sets this in the finally of its locked section, and Run resets it
        /// at the start and waits on it before releasing m_Mutex. Run therefore cannot finish until
        /// some shutdown call has got past swapping the thread list.
        /// </summary>
        private ManualResetEvent            m_ShutdownCompleted = new ManualResetEvent(false);


        /// <summary>
        /// Numbers auxiliary thread names and is reset by Run, so numbering starts again for each
        /// run.
        /// </summary>
        private SequenceNumberDispenser     m_AuxiliaryThreadSequenceNumberDispenser = new SequenceNumberDispenser();

        //**************************************
        //
        //          construction
        //
        //**************************************
        protected AgentCore()
        {
            // setup mutexes for parameters
            m_ProfileName = new IdentifierParameter(m_Mutex, "ProfileName");
            // All parameters share m_Mutex, the same mutex that Run holds while the agent is
            // running.
            m_HistoryVerboseLevel = new HistoryVerboseLevelParameter(m_Mutex);
            m_Output = new StringParameter(m_Mutex);
            m_OutputVerboseLevel = new OutputVerboseLevelParameter(m_Mutex);
            m_LoginTimeout = new LoginTimeoutParameter(m_Mutex);
            m_QueryTimeout = new QueryTimeoutParameter(m_Mutex);
			m_PacketSize = new PacketSizeParameter(m_Mutex);
            m_JobID = new JobIDParameter(m_Mutex);
            m_UseExceptionBasedWorkerThreads = new BooleanParameterWithArgumentAndRegistryDefault("UseExceptionBasedWorkerThreads", m_Mutex);

            // ComStatus hook
            //
            this.m_Status += new StatusEventHandler(this.ComStatusEventHook);
		}


        //**************************************
        //
        //      abstract interface
        //
        //**************************************
        #region Agent interface

        #region interface definition

        [System.Runtime.InteropServices.ComVisible(false)]
        public abstract IEnumerable NameParameterPairCollection {
            [StrongNameIdentityPermissionAttribute(SecurityAction.LinkDemand, Name="Microsoft.SqlServer.Replication", PublicKey="0024000004800000940000000602000000240000525341310004000001000100272736ad6e5f9586bac2"+
                                                   "d531eabc3acc666c2f8ec879fa94f8f7b0327d2ff2ed523448f83c3d5c5dd2dfc7bc99c5286b2c125117bf5cbe242b9d41750732b2bdffe649c6efb8e5526d526fdd130095ecdb7bf2"+
                                                   "10809c6cdad8824faa9ac0310ac3cba2aa0523567b2dfa7fe250b30facbd62d4ec99b94ac47c7d3b28f1f6e4c8")]
            get;
        }

        [System.Runtime.InteropServices.ComVisible(false)]
        public abstract string Usage {
            [StrongNameIdentityPermissionAttribute(SecurityAction.LinkDemand, Name="Microsoft.SqlServer.Replication", PublicKey="0024000004800000940000000602000000240000525341310004000001000100272736ad6e5f9586bac2"+
                                                   "d531eabc3acc666c2f8ec879fa94f8f7b0327d2ff2ed523448f83c3d5c5dd2dfc7bc99c5286b2c125117bf5cbe242b9d41750732b2bdffe649c6efb8e5526d526fdd130095ecdb7bf2"+
                                                   "10809c6cdad8824faa9ac0310ac3cba2aa0523567b2dfa7fe250b30facbd62d4ec99b94ac47c7d3b28f1f6e4c8")]
            get;
        }

        /// <summary>
        /// Implemented by each derived agent, which maps a parameter from its first character to a
        /// string.
        /// </summary>
        public abstract string TryMapping6xParameter(char firstCharacterInParameter);


        protected abstract int ProfileAgentType {
            get;
        }

        /// <summary>
        /// Inserted into the messages logged for unknown or malformed profile parameter names.
        /// </summary>
        protected abstract string AgentTypeString{
            get;
        }

        /// <summary>
        /// The agent's actual work, run on the thread that called Run after the state is Running,
        /// the loggers exist and the banner is shown. A normal return leads to
        /// ShutdownAgentThreads(Finished), and an exception goes to the failure or abort handler.
        /// </summary>
        protected abstract void InternalRun();
        /// <summary>
        /// Called after SetupMessageLoggers, so the banner can be logged through the router.
        /// </summary>
        protected abstract void DisplayBanner();

        /// <summary>
        /// Prefix for the main thread name ("Main Thread") and for each auxiliary thread name
        /// ("Auxiliary Thread #n").
        /// </summary>
        protected abstract string ThreadNamePrefix{
            get;
        }

        #endregion

        #endregion

        #region thread management

        // shutdown
        //


        internal ExecutionState ExecutionState {
            get{
                return m_ExecutionState;
            }
        }


        /// <summary>
        /// For callers that do not need to know whether the calling thread was left running.
        /// </summary>
        internal void ShutdownAgentThreads(ExecutionState executionState){
            bool bUnusedBoolean;

            ShutdownAgentThreads(out bUnusedBoolean, executionState);
        }


        /// <summary>
        /// Under lock(this) it records the shutdown reason, swaps out the thread list and calls
        /// Shutdown on every listed thread except the caller. Outside the lock it waits up to 30
        /// seconds for each thread and aborts the ones that do not finish. For example, if
        /// auxiliary thread A calls it with the list {main, A, B}, then main and B get Shutdown, A
        /// is skipped, and bCurrentThreadSkipped comes back true.
        /// </summary>
        internal void ShutdownAgentThreads(out bool bCurrentThreadSkipped, ExecutionState executionState)
        {
            // Starts as true, so a null or empty list also reports the caller as skipped. Abort
            // relies on this flag to decide whether to abort the calling thread.
            bCurrentThreadSkipped = true;

            // With no list there is nothing to stop. The state is not changed and
            // m_ShutdownCompleted is not set.
            if(m_ThreadList == null){
                return;
            }

            ArrayList threadListCopy;
            lock(this){
                try {
                    // The old list is kept so it can be shut down and joined. Threads that
                    // unregister or register from now on touch the new list.
                    threadListCopy = m_ThreadList;
                    // Only a non-empty list changes m_ExecutionState. With an empty list the state
                    // stays as it was, but the finally still sets m_ShutdownCompleted.
                    if(m_ThreadList.Count > 0){
                        // signal shutdown intended
                        m_ExecutionState = executionState;

                        // assume all threads to be shutdown cleared the ThreadList 
                        try {
                            // The replacement list means a second concurrent call finds nothing
                            // left to shut down and returns after the lock, so each thread gets
                            // Shutdown once.
                            m_ThreadList = new ArrayList();
                        }
                        catch(Exception){
                            // catch and continue if ArrayList runs out of memory due to abort exception being cached
                            m_ThreadList = null;
                        }

                        // Reset here so that a non-empty list reports true only when the caller is
                        // actually among the registered threads.
                        bCurrentThreadSkipped = false;
                        foreach(IAgentThread agentThread in threadListCopy){
                            // The calling thread is never sent Shutdown, because that would abort
                            // the thread that is still running this method.
                            if(! Thread.CurrentThread.Equals(agentThread.GetThread())){
                                agentThread.Shutdown();
                            }else{
                                bCurrentThreadSkipped = true;
                            }
                        }
                    }
                }
                catch(Exception e){
                    // Written to the console before rethrowing, because logging may be what
                    // failed. The finally still signals m_ShutdownCompleted.
                    Console.WriteLine(e.ToString());
                    throw;
                }
                finally{
                    m_ShutdownCompleted.Set();
                }
            }

            // give thread a timeout to finish
            //
            if(threadListCopy.Count > 0){
                // The join runs outside the lock, because a thread being shut down may call
                // UnregisterAgentThread or ShutdownAgentThreads, which lock(this) and would
                // otherwise block until the join times out. The caller and the main thread are
                // never joined, and unstarted threads are skipped because Thread.Join throws on
                // them. The wait is 30000 ms per thread, so with two stuck threads the caller can
                // wait about a minute.
                foreach(IAgentThread agentThread in threadListCopy){
                    // giving up
                    //
                    if(! Thread.CurrentThread.Equals(agentThread.GetThread())              &&
                       agentThread.GetThread() != null                              &&
                       ! agentThread.GetThread().Equals(this.m_MainThread)          &&
                       agentThread.GetThread().ThreadState != ThreadState.Unstarted &&
                       ! agentThread.GetThread().Join(30000))
                    {
                        // abort threads ungracefully, even if block operations
                        // don't stop after initial interrupts
                        //
                        agentThread.GetThread().Abort();
                        // Marked so that the aborted thread's own abort handler does not start
                        // another shutdown.
                        agentThread.MarkAsDefunct();
                    }
                }

                // clean up
                GC.Collect();
            }
        }


        /// <summary>
        /// Returns silently when the list is null, even for a null argument, since the null-list
        /// check comes first. ArrayList allows duplicates, so a thread registered twice would be
        /// sent Shutdown twice.
        /// </summary>
        internal void RegisterAgentThread(IAgentThread agentThread)
        {
            if(m_ThreadList == null){
                return;
            }

            lock(this){
                if(agentThread == null){
                    throw new ArgumentNullException("agentThread");
                }

                m_ThreadList.Add(agentThread);
            }
        }

        /// <summary>
        /// Removes the first matching entry and does nothing when the entry is missing, for example
        /// after ShutdownAgentThreads has swapped the list.
        /// </summary>
        internal void UnregisterAgentThread(IAgentThread agentThread)
        {
            if(m_ThreadList == null){
                return;
            }

            lock(this){
                if(agentThread == null){
                    throw new ArgumentNullException("agentThread");
                }

                m_ThreadList.Remove(agentThread);
            }
        }


        #endregion

        #region thread wrapper

        /// <summary>
        /// Represents the thread that calls Run, so ShutdownAgentThreads from an auxiliary thread
        /// can abort Run's thread just like any other registered thread.
        /// </summary>
        private class AgentMainThreadWrapper : IAgentThread
        {
            private Thread                          m_Thread = null;

            private CancellableOperationStore       m_CancellableOperationStore = new CancellableOperationStore();

            public AgentMainThreadWrapper(AgentCore agentCore)
            {
                // Captures the current thread, so it must be constructed on the thread that runs
                // Run, before InternalRun starts.
                m_Thread = Thread.CurrentThread;
                agentCore.RegisterAgentThread(this);
            }

            public virtual void Shutdown(){
                // Thread.Abort only takes effect once the target runs managed code again, so the
                // stored operation is also cancelled.
                m_Thread.Abort();
                m_CancellableOperationStore.CancelStoredOperation();
            }


            public Thread GetThread(){
                return m_Thread;
            }


            /// <summary>
            /// Nothing is recorded, because the join loop in ShutdownAgentThreads never aborts the
            /// main thread and so never marks it defunct.
            /// </summary>
            public void MarkAsDefunct(){
            }


            /// <summary>
            /// Used by Run to store the wrapped thread in m_MainThread straight after constructing
            /// the wrapper.
            /// </summary>
            public static explicit operator Thread(AgentMainThreadWrapper agentThread){
                return agentThread.GetThread();
            }
        }

        /// <summary>
        /// Base for auxiliary worker threads. A derived class puts its work in AgentThreadProc, and
        /// the wrapper unregisters the thread on a normal return, sends abort and interrupt
        /// exceptions to ThreadAbortHandler, and sends other exceptions to ThreadFailedHandler,
        /// which can stop the whole agent.
        /// </summary>
        internal abstract class BaseAgentThread : IAgentThread{
            private Thread                  m_Thread = null;
            private AgentCore               m_AgentCore = null;

            /// <summary>
            /// Set by the join loop in ShutdownAgentThreads after it gave up waiting and aborted
            /// this thread, so neither handler starts another shutdown.
            /// </summary>
            private bool                    m_bThreadIsDefunct = false;


            /// <summary>
            /// Created on the worker thread when the wrapper starts and null before that, which
            /// Shutdown checks for.
            /// </summary>
            CancellableOperationStore       m_CancellableOperationStore;


            // wrapper for exection management, message logging and error handling around the Run() function
            //
            protected abstract void AgentThreadProc();

            //
            // constructor
            //
            protected BaseAgentThread(){}

            /// <summary>
            /// Starts the thread at once; use the two-argument constructor with false to finish
            /// setting up the derived object before calling StartThread.
            /// </summary>
            public BaseAgentThread(AgentCore agentCore){
                BaseAgentThreadInit(agentCore, true);
            }

            public BaseAgentThread(AgentCore agentCore, bool bStartImmediately){
                BaseAgentThreadInit(agentCore, bStartImmediately);
            }

            /// <summary>
            /// Creates the thread, names it from the agent prefix, "Auxiliary Thread #" and the
            /// dispenser's next number, and registers it before any start. Registering first means
            /// a shutdown that happens before the thread runs still reaches it.
            /// </summary>
            protected void BaseAgentThreadInit(AgentCore agentCore, bool bStartImmediately){
                if(agentCore == null){
                    throw new ArgumentNullException("agentCore");
                }

                m_Thread = new Thread(new ThreadStart(AgentThreadProcWrapper));
                m_AgentCore = agentCore;
                m_Thread.Name = m_AgentCore.ThreadNamePrefix + "Auxiliary Thread #"
                                                             + m_AgentCore.AuxiliaryThreadSequenceNumberDispenser.GetNext().ToString();

                agentCore.RegisterAgentThread(this); // must be done by all constructors

                if(bStartImmediately){ StartThread(); }
            }


            /// <summary>
            /// Lets derived threads reach the owning agent's helpers, such as the Execute methods.
            /// </summary>
            protected AgentCore AgentCore{
                get{ return m_AgentCore; }
            }


            //
            // start thread
            //
            protected void StartThread(){ m_Thread.Start(); }


            //
            // wrapper for Run() that sets up execution management,
            // logs errors and status messages
            //
            protected virtual void AgentThreadProcWrapper(){
                m_CancellableOperationStore = new CancellableOperationStore(); // doesn't have thread affinity

                try {
                    AgentThreadProc();
                    // Unregistered only on a normal return. An aborted or failed thread stays in
                    // the list until ShutdownAgentThreads swaps it out.
                    m_AgentCore.UnregisterAgentThread(this);
                }
                catch(ThreadInterruptedException){
                    // An interrupt is handled exactly like an abort.
                    ThreadAbortHandler();
                }
                catch (ThreadAbortException){
                    ThreadAbortHandler();
                }
                catch(Exception e){
                    ThreadFailedHandler(e);
                }
            }

            /// <summary>
            /// When the state is still Running and the thread was not marked defunct, the abort did
            /// not come from ShutdownAgentThreads, because that method changes the state before
            /// aborting. The abort is then treated as a user cancel that stops every other thread.
            /// Abort does not start a shutdown after it has already started one.
            /// </summary>
            private void ThreadAbortHandler(){
                if(m_AgentCore.ExecutionState == ExecutionState.Running 
                   && !m_bThreadIsDefunct)
                {
                    // canceled, due to order of checks only if Run() hasn't
                    // assigned a new state already
                    //
                    m_AgentCore.LogMessage(StringResources.UserAbort);
                    m_AgentCore.ShutdownAgentThreads(ExecutionState.AbortingOnUserRequest);
                }
            }

            /// <summary>
            /// Translates, logs and records the exception, then starts a failure shutdown if the
            /// agent is still Running. The shutdown sits in a finally, so it happens even if
            /// logging or registering throws.
            /// </summary>
            private void ThreadFailedHandler(Exception e){
                if(m_AgentCore.ExecutionState == ExecutionState.Running || 
                   m_AgentCore.ExecutionState != ExecutionState.AbortingOnFailure)
                {
                    try {
                        e = AgentCore.TranslateException(e);
                        m_AgentCore.LogMessage(e);
                        // The first exception registered becomes the primary exception of the
                        // container that Run throws.
                        m_AgentCore.RegisterAgentThreadException(e);
                    }
                    finally {
                        if(m_AgentCore.ExecutionState == ExecutionState.Running && !m_bThreadIsDefunct){
                            m_AgentCore.ShutdownAgentThreads(ExecutionState.AbortingOnFailure);
                        }
                    }
                }
            }


            #region thread management interface
            //
            // 'AgentCore` will use the IAgentThread thread management 
            // interface to keep track of this thread and to shut it down
            // if there is a job failure.
            //
            public virtual void Shutdown(){ 
                // Aborts first, then cancels the stored operation if the wrapper has already
                // created the store on the worker thread.
                m_Thread.Abort();

                if(m_CancellableOperationStore != null){
                    m_CancellableOperationStore.CancelStoredOperation();
                }
            }

            public Thread GetThread(){ return m_Thread; }

            /// <summary>
            /// Only sets the flag that both handlers check.
            /// </summary>
            public void MarkAsDefunct(){ m_bThreadIsDefunct = true; }

            #endregion

            #region agent utility functions

            protected void LogMessage(TaggedStringResource taggedStringResource, params object[] argumentList){
                m_AgentCore.LogMessage(taggedStringResource, argumentList);
            }

            protected void LogMessage(Exception e){
                m_AgentCore.LogMessage(e);
            }


            #endregion
        }

        /// <summary>
        /// The three operations that ShutdownAgentThreads needs: request a stop, get the Thread to
        /// join, and mark it as given up on.
        /// </summary>
        internal interface IAgentThread{
            void Shutdown();
            Thread GetThread();
            void MarkAsDefunct();
        }

        #endregion

        #region exception management

        #region factory

        private static ArrayList m_ThreadListPlaceHolder = new ArrayList();

        [System.Runtime.InteropServices.ComVisible(false)]
        public IEnumerable FlatExceptionCollection{
            // Returns an empty collection until a run ending in failure builds the container
            // exception.
            get{
                if(m_ContainerException == null){
                    return Utilities.EmptyArray;
                }
                else{
                    return m_ContainerException.FlatExceptionCollection;
                }
            }
        }
        #endregion

        #region exception accumulation 

        /// <summary>
        /// Sanitized before it is stored. The list is a synchronized wrapper, so Add calls from
        /// several threads are serialized.
        /// </summary>
        internal void RegisterAgentThreadException(Exception e){
            e = ReplicationAgentException.SanitizeException(e);

            // no thread should be able to attempt this at the same time
            //
            m_ExceptionList.Add(e);
        }

        #endregion


        //
        // logging
        //
        protected virtual void SetupMessageLoggers(){
            // Called by Run after the state is Running and before DisplayBanner. The history
            // logger is kept in its own field, and the status logger raises m_Status, so Status
            // and ComStatus subscribers receive status messages.
            this.m_HistoryLogger = new HistoryLogger(this, this.m_HistoryVerboseLevel);

            this.m_MessageRouter = new MessageRouter(
                                        new OutputFile(        this.m_OutputVerboseLevel, this.m_Output             ),
                                        this.m_HistoryLogger,
                                        new StatusLogger(0, this.m_Status, this.m_Mutex, this));
        }


        /// <summary>
        /// Messages are dropped while no router exists, which is before SetupMessageLoggers and
        /// after Run's finally.
        /// </summary>
        internal void DispatchMessage(TaggedReplMessage taggedMessage){
            if(m_MessageRouter != null){
                m_MessageRouter.DispatchMessage(ref taggedMessage);
            }
        }

        /// <summary>
        /// The tag, and with it the targets and verbose levels, is derived from the exception
        /// itself.
        /// </summary>
        internal void LogMessage(Exception e){
            DispatchMessage(new TaggedReplMessage(new MessageTag(e), m_MessageFactory.CreateAgentMessage(e)));
        }

        /// <summary>
        /// Targets and verbose levels come from the resource's tag, and the message body comes from
        /// m_MessageFactory.
        /// </summary>
        internal void LogMessage(TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                new TaggedReplMessage(
                    (MessageTag)taggedStringResource,
                    m_MessageFactory.CreateAgentMessage(
                        taggedStringResource,
                        argumentList)));
        }

        internal void LogMessage(MessageStatus messageStatus, TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                new TaggedReplMessage(
                    (MessageTag)taggedStringResource,
                    m_MessageFactory.CreateAgentMessage(
                        messageStatus,
                        taggedStringResource,
                        argumentList)));
        }

        /// <summary>
        /// The percentage goes into the message only; m_PercentCompleted is not updated here.
        /// </summary>
        internal void LogMessage(MessageStatus messageStatus, byte percentCompleted, TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                new TaggedReplMessage(
                    (MessageTag)taggedStringResource,
                    m_MessageFactory.CreateAgentMessage(
                        messageStatus,
                        percentCompleted,
                        taggedStringResource,
                        argumentList)));
        }

        /// <summary>
        /// The explicit targets and levels replace the resource's tag. In the overloads below,
        /// index 1 of the array holds the output file level and index 2 the status level.
        /// </summary>
        internal void LogMessage(MessageTarget messageTargets, byte[] verboseLevels, TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                            new TaggedReplMessage(
                                messageTargets,
                                verboseLevels,
                                m_MessageFactory.CreateAgentMessage(
                                    taggedStringResource,
                                    argumentList)));
        }

        internal void LogMessage(MessageTarget messageTargets, byte[] verboseLevels, MessageStatus messageStatus, TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                new TaggedReplMessage(
                    messageTargets,
                    verboseLevels,
                    m_MessageFactory.CreateAgentMessage(
                        messageStatus,
                        taggedStringResource,
                        argumentList)));
        }
        internal void LogMessage(MessageTarget messageTargets, byte[] verboseLevels, MessageStatus messageStatus, byte percentCompleted, TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                new TaggedReplMessage(
                    messageTargets,
                    verboseLevels,
                    m_MessageFactory.CreateAgentMessage(
                        messageStatus,
                        percentCompleted,
                        taggedStringResource,
                        argumentList)));
        }

        /// <summary>
        /// Sends the message to the output file only, and checks the tag's output level first so
        /// that nothing is built when it would be filtered out. For example, with a tag level of 2,
        /// a current OutputVerboseLevel of 1 drops the message and a level of 2 dispatches it. The
        /// message is built directly rather than through m_MessageFactory.
        /// </summary>
        internal void LogOutputMessage(TaggedStringResource taggedStringResource, params object[] argumentList){
            MessageTag              tag = taggedStringResource.Tag;

            if(tag.OutputVerboseLevel <= m_OutputVerboseLevel){
                DispatchMessage(
                    new TaggedReplMessage(
                        MessageTarget.OutputFile,
                        new byte[]{0, taggedStringResource.Tag.OutputVerboseLevel, 0},
                        new ReplMessage(taggedStringResource, argumentList)));
            }
        }

        internal void LogOutputMessage(MessageStatus messageStatus, TaggedStringResource taggedStringResource, params object[] argumentList){
            MessageTag              tag = taggedStringResource.Tag;

            if(tag.OutputVerboseLevel <= m_OutputVerboseLevel){
                DispatchMessage(
                    new TaggedReplMessage(
                        MessageTarget.OutputFile,
                        new byte[]{0, taggedStringResource.Tag.OutputVerboseLevel, 0},
                        new ReplMessage(messageStatus, taggedStringResource, argumentList)));
            }
        }

        internal void LogOutputMessage(MessageStatus messageStatus, byte percentCompleted, TaggedStringResource taggedStringResource, params object[] argumentList){
            MessageTag              tag = taggedStringResource.Tag;

            if(tag.OutputVerboseLevel <= m_OutputVerboseLevel){
                DispatchMessage(
                    new TaggedReplMessage(
                        MessageTarget.OutputFile,
                        new byte[]{0, taggedStringResource.Tag.OutputVerboseLevel, 0},
                        new ReplMessage(messageStatus, percentCompleted, taggedStringResource, argumentList)));
            }
        }

        /// <summary>
        /// Same filter, but with a caller-supplied level in place of the tag's own.
        /// </summary>
        internal void LogOutputMessage(byte outputVerboseLevel, TaggedStringResource taggedStringResource, params object[] argumentList){
            if(outputVerboseLevel <= m_OutputVerboseLevel){
                DispatchMessage(
                    new TaggedReplMessage(
                        MessageTarget.OutputFile,
                        new byte[]{0, outputVerboseLevel, 0},
                        new ReplMessage(taggedStringResource, argumentList)));
            }
        }
        internal void LogOutputMessage(byte outputVerboseLevel, MessageStatus messageStatus, TaggedStringResource taggedStringResource, params object[] argumentList){
            if(outputVerboseLevel <= m_OutputVerboseLevel){
                DispatchMessage(
                    new TaggedReplMessage(
                        MessageTarget.OutputFile,
                        new byte[]{0, outputVerboseLevel, 0},
                        new ReplMessage(messageStatus, taggedStringResource, argumentList)));
            }
        }
        internal void LogOutputMessage(byte outputVerboseLevel, MessageStatus messageStatus, byte percentCompleted, TaggedStringResource taggedStringResource, params object[] argumentList){
            if(outputVerboseLevel <= m_OutputVerboseLevel){
                DispatchMessage(
                    new TaggedReplMessage(
                        MessageTarget.OutputFile,
                        new byte[]{0, outputVerboseLevel, 0},
                        new ReplMessage(messageStatus, percentCompleted, taggedStringResource, argumentList)));
            }
        }

        /// <summary>
        /// Unlike LogOutputMessage, no level check is made here; only the status callback is
        /// targeted, with the tag's status level at index 2.
        /// </summary>
        internal void LogStatusMessage(TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                new TaggedReplMessage(
                    MessageTarget.StatusMessageCallback,
                    new byte[]{0, 0, taggedStringResource.Tag.StatusVerboseLevel},
                    new ReplMessage(taggedStringResource, argumentList)));
        }

        internal void LogStatusMessage(MessageStatus messageStatus, TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                new TaggedReplMessage(
                    MessageTarget.StatusMessageCallback,
                    new byte[]{0, 0, taggedStringResource.Tag.StatusVerboseLevel},
                    new ReplMessage(messageStatus, taggedStringResource, argumentList)));
        }

        internal void LogStatusMessage(MessageStatus messageStatus, byte percentCompleted, TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                new TaggedReplMessage(
                    MessageTarget.StatusMessageCallback,
                    new byte[]{0, 0, taggedStringResource.Tag.StatusVerboseLevel},
                    new ReplMessage(messageStatus, percentCompleted, taggedStringResource, argumentList)));
        }

        /// <summary>
        /// Uses the caller's status level instead of the tag's.
        /// </summary>
        internal void LogStatusMessage(byte statusVerboseLevel, TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                new TaggedReplMessage(
                    MessageTarget.StatusMessageCallback,
                    new byte[]{0, 0, statusVerboseLevel},
                    new ReplMessage(taggedStringResource, argumentList)));
        }
        internal void LogStatusMessage(byte statusVerboseLevel, MessageStatus messageStatus, TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                new TaggedReplMessage(
                    MessageTarget.StatusMessageCallback,
                    new byte[]{0, 0, statusVerboseLevel},
                    new ReplMessage(messageStatus, taggedStringResource, argumentList)));
        }
        internal void LogStatusMessage(byte statusVerboseLevel, MessageStatus messageStatus, byte percentCompleted, TaggedStringResource taggedStringResource, params object[] argumentList){
            DispatchMessage(
                new TaggedReplMessage(
                    MessageTarget.StatusMessageCallback,
                    new byte[]{0, 0, statusVerboseLevel},
                    new ReplMessage(messageStatus, percentCompleted, taggedStringResource, argumentList)));
        }

        /// <summary>
        /// Prefixes the message with the thread name, using m_MainThreadName for Run's thread and
        /// "&lt;Unidentified Thread&gt;" for unnamed threads, for example "&lt;prefix&gt;Auxiliary
        /// Thread #2:text". It dereferences m_MainThread, so it needs Run to have started.
        /// </summary>
        internal void LogThreadSpecificDebugMessage(string message){
            string                 currentThreadName = Thread.CurrentThread.Name;
            if(this.m_MainThread.Equals(Thread.CurrentThread)){
                currentThreadName = m_MainThreadName;
            }

            LogMessage(
                StringResources.DebugLoggingPlaceHolder,
                (currentThreadName == null? "<Unidentified Thread>": currentThreadName) + ":" + message);
        }

        //
        // callback aggregation and management for use by COM threads
        //
        private event StatusEventHandler m_ComStatus;
        /// <summary>
        /// COM clients subscribe here. Status events reach them through ComStatusEventHook, which
        /// the constructor attaches to m_Status.
        /// </summary>
        public event StatusEventHandler ComStatus{
            add {
                this.m_ComStatus += value;
            }
            remove {
                this.m_ComStatus -= value;
            }
        }
        /// <summary>
        /// Queues events only while COM handlers exist, and delivers the queue only when the main
        /// thread raises an event, so COM handlers run on Run's thread. For example, if an
        /// auxiliary thread raises A and B and the main thread then raises C, the handlers get A, B
        /// and C in that order on the main thread. Events left over are delivered by
        /// FlushComEvents.
        /// </summary>
        private void ComStatusEventHook(object sender, StatusEventArgs e){
            if(m_ComStatus != null){
                if(m_ComEventQueue == null){
                    m_ComEventQueue = new Queue();
                }

                m_ComEventQueue.Enqueue(e);

                if(Thread.CurrentThread == m_MainThread){
                    // immediately signal events if and only if
                    // the main thread has signaled them
                    //
                    while(m_ComEventQueue.Count > 0){
                        StatusEventArgs dequeuedE = (StatusEventArgs) m_ComEventQueue.Dequeue();
                        m_ComStatus(this, dequeuedE);
                    }
                }
            }
        }
        /// <summary>
        /// Created on first use and discarded by FlushComEvents.
        /// </summary>
        private Queue m_ComEventQueue = null;
        /// <summary>
        /// Called from Run's finally on the main thread, so events queued by auxiliary threads are
        /// delivered before Run returns.
        /// </summary>
        private void FlushComEvents(){
            // fire any remaining events
            if(m_ComEventQueue != null){
                while(m_ComEventQueue.Count > 0){
                    StatusEventArgs dequeuedE = (StatusEventArgs) m_ComEventQueue.Dequeue();

                    if(m_ComStatus != null){ // prevent another race 
                        m_ComStatus(this, dequeuedE);
                    }
                }

                // discard
                m_ComEventQueue = null;
            }
        }

        /// <summary>
        /// Builds a new wrapper over FlatExceptionCollection on each read.
        /// </summary>
        public IEnumerable ComErrorCollection {
            get{
                return new ComErrorCollection (FlatExceptionCollection);
            }
        }

        //
        // callback
        //
        private event StatusEventHandler m_Status;


        //
        // progress management
        //

        internal void ForceProgressCompletion(){
            // Sets 100 whatever the current value, including busy.
            this.m_PercentCompletedLock.AcquireWriterLock(Timeout.Infinite);

            this.m_PercentCompleted = 100;

            this.m_PercentCompletedLock.ReleaseWriterLock();
        }


        /// <summary>
        /// Progress only moves forward unless the current value is busy. With 40 current, 30 keeps
        /// 40 and 60 gives 60; with 255 current, 10 gives 10. Passing 255 while at 40 also replaces
        /// it, because 40 &lt; 255.
        /// </summary>
        internal void UpdateProgress(byte percentCompleted){
            this.m_PercentCompletedLock.AcquireWriterLock(Timeout.Infinite);

            if(this.m_PercentCompleted < percentCompleted || this.m_PercentCompleted == 255){
                this.m_PercentCompleted = percentCompleted;
            }

            this.m_PercentCompletedLock.ReleaseWriterLock();
        }

        /// <summary>
        /// Sets the busy marker so the next UpdateProgress is taken as is.
        /// </summary>
        internal void ResetProgress(){
            this.m_PercentCompletedLock.AcquireWriterLock(Timeout.Infinite);

            this.m_PercentCompleted = 255;

            this.m_PercentCompletedLock.ReleaseWriterLock();
        }

        #endregion

        #region setup

        #region common parameter declaration
        /// <summary>
        /// The public properties below read these through implicit conversions and write them
        /// through Set.
        /// </summary>
        internal IdentifierParameter m_ProfileName = null;
        internal HistoryVerboseLevelParameter m_HistoryVerboseLevel = null;
        internal StringParameter m_Output = null;
        internal OutputVerboseLevelParameter m_OutputVerboseLevel = null;
        internal LoginTimeoutParameter m_LoginTimeout = null;
        internal QueryTimeoutParameter m_QueryTimeout = null;
        internal PacketSizeParameter m_PacketSize = null;

        internal BooleanParameterWithArgumentAndRegistryDefault m_UseExceptionBasedWorkerThreads = null;

        internal JobIDParameter m_JobID = null;

        // not publicized parameters
        //
        internal int m_AgentID = -1;

        /// <summary>
        /// Built on first use by ParameterLookupTable and cleared by GetAgentProfile.
        /// </summary>
        private Hashtable m_ParameterLookupTable;

        /// <summary>
        /// Used by the profile command. Run's finally closes, disposes and clears it.
        /// </summary>
        internal SqlConnection m_DistributorConnection = null;

		#endregion




        /// <summary>
        /// The status logger raises m_Status, and the constructor also attaches ComStatusEventHook
        /// to it.
        /// </summary>
        public event StatusEventHandler Status{
            add{
                this.m_Status += value;
            }
            remove{
                this.m_Status -= value;
            }
        }

        /// <summary>
        /// DisableProfile checks the Modified flag of this parameter together with whether its
        /// value is empty.
        /// </summary>
        public string ProfileName {
            get {
                return m_ProfileName;
            }
            set {
                m_ProfileName.Set(value);
            }
        }

        public int HistoryVerboseLevel {
            get {
                return m_HistoryVerboseLevel;
            }
            set {
                m_HistoryVerboseLevel.Set(value);
            }
        }

        public string Output{
            get {
                return m_Output;
            }
            set {
                m_Output.Set(value);
            }
        }

        public int OutputVerboseLevel {
            get {
                return m_OutputVerboseLevel;
            }
            set {
                m_OutputVerboseLevel.Set(value);
            }
        }

        public int LoginTimeout {
            get {
                return m_LoginTimeout;
            }
            set {
                m_LoginTimeout.Set(value);
            }
        }

        public int QueryTimeout {
            get {
                return m_QueryTimeout;
            }
            set {
                m_QueryTimeout.Set(value);
            }
        }

        public int PacketSize {
            get {
                return m_PacketSize;
            }
            set {
                m_PacketSize.Set(value);
            }
        }

        // revert to registry and default values 
        //
        // parameters are automatically marked as
        // "unmodified" hereby, so they will be updated
        // from the profile on connection without overwrite
        // protection
        //
        public void ResetParametersToDefault(){
            // Walks the derived agent's full parameter collection, not just the base pairs.
            foreach(NameParameterPair nppair in NameParameterPairCollection){
                nppair.Parameter.ResetToDefault();
            }
        }

        /// <summary>
        /// Run calls this after taking m_Mutex, and its finally calls
        /// RevertParametersToExternalMode.
        /// </summary>
        private void SwitchParametersToInternalMode(){
            foreach(NameParameterPair nppair in NameParameterPairCollection){
                nppair.Parameter.SwitchToInternalMode();
            }
        }

        private void RevertParametersToExternalMode(){
            foreach(NameParameterPair nppair in NameParameterPairCollection){
                nppair.Parameter.RevertToExternalMode();
            }
        }

        /// <summary>
        /// Has no effect unless the agent is Running. If the calling thread is itself registered,
        /// or no threads were listed, it aborts the caller after the others. For example, a client
        /// thread that is not registered returns normally, while a status handler running on the
        /// main thread ends up aborting Run's thread, which ThreadAbortHandler then handles as a
        /// user abort.
        /// </summary>
        public virtual void Abort(){
            if(m_ExecutionState != ExecutionState.Running){
                return;
            }

            LogMessage(StringResources.UserAbort);

            bool bCurrentThreadSkipped;
            ShutdownAgentThreads(out bCurrentThreadSkipped, ExecutionState.AbortingOnUserRequest);

            if(bCurrentThreadSkipped){ 
                // a watchdog aborts us - calling thread will be killed

                // calling thread direct
                Thread.CurrentThread.Abort();
            }
        }


        /// <summary>
        /// Used by BaseAgentThread to number auxiliary thread names.
        /// </summary>
        internal SequenceNumberDispenser AuxiliaryThreadSequenceNumberDispenser{
            get{
                return m_AuxiliaryThreadSequenceNumberDispenser;
            }
        }


        public void Run(){
            StringPacker.UnpackString(
                StringPacker.PackString(
                    "abc"));

            // Blocks until any earlier Run on this instance has finished its finally block.
            m_Mutex.WaitOne();

            SwitchParametersToInternalMode();

            // Cleared so FlatExceptionCollection reflects this run only.
            m_ContainerException = null;

            // A fresh list, which also replaces a null left behind by a failed swap in
            // ShutdownAgentThreads.
            m_ThreadList = new ArrayList();

            // Must come after the new list is made, because the wrapper registers itself into the
            // current list.
            this.m_MainThread = (Thread)new AgentMainThreadWrapper(this);

            m_ExceptionList = ArrayList.Synchronized(new ArrayList());

            // Reset here, and waited on in the finally before the mutex is released.
            m_ShutdownCompleted.Reset();

            m_MainThreadName = ThreadNamePrefix + "Main Thread";

            m_AuxiliaryThreadSequenceNumberDispenser.Reset();

            try{
                // start Run()
                //

                ////////////////
                //
                //          main Agent thread
                //
                ////////////////


                m_ExecutionState = ExecutionState.Running;

                // Any LogMessage call before this point is dropped, because the router is still
                // null.
                SetupMessageLoggers();

                DisplayBanner();

                // After this returns, any auxiliary threads still registered are stopped with the
                // state Finished.
                InternalRun();


                // after Run() returns, shutdown any auxiliary threads
                //
                ShutdownAgentThreads(ExecutionState.Finished);
            }

            catch(ThreadAbortException){
                // Aborts land here when ShutdownAgentThreads or Abort targets the main thread.
                ThreadAbortHandler();
            }
            catch(Exception e){
                // Another exception raised while an abort is pending is still handled as an abort.
                if(Thread.CurrentThread.ThreadState == System.Threading.ThreadState.AbortRequested){
                    ThreadAbortHandler();
                }else{
                    ThreadFailedHandler(e);
                }
            }

            // finally block must be after respective catch blocks 
            // for ReadAbort to work
            finally {
                // transfer any filtered out remaining messages
                FlushComEvents();

                // idle state
                //
                this.m_ExecutionState = ExecutionState.NotRunning;

                // Disposing the router disposes all three of its loggers, and clearing the field
                // makes later DispatchMessage calls no-ops.
                if(this.m_MessageRouter != null){
                    this.m_MessageRouter.Dispose();
                    this.m_MessageRouter = null;
                }

                this.m_HistoryLogger = null;

                this.m_StartTimeString = "";

                // close distributor connection
                if ( m_DistributorConnection != null )
                {                
                    // Closed and disposed even when the run failed, so the next Run needs a new
                    // connection.
                    m_DistributorConnection.Close();                
                    m_DistributorConnection.Dispose();
                    m_DistributorConnection = null;
                }

                RevertParametersToExternalMode();

                // Set directly without the progress lock, marking the agent busy again for the
                // next run.
                this.m_PercentCompleted = 255;

                // Waits without a timeout until ShutdownAgentThreads has passed its locked section
                // since the reset at the start of Run.
                m_ShutdownCompleted.WaitOne();

                // The mutex is released last, so a waiting Run starts only after every teardown
                // step above.
                this.m_Mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// If the state is still Running, the abort did not come from a shutdown, so it is logged
        /// as a user cancel and everything is stopped. For a user abort, the pending abort is reset
        /// and raised again, so ThreadAbortException leaves Run after the finally. For a failure,
        /// the abort is cancelled and the container exception is thrown instead. In any other state
        /// the catch ends and the runtime raises the abort again.
        /// </summary>
        private void ThreadAbortHandler(){
            if(m_ExecutionState == ExecutionState.Running){
                // cancelled?
                //
                LogMessage(StringResources.UserAbort);
                ShutdownAgentThreads(ExecutionState.AbortingOnUserRequest);
            }

            // Calling ResetAbort and then Abort again starts a fresh abort on this thread, so
            // Run's finally still runs before the exception reaches the caller.
            if(m_ExecutionState == ExecutionState.AbortingOnUserRequest){
                // abort cancel on this thread
                try {
                    // ThreadStateException may occur inside ResetAbort if
                    // the RunnerThreadProcWrapper didn't reach
                    // Thread.Abort yet. It does not hurt the main  
                    // thread.
                    Thread.ResetAbort();
                }
                catch(ThreadStateException){
                }
                finally{
                    Thread.CurrentThread.Abort();
                }
            }
            else if(m_ExecutionState == ExecutionState.AbortingOnFailure){
                // abort cancel on this thread
                try {
                    // ThreadStateException may occur inside ResetAbort if
                    // the RunnerThreadProcWrapper didn't reach
                    // Thread.Abort yet. It does not hurt the main  
                    // thread.
                    Thread.ResetAbort();
                }
                catch(ThreadStateException){
                }

                // The first recorded exception becomes the container's primary exception, and all
                // recorded exceptions go with it. When none were recorded, Run returns normally
                // after the abort is reset.
                if(m_ExceptionList.Count > 0 && m_ExceptionList[0] != null){
                    m_ContainerException = new ReplicationAgentContainerException((Exception)m_ExceptionList[0], m_ExceptionList);
                    throw m_ContainerException;
                }
            }
        }

        /// <summary>
        /// Handles a non-abort exception on the main thread. For example, if InternalRun throws
        /// while Running, the exception is translated, logged and recorded, the shutdown below
        /// switches the state to AbortingOnFailure, ResetAbort throws ThreadStateException because
        /// no abort is pending (which is caught), and the container exception is thrown from Run. A
        /// failure in logging is written to the console and rethrown, and the shutdown in the
        /// finally still runs.
        /// </summary>
        private void ThreadFailedHandler(Exception e){
            if(m_ExecutionState == ExecutionState.Running 
               || m_ExecutionState == ExecutionState.AbortingOnFailure)
            {
                try {
                    e = this.TranslateException(e);
                    LogMessage(e);
                    RegisterAgentThreadException(e);
                }
                catch(Exception loggingException){
                    Console.WriteLine(loggingException.ToString());
                    throw;
                }
                finally {
                    if(m_ExecutionState == ExecutionState.Running){
                        // only if entered by main thead to prevent recursion
                        ShutdownAgentThreads(ExecutionState.AbortingOnFailure);
                    }
                }
            }

            // A failure that arrives during a user abort is not thrown to the caller; the user
            // abort is raised again instead.
            if(m_ExecutionState == ExecutionState.AbortingOnUserRequest){
                // abort cancel on this thread
                try {
                    // ThreadStateException may occur inside ResetAbort if
                    // the RunnerThreadProcWrapper didn't reach
                    // Thread.Abort yet. It does not hurt the main  
                    // thread.
                    Thread.ResetAbort();
                }
                catch(ThreadStateException){
                }
                finally{
                    Thread.CurrentThread.Abort();
                }
            }
            else if(m_ExecutionState == ExecutionState.AbortingOnFailure){
                // abort cancel on this thread
                try {
                    // ThreadStateException may occur inside ResetAbort if
                    // the RunnerThreadProcWrapper didn't reach
                    // Thread.Abort yet. It does not hurt the main  
                    // thread.
                    Thread.ResetAbort();
                }
                catch(ThreadStateException){
                }

                if(m_ExceptionList.Count > 0 && m_ExceptionList[0] != null){
                    m_ContainerException = new ReplicationAgentContainerException((Exception)m_ExceptionList[0], m_ExceptionList);
                    throw m_ContainerException;
                }
            }
        }
        #endregion

        #region parameter management

        #region query end-user interface

        /// <summary>
        /// Storage for derived agents; this class only stores and returns it.
        /// </summary>
        protected IEnumerable CachedNameParameterPairCollection{
            get {
                return cachedNameParameterPairCollection;
            }
            set{
                cachedNameParameterPairCollection = value;
            }
        }

        private IEnumerable cachedNameParameterPairCollection;

        /// <summary>
        /// Returns a new array of 15 pairs on each read, the eight agent settings and seven
        /// job-related names. Six of the job names share one placeholder parameter, so they are
        /// recognised but set no field here.
        /// </summary>
        internal IEnumerable BaseNameParameterPairCollection{
            get{
                return new NameParameterPair[] { 
                    new NameParameterPair("ProfileName", m_ProfileName),
                    new NameParameterPair("HistoryVerboseLevel", m_HistoryVerboseLevel),
                    new NameParameterPair("Output", m_Output),
                    new NameParameterPair("OutputVerboseLevel", m_OutputVerboseLevel),
                    new NameParameterPair("LoginTimeout", m_LoginTimeout),
                    new NameParameterPair("QueryTimeout", m_QueryTimeout),
                    new NameParameterPair("PacketSize", m_PacketSize ),
                    new NameParameterPair("UseExceptionBasedWorkerThreads", m_UseExceptionBasedWorkerThreads),

                    new NameParameterPair("XJOBID", m_JobID),
                    new NameParameterPair("XJOBNAME", BaseParameter.placeholderParameterWithArgument),
                    new NameParameterPair("XSTEPID", BaseParameter.placeholderParameterWithArgument),
                    new NameParameterPair("XSUBSYSTEM", BaseParameter.placeholderParameterWithArgument),
                    new NameParameterPair("XSERVER", BaseParameter.placeholderParameterWithArgument),
                    new NameParameterPair("XDATABASE", BaseParameter.placeholderParameterWithArgument),
                    new NameParameterPair("XCMDLINE", BaseParameter.placeholderParameterWithArgument)
                };
            }
        }
        #endregion

        #region common parameter configuration management

        /// <summary>
        /// Built on first use from the derived collection, with case-insensitive invariant-culture
        /// keys, so "querytimeout" finds the QueryTimeout entry. When a name repeats, the later
        /// pair wins, because the indexer overwrites it.
        /// </summary>
        internal Hashtable ParameterLookupTable{
            get{
                if(m_ParameterLookupTable == null){
                    IEnumerable nameParamPairCollection = NameParameterPairCollection;

                    m_ParameterLookupTable = new Hashtable(new CaseInsensitiveHashCodeProvider(CultureInfo.InvariantCulture),
                                                            new CaseInsensitiveComparer(CultureInfo.InvariantCulture));

                    foreach(NameParameterPair nppair in nameParamPairCollection){ 
                        m_ParameterLookupTable[nppair.Name] = nppair.Parameter;
                    }
                }

                return m_ParameterLookupTable;
            }
        }


        //
        // query without caching the query result
        //
        protected virtual bool DisableProfile {
            // True only when the profile name was set explicitly and is empty, so a default
            // profile name never disables profile loading.
            get {
                // define if profile handling should be stopped before executing the
                // agent profile query; do not modify 'GetAgentProfile' to not reactivate
                // profile handling
                // 
                // this will not override command line overides of the profile name
                // 
                // this function must be called after command line parsing and after
                // all defaults have been setup

                // finally check if the command handling has been modified
                return m_ProfileName.Modified && Utilities.IsEmptyString(m_ProfileName);
            }
        }


        //
        // profile loading
        //
        protected virtual void GetAgentProfileCommand(out SqlCommand command){
            // allocate command and setup parameters
            //
            command = new SqlCommand("sp_MShelp_profile", this.m_DistributorConnection);
            // @agent_id sends m_AgentID, which stays -1 unless a derived agent sets it, and
            // @profile_name is capped at 128 characters.
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter param;

            param = command.Parameters.Add("@agent_id", System.Data.SqlDbType.Int);
            param.Value = m_AgentID;

            param = command.Parameters.Add("@agent_type", System.Data.SqlDbType.Int);
            param.Value = ProfileAgentType;

            param = command.Parameters.Add("@profile_name", System.Data.SqlDbType.NVarChar, 128);
            param.Value = (string)m_ProfileName;
        }


        /// <summary>
        /// ExecuteWithOptionalResults passes the reader before any Read, so this loop reads every
        /// row itself. Column 1 holds the name and column 2 the value. For each row it checks the
        /// name, strips the first character and looks the rest up, setting only parameters that are
        /// not already modified, so values set explicitly win over the profile. For example, a row
        /// with "-QueryTimeout" and "300" sets the query timeout to 300 unless it was already
        /// modified. Unknown names and bad values are logged and skipped, while other exceptions
        /// end the loop and propagate.
        /// </summary>
        protected virtual void ProcessGetAgentProfileResult(SqlDataReader dataReader){
            // Loop through the rows, setting each parameter.
            //
            // ignoring profile entries for unmanaged parameters

            // lookup functions / wrapper for runtime parameter creation
            Hashtable             cachedListOfParameters = ParameterLookupTable;

            string                parameterName = null;
            string                parameterValue = null;
            string                cleanedUpParameterName = null;
            IAgentParameter       currentParameter = null;

            while(dataReader.Read()){
                try {
                    currentParameter = null; // don't hold up memory for GC

                    // values must be copied before execution is completed
                    parameterName = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(1));
                    // Null column values become empty strings before any check.
                    parameterValue = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(2));
                    

                    // Names that do not look like a parameter switch are logged and skipped.
                    if( !Utilities.StringIsParameterSwitch(parameterName) ){
                        LogMessage(StringResources.InvalidProfileParameterName, parameterName, AgentTypeString);
                        continue;
                    }

                    // A '-' was inserted by sp_MSadd_profile but datareader doesn't 
                    // grab all but the first character of a nvarchar
                    cleanedUpParameterName = parameterName.Substring(1, parameterName.Length-1);

                    // look up parameter
                    currentParameter = (IAgentParameter)cachedListOfParameters[cleanedUpParameterName];

                    if(currentParameter != null){
                        // set from profile as long as it has not already been modified
                        //
                        if ( !currentParameter.Modified ){
                            currentParameter.SetFromString(parameterValue);
                        }

                        continue;
                    }

                    // Reached only when the name has no matching parameter.
                    LogMessage(StringResources.InvalidProfileParameterName, parameterName, AgentTypeString);

                }
                catch (InvalidParameterValueException){
                    // The value is logged before the name, matching the order of the resource's
                    // arguments.
                    LogMessage(StringResources.InvalidProfileParameterValue, parameterValue, parameterName);
                }
                catch (ParameterValueOutOfRangeException){
                    LogMessage(StringResources.InvalidProfileParameterValue, parameterValue, parameterName);
                }

            }

            // pristine the cache
            cachedListOfParameters = null;
        }

        //
        // get parameter values from database.
        //
        protected virtual void GetAgentProfile(){
            // Optional results are used because a profile may return no rows.
            if(!DisableProfile){                
                ExecuteWithOptionalResults(
                    new CommandSetupDelegate(GetAgentProfileCommand), 
                    new ProcessResultsDelegate(ProcessGetAgentProfileResult));
            }

            m_ParameterLookupTable = null; // don't hold up memory for GC
            GC.Collect(); // SqlDataReader::Read may hold up memory until GC
                                // if called repeatedly 
        }

        #endregion

        #endregion

        #region execution utilities

        /// <summary>
        /// The gate checks the verbose level of the SqlCommandError tag, and LogOutputMessage then
        /// checks the dump tag's own level again before logging the server, database, text and
        /// parameter listing.
        /// </summary>
        internal void LogSqlCommandToOutput(SqlCommand command){
            // Are the necessary output parameters being used
            //
            if( StringResources.SqlCommandError.Tag.OutputVerboseLevel <= m_OutputVerboseLevel){
                LogOutputMessage(
                    StringResources.SqlCommandDump,
                    command.Connection.DataSource,
                    command.Connection.Database,
                    command.CommandText,
                    Utilities.GetCommandParameterListing(command));
            }
        }

        //
        // Execute SQL statement against passed sql connection and return the reader.
        // The function traps for expected "normal" failure conditions and reraises them
        // as tagged string resources.
        //


        #region command execution utilities for known commands

        //
        // utilities for standard commands
        //

        internal delegate void           CommandSetupDelegate(out SqlCommand command);
        internal delegate void           ProcessResultsDelegate(SqlDataReader dataReader);

        /// <summary>
        /// The default timeout is the current QueryTimeout parameter.
        /// </summary>
        internal void ExecuteWithResults(CommandSetupDelegate commandSetupDelegate, ProcessResultsDelegate processResultsDelegate){
            ExecuteWithResults(commandSetupDelegate, processResultsDelegate, m_QueryTimeout);
        }

        /// <summary>
        /// Requires exactly one row. A first Read must succeed before the processor runs, so the
        /// reader arrives already on that row, and any further row or result set afterwards fails.
        /// For example, zero rows throws TooFewRowsReturned, and two rows where the processor only
        /// reads the current one throws TooManyRowsReturned.
        /// </summary>
        internal void ExecuteWithResults(CommandSetupDelegate commandSetupDelegate, ProcessResultsDelegate processResultsDelegate, int queryTimeout){
            SqlCommand command = null;
            SqlDataReader dataReader = null;

            try {
                commandSetupDelegate(out command);

                dataReader = AgentExecuteReader(command, queryTimeout);

                // Force failure if SP didn't return what is expected, process otherwise
                // 
                if(dataReader.Read()){
                    processResultsDelegate(dataReader);

                }else{
                    throw new ReplicationAgentSqlException(
                                command,
                                StringResources.TooFewRowsReturned,
                                command.CommandText);
                }

                // Check if more than one row was returned
                if(dataReader.Read() || dataReader.NextResult()){
                    throw new ReplicationAgentSqlException(
                                command,
                                StringResources.TooManyRowsReturned,
                                command.CommandText);
                }
            }
            catch(ReplicationAgentException){
                // covers SqlCommandTimeoutException, SqlDeadlockException, ReplicationAgentSqlException
                throw;
            }
            catch(Exception e){
                if(command != null){
                    throw new ReplicationAgentSqlException(e, command);
                }
                throw;
            }
            finally{
                // The reader is closed before the command is disposed, on every path.
                if(dataReader != null){
                    dataReader.Close();
                    dataReader = null;
                }
                if(command != null){
                    command.Dispose();
                    command = null;
                }
            }
        }

        internal void ExecuteWithOptionalResults(CommandSetupDelegate commandSetupDelegate, ProcessResultsDelegate processResultsDelegate){
            ExecuteWithOptionalResults(commandSetupDelegate, processResultsDelegate, m_QueryTimeout);
        }

        /// <summary>
        /// The processor receives the reader before any Read and must consume every row of the
        /// first result set. Any row left over, or a second result set, fails with
        /// TooManyRowsReturned.
        /// </summary>
        internal void ExecuteWithOptionalResults(CommandSetupDelegate commandSetupDelegate, ProcessResultsDelegate processResultsDelegate, int queryTimeout){
            SqlCommand command = null;
            SqlDataReader dataReader = null;

            try {
                commandSetupDelegate(out command);

                dataReader = AgentExecuteReader(command, queryTimeout);

                processResultsDelegate(dataReader);

                // Check if more than one row was returned
                if(dataReader.Read() || dataReader.NextResult()){
                    throw new ReplicationAgentSqlException(
                                command,
                                StringResources.TooManyRowsReturned,
                                command.CommandText);
                }
            }
            catch(ReplicationAgentException){
                // covers SqlCommandTimeoutException, SqlDeadlockException, ReplicationAgentSqlException
                throw;
            }
            catch(Exception e){
                if(command != null){
                    throw new ReplicationAgentSqlException(e, command);
                }
                throw;
            }
            finally{
                if(dataReader != null){
                    dataReader.Close();
                    dataReader = null;
                }
                if(command != null){
                    command.Dispose();
                    command = null;
                }
            }
        }

        internal delegate void           ProcessOutputDelegate(SqlCommand command);

        /// <summary>
        /// Runs the command as a non-query and then hands it to the processor, so output parameter
        /// values are read after execution.
        /// </summary>
        internal void ExecuteWithOutputParamsNoResults(CommandSetupDelegate commandSetupDelegate, ProcessOutputDelegate processOutputDelegate){
            ExecuteWithOutputParamsNoResults(commandSetupDelegate, processOutputDelegate, m_QueryTimeout);
        }

        internal void ExecuteWithOutputParamsNoResults(CommandSetupDelegate commandSetupDelegate, ProcessOutputDelegate processOutputDelegate, int queryTimeout){
            SqlCommand command = null;

            try {
                commandSetupDelegate(out command);

                AgentExecuteNonQuery(command, queryTimeout);

                processOutputDelegate(command);
            }
            catch(ReplicationAgentException){
                // covers SqlCommandTimeoutException, SqlDeadlockException, ReplicationAgentSqlException
                throw;
            }
            catch(Exception e){
                if(command != null){
                    throw new ReplicationAgentSqlException(e, command);
                }
                throw;
            }
            finally{
                if(command != null){
                    command.Dispose();
                    command = null;
                }
            }
        }

        //
        // wrappers for specific commands
        //

        internal void DoSafeRollback(SqlConnection connection){
            // explicit parameter to support cleanup outside main thread
            //
            if(connection.State == ConnectionState.Open){
                // Only an open connection gets the rollback, and it uses the default query
                // timeout.
                try{
                    // too bad. 'ROLLBACK TRANSACTION' fails and throws an error if 
                    // @@trancount = 0, but there is no other command
                    // to solve that problem within a single connection
                    //
                    this.ExecuteAdHocQueryDiscardResults("IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION", connection);
                }
                catch(SqlException){
                }
                catch(InvalidOperationException){ // not on UI thread (COM exception)
                }
            }
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery.
        /// </summary>
        internal int ExecuteDiscardResults(CommandSetupDelegate commandSetupDelegate){
            return ExecuteDiscardResults(commandSetupDelegate, m_QueryTimeout);
        }

        internal int ExecuteDiscardResults(CommandSetupDelegate commandSetupDelegate, int queryTimeout){
            SqlCommand command = null;

            try {
                commandSetupDelegate(out command);

                return AgentExecuteNonQuery(command, queryTimeout);
            }
            catch(ReplicationAgentException){
                // covers SqlCommandTimeoutException, SqlDeadlockException, ReplicationAgentSqlException
                throw;
            }
            catch(Exception e){
                if(command != null){
                    throw new ReplicationAgentSqlException(e, command);
                }
                throw;
            }
            finally{
                if(command != null){
                    command.Dispose();
                    command = null;
                }
            }
        }

        /// <summary>
        /// The manager's constructor checks the query and connection before any command exists, so
        /// its ArgumentNullException leaves the method unwrapped.
        /// </summary>
        internal int ExecuteAdHocQueryDiscardResults(string strQuery, SqlConnection connection, SqlTransaction transaction){
            return ExecuteDiscardResults(new AdHocQueryManager(strQuery, connection, transaction).CommandSetupDelegate);
        }
        internal int ExecuteAdHocQueryDiscardResults(string strQuery, SqlConnection connection, SqlTransaction transaction, int queryTimeout){
            return ExecuteDiscardResults(new AdHocQueryManager(strQuery, connection, transaction).CommandSetupDelegate, queryTimeout);
        }

        internal int ExecuteAdHocQueryDiscardResults(string strQuery, SqlConnection connection){
            return ExecuteDiscardResults(new AdHocQueryManager(strQuery, connection).CommandSetupDelegate);
        }
        internal int ExecuteAdHocQueryDiscardResults(string strQuery, SqlConnection connection, int queryTimeout){
            return ExecuteDiscardResults(new AdHocQueryManager(strQuery, connection).CommandSetupDelegate, queryTimeout);
        }



        //
        // error mapping utility
        //
        private void ReMapSqlException(SqlException e, SqlCommand command){
            // Never returns normally. Deadlock is checked before timeout, so an error that matches
            // both is reported as a deadlock.
            if(ReplicationAgentSqlException.IsSqlDeadlockException(e)){
                throw new SqlDeadlockException(e, command);
            }

            if(ReplicationAgentSqlException.IsSqlCommandTimeoutException(e)){
                throw new SqlCommandTimeoutException(e, command);
            }

            throw new ReplicationAgentSqlException(e, command);
        }




        internal SqlDataReader AgentExecuteReader(SqlCommand command){
            return AgentExecuteReader(command, m_QueryTimeout);
        }

        /// <summary>
        /// Logs the command and sets its timeout in seconds. The command is registered as the
        /// current thread's cancellable operation only while ExecuteReader runs, and the
        /// registration is cleared in the finally, so rows read later are not covered.
        /// </summary>
        internal SqlDataReader AgentExecuteReader(SqlCommand command, int queryTimeout){
            LogSqlCommandToOutput(command);
            
            command.CommandTimeout = queryTimeout;

            try {
                CancellableOperationStore.SetCurrentThreadCancellableOperation(new CancellableSqlCommandWrapper(command));
                return command.ExecuteReader();
            }
            catch(SqlException e){
                ReMapSqlException(e, command);
                throw; // function won't reach this point due to throw in ReMapSqlException
            }
            finally{
                CancellableOperationStore.ResetCurrentThreadCancellableOperation();
            }
        }


        internal int AgentExecuteNonQuery(SqlCommand command){
            return AgentExecuteNonQuery(command, m_QueryTimeout);
        }

        /// <summary>
        /// Same steps as AgentExecuteReader, but the return value is the affected-row count.
        /// </summary>
        internal int AgentExecuteNonQuery(SqlCommand command, int queryTimeout){
            LogSqlCommandToOutput(command);

            command.CommandTimeout = queryTimeout;

            try {
                CancellableOperationStore.SetCurrentThreadCancellableOperation(new CancellableSqlCommandWrapper(command));
                return command.ExecuteNonQuery();
            }
            catch(SqlException e){
                ReMapSqlException(e, command);
                throw; // function won't reach this point due to throw in ReMapSqlException
            }
            finally{
                CancellableOperationStore.ResetCurrentThreadCancellableOperation();
            }
        }



        // check if agent is managed only, throws appropriate exceptions first if
        // necessary
        internal void DoAgentInstanceChecking(SqlConnection connection, InstanceCheckAgentType agentType)
        {
            // Calls sp_MScheck_agent_instance with the agent name and type, then drains every
            // result so that errors raised by the procedure surface. There is no catch, so
            // exceptions propagate after the reader and command are cleaned up.
            SqlCommand command = null;
            SqlParameter param;
            SqlDataReader dataReader = null;

            try {
                command = new SqlCommand("sp_MScheck_agent_instance", connection);
                command.CommandType = CommandType.StoredProcedure;

                param = command.Parameters.Add("@application_name", System.Data.SqlDbType.NVarChar, 128);
                param.Value = m_AgentName;

                param = command.Parameters.Add("@agent_type", System.Data.SqlDbType.Int);
                param.Value = (int)agentType;

                dataReader = AgentExecuteReader(command);

                Utilities.DrainResults(dataReader);
            }
            finally {
                if(dataReader != null){
                    dataReader.Close();
                    dataReader = null;
                }
                if(command != null){
                    command.Dispose();
                    command = null;
                }
            }
        }

        #endregion

        #region ad hoc query preparation and execution utilities


        internal interface IAdHocQueryManager{
            void CreateCommand(out SqlCommand command);
        }

        /// <summary>
        /// Holds one query, a connection and an optional transaction, and turns them into a
        /// CommandSetupDelegate for the Execute helpers.
        /// </summary>
        internal class AdHocQueryManager : IAdHocQueryManager{
            SqlTransaction      m_Transaction = null;
            SqlConnection       m_Connection = null;
            string              m_strQuery = null;

            public AdHocQueryManager(string strQuery, SqlConnection connection){
                // An empty query is rejected with ArgumentNullException, the same as a null one.
                if(Utilities.IsEmptyString(strQuery)){
                    throw new ArgumentNullException("strQuery");
                }
                if(connection == null){
                    throw new ArgumentNullException("connection");
                }

                m_strQuery = strQuery;
                m_Connection = connection;
                m_Transaction = null;
            }

            public AdHocQueryManager(string strQuery, SqlConnection connection, SqlTransaction transaction){
                if(Utilities.IsEmptyString(strQuery)){
                    throw new ArgumentNullException("strQuery");
                }
                if(connection == null){
                    throw new ArgumentNullException("connection");
                }

                m_strQuery = strQuery;
                m_Connection = connection;
                m_Transaction = transaction;
            }

            /// <summary>
            /// The command is bound to the transaction when one was given, and always runs as plain
            /// text.
            /// </summary>
            public void CreateCommand(out SqlCommand command){
                if (m_Transaction != null){ 
                    command = new SqlCommand(m_strQuery, m_Connection, m_Transaction);
                }
                else{
                    command = new SqlCommand(m_strQuery, this.m_Connection);
                }
                command.CommandType = CommandType.Text;
            }

            /// <summary>
            /// Returns a new delegate bound to this manager on each read.
            /// </summary>
            public CommandSetupDelegate CommandSetupDelegate{
                get{
                    return new CommandSetupDelegate(CreateCommand);
                }
            }
        }

        #endregion

		#endregion

        #region message routing

        /// <summary>
        /// Fans one message out to the output file, history and status loggers according to the
        /// target flags in its tag.
        /// </summary>
        internal class MessageRouter : IDisposable{
            private MessageLogger           m_OutputFileLogger = null;
            private MessageLogger           m_HistoryLogger = null;
            private MessageLogger           m_StatusLogger = null;

            protected MessageRouter(){}

            internal MessageRouter(MessageLogger outputFileLogger, MessageLogger historyLogger, MessageLogger statusLogger){
                m_OutputFileLogger = outputFileLogger;
                m_HistoryLogger = historyLogger;
                m_StatusLogger = statusLogger;
            }

            /// <summary>
            /// Each flagged logger receives the message with the tag's level for that target. For
            /// example, OutputFile plus History reaches the first two loggers and skips the status
            /// logger.
            /// </summary>
            internal void DispatchMessage(ref TaggedReplMessage taggedMessage){
                MessageTag              tag = (MessageTag)taggedMessage;

                if((tag.MessageTargets & MessageTarget.OutputFile) != 0){
                    m_OutputFileLogger.LogMessage((ReplMessage)taggedMessage, tag.OutputVerboseLevel);
                }

                if((tag.MessageTargets & MessageTarget.History) != 0){
                    m_HistoryLogger.LogMessage((ReplMessage)taggedMessage, tag.HistoryVerboseLevel);
                }

                if((tag.MessageTargets & MessageTarget.StatusMessageCallback) != 0){
                    m_StatusLogger.LogMessage((ReplMessage)taggedMessage, tag.StatusVerboseLevel);
                }
            }

            /// <summary>
            /// Disposes history, then output file, then status, clearing each one, so a second
            /// Dispose does nothing. Run clears its router reference straight afterwards, so no
            /// message is dispatched to the cleared loggers.
            /// </summary>
            public void Dispose(){
                if(m_HistoryLogger != null){
                    m_HistoryLogger.Dispose();
                    m_HistoryLogger = null;
                }

                if(m_OutputFileLogger != null){
                    m_OutputFileLogger.Dispose();
                    m_OutputFileLogger = null;
                }

                if(m_StatusLogger != null){
                    m_StatusLogger.Dispose();
                    m_StatusLogger = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Handler type shared by the Status and ComStatus events.
        /// </summary>
        public delegate void StatusEventHandler(object sender, StatusEventArgs e);
    }
}
