/*
 * Provides non-generic enumerators that walk an article list in order and yield only the entries
 * that pass a filter, plus IEnumerable factories so these lists can be used directly in foreach.
 * SortedArticlesEnumerator walks an ArrayList of published objects and yields those flagged as
 * article objects that also pass the overridable ArticleSatisfiesFilteringCriteria hook. The
 * nested table variant narrows that hook to table articles. TableArticlesEnumerator applies the
 * table test to an array of article wrappers. Each GetEnumerator call builds a new enumerator
 * positioned before the first element, so separate loops never share a position.
 */
using System;
using System.Collections;

namespace Microsoft.SqlServer.Replication.Snapshot.SqlServer
{
	/// <summary>
	/// SQLEnumerators.
	/// </summary>
	internal class SortedArticlesEnumerator : IEnumerator
	{
		/// <summary>
		/// The caller's list is held by reference, not copied.
		/// </summary>
		protected ArrayList			m_FullSortedPublishedObjectList;
		protected int				m_CurrentIndex;
		/// <summary>
		/// The count is captured once at construction, so entries appended to the list afterwards
		/// are not visited.
		/// </summary>
		protected int				m_ArticleListLength;
		/// <summary>
		/// This is set once MoveNext runs off the end. Together with an index of -1, it makes
		/// Current throw outside a valid position.
		/// </summary>
		protected bool				m_bReachedEnd;
		
		protected SortedArticlesEnumerator()
		{
		}
		
		public SortedArticlesEnumerator( ArrayList fullSortedPublishedObjectList)
		{
			if ( null == fullSortedPublishedObjectList)
				throw new ArgumentNullException( "fullSortedPublishedObjectList");
			
			m_FullSortedPublishedObjectList = fullSortedPublishedObjectList;
			
			m_CurrentIndex = -1;
			m_ArticleListLength = m_FullSortedPublishedObjectList.Count;
			m_bReachedEnd = false;
		}
		
		/// <summary>
		/// The default accepts every article object, and subclasses override it to narrow the set.
		/// MoveNext calls it only for entries whose IsArticleObject is true, after casting them to
		/// BaseArticleWrapper.
		/// </summary>
		protected virtual bool ArticleSatisfiesFilteringCriteria( SqlServerSnapshotProvider.BaseArticleWrapper article)
		{
			return true;
		}
		
		public void Reset()
		{
			m_CurrentIndex = -1;
			m_bReachedEnd = false;
		}
		
		/// <summary>
		/// Skips ahead to the next qualifying entry. For example, with three entries where only
		/// index 1 is an article, the first call reads index 0, skips it, and returns true at index
		/// 1. The second call reads index 2, skips it, leaves the loop and marks the end.
		/// </summary>
		public bool MoveNext()
		{
			while ( m_CurrentIndex < m_ArticleListLength - 1)
			{
				// The index is advanced inside the indexer expression, so the loop test sees the
				// new position. Every entry must implement ISQLServerBaseArticle, or the cast
				// throws InvalidCastException.
				SqlServerSnapshotProvider.ISQLServerBaseArticle publishedObject
					= (SqlServerSnapshotProvider.ISQLServerBaseArticle) m_FullSortedPublishedObjectList[ m_CurrentIndex = m_CurrentIndex + 1];

				if ( publishedObject.IsArticleObject
					&& ArticleSatisfiesFilteringCriteria( (SqlServerSnapshotProvider.BaseArticleWrapper) publishedObject))
				{
					return true;
				}
			}
			
			// At this point the index sits at the last position. Further calls therefore return
			// false without reading anything until Reset is called.
			m_bReachedEnd = true;
			return false;
		}
		
		public object Current 
		{
			get 
			{
				// An index of -1 means MoveNext has not yet been called since construction or
				// Reset.
				if ( -1 == m_CurrentIndex || m_bReachedEnd)
					throw new InvalidOperationException();
				
				return m_FullSortedPublishedObjectList[ m_CurrentIndex];
			}
		}
	}

	/// <summary>
	/// Each GetEnumerator call returns an independent enumerator over the same shared list.
	/// </summary>
	internal class SortedArticlesEnumeratorFactory : IEnumerable
	{
		private ArrayList m_FullSortedPublishedObjectList;
		
		private SortedArticlesEnumeratorFactory()
		{
		}
		
		public SortedArticlesEnumeratorFactory( ArrayList fullSortedPublishedObjectList)
		{
			if ( null == fullSortedPublishedObjectList)
				throw new ArgumentNullException( "fullSortedPublishedObjectList");
			
			m_FullSortedPublishedObjectList = fullSortedPublishedObjectList;
		}
		
		#region IEnumerable Members

		public System.Collections.IEnumerator GetEnumerator()
		{
			return new SortedArticlesEnumerator( m_FullSortedPublishedObjectList);
		}

		#endregion
	}
	
	
	internal class SortedTableArticlesEnumeratorFactory : IEnumerable
	{
		private class SortedTableArticlesEnumerator : SortedArticlesEnumerator
		{
			private SortedTableArticlesEnumerator()
			{
			}
			
			public SortedTableArticlesEnumerator( ArrayList fullSortedPublishedObjectList)
				: base( fullSortedPublishedObjectList)
			{
			}
			
			/// <summary>
			/// Replaces the accept-all default so that only table articles are yielded. The wrapper
			/// is cast to Article for the test.
			/// </summary>
			protected override bool ArticleSatisfiesFilteringCriteria( SqlServerSnapshotProvider.BaseArticleWrapper article)
			{
				return SqlServerSnapshotProvider.IsTableArticle( (Article) article);
			}
		}
		
		
		private ArrayList m_FullSortedPublishedObjectList;
		
		private SortedTableArticlesEnumeratorFactory()
		{
		}
		
		public SortedTableArticlesEnumeratorFactory( ArrayList fullSortedPublishedObjectList)
		{
			if ( null == fullSortedPublishedObjectList)
				throw new ArgumentNullException( "fullSortedPublishedObjectList");
			
			m_FullSortedPublishedObjectList = fullSortedPublishedObjectList;
		}
		
		#region IEnumerable Members

		public System.Collections.IEnumerator GetEnumerator()
		{
			return new SortedTableArticlesEnumerator( m_FullSortedPublishedObjectList);
		}

		#endregion
	}
	
	
	/// <summary>
	/// Walks a fixed array instead of an ArrayList. The table-article test is built into MoveNext
	/// rather than supplied through a filter hook.
	/// </summary>
	internal class TableArticlesEnumerator : IEnumerator
	{
		protected SqlServerSnapshotProvider.BaseArticleWrapper[]	m_ArticleList;
		protected int					m_CurrentIndex;
		protected int					m_ArticleListLength;
		protected bool					m_bReachedEnd;
		
		protected TableArticlesEnumerator()
		{
		}
		
		public TableArticlesEnumerator( SqlServerSnapshotProvider.BaseArticleWrapper[] articleList)
		{
			if ( null == articleList)
				throw new ArgumentNullException( "articleList");
			
			m_ArticleList = articleList;
			
			m_CurrentIndex = -1;
			m_ArticleListLength = articleList.Length;
			m_bReachedEnd = false;
		}
		
		public void Reset()
		{
			m_CurrentIndex = -1;
			m_bReachedEnd = false;
		}
		
		public virtual bool MoveNext()
		{
			while ( m_CurrentIndex < m_ArticleListLength - 1)
			{
				  // Every element must be an Article, or the cast throws InvalidCastException.
				  Article article = (Article) m_ArticleList[ m_CurrentIndex = m_CurrentIndex + 1];
				
				if ( SqlServerSnapshotProvider.IsTableArticle( article))
					return true;
			}
			
			m_bReachedEnd = true;
			return false;
		}
		
		/// <summary>
		/// Subclasses can override this to yield something derived from the current article instead
		/// of the wrapper itself.
		/// </summary>
		protected virtual object ReturnCurrentObject()
		{
			return m_ArticleList[ m_CurrentIndex];
		}
		
		public virtual object Current 
		{
			get 
			{
				if ( -1 == m_CurrentIndex || m_bReachedEnd)
					throw new InvalidOperationException();
				
				return ReturnCurrentObject();
			}
		}
	}
	
	internal class TableArticlesEnumeratorFactory : IEnumerable
	{
		private SqlServerSnapshotProvider.BaseArticleWrapper[] m_ArticleList;
		
		private TableArticlesEnumeratorFactory()
		{
		}
		
		/// <summary>
		/// No null check is made here. A null array is rejected with ArgumentNullException only
		/// when GetEnumerator constructs the enumerator.
		/// </summary>
		public TableArticlesEnumeratorFactory( SqlServerSnapshotProvider.BaseArticleWrapper[] articleList)
		{
			m_ArticleList = articleList;
		}
		
		#region IEnumerable Members

		public System.Collections.IEnumerator GetEnumerator()
		{
			return new TableArticlesEnumerator( m_ArticleList);
		}

		#endregion
	}
}
