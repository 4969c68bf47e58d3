/*
 * Version-specific main-thread provider whose enumerator replaces the base article filter with its
 * own MoveNext. That MoveNext accepts every table-based article regardless of Status. Each
 * accepted article becomes a ShilohPrepareMergeArticleWorkItem, so its preparation is the single
 * sp_MSprepare_mergearticle call.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal sealed class YukonPrepareMergeArticleMainThreadProvider : BasePrepareMergeArticleMainThreadProvider
    {
        //
        // The constructors.
        //

        private YukonPrepareMergeArticleMainThreadProvider()
          : base()
        {
        }

        public YukonPrepareMergeArticleMainThreadProvider(MergeSnapshotProvider snapshotProvider, SqlConnection connection)
          : base(snapshotProvider, connection)
        {
        }

        public override IEnumerator GetEnumerator()
        {
            // Returns a new enumerator over the snapshot provider's article list on each call.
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

            //
            // The methods.
            //

            public override bool MoveNext()
            {
                Debug.Assert(m_CurrentIndex < m_ArticleListLength);

                // Same stepping as the base MoveNext (pre-increment, read, test) but without the
                // Status check. With articles [non-table, table, non-table] and the index at -1,
                // it returns true at index 1. On the next call it checks index 2, finds no table,
                // sets m_bReachedEnd and leaves the index at 2.
                while (m_CurrentIndex < m_ArticleListLength - 1)
                {
                    MergeArticle currentArticle = (MergeArticle)(m_ArticleList[++m_CurrentIndex]);

                    if ((currentArticle.Type == ArticleOptions.TableBased))
                    {
                        return true;
                    }
                    Debug.Assert(m_CurrentIndex < m_ArticleListLength);
                }

                m_bReachedEnd = true;

                Debug.Assert(m_CurrentIndex == (m_ArticleListLength - 1));

                return false;
            }

            protected override PrepareMergeArticleWorkItem 
                CreateVersionSpecificPrepareMergeArticleWorkItem(MergeArticle article)
            {
                return new ShilohPrepareMergeArticleWorkItem(article, m_SnapshotProvider);
            }
        }
    }
}
