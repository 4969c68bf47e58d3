/*
 * Refreshes the metadata of published views with sp_refreshview, in an order that respects which
 * views reference which. RefreshViewDependencies first builds a graph. For each view-schema-only
 * article it trial-refreshes the view, then searches depth-first through the objects that depend
 * on it (AncestryAnalysisNode). If no user-defined function depends on anything in that chain, the
 * view and its dependent views become RefreshDependencyNodes in m_ViewDependencyNodesDictionary. A
 * second depth-first search then runs inside a retryable transaction from a root adjacent to every
 * graph node, refreshing each view after the views it references. Node colours and the per-root
 * AncestryAnalysisContext are the state both searches share.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Globalization;

namespace Microsoft.SqlServer.Replication.Snapshot
{	
	/// <summary>
	/// ViewDependenciesRefresher
	/// </summary>
	internal class ViewDependenciesRefresher
	{
		/// <summary>
		/// A schema-qualified object name used as the Hashtable key in both node dictionaries.
		/// Equals compares name and schema case-sensitively, so names differing only in case are
		/// distinct keys.
		/// </summary>
		private class QualifiedName
		{
			private string		m_Name;
			private string		m_Schema;
			
			private QualifiedName() 
			{
			}		
			public QualifiedName( string name, string schema)
			{
				m_Name		= name;
				m_Schema	= schema;
			}
						
			public string Name
			{
				get
				{
					return m_Name;
				}
				set
				{
					m_Name = value;
				}
			}
			
			public string Schema
			{
				get
				{
					return m_Schema;
				}
				set
				{
					m_Schema = value;
				}
			}
			
			public override int GetHashCode()
			{
				// Both parts are hashed directly, so name and schema must be non-null whenever the
				// object is used as a key.
				return m_Name.GetHashCode() ^ m_Schema.GetHashCode(); 			
			}
			
			public override bool Equals(object obj)
			{
				QualifiedName that = obj as QualifiedName;
				
				if ( null == that)
					return false;
				
				if ( String.Compare( m_Name, that.m_Name, false, CultureInfo.InvariantCulture) == 0
					&& String.Compare( m_Schema, that.m_Schema, false, CultureInfo.InvariantCulture) == 0
					)
					return true;
					
				return false;
			}
		}
		
		/// <summary>
		/// Bookkeeping for the ancestry search from one root view. SetupRefreshGraph creates a new
		/// context for each view article before its search and drops it afterwards.
		/// </summary>
		private class AncestryAnalysisContext
		{
			private const int	cDefaultInitialAncestryNodesDictionary		= 10;
		
			private bool		m_NoViewDependenciesRefreshForRootNode;
			/// <summary>
			/// Maps QualifiedName to AncestryAnalysisNode. A dependent view reached by several
			/// paths therefore shares one node, and its colour stops it being searched twice.
			/// </summary>
			private IDictionary	m_AncestryNodesDictionary;
			/// <summary>
			/// Only the presence of a key matters; the value is a shared placeholder. Presence
			/// means the function has already been logged for the current root.
			/// </summary>
			private IDictionary m_UserDefinedFunctionAncestorsDictionary;
			
			private AncestryAnalysisNode		m_RootAncestryAnalysisNode;
			
			/// <summary>
			/// Nodes are appended as they turn black, that is, in depth-first finish order. Each
			/// view appears after the views that depend on it, and the root comes last.
			/// </summary>
			private ArrayList			m_ReversedCreationList;
			
			private AncestryAnalysisContext()
			{
			}
			
			public AncestryAnalysisContext( AncestryAnalysisNode rootAncestryAnalysisNode)
			{
				m_NoViewDependenciesRefreshForRootNode	= false;
				
				m_RootAncestryAnalysisNode				= rootAncestryAnalysisNode;
				
				m_AncestryNodesDictionary				= new Hashtable( cDefaultInitialAncestryNodesDictionary);
				m_UserDefinedFunctionAncestorsDictionary= new Hashtable( cDefaultInitialAncestryNodesDictionary);
				m_ReversedCreationList					= new ArrayList( cDefaultInitialAncestryNodesDictionary);
			}
			
			public IDictionary AncestryNodesDictionary
			{
				get
				{
					return m_AncestryNodesDictionary;
				}
			}
			
			public IDictionary UserDefinedFunctionAncestorsDictionary
			{
				get
				{
					return m_UserDefinedFunctionAncestorsDictionary;
				}
			}
			
			public AncestryAnalysisNode RootAncestryAnalysisNode
			{
				get
				{
					return m_RootAncestryAnalysisNode;
				}
			}
			
			public ArrayList ReversedCreationList
			{
				get
				{
					return m_ReversedCreationList;
				}
			}
			
			/// <summary>
			/// Set when any object reached in the search has a function depending on it. When set,
			/// no refresh nodes are added for this root or for its dependents.
			/// </summary>
			public bool NoViewDependenciesRefreshForRootNode
			{
				get
				{
					return m_NoViewDependenciesRefreshForRootNode;
				}
				set
				{
					m_NoViewDependenciesRefreshForRootNode = value;
				}
			}
		}
		
		/// <summary>
		/// Base node for both graph searches. Enumerating a node yields its adjacent nodes. The
		/// colour records the search state: white is unvisited, grey is in progress, and black is
		/// finished.
		/// </summary>
		private abstract class DependencyNode : IEnumerable
		{
			protected enum NodeColor { White, Grey, Black };
			private ViewDependenciesRefresher	m_ViewDependenciesRefresher;
			private NodeColor					m_NodeColor;
			
			public abstract IEnumerator GetEnumerator();
			
			protected DependencyNode()
			{
			}
			
			protected DependencyNode( ViewDependenciesRefresher viewDependenciesRefresher)
			{
				m_ViewDependenciesRefresher = viewDependenciesRefresher;
				m_NodeColor = NodeColor.White;
			}
			
			public virtual void MarkGrey()
			{
				m_NodeColor = NodeColor.Grey;
			}
			
			public virtual void MarkBlack()
			{
				m_NodeColor = NodeColor.Black;
			}
			
			public bool IsWhite
			{
				get
				{
					return NodeColor.White == m_NodeColor;
				}
			}
			
			public bool IsGrey
			{
				get
				{
					return NodeColor.Grey == m_NodeColor;
				}
			}
			
			public bool IsBlack
			{
				get
				{
					return NodeColor.Black == m_NodeColor;
				}
			}
			
			/// <summary>
			/// Returns the node itself, so a foreach over AdjacencyList runs the subclass's
			/// GetEnumerator, which may query the publisher.
			/// </summary>
			public IEnumerable AdjacencyList
			{
				get
				{
					return this;
				}
			}
			
			protected SqlServerSnapshotProvider SnapshotProvider
			{
				get
				{
					return m_ViewDependenciesRefresher.m_SnapshotProvider;
				}
			}
			
			protected SnapshotGenerationAgent SnapshotGenerationAgent
			{
				get
				{
					return SnapshotProvider.m_SnapshotGenerationAgent;
				}
			}
			
			protected ViewDependenciesRefresher ViewDependenciesRefresher
			{
				get
				{
					return m_ViewDependenciesRefresher;
				}
			}
			
			protected IDictionary ViewDependencyNodesDictionary
			{
				get
				{
					return m_ViewDependenciesRefresher.m_ViewDependencyNodesDictionary;
				}
			}
		}
		
		/// <summary>
		/// A node for an object that depends on the root view. Its adjacency list holds the views
		/// depending on it, loaded from the publisher catalog the first time it is enumerated.
		/// </summary>
		private class AncestryAnalysisNode : DependencyNode
		{
			/// <summary>
			/// A single shared value stored under each function name in
			/// UserDefinedFunctionAncestorsDictionary.
			/// </summary>
			private static object	PlaceholderObject			= new object();
			
			private QualifiedName	m_QualifiedName;			
			private ArrayList		m_AdjacencyList;
			
			private AncestryAnalysisNode()
			{
			}
				
			public AncestryAnalysisNode( string name, string schema, ViewDependenciesRefresher viewDependenciesRefresher) : base(viewDependenciesRefresher)
			{
				m_QualifiedName				= new QualifiedName( name, schema);
			}
			
			public QualifiedName QualifiedName
			{
				get
				{
					return m_QualifiedName;
				}
			}
			
			/// <summary>
			/// This is read through the refresher, so m_AncestryAnalysisContext must be assigned
			/// before any search touches the node.
			/// </summary>
			private AncestryAnalysisContext AncestryAnalysisContext
			{
				get
				{
					return ViewDependenciesRefresher.m_AncestryAnalysisContext;
				}
			}
			
			public override void MarkBlack()
			{
			    // The IsBlack check keeps a node from being appended to ReversedCreationList more
			    // than once.
			    if (!IsBlack)
			        AncestryAnalysisContext.ReversedCreationList.Add(this);
					
				base.MarkBlack();
			}
			
			/// <summary>
			/// Uses sys.objects and sys.sql_dependencies on newer publishers, and sysobjects and
			/// sysdepends otherwise. Both forms return views and the listed function types that
			/// depend on the named view. Column 0 is a bit that is 1 for a function.
			/// </summary>
			private void SetupGetParentNodeListCommand( out SqlCommand command)
			{
				if ( SnapshotProvider.PublisherVersionIsYukonPlus)
				{
					command = new SqlCommand(@"
select 'is_user_defined_function' = case when rtrim(upper(so.type)) in ('FN', 'TF', 'IF', 'FS', 'FT') then convert(bit, 1)
                                         else convert(bit, 0)
                                    end,
       'name' = so.name, 
       'schema' = schema_name(so.schema_id)
  from sys.objects so
inner join sys.sql_dependencies sd
    on so.object_id = sd.object_id
 where sd.referenced_major_id = object_id(@qualified_view_name, 'V')
   and rtrim(upper(so.type)) in ('V', 'FN', 'TF', 'IF', 'FS', 'FT')",
				SnapshotProvider.PublisherConnection);
				}
				else
				{
					command = new SqlCommand(@"
select 'is_user_defined_function' = case when rtrim(upper(so.xtype)) in ('FN', 'TF', 'IF', 'FS', 'FT') then convert(bit, 1)
                                         else convert(bit, 0)
                                    end,
       'name' = so.name, 
       'schema' = user_name(so.uid)
  from sysobjects so
inner join sysdepends sd
    on sd.id = so.id    
   and sd.depid = object_id(@qualified_view_name, 'V')
   and rtrim(upper(so.xtype)) in ('V', 'FN', 'TF', 'IF', 'FS', 'FT')", 
		SnapshotProvider.PublisherConnection);
				}
				
				command.CommandType	= CommandType.Text;
				
				// A length of 517 leaves room for a schema and a name, each bracket-quoted, joined
				// by a dot.
				SqlParameter param = command.Parameters.Add( "@qualified_view_name", SqlDbType.NVarChar, 517);
				param.Value = Utilities.GetSquareBracketQuotedQualifiedName( m_QualifiedName.Name, m_QualifiedName.Schema);
			}
			
			private void ProcessGetParentNodeListResult( SqlDataReader dataReader)
			{
				// Assigned before any row is read, so a result with no rows still yields an empty,
				// non-null list.
				m_AdjacencyList = new ArrayList();
				QualifiedName	qualifiedName = null;
				
				while ( dataReader.Read())
				{				
					if ( dataReader.GetBoolean(0))
					{
						/* We have a parent udf
						 * Check to see if we have already added it
						 * If not, add the node and set no refresh view dependencies for this view snapshot generation
						 */
					    qualifiedName = new QualifiedName( dataReader.GetString(1), dataReader.GetString(2));

						// Functions are never added to the adjacency list, so the search does not
						// continue past them. The first sighting of each function sets the
						// no-refresh flag and logs the pair.
						if ( null == AncestryAnalysisContext.UserDefinedFunctionAncestorsDictionary[ qualifiedName])
						{
							AncestryAnalysisContext.NoViewDependenciesRefreshForRootNode = true;
							
							SnapshotProvider.LogMessage( StringResources.NoRefreshForViewWithFunctionAncestor,
								Utilities.GetSquareBracketQuotedQualifiedName( AncestryAnalysisContext.RootAncestryAnalysisNode.QualifiedName.Name, AncestryAnalysisContext.RootAncestryAnalysisNode.QualifiedName.Schema),
								Utilities.GetSquareBracketQuotedQualifiedName( qualifiedName.Name, qualifiedName.Schema));
							AncestryAnalysisContext.UserDefinedFunctionAncestorsDictionary[ qualifiedName] = PlaceholderObject;
						}
					}
					else
					{
						/* We have a parent view
						 * See if we already added it to the dictionary; if not, add it
						 * Add a new AncestryAnalysisNode to the adjacency list for this dependency node
						 */
				        qualifiedName = new QualifiedName( dataReader.GetString(1), dataReader.GetString(2));
						// Reuses an existing node, so its colour is shared and the search enters
						// it only once.
						AncestryAnalysisNode adjacentAncestryAnalysisNode = (AncestryAnalysisNode) AncestryAnalysisContext.AncestryNodesDictionary[ qualifiedName];
						
						if ( null == adjacentAncestryAnalysisNode)
						{
							adjacentAncestryAnalysisNode = new AncestryAnalysisNode( qualifiedName.Name, qualifiedName.Schema, ViewDependenciesRefresher);
							AncestryAnalysisContext.AncestryNodesDictionary[ qualifiedName] = adjacentAncestryAnalysisNode;
						}
						
						m_AdjacencyList.Add( adjacentAncestryAnalysisNode);
					}
				}
			
			}
			
			private void GetParentNodeList()
			{
				SnapshotProvider.ExecuteWithOptionalResults( new AgentCore.CommandSetupDelegate (SetupGetParentNodeListCommand), new AgentCore.ProcessResultsDelegate (ProcessGetParentNodeListResult));
			}
			
			/// <summary>
			/// The adjacency list is loaded lazily and cached. Because only white nodes are
			/// visited, each node is normally enumerated once per search.
			/// </summary>
			public override IEnumerator GetEnumerator()
			{
				if ( null == m_AdjacencyList)
					GetParentNodeList();
				
				return m_AdjacencyList.GetEnumerator();
			}
		}
		
		/// <summary>
		/// A node in the refresh graph for one view. Its adjacency list holds the views it
		/// references that are also in the graph, and the view is refreshed when the search
		/// finishes with it.
		/// </summary>
		private class RefreshDependencyNode : DependencyNode
		{
			private const int	cDefaultAdjacencyListCapacity = 5;
		
			private string		m_Name;
			private string		m_Schema;
			
			private ArrayList	m_AdjacencyList;		
			/// <summary>
			/// Starts true and is then set from the trial refresh when the node is added. Once
			/// false it stays false, because only refreshable nodes are tried again.
			/// </summary>
			private bool		m_Refreshable = true;
			
			private RefreshDependencyNode() : base()
			{
			}
				
			public RefreshDependencyNode( string name, string schema, ViewDependenciesRefresher viewDependencyRefresher) : base( viewDependencyRefresher)
			{
				m_Name = name;
				m_Schema = schema;
			}
			
			public string Name
			{
				get
				{
					return m_Name;
				}
			}
			
			public string Schema
			{
				get
				{
					return m_Schema;
				}
			}
			
			public bool Refreshable
			{
				get
				{
					return m_Refreshable;
				}
				set
				{
					m_Refreshable = value;
				}
			}
			
			/// <summary>
			/// Refreshing at finish time means every referenced view in the graph has already been
			/// refreshed. For example, if view V2 selects from view V1, V1 turns black and is
			/// refreshed before V2.
			/// </summary>
			public override void MarkBlack()
			{					
				DoRefreshView();
				
				base.MarkBlack();
			}
			
			private void SetupDoRefreshViewCommand( out SqlCommand command)
			{
				command = new SqlCommand("sp_refreshview", SnapshotProvider.PublisherConnection);

				command.CommandType = CommandType.StoredProcedure;
				
				SqlParameter param = command.Parameters.Add( "@viewname", SqlDbType.NVarChar, 517);
				param.Value = Utilities.GetSquareBracketQuotedQualifiedName( m_Name, m_Schema);				
			}
			
			private void DoRefreshView()
			{
				// A view that cannot be refreshed stays in the graph, so the views it references
				// are still reached through it.
				if ( !m_Refreshable)
					return;
				
				SnapshotProvider.ExecuteDiscardResults( new AgentCore.CommandSetupDelegate ( SetupDoRefreshViewCommand));
			}
			
			/// <summary>
			/// This query runs in the opposite direction to the ancestry query. It returns the
			/// views that this view references.
			/// </summary>
			private void SetupGetAdjacencyListCommand( out SqlCommand command)
			{
				if ( SnapshotProvider.PublisherVersionIsYukonPlus)
				{
					command = new SqlCommand( @"
select 'name' = so.name,
       'schema' = schema_name(so.schema_id)
  from sys.objects so
inner join sys.sql_dependencies sd 
    on so.object_id = sd.referenced_major_id
 where upper(rtrim(so.type)) = 'V'
   and sd.object_id = object_id(@qualified_view_name, 'V')
", SnapshotProvider.PublisherConnection);
				}
				else
				{
					command = new SqlCommand(@"
select 'name' = so.name,
       'schema' = user_name(so.uid)
  from sysobjects so
inner join sysdepends sd
    on so.id = sd.depid
 where upper(rtrim(so.xtype)) = 'V'
    and sd.id = object_id(@qualified_view_name, 'V')", 
					SnapshotProvider.PublisherConnection);
				}
				
				command.CommandType	= CommandType.Text;
				
				SqlParameter param = command.Parameters.Add( "@qualified_view_name", SqlDbType.NVarChar, 517);
				param.Value = Utilities.GetSquareBracketQuotedQualifiedName( m_Name, m_Schema);				
			}
		
			private void ProcessGetAdjacencyListResult( SqlDataReader dataReader)
			{
				m_AdjacencyList = new ArrayList( cDefaultAdjacencyListCapacity);
				
				while ( dataReader.Read())
				{
				    QualifiedName qualifiedName = new QualifiedName( dataReader.GetString(0), dataReader.GetString(1));
					// Referenced views that are not in the dictionary are ignored, so edges never
					// leave the graph.
					RefreshDependencyNode adjacentRefreshDependencyNode = ViewDependencyNodesDictionary[ qualifiedName] as RefreshDependencyNode;
					
					if ( null != adjacentRefreshDependencyNode)
					{
						m_AdjacencyList.Add( adjacentRefreshDependencyNode);
					}
				}
			}
			
			private void GetAdjacencyList()
			{
				// The view is refreshed before its references are read, and again later in
				// MarkBlack.
				DoRefreshView();
				
				SnapshotProvider.ExecuteWithOptionalResults( new AgentCore.CommandSetupDelegate ( SetupGetAdjacencyListCommand), new AgentCore.ProcessResultsDelegate ( ProcessGetAdjacencyListResult));
			}
			
			public override IEnumerator GetEnumerator()
			{
				if ( null == m_AdjacencyList)
					GetAdjacencyList();
				
				return m_AdjacencyList.GetEnumerator();
			}
		}
		
		/// <summary>
		/// A synthetic root adjacent to every refresh node, so one search reaches views that
		/// nothing references. It uses the base MarkBlack, so it refreshes nothing itself.
		/// </summary>
		private class RootRefreshDependencyNode : DependencyNode
		{
			private RootRefreshDependencyNode()
			{
			}
			
			public RootRefreshDependencyNode( ViewDependenciesRefresher viewDependenciesRefresher) : base( viewDependenciesRefresher)
			{
			}
			
			public override IEnumerator GetEnumerator()
			{
				return ViewDependencyNodesDictionary.Values.GetEnumerator();
			}
		}
		
		/// <summary>
		/// Raised from the transaction delegate to report that the trial refresh succeeded,
		/// unwinding out of ExecuteTransaction.
		/// </summary>
		private class ViewCanBeRefreshedException : ApplicationException
		{
			public ViewCanBeRefreshedException()
			{
			}
		}
		
		private SqlServerSnapshotProvider	m_SnapshotProvider;
		
		/* This is a dictionary of qualified view names & their refresh dependency nodes
		 */
		private Hashtable					m_ViewDependencyNodesDictionary;
		
		/* This is transient per node bookkeeping. As we are doing a depth-first search (DFS) down the ancestry graph, we keep track of the ancestry nodes
		 * that we add in reverse order of creation.
		 */
		private AncestryAnalysisContext		m_AncestryAnalysisContext;
				
		public ViewDependenciesRefresher( SqlServerSnapshotProvider snapshotProvider)
		{
			m_SnapshotProvider = snapshotProvider;
		}
		
		
		/// <summary>
		/// Standard depth-first search: mark grey, visit each white neighbour, then mark black. A
		/// neighbour that is already grey or black is not entered again, so a cycle cannot recurse
		/// forever. Enumerating a neighbour list may run catalog queries and, for refresh nodes,
		/// sp_refreshview.
		/// </summary>
		private void DepthFirstSearchVisit( DependencyNode dependencyNode)
		{
			dependencyNode.MarkGrey();
			
			foreach ( DependencyNode adjacentDependencyNode in dependencyNode.AdjacencyList)
			{
				if ( adjacentDependencyNode.IsWhite)
					DepthFirstSearchVisit( adjacentDependencyNode);
			}
			
			dependencyNode.MarkBlack();
		}
		
		/// <summary>
		/// Reads the view name from fields set by DoSafeRefresh, because the setup delegate
		/// supplies only the out command.
		/// </summary>
		private void SetupDoSafeRefreshCommand( out SqlCommand command)
		{
			command = new SqlCommand( "sp_refreshview", m_SnapshotProvider.PublisherConnection);
			
			command.CommandType = CommandType.StoredProcedure;
			
			SqlParameter param = command.Parameters.Add( "@viewname", SqlDbType.NVarChar, 517);
			param.Value = Utilities.GetSquareBracketQuotedQualifiedName( m_RefreshViewName, m_RefreshViewSchema);
		}
		
		/// <summary>
		/// Reaching the throw means sp_refreshview completed without raising an error.
		/// </summary>
		private void DoSafeRefreshTransaction( SqlConnection connection)
		{
			m_SnapshotProvider.ExecuteDiscardResults(new AgentCore.CommandSetupDelegate(SetupDoSafeRefreshCommand)); 
			
			/* If we get here, the view can indeed be refreshed. Just raise an exception and capture it far above in the stack, to avoid refreshing the view
			 * and incurring creation locks
			 */
			throw new ViewCanBeRefreshedException();
		}
		
		/// <summary>
		/// Set by DoSafeRefresh just before each trial. Because these fields are shared, trials
		/// must run one at a time.
		/// </summary>
		private string m_RefreshViewName;
		
		private string m_RefreshViewSchema;
		
		/// <summary>
		/// Returns true only when the trial refresh completes. An ignorable dependency error is
		/// logged and returns false. Any other ReplicationAgentSqlException propagates to the
		/// caller.
		/// </summary>
		private bool DoSafeRefresh( string refreshViewName, string refreshViewSchema)
		{
			bool viewWasIndeedRefreshed = false;
			
			m_RefreshViewName = refreshViewName;
			m_RefreshViewSchema = refreshViewSchema;
			
			try
			{
                RetryableSqlServerTransactionManager txnMgr = new RetryableSqlServerTransactionManager(
                                    new RetryableSqlServerTransactionManager.TransactionDelegate(DoSafeRefreshTransaction),
                                    m_SnapshotProvider.PublisherConnection,
                                    m_SnapshotProvider.m_SnapshotGenerationAgent);
                txnMgr.ExecuteTransaction();
			}
			catch (ReplicationAgentSqlException e)
			{
				if ( ReplicationAgentSqlException.IsIgnorableDependencyRefreshException(e.MessageCode))
				{
					m_SnapshotProvider.LogMessage( StringResources.NoRefreshForViewWithMissingReferences,
						Utilities.GetSquareBracketQuotedQualifiedName( refreshViewName, refreshViewSchema),
						e.Message);
				}
				else
					throw;
			}
			catch ( ViewCanBeRefreshedException)
			{
				viewWasIndeedRefreshed = true;
			}
			
			return viewWasIndeedRefreshed;
		}
		
		/// <summary>
		/// A name not yet in the graph gets a node whose Refreshable comes from a new trial. An
		/// existing refreshable node is tried again, and a node already marked non-refreshable is
		/// left unchanged.
		/// </summary>
		private void AddNewRefreshDependencyNode( QualifiedName newQualifiedName)
		{
			/* Add a new refresh dependency node if we haven't already
			 */
			RefreshDependencyNode newRefreshDependencyNode = m_ViewDependencyNodesDictionary[ newQualifiedName] as RefreshDependencyNode;
			
			if ( null == newRefreshDependencyNode)
			{
				newRefreshDependencyNode = new RefreshDependencyNode( newQualifiedName.Name, newQualifiedName.Schema, this);
				m_ViewDependencyNodesDictionary[ newQualifiedName] = newRefreshDependencyNode;
				newRefreshDependencyNode.Refreshable = DoSafeRefresh( newRefreshDependencyNode.Name, newRefreshDependencyNode.Schema);
			}
			else 
			{
				/* We have already added this refresh dependency node; if it is refreshable, we will refresh it -- otherwise, we
				 * will deem that it will break the snapshot, so we won't refresh it
				 */
				if ( newRefreshDependencyNode.Refreshable)
					newRefreshDependencyNode.Refreshable = DoSafeRefresh( newRefreshDependencyNode.Name, newRefreshDependencyNode.Schema);
			}
		}
		
		/// <summary>
		/// Phase one of the refresh. Each view-schema-only article that passes a trial refresh gets
		/// its own ancestry search, and the results decide which views join the refresh graph.
		/// </summary>
		private void SetupRefreshGraph()
		{			
			/* Allocate a dictionary with a capacity that will guarantee that we do not need to rehash
			 * since our views will be a subset of our # of articles
			 */
			m_ViewDependencyNodesDictionary = new Hashtable( m_SnapshotProvider.m_ArticleList.Length);
			
			/* Iterate through the array of articles. For each article of type view schema only, 
			 * Create a view refresh node and
			 * Perform the refresh on it.
			 */
			foreach ( SqlServerSnapshotProvider.BaseArticleWrapper article in m_SnapshotProvider.m_ArticleList)
			{
				// Every entry in m_ArticleList must be an Article, or the cast throws
				// InvalidCastException.
				Article tableArticle = (Article) article;
				
				if ( tableArticle.Type != ArticleOptions.ViewSchemaOnly)
					continue;
				/* Try to refresh each SQL View; if it cannot be refreshed, 
				 * don't add it to the DAG.
				 */
				if ( !DoSafeRefresh( tableArticle.SourceObjectName, tableArticle.SourceObjectOwner))
					continue;
				
				/* Create an ancestry analysis node and an ancestry analysis context,
				 * one per view refresh node / conceptual DFS root node 
				 */
				AncestryAnalysisNode rootAncestryAnalysisNode = new AncestryAnalysisNode( tableArticle.SourceObjectName, tableArticle.SourceObjectOwner, this);
								
				// The context must exist before the search, because nodes read it through the
				// refresher. A new context per root means every ancestry node starts white and no
				// state carries over between roots.
				m_AncestryAnalysisContext = new AncestryAnalysisContext( rootAncestryAnalysisNode);
				
				// For example, take view A with dependent view B, and a function F depending on B.
				// A turns grey and its query yields B, which turns grey. B's query yields F, which
				// sets the flag. B and then A turn black, so the list is [B, A] and, with the flag
				// set, neither becomes a refresh node.
				DepthFirstSearchVisit( rootAncestryAnalysisNode);
				
				if ( !m_AncestryAnalysisContext.NoViewDependenciesRefreshForRootNode)
				{
					// The root is added first. It is also in ReversedCreationList, so it passes
					// through AddNewRefreshDependencyNode again and, if still refreshable, is
					// trial-refreshed once more.
					AddNewRefreshDependencyNode( rootAncestryAnalysisNode.QualifiedName);
				
					// Adds a refresh node for each view collected in ReversedCreationList, in the
					// order ReversedArrayListEnumFactory yields them.
					foreach ( AncestryAnalysisNode currentAncestryAnalysisNode in new ReversedArrayListEnumFactory( m_AncestryAnalysisContext.ReversedCreationList))
					{
						AddNewRefreshDependencyNode( currentAncestryAnalysisNode.QualifiedName);
					}
				}
				
				/* No further need for this context
				 */
				m_AncestryAnalysisContext = null;
			}
		}
		
		/// <summary>
		/// Phase two of the refresh. A single search over the whole refresh graph runs inside the
		/// transaction, refreshing each view after the views it references.
		/// </summary>
		private void RefreshViewDependenciesTransaction( SqlConnection connection)
		{
			DepthFirstSearchVisit( new RootRefreshDependencyNode(this));
		}
		
		/// <summary>
		/// The graph must be fully built before the transaction starts, because the transaction's
		/// search reads m_ViewDependencyNodesDictionary.
		/// </summary>
		public void RefreshViewDependencies()
		{
			SetupRefreshGraph();
			
			RetryableSqlServerTransactionManager txnMgr = new RetryableSqlServerTransactionManager(
									new RetryableSqlServerTransactionManager.TransactionDelegate(RefreshViewDependenciesTransaction),
									m_SnapshotProvider.PublisherConnection,
									m_SnapshotProvider.m_SnapshotGenerationAgent);
			txnMgr.ExecuteTransaction();
		}
	}
}
