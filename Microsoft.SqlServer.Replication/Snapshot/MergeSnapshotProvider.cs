/*
 * Builds the publisher side of a merge replication snapshot on SQL Server, both the regular
 * snapshot and per-partition dynamic snapshots, by overriding hooks of SqlServerSnapshotProvider.
 * Before article files are written, DoPreArticleFilesGenerationProcessing checks the publication
 * and looks up earlier snapshot folders for file reuse. It then runs either the dynamic or the
 * regular preparation chain (application locks, publication views, article procedures) and writes
 * the system table schema scripts and bcp files from views that the publisher creates. The nested
 * query manager classes each wrap one stored procedure or query, giving CommandSetup and
 * optionally ProcessResults to the base Execute helpers. Lock names, the partition id and the view
 * tracking table are kept in fields so that DoPostArticleFilesGenerationProcessing and DoCleanUp
 * can release what the preparation acquired, while publisher version flags pick procedures,
 * parameters and file formats throughout.
 */
using System;
using System.Text;
using System.IO;
using System.Globalization;
using System.Collections;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Threading;

using Microsoft.SqlServer.Replication;
using static Microsoft.SqlServer.Replication.Utilities;
using SqlServer = Microsoft.SqlServer.Replication.Snapshot.SqlServer;
using static Microsoft.SqlServer.Replication.AgentCore;


//Snapshot Provider for Merge Publications
namespace Microsoft.SqlServer.Replication.Snapshot
{
    #region class MergeSnapshotProvider
    
    /// <summary>
    /// Merge-specific snapshot provider. Most of its methods read settings from the
    /// SnapshotGenerationAgent handed to the constructor (publication, dynamic filter login and
    /// host name, delimiters, timeouts), and they talk to the publisher through
    /// PublisherConnection.
    /// </summary>
    internal sealed class MergeSnapshotProvider : SqlServerSnapshotProvider
    {
        #region class MergeArticleWrapper


        /// <summary>
        /// Wraps an Article and can override the name and owner reported for the snapshot object.
        /// ReplaceDynamicSnapshotObjects fills the overrides with the per-partition view names that
        /// the publisher returns; while an override is empty the base value applies.
        /// </summary>
        internal class MergeArticleWrapper : BaseArticleWrapper
        {
            /// <summary>
            /// Null or empty means no override, because both getters test the fields with
            /// IsEmptyString.
            /// </summary>
            private string m_strSnapshotObjectNameOverride;
            private string m_strSnapshotObjectOwnerOverride;


            /// <summary>
            /// Hidden so that a wrapper cannot be created without an article and a file sequence
            /// number.
            /// </summary>
            private MergeArticleWrapper()
            {
            }


            public MergeArticleWrapper(Article article, ulong articleFileSequenceNumber)
                :
                base(article, articleFileSequenceNumber)
            {
            }


            /// <summary>
            /// Write-only. Assigning an empty string brings back the base name, because the getter
            /// treats empty as unset.
            /// </summary>
            public string SnapshotObjectNameOverride
            {
                set
                {
                    m_strSnapshotObjectNameOverride = value;
                }
            }


            public string SnapshotObjectOwnerOverride
            {
                set
                {
                    m_strSnapshotObjectOwnerOverride = value;
                }
            }


            /// <summary>
            /// Returns the override when it is non-empty, otherwise the base name. For example, an
            /// override of "dyn_view" yields "dyn_view", and "" yields base.SnapshotObjectName.
            /// </summary>
            public override string SnapshotObjectName
            {
                get
                {
                    if (Utilities.IsEmptyString(m_strSnapshotObjectNameOverride))
                    {
                        return base.SnapshotObjectName;
                    }
                    else
                    {
                        return m_strSnapshotObjectNameOverride;
                    }
                }
            }

            /// <summary>
            /// Same rule as SnapshotObjectName, applied to the owner. ReplaceDynamicSnapshotObjects
            /// sets this to the dynamic view owner, which is "dbo" when the publisher returns none.
            /// </summary>
            public override string SnapshotObjectOwner
            {
                get
                {
                    if (Utilities.IsEmptyString(m_strSnapshotObjectOwnerOverride))
                    {
                        return base.SnapshotObjectOwner;
                    }
                    else
                    {
                        return m_strSnapshotObjectOwnerOverride;
                    }
                }
            }


            /// <summary>
            /// True when the article has any schema option and is either table based, or is a view
            /// or indexed-view schema-only article whose options include clustered or nonclustered
            /// indexes. Examples: a table with any option gives true; a ViewSchemaOnly article with
            /// only ClusteredIndexes set gives true; the same view without either index option
            /// gives false; any article whose SchemaOption is None gives false.
            /// </summary>
            public bool RequiresDriScript
            {
                get
                {
                    return m_Article.SchemaOption != CreationScriptOptions.None &&
                        (
                            m_Article.Type == ArticleOptions.TableBased ||

                            (
                                (m_Article.Type == ArticleOptions.IndexedViewSchemaOnly ||
                                    m_Article.Type == ArticleOptions.ViewSchemaOnly) &&

                                (
                                    (m_Article.SchemaOption & CreationScriptOptions.ClusteredIndexes) ==
                                        CreationScriptOptions.ClusteredIndexes ||

                                    (m_Article.SchemaOption & CreationScriptOptions.NonClusteredIndexes) ==
                                        CreationScriptOptions.NonClusteredIndexes
                                )
                            )
                        );
                }
            }


            /// <summary>
            /// Swaps in a new article object but keeps this wrapper, its file sequence number and
            /// any name or owner overrides. RefreshArticles uses it to point the wrappers at
            /// freshly enumerated publication articles.
            /// </summary>
            public void ReplaceArticleObject(MergeArticle article)
            {
                m_Article = article;
            }


            /// <summary>
            /// Lets a wrapper be used wherever an Article is expected, by returning the wrapped
            /// object itself.
            /// </summary>
            public static implicit operator Article(MergeArticleWrapper articleWrapper)
            {
                return articleWrapper.m_Article;
            }


            /// <summary>
            /// Casts the wrapped article. An InvalidCastException is thrown if the article is not a
            /// MergeArticle. The merge code relies on this conversion throughout, for example
            /// (MergeArticle)(Article)wrapper.
            /// </summary>
            public static implicit operator MergeArticle(MergeArticleWrapper articleWrapper)
            {
                return (MergeArticle) articleWrapper.m_Article;
            }
        }


        #endregion
        #region class GetEncryptedFtpPasswordQueryManager


        /// <summary>
        /// Reads the ftp_password column of the publication's row in dbo.sysmergepublications.
        /// GetEncryptedFtpPassword returns the value as stored.
        /// </summary>
        private class GetEncryptedFtpPasswordQueryManager : SqlQueryManager
        {
            private string m_strEncryptedFtpPassword;
            private string m_strPublisher;
            private string m_strPublisherDatabase;
            private string m_strPublication;


            public GetEncryptedFtpPasswordQueryManager(string strPublisher, string strPublisherDatabase, 
                string strPublication, SqlConnection connection)
                :
                base(connection)
            {
                m_strPublisher = strPublisher;
                m_strPublisherDatabase = strPublisherDatabase;
                m_strPublication = strPublication;
                m_strEncryptedFtpPassword = null;
            }


            public override void CommandSetup(out SqlCommand command)
            {
                // The three values are embedded as N-string literals by MakeSqlNStringLiteral
                // rather than sent as parameters. The publisher name is matched through upper() on
                // both sides, so a difference in letter case still matches.
                command = new SqlCommand(String.Format(CultureInfo.InvariantCulture,
                    "select 'ftp_password' = ftp_password " + 
                    "from dbo.sysmergepublications " +
                        "where name = {0} and publisher_db = {1} and upper(publisher) = upper({2})",
                    Utilities.MakeSqlNStringLiteral(m_strPublication),
                    Utilities.MakeSqlNStringLiteral(m_strPublisherDatabase),
                    Utilities.MakeSqlNStringLiteral(m_strPublisher)),
                    m_Connection);

                command.CommandType = CommandType.Text;
            }


            public override void ProcessResults(SqlDataReader dataReader)
            {
                // A SQL NULL password becomes "" rather than null.
                m_strEncryptedFtpPassword = Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(0));
            }


            /// <summary>
            /// Returns "" while the field is still null, that is, until ProcessResults has stored a
            /// value.
            /// </summary>
            public string EncryptedFtpPassword
            {
                get
                {
                    if (m_strEncryptedFtpPassword != null)
                    {
                        return m_strEncryptedFtpPassword;
                    }
                    else
                    {
                        return "";
                    }
                }
            }
        }

        #endregion


        #region class GetSnapshotStatusQueryManager


        /// <summary>
        /// Runs sp_MSchecksnapshotstatus for the publication and keeps the first column as a
        /// SnapshotStatus. ThrowIfRegularSnapshotUnavailable decides what each status means.
        /// </summary>
        private class GetSnapshotStatusQueryManager : SqlQueryManager
        {
            private string m_strPublication;
            private SnapshotStatus m_SnapshotStatus;


            private GetSnapshotStatusQueryManager()
            {
            }


            public GetSnapshotStatusQueryManager(string strPublication, SqlConnection connection)
                :
                base(connection)
            {
                // An empty string is rejected with ArgumentNullException just as null is.
                if (Utilities.IsEmptyString(strPublication))
                {
                    throw new ArgumentNullException("strPublication");
                }

                m_strPublication = strPublication;
            }


            public override void CommandSetup(out SqlCommand command)
            {
                SqlParameter parameter;

                command = new SqlCommand("sp_MSchecksnapshotstatus", m_Connection);
                command.CommandType = CommandType.StoredProcedure;

                parameter= command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                parameter.Value = m_strPublication;
            }


            public override void ProcessResults(SqlDataReader dataReader)
            {
                // The integer is cast to the enum without a range check. Values that no enum
                // member names fall into the default branch of ThrowIfRegularSnapshotUnavailable.
                m_SnapshotStatus = (SnapshotStatus)dataReader.GetInt32(0);
            }


            public SnapshotStatus SnapshotStatus
            {
                get
                {
                    return m_SnapshotStatus;
                }
            }
        }

        #endregion


        #region class DynamicSnapshotGovernorQueryManager


        /// <summary>
        /// Asks the publisher, through sp_MSacquireserverresourcefordynamicsnapshot, for one of at
        /// most maxConcurrentDynamicSnapshots slots. It keeps the returned lock name and optional
        /// principal, which DoCleanUp passes to ReleaseDynamicSnapshotGovernorLockQueryManager.
        /// </summary>
        private class DynamicSnapshotGovernorQueryManager : SqlQueryManager
        {
            private string m_strPublication;
            private int m_MaxConcurrentDynamicSnapshots;
            private string m_strDynamicSnapshotGovernorLock;
            private string m_strDynamicSnapshotGovernorLockPrincipal;


            private DynamicSnapshotGovernorQueryManager()
            {
            }


            public DynamicSnapshotGovernorQueryManager(string strPublication, int maxConcurrentDynamicSnapshots,
                SqlConnection connection)
                :
                base(connection)
            {
                if (Utilities.IsEmptyString(strPublication))
                {
                    throw new ArgumentNullException("strPublication");
                }

                // Zero passes this check. AcquireServerResourceForDynamicSnapshot returns before
                // constructing this class when the limit is zero, so that case never reaches the
                // server.
                if (maxConcurrentDynamicSnapshots < 0)
                {
                    throw new ArgumentOutOfRangeException("maxConcurrentDynamicSnapshots");
                }

                m_strPublication = strPublication;
                m_MaxConcurrentDynamicSnapshots = maxConcurrentDynamicSnapshots;
            }


            public override void CommandSetup(out SqlCommand command)
            {
                command = new SqlCommand("sp_MSacquireserverresourcefordynamicsnapshot", m_Connection);
                command.CommandType = CommandType.StoredProcedure;

                SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                parameter.Value = m_strPublication;
                parameter = command.Parameters.Add("@max_concurrent_dynamic_snapshots", SqlDbType.Int);
                parameter.Value = m_MaxConcurrentDynamicSnapshots;
            }


            public override void ProcessResults(SqlDataReader dataReader)
            {
                // The lock name comes from column 1 of the current row. Column 0 is not read.
                m_strDynamicSnapshotGovernorLock = dataReader.GetString(1);

                // The principal comes from the first row of a second result set, if there is one.
                // Otherwise it stays null, and the release command then leaves out @DbPrincipal.
                if (dataReader.NextResult())
                {
                    if (dataReader.Read())
                    {
                        m_strDynamicSnapshotGovernorLockPrincipal = dataReader.GetString(0);
                    }
                }
            }


            public string DynamicSnapshotGovernorLock
            {
                get
                {
                    return m_strDynamicSnapshotGovernorLock;
                }
            }


            public string DynamicSnapshotGovernorLockPrincipal
            {
                get
                {
                    return m_strDynamicSnapshotGovernorLockPrincipal;
                }
            }
        }

        #endregion


        #region class DynamicFilterLoginPALCheckQueryManager


        /// <summary>
        /// Calls sp_check_publication_access for the publication and discards any results.
        /// </summary>
        private class DynamicFilterLoginPALCheckQueryManager : SqlDirectQueryManager
        {
            private string m_strPublication;
            private string m_strDynamicFilterLogin;


            private DynamicFilterLoginPALCheckQueryManager()
            {
            }


            public DynamicFilterLoginPALCheckQueryManager(string strPublication, 
                string strDynamicFilterLogin, SqlConnection connection)
                :
                base(connection)
            {
                m_strPublication = strPublication;
                m_strDynamicFilterLogin = strDynamicFilterLogin;
            }
            

            public override void CommandSetup(out SqlCommand command)
            {
                command = new SqlCommand("sp_check_publication_access", m_Connection);
                command.CommandType = CommandType.StoredProcedure;

                SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                parameter.Value = m_strPublication;
                // With no dynamic filter login, only @publication is sent.
                if (!Utilities.IsEmptyString(m_strDynamicFilterLogin))
                {
                    parameter = command.Parameters.Add("@given_login", SqlDbType.NVarChar, 128);
                    parameter.Value = m_strDynamicFilterLogin;
                }
            }
        }

        #endregion


        #region class MakePublicationViewQueryManager


        /// <summary>
        /// Runs sp_MSpublicationview for the publication. The constructor is protected so the
        /// max-network-optimization subclass can derive from this class.
        /// </summary>
        private class MakePublicationViewQueryManager : SqlDirectQueryManager
        {
            private string m_strPublication;


            protected MakePublicationViewQueryManager()
            {
            }


            public MakePublicationViewQueryManager(string strPublication, SqlConnection connection)
                :
                base(connection)
            {
                m_strPublication = strPublication;
            }


            public override void CommandSetup(out SqlCommand command)
            {
                command = new SqlCommand("sp_MSpublicationview", m_Connection);
                command.CommandType = CommandType.StoredProcedure;

                SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                parameter.Value = m_strPublication;
            }
        }

        #endregion


        #region class MakePublicationViewWithMaxNetworkOptimizationQueryManager


        private class MakePublicationViewWithMaxNetworkOptimizationQueryManager : MakePublicationViewQueryManager
        {
            private MakePublicationViewWithMaxNetworkOptimizationQueryManager()
            {
            }


            public MakePublicationViewWithMaxNetworkOptimizationQueryManager(string strPublication, SqlConnection connection)
                :
                base(strPublication, connection)
            {
            }


            public override void CommandSetup(out SqlCommand command)
            {
                // The base setup runs first, so @publication is already present when the extra bit
                // parameter is appended.
                base.CommandSetup(out command);

                SqlParameter parameter = command.Parameters.Add("@max_network_optimization", SqlDbType.Bit);
                parameter.Value = 1;
            }
        }

        #endregion


        #region class SetArticleProceduresQueryManager


        /// <summary>
        /// Runs sp_MSsetartprocs for one article of the publication. Both names must be non-empty.
        /// </summary>
        private class SetArticleProceduresQueryManager : SqlDirectQueryManager
        {
            private string m_strPublication;
            private string m_strArticle;


            private SetArticleProceduresQueryManager()
            {
            }


            public SetArticleProceduresQueryManager(string strPublication, string strArticle, SqlConnection connection)
                :
                base(connection)
            {
                if (Utilities.IsEmptyString(strPublication))
                {
                    throw new ArgumentNullException("strPublication");
                }

                if (Utilities.IsEmptyString(strArticle))
                {
                    throw new ArgumentNullException("strArticle");
                }

                m_strPublication = strPublication;
                m_strArticle = strArticle;
            }


            public override void CommandSetup(out SqlCommand command)
            {
                command = new SqlCommand("sp_MSsetartprocs", m_Connection);
                command.CommandType = CommandType.StoredProcedure;

                SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                parameter.Value = m_strPublication;
                parameter = command.Parameters.Add("@article", SqlDbType.NVarChar, 128);
                parameter.Value = m_strArticle;
            }
        }

        #endregion


        #region class SetMissingColumnsQueryManager


        /// <summary>
        /// Runs sp_MSfillupmissingcols. SetMissingColumns passes the source table as a
        /// square-bracket-quoted qualified name.
        /// </summary>
        private sealed class SetMissingColumnsQueryManager : SqlDirectQueryManager
        {
            private string m_strPublication;
            private string m_strQualifiedSourceObjectName;


            private SetMissingColumnsQueryManager()
            {
            }


            public SetMissingColumnsQueryManager(string strPublication, string strQualifiedSourceObjectName, 
                SqlConnection connection)
                :
                base(connection)
            {
                if (Utilities.IsEmptyString(strPublication))
                {
                    throw new ArgumentNullException("strPublication");
                }

                if (Utilities.IsEmptyString(strQualifiedSourceObjectName))
                {
                    throw new ArgumentNullException("strQualifiedSourceObjectName");
                }

                m_strPublication = strPublication;
                m_strQualifiedSourceObjectName = strQualifiedSourceObjectName;
            }


            public override void CommandSetup(out SqlCommand command)
            {
                command = new SqlCommand("sp_MSfillupmissingcols", m_Connection);
                command.CommandType = CommandType.StoredProcedure;

                SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                parameter.Value = m_strPublication;
                parameter = command.Parameters.Add("@source_table", SqlDbType.NVarChar, 517);
                parameter.Value = m_strQualifiedSourceObjectName;
            }
        }

        #endregion


        #region class AddTableToContentsQueryManager


        /// <summary>
        /// Runs sp_addtabletocontents for an article's source table. The owner parameter is added
        /// only when an owner is given.
        /// </summary>
        private sealed class AddTableToContentsQueryManager : SqlDirectQueryManager
        {
            private string m_strSourceObjectName;
            private string m_strSourceObjectOwner;


            private AddTableToContentsQueryManager()
            {
            }


            public AddTableToContentsQueryManager(string strSourceObjectName, string strSourceObjectOwner, 
                SqlConnection connection)
                :
                base(connection)
            {
                if (Utilities.IsEmptyString(strSourceObjectName))
                {
                    throw new ArgumentNullException("strSourceObjectName");
                }

                m_strSourceObjectName = strSourceObjectName;
                m_strSourceObjectOwner = strSourceObjectOwner;
            }


            public override void CommandSetup(out SqlCommand command)
            {
                command = new SqlCommand("sp_addtabletocontents", m_Connection);
                command.CommandType = CommandType.StoredProcedure;

                SqlParameter parameter = command.Parameters.Add("@table_name", SqlDbType.NVarChar, 128);
                parameter.Value = m_strSourceObjectName;
                if (!Utilities.IsEmptyString(m_strSourceObjectOwner))
                {
                    parameter = command.Parameters.Add("owner_name", SqlDbType.NVarChar, 128);
                    parameter.Value = m_strSourceObjectOwner;
                }
            }
        }

        #endregion
        #region class MakeSysTableViewsQueryManager


        /// <summary>
        /// Calls sp_MSmakesystableviews and collects the names of the views over the merge system
        /// tables. It also builds per-article incremental bcp work items for newly added table
        /// articles. GenerateSystemTableBcpFiles bulk copies from these views and work items, and
        /// drops the views afterwards.
        /// </summary>
        internal class MakeSysTableViewsQueryManager : SqlQueryManager
        {
            /// <summary>
            /// Back reference used to read the publication, connection, version flags, article list
            /// and generation folder.
            /// </summary>
            private MergeSnapshotProvider m_SnapshotProvider;
            /// <summary>
            /// The view names start as "" so that the drop code in GenerateSystemTableBcpFiles can
            /// skip any view that was never reported, such as every 90 view on a publisher that is
            /// not YukonPlus.
            /// </summary>
            private string m_strContentsView80 = "";
            private string m_strTombstoneView = "";
            private string m_strGenHistoryView80 = "";
            private string m_strFiltersView80 = "";
            private string m_strForAllContentsView90 = "";
            private string m_strForGlobalContentsView90 = "";
            private string m_strContentsView90 = "";
            private string m_strGenHistoryView90 = "";
            private string m_strFiltersView90 = "";
            private string m_strRowTrackView = "";
            /// <summary>
            /// These lists stay empty unless ProcessIncrementalArticleBcp matches new articles. The
            /// cleanup loops in GenerateSystemTableBcpFiles walk them either way.
            /// </summary>
            private ArrayList m_PreYukonIncrementalContentsBcpWorkItemList = new ArrayList();
            private ArrayList m_YukonForAllIncrementalContentsBcpWorkItemList = new ArrayList();
            private ArrayList m_YukonForGlobalIncrementalContentsBcpWorkItemList = new ArrayList();
            private ArrayList m_YukonForLightweightIncrementalRowTrackBcpWorkItemList = new ArrayList();
            private ArrayList m_PreYukonIncrementalFiltersBcpWorkItemList = new ArrayList();
            private ArrayList m_YukonIncrementalFiltersBcpWorkItemList = new ArrayList();
            
            
            private MakeSysTableViewsQueryManager()
            {
            }
            
            
            /// <summary>
            /// No connection is given to the base class; CommandSetup takes the provider's
            /// PublisherConnection at call time.
            /// </summary>
            public MakeSysTableViewsQueryManager(MergeSnapshotProvider snapshotProvider)
            {
                m_SnapshotProvider = snapshotProvider;
            }


            public override void CommandSetup(out SqlCommand command)
            {
                command = new SqlCommand("sp_MSmakesystableviews", m_SnapshotProvider.PublisherConnection);
                command.CommandType = CommandType.StoredProcedure;

                SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                parameter.Value = m_SnapshotProvider.m_MergePublication.Name;

                // A regular snapshot sends only @publication. A client-requested dynamic snapshot
                // asks for the existing views to be reused, and any other dynamic snapshot passes
                // the tracking table filled by GenerateDynamicSnapshotViews.
                if (m_SnapshotProvider.GeneratingDynamicSnapshot)
                {
                    if (m_SnapshotProvider.GeneratingClientRequestedSnapshot)
                    {
                        parameter = command.Parameters.Add("@reuse_existing_views", SqlDbType.Bit);
                        parameter.Value = 1;
                    }
                    else
                    {
                        parameter = command.Parameters.Add("@dynamic_snapshot_views_table_name", SqlDbType.NVarChar, 128);
                        parameter.Value = m_SnapshotProvider.m_DynamicSnapshotViewsTrackingTable;
                    }
                }
            }


            /// <summary>
            /// The current row names the views: columns 0 to 3 always, and columns 4 to 9 only on
            /// YukonPlus publishers. On older publishers the 90 names stay "".
            /// </summary>
            public override void ProcessResults(SqlDataReader dataReader)
            {
                m_strContentsView80 = dataReader.GetString(0);
                m_strTombstoneView = dataReader.GetString(1);
                m_strGenHistoryView80 = dataReader.GetString(2);
                m_strFiltersView80 = dataReader.GetString(3);
                if (m_SnapshotProvider.PublisherVersionIsYukonPlus)
                {
                    m_strForAllContentsView90 = dataReader.GetString(4);
                    m_strForGlobalContentsView90 = dataReader.GetString(5);
                    m_strGenHistoryView90 = dataReader.GetString(6);
                    m_strFiltersView90 = dataReader.GetString(7);
                    m_strContentsView90 = dataReader.GetString(8);
                    m_strRowTrackView = dataReader.GetString(9);
                }

                // Reads any further rows of the same result set as per-article incremental view
                // names.
                ProcessIncrementalArticleBcp(dataReader);
            }


            /// <summary>
            /// Each further row holds view names for one newly added table article. Rows are paired
            /// with articles by walking m_ArticleList from last to first; non-table articles and
            /// tables whose status is not NewActive or NewInactive are skipped without using up a
            /// row. For example, with [T1 Active, T2 NewActive, V1 view, T3 NewInactive], the first
            /// row goes to T3 and the second, after skipping V1, to T2. A third row would skip T1,
            /// reach index -1 and throw InconsistentMetaData.
            /// </summary>
            private void ProcessIncrementalArticleBcp(SqlDataReader dataReader)
            {
                if (dataReader.Read())
                {
                    SqlServerSnapshotProvider.BaseArticleWrapper[] articles = 
                        m_SnapshotProvider.m_ArticleList;

                    int articleIndex = articles.GetLength(0) - 1;
                    while (true)
                    {
                        if (articleIndex == -1)
                        {
                            throw new ReplicationAgentException(StringResources.InconsistentMetaData);
                        }

                        SqlServerSnapshotProvider.BaseArticleWrapper currentArticle;

                        currentArticle = articles[articleIndex];

                        // The status is read before the index moves on. The cast requires every
                        // wrapped article to be a MergeArticle.
                        MergeArticleState currentState = ((MergeArticle) ((Article) currentArticle)).Status;
                        articleIndex --;

                        if (currentArticle.IsTableArticle)
                        {
                            if (currentState != MergeArticleState.NewActive && 
                                currentState != MergeArticleState.NewInactive)
                            {
                                continue;
                            }

                            // Every matched article gets a contents item that reads column 0 into
                            // "MSmerge_contents_<article>.bcp". For an article named Orders that
                            // is "MSmerge_contents_Orders.bcp" in the mapped generation folder.
                            m_PreYukonIncrementalContentsBcpWorkItemList.Add(
                                new PreYukonIncrementalContentsBcpOutWorkItem(dataReader.GetString(0),
                                    "dbo", m_SnapshotProvider.MappedFileGenerationFolder +
                                    String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}",
                                        "MSmerge_contents", currentArticle.Name, ".bcp"), currentArticle.Name));

                            // The remaining items are built only on YukonPlus publishers, where
                            // columns 3 to 9 exist.
                            if (m_SnapshotProvider.PublisherVersionIsYukonPlus)
                            {
                                // The filters item reads column 3 into
                                // "sysmergesubsetfilters_<article>.bcp".
                                m_PreYukonIncrementalFiltersBcpWorkItemList.Add(
                                    new PreYukonIncrementalFiltersBcpOutWorkItem(dataReader.GetString(3),
                                        "dbo", m_SnapshotProvider.MappedFileGenerationFolder +
                                        String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}",
                                            "sysmergesubsetfilters", currentArticle.Name, ".bcp"), currentArticle.Name));
                                
                                // Column 4 feeds the for-all contents file. The format
                                // "{0}_{1}{2}" gives "MSmerge_contents_Orders90_forall.bcp" for
                                // Orders.
                                m_YukonForAllIncrementalContentsBcpWorkItemList.Add(
                                    new YukonForAllIncrementalContentsBcpOutWorkItem(dataReader.GetString(4),
                                        "dbo", m_SnapshotProvider.MappedFileGenerationFolder +
                                        String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}",
                                            "MSmerge_contents", currentArticle.Name, "90_forall.bcp"), currentArticle.Name));

                                // The for-global item, from column 5, exists only when the
                                // publication has download-only articles. The cleanup and bcp code
                                // apply the same condition to this list.
                                if (m_SnapshotProvider.m_MergePublication.HasDownloadonlyArticles)
                                {
                                    m_YukonForGlobalIncrementalContentsBcpWorkItemList.Add(
                                        new YukonForGlobalIncrementalContentsBcpOutWorkItem(dataReader.GetString(5),
                                            "dbo", m_SnapshotProvider.MappedFileGenerationFolder +
                                            String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}",
                                                "MSmerge_contents", currentArticle.Name, "90_forglobal.bcp"),
                                                currentArticle.Name));
                                }

                                // Column 7 feeds "sysmergesubsetfilters_<article>90.bcp".
                                // GenerateYukonSystemTableBcpFiles runs these items after the main
                                // filters file.
                                m_YukonIncrementalFiltersBcpWorkItemList.Add(
                                    new YukonIncrementalFiltersBcpOutWorkItem(dataReader.GetString(7),
                                        "dbo", m_SnapshotProvider.MappedFileGenerationFolder +
                                        String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}",
                                            "sysmergesubsetfilters", currentArticle.Name, "90.bcp"), currentArticle.Name));

                                // Column 9 feeds "MSmerge_rowtrack_<article>90.bcp", only when
                                // MightNeedRowtrackBcp is set.
                                if (m_SnapshotProvider.m_MergePublication.MightNeedRowtrackBcp)
                                {
                                    m_YukonForLightweightIncrementalRowTrackBcpWorkItemList.Add(
                                        new YukonForLightweightIncrementalContentsBcpOutWorkItem(dataReader.GetString(9),
                                            "dbo", m_SnapshotProvider.MappedFileGenerationFolder +
                                            String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}",
                                                "MSmerge_rowtrack", currentArticle.Name, "90.bcp"), currentArticle.Name));
                                }
                            }

                            // The loop ends only here, after a matched article, when no row is
                            // left. Otherwise it looks for the next matching article for the new
                            // row.
                            if (!dataReader.Read())
                            {
                                break;
                            }
                        }
                    }
                }
            }


            public string ContentsView80
            {
                get
                {
                    return m_strContentsView80;
                }
            }


            public string TombstoneView
            {
                get
                {
                    return m_strTombstoneView;
                }
            }


            public string GenHistoryView80
            {
                get
                {
                    return m_strGenHistoryView80;
                }
            }


            public string FiltersView80
            {
                get
                {
                    return m_strFiltersView80;
                }
            }


            public string ForAllContentsView90
            {
                get
                {
                    return m_strForAllContentsView90;
                }
            }


            public string ForGlobalContentsView90
            {
                get
                {
                    return m_strForGlobalContentsView90;
                }
            }


            public string GenHistoryView90
            {
                get
                {
                    return m_strGenHistoryView90;
                }
            }


            public string FiltersView90
            {
                get
                {
                    return m_strFiltersView90;
                }
            }


            public string ContentsView90
            {
                get
                {
                    return m_strContentsView90;
                }
            }


            public string RowTrackView
            {
                get
                {
                    return m_strRowTrackView;
                }
            }

            
            /// <summary>
            /// The lists are returned by reference. Callers hand them to the bcp managers or
            /// iterate them, and GenerateSystemTableBcpFiles drops each item's view.
            /// </summary>
            public ArrayList PreYukonIncrementalContentsBcpWorkItemList
            {
                get
                {
                    return m_PreYukonIncrementalContentsBcpWorkItemList;
                }
            }


            public ArrayList YukonForAllIncrementalContentsBcpWorkItemList
            {
                get
                {
                    return m_YukonForAllIncrementalContentsBcpWorkItemList;
                }
            }


            public ArrayList YukonForGlobalIncrementalContentsBcpWorkItemList
            {
                get
                {
                    return m_YukonForGlobalIncrementalContentsBcpWorkItemList;
                }
            }


            public ArrayList YukonForLightweightIncrementalRowTrackBcpWorkItemList
            {
                get
                {
                    return m_YukonForLightweightIncrementalRowTrackBcpWorkItemList;
                }
            }


            public ArrayList PreYukonIncrementalFiltersBcpWorkItemList
            {
                get
                {
                    return m_PreYukonIncrementalFiltersBcpWorkItemList;
                }
            }


            public ArrayList YukonIncrementalFiltersBcpWorkItemList
            {
                get
                {
                    return m_YukonIncrementalFiltersBcpWorkItemList;
                }
            }
        }

        #endregion
        #region class MakePerArticleContentsViewsQueryManager


        /// <summary>
        /// Calls sp_MSmakectsview, which returns one row of contents view names per article. Each
        /// distinct name becomes a bcp work item writing to its own GUID-named file, and
        /// ViewListHasDuplicates reports whether that per-article split can be used.
        /// </summary>
        internal class MakePerArticleContentsViewsQueryManager : SqlQueryManager
        {
            private MergeSnapshotProvider m_SnapshotProvider;
            private ArrayList m_PreYukonContentsBcpWorkItemList = new ArrayList();
            private ArrayList m_YukonForAllContentsBcpWorkItemList = new ArrayList();
            private ArrayList m_YukonForGlobalContentsBcpWorkItemList = new ArrayList();
            private ArrayList m_YukonForLightweightContentsBcpWorkItemList = new ArrayList();
            private ArrayList m_YukonBaseContentsViewList = new ArrayList();
            /// <summary>
            /// Becomes true when any view name is null or repeated. Both the pre-YukonPlus and the
            /// YukonPlus bcp code then fall back to one publication-wide view.
            /// </summary>
            private bool m_ViewListHasDuplicates = false;


            private MakePerArticleContentsViewsQueryManager()
            {
            }


            public MakePerArticleContentsViewsQueryManager(MergeSnapshotProvider snapshotProvider)
            {
                m_SnapshotProvider = snapshotProvider;
            }


            public override void CommandSetup(out SqlCommand command)
            {
                command = new SqlCommand("sp_MSmakectsview", m_SnapshotProvider.PublisherConnection);
                command.CommandType = CommandType.StoredProcedure;

                SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                parameter.Value = m_SnapshotProvider.m_MergePublication.Name;
                parameter = command.Parameters.Add("@ctsview", SqlDbType.NVarChar, 128);
                // @ctsview is sent explicitly as NULL.
                parameter.Value = DBNull.Value;

                // Same dynamic snapshot parameter choice as
                // MakeSysTableViewsQueryManager.CommandSetup.
                if (m_SnapshotProvider.GeneratingDynamicSnapshot)
                {
                    if (m_SnapshotProvider.GeneratingClientRequestedSnapshot)
                    {
                        parameter = command.Parameters.Add("@reuse_existing_views", SqlDbType.Bit);
                        parameter.Value = 1;
                    }
                    else
                    {
                        parameter = command.Parameters.Add("@dynamic_snapshot_views_table_name", SqlDbType.NVarChar, 128);
                        parameter.Value = m_SnapshotProvider.m_DynamicSnapshotViewsTrackingTable;
                    }
                }
            }


            /// <summary>
            /// articleFileSequenceNumber starts at 1 and grows once per row, whether or not items
            /// were added, so every item carries its row position. One hashtable serves every
            /// column of every row, so a name seen in any earlier column or row counts as a
            /// duplicate. For example, if two rows both return "v1" in the contents column, only
            /// the first gets an item and the flag becomes true.
            /// </summary>
            public override void ProcessResults(SqlDataReader dataReader)
            {
                int articleFileSequenceNumber = 1;
                Hashtable selectClauseHashTable = new Hashtable();
                // The pre-YukonPlus contents view is in column 3 on YukonPlus publishers and in
                // column 0 on older ones.
                int contentsViewColumnOrdinal = (m_SnapshotProvider.PublisherVersionIsYukonPlus?3:0);
                while (dataReader.Read())
                {
                    string strSelectClause = Utilities.OnNullSqlStringMapToNull(dataReader.GetSqlString(contentsViewColumnOrdinal));
                    if (strSelectClause != null && selectClauseHashTable[strSelectClause] == null)
                    {
                        // Each file gets a fresh GUID name so that per-article files cannot
                        // collide. Pre-YukonPlus items use an empty owner, and the YukonPlus items
                        // below use "dbo".
                        this.m_PreYukonContentsBcpWorkItemList.Add(
                            new PreYukonMergeContentsBcpWorkItem(dataReader.GetString(contentsViewColumnOrdinal), "",
                                this.m_SnapshotProvider.MappedFileGenerationFolder + System.Guid.NewGuid().ToString() + ".bcp", articleFileSequenceNumber));
                        selectClauseHashTable[strSelectClause] = 1;
                    }
                    else
                    {
                        m_ViewListHasDuplicates = true;
                    }

                    if (m_SnapshotProvider.PublisherVersionIsYukonPlus)
                    {
                        strSelectClause = Utilities.OnNullSqlStringMapToNull(dataReader.GetSqlString(1));
                        if (strSelectClause != null && selectClauseHashTable[strSelectClause] == null)
                        {
                            this.m_YukonForAllContentsBcpWorkItemList.Add(
                                new YukonForAllMergeContentsBcpWorkItem(dataReader.GetString(1), "dbo",
                                    this.m_SnapshotProvider.MappedFileGenerationFolder + System.Guid.NewGuid().ToString() + ".bcp", articleFileSequenceNumber));
                            selectClauseHashTable[strSelectClause] = 1;
                        }
                        else
                        {
                            m_ViewListHasDuplicates = true;
                        }

                        if (m_SnapshotProvider.m_MergePublication.HasDownloadonlyArticles)
                        {
                            strSelectClause = Utilities.OnNullSqlStringMapToNull(dataReader.GetSqlString(2));
                            if (strSelectClause != null && selectClauseHashTable[strSelectClause] == null)
                            {
                                this.m_YukonForGlobalContentsBcpWorkItemList.Add(
                                    new YukonForGlobalMergeContentsBcpWorkItem(dataReader.GetString(2), "dbo",
                                        this.m_SnapshotProvider.MappedFileGenerationFolder + System.Guid.NewGuid().ToString() + ".bcp", articleFileSequenceNumber));
                                selectClauseHashTable[strSelectClause] = 1;
                            }
                            else
                            {
                                m_ViewListHasDuplicates = true;
                            }
                        }

                        if (m_SnapshotProvider.m_MergePublication.MightNeedRowtrackBcp)
                        {
                            strSelectClause = Utilities.OnNullSqlStringMapToNull(dataReader.GetSqlString(4));
                            if (strSelectClause != null && selectClauseHashTable[strSelectClause] == null)
                            {
                                this.m_YukonForLightweightContentsBcpWorkItemList.Add(
                                    new YukonForLightweightMergeContentsBcpWorkItem(dataReader.GetString(4), "dbo",
                                        this.m_SnapshotProvider.MappedFileGenerationFolder + System.Guid.NewGuid().ToString() + ".bcp", articleFileSequenceNumber));
                                selectClauseHashTable[strSelectClause] = 1;
                            }
                            else
                            {
                                m_ViewListHasDuplicates = true;
                            }
                        }

                        // On YukonPlus publishers column 0 is recorded only so its view can be
                        // dropped later with owner "dbo"; no bcp item is made for it.
                        strSelectClause = Utilities.OnNullSqlStringMapToNull(dataReader.GetSqlString(0));
                        if (strSelectClause != null && selectClauseHashTable[strSelectClause] == null)
                        {
                            this.m_YukonBaseContentsViewList.Add(strSelectClause);
                            selectClauseHashTable[strSelectClause] = 1;
                        }
                        else
                        {
                            m_ViewListHasDuplicates = true;
                        }
                    }

                    ++articleFileSequenceNumber;
                }
            }


            public ArrayList PreYukonContentsBcpWorkItemList
            {
                get
                {
                    return m_PreYukonContentsBcpWorkItemList;
                }
            }


            public ArrayList YukonForAllContentsBcpWorkItemList
            {
                get
                {
                    return m_YukonForAllContentsBcpWorkItemList;
                }
            }


            public ArrayList YukonForGlobalContentsBcpWorkItemList
            {
                get
                {
                    return m_YukonForGlobalContentsBcpWorkItemList;
                }
            }


            public ArrayList YukonForLightweightContentsBcpWorkItemList
            {
                get
                {
                    return m_YukonForLightweightContentsBcpWorkItemList;
                }
            }


            public ArrayList YukonBaseContentsViewList
            {
                get
                {
                    return m_YukonBaseContentsViewList;
                }
            }

            public bool ViewListHasDuplicates
            {
                get
                {
                    return m_ViewListHasDuplicates;
                }
            }
        }

        #endregion


        /// <summary>
        /// Name of the local temporary table that GenerateDynamicSnapshotViews creates on the
        /// publisher connection. The "#" prefix makes it visible only to that session, and
        /// sp_MSmakedynsnapshotvws, called on the same connection, receives its name.
        /// </summary>
        private const string cDynSnapViewsTempTable = "#DYN_VIEWS_AGENT";

        /// <summary>
        /// T-SQL batch formatted with {0} = the publication as an N-literal and {1} = the lock
        /// mode. The lock resource is 'dynpub_' plus the pubid of the publication on this server
        /// and database. LockTimeout 0 means sp_getapplock does not wait. The batch returns the
        /// outcome, the resource name and an empty principal.
        /// </summary>
        private const string cShilohAcquireDynamicPublicationApplicationLockCommand =
            "\r\n" +
            "declare @retcode    int,\r\n" +
            "        @resource   sysname\r\n" +
            "        \r\n" +
            "        \r\n" +
            "select @resource = N'dynpub_' + convert(nvarchar(36), pubid) \r\n" +
            "  from dbo.sysmergepublications \r\n" +
            " where name = {0} \r\n" +
            "   and upper(publisher) = upper(@@servername)\r\n" +
            "   and publisher_db = db_name()\r\n" +
            "\r\n" +
            "exec @retcode = sp_getapplock @Resource = @resource,\r\n" +
            "                              @LockOwner = N'Session',\r\n" +
            "                              @LockMode = N'{1}',\r\n" +
            "                              @LockTimeout = 0\r\n" +
            "\r\n" +
            "select 'LockOutcome' = @retcode, 'LockName' = @resource, 'DbPrincipal' = N'' \r\n";

        private const string cYukonPlusAcquireDynamicPublicationApplicationLockCommand =
            "\r\n" +
            "declare @retcode        int,\r\n" +
            "        @resource       sysname,\r\n" +
            "        @DbPrincipal    sysname,\r\n" +
            "        @pubid          uniqueidentifier\r\n" +
            "\r\n" +
            "select @resource = N'dynpub_' + convert(nvarchar(36), pubid), @pubid = pubid \r\n" +
            "  from dbo.sysmergepublications \r\n" +
            " where name = {0} \r\n" +
            "   and upper(publisher) = upper(@@servername)\r\n" +
            "   and publisher_db = db_name()\r\n" +
            "\r\n" +
            "execute sys.sp_MSrepl_FixPALRole @pubid = @pubid, @role = @DbPrincipal output\r\n" +
            "\r\n" +
            "execute @retcode = sys.sp_getapplock @Resource = @resource,\r\n" +
            "                                     @LockOwner = N'Session',\r\n" +
            "                                     @LockMode = N'{1}',\r\n" +
            "                                     @LockTimeout = 0,\r\n" +
            "                                     @DbPrincipal = @DbPrincipal \r\n" +
            "\r\n" +
            "select 'LockOutcome' = @retcode, 'LockName' = @resource, 'DbPrincipal' = @DbPrincipal \r\n";

        /// <summary>
        /// Loaded in GetPublication. It is internal so the nested query managers can read its name
        /// and flags.
        /// </summary>
        internal MergePublication m_MergePublication;
        /// <summary>
        /// Set when a governor slot is obtained. When it is non-empty, DoCleanUp releases the slot.
        /// </summary>
        private string m_DynamicSnapshotGovernorLock;
        /// <summary>
        /// May stay null when the governor returns no principal.
        /// </summary>
        private string m_DynamicSnapshotGovernorLockPrincipal;
        /// <summary>
        /// Local-mapped, backslash-terminated folder of the previous regular snapshot, set by
        /// ProcessBrowseSnapshotFolderCommandForScriptReuse. TryReusingGeneratedFile copies from
        /// it, and RemovePreviousSnapshot deletes it after a regular snapshot.
        /// </summary>
        private string m_MappedPreviousRegularSnapshotFolder;
        /// <summary>
        /// Mapped folder of the earlier pre-DRI snapshot, set only when both earlier folders passed
        /// validation.
        /// </summary>
        private string m_MappedPreviousAltSnapshotFolder;
        /// <summary>
        /// Table name returned by sp_MSmakedynsnapshotvws. When it is set, DoCleanUp drops the
        /// dynamic views, and the system view procedures receive it for dynamic snapshots that are
        /// not client requested.
        /// </summary>
        private string m_DynamicSnapshotViewsTrackingTable;
        /// <summary>
        /// Owner applied to the dynamic view overrides. It is "dbo" when the procedure returns
        /// NULL.
        /// </summary>
        private string m_DynamicSnapshotViewsOwner;
        /// <summary>
        /// Taken from the publication attributes, then replaced by the server's answer on YukonPlus
        /// regular snapshots.
        /// </summary>
        private bool m_DynamicFilterEnabled;
        /// <summary>
        /// Set only on YukonPlus dynamic snapshots. While true, CanReuseGeneratedScripts is false.
        /// </summary>
        private bool m_DDLPresent;
        /// <summary>
        /// True only while GenerateSystemTableBcpFiles builds its second bcp provider.
        /// </summary>
        private bool m_OverrideNativeBcpDelimiter;
        /// <summary>
        /// Stays -1 until sp_MSget_subscriber_partition_id returns. It is passed to the applock,
        /// location and clear-location procedures.
        /// </summary>
        private int m_PartitionId;
        /// <summary>
        /// Set to -1 just before the applock call and to the server's value after it. The release
        /// runs only when the value is 0 or more.
        /// </summary>
        private int m_DynamicSnapshotApplockAcquired;
        /// <summary>
        /// Resource name of the publication application lock. While it is empty,
        /// ReleaseDynamicPublicationApplicationLock does nothing.
        /// </summary>
        private string m_DynamicPublicationApplicationLock;
        /// <summary>
        /// Stays empty on the older lock batch, which returns N''.
        /// </summary>
        private string m_DynamicPublicationApplicationLockPrincipal;


        private MergeSnapshotProvider()
        {
        }


		/// <summary>
		/// All state is filled in later, by GetPublication and the preparation methods.
		/// </summary>
		public MergeSnapshotProvider(SnapshotGenerationAgent oSnapshotGenerationAgent)
            :
            base(oSnapshotGenerationAgent)
		{
		}


        #region bcp stuff

        /// <summary>
        /// True when the compatibility level is below Yukon and the snapshot method is character
        /// bcp or concurrent character. For example, Shiloh with BcpChar gives true, while Yukon
        /// with BcpChar or Shiloh with BcpNative gives false. StripAnsiNullsSettingsFromScripts,
        /// ScriptDefaultConstraintsWithTableDefinition and ScriptPrimaryKeyWithTableDefinition all
        /// return this value.
        /// </summary>
        internal bool PublicationIsSQLCEDaytonaSubscribersCompatible
        {
            get
            {
                return m_MergePublication.CompatibilityLevel < PublicationCompatibilityLevel.Yukon &&
                    (
                        m_MergePublication.SnapshotMethod == InitialSyncType.BcpChar ||
                        m_MergePublication.SnapshotMethod == InitialSyncType.ConcurrentChar
                    );
            }
        }


        internal override bool StripAnsiNullsSettingsFromScripts
        {
            get
            {
                return PublicationIsSQLCEDaytonaSubscribersCompatible;
            }
        }
    

        internal bool ScriptDefaultConstraintsWithTableDefinition
        {
            get
            {
                return PublicationIsSQLCEDaytonaSubscribersCompatible;
            }
        }


        internal bool ScriptPrimaryKeyWithTableDefinition
        {
            get
            {
                return PublicationIsSQLCEDaytonaSubscribersCompatible;
            }
        }


		/// <summary>
		/// GenerateSystemTableBcpFiles sets this to true only around its second
		/// InstantiateBcpOutProvider call and then resets it to false. Providers built at other
		/// times use the non-override delimiters.
		/// </summary>
		public bool OverrideNativeBcpDelimiter
		{
			set
			{
				m_OverrideNativeBcpDelimiter = value;
			}
		}


        /// <summary>
        /// Read by InstantiateBcpOutProvider when each provider is built, so a provider keeps
        /// whatever delimiter was in effect at that moment. For example, in native mode with an
        /// unmodified agent delimiter it is "" normally, and the fixed override string while
        /// OverrideNativeBcpDelimiter is true.
        /// </summary>
        public override string EffectiveRowDelimiter
        {
            get
            {
				//the logic is basically this:
				//first, record whether or not the params are modified. then:
				//if the value is modified, just return it
				//otherwise, if native mode, then return empty string if OverrideNativeBcpDelimiter is false
				//otherwise return the override string
				//otherwise, return whatever the param was... this is only true in character mode regardless of 
				//whether or not the parameter was modified
				if (m_SnapshotGenerationAgent.m_RowDelimiter.Modified ||
					!this.IsBcpFormatNative)
				{
					return m_SnapshotGenerationAgent.RowDelimiter;
				}
				else if (!m_OverrideNativeBcpDelimiter)
				{
					return "";
				}
				else
				{
					return "\\n<,@g>\\n";
				}
            }
        }


        /// <summary>
        /// Follows the same rule as EffectiveRowDelimiter, but uses the agent's field delimiter and
        /// its own override string.
        /// </summary>
        public override string EffectiveFieldDelimiter
        {
           get
            {
				//the logic is basically this:
				//first, record whether or not the params are modified. then:
				//if the value is modified, just return it
				//otherwise, if native mode, then return empty string if OverrideNativeBcpDelimiter is false
				//otherwise return the override string
				//otherwise, return whatever the param was... this is only true in character mode regardless of 
				//whether or not the parameter was modified
				if (m_SnapshotGenerationAgent.m_FieldDelimiter.Modified ||
					!this.IsBcpFormatNative)
				{
					return m_SnapshotGenerationAgent.FieldDelimiter;
				}
				else if (!m_OverrideNativeBcpDelimiter)
				{
					return "";
				}
				else
				{
					return "\\n<x$3>\\n";
				}
            }
        }

        #endregion


        #region get sources or literal value or inner provider objects

        #region regular merge snapshot object generator


        private void SetupGetDynamicFilterOptionsCommand(out SqlCommand command)
        {
            command = new SqlCommand("sys.sp_MSset_dynamic_filter_options", this.PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = this.m_SnapshotGenerationAgent.Publication;
            parameter = command.Parameters.Add("@dynamic_filters", SqlDbType.Bit);
            parameter.Value = m_DynamicFilterEnabled;
            parameter.Direction = ParameterDirection.Output;
        }


        /// <summary>
        /// The output is unboxed as bool, so a DBNull value would throw InvalidCastException here.
        /// </summary>
        private void ProcessGetDynamicFilterOptionsOutputParameter(SqlCommand command)
        {
            m_DynamicFilterEnabled = (bool) command.Parameters["@dynamic_filters"].Value;
        }


		/// <summary>
		/// Loads the merge publication and throws INITSYNC_E_GETMERGEPUBFAILED when it does not
		/// exist. It then sets the dynamic filter flag, first from the DynamicFilters attribute bit
		/// and, on YukonPlus regular snapshots, from the server.
		/// </summary>
		protected override Publication GetPublication()
		{
			m_MergePublication = new MergePublication(m_SnapshotGenerationAgent.m_Publication, 
				m_SnapshotGenerationAgent.m_PublisherDatabase, m_PublisherServerConnection);

			if (!m_MergePublication.IsExistingObject)
			{
				throw new ReplicationAgentException(StringResources.INITSYNC_E_GETMERGEPUBFAILED, 
					m_SnapshotGenerationAgent.Publication);
			}

			m_DynamicFilterEnabled = (m_MergePublication.Attributes & PublicationAttributes.DynamicFilters) ==
				PublicationAttributes.DynamicFilters;

			// Dynamic snapshots keep the value from the attributes. DoDynamicSnapshotPreparations
			// rejects publications where that value is false.
			if (this.PublisherVersionIsYukonPlus &&
                !this.GeneratingDynamicSnapshot)
            {
                ExecuteWithOutputParamsNoResults(new CommandSetupDelegate(
                    this.SetupGetDynamicFilterOptionsCommand),
                    new ProcessOutputDelegate(this.ProcessGetDynamicFilterOptionsOutputParameter));
            }

            return m_MergePublication;
		}


		/// <summary>
		/// Runs the FTP password query on m_PublisherConnection. If no value was stored, the result
		/// is "".
		/// </summary>
		protected override string GetEncryptedFtpPassword()
		{
            GetEncryptedFtpPasswordQueryManager queryManager = new GetEncryptedFtpPasswordQueryManager(
                m_SnapshotGenerationAgent.Publisher, m_SnapshotGenerationAgent.PublisherDatabase, 
                m_SnapshotGenerationAgent.Publication, m_PublisherConnection);

			ExecuteWithResults(queryManager.CommandSetupDelegate,
                queryManager.ProcessResultsDelegate);

            return queryManager.EncryptedFtpPassword;
		}


        internal bool PublicationIsDynamicFilterEnabled
        {
            get 
            {
                return m_DynamicFilterEnabled;
            }
        }


        protected override IScriptingManager InstantiateScriptingManager()
        {
            return new MergeSmoScriptingManager(this);
        }


        /// <summary>
        /// Builds a native bcp provider from the agent's connection, login, batch, timeout and
        /// packet settings. The format byte is 0 for BcpNative and 1 for any other method. The
        /// delimiters are read now, and the password is unpacked now, so later changes do not
        /// affect this provider.
        /// </summary>
        internal override IBcpOutProvider InstantiateBcpOutProvider(string strBcpConnectionName)
        {
            return new Microsoft.SqlServer.Replication.Snapshot.SqlServer.NativeBcpOutProvider(
                new LogMessageCallback(this.m_SnapshotGenerationAgent.LogMessage), 
                this.m_SnapshotGenerationAgent.Publisher,
                strBcpConnectionName, this.m_SnapshotGenerationAgent.DynamicFilterHostName, 
                this.m_SnapshotGenerationAgent.Publisher,
                this.m_SnapshotGenerationAgent.PublisherDatabase, 
                this.m_SnapshotGenerationAgent.PublisherSecurityMode, 
                this.m_SnapshotGenerationAgent.PublisherLogin, 
                this.m_SnapshotGenerationAgent.m_PublisherPassword.GetUnpackedString(),
                this.m_SnapshotGenerationAgent.BcpBatchSize,
                this.m_SnapshotGenerationAgent.LoginTimeout,
                this.m_SnapshotGenerationAgent.QueryTimeout,
                this.m_SnapshotGenerationAgent.PacketSize,
                this.EffectiveRowDelimiter, this.EffectiveFieldDelimiter,
				(byte)((m_MergePublication.SnapshotMethod == InitialSyncType.BcpNative) ? 0 : 1),
				(bool) this.m_SnapshotGenerationAgent.m_ForceOdbcBcp,
                (bool) this.m_SnapshotGenerationAgent.m_ForceOleDbBcp);
        }
        #endregion
        #region ddl after snapshot object generator


        private void SetupGetDDLAfterRegularSnapshotCommand(out SqlCommand command)
        {
            command = new SqlCommand("sys.sp_MSget_DDL_after_regular_snapshot", this.PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = this.m_SnapshotGenerationAgent.Publication;
            parameter = command.Parameters.Add("@ddl_present", SqlDbType.Bit);
            parameter.Value = m_DDLPresent;
            parameter.Direction = ParameterDirection.Output;
        }


        private void ProcessGetDDLAfterRegularSnapshotOutputParameter(SqlCommand command)
        {
            m_DDLPresent = (bool) command.Parameters["@ddl_present"].Value;
        }


        /// <summary>
        /// Runs only for YukonPlus dynamic snapshots; in every other case m_DDLPresent keeps its
        /// default of false. DoDynamicSnapshotPreparations calls this before any file is generated,
        /// so CanReuseGeneratedScripts sees the answer.
        /// </summary>
        private void CheckIfDDLAfterRegularSnapshot()
        {
            if (this.PublisherVersionIsYukonPlus &&
                this.GeneratingDynamicSnapshot)
            {
                ExecuteWithOutputParamsNoResults(new CommandSetupDelegate(
                    this.SetupGetDDLAfterRegularSnapshotCommand),
                    new ProcessOutputDelegate(this.ProcessGetDDLAfterRegularSnapshotOutputParameter));
            }
        }
        #endregion
        #region snapshot workload estimator


        /// <summary>
        /// Creating merge wrappers lets m_ArticleList elements be cast to MergeArticleWrapper and
        /// MergeArticle elsewhere in this class.
        /// </summary>
        protected override BaseArticleWrapper InstantiateArticleWrapper(Article article, 
            ulong articleFileSequenceNumber)
        {
            return new MergeArticleWrapper(article, articleFileSequenceNumber);
        }


        /// <summary>
        /// The publication name is the only input of sp_MSestimatemergesnapshotworkload.
        /// </summary>
        protected override void GetSnapshotWorkLoadEstimationCommand(out SqlCommand command)
        {
            command = new SqlCommand("sp_MSestimatemergesnapshotworkload", this.PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;
            
            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = this.m_MergePublication.Name;
        }


        #endregion


        /// <summary>
        /// Files may be reused only for a dynamic snapshot whose previous regular folder is known
        /// and exists, with no DDL since that snapshot. There must also be an alternate folder,
        /// unless snapshots are not compressed. For example, a dynamic run with previous folder
        /// "D:\s\r1\", no alternate folder and compression off gives true; turning compression on
        /// makes it false.
        /// </summary>
        internal override bool CanReuseGeneratedScripts
        {
            get
            {
                return GeneratingDynamicSnapshot &&
                    !Utilities.IsEmptyString(m_MappedPreviousRegularSnapshotFolder) &&
                    (
                        !Utilities.IsEmptyString(m_MappedPreviousAltSnapshotFolder) ||
                        !m_BasePublication.CompressSnapshot
                    ) &&
                    Directory.Exists(m_MappedPreviousRegularSnapshotFolder) &&
                    !m_DDLPresent;
            }
        }


        /// <summary>
        /// When reuse is not allowed, this returns false without touching any file, and the caller
        /// generates the file. Otherwise it copies the file of the same name from the previous
        /// regular folder, overwriting any existing file; a missing source makes File.Copy throw.
        /// For example, "C:\gen\snapshot.pre" is copied from "D:\s\r1\snapshot.pre".
        /// </summary>
        internal override bool TryReusingGeneratedFile(string strNewFilePath)
        {
            if (!CanReuseGeneratedScripts)
            {
                return false;
            }

            string previousFilePath = m_MappedPreviousRegularSnapshotFolder + Path.GetFileName(strNewFilePath);
            LogMessage(StringResources.REPL_COPYING_FILE, previousFilePath);
            File.Copy(previousFilePath, strNewFilePath, true);
            return true;
        }


        #region snapshot preparation


        /// <summary>
        /// A dynamic snapshot needs a current regular snapshot. Only SnapshotStatus.Available
        /// returns; expired states and every other value throw different errors.
        /// </summary>
        private void ThrowIfRegularSnapshotUnavailable()
        {
            GetSnapshotStatusQueryManager queryManager = new GetSnapshotStatusQueryManager(
                m_SnapshotGenerationAgent.Publication, this.PublisherConnection);
            
            this.ExecuteWithResults(queryManager.CommandSetupDelegate,
                queryManager.ProcessResultsDelegate);

            switch (queryManager.SnapshotStatus)
            {
                case SnapshotStatus.ExpiredForAllSubscribers:
                case SnapshotStatus.ExpiredForOutOfDateSubscribers:
                {
                    throw new ReplicationAgentException(StringResources.INITSYNC_E_REGENSNAPEXPIRED);
                }

                case SnapshotStatus.NotAvailable:
                default:
                {
                    throw new ReplicationAgentException(StringResources.INITSYNC_E_REGSNAPREQUIRED);
                }

                case SnapshotStatus.Available:
                {
                    break; //this is as it should be
                }
            }
        }


        /// <summary>
        /// Waits for a governor slot unless MaxConcurrentDynamicSnapshots is 0, in which case no
        /// slot is requested and no lock name is kept.
        /// </summary>
        private void AcquireServerResourceForDynamicSnapshot()
        {
            if (this.m_MergePublication.MaxConcurrentDynamicSnapshots == 0)
            {
                return;
            }

            Timer logMessageTimer = null;
            try
            {
                // The timer first fires after 30 seconds and then every 30 seconds, on a
                // thread-pool thread, logging that the run is still queued. The finally block
                // stops it whether the slot is granted, the wait times out, or the query fails.
                logMessageTimer = new Timer(new TimerCallback(this.LogWaitingInQueueMessage),
                    null, 30000, 30000);

                DynamicSnapshotGovernorQueryManager queryManager = new DynamicSnapshotGovernorQueryManager(
                    this.m_SnapshotGenerationAgent.Publication, this.m_MergePublication.MaxConcurrentDynamicSnapshots,
                    this.m_PublisherConnection);
                
                try
                {
                    // The agent's start-queue timeout limits the wait, and a
                    // SqlCommandTimeoutException becomes INITSYNC_STARTQUEUETIMEOUT.
                    this.ExecuteWithResults(queryManager.CommandSetupDelegate,
                        queryManager.ProcessResultsDelegate, this.m_SnapshotGenerationAgent.m_StartQueueTimeout);
                    this.m_DynamicSnapshotGovernorLock = queryManager.DynamicSnapshotGovernorLock;
                    this.m_DynamicSnapshotGovernorLockPrincipal = queryManager.DynamicSnapshotGovernorLockPrincipal;
                }
                catch (SqlCommandTimeoutException)
                {
                    throw new ReplicationAgentException(StringResources.INITSYNC_STARTQUEUETIMEOUT);
                }
            }
            finally
            {
                if (logMessageTimer != null)
                {
                    logMessageTimer.Dispose();
                    logMessageTimer = null;
                }
            }
        }


        /// <summary>
        /// Timer callback. The state argument is the null passed to the timer and is ignored.
        /// </summary>
        private void LogWaitingInQueueMessage(object argument)
        {
            LogMessage(StringResources.INITSYNC_WAITINGINQUEUE,
                m_SnapshotGenerationAgent.Publication);
        }


        /// <summary>
        /// Returns true as soon as any article, table or not, has a status other than Active. An
        /// empty list returns false.
        /// </summary>
        private bool CheckIfUninitializedArticlesPresent()
        {
            foreach (BaseArticleWrapper article in this.m_ArticleList)
            {
                if (((MergeArticle) (Article) article).Status != MergeArticleState.Active)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Chooses the article preparation provider by publisher version: the Sphinx provider
        /// before ShilohPlus, the Shiloh provider up to YukonPlus, and the Yukon provider after
        /// that. The Shiloh provider is cast through IMainWorkerThreadProvider to the Sphinx
        /// interface, which throws InvalidCastException if that interface is not implemented.
        /// </summary>
        private void PrepareMergeArticles()
        {
            ISphinxPrepareMergeArticlesMainThreadProvider interfaceProvider;

            if (!PublisherVersionIsShilohPlus)
            {
                interfaceProvider = new SphinxPrepareMergeArticleMainThreadProvider(this,
                    this.PublisherConnection);
            }
            else if (!PublisherVersionIsYukonPlus)
            {
                IMainWorkerThreadProvider mainWorkerThreadProvider = 
                    new ShilohPrepareMergeArticleMainThreadProvider(this, this.PublisherConnection);

                interfaceProvider = (ISphinxPrepareMergeArticlesMainThreadProvider)
                    mainWorkerThreadProvider;
            }
            else
            {
                interfaceProvider = new YukonPrepareMergeArticleMainThreadProvider(this,
                    this.PublisherConnection); 
            }

            // The worker count is the smaller of MaxBcpThreads and the number of articles. For
            // example, MaxBcpThreads 4 with 10 articles gives 4, and with 2 articles gives 2. Only
            // the constructor is called; the instance is not stored.
            new MainWorkerThreadWrapper
                (
                    interfaceProvider,
                    
                    m_SnapshotGenerationAgent.MaxBcpThreads >= m_ArticleList.Length ?
                        m_ArticleList.Length : m_SnapshotGenerationAgent.MaxBcpThreads
                );
        }


        /// <summary>
        /// Runs the publication access check for the dynamic filter login, or only for the
        /// publication when no login is given.
        /// </summary>
        private void DoDynamicFilterLoginPALCheck()
        {
            DynamicFilterLoginPALCheckQueryManager queryManager = 
                new DynamicFilterLoginPALCheckQueryManager(m_MergePublication.Name, 
                    m_SnapshotGenerationAgent.DynamicFilterLogin, PublisherConnection);

            ExecuteDiscardResults(queryManager.CommandSetupDelegate);
        }


        /// <summary>
        /// sp_browsemergesnapshotfolder returns up to two rows of earlier snapshot folder paths for
        /// the publication.
        /// </summary>
        private void SetupBrowseSnapshotFolderCommand(out SqlCommand command)
        {
            command = new SqlCommand("sp_browsemergesnapshotfolder", PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_MergePublication.Name;
        }


        /// <summary>
        /// The first row is the pre-DRI or pre-index folder and the second row the post folder;
        /// each must pass IsOldSnapshotFolderValid, and a failure is logged as tampering. If both
        /// pass, they become the alternate and regular folders. If only the first row exists and
        /// passes, it becomes the regular folder. If either one of a pair fails, the other valid
        /// folder is discarded too, and is deleted on regular snapshot runs only. If no row comes
        /// back, both folders stay unset.
        /// </summary>
        private void ProcessBrowseSnapshotFolderCommandForScriptReuse(SqlDataReader dataReader)
        {
            string strPreDriOrPreIndSnapshotPath = null;
            string strPostDriOrPostIndSnapshotPath = null;

            if (!dataReader.Read())
            {
                return;
            }

            if (IsOldSnapshotFolderValid(dataReader.GetString(0)))
            {
                strPreDriOrPreIndSnapshotPath = dataReader.GetString(0);
            }
            else
            {
                this.LogMessage(StringResources.SnapshotFolderTamperedWith,
                    dataReader.GetString(0));
                strPreDriOrPreIndSnapshotPath = null;
            }

            if (dataReader.Read())
            {
                if (IsOldSnapshotFolderValid(dataReader.GetString(0)))
                {
                    strPostDriOrPostIndSnapshotPath = dataReader.GetString(0);

                    // A valid post folder without a valid pre folder is not used.
                    if (strPreDriOrPreIndSnapshotPath == null)
                    {
                        if (!GeneratingDynamicSnapshot)
                        {
                            Utilities.DeleteFolderIgnoreErrors(
                                Utilities.TryMappingUNCPathToLocalPath(strPostDriOrPostIndSnapshotPath));
                        }
                        strPostDriOrPostIndSnapshotPath = null;
                    }
                }
                else
                {
                    this.LogMessage(StringResources.SnapshotFolderTamperedWith,
                        dataReader.GetString(0));

                    // An invalid post folder also invalidates a valid pre folder.
                    if (!Utilities.IsEmptyString(strPreDriOrPreIndSnapshotPath))
                    {
                        if (!GeneratingDynamicSnapshot)
                        {
                            Utilities.DeleteFolderIgnoreErrors(
                                Utilities.TryMappingUNCPathToLocalPath(strPreDriOrPreIndSnapshotPath));
                        }
                        strPreDriOrPreIndSnapshotPath = null;
                    }
                    strPostDriOrPostIndSnapshotPath = null;
                }
            }

            // For example, pre "\\h\s\a" and post "\\h\s\b" give alternate = the mapped "\\h\s\a\"
            // and regular = the mapped "\\h\s\b\", after BSlashTerminatePath and
            // TryMappingUNCPathToLocalPath.
            if (!Utilities.IsEmptyString(strPostDriOrPostIndSnapshotPath))
            {
                m_MappedPreviousAltSnapshotFolder = Utilities.TryMappingUNCPathToLocalPath(
                    Utilities.BSlashTerminatePath(strPreDriOrPreIndSnapshotPath));
                m_MappedPreviousRegularSnapshotFolder = Utilities.TryMappingUNCPathToLocalPath(
                    Utilities.BSlashTerminatePath(strPostDriOrPostIndSnapshotPath));
            }
            else if (!Utilities.IsEmptyString(strPreDriOrPreIndSnapshotPath))
            {
                m_MappedPreviousRegularSnapshotFolder = Utilities.TryMappingUNCPathToLocalPath(
                    Utilities.BSlashTerminatePath(strPreDriOrPreIndSnapshotPath));
            }
        }


        /// <summary>
        /// Runs with optional results, so a missing result set leaves both folders unset and file
        /// reuse off.
        /// </summary>
        private void FetchPreviousSnapshotFolders()
        {
            ExecuteWithOptionalResults(new CommandSetupDelegate(this.SetupBrowseSnapshotFolderCommand),
                new ProcessResultsDelegate(this.ProcessBrowseSnapshotFolderCommandForScriptReuse));
        }


        /// <summary>
        /// The login is sent as NULL when none is given. The temporary tracking table name is sent
        /// only on ShilohSP3Plus publishers, which are the ones where GenerateDynamicSnapshotViews
        /// creates it.
        /// </summary>
        private void SetupGenerateDynamicSnapshotViewsCommand(out SqlCommand command)
        {
            command = new SqlCommand("sp_MSmakedynsnapshotvws", PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_MergePublication.Name;
            parameter = command.Parameters.Add("@dynamic_filter_login", SqlDbType.NVarChar, 128);
            if (!Utilities.IsEmptyString(m_SnapshotGenerationAgent.DynamicFilterLogin))
            {
                parameter.Value = m_SnapshotGenerationAgent.DynamicFilterLogin;
            }
            else
            {
                parameter.Value = DBNull.Value;
            }

            if (PublisherVersionIsShilohSP3Plus)
            {
                parameter = command.Parameters.Add("@dynamic_snapshot_views_table_name", SqlDbType.NVarChar, 128);
                parameter.Value = MergeSnapshotProvider.cDynSnapViewsTempTable;
            }
        }


        /// <summary>
        /// Maps each article name to its wrapper. With duplicate names the later wrapper wins, and
        /// every element must be a MergeArticleWrapper for the foreach cast to succeed.
        /// </summary>
        private Hashtable BuildArticleLookupTable()
        {
            Hashtable articleLookupTable = new Hashtable(this.m_ArticleList.Length);
            foreach (MergeArticleWrapper article in this.m_ArticleList)
            {
                articleLookupTable[article.Name] = article;
            }
            return articleLookupTable;
        }


        /// <summary>
        /// Each remaining row gives an article name in column 0 and its dynamic view name in column
        /// 1. The wrapper's name and owner overrides are set to that view and the shared owner. A
        /// name that is not in the table yields a null wrapper and a NullReferenceException.
        /// </summary>
        private void ReplaceDynamicSnapshotObjects(SqlDataReader dataReader)
        {
            IDictionary articleLookupTable = BuildArticleLookupTable();

            while (dataReader.Read())
            {
                string articleName = dataReader.GetString(0);
                string dynamicSnapshotViewName = dataReader.GetString(1);

                MergeArticleWrapper article = (MergeArticleWrapper) articleLookupTable[articleName];
                article.SnapshotObjectNameOverride = dynamicSnapshotViewName;
                article.SnapshotObjectOwnerOverride = m_DynamicSnapshotViewsOwner;
            }
        }


        /// <summary>
        /// The current row's column 1 is the tracking table name. The next row, which must exist,
        /// carries the owner in column 1, and any later rows are handed to
        /// ReplaceDynamicSnapshotObjects.
        /// </summary>
        private void ProcessGenerateDynamicSnapshotViewsResult(SqlDataReader dataReader)
        {
            m_DynamicSnapshotViewsTrackingTable = dataReader.GetString(1);

            if (!dataReader.Read())
            {
                throw new ReplicationAgentException(StringResources.UnexpectedNumberOfRowsReturned);
            }

            m_DynamicSnapshotViewsOwner = Utilities.OnNullSqlStringMapToNull(dataReader.GetSqlString(1));

            if (m_DynamicSnapshotViewsOwner == null)
            {
                //view owner defaults to dbo when the owner name is not
                //returned by the sproc (sp_MSmakedynsnapshotvws).
                m_DynamicSnapshotViewsOwner = "dbo";
            }

            ReplaceDynamicSnapshotObjects(dataReader);
        }


        /// <summary>
        /// On ShilohSP3Plus publishers the temporary table is created first, on the same
        /// PublisherConnection that runs the procedure, because a "#" table is visible only to its
        /// own session. Each row holds a unique artid and a unique, non-null view name. The table
        /// is not dropped here.
        /// </summary>
        private void GenerateDynamicSnapshotViews()
        {
            if (PublisherVersionIsShilohSP3Plus) 
            {
                ExecuteAdHocQueryDiscardResults
                (
                    String.Format
                    (
                        CultureInfo.InvariantCulture,

                        "create table {0} " +
                            "(artid uniqueidentifier primary key, dynamic_snapshot_view_name sysname not null unique)",

                        cDynSnapViewsTempTable
                    ),

                    PublisherConnection
                );
            }

            ExecuteWithResults(new CommandSetupDelegate(this.SetupGenerateDynamicSnapshotViewsCommand),
                new ProcessResultsDelegate(this.ProcessGenerateDynamicSnapshotViewsResult));
        }


        /// <summary>
        /// Calls sp_MSgetdynsnapvalidationtoken when master.dbo holds that procedure. Otherwise it
        /// selects a placeholder string containing a new GUID. The publication and login are
        /// embedded as N-literals.
        /// </summary>
        private void SetupDynamicSnapshotTokenGenerationCommand(out SqlCommand command)
        {
            string commandText= String.Format(CultureInfo.InvariantCulture,
                    "if object_id('master.dbo.sp_MSgetdynsnapvalidationtoken') is not null exec sp_MSgetdynsnapvalidationtoken " +
                        "@publication = {0}, @dynamic_filter_login = {1} else " +
                        "select N'<<Undefined timestamp folder>>,' + convert(nvarchar(36), newid()) + N',<<Undefined dynamic snapshot validation token>>'",
                    Utilities.MakeSqlNStringLiteral(m_MergePublication.Name), 
                    Utilities.MakeSqlNStringLiteral(m_SnapshotGenerationAgent.DynamicFilterLogin));

            command = new SqlCommand(commandText, PublisherConnection);
            command.CommandType = CommandType.Text;
        }


        /// <summary>
        /// Writes the first column of the current row to dynsnapvalidation.tok in the generation
        /// folder, replacing any existing file. Encoding.Unicode writes UTF-16 with a byte order
        /// mark. The writer is closed in the finally block before the file is passed on to
        /// ProcessGeneratedFile.
        /// </summary>
        private void WriteDynamicSnapshotTokenToFile(SqlDataReader dataReader)
        {
            StreamWriter tokenFileStream = null;
            string dynamicSnapshotValidationToken = dataReader.GetString(0);

            string dynamicSnapshotValidationTokenFile = MappedFileGenerationFolder + "dynsnapvalidation.tok";
            try
            {
                tokenFileStream = new StreamWriter(dynamicSnapshotValidationTokenFile, false, Encoding.Unicode);
                tokenFileStream.Write(dynamicSnapshotValidationToken);
            }
            finally
            {
                if (tokenFileStream != null)
                {
                    tokenFileStream.Close();
                    tokenFileStream = null;
                }
            }

            ProcessGeneratedFile(new SnapshotFileProcessor.WorkItem(dynamicSnapshotValidationTokenFile));
        }


        private void GenerateDynamicSnapshotValidationToken()
        {
            ExecuteWithResults(new CommandSetupDelegate(this.SetupDynamicSnapshotTokenGenerationCommand),
                new ProcessResultsDelegate(this.WriteDynamicSnapshotTokenToFile));
        }


        private void SetupGetSubscriberPartitionIdCommand(out SqlCommand command)
        {
            m_PartitionId = -1;

            command = new SqlCommand("sp_MSget_subscriber_partition_id", PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_MergePublication.Name;
            parameter = command.Parameters.Add("@partition_id", SqlDbType.Int);
            parameter.Value = m_PartitionId;
            parameter.Direction = ParameterDirection.Output;
            parameter = command.Parameters.Add("@maxgen_whenadded", SqlDbType.Int);
            parameter.Value = DBNull.Value;
            if (!Utilities.IsEmptyString(m_SnapshotGenerationAgent.DynamicFilterHostName))
            {
                parameter = command.Parameters.Add("@host_name_override", SqlDbType.NVarChar, 128);
                parameter.Value = m_SnapshotGenerationAgent.DynamicFilterHostName;
            }
            if (!Utilities.IsEmptyString(m_SnapshotGenerationAgent.DynamicFilterLogin))
            {
                parameter = command.Parameters.Add("@suser_sname_override", SqlDbType.NVarChar, 128);
                parameter.Value = m_SnapshotGenerationAgent.DynamicFilterLogin;
            }
        }


        /// <summary>
        /// A negative partition id, including the -1 seed if the output was never changed, aborts
        /// with INITSYNC_GETSUBSCRIBERPARTID.
        /// </summary>
        private void ProcessGetSubscriberPartitionIdOutput(SqlCommand command)
        {
            m_PartitionId = (int) command.Parameters["@partition_id"].Value;

            if (m_PartitionId < 0)
            {
                throw new ReplicationAgentException(StringResources.INITSYNC_GETSUBSCRIBERPARTID);
            }
        }


        private void GetSubscriberParitionId()
        {
            LogMessage(StringResources.INITSYNC_GETSUBSCRIBERPARTID);

            ExecuteWithOutputParamsNoResults(new CommandSetupDelegate(this.SetupGetSubscriberPartitionIdCommand),
                new ProcessOutputDelegate(this.ProcessGetSubscriberPartitionIdOutput));

            if (m_PartitionId < 0)
            {
                throw new ReplicationAgentException(StringResources.INITSYNC_GETSUBSCRIBERPARTID);
            }
        }


        private void SetupAcquireDynamicSnapshotApplockCommand(out SqlCommand command)
        {
            m_DynamicSnapshotApplockAcquired = -1;

            command = new SqlCommand("sp_MSgetdynamicsnapshotapplock", PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_MergePublication.Name;
            parameter = command.Parameters.Add("@partition_id", SqlDbType.Int);
            parameter.Value = m_PartitionId;
            parameter = command.Parameters.Add("@lock_acquired", SqlDbType.Int);
            parameter.Value = m_DynamicSnapshotApplockAcquired;
            parameter.Direction = ParameterDirection.Output;
        }


        /// <summary>
        /// A negative result aborts. After success the value is 0 or more, which is what
        /// ReleaseDynamicSnapshotApplock checks.
        /// </summary>
        private void ProcessAcquireDynamicSnapshotApplockOutput(SqlCommand command)
        {
            m_DynamicSnapshotApplockAcquired = (int) command.Parameters["@lock_acquired"].Value;

            if (m_DynamicSnapshotApplockAcquired < 0)
            {
                throw new ReplicationAgentException(StringResources.INITSYNC_GETDYNSNAPAPPLOCKFAILED);
            }
        }


        private void AcquireDynamicSnapshotApplock()
        {
            ExecuteWithOutputParamsNoResults(new CommandSetupDelegate(this.SetupAcquireDynamicSnapshotApplockCommand),
                new ProcessOutputDelegate(this.ProcessAcquireDynamicSnapshotApplockOutput));

            if (m_DynamicSnapshotApplockAcquired < 0)
            {
                throw new ReplicationAgentException(StringResources.INITSYNC_GETDYNSNAPAPPLOCKFAILED);
            }
        }


        /// <summary>
        /// Releases the lock for the same publication and m_PartitionId that were used to acquire
        /// it.
        /// </summary>
        private void SetupReleaseDynamicSnapshotApplockCommand(out SqlCommand command)
        {
            command = new SqlCommand("sp_MSreleasedynamicsnapshotapplock", PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_MergePublication.Name;
            parameter = command.Parameters.Add("@partition_id", SqlDbType.Int);
            parameter.Value = m_PartitionId;
        }


        /// <summary>
        /// Skipped when the acquire result was negative.
        /// </summary>
        private void ReleaseDynamicSnapshotApplock()
        {
            if (m_DynamicSnapshotApplockAcquired >=0)
            {
                ExecuteDiscardResults(new CommandSetupDelegate(this.SetupReleaseDynamicSnapshotApplockCommand));
            }
        }


        /// <summary>
        /// sp_MSvalidate_wellpartitioned_articles is run for YukonPlus publishers, and its results
        /// are discarded.
        /// </summary>
        private void SetupValidatePublicationForWellPartitionedArticlesCommand(out SqlCommand command)
        {
            command = new SqlCommand("sp_MSvalidate_wellpartitioned_articles", PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_MergePublication.Name;
        }


        private void ValidatePublicationForWellPartitionedArticles()
        {
            ExecuteDiscardResults(new CommandSetupDelegate(this.SetupValidatePublicationForWellPartitionedArticlesCommand));
        }


        /// <summary>
        /// Logs the target location, then the login and host name overrides when they are set.
        /// </summary>
        private void LogDynamicSnapshotInfo()
        {
            LogMessage(StringResources.INITSYNC_GENERATEDYNSNAP, m_SnapshotGenerationAgent.DynamicSnapshotLocation);

            if (!Utilities.IsEmptyString(m_SnapshotGenerationAgent.DynamicFilterLogin))
            {
                LogMessage(StringResources.INITSYNC_DYNFILTERLOGIN, m_SnapshotGenerationAgent.DynamicFilterLogin);
            }

            if (!Utilities.IsEmptyString(m_SnapshotGenerationAgent.DynamicFilterHostName))
            {
                LogMessage(StringResources.INITSYNC_DYNFILTERHOSTNAME, m_SnapshotGenerationAgent.DynamicFilterHostName);
            }
        }


        /// <summary>
        /// True for YukonPlus dynamic snapshots that have no dynamic filter login. Such runs reuse
        /// the existing system views instead of building per-partition views.
        /// </summary>
        private bool GeneratingClientRequestedSnapshot
        {
            get
            {
                return PublisherVersionIsYukonPlus &&
                    GeneratingDynamicSnapshot &&
                    Utilities.IsEmptyString(m_SnapshotGenerationAgent.DynamicFilterLogin);
            }
        }


        /// <summary>
        /// The steps run in this order. First, the checks that need no locks: the version, the
        /// dynamic filter flag, publication access and the regular snapshot. Then the DDL check
        /// that controls file reuse, and the shared publication lock, which stops a regular
        /// snapshot from running at the same time. Then the governor slot. On YukonPlus publishers
        /// the partition id is fetched next, because the partition applock and the clearing of the
        /// old location both need it. Last come the views and the validation token file.
        /// </summary>
        private void DoDynamicSnapshotPreparations()
        {
            if (!PublisherVersionIsShilohPlus)
            {
                throw new ReplicationAgentException(StringResources.INITSYNC_E_DYNAMICSNAPSHOTSHILOHPUBONLY);
            }

            if (!m_DynamicFilterEnabled)
            {
                throw new ReplicationAgentException(StringResources.INITSYNC_E_DYNPUBONLY);
            }

            DoDynamicFilterLoginPALCheck();
            LogDynamicSnapshotInfo();
            ThrowIfRegularSnapshotUnavailable();
            this.CheckIfDDLAfterRegularSnapshot();
            if (m_DynamicFilterEnabled && PublisherVersionIsShilohPlus)
            {
                AcquireDynamicPublicationApplicationLock();
            }
            AcquireServerResourceForDynamicSnapshot();
            if (PublisherVersionIsYukonPlus)
            {
                GetSubscriberParitionId();
            }
            if (PublisherVersionIsYukonPlus)
            {
                AcquireDynamicSnapshotApplock();
                ClearDynamicSnapshotLocation();
            }
            // Client-requested snapshots skip view creation. The system view queries then ask for
            // the existing views to be reused.
            if (!GeneratingClientRequestedSnapshot)
            {
                GenerateDynamicSnapshotViews();
            }
            GenerateDynamicSnapshotValidationToken();
        }


        /// <summary>
        /// Picks the view builder with or without max network optimization, as explained at
        /// MakePublicationViewWithMaxNetworkOptimizationQueryManager.
        /// </summary>
        private void MakePublicationViews()
        {
            SqlDirectQueryManager queryManager;
            if (m_SnapshotGenerationAgent.MaxNetworkOptimization &&
                PublisherVersionIsShilohSP2Plus)
            {
                queryManager = new MakePublicationViewWithMaxNetworkOptimizationQueryManager(
                    m_MergePublication.Name, PublisherConnection);
            }
            else
            {
                queryManager = new MakePublicationViewQueryManager(m_MergePublication.Name, 
                    PublisherConnection);
            }

            ExecuteDiscardResults(queryManager.CommandSetupDelegate);
        }


        /// <summary>
        /// Runs sp_MSmakegeneration as an ad hoc batch on the publisher connection.
        /// </summary>
        private void MakeGeneration()
        {
            ExecuteAdHocQueryDiscardResults("exec sp_MSmakegeneration", this.PublisherConnection);
        }


        /// <summary>
        /// Builds the merge procedures for one article and reports the ARTPROC task for it.
        /// </summary>
        private void MakeArticleProcedures(MergeArticle article)
        {
            SetArticleProceduresQueryManager queryManager = new SetArticleProceduresQueryManager(
                m_MergePublication.Name, article.Name, PublisherConnection);

            ExecuteDiscardResults(queryManager.CommandSetupDelegate);

            ProgressTracker.ReportTaskCompletion(article.Name,
                TaskID.INITSYNC_TASK_ARTPROC);
        }


        /// <summary>
        /// Only the in-memory Status changes: Unsynchronized becomes Active and NewInactive becomes
        /// NewActive. Other states stay as they are.
        /// </summary>
        private void ActivateInactiveArticle(MergeArticle article)
        {
            if (article.Status == MergeArticleState.Unsynchronized)
            {
                article.Status = MergeArticleState.Active;
            }
            else if (article.Status == MergeArticleState.NewInactive)
            {
                article.Status = MergeArticleState.NewActive;
            }
        }


        /// <summary>
        /// Passes the square-bracket-quoted owner-qualified source table name to
        /// sp_MSfillupmissingcols.
        /// </summary>
        private void SetMissingColumns(MergeArticle article)
        {
            SetMissingColumnsQueryManager queryManager = new SetMissingColumnsQueryManager(
                m_MergePublication.Name, 
                Utilities.GetSquareBracketQuotedQualifiedName(article.SourceObjectName, article.SourceObjectOwner),
                PublisherConnection);
            
            ExecuteDiscardResults(queryManager.CommandSetupDelegate);
        }


        private void AddArticleBaseTableToContents(MergeArticle article)
        {
            AddTableToContentsQueryManager queryManager = new AddTableToContentsQueryManager(
                article.SourceObjectName, article.SourceObjectOwner, PublisherConnection);
            
            ExecuteDiscardResults(queryManager.CommandSetupDelegate);
        }


        /// <summary>
        /// For each published article, the wrapper list is searched circularly, starting at an
        /// offset equal to the number of matches found so far. When the enumeration order matches
        /// the list order, each search hits on the first try. For example, with [A,B,C] and
        /// enumeration A, B, C, the offsets are 0, 1 and 2 and each match is immediate. Articles
        /// with no wrapper are ignored.
        /// </summary>
        private void RefreshArticles()
        {
            int displacement = 0;

            foreach (MergeArticle article in m_MergePublication.EnumArticles())
            {
                ShiftedCircularArrayEnumFactory enumFactory = new 
                    ShiftedCircularArrayEnumFactory(m_ArticleList, displacement);

                foreach (MergeArticleWrapper articleWrapper in enumFactory)
                {
                    if (articleWrapper.Name == article.Name)
                    {
                        //effectively when the published article is found, it gets non-sequentially replaced
                        articleWrapper.ReplaceArticleObject(article);
                        ++displacement;
                        break;
                    }
                }
            }
            // Forces a full garbage collection once every wrapper points at its fresh article
            // object.
            System.GC.Collect();
        }


        /// <summary>
        /// sp_MSenumpubreferences is run for the publication, and its results are discarded.
        /// </summary>
        private void SetupEnumPubReferencesCommand(out SqlCommand command)
        {
            command = new SqlCommand("sp_MSenumpubreferences", PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_SnapshotGenerationAgent.Publication;
        }


        private void EnumPubReferences()
        {
            ExecuteDiscardResults(new CommandSetupDelegate(this.SetupEnumPubReferencesCommand));
        }


        /// <summary>
        /// Uses the YukonPlus or the older batch depending on the publisher. Dynamic snapshots take
        /// the lock Shared and regular snapshots Exclusive, so several dynamic snapshots can hold
        /// it together but none can overlap a regular one.
        /// </summary>
        private void SetupAcquireDynamicPublicationApplicationLockCommand(out SqlCommand command)
        {
            string commandText = String.Format(CultureInfo.InvariantCulture,
                ((this.PublisherVersionIsYukonPlus) ?
                    cYukonPlusAcquireDynamicPublicationApplicationLockCommand :
                    cShilohAcquireDynamicPublicationApplicationLockCommand),
                Utilities.MakeSqlNStringLiteral(m_Publication.Name),
                ((this.GeneratingDynamicSnapshot) ? "Shared" : "Exclusive"));

            command = new SqlCommand(commandText, PublisherConnection);
            command.CommandType = CommandType.Text;
        }


        /// <summary>
        /// A negative sp_getapplock outcome means the lock was not granted at once. The message
        /// names the conflicting kind of snapshot. Otherwise the resource name and principal are
        /// kept for the release.
        /// </summary>
        private void ProcessAcquireDynamicPublicationApplicationLockResult(SqlDataReader dataReader)
        {
            if (dataReader.GetInt32(0) < 0)
            {
                if (this.GeneratingDynamicSnapshot)
                {
                    throw new ReplicationAgentException(StringResources.NoDynamicSnapshotDuringRegularSnapshot);
                }
                else
                {
                    throw new ReplicationAgentException(StringResources.NoRegularSnapshotDuringDynamicSnapshots);
                }
            }
            m_DynamicPublicationApplicationLock = dataReader.GetString(1);
            m_DynamicPublicationApplicationLockPrincipal = dataReader.GetString(2);
        }


        private void SetupReleaseDynamicPublicationApplicationLockCommand(out SqlCommand command)
        {
            command = new SqlCommand(((this.PublisherVersionIsYukonPlus) ?
                        "sys.sp_releaseapplock" : "sp_releaseapplock"), this.PublisherConnection);

            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@Resource", SqlDbType.NVarChar, 128);
            parameter.Value = this.m_DynamicPublicationApplicationLock;
            parameter = command.Parameters.Add("@LockOwner", SqlDbType.NVarChar, 128);
            parameter.Value = "Session";
            if (!Utilities.IsEmptyString(this.m_DynamicPublicationApplicationLockPrincipal))
            {
                parameter = command.Parameters.Add("@DbPrincipal", SqlDbType.NVarChar, 128);
                parameter.Value = this.m_DynamicPublicationApplicationLockPrincipal;
            }
        }


        private void AcquireDynamicPublicationApplicationLock()
        {
            ExecuteWithResults(new CommandSetupDelegate(
                this.SetupAcquireDynamicPublicationApplicationLockCommand),
                new ProcessResultsDelegate(this.ProcessAcquireDynamicPublicationApplicationLockResult));
        }


        /// <summary>
        /// Runs only when a lock name was recorded, so it is harmless on paths that never took the
        /// lock.
        /// </summary>
        private void ReleaseDynamicPublicationApplicationLock()
        {
            if (!Utilities.IsEmptyString(this.m_DynamicPublicationApplicationLock))
            {
                ExecuteDiscardResults(new CommandSetupDelegate(
                    this.SetupReleaseDynamicPublicationApplicationLockCommand));
            }
        }


        /// <summary>
        /// Regular snapshot preparation. Publication references are enumerated, the exclusive
        /// publication lock is taken for dynamically filtered publications, and the publication
        /// views are built. The article preparation then runs on worker threads. If articles were
        /// not all Active beforehand, the views are rebuilt and each table article gets procedures
        /// and a status change. Every table article then has its missing columns set (ShilohPlus)
        /// and may be added to contents. Last, the article objects are reloaded.
        /// </summary>
        private void DoRegularMergeSnapshotPreparations()
        {
            bool uninitializedArticlesPresent = false;

            EnumPubReferences();

            if (m_DynamicFilterEnabled && PublisherVersionIsShilohPlus)
            {
                AcquireDynamicPublicationApplicationLock();
            }
            MakePublicationViews();
            // The article status is read before PrepareMergeArticles runs, and this one value
            // decides both the second view build and the per-article procedure work.
            uninitializedArticlesPresent = CheckIfUninitializedArticlesPresent();
            PrepareMergeArticles();
            if (uninitializedArticlesPresent)
            {
                MakePublicationViews();
            }

            ProgressTracker.ReportTaskCompletion(TaskID.INITSYNC_TASK_PUBVW);
            MakeGeneration();
            ProgressTracker.ReportTaskCompletion(TaskID.INITSYNC_TASK_PUBGEN);

            MergeTableArticlesCollection tableArticlesCollection =
                new MergeTableArticlesCollection(m_ArticleList);

            foreach (MergeArticle article in tableArticlesCollection)
            {
                if (uninitializedArticlesPresent)
                {
                    MakeArticleProcedures(article);
                    ActivateInactiveArticle(article);
                }
                if (this.PublisherVersionIsShilohPlus)
                {
                    SetMissingColumns(article);
                }
                // Base tables are added to contents only for dynamically filtered publications
                // when the agent supports 70 subscribers.
                if (PublicationIsDynamicFilterEnabled && 
                    m_SnapshotGenerationAgent.Supports70Subscribers)
                {
                    AddArticleBaseTableToContents(article);
                }
            }

            RefreshArticles();
        }
        #endregion
        #region system table schema scripts/bcp files



        /// <summary>
        /// Fixed CREATE TABLE scripts, each ending with a GO batch separator, that
        /// GenerateSystemTableSchemaScripts writes for publishers that are not YukonPlus.
        /// </summary>
        private const string cMSmerge_contentsSchema =
            "\r\n" +
            "CREATE TABLE [MSmerge_contents] (\r\n" +
            "    [tablenick] [int] NOT NULL ,\r\n" +
            "    [rowguid]  uniqueidentifier ROWGUIDCOL  NOT NULL ,\r\n" +
            "    [generation] [int] NOT NULL ,\r\n" +
            "    [partchangegen] [int] NULL ,\r\n" +
            "    [joinchangegen] [int] NULL ,\r\n" +
            "    [lineage] [varbinary] (249) NOT NULL ,\r\n" +
            "    [colv1] [varbinary] (2048) NULL \r\n" +
            ")\r\n" +
            "GO\r\n";

        private const string cMSmerge_genhistorySchema =
            "\r\n" +
            "CREATE TABLE [MSmerge_genhistory] (\r\n" +
            "    [guidsrc] [uniqueidentifier] NOT NULL ,\r\n" +
            "    [guidlocal] [uniqueidentifier] NOT NULL ,\r\n" +
            "    [pubid] [uniqueidentifier] NULL ,\r\n" +
            "    [generation] [int] NOT NULL ,\r\n" +
            "    [art_nick] [int] NULL ,\r\n" +
            "    [nicknames] [varbinary] (1000) NOT NULL ,\r\n" +
            "    [coldate] [datetime] NOT NULL \r\n" +
            ")\r\n" +
            "GO\r\n";

        private const string cMSmerge_tombstoneSchema =
            "\r\n" +
            "CREATE TABLE [MSmerge_tombstone] (\r\n" +
            "    [rowguid]  uniqueidentifier ROWGUIDCOL  NOT NULL ,\r\n" +
            "    [tablenick] [int] NOT NULL ,\r\n" +
            "    [type] [tinyint] NOT NULL ,\r\n" +
            "    [lineage] [varbinary] (249) NOT NULL ,\r\n" +
            "    [generation] [int] NOT NULL ,\r\n" +
            "    [reason] [nvarchar] (255) NOT NULL \r\n" +
            ")\r\n" +
            "GO\r\n";


        private const string csysmergesubsetfiltersSchema =
            "\r\n" +
            "CREATE TABLE [sysmergesubsetfilters] (\r\n" +
            "    [filtername] [sysname] NOT NULL ,\r\n" +
            "    [join_filterid] [int] IDENTITY (1, 1) NOT NULL ,\r\n" +
            "    [pubid] [uniqueidentifier] NOT NULL ,\r\n" +
            "    [artid] [uniqueidentifier] NOT NULL ,\r\n" +
            "    [art_nickname] [int] NOT NULL ,\r\n" +
            "    [join_articlename] [sysname] NOT NULL ,\r\n" +
            "    [join_nickname] [int] NOT NULL ,\r\n" +
            "    [join_unique_key] [int] NOT NULL ,\r\n" +
            "    [expand_proc] [sysname] NULL ,\r\n" +
            "    [join_filterclause] [nvarchar] (1000) NULL \r\n" +
            ")\r\n" +
            "GO\r\n";


        /// <summary>
        /// Writes one schema script into the generation folder, unless the file can be copied from
        /// the previous regular snapshot. Either way the file is then passed to
        /// ProcessGeneratedFile.
        /// </summary>
        private void GenerateSystemTableSchemaScript(string strScript, string strScriptFileName)
        {
            string strScriptFile = MappedFileGenerationFolder + strScriptFileName;

            if (!TryReusingGeneratedFile(strScriptFile))
            {
                CreateEmptyUniCodeFileWithHeader(strScriptFile);
                PutCommandIntoScriptFile(strScript, strScriptFile);
            }

            ProcessGeneratedFile(new SnapshotFileProcessor.WorkItem(strScriptFile));
        }


        private void GenerateSystemTableSchemaScripts()
        {
            GenerateSystemTableSchemaScript(cMSmerge_contentsSchema, "MSmerge_contents.sch");
            GenerateSystemTableSchemaScript(cMSmerge_genhistorySchema, "MSmerge_genhistory.sch");
            GenerateSystemTableSchemaScript(cMSmerge_tombstoneSchema, "MSmerge_tombstone.sch");
            GenerateSystemTableSchemaScript(csysmergesubsetfiltersSchema, "sysmergesubsetfilters.sch");
            ProgressTracker.ReportTaskCompletion(TaskID.INITSYNC_TASK_SYSSCR);
        }


        /// <summary>
        /// For each table article, runs a SELECT with TABLOCK HOLDLOCK and WHERE 1 = 2. It returns
        /// no rows but takes a shared table lock that is held until the transaction commits, so the
        /// source tables stay stable while the system tables are copied out.
        /// </summary>
        private void LockBaseTablesTransaction(SqlConnection connection)
        {
			foreach (BaseArticleWrapper articleWrapper in new SqlServer.TableArticlesEnumeratorFactory(m_ArticleList))
            {
                Article article = (Article) articleWrapper;

				ExecuteAdHocQueryDiscardResults(
					String.Format
					(
						CultureInfo.InvariantCulture,
						
                        "SELECT * FROM {0} WITH (TABLOCK HOLDLOCK) WHERE 1 = 2",
						
                        Utilities.GetSquareBracketQuotedQualifiedName(article.SourceObjectName, article.SourceObjectOwner)),
						
                        connection
					);
            }
        }


        /// <summary>
        /// True on YukonPlus publishers, which then also get the 90 system table files.
        /// </summary>
        public bool NeedYukonSystemViews
        {
            get
            {
                return PublisherVersionIsYukonPlus;
            }
        }


        /// <summary>
        /// False only when the publisher is YukonPlus and the compatibility level is above Shiloh.
        /// A YukonPlus publisher at Shiloh level or below therefore gets both sets of files.
        /// </summary>
        public bool NeedPreYukonSystemviews
        {
            get
            {
                return !((PublisherVersionIsYukonPlus) &&
                    (m_MergePublication.CompatibilityLevel > PublicationCompatibilityLevel.Shiloh));
            }
        }


        /// <summary>
        /// Writes the 90 system table files. When bcp is required, it writes the for-all contents,
        /// the optional for-global contents, the genhistory and the optional rowtrack files. The
        /// sysmergesubsetfilters file and the per-article incremental filter files are written in
        /// every case. Each contents file comes from a MergeContentsBcpOutManager given the
        /// per-article work list and the incremental work list, and it returns the row count for
        /// the timer.
        /// </summary>
        private void GenerateYukonSystemTableBcpFiles(MakeSysTableViewsQueryManager sysTableViewsQueryManager,
            MakePerArticleContentsViewsQueryManager perArticleContentsViewsQueryManager,
            IBcpOutProvider bcpOutProvider, IBcpOutProvider bcpOutProviderWithDelimitersForNativeMode)
        {
            long cRows = 0;
            PerformanceTimer bcpTimer = null;
            string version = String.Format(CultureInfo.InvariantCulture, "SystemTableVersion:{0}", "90");
            ArrayList bcpOutFileWorkList = null;

            if (this.RequiresBcp)
            {
                string artifactName = String.Format(CultureInfo.InvariantCulture,
                    "SystemTable:{0}", "MSmerge_contents");
                bcpTimer = PerformanceTimerRepository.CreatePerformanceTimer(new
                    string[] { artifactName, version, "For All Contents Bcp", "Bcp File Generation" },
                    "rows");
                string bcpFilePath = MappedFileGenerationFolder + "MSmerge_contents90_forall.bcp";
                // When the per-article view names had nulls or duplicates, one work item over the
                // publication-wide view, with sequence number 1 and an empty owner, replaces the
                // per-article list. The same fallback applies to the for-global and rowtrack files
                // below.
                if (perArticleContentsViewsQueryManager.ViewListHasDuplicates)
                {
                    bcpOutFileWorkList = new ArrayList(1);
                    bcpOutFileWorkList.Add(new YukonForAllMergeContentsBcpWorkItem(
                        sysTableViewsQueryManager.ForAllContentsView90, "", bcpFilePath, 1));
                }
                else
                {
                    bcpOutFileWorkList = perArticleContentsViewsQueryManager.YukonForAllContentsBcpWorkItemList;
                }
                MergeContentsBcpOutManager contentsManager = new MergeContentsBcpOutManager(this,
                    bcpOutProvider, bcpFilePath, bcpOutFileWorkList,
                    sysTableViewsQueryManager.YukonForAllIncrementalContentsBcpWorkItemList);
                cRows = contentsManager.DoContentsBcpOut();
                bcpTimer.Stop(cRows);
                this.ProcessGeneratedFile(new string [] { artifactName, version, "For All Contents Bcp", "Bcp File Generation",
                    "Post File Generation Processing" }, bcpFilePath);

                if (m_MergePublication.HasDownloadonlyArticles)
                {
                    bcpFilePath = MappedFileGenerationFolder + "MSmerge_contents90_forglobal.bcp";
                    bcpTimer = PerformanceTimerRepository.CreatePerformanceTimer(new
                        string[] { artifactName, version, "For Global Contents Bcp", "Bcp File Generation" },
                        "rows");
                    if (perArticleContentsViewsQueryManager.ViewListHasDuplicates)
                    {
                        bcpOutFileWorkList = new ArrayList(1);
                        bcpOutFileWorkList.Add(new YukonForGlobalMergeContentsBcpWorkItem(
                            sysTableViewsQueryManager.ForGlobalContentsView90, "", bcpFilePath, 1));
                    }
                    else
                    {
                        bcpOutFileWorkList = perArticleContentsViewsQueryManager.YukonForGlobalContentsBcpWorkItemList;
                    }
                    contentsManager = new MergeContentsBcpOutManager(this,
                        bcpOutProvider, bcpFilePath, bcpOutFileWorkList,
                        sysTableViewsQueryManager.YukonForGlobalIncrementalContentsBcpWorkItemList);
                    cRows = contentsManager.DoContentsBcpOut();
                    bcpTimer.Stop(cRows);
                    this.ProcessGeneratedFile(new string [] { artifactName, version, "For Global Contents Bcp", "Bcp File Generation",
                        "Post File Generation Processing" }, bcpFilePath);
                }

                LogMessage(StringResources.BulkCopyingOutMergeSystemTableYukonForAll, "MSmerge_genhistory");
                string bcpFile = MappedFileGenerationFolder + "MSmerge_genhistory90.bcp";
                artifactName = String.Format(CultureInfo.InvariantCulture,
                    "SystemTable:{0}", "MSmerge_genhistory");
                bcpTimer = PerformanceTimerRepository.CreatePerformanceTimer(new
                    string[] { artifactName, version, "Bcp File Generation" }, "rows");
                cRows = bcpOutProvider.BcpOut(sysTableViewsQueryManager.GenHistoryView90, "", bcpFile);
                bcpTimer.Stop(cRows);
                LogMessage(StringResources.BulkCopiedOutMergeSystemTableYukonForAll, new object[] { "MSmerge_genhistory" });
                this.ProcessGeneratedFile(new string [] { artifactName, "Bcp File Generation", "Post File Generation Processing" }, bcpFile);

                if (m_MergePublication.MightNeedRowtrackBcp)
                {
                    artifactName = String.Format(CultureInfo.InvariantCulture,
                        "SystemTable:{0}", "MSmerge_rowtrack");
                    bcpTimer = PerformanceTimerRepository.CreatePerformanceTimer(new string[] { artifactName, version, "Bcp File Generation" }, "rows");
                    string rowtrackBcpFile = MappedFileGenerationFolder + "MSmerge_rowtrack90.bcp";
                    if (perArticleContentsViewsQueryManager.ViewListHasDuplicates)
                    {
                        bcpOutFileWorkList = new ArrayList(1);
                        bcpOutFileWorkList.Add(new YukonForLightweightMergeContentsBcpWorkItem(sysTableViewsQueryManager.RowTrackView,
                            "", rowtrackBcpFile, 1));
                    }
                    else
                    {
                        bcpOutFileWorkList = perArticleContentsViewsQueryManager.YukonForLightweightContentsBcpWorkItemList;
                    }
                    // The rowtrack file uses the provider built with the override delimiters for
                    // native mode. The contents and genhistory files use the default provider.
                    MergeContentsBcpOutManager rowtrackManager = new MergeContentsBcpOutManager(this,
                        bcpOutProviderWithDelimitersForNativeMode, rowtrackBcpFile, bcpOutFileWorkList,
                        sysTableViewsQueryManager.YukonForLightweightIncrementalRowTrackBcpWorkItemList);
                    cRows = rowtrackManager.DoContentsBcpOut();
                    bcpTimer.Stop(cRows);
                    this.ProcessGeneratedFile(new string [] { artifactName, "Bcp File Generation",
                        "Post File Generation Processing" }, rowtrackBcpFile);
                }
            }
            
            LogMessage(StringResources.BulkCopyingOutMergeSystemTableYukonForAll, "sysmergesubsetfilters");
            string name = String.Format(CultureInfo.InvariantCulture, "SystemTable:{0}", "sysmergesubsetfilters");
            bcpTimer = PerformanceTimerRepository.CreatePerformanceTimer(new string[] { name, version, "Bcp File Generation" }, "rows");
            string filterBcpFile = MappedFileGenerationFolder + "sysmergesubsetfilters90.bcp";
            cRows = bcpOutProvider.BcpOut(sysTableViewsQueryManager.FiltersView90, "", filterBcpFile);
            bcpTimer.Stop(cRows);
            LogMessage(StringResources.BulkCopiedOutMergeSystemTableYukonForAll, new object[] { "sysmergesubsetfilters" });
            this.ProcessGeneratedFile(new string [] { name, version, "Bcp File Generation", "Post File Generation Processing" }, filterBcpFile);


            // Each per-article incremental filters item writes its own file through the default
            // provider.
            foreach (YukonIncrementalFiltersBcpOutWorkItem bcpWorkItem in
                sysTableViewsQueryManager.YukonIncrementalFiltersBcpWorkItemList)
            {
                bcpWorkItem.DoWork(this, bcpOutProvider);
            }
        }


        /// <summary>
        /// False only for a regular snapshot of a dynamically filtered publication; those runs skip
        /// the contents, genhistory and tombstone files but still write the filters files. For
        /// example, dynamic filters with a dynamic snapshot gives true, and no dynamic filters
        /// gives true.
        /// </summary>
        protected override bool RequiresBcp
        {
            get
            {
                return (!m_DynamicFilterEnabled || GeneratingDynamicSnapshot);
            }
        }


		/// <summary>
		/// Writes the older-format contents and genhistory files when bcp is required, and the
		/// sysmergesubsetfilters file and per-article incremental filter files in every case.
		/// </summary>
		private void GeneratePreYukonSystemTableBcpFiles(MakeSysTableViewsQueryManager sysTableViewsQueryManager,
			MakePerArticleContentsViewsQueryManager perArticleContentsViewsQueryManager, IBcpOutProvider bcpOutProvider)
		{
			long cRows = 0;
			PerformanceTimer bcpTimer = null;
			string version = String.Format(CultureInfo.InvariantCulture, "SystemTableVersion:{0}", "90");

			if (this.RequiresBcp)
			{
				string artifactName = String.Format(CultureInfo.InvariantCulture, "SystemTable:{0}", "MSmerge_contents");
				bcpTimer = PerformanceTimerRepository.CreatePerformanceTimer(new string[] { artifactName, version, "Bcp File Generation" }, "rows");
				string bcpFilePath = MappedFileGenerationFolder + "MSmerge_contents.bcp";
				ArrayList bcpOutFileWorkList = null;
                // The per-article list is used only on SphinxSP2Plus publishers and only without
                // duplicates. Otherwise the work list is a single item over the publication-wide
                // contents view.
                if (PublisherVersionIsSphinxSP2Plus &&
                    !perArticleContentsViewsQueryManager.ViewListHasDuplicates)
                {
                    bcpOutFileWorkList = perArticleContentsViewsQueryManager.PreYukonContentsBcpWorkItemList;
                }
                else
                {
                    bcpOutFileWorkList = new ArrayList(1);
                    bcpOutFileWorkList.Add(new PreYukonMergeContentsBcpWorkItem(
                        sysTableViewsQueryManager.ContentsView80, "", bcpFilePath, 1));
                }
                MergeContentsBcpOutManager contentsManager = new MergeContentsBcpOutManager(this,
                    bcpOutProvider, bcpFilePath, bcpOutFileWorkList,
                    sysTableViewsQueryManager.PreYukonIncrementalContentsBcpWorkItemList);
                cRows = contentsManager.DoContentsBcpOut();
				bcpTimer.Stop(cRows);
				this.ProcessGeneratedFile(new string [] { artifactName, version, "Bcp File Generation",
                    "Post File Generation Processing" }, bcpFilePath);

				LogMessage(StringResources.BulkCopyingOutMergeSystemTablePreYukon, "MSmerge_genhistory");
				artifactName = String.Format(CultureInfo.InvariantCulture, "SystemTable:{0}", "MSmerge_genhistory");
				bcpTimer = PerformanceTimerRepository.CreatePerformanceTimer(new string[] { artifactName, version, "Bcp File Generation" }, "rows");
				string bcpFile = MappedFileGenerationFolder + "MSmerge_genhistory.bcp";
				cRows = bcpOutProvider.BcpOut(sysTableViewsQueryManager.GenHistoryView80, "", bcpFile);
				bcpTimer.Stop(cRows);
				LogMessage(StringResources.BulkCopiedOutMergeSystemTablePreYukon, new object[] { "MSmerge_genhistory" });
				this.ProcessGeneratedFile(new string [] { artifactName, version, "Bcp File Generation",
                    "Post File Generation Processing" }, bcpFile);
			}

			LogMessage(StringResources.BulkCopyingOutMergeSystemTablePreYukon, "sysmergesubsetfilters");
			string name = String.Format(CultureInfo.InvariantCulture, "SystemTable:{0}", "sysmergesubsetfilters");
			bcpTimer = PerformanceTimerRepository.CreatePerformanceTimer(new string[] { name, version, "Bcp File Generation" }, "rows");
			string filterBcpFile = MappedFileGenerationFolder + "sysmergesubsetfilters.bcp";
            cRows = bcpOutProvider.BcpOut(sysTableViewsQueryManager.FiltersView80, "", filterBcpFile);
            bcpTimer.Stop(cRows);
			LogMessage(StringResources.BulkCopiedOutMergeSystemTablePreYukon, new object[] { "sysmergesubsetfilters" });
			this.ProcessGeneratedFile(new string [] { name, version, "Bcp File Generation",
                "Post File Generation Processing" }, filterBcpFile);

            foreach (PreYukonIncrementalFiltersBcpOutWorkItem bcpWorkItem in
                sysTableViewsQueryManager.PreYukonIncrementalFiltersBcpWorkItemList)
            {
                bcpWorkItem.DoWork(this, bcpOutProvider);
            }
		}


        /// <summary>
        /// Builds both bcp providers, creates the system views, locks the source tables in a
        /// retryable transaction, writes the system table files, and commits. The finally blocks
        /// release the locks and, under the condition at the outer finally, drop every created view
        /// and dispose both providers.
        /// </summary>
        private void GenerateSystemTableBcpFiles()
        {
            MakeSysTableViewsQueryManager sysTableViewsQueryManager =
                new MakeSysTableViewsQueryManager(this);
            MakePerArticleContentsViewsQueryManager perArticleContentsViewsQueryManager = 
                new MakePerArticleContentsViewsQueryManager(this);
            IBcpOutProvider bcpOutProvider;
            IBcpOutProvider bcpOutProviderWithDelimitersForNativeMode;
            RetryableSqlServerTransactionManager transactionManager;

            bcpOutProvider = InstantiateBcpOutProvider(String.Format(CultureInfo.InvariantCulture,
                "Snapshot merge system table bcp connection for publication {0}",
                Utilities.ContractStringToFit(m_MergePublication.Name, 45)));
            // The second provider is built while the override is on, so in native mode it gets the
            // override delimiters. The flag is reset at once so later providers do not get them.
            this.OverrideNativeBcpDelimiter = true;
            bcpOutProviderWithDelimitersForNativeMode = InstantiateBcpOutProvider(
                String.Format(CultureInfo.InvariantCulture,
                "Snapshot merge system table bcp connection for publication {0}",
                Utilities.ContractStringToFit(m_MergePublication.Name, 45)));
            this.OverrideNativeBcpDelimiter = false;

            try
            {
                ExecuteWithResults(sysTableViewsQueryManager.CommandSetupDelegate,
                    sysTableViewsQueryManager.ProcessResultsDelegate);

                // The per-article contents views are requested only on SphinxSP2Plus publishers.
                // On older ones their lists stay empty and ViewListHasDuplicates stays false.
                if (PublisherVersionIsSphinxSP2Plus)
                {
                    ExecuteWithOptionalResults(perArticleContentsViewsQueryManager.CommandSetupDelegate,
                        perArticleContentsViewsQueryManager.ProcessResultsDelegate);
                }
                
                transactionManager = new RetryableSqlServerTransactionManager(
                    new RetryableSqlServerTransactionManager.TransactionDelegate(
                        this.LockBaseTablesTransaction), this.PublisherConnection,
                    this.m_SnapshotGenerationAgent);
                // The table locks are taken before any file is written, and
                // CommitOutstandingTransaction in the inner finally releases them even if a bcp
                // fails.
                transactionManager.ExecuteTransaction(true);
                try
                {
                    if (NeedPreYukonSystemviews)
                    {
                        // The older-format files are passed the provider built with the override
                        // delimiters.
                        GeneratePreYukonSystemTableBcpFiles(sysTableViewsQueryManager, 
							perArticleContentsViewsQueryManager, bcpOutProviderWithDelimitersForNativeMode);
                    }

                    if (NeedYukonSystemViews)
                    {
                        GenerateYukonSystemTableBcpFiles(sysTableViewsQueryManager, 
                            perArticleContentsViewsQueryManager, bcpOutProvider, 
                            bcpOutProviderWithDelimitersForNativeMode);
                    }

                    // The tombstone file is shared by both formats and comes from the default
                    // provider.
                    if (RequiresBcp)
                    {
                        LogMessage(StringResources.INITSYNC_BEGINSYSTEMBCP, "MSmerge_tombstone");

                        string bcpArtifactName = String.Format(CultureInfo.InvariantCulture, "SystemTable:{0}", "MSmerge_tombstone");

                        long bcpFileSize = 0;
                        PerformanceTimer bcpFileGenerationTimer = PerformanceTimerRepository.CreatePerformanceTimer(
                            new string [] { bcpArtifactName, "Bcp File Generation" }, "rows");

                        string bcpFile = MappedFileGenerationFolder + "MSmerge_tombstone.bcp";

                        bcpFileSize = bcpOutProvider.BcpOut(sysTableViewsQueryManager.TombstoneView, "", bcpFile);

                        bcpFileGenerationTimer.Stop(bcpFileSize);

                        ProcessGeneratedFile(new string [] { bcpArtifactName, "Bcp File Generation", "Post File Generation Processing" }, bcpFile);
                        LogMessage(StringResources.INITSYNC_ENDSYSTEMBCP, new object[] { "MSmerge_tombstone" });
                    }
                }
                finally
                {
                    transactionManager.CommitOutstandingTransaction();
                }
            }
            finally
            {
                // The views are dropped on publishers that are not YukonPlus, on dynamic snapshots
                // that are not client requested, and on publications without dynamic filters. A
                // YukonPlus regular snapshot of a dynamically filtered publication, or a
                // client-requested dynamic snapshot, leaves them in place, and the bcp providers
                // are disposed only within this branch.
                if (!PublisherVersionIsYukonPlus ||
                    (GeneratingDynamicSnapshot && !GeneratingClientRequestedSnapshot) ||
                    !PublicationIsDynamicFilterEnabled)
                {
                    if (!Utilities.IsEmptyString(sysTableViewsQueryManager.ContentsView80))
                    {
                        ExecuteAdHocQueryDiscardResults(
                            Utilities.GetDropViewCommand(sysTableViewsQueryManager.ContentsView80), PublisherConnection);
                    }
                    if (!Utilities.IsEmptyString(sysTableViewsQueryManager.TombstoneView))
                    {
                        ExecuteAdHocQueryDiscardResults(
                            Utilities.GetDropViewCommand(sysTableViewsQueryManager.TombstoneView), PublisherConnection);
                    }
                    if (!Utilities.IsEmptyString(sysTableViewsQueryManager.GenHistoryView80))
                    {
                        ExecuteAdHocQueryDiscardResults(
                            Utilities.GetDropViewCommand(sysTableViewsQueryManager.GenHistoryView80), PublisherConnection);
                    }
                    if (!Utilities.IsEmptyString(sysTableViewsQueryManager.FiltersView80))
                    {
                        ExecuteAdHocQueryDiscardResults(
                            Utilities.GetDropViewCommand(sysTableViewsQueryManager.FiltersView80), PublisherConnection);
                    }
                    if (!Utilities.IsEmptyString(sysTableViewsQueryManager.ForAllContentsView90))
                    {
                        ExecuteAdHocQueryDiscardResults(
                            Utilities.GetDropViewCommand(sysTableViewsQueryManager.ForAllContentsView90), PublisherConnection);
                    }
                    // The for-global and rowtrack views are dropped under the same publication
                    // flags that created them.
                    if (m_MergePublication.HasDownloadonlyArticles && 
                        !Utilities.IsEmptyString(sysTableViewsQueryManager.ForGlobalContentsView90))
                    {
                        ExecuteAdHocQueryDiscardResults(
                            Utilities.GetDropViewCommand(sysTableViewsQueryManager.ForGlobalContentsView90), PublisherConnection);
                    }
                    if (!Utilities.IsEmptyString(sysTableViewsQueryManager.GenHistoryView90))
                    {
                        ExecuteAdHocQueryDiscardResults(
                            Utilities.GetDropViewCommand(sysTableViewsQueryManager.GenHistoryView90), PublisherConnection);
                    }
                    if (!Utilities.IsEmptyString(sysTableViewsQueryManager.FiltersView90))
                    {
                        ExecuteAdHocQueryDiscardResults(
                            Utilities.GetDropViewCommand(sysTableViewsQueryManager.FiltersView90), PublisherConnection);
                    }
                    if (!Utilities.IsEmptyString(sysTableViewsQueryManager.ContentsView90))
                    {
                        ExecuteAdHocQueryDiscardResults(
                            Utilities.GetDropViewCommand(sysTableViewsQueryManager.ContentsView90), PublisherConnection);
                    }
                    if (m_MergePublication.MightNeedRowtrackBcp &&
                        !Utilities.IsEmptyString(sysTableViewsQueryManager.RowTrackView))
                    {
                        ExecuteAdHocQueryDiscardResults(
                            Utilities.GetDropViewCommand(sysTableViewsQueryManager.RowTrackView), PublisherConnection);
                    }

                    // Incremental items whose view name is empty are skipped; the others are
                    // dropped with the owner stored on the item.
                    foreach (BaseContentsBcpOutWorkItem bcpWorkItem in
                        sysTableViewsQueryManager.PreYukonIncrementalContentsBcpWorkItemList)
                    {
                        if (!Utilities.IsEmptyString(bcpWorkItem.BcpObjectName))
                        {
                            ExecuteAdHocQueryDiscardResults(
                                Utilities.GetDropViewCommand(bcpWorkItem.BcpObjectName, bcpWorkItem.BcpObjectOwner), PublisherConnection);
                        }
                    }
                    foreach (BaseContentsBcpOutWorkItem bcpWorkItem in
                        sysTableViewsQueryManager.YukonForAllIncrementalContentsBcpWorkItemList)
                    {
                        if (!Utilities.IsEmptyString(bcpWorkItem.BcpObjectName))
                        {
                            ExecuteAdHocQueryDiscardResults(
                                Utilities.GetDropViewCommand(bcpWorkItem.BcpObjectName, bcpWorkItem.BcpObjectOwner), PublisherConnection);
                        }
                    }
                    if (m_MergePublication.HasDownloadonlyArticles)
                    {
                        foreach (BaseContentsBcpOutWorkItem bcpWorkItem in
                            sysTableViewsQueryManager.YukonForGlobalIncrementalContentsBcpWorkItemList)
                        {
                            if (!Utilities.IsEmptyString(bcpWorkItem.BcpObjectName))
                            {
                                ExecuteAdHocQueryDiscardResults(
                                    Utilities.GetDropViewCommand(bcpWorkItem.BcpObjectName, bcpWorkItem.BcpObjectOwner), PublisherConnection);
                            }
                        }
                    }
                    if (m_MergePublication.MightNeedRowtrackBcp)
                    {
                        foreach (BaseContentsBcpOutWorkItem bcpWorkItem in
                            sysTableViewsQueryManager.YukonForLightweightIncrementalRowTrackBcpWorkItemList)
                        {
                            if (!Utilities.IsEmptyString(bcpWorkItem.BcpObjectName))
                            {
                                ExecuteAdHocQueryDiscardResults(
                                    Utilities.GetDropViewCommand(bcpWorkItem.BcpObjectName, bcpWorkItem.BcpObjectOwner), PublisherConnection);
                            }
                        }
                    }
                    foreach (BaseContentsBcpOutWorkItem bcpWorkItem in
                        sysTableViewsQueryManager.YukonIncrementalFiltersBcpWorkItemList)
                    {
                        if (!Utilities.IsEmptyString(bcpWorkItem.BcpObjectName))
                        {
                            ExecuteAdHocQueryDiscardResults(
                                Utilities.GetDropViewCommand(bcpWorkItem.BcpObjectName, bcpWorkItem.BcpObjectOwner), PublisherConnection);
                        }
                    }
                    foreach (BaseContentsBcpOutWorkItem bcpWorkItem in
                        sysTableViewsQueryManager.PreYukonIncrementalFiltersBcpWorkItemList)
                    {
                        if (!Utilities.IsEmptyString(bcpWorkItem.BcpObjectName))
                        {
                            ExecuteAdHocQueryDiscardResults(
                                Utilities.GetDropViewCommand(bcpWorkItem.BcpObjectName, bcpWorkItem.BcpObjectOwner), PublisherConnection);
                        }
                    }
                    // Per-article views are dropped without an empty check, because an item was
                    // added only for a non-null name.
                    foreach (MergeContentsBcpOutWorkItem bcpWorkItem in
                        perArticleContentsViewsQueryManager.PreYukonContentsBcpWorkItemList)
                    {
                        ExecuteAdHocQueryDiscardResults(Utilities.GetDropViewCommand(bcpWorkItem.BcpObjectName,
                            bcpWorkItem.BcpObjectOwner), PublisherConnection);
                    }
                    foreach (MergeContentsBcpOutWorkItem bcpWorkItem in
                        perArticleContentsViewsQueryManager.YukonForAllContentsBcpWorkItemList)
                    {
                        ExecuteAdHocQueryDiscardResults(Utilities.GetDropViewCommand(bcpWorkItem.BcpObjectName,
                            bcpWorkItem.BcpObjectOwner), PublisherConnection);
                    }
                    if (m_MergePublication.HasDownloadonlyArticles)
                    {
                        foreach (MergeContentsBcpOutWorkItem bcpWorkItem in
                            perArticleContentsViewsQueryManager.YukonForGlobalContentsBcpWorkItemList)
                        {
                            ExecuteAdHocQueryDiscardResults(Utilities.GetDropViewCommand(bcpWorkItem.BcpObjectName,
                                bcpWorkItem.BcpObjectOwner), PublisherConnection);
                        }
                    }
                    if (m_MergePublication.MightNeedRowtrackBcp)
                    {
                        foreach (MergeContentsBcpOutWorkItem bcpWorkItem in
                            perArticleContentsViewsQueryManager.YukonForLightweightContentsBcpWorkItemList)
                        {
                            ExecuteAdHocQueryDiscardResults(Utilities.GetDropViewCommand(bcpWorkItem.BcpObjectName,
                                bcpWorkItem.BcpObjectOwner), PublisherConnection);
                        }
                    }
                    // The YukonPlus base contents views were recorded only by name and are dropped
                    // with owner "dbo".
                    foreach (string viewName in perArticleContentsViewsQueryManager.YukonBaseContentsViewList)
                    {
                        ExecuteAdHocQueryDiscardResults(Utilities.GetDropViewCommand(viewName, "dbo"), PublisherConnection);
                    }

                    if (bcpOutProvider != null)
                    {
                        bcpOutProvider.Dispose();
                    }
                    if (bcpOutProviderWithDelimitersForNativeMode != null)
                    {
                        bcpOutProviderWithDelimitersForNativeMode.Dispose();
                    }
                }
            }

            ProgressTracker.ReportTaskCompletion(TaskID.INITSYNC_TASK_SYSBCP);
        }


        /// <summary>
        /// Schema scripts are written only for publishers that are not YukonPlus. The bcp files are
        /// generated in every case.
        /// </summary>
        private void GenerateSystemTableFiles()
        {
            if (!PublisherVersionIsYukonPlus)
            {
                GenerateSystemTableSchemaScripts();
            }
            GenerateSystemTableBcpFiles();
        }

        #endregion


        /// <summary>
        /// The publication must be Active. YukonPlus publishers validate well-partitioned articles
        /// first, and ShilohPlus publishers look up earlier snapshot folders. That lookup must come
        /// before any file generation, since reuse depends on those folders. Then the dynamic or
        /// regular preparations run, and the system table files are written.
        /// </summary>
        protected override void DoPreArticleFilesGenerationProcessing()
        {
            if (m_MergePublication.Status != State.Active)
            {
                throw new ReplicationAgentException(StringResources.INITSYNC_INACTIVEPUB);
            }

            if (this.PublisherVersionIsYukonPlus)
            {
                ValidatePublicationForWellPartitionedArticles();
            }

            if (this.PublisherVersionIsShilohPlus)
            {
                FetchPreviousSnapshotFolders();
            }

            if (this.GeneratingDynamicSnapshot)
            {
                DoDynamicSnapshotPreparations();
            }
            else
            {
                DoRegularMergeSnapshotPreparations();
            }
            GenerateSystemTableFiles();
        }


        /// <summary>
        /// sp_MSsetup_partition_groups is run for the publication, and its results are discarded.
        /// </summary>
        private void CreateSetupPartitionGroupsCommand(out SqlCommand command)
        {
            command = new SqlCommand("sp_MSsetup_partition_groups", this.PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = this.m_MergePublication.Name;
        }


        private void SetupPartitionGroups()
        {
            LogMessage(StringResources.INITSYNC_SETUPPARTGROUPS);

            ExecuteDiscardResults(new CommandSetupDelegate(this.CreateSetupPartitionGroupsCommand));
        }


        /// <summary>
        /// Deletes both earlier snapshot folders when they are known, logging through LogMessage.
        /// It is called only after a regular snapshot has added its commands.
        /// </summary>
        private void RemovePreviousSnapshot()
        {
            // Remove regenerated snapshot from previous run
            if (!Utilities.IsEmptyString(m_MappedPreviousAltSnapshotFolder))
            {
                Utilities.DeleteFolderIgnoreErrors(m_MappedPreviousAltSnapshotFolder, 
                    new LogMessageCallback(LogMessage));
            }
            if (!Utilities.IsEmptyString(m_MappedPreviousRegularSnapshotFolder))
            {
                Utilities.DeleteFolderIgnoreErrors(m_MappedPreviousRegularSnapshotFolder, 
                    new LogMessageCallback(LogMessage));
            }
        }


		/// <summary>
		/// On ShilohPlus publishers, unless the file is copied from the previous snapshot, writes
		/// snapshot.pre. Native bcp publications get SET QUOTED_IDENTIFIER ON followed by a go
		/// separator. Then the pre-creation command of each function, view or indexed-view
		/// schema-only article is added, walking the sorted object list from last to first. The
		/// file is passed to ProcessGeneratedFile on every path.
		/// </summary>
		protected override void GenerateSystemPreSnapshotScript()
		{
            string scriptFile = MappedFileGenerationFolder + "snapshot.pre";
                
            if (this.PublisherVersionIsShilohPlus &&
                !TryReusingGeneratedFile(scriptFile))
			{
				LogMessage(StringResources.INITSYNC_SYSPRESCRIPT);
				CreateEmptyUniCodeFileWithHeader(scriptFile);
				if (m_MergePublication.SnapshotMethod == InitialSyncType.BcpNative)
				{
                    PutCommandIntoScriptFile("SET QUOTED_IDENTIFIER ON", scriptFile);
                    PutCommandIntoScriptFile("\r\ngo\r\n", scriptFile);
				}
				foreach (SqlServerSnapshotProvider.ISQLServerBaseArticle baseArticle in 
					new ReversedArrayListEnumFactory(m_FullSortedPublishedObjectList))
				{
					if (baseArticle.IsArticleObject)
					{
						SqlServerSnapshotProvider.BaseArticleWrapper article = 
							(SqlServerSnapshotProvider.BaseArticleWrapper) baseArticle;

						Article concreteArticle = (Article) article;

						if (concreteArticle.Type == ArticleOptions.FunctionSchemaOnly ||
							concreteArticle.Type == ArticleOptions.IndexedViewSchemaOnly ||
							concreteArticle.Type == ArticleOptions.ViewSchemaOnly)
						{
							if (!Utilities.IsEmptyString(article.FormattedPreCreationCommand))
							{
                                PutCommandIntoScriptFile(article.FormattedPreCreationCommand, scriptFile);
							}
						}
					}
				}
			}			

            ProcessGeneratedFile(new SnapshotFileProcessor.WorkItem(
                scriptFile));
		}


		/// <summary>
		/// True when any article is a function, view or indexed-view schema-only article. These are
		/// the only types whose commands GenerateSystemPreSnapshotScript writes.
		/// </summary>
		protected override bool CheckIfSystemPreSnapshotScriptNeeded()
		{
			foreach (BaseArticleWrapper article in m_ArticleList)
			{
				switch (((Article) article).Type)
				{
					case ArticleOptions.FunctionSchemaOnly:
					case ArticleOptions.IndexedViewSchemaOnly:
					case ArticleOptions.ViewSchemaOnly:
					{
						return true;
					}
					default:
					{
						break;
					}
				}
			}
			return false;
		}


		/// <summary>
		/// A regular snapshot adds the snapshot commands and clears the base flag
		/// m_bRemoveSnapshotFoldersOnExit. It then deletes the earlier folders, sets up partition
		/// groups and clears dynamic snapshot locations on YukonPlus publishers, and marks the
		/// publication's snapshot as available. A YukonPlus dynamic snapshot records its location
		/// and releases the partition applock. Both paths then release the publication application
		/// lock if it was taken.
		/// </summary>
		protected override void DoPostArticleFilesGenerationProcessing()
		{
			if (!GeneratingDynamicSnapshot)
			{
				MergeSnapshotCommandManager commandManager = 
					new MergeSnapshotCommandManager(this);

				commandManager.AddSnapshotCommands();
                m_bRemoveSnapshotFoldersOnExit = false;

                RemovePreviousSnapshot();
                if (PublisherVersionIsYukonPlus &&
                    !GeneratingDynamicSnapshot)
                {
                    SetupPartitionGroups();
                }
                if (PublisherVersionIsYukonPlus &&
                    PublicationIsDynamicFilterEnabled)
                {
                    ClearDynamicSnapshotLocation();
                }

				m_MergePublication.SnapshotAvailable = true; 
			}
            else
            {
                if (PublisherVersionIsYukonPlus)
                {
                    SetDynamicSnapshotLocation();
                    ReleaseDynamicSnapshotApplock();
                }
            }

            ReleaseDynamicPublicationApplicationLock();
		}


        /// <summary>
        /// sp_MSdropdynsnapshotvws is given the tracking table returned when the views were made.
        /// </summary>
        private void SetupDropDynamicSnapshotViewsCommand(out SqlCommand command)
        {
            command = new SqlCommand("sp_MSdropdynsnapshotvws", PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@dynamic_snapshot_views_table", SqlDbType.NVarChar, 128);
            parameter.Value = m_DynamicSnapshotViewsTrackingTable;
        }


        /// <summary>
        /// Does nothing when no dynamic views were created, because only
        /// ProcessGenerateDynamicSnapshotViewsResult sets the tracking table.
        /// </summary>
        private void DropDynamicSnapshotViews()
        {
            if (Utilities.IsEmptyString(m_DynamicSnapshotViewsTrackingTable))
            {
                return;
            }
            ExecuteDiscardResults(new CommandSetupDelegate(this.SetupDropDynamicSnapshotViewsCommand));
        }


        /// <summary>
        /// Records the agent's DynamicSnapshotLocation for this publication and m_PartitionId.
        /// </summary>
        private void SetupSetDynamicSnapshotLocationCommand(out SqlCommand command)
        {
            command = new SqlCommand("sys.sp_MSadd_dynamic_snapshot_location", PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_SnapshotGenerationAgent.Publication;
            parameter = command.Parameters.Add("@partition_id", SqlDbType.Int);
            parameter.Value = m_PartitionId;
            parameter = command.Parameters.Add("@dynsnap_location", SqlDbType.NVarChar, 255);
            parameter.Value = m_SnapshotGenerationAgent.DynamicSnapshotLocation;
        }


        private void SetDynamicSnapshotLocation()
        {
            LogMessage(StringResources.INITSYNC_SETDYNSNAPLOCATION);

            ExecuteDiscardResults(new CommandSetupDelegate(this.SetupSetDynamicSnapshotLocationCommand));
        }


        private void SetupClearDynamicSnapshotLocationCommand(out SqlCommand command)
        {
            command = new SqlCommand("sys.sp_MSclear_dynamic_snapshot_location", PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            parameter.Value = m_SnapshotGenerationAgent.Publication;
            if (GeneratingDynamicSnapshot)
            {
                parameter = command.Parameters.Add("@partition_id", SqlDbType.Int);
                parameter.Value = m_PartitionId;
            }
        }


        /// <summary>
        /// The message is logged only for regular snapshots. The clear call runs in both cases.
        /// </summary>
        private void ClearDynamicSnapshotLocation()
        {
            if (!GeneratingDynamicSnapshot)
            {
                LogMessage(StringResources.INITSYNC_CLEARDYNSNAPLOCATION);
            }

            ExecuteDiscardResults(new CommandSetupDelegate(this.SetupClearDynamicSnapshotLocationCommand));
        }


        /// <summary>
        /// Drops any dynamic views. The governor slot is released only when a lock name was
        /// recorded and a publisher connection still exists.
        /// </summary>
        protected override void DoCleanUp()
        {
            DropDynamicSnapshotViews();
            if (!Utilities.IsEmptyString(m_DynamicSnapshotGovernorLock) &&
                m_PublisherConnection != null)
            {
                ReleaseDynamicSnapshotGovernorLockQueryManager queryManager = 
                    new ReleaseDynamicSnapshotGovernorLockQueryManager(m_DynamicSnapshotGovernorLock,
                        m_DynamicSnapshotGovernorLockPrincipal, m_PublisherConnection);

                ExecuteWithOptionalResults(queryManager.CommandSetupDelegate,
                    queryManager.ProcessResultsDelegate);
            }
        }


        private class ReleaseDynamicSnapshotGovernorLockQueryManager : SqlQueryManager
        {
            private string m_DynamicSnapshotGovernorLock;
            private string m_DynamicSnapshotGovernorLockPrincipal;


            private ReleaseDynamicSnapshotGovernorLockQueryManager()
            {
            }


            public ReleaseDynamicSnapshotGovernorLockQueryManager(string dynamicSnapshotGovernorLock,
                string dynamicSnapshotGovernorLockPrincipal, SqlConnection connection)
                :
                base(connection)
            {
                if (Utilities.IsEmptyString(dynamicSnapshotGovernorLock))
                {
                    throw new ArgumentNullException("dynamicSnapshotGovernorLock");
                }

                m_DynamicSnapshotGovernorLock = dynamicSnapshotGovernorLock;
                m_DynamicSnapshotGovernorLockPrincipal = dynamicSnapshotGovernorLockPrincipal;
            }


            public override void CommandSetup(out SqlCommand command)
            {
                SqlParameter parameter = null;

                command = new SqlCommand("sp_MSreleaseSlotLock", m_Connection);
                command.CommandType = CommandType.StoredProcedure;

                parameter = command.Parameters.Add("@process_name", SqlDbType.NVarChar, 128);
                parameter.Value = m_DynamicSnapshotGovernorLock;

                if (!Utilities.IsEmptyString(m_DynamicSnapshotGovernorLockPrincipal))
                {
                    parameter = command.Parameters.Add("@DbPrincipal", SqlDbType.NVarChar, 128);
                    parameter.Value = m_DynamicSnapshotGovernorLockPrincipal;
                }
            }


            public override void ProcessResults(SqlDataReader dataReader)
            {
                Utilities.DrainResults(dataReader);
            }
        }
        #endregion
    }
    #endregion
}
