/*
 * Generates a transactional snapshot for one publication on top of the base SQL Server snapshot
 * provider. It resolves the publication, looking up the task ID and then the name from the agent's
 * job ID on publishers that are not Sphinx-plus, and checks that the publication is active and
 * that a snapshot is needed. It then surrounds article file generation with publisher locking,
 * publication activation and distributor bookkeeping, along one of two paths chosen by
 * IsConcurrentSnapshotEnabled. The normal path keeps a publisher table-lock transaction open
 * across file generation and commits it only after the distributor transaction. The concurrent
 * path locks, activates and captures sequence numbers up front, then adds commands at the
 * distributor and locks and activates again afterwards. Shared state is the two sequence numbers
 * and the held publisher transaction manager, so the pre- and post-processing overrides must run
 * in that order on one instance.
 */
using System;
using System.Globalization;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Replication.Snapshot.SqlServer;
namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Holds per-run state between the pre- and post-generation overrides. Almost every member
    /// reads m_TransPublication, so GetPublication must have run before they are used.
    /// </summary>
    internal sealed class TransSnapshotProvider : SqlServerSnapshotProvider
    {
        /// <summary>
        /// {0} takes a string literal of the quoted procedure name for OBJECT_ID and {1} the quoted
        /// name itself for DROP PROCEDURE. The 'P' type limits the check to stored procedures, so
        /// an object of another kind with that name is left alone, and the trailing GO ends the
        /// batch before the next command.
        /// </summary>
        private const string cDropCustomProcCommand = "IF OBJECT_ID({0}, 'P') IS NOT NULL DROP PROCEDURE {1}\r\nGO\r\n";
        /// <summary>
        /// Filled either by the auto-sub activation call, where a non-null value marks a customized
        /// snapshot, or by the increment-LSN call. It is written to every article's row by
        /// SetSnapshotTransactionID.
        /// </summary>
        private SqlBinary m_PublisherTranSequenceNum;
        /// <summary>
        /// Equals the publisher number for a customized snapshot; otherwise it is fetched from the
        /// distributor by SetDistributorTranSequenceNum. It must be set before
        /// SetSnapshotTransactionID runs, because each article receives this value.
        /// </summary>
        private SqlBinary m_DistributorTranSequenceNum;
        /// <summary>
        /// Assigned only on the normal path. It is kept in a field because its transaction is
        /// started before file generation and committed only at the end of post-processing. Its
        /// connection is reused for the LSN and article activation calls on Sphinx-plus publishers.
        /// </summary>
        private RetryableSqlServerTransactionManager m_PublisherTransactionManager;
        /// <summary>
        /// Set by GetPublication; stays null until then.
        /// </summary>
        private TransPublication m_TransPublication;

        ///
        ///  PrivateConstructor()
        ///
        private TransSnapshotProvider()
        {
        }

        internal TransPublication TransPublication
        {
            // Returns null until GetPublication has run.
            get { return m_TransPublication;  }
        }

        ///
        ///  Constructor()
        ///
        public TransSnapshotProvider(SnapshotGenerationAgent oSnapshotGenerationAgent) : base(oSnapshotGenerationAgent)
        {
        }

        ///
        /// PublisherTranSequenceNum
        ///
        public SqlBinary PublisherTranSequenceNum
        {
            get
            {
                return m_PublisherTranSequenceNum;
            }
        }

        ///
        /// DistributorTranSequenceNum
        ///
        public SqlBinary DistributorTranSequenceNum
        {
            get
            {
                return m_DistributorTranSequenceNum;
            }
        }
        
        ///
        /// DistributorConnection
        ///
        public SqlConnection DistributorConnection
        {
            get
            {
                // Exposes the agent's distributor connection rather than one owned by this
                // provider.
                return m_SnapshotGenerationAgent.m_DistributorConnection;
            }
        }

        ///
        /// IsAddSchemaCommandsAllowed
        ///
        public bool IsAddSchemaCommandsAllowed
        {
            // Reads m_TransPublication attributes, so it requires GetPublication to have run.
            get
            {
                // PublicationRequiresDTSSubscriptions indicates 
                // whether AddSchemaCommands need to be suppressed
                // we should suppress AddSchemaCommands for 
                // publications which require DTS sunscriptions
                return (!PublicationRequiresDTSSubscriptions);
            }
        }
        
        ///
        ///  IsConcurrentSnapshotEnabled
        ///
        public bool IsConcurrentSnapshotEnabled
        {
            get
            {
                // Only ConcurrentChar and ConcurrentNative count as concurrent. Any other snapshot
                // method sends pre- and post-processing down the normal locking path and makes the
                // bcp provider read uncommitted.
                return (m_TransPublication.SnapshotMethod == InitialSyncType.ConcurrentChar 
                     || m_TransPublication.SnapshotMethod == InitialSyncType.ConcurrentNative);
            }
        }

        ///
        ///  IsPeerToPeerEnabled
        ///
        public bool IsPeerToPeerEnabled
        {
            get
            {
                // Bit test: true only when the EnabledForPeerToPeer flag is set, whatever other
                // attribute bits are present.
                return ((m_TransPublication.Attributes & PublicationAttributes.EnabledForPeerToPeer) 
                    == PublicationAttributes.EnabledForPeerToPeer);
            }
        }

        ///
        ///  ScriptSqlServerSpecificSyntax()
        ///
        ///<remarks>
        /// Script out Sql Server specific syntax if and only if using native BCP files.
        ///</remarks>
        public bool ScriptSqlServerSpecificSyntax
        {
            get
            {
                // Every SQL Server specific statement in the generated .pre scripts depends on
                // this, so character-mode bcp output gets only the article's own pre-creation
                // command.
                return IsBcpFormatNative;
            }
        }

        ///
        ///  PublicationSupportsQueuedSubscriptions()
        ///
        public bool PublicationSupportsQueuedSubscriptions
        {
            get
            {
                // Bit test on the AllowQueuedTransactions attribute flag.
                return ((m_TransPublication.Attributes & PublicationAttributes.AllowQueuedTransactions) 
                    == PublicationAttributes.AllowQueuedTransactions);
            }
        }

        ///
        ///  SetupFetchTaskIDCommand()
        /// 
        private void SetupFetchTaskIDCommand(out SqlCommand command)
        {
            // Reads the task ID bound to the agent's job in msdb; the job ID is passed as a
            // parameter rather than formatted into the text.
            command = new SqlCommand("SELECT task_id FROM msdb.dbo.systaskids where job_id = @job_id",
                                        PublisherConnection);
            command.CommandType = CommandType.Text;
            SqlParameter param = command.Parameters.Add("@job_id", SqlDbType.NVarChar, 128);
            // A null job ID is sent as DBNull. Under standard NULL comparison that matches no row,
            // so ProcessFetchTaskIDResult then throws INITSYNC_BADJOBID.
            param.Value = (object)(string)m_SnapshotGenerationAgent.m_JobID ?? DBNull.Value;
        }

        ///
        ///  ProcessFetchTaskIDResult()
        /// 
        private void ProcessFetchTaskIDResult(SqlDataReader dataReader)
        {
            // Only the first row is used. An empty result throws with the job ID in the message,
            // and any further rows are ignored.
            if (!dataReader.Read())
                throw new ReplicationAgentException(StringResources.INITSYNC_BADJOBID,
                                                    (string)m_SnapshotGenerationAgent.m_JobID);
            // Column 0 is read as a 32-bit integer and stored on the agent, where
            // SetupFetchPublicationNameCommand reads it next.
            m_SnapshotGenerationAgent.m_TaskID.Set(dataReader.GetInt32(0));
        }

        ///
        ///  FetchTaskIDUsingJobID()
        /// 
        private void FetchTaskIDUsingJobID()
        {
            ExecuteWithOptionalResults(new AgentCore.CommandSetupDelegate(SetupFetchTaskIDCommand),
                                       new AgentCore.ProcessResultsDelegate(ProcessFetchTaskIDResult));
        }

        ///
        ///  SetupFetchPublicationNameCommand()
        /// 
        private void SetupFetchPublicationNameCommand(out SqlCommand command)
        {
            // The task ID is an integer formatted with the invariant culture, so the text has no
            // locale separators; for example, task ID 42 yields "... where taskid = 42".
            command = new SqlCommand(String.Format(CultureInfo.InvariantCulture, 
                                                      "SELECT name FROM syspublications where taskid = {0}",
                                                      ((int)m_SnapshotGenerationAgent.m_TaskID).ToString(CultureInfo.InvariantCulture)),
                                        PublisherConnection);
            command.CommandType = CommandType.Text;
        }

        ///
        ///  ProcessFetchPublicationNameResult()
        /// 
        private void ProcessFetchPublicationNameResult(SqlDataReader dataReader)
        {
            // No publication carries this task ID; the exception reports the task ID that was
            // searched for.
            if (!dataReader.Read())
                throw new ReplicationAgentException(StringResources.INITSYNC_BADTASKID,
                                                    ((int)m_SnapshotGenerationAgent.m_TaskID).ToString(CultureInfo.InvariantCulture));
            // Stores the name on the agent; GetPublication then reads it from there to build the
            // TransPublication.
            m_SnapshotGenerationAgent.m_Publication.Set(dataReader.GetString(0));
        }

        ///
        ///  FetchPublicationNameFromTaskID()
        /// 
        private void FetchPublicationNameUsingTaskID()
        {
            // Zero means the task ID was not supplied, so it is first derived from the job ID.
            // That must happen before the name query, which formats the task ID into its text.
            if ((int)m_SnapshotGenerationAgent.m_TaskID == 0)
                FetchTaskIDUsingJobID();
            ExecuteWithOptionalResults(new AgentCore.CommandSetupDelegate(SetupFetchPublicationNameCommand),
                                       new AgentCore.ProcessResultsDelegate(ProcessFetchPublicationNameResult));
        }

        ///
        /// GetPublication()
        ///
        protected override Publication GetPublication()
        {
            // With no publication name given, Sphinx-plus publishers fail at once because the
            // parameter is required. Older publishers derive the name through the job ID to task
            // ID to name lookup chain.
            if (Utilities.IsEmptyString((string)m_SnapshotGenerationAgent.m_Publication))
            {
                if (PublisherVersionIsSphinxPlus)
                    throw new ReplicationAgentException(StringResources.MissingRequiredParameter, "Publication");
                FetchPublicationNameUsingTaskID();
            }
            // Built from the possibly just-fetched name, the publisher database and the publisher
            // server connection; the field is also what this method returns.
            m_TransPublication = new TransPublication((string)m_SnapshotGenerationAgent.m_Publication, 
                                                       (string)m_SnapshotGenerationAgent.m_PublisherDatabase, 
                                                       m_PublisherServerConnection);
            // A name that matches no publication in the publisher database stops the run here,
            // before any locking or file work.
            if (!m_TransPublication.IsExistingObject)
                throw new ReplicationAgentException(StringResources.INITSYNC_E_GETTRANPUBFAILED,
                                                    m_SnapshotGenerationAgent.Publication);
            return m_TransPublication;
        }

        ///
        ///  PublicationRequiresDTSSubscriptions()
        ///
        internal bool PublicationRequiresDTSSubscriptions
        {
            // Bit test on AllowDtsTransformation. When it is set, IsAddSchemaCommandsAllowed is
            // false and no system pre-snapshot script is needed.
            get { return ((m_TransPublication.Attributes & PublicationAttributes.AllowDtsTransformation) 
                        == PublicationAttributes.AllowDtsTransformation); }
        }
        
        protected override BaseArticleWrapper InstantiateArticleWrapper(Article article, ulong articleFileSequenceNumber)
        {
            // The file sequence number is passed through unchanged, so the wrapper's files are
            // numbered by the caller.
            return new TransArticleWrapper(article, articleFileSequenceNumber);
        }
        
        ///
        ///  GetSnapshotWorkLoadEstimationCommand()
        /// 
        protected override void GetSnapshotWorkLoadEstimationCommand(out SqlCommand command)
        {
            // Asks the publisher to estimate the snapshot workload for this publication by name;
            // requires GetPublication to have set m_TransPublication.
            command = new SqlCommand("sp_MSestimatesnapshotworkload", PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            param.Value = m_TransPublication.Name;
        }
        ///
        ///  InitializeProgressTracker()
        ///
        protected override void InitializeProgressTracker()
        {
            // Progress tracking is set up only on Shiloh-plus publishers; on older ones this
            // override does nothing. The work runs as a retryable transaction on the publisher
            // connection.
            if (PublisherVersionIsShilohPlus)
            {
                RetryableSqlServerTransactionManager tm
                    = new RetryableSqlServerTransactionManager(
                           new RetryableSqlServerTransactionManager.TransactionDelegate(InitializeProgressTrackerTransaction),
                           PublisherConnection,
                           m_SnapshotGenerationAgent);
                tm.ExecuteTransaction();
            }
        }

        /// <summary>
        /// Reads the stored encrypted FTP password of a named publication from the publisher's
        /// syspublications table.
        /// </summary>
        private class GetEncryptedFtpPasswordQueryManager : SqlQueryManager
        {
            public GetEncryptedFtpPasswordQueryManager(string publication, SqlConnection connection) : base(connection)
            {
                m_Publication = publication;
                // Stays null if ProcessResults is never called; the EncryptedFtpPassword getter
                // maps that to an empty string.
                m_strEncryptedFtpPassword = null;
            }
            public override void CommandSetup(out SqlCommand command)
            {
                command
                    = new SqlCommand(
                              "select 'ftp_password' = ftp_password from dbo.syspublications where name = @publication",
                          m_Connection);
                command.CommandType = CommandType.Text;
                SqlParameter param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                // A null publication name is sent as DBNull, which matches no row, so the password
                // comes back empty.
                param.Value = (object)m_Publication ?? DBNull.Value;
            }
            public override void ProcessResults(SqlDataReader dataReader)
            {
                // A NULL ftp_password column is stored as an empty string rather than null.
                m_strEncryptedFtpPassword = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(0));
            }
            public string EncryptedFtpPassword
            {
                get
                {
                    // Callers never see null: an absent row and a NULL column both yield "".
                    return (m_strEncryptedFtpPassword == null) ? "" : m_strEncryptedFtpPassword;
                }
            }
            private string m_strEncryptedFtpPassword;
            private string m_Publication;
        }

        protected override string GetEncryptedFtpPassword()
        {
            // The lookup uses the agent's publication name and the provider's publisher
            // connection.
            GetEncryptedFtpPasswordQueryManager qm = new GetEncryptedFtpPasswordQueryManager(m_SnapshotGenerationAgent.Publication, m_PublisherConnection);
            ExecuteWithResults(qm.CommandSetupDelegate, qm.ProcessResultsDelegate);
            // Returns "" when the publication has no password row or a NULL password.
            return qm.EncryptedFtpPassword;
        }

        /// <summary>
        /// Wraps one call to sp_MSreplupdateschema for a single object. The concurrent
        /// pre-generation transaction uses it to take its per-table hold instead of a SELECT.
        /// </summary>
        private class ReplUpdateSchemaCommandQueryManager : SqlDirectQueryManager
        {
            private ReplUpdateSchemaCommandQueryManager()
            {
            }
            public ReplUpdateSchemaCommandQueryManager(string article, SqlConnection connection) : base(connection)
            {
                // Both null and empty names are rejected, and both are reported as
                // ArgumentNullException.
                if (Utilities.IsEmptyString(article))
                    throw new ArgumentNullException("article");
                m_Article = article;
            }
            public override void CommandSetup(out SqlCommand command)
            {
                command = new SqlCommand("sp_MSreplupdateschema", m_Connection);
                command.CommandType = CommandType.StoredProcedure;
                SqlParameter param = command.Parameters.Add("@object_name", SqlDbType.NVarChar, 128);
                // Receives the square-bracket quoted, owner-qualified table name built by the
                // caller.
                param.Value = m_Article;
            }
            private string m_Article;
        }

        /// <summary>
        /// Calls sp_MSlock_auto_sub for this publication at the distributor. It runs inside the
        /// distributor transaction that adds snapshot commands on Sphinx-plus publishers.
        /// </summary>
        private class LockAutoSubCommandQueryManager : SqlDirectQueryManager
        {
            private LockAutoSubCommandQueryManager()
            {
            }
            public LockAutoSubCommandQueryManager(int publisherID, TransPublication transPublication, SqlConnection connection) : base(connection)
            {
                m_TransPublication = transPublication;
                m_PublisherID = publisherID;
            }
            public override void CommandSetup(out SqlCommand command)
            {
                SqlParameter param = null;
                command = new SqlCommand("sp_MSlock_auto_sub", m_Connection);
                command.CommandType = CommandType.StoredProcedure;
                param = command.Parameters.Add("@publisher_id", SqlDbType.Int);
                param.Value = m_PublisherID;
                param = command.Parameters.Add("@publisher_db", SqlDbType.NVarChar, 128);
                param.Value = m_TransPublication.DatabaseName;
                param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                param.Value = m_TransPublication.Name;
                param = command.Parameters.Add("@reset", SqlDbType.Bit);
                // @reset is 1 only for snapshot-type publications and 0 for every other type.
                param.Value = (m_TransPublication.Type == PublicationType.Snapshot) ? 1 : 0;
            }
            private int m_PublisherID;
            private TransPublication m_TransPublication;
        }

        /// <summary>
        /// Records one article's snapshot sequence numbers at the distributor through
        /// sp_MSset_snapshot_xact_seqno; one instance is created per article.
        /// </summary>
        private class SetSnapshotXactSeqnoCommandQueryManager : SqlDirectQueryManager
        {
            private SetSnapshotXactSeqnoCommandQueryManager()
            {
            }
            public SetSnapshotXactSeqnoCommandQueryManager(int publisherID, TransPublication transPublication, int articleID, SqlBinary distributorTranSequenceNum, SqlBinary publisherTranSequenceNum, SqlConnection connection) : base(connection)
            {
                m_PublisherID = publisherID;
                m_TransPublication = transPublication;
                m_ArticleID = articleID;
                m_DistributorTranSequenceNum = distributorTranSequenceNum;
                m_PublisherTranSequenceNum = publisherTranSequenceNum;
            }
            public override void CommandSetup(out SqlCommand command)
            {
                SqlParameter param = null;
                command = new SqlCommand("sp_MSset_snapshot_xact_seqno", m_Connection);
                command.CommandType = CommandType.StoredProcedure;
                param = command.Parameters.Add("@publisher_id", SqlDbType.Int);
                param.Value = m_PublisherID;
                param = command.Parameters.Add("@publisher_db", SqlDbType.NVarChar, 128);
                param.Value = m_TransPublication.DatabaseName;
                param = command.Parameters.Add("@article_id", SqlDbType.Int);
                param.Value = m_ArticleID;
                // The distributor sequence number goes to @xact_seqno, and the publisher number
                // below to @publisher_seqno, each as varbinary of at most 16 bytes.
                param = command.Parameters.Add("@xact_seqno", SqlDbType.VarBinary, 16);
                param.Value = m_DistributorTranSequenceNum;
                param = command.Parameters.Add("@reset", SqlDbType.Bit);
                // Same rule as in the lock call: the reset flag is 1 only for snapshot-type
                // publications.
                param.Value = (m_TransPublication.Type == PublicationType.Snapshot) ? 1 : 0;
                param = command.Parameters.Add("@publisher_seqno", SqlDbType.VarBinary, 16);
                param.Value = m_PublisherTranSequenceNum;
                param = command.Parameters.Add("@ss_cplt_seqno", SqlDbType.VarBinary, 16);
                // @ss_cplt_seqno is always sent as SQL NULL; no value for it is kept in this
                // class.
                param.Value = SqlBinary.Null;
            }
            private int m_PublisherID;
            private int m_ArticleID;
            private TransPublication m_TransPublication;
            private SqlBinary m_DistributorTranSequenceNum;
            private SqlBinary m_PublisherTranSequenceNum;
        }

        ///
        ///  InstantiateScriptingManager()
        ///
        protected override IScriptingManager InstantiateScriptingManager()
        {
            // The scripting manager is given this provider so it can read its publication state.
            return new TransSmoScriptingManager(this);
        }

        ///
        ///  InstantiateBcpOutProvider()
        ///
        internal override IBcpOutProvider InstantiateBcpOutProvider(string strBcpConnectionName)
        {
            // Starts as null so the catch block can tell whether construction got far enough to
            // need disposal.
            NativeBcpOutProvider bcpout = null;
            try
            {
                // The publisher name is passed twice, once before the connection name and once
                // after the dynamic filter host name. The format flag is 0 for native bcp files
                // and 1 for character mode.
                bcpout = new NativeBcpOutProvider(new Utilities.LogMessageCallback(this.m_SnapshotGenerationAgent.LogMessage),
                                                  m_SnapshotGenerationAgent.Publisher,
                                                  strBcpConnectionName,
                                                  m_SnapshotGenerationAgent.DynamicFilterHostName,
                                                  m_SnapshotGenerationAgent.Publisher,
                                                  m_SnapshotGenerationAgent.PublisherDatabase,
                                                  m_SnapshotGenerationAgent.PublisherSecurityMode,
                                                  m_SnapshotGenerationAgent.PublisherLogin,
                                                  m_SnapshotGenerationAgent.m_PublisherPassword.GetUnpackedString(),
                                                  m_SnapshotGenerationAgent.BcpBatchSize,
                                                  m_SnapshotGenerationAgent.LoginTimeout,
                                                  m_SnapshotGenerationAgent.QueryTimeout,
                                                  m_SnapshotGenerationAgent.PacketSize,
                                                  EffectiveRowDelimiter,
                                                  EffectiveFieldDelimiter,
                                                  (byte)(IsBcpFormatNative ? 0 : 1),
                                                  (bool)m_SnapshotGenerationAgent.m_ForceOdbcBcp,
                                                  (bool)m_SnapshotGenerationAgent.m_ForceOleDbBcp);
                // Only non-concurrent snapshots switch the bcp session to read uncommitted;
                // concurrent snapshots keep the provider's default isolation level.
                if (!IsConcurrentSnapshotEnabled)
                    bcpout.SetTransactionIsolationLevelReadUncommitted();
            }
            catch (Exception)
            {
                // Any failure, including one from the isolation-level call, disposes the
                // half-built provider and then rethrows the original exception with its stack
                // intact.
                if (bcpout != null)
                    bcpout.Dispose();
                throw;
            }
            return bcpout;
        }

        ///
        ///  RefreshViewDependencies()
        ///
        private void RefreshViewDependencies()
        {
            // The timer only covers the refresh itself and is stopped when it finishes normally.
            PerformanceTimer stopWatch
                = PerformanceTimerRepository.CreatePerformanceTimer("Refreshing View Dependencies");
            LogMessage(StringResources.RefreshingViewDependencies);
            // The refresher is given this provider and does the actual refresh.
            ViewDependenciesRefresher viewDependenciesRefresher = new ViewDependenciesRefresher(this);
            viewDependenciesRefresher.RefreshViewDependencies();
            stopWatch.Stop();
        }
        ///
        ///  DoPreArticleFilesGenerationProcessing()
        ///
        ///<remarks><para>
        /// This method performs pre data file generation processing.
        /// It basically does paperwork. It finds the publication; it
        /// finds the articles; it collects statistics. In the case of 
        /// concurrent logreaders while still doing the above chores
        /// it does a couple of other things: 
        /// (1) it START TRANSACTION. At the end of the transaction
        ///     tables in the publication will be locked and the 
        ///     publication will be activated.
        /// TableLockEnum.StartSnapshotTransaction 
        ///</para></remarks>
        protected override void DoPreArticleFilesGenerationProcessing()
        {
            // Sizes the bcp thread pool before any other step, so later file generation uses the
            // computed thread count.
            SetNumberOfBcpThreadsBasedOnNumberOfProcessors();
            // Modified is false when the option was not supplied, so the Smo analysis method
            // becomes the default. Only an explicit ViewTable choice can trigger the refresh
            // below.
            if (!m_SnapshotGenerationAgent.m_ArticleDependenciesAnalysisMethod.Modified)
                m_SnapshotGenerationAgent.m_ArticleDependenciesAnalysisMethod.Set(ArticleDependenciesAnalysisMethod.Smo.ToString());
            // The view refresh runs only when all three conditions hold: ViewTable analysis, at
            // least one view schema-only article, and the no-refresh switch off. For example,
            // ViewTable with zero such articles skips it.
            if ((ArticleDependenciesAnalysisMethod)m_SnapshotGenerationAgent.m_ArticleDependenciesAnalysisMethod == ArticleDependenciesAnalysisMethod.ViewTable
                && m_Publication.ViewSchemaOnlyArticleCounter > 0
                && !(bool)m_SnapshotGenerationAgent.m_NoViewDependenciesRefresh)
            {
                RefreshViewDependencies();
            }
            // An inactive publication stops the run before any locking, activation or sequence
            // number work begins.
            if (m_TransPublication.Status != State.Active)
                throw new ReplicationAgentException(StringResources.INITSYNC_INACTIVEPUB);
            // Only Sphinx-plus publishers check whether a snapshot is needed at all; older ones
            // always continue.
            if (PublisherVersionIsSphinxPlus)
                ThrowIfSnapshotIsNotNeeded();
            // DoPostArticleFilesGenerationProcessing makes the same choice from the same property,
            // so the two halves of a run always take matching paths.
            if (IsConcurrentSnapshotEnabled)
                DoConcurrentPreArticleFilesGenerationProcessing();
            else
                DoNormalPreArticleFilesGenerationProcessing();
        }

        ///
        ///  ThrowIfSnapshotIsNotNeeded()
        ///
        private void ThrowIfSnapshotIsNotNeeded()
        {
            // Taking snapshot of publication with no articles is pointless
            if (m_ArticleList.Length == 0)
                throw new ReplicationAgentException(StringResources.INITSYNC_NOARTICLES, m_Publication.Name);
            // If ImmediateSync was set when the publication was created then it will
            // not have been suppressed by sp_changepublication or sp_changedbpublication
            // so we need not check for any subscriptions. There will be no need of a
            // snapshot anyway as the first Logreader agent session will take care of
            // all the object replication.
            if ((m_TransPublication.Attributes & PublicationAttributes.ImmediateSync) == PublicationAttributes.ImmediateSync)
                return;
            // Check to see if there are any subscriptions that have been activated.
            // (or if there are subscriptions whose partial qulaified account has not been
            // resolved as yet -- this scenario is relevant to dynamic snapshot replication).
            ExecuteWithOptionalResults(new AgentCore.CommandSetupDelegate(SetupHelpSubscriptionCommand),
                                       new AgentCore.ProcessResultsDelegate(ThrowIfUnsyncdSubscriptionDoesNotExist));
        }

        ///
        ///  SetupHelpSubscriptionCommand()
        ///
        private void SetupHelpSubscriptionCommand(out SqlCommand command)
        {
            // Lists the publication's subscriptions at the publisher;
            // ThrowIfUnsyncdSubscriptionDoesNotExist reads the result by column position.
            command = new SqlCommand("sp_helpsubscription", m_PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            // The publication name comes from m_TransPublication, so GetPublication must already
            // have run.
            param.Value = m_TransPublication.Name;
        }

        ///
        ///  ThrowIfUnsyncdSubscriptionDoesNotExist()
        ///
        ///<remarks><para>
        /// If there are no unsync'ed subscriptions then (dynamic snapshot) it implies that
        /// all the subscriptions have already been synchronized and hence there is
        /// no point in taking the snapshot.
        ///</para></remarks>
        private void ThrowIfUnsyncdSubscriptionDoesNotExist(SqlDataReader dataReader)
        {
            // Returns on the first qualifying row. An empty result, even for a snapshot
            // publication, falls through to the NOSUBS exception.
            while (dataReader.Read())
            {// if the publication is a snapshot publication then no need to check.
                // For snapshot publications any single subscription row is enough, so the row's
                // state and sync method are never read.
                if (m_TransPublication.Type == PublicationType.Snapshot)
                {
                    Utilities.DrainResults(dataReader);
                    return;
                }
                // Column 4 holds the subscription state: it is read as Int32 on Shiloh-plus
                // publishers and as a byte on older ones. Reading it with the wrong width would
                // throw an invalid cast.
                SubscriptionState state
                    = (SubscriptionState)(this.PublisherVersionIsShilohPlus 
                    ? dataReader.GetInt32(4)
                    : dataReader.GetByte(4));
                // Column 5 holds the synchronization method and is read as a byte on every
                // publisher version.
                SynchronizationMethod syncMethod = (SynchronizationMethod)dataReader.GetByte(5);
                // A subscription counts as still needing a snapshot only when it is Subscribed or
                // Initiated and uses Automatic synchronization. An Active subscription, or one
                // with a manual method, does not count.
                if ((state == SubscriptionState.Subscribed || state == SubscriptionState.Initiated) 
                    && syncMethod == SynchronizationMethod.Automatic)
                {
                    // The remaining results are drained before returning so the publisher
                    // connection is free for the next command.
                    Utilities.DrainResults(dataReader);
                    return;
                }
            }
            // No unsync subscriptions were found, bailout gracefully.
            throw new ReplicationAgentException(StringResources.INITSYNC_NOSUBS);
        }

        ///
        ///  DoConcurrentPreArticleFilesGenerationProcessing()
        ///
        private void DoConcurrentPreArticleFilesGenerationProcessing()
        {
            // Unlike the normal path, no transaction manager is kept in a field; locking,
            // activation and sequence capture all run within this one retryable publisher
            // transaction.
            RetryableSqlServerTransactionManager tm
                = new RetryableSqlServerTransactionManager(
                           new RetryableSqlServerTransactionManager.TransactionDelegate(ConcurrentPreArticleFilesGenerationTransaction),
                           m_PublisherConnection,
                           m_SnapshotGenerationAgent);
            tm.ExecuteTransaction();
        }

        ///
        ///  ConcurrentPreArticleFilesGenerationTransaction()
        ///
        private void ConcurrentPreArticleFilesGenerationTransaction(SqlConnection connection)
        {
            // Takes an exclusive table lock on syssubscriptions that lasts to the end of the
            // transaction, before any article table is touched. The query runs on
            // PublisherConnection, not on the connection passed in.
            ExecuteAdHocQueryDiscardResults("select * from syssubscriptions with (TABLOCKX HOLDLOCK)", PublisherConnection);
            Article article;
            // Tables are taken in the order the locking enumerator yields them; the same
            // enumerator drives the re-lock after generation.
            foreach (BaseArticleWrapper baseArticle in TableLockingEnumeratorFactory)
            {
                article = (Article)baseArticle;
                // Each table is held through sp_MSreplupdateschema with its square-bracket quoted,
                // owner-qualified name rather than through a SELECT.
                HoldLockViaReplUpdateSchema(Utilities.GetSquareBracketQuotedQualifiedName(article.SourceObjectName, article.SourceObjectOwner), connection);
            }
            // Activation and sequence capture come last, after every table hold has been taken
            // within this transaction.
            ActivateCSSPublicationAndSetTranSequenceNums(PublicationActivationState.StartSnapshotTransaction, connection);
        }


        ///
        ///  HoldLockViaReplUpdateSchema()
        ///
        private void HoldLockViaReplUpdateSchema(string tableArticle, SqlConnection connection)
        {
            ReplUpdateSchemaCommandQueryManager qm = new ReplUpdateSchemaCommandQueryManager(tableArticle, connection);
            ExecuteDiscardResults(qm.CommandSetupDelegate);
        }

        ///
        ///  ActivateCSSPublicationAndSetTranSequenceNums()
        ///
        ///<remarks>
        /// Caller should wrap this whole thing in an explicit transaction.
        ///</remarks>
        private void ActivateCSSPublicationAndSetTranSequenceNums(PublicationActivationState publicationActivationState, SqlConnection connection)
        {
            // The auto-sub activation call runs first; a non-null number from it marks a
            // customized snapshot.
            SetPublisherTranSequenceNumViaAutoSub(publicationActivationState, connection);
            // A null number means a default snapshot. The publisher number then comes from the
            // increment-LSN call, and a separate distributor number is fetched afterwards.
            if (m_PublisherTranSequenceNum.IsNull)
            {// A default snapshot
                SetPublisherTranSequenceNumViaReplIncLSN(connection);
                SetDistributorTranSequenceNum(connection);
            }
            else
            {// A customized snapshot
                // A customized snapshot uses one value for both numbers, so no distributor query
                // is made.
                m_DistributorTranSequenceNum = m_PublisherTranSequenceNum;
            }
            // Logged on both branches once both sequence numbers have been set.
            LogMessage(StringResources.INITSYNC_ACTIVATEDARTICLESPUB, m_Publication.Name);
        }

        ///
        ///  SetPublisherTranSequenceNumViaAutoSub()
        ///
        private void SetPublisherTranSequenceNumViaAutoSub(PublicationActivationState publicationActivationState, SqlConnection connection)
        {
            // Activates the publication in the given state on the caller's connection and returns
            // a sequence number, which is null for a default snapshot.
            ActivateAutoSubCommandQueryManager qm = new ActivateAutoSubCommandQueryManager(m_Publication.Name, publicationActivationState, connection);
            ExecuteWithResults(qm.CommandSetupDelegate, qm.ProcessResultsDelegate);
            // Overwrites any earlier publisher number; the caller inspects this field right after
            // the call.
            m_PublisherTranSequenceNum = qm.TransactionSequenceNumber;
        }

        ///
        ///  SetPublisherTranSequenceNumViaReplIncLSN()
        ///
        private void SetPublisherTranSequenceNumViaReplIncLSN(SqlConnection connection)
        {
            // Reads a fresh publisher sequence number from the increment-LSN query on the given
            // connection.
            ReplIncrementLSNCommandQueryManager qm = new ReplIncrementLSNCommandQueryManager(connection);
            ExecuteWithResults(qm.CommandSetupDelegate, qm.ProcessResultsDelegate);
            m_PublisherTranSequenceNum = qm.PublisherTranSequenceNum;
        }

        ///
        ///  SetDistributorTranSequenceNum()
        ///
        private void SetDistributorTranSequenceNum(SqlConnection connection)
        {
            // The distributor number is requested for this publisher ID and publisher database;
            // the Sphinx-plus flag is passed through to the query manager.
            GetNewXactSeqnoCommandQueryManager qm 
                = new GetNewXactSeqnoCommandQueryManager(m_SnapshotGenerationAgent.m_PublisherID, 
                                                           (string)m_SnapshotGenerationAgent.m_PublisherDatabase,
                                                           PublisherVersionIsSphinxPlus,
                                                           connection);
            ExecuteWithResults(qm.CommandSetupDelegate, qm.ProcessResultsDelegate);
            // Overwrites the distributor number, which
            // AddTransCommandsAndSetArticleTranIDTransaction then stamps on every article.
            m_DistributorTranSequenceNum = qm.DistributorTranSequenceNum;
        }

        ///
        ///  DoNormalPreArticleFilesGenerationProcessing()
        ///
        private void DoNormalPreArticleFilesGenerationProcessing()
        {
            // Object replication is enabled only for non-snapshot publications on Yukon-plus
            // publishers. The named cancellation point right after it lets the agent be stopped at
            // that exact step.
            if (PublisherVersionIsYukonPlus && m_TransPublication.Type != PublicationType.Snapshot)
            {
                EnableObjectsReplication();
                m_SnapshotGenerationAgent.CheckNamedCancellationPoint("AfterObjectReplication");
            }
            // Stored in a field because the lock transaction it runs must outlive this method; it
            // stays open while the article files are generated.
            m_PublisherTransactionManager
                = new RetryableSqlServerTransactionManager(
                               new RetryableSqlServerTransactionManager.TransactionDelegate(LockTablesTransaction),
                               m_PublisherConnection,
                               m_SnapshotGenerationAgent);
            // The transaction started here is finished by CommitOutstandingTransaction on the same
            // manager at the end of DoNormalPostArticleFilesGenerationProcessing.
            m_PublisherTransactionManager.ExecuteTransaction(true);
        }

        ///
        ///  EnableObjectsReplication()
        ///
        private void EnableObjectsReplication()
        {
            // The command's results are discarded; only its side effect matters.
            ExecuteDiscardResults(new AgentCore.CommandSetupDelegate(SetupEnableObjectsReplicationCommand));
        }

        ///
        ///  SetupEnableObjectsReplicationCommand()
        ///
        private void SetupEnableObjectsReplicationCommand(out SqlCommand command)
        {
            // Enables object replication for this publication by name on the publisher connection.
            command = new SqlCommand("sp_MSenableobjectsreplication", m_PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            param.Value = m_TransPublication.Name;
        }

        ///
        ///  LockTablesTransaction()
        ///
        private void LockTablesTransaction(SqlConnection connection)
        {
            // Used by both paths: the normal path runs it before generation, and the concurrent
            // path runs it again after generation.
            LogMessage(StringResources.INITSYNC_LOCKINGTABLES);

            Article article;
            // Each table is locked with a no-row SELECT holding a table lock, in the order the
            // locking enumerator yields them.
            foreach (BaseArticleWrapper baseArticle in TableLockingEnumeratorFactory)
            {
                article = (Article)baseArticle;
                HoldLockViaSelect(article.SourceObjectName, article.SourceObjectOwner, connection);
            }
        }

        /// <summary>
        /// Writes one .pre script per article object and hands each file to the snapshot file
        /// processor.
        /// </summary>
        protected override void GenerateSystemPreSnapshotScript()
        {
            LogMessage(StringResources.INITSYNC_SYSPRESCRIPT);

            // Certain objects may depend on each other. One example is
            // constraints that are referencing other articles. In
            // order to support such situations, we need to know the
            // identity of the objects being pointed by this constraint.
            // In order to solve this problem, we iterate objects in the opposite
            // order i.e. tables will be created last and constraints explicitly first.
            foreach (ISQLServerBaseArticle baseArticle in new ReversedArrayListEnumFactory(m_FullSortedPublishedObjectList))
            {
                // Entries that are not article objects get no .pre script.
                if (!baseArticle.IsArticleObject)
                    continue;   
                // The article's .pre file path is built by the base class from the article and the
                // ".pre" extension.
                String preSnapshotScriptFile = ConstructArticleFilePath(baseArticle, ".pre");

                // A reused file is still processed like a freshly written one, and then the loop
                // moves on.
                if (TryReusingGeneratedFile(preSnapshotScriptFile))
                {// if an already generated logically equivalent OSQL file can be reused, use it
                    ProcessGeneratedFile(new SnapshotFileProcessor.WorkItem(preSnapshotScriptFile));
                    continue;
                }
                // Writes the header into a new Unicode file; every command below is appended to
                // that file.
                CreateEmptyUniCodeFileWithHeader(preSnapshotScriptFile);

                // The same object is cast twice: the wrapper gives the quoted custom procedure
                // names and the formatted pre-creation command, and the Article gives the schema
                // options and pre-creation method.
                TransArticleWrapper transArticleWrapper = (TransArticleWrapper)baseArticle;
                Article article = (Article)transArticleWrapper;

                //////////////////////////////////////////////////////////////////////////
                //
                //  IMPORTANT:
                //  carefully ensure that the ORDER of commands in the
                //  scripts being generated is exactly as follows:
                //  (1) SET QUOTED_IDENTIFIER ON
                //  (2) DROP RI constraints on other articles
                //  (3) DROP article-specific custom procedures ( requires :1:2:)
                //
                //////////////////////////////////////////////////////////////////////////

                // (1) SET QUOTED_IDENTIFIER ON
                if (ScriptSqlServerSpecificSyntax)
                {
                    PutCommandIntoScriptFile("SET QUOTED_IDENTIFIER ON", preSnapshotScriptFile);
                    PutCommandIntoScriptFile("\r\ngo\r\n", preSnapshotScriptFile);
                }

                // (2) DROP RI constraints on other articles
                if (ScriptSqlServerSpecificSyntax)
                {
                    // Writes the wrapper's commands that drop check constraints referencing this
                    // article, in the order the wrapper lists them.
                    foreach (string dropReferencingCheckConstraints
                             in ((BaseArticleWrapper)baseArticle).DropReferencingCheckConstraintCommands)
                    {
                        PutCommandIntoScriptFile(dropReferencingCheckConstraints, preSnapshotScriptFile);
                    }
                }
                // (3) DROP article-specific custom procedures
                if (ScriptSqlServerSpecificSyntax
                      && ((article.SchemaOption & CreationScriptOptions.CustomProcedures) 
                            == CreationScriptOptions.CustomProcedures)
                      && ((article.SchemaOption & CreationScriptOptions.AttemptToDropNonArticleDependencies)
                            == CreationScriptOptions.AttemptToDropNonArticleDependencies))
                {
                    if (!Utilities.IsEmptyString(transArticleWrapper.QuotedInsertProcedureName))
                    {
                        PutCommandIntoScriptFile(
                            String.Format(CultureInfo.InvariantCulture,
                                              cDropCustomProcCommand,
                                              Utilities.MakeSqlNStringLiteral(transArticleWrapper.QuotedInsertProcedureName),
                                              transArticleWrapper.QuotedInsertProcedureName),
                            preSnapshotScriptFile);
                    }

                    if (!Utilities.IsEmptyString(transArticleWrapper.QuotedUpdateProcedureName) )
                    {
                        PutCommandIntoScriptFile(
                            String.Format(CultureInfo.InvariantCulture,
                                              cDropCustomProcCommand,
                                              Utilities.MakeSqlNStringLiteral(transArticleWrapper.QuotedUpdateProcedureName),
                                              transArticleWrapper.QuotedUpdateProcedureName),
                            preSnapshotScriptFile);
                    }

                    if (!Utilities.IsEmptyString(transArticleWrapper.QuotedDeleteProcedureName))
                    {
                        PutCommandIntoScriptFile(
                            String.Format(CultureInfo.InvariantCulture,
                                              cDropCustomProcCommand,
                                              Utilities.MakeSqlNStringLiteral(transArticleWrapper.QuotedDeleteProcedureName),
                                              transArticleWrapper.QuotedDeleteProcedureName),
                            preSnapshotScriptFile);
                    }
                }

                if (ScriptSqlServerSpecificSyntax)
                {
                    // With Truncate, the call to drop foreign keys referencing the destination
                    // table is written without a guard. An empty destination owner is written as
                    // the literal NULL, so an article with no owner produces
                    // "@destination_owner_name = NULL".
                    if (article.PreCreationMethod == PreCreationOption.Truncate)
                    {
                        PutCommandIntoScriptFile(
                            String.Format(CultureInfo.InvariantCulture, 
                                              "exec dbo.sp_MSdropfkreferencingarticle @destination_object_name = {0}, @destination_owner_name = {1}",
                                              Utilities.MakeSqlNStringLiteral(article.DestinationObjectName),
                                              Utilities.IsEmptyString(article.DestinationObjectOwner) ? "NULL" : Utilities.MakeSqlNStringLiteral(article.DestinationObjectOwner)),
                            preSnapshotScriptFile);
                        PutCommandIntoScriptFile("\r\ngo\r\n", preSnapshotScriptFile);
                    }
                    else if (article.PreCreationMethod == PreCreationOption.Delete
                             || (article.PreCreationMethod == PreCreationOption.Drop
                                 && ((article.Type & ArticleOptions.LogBased) == ArticleOptions.LogBased)))
                    {
                        // Delete, or Drop on a log-based article, writes the same foreign-key call
                        // to the sys-schema procedure, wrapped in an object_id check on
                        // sys.sp_MSrestoresavedforeignkeys. Other pre-creation methods write
                        // neither call.
                        PutCommandIntoScriptFile(
                            String.Format(CultureInfo.InvariantCulture, 
                                "if object_id('sys.sp_MSrestoresavedforeignkeys') < 0 exec sys.sp_MSdropfkreferencingarticle @destination_object_name = {0}, @destination_owner_name = {1}",
                                Utilities.MakeSqlNStringLiteral(article.DestinationObjectName),
                                Utilities.IsEmptyString(article.DestinationObjectOwner) ? "NULL" : Utilities.MakeSqlNStringLiteral(article.DestinationObjectOwner)),
                            preSnapshotScriptFile);
                        PutCommandIntoScriptFile("\r\ngo\r\n", preSnapshotScriptFile);
                    }
                }

                // Unconditionally add the PreCreationCommand
                if (!Utilities.IsEmptyString(transArticleWrapper.FormattedPreCreationCommand))
                    PutCommandIntoScriptFile(transArticleWrapper.FormattedPreCreationCommand, preSnapshotScriptFile);

                // Each file is processed as soon as it is complete, inside the loop, not after all
                // files have been written.
                ProcessGeneratedFile(new SnapshotFileProcessor.WorkItem(preSnapshotScriptFile));
            }// PreSnapshotScript generation
        }

        ///
        ///  CheckIfSystemPreSnapshotScriptNeeded()
        ///
        protected override bool CheckIfSystemPreSnapshotScriptNeeded()
        {
            //
            // If DTS transformations are enabled then most 
            // customizations would not work
            //
            if ((m_Publication.Attributes & PublicationAttributes.AllowDtsTransformation)
                == PublicationAttributes.AllowDtsTransformation)
                return false;

            Article article;
            // Returns true at the first article that needs a script and false only when none does.
            foreach (BaseArticleWrapper baseArticle in m_ArticleList)
            {
                article = (Article)baseArticle;
                // Matches the exact article type value, so a type whose value differs from every
                // case listed falls through without effect.
                switch (article.Type)
                {   // for log based articles go on with the rest of the cases.
                    // Schema-only views, functions and indexed views always need the script.
                    case ArticleOptions.ViewSchemaOnly:
                    case ArticleOptions.FunctionSchemaOnly:
                    case ArticleOptions.IndexedViewSchemaOnly:
                        return true;
                    case ArticleOptions.LogBased:
                    case ArticleOptions.LogBasedManualFilterProc:
                    case ArticleOptions.LogBasedManualSyncView:
                    case ArticleOptions.LogBasedManualBoth:
                    case ArticleOptions.IndexedViewLogBased:
                    case ArticleOptions.IndexedViewLogBasedManualFilterProc:
                    case ArticleOptions.IndexedViewLogBasedManualSyncView:
                    case ArticleOptions.IndexedViewLogBasedManualBoth:
                        // Log-based articles need it for Truncate or Drop, and for Delete only
                        // when the snapshot method is None, ConcurrentChar or ConcurrentNative.
                        // For example, a Delete article under a native, non-concurrent method does
                        // not trigger it.
                        if (article.PreCreationMethod == PreCreationOption.Truncate
                            || article.PreCreationMethod == PreCreationOption.Drop            
                            || (article.PreCreationMethod == PreCreationOption.Delete 
                                && (m_Publication.SnapshotMethod == InitialSyncType.None 
                                    || m_Publication.SnapshotMethod == InitialSyncType.ConcurrentChar 
                                    || m_Publication.SnapshotMethod == InitialSyncType.ConcurrentNative)))
                        {
                            return true;    
                        }
                        break;
                }
            }
            return false;
        }

        ///
        ///  DoPostArticleFilesGenerationProcessing()
        ///
        ///<remarks><para>
        /// This method performs tasks that must be done post data file
        /// generation. In this method, we finally create the script for
        /// bcping in the required files. For concurrent logreaders we
        /// do some more work in this method. We do:
        /// >>>ADD SNAPSHOT COMMANDS
        /// >>>COMMIT TRANSACTION
        /// while adding snapshot commands we also compute Distributor StartLSN for TransArticles.
        /// TableLockEnum::EndSnapshotTransaction
        ///</para></remarks>
        protected override void DoPostArticleFilesGenerationProcessing()
        {
            // Mirrors the branch in DoPreArticleFilesGenerationProcessing, so each path's post
            // step matches its pre step.
            if (IsConcurrentSnapshotEnabled)
                DoConcurrentPostArticleFilesGenerationProcessing();
            else
                DoNormalPostArticleFilesGenerationProcessing();
        }


        ///
        ///  DoConcurrentPostArticleFilesGenerationProcessing()
        ///
        ///<remarks><para>
        /// As of this method, all tables have been transferred. We commit the transaction to
        /// unlock tables at the publisher that were locked earlier in the concurrent case.
        ///</para></remarks>
        private void DoConcurrentPostArticleFilesGenerationProcessing()
        {
            // The distributor transaction runs first and records commands and sequence numbers
            // using the values captured in the concurrent pre-generation transaction.
            RetryableSqlServerTransactionManager tm
                = new RetryableSqlServerTransactionManager(
                           new RetryableSqlServerTransactionManager.TransactionDelegate(AddTransCommandsAndSetArticleTranIDTransaction),
                           m_SnapshotGenerationAgent.m_DistributorConnection,
                           m_SnapshotGenerationAgent);
            tm.ExecuteTransaction();

            // When the locking enumerator is the adaptive kind, its deadlock-simulation sequence
            // is reset so the second locking pass starts that sequence from the beginning.
            AdaptiveTableLockingEnumeratorFactory advanceFactory
                = TableLockingEnumeratorFactory as AdaptiveTableLockingEnumeratorFactory;
            if (advanceFactory != null)
                advanceFactory.ResetDeadlockSimulationSequence();
            
            // A second publisher transaction re-locks syssubscriptions and the tables, then ends
            // the snapshot transaction.
            tm = new RetryableSqlServerTransactionManager(
                     new RetryableSqlServerTransactionManager.TransactionDelegate(LockTablesAndActivateCSSPublicationTransaction),
                     m_PublisherConnection,
                     m_SnapshotGenerationAgent);
            tm.ExecuteTransaction();
        }

        ///
        ///  AddTransCommandsAndSetArticleTranIDTransaction()
        ///
        private void  AddTransCommandsAndSetArticleTranIDTransaction(SqlConnection connection)
        {
            // Snapshot commands are added on the caller's connection, which is the distributor
            // connection on both paths.
            TransSnapshotCommandManager manager = new TransSnapshotCommandManager(this, connection);
            manager.AddSnapshotCommands();
            // Subscription rows are locked through sp_MSlock_auto_sub only on Sphinx-plus
            // publishers, after the commands have been added.
            if (PublisherVersionIsSphinxPlus)
                LockSubscriptionRows(connection);
            // Every article, in sorted order, gets the current distributor and publisher sequence
            // numbers. Both must be set before this runs: on the concurrent path during
            // pre-processing, and on the normal path just before within the same transaction. On
            // the normal path for publishers that are not Sphinx-plus, the publisher number is
            // never assigned in this class before it is passed here.
            foreach (TransArticleWrapper transArticleWrapper in new SortedArticlesEnumeratorFactory(m_FullSortedPublishedObjectList))
                SetSnapshotTransactionID(transArticleWrapper.ArticleID, connection);
        }

        ///
        ///  LockSubscriptionRows()
        ///
        private void LockSubscriptionRows(SqlConnection connection)
        {
            LockAutoSubCommandQueryManager qm 
                = new LockAutoSubCommandQueryManager(m_SnapshotGenerationAgent.m_PublisherID,
                                                       m_TransPublication,
                                                       connection);
            // Results are discarded; only the locking side effect matters.
            ExecuteDiscardResults(qm.CommandSetupDelegate);
        }

        ///
        ///  SetSnapshotTransactionID()
        ///
        private void SetSnapshotTransactionID(int articleID, SqlConnection connection)
        {
            // Reads the numbers through the public properties, so the values written are whatever
            // the fields hold at call time.
            SetSnapshotXactSeqnoCommandQueryManager qm
                = new SetSnapshotXactSeqnoCommandQueryManager(m_SnapshotGenerationAgent.m_PublisherID,
                                                                m_TransPublication,
                                                                articleID,
                                                                DistributorTranSequenceNum,
                                                                PublisherTranSequenceNum,
                                                                connection);
            ExecuteDiscardResults(qm.CommandSetupDelegate);
        }

        ///
        ///  LockTablesAndActivateCSSPublicationTransaction()
        ///
        private void LockTablesAndActivateCSSPublicationTransaction(SqlConnection connection)
        {
            // Same exclusive lock on syssubscriptions as in pre-processing, again issued on
            // PublisherConnection before the tables are locked.
            ExecuteAdHocQueryDiscardResults("select * from syssubscriptions with (TABLOCKX HOLDLOCK)", PublisherConnection);
            this.LockTablesTransaction(connection);
            // Ends the snapshot transaction. The results are discarded here, so the sequence
            // numbers captured earlier are kept.
            ActivateAutoSubCommandQueryManager qm 
                = new ActivateAutoSubCommandQueryManager(m_Publication.Name, PublicationActivationState.EndSnapshotTransaction, connection);
            ExecuteDiscardResults(qm.CommandSetupDelegate);
        }

        ///
        ///  HoldLockViaSelect()
        ///
        ///<remarks><para>
        /// The important part to remember here is that transaction should not be
        /// committed. Hence, we don't use 
        /// <seealso cref="AgentCore.ExecuteDiscardResults(AgentCore.CommandSetupDelegate)"/>
        /// rather
        /// we go to <seealso cref="SqlServerSnapshotProvider.ExecuteAdHocQueryDiscardResults(string, SqlConnection)"/>
        /// so that the explicit local transaction is not initialized and neither is it committed.
        ///</para></remarks>
        private void HoldLockViaSelect(string objectName, string objectOwner, SqlConnection connection)
        {
            // ObjectName and ObjectOwner have already been sanitized. So, it should
            // be fine to feed this into CommandManager for the time being. Since there
            // is no easy way to make a param call with all three variables object name,
            // owner and where clause. I will simply construct a sql query out of vars and
            // run the select.
            string sqlQuery = string.Format(CultureInfo.InvariantCulture, 
                                                "SELECT * FROM {0} WITH (TABLOCK HOLDLOCK) WHERE 1 = 2",
                                                Utilities.GetSquareBracketQuotedQualifiedName(objectName, objectOwner));
            ExecuteAdHocQueryDiscardResults(sqlQuery, connection);
        }

        ///
        ///  DoNormalPostArticleFilesGenerationProcessing()
        ///
        private void DoNormalPostArticleFilesGenerationProcessing()
        {
            // On Sphinx-plus publishers the LSN is read and articles are activated on the
            // still-open lock transaction's connection, before the distributor work.
            if (PublisherVersionIsSphinxPlus)
            {
                SetPublisherTranSequenceNumViaReplIncLSN(m_PublisherTransactionManager.Connection);
                ActivateArticlesAtPublisher(m_PublisherTransactionManager.Connection);
            }
            // The distributor transaction sets the distributor number, adds commands, stamps each
            // article and activates subscriptions in one unit.
            RetryableSqlServerTransactionManager tm
                = new RetryableSqlServerTransactionManager(
                           new RetryableSqlServerTransactionManager.TransactionDelegate(SetDistTranSeqNumAddCommandsActivateSubsTransaction),
                           m_SnapshotGenerationAgent.m_DistributorConnection,
                           m_SnapshotGenerationAgent);
            tm.ExecuteTransaction();
            // The publisher lock transaction is committed last, so tables stay locked until the
            // distributor work has completed. If that work throws, this commit is never reached.
            m_PublisherTransactionManager.CommitOutstandingTransaction();
        }

        ///
        ///  ActivateArticlesAtPublisher()
        ///
        private void ActivateArticlesAtPublisher(SqlConnection connection)
        {
            // Takes the exclusive lock on syssubscriptions before activation, issued on
            // PublisherConnection.
            ExecuteAdHocQueryDiscardResults("select * from syssubscriptions with (TABLOCKX HOLDLOCK)", PublisherConnection);
            // Yukon-plus publishers activate the whole publication in one call with object
            // activation skipped. Older publishers activate one article at a time.
            if (PublisherVersionIsYukonPlus)
            {
                ActivateAutoSubCommandQueryManager qm 
                    = new ActivateAutoSubCommandQueryManager(m_Publication.Name,
                                                               PublicationActivationState.EndSnapshotTransaction,
                                                               true, // skipObjectActivation
                                                               false, // enableSchemaStabilityOnly
                                                               false, // disableStatus
                                                               connection);
                ExecuteDiscardResults(qm.CommandSetupDelegate);
            }
            else
            {
                // Shiloh-plus publishers enable only the schema-stability-only parameter; older
                // publishers enable only the disable-status parameter.
                if (PublisherVersionIsShilohPlus)
                    ActivateArticlesAtPublisherOneAtATime(false, true, false, connection);
                else
                    ActivateArticlesAtPublisherOneAtATime(false, false, true, connection);
            }
        }

        ///
        /// ActivateArticlesAtPublisherOneAtATime()
        ///
        private void ActivateArticlesAtPublisherOneAtATime(bool enableSkipObjectActivationParameter,
                                                          bool enableSchemaStabilityOnlyParameter, 
                                                          bool disableStatusParameter,
                                                          SqlConnection connection)
        {
            ActivateAutoSubCommandQueryManager qm;
            // Issues one activation call per article, in sorted order, each naming both the
            // publication and the article.
            foreach (TransArticleWrapper transArticleWrapper in new SortedArticlesEnumeratorFactory(m_FullSortedPublishedObjectList))
            {
                qm = new ActivateAutoSubCommandQueryManager(m_Publication.Name,
                                                              transArticleWrapper.Name,
                                                              PublicationActivationState.EndSnapshotTransaction,
                                                              enableSkipObjectActivationParameter,
                                                              enableSchemaStabilityOnlyParameter,
                                                              disableStatusParameter,
                                                              connection);
                ExecuteDiscardResults(qm.CommandSetupDelegate);
            }
        }

        ///
        ///  SetDistTranSeqNumAddCommandsActivateSubsTransaction()
        ///
        private void SetDistTranSeqNumAddCommandsActivateSubsTransaction(SqlConnection connection)
        {
            // The distributor number must be fetched first, because the next step stamps it on
            // every article; subscriptions are activated only after all articles are stamped.
            SetDistributorTranSequenceNum(connection);
            AddTransCommandsAndSetArticleTranIDTransaction(connection);
            ActivateDistSubscriptions(connection);
        }

        ///
        ///  ActivateDistSubscriptions()
        ///
        private void ActivateDistSubscriptions(SqlConnection connection)
        {
            // Activates distributor subscriptions one article at a time, in sorted order,
            // identified by publisher ID, publisher database and article ID.
            ActivateDistSubscriptionsCommandQueryManager qm;
            foreach (TransArticleWrapper transArticleWrapper 
                      in new SortedArticlesEnumeratorFactory(m_FullSortedPublishedObjectList))
            {
                qm = new ActivateDistSubscriptionsCommandQueryManager(m_SnapshotGenerationAgent.m_PublisherID,
                                                                        m_SnapshotGenerationAgent.PublisherDatabase,
                                                                        transArticleWrapper.ArticleID,
                                                                        connection);
                ExecuteDiscardResults(qm.CommandSetupDelegate);
            }
        }

        ///
        /// DoCleanUp()
        ///
        protected override void DoCleanUp()
        {
        }
    }
}
