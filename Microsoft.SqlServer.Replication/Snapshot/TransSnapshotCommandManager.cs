/*
 * Builds the ordered list of transactional snapshot commands and writes each one to the
 * distribution database through the sp_MSadd_repl_command stored procedure. AddSnapshotCommands
 * drives the whole process. It calls the per-phase helpers in a fixed order, and each helper walks
 * the provider's sorted published object list and passes file paths or script text to the private
 * AddSnapshotCommand. That method splits the text into 512-character parts and encodes each part
 * into a reused buffer inside one shared parameter struct. It then runs a stored procedure call
 * whose parameters SetupAddSnapshotCommandQuery reads from that struct. Command IDs come from a
 * counter that only increases, so the call order here is the order the commands are numbered in.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Replication;
using static Microsoft.SqlServer.Replication.AgentCore;
using Microsoft.SqlServer.Replication.Snapshot.SqlServer;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal class TransSnapshotCommandManager : BaseSnapshotCommandManager
    {
        /// <summary>
        /// Holds the values for one sp_MSadd_repl_command call. It is stored in a single field,
        /// filled in place before each part is sent, and read back by SetupAddSnapshotCommandQuery.
        /// Because it is a struct held in a field and its setters are called on that field, they
        /// change the field itself rather than a copy.
        /// </summary>
        struct SnapshotCommandQueryParameters
        {
            int m_ArticleID;
            int m_CommandID;
            /// <summary>
            /// Fixed 1024-byte buffer. One 512-character part encoded as UTF-16 takes exactly 1024
            /// bytes, so every part fits, and the same buffer is reused for every part of every
            /// command.
            /// </summary>
            byte[] m_CommandText;
            ReplicationCommandType m_CommandType;
            SqlBinary m_TransSequenceNumber;
            bool m_IsPartialCommand;
            /// <summary>
            /// Number of bytes written into CommandText for the current part. Bytes past this count
            /// may be left over from an earlier, longer part.
            /// </summary>
            int m_EncodedByteCount;

            /// <summary>
            /// The argument is ignored. Calling this constructor, rather than relying on the
            /// struct's default value, is what allocates the buffer and sets the starting values.
            /// </summary>
            public SnapshotCommandQueryParameters(int placeHolder)
            {
                m_ArticleID = 0;
                m_CommandID = 0;
                m_CommandText = new byte[1024];
                m_CommandType = ReplicationCommandType.AddCommand;
                m_TransSequenceNumber = new SqlBinary();
                m_IsPartialCommand = false;
                m_EncodedByteCount = 0;
            }

            public int ArticleID
            {
                get { return m_ArticleID; }
                set { m_ArticleID = value; }
            }
            public int CommandID
            {
                get { return m_CommandID; }
                set { m_CommandID = value; }
            }
            /// <summary>
            /// Read-only because the bytes are written into the array in place by
            /// Encoding.GetBytes; the array reference itself never changes.
            /// </summary>
            public byte[] CommandText
            {
                get { return m_CommandText; }
            }
            public int EncodedByteCount
            {
                get { return m_EncodedByteCount; }
                set { m_EncodedByteCount = value; }
            }
            public ReplicationCommandType CommandType
            {
                get { return m_CommandType; }
                set { m_CommandType = value; }
            }
            public SqlBinary TransSequenceNumber
            {
                get { return m_TransSequenceNumber; }
                set { m_TransSequenceNumber = value; }
            }
            public bool IsPartialCommand
            {
                get { return m_IsPartialCommand; }
                set { m_IsPartialCommand = value; }
            }
        }
        TransSnapshotProvider m_SnapshotProvider;
        SqlConnection m_Connection;
        TransPublication m_TransPublication;
        /// <summary>
        /// Smallest ArticleID in the provider's article list. It is computed once in the
        /// constructor and used as the article ID of commands that are not tied to one article.
        /// </summary>
        private int m_MinArticleID;
        /// <summary>
        /// Last command ID handed out. It starts at 0, so the first part stored gets ID 1, and
        /// every later part of every command takes the next value.
        /// </summary>
        int m_CommandSequenceID;
        /// <summary>
        /// Native or character bcp command type, fixed in the constructor and used for every bcp
        /// command.
        /// </summary>
        private ReplicationCommandType m_BcpCommandType = ReplicationCommandType.BcpCommand;
        private SnapshotCommandQueryParameters m_SnapshotCommandQueryParameters = new SnapshotCommandQueryParameters(42);

        /// <summary>
        /// Keeps the provider and the connection that sp_MSadd_repl_command runs on. It also fixes
        /// the bcp command type and the minimum article ID before any command is added.
        /// </summary>
        public TransSnapshotCommandManager(TransSnapshotProvider snapshotProvider, SqlConnection connection)
            : base(snapshotProvider, false, snapshotProvider.PublicationRequiresDTSSubscriptions)
        {
            if (snapshotProvider == null)
                throw new ArgumentNullException("snapshotProvider");

            m_SnapshotProvider = snapshotProvider;
            m_Connection = connection;

            m_TransPublication = snapshotProvider.TransPublication;

            // Native format maps to BcpCommand; any other format maps to BcpCharCommand.
            m_BcpCommandType = snapshotProvider.IsBcpFormatNative
                ? ReplicationCommandType.BcpCommand
                : ReplicationCommandType.BcpCharCommand;

            // Seeds the minimum from the first entry, so the article list must hold at least one
            // article. The loop then revisits that entry, which cannot lower the value. Example:
            // IDs 7, 3, 9 give 3.
            m_MinArticleID = ((TransArticle)m_SnapshotProvider.m_ArticleList[0]).ArticleID;
            foreach (SqlServerSnapshotProvider.BaseArticleWrapper baseArticle in m_SnapshotProvider.m_ArticleList)
            {
                // Each entry is cast through Article to TransArticle, so every entry must be a
                // transactional article or the cast throws InvalidCastException.
                TransArticle article = (TransArticle)(Article)baseArticle;
                if (m_MinArticleID > article.ArticleID)
                {
                    m_MinArticleID = article.ArticleID;
                }
            }
        }

        /// <summary>
        /// Text for the snapshot header end command: a single space for ordinary publications, or
        /// the marker "IsDTSPublication" when the publication requires DTS subscriptions.
        /// </summary>
        protected override string SnapshotHeaderEndCommandText
        {
            get
            {
                if (!m_SnapshotProvider.PublicationRequiresDTSSubscriptions)
                {
                    // LEAVE this as a single space.  Not a bug.
                    return " ";
                }
                else 
                {
                    return "IsDTSPublication";
                }
            }
        }

        /// <summary>
        /// Entry point for commands that carry no article of their own, such as the pre- and
        /// post-snapshot scripts added in AddSnapshotCommands. It picks an article ID and forwards
        /// to the private overload.
        /// </summary>
        protected override void AddSnapshotCommand(string strCommandText, ReplicationCommandType commandType)
        {
            int articleID;

            // Tracer command doesn't really have the concept of an Article, which this function implicitly
            // tries to use the min article ID, so just default to zero if this isn't an article command.
            if (commandType == ReplicationCommandType.TracerTokenCommand)
            {
                articleID = 0;
            }
            else
            {
                // Every command other than a tracer token is attributed to the lowest article ID
                // in the publication.
                articleID = m_MinArticleID;
            }
            AddSnapshotCommand(articleID, strCommandText, commandType);


        }

        /// <summary>
        /// Stores one logical command as one or more rows. Article, type and transaction sequence
        /// number are set once and shared by all parts; the sequence number is read from the
        /// provider again on every call.
        /// </summary>
        private void AddSnapshotCommand(int articleID, string commandText, ReplicationCommandType commandType)
        {
            m_SnapshotCommandQueryParameters.ArticleID = articleID;
            m_SnapshotCommandQueryParameters.CommandType = commandType;
            m_SnapshotCommandQueryParameters.TransSequenceNumber = m_SnapshotProvider.DistributorTranSequenceNum;

            // Ceiling of length / 512. Example: 1100 characters give 2 + 1 = 3 parts of 512, 512
            // and 76 characters, while exactly 1024 characters give 2 parts. Empty text gives 0
            // parts, so nothing is stored and no command ID is used.
            int nPartCount = commandText.Length / 512 +
                (commandText.Length % 512 == 0 ? 0 : 1);

            // Break the text command into the parts that can be passed to the distribution database
            for (int nPartNum = 0; nPartNum < nPartCount; nPartNum++)
            {
                // The counter is incremented before use, so each part, not each logical command,
                // consumes one ID.
                m_SnapshotCommandQueryParameters.CommandID = (++m_CommandSequenceID);
                // Every part except the last is flagged partial; a lone part is not. Example with
                // 3 parts: true, true, false.
                m_SnapshotCommandQueryParameters.IsPartialCommand = (nPartNum + 1 < nPartCount);
                if (m_SnapshotCommandQueryParameters.IsPartialCommand) 
                {
                    // A full part: 512 characters encode to 1024 bytes, filling the whole buffer
                    // from offset 0.
                    m_SnapshotCommandQueryParameters.EncodedByteCount =
                        Encoding.Unicode.GetBytes(commandText, nPartNum * 512,
                        512, m_SnapshotCommandQueryParameters.CommandText, 0);
                }
                else
                {
                    // The last part encodes only the remaining characters, for example 76
                    // characters into 152 bytes. The rest of the buffer keeps older bytes, which
                    // is why EncodedByteCount is recorded.
                    m_SnapshotCommandQueryParameters.EncodedByteCount =
                        Encoding.Unicode.GetBytes(commandText, nPartNum * 512,
                        commandText.Length - (nPartNum * 512),
                        m_SnapshotCommandQueryParameters.CommandText, 0);
                }

                // Runs the stored procedure once per part, on m_Connection. The setup delegate
                // reads the struct as it stands at this moment, so all fields must be set before
                // this call.
                ExecuteDiscardResults(new CommandSetupDelegate(SetupAddSnapshotCommandQuery));
            }
        }

        /// <summary>
        /// Builds the sp_MSadd_repl_command call from the shared struct and the publication. It is
        /// meant to run only through the delegate in AddSnapshotCommand, after the struct has been
        /// filled.
        /// </summary>
        void SetupAddSnapshotCommandQuery(out SqlCommand command)
        {
            SqlParameter parameter = null;

            command = new SqlCommand("sp_MSadd_repl_command", m_Connection);
            command.CommandType = CommandType.StoredProcedure;

            parameter = command.Parameters.Add("@publisher_id", SqlDbType.SmallInt);
            parameter.Value = m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherID;
            
            parameter = command.Parameters.Add("@publisher_db", SqlDbType.NVarChar, 128);
            parameter.Value = m_TransPublication.DatabaseName;

            parameter = command.Parameters.Add("@type", SqlDbType.Int);
            // The command type is ORed with int.MinValue, which sets the sign bit of the value
            // sent as @type.
            parameter.Value = (ReplicationCommandType)((int)m_SnapshotCommandQueryParameters.CommandType | int.MinValue);

            parameter = command.Parameters.Add("@article_id", SqlDbType.Int);
            parameter.Value = m_SnapshotCommandQueryParameters.ArticleID;

            parameter = command.Parameters.Add("@xact_id", SqlDbType.VarBinary, 16);
            parameter.Value = Constants.cNullSingleByte;
            
            parameter = command.Parameters.Add("@xact_seqno", SqlDbType.VarBinary, 16);
            // Sequence number captured from the provider when the command was added; every part of
            // one command carries the same value.
            parameter.Value = m_SnapshotCommandQueryParameters.TransSequenceNumber;

            parameter = command.Parameters.Add("@command_id", SqlDbType.Int);
            parameter.Value = m_SnapshotCommandQueryParameters.CommandID;
            
            parameter = command.Parameters.Add("@partial_command", SqlDbType.Bit);
            parameter.Value = m_SnapshotCommandQueryParameters.IsPartialCommand;
            
            // The parameter size is the byte count for this part, so only that prefix of the
            // reused 1024-byte buffer is sent, not bytes left over from earlier parts.
            parameter = command.Parameters.Add("@command", SqlDbType.VarBinary, m_SnapshotCommandQueryParameters.EncodedByteCount);
            parameter.Value = m_SnapshotCommandQueryParameters.CommandText;
        }

        /// <summary>
        /// Adds one "SYNCSTAT" synchronization-initialization command for each entry the sorted
        /// enumerator yields. AddSnapshotCommands calls this first, and only when concurrent
        /// snapshot is enabled.
        /// </summary>
        private void AddSyncInitCommandForAllArticles()
        {
            foreach (TransArticleWrapper article in
                new SortedArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                AddSnapshotCommand(article.ArticleID, "SYNCSTAT", ReplicationCommandType.SynchronizationInitializationCommand);
            }
        }

        /// <summary>
        /// Adds a ".pre" file command for each article object, walking the sorted published object
        /// list from its end to its start; non-article entries are skipped.
        /// </summary>
        private void AddSystemPreSnapshotScriptCommands()
        {
            foreach (SqlServerSnapshotProvider.ISQLServerBaseArticle 
                baseArticle in new ReversedArrayListEnumFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                if (baseArticle.IsArticleObject)
                {
                    AddSnapshotCommand(((TransArticleWrapper)baseArticle).ArticleID, ConstructArticleFileCommandPath(baseArticle, ".pre"),
                        ReplicationCommandType.AddPreSnapshotFileCommand);
                }
            }
        }

        /// <summary>
        /// Adds a ".sch" file command for each article object in sorted order, with the command
        /// type chosen from the article type. It may also add a user creation script and, in some
        /// configurations, the full-text index command.
        /// </summary>
        private void AddSchemaCommandsForAllArticles()
        {
            // The switch reassigns this for every article, so no value carries over from one
            // article to the next.
            ReplicationCommandType articleSchemaCommandType = ReplicationCommandType.AddFileCommand;

            foreach (TransArticleWrapper article in
                new SortedArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                if (article.IsArticleObject)
                {
                    switch (article.Type)
                    {
                        // Procedures get the procedural schema type, plain and indexed views both
                        // get the indexed view schema type, functions get the function schema
                        // type, and all other articles get the generic file type.
                        case ArticleOptions.ProcSchemaOnly:
                            articleSchemaCommandType = ReplicationCommandType.AddProceduralSchemaFileCommand;
                            break;
                        case ArticleOptions.ViewSchemaOnly:
                        case ArticleOptions.IndexedViewSchemaOnly:
                            articleSchemaCommandType = ReplicationCommandType.AddIndexedViewSchemaFileCommand;
                            break;
                        case ArticleOptions.FunctionSchemaOnly:
                            articleSchemaCommandType = ReplicationCommandType.AddFunctionSchemaFileCommand;
                            break;
                        default:
                            articleSchemaCommandType = ReplicationCommandType.AddFileCommand;
                            break;
                    }

                    AddSnapshotCommand(article.ArticleID, ConstructArticleFileCommandPath(article, ".sch"),
                        articleSchemaCommandType);
                    //STRING: "Adding schema command for '{0}'"
                    //TAG: INITSYNC_ADDSCHEMACMD
                    LogMessage(StringResources.INITSYNC_ADDSCHEMACMD, article.Name);

                    // See if CreationScript is non-null and if CreationScript is not the same as Schema
                    // If so, then persist the command on distributor.
                    if (!article.SchemaScriptIsAutomaticallyGenerated && !Utilities.IsEmptyString(article.CreationScript))
                    {
                        // A user-supplied creation script is added as a second command with the
                        // same command type. Its path is built from the generation folder, the
                        // script name and the article's file sequence number.
                        AddSnapshotCommand(article.ArticleID,
                            SnapshotProvider.ComposeUserDefinedScriptPath(
                                m_SnapshotProvider.FileGenerationFolder,
                                article.CreationScript,
                                article.ArticleFileSequenceNumber),
                            articleSchemaCommandType);
                    }

                    // Only add the full-text subscription command if this publication
                    // does not support concurrent snapshot and full-text index creation is not deferred.
                    if (!m_SnapshotProvider.IsConcurrentSnapshotEnabled &&
                        (bool)m_SnapshotProvider.m_SnapshotGenerationAgent.m_DeferFullTextIndexCreation == false)
                    {
                        // Added inline only when concurrent snapshot is off and creation is not
                        // deferred. The deferred case is handled in AddSnapshotCommands after the
                        // constraints, so when concurrent snapshot is on, neither path in this
                        // class adds full-text commands.
                        AddFullTextIndexCommands(article);
                    }
                }
            }
        }

        /// <summary>
        /// Adds ".idx" commands for articles that need an index script, but only when their schema
        /// script is generated automatically; articles with a user-supplied schema script get no
        /// index command here.
        /// </summary>
        private void AddIndexCommandsForTableAndViewArticles()
        {
            ReplicationCommandType articleIdxCommandType = ReplicationCommandType.AddFileCommand;

            foreach (TransArticleWrapper article in
                new SortedArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                if (article.RequiresIdxScript)
                {
                    switch (article.Type)
                    {
                        // Views and indexed views use the indexed view indices type; every other
                        // article uses the generic file type.
                        case ArticleOptions.ViewSchemaOnly:
                        case ArticleOptions.IndexedViewSchemaOnly:
                            articleIdxCommandType = ReplicationCommandType.AddIndexedViewIndicesFileCommand;
                            break;
                        default:
                            articleIdxCommandType = ReplicationCommandType.AddFileCommand;
                            break;
                    }

                    if (article.SchemaScriptIsAutomaticallyGenerated)
                    {
                        AddSnapshotCommand(article.ArticleID, ConstructArticleFileCommandPath(article, ".idx"),
                            articleIdxCommandType);
                        //STRING: "Adding index command for '{0}'"
                        //TAG: INITSYNC_ADDINDEXESCMD
                        LogMessage(StringResources.INITSYNC_ADDINDEXESCMD, article.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one bcp data command per table article in sorted order, using the type fixed in the
        /// constructor. The text comes from FormatBcpCommand with the article's Unicode conversion
        /// setting. This runs whether or not schema commands are allowed.
        /// </summary>
        private void AddBcpCommandsForAllTableArticles()
        {
            foreach (SqlServerSnapshotProvider.BaseArticleWrapper baseArticle in
                new SortedTableArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                AddSnapshotCommand(((TransArticle)(Article)baseArticle).ArticleID, FormatBcpCommand(baseArticle, baseArticle.UnicodeConversion), m_BcpCommandType);
                //STRING: "Adding bcp command for '{0}'"
                //TAG: INITSYNC_ADDBCPCMD
                LogMessage(StringResources.INITSYNC_ADDBCPCMD, baseArticle.Name);
            }
        }

        /// <summary>
        /// Adds ".trg" commands only for articles whose triggers fire on snapshot.
        /// AddSnapshotCommands calls this before the bcp commands, while the other trigger scripts
        /// are added after them.
        /// </summary>
        private void AddTriggersCommandsForFireTriggersOnSnapshotArticles()
        {
            foreach (TransArticleWrapper article in
                new SortedArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                if (article.RequiresTrigScript && article.FireTriggersOnSnapshot)
                {
                    AddSnapshotCommand(article.ArticleID, ConstructArticleFileCommandPath(article, ".trg"),
                            ReplicationCommandType.AddFileCommand);
                    //STRING: "Adding trigger command for '{0}'"
                    //TAG: INITSYNC_ADDTRIGGERCMD
                    LogMessage(StringResources.INITSYNC_ADDTRIGGERCMD, article.Name);
                }
            }
        }

        /// <summary>
        /// For each article in sorted order, adds the ".trg" command when its triggers do not fire
        /// on snapshot, then ".dri" and ".xpp" commands as each is required. The trigger test is
        /// the complement of the one in AddTriggersCommandsForFireTriggersOnSnapshotArticles, so
        /// each article's trigger script is added at most once between the two methods.
        /// </summary>
        private void AddConstraintsTriggersXPropCommandsForAllArticles()
        {
            foreach (TransArticleWrapper article in
                new SortedArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                if (article.RequiresTrigScript && !article.FireTriggersOnSnapshot)
                {
                    AddSnapshotCommand(article.ArticleID, ConstructArticleFileCommandPath(article, ".trg"),
                            ReplicationCommandType.AddFileCommand);
                    //STRING: "Adding trigger command for '{0}'"
                    //TAG: INITSYNC_ADDTRIGGERCMD
                    LogMessage(StringResources.INITSYNC_ADDTRIGGERCMD, article.Name);
                }
                if (article.RequiresDriScript)
                {
                    AddSnapshotCommand(
                        article.ArticleID,
                        ConstructArticleFileCommandPath(
                        article,
                        ".dri"),
                        ReplicationCommandType.AddFileCommand);
                    //STRING: "Adding declarative referential integrity command for '{0}'"
                    //TAG: INITSYNC_ADDDRICMD
                    LogMessage(StringResources.INITSYNC_ADDDRICMD, article.Name);
                }
                if (article.RequiresXppScript)
                {
                    AddSnapshotCommand(article.ArticleID, ConstructArticleFileCommandPath(article, ".xpp"),
                        ReplicationCommandType.AddFileCommand);
                    //STRING: "Adding extended property command for '{0}'"
                    //TAG: INITSYNC_ADDXPROPCMD
                    LogMessage(StringResources.INITSYNC_ADDXPROPCMD, article.Name);
                }
            }
        }

        /// <summary>
        /// Adds an sp_MSdefer_check call for each table article in sorted order, stored as a
        /// script-after-snapshot-with-retry command. It is called only when concurrent snapshot is
        /// enabled.
        /// </summary>
        private void AddDisableTrigAndConstraintCommandsForAllTableArticles()
        {
            string deferCheckCommandText;

            foreach (TransArticleWrapper article in
                new SortedTableArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                // Produces text of the form exec sp_MSdefer_check @objname = <name literal>,
                // @objowner = <owner literal>, using the destination name and owner rather than
                // the source ones.
                deferCheckCommandText = "exec sp_MSdefer_check @objname = "
                    + Utilities.MakeSqlNStringLiteral(article.DestinationObjectName)
                    + ", @objowner = "
                    + Utilities.MakeSqlNStringLiteral(article.DestinationObjectOwner)
                    ;
                AddSnapshotCommand(article.ArticleID, deferCheckCommandText, ReplicationCommandType.ScriptAfterSnapshotWithRetryCommand);
                //STRING: "Adding disable triggers and constraints command for '{0}'"
                //TAG: INITSYNC_ADDDISABLECNSTTRICMD
                LogMessage(StringResources.INITSYNC_ADDDISABLECNSTTRICMD, article.Name);
            }
        }

        /// <summary>
        /// Reads the sync tran commands from the publisher database and adds each one again. The
        /// reader is on the publisher connection, while each row is written through m_Connection.
        /// </summary>
        private void AddSyncTranCommands()
        {
            m_SnapshotProvider.ExecuteWithOptionalResults(new CommandSetupDelegate(SetupGetSyncTranCommandQuery),
                new ProcessResultsDelegate(ProcessGetSyncTranCommandsResults));
        }

        void SetupGetSyncTranCommandQuery(out SqlCommand command)
        {
            SqlParameter parameter = null;

            // Runs on the publisher connection rather than m_Connection, because these commands
            // are read from the publisher database.
            command = new SqlCommand("sp_MSget_synctran_commands", m_SnapshotProvider.PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_TransPublication.Name;
        }

        /// <summary>
        /// Each row gives an article ID in column 0 and command text in column 1. Every row becomes
        /// an AddSynchronizationCommand, split into parts like any other command.
        /// </summary>
        void ProcessGetSyncTranCommandsResults(SqlDataReader dataReader)
        {
            while (dataReader.Read())
            {
                int nArticleID = dataReader.GetInt32(0);
                string commandText = dataReader.GetString(1);
                AddSnapshotCommand(nArticleID, commandText, ReplicationCommandType.AddSynchronizationCommand);
            }
        }

        /// <summary>
        /// Same pattern as AddSyncTranCommands, but uses sp_MSgetpeertopeercommands; each returned
        /// row becomes a populate-table command.
        /// </summary>
        private void AddPeerToPeerCommands()
        {
            m_SnapshotProvider.ExecuteWithOptionalResults(new CommandSetupDelegate(SetupGetPeerToPeerCommandQuery),
                new ProcessResultsDelegate(ProcessGetPeerToPeerCommandsResults));
        }

        void SetupGetPeerToPeerCommandQuery(out SqlCommand command)
        {
            SqlParameter parameter = null;

            command = new SqlCommand("sp_MSgetpeertopeercommands", m_SnapshotProvider.PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_TransPublication.Name;

            // Taken from the shared struct: the sequence number stored by the most recent
            // AddSnapshotCommand call, or the constructor's default if none has run yet.
            parameter = command.Parameters.Add("@snapshot_lsn", SqlDbType.VarBinary, 16);
            parameter.Value = m_SnapshotCommandQueryParameters.TransSequenceNumber;
        }

        void ProcessGetPeerToPeerCommandsResults(SqlDataReader dataReader)
        {
            while (dataReader.Read())
            {
                int nArticleID = dataReader.GetInt32(0);
                string commandText = dataReader.GetString(1);
                AddSnapshotCommand(nArticleID, commandText, ReplicationCommandType.PopulateTableCommand);
            }
        }

        /// <summary>
        /// For articles whose schema option includes AttemptToDropNonArticleDependencies, adds drop
        /// commands for their dependent non-article objects. Walking the creation-order list
        /// backwards drops objects in the opposite order from how they are created.
        /// </summary>
        private void AddDropDependentObjectsCommands()
        {
            FullyQualifiedSmoObjectName objectToLog;

            // iterate through and add the commands according to the 
            // command order that was calculated
            foreach (TransArticleWrapper article in
                new SortedArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                // Only this bit of the SchemaOption mask is tested; other bits do not affect the
                // choice.
                if ((article.SchemaOption & CreationScriptOptions.AttemptToDropNonArticleDependencies) ==
                    CreationScriptOptions.AttemptToDropNonArticleDependencies)
                {
                    foreach (SqlServerSnapshotProvider.NonArticleObjectWrapper dependentObject in
                        new ReversedArrayListEnumFactory(article.DependentNonArticleObjectDependencyListInCreationOrder))
                    {
                        // Objects with no drop text for DefaultTargetVersion are skipped; the text
                        // is computed here for the check and again for the command. The stored
                        // text is "<DropDependentObjectToken:", then a new GUID as 32 hex digits
                        // without hyphens, then "> " and the drop statement.
                        if (!Utilities.IsEmptyString(dependentObject.GetDropSchemaCommand(m_SnapshotProvider.DefaultTargetVersion)))
                        {
                            // Prefix each drop command with a unique token so that consecutive drop
                            // commands, which usually begin with the same text, are kept apart.
                            AddSnapshotCommand(
                                article.ArticleID,
                                String.Format(
                                    "<DropDependentObjectToken:{0}> {1}",
                                    Guid.NewGuid().ToString().Replace("-", string.Empty),
                                    dependentObject.GetDropSchemaCommand(m_SnapshotProvider.DefaultTargetVersion)),
                                dependentObject.GetDropSchemaCommandType(
                                    m_SnapshotProvider.DefaultTargetVersion));

                            objectToLog = dependentObject.FullyQualifiedObjectName;
                            //STRING: "Inserted drop dependent object command for '{0}' type '{1}' to be executed before processing article '{2}'"
                            //TAG: InsertedDropDependentObjectCommand
                            LogMessage(StringResources.InsertedDropDependentObjectCommand,
                                Utilities.GetSquareBracketQuotedQualifiedName(objectToLog.Name, objectToLog.Schema),
                                objectToLog.ObjectTypeName, article.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each article in sorted order, adds commands for its referenced dependent non-article
        /// objects in creation order. For each one this is an optional schema creation command, the
        /// ".sch" file command with the object's own type, and an optional ".xpp" command. The
        /// article's own schema creation command follows; unreferenced dependents are skipped.
        /// </summary>
        private void AddDependentObjectsSchemaCommands()
        {
            FullyQualifiedSmoObjectName objectToLog;

            // iterate through and add the commands according to the 
            // command order that was calculated
            foreach (TransArticleWrapper article in
                new SortedArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                foreach (SqlServerSnapshotProvider.NonArticleObjectWrapper dependentObject in
                    article.DependentNonArticleObjectDependencyListInCreationOrder)
                {
                    if (dependentObject.IsReferenced)
                    {
                        // Added only when the article includes dependent schemas and the
                        // dependent's schema command text is not empty.
                        if (article.IncludesDependentSchemas && !Utilities.IsEmptyString(dependentObject.CreateSchemaCommand))
                        {
                            AddSnapshotCommand(article.ArticleID, dependentObject.CreateSchemaCommand,
                                ReplicationCommandType.AddSchemaCommand);
                        }

                        AddSnapshotCommand(article.ArticleID,
                            ConstructArticleFileCommandPath(dependentObject,
                            ".sch"),
                            dependentObject.SchCommandType);

                        // Extended properties for a dependent need both the article to require an
                        // xpp script and the object to include them.
                        if (article.RequiresXppScript && dependentObject.IncludesExtendedProperties)
                        {
                            AddSnapshotCommand(article.ArticleID, ConstructArticleFileCommandPath(dependentObject,
                                ".xpp"),
                                dependentObject.XppCommandType);
                        }

                        objectToLog = dependentObject.FullyQualifiedObjectName;
                        //TAG: InsertedDependentObjectCommands
                        LogMessage(StringResources.InsertedDependentObjectCommands,
                            Utilities.GetSquareBracketQuotedQualifiedName(objectToLog.Name, objectToLog.Schema),
                            objectToLog.ObjectTypeName, article.Name);
                    }
                }

                // The article's own schema command follows those of its dependents; its ".sch"
                // file is added later by AddSchemaCommandsForAllArticles.
                if (article.IncludesDependentSchemas && !Utilities.IsEmptyString(article.CreateSchemaCommand))
                {
                    AddSnapshotCommand(article.ArticleID, article.CreateSchemaCommand, ReplicationCommandType.AddSchemaCommand);
                }
            }
        }

        /// <summary>
        /// Adds the ".ftx" command for one article if it needs a full-text script. It is used
        /// inline per article and by the deferred overload below.
        /// </summary>
        private void AddFullTextIndexCommands(TransArticleWrapper article)
        {
            if (article.RequiresFtxScript)
            {
                AddSnapshotCommand(article.ArticleID, ConstructArticleFileCommandPath(article, ".ftx"),
                    ReplicationCommandType.AddFullTextIndexFileCommand);
                //STRING: "Inserted full-text index command for article '{0}'"
                //TAG: InsertedFullTextIndexCommand
                LogMessage(StringResources.InsertedFullTextIndexCommand, article.Name);
            }
        }

        /// <summary>
        /// Deferred form: adds full-text commands for all table articles in sorted order, after the
        /// constraint, trigger and extended property commands.
        /// </summary>
        private void AddFullTextIndexCommands()
        {
            foreach (TransArticleWrapper article in
                new SortedTableArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                AddFullTextIndexCommands(article);
            }
        }

        /// <summary>
        /// Adds every snapshot command in a fixed order. Because each part takes the next command
        /// ID, this call order is the stored command order.
        /// </summary>
        public override void AddSnapshotCommands()
        {
            //STRING: "Adding commands to dist db"
            //TAG: INITSYNC_LOADINGCMDS
            LogMessage(StringResources.INITSYNC_LOADINGCMDS);

            if (m_SnapshotProvider.IsConcurrentSnapshotEnabled)
            {
                // Add the dummy sync init command for each article so that the 
                // command offset computed by the distribution agent is always deterministic
                // even if certain articles did not produce any command to be persisted in the 
                // database when their snapshot files were generated.
                AddSyncInitCommandForAllArticles();
            }

            // Header, directory and pre-snapshot script commands come before any per-article
            // schema or data command.
            AddSnapshotHeaderCommands();

            AddDirectoryCommand();

            if (!Utilities.IsEmptyString(m_BasePublication.PreSnapshotScript))
            {
                AddSnapshotCommand(PreSnapshotScriptCommandText, ReplicationCommandType.CreatePreSnapshotCommand);
            }

            // System ".pre" file commands follow the user pre-snapshot script command.
            if (m_SnapshotProvider.NeedSystemPreSnapshotScript)
            {
                AddSystemPreSnapshotScriptCommands();
            }

            if (m_SnapshotProvider.IsAddSchemaCommandsAllowed)
            {
                // This needs to be after the presnapshot script since it assumes dependent objects don't exist in some circumstances
                AddDropDependentObjectsCommands();
                // Dependent objects come before the articles' own schema files, which come before
                // indexes and the triggers that fire on snapshot; all of these precede the bcp
                // data commands.
                AddDependentObjectsSchemaCommands();
                AddSchemaCommandsForAllArticles();
                AddIndexCommandsForTableAndViewArticles();
                AddTriggersCommandsForFireTriggersOnSnapshotArticles();
            }

            // Always need BCP commands
            AddBcpCommandsForAllTableArticles();

            // After the data commands come the remaining triggers, constraints and extended
            // properties, then deferred full-text indexes when concurrent snapshot is off, then
            // defer-check commands when it is on.
            if (m_SnapshotProvider.IsAddSchemaCommandsAllowed)
            {
                AddConstraintsTriggersXPropCommandsForAllArticles();
                if (!m_SnapshotProvider.IsConcurrentSnapshotEnabled && (bool)m_SnapshotProvider.m_SnapshotGenerationAgent.m_DeferFullTextIndexCreation)
                {
                    // Full-text index creation is only deferred here if the user asked for it.
                    AddFullTextIndexCommands();
                }
                if (m_SnapshotProvider.IsConcurrentSnapshotEnabled)
                {
                    AddDisableTrigAndConstraintCommandsForAllTableArticles();
                }
            }


            // sync tran commands should be after all the schema commands but before the script after commands and synchronizing subscriptions stuff
            if (m_SnapshotProvider.PublisherVersionIsSphinxPlus)
            {
                // Add all the sync tran commands, the commands are stored in the publisher database so we need to connect back to it
                AddSyncTranCommands();
            }

            // Peer-to-peer commands follow the sync tran commands and precede the post-snapshot
            // script.
            if (m_SnapshotProvider.IsPeerToPeerEnabled)
            {
                AddPeerToPeerCommands();
            }

            if (!Utilities.IsEmptyString(m_BasePublication.PostSnapshotScript))
            {
                AddSnapshotCommand(PostSnapshotScriptCommandText, ReplicationCommandType.CreatePostSnapshotCommand);
            }

            //Move All immediate sync ones to the end.
            if (m_SnapshotProvider.IsConcurrentSnapshotEnabled)
            {
                // Under concurrent snapshot, deferred object creation commands go after the
                // post-snapshot script, just before the trailer.
                AddDeferredObjectCreationCommandsForConcurrentSnapshot();
            }

            // The trailer is the last command added in every case.
            AddSnapshotTrailer();
        }
    }
}
