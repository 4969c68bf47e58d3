/*
 * Worker-side runner for merge article preparation: DoWork casts each work item to
 * PrepareMergeArticleWorkItem and runs its PrepareMergeArticle on this provider's connection. The
 * public constructor opens a dedicated publisher connection from the snapshot agent's settings,
 * while the protected one takes a connection from the caller. Dispose here closes whichever
 * connection is held.
 */
using System;
using System.Globalization;
using System.Data.Common;
using System.Data.SqlClient;

using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal class PrepareMergeArticleThreadProvider : BaseWorkerThreadProvider
    {
        /// <summary>
        /// Passed to every work item this provider runs through DoWork.
        /// </summary>
        protected SqlConnection m_Connection;
        protected MergeSnapshotProvider m_SnapshotProvider;

        //
        // The constructors.
        //

        protected PrepareMergeArticleThreadProvider()
          : base()
        {
        }

        /// <summary>
        /// Stores the caller's connection without opening or checking it.
        /// </summary>
        protected PrepareMergeArticleThreadProvider(MergeSnapshotProvider snapshotProvider, SqlConnection connection)
        {
            m_SnapshotProvider = snapshotProvider;
            m_Connection = connection;
        }

        /// <summary>
        /// Opens a new connection for this worker. The name string combines the sequence number
        /// with the publication name cut to 37 characters by ContractStringToFit. Publisher,
        /// database, security mode, login, password, login timeout and packet size all come from
        /// the snapshot agent.
        /// </summary>
        public PrepareMergeArticleThreadProvider(MergeSnapshotProvider snapshotProvider, UInt64 sequenceNumber)
        {
            m_SnapshotProvider = snapshotProvider;

            m_Connection = Utilities.CreateOpenedSqlConnection(
                                                              string.Format(CultureInfo.InvariantCulture,
                                                              "Auxiliary merge article preparation thread {0} for publication '{1}'",
                                                              sequenceNumber,
                                                              // Make sure everything fit in 50 chars when displaying in any UI.
                                                              Utilities.ContractStringToFit(snapshotProvider.m_SnapshotGenerationAgent.Publication, 37)),
                                                              snapshotProvider.m_SnapshotGenerationAgent.m_Publisher,
                                                              snapshotProvider.m_SnapshotGenerationAgent.m_PublisherDatabase,
                                                              snapshotProvider.m_SnapshotGenerationAgent.m_PublisherSecurityMode,
                                                              snapshotProvider.m_SnapshotGenerationAgent.m_PublisherLogin,
                                                              snapshotProvider.m_SnapshotGenerationAgent.m_PublisherPassword,
                                                              snapshotProvider.m_SnapshotGenerationAgent.m_LoginTimeout,
                                                              snapshotProvider.m_SnapshotGenerationAgent.m_PacketSize,
                                                              new ServerNameParameter(snapshotProvider.m_SnapshotGenerationAgent.m_Mutex,
                                                                                      "DynamicFilterHostName"));
        }

        //
        // The methods.
        //

        public override void DoWork(WorkItem workItem)
        {
            ((PrepareMergeArticleWorkItem)(workItem)).PrepareMergeArticle(m_Connection);
        }

        /// <summary>
        /// Reads through m_SnapshotProvider, so it needs a constructor that set the snapshot
        /// provider.
        /// </summary>
        public override AgentCore AgentCore
        {
            get
            {
                return m_SnapshotProvider.m_SnapshotGenerationAgent;
            }
        }

        /// <summary>
        /// Nulling the field after disposal makes a second Dispose call do nothing.
        /// </summary>
        public override void Dispose()
        {
            // Close the connection once done.
            if (null != m_Connection)
            {
                m_Connection.Dispose();
                m_Connection = null;
            }
        }
    }
}
