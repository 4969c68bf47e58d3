/*
 * Version-specific main-thread provider whose enumerator yields ShilohPrepareMergeArticleWorkItem
 * objects. Article selection comes from the base enumerator: table-based articles whose Status is
 * not Active.
 */
using System.Collections;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal sealed class ShilohPrepareMergeArticleMainThreadProvider : BasePrepareMergeArticleMainThreadProvider
    {
        //
        // The constructors.
        //

        private ShilohPrepareMergeArticleMainThreadProvider()
          : base()
        {
        }

        public ShilohPrepareMergeArticleMainThreadProvider(MergeSnapshotProvider snapshotProvider, SqlConnection connection)
          : base(snapshotProvider, connection)
        {
        }

        /// <summary>
        /// Each call returns a fresh enumerator over the snapshot provider's article list, so
        /// enumerating twice produces a second set of work items.
        /// </summary>
        public override IEnumerator GetEnumerator()
        {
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
                // m_SnapshotProvider here is the enumerator's own field, set by its base
                // constructor.
                return new ShilohPrepareMergeArticleWorkItem(article, m_SnapshotProvider);
            }
        }
    }
}
