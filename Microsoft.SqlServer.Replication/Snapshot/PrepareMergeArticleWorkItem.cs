/*
 * Base work item that prepares one merge article's source table inside a retryable transaction.
 * PrepareMergeArticle builds the quoted table name, logs, times the work and hands
 * MergeArticlePreparationTransaction to RetryableSqlServerTransactionManager. That transaction
 * first takes a table lock by selecting no rows with TABLOCK HOLDLOCK. It then calls the
 * subclass's DoVersionSpecificMergeArticlePreparation on the same connection. The protected
 * helpers route queries and log messages through the snapshot agent reached from
 * m_SnapshotProvider.
 */
using System;
using System.Globalization;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Security.Cryptography;

using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal abstract class PrepareMergeArticleWorkItem : WorkItem
    {
        //
        // The data members.
        //

        protected MergeArticle m_Article;
        protected MergeSnapshotProvider m_SnapshotProvider;

        /// <summary>
        /// Set at the start of PrepareMergeArticle, before the transaction runs, because the
        /// deadlock message reads it.
        /// </summary>
        protected string m_FullyQualifiedTableName;         // This is not initialized in the m_Article.

        /// <summary>
        /// Runs inside the transaction after the lock query, on the connection the transaction
        /// uses.
        /// </summary>
        protected abstract void DoVersionSpecificMergeArticlePreparation(SqlConnection connection);

        //
        // The constructors.
        //

        protected PrepareMergeArticleWorkItem() : base()
        {
        }

        /// <summary>
        /// A null article throws ArgumentNullException; snapshotProvider is stored unchecked, yet
        /// later calls need it for the agent, the timer repository and progress tracking.
        /// </summary>
        public PrepareMergeArticleWorkItem(MergeArticle article, MergeSnapshotProvider snapshotProvider)
        {
            if (null == article)
            {
                throw new ArgumentNullException("article");
            }

            m_Article = article;
            m_SnapshotProvider = snapshotProvider;
        }

        //
        // The methods.
        //

        private void MergeArticlePreparationTransaction(SqlConnection connection)
        {
            //
            // Query the source table with TABLOCK HOLDLOCK so that the table remains locked
            // until the transaction ends.

            ExecuteAdHocQueryDiscardResults(string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WITH (TABLOCK HOLDLOCK) WHERE 1 = 2", Utilities.GetSquareBracketQuotedQualifiedName(m_Article.SourceObjectName, m_Article.SourceObjectOwner)), connection);

            //
            // Now do anything that versions need to do within this transaction.
            //

            DoVersionSpecificMergeArticlePreparation(connection);
        }

        private void LogMessageOnDeadlock(int retryDelay)
        {
            // retryDelay is divided by 1000 with integer division, so 2500 is logged as 2.
            LogMessage(StringResources.PrepareMergeArticleDeadlockVictim, m_FullyQualifiedTableName, retryDelay / 1000);
        }

        public void PrepareMergeArticle(SqlConnection connection)
        {
            m_FullyQualifiedTableName = Utilities.GetSquareBracketQuotedQualifiedName(m_Article.SourceObjectName, m_Article.SourceObjectOwner);

            LogMessage(StringResources.INITSYNC_GENERATEGUIDS, m_FullyQualifiedTableName);

            // The timer is stopped only when ExecuteTransaction returns; if it throws, Stop and
            // the two progress reports are skipped.
            PerformanceTimer timerTransaction = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(new string[] { string.Format(CultureInfo.InvariantCulture, "Article:{0}", m_Article.Name), "Merge Article Preparation" });

            RetryableSqlServerTransactionManager rTransactionManager =
              new RetryableSqlServerTransactionManager(new RetryableSqlServerTransactionManager.TransactionDelegate(MergeArticlePreparationTransaction),
                                                       new RetryableSqlServerTransactionManager.DeadlockEncounteredDelegate(this.LogMessageOnDeadlock),
                                                       connection, AgentCore);
            rTransactionManager.ExecuteTransaction();
            timerTransaction.Stop();

            // Two task completions are reported for the article, and only after the transaction
            // has succeeded.
            ProgressTracker.ReportTaskCompletion(m_Article.Name, TaskID.INITSYNC_TASK_ARWGUID);
            ProgressTracker.ReportTaskCompletion(m_Article.Name, TaskID.INITSYNC_TASK_RLTRG);
        }

        protected AgentCore AgentCore
        {
            get
            {
                return m_SnapshotProvider.m_SnapshotGenerationAgent;
            }
        }

        protected int ExecuteAdHocQueryDiscardResults(string strQuery, SqlConnection connection)
        {
            return AgentCore.ExecuteAdHocQueryDiscardResults(strQuery, connection);
        }

        /// <summary>
        /// The delegate supplies the command and its connection, which is why no connection
        /// argument is taken here.
        /// </summary>
        protected int ExecuteDiscardResults(AgentCore.CommandSetupDelegate commandSetupDelegate, int queryTimeout)
        {
            return AgentCore.ExecuteDiscardResults(commandSetupDelegate, queryTimeout);
        }

        protected int ExecuteDiscardResults(AgentCore.CommandSetupDelegate commandSetupDelegate)
        {
            return AgentCore.ExecuteDiscardResults(commandSetupDelegate);
        }

        protected void LogMessage(TaggedStringResource taggedStringResource, params object[] argumentList)
        {
            AgentCore.LogMessage(taggedStringResource, argumentList);
        }

        protected ProgressTracker ProgressTracker
        {
            get
            {
                return m_SnapshotProvider.ProgressTracker;
            }
        }
    }
}
