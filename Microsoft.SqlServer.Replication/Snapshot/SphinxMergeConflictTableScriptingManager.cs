using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Conflict table scripter. It applies the scripted content directly to the publisher with a stored procedure call.
    /// </summary>
    internal class SphinxMergeConflictTableScriptingManager : BaseMergeConflictTableScriptingManager
    {
        /// <summary>
        /// The private constructor blocks creating an instance without a provider, scripter,
        /// article and table.
        /// </summary>
        private SphinxMergeConflictTableScriptingManager()
        {
        }

        public SphinxMergeConflictTableScriptingManager(MergeSnapshotProvider mergeSnapshotProvider, Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper article, Table smoTable)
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

            // Only the source object is sent, so the lookup is not scoped by publication.
            SqlParameter param = command.Parameters.Add("@source_object", SqlDbType.NChar, 517);
            param.Value = Utilities.GetSquareBracketQuotedQualifiedName(article.SourceObjectName, article.SourceObjectOwner);
        }

        /// <summary>
        /// Setup the command for setting the conflict script in the target publisher database.
        /// </summary>
        /// <param name="command">The SqlCommand object needs to be filled in to activate the script state for the conflict table.</param>
        /// <remarks>
        /// This SqlCommand cannot returned, because it has reference to an underlying SqlConnection object.
        /// </remarks>
        private void SetupSetConflictScriptCommand(out SqlCommand command)
        {
            // The stored procedure gets the path of the scripted conflict table file and applies
            // it at the publisher itself.
            command = new SqlCommand(Utilities.cSpMSSetConflictScript, m_Connection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter param = command.Parameters.Add("@publication", SqlDbType.NChar, 4 * (int)TypeSize.SQL_SYSNAME);
            param.Value = m_MergeSnapshotProvider.m_MergePublication.Name;

            param = command.Parameters.Add("@article", SqlDbType.NChar, 4 * (int)TypeSize.SQL_SYSNAME);
            param.Value = m_Article.Name;

            param = command.Parameters.Add("@conflict_script", SqlDbType.NChar, 4 * (int)TypeSize.MAXPATH);
            // The path is built from the article and the ConflictTable extension, so it must
            // resolve to the file the scripting step wrote.
            param.Value = m_MergeSnapshotProvider.ConstructArticleFileCommandPath(m_Article, ArticleScriptExtensions.ConflictTable);

            // Login and password are added only under SQL Server authentication. In every other
            // mode neither parameter is sent.
            if (m_MergeSnapshotProvider.m_SnapshotGenerationAgent.m_PublisherSecurityMode == SecurityMode.Standard)//security mode, sql server authentication.
            {
                param = command.Parameters.Add("@login", SqlDbType.NChar, 4 * (int)TypeSize.SQL_SYSNAME);
                param.Value = m_MergeSnapshotProvider.m_SnapshotGenerationAgent.m_PublisherLogin.Value;

                param = command.Parameters.Add("@password", SqlDbType.NChar, 4 * (int)TypeSize.MAXPATH);
                // The stored password is unpacked only at this point, as the command is being set
                // up.
                param.Value = m_MergeSnapshotProvider.m_SnapshotGenerationAgent.m_PublisherPassword.GetUnpackedString();
            }
        }

        private void SetupSetConflictTableCommand(out SqlCommand command)
        {
            command = new SqlCommand(cSpMSSetConflictTable, m_Connection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter param = command.Parameters.Add("@article", SqlDbType.NChar, 128);
            param.Value = m_Article.Name;

            param = command.Parameters.Add("@conflict_table", SqlDbType.NChar, 128);
            param.Value = m_strConflictTableName;
        }



        /// <summary>
        /// Drive the processing after the conflict table file scripting.
        /// </summary>
        protected override void DoPostConflictTableScriptGenerationProcessing()
        {
            // Set conflict script 
            ExecuteDiscardResults(new AgentCore.CommandSetupDelegate(SetupSetConflictScriptCommand));
            // This runs after the conflict script call and regardless of dynamic snapshot. If the
            // script call throws, the table name is never recorded.
            ExecuteDiscardResults(new AgentCore.CommandSetupDelegate(SetupSetConflictTableCommand));
        }
    }
}
