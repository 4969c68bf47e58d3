namespace Microsoft.SqlServer.Replication
{
    using System;
    using System.Text;
    using System.Data;
    using System.Data.SqlClient;
    
    /// <summary>
    /// Trans specific article
    /// </summary>
    internal class TransArticle : Article
    {
        // Disallow users from creating this directly
        private TransArticle()
        {}

        /// <summary>
        /// Returns an article objet initialized with the data in dataReader
        /// </summary>
        /// <param name="dataReader">Type: <see cref="System.Data.SqlClient.SqlDataReader"/>
        ///         a data reader over a result from #sp_help_article
        /// </param>
        /// <param name="publisherDatabase">Type: <see cref="System.String"/>
        ///         Database on the publisher for this article
        /// </param>
        /// <param name="publication">Type: <see cref="System.String"/>
        ///         Name of the publication containing this article
        /// </param>
        public TransArticle(
            SqlDataReader dataReader,
            string publisherDatabase,
            string publication,
            ServerConnectionEmulator serverConnectionEmulator
            )
            : base(publisherDatabase, publication, serverConnectionEmulator)
        {
            // Holds the command options at int width whichever column type the server returns, so
            // the masking below treats both cases alike.
            int    command_options;
            byte[] schema_option = new byte[8];        

            // Get the article ID
            m_ArticleID = dataReader.GetInt32(0);

            // Get the name of the article
            m_Name = dataReader.GetString(1);
           
            // Destination object name (when it is empty string, it defaults to the article name)   
            m_DestinationObjectName = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(3));
                                              
            // Destination  (when it is empty string, it defaults to dbo)  
            m_DestinationObjectOwner = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(4));
                                                                     
            // The destination owner read above from column 4 is overwritten later by column 17, so
            // column 17 is the value that remains.
            SqlServerVersionCracker serverVersion = serverConnectionEmulator.VersionCracker;
            // Columns 5 and 6 are smallint and int on Shiloh RTM and later but tinyint before;
            // each typed getter has to match or the reader throws InvalidCastException.
            if (serverVersion.IsShilohRTMPlus)
            {
                // In Shiloh and above, the corresponding column is smallint
                m_Type = (ArticleOptions) dataReader.GetInt16(5);

                command_options = dataReader.GetInt32(6);
            }
            else
            {
                // In pre-Shiloh case, the corresponding column is tinyint
                m_Type = (ArticleOptions) dataReader.GetByte(5);
                // The tinyint widens to int. The mask below then drops bit 0 and the
                // ParameterizedStatement flag; for example, a raw value of 5 becomes 4, less the
                // ParameterizedStatement bit if that is set.
                command_options = dataReader.GetByte(6);
            }
                                 
            // Clear the bits that are not part of the command format
            m_CommandFormat = (CommandOptions) (
                command_options & ~1 & ~(int)CommandOptions.ParameterizedStatement
                );

            // Get the commands
            m_InsertCommand = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(9));
            // Like the insert command, NULL update and delete commands become empty strings, so
            // the command properties never return null.
            m_UpdateCommand = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(10));
            m_DeleteCommand = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(11));

            // Initial schema script of the table
            m_CreationScript = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(12));

            // Vertical partition
            m_VerticalPartition = Utilities.OnNullSqlBooleanMapToFalse(dataReader.GetSqlBoolean(13));

            // Pre Creation option value
            m_PreCreationMethod = (PreCreationOption)dataReader.GetByte(14);

            // Get the filter clause
            m_FilterClause = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(15));

            // Get the schema option. This is an integer in the low bytes of a
            // 8 byte bit array
            dataReader.GetBytes(16, 0, schema_option, 0, 8);

            // Creation script options
            m_SchemaOption = (CreationScriptOptions)GetLow32BitsFromSchemaOption(schema_option);

            // Destination object owner, when NULL is returned by the server, map to empty string
            m_DestinationObjectOwner = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(17));

            // Source object owner, when NULL is returned by the server, map to empty string
            m_SourceObjectOwner = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(18));

            // local name
            m_SourceObjectName = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(19));

            // Snapshot object owner, when NULL is returned by the server, map to empty string
            m_SnapshotObjectOwner = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(20));
                      
            // Snapshot object name, when NULL is returned, map to empty string
            m_SnapshotObjectName = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(21));

            // Column 29 exists only on Yukon and later. On older servers m_FireTriggersOnSnapshot
            // keeps its default of false.
            if (serverConnectionEmulator.VersionCracker.IsYukonPlus)
            {
                m_FireTriggersOnSnapshot = dataReader.GetBoolean(29);
            }
        }

        /// <summary>
        /// Make aticle specific command for listing replicated columns
        /// </summary>
        /// <param name="command">
        /// Type: <see cref="System.Data.SqlClient.SqlCommand"/>
        ///     the command to set
        /// </param>
        protected override void SetupListReplicatedColumnsCommand(out SqlCommand command)
        {
            // Transactional articles use sp_helparticlecolumns; MergeArticle uses
            // sp_helpmergearticlecolumn.
            command = new SqlCommand("sp_helparticlecolumns" , m_ServerConnectionEmulator.SqlConnectionObject);
        
            // Get list of replicated columns
            command.CommandType = CommandType.StoredProcedure;
            
            // Pass the publication name
            SqlParameter param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            param.Value = m_Publication;
            
            // Pass the article name
            param = command.Parameters.Add("@article", SqlDbType.NVarChar, 128);
            param.Value = m_Name;
            
            // The procedure resolves the publication in the current database, so the shared
            // connection switches to the publisher database, and nothing here switches it back.
            m_ServerConnectionEmulator.SqlConnectionObject.ChangeDatabase(m_PublisherDatabase);
        }

        
        // Get the transaction insert command
        public string InsertCommand
        {
            get
            {
                return m_InsertCommand;
            }
        }

        // Get the transaction update command
        public string UpdateCommand
        {
            get
            {
                return m_UpdateCommand;
            }
        }

        // Get the trasaction delete command
        public string DeleteCommand
        {
            get
            {
                return m_DeleteCommand;
            }
        }

        // Get the command format
        public CommandOptions CommandFormat
        {
            get
            {
                return m_CommandFormat;
            }
        }

        /// <summary>
        /// Always false when connected to a server older than Yukon, since the constructor only
        /// reads it there.
        /// </summary>
        public bool FireTriggersOnSnapshot
        {
            get
            {
                return m_FireTriggersOnSnapshot;
            }
        }
        // Trans specfic commands
        private string    m_InsertCommand;      
        private string    m_UpdateCommand;      
        private string    m_DeleteCommand;              

        // command format of the article
        private CommandOptions m_CommandFormat;

        private bool m_FireTriggersOnSnapshot;
    }
}
