/*
 * Orders published schema objects so that each comes after the objects it depends on, using a
 * depth-first topological sort over a graph whose nodes wrap SMO tables, procedures, views,
 * functions and aggregates, with edge enumerators built from foreign keys and from the publisher's
 * dependency catalog. The constructor builds one node per distinct qualified name.
 * PerformArticleDependenciesAnalysis then runs repeated passes, each walking from a root node that
 * lists the previous pass's order. Nodes append themselves to the shared current node list as they
 * finish, and reading a grey neighbour through an edge enumerator's Current runs cycle analysis on
 * the shared DFS stack. Cycle members are buffered in the cycle list until the cycle head
 * finishes, cycles that mix edge types narrow the edge set for the next pass, and SortedUrnList
 * reads the final order.
 */
namespace Microsoft.SqlServer.Replication.Snapshot
{
    using System;
    using System.Text;
    using System.Data;
    using System.Data.SqlClient;
    using System.Collections;
    using System.Globalization;
    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Smo;
    
    internal partial class ArticleDependenciesAnalyzer
    {        
        // Data-Members
        private Server m_Server;
        /// <summary>
        /// Source of logging, command execution, the publisher version check and agent settings;
        /// nodes reach it through AnalysisContext.
        /// </summary>
        private SqlServerSnapshotProvider m_SnapshotProvider;
        /// <summary>
        /// Maps each FullyQualifiedSmoObjectName to its node; edge enumerators resolve referenced
        /// objects here, and names with no entry are logged as unpublished and skipped.
        /// </summary>
        private IDictionary m_DependencyNodeLookupTable;
        /// <summary>
        /// Holds nodes in constructor order until the first pass; each pass replaces it with a
        /// fresh list filled as nodes finish, so after the last pass it holds the order
        /// SortedUrnList reports.
        /// </summary>
        private ArrayList m_CurrentNodeList;
        /// <summary>
        /// Each pass replaces this with a root listing the previous pass's order, which fixes the
        /// order the DFS starts nodes in.
        /// </summary>
        private IDependencyNode m_RootDependencyNode;
        /// <summary>
        /// Holds the path of grey nodes from the root to the node being visited; AnalyzeCycle pops
        /// a cycle's members off it and pushes them back in the same order.
        /// </summary>
        private Stack m_DepthFirstSearchStack;
        /// <summary>
        /// Kept only to be handed back by the Scripter property.
        /// </summary>
        private Scripter m_Scripter;
        
        // The current set of edge types being used for sorting
        private EdgeType m_CurrentEdgeTypeSet;

        // The mixed cycle set of edge types being used for sorting
        private EdgeType m_CurrentMixedCyclesEdgeSet;

        // All of the possible edge types to sort over
        private EdgeType m_AllEdgeTypes;

        // Cycle information         
        private ArrayList m_CycleList;
        /// <summary>
        /// Shallowest node of the cycle, or merged overlapping cycles, currently open; when it
        /// finishes, MarkBlack flushes the buffered members ahead of it.
        /// </summary>
        private IDependencyNode m_CurrentCycleHead;

        // State tracking
        private enum NodeColor
        {
            /// <summary>
            /// First member, so it is the default value and a newly built node starts unvisited.
            /// </summary>
            White,
            /// <summary>
            /// On the DFS stack; reaching a grey node again means the edge closes a cycle.
            /// </summary>
            Grey,
            /// <summary>
            /// Finished and already appended to an output list.
            /// </summary>
            Black
        }

        /// <summary>
        /// Flag values, so edge sets can be combined with | and narrowed with &amp; ~.
        /// CustomArticleDependency is not in the priority vector, so it never enters
        /// m_AllEdgeTypes.
        /// </summary>
        [Flags]
            private enum EdgeType : int
        {
            None                    = 0x0000000,
            ForeignKeyReference     = 0x00000001,
            CustomArticleDependency = 0x00000002,
            ObjectDependency        = 0x00000004
        }       

        // Edge priority vector
        private static readonly EdgeType[] EdgeTypePriorityVector = new EdgeType[] { EdgeType.ForeignKeyReference, EdgeType.ObjectDependency };

        // Declared set of constructors
        private ArticleDependenciesAnalyzer()
        {
        }

        // Primary ctor
        public ArticleDependenciesAnalyzer(SqlServerSnapshotProvider snapshotProvider, Server server, Scripter scripter, SqlSmoObject[] smoObjectArray, IDictionary urnKeyArticleListLookupTable)
        {        
            m_SnapshotProvider = snapshotProvider;
            m_Server = server;
            m_Scripter = scripter;

            // Compute the "all" edge type set
            foreach (EdgeType edgeType in EdgeTypePriorityVector)
            {
                // With the vector as shown this yields ForeignKeyReference | ObjectDependency,
                // value 5.
                m_AllEdgeTypes |= edgeType;
            }

            // Initialize with everything on
            m_CurrentEdgeTypeSet = m_AllEdgeTypes;

            // Initialize the state tracking ojects
            m_CurrentNodeList          = new ArrayList(smoObjectArray.Length);
            m_DependencyNodeLookupTable = new Hashtable(smoObjectArray.Length);
            m_DepthFirstSearchStack    = new Stack();

            IDependencyNode dependencyNode = null;
            FullyQualifiedSmoObjectName qualifiedName = null;
            
            // Map the dependency object collection to the appropriate dependency node object
            foreach (SqlSmoObject smoObject in smoObjectArray)
            {
                // A later SMO object with an equal qualified name is dropped and the first node
                // kept, so each name appears once in the output.
                qualifiedName = new FullyQualifiedSmoObjectName(smoObject);
                if (null == m_DependencyNodeLookupTable[qualifiedName])
                {
                    // The article list is found by the object's URN string;
                    // InstantiateDependencyNode throws for any SMO type it does not handle,
                    // aborting construction.
                    dependencyNode = InstantiateDependencyNode(smoObject, (ArrayList)urnKeyArticleListLookupTable[smoObject.Urn.ToString()]);
                    m_DependencyNodeLookupTable[qualifiedName] = dependencyNode;
                    m_CurrentNodeList.Add(dependencyNode);
                }
            }

            // The first pass's colour-reset loop walks this empty root and so resets nothing; new
            // nodes are already white.
            m_RootDependencyNode = new RootDependencyNode(Utilities.EmptyArrayList);
        }

        /// <summary>
        /// Recursive visit: the node stays grey and on the stack while its neighbours are walked,
        /// so an edge back to it is recognised as a cycle by the enumerator's Current, and only
        /// white neighbours are entered. MarkBlack runs after every neighbour finishes, so the node
        /// is appended after everything it reaches, giving a dependencies-first order. Recursion
        /// depth grows with the longest dependency chain.
        /// </summary>
        private void DepthFirstSearchVisit(IDependencyNode dependencyNode)
        {
            // Add this node to the DFS stack
            m_DepthFirstSearchStack.Push(dependencyNode);

            // Visit this node
            dependencyNode.MarkGrey();

            // Visit any neighboring nodes
            foreach (IDependencyNode neighboringDependencyNode in dependencyNode.AdjacencyList)
            {
                // By this point foreach has read Current, which already ran cycle analysis for a
                // grey neighbour and stamped the edge type on a white one; grey and black
                // neighbours are not entered again.
                if (true == neighboringDependencyNode.IsWhite)
                {
                    DepthFirstSearchVisit(neighboringDependencyNode);
                }
            }

            // Mark this node visited
            dependencyNode.MarkBlack();

            // Remove it from the depth first stack
            m_DepthFirstSearchStack.Pop();
        }

        /// <summary>
        /// Runs one sort pass. The order matters: colours are reset using the old root, the output
        /// list is replaced before the walk so MarkBlack fills the new one, and the walk starts at
        /// the root so every node is reached.
        /// </summary>
        private void DoTopologicalSortWithCurrentEdgeTypeSet()
        {
            // Re-initialize the color state of the nodes
            foreach (IDependencyNode dependencyNode in m_RootDependencyNode.AdjacencyList)
            {
                // The old root lists the same nodes, so this clears each node's colour and,
                // through MarkWhite, its InCycle flag left from the previous pass.
                dependencyNode.MarkWhite();
            }

            // Cache the node list                
            ArrayList nodeList                   = m_CurrentNodeList;

            // Clear out the cached mixed cycle edge type set
            m_CurrentMixedCyclesEdgeSet          = EdgeType.None;
            
            // Regenerate the dependency tree and the associated collections
            m_RootDependencyNode                = new RootDependencyNode(nodeList);
            // Filled in finishing order during the walk; the root never appears because its
            // MarkBlack only changes colour.
            m_CurrentNodeList                    = new ArrayList(nodeList.Count);

            DepthFirstSearchVisit(m_RootDependencyNode);
        }

        /// <summary>
        /// Chooses the edge set for the next pass. No mixed cycle in this pass ends the loop.
        /// Otherwise the first priority type present in the mixed set is removed from the current
        /// set. Example: current 5 and mixed 5 give 5 &amp; ~1 = 4, ObjectDependency only; current
        /// 5 with mixed 4 gives 5 &amp; ~4 = 1.
        /// </summary>
        private EdgeType ComputeNextEdgeTypeSet()
        {
            // Compute the next set of edge types to use
            // The simplifying assumption here is that 
            // it is better to do less dependency matching to 
            // resolve cycles

            if (EdgeType.None == m_CurrentMixedCyclesEdgeSet)
            {
                return EdgeType.None;
            }

            for (int i = 0; i < EdgeTypePriorityVector.Length; i++)
            {
                // Build up from the low end
                if (EdgeTypePriorityVector[i] == (EdgeTypePriorityVector[i] & m_CurrentMixedCyclesEdgeSet))
                {
                    return (EdgeType)((int)m_CurrentEdgeTypeSet & (~(int)EdgeTypePriorityVector[i]));
                }
            }

            // Reached only when the mixed set holds no type from the priority vector, such as
            // CustomArticleDependency alone.
            return EdgeType.None;
        }

        /// <summary>
        /// Repeats sort passes until ComputeNextEdgeTypeSet returns None, each pass starting from
        /// the order the previous one produced. Until this runs, SortedUrnList only reflects
        /// constructor order.
        /// </summary>
        public void PerformArticleDependenciesAnalysis()
        {
            while (EdgeType.None != m_CurrentEdgeTypeSet)
            {
                DoTopologicalSortWithCurrentEdgeTypeSet();
                m_CurrentEdgeTypeSet = ComputeNextEdgeTypeSet();
            }
        }

        private bool DisplayCycle
        {
            get
            {
                // True only at verbose level 2 or above and only while the full edge set is in
                // use, which is the first pass, so narrowed later passes print no cycles.
                return m_SnapshotProvider.m_SnapshotGenerationAgent.OutputVerboseLevel >= 2 && m_CurrentEdgeTypeSet == m_AllEdgeTypes;
            }
        }

        // Detects a cyclic set of dependencies       
        private void AnalyzeCycle(IDependencyNode dependencyNode, EdgeType cycleEdgeType)
        {
            // Called from an edge enumerator's Current when the target is grey, so the target is
            // somewhere on the DFS stack. Example: stack root, A, B, C and C reaches A. C and B
            // are popped and their incident types are ORed with the closing type, then A is
            // popped. cycleStack then yields A, B, C, which are marked InCycle and pushed back,
            // restoring the stack. The log lists A, >>B, >>C, then the closing edge back to A.
            Stack cycleStack = new Stack();

            // Compute the cycle's edge type set
            EdgeType cycleIncidentEdgeTypeSet = cycleEdgeType;

            // Determine which nodes are part of the cycle
            IDependencyNode current = (IDependencyNode)m_DepthFirstSearchStack.Pop();
            // The head's own incident edge is the edge it was entered by, not an edge of the
            // cycle, so the loop stops before adding it to the union.
            while (current != dependencyNode)
            {
                // Unwind the edge type set
                cycleIncidentEdgeTypeSet |= current.IncidentEdgeType;

                // Push it onto the cycle set
                cycleStack.Push(current);
                current = (IDependencyNode)m_DepthFirstSearchStack.Pop();
            }

            // Add the head to the stack
            cycleStack.Push(current);

            StringBuilder cycleStackRepresentation = new StringBuilder();

            // Show the cycle in the output file and remove it from DFS stack
            while (cycleStack.Count > 0)
            {
                current = (IDependencyNode)cycleStack.Pop();

                if (true == DisplayCycle)
                {
                    // The head is printed first with no incoming edge; the closing edge into it is
                    // appended after the loop.
                    if (current != dependencyNode)
                    {
                        cycleStackRepresentation.AppendFormat(CultureInfo.InvariantCulture, ">>>>({0})>>>>\r\n", current.IncidentEdgeType.ToString());
                    }

                    FullyQualifiedSmoObjectName objectName = current.QualifiedName;                    

                    cycleStackRepresentation.AppendFormat(CultureInfo.InvariantCulture, "{0} ({1})\r\n", Utilities.GetSquareBracketQuotedQualifiedName(objectName.Name, objectName.Schema), objectName.ObjectTypeName);
                }

                // Ok, mark the node as being a part of a cycle
                current.InCycle = true;

                // Reset the current cycle head if this was it
                if (null != m_CurrentCycleHead && m_CurrentCycleHead == current)
                {
                    // A previous head inside this cycle sits at or above dependencyNode on the
                    // stack; clearing it lets dependencyNode become head below, so overlapping
                    // cycles share the shallowest head and flush together.
                    m_CurrentCycleHead = null;
                }

                // Then, put the node back on the DFS stack as 
                // it will be needed to properly unwind everything later on
                m_DepthFirstSearchStack.Push(current);
            }

            // Mixed means some edge on the cycle differs in type from the closing edge, e.g. a
            // ForeignKeyReference closing edge with an ObjectDependency edge inside gives 5
            // against 1. A single-type cycle, including a table whose foreign key references
            // itself, leaves the mixed set unchanged.
            if (cycleEdgeType != cycleIncidentEdgeTypeSet)
            {
                // Collapse all of the cyclic edge types
                // into the mixed cycle edge type set
                m_CurrentMixedCyclesEdgeSet = m_CurrentMixedCyclesEdgeSet | cycleIncidentEdgeTypeSet;
            }

            // A head already set and not in this cycle is shallower on the stack, so it stays head
            // and this cycle's members are buffered under it.
            if (null == m_CurrentCycleHead)
            {
                // Store where the cycle began
                m_CurrentCycleHead = dependencyNode;
            }

            if (true == DisplayCycle)
            {
                FullyQualifiedSmoObjectName objectName = dependencyNode.QualifiedName;                    

                cycleStackRepresentation.AppendFormat(CultureInfo.InvariantCulture, ">>>>({0})>>>>\r\n", cycleEdgeType.ToString());
                cycleStackRepresentation.AppendFormat(CultureInfo.InvariantCulture, "{0} ({1})\r\n", Utilities.GetSquareBracketQuotedQualifiedName(objectName.Name, objectName.Schema), objectName.ObjectTypeName);

                // The built text is logged only when DisplayCycle holds; otherwise it stays empty
                // and is discarded.
                SnapshotProvider.LogMessage(StringResources.CycleList, cycleStackRepresentation.ToString());
            }
        }

        // Inflates the dependency graph node collections
        private IDependencyNode InstantiateDependencyNode(SqlSmoObject nodeObject, ArrayList articleList)
        {
            // Compares the exact runtime type, so subclasses of these SMO types are not matched.
            if (typeof(Table).Equals(nodeObject.GetType()))
            {
                return new TableDependencyNode(this, nodeObject, articleList);
            }
            if (typeof(StoredProcedure).Equals(nodeObject.GetType()))
            {
                return new StoredProcedureDependencyNode(this, nodeObject, articleList);
            }
            if (typeof(View).Equals(nodeObject.GetType()))
            {
                return new ViewDependencyNode(this, nodeObject, articleList);
            }
            if (typeof(UserDefinedFunction).Equals(nodeObject.GetType()))
            {
                return new FunctionDependencyNode(this, nodeObject, articleList);
            }
            if (typeof(UserDefinedAggregate).Equals(nodeObject.GetType()))
            {
                return new AggregateDependencyNode(this, nodeObject, articleList);
            }

            // Any other SMO object type ends construction of the analyzer with this exception.
            throw new System.InvalidProgramException();
        }

        private partial class BaseDependencyNode : IDependencyNode
        {
            /// <summary>
            /// Defaults to White, so a node built by the analyzer starts unvisited.
            /// </summary>
            private NodeColor m_NodeColor;
            protected ScriptSchemaObjectBase m_NodeObject;
            private ArticleDependenciesAnalyzer m_AnalysisContext;
            /// <summary>
            /// Cached dependency enumerator: null until the first fetch, and still null after a
            /// mirror-copy or refresh fetch that hit an ignorable error, in which case
            /// BaseDependencies falls back to the plain query.
            /// </summary>
            protected IEnumerator m_BaseDependencies;

            private ArrayList m_ArticleList;
            /// <summary>
            /// Edge type by which the DFS first reached this node, stamped by an edge enumerator
            /// while the node is white; AnalyzeCycle ORs these together to tell whether a cycle is
            /// mixed.
            /// </summary>
            private EdgeType m_IncidentEdgeType;
            private bool m_InCycle;

            protected ArticleDependenciesAnalyzer AnalysisContext
            {
                get
                {
                    return m_AnalysisContext;
                }
            }

            protected BaseDependencyNode()
            {
            }

            /// <summary>
            /// The cast means an SMO object not derived from ScriptSchemaObjectBase throws
            /// InvalidCastException here.
            /// </summary>
            protected BaseDependencyNode(ArticleDependenciesAnalyzer analysisContext, SqlSmoObject nodeObject, ArrayList articleList)
            {
                m_AnalysisContext = analysisContext;  
                m_NodeObject      = (ScriptSchemaObjectBase)nodeObject;      
                m_ArticleList     = articleList;
            }

            // IDependencyNode implementaton
            public bool InCycle
            {
                get
                {
                    return m_InCycle;
                }       
                set
                {
                    m_InCycle = value;
                }
            }

            public FullyQualifiedSmoObjectName QualifiedName
            {
                get
                {
                    // A new name object is built on each read.
                    return new FullyQualifiedSmoObjectName(m_NodeObject);
                }
            }

            public Urn Urn
            {
                get
                {
                    return m_NodeObject.Urn;
                }
            }

            public EdgeType IncidentEdgeType
            {
                get
                {
                    return m_IncidentEdgeType;
                }       
                set
                {
                    m_IncidentEdgeType = value;
                }
            }

            /// <summary>
            /// Also clears InCycle, so cycle membership from an earlier pass does not carry into
            /// the next.
            /// </summary>
            public void MarkWhite()
            {
                m_NodeColor = NodeColor.White;
                m_InCycle   = false;
            }

            public void MarkGrey()
            {
                m_NodeColor = NodeColor.Grey;
            }

            /// <summary>
            /// Records the node in output order as it finishes. Outside a cycle it goes straight
            /// into CurrentNodeList; a cycle member goes into CycleList; the head, finishing last,
            /// appends CycleList in finish order and then itself, so a cycle's members stay
            /// together with the head after them. The colour check keeps a second call from
            /// appending the node twice.
            /// </summary>
            public void MarkBlack()
            {
                if (m_NodeColor != NodeColor.Black)
                {
                    if (true == InCycle)
                    {
                        if (this == AnalysisContext.CurrentCycleHead)
                        {
                            AnalysisContext.CurrentNodeList.AddRange(AnalysisContext.CycleList);
                            AnalysisContext.CurrentNodeList.Add(this);
                            AnalysisContext.CurrentCycleHead = null;
                            // Dropping the list makes the CycleList getter create a fresh one for
                            // the next cycle.
                            AnalysisContext.CycleList        = null;
                        }
                        else
                        {
                            AnalysisContext.CycleList.Add(this);
                        }
                    }
                    else
                    {
                        AnalysisContext.CurrentNodeList.Add(this);
                    }
                }

                m_NodeColor = NodeColor.Black;
            }

            public bool IsWhite
            {
                get
                {
                    return m_NodeColor == NodeColor.White;
                }
            }

            public bool IsGrey
            {
                get
                {
                    return m_NodeColor == NodeColor.Grey;
                }
            }

            public bool IsBlack
            {
                get
                {
                    return m_NodeColor == NodeColor.Black;
                }
            }

            /// <summary>
            /// These scratch fields carry the name and schema into
            /// SetupFetchBaseDependenciesCommand, whose delegate only has the out command; each
            /// fetch overwrites them before executing.
            /// </summary>
            private string m_ScratchName;
            private string m_ScratchSchema;
            /// <summary>
            /// Queries the dependencies of this node's own name and schema.
            /// </summary>
            protected void FetchBaseDependencies()
            {
                FetchBaseDependencies(m_NodeObject.Name, m_NodeObject.Schema);
            }
            private void SetupFetchBaseDependenciesCommand(out SqlCommand command)
            {                
                // Both queries return distinct objects this one references, excluding
                // self-references, limited to tables, procedures, views, functions and aggregates;
                // the sysdepends branch omits the FS, FT and AF type codes.
                command = new SqlCommand(AnalysisContext.SnapshotProvider.PublisherVersionIsYukonPlus ?
                    @"
select distinct
       'name' = so.name, 
       'schema' = schema_name(so.schema_id), 
       'type' = rtrim(so.type)
  from sys.objects so
inner join sys.sql_dependencies sd
    on so.object_id = sd.referenced_major_id
 where sd.object_id = object_id(@qualified_name)
   and sd.object_id <> sd.referenced_major_id
   and upper(rtrim(so.type)) in ('U', 'P', 'PC', 'V', 'FN', 'TF', 'IF', 'FS', 'FT', 'AF')
" 
                    :
                    @"
select distinct
       'name' = so.name,
       'schema' = user_name(so.uid),
       'type' = rtrim(so.type)
  from sysobjects so
inner join sysdepends sd
    on so.id = sd.depid
 where sd.id = object_id(@qualified_name)
   and sd.id <> sd.depid
   and upper(rtrim(so.type)) in ('U', 'P', 'PC', 'V', 'FN', 'TF', 'IF')",
AnalysisContext.PublisherConnection);
                command.CommandType = CommandType.Text;
                // The name is passed bracket-quoted so object_id resolves names containing special
                // characters.
                SqlParameter parmSQLName = command.Parameters.Add("@qualified_name", SqlDbType.NVarChar, 517);
                parmSQLName.Value = Utilities.GetSquareBracketQuotedQualifiedName(m_ScratchName, m_ScratchSchema);                
            }
            /// <summary>
            /// Catalog type codes map onto the SMO classes InstantiateDependencyNode accepts, so
            /// the resulting names can line up with the lookup table's keys; any other code yields
            /// typeof(object).
            /// </summary>
            private Type MapSqlObjectTypeToSmoObjectType(string sqlType)
            {
                switch (sqlType)
                {
                    case "U":
                        return typeof(Microsoft.SqlServer.Management.Smo.Table);
                    case "P":
                    case "PC":
                        return typeof(Microsoft.SqlServer.Management.Smo.StoredProcedure);
                    case "V":
                        return typeof(Microsoft.SqlServer.Management.Smo.View);
                    case "FN":
                    case "TF":
                    case "IF":
                    case "FS":
                    case "FT":
                        return typeof(Microsoft.SqlServer.Management.Smo.UserDefinedFunction);
                    case "AF":
                        return typeof(Microsoft.SqlServer.Management.Smo.UserDefinedAggregate);
                    default:
                        break;
                }
                return typeof(object);
            }
            /// <summary>
            /// Rows are copied into a list first, so later enumeration does not depend on the
            /// reader. When called through a mirror copy, the names come from the copy while log
            /// messages still name this node's object.
            /// </summary>
            private void ProcessFetchBaseDependenciesResult(SqlDataReader dataReader)
            {
                ArrayList qualifiedReferencedObjects = new ArrayList();

                while (dataReader.Read())
                {
                    qualifiedReferencedObjects.Add(new FullyQualifiedSmoObjectName(dataReader.GetString(0), dataReader.GetString(1), MapSqlObjectTypeToSmoObjectType(dataReader.GetString(2))));
                }

                m_BaseDependencies = new BaseDependenciesEnumerator(qualifiedReferencedObjects.GetEnumerator(), AnalysisContext, this.m_NodeObject);
            }

            /// <summary>
            /// Thrown at the end of the transaction delegates so the transaction ends through an
            /// exception rather than completing; the calling methods catch and discard it.
            /// </summary>
            protected class DoRollbackException : System.ApplicationException
            {
                public DoRollbackException()
                {
                }
            }

            /// <summary>
            /// Example: a 100-character name keeps its first 68 characters, then " - Mirror Copy "
            /// (15 characters) and the GUID's 32 hex digits, 115 in all, with the GUID keeping each
            /// copy's name distinct. After CreateMirrorCopy, the dependency query runs on the
            /// copy's name in the node's schema and its rows are cached for this node.
            /// </summary>
            private void FetchBaseDependenciesWithMirrorCopyTransaction(SqlConnection connection)
            {
                string mirrorCopyObjectName = (m_NodeObject.Name.Length > 
                        68 ?
                        m_NodeObject.Name.Substring(0, 68) :
                    m_NodeObject.Name) + " - Mirror Copy " + Guid.NewGuid().ToString().Replace("-", "");

                CreateMirrorCopy(mirrorCopyObjectName);
                FetchBaseDependencies(mirrorCopyObjectName, m_NodeObject.Schema);

                // We MUST rollback the transaction
                throw new DoRollbackException();
            }
            /// <summary>
            /// Errors that IsIgnorableDependencyRefreshException accepts are logged as inaccurate
            /// dependency information and leave m_BaseDependencies unset; other SQL errors
            /// propagate. The expected DoRollbackException is swallowed, leaving the result cached
            /// from inside the transaction.
            /// </summary>
            protected void FetchBaseDependenciesWithMirrorCopy()
            {
                try
                {
                    RetryableSqlServerTransactionManager transactionManager = 
                        new RetryableSqlServerTransactionManager(
                            new RetryableSqlServerTransactionManager.TransactionDelegate(FetchBaseDependenciesWithMirrorCopyTransaction), 
                            AnalysisContext.PublisherConnection,
                            AnalysisContext.SnapshotProvider.m_SnapshotGenerationAgent
                    );

                    transactionManager.ExecuteTransaction();
                }
                catch (ReplicationAgentSqlException replicationAgentSqlException)
                {
                    if (true == ReplicationAgentSqlException.IsIgnorableDependencyRefreshException(replicationAgentSqlException.MessageCode))
                    {
                        AnalysisContext.SnapshotProvider.LogMessage(StringResources.InaccurateDependencyInformation, Utilities.GetSquareBracketQuotedQualifiedName(m_NodeObject.Name, m_NodeObject.Schema), m_NodeObject.GetType().Name, replicationAgentSqlException.Message);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (DoRollbackException)
                {                    
                }
            }

            /// <summary>
            /// Stores the target name before passing the setup and result-processing delegates to
            /// the provider, so the command is built for this name and its rows become
            /// m_BaseDependencies.
            /// </summary>
            protected void FetchBaseDependencies(string name, string schema)
            {
                m_ScratchName = name;
                m_ScratchSchema = schema;

                AnalysisContext.SnapshotProvider.ExecuteWithOptionalResults(new AgentCore.CommandSetupDelegate(SetupFetchBaseDependenciesCommand), new AgentCore.ProcessResultsDelegate(ProcessFetchBaseDependenciesResult));
            }

            /// <summary>
            /// Lazy: the first read runs the catalog query, and later reads return the same cached
            /// enumerator rather than a new one.
            /// </summary>
            protected virtual IEnumerator BaseDependencies
            {
                get
                {
                    if (null == m_BaseDependencies)
                    {
                        FetchBaseDependencies();
                    }

                    return m_BaseDependencies;
                }
            }

            /// <summary>
            /// Default for nodes without custom article dependencies: an empty enumerator.
            /// </summary>
            protected virtual IEnumerator CustomArticleDependencies
            {
                get
                {
                    return Utilities.EmptyArrayList.GetEnumerator();
                }
            }

            /// <summary>
            /// Only tables override this; other node types have no foreign-key edges.
            /// </summary>
            protected virtual IEnumerator ForeignKeyReferences
            {
                get
                {
                    return Utilities.EmptyArrayList.GetEnumerator();
                }
            }

            /// <summary>
            /// The node is its own enumerable, so its neighbours are whatever its GetEnumerator
            /// yields.
            /// </summary>
            public IEnumerable AdjacencyList
            {
                get
                {
                    return this;
                }
            }

            /// <summary>
            /// Turns catalog names into graph nodes for the DFS: names with no node are logged and
            /// skipped, and reading Current performs the cycle check for ObjectDependency edges.
            /// </summary>
            internal class BaseDependenciesEnumerator : IEnumerator
            {                
                private IEnumerator m_FullyQualifiedDependenciesEnumerator;
                private ArticleDependenciesAnalyzer m_AnalysisContext;
                private ScriptSchemaObjectBase m_ReferencingObject;

                private BaseDependenciesEnumerator()
                {
                }

                public BaseDependenciesEnumerator(IEnumerator fullyQualifiedDependenciesEnumerator, ArticleDependenciesAnalyzer analysisContext, ScriptSchemaObjectBase referencingObject)
                {
                    m_FullyQualifiedDependenciesEnumerator = fullyQualifiedDependenciesEnumerator;
                    m_AnalysisContext = analysisContext;
                    m_ReferencingObject = referencingObject;
                }
                
                public void Reset()
                {
                    m_FullyQualifiedDependenciesEnumerator.Reset();
                }

                /// <summary>
                /// Advances past names missing from the lookup table, logging each as an
                /// unpublished dependency, and returns false once the list is exhausted. The node
                /// found is not kept, so Current looks it up again.
                /// </summary>
                public bool MoveNext()
                {
                    IDependencyNode dependencyNode = null;
                    while (m_FullyQualifiedDependenciesEnumerator.MoveNext())
                    {
                        FullyQualifiedSmoObjectName fullyQualifiedDependentName = (FullyQualifiedSmoObjectName)m_FullyQualifiedDependenciesEnumerator.Current;
                                                      
                        dependencyNode = (IDependencyNode)m_AnalysisContext.DependencyNodeLookupTable[fullyQualifiedDependentName];

                        if (null != dependencyNode)
                        {
                            return true;
                        }

                        m_AnalysisContext.SnapshotProvider.LogMessage(StringResources.UnpublishedDependency, Utilities.GetSquareBracketQuotedQualifiedName(m_ReferencingObject.Name, m_ReferencingObject.Schema), m_ReferencingObject.GetType().Name, Utilities.GetSquareBracketQuotedQualifiedName(fullyQualifiedDependentName.Name, fullyQualifiedDependentName.Schema), fullyQualifiedDependentName.ObjectTypeName);
                    }
                    return false;
                }

                public object Current
                {
                    get
                    {       
                        // Has side effects: a grey target means this edge closes a cycle, so it is
                        // logged and analysed with ObjectDependency as the closing type; a white
                        // target is stamped with the edge type that reached it; a black target is
                        // returned unchanged. Reading Current twice repeats these steps.
                        FullyQualifiedSmoObjectName fullyQualifiedDependentName = (FullyQualifiedSmoObjectName)m_FullyQualifiedDependenciesEnumerator.Current;
                                                        
                        IDependencyNode dependencyNode = (IDependencyNode)m_AnalysisContext.DependencyNodeLookupTable[fullyQualifiedDependentName];

                        // Did we find a cycle?
                        if (true == dependencyNode.IsGrey)
                        {
                            m_AnalysisContext.SnapshotProvider.LogMessage(StringResources.CircularDependency, Utilities.GetSquareBracketQuotedQualifiedName(m_ReferencingObject.Name, m_ReferencingObject.Schema), m_ReferencingObject.GetType().Name, Utilities.GetSquareBracketQuotedQualifiedName(fullyQualifiedDependentName.Name, fullyQualifiedDependentName.Schema), fullyQualifiedDependentName.ObjectTypeName);
                            m_AnalysisContext.AnalyzeCycle(dependencyNode, EdgeType.ObjectDependency);
                        }
                        else if (true == dependencyNode.IsWhite)
                        {
                            dependencyNode.IncidentEdgeType = EdgeType.ObjectDependency;
                        }
                        return dependencyNode;
                    }
                }
            }         
        }

        /// <summary>
        /// Start node for each pass: its neighbours are the article nodes in the given order, it
        /// never joins a cycle, has no name or URN, and unlike real nodes does not append itself
        /// when marked black.
        /// </summary>
        private class RootDependencyNode : IDependencyNode
        {
            // Data-Members
            private IEnumerable m_ArticleNodeList;

            // Color decoration
            private NodeColor m_NodeColor;

            // Don't allow this default ctor to be called
            private RootDependencyNode()
            {
            }       

            public RootDependencyNode(IEnumerable articleNodeList)
            {             
                m_ArticleNodeList = articleNodeList;
            }

            // IDependencyNode implementaton
            bool IDependencyNode.InCycle
            {
                get
                {
                    return false;
                }
                // The value is ignored, so the root never reports being in a cycle.
                set
                {
                }
            }

            FullyQualifiedSmoObjectName IDependencyNode.QualifiedName
            {
                get
                {
                    return null;
                }
            }

            Urn IDependencyNode.Urn
            {
                get
                {
                    return null;
                }
            }

            EdgeType IDependencyNode.IncidentEdgeType
            {
                get
                {
                    return EdgeType.None;
                }
                set
                {
                }
            }

            void IDependencyNode.MarkWhite()
            {
                m_NodeColor = NodeColor.White;
            }

            void IDependencyNode.MarkGrey()
            {
                m_NodeColor = NodeColor.Grey;
            }

            void IDependencyNode.MarkBlack()
            {
                m_NodeColor = NodeColor.Black;
            }

            bool IDependencyNode.IsWhite
            {
                get
                {
                    return m_NodeColor == NodeColor.White;
                }
            }

            bool IDependencyNode.IsGrey
            {
                get
                {
                    return m_NodeColor == NodeColor.Grey;
                }
            }

            bool IDependencyNode.IsBlack
            {
                get
                {
                    return m_NodeColor == NodeColor.Black;
                }
            }

            /// <summary>
            /// Enumerates the node list directly, so visiting the root's neighbours triggers no
            /// cycle checks or edge stamping.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return m_ArticleNodeList.GetEnumerator();
            }
            public IEnumerable AdjacencyList
            {
                get
                {
                    return this;
                }
            }
        }

        /// <summary>
        /// Adds foreign-key edges from this table to the tables its SMO foreign keys reference.
        /// </summary>
        private class TableDependencyNode : BaseDependencyNode
        {
            private Table m_SmoTable;
            private IEnumerator m_ForeignKeyReferences;

            // Don't allow the default ctor to be used
            private TableDependencyNode()
            {
            }

            public TableDependencyNode(ArticleDependenciesAnalyzer analysisContext, SqlSmoObject nodeObject, ArrayList articleList)
                : base(analysisContext, nodeObject, articleList)
            {
                m_SmoTable = (Table)nodeObject;
            }

            protected override IEnumerator ForeignKeyReferences
            {
                get
                {
                    if (null == m_ForeignKeyReferences)
                    {
                        // Built on first read and cached; later reads return the same enumerator.
                        m_ForeignKeyReferences = new ForeignKeyReferenceEnumerator(m_SmoTable.ForeignKeys.GetEnumerator(), AnalysisContext, m_SmoTable);
                    }

                    return m_ForeignKeyReferences;
                }
            }

            /// <summary>
            /// Works like BaseDependenciesEnumerator, but resolves each foreign key's referenced
            /// table by name, schema and the Table type.
            /// </summary>
            private class ForeignKeyReferenceEnumerator : IEnumerator
            {                
                private IEnumerator m_ForeignKeys;
                private ArticleDependenciesAnalyzer m_AnalysisContext;
                private ScriptSchemaObjectBase m_ReferencingObject;

                private ForeignKeyReferenceEnumerator()
                {
                }

                public ForeignKeyReferenceEnumerator(IEnumerator foreignKeys, ArticleDependenciesAnalyzer analysisContext, ScriptSchemaObjectBase referencingObject)
                {
                    m_ForeignKeys = foreignKeys;
                    m_AnalysisContext = analysisContext;
                    m_ReferencingObject = referencingObject;
                }
                
                public void Reset()
                {
                    m_ForeignKeys.Reset();
                }

                /// <summary>
                /// Skips foreign keys whose referenced table has no node, logging each as an
                /// unpublished foreign-key reference.
                /// </summary>
                public bool MoveNext()
                {
                    IDependencyNode dependencyNode = null;
                    ForeignKey foreignKey = null;
                    while (m_ForeignKeys.MoveNext())
                    {
                        foreignKey = (ForeignKey)m_ForeignKeys.Current;
                        FullyQualifiedSmoObjectName qualifiedReferencedTableName = new FullyQualifiedSmoObjectName(foreignKey.ReferencedTable, foreignKey.ReferencedTableSchema, typeof(Microsoft.SqlServer.Management.Smo.Table));

                        dependencyNode = (IDependencyNode)m_AnalysisContext.DependencyNodeLookupTable[qualifiedReferencedTableName];

                        if (null != dependencyNode)
                        {
                            return true;
                        }

                        m_AnalysisContext.SnapshotProvider.LogMessage(StringResources.UnpublishedForeignKeyReference, Utilities.GetSquareBracketQuotedQualifiedName(m_ReferencingObject.Name, m_ReferencingObject.Schema), Utilities.SquareBracketQuoteIdentifier(foreignKey.Name), Utilities.GetSquareBracketQuotedQualifiedName(qualifiedReferencedTableName.Name, qualifiedReferencedTableName.Schema));
                    }
                    return false;
                }

                public object Current
                {
                    get
                    {
                        // Example: for a table whose key references itself, the table is grey
                        // while visited, so AnalyzeCycle pops only that node, marks it InCycle and
                        // makes it head; its MarkBlack then appends the empty cycle list and
                        // itself.
                        ForeignKey foreignKey = (ForeignKey)m_ForeignKeys.Current;
                        FullyQualifiedSmoObjectName qualifiedReferencedTableName = new FullyQualifiedSmoObjectName(foreignKey.ReferencedTable, foreignKey.ReferencedTableSchema, typeof(Microsoft.SqlServer.Management.Smo.Table));
                        
                        IDependencyNode dependencyNode = (IDependencyNode)m_AnalysisContext.DependencyNodeLookupTable[qualifiedReferencedTableName];

	                    // Did we find a cycle?
	                    if (true == dependencyNode.IsGrey)
	                    {
                            m_AnalysisContext.SnapshotProvider.LogMessage(StringResources.CircularForeignKeyReference, Utilities.SquareBracketQuoteIdentifier(foreignKey.Name), Utilities.GetSquareBracketQuotedQualifiedName(m_ReferencingObject.Name, m_ReferencingObject.Schema), Utilities.GetSquareBracketQuotedQualifiedName(qualifiedReferencedTableName.Name, qualifiedReferencedTableName.Schema));
		                    m_AnalysisContext.AnalyzeCycle(dependencyNode, EdgeType.ForeignKeyReference);
	                    }
	                    else if (true == dependencyNode.IsWhite)
	                    {
		                    dependencyNode.IncidentEdgeType = EdgeType.ForeignKeyReference;
	                    }
	                    return dependencyNode;
                    }
                }                
            }              
        }

        /// <summary>
        /// Stored procedures may have their dependencies read from a mirror copy before the plain
        /// query.
        /// </summary>
        private class StoredProcedureDependencyNode : BaseDependencyNode
        {
            private StoredProcedure m_SmoStoredProcedure;

            private StoredProcedureDependencyNode()
            {
            }

            public StoredProcedureDependencyNode(ArticleDependenciesAnalyzer analysisContext, SqlSmoObject nodeObject, ArrayList articleList)
                : base(analysisContext, nodeObject, articleList)
            {
                m_SmoStoredProcedure = (StoredProcedure)nodeObject;
            }

            /// <summary>
            /// The mirror copy is used only when nothing is cached yet, PublisherVersionIsYukonPlus
            /// is false or the procedure has no assembly name, and reevaluation is enabled.
            /// Otherwise, or if the mirror fetch left nothing cached, the base getter runs the
            /// plain query.
            /// </summary>
            protected override IEnumerator BaseDependencies
            {                           
                get
                {
                    if (null == m_BaseDependencies)
                    {                        
                        if (false == AnalysisContext.SnapshotProvider.PublisherVersionIsYukonPlus || true == Utilities.IsEmptyString(m_SmoStoredProcedure.AssemblyName))
                        {
                            if (true == (bool)AnalysisContext.SnapshotProvider.m_SnapshotGenerationAgent.m_EnableStoredProcedureDependenciesReevaluation)
                            {
                                FetchBaseDependenciesWithMirrorCopy();
                            }
                        }
                    }

                    return base.BaseDependencies;
                }
            }
        }

        /// <summary>
        /// Views may have their metadata refreshed inside a transaction before their dependencies
        /// are read.
        /// </summary>
        private class ViewDependencyNode : BaseDependencyNode
        {
            private View m_SmoView;

            private ViewDependencyNode()
            {
            }

            public ViewDependencyNode(ArticleDependenciesAnalyzer analysisContext, SqlSmoObject nodeObject, ArrayList articleList)
                : base(analysisContext, nodeObject, articleList)
            {
                m_SmoView = (View)nodeObject;
            }

            private void SetupRefreshViewCommand(out SqlCommand command)
            {                
                // sp_refreshview receives the bracket-quoted view name.
                command = new SqlCommand("sp_refreshview", AnalysisContext.PublisherConnection);
                command.CommandType = CommandType.StoredProcedure;
                SqlParameter parmViewObjectName = command.Parameters.Add("@viewname", SqlDbType.NVarChar, 517);
                parmViewObjectName.Value = Utilities.GetSquareBracketQuotedQualifiedName(m_SmoView.Name, m_SmoView.Schema);
            }
            /// <summary>
            /// Refreshes the view and then reads its dependencies within the same transaction, so
            /// the query sees the refreshed metadata; the exception that follows keeps the
            /// transaction from completing normally.
            /// </summary>
            private void FetchBaseDependenciesWithRefreshTransaction(SqlConnection connection)
            {
                AnalysisContext.SnapshotProvider.ExecuteDiscardResults(new AgentCore.CommandSetupDelegate(SetupRefreshViewCommand));
                FetchBaseDependencies();

                // We MUST rollback the transaction
                throw new DoRollbackException();
            }
            /// <summary>
            /// Same handling as FetchBaseDependenciesWithMirrorCopy: ignorable errors are logged
            /// and leave the cache empty, others propagate, and DoRollbackException is swallowed.
            /// </summary>
            private void FetchBaseDependenciesWithRefresh()
            {
                try
                {
                    RetryableSqlServerTransactionManager transactionManager = 
                        new RetryableSqlServerTransactionManager(
                            new RetryableSqlServerTransactionManager.TransactionDelegate(FetchBaseDependenciesWithRefreshTransaction), 
                            AnalysisContext.PublisherConnection,
                            AnalysisContext.SnapshotProvider.m_SnapshotGenerationAgent
                    );

                    transactionManager.ExecuteTransaction();
                }
                catch (ReplicationAgentSqlException replicationAgentSqlException)
                {
                    if (true == ReplicationAgentSqlException.IsIgnorableDependencyRefreshException(replicationAgentSqlException.MessageCode))
                    {
                        AnalysisContext.SnapshotProvider.LogMessage(StringResources.InaccurateDependencyInformation, Utilities.GetSquareBracketQuotedQualifiedName(m_SmoView.Name, m_SmoView.Schema), typeof(View).Name, replicationAgentSqlException.Message);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (DoRollbackException)
                {                                        
                }
            }
            protected override IEnumerator BaseDependencies
            {
                get
                {
                    // Schema-bound views, or reevaluation disabled by the agent, skip the refresh;
                    // either way, base.BaseDependencies runs the plain query if nothing was
                    // cached.
                    if (null == m_BaseDependencies && false == m_SmoView.IsSchemaBound && false == (bool)AnalysisContext.SnapshotProvider.m_SnapshotGenerationAgent.m_DisableViewDependenciesReevaluation)
                    {
                        FetchBaseDependenciesWithRefresh();
                    }

                    return base.BaseDependencies;
                }
            }
        }        

        /// <summary>
        /// Functions follow the stored-procedure rule, except that schema binding also skips the
        /// mirror copy.
        /// </summary>
        private class FunctionDependencyNode : BaseDependencyNode
        {
            private UserDefinedFunction m_SmoUserDefinedFunction;

            private FunctionDependencyNode()
            {
            }

            public FunctionDependencyNode(ArticleDependenciesAnalyzer analysisContext, SqlSmoObject nodeObject, ArrayList articleList)
                : base(analysisContext, nodeObject, articleList)
            {
                m_SmoUserDefinedFunction = (UserDefinedFunction)nodeObject;
            }

            protected override IEnumerator BaseDependencies
            {
                get
                {
                    if (null == m_BaseDependencies)
                    {
                        // The mirror copy runs only when nothing is cached,
                        // PublisherVersionIsYukonPlus is false or the function has no assembly
                        // name, the function is not schema-bound, and function reevaluation is not
                        // disabled.
                        if (false == AnalysisContext.SnapshotProvider.PublisherVersionIsYukonPlus || true == Utilities.IsEmptyString(m_SmoUserDefinedFunction.AssemblyName))
                        {
                            if (false == m_SmoUserDefinedFunction.IsSchemaBound && false == (bool)AnalysisContext.SnapshotProvider.m_SnapshotGenerationAgent.m_DisableFunctionDependenciesReevaluation)
                            {
                                FetchBaseDependenciesWithMirrorCopy();
                            }
                        }
                    }

                    return base.BaseDependencies;
                }
            }
        }
        
        /// <summary>
        /// Aggregates add no behaviour of their own: their dependencies come from the plain catalog
        /// query in the base class.
        /// </summary>
        private class AggregateDependencyNode : BaseDependencyNode
        {
            private UserDefinedAggregate m_SmoUserDefinedAggregate;

            private AggregateDependencyNode()
            {
            }

            public AggregateDependencyNode(ArticleDependenciesAnalyzer analysisContext, SqlSmoObject nodeObject, ArrayList articleList)
                : base(analysisContext, nodeObject, articleList)
            {
                m_SmoUserDefinedAggregate = (UserDefinedAggregate)nodeObject;
            }
        }

        // State decoration interface required by the dependency node
        private interface IDependencyNode : System.Collections.IEnumerable
        {
            /// <summary>
            /// Set by AnalyzeCycle on each member of a detected cycle and read by MarkBlack to
            /// buffer the node until the cycle head finishes.
            /// </summary>
            bool InCycle
            {
                get;
                set;
            }

            FullyQualifiedSmoObjectName QualifiedName                    
            {
                get;
            }

            /// <summary>
            /// Edge type by which the node was first reached in the current pass.
            /// </summary>
            EdgeType IncidentEdgeType
            {
                get;
                set;
            }

            Urn Urn
            {
                get;
            }

            /// <summary>
            /// Colour changes used by the DFS: white to grey on entry, grey to black on finish, and
            /// back to white at the start of each pass.
            /// </summary>
            void MarkWhite(); 
            
            void MarkGrey();

            void MarkBlack();

            bool IsWhite
            {
                get;
            }

            bool IsGrey
            {
                get;
            }

            bool IsBlack
            {
                get;
            }

            /// <summary>
            /// Neighbours walked by the DFS; reading each one may run cycle analysis as a side
            /// effect.
            /// </summary>
            IEnumerable AdjacencyList
            {
                get;
            }
        }

        private EdgeType CurrentTypeEdgeSet 
        {
            get
            {
                return m_CurrentEdgeTypeSet;
            }
        }

        private EdgeType AllEdgeTypes 
        {
            get
            {
                return m_AllEdgeTypes;
            }
        }     

        // Accessors
        public ArrayList SortedUrnList
        {
            get 
            {
                // Builds a new list on each read, following the current node order; after
                // PerformArticleDependenciesAnalysis, each object follows the objects reached from
                // it, with cycle members grouped before their head.
                ArrayList sortedUrnList = new ArrayList(m_CurrentNodeList.Count);

                foreach (IDependencyNode dependencyNode in m_CurrentNodeList)
                {
                    sortedUrnList.Add(dependencyNode.Urn);
                }

                return sortedUrnList;
            }
        }

        public Scripter Scripter
        {
            get 
            {
                return m_Scripter;
            }
        }

        public ArrayList CurrentNodeList
        {
            get
            {
                return m_CurrentNodeList;
            }
        }

        public SqlServerSnapshotProvider SnapshotProvider
        {
            get
            {
                return m_SnapshotProvider;
            }
        }

        public IDictionary DependencyNodeLookupTable
        {
            get
            {
                return m_DependencyNodeLookupTable;
            }
        }

        public Stack DepthFirstSearchStack
        {
            get
            {
                return m_DepthFirstSearchStack;
            }
        }

        public ArrayList CycleList
        {
            get 
            {
                // Created on first read; MarkBlack sets it back to null after a cycle head flushes
                // it, so each cycle starts with an empty list.
                if (null == m_CycleList)
                {
                    m_CycleList = new ArrayList();
                }
                return m_CycleList;
            }
            set
            {
                m_CycleList = value;
            }
        }

        private IDependencyNode CurrentCycleHead
        {
            get
            {
                return m_CurrentCycleHead;
            }
            set
            {
                m_CurrentCycleHead = value;
            }
        }

        public Server Server
        {
            get
            {
                return m_Server;
            }
        }

        public SqlConnection PublisherConnection
        {
            get
            {
                // Each read switches the SMO server's connection to the publisher database named
                // by the agent before returning it, so commands built on it run in that database.
                m_Server.ConnectionContext.SqlConnectionObject.ChangeDatabase((string)m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherDatabase);
                return m_Server.ConnectionContext.SqlConnectionObject;
            }
        }
    }
}
