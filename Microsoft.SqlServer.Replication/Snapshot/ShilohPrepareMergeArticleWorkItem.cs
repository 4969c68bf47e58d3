/*
 * Work item whose version-specific step is one stored procedure call, sp_MSprepare_mergearticle,
 * made inside the base class's locked transaction. The nested query manager captures the article,
 * publication and connection. It exposes CreatePrepareMergeArticleCommand as a
 * CommandSetupDelegate that the agent invokes to get the command.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Security.Cryptography;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal sealed class ShilohPrepareMergeArticleWorkItem : PrepareMergeArticleWorkItem
    {
        //
        // The constructors.
        //

        private ShilohPrepareMergeArticleWorkItem()
          : base()
        {
        }

        public ShilohPrepareMergeArticleWorkItem(MergeArticle article, MergeSnapshotProvider snapshotProvider)
          : base(article, snapshotProvider)
        {
        }

        //
        // The internal interface-related classes.
        //

        internal interface IPrepareMergeArticleQueryManager
        {
            void CreatePrepareMergeArticleCommand(out SqlCommand command);
        }

        internal class PrepareMergeArticleQueryManager : IPrepareMergeArticleQueryManager
        {
            private MergeArticle m_Article;
            private string m_strPublication;
            private SqlConnection m_Connection;

            public PrepareMergeArticleQueryManager(MergeArticle article, string strPublication, SqlConnection connection)
            {
                m_Article = article;
                m_strPublication = strPublication;
                m_Connection = connection;
            }

            //
            // sp_MSprepare_mergearticle
            //

            public void CreatePrepareMergeArticleCommand(out SqlCommand command)
            {
                // The command is created on the connection given to the manager, which is the
                // transaction's connection passed into DoVersionSpecificMergeArticlePreparation.
                command = new SqlCommand("sp_MSprepare_mergearticle", m_Connection);

                command.CommandType = CommandType.StoredProcedure;

                SqlParameter paramSourceOwner = command.Parameters.Add("@source_owner", SqlDbType.NVarChar, 128);
                paramSourceOwner.Value = m_Article.SourceObjectOwner;

                SqlParameter paramSourceTable = command.Parameters.Add("@source_table", SqlDbType.NVarChar, 128);
                paramSourceTable.Value = m_Article.SourceObjectName;

                SqlParameter paramPub = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                paramPub.Value = m_strPublication;

                // Unlike the two name parameters above, this one carries the owner-qualified name
                // in square-bracket quoted form, with a larger size than their 128.
                SqlParameter paramQualifiedTablename = command.Parameters.Add("@qualified_tablename", SqlDbType.NVarChar, 517);
                paramQualifiedTablename.Value = Utilities.GetSquareBracketQuotedQualifiedName(m_Article.SourceObjectName, m_Article.SourceObjectOwner);
            }

            /// <summary>
            /// A new delegate is created on each read; it is bound to this manager instance and the
            /// fields it stored.
            /// </summary>
            public AgentCore.CommandSetupDelegate PrepareMergeArticleCommandSetupDelegate
            {
                get
                {
                    return new AgentCore.CommandSetupDelegate(this.CreatePrepareMergeArticleCommand);
                }
            }
        }

        /// <summary>
        /// The publication comes from the agent's m_Publication cast to string; the call below uses
        /// the ExecuteDiscardResults overload without a timeout argument.
        /// </summary>
        protected override void DoVersionSpecificMergeArticlePreparation(SqlConnection connection)
        {
            PrepareMergeArticleQueryManager prepareMergeArticleQueryManager =
              new PrepareMergeArticleQueryManager(m_Article, (string)m_SnapshotProvider.m_SnapshotGenerationAgent.m_Publication, connection);

            ExecuteDiscardResults(prepareMergeArticleQueryManager.PrepareMergeArticleCommandSetupDelegate);
        }
    }
}
