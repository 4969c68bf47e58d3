/*
 * Generates the .cft conflict-table script for one merge article and registers that table at the
 * publisher. It fetches the conflict table name through a command that a subclass builds, then
 * temporarily reconfigures the shared SMO Scripter and table so the table is scripted as dbo plus
 * that name, drops first and then creates, into a fresh Unicode file. It then restores those
 * settings and appends guarded ALTER TABLE column additions and an sp_MSsetconflicttable call.
 * Subclasses supply the fetch command and the final processing, and may override no-op hooks to
 * apply the base script or the ALTER batch at the publisher. A reusable existing file skips
 * generation, but the file is still passed to ProcessGeneratedFile.
 */
using System;
using System.Globalization;
using System.Text;

using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using System.Data.SqlClient;


namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Base class for scripting out a merge conflict table.
    /// </summary>
    /// <remarks>
    /// Provides a null/no-op implementation of all the sql conflict table script related sql statement executing interface, 
    /// <see cref="IMergeConflictTableScriptingManager"/>
    /// Inheriting classes are expected to override the method for the sql statements they want to apply.
    /// </remarks>
    internal abstract class BaseMergeConflictTableScriptingManager : IMergeConflictTableScriptingManager
    {
        #region Sql statements
        /// <summary>
        /// Procedure names shared with subclasses, which build the fetch and set commands from
        /// them.
        /// </summary>
        protected const string cSpMSGetConflictTableName = "sp_MSgetconflicttablename";
        protected const string cSpMSSetConflictTable = "sp_MSsetconflicttable";

        /// <summary>
        /// Guards the first six column additions so they run only when no object named
        /// MSmerge_conflicts_info exists; {0} receives the bracket-quoted conflict table name.
        /// </summary>
        private const string cInitSyncQAlterTable90Minus = "if not exists (select * from sysobjects where name = 'MSmerge_conflicts_info') alter table {0} ";
        /// <summary>
        /// The opposite guard, used only for origin_datasource_id, so that column is added only
        /// when MSmerge_conflicts_info exists.
        /// </summary>
        private const string cInitSyncQAlterTable90Plus = "if exists (select * from sysobjects where name = 'MSmerge_conflicts_info') alter table {0} ";
        /// <summary>
        /// Every added column is nullable or has a default, so the ALTER can succeed on a conflict
        /// table that already holds rows.
        /// </summary>
        private const string cInitSyncQAddDataSource = "add origin_datasource nvarchar(255) NULL ";
        private const string cInitSyncQAddType = "add conflict_type int NULL ";
        private const string cInitSyncQAddReasonCode = "add reason_code int NULL ";
        private const string cInitSyncQAddReasonText = "add reason_text nvarchar(720) NULL ";
        private const string cInitSyncQAddPubID = "add pubid uniqueidentifier NULL ";
        private const string cInitSyncQAddDateColumn = "add MSrepl_create_time datetime NULL default getdate() ";
        private const string cInitSyncQAddDataSourceID = "add origin_datasource_id uniqueidentifier NULL ";

        /// <summary>
        /// Both placeholders receive N'...' literals from MakeSqlNStringLiteral, not raw
        /// identifiers.
        /// </summary>
        private const string cInitSyncQSetConflictTable = "exec sp_MSsetconflicttable @article = {0}, @conflict_table = {1}";
        #endregion

        #region Private variables
        /// <summary>
        /// Fields are set once by the public-signature constructor and read by the hooks and the
        /// subclass command builders.
        /// </summary>
        protected MergeSnapshotProvider m_MergeSnapshotProvider;
        protected AgentCore m_AgentCore;
        protected Scripter m_Scripter;
        protected SqlServerSnapshotProvider.BaseArticleWrapper m_Article;
        protected Table m_SmoTable;
        protected SqlConnection m_Connection;
        /// <summary>
        /// Stays null until FetchConflictTableName runs, so any hook that reads it must run after
        /// that call.
        /// </summary>
        protected string m_strConflictTableName = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves every field null; only the validating constructor makes an instance usable.
        /// </summary>
        protected BaseMergeConflictTableScriptingManager()
        {
        }

        /// <summary>
        /// Rejects each null argument before anything is cached, so later dereferences of these
        /// fields cannot meet null from this path.
        /// </summary>
        protected BaseMergeConflictTableScriptingManager(MergeSnapshotProvider mergeSnapshotProvider, Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper article, Table smoTable)
        {
            if (mergeSnapshotProvider == null)
            {
                throw new ArgumentNullException("mergeSnapshotProvider");
            }
            if (scripter == null)
            {
                throw new ArgumentNullException("scripter");
            }
            if (article == null)
            {
                throw new ArgumentNullException("article");
            }
            if (smoTable == null)
            {
                throw new ArgumentNullException("smoTable");
            }

            // Don't need to cache all values passed into constructor, but doesn't hurt. 
            m_MergeSnapshotProvider = mergeSnapshotProvider;
            // Agent and connection come from the provider, so the wrappers below and subclass
            // commands all run against the publisher connection.
            m_AgentCore = mergeSnapshotProvider.m_SnapshotGenerationAgent;
            m_Scripter = scripter;
            m_Article = article;
            m_SmoTable = smoTable;
            m_Connection = mergeSnapshotProvider.PublisherConnection;
        }
        #endregion

        /// <summary>
        /// Fetch the conflict table name for the article from the publisher.
        /// </summary>
        protected void FetchConflictTableName()
        {
            // The agent runs the subclass-built command and hands its results to
            // ProcessFetchConflictTableNameResult, which stores the name.
            ExecuteWithResults(new AgentCore.CommandSetupDelegate(SetupFetchConflictTableNameCommand),
                new AgentCore.ProcessResultsDelegate(ProcessFetchConflictTableNameResult));
        }

        /// <summary>
        /// Drive the processing of generating conflict table script
        /// </summary>
        public void DoConflictTableScripting()
        {

            // Construct the full file path for this script.
            m_Scripter.Options.FileName = ConstructArticleFilePath(m_Article, ".cft");

            #region performance timing
            PerformanceTimerRepository rep = m_MergeSnapshotProvider.PerformanceTimerRepository;
            // Timer categories nest under the article name; the same prefix is reused for
            // post-processing below.
            PerformanceTimer timer = rep.CreatePerformanceTimer(new string[] { "Article:" + m_Article.Name, "Scripting", ".Cft Script Generation" });
            #endregion

            // If reusing this file don't go through table scripting and post processing again.
            if (!m_MergeSnapshotProvider.TryReusingGeneratedFile(m_Scripter.Options.FileName))
            {
                // Must run before the table is renamed, because ScriptName is set from the fetched
                // name.
                FetchConflictTableName();


                #region Save current Scripter.Options values
                // The Scripter and table are shared with other scripting, so their settings are
                // saved here and put back after the script is written.
                bool originalSchemaQualify = m_Scripter.Options.SchemaQualify;
                bool originalScriptDrops = m_Scripter.Options.ScriptDrops;
                string originalTableName = m_SmoTable.ScriptName;
                string originalTableOwner = m_SmoTable.ScriptSchema;
                bool originalNoIdentities = m_Scripter.Options.NoIdentities;
                #endregion

                #region Set required Scripter.Options values
                // SchemaQualify makes both the drop and create name dbo.[conflict table];
                // NoIdentities strips the identity property from the copied columns.
                m_Scripter.Options.SchemaQualify = true;
                m_Scripter.Options.ScriptDrops = true;
                m_Scripter.Options.NoIdentities = true;
                m_Scripter.Options.Triggers = false;
                m_Scripter.Options.NoXmlNamespaces = true;
                
                // Modify table owner and name to what should be used in the conflict viewer
                m_SmoTable.ScriptName = m_strConflictTableName;
                
                // All conflict tables are created with dbo owning, so need to modify this here.
                m_SmoTable.ScriptSchema = "dbo";

                #endregion

                #region Create the script file with UTF-8 encoding
                // Starts a new file so the two Script calls that follow both append to it in
                // order: drops, then creates.
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(m_Scripter.Options.FileName);
                #endregion
                
                #region Generate the conflict table and drops and append to the cft script file
                //Scripting is serial using this object, so writing to the same file is OK.
                SqlSmoObject[] scriptableObjects = { m_SmoTable };
                // ScriptDrops is true here, so this pass writes only the drop statements that let
                // the script replace an existing conflict table.
                m_Scripter.ScriptWithList(scriptableObjects);
                #endregion

                // now script the create statements and append to the file.
                m_Scripter.Options.ScriptDrops = false;

                // Chooses between scripting the create statements with or without ANSI_NULLS
                // settings.
                if (m_MergeSnapshotProvider.StripAnsiNullsSettingsFromScripts)
                {
                    SmoScriptingManager.ScriptObjectWithoutAnsiNullSettings(m_Scripter, scriptableObjects);
                }
                else
                {
                    m_Scripter.ScriptWithList(scriptableObjects);
                }

                // The hook receives the file path after the drop and create statements are written
                // but before the ALTER commands are appended.
                ApplyBaseConflictTableScriptToPublisherIfNeeded(m_Scripter.Options.FileName);

                #region Restore the old values of Scriper.Options we may have changed for custom scripting.
                // Triggers and NoXmlNamespaces are not among the saved values, so they keep the
                // values set above.
                m_Scripter.Options.SchemaQualify = originalSchemaQualify;
                m_Scripter.Options.ScriptDrops = originalScriptDrops;
                m_Scripter.Options.NoIdentities = originalNoIdentities;
                m_SmoTable.ScriptName = originalTableName;
                m_SmoTable.ScriptSchema = originalTableOwner;
                #endregion

                #region Prepare server commands for additional columns and conflict table set up

                // One builder feeds the file with "go" separators between statements; the other
                // collects the same statements without "go", because "go" is a client batch
                // separator, not T-SQL, and that text goes to a single ad-hoc execution.
                StringBuilder sbConflictTableCmds = new StringBuilder();
                StringBuilder sbAlterTableCmds = new StringBuilder();

                // Quote each object name 
                string conflictTableName = Utilities.SquareBracketQuoteIdentifier(m_strConflictTableName);

                // ALTER TABLE tablename
                String addConflictTablleSql = String.Format(CultureInfo.InvariantCulture, cInitSyncQAlterTable90Minus, conflictTableName);
                // Example: for a conflict table named conf_T, {0} becomes [conf_T], giving "...
                // alter table [conf_T] ".
                String alterTableSql = String.Format(CultureInfo.InvariantCulture, cInitSyncQAlterTable90Plus, conflictTableName);

                // Example file text: "if not exists (select * from sysobjects where name =
                // 'MSmerge_conflicts_info') alter table [conf_T] add origin_datasource
                // nvarchar(255) NULL " followed by "\r\ngo\r\n".
                sbConflictTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddDataSource);
                sbConflictTableCmds.Append("\r\ngo\r\n");
                // Statements in the batch are joined directly, relying on each fragment ending
                // with a space to keep them separate.
                sbAlterTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddDataSource);

                sbConflictTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddType);
                sbConflictTableCmds.Append("\r\ngo\r\n");
                sbAlterTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddType);

                sbConflictTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddReasonCode);
                sbConflictTableCmds.Append("\r\ngo\r\n");
                sbAlterTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddReasonCode);

                sbConflictTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddReasonText);
                sbConflictTableCmds.Append("\r\ngo\r\n");
                sbAlterTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddReasonText);

                sbConflictTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddPubID);
                sbConflictTableCmds.Append("\r\ngo\r\n");
                sbAlterTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddPubID);

                sbConflictTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddDateColumn);
                sbConflictTableCmds.Append("\r\ngo\r\n");
                sbAlterTableCmds.Append(addConflictTablleSql).Append(cInitSyncQAddDateColumn);

                // Uses the exists guard rather than the not-exists guard used by the six additions
                // above.
                sbConflictTableCmds.Append(alterTableSql).Append(cInitSyncQAddDataSourceID);
                sbConflictTableCmds.Append("\r\ngo\r\n");
                sbAlterTableCmds.Append(alterTableSql).Append(cInitSyncQAddDataSourceID);

                // The set-conflict-table call goes only into the file, never into the ALTER batch.
                sbConflictTableCmds.AppendFormat(CultureInfo.InvariantCulture, cInitSyncQSetConflictTable,
                    Utilities.MakeSqlNStringLiteral(m_Article.Name),
                    Utilities.MakeSqlNStringLiteral(m_strConflictTableName));
                sbConflictTableCmds.Append("\r\ngo\r\n");


                // Append to generated table script
                SnapshotProvider.PutCommandIntoScriptFile(sbConflictTableCmds.ToString(), m_Scripter.Options.FileName);
                #endregion

                // Passes the concatenated batch; the base hook ignores it.
                ApplyAlterTableCommandAtPublisherIfNeeded(sbAlterTableCmds.ToString());


                // Sub class hook for ending processing of script file.
                DoPostConflictTableScriptGenerationProcessing();


            }

            #region performance timing
            // Stopped on both the reuse path and the generation path, before post-processing.
            timer.Stop();
            #endregion

            // Inline, fold and compress the generate file(s) and put in the desired target directory
            ProcessGeneratedFile(new string[] { "Article:" + m_Article.Name, "Scripting", ".Cft Script Generation", "Post File Generation Processing" },
                m_Scripter.Options.FileName,
                ProgressTracker.CreateTaskCompletionDelegate(m_Article.Name, TaskID.INITSYNC_TASK_CFTGEN));
        }


        #region Wrapper methods for method calls to agentCore.

        /// <summary>
        /// The wrappers below forward to the agent or provider, so subclasses need not reach into
        /// those objects.
        /// </summary>
        protected void LogMessage(TaggedStringResource stringResource, params object[] argumentList)
        {
            m_AgentCore.LogMessage(stringResource, argumentList);
        }

        protected void ExecuteDiscardResults(AgentCore.CommandSetupDelegate commandSetupDelegate)
        {
            m_AgentCore.ExecuteDiscardResults(commandSetupDelegate);
        }

        /// <summary>
        /// The setup delegate builds the command through an out parameter; the results delegate
        /// consumes the reader.
        /// </summary>
        protected void ExecuteWithResults(AgentCore.CommandSetupDelegate commandSetupDelegate, AgentCore.ProcessResultsDelegate processResultsDelegate)
        {
            m_AgentCore.ExecuteWithResults(commandSetupDelegate, processResultsDelegate);
        }

        protected void ExecuteAdHocQueryDiscardResults(String strQuery, SqlConnection connection)
        {
            m_AgentCore.ExecuteAdHocQueryDiscardResults(strQuery, connection);
        }
        #endregion

        protected string ConstructArticleFilePath(SnapshotProvider.IBaseArticle article, string extension)
        {
            return m_MergeSnapshotProvider.ConstructArticleFilePath(article, extension);
        }

        protected void ProcessGeneratedFile(string[] timerCategories, string strSourceFile, Utilities.WorkItemDelegate postProcessFileDelegate)
        {
            m_MergeSnapshotProvider.ProcessGeneratedFile(timerCategories, strSourceFile, postProcessFileDelegate);
        }

        protected ProgressTracker ProgressTracker
        {
            get
            {
                return m_MergeSnapshotProvider.ProgressTracker;
            }
        }

        #region protected virtual methods to override

        /// <summary>
        /// Steps of the procedure for scripting out the conflict table. Inheriting classes only need to implement
        /// the appropriate details for each step.
        /// </summary>

        protected abstract void SetupFetchConflictTableNameCommand(out SqlCommand command);
        /// <summary>
        /// Called last during generation, after the file is complete and the ALTER hook has run.
        /// </summary>
        protected abstract void DoPostConflictTableScriptGenerationProcessing();

        /// <summary>
        /// Default does nothing; the script is left for later application elsewhere.
        /// </summary>
        protected virtual void ApplyBaseConflictTableScriptToPublisherIfNeeded(string strConflictScriptPath)
        {
        }

        protected virtual void ProcessFetchConflictTableNameResult(SqlDataReader dataReader)
        {
            // Reads column 0 of the row the reader is on as a string; a NULL there makes GetString
            // throw.
            m_strConflictTableName = dataReader.GetString(0);
        }

        /// <summary>
        /// Default does nothing, so the publisher table is not altered unless a subclass overrides
        /// this.
        /// </summary>
        protected virtual void ApplyAlterTableCommandAtPublisherIfNeeded(string strAlterTableCommand)
        {
        }

        #endregion

    }
}
