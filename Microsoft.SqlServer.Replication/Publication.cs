/*
 * Loads a replication publication's properties and its articles from the server. The transactional
 * and merge variants differ in stored procedure, result column layout and article type. Each
 * constructor runs the subclass's publication command at once through AgentCore. A wrapper records
 * whether a row came back before the subclass maps that row's columns into the shared fields.
 * EnumArticles runs the article command, builds one Article per row through a subclass factory and
 * recounts articles by type; the transactional variant wraps that fetch in a deadlock-retrying
 * transaction manager. The merge variant can also write the snapshot-ready flag back to the
 * server.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Microsoft.SqlServer.Server;
using Microsoft.SqlServer.Replication;


#pragma warning disable 1591

namespace Microsoft.SqlServer.Replication {
    internal abstract class Publication {
        /// <summary>
        /// Retry budget handed to the transaction manager in TransPublication.EnumArticles for
        /// article fetches that hit a deadlock.
        /// </summary>
        protected const int m_FetchArticlesDeadlockRetryCount = 1000;
        protected InitialSyncType m_SnapshotMethod;                         // primitive property
        protected string m_Name;                                                    // primitive property
        protected string m_PreSnapshotScript = "";                          // bound property    
        protected string m_PostSnapshotScript = "";                         // bound property    
        protected PublicationAttributes m_Attributes;               // primitive property
        protected string m_AltSnapshotFolder = "";                          // bound property
        /// <summary>
        /// Set by the fetch wrapper: true when the publication query returned a row, false
        /// otherwise.
        /// </summary>
        protected bool m_IsExistingObject;                                          // primitive property - not surfaced
        protected string m_FtpLogin = "";                                           // bound property    
        protected string m_FtpAddress = "";                                         // primitive property        
        /// <summary>
        /// Port 21 stays in place when no publication row is found or when the version check skips
        /// the FTP columns.
        /// </summary>
        protected Int32 m_FtpPort = 21;                                     // primitive property
        protected string m_FtpSubdirectory = "";                            // primitive property
        protected State m_Status;                                                   // primitive property
        protected ServerConnectionEmulator m_ServerConnectionEmulator;      // primitive property - not surfaced
        protected string m_PublisherDatabase;                                       // primitive property - not surfaced
        // the list of articles in the pulication
        protected ArrayList m_ArticleList = new ArrayList(50);
        // counter of articles by type and ovewritten Article properies.
        UInt64 m_TableArticleCounter;   
        /// <summary>
        /// Every counter is reset and recomputed on each article fetch. View schema-only articles
        /// are counted both here and in m_ViewSchemaOnlyArticleCounter.
        /// </summary>
        UInt64 m_ViewArticleCounter;    
        UInt64 m_ViewSchemaOnlyArticleCounter;
        UInt64 m_StoredProcedureArticleCounter; 
        UInt64 m_UserDefinedFunctionArticleCounter;
        UInt64 m_UserDefinedAggregateArticleCounter;
        /// <summary>
        /// The first two hooks are called from the base constructor, so overrides run before any
        /// subclass constructor body. They see only the base fields assigned before the fetch and
        /// the subclass field initializers.
        /// </summary>
        protected abstract void SetupFetchPublicationCommand(out SqlCommand command);
        protected abstract void ProcessFetchPublicationResult(SqlDataReader dataReader);
        protected abstract void SetupFetchArticlesCommand(out SqlCommand command);
        protected abstract Article InstantiateArticleFromCurrentRowOfDataReader(SqlDataReader dataReader);

        protected Publication() {}

        /// <summary>
        /// Only the first row is read. With no row the object is marked as not existing and every
        /// property keeps its initial value; for example, FtpPort stays 21 and both scripts stay
        /// empty.
        /// </summary>
        void ProcessFetchPublicationResultWrapper(SqlDataReader dataReader) {
            if (dataReader.Read()) {
                m_IsExistingObject = true;
                ProcessFetchPublicationResult(dataReader);
                return;
            }
            m_IsExistingObject = false;
    } 

        /// <summary>
        /// The three fields are assigned before the fetch because the subclass command builders
        /// read the name, the database and the emulator. Subclass handlers also consult
        /// VersionCracker, so the emulator must already be connected.
        /// </summary>
        protected Publication(string publication, string publisherDatabase, ServerConnectionEmulator serverConnectionEmulator) {
            m_Name = publication;
            m_PublisherDatabase = publisherDatabase;
            m_ServerConnectionEmulator = serverConnectionEmulator;

            m_ServerConnectionEmulator.AgentCore.ExecuteWithOptionalResults(new AgentCore.CommandSetupDelegate(SetupFetchPublicationCommand), new AgentCore.ProcessResultsDelegate(ProcessFetchPublicationResultWrapper));
        }

        public InitialSyncType SnapshotMethod {
            get {
                return m_SnapshotMethod;
            }
        }

        public string Name {
            get {
                return m_Name;
            }
        }


        public string PreSnapshotScript {
            get {
                return m_PreSnapshotScript;
            }

        }

        public string PostSnapshotScript {
            get {
                return m_PostSnapshotScript;
            }
        }

        public UInt64 TableArticleCounter {
            get {
                return m_TableArticleCounter;
            }
        }
        
        public UInt64 ViewArticleCounter {
            get {
                return m_ViewArticleCounter;
            }
        }

        public UInt64 ViewSchemaOnlyArticleCounter {
            get {
                return m_ViewSchemaOnlyArticleCounter;
            }
        }

        public UInt64 StoredProcedureArticleCounter {
            get {
                return m_StoredProcedureArticleCounter;
            }
        }

        public UInt64 UserDefinedFunctionArticleCounter {
            get {
                return m_UserDefinedFunctionArticleCounter;
            }
        }

        public UInt64 UserDefinedAggregateArticleCounter {
            get {
                return m_UserDefinedAggregateArticleCounter;
            }
        }

        /// <summary>
        /// All six counters and the list are reset first, so a refetch replaces the earlier results
        /// instead of adding to them.
        /// </summary>
        private void ProcessFetchArticlesResults(SqlDataReader dataReader) {
            m_ArticleList.Clear();
            m_TableArticleCounter = 0;
            m_ViewArticleCounter = 0;
            m_ViewSchemaOnlyArticleCounter = 0;
            m_StoredProcedureArticleCounter = 0;
            m_UserDefinedFunctionArticleCounter = 0;
            m_UserDefinedAggregateArticleCounter = 0;
            while (dataReader.Read()) {
                Article article = InstantiateArticleFromCurrentRowOfDataReader(dataReader);
                m_ArticleList.Add(article);

                // Increment the appropriate type counter                                 
                switch (article.Type) {
                    // Example: rows typed LogBased, ViewSchemaOnly and IndexedViewSchemaOnly give
                    // Table 1, View 2 and ViewSchemaOnly 1. A type not listed below stays in the
                    // list but is counted nowhere.
                    case ArticleOptions.AggregateSchemaOnly :
                        m_UserDefinedAggregateArticleCounter++;
                        break;
                    case ArticleOptions.FunctionSchemaOnly :
                        m_UserDefinedFunctionArticleCounter++;
                        break;
                    case ArticleOptions.ViewSchemaOnly :
                        m_ViewSchemaOnlyArticleCounter++;
                        m_ViewArticleCounter++; // increment the combined value
                        break;
                    case ArticleOptions.IndexedViewLogBased :
                    case ArticleOptions.IndexedViewLogBasedManualFilterProc :
                    case ArticleOptions.IndexedViewLogBasedManualSyncView : 
                    case ArticleOptions.IndexedViewLogBasedManualBoth : 
                    case ArticleOptions.IndexedViewSchemaOnly :                    
                        m_ViewArticleCounter++;
                        break;
                    case ArticleOptions.LogBased :
                    case ArticleOptions.LogBasedManualFilterProc :
                    case ArticleOptions.LogBasedManualSyncView :
                    case ArticleOptions.LogBasedManualBoth :
                    case ArticleOptions.TableBased :
                        m_TableArticleCounter++;
                        break;
                    case ArticleOptions.ProcExecution :
                    case ArticleOptions.SerializableProcExecution :
                    case ArticleOptions.ProcSchemaOnly :
                        m_StoredProcedureArticleCounter++;
                        break;
                    default : 
                        break;
                }
            }
        }

        // This exists as a pristine place to start for the RetryableSqlServerTransactionManager
        protected void FetchArticlesTransaction(SqlConnection connection) {
            // The command comes from SetupFetchArticlesCommand, so the database and connection
            // used are whatever that subclass builder sets up.
            m_ServerConnectionEmulator.AgentCore.ExecuteWithOptionalResults(new AgentCore.CommandSetupDelegate(SetupFetchArticlesCommand), new AgentCore.ProcessResultsDelegate(ProcessFetchArticlesResults));
        }


        /// <summary>
        /// Returns the live m_ArticleList rather than a copy, so a later EnumArticles clears and
        /// refills a list a caller already holds.
        /// </summary>
        public virtual ArrayList EnumArticles() {
            FetchArticlesTransaction(m_ServerConnectionEmulator.SqlConnectionObject);
            return m_ArticleList;
        }

        public PublicationAttributes Attributes {
            get {
                return m_Attributes;
            }
        }

        public string AltSnapshotFolder {
            get {
                return m_AltSnapshotFolder;
            }
        }

        public bool IsExistingObject {
            get {
                return m_IsExistingObject;
            }
        }

        public string FtpLogin {
            get {
                return m_FtpLogin;
            }
        }

        public string FtpAddress {
            get {
                return m_FtpAddress;
            }
        }

        public Int32 FtpPort {
            get {
                return m_FtpPort;
            }
        }

        public string FtpSubdirectory {
            get {
                return m_FtpSubdirectory;
            }
        }

        public State Status {
            get {
                return m_Status;
            }
        } 
    }

    // class TransPublication -- corresponds to SQLDMO PublicationClass
    //                    and SMO TransPublication
    internal class TransPublication : Publication {
        PublicationType m_Type;
        Int32 m_PubID;

        // hide the default constructor which will create an uninitialized object
        private TransPublication() {
        }

        /// <summary>
        /// The base constructor fetches the publication row immediately, so the emulator must be
        /// connected before this is called.
        /// </summary>
        public TransPublication(string publication, string publisherDatabase, ServerConnectionEmulator serverConnectionEmulator) : base(publication, publisherDatabase, serverConnectionEmulator)  {
        }

        // calls sp_helppublication on the Publisher
        protected override void SetupFetchPublicationCommand(out SqlCommand command) {
            // Building the command also switches the shared connection's database. The publication
            // lookup, and any later command on that connection, therefore run in the publisher
            // database.
            command = new SqlCommand("sp_helppublication", m_ServerConnectionEmulator.SqlConnectionObject);
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_Name;
            // go ahead and set the database for connect -- it's clean (no other servers to connect to) and we know the database across all servers is the same
            m_ServerConnectionEmulator.SqlConnectionObject.ChangeDatabase(m_PublisherDatabase);
        }


        // sets publication properties to the returned contents of sp_helppublication
        protected override void ProcessFetchPublicationResult(SqlDataReader dataReader) {
            // Ordinals follow the sp_helppublication result layout. Several ordinals, such as 2,
            // 4, 7 and 14, are not read.
            m_PubID = dataReader.GetInt32(0);
            m_Name = dataReader.GetString(1);
            m_Status = (State) dataReader.GetByte(3);
            // A byte of 0 means transactional, and any other value maps to snapshot.
            m_Type = (dataReader.GetByte(5) == 0) ? PublicationType.Transactional : PublicationType.Snapshot;
            m_SnapshotMethod = (InitialSyncType) dataReader.GetByte(6);

            // Attributes restart from None on every fetch, and each true flag column then ORs in
            // one bit.
            m_Attributes = PublicationAttributes.None;
            if (dataReader.GetBoolean(8)){
                m_Attributes |= PublicationAttributes.ImmediateSync;
            }

            if (dataReader.GetBoolean(9)){
                m_Attributes |= PublicationAttributes.InternetEnabled;
            }

            if (dataReader.GetBoolean(10)){
                m_Attributes |= PublicationAttributes.AllowPush;
            }

            if (dataReader.GetBoolean(11)){
                m_Attributes |= PublicationAttributes.AllowPull;
            }

            if (dataReader.GetBoolean(12)){
                m_Attributes |= PublicationAttributes.AllowAnonymous;
            }

            if (dataReader.GetBoolean(13)){
                m_Attributes |= PublicationAttributes.IndependentAgent;
            }

            if (dataReader.GetBoolean(15)) {
                m_Attributes |= PublicationAttributes.AllowSynchronousTransactions;
            }

            if (dataReader.GetBoolean(16)) {
                m_Attributes |= PublicationAttributes.AutomaticGenerateSyncProcedures;
            }

            SqlServerVersionCracker version = m_ServerConnectionEmulator.VersionCracker;
            // Ordinals 20 to 37 are read only when IsShilohRTMPlus holds. Otherwise the folder,
            // the scripts and the FTP settings keep their defaults.
            if (version.IsShilohRTMPlus) {
                if (dataReader.GetBoolean(20)) {
                    m_Attributes |= PublicationAttributes.AllowQueuedTransactions;
                }
                if (dataReader.GetBoolean(21)) {       
                    m_Attributes |= PublicationAttributes.SnapshotInDefaultFolder;
                }
                // A SQL NULL in any of these string columns becomes an empty string.
                m_AltSnapshotFolder = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(22));
                m_PreSnapshotScript = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(23));
                m_PostSnapshotScript = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(24));
                if (dataReader.GetBoolean(25)) {
                    m_Attributes |=  PublicationAttributes.CompressSnapshot;
                }
                m_FtpAddress = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(26));
                m_FtpPort = dataReader.GetInt32(27);
                m_FtpSubdirectory = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(28));
                m_FtpLogin = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(29));
                if (dataReader.GetBoolean(30)) {
                    m_Attributes |= PublicationAttributes.AllowDtsTransformation;
                }
                if (dataReader.GetBoolean(31)) {
                    m_Attributes |= PublicationAttributes.AllowSubscriptionCopy;
                }
                // This depends on AllowQueuedTransactions having been set from ordinal 20 above,
                // so that check must stay before this one. When queued transactions are off,
                // ordinal 32 is ignored.
                if ((m_Attributes & PublicationAttributes.AllowQueuedTransactions) == PublicationAttributes.AllowQueuedTransactions) {
                    if (dataReader.GetBoolean(32)) {
                        m_Attributes |= PublicationAttributes.CentralizedConflicts;
                    }
                }
                // Ordinal 37 is an integer, and only exactly 1 sets the bit.
                if (dataReader.GetInt32(37) == 1) {
                    m_Attributes |= PublicationAttributes.InActiveDirectory;
                }
            }
            // The short-circuit means ordinal 40 is read only when IsYukonPlus holds, so results
            // from other servers need not have that column.
            if ((m_ServerConnectionEmulator.VersionCracker.IsYukonPlus) && (dataReader.GetInt32(40) == 1)) {
                m_Attributes |= PublicationAttributes.EnabledForPeerToPeer;
            }
            return;
        }
        
        /////////////////////////////////////////////////////////////////////////
        // Func:    EnumArticles ()
        // Args:    None
        // Return:  ArrayList - list of articles in the publication
        // Descrp:  Enumerates the set of articles in this publication.
        /////////////////////////////////////////////////////////////////////////
        public override ArrayList EnumArticles() {

            // if this transaction fails due to a deadlock, the RetryableSqlServerTransactionManager will
            // retry the transaction as many times as FetchArticlesDeadlockRetryCount -1
            RetryableSqlServerTransactionManager tm = new RetryableSqlServerTransactionManager(m_FetchArticlesDeadlockRetryCount, new RetryableSqlServerTransactionManager.TransactionDelegate(this.FetchArticlesTransaction), m_ServerConnectionEmulator.SqlConnectionObject, m_ServerConnectionEmulator.AgentCore);
            // Unlike the base version, the fetch runs inside the retrying transaction manager. The
            // list returned is still the live field.
            tm.ExecuteTransaction();
            return m_ArticleList;
        }

        protected override void SetupFetchArticlesCommand(out SqlCommand command){
            // This builder does not call ChangeDatabase, so it runs in whatever database the
            // shared connection is using at that moment.
            command = new SqlCommand("sp_helparticle", m_ServerConnectionEmulator.SqlConnectionObject);
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar);
            parameter.Value = m_Name;
        }

        protected override Article InstantiateArticleFromCurrentRowOfDataReader(SqlDataReader dataReader){
            // Each row becomes a TransArticle that receives the reader positioned on that row,
            // along with the publication context it needs for its own queries.
            return new TransArticle(dataReader, m_PublisherDatabase, m_Name, m_ServerConnectionEmulator);
        }

        public PublicationType Type {
            get {
                return m_Type;
            }
        }


        public string DatabaseName {
            get {
                return m_PublisherDatabase;
            } 
        }

        public Int32 PubID {
            get {
                return m_PubID;
            }
        }
    }




    // class MergePublication -- corresponds to SQLDMO Merge PublicationClass
    //                    and SMO MergePublication
    internal class MergePublication : Publication {

        /// <summary>
        /// Mirrors the server's snapshot_ready flag. It is written back to the server through the
        /// SnapshotAvailable setter.
        /// </summary>
        bool m_SnapshotAvailable;   // bound property
        Int32 m_MaxConcurrentDynamicSnapshots; 
        PublicationCompatibilityLevel m_CompatibilityLevel;  
        /// <summary>
        /// Set to Static only when ordinal 12 of the publication row is nonzero.
        /// FilteredPublication compares it with None.
        /// </summary>
        Int32 m_FilterType;   
        // hide the default constructor, which would create an uninitialized object
        private MergePublication(){}
            
        public MergePublication(string publication, string publisherDatabase, ServerConnectionEmulator serverConnectionEmulator) : base(publication, publisherDatabase, serverConnectionEmulator) {
        }

        // calls sp_helpmergepublication on the Publisher
        protected override void SetupFetchPublicationCommand(out SqlCommand command) {
            command = new SqlCommand("sp_helpmergepublication", m_ServerConnectionEmulator.SqlConnectionObject);
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_Name;

            // The @reserved argument is sent only when IsYukonPlus holds. Other servers get the
            // single @publication argument.
            if (m_ServerConnectionEmulator.VersionCracker.IsYukonPlus) {
                // the enum value is 'fromSnapshot' - the return below is only supposed to contain snapshot items
                parameter = command.Parameters.Add("@reserved", SqlDbType.NVarChar, 20);
                parameter.Value = "fromSnapshot";
            }


            // go ahead and set the database for connect -- it's clean and we know the database across all servers is the same
            m_ServerConnectionEmulator.SqlConnectionObject.ChangeDatabase(m_PublisherDatabase);
        }

        /// <summary>
        /// Sets snapshot_ready from the current value of m_SnapshotAvailable; for example, true
        /// becomes the string "true". The field must therefore be updated before this builder runs.
        /// </summary>
        private void SetupSetSnapshotAvailableCommand(out SqlCommand command) {
            command = new SqlCommand("sp_changemergepublication", m_ServerConnectionEmulator.SqlConnectionObject);
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_Name;
            parameter = command.Parameters.Add("@property", SqlDbType.NVarChar, 128);
            parameter.Value = "snapshot_ready";
            parameter = command.Parameters.Add("@value", SqlDbType.NVarChar, 255);
            parameter.Value = m_SnapshotAvailable ? "true" : "false" ;
            // go ahead and set the database for connect -- it's clean and we know the database across all servers is the same
            m_ServerConnectionEmulator.SqlConnectionObject.ChangeDatabase(m_PublisherDatabase);
        }

        public bool SnapshotAvailable {
            get {
                return m_SnapshotAvailable;
            }
            set {
                // The field is assigned before the call because the command builder reads it. On
                // any failure the old value is restored and the original exception is rethrown
                // with its stack, so the property does not keep a value that failed to reach the
                // server.
                bool oldSnapshotAvailable = m_SnapshotAvailable;
                try {
                    m_SnapshotAvailable = value;
                    m_ServerConnectionEmulator.AgentCore.ExecuteDiscardResults(new AgentCore.CommandSetupDelegate(SetupSetSnapshotAvailableCommand));
                }
                catch (Exception) {
                    m_SnapshotAvailable = oldSnapshotAvailable;
                    throw;
                }
            }
        }

        // sets publication properties to the returned contents of sp_helpmergepublication
        protected override void ProcessFetchPublicationResult(SqlDataReader dataReader) {
            m_Name = dataReader.GetString(1);
            // A status byte of 1 maps to Active. Any other value, including 0, maps to Inactive.
            m_Status = (State) ((dataReader.GetByte(3) == 1) ? (Int32) State.Active : (Int32) State.Inactive);
            m_SnapshotMethod = (InitialSyncType) dataReader.GetByte(5);

            m_Attributes = PublicationAttributes.None;
            // The merge flag columns are integers, so any nonzero value sets the bit, whereas the
            // transactional layout uses boolean columns.
            if (dataReader.GetInt32(6) != 0) {
                m_Attributes |= PublicationAttributes.AllowPush;
            }

            if (dataReader.GetInt32(7) != 0) {
                m_Attributes |= PublicationAttributes.AllowPull;
            }

            if (dataReader.GetInt32(8) != 0) {
                m_Attributes |=  PublicationAttributes.AllowAnonymous;
            }

            if (dataReader.GetInt32(9) != 0) {
                m_Attributes |=  PublicationAttributes.CentralizedConflicts;
            }

            if (dataReader.GetInt32(12) != 0) {
                // Nothing here clears m_FilterType, so a zero in ordinal 12 leaves its previous
                // value.
                m_FilterType = (Int32) PublicationFilterType.Static; // static or dynamic filters
            }

            if (dataReader.GetInt32(15) != 0) {
                m_Attributes |= PublicationAttributes.InternetEnabled;
            }

            if (dataReader.GetInt32(16) != 0) {
                m_Attributes |= PublicationAttributes.DynamicFilters;
            }

            // Ordinals 18 to 47 are read only when IsShilohRTMPlus holds. Otherwise the folder,
            // scripts, FTP settings, compatibility level and snapshot limit keep their defaults.
            if (m_ServerConnectionEmulator.VersionCracker.IsShilohRTMPlus) {                
                if (dataReader.GetBoolean(18)) {       
                        m_Attributes |= PublicationAttributes.SnapshotInDefaultFolder;
                }
                m_AltSnapshotFolder = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(19));

                m_PreSnapshotScript = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(20));
                
                m_PostSnapshotScript = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(21));

                if (dataReader.GetBoolean(22)) {
                    m_Attributes |=  PublicationAttributes.CompressSnapshot;
                }

                m_FtpAddress = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(23));

                // The server's integer replaces the default port of 21.
                m_FtpPort = dataReader.GetInt32(24);

                m_FtpSubdirectory = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(25));

                m_FtpLogin = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(26));


                if (dataReader.GetInt32(28) != 0) {
                    m_Attributes |=  PublicationAttributes.KeepPartitionChanges;
                }

                // These two columns may be NULL, and NULL is treated as 0, which leaves the bit
                // clear.
                if (Utilities.OnNullSqlInt32MapTo0(dataReader.GetSqlInt32(29)) != 0) {
                    m_Attributes |=  PublicationAttributes.AllowSubscriptionCopy;
                }

                if (Utilities.OnNullSqlInt32MapTo0(dataReader.GetSqlInt32(30)) != 0) {
                    m_Attributes |=  PublicationAttributes.AllowSyncToAlternate;
                }
                
                // A raw integer cast: a value with no named enum member is kept as it is, without
                // any check.
                m_CompatibilityLevel = (PublicationCompatibilityLevel) dataReader.GetInt32(32);

                if (dataReader.GetBoolean(33)) {
                    m_Attributes |= PublicationAttributes.InActiveDirectory;
                }

                // skip 34

                m_MaxConcurrentDynamicSnapshots = dataReader.GetInt32(35);

                // The FieldCount test guards ordinal 47, which exists only when the row has at
                // least 48 columns. A shorter row leaves HasDownloadonlyArticles clear.
                if ((48 <= dataReader.FieldCount) && (dataReader.GetBoolean(47))) {
                    m_Attributes |= PublicationAttributes.HasDownloadonlyArticles;
                }
                        
            }
            return;

        }

        // calls sp_helpmergearticle on the Publisher
        protected override void SetupFetchArticlesCommand(out SqlCommand command) {
            command = new SqlCommand("sp_helpmergearticle", m_ServerConnectionEmulator.SqlConnectionObject);
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_Name;
            // Unlike the transactional variant, this builder also switches the shared connection
            // to the publisher database.
            m_ServerConnectionEmulator.SqlConnectionObject.ChangeDatabase(m_PublisherDatabase);
        }

        // sets article properties to the returned contents of sp_helpmergearticle
        protected override Article InstantiateArticleFromCurrentRowOfDataReader(SqlDataReader dataReader) {
            return new MergeArticle(dataReader, m_PublisherDatabase, m_Name, m_ServerConnectionEmulator);
        }

        public Int32 MaxConcurrentDynamicSnapshots {
            get {
                return m_MaxConcurrentDynamicSnapshots;
            }
        }

        public PublicationCompatibilityLevel CompatibilityLevel {
            get {
                return m_CompatibilityLevel;
            }
        }

        /// <summary>
        /// True whenever m_FilterType differs from None, for instance after ordinal 12 was nonzero.
        /// </summary>
        public bool FilteredPublication {
            get {
                return (m_FilterType == (Int32) PublicationFilterType.None ? false : true);
            }
        }

        /// <summary>
        /// True only when DynamicFilters is set and the snapshot method is BcpChar or
        /// ConcurrentChar. For example, dynamic filters with any other method give false.
        /// </summary>
        public bool MightNeedRowtrackBcp {
            get {
                return ((((int)m_Attributes & (int)PublicationAttributes.DynamicFilters) == (int) PublicationAttributes.DynamicFilters) && 
                    (m_SnapshotMethod == InitialSyncType.BcpChar || m_SnapshotMethod == InitialSyncType.ConcurrentChar));
            }
        }

        public bool HasDownloadonlyArticles {
            get {
                return (((int)m_Attributes & (int)PublicationAttributes.HasDownloadonlyArticles) == (int) PublicationAttributes.HasDownloadonlyArticles);
            }
        }

    }
}
