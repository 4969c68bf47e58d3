/*
 * Wraps an SMO ServerConnection so replication code can configure it through write-only setters,
 * reach the AgentCore that runs commands, and read the server version. Connect opens the wrapped
 * connection and only afterwards creates VersionCracker, so VersionCracker is null until Connect
 * succeeds. Callers such as the publication loaders must therefore connect before any version
 * check.
 */
using System;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Microsoft.SqlServer.Replication;

namespace Microsoft.SqlServer.Replication {
    // Looks like an SMO ServerConnection, and also carries the AgentCore
    // and the version of the connected server.
    internal class ServerConnectionEmulator {
        // The genuine article
        Microsoft.SqlServer.Management.Common.ServerConnection m_ServerConnection;

        /// <summary>
        /// Holds the last timeout set. The setter also forwards the value to the wrapped
        /// connection.
        /// </summary>
        int m_StatementTimeout;
        AgentCore m_AgentCore;
        SqlServerVersionCracker m_VersionCracker;

        public ServerConnectionEmulator(AgentCore agentCore) {
            m_ServerConnection = new Microsoft.SqlServer.Management.Common.ServerConnection();
            m_AgentCore = agentCore;
        }

        /// <summary>
        /// Chains to the first constructor so the wrapped connection exists before the connection
        /// string is applied to it.
        /// </summary>
        public ServerConnectionEmulator(AgentCore agentCore, string connectionString) : this(agentCore) {
            ConnectionString = connectionString;
        }


        internal AgentCore AgentCore {
            get {
                return m_AgentCore;
            }
        }

        #region Proxied functions
        //
        // Begin functions simply proxied to real ServerConnection
        //
        public string ConnectionString {
            set {
                m_ServerConnection.ConnectionString = value;
            }
        }

        public int StatementTimeout {
            set {
                m_StatementTimeout = value;
                m_ServerConnection.StatementTimeout = value;
            }
        }

        public bool NonPooledConnection {
            set {
                m_ServerConnection.NonPooledConnection = value;
            }
        }


        public Microsoft.SqlServer.Management.Common.AutoDisconnectMode AutoDisconnectMode {
            set {
                m_ServerConnection.AutoDisconnectMode = value;
            }
        }

        public string ServerInstance {
            set {
                m_ServerConnection.ServerInstance = value;
            }
        }

        public string DatabaseName {
            set {
                m_ServerConnection.DatabaseName = value;
            }
        }
        //
        // End of Proxied functions
        // 
        #endregion

        public void Connect() {
            try {
                m_ServerConnection.Connect();
            }
            catch (Microsoft.SqlServer.Management.Common.ConnectionFailureException e) {
                // SMO's connection failure is rethrown as the replication
                // ConnectionFailureException carrying the same inner exception. Any other
                // exception passes through unchanged and leaves VersionCracker unset.
                throw new Replication.ConnectionFailureException(e.InnerException);
            }
            // The version is parsed from the opened SqlConnection's ServerVersion string, which is
            // why this runs only after Connect succeeds.
            m_VersionCracker = new SqlServerVersionCracker(new Version(m_ServerConnection.SqlConnectionObject.ServerVersion));
        }

        public System.Data.SqlClient.SqlConnection SqlConnectionObject {
            get {
                return m_ServerConnection.SqlConnectionObject;
            }
        }

        public SqlServerVersionCracker VersionCracker {
            get {
                return m_VersionCracker;
            }
        }

        /// <summary>
        /// Lets an emulator be passed wherever a ServerConnection is expected by returning the
        /// wrapped instance itself. A null emulator throws NullReferenceException here.
        /// </summary>
        public static implicit operator Microsoft.SqlServer.Management.Common.ServerConnection(ServerConnectionEmulator serverConnectionEmulator) {
            return serverConnectionEmulator.m_ServerConnection;
        }
    }

}
