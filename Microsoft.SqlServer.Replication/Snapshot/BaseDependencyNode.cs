/*
 * Gives a dependency node its adjacency list and can recreate its module under another name.
 * GetEnumerator chains the enumerators of foreign key references, custom article dependencies and
 * object dependencies, each only when AnalysisContext.CurrentTypeEdgeSet includes that edge type,
 * so one node graph serves sorts over different edge sets. The stored enumerators are reset before
 * chaining, because the same instances are walked again on every traversal. CreateMirrorCopy
 * scripts the node's object under the mirror name and runs each batch on the publisher connection,
 * restoring ScriptName afterwards.
 */
namespace Microsoft.SqlServer.Replication.Snapshot
{
    using System.Collections;
    using Microsoft.SqlServer.Management.Smo;

    internal partial class ArticleDependenciesAnalyzer
    {
        private partial class BaseDependencyNode
        {
            // The adjacency list: the nodes this one references through the edge types of the current sort
            public IEnumerator GetEnumerator()
            {
                // With no selected edge type the node yields no neighbours.
                IEnumerator adjacentNodes = Utilities.EmptyArrayList.GetEnumerator();

                if (EdgeType.ForeignKeyReference == (AnalysisContext.CurrentTypeEdgeSet & EdgeType.ForeignKeyReference))
                {
                    // Neighbours come in this order: foreign key references, then custom
                    // dependencies, then object dependencies.
                    adjacentNodes = new ChainedEnumerator(adjacentNodes, ResetEnumerator(ForeignKeyReferences));
                }
                if (EdgeType.CustomArticleDependency == (AnalysisContext.CurrentTypeEdgeSet & EdgeType.CustomArticleDependency))
                {
                    adjacentNodes = new ChainedEnumerator(adjacentNodes, ResetEnumerator(CustomArticleDependencies));
                }
                if (EdgeType.ObjectDependency == (AnalysisContext.CurrentTypeEdgeSet & EdgeType.ObjectDependency))
                {
                    adjacentNodes = new ChainedEnumerator(adjacentNodes, ResetEnumerator(BaseDependencies));
                }
                return adjacentNodes;
            }

            /// <summary>
            /// Rewinds a stored enumerator that an earlier traversal may have left at its end.
            /// </summary>
            private static IEnumerator ResetEnumerator(IEnumerator enumerator)
            {
                enumerator.Reset();
                return enumerator;
            }

            // Creates this module again under the mirror copy's name, so that the server records its
            // dependencies anew; the caller rolls the transaction back
            protected virtual void CreateMirrorCopy(string mirrorCopyObjectName)
            {
                Scripter scripter = new Scripter(AnalysisContext.m_Server);
                // Schema-qualified names put the mirror copy in the object's schema.
                scripter.Options.SchemaQualify = true;

                // The scripter emits ScriptName in place of the object's name while it is set.
                m_NodeObject.ScriptName = mirrorCopyObjectName;
                try
                {
                    foreach (string batch in scripter.ScriptWithList(new SqlSmoObject[] { m_NodeObject }))
                    {
                        AnalysisContext.SnapshotProvider.m_SnapshotGenerationAgent.ExecuteAdHocQueryDiscardResults(batch, AnalysisContext.PublisherConnection);
                    }
                }
                finally
                {
                    // Cleared in finally so the mirror name is not left on the object when a batch
                    // throws.
                    m_NodeObject.ScriptName = "";
                }
            }
        }
    }
}
