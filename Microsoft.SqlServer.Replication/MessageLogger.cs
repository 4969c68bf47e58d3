using System;
using System.Threading;
using Microsoft.SqlServer.Replication;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Globalization;

namespace Microsoft.SqlServer.Replication {
	/// <summary>
	/// Implements an asynchronous queued approach to message logger to
	/// sql history
	/// </summary>
	internal class HistoryLogger : MessageLogger, AgentCore.IAgentThread {
        /// <summary>
        /// Default queue capacity when the caller gives no queueSize.
        /// </summary>
        private const int c_HistoryQueueDefaultSize = 20;
        /// <summary>
        /// 10 * 1000 = 10000 ms, so an enqueue waits up to 10 seconds before giving up.
        /// </summary>
        private const int c_HistoryQueueMaximumWaitTime = 10*1000;

        private HistoryLogger() {
        }

        /// <summary>
        /// Each constructor builds the queue and the consumer thread. Nothing is written to history
        /// until Start sets m_StartEvent.
        /// </summary>
        public HistoryLogger(AgentCore agentCore, HistoryVerboseLevelParameter historyVerboseLevel) :
            base((byte)historyVerboseLevel) {
            m_Queue = new ProducerConsumerQueue(c_HistoryQueueDefaultSize);
            m_HistoryThread = new HistoryLoggerThread(this, agentCore);
        }

        public HistoryLogger(
            AgentCore agentCore, HistoryVerboseLevelParameter historyVerboseLevel, int queueSize) : base((byte)historyVerboseLevel) {
            m_Queue = new ProducerConsumerQueue(queueSize);
            m_HistoryThread = new HistoryLoggerThread(this, agentCore);
        }

        public HistoryLogger(
            AgentCore agentCore, HistoryVerboseLevelParameter historyVerboseLevel,
            SqlConnection connection, QueryTimeoutParameter queryTimeout) : base((byte)historyVerboseLevel) {
            m_Queue = new ProducerConsumerQueue(c_HistoryQueueDefaultSize);
            m_HistoryThread = new HistoryLoggerThread(this, agentCore);
            SetConnection(connection, queryTimeout);
        }

        public HistoryLogger(
            AgentCore agentCore, HistoryVerboseLevelParameter historyVerboseLevel, int queueSize,
            SqlConnection connection, QueryTimeoutParameter queryTimeout) : base((byte)historyVerboseLevel) {
            m_Queue = new ProducerConsumerQueue(queueSize);
            m_HistoryThread = new HistoryLoggerThread(this, agentCore);
            SetConnection(connection, queryTimeout);
        }

        public HistoryLogger(
            AgentCore agentCore, HistoryVerboseLevelParameter historyVerboseLevel,
            String applicationName,
            ServerNameParameter serverName,
            StringParameter databaseName,
            SecurityModeParameter securityMode,
            LoginParameter login,
            PackableParameter password,
            LoginTimeoutParameter loginTimeout,
            PacketSizeParameter packetSize,
            ServerNameParameter workstationID,
            QueryTimeoutParameter queryTimeout) : base((byte)historyVerboseLevel) {
            m_Queue = new ProducerConsumerQueue(c_HistoryQueueDefaultSize);
            m_HistoryThread = new HistoryLoggerThread(this, agentCore);
            SetConnection(applicationName, serverName, databaseName, securityMode,
                          login, password, loginTimeout, packetSize, workstationID, queryTimeout);
        }

        public HistoryLogger(
            AgentCore agentCore, HistoryVerboseLevelParameter historyVerboseLevel, int queueSize,
            String applicationName,
            ServerNameParameter serverName,
            StringParameter databaseName,
            SecurityModeParameter securityMode,
            LoginParameter login,
            PackableParameter password,
            LoginTimeoutParameter loginTimeout,
            PacketSizeParameter packetSize,
            ServerNameParameter workstationID,
            QueryTimeoutParameter queryTimeout) : base((byte)historyVerboseLevel) {
            m_Queue = new ProducerConsumerQueue(queueSize);
            m_HistoryThread = new HistoryLoggerThread(this, agentCore);
            SetConnection(applicationName, serverName, databaseName, securityMode,
                          login, password, loginTimeout, packetSize, workstationID, queryTimeout);
        }

		/// <summary>
		/// Sets the connection to use when logging messages
		/// This MUST be called before the thread starts logging messages or
        /// must fail if any messages were already enqueued
		/// </summary>
		/// <param name="connection">connection to use</param>
        /// <param name="queryTimeout">query timeout value to use</param>
		public void SetConnection(SqlConnection connection, QueryTimeoutParameter queryTimeout) {
            // can't change the connection if we've already enqueued a message since
            // the history thread might be trying to log a message using an old connection
	        if (true == m_StartEvent.WaitOne(0, false))
            {
                throw new InternalErrorException(StringResources.HistoryConnectionAlreadySet);
            }
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            if (queryTimeout == null)
            {
                throw new ArgumentNullException("queryTimeout");
            }

			m_Connection = connection;

            // open the connection just in case its currently closed
            if ((connection.State & System.Data.ConnectionState.Open) == 0) {
                connection.Open();
            }
            m_QueryTimeout = queryTimeout;
		}

		public void Start() {
			// Setting the event releases AgentThreadProc. After this, SetConnection throws and
			// DoLogMessage enqueues without a wait time.
			m_StartEvent.Set();
		}

		/// <summary>
		/// Sets the connection to use when logging messages
		/// This MUST be called before the thread starts logging messages or
        /// must fail if any messages were already enqueued. Refer to 
        /// Utilities.CreateOpenedSqlConnection for parameter meanings.
		/// </summary>
		/// <param name="applicationName"></param>
		/// <param name="serverName"></param>
		/// <param name="databaseName"></param>
		/// <param name="securityMode"></param>
		/// <param name="login"></param>
		/// <param name="password"></param>
		/// <param name="loginTimeout"></param>
		/// <param name="packetSize"></param>
		/// <param name="workstationID"></param>
        /// <param name="queryTimeout">query timeout value to use</param>
		public void SetConnection(
			String applicationName,
			ServerNameParameter serverName,
			StringParameter databaseName,
			SecurityModeParameter securityMode,
			LoginParameter login,
			PackableParameter password,
			LoginTimeoutParameter loginTimeout,
			PacketSizeParameter packetSize,
			ServerNameParameter workstationID,
            QueryTimeoutParameter queryTimeout) {
            // can't change the connection if we've already enqueued a message since
            // the history thread might be trying to log a message using an old connection
	        if (true == m_StartEvent.WaitOne(0, false))
            {
                throw new InternalErrorException(StringResources.HistoryConnectionAlreadySet);
            }
            if (queryTimeout == null)
            {
                throw new ArgumentNullException("queryTimeout");
            }
            // The connection is created here and is already open, unlike the overload that takes
            // an existing connection.
            m_Connection = Utilities.CreateOpenedSqlConnection(
                applicationName, serverName, databaseName, securityMode,
                login, password, loginTimeout, packetSize, workstationID);
            m_QueryTimeout = queryTimeout;
        }


		/// <summary>
		/// Implements the actual message logging
		/// </summary>
		protected override void DoLogMessage(ReplMessage message) {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            // Once shutdown has begun, messages are dropped without error.
            if (m_bShuttingDown == false)
            {
	            // A zero-timeout wait only tests whether Start has run. Before that, nothing
	            // consumes the queue, so a full queue (20 by default) fails after 10 seconds.
	            if (true != m_StartEvent.WaitOne(0, false))
	            {
		            // enqueue messages until the thread starts
		            if (false == m_Queue.Enqueue(message, c_HistoryQueueMaximumWaitTime))
		            {
			            // the queue has reached max capacity which tells us something is wrong
			            throw new InternalErrorException(StringResources.HistoryQueueMaxCapacityReached);
		            }
	            }
	            else
	            {
		            m_Queue.Enqueue(message);
	            }
            }
		}

		public void Shutdown()
		{
	        m_HistoryThread.Shutdown();
		}

        public Thread GetThread()
        {
            return m_HistoryThread.GetThread();
        }

		public void MarkAsDefunct()
		{
            m_HistoryThread.MarkAsDefunct();
		}

        /// <summary>
        /// A sentinel with no members. AgentThreadProc casts every dequeued object to
        /// HistoryMessage, and this type makes that cast throw InvalidCastException, which ends the
        /// loop.
        /// </summary>
        internal class HistoryShutdownMessage {
        }

        private sealed class HistoryLoggerThread : AgentCore.BaseAgentThread
        {
            private HistoryLoggerThread() {
            }
            public HistoryLoggerThread(HistoryLogger historyLogger, AgentCore agentCore)
            {
                if (historyLogger == null)
                {
                    throw new ArgumentNullException("historyLogger");
                }
                m_HistoryLogger = historyLogger;
                BaseAgentThreadInit(agentCore, true);
            }

            private const String WatsonSubKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\90";
            private const String DumpPathKeyValue = @"ErrorReportingDir";

            /// <summary>
            /// Appends the exception text, in UTF-16, to ReplHistoryExcept_&lt;stamp&gt;.log. The
            /// stamp holds year, month, day, hour, minute and hundredths of a second, but no
            /// seconds.
            /// </summary>
            private void LogExceptionToSqlServerLogFolder(Exception e)
            {
                RegistryKey watsonKey = null;
                try
                {
                    String dumpPath = null;
                    watsonKey = Registry.LocalMachine.OpenSubKey(WatsonSubKey);
                    if (watsonKey != null)
                    {
                        try
                        {
                            // GetValueKind throws IOException when the value is absent. That case,
                            // like a value that is not a string, leaves dumpPath null.
                            if (watsonKey.GetValueKind(DumpPathKeyValue) == RegistryValueKind.String)
                            {
                                dumpPath = (String)watsonKey.GetValue(DumpPathKeyValue);
                                dumpPath = Utilities.BSlashTerminatePath(dumpPath);
                            }
                        }
                        catch (IOException)
                        {
                        }
                    }
                    if (dumpPath == null)
                    {
                        // With no registry path, the file name is relative and resolves against
                        // the process's current directory.
                        dumpPath = "";
                    }
                    dumpPath = String.Format(@"{0}ReplHistoryExcept_{1}.log", dumpPath,
                                             DateTime.Now.ToString(@"yyyyMMddHHmmff", CultureInfo.InvariantCulture));
                    TextWriter filewriter = null;
                    try
                    {
                        filewriter = new StreamWriter(dumpPath, true, Encoding.Unicode);
                        filewriter.WriteLine(e.ToString());
                    }
                    finally
                    {
                        if (filewriter != null)
                        {
                            filewriter.Close();
                            filewriter = null;
                        }
                    }
                }
                catch (System.Security.SecurityException)
                {
                }
                finally
                {
                    if (watsonKey != null)
                    {
                        watsonKey.Close();
                    }
                }
            }

            protected override void AgentThreadProc()
            {
                try
                {
                    object messageObject = null;
				    // Messages enqueued before Start stay in the queue until this wait returns.
				    m_HistoryLogger.m_StartEvent.WaitOne();
                    try
                    {
                        while (true)
                        {
                            messageObject = m_HistoryLogger.m_Queue.Dequeue();
                            // Allow the message to log itself to its current status. This lets PGH
                            // use the same message object to log start/finish messages. This reduces
                            // unnecessary dynamic allocations.
                            while (true)
                            {
                                try
                                {
                                    ((HistoryMessage)messageObject).DoLogHistory(m_HistoryLogger.m_Connection, m_HistoryLogger.m_QueryTimeout, m_HistoryLogger.m_VerboseLevel);
                                    break;
                                }
                                catch (SqlException e)
                                {
                                    // Only deadlocks are retried. The retry has no count limit, so
                                    // a message that keeps deadlocking holds up every message
                                    // behind it.
                                    if (!ReplicationAgentSqlException.IsSqlDeadlockException(e))
                                    {
                                        throw;
                                    }
                                    // deadlock victims should retry, sleeping for a while might let the non-victim finish
                                    // after an internal deadlock the agent should retry for a longer time,
                                    // sleeping for 5 seconds should give the agent enough time to work during the deadlock occurrence
                                    Thread.Sleep(5000);
                                }
                            }
                        }
                    }
                    catch (InvalidCastException)
                    {
                        // we got a shutdown message
                        try
                        {
                            // Telling the two cases apart: a real shutdown sentinel passes this
                            // cast and the loop ends normally. Any other type throws here, and
                            // that exception leaves the method.
                            HistoryShutdownMessage unused =(HistoryShutdownMessage)messageObject;
                        } // try to cast explicitly and catch exception here (see "catch" block below)
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other failure is written to the agent log and to a file, then
                        // rethrown, so losing history ends this thread with an error.
                        AgentCore.LogMessage(StringResources.HistoryThreadException, e.ToString());
						LogExceptionToSqlServerLogFolder(e); // SQL HISTORY LOSS SHOULD BE CONSIDERED FATAL
                        throw;
                    }
                    finally
                    {
                        // Set before draining, so DoLogMessage stops adding while the queue is
                        // emptied.
                        m_HistoryLogger.m_bShuttingDown = true;
                        // We could be shutting down due to an exception, so we may need to dequeue messages
                        // to make sure the main thread can continue to enqueue messages.
                        do
                        {
                            // Dequeue(0) returns null once the queue is empty, which ends the
                            // drain.
                            messageObject = m_HistoryLogger.m_Queue.Dequeue(0);
                        } while(messageObject != null);
                    }
                }
                finally
                {
                    // we always need to close our database connection, in fact it should
                    // still be in a connectable state if we were successful
                    if (m_HistoryLogger.m_Connection != null) {
                        // The connection is closed and disposed on every exit path, including an
                        // abort while waiting on m_StartEvent.
                        m_HistoryLogger.m_Connection.Close();
                        m_HistoryLogger.m_Connection.Dispose();
                    }
                    m_HistoryLogger.m_Connection = null;
                }
            }


            public override void Shutdown() {
                HistoryLogger unused;
                // The lock on the logger serializes concurrent Shutdown calls.
                lock(unused = m_HistoryLogger) {
                    // A clean stop needs Start to have run and the sentinel to fit within 10
                    // seconds. Then the thread ends by itself after the messages ahead of the
                    // sentinel.
                    if (m_HistoryLogger.m_StartEvent.WaitOne(0, false) && m_HistoryLogger.m_Queue.Enqueue(new HistoryShutdownMessage(), c_HistoryQueueMaximumWaitTime)) {
                        m_HistoryLogger.m_bShuttingDown = true;
                    }
                    else {
                        // Otherwise the thread is aborted unless it is already shutting down.
                        // Before Start it is blocked on m_StartEvent and would never see the
                        // sentinel.
                        if (m_HistoryLogger.m_bShuttingDown == false) {
                            GetThread().Abort();
                        }
                    }
                }
            }

            private HistoryLogger m_HistoryLogger;
        }

        private SqlConnection m_Connection;
        private ProducerConsumerQueue m_Queue;
        private QueryTimeoutParameter m_QueryTimeout;
        /// <summary>
        /// Manual reset and never reset, so once set it stays set. The zero-timeout waits use it as
        /// a "started" flag.
        /// </summary>
        private ManualResetEvent m_StartEvent = new ManualResetEvent(false);
        /// <summary>
        /// Written by the history thread and Shutdown, read by producer threads in DoLogMessage.
        /// </summary>
        private volatile bool m_bShuttingDown;
        private HistoryLoggerThread m_HistoryThread;
    }

    internal class StatusLogger : MessageLogger {
        private StatusLogger()
        {
        }

		/// <summary>
		/// C'tor
		/// </summary>
		/// <param name="statusVerboseLevel"></param>
		public StatusLogger(byte statusVerboseLevel, AgentCore.StatusEventHandler StatusEventHandler, SwitchableMutex mutex, AgentCore agentCore) : base(statusVerboseLevel)
		{
			m_StatusEventHandler = StatusEventHandler;
			m_Mutex = mutex;
            // A one-shot timer (AutoReset false), restarted for each callback. It limits how long
            // the status handler may run.
            m_Timer = new System.Timers.Timer(cStatusEventHandlerCallbackTimeout);
            m_Timer.AutoReset = false;
            m_Timer.Elapsed+=new System.Timers.ElapsedEventHandler(this.StatusCallbackTimeoutEventHandler);
            m_AgentCore = agentCore;
		}

        /// <summary>
        /// Implements the actual message logging
        /// </summary>
	    protected override void DoLogMessage(ReplMessage message)
        {
            // With no handler, status messages are discarded.
            if (m_StatusEventHandler != null)
            {
                lock(this)
                {
                    try
                    {
                        // Cleared before the timer starts, so an expiry from an earlier call is
                        // not taken for this one.
                        m_bTimerExpired = false;
                        // Recorded so the timer handler knows which thread to abort.
                        m_CurrentThread = Thread.CurrentThread;
                        m_Timer.Start();
                        // The mutex stays non-acquirable for the whole handler call. The finally
                        // block restores it on every path.
                        m_Mutex.SwitchToNonAcquirableState();
                        m_StatusEventHandler(this, new StatusEventArgs(message.Text, m_PercentCompleted, message.Status));
                        // Cleared once the handler returns, so a later timer tick finds no thread
                        // to abort.
                        m_CurrentThread = null;
                    }
                    catch(ThreadAbortException)
                    {
                        // Only an abort caused by the timer is cancelled and turned into a timeout
                        // error of 30000 / 1000 = 30 seconds. Any other abort is raised again when
                        // this catch block ends.
                        if (m_bTimerExpired) 
                        {
                            Thread.ResetAbort();
                            throw new ReplicationAgentException(StringResources.StatusEventHandlerTimeoutExpires, cStatusEventHandlerCallbackTimeout / 1000);
                        }
                    }
                    finally
                    {
                        m_Mutex.RevertToAquirableState();
                        m_Timer.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread, not the logging thread. The flag is set before Abort so the
        /// catch in DoLogMessage sees it.
        /// </summary>
        public void StatusCallbackTimeoutEventHandler(object source, System.Timers.ElapsedEventArgs e)
        {
            m_bTimerExpired = true;
            if(m_CurrentThread != null)
            {
                m_CurrentThread.Abort();
            }
        }

        /// <summary>
        /// Only the timer needs release. The null check makes repeated calls harmless.
        /// </summary>
        public override void Dispose()
        {
            if(m_Timer != null)
            {
                m_Timer.Dispose();
                m_Timer = null;
            }
        }
		private AgentCore.StatusEventHandler m_StatusEventHandler;
		private SwitchableMutex m_Mutex;
	    private System.Timers.Timer m_Timer;
        private volatile bool m_bTimerExpired;
        private volatile Thread m_CurrentThread;
	    private const int cStatusEventHandlerCallbackTimeout = 30000; // 30 seconds
        private AgentCore m_AgentCore;
    }
}
