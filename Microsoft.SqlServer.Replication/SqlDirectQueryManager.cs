/*
 * Abstract bases that hand a subclass's SQL command setup, and optionally result-reader
 * processing, to AgentCore as delegates.
 */
using System.Data.SqlClient;
using Microsoft.SqlServer.Replication;

namespace Microsoft.SqlServer.Replication {
    internal abstract class SqlDirectQueryManager {
        protected SqlDirectQueryManager() {
        }

        /// <summary>
        /// Stores the connection as given; nothing here opens or checks it.
        /// </summary>
        protected SqlDirectQueryManager(SqlConnection connection) {
            m_Connection = connection;
        }

        public abstract void CommandSetup(out SqlCommand command);

        /// <summary>
        /// Each get creates a new delegate bound to this instance's CommandSetup override.
        /// </summary>
        public AgentCore.CommandSetupDelegate CommandSetupDelegate {
            get { return CommandSetup; }
        }

        protected SqlConnection m_Connection;
    }

    internal abstract class SqlQueryManager : SqlDirectQueryManager {
        protected SqlQueryManager() {
        }

        protected SqlQueryManager(SqlConnection connection) : base (connection) {
        }

        public abstract void ProcessResults(SqlDataReader dataReader);

        /// <summary>
        /// Same pattern for ProcessResults, so AgentCore can call back into the subclass.
        /// </summary>
        public AgentCore.ProcessResultsDelegate ProcessResultsDelegate {
            get { return ProcessResults; }
        }
    }

}
