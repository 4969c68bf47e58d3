/*
 * Main-thread side of merge article preparation: it enumerates the snapshot provider's article
 * list as PrepareMergeArticleWorkItem objects and creates worker thread providers that run them.
 * Each worker gets its own PrepareMergeArticleThreadProvider, numbered from the shared
 * SequenceNumberDispenser. The main provider uses the connection handed to its constructor, and
 * its Dispose leaves that connection open. The nested BaseWorkItemEnumerator decides which
 * articles become work items, and each version-specific subclass picks the concrete work item
 * type.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal abstract class BasePrepareMergeArticleMainThreadProvider : PrepareMergeArticleThreadProvider, ISphinxPrepareMergeArticlesMainThreadProvider
    {
        //
        // The data members.
        //

        private SequenceNumberDispenser m_SequenceNumberDispenser = new SequenceNumberDispenser();

        //
        // The constructors.
        //

        protected BasePrepareMergeArticleMainThreadProvider()
          : base()
        {
        }

        protected BasePrepareMergeArticleMainThreadProvider(MergeSnapshotProvider snapshotProvider, SqlConnection connection)
          : base(snapshotProvider, connection)
        {
        }

        //
        // The methods.
        //

        public IWorkerThreadProvider CreateWorkerThreadProvider()
        {
            // The dispenser's conversion to ulong supplies the number that appears in the new
            // worker's connection name.
            return new PrepareMergeArticleThreadProvider(m_SnapshotProvider, (ulong)m_SequenceNumberDispenser);
        }

        public abstract IEnumerator GetEnumerator();

        /// <summary>
        /// Does not dispose m_Connection, unlike the base class's Dispose, so the caller that
        /// passed the connection in keeps ownership of it.
        /// </summary>
        public override void Dispose()
        {
        }

        //
        // The nested classes.
        //

        internal abstract class BaseWorkItemEnumerator : SqlServer.TableArticlesEnumerator
        {
            protected MergeSnapshotProvider m_SnapshotProvider = null;

            //
            // The constructors.
            //

            protected BaseWorkItemEnumerator()
              : base()
            {
            }

            public BaseWorkItemEnumerator(MergeSnapshotProvider snapshotProvider)
              : base(snapshotProvider.m_ArticleList)
            {
                m_SnapshotProvider = snapshotProvider;
            }

            //
            // The methods.
            //

            public override bool MoveNext()
            {
                // Advances one article per pass before reading it and stops on the first
                // table-based article whose Status is not Active. With three articles and the
                // index at 0, it checks indexes 1 and 2; if neither matches, m_bReachedEnd is set
                // and the index is left at 2.
                Debug.Assert(m_CurrentIndex < m_ArticleListLength);

                while (m_CurrentIndex < m_ArticleListLength - 1)
                {
                    MergeArticle currentArticle = (MergeArticle)(m_ArticleList[++m_CurrentIndex]);

                    if (((currentArticle.Type == ArticleOptions.TableBased)) &&
                        ((currentArticle.Status != MergeArticleState.Active)))
                    {
                        return true;
                    }
                    Debug.Assert(m_CurrentIndex < m_ArticleListLength);
                }

                m_bReachedEnd = true;

                Debug.Assert(m_CurrentIndex == (m_ArticleListLength - 1));

                return false;
            }

            /// <summary>
            /// Wraps the article at the current index in the work item type chosen by the subclass.
            /// </summary>
            protected override Object ReturnCurrentObject()
            {
                return this.CreateVersionSpecificPrepareMergeArticleWorkItem((MergeArticle)(m_ArticleList[m_CurrentIndex]));
            }

            //
            // The abstract methods.
            //

            protected abstract PrepareMergeArticleWorkItem
              CreateVersionSpecificPrepareMergeArticleWorkItem(MergeArticle article);
        }
    }
}
