/*
 * Runs the bcp export of each table article as a work item on worker threads.
 * BcpOutMainThreadProvider turns the snapshot provider's article list into BcpOutWorkItem objects
 * and creates extra BcpOutThreadProvider instances numbered from its SequenceNumberDispenser. Each
 * provider builds its own IBcpOutProvider in Initialize, which has to run before DoWork exports
 * data. DoWork builds the article's .bcp file path and either exports rows or writes an empty
 * file. It then times and logs the result and hands the file to the snapshot provider's
 * post-processing with a progress completion delegate.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Replication.Snapshot;

namespace Microsoft.SqlServer.Replication.Snapshot.SqlServer
{
    internal class BcpOutThreadProvider : BaseWorkerThreadProvider
    {
        protected SqlServerSnapshotProvider m_SnapshotProvider;
        protected IBcpOutProvider m_BcpOutProvider;
        /// <summary>
        /// Used only to label this thread's bcp provider; the main provider is number 0.
        /// </summary>
        ulong m_BcpThreadSequenceNumber;

        #region Constructor
        protected BcpOutThreadProvider()
        { }
        public BcpOutThreadProvider(SqlServerSnapshotProvider snapshotProvider,
                                    ulong bcpThreadSequenceNumber)
        {
            m_SnapshotProvider = snapshotProvider;
            m_BcpThreadSequenceNumber = bcpThreadSequenceNumber;
        }
        #endregion Constructor

        #region Logging
        private void LogMessage(TaggedStringResource stringResource,
                                params object[] argumentList)
        {
            AgentCore.LogMessage(stringResource, argumentList);
        }
        private void LogMessage(long deliveredCommands,
                                 int duration,
                                 TaggedStringResource stringResource,
                                 params object[] argumentList)
        {
            m_SnapshotProvider.LogMessage(deliveredCommands,
                                          duration,
                                          stringResource,
                                          argumentList);
        }
        #endregion Logging

        private ProgressTracker ProgressTracker
        {
            get { return m_SnapshotProvider.ProgressTracker; }
        }

        #region Overrides from BaseWorkerThreadProvider
        /// <summary>
        /// The label reads, for example, "Snapshot BCP thread #2 for publication Sales", with the
        /// publication name contracted to fit 45 characters.
        /// </summary>
        public override void Initialize()
        {
            m_BcpOutProvider = m_SnapshotProvider.InstantiateBcpOutProvider(
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                              "Snapshot BCP thread #{0} for publication {1}",
                              m_BcpThreadSequenceNumber,
                              Utilities.ContractStringToFit(
                                            m_SnapshotProvider.m_BasePublication.Name,
                                            45)));
        }
        public override void DoWork(WorkItem workItem)
        {
            BcpOutWorkItem bcpItem = (BcpOutWorkItem)workItem;
            string snapFileName = m_SnapshotProvider.ConstructArticleFilePath(bcpItem.Article, ".bcp");
            long rowCount = 0;

            LogMessage(StringResources.INITSYNC_BEGINBCP,
                        bcpItem.Article.Name);

            // The wrapper is cast to Article to reach the source object's name and owner; any
            // other wrapper type fails the cast.
            Article articleWrapper = (Article)(bcpItem.Article);

            // The timer is keyed by article name and stage, and it counts rows.
            PerformanceTimer timer =
                 m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                       new string[]{
                            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                          "Article:{0}",
                                          articleWrapper.Name),
                            "Bcp File Generation"},
                       "rows");


            //simply create an empty file if NoBcp option is specified
            if( (bool)m_SnapshotProvider.m_SnapshotGenerationAgent.m_NoBcpData)
            {
                // When the agent's no-data option is set, rowCount stays 0, so the log and timer
                // report zero rows.
                SnapshotProvider.CreateEmptyFile(snapFileName);
            }
            else
            {
                // The snapshot object is exported, while the bracket-quoted source name is passed
                // alongside as the qualified base name.
                rowCount = m_BcpOutProvider.BcpOut(
                            bcpItem.Article.SnapshotObjectName,
                            bcpItem.Article.SnapshotObjectOwner,
                            Utilities.GetSquareBracketQuotedQualifiedName(
                                        articleWrapper.SourceObjectName,
                                        articleWrapper.SourceObjectOwner),
                            bcpItem.Article.UnicodeConversion,
                            snapFileName,
                            bcpItem.Article.BcpLoadOrderingHint);
            }

            timer.Stop(rowCount);

            LogMessage(
                        (int)rowCount,
                        timer.Duration.Seconds,
                        StringResources.INITSYNC_BCP,
                        bcpItem.Article.Name,
                        rowCount);

            // Post-processing is timed under the same article and stage labels plus its own step.
            // The delegate marks the bcp-generation task done for this article in the progress
            // tracker.
            m_SnapshotProvider.ProcessGeneratedFile(
                        new string[]{
                            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                          "Article:{0}",
                                          articleWrapper.Name),
                            "Bcp File Generation",
                            "Post File Generation Processing"},
                        snapFileName,
                        this.ProgressTracker.CreateTaskCompletionDelegate(
                                                bcpItem.Article.Name,
                                                TaskID.INITSYNC_TASK_BCPGEN));
        }
        public override void Dispose()
        {
            // The null check covers a provider whose Initialize never ran.
            if(m_BcpOutProvider != null)
                m_BcpOutProvider.Dispose();
        }
        public override AgentCore AgentCore
        {
            get { return m_SnapshotProvider.m_SnapshotGenerationAgent; }
        }
        
        #endregion
    }
    internal class BcpOutMainThreadProvider : BcpOutThreadProvider, 
                                              IMainWorkerThreadProvider
    {
        /// <summary>
        /// Hands out worker thread numbers for this publication's bcp threads.
        /// </summary>
        SequenceNumberDispenser m_SequenceNumberDispenser = 
                                    new SequenceNumberDispenser();
        BcpOutMainThreadProvider()
        { }
        public BcpOutMainThreadProvider(SqlServerSnapshotProvider snapshotProvider)
            :base(snapshotProvider, 0)
        {
            // One number is drawn in the constructor, so workers are not handed the value taken
            // here.
            m_SequenceNumberDispenser.GetNext();
        }

        #region IMainWorkerThreadProvider member
        public IWorkerThreadProvider CreateWorkerThreadProvider()
        {
            // Each new worker gets the number obtained by converting the shared dispenser to
            // ulong.
            return new BcpOutThreadProvider(m_SnapshotProvider,
                                            (ulong)m_SequenceNumberDispenser);
        }
        #endregion IMainWorkerThreadProvider member

        #region IEnumerable member
        public System.Collections.IEnumerator GetEnumerator()
        {
            // Each call starts a fresh enumeration over the snapshot provider's current article
            // list.
            return new WorkItemEnumerator(m_SnapshotProvider.m_ArticleList);
        }
        #endregion IEnumerable member

        private class WorkItemEnumerator : TableArticlesEnumerator
        {
            private WorkItemEnumerator()
            { }
            public WorkItemEnumerator(SqlServerSnapshotProvider.BaseArticleWrapper[] articleList)
                : base(articleList)
            { }
            protected override object ReturnCurrentObject()
            {
                // Wraps the article at the current position into a work item for DoWork.
                return new BcpOutWorkItem(m_ArticleList[m_CurrentIndex]);
            }
        }
    }

    /// <summary>
    /// Carries one article from the enumerator to a worker thread's DoWork.
    /// </summary>
    internal class BcpOutWorkItem : WorkItem 
    {
        private SqlServerSnapshotProvider.BaseArticleWrapper m_Article;

        private BcpOutWorkItem()
        { }
        public BcpOutWorkItem(SqlServerSnapshotProvider.BaseArticleWrapper article)
        {
            m_Article = article;
        }
        public SqlServerSnapshotProvider.BaseArticleWrapper Article
        {
            get { return m_Article; }
        }
    }
}
