/*
 * Exposes an array of article wrappers as a non-generic enumerable whose items come out as
 * MergeArticle. Each GetEnumerator call creates a fresh MergeTableArticlesEnumerator over the same
 * array. The enumerator reuses the base table-article iteration and overrides only how the current
 * element is returned.
 */
using System.Collections;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using Microsoft.SqlServer.Replication;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    //
    // Merge Snapshot Commands Enumeration
    //
    internal struct MergeTableArticlesCollection : IEnumerable
    {
        public MergeTableArticlesCollection(SqlServerSnapshotProvider.BaseArticleWrapper[] articleList)
        {
            this.m_ArticleList = articleList;
        }

        public IEnumerator GetEnumerator()
        {
            return new MergeTableArticlesEnumerator(m_ArticleList);
        }
        
        private SqlServerSnapshotProvider.BaseArticleWrapper[] m_ArticleList;

        private class MergeTableArticlesEnumerator : SqlServer.TableArticlesEnumerator
        {
            private MergeTableArticlesEnumerator()
            {
            }

            public MergeTableArticlesEnumerator(SqlServerSnapshotProvider.BaseArticleWrapper[] articleList) : base(articleList)
            {
            }

            protected override object ReturnCurrentObject()
            {
                // Converts the current wrapper to Article and then to MergeArticle before
                // returning it, so callers receive merge articles.
                return (MergeArticle)(Article)m_ArticleList[m_CurrentIndex];
            }
        }
    }
}
