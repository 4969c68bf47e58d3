namespace Microsoft.SqlServer.Replication.Snapshot.Oracle
{
	/// <summary>
	/// This class represents the work of bcp out-ing a table article. 
	/// </summary>
	internal class BcpOutWorkItem : WorkItem
	{
		/// <summary>
		/// Set once in the constructor and exposed only through a getter, so a work item always
		/// refers to the same article.
		/// </summary>
		private OracleSnapshotProvider.HeterogeneousArticle m_Article;
		/// <summary>
		/// Private, so a work item can only be made through the constructor that takes an article.
		/// </summary>
		private BcpOutWorkItem()
		{
			// hide the default constructor
		}
		/// <summary>
		/// This constructor is called by the snapshot provider's work item enumerator.
		/// </summary>
		public BcpOutWorkItem( OracleSnapshotProvider.HeterogeneousArticle article )
			:
			base()
		{
			m_Article = article;
		}
		/// <summary>
		/// This property returns the article used to initialize the object.
		/// </summary>
		public OracleSnapshotProvider.HeterogeneousArticle Article
		{
			get
			{
				return ( m_Article );
			}
		}
	}
}
