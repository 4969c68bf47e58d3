using System;
using Microsoft.SqlServer.Replication;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Microsoft.SqlServer.Management.Smo;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Merge-publication command manager: every entry it posts carries the merge publication's
    /// name, and bcp entries use the command types chosen in the constructor.
    /// </summary>
    internal class MergeSnapshotCommandManager : BaseSnapshotCommandManager
    {
        /// <summary>
        /// Source of all settings, version checks, the file generation folder and the article
        /// lists; the public constructor rejects null.
        /// </summary>
        private MergeSnapshotProvider m_SnapshotProvider;
        private MergePublication m_MergePublication;
        /// <summary>
        /// Captured from PublisherConnection at construction and used by the generation-schema and
        /// conflict-script procedures and by the transaction manager, while the add and remove
        /// setups read PublisherConnection again on each call.
        /// </summary>
        private SqlConnection m_Connection;
        /// <summary>
        /// Holds the arguments of one add or remove call so that a parameterless setup delegate can
        /// read them.
        /// </summary>
        private struct SnapshotCommandQueryParameters
        {
            /// <summary>
            /// TableName is filled only by the per-article system-table bcp entries; all other
            /// callers pass an empty string.
            /// </summary>
            internal SnapshotCommandQueryParameters(string strArticle, string strCommandText, ReplicationCommandType commandType, string strTableName)
            {
                m_Article = strArticle;
                m_CommandText = strCommandText;
                m_CommandType = commandType;
                m_TableName = strTableName;
            }
            internal SnapshotCommandQueryParameters(string strArticle, string strCommandText, ReplicationCommandType commandType)
            {
                m_Article = strArticle;
                m_CommandText = strCommandText;
                m_CommandType = commandType;
                m_TableName = "";
            }
            internal string Article
            {
                get
                {
                    return (m_Article);
                }
            }
            internal string CommandText
            {
                get
                {
                    return (m_CommandText);
                }
            }
            internal ReplicationCommandType CommandType
            {
                get
                {
                    return (m_CommandType);
                }
            }

            internal string TableName
            {
                get
                {
                    return (m_TableName);
                }
            }
            string m_Article;
            string m_CommandText;
            ReplicationCommandType m_CommandType;
            string m_TableName;
        }
        /// <summary>
        /// Overwritten by every AddSnapshotCommand and RemoveSnapshotCommand just before
        /// ExecuteDiscardResults; the setup delegate reads it during that call, so nothing may
        /// change it in between.
        /// </summary>
        SnapshotCommandQueryParameters m_SnapshotCommandQueryParameters;

        /// <summary>
        /// Staged by SetArticleConflictScript and read only by
        /// SetupSetArticleConflictScriptCommand.
        /// </summary>
        private SqlServerSnapshotProvider.BaseArticleWrapper m_CurrentArticle;

        //
        // We overwrite the default contructor to make the compiler happy.
        // 
        private MergeSnapshotCommandManager()
        {
        }
        //
        // BcpCommandType indicates whether the bcp files are generate in native bcp 
        // format, or Unicode non-Native format depending on UnicodeDataFileGeneration 
        // setting.
        //
        // System table BcpCommandType indicates the bcp has 9.0 format owner. The compact
        // bcp is only used for sys.subscriber and sys.rowguidcol that are shared schema.
        // 
        private ReplicationCommandType m_BcpCommandType = ReplicationCommandType.CommandBcpNative;
        /// <summary>
        /// These three defaults stay in place unless NeedYukonSystemViews is true and the
        /// constructor's switch matches m_BcpCommandType; the non-system m_BcpCommandType default
        /// is replaced by every public construction.
        /// </summary>
        private ReplicationCommandType m_SystemTableBcp90CommandType = ReplicationCommandType.CommandSystemTableBcp90;
        private ReplicationCommandType m_SystemTableBcp90ForGlobalOnlyCommandType = ReplicationCommandType.CommandSystemTableBcp90ForGlobalOnly;
        private ReplicationCommandType m_SystemTableBcp90ForLightweightCommandType = ReplicationCommandType.CommandSystemTableBcp90ForLightweight;

        //
        // Constructor
        //
        public MergeSnapshotCommandManager(MergeSnapshotProvider snapshotProvider)
            : base(snapshotProvider)
        {
            // The base constructor has already been handed the same argument by this point; this
            // check guards the member reads that follow.
            if (snapshotProvider == null)
            {
                throw new ArgumentNullException("snapshotProvider");
            }

            m_SnapshotProvider = snapshotProvider;
            // Reads the provider's public field directly; the publication name for every stored
            // procedure call comes from here.
            m_MergePublication = snapshotProvider.m_MergePublication;
            m_Connection = m_SnapshotProvider.PublisherConnection;

            // Only the BcpChar snapshot method selects Unicode character files; every other method
            // falls back to native bcp.
            m_BcpCommandType = (m_SnapshotProvider.SnapshotMethod == InitialSyncType.BcpChar
                ? ReplicationCommandType.CommandBcpCharUnicode
                : ReplicationCommandType.CommandBcpNative);

            // ReplicationCommandType is combined as bit flags here and cleared with & ~ later, so
            // a dynamically filtered publication posts, for example, CommandBcpNative |
            // CommandTypeSubsetFilter as its data type.
            if (m_SnapshotProvider.PublicationIsDynamicFilterEnabled)
            {
                // set the sub set filter
                m_BcpCommandType |= ReplicationCommandType.CommandTypeSubsetFilter;
            }

            // Maps each of the four possible m_BcpCommandType values to matching system-table
            // variants. Example: snapshot method BcpChar with dynamic filtering gives
            // CommandBcpCharUnicode | CommandTypeSubsetFilter, which hits the fourth case and
            // selects the ...Bcp80UnicodeNonNative90Owner...SubsetFilter types. When
            // NeedYukonSystemViews is false, the native defaults remain even for character-mode
            // snapshots.
            if (m_SnapshotProvider.NeedYukonSystemViews)
            {
                switch (m_BcpCommandType)
                {
                    case ReplicationCommandType.CommandBcpNative:
                        m_SystemTableBcp90CommandType = ReplicationCommandType.CommandSystemTableBcp90;
                        m_SystemTableBcp90ForGlobalOnlyCommandType = ReplicationCommandType.CommandSystemTableBcp90ForGlobalOnly;
                        m_SystemTableBcp90ForLightweightCommandType = ReplicationCommandType.CommandSystemTableBcp90ForLightweight;
                        break;
                    case ReplicationCommandType.CommandBcpCharUnicode:
                        m_SystemTableBcp90CommandType = ReplicationCommandType.CommandSystemTableBcp80UnicodeNonNative90Owner;
                        m_SystemTableBcp90ForGlobalOnlyCommandType = ReplicationCommandType.CommandSystemTableBcp80UnicodeNonNative90OwnerGlobalOnly;
                        m_SystemTableBcp90ForLightweightCommandType = ReplicationCommandType.CommandSystemTableBcp80UnicodeNonNative90OwnerLightweight;
                        break;
                    case ReplicationCommandType.CommandBcpNative | ReplicationCommandType.CommandTypeSubsetFilter:
                        m_SystemTableBcp90CommandType = ReplicationCommandType.CommandSystemTableBcp90SubsetFilter;
                        m_SystemTableBcp90ForGlobalOnlyCommandType = ReplicationCommandType.CommandSystemTableBcp90ForGlobalOnlySubsetFilter;
                        m_SystemTableBcp90ForLightweightCommandType = ReplicationCommandType.CommandSystemTableBcp90ForLightweightSubsetFilter;
                        break;
                    case ReplicationCommandType.CommandBcpCharUnicode | ReplicationCommandType.CommandTypeSubsetFilter:
                        m_SystemTableBcp90CommandType = ReplicationCommandType.CommandSystemTableBcp80UnicodeNonNative90OwnerSubsetFilter;
                        m_SystemTableBcp90ForGlobalOnlyCommandType = ReplicationCommandType.CommandSystemTableBcp80UnicodeNonNative90OwnerGlobalOlnlySubsetFilter;
                        m_SystemTableBcp90ForLightweightCommandType = ReplicationCommandType.CommandSystemTableBcp80UnicodeNonNative90OwnerLightweightSubsetFilter;
                        break;
                }
            }
        }
        /// <summary>
        /// Built as a delegate for ExecuteDiscardResults; it takes every value from
        /// m_SnapshotCommandQueryParameters, so it is only meaningful right after
        /// AddSnapshotCommand has staged them.
        /// </summary>
        private void SetupAddSnapshotCommandQuery(out SqlCommand command)
        {
            SqlParameter param = null;
            command = new SqlCommand("sp_MSadd_mergereplcommand", m_SnapshotProvider.PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            param.Value = m_MergePublication.Name;

            param = command.Parameters.Add("@article", SqlDbType.NVarChar, 128);
            param.Value = m_SnapshotCommandQueryParameters.Article;

            param = command.Parameters.Add("@schematype", SqlDbType.Int);
            // The flag-combined enum is sent as its integer value, so subset-filter variants
            // arrive as distinct @schematype numbers.
            param.Value = (int)m_SnapshotCommandQueryParameters.CommandType;

            param = command.Parameters.Add("@schematext", SqlDbType.NVarChar, 2000);
            param.Value = m_SnapshotCommandQueryParameters.CommandText;

            // @tablename is added only for a non-null, non-empty table name; in this class that
            // happens only for the per-article MSmerge_contents and sysmergesubsetfilters entries
            // that pass a fourth argument.
            if (m_SnapshotCommandQueryParameters.TableName != null && "" != m_SnapshotCommandQueryParameters.TableName)
            {
                param = command.Parameters.Add("@tablename", SqlDbType.NVarChar, 128);
                param.Value = m_SnapshotCommandQueryParameters.TableName;
            }
        }

        private void SetupRemoveSnapshotCommandQuery(out SqlCommand command)
        {
            SqlParameter param = null;
            command = new SqlCommand("sp_MSremove_mergereplcommand", m_SnapshotProvider.PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;

            param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            param.Value = m_MergePublication.Name;

            param = command.Parameters.Add("@article", SqlDbType.NVarChar, 128);
            param.Value = m_SnapshotCommandQueryParameters.Article;

            param = command.Parameters.Add("@schematype", SqlDbType.Int);
            param.Value = (int)m_SnapshotCommandQueryParameters.CommandType;
        }

        //
        // Add command to snapshot job 
        // Handles article when they are not null e.g. table and proc.
        //
        private void AddSnapshotCommand(string strArticle, string strCommandText, ReplicationCommandType commandType)
        {
            // Passing an empty table name gives the same result as the three-argument struct
            // constructor: no @tablename parameter.
            AddSnapshotCommand(strArticle, strCommandText, commandType, "");
        }

        private void AddSnapshotCommand(string strArticle, string strCommandText, ReplicationCommandType commandType, string strTableName)
        {
            // Null is rejected but an empty string is accepted; non-article entries such as the
            // directory and header are posted with an empty article name.
            if (strArticle == null)
            {
                throw new ArgumentNullException("strArticle");
            }
            if (strCommandText == null)
            {
                throw new ArgumentNullException("strCommandText");
            }

            // Staging must precede execution because SetupAddSnapshotCommandQuery has no
            // parameters and reads this field.
            m_SnapshotCommandQueryParameters = new SnapshotCommandQueryParameters(strArticle, strCommandText, commandType, strTableName);
            ExecuteDiscardResults(SetupAddSnapshotCommandQuery);
        }

        private void RemoveSnapshotCommand(string strArticle, ReplicationCommandType commandType)
        {
            if (strArticle == null)
            {
                throw new ArgumentNullException("strArticle");
            }

            // The command text is left empty because the remove procedure is never sent one.
            m_SnapshotCommandQueryParameters = new SnapshotCommandQueryParameters(strArticle, "", commandType);
            ExecuteDiscardResults(SetupRemoveSnapshotCommandQuery);
        }

        //
        // Add command to snapshot job 
        // Handles non article entries e.g directory, and headers. 
        //
        protected override void AddSnapshotCommand(string strCommandText, ReplicationCommandType commandType)
        {
            // Non-article control entries are stored with an empty article name and only the text
            // and type identify them.
            AddSnapshotCommand("", strCommandText, commandType);
        }

        //
        // Since merge provider can write the file to altenative location. It needs
        // to override the header end command text. The snapshot boundary file needs
        // to write to the alternative location to ensure that the snapshot agent
        // can finish normally.
        //
        protected override string SnapshotHeaderEndCommandText
        {
            get
            {
                return ("");
            }
        }

        private void AddDynamicSnapshotValidationTokenCommand()
        {
            // Requires both a Yukon-or-later publisher and dynamic filtering. The folder string is
            // concatenated with the file name with no separator added, as in every path in this
            // class, so FileGenerationFolder is used as a prefix that must already end with one.
            if (m_SnapshotProvider.PublisherVersionIsYukonPlus && m_SnapshotProvider.PublicationIsDynamicFilterEnabled)
            {
                AddSnapshotCommand(m_SnapshotProvider.FileGenerationFolder + "dynsnapvalidation.tok",
                    ReplicationCommandType.CommandSnapshotValidationToken);
            }
        }

        private void AddSystemPreSnapshotScriptCommand()
        {
            // A pre-Shiloh publisher gets no snapshot.pre entry even when
            // NeedSystemPreSnapshotScript has asked for this call.
            if (m_SnapshotProvider.PublisherVersionIsShilohPlus)
            {
                AddSnapshotCommand(m_SnapshotProvider.FileGenerationFolder + "snapshot.pre",
                    ReplicationCommandType.CommandReplInit);
            }
        }

        /// <summary>
        /// Walks the full sorted object list, so schema entries are posted in that list's order;
        /// article objects and referenced non-article objects are handled in separate branches.
        /// </summary>
        private void AddSchemaCommandsForAllArticles()
        {
            // The initial value is never used: each iteration overwrites it before any call.
            ReplicationCommandType schemaCommandType = ReplicationCommandType.CommandPublication;

            foreach (SqlServerSnapshotProvider.ISQLServerBaseArticle sqlArticle
                in m_SnapshotProvider.m_FullSortedPublishedObjectList)
            {
                // Reset on every object so one article's type does not carry into the next; table
                // articles and any article type not listed below stay CommandTable.
                schemaCommandType = ReplicationCommandType.CommandTable;
                if (sqlArticle.IsArticleObject)
                {
                    // The article is cast through BaseArticleWrapper to Article to read its
                    // ArticleOptions type.
                    switch (((Article)(SqlServerSnapshotProvider.BaseArticleWrapper)sqlArticle).Type)
                    {
                        case ArticleOptions.FunctionSchemaOnly:
                            schemaCommandType = ReplicationCommandType.CommandUdf;
                            break;
                        case ArticleOptions.ViewSchemaOnly:
                        case ArticleOptions.IndexedViewSchemaOnly:
                            schemaCommandType = ReplicationCommandType.CommandView;
                            break;
                        case ArticleOptions.ProcSchemaOnly:
                            schemaCommandType = ReplicationCommandType.CommandProc;
                            break;
                        default:
                            break;
                    }

                    // An automatically generated script is referenced as the article's .sch file;
                    // otherwise a non-empty user creation script is referenced through
                    // ComposeUserDefinedScriptPath with the article's file sequence number; with
                    // neither, the article gets no schema entry.
                    if (sqlArticle.SchemaScriptIsAutomaticallyGenerated)
                    {
                        AddSnapshotCommand(sqlArticle.Name,
                            ConstructArticleFileCommandPath(sqlArticle, ".sch"), schemaCommandType);
                    }
                    else if (!Utilities.IsEmptyString(sqlArticle.CreationScript))
                    {
                        AddSnapshotCommand(sqlArticle.Name,
                            SnapshotProvider.ComposeUserDefinedScriptPath(m_SnapshotProvider.FileGenerationFolder, sqlArticle.CreationScript, sqlArticle.ArticleFileSequenceNumber),
                            schemaCommandType);
                    }
                }
                else if (((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).IsReferenced)
                {
                    // Non-article objects get an entry only when IsReferenced. The type is matched
                    // exactly with typeof(...).Equals(GetType()), so an object whose runtime type
                    // is a subclass of these SMO types matches no branch, and any other type posts
                    // nothing. The SMO object's ID, converted to a string, goes in the article
                    // column.
                    if (typeof(UserDefinedDataType).Equals(((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject.GetType()))
                    {
                        AddSnapshotCommand(
                            Convert.ToString(((UserDefinedDataType)((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject).ID),
                            ConstructArticleFileCommandPath(sqlArticle, ".sch"),
                            ReplicationCommandType.CommandUdt);
                    }
                    else if (typeof(UserDefinedType).Equals(((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject.GetType()))
                    {
                        AddSnapshotCommand(
                            Convert.ToString(((UserDefinedType)((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject).ID),
                            ConstructArticleFileCommandPath(sqlArticle, ".sch"),
                            ReplicationCommandType.CommandUdtClr);
                    }
                    else if (typeof(XmlSchemaCollection).Equals(((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject.GetType()))
                    {
                        AddSnapshotCommand(
                            Convert.ToString(((XmlSchemaCollection)((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject).ID),
                            ConstructArticleFileCommandPath(sqlArticle, ".sch"),
                            ReplicationCommandType.CommandXSDClr);
                    }
                    else if (typeof(SqlAssembly).Equals(((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject.GetType()))
                    {
                        AddSnapshotCommand(
                            Convert.ToString(((SqlAssembly)((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject).ID),
                            ConstructArticleFileCommandPath(sqlArticle, ".sch"),
                            ReplicationCommandType.CommandAssembly);
                    }
                    else if (typeof(PartitionScheme).Equals(((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject.GetType()))
                    {
                        AddSnapshotCommand(
                            Convert.ToString(((PartitionScheme)((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject).ID),
                            ConstructArticleFileCommandPath(sqlArticle, ".sch"),
                            ReplicationCommandType.CommandPartitionScheme);
                    }
                    else if (typeof(PartitionFunction).Equals(((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject.GetType()))
                    {
                        AddSnapshotCommand(
                            Convert.ToString(((PartitionFunction)((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject).ID),
                            ConstructArticleFileCommandPath(sqlArticle, ".sch"),
                            ReplicationCommandType.CommandPartitionFunction);
                    }
                    else if (typeof(FullTextCatalog).Equals(((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject.GetType()))
                    {
                        AddSnapshotCommand(
                            Convert.ToString(((FullTextCatalog)((SqlServerSnapshotProvider.NonArticleObjectWrapper)sqlArticle).m_SmoObject).ID),
                            ConstructArticleFileCommandPath(sqlArticle, ".sch"),
                            ReplicationCommandType.CommandFullTextCatalog);
                    }
                }
            } // foreach
        } // AddSchemaCommandsForAllArticles()

        /// <summary>
        /// Called only for pre-Yukon publishers; registers four fixed .sch files, using each system
        /// table's name as the article.
        /// </summary>
        private void AddSystemTableSchemaCommands()
        {
            AddSnapshotCommand("MSmerge_contents",
                m_SnapshotProvider.FileGenerationFolder + "MSmerge_contents.sch",
                ReplicationCommandType.CommandMergeSystemTableSchema);
            AddSnapshotCommand("MSmerge_tombstone",
                m_SnapshotProvider.FileGenerationFolder + "MSmerge_tombstone.sch",
                ReplicationCommandType.CommandMergeSystemTableSchema);
            AddSnapshotCommand("MSmerge_genhistory",
                m_SnapshotProvider.FileGenerationFolder + "MSmerge_genhistory.sch",
                ReplicationCommandType.CommandMergeSystemTableSchema);
            AddSnapshotCommand("sysmergesubsetfilters",
                m_SnapshotProvider.FileGenerationFolder + "sysmergesubsetfilters.sch",
                ReplicationCommandType.CommandMergeSystemTableSchema);
        }

        // Since V2 compact, V1 subcriber still expects the non native style bcp in
        // certain scenaro, hence generate both native and non native bcp if needed.
        private bool CanAddBcpCommands
        {
            get
            {
                // False only when the publisher is pre-Shiloh and the publication uses dynamic
                // filtering; for example a Shiloh-or-later publisher always returns true, and a
                // pre-Shiloh one returns true only without dynamic filters.
                return m_SnapshotProvider.PublisherVersionIsShilohPlus ||
                        !m_SnapshotProvider.PublicationIsDynamicFilterEnabled;
            }
        }

        /// <summary>
        /// Can post two families of system-table files in one call: the pre-Yukon block (plain .bcp
        /// names, m_BcpCommandType) and the Yukon block (90 names, the m_SystemTableBcp90 types),
        /// when both NeedPreYukonSystemviews and NeedYukonSystemViews are true.
        /// </summary>
        private void AddSystemTableBcpCommands()
        {
            if (m_SnapshotProvider.NeedPreYukonSystemviews)
            {
                // For pre yukon 2000 system views are the base tables. Since we compact the bcp in yukon+
                // publisher, we use the full bcp with the view only columns trim.
                // We won't compact the V1 bcp since the V1 base tables are adding the new col at the end,
                // so the compact is the same as trim.
                // 

                m_SnapshotProvider.OverrideNativeBcpDelimiter = true;
                // OverrideNativeBcpDelimiter is set to true just above and back to false at the
                // end of this block, so every FormatBcpCommand call inside sees it set.
                // MSmerge_contents and MSmerge_genhistory are gated by CanAddBcpCommands, while
                // sysmergesubsetfilters below is always posted.
                if (CanAddBcpCommands)
                {
                    AddSnapshotCommand("MSmerge_contents",
                     FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + "MSmerge_contents.bcp", "MSmerge_contents", "dbo"),
                     m_BcpCommandType);
                    AddSnapshotCommand("MSmerge_genhistory",
                     FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + "MSmerge_genhistory.bcp", "MSmerge_genhistory", "dbo"),
                     m_BcpCommandType);
                }

                AddSnapshotCommand("sysmergesubsetfilters",
                    FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + "sysmergesubsetfilters.bcp", "sysmergesubsetfilters", "dbo"), m_BcpCommandType);

                // Posts the same file a second time with the subset-filter bit cleared. Example:
                // CommandBcpNative | CommandTypeSubsetFilter & ~CommandTypeSubsetFilter leaves
                // CommandBcpNative, so both filtered and unfiltered entries exist.
                if (m_SnapshotProvider.PublicationIsDynamicFilterEnabled)
                {
                    // add  non filtered one as well
                    AddSnapshotCommand("sysmergesubsetfilters",
                        FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + "sysmergesubsetfilters.bcp", "sysmergesubsetfilters", "dbo"),
                        m_BcpCommandType & ~ReplicationCommandType.CommandTypeSubsetFilter);
                }
                // Restores the flag so the remaining FormatBcpCommand calls in this method run
                // without the override.
                m_SnapshotProvider.OverrideNativeBcpDelimiter = false;
            }

            // The tombstone file is posted once, whatever system view format is needed, subject
            // only to CanAddBcpCommands.
            if (CanAddBcpCommands)
            {
                AddSnapshotCommand("MSmerge_tombstone",
                FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + "MSmerge_tombstone.bcp", "MSmerge_tombstone", "dbo"),
                m_BcpCommandType);
            }

            // The Yukon-format files are not gated by CanAddBcpCommands and use the
            // m_SystemTableBcp90 types chosen in the constructor.
            if (m_SnapshotProvider.NeedYukonSystemViews)
            {
                // For post yukon 2000 system views are the views. Since we compact to bcp in yukon+
                // publisher, we use the compact bcp that does not have view base column at all. 
                // Though we still need both compact and non compact bcp. The non compact bcp is needed
                // by ADD COLUMN in lan and wan scenarios. The compact one is needed by shared schema table
                //

                AddSnapshotCommand("MSmerge_contents",
                 FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + "MSmerge_contents90_forall.bcp", "MSmerge_contents", "dbo"),
                 m_SystemTableBcp90CommandType);

                // The _forglobal contents file is posted only when the publication has
                // download-only articles, with the GlobalOnly type.
                if (m_SnapshotProvider.m_MergePublication.HasDownloadonlyArticles)
                {
                    AddSnapshotCommand("MSmerge_contents",
                        FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + "MSmerge_contents90_forglobal.bcp", "MSmerge_contents", "dbo"),
                        m_SystemTableBcp90ForGlobalOnlyCommandType);
                }

                AddSnapshotCommand("MSmerge_genhistory",
                             FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + "MSmerge_genhistory90.bcp", "MSmerge_genhistory", "dbo"),
                             m_SystemTableBcp90CommandType);

                AddSnapshotCommand("sysmergesubsetfilters",
                    FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + "sysmergesubsetfilters90.bcp", "sysmergesubsetfilters", "dbo"),
                    m_SystemTableBcp90CommandType);

                // Same unfiltered duplicate as in the pre-Yukon block, applied to the 90-format
                // type.
                if (m_SnapshotProvider.PublicationIsDynamicFilterEnabled)
                {
                    // add  non filtered one as well
                    AddSnapshotCommand("sysmergesubsetfilters",
                        FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + "sysmergesubsetfilters90.bcp", "sysmergesubsetfilters", "dbo"),
                        m_SystemTableBcp90CommandType & ~ReplicationCommandType.CommandTypeSubsetFilter);
                }


                // For shilo+ need to generate merge rowtrack for lightweight correctness
                // Pre-Yukon correctness need compact view that MergeDB code doesn't recombine.
                if (m_SnapshotProvider.m_MergePublication.MightNeedRowtrackBcp)
                {
                    // Row track doesn't need compact view
                    m_SnapshotProvider.OverrideNativeBcpDelimiter = true;
                    // OverrideNativeBcpDelimiter is set to true only around this rowtrack entry
                    // and reset right after; the entry uses the Lightweight command type.
                    AddSnapshotCommand("MSmerge_rowtrack",
                    FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + "MSmerge_rowtrack90.bcp", "MSmerge_rowtrack", "dbo"),
                    m_SystemTableBcp90ForLightweightCommandType);
                    m_SnapshotProvider.OverrideNativeBcpDelimiter = false;
                }
            }
        }

        private void AddSystemTableCommands()
        {
            // Yukon-or-later publishers get no system-table schema entries here; the bcp entries
            // are posted for every publisher version.
            if (!m_SnapshotProvider.PublisherVersionIsYukonPlus)
            {
                AddSystemTableSchemaCommands();
            }
            // We always need to create bcp files
            AddSystemTableBcpCommands();
        }

        //
        // Update the generation schema to reflect any schema changes that are
        // needed for the whole publication.
        //
        // The specific call will depend on the tyep of subscriber that will receive
        // the snapshot files.
        //
        private void SetupInsertGenerationSchemaChangesCommand(
                out SqlCommand command)
        {
            // Built as a delegate on m_Connection, sending only the publication name.
            command = new SqlCommand("sp_MSinsertgenerationschemachanges", m_Connection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter param = command.Parameters.Add(
                        "@publication",
                        SqlDbType.NVarChar,
                        128);
            param.Value = m_MergePublication.Name;
        }

        private void InsertGenerationSchemaChanges()
        {
            // Before SphinxSP2Plus no generation schema changes are inserted and nothing is
            // executed.
            if (m_SnapshotProvider.PublisherVersionIsSphinxSP2Plus)
            {
                ExecuteDiscardResults(SetupInsertGenerationSchemaChangesCommand);
            }
        }

        private void SetupSetArticleConflictScriptCommand(out SqlCommand command)
        {
            // Overwrites the article's conflict script with the path of the .cft file, built by
            // the provider's own ConstructArticleFileCommandPath from m_CurrentArticle.
            command = new SqlCommand("sp_MSsetconflictscript", m_Connection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter param = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
            param.Value = m_MergePublication.Name;

            param = command.Parameters.Add("@article", SqlDbType.NVarChar, 128);
            param.Value = m_CurrentArticle.Name;

            param = command.Parameters.Add("@conflict_script", SqlDbType.NVarChar, 255);
            param.Value = m_SnapshotProvider.ConstructArticleFileCommandPath(m_CurrentArticle, ".cft");
        }

        private void SetArticleConflictScript(SqlServerSnapshotProvider.BaseArticleWrapper article)
        {
            // The article must be staged before ExecuteDiscardResults because the setup delegate
            // reads only the field.
            m_CurrentArticle = article;
            ExecuteDiscardResults(SetupSetArticleConflictScriptCommand);
        }

        //
        // Reset the conflict script returned from above query with the ones we've
        // created ourselves.
        //
        private void SetConflictScriptsForAllArticles()
        {
            // Only Shiloh-or-later publishers; the loop goes over m_ArticleList through the
            // table-article enumerator, not the full sorted list used by the other passes.
            if (m_SnapshotProvider.PublisherVersionIsShilohPlus)
            {
                foreach (SqlServerSnapshotProvider.BaseArticleWrapper tableArticle
                    in new SqlServer.TableArticlesEnumeratorFactory(m_SnapshotProvider.m_ArticleList))
                {
                    SetArticleConflictScript(tableArticle);
                } // foreach
            } // if shiloh
        } // SetConflictScriptsForAllArticles()

        // For *.sys tables, they must be bcped in a different way than normal *.dat bcps since there is no
        // WNM nor metadata checking, and they can't be bcped at once in a big publishion because their size
        // might well exceed machine memry capacity.
        //
        private void AddBcpCommandsForAllTableArticles()
        {
            // When CanAddBcpCommands is false, no table article gets any data or per-article
            // system-table bcp entry.
            if (CanAddBcpCommands)
            {
                foreach (SqlServerSnapshotProvider.BaseArticleWrapper tableArticle in new SqlServer.SortedTableArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
                {
                    // Every table article first gets its own data bcp entry with the
                    // constructor-chosen m_BcpCommandType.
                    AddSnapshotCommand(tableArticle.Name,
                        FormatBcpCommand(tableArticle),
                        m_BcpCommandType);

                    // The article wrapper is converted to Article and then to MergeArticle to read
                    // its Status.
                    MergeArticle mergeArticle = (Article)tableArticle as MergeArticle;

                    // Only need to do when the article is added to the publication.
                    if (m_SnapshotProvider.PublisherVersionIsShilohPlus &&
                        (mergeArticle.Status == MergeArticleState.NewActive ||
                        mergeArticle.Status == MergeArticleState.NewInactive))
                    {
                        // Only articles whose Status is NewActive or NewInactive on a
                        // Shiloh-or-later publisher reach here; they get per-article system-table
                        // files in addition to the publication-wide ones, while existing articles
                        // get none.
                        if (m_SnapshotProvider.NeedPreYukonSystemviews)
                        {
                            // A Yukon-or-later publisher serving pre-Yukon views posts per-article
                            // contents and subset-filter files under the delimiter override.
                            // Example: article Orders formats "{0}_{1}{2}" into
                            // "MSmerge_contents_Orders.bcp". The fourth argument sends the system
                            // table name as @tablename because the article column holds the
                            // article name. An older publisher instead posts only the contents
                            // file, typed CommandMergeSystemTableSchema, with no table name and no
                            // override.
                            if (m_SnapshotProvider.PublisherVersionIsYukonPlus)
                            {
                                // bcp all the replicateddatacolumns from sys.systemtables where table name matches.

                                m_SnapshotProvider.OverrideNativeBcpDelimiter = true;

                                // the sqlclr,since the conversion from null to binary fails
                                AddSnapshotCommand(
                                    tableArticle.Name,
                                    FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", "MSmerge_contents", tableArticle.Name, ".bcp"),
                                    "MSmerge_contents",
                                    "dbo"),
                                    m_BcpCommandType,
                                    "MSmerge_contents");

                                AddSnapshotCommand(
                                    tableArticle.Name,
                                    FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", "sysmergesubsetfilters", tableArticle.Name, ".bcp"),
                                        "sysmergesubsetfilters",
                                        "dbo"),
                                    m_BcpCommandType,
                                    "sysmergesubsetfilters");
                                // Adds the unfiltered twin of the subset-filter file, as the
                                // publication-wide pass does.
                                if (m_SnapshotProvider.PublicationIsDynamicFilterEnabled)
                                {
                                    AddSnapshotCommand(
                                        tableArticle.Name,
                                        FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", "sysmergesubsetfilters", tableArticle.Name, ".bcp"),
                                            "sysmergesubsetfilters",
                                            "dbo"),
                                        (m_BcpCommandType & ~ReplicationCommandType.CommandTypeSubsetFilter),
                                        "sysmergesubsetfilters");
                                }
                                // Resets the override once the per-article pre-Yukon entries are
                                // formatted.
                                m_SnapshotProvider.OverrideNativeBcpDelimiter = false;
                            }
                            else
                            {
                                // V1 needs full bcp.
                                // bcp all the replicateddatacolumns from sys.systemtables where table name matches.
                                AddSnapshotCommand(
                                tableArticle.Name,
                                FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", "MSmerge_contents", tableArticle.Name, ".bcp"),
                                "MSmerge_contents",
                                "dbo"),
                                ReplicationCommandType.CommandMergeSystemTableSchema);
                            }
                        }

                        // Yukon-format per-article files use a 90 suffix. Example: article Orders
                        // gives "MSmerge_contents_Orders90_forall.bcp". Only the
                        // sysmergesubsetfilters entries here carry a table name; contents and
                        // rowtrack entries do not.
                        if (m_SnapshotProvider.NeedYukonSystemViews)
                        {
                            // For unified post yukon 2000 system views are the views. Since we compact to bcp in yukon+
                            // publisher, we need the compact bcp
                            // 


                            // the sqlclr,since the conversion from null to binary fails
                            AddSnapshotCommand(
                                tableArticle.Name,
                                FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", "MSmerge_contents", tableArticle.Name, "90_forall.bcp"),
                                "MSmerge_contents",
                                "dbo"),
                                m_SystemTableBcp90CommandType);

                            // As in the publication-wide pass, the _forglobal file appears only
                            // with download-only articles.
                            if (m_SnapshotProvider.m_MergePublication.HasDownloadonlyArticles)
                            {
                                AddSnapshotCommand(
                                    tableArticle.Name,
                                    FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", "MSmerge_contents", tableArticle.Name, "90_forglobal.bcp"),
                                    "MSmerge_contents",
                                    "dbo"),
                                    m_SystemTableBcp90ForGlobalOnlyCommandType);
                            }

                            // The rowtrack file is posted with the Lightweight type, and here
                            // without the delimiter override that the publication-wide rowtrack
                            // entry uses.
                            if (m_SnapshotProvider.m_MergePublication.MightNeedRowtrackBcp)
                            {
                                AddSnapshotCommand(
                                    tableArticle.Name,
                                    FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", "MSmerge_rowtrack", tableArticle.Name, "90.bcp"),
                                    "MSmerge_rowtrack",
                                    "dbo"),
                                    m_SystemTableBcp90ForLightweightCommandType);
                            }

                            // Both the filtered and, when dynamic filtering is on, the unfiltered
                            // subset-filter entries point at the same file.
                            AddSnapshotCommand(
                                tableArticle.Name,
                                FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", "sysmergesubsetfilters", tableArticle.Name, "90.bcp"),
                                    "sysmergesubsetfilters",
                                    "dbo"),
                                m_SystemTableBcp90CommandType,
                                "sysmergesubsetfilters");

                            if (m_SnapshotProvider.PublicationIsDynamicFilterEnabled)
                            {
                                AddSnapshotCommand(
                                    tableArticle.Name,
                                    FormatBcpCommand(m_SnapshotProvider.FileGenerationFolder + String.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", "sysmergesubsetfilters", tableArticle.Name, "90.bcp"),
                                        "sysmergesubsetfilters",
                                        "dbo"),
                                    (m_SystemTableBcp90CommandType & ~ReplicationCommandType.CommandTypeSubsetFilter),
                                    "sysmergesubsetfilters");
                            }
                        }
                    }
                } // foreach
            }
        } // AddBcpCommandsForAllTableArticles()

        /// <summary>
        /// For each article in sorted order, each of three script kinds (.dri, .trg, .xpp) is
        /// either added when the article requires it or, on Shiloh-or-later publishers, removed by
        /// type; pre-Shiloh publishers never remove.
        /// </summary>
        private void AddConstraintsTriggersXPropCommandsForAllArticles()
        {
            MergeSnapshotProvider.MergeArticleWrapper mergeArticle;
            foreach (SqlServerSnapshotProvider.BaseArticleWrapper sqlArticle
                in new SqlServer.SortedArticlesEnumeratorFactory(m_SnapshotProvider.m_FullSortedPublishedObjectList))
            {
                // Assumes every article from the sorted enumerator is a MergeArticleWrapper.
                mergeArticle = (MergeSnapshotProvider.MergeArticleWrapper)sqlArticle;
                if (mergeArticle.RequiresDriScript)
                {
                    // The index entry is typed CommandViewIndex for view-schema-only articles and
                    // CommandTableIndex otherwise; the remove call below uses the same choice so
                    // it matches the entry an add would have made.
                    AddSnapshotCommand(mergeArticle.Name,
                        ConstructArticleFileCommandPath(mergeArticle, ".dri"),
                        (mergeArticle.IsViewSchemaOnlyArticle
                            ? ReplicationCommandType.CommandViewIndex
                            : ReplicationCommandType.CommandTableIndex));
                }
                // If it was added then we need to delete the old one.
                // But not worth the perf cost to go back and check 
                // system tables if Op Add or Drop ie. don't know that 
                // the object is used as part of this publication.
                else if (m_SnapshotProvider.PublisherVersionIsShilohPlus)
                {
                    RemoveSnapshotCommand(mergeArticle.Name,
                        (mergeArticle.IsViewSchemaOnlyArticle
                            ? ReplicationCommandType.CommandViewIndex
                            : ReplicationCommandType.CommandTableIndex));
                }

                // Trigger scripts follow the same add-or-remove pattern with CommandTrigger.
                if (mergeArticle.RequiresTrigScript)
                {
                    AddSnapshotCommand(mergeArticle.Name,
                        ConstructArticleFileCommandPath(mergeArticle, ".trg"),
                        ReplicationCommandType.CommandTrigger);
                }
                else if (m_SnapshotProvider.PublisherVersionIsShilohPlus)
                {
                    RemoveSnapshotCommand(mergeArticle.Name, ReplicationCommandType.CommandTrigger);
                }

                // Extended property scripts follow the same pattern with CommandTableXProp.
                if (mergeArticle.RequiresXppScript)
                {
                    AddSnapshotCommand(mergeArticle.Name,
                        ConstructArticleFileCommandPath(mergeArticle, ".xpp"),
                        ReplicationCommandType.CommandTableXProp);
                }
                else if (m_SnapshotProvider.PublisherVersionIsShilohPlus)
                {
                    RemoveSnapshotCommand(mergeArticle.Name, ReplicationCommandType.CommandTableXProp);
                }
            } // foreach
        } // AddConstraintsTriggersXPropCommandsForAllArticles()

        private void AddPrePostSnapshotAndControlCommands()
        {
            // The directory entry is posted for every publisher version; all other control entries
            // need Shiloh or later.
            AddDirectoryCommand();

            if (m_SnapshotProvider.PublisherVersionIsShilohPlus)
            {
                // Header, validation token, optional pre- and post-scripts, then trailer, in that
                // order.
                AddSnapshotHeaderCommands();
                AddDynamicSnapshotValidationTokenCommand();

                // The script entries are posted only when the publication, read through the base
                // class's m_BasePublication, has a non-empty script; their text comes from the
                // base properties.
                if (!Utilities.IsEmptyString(m_BasePublication.PreSnapshotScript))
                {
                    AddSnapshotCommand(PreSnapshotScriptCommandText,
                        ReplicationCommandType.CommandPreSnapshotScript);
                }

                if (!Utilities.IsEmptyString(m_BasePublication.PostSnapshotScript))
                {
                    AddSnapshotCommand(PostSnapshotScriptCommandText,
                        ReplicationCommandType.CommandPostSnapshotScript);
                }

                // The trailer is added after every other command posted by this method.
                AddSnapshotTrailer();
            }
        }

        //
        // Helper for log messages from BaseSnapshotCommandManager
        // Logs that managed box has received DEADLOCK_VICTIM error and
        // we're going to retry a transaction.
        // 
        // Parameters:
        // retryDelay - retry delay.
        //
        private void LogDeadlockVictimMessage(int retryDelay)
        {
            // The retry delay is passed as the message argument for the deadlock resource string.
            LogMessage(StringResources.AddMergeSnapshotCommandsDeadlockVictim, retryDelay);
        }

        /// <summary>
        /// Body of the retryable transaction; every entry posted for the snapshot is added inside
        /// it.
        /// </summary>
        private void AddSnapshotCommandsTransaction(SqlConnection connection)
        {
            // Wrap all the work in a transaction to ensure that errors set the state to
            // failed for the subscriber changes that we may have made.
            // 
            if (m_SnapshotProvider.NeedSystemPreSnapshotScript)
            {
                // The system pre-snapshot entry is requested only when the provider asks for it,
                // and AddSystemPreSnapshotScriptCommand further requires Shiloh or later.
                AddSystemPreSnapshotScriptCommand();
            }

            // The calls run in this fixed sequence, so schema entries are posted before system
            // table entries, generation schema changes, conflict scripts, data bcp, constraint and
            // trigger scripts, and finally the control entries.
            AddSchemaCommandsForAllArticles();
            AddSystemTableCommands();

            InsertGenerationSchemaChanges();

            SetConflictScriptsForAllArticles();
            AddBcpCommandsForAllTableArticles();
            AddConstraintsTriggersXPropCommandsForAllArticles();
            AddPrePostSnapshotAndControlCommands();
        }

        //
        // One of the main entry points into this class. Will call for each type
        // of object that is returned to add the appropriate command to trasnfer
        // that object.
        //
        public override void AddSnapshotCommands()
        {
            // Logs before any database work starts.
            LogMessage(StringResources.PostingMergeSnapshotCommands);
            // The transaction manager receives the command-posting body, the deadlock-logging
            // callback, the shared publisher connection and the provider's snapshot generation
            // agent.
            RetryableSqlServerTransactionManager transactionManager =
                new RetryableSqlServerTransactionManager(AddSnapshotCommandsTransaction,
                LogDeadlockVictimMessage,
                m_Connection,
                m_SnapshotProvider.m_SnapshotGenerationAgent);
            // Runs the body through the manager; no other code path in this class posts commands.
            transactionManager.ExecuteTransaction();

        } // AddSnapshotCommands()

    } // MergeSnapshotCommandManager
}
