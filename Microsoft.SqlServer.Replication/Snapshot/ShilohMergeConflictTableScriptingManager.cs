using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using System.Data.SqlClient;


namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Conflict table scripter leveraging on the execution agent for the script application.
    /// </summary>
    internal class ShilohMergeConflictTableScriptingManager : BaseMergeConflictTableScriptingManager
    {
        /// <summary>
        /// The private constructor blocks creating an instance without a provider, scripter,
        /// article and table.
        /// </summary>
        private ShilohMergeConflictTableScriptingManager()
        {
        }

        public ShilohMergeConflictTableScriptingManager(MergeSnapshotProvider mergeSnapshotProvider, Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper article, Table smoTable)
            : base(mergeSnapshotProvider, scripter, article, smoTable)
        {
        }

        /// <summary>
        /// Setup the command for extracting the conflict table name from the source object.
        /// </summary>
        /// <param name="command">The SqlCommand object needs to be filled in to obtian the conflict table name.</param>
        /// <remarks>
        /// This SqlCommand cannot returned, because it has reference to an underlying SqlConnection object.
        /// </remarks>
        protected override void SetupFetchConflictTableNameCommand(out SqlCommand command)
        {
            // The cast assumes m_Article is an Article. Any other wrapper throws
            // InvalidCastException before the command is built.
            Article article = (Article)m_Article;

            command = new SqlCommand(cSpMSGetConflictTableName, m_Connection);
            command.CommandType = CommandType.StoredProcedure;

            // Here the lookup is scoped by publication name as well as by source object.
            SqlParameter param = command.Parameters.Add("@publication", SqlDbType.NChar, 128);
            param.Value = m_MergeSnapshotProvider.m_MergePublication.Name;

            param = command.Parameters.Add("@source_object", SqlDbType.NChar, 517);
            // The source object is sent as a bracket-quoted name qualified by its owner.
            param.Value = Utilities.GetSquareBracketQuotedQualifiedName(article.SourceObjectName, article.SourceObjectOwner);
        }


        protected override void ApplyAlterTableCommandAtPublisherIfNeeded(string strAlterTableCommand)
        {
            // During a dynamic snapshot the ALTER TABLE is skipped, so the publisher schema is
            // changed only by a regular snapshot.
            if (!m_MergeSnapshotProvider.GeneratingDynamicSnapshot)
            {
                ExecuteAdHocQueryDiscardResults(strAlterTableCommand, m_Connection);
            }
        }

        /// <summary>
        /// Records the conflict table name for the article. Publisher, database and publication
        /// come from the agent settings, not from m_MergePublication.
        /// </summary>
        private void SetupSetConflictTableCommand(out SqlCommand command)
        {
            command = new SqlCommand(Utilities.cSpMSSetConflictTable, m_Connection);
            command.CommandType = CommandType.StoredProcedure;

            // Every parameter here gets the same width of four times SQL_SYSNAME.
            SqlParameter param = command.Parameters.Add("@article", SqlDbType.NChar, 4 * (int)TypeSize.SQL_SYSNAME);
            param.Value = m_Article.Name;

            param = command.Parameters.Add("@conflict_table", SqlDbType.NChar, 4 * (int)TypeSize.SQL_SYSNAME);
            param.Value = m_strConflictTableName;

            param = command.Parameters.Add("@publisher", SqlDbType.NChar, 4 * (int)TypeSize.SQL_SYSNAME);
            param.Value = m_MergeSnapshotProvider.m_SnapshotGenerationAgent.m_Publisher.Value;

            param = command.Parameters.Add("@publisher_db", SqlDbType.NChar, 4 * (int)TypeSize.SQL_SYSNAME);
            param.Value = m_MergeSnapshotProvider.m_SnapshotGenerationAgent.m_PublisherDatabase.Value;

            param = command.Parameters.Add("@publication", SqlDbType.NChar, 4 * (int)TypeSize.SQL_SYSNAME);
            param.Value = m_MergeSnapshotProvider.m_SnapshotGenerationAgent.m_Publication.Value;
        }


        /// <summary>
        /// Drive the processing after the conflict table file scripting.
        /// </summary>
        protected override void DoPostConflictTableScriptGenerationProcessing()
        {
            if (!m_MergeSnapshotProvider.GeneratingDynamicSnapshot)
            {
                // Set conflict script 
                // Just need to set the conflict table here, because our dynamic snapshot 
                // will always to a complete refresh which includes the conflict script as part of the schema.
                ExecuteDiscardResults(new AgentCore.CommandSetupDelegate(SetupSetConflictTableCommand));
            }
        }

    }
}
