/*
 * Version-specific main-thread provider whose enumerator yields SphinxPrepareMergeArticleWorkItem
 * objects, which run three separate stored procedures per article. Articles are chosen by the base
 * enumerator: table-based with a Status other than Active.
 */
using System.Collections;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal sealed class SphinxPrepareMergeArticleMainThreadProvider : BasePrepareMergeArticleMainThreadProvider
    {
        //
        // The constructors.
        //

        private SphinxPrepareMergeArticleMainThreadProvider()
          : base()
        {
        }

        public SphinxPrepareMergeArticleMainThreadProvider(MergeSnapshotProvider snapshotProvider, SqlConnection connection)
          : base(snapshotProvider, connection)
        {
        }

        public override IEnumerator GetEnumerator()
        {
            // Returns a new enumerator on each call, built over the snapshot provider's article
            // list.
            return new WorkItemEnumerator(m_SnapshotProvider);
        }

        //
        // The nested classes.
        //

        private sealed class WorkItemEnumerator : BaseWorkItemEnumerator
        {
            //
            // The constructors.
            //

            private WorkItemEnumerator()
              : base()
            {
            }

            public WorkItemEnumerator(MergeSnapshotProvider snapshotProvider)
              : base(snapshotProvider)
            {
            }

            protected override PrepareMergeArticleWorkItem 
                CreateVersionSpecificPrepareMergeArticleWorkItem(MergeArticle article)
            {
                // Only the work item type differs from the other version-specific enumerators.
                return new SphinxPrepareMergeArticleWorkItem(article, m_SnapshotProvider);
            }
        }
    }
}
