/*
 * Work item whose version-specific step runs three stored procedures in turn, sp_MSaddguidcolumn,
 * sp_MSaddguidindex and sp_MSaddmergetriggers, inside the base class's locked transaction.
 * DoVersionSpecificMergeArticlePreparation first fixes a set of session options on the connection.
 * It then runs the three commands through delegates from the nested queries manager and finally
 * sets ANSI_NULLS OFF. The manager builds each command on the connection it was given, so all
 * three run on the transaction's connection.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Security.Cryptography;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal sealed class SphinxPrepareMergeArticleWorkItem : PrepareMergeArticleWorkItem
    {
        //
        // The constructors.
        //

        private SphinxPrepareMergeArticleWorkItem()
          : base()
        {
        }

        public SphinxPrepareMergeArticleWorkItem(MergeArticle article, MergeSnapshotProvider snapshotProvider)
          : base(article, snapshotProvider)
        {
        }

        //
        // The internal interface-related classes.
        //

        internal interface IPrepareMergeArticleQueriesManager
        {
            void CreateAddRowGuidColCommand(out SqlCommand command);
            void CreateAddRowGuidIndexCommand(out SqlCommand command);
            void CreateAddMergeTriggersCommand(out SqlCommand command);
        }

        internal class PrepareMergeArticleQueriesManager : IPrepareMergeArticleQueriesManager
        {
            private MergeArticle m_Article;
            private string m_strPublication;
            private SqlConnection m_Connection;

            public PrepareMergeArticleQueriesManager(MergeArticle article, string strPublication, SqlConnection connection)
            {
                m_Article = article;
                m_strPublication = strPublication;
                m_Connection = connection;
            }

            //
            // sp_MSaddguidcolumn
            //

            public void CreateAddRowGuidColCommand(out SqlCommand command)
            {
                // Passes owner and table name as separate parameters; the index command below
                // takes the same pair.
                command = new SqlCommand("sp_MSaddguidcolumn", m_Connection);

                command.CommandType = CommandType.StoredProcedure;

                SqlParameter paramSourceOwner = command.Parameters.Add("@source_owner", SqlDbType.NVarChar, 128);
                paramSourceOwner.Value = m_Article.SourceObjectOwner;

                SqlParameter paramSourceTable = command.Parameters.Add("@source_table", SqlDbType.NVarChar, 128);
                paramSourceTable.Value = m_Article.SourceObjectName;
            }

            //
            // sp_MSaddguidindex
            //

            public void CreateAddRowGuidIndexCommand(out SqlCommand command)
            {
                command = new SqlCommand("sp_MSaddguidindex", m_Connection);

                command.CommandType = CommandType.StoredProcedure;

                SqlParameter paramSourceOwner = command.Parameters.Add("@source_owner", SqlDbType.NVarChar, 128);
                paramSourceOwner.Value = m_Article.SourceObjectOwner;

                SqlParameter paramSourceTable = command.Parameters.Add("@source_table", SqlDbType.NVarChar, 128);
                paramSourceTable.Value = m_Article.SourceObjectName;
            }

            //
            // sp_MSaddmergetriggers
            //

            public void CreateAddMergeTriggersCommand(out SqlCommand command)
            {
                // Unlike the other two commands, @source_table here gets the square-bracket quoted
                // owner-qualified name rather than the bare table name, and no owner parameter is
                // sent.
                command = new SqlCommand("sp_MSaddmergetriggers", m_Connection);

                command.CommandType = CommandType.StoredProcedure;

                SqlParameter paramSourceTable = command.Parameters.Add("@source_table", SqlDbType.NVarChar, 128);
                paramSourceTable.Value = Utilities.GetSquareBracketQuotedQualifiedName(m_Article.SourceObjectName, m_Article.SourceObjectOwner);
            }

            /// <summary>
            /// Each of these three properties returns a new delegate bound to this manager, for
            /// ExecuteDiscardResults to invoke when it needs the command.
            /// </summary>
            public AgentCore.CommandSetupDelegate AddRowGuidColCommandSetupDelegate
            {
                get
                {
                    return new AgentCore.CommandSetupDelegate(this.CreateAddRowGuidColCommand);
                }
            }

            public AgentCore.CommandSetupDelegate AddRowGuidIndexCommandSetupDelegate
            {
                get
                {
                    return new AgentCore.CommandSetupDelegate(this.CreateAddRowGuidIndexCommand);
                }
            }

            public AgentCore.CommandSetupDelegate AddMergeTriggersCommandSetupDelegate
            {
                get
                {
                    return new AgentCore.CommandSetupDelegate(this.CreateAddMergeTriggersCommand);
                }
            }
        }

        protected override void DoVersionSpecificMergeArticlePreparation(SqlConnection connection)
        {
            // The manager captures the connection passed in, which is the transaction's
            // connection, and the publication from the agent cast to string. The publication is
            // stored, but none of the three commands sends it.
            PrepareMergeArticleQueriesManager prepareMergeArticleQueriesManager =
              new PrepareMergeArticleQueriesManager(m_Article, (string)m_SnapshotProvider.m_SnapshotGenerationAgent.m_Publication, connection);

            // These settings apply to the session on this connection, so they are in effect for
            // every procedure call that follows in this method.
            ExecuteAdHocQueryDiscardResults("SET ANSI_NULLS ON", connection);

            // All options are named even though ansi_nulls is covered in the above statement,
            // so that the loading options are fixed explicitly.
            ExecuteAdHocQueryDiscardResults("SET ARITHABORT ON " +
                            "SET NUMERIC_ROUNDABORT OFF " +
                            "SET ANSI_WARNINGS ON " +
                            "SET CONCAT_NULL_YIELDS_NULL ON " +
                            "SET QUOTED_IDENTIFIER ON " +
                            "SET ANSI_NULLS ON " +
                            "SET ANSI_PADDING ON", connection);

            // A timeout of 0 is passed for the column and index steps, while the trigger step
            // after them uses the overload without a timeout argument.
            ExecuteDiscardResults(prepareMergeArticleQueriesManager.AddRowGuidColCommandSetupDelegate, 0);    // Infinite time-out

            ExecuteDiscardResults(prepareMergeArticleQueriesManager.AddRowGuidIndexCommandSetupDelegate, 0);  // Infinite time-out

            ExecuteDiscardResults(prepareMergeArticleQueriesManager.AddMergeTriggersCommandSetupDelegate);

            // ANSI_NULLS is left OFF on the connection afterwards, whatever it was before this
            // method. If any earlier step throws, this line is not reached and ANSI_NULLS stays
            // ON.
            ExecuteAdHocQueryDiscardResults("SET ANSI_NULLS OFF", connection);
        }
    }
}
