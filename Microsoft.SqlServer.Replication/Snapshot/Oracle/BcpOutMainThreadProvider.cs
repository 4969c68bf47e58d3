using System; 
using System.Collections;

namespace Microsoft.SqlServer.Replication.Snapshot.Oracle
{
	/// <summary>
	/// This class implements the main methods used by the multi-threaded snapshot agent for replication Oracle BCP Out generation.
	/// </summary>
	internal class BcpOutMainThreadProvider : BcpOutThreadProvider, IMainWorkerThreadProvider
	{

		#region enumeration helper class
		/// <summary>
		/// This class is responsible for supplying work items.
		/// </summary>
		private class WorkItemEnumerator : IEnumerator
		{
			ArrayList m_ArticleList;
			Int32 m_Count;
			Int32 m_CurrentIndex;

			/// <summary>
			/// Hiding ths default constructor of this class.
			/// </summary>
			private WorkItemEnumerator()
			{}
			/// <summary>
			/// This constructor is called by the snapshot provider to initialize the enumeration.
			/// </summary>
			public WorkItemEnumerator( ArrayList articleList )
			{
				m_ArticleList = articleList;
				// Count is read once here, so the enumeration covers only the articles in the list
				// at construction time.
				m_Count = articleList.Count;
				m_CurrentIndex = -1;
			}

			// implementations of IEnumerator interface
			public void Reset()
			{
				m_CurrentIndex = -1;
			}
			public bool MoveNext()
			{
				// Stops at the last article: after a false return the index stays at Count - 1. An
				// empty list returns false on the first call and leaves the index at -1.
				if ( ( m_CurrentIndex + 1 ) < m_Count )
				{
					m_CurrentIndex++; 
					return ( true );
				}
				else
				{
					return ( false );
				}
			}
			public Object Current
			{
				get
				{
					if ( ( ( m_CurrentIndex == -1 ) ||
						( m_CurrentIndex == m_Count ) ) )
					{
						throw ( new InvalidOperationException() );
					}
					else
					{
						// Every read of Current builds a new BcpOutWorkItem for the same article.
						// The cast throws InvalidCastException if the list holds anything other
						// than a HeterogeneousArticle.
						return ( new BcpOutWorkItem( 
							( OracleSnapshotProvider.HeterogeneousArticle )
							m_ArticleList[ m_CurrentIndex ] ) );
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// This constructor is provided to spoof out the default constructor -- we don't want it to happen.
		/// </summary>
		private BcpOutMainThreadProvider()
		{}
		/// <summary>
		/// This constructor is normally called by the OracleSnapshotProvider.
		/// </summary>
		public BcpOutMainThreadProvider( OracleSnapshotProvider snapshotProvider )
			:
			base( snapshotProvider )
		{
		}

		// implementations of IMainWorkerThreadProvider interface
		public IWorkerThreadProvider CreateWorkerThreadProvider()
		{
			// Each worker gets its own BcpOutThreadProvider, and with it its own BcpOutProvider
			// connection, so workers never share a connection.
			return ( new BcpOutThreadProvider( m_SnapshotProvider ) );
		}
		public IEnumerator GetEnumerator()
		{
			// Each call returns a fresh enumerator positioned before the first article.
			return ( new BcpOutMainThreadProvider.WorkItemEnumerator( m_SnapshotProvider.ArticleList ) );
		}
	}
}
