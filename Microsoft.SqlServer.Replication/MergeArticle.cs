namespace Microsoft.SqlServer.Replication
{
    using System;
    using System.Text;
    using System.Data;
    using System.Data.SqlClient;

    /// <summary>
    /// Merge specific article
    /// </summary>
    internal class MergeArticle : Article
    {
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
        public MergeArticle(
            SqlDataReader dataReader,
            string publisherDatabase,
            string publication,
            ServerConnectionEmulator serverConnectionEmulator
            )
            : base(publisherDatabase, publication, serverConnectionEmulator)
        {    
            // Sized to the full 8-byte schema option column; GetBytes below copies all 8 bytes,
            // but only the low 32 bits are kept as CreationScriptOptions.
            byte[] schema_option = new byte[8];        

            // Get the article ID
            m_ArticleID = dataReader.GetInt32(0);

            // Get the name of the article
            m_Name = dataReader.GetString(1);
           
            // Source object owner (when it is empty string, it defaults to dbo)   
            m_SourceObjectOwner = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(2));
                                              
            // Local name (when it is empty string, it defaults to the article name)  
            m_SourceObjectName = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(3));
                                                                     
            // Snapshot object owner (when it is empty string, it defaults to the source object's owner)  
            m_SnapshotObjectOwner = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(4));
                                                                     
            // Snapshot object name (when it is empty string, it defaults to the source object's name)  
            m_SnapshotObjectName = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(5));
            
            // Status of the article
            m_Status = (MergeArticleState) dataReader.GetByte(7);
                                                                     
            // Initial schema script of the table
            m_CreationScript = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(8));

            // Get the filter clause
            m_FilterClause = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(11));

            // Pre Creation option value
            m_PreCreationMethod =
                (PreCreationOption)dataReader.GetByte(12);

            // Get the schema option. This is an integer in the low bytes of a 8 byte bit array
            dataReader.GetBytes(13, 0, schema_option, 0, 8);

            // Creation script options
            m_SchemaOption =
                (CreationScriptOptions)GetLow32BitsFromSchemaOption(schema_option);                       
            
            // For Shiloh RTM+, we may need to do more stuff
            SqlServerVersionCracker serverVersion = m_ServerConnectionEmulator.VersionCracker;
            // Column 14 is smallint on Shiloh RTM and later and tinyint before, so the typed
            // getter has to match the server version or the reader throws InvalidCastException.
            // Columns 17, 18 and 24 are only read on these servers.
            if (serverVersion.IsShilohRTMPlus)
            {
                // the type is now a smallint in Shiloh
                m_Type = (ArticleOptions) dataReader.GetInt16(14);

                // Vertical Partition
                m_VerticalPartition = 
                    Utilities.OnNullSqlBooleanMapToFalse(dataReader.GetSqlBoolean(17));

                // Custom object name.
                m_DestinationObjectOwner = 
                    Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(18));
                // The destination name comes from column 24, not from the column right after the
                // owner.
                m_DestinationObjectName = 
                    Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(24));
            }
            else
            {
                // Type is tinyint, and we need to set values not covered in pre-Shiloh case
                m_Type = (ArticleOptions) dataReader.GetByte(14);            
                // Older servers return no vertical partition or destination columns. The defaults
                // here are no partition, an empty owner, and the source object name as
                // destination, which is itself empty when the server returned NULL.
                m_VerticalPartition = false;
                m_DestinationObjectOwner = "";
                m_DestinationObjectName = m_SourceObjectName;
            }
 
            // The article GUID is in column 34 only on Yukon and later. On older servers the flag
            // stays false, and ArticleGuid queries the publisher on first read.
            if (m_ServerConnectionEmulator.VersionCracker.IsYukonPlus)
            {
                m_ArticleGuid = dataReader.GetGuid(34);
                m_ArticleGuidRetrieved = true;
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
            // Merge articles list their columns through sp_helpmergearticlecolumn; TransArticle
            // uses sp_helparticlecolumns.
            command = new SqlCommand("sp_helpmergearticlecolumn" , m_ServerConnectionEmulator.SqlConnectionObject);
        
            // Get list of replicated columns
            command.CommandType = CommandType.StoredProcedure;
            
            // Pass the publication name
            SqlParameter param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            param.Value = m_Publication;
            
            // Pass the article name
            param = command.Parameters.Add("@article", SqlDbType.NVarChar, 128);
            param.Value = m_Name;

            // The procedure runs in the current database, so the shared connection is switched to
            // the publisher database before execution, and nothing here switches it back.
            m_ServerConnectionEmulator.SqlConnectionObject.ChangeDatabase(m_PublisherDatabase);
        }

        /// <summary>
        /// Map a merge article status to the string
        /// </summary>
        /// <param name="status">
        /// Type: <see cref="Microsoft.SqlServer.Replication.MergeArticleState"/>
        ///     the merge article status
        /// </param>
        /// <returns>
        /// Type: <see cref="System.String"/>
        ///     the default reutrn string is "unsynced"
        ///     
        /// </returns>
        private static string MapMergeArticleStatusToString(MergeArticleState status)
        {            
            // Unsynchronized and any value outside the listed states both map to "unsynced", so an
            // unknown status is sent to the server as unsynced.
            switch (status)  
            { 
                case  MergeArticleState.Active:
                    return "active";         

                case MergeArticleState.NewActive:
                    return "new_active";             

                case MergeArticleState.NewInactive:
                    return "new_inactive"; 

                case MergeArticleState.Unsynchronized:
                    return "unsynced";

                default:
                    return "unsynced";
            }        
        }

        /// <summary>
        /// Make change merge article status command
        /// </summary>
        /// <param name="command">
        /// Type: <see cref="System.Data.SqlClient.SqlCommand"/>
        ///     the command to set
        /// </param>
        private void SetupChangeArticleStatusCommand(out SqlCommand command)
        {
            command = new SqlCommand("sp_changemergearticle", m_ServerConnectionEmulator.SqlConnectionObject);	
			
            command.CommandType = CommandType.StoredProcedure;

            // Pass the publication name
            SqlParameter param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            param.Value = m_Publication;
        
            // Pass the article name
            param = command.Parameters.Add("@article", SqlDbType.NVarChar, 128);
            param.Value = m_Name;

            // Pass "status" as the name of property to change
            param = command.Parameters.Add("@property", SqlDbType.NVarChar, 128);
            param.Value = "status";

            // Pass the new status
            param = command.Parameters.Add("@value", SqlDbType.NVarChar, 2000);
            // The value is taken from m_Status when the command is built, so the Status setter
            // must assign the field before executing this command.
            param.Value = MapMergeArticleStatusToString(m_Status);

            m_ServerConnectionEmulator.SqlConnectionObject.ChangeDatabase(m_PublisherDatabase);        
        }


        /// <summary>
        /// Gets or sets the article status
        /// </summary>
        /// <value>Type: <see cref="Microsoft.SqlServer.Replication.MergeArticleState"/>
        ///     the article status
        /// </value>
        public MergeArticleState Status
        {
            get
            {
                return m_Status;
            }
            set
            {
                MergeArticleState oldValue = m_Status;

                try
                {
                    // Set first because SetupChangeArticleStatusCommand reads the field to build
                    // @value.
                    m_Status = value;
                    m_ServerConnectionEmulator.AgentCore.ExecuteDiscardResults(new AgentCore.CommandSetupDelegate(this.SetupChangeArticleStatusCommand));                    
                }
                catch (System.Exception)
                { 
                    // Restore the previous status so the object does not report a state the server
                    // did not accept. The bare throw keeps the original stack trace.
                    m_Status = oldValue;            
                    
                    throw;
                }            
            }
        }


        /// <summary>
        /// Make get article guid command
        /// </summary>
        /// <param name="command">
        /// Type: <see cref="System.Data.SqlClient.SqlCommand"/>
        ///     the command to set
        /// </param>
        private void SetupGetArticleGuidCommand(out SqlCommand command)
        {
            // The match is limited to the publication on this server (@@servername) and in the
            // current database (db_name()), which is why ChangeDatabase runs below before
            // execution.
            command = new SqlCommand(
                "select artid from dbo.sysmergearticles sma inner join dbo.sysmergepublications smp " + 
                "on sma.pubid = smp.pubid where sma.name = @article and smp.name = @publication and smp.publisher = @@servername and smp.publisher_db = db_name()", 
                m_ServerConnectionEmulator.SqlConnectionObject);	
			
            command.CommandType = CommandType.Text;

            // Pass the article name
            SqlParameter param = command.Parameters.Add("@article", SqlDbType.NVarChar, 128);
            param.Value = m_Name;
        
            // Pass the publication name
            param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            param.Value = m_Publication;

            m_ServerConnectionEmulator.SqlConnectionObject.ChangeDatabase(m_PublisherDatabase);        
        }

        private void ProcessGetArticleGuidResult(SqlDataReader dataReader)
        {
            // artid is read as a uniqueidentifier. Setting the flag here means later reads of
            // ArticleGuid skip the query.
            m_ArticleGuid = dataReader.GetGuid(0);
            m_ArticleGuidRetrieved = true;
        }
        

        /// <summary>
        /// Property for article guid
        /// </summary>
        /// <value>Type: <see cref="System.Guid"/>
        ///     Guid for the merge article
        /// </value>
        public System.Guid ArticleGuid
        {
            get
            {
                // Fetched lazily when the constructor did not read it. Until
                // ProcessGetArticleGuidResult has run, every read repeats the query and returns
                // the field's default value.
                if (m_ArticleGuidRetrieved == false)                
                {
                    // Get the data from the publisher
                    m_ServerConnectionEmulator.AgentCore.ExecuteWithResults(
                                        new Microsoft.SqlServer.Replication.AgentCore.CommandSetupDelegate(this.SetupGetArticleGuidCommand), 
                                        new Microsoft.SqlServer.Replication.AgentCore.ProcessResultsDelegate(this.ProcessGetArticleGuidResult));
                }

                return m_ArticleGuid;
            }            
        }

        // member variables for Merge articles

        // article status        
        private MergeArticleState    m_Status;             
               
        // article guid 
        private System.Guid m_ArticleGuid;
        private bool        m_ArticleGuidRetrieved;                                             
    }

}
