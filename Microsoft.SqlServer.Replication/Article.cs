/*
 * Holds the properties shared by replication articles, which subclasses fill from a server row,
 * and reports which of an article's columns are replicated. ListReplicatedColumns hands AgentCore
 * two delegates: the subclass's command builder and a private reader handler. The handler rebuilds
 * m_ReplicatedColumns, and the method returns that list as an array. The publisher database,
 * publication name and connection emulator stored by the three-argument constructor are the
 * context those subclass commands draw on.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Server;

#pragma warning disable 1591

namespace Microsoft.SqlServer.Replication {
    internal abstract class Article{
        
        /// <summary>
        /// Size of a schema option byte array. Half of it, 4, is the offset where the low 32 bits
        /// begin.
        /// </summary>
        protected const int cSchemaOptionByteSize = 8;

        protected ArticleOptions m_Type;                    // primitive property
        protected string m_Name;                                    // primitive property
        protected string m_DestinationObjectName = "";      // bound property
        protected string m_DestinationObjectOwner = "";     // bound property
        protected int m_ArticleID;                            // primitive property - not surfaced
        protected CreationScriptOptions m_SchemaOption; // bound property
        protected string m_CreationScript;                  // primitive property
        protected string m_FilterClause;                    // primitive property
        protected string m_SnapshotObjectName = "";         // primitive property
        protected string m_SnapshotObjectOwner = "";        // primitive property
        protected string m_SourceObjectName = "";           // primitive property
        protected string m_SourceObjectOwner = "";          // primitive property
        protected PreCreationOption m_PreCreationMethod;                // primitive property
        protected bool m_VerticalPartition;                         // primitive property
        protected ServerConnectionEmulator m_ServerConnectionEmulator; // primitive property - not surfaced
        protected string m_Publication;                                     // primitive property - not surfaced
        protected string m_PublisherDatabase;                               // primitive property - not surfaced
        // the list of replicated columns of the article
        protected ArrayList m_ReplicatedColumns = new ArrayList(50);
        
        /// <summary>
        /// Reads bytes 4 to 7 as a big-endian Int32, so the array needs at least 8 bytes. Example:
        /// bytes 4..7 of 0x00, 0x00, 0x01, 0x02 give 0x00000102, which is 258. A byte 4 of 0x80 or
        /// more lands in the sign bit and makes the result negative.
        /// </summary>
        protected static Int32 GetLow32BitsFromSchemaOption(byte[] schemaOption) {
            unchecked {
                return schemaOption[cSchemaOptionByteSize/2] << 24 | schemaOption[cSchemaOptionByteSize/2+1] << 16 |
                                schemaOption[cSchemaOptionByteSize/2+2] << 8 | schemaOption[cSchemaOptionByteSize/2+3];
            }
        }


        protected Article() {}
                    
        protected Article(string publisherDatabase, string publication, ServerConnectionEmulator serverConnectionEmulator){
            m_PublisherDatabase = publisherDatabase;
            m_Publication = publication;
            m_ServerConnectionEmulator = serverConnectionEmulator;
        }
      
        protected abstract void SetupListReplicatedColumnsCommand(out SqlCommand command);
        
        /// <summary>
        /// Clears the list first, so calling ListReplicatedColumns twice does not duplicate names.
        /// A row counts only when ordinal 2 is true, and its name comes from ordinal 1.
        /// </summary>
        private void ProcessListReplicatedColumnsResult(SqlDataReader dataReader) {
            m_ReplicatedColumns.Clear();
            while (dataReader.Read()) {
                if (dataReader.GetBoolean(2)) { // if replicated is true
                    m_ReplicatedColumns.Add(dataReader.GetString(1)); // add the column name
                }
            }
        }

        /// <summary>
        /// ToArray copies the list after the handler has run, so a later refresh of
        /// m_ReplicatedColumns does not alter arrays already returned. If no row is flagged as
        /// replicated, the result is an empty array.
        /// </summary>
        public Array ListReplicatedColumns() {
            m_ServerConnectionEmulator.AgentCore.ExecuteWithOptionalResults(new AgentCore.CommandSetupDelegate(SetupListReplicatedColumnsCommand), new AgentCore.ProcessResultsDelegate(ProcessListReplicatedColumnsResult));
            return m_ReplicatedColumns.ToArray();
        }

        public ArticleOptions Type {
            get {
                return m_Type;
            }
        }

        public string Name {
            get {
                return m_Name;
            }
        }

        public int ArticleID {
            get {
                return m_ArticleID;
            }
        }

        public CreationScriptOptions SchemaOption {
            get {
                return m_SchemaOption;
            }

            set {
                m_SchemaOption = value;
            }
        }

        public string CreationScript {
            get {
                return m_CreationScript;
            }
        }

        public string DestinationObjectName {
            get {
                return m_DestinationObjectName;
            }
        }

        public string DestinationObjectOwner {
            get {
                return m_DestinationObjectOwner;
            }
        }

        public string FilterClause {
            get {
                return m_FilterClause;
            }
        }

        public PreCreationOption PreCreationMethod {
            get {
                return m_PreCreationMethod;
            }
        }

        public string SnapshotObjectName {
            get {
                return m_SnapshotObjectName;
            }
        }

        public string SnapshotObjectOwner {
            get {
                return m_SnapshotObjectOwner;
            }
        }

        public string SourceObjectName {
            get {
                return m_SourceObjectName;
            }
        }

        public string SourceObjectOwner {
            get {
                return m_SourceObjectOwner;
            }
        }

        public bool VerticalPartition {
            get {
                return m_VerticalPartition;
            }
        }
    }
}
    #pragma warning restore 1591
