/*
 * Wraps several replication stored procedure calls on a caller-supplied SqlConnection in small
 * query-manager classes. Their CommandSetup methods build the SqlCommand, and the classes derived
 * from SqlQueryManager read one binary sequence value in ProcessResults and expose it through a
 * read-only property. That property holds its default until ProcessResults runs, and
 * ProcessResults throws ArgumentNullException when the server returns NULL. SnapshotHistoryMessage
 * writes Snapshot Agent history through sp_MSadd_snapshot_history and error details through
 * sp_MSadd_repl_error. It shares the start time string and percent-completed value held on the
 * owning SnapshotGenerationAgent. PTC holds constant label strings, some of them composite format
 * strings.
 */
using System;
using System.Resources;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Diagnostics;
using System.Threading;
using System.IO;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>Execution wrapper</summary>
    /// <remarks/>
    internal class ActivateDistSubscriptionsCommandQueryManager : SqlDirectQueryManager
    {
        int m_PublisherID;
        string m_PublisherDatabase;
        int m_ArticleID;

        /// <summary>Don't allow public access to this ctor, so you can't get to it accidentally</summary>
        /// <remarks/>
        ActivateDistSubscriptionsCommandQueryManager() : base() { }

        /// <summary>Public Constructor</summary>
        /// <remarks/>
        public ActivateDistSubscriptionsCommandQueryManager(int publisherID, string publisherDatabase, int articleID, SqlConnection connection)
            : base(connection)
        {
            m_PublisherID = publisherID;
            m_PublisherDatabase = publisherDatabase;
            m_ArticleID = articleID;
        }

        /// <summary>Setup the SqlCommand appropriately</summary>
        /// <remarks/>
        public override void CommandSetup(out SqlCommand command)
        {
            // A new command is created on m_Connection on every call and handed back through the
            // out parameter; parameters are added by name, so no positional order is relied on.
            command = new SqlCommand(@"sp_MSdist_activate_auto_sub", m_Connection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter param;
            param = command.Parameters.Add("@publisher_id", SqlDbType.Int);
            param.Value = m_PublisherID;

            // With an explicit size of 128 on an nvarchar parameter, SqlClient sends at most 128
            // characters of the database name.
            param = command.Parameters.Add("@publisher_db", SqlDbType.NVarChar, 128);
            param.Value = m_PublisherDatabase;

            param = command.Parameters.Add("@article_id", SqlDbType.Int);
            param.Value = m_ArticleID;
    }
}

    /// <summary>Execution wrapper</summary>
    /// <remarks/>
    internal class ActivateAutoSubCommandQueryManager : SqlQueryManager
    {
        string m_Publisher;
        string m_Publication;
        string m_Article;
        PublicationActivationState m_PublicationActivationState;
        bool m_bEnableSkipObjectActivationParameter;
        bool m_bEnableSchemaStabilityOnlyParameter;
        bool m_bDisableStatusParameter;
        /// <summary>
        /// Filled only by ProcessResults, from column index 2 of the reader's current row.
        /// </summary>
        SqlBinary m_sqlbinDBTranSeqNum;

        /// <summary>Don't allow public access to this ctor, so you can't get to it accidentally</summary>
        /// <remarks/>
        ActivateAutoSubCommandQueryManager() : base() { }

        /// <summary>Public Constructor</summary>
        /// <remarks/>
        public ActivateAutoSubCommandQueryManager(string publication, PublicationActivationState publicationActivationState, SqlConnection connection)
            : base(connection)
        {
            // While publication can be null we don't allow that in these Ctor
            if (Utilities.IsEmptyString(publication))
            {
                throw new ArgumentNullException("publication");
            }

            // Publisher stays null so @publisher is omitted, and "%" is bound as @article because
            // this constructor takes no article name; all three optional-parameter flags start
            // false.
            m_Publisher = null;
            m_Publication = publication;
            m_Article = "%";
            m_PublicationActivationState = publicationActivationState;
            m_bEnableSkipObjectActivationParameter = false;
            m_bEnableSchemaStabilityOnlyParameter = false;
            m_bDisableStatusParameter = false;
        }

        /// <summary>Public Constructor</summary>
        /// <remarks/>
        public ActivateAutoSubCommandQueryManager(string publication, PublicationActivationState publicationActivationState, bool enableSkipObjectActivationParameter, bool enableSchemaStabilityOnlyParameter, bool disableStatusParameter, SqlConnection connection)
            : base(connection)
        {
            // While publication can be null we don't allow that in these Ctor
            if (Utilities.IsEmptyString(publication))
            {
                throw new ArgumentNullException("publication");
            }

            // Same defaults as the short constructor, except that the three optional-parameter
            // flags come from the caller.
            m_Publisher = null;
            m_Publication = publication;
            m_Article = "%";
            m_PublicationActivationState = publicationActivationState;
            m_bEnableSkipObjectActivationParameter = enableSkipObjectActivationParameter;
            m_bEnableSchemaStabilityOnlyParameter = enableSchemaStabilityOnlyParameter;
            m_bDisableStatusParameter = disableStatusParameter;
        }

        /// <summary>Public Constructor</summary>
        /// <remarks/>
        public ActivateAutoSubCommandQueryManager(string publication, string article, PublicationActivationState publicationActivationState, bool enableSkipObjectActivationParameter, bool enableSchemaStabilityOnlyParameter, bool disableStatusParameter, SqlConnection connection)
            : base(connection)
        {
            // While publication can be null we don't allow that in these Ctor
            if (Utilities.IsEmptyString(publication))
            {
                throw new ArgumentNullException("publication");
            }

            m_Publisher = null;
            m_Publication = publication;
            // The article name is stored as given; unlike publication it is not checked for empty.
            m_Article = article;
            m_PublicationActivationState = publicationActivationState;
            m_bEnableSkipObjectActivationParameter = enableSkipObjectActivationParameter;
            m_bEnableSchemaStabilityOnlyParameter = enableSchemaStabilityOnlyParameter;
            m_bDisableStatusParameter = disableStatusParameter;
        }

        /// <summary>Public Constructor</summary>
        /// <remarks/>
        public ActivateAutoSubCommandQueryManager(string publication, PublicationActivationState publicationActivationState, bool enableSkipObjectActivationParameter, bool enableSchemaStabilityOnlyParameter, bool disableStatusParameter, SqlConnection connection, string publisher)
            : base(connection)
        {
            // While publication can be null we don't allow that in these Ctor
            if (Utilities.IsEmptyString(publication))
            {
                throw new ArgumentNullException("publication");
            }

            // A non-null publisher here makes CommandSetup add @publisher; passing null yields the
            // same command as the six-argument constructor without a publisher.
            m_Publisher = publisher;
            m_Publication = publication;
            m_Article = "%";
            m_PublicationActivationState = publicationActivationState;
            m_bEnableSkipObjectActivationParameter = enableSkipObjectActivationParameter;
            m_bEnableSchemaStabilityOnlyParameter = enableSchemaStabilityOnlyParameter;
            m_bDisableStatusParameter = disableStatusParameter;
        }

        /// <summary>Setup the SqlCommand appropriately</summary>
        /// <remarks/>
        public override void CommandSetup(out SqlCommand command)
        {
            // @publication and @article are always bound; the rest depend on the flags and
            // m_Publisher. For example, disableStatusParameter true with both enable flags false
            // and no publisher sends only those two parameters.
            command = new SqlCommand(@"sp_MSactivate_auto_sub", m_Connection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter param;
            param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            param.Value = m_Publication;

            param = command.Parameters.Add("@article", SqlDbType.NVarChar, 128);
            param.Value = m_Article;

            if (!m_bDisableStatusParameter)
            {
                param = command.Parameters.Add("@status", SqlDbType.NVarChar, 128);
                // The enum member's name, not its numeric value, is sent; lower-casing with the
                // invariant culture gives the same text whatever the thread culture is.
                param.Value = m_PublicationActivationState.ToString().ToLower(CultureInfo.InvariantCulture);
            }

            if (m_bEnableSkipObjectActivationParameter)
            {
                // The skip and schema-stability parameters are only ever sent as 1; a false flag
                // omits them rather than sending 0.
                param = command.Parameters.Add("@skipobjectactivation", SqlDbType.Int);
                param.Value = 1;
            }

            if (m_bEnableSchemaStabilityOnlyParameter)
            {
                param = command.Parameters.Add("@schemastabilityonly", SqlDbType.Int);
                param.Value = 1;
            }

            if (m_Publisher != null)
            {
                param = command.Parameters.Add("@publisher", SqlDbType.NVarChar, 128);
                param.Value = m_Publisher;
            }
        }

        /// <summary>Process the output</summary>
        /// <remarks/>
        public override void ProcessResults(SqlDataReader dataReader)
        {
            // The field is assigned before the check, so if the third column is NULL the exception
            // is thrown and TransactionSequenceNumber then reports a null SqlBinary.
            m_sqlbinDBTranSeqNum = dataReader.GetSqlBinary(2);
            if (m_sqlbinDBTranSeqNum.IsNull)
            {
                throw new ArgumentNullException("m_sqlbinDBTranSeqNum");
            }
        }

        /// <summary>Output property</summary>
        /// <remarks/>
        public SqlBinary TransactionSequenceNumber
        {
            get
            {
                // Returns the value from the most recent ProcessResults call; before any call it
                // is the default SqlBinary.
                return m_sqlbinDBTranSeqNum;
            }
        }
    }

    /// <summary>Execution wrapper</summary>
    /// <remarks/>
    internal class ReplIncrementLSNCommandQueryManager : SqlQueryManager
    {
        /// <summary>
        /// m_Publisher chooses between the two batch texts in CommandSetup; null selects the form
        /// without a publisher argument.
        /// </summary>
        string m_Publisher;
        SqlBinary m_PublisherTranSequenceNum;

        /// <summary>Don't allow public access to this ctor, so you can't get to it accidentally</summary>
        /// <remarks/>
        ReplIncrementLSNCommandQueryManager() : base() { }

        /// <summary>Public Constructor</summary>
        /// <remarks/>
        public ReplIncrementLSNCommandQueryManager(SqlConnection connection)
            : base(connection)
        {
            m_Publisher = null;
        }

        /// <summary>Public Constructor</summary>
        /// <remarks/>
        public ReplIncrementLSNCommandQueryManager(SqlConnection connection, string publisher)
            : base(connection)
        {
            m_Publisher = publisher;
        }

        /// <summary>Output property</summary>
        /// <remarks/>
        public SqlBinary PublisherTranSequenceNum
        {
            get
            {
                return (m_PublisherTranSequenceNum);
            }
        }

        /// <summary>Setup the SqlCommand appropriately</summary>
        /// <remarks/>
        public override void CommandSetup(out SqlCommand command)
        {
            if (m_Publisher != null)
            {
                // The publisher name is written into the batch text through
                // Utilities.MakeSqlNStringLiteral and passed positionally after @lsn OUTPUT; the
                // invariant culture keeps the formatting independent of thread culture.
                command = new SqlCommand(string.Format(System.Globalization.CultureInfo.InvariantCulture, "declare @lsn binary(10) exec sp_replincrementlsn @lsn OUTPUT, {0} select @lsn", Utilities.MakeSqlNStringLiteral(m_Publisher)), m_Connection);
                command.CommandType = CommandType.Text;
            }
            else
            {
                // Both batches declare @lsn as binary(10), let sp_replincrementlsn fill it as an
                // output argument and then select it. The value therefore comes back as a
                // one-column result row that ProcessResults reads, not as an output parameter of
                // the command.
                command = new SqlCommand("declare @lsn binary(10) exec sp_replincrementlsn @lsn OUTPUT select @lsn", m_Connection);
                command.CommandType = CommandType.Text;
            }
        }
    
        /// <summary>Process the output</summary>
        /// <remarks/>
        public override void ProcessResults(SqlDataReader dataReader)
        {
            // Column 0 is the selected @lsn; a NULL there throws after the field has already been
            // assigned.
            m_PublisherTranSequenceNum = dataReader.GetSqlBinary(0);
            if (m_PublisherTranSequenceNum.IsNull)
            {
                throw new ArgumentNullException("m_PublisherTranSequenceNum");
            }
        }
    }

    /// <summary>Execution wrapper</summary>
    /// <remarks/>
    internal class GetNewXactSeqnoCommandQueryManager : SqlQueryManager
    {
        int m_PublisherID;
        string m_PublisherDatabase;
        bool m_PublisherIsSphinxPlus;
        SqlBinary m_DistributorTranSequenceNum;

        /// <summary>Don't allow public access to this ctor, so you can't get to it accidentally</summary>
        /// <remarks/>
        GetNewXactSeqnoCommandQueryManager() : base() { }

        /// <summary>Public Constructor</summary>
        /// <remarks/>
        public GetNewXactSeqnoCommandQueryManager(int publisherID, string publisherDatabase, bool publisherIsSphinxPlus, SqlConnection connection)
            : base(connection)
        {
            m_PublisherID = publisherID;
            m_PublisherDatabase = publisherDatabase;
            m_PublisherIsSphinxPlus = publisherIsSphinxPlus;
        }

        /// <summary>Output property</summary>
        /// <remarks/>
        public SqlBinary DistributorTranSequenceNum
        {
            get
            {
                return (m_DistributorTranSequenceNum);
            }
        }

        /// <summary>Setup the SqlCommand appropriately</summary>
        /// <remarks/>
        public override void CommandSetup(out SqlCommand command)
        {
            command = new SqlCommand(@"sp_MSget_new_xact_seqno", m_Connection);
            command.CommandType = CommandType.StoredProcedure;

            // setup an SqlParameter for each of the query parameters
            SqlParameter param;
            param = command.Parameters.Add("@publisher_id", SqlDbType.Int);
            param.Value = m_PublisherID;

            param = command.Parameters.Add("@publisher_db", SqlDbType.NVarChar, 128);
            param.Value = m_PublisherDatabase;

            // @len is added before the branch, so it is always sent; only its value depends on
            // m_PublisherIsSphinxPlus.
            param = command.Parameters.Add("@len", SqlDbType.TinyInt);
            if (m_PublisherIsSphinxPlus)
            {
                // publisher is SQL2000, (SQL2000 is SPHINXPLUS) and xact sequence number can be up to 10 bytes + 4 for command Id
                param.Value = 14;
            }
            else
            {
                // publisher is SQL7.0, xact sequence number can be up to 8 bytes + 4 for command Id
                param.Value = 12;
            }
        }
        
        /// <summary>Process the output</summary>
        /// <remarks/>
        public override void ProcessResults(SqlDataReader dataReader)
        {
            // Column 0 of the current row holds the distributor sequence number; NULL throws after
            // the field has been assigned.
            m_DistributorTranSequenceNum = dataReader.GetSqlBinary(0);
            if (m_DistributorTranSequenceNum.IsNull)
            {
                throw new ArgumentNullException("m_DistributorTranSequenceNum");
            }
        }
    }

    /// <summary>
    /// HistoryMessage subclass used with the Snapshot Agent.
    /// </summary>
    internal class SnapshotHistoryMessage : HistoryMessage
    {
        /// <summary>Instance of the SnapshotGenerationAgent that owns this HistoryMessage.  Used to obtain
        /// agent_id and start_time.</summary>
        SnapshotGenerationAgent m_SnapshotGenerationAgent;

        /// <summary>For sp_MSadd_snapshot_history - Delivered commands</summary>
        long m_DeliveredCommands;
        
        /// <summary>For sp_MSadd_snapshot_history - Snapshot duration</summary>
        int m_Duration;

        /// <summary>
        /// With the parameterless constructor private, instances can only be made through the
        /// public constructors, each of which takes an agent.
        /// </summary>
        private SnapshotHistoryMessage()
        {
        }

        /// <summary>
        /// Copies the agent's current m_PercentCompleted under the agent's reader lock, waiting
        /// without a time limit, so the read does not overlap a writer holding the lock. The
        /// finally block releases the lock even if the read throws.
        /// </summary>
        private void InitializePercentCompletion()
        {
            m_SnapshotGenerationAgent.m_PercentCompletedLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                m_PercentCompleted = m_SnapshotGenerationAgent.m_PercentCompleted;
            }
            finally
            {
                m_SnapshotGenerationAgent.m_PercentCompletedLock.ReleaseReaderLock();
            }
        }

        /// <summary>Public constructor</summary>
        public SnapshotHistoryMessage(SnapshotGenerationAgent snapshotGenerationAgent, TaggedStringResource taggedStringResource, params object[] argumentList)
            : base(taggedStringResource, argumentList)
        {
            m_SnapshotGenerationAgent = snapshotGenerationAgent;
            InitializePercentCompletion();
        }

        /// <summary>Public constructor</summary>
        public SnapshotHistoryMessage(SnapshotGenerationAgent snapshotGenerationAgent, MessageStatus status, TaggedStringResource taggedStringResource, params object[] argumentList)
            : base(status, taggedStringResource, argumentList)
        {
            m_SnapshotGenerationAgent = snapshotGenerationAgent;
            InitializePercentCompletion();
        }

        /// <summary>Public constructor</summary>
        public SnapshotHistoryMessage(SnapshotGenerationAgent snapshotGenerationAgent, MessageStatus status, byte percentCompleted, TaggedStringResource taggedStringResource, params object[] argumentList)
            : base(status, percentCompleted, taggedStringResource, argumentList)
        {
            // Percent completed comes from the caller and goes to the base constructor, so
            // InitializePercentCompletion is not called and the agent's value is not copied.
            m_SnapshotGenerationAgent = snapshotGenerationAgent;
        }

        /// <summary>Public constructor</summary>
        public SnapshotHistoryMessage(SnapshotGenerationAgent snapshotGenerationAgent, long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList)
            : base(taggedStringResource, argumentList)
        {
            m_SnapshotGenerationAgent = snapshotGenerationAgent;
            InitializePercentCompletion();
            // Delivered commands and duration are only used by DoLogHistory, which sends them as
            // @delivered_commands and, when duration is positive on a suitable server, as
            // @duration; other constructors leave both at 0.
            m_DeliveredCommands = deliveredCommands;
            m_Duration = duration;
        }

        /// <summary>Public constructor</summary>
        public SnapshotHistoryMessage(SnapshotGenerationAgent snapshotGenerationAgent, MessageStatus status, long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList)
            : base(status, taggedStringResource, argumentList)
        {
            m_SnapshotGenerationAgent = snapshotGenerationAgent;
            InitializePercentCompletion();
            m_DeliveredCommands = deliveredCommands;
            m_Duration = duration;
        }

        /// <summary>Public constructor</summary>
        public SnapshotHistoryMessage(SnapshotGenerationAgent snapshotGenerationAgent, MessageStatus status, byte percentCompleted, long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList)
            : base(status, percentCompleted, taggedStringResource, argumentList)
        {
            m_SnapshotGenerationAgent = snapshotGenerationAgent;
            m_DeliveredCommands = deliveredCommands;
            m_Duration = duration;
        }

        /// <summary>Public constructor</summary>
        public SnapshotHistoryMessage(SnapshotGenerationAgent snapshotGenerationAgent, Exception e)
            : base(e)
        {
            m_SnapshotGenerationAgent = snapshotGenerationAgent;
            InitializePercentCompletion();
        }

        private bool NeedToLogErrorDetails()
        {
            bool shouldLogErrorDetail = false;
            switch (m_Status)
            {
                case MessageStatus.Retry:
                case MessageStatus.Error:
                    shouldLogErrorDetail = true;
                    break;
                case MessageStatus.Start:
                case MessageStatus.Success:
                    shouldLogErrorDetail = false;
                    break;
                case MessageStatus.Progress:
                case MessageStatus.Idle:
                default:
                    if (m_Exception != null)
                    {
                        shouldLogErrorDetail = true;
                    }
                    else
                    {
                        shouldLogErrorDetail = false;
                    }
                    break;
            }
            return (shouldLogErrorDetail);
        }

        /// <summary>Log history</summary>
        public override void DoLogHistory(SqlConnection connection, QueryTimeoutParameter queryTimeout, byte historyVerboseLevel)
        {
            bool doLogErrorDetail = NeedToLogErrorDetails();
            int errorID = 0;
            SqlCommand command = null;
            SqlParameter param = null;
            SqlDataReader dataReader = null;

            // Until a Start message has stored a start time string on the agent, messages of every
            // other status return here without sending anything; a Start message always goes on.
            if ((m_Status != MessageStatus.Start) && Utilities.IsEmptyString(m_SnapshotGenerationAgent.m_StartTimeString))
            {
                return;
            }

            try
            {
                // The parsed server version decides below whether @start_time_string and @duration
                // are added.
                SqlServerVersionCracker scver = new SqlServerVersionCracker(new Version(connection.ServerVersion));

                // Set up the first command to log history/get the start time
                command = new SqlCommand("sp_MSadd_snapshot_history", connection);
                command.CommandType = CommandType.StoredProcedure;

                // queryTimeout is converted with an explicit int cast and applied as the command
                // timeout in seconds.
                command.CommandTimeout = (int)queryTimeout;

                param = command.Parameters.Add("@agent_id", SqlDbType.Int);
                param.Value = m_SnapshotGenerationAgent.m_AgentID;

                param = command.Parameters.Add("@runstatus", SqlDbType.Int);
                param.Value = (int)m_Status;

                // @comments takes the exception message first; otherwise it uses the plain text
                // when percent is 255, or the text prefixed with the percent.
                if (m_Exception != null)
                {
                    param = command.Parameters.Add("@comments", SqlDbType.NVarChar, 255);
                    param.Value = m_Exception.Message;
                }
                else if (m_PercentCompleted == 255)
                {
                    // A percent value of 255 is treated as no percent, so the message text is sent
                    // without a prefix.
                    param = command.Parameters.Add("@comments", SqlDbType.NVarChar, 255);
                    param.Value = m_MessageText;
                }
                else
                {
                    param = command.Parameters.Add("@comments", SqlDbType.NVarChar, 255);
                    // For example, 42 percent and the text "Bulk copying" give "[42%] Bulk
                    // copying".
                    param.Value = string.Format("[{0}%] {1}", m_PercentCompleted, m_MessageText);
                }

                param = command.Parameters.Add("@delivered_transactions", SqlDbType.Int);
                // @delivered_transactions is always sent as 0 for snapshot history.
                param.Value = 0;

                param = command.Parameters.Add("@delivered_commands", SqlDbType.Int);
                // m_DeliveredCommands is a long but the parameter is Int, so it is cast to int
                // before binding.
                param.Value = (int)m_DeliveredCommands;

                param = command.Parameters.Add("@log_error", SqlDbType.Bit);
                param.Value = doLogErrorDetail ? 1 : 0;

                param = command.Parameters.Add("@update_existing_row", SqlDbType.Bit);
                // A history verbose level of 0 sends 1 to update an existing row; any other level
                // sends 0.
                param.Value = (historyVerboseLevel == 0) ? 1 : 0;

                if (scver.IsShilohRTMPlus)
                {
                    // Added only when scver.IsShilohRTMPlus; on servers failing that check the
                    // parameter is left off.
                    param = command.Parameters.Add("@start_time_string", SqlDbType.NVarChar, 25);
                    param.Value = m_SnapshotGenerationAgent.m_StartTimeString;
                }

                param = command.Parameters.Add("@do_raiserror", SqlDbType.Bit);
                param.Value = 0;

                // Both conditions are required: a zero or negative duration, or a server failing
                // IsYukonPlus, leaves @duration out.
                if ((m_Duration > 0) && scver.IsYukonPlus)
                {
                    param = command.Parameters.Add("@duration", SqlDbType.Int);
                    param.Value = m_Duration;
                }

                dataReader = command.ExecuteReader();
                // For a Start message, the first column of the first row becomes the agent's start
                // time string. Later messages pass it back, and it lets them past the early
                // return; no row throws ReplicationAgentSqlException.
                if (m_Status == MessageStatus.Start)
                {
                    if (dataReader.Read())
                    {
                        m_SnapshotGenerationAgent.m_StartTimeString = dataReader.GetString(0);
                    }
                    else
                    {
                        throw new ReplicationAgentSqlException(command, StringResources.TooFewRowsReturned, command.CommandText);
                    }
                }
                else if (doLogErrorDetail)
                {
                    if (dataReader.Read())
                    {
                        // The error id is read, then the reader is closed and nulled before
                        // DoLogErrorDetailsList runs on the same connection, since SqlClient by
                        // default allows only one open reader per connection. Nulling also keeps
                        // the drain and finally steps off the closed reader.
                        errorID = dataReader.GetInt32(0);
                        dataReader.Close();
                        dataReader = null;
                        DoLogErrorDetailsList(errorID, connection, queryTimeout, historyVerboseLevel);
                    }
                    else
                    {
                        throw new ReplicationAgentSqlException(command, StringResources.TooFewRowsReturned, command.CommandText);
                    }
                }

                if (dataReader != null)
                {
                    // Any remaining results of the reader are consumed through
                    // Utilities.DrainResults before the finally block closes it.
                    Utilities.DrainResults(dataReader);
                }
            }
            catch (NullReferenceException)
            {
                // Just suppress all the NullReferenceException
            }
            finally
            {
                // The reader is closed before the command is disposed. A
                // ReplicationAgentSqlException thrown above still passes through here and then
                // propagates, because only NullReferenceException is caught.
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
        }

        /// <summary>Log error detail</summary>
        /// <remarks/>
        public override void DoLogErrorDetail(int errorId, ErrorDetail errorDetail, SqlConnection connection, QueryTimeoutParameter queryTimeout, byte historyVerboseLevel)
        {
            SqlCommand command = null;
            SqlParameter param = null;

            try
            {
                // Each call writes one detail row to sp_MSadd_repl_error, keyed by errorId; an
                // exception from ExecuteNonQuery propagates after the finally block disposes the
                // command.
                command = new SqlCommand("sp_MSadd_repl_error", connection);
                command.CommandType = CommandType.StoredProcedure;

                command.CommandTimeout = (int)queryTimeout;

                param = command.Parameters.Add("@id", SqlDbType.Int);
                param.Value = errorId;

                param = command.Parameters.Add("@error_type_id", SqlDbType.Int);
                param.Value = errorDetail.ErrorTypeID;

                param = command.Parameters.Add("@source_type_id", SqlDbType.Int);
                param.Value = (int)errorDetail.SourceTypeID;

                param = command.Parameters.Add("@source_name", SqlDbType.NVarChar, 128);
                // A null source name is replaced with "<Unknown>", so @source_name is never sent
                // as null.
                param.Value = errorDetail.SourceName == null ? "<Unknown>" : errorDetail.SourceName;

                param = command.Parameters.Add("@error_code", SqlDbType.NVarChar, 128);
                // The error code is formatted with the invariant culture so its text does not
                // depend on the thread culture.
                param.Value = errorDetail.ErrorCode.ToString(CultureInfo.InvariantCulture);

                param = command.Parameters.Add("@error_text", SqlDbType.NText);
                // Error text is bound as ntext with no size limit, unlike the 128-character name
                // and code parameters.
                param.Value = errorDetail.ErrorText;

                command.ExecuteNonQuery();
            }
            finally
            {
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
        }
    }

    /// <summary>Shared, immutable profiler token strings for the Snapshot Agent.</summary>
    internal class PTC
    {
        /// <summary>
        /// Article, NonArticle, SystemTable and SystemTableVersion are composite format strings
        /// with one {0} placeholder for string.Format; the other constants are fixed labels.
        /// </summary>
        public const string Article = "Article:{0}";
        public const string NonArticle = "NonArticle:{0}";
        public const string BcpFileGeneration = "Bcp File Generation";
        public const string PostFileGenerationProcessing = "Post File Generation Processing";
        public const string Scripting = "Scripting";
        /// <summary>
        /// The seven script-generation labels differ only in the three-letter name after the
        /// leading dot.
        /// </summary>
        public const string SchScriptGeneration = ".Sch Script Generation";
        public const string IdxScriptGeneration = ".Idx Script Generation";
        public const string DriScriptGeneration = ".Dri Script Generation";
        public const string CftScriptGeneration = ".Cft Script Generation";
        public const string XppScriptGeneration = ".Xpp Script Generation";
        public const string TrgScriptGeneration = ".Trg Script Generation";
        public const string FtxScriptGeneration = ".Ftx Script Generation";
        public const string SystemTable = "SystemTable:{0}";
        public const string SystemTableVersion = "SystemTableVersion:{0}";
        public const string MergeArticlePreparation = "Merge Article Preparation";
        public const string PublicationViewGeneration = "Publication View Generation";
        public const string DependenciesDiscovery = "Dependencies Discovery";
        public const string TopologicalSort = "Topological Sort";
        public const string OverallSnapshotGeneration = "Overall Snapshot Generation";
        public const string SnapshotFilesGeneration = "Snapshot Files Generation";
        public const string PreSnapshotFilesGenerationProcessing = "Pre-Snapshot Files Generation Processing";
        public const string PostSnapshotFilesGenerationProcessing = "Post-Snapshot Files Generation Processing";
        public const string ForAllContentsBcp = "For All Contents Bcp";
        public const string ForGlobalContentsBcp = "For Global Contents Bcp";
        public const string PerArticleCustomization = "Per Article Customization";
        public const string ResolvingDuplicateNames = "Resolving Duplicate Names";
        public const string AnalyzingForeignKeyReferences = "Analyzing Foreign Key References";
        public const string AnalyzingCheckAndDefaultConstraintReferences = "Analyzing Check and Default Constraint References";
        public const string PrefetchingObjects = "Prefetching Objects";
        public const string AnalyzingNonArticleObjectDependencies = "Analyzing Non Article Object Dependencies";
        public const string RefreshingViewDependencies = "Refreshing View Dependencies";
        public const string AnalyzingArticleObjectDependencies = "Analyzing Article Object Dependencies";

        /// <summary>Private constructor to prevent instantiation of this class</summary>
        private PTC()
        {
        }
    }
}
