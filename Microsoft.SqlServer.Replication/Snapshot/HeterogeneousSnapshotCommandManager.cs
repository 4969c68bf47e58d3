/*
 * Writes the snapshot command stream for a heterogeneous publication into the distribution
 * database. AddSnapshotCommands is the entry point and calls the per-phase helpers in a fixed
 * order. Each helper walks the provider's article list and builds one command per article per
 * phase. Every command passes through AddSnapshotCommand, which splits the text into 512-character
 * records. Each record takes the next value of the shared m_CommandSequenceID counter and is
 * staged in m_SnapshotCommandQueryParameters, where SetupAddSnapshotCommandQuery reads it to build
 * the sp_MSadd_repl_command call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;

using Microsoft.SqlServer.Replication;
using static Microsoft.SqlServer.Replication.AgentCore;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// A class that queries the HBM tables in the distributor
    /// to construct and send snapshot commands.
    /// </summary>
    /// 
    internal class HeterogeneousSnapshotCommandManager : BaseSnapshotCommandManager
    {
        /// <summary>
        /// Leaves the provider, connection and publication fields unset, so an instance built this
        /// way cannot write commands.
        /// </summary>
        private HeterogeneousSnapshotCommandManager() : base()
        {
            // IMPLEMENTATION NOTE: The Bcp Command Type for Heterogeneous Subscriber can either
            // be BCP_DATAFILE or BCP_CREATEFORMATFILE.
            m_BcpCommandType = ReplicationCommandType.CREATEBCPFILE;
        }

        /// <summary>
        /// Class Constructor
        /// </summary>
        /// <param name="snapshotProvider">a HeterogeneousSnapshotProvider object as ISnapshotProvider</param>
        /// <param name="connection">Connection used to write the snapshot commands.</param>
        /// 
        public HeterogeneousSnapshotCommandManager(HeterogeneousSnapshotProvider snapshotProvider, SqlConnection connection) : base(snapshotProvider)
        {
            // This assignment is replaced a few lines below by the choice based on
            // InitialSyncType.
            m_BcpCommandType = ReplicationCommandType.CREATEBCPFILE;

            if (snapshotProvider == null)
                throw new ArgumentNullException("snapshotProvider");

            // The provider, connection and publication are kept for the object's lifetime; every
            // later command reads from them.
            m_SnapshotProvider = snapshotProvider;
            m_Connection = connection;
            m_Publication = snapshotProvider.Publication;
            //  The Bcp Command Type for Heterogeneous Subscriber can either be BCP_DATAFILE or BCP_CREATEFORMATFILE.
            m_BcpCommandType = (m_Publication.InitialSyncType == InitialSyncType.BcpChar) ? ReplicationCommandType.CREATEBCPFILE : ReplicationCommandType.BCP;

            // Each MSsnapshotdeliveryprogress record is per Article per Subscriber, NOT per batch or per command. In SQL
            // scenario, we use the first articleid (i.e. min(articleid)). The snapshot agent doesn't allow a null or zero
            // articleid value on the subscription with the @publication_type set to 1.  
            // A '0' article id will fail in the upload process, when trying to commit the snapshot to
            // the subscriber.

            m_MinArticleID = ((HeterogeneousSnapshotProvider.HeterogeneousArticle)m_SnapshotProvider.ArticleList[0]).ArticleID;
            // Keeps the smaller ID on each pass, so the result is the minimum ArticleID in the
            // list; for IDs 7, 3 and 5 it ends at 3.
            foreach(HeterogeneousSnapshotProvider.HeterogeneousArticle snapshotArticle in m_SnapshotProvider.ArticleList)
                m_MinArticleID = (m_MinArticleID > snapshotArticle.ArticleID) ? snapshotArticle.ArticleID : m_MinArticleID; 
        }

        /// <summary>
        /// Returns empty command string.
        /// </summary>
        /// <remarks>
        /// Returns empty command string.
        /// </remarks>
        protected override string SnapshotHeaderEndCommandText
        {
            // Returns a single space rather than an empty string.
            get
            {
                // Non-existant for HSS.
                return (" ");
            }
        }

        /// <summary>
        /// Insert a command into the distribution database.
        /// </summary>
        /// <param name="strCommandText">The text for the command to be inserted.</param>
        /// <param name="commandType">The type of command to be logged.</param>
        /// 
        protected override void AddSnapshotCommand(string strCommandText, ReplicationCommandType commandType)
        {
            // The base class supplies no article ID here, so one is chosen: CmdArtPosSync records
            // are filed under article 0, and every other type goes under the minimum article ID
            // found in the constructor.
            int articleID = (commandType == ReplicationCommandType.CmdArtPosSync) ? 0 : m_MinArticleID;
            AddSnapshotCommand(articleID, strCommandText, commandType);
        }

        /// <summary>
        /// Overloaded form to add together with article id explicitly.
        /// The above method implements a default parameter expression semantic.
        /// </summary>
        /// 
        private void AddSnapshotCommand(int articleID, string commandText, ReplicationCommandType commandType)
        {
            // @command holds 1024 bytes, i.e. 512 UTF-16 characters per record.
            const int cMaxCommandChars = 512;
            // offset walks the text in 512-character steps; every chunk except the last is flagged
            // as partial, so a reader can join consecutive records back into one command.
            int offset = 0;
            // For 1200 characters this loop writes chunks at 0 and 512 as partial, then the final
            // 176 characters go out as non-partial. For exactly 512 characters, or for an empty
            // string, the loop never runs and a single non-partial record is written.
            while (commandText.Length - offset > cMaxCommandChars)
            {
                AddSnapshotCommand(articleID, commandText.Substring(offset, cMaxCommandChars), commandType, true);
                offset += cMaxCommandChars;
            }
            AddSnapshotCommand(articleID, commandText.Substring(offset), commandType, false);
        }

        /// <summary>
        /// Each call writes exactly one distribution record, so a long command split into chunks
        /// consumes several consecutive command IDs.
        /// </summary>
        private void AddSnapshotCommand(int articleID, string commandText, ReplicationCommandType commandType, bool isPartialCommand)
        {
            // Pre-increment means the first record of an instance gets command ID 1. The
            // parameters are staged in a field because the setup delegate takes only an out
            // SqlCommand, so it must be filled before ExecuteDiscardResults runs the delegate.
            m_SnapshotCommandQueryParameters =
                new SnapshotCommandQueryParameters(articleID, ++m_CommandSequenceID, commandText, commandType,
                                                   m_SnapshotProvider.DistributorTranSequenceNum, isPartialCommand);
            ExecuteDiscardResults(new CommandSetupDelegate(SetupAddSnapshotCommandQuery));
        }

        /// <summary>
        /// Sets up a sql command object for the sp_MSadd_repl_command distwrite command.
        /// </summary>
        /// <param name="command"></param>
        /// 
        private void SetupAddSnapshotCommandQuery(out SqlCommand command)
        {
            // Upper bound, in bytes, for the two binary transaction parameters below.
            const int cHandleLenth = 16;

            SqlParameter parameter = null;
            command = new SqlCommand("sp_MSadd_repl_command", m_Connection);
            command.CommandType = CommandType.StoredProcedure;

            parameter = command.Parameters.Add("@publisher_id", SqlDbType.SmallInt);
            parameter.Value = m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherID;

            parameter = command.Parameters.Add("@publisher_db", SqlDbType.NVarChar, 128);
            parameter.Value = m_SnapshotProvider.m_SnapshotGenerationAgent.PublisherDatabase;

            parameter = command.Parameters.Add("@type", SqlDbType.Int);
            // OR-ing with int.MinValue sets bit 31 of the type value and leaves the low bits
            // unchanged; for example, type 2 is sent as -2147483646.
            parameter.Value = (ReplicationCommandType)((int)m_SnapshotCommandQueryParameters.CommandType | int.MinValue);

            parameter = command.Parameters.Add("@article_id", SqlDbType.Int);
            parameter.Value = m_SnapshotCommandQueryParameters.ArticleID;

            parameter = command.Parameters.Add("@xact_id", SqlDbType.VarBinary, cHandleLenth);
            parameter.Value = Constants.cNullSingleByte;

            parameter = command.Parameters.Add("@xact_seqno", SqlDbType.VarBinary, cHandleLenth);
            // Every record written by one instance uses the provider's DistributorTranSequenceNum,
            // so all commands share a single transaction sequence number and are ordered by
            // @command_id.
            parameter.Value = m_SnapshotCommandQueryParameters.TransSequenceNumber;

            parameter = command.Parameters.Add("@command_id", SqlDbType.Int);
            parameter.Value = m_SnapshotCommandQueryParameters.CommandID;

            parameter = command.Parameters.Add("@partial_command", SqlDbType.Bit);
            parameter.Value = m_SnapshotCommandQueryParameters.IsPartialCommand;

            
            parameter = command.Parameters.Add("@command", SqlDbType.VarBinary, 1024);
            // UTF-16 encoding uses two bytes per char, so a 512-character chunk produces at most
            // 1024 bytes and fits the declared parameter size.
            parameter.Value = System.Text.Encoding.Unicode.GetBytes(m_SnapshotCommandQueryParameters.CommandText);
            
            parameter = command.Parameters.Add("@publisher", SqlDbType.NVarChar, 128);
            parameter.Value = m_SnapshotProvider.m_SnapshotGenerationAgent.Publisher;   
        }

        /// <summary>
        /// Writes one SYNCSTAT record per article, each under that article's own ID rather than the
        /// minimum ID.
        /// </summary>
        private void AddSyncInitCommandForAllArticles()
        {
            foreach (HeterogeneousSnapshotProvider.HeterogeneousArticle snapshotArticle in m_SnapshotProvider.ArticleList)
                AddSnapshotCommand(snapshotArticle.ArticleID, "SYNCSTAT", ReplicationCommandType.SYNCTRAN_ON);
        }

        private void AddSystemPreSnapshotScriptCommand()
        {
            // This command is written only when the distributor reports DistributorIsYukonPlus.
            if (!m_SnapshotProvider.DistributorIsYukonPlus)
                return;

            // The file name is appended directly to FileGenerationFolder with no separator added,
            // so the folder value must already end in one.
            AddSnapshotCommand(m_SnapshotProvider.FileGenerationFolder + "snapshot.pre", 
                               ReplicationCommandType.PreSnapshotCommand);
        }

        private void AddSchemaCommandsForAllArticles()
        {
            // This initial value is always replaced by the switch before use.
            ReplicationCommandType commandType = ReplicationCommandType.READBCPFILE;

            foreach (HeterogeneousSnapshotProvider.HeterogeneousArticle snapshotArticle in m_SnapshotProvider.ArticleList)
            {
                ArticleOptions schemaOption = snapshotArticle.Type;

                // Function, view and procedure schema-only articles get their matching script
                // command type. Every other article type, tables included, falls to READBCPFILE.
                switch (schemaOption)
                {
                    case ArticleOptions.FunctionSchemaOnly:
                        commandType = ReplicationCommandType.FunctionSchemaScript;
                        break;
                    case ArticleOptions.ViewSchemaOnly:
                    case ArticleOptions.IndexedViewSchemaOnly:
                        commandType = ReplicationCommandType.ViewSchemaScript;
                        break;
                    case ArticleOptions.ProcSchemaOnly:
                        commandType = ReplicationCommandType.ProcSchemaScript;
                        break;
                    default:
                        commandType = ReplicationCommandType.READBCPFILE;
                        break;
                }

                AddSnapshotCommand(snapshotArticle.ArticleID,
                                   ConstructArticleFileCommandPath(snapshotArticle, ".sch"), commandType);
                LogMessage(StringResources.INITSYNC_ADDSCHEMACMD, snapshotArticle.Name);

                if (!snapshotArticle.SchemaScriptIsAutomaticallyGenerated && !Utilities.IsEmptyString(snapshotArticle.CreationScript))
                {
                    AddSnapshotCommand(snapshotArticle.ArticleID,
                                       SnapshotProvider.ComposeUserDefinedScriptPath(m_SnapshotProvider.FileGenerationFolder,
                                                                                     snapshotArticle.CreationScript,
                                                                                     snapshotArticle.ArticleFileSequenceNumber), commandType);
                }
            }
        }

        private void AddSchemaCommandsForSPArticles()
        {
            foreach(HeterogeneousSnapshotProvider.HeterogeneousArticle snapshotArticle in m_SnapshotProvider.ArticleList)
                if (snapshotArticle.Type == ArticleOptions.ProcExecution)
                {
                    if (snapshotArticle.SchemaScriptIsAutomaticallyGenerated)
                    {
                        AddSnapshotCommand(snapshotArticle.ArticleID,
                                           ConstructArticleFileCommandPath(snapshotArticle, ".sch"), ReplicationCommandType.READBCPFILE);
                        LogMessage(StringResources.INITSYNC_ADDSCHEMACMD, snapshotArticle.Name);
                    }
                    else if (!Utilities.IsEmptyString(snapshotArticle.CreationScript))
                    {
                        AddSnapshotCommand(snapshotArticle.ArticleID,
                                           SnapshotProvider.ComposeUserDefinedScriptPath(m_SnapshotProvider.FileGenerationFolder,
                                                                                         snapshotArticle.CreationScript,
                                                                                         snapshotArticle.ArticleFileSequenceNumber), ReplicationCommandType.READBCPFILE);
                        LogMessage(StringResources.INITSYNC_ADDSCHEMACMD, snapshotArticle.Name);
                    }
                }
        }

        private void AddIndexCommandsForTableAndViewArticles()
        {
            ReplicationCommandType commandType = ReplicationCommandType.READBCPFILE;

            foreach (HeterogeneousSnapshotProvider.HeterogeneousArticle snapshotArticle in m_SnapshotProvider.ArticleList)
            {
                // Only table articles and view schema-only articles get index commands; plain
                // ViewSchemaOnly is sent as ADD_HDR_IDX and the rest as READBCPFILE.
                if (snapshotArticle.IsTableArticle || snapshotArticle.IsViewSchemaOnlyArticle)
                {
                    ArticleOptions schemaOption = snapshotArticle.Type;
                    if (schemaOption == ArticleOptions.ViewSchemaOnly)
                        commandType = ReplicationCommandType.ADD_HDR_IDX;
                    else
                        commandType = ReplicationCommandType.READBCPFILE;

                    if (snapshotArticle.SchemaScriptIsAutomaticallyGenerated)
                    {
                        AddSnapshotCommand(snapshotArticle.ArticleID,
                                           ConstructArticleFileCommandPath(snapshotArticle, ".idx"), commandType);
                        LogMessage(StringResources.INITSYNC_ADDINDEXESCMD, snapshotArticle.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one data command for every article in the list, with no type filter. The type is
        /// m_BcpCommandType: CREATEBCPFILE for BcpChar publications, BCP otherwise.
        /// </summary>
        private void AddBcpCommandsForAllTableArticles()
        {
            foreach (HeterogeneousSnapshotProvider.HeterogeneousArticle snapshotArticle in m_SnapshotProvider.ArticleList)
            {
                AddSnapshotCommand(snapshotArticle.ArticleID,
                                   FormatBcpCommand(snapshotArticle), m_BcpCommandType);
                LogMessage(StringResources.INITSYNC_ADDBCPCMD, snapshotArticle.Name);
            }
        }

        /// <summary>
        /// For each article, the trigger, DRI and extended-property commands are written in that
        /// order, each only when its Requires flag is set.
        /// </summary>
        private void AddConstraintsTriggersXPropCommandsForAllArticles()
        {
            foreach (HeterogeneousSnapshotProvider.HeterogeneousArticle snapshotArticle in m_SnapshotProvider.ArticleList)
            {
                if (snapshotArticle.RequiresTrigScript)
                {
                    AddSnapshotCommand(snapshotArticle.ArticleID,
                                       ConstructArticleFileCommandPath(snapshotArticle, ".trg"), ReplicationCommandType.READBCPFILE);
                    LogMessage(StringResources.INITSYNC_ADDTRIGGERCMD, snapshotArticle.Name);
                }

                if (snapshotArticle.RequiresDriScript)
                {
                    AddSnapshotCommand(snapshotArticle.ArticleID,
                                       ConstructArticleFileCommandPath(snapshotArticle, ".dri"), ReplicationCommandType.READBCPFILE);
                    LogMessage(StringResources.INITSYNC_ADDDRICMD, snapshotArticle.Name);
                }

                if (snapshotArticle.RequiresXppScript)
                {
                    AddSnapshotCommand(snapshotArticle.ArticleID,
                                       ConstructArticleFileCommandPath(snapshotArticle, ".xpp"), ReplicationCommandType.READBCPFILE);
                    LogMessage(StringResources.INITSYNC_ADDXPROPCMD, snapshotArticle.Name);
                }
            }
        }

        private void AddDisableTrigAndConstraintCommandsForAllTableArticles()
        {
            foreach (HeterogeneousSnapshotProvider.HeterogeneousArticle snapshotArticle in m_SnapshotProvider.ArticleList)
            {
                // Builds an sp_MSdefer_check call from the destination name and owner, each
                // escaped by MakeSqlNStringLiteral. InvariantCulture keeps the text independent of
                // the machine's locale.
                string strCommandText = String.Format(CultureInfo.InvariantCulture, "exec sp_MSdefer_check @objname = {0}, @objowner = {1}",
                    Utilities.MakeSqlNStringLiteral(snapshotArticle.DestinationObjectName),
                    Utilities.MakeSqlNStringLiteral(snapshotArticle.DestinationObjectOwner));
                AddSnapshotCommand(snapshotArticle.ArticleID, strCommandText, ReplicationCommandType.CMD_DEFERREDIDX_OFF);
                LogMessage(StringResources.INITSYNC_ADDDISABLECNSTTRICMD, snapshotArticle.Name);
            }
        }

        private void AddSyncTranCommands()
        {
            // The procedure runs through the provider on the distributor connection, and each
            // returned row is written back as a command by ProcessGetSyncTranCommandsResults.
            m_SnapshotProvider.ExecuteWithOptionalResults(
                new CommandSetupDelegate(SetupGetSyncTranCommandQuery),
                new ProcessResultsDelegate(ProcessGetSyncTranCommandsResults));
        }

        private void SetupGetSyncTranCommandQuery(out SqlCommand command)
        {
            SqlParameter parameter = null;

            // This query uses the provider's DistributorConnection, whereas the records themselves
            // are written on m_Connection.
            command = new SqlCommand("sp_MSget_synctran_commands",
                                     m_SnapshotProvider.DistributorConnection);
            command.CommandType = CommandType.StoredProcedure;

            parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_Publication.Name;

            parameter = command.Parameters.Add("@publisher", SqlDbType.NVarChar, 128);
            parameter.Value = m_SnapshotProvider.m_SnapshotGenerationAgent.Publisher;
        }

        private void ProcessGetSyncTranCommandsResults(SqlDataReader dataReader)
        {
            while (dataReader.Read())
            {
                // Required Columns INT DB_COL, NTEXT CMD_COL
                int article_id = dataReader.GetInt32(0);
                // Long command text from this column is split into 512-character partial records
                // by AddSnapshotCommand, like any other command.
                string strCommandText = dataReader.GetString(1);
                AddSnapshotCommand(article_id, strCommandText, ReplicationCommandType.BEGINSYNCTRAN);
            }
        }

        /// <summary>
        /// Gathers snapshot metadata and persists records (executions) to the distribution database.
        /// </summary>
        /// <remarks>
        /// Calls the various methods that write out commands to the distribution db, including the header
        /// and footer commands to facilitate the output of the snapshot generation process.
        /// </remarks>
        public override void AddSnapshotCommands()
        {
            // Command IDs rise in call order, so this sequence fixes the replay order. Sync-init
            // records come first, then the header, directory and user pre-script. Schema and index
            // commands go before the data commands, with constraints, triggers, extended
            // properties and deferred checks after them. Sync-tran and the user post-script
            // follow, and the trailer comes last.
            LogMessage(StringResources.INITSYNC_LOADINGCMDS);

            if (m_SnapshotProvider.IsConcurrentSnapshotEnabled)
                AddSyncInitCommandForAllArticles();

            // Add the same header as SQL Snapshot
            AddSnapshotHeaderCommands();

            AddDirectoryCommand();

            if (!Utilities.IsEmptyString(m_BasePublication.PreSnapshotScript))
                AddSnapshotCommand(PreSnapshotScriptCommandText,
                    ReplicationCommandType.UserPreSnapshotScript);

            // When schema commands are not allowed, only data, sync-tran, script, header and
            // trailer commands are written.
            if (m_SnapshotProvider.IsAddSchemaCommandsAllowed)
            {
                AddSchemaCommandsForAllArticles();
                AddSchemaCommandsForSPArticles();
                AddIndexCommandsForTableAndViewArticles();
            }

            AddBcpCommandsForAllTableArticles();

            if (m_SnapshotProvider.IsAddSchemaCommandsAllowed)
            {
                AddConstraintsTriggersXPropCommandsForAllArticles();

                // Deferred-check commands are added only when schema commands are allowed and
                // concurrent snapshot is enabled.
                if (m_SnapshotProvider.IsConcurrentSnapshotEnabled)
                    AddDisableTrigAndConstraintCommandsForAllTableArticles();
            }

            if (m_SnapshotProvider.DistributorIsYukonPlus)
                AddSyncTranCommands();

            if (!Utilities.IsEmptyString(m_BasePublication.PostSnapshotScript))
                AddSnapshotCommand(PostSnapshotScriptCommandText,
                    ReplicationCommandType.UserPostSnapshotScript);

            AddSnapshotTrailer();
        }

        #region Private

        private HeterogeneousSnapshotProvider m_SnapshotProvider;
        private SqlConnection m_Connection;
        private HeterogeneousSnapshotProvider.HeterogeneousPublication m_Publication;
        /// <summary>
        /// Default article ID for commands added without an explicit one, computed once in the
        /// constructor.
        /// </summary>
        private int m_MinArticleID;
        /// <summary>
        /// Per-instance counter shared by every write path; it starts at 0 and is pre-incremented
        /// for each record.
        /// </summary>
        private int m_CommandSequenceID;
        /// <summary>
        /// Hand-off slot between AddSnapshotCommand and SetupAddSnapshotCommandQuery; it holds only
        /// the record currently being written.
        /// </summary>
        private SnapshotCommandQueryParameters m_SnapshotCommandQueryParameters;
        private ReplicationCommandType m_BcpCommandType;

        /// <summary>
        /// Read-only bundle of the values for one sp_MSadd_repl_command call, set once through the
        /// constructor.
        /// </summary>
        private struct SnapshotCommandQueryParameters
        {
            public SnapshotCommandQueryParameters(int articleID, int commandID, string commandText,
                   ReplicationCommandType commandType, SqlBinary transSequenceNumber, bool isPartialCommand)
            {
                this.m_ArticleID = articleID;
                this.m_CommandID = commandID;
                this.m_CommandText = commandText;
                this.m_CommandType = commandType;
                this.m_TransSequenceNumber = transSequenceNumber;
                this.m_IsPartialCommand = isPartialCommand;
            }

            public int ArticleID { get { return m_ArticleID; } }
            public int CommandID { get { return m_CommandID; } }
            public string CommandText { get { return m_CommandText; } }
            public ReplicationCommandType CommandType { get { return m_CommandType; } }
            public SqlBinary TransSequenceNumber { get { return m_TransSequenceNumber; } }
            public bool IsPartialCommand { get { return m_IsPartialCommand; } }
            
            private int m_ArticleID;
            private int m_CommandID;
            private string m_CommandText;
            private ReplicationCommandType m_CommandType;
            private SqlBinary m_TransSequenceNumber;
            private bool m_IsPartialCommand;
        }

        #endregion
    }
}
