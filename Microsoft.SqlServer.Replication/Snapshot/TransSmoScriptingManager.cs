using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Collections;
using System.Globalization;
using Microsoft.SqlServer.Management.Common;
using static Microsoft.SqlServer.Replication.Snapshot.SqlServerSnapshotProvider;

namespace Microsoft.SqlServer.Replication.Snapshot
{
	/// <summary>
	/// SMO based script generator class
	/// </summary>
	internal class TransSmoScriptingManager : SmoScriptingManager
	{
        #region Class Data

		/// <summary>
		/// This is the same provider that is passed to the base class, kept here with its
		/// transactional type.
		/// </summary>
		TransSnapshotProvider					m_TransSnapshotProvider;

        #endregion

        #region Construction / Destruction / Initialization

        private TransSmoScriptingManager()
        {
        }

        public TransSmoScriptingManager(TransSnapshotProvider transSnapshotProvider)
            : base(transSnapshotProvider)
        {
            // The base constructor has already received the argument by the time this check
            // rejects null.
            if (transSnapshotProvider == null)
            {
                throw new ArgumentNullException("transSnapshotProvider");
            }

            m_TransSnapshotProvider = transSnapshotProvider;
        }

        #endregion

        #region Attribute hiders

        /// <summary>
        /// Hide base class attribute
        /// </summary>
        private new TransPublication    TransPublication
        {
            get
            {
                return m_TransSnapshotProvider.TransPublication;
            }
        }

        /// <summary>
        /// Hide base class attribute
        /// </summary>
        private new SqlConnection       PublisherConnection
        {
            get
            {
                return m_TransSnapshotProvider.PublisherConnection;
            }
        }

        #endregion

        #region SmoScriptingManager helper property overrides

        protected override string IndexScriptExtension
        {
            get
            {
                return ".idx";
            }
        }

        protected override TaskID ViewIndexScriptTaskID
        {
            get
            {
                return TaskID.INITSYNC_TASK_IDXGEN;
            }
        }

        /// <summary>
        /// If the publication requires DTS subscriptions, no schema scripts are produced here.
        /// </summary>
        protected override Boolean NeedToGenerateSchemaScripts
        {
            get
            {
                // If a publication requires DTS subscribers, create the ".sch" files when the DTS package
                // is generated.
                return !m_TransSnapshotProvider.PublicationRequiresDTSSubscriptions;
            }
        }

        #endregion

        #region SmoScriptingManager primary member method overrides

        /// <summary>
        /// This is true only for transactional publications on publishers older than Yukon.
        /// </summary>
        protected override bool ForceIncludePrimaryKeyForArticle(Article article)
        {
            // Yukon (and later) publishers don't need to have the primary key forced to be included.
            // Also, we only want primary key forcing to apply to transactional publications.

            return (TransPublication.Type == PublicationType.Transactional &&
                    !m_TransSnapshotProvider.PublisherVersionIsYukonPlus);
        }

        /// <summary>
        /// This is true when the publication allows immediate or queued updating subscriptions,
        /// whatever the publication type.
        /// </summary>
        protected override bool ForceIncludePrimaryKeyConstraintForArticle(Article article)
        {
            // This mainly exists for 7.0 snapshot publishers lacking PK/UK enumeration, but we
            // want to maintain the same behavior across all publishers. Note that the setting of this
            // has no effect on subscribers with version less that SQL Server 2000 SP3 because those are
            // the ones which don't use the ForceIndex article attribute.

            // Note that we do want to include allow queued updating transactions here because there's no
            // other way to have the unique keys get to an additive-articles only subscription if there's
            // no null key values. There's no other way to get the unique keys to the subscriber otherwise,
            // since they can't be transferred as a constraint for updating subscribers.

            return ((TransPublication.Attributes &
                     (PublicationAttributes.AllowSynchronousTransactions | PublicationAttributes.AllowQueuedTransactions)) != 0);
        }

        /// <summary>
        /// The cast fails for any article that is not a TransArticle.
        /// </summary>
        protected override Array ListReplicatedColumnsForArticle(Article article)
        {
            // This method only applies to transactional publications
            return ((TransArticle)article).ListReplicatedColumns();
        }

        /// <summary>
        /// Indexes are interpreted with the same rules as on Yukon.
        /// </summary>
        protected override void DoSphinxIndexSchemaOptionsInterpretation(Article article, Microsoft.SqlServer.Management.Smo.Table smoTable, Array replicatedColumns)
        {
            DoYukonCommonIndexSchemaOptionsInterpretation(article, smoTable, replicatedColumns);
        }

        #endregion

        #region Secondary member methods - Trimming table articles

        private void TrimLogBasedArticleObjectForScripting(Article article, Microsoft.SqlServer.Management.Smo.Table smoTable)
        {
            // The base implementation will handle most cases

            DoCommonTableArticleCustomizations(article, smoTable);

            // If the user doesn't want to replicate the "default" constraints, then exclude the declaration
            // of them if the article is a table-based article.

            if ((article.SchemaOption & (CreationScriptOptions.DriDefaults)) == 0)
            {
                foreach (Microsoft.SqlServer.Management.Smo.Column smoColumn in smoTable.Columns)
                {
                    if (smoColumn.DefaultConstraint != null)
                    {
                        smoColumn.DefaultConstraint.IgnoreForScripting = true;
                    }
                }
            }

            // If the user doesn't want to keep timestamps, convert timestamp columns to binary.
            // Not delegating this to SMO because we want to support e.g. 7.0-Publisher-2005-Subscriber
            // scenarios, where the snapshot isn't generated using the 2005 tools.

            if (((m_TransSnapshotProvider.m_Publication.Attributes & PublicationAttributes.AllowQueuedTransactions)
                 != PublicationAttributes.AllowQueuedTransactions) &&
                 (article.SchemaOption & CreationScriptOptions.KeepTimestamp) != CreationScriptOptions.KeepTimestamp)
            {
                foreach (Microsoft.SqlServer.Management.Smo.Column smoColumn in smoTable.Columns)
                {
                    // Columns already excluded from scripting are left alone; only the remaining
                    // timestamp columns are retyped.
                    if (smoColumn.DataType.SqlDataType == Microsoft.SqlServer.Management.Smo.SqlDataType.Timestamp &&
                        !smoColumn.IgnoreForScripting)
                    {
                        smoColumn.DataType = new Microsoft.SqlServer.Management.Smo.DataType();
                        smoColumn.DataType.SqlDataType = Microsoft.SqlServer.Management.Smo.SqlDataType.Binary;
                        // Timestamp values are 8 bytes, so sizeof(Int64) = 8 turns each such
                        // column into binary(8) and keeps its storage size.
                        smoColumn.DataType.MaximumLength = sizeof(Int64);
                    }
                }
            }

            // If the user does not want to have the materialized PK/UK columns to be created as PK/UK constraints
            // (for subscribers lacking PK/UK constraint generation capability) indexes must be strapped of their
            // type descriptor, and if concurrent snapshot is enabled, have their scriptnames modified so they
            // do not clash with the names of the indexes which will be created later on by the DRIGen job
            // We no longer do this for 2000+ subscribers - the index creation can occur after the snapshot is applied.

            if ((article.SchemaOption & CreationScriptOptions.PrimaryKeyUniqueKeyAsConstraints) == 0 &&
                m_TransSnapshotProvider.PublisherVersionIsShilohPlus &&
                !m_TransSnapshotProvider.PublisherVersionIsYukonPlus)
            {
                // This only runs for Shiloh-plus publishers below Yukon, and only when PK/UK are
                // not wanted as constraints.
                foreach (Microsoft.SqlServer.Management.Smo.Index smoIndex in smoTable.Indexes)
                {
                    // Diverts writing the index to a file until later on if this is concurrent snapshot.

                    if (m_TransSnapshotProvider.IsConcurrentSnapshotEnabled &&
                        smoIndex.IndexKeyType == Microsoft.SqlServer.Management.Smo.IndexKeyType.DriPrimaryKey)
                    {
                        // The name is "MSCCSPK_" followed by a 17-digit invariant-culture stamp
                        // from year down to milliseconds, so the renamed primary key does not
                        // clash with the index that DRI generation creates later.
                        smoIndex.ScriptName = "MSCCSPK_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                    }

                    // Clearing the key type makes a primary or unique key script as a plain index
                    // instead of as a constraint.
                    smoIndex.IndexKeyType = Microsoft.SqlServer.Management.Smo.IndexKeyType.None;
                }
            }
        }

        protected override ArticleScriptingBundle GetTrimmedArticleScriptingBundle(ArticleScriptingBundle articleScriptingBundle)
        {
            // Trimming changes the SMO object inside the bundle in place, and the same bundle is
            // returned.
            Article                                         article = (Article)((BaseArticleWrapper)articleScriptingBundle.article);

            // This check runs only in debug builds; release builds still reach the matching cases
            // of the switch below.
            System.Diagnostics.Debug.Assert(articleScriptingBundle.article.Type != ArticleOptions.LogBasedManualFilterProc &&
                                                   articleScriptingBundle.article.Type != ArticleOptions.IndexedViewLogBasedManualFilterProc &&
                                                   articleScriptingBundle.article.Type != ArticleOptions.LogBasedManualSyncView &&
                                                   articleScriptingBundle.article.Type != ArticleOptions.IndexedViewLogBasedManualSyncView &&
                                                   articleScriptingBundle.article.Type != ArticleOptions.LogBasedManualBoth &&
                                                   articleScriptingBundle.article.Type != ArticleOptions.IndexedViewLogBasedManualBoth,
                                    "User defined filter procedures shouldn't make it through the preparation phase.");

            // Perform the trim operation... Each case of the article.Type switch should enumerate
            // the complete list of all ArticleOptions, including all bitwise combinations of individual
            // options.  Or a more robust approach would be to base it on the following helper functions:
            //
            //    * article.IsTableArticle (bool)
            //    * article.IsStoredProcedureArticle (bool)
            //    * article.IsViewArticle (bool)
            //    * article.IsAggregateArticle (bool)
            //    * article.IsUserDefinedFunctionArticle (bool)

            switch (article.Type)
            {
                case ArticleOptions.LogBased:
                case ArticleOptions.LogBasedManualFilterProc:  // Not supported for personal subsriptions
                case ArticleOptions.LogBasedManualSyncView:    // Not supported for personal subsriptions
                case ArticleOptions.LogBasedManualBoth:        // Not supported for personal subsriptions
                case ArticleOptions.IndexedViewLogBased:
                case ArticleOptions.IndexedViewLogBasedManualFilterProc:  // Not supported for personal subsriptions
                case ArticleOptions.IndexedViewLogBasedManualSyncView:    // Not supported for personal subsriptions
                case ArticleOptions.IndexedViewLogBasedManualBoth:        // Not supported for personal subsriptions
                    // The SMO object must be a Table for log-based and indexed-view log-based
                    // articles, otherwise the cast throws.
                    TrimLogBasedArticleObjectForScripting(article, (Microsoft.SqlServer.Management.Smo.Table)articleScriptingBundle.smoObject);
                    break;

                case ArticleOptions.FunctionSchemaOnly:
                    TrimFunctionArticleObjectForScripting(article, (Microsoft.SqlServer.Management.Smo.UserDefinedFunction)articleScriptingBundle.smoObject);
                    break;

                case ArticleOptions.ViewSchemaOnly:
                case ArticleOptions.IndexedViewSchemaOnly:
                    TrimViewArticleObjectForScripting(article, (Microsoft.SqlServer.Management.Smo.View)articleScriptingBundle.smoObject);
                    break;

                case ArticleOptions.ProcExecution:
                case ArticleOptions.SerializableProcExecution:
                case ArticleOptions.ProcSchemaOnly:
                    TrimStoredProcedureArticleObjectForScripting(article, (Microsoft.SqlServer.Management.Smo.StoredProcedure)articleScriptingBundle.smoObject);
                    break;

                case ArticleOptions.AggregateSchemaOnly:
                    TrimAggregateArticleObjectForScripting(article, (Microsoft.SqlServer.Management.Smo.UserDefinedAggregate)articleScriptingBundle.smoObject);
                    break;

                default:
                    // Any article type not listed above stops scripting with an internal error.
                    throw new InternalErrorException(StringResources.UnexpectedArticleType, article.Type.ToString(CultureInfo.CurrentCulture));
            }

            return articleScriptingBundle;
        }

        #endregion

        #region Secondary member methods - Custom prescript generation

        protected override void DoCopyCustomSchemaCreationScriptPreprocessing(BaseArticleWrapper articleWrapper)
        {
            // The custom pre-script goes into the article's .sch file, which starts with the
            // standard header followed by the pre-creation command.
            string      strCustomPreScriptFilePath = ConstructArticleFilePath(articleWrapper, ".sch");

            SnapshotProvider.CreateEmptyUniCodeFileWithHeader(strCustomPreScriptFilePath);
            SnapshotProvider.PutCommandIntoScriptFile(articleWrapper.FormattedPreCreationCommand, strCustomPreScriptFilePath);

            ProcessGeneratedFile(new SnapshotFileProcessor.WorkItem(strCustomPreScriptFilePath));
        }

        #endregion

        #region Secondary member methods - Log based article scripts

        /// <summary>
        /// Returns true if the custom procs for the specified article should be generated as part of the schema.sch
        /// scripts, and not be copied over from destination object storage.
        /// </summary>
        /// <param name="article"></param>
        /// <returns></returns>
        private bool GenerateCustomProcedures(TransArticle article)
        {
            // Custom procedures are generated only for transactional publications that also have
            // the CustomProcedures schema option.
            return (TransPublication.Type == PublicationType.Transactional &&
                    ((article.SchemaOption & CreationScriptOptions.CustomProcedures) != 0));
        }

        private bool GeneratingConcurrentSnapshot
        {
            get
            {
                return (TransPublication.SnapshotMethod == InitialSyncType.ConcurrentChar ||
                        TransPublication.SnapshotMethod == InitialSyncType.ConcurrentNative);
            }
        }

        private void AppendConflictTableDeclarationsToSchScript(string strSchFilePath, BaseArticleWrapper article)
        {
            // Conflict tables are scripted only for Shiloh-plus publishers; for older publishers,
            // the .sch file is left unchanged.
            if (m_TransSnapshotProvider.PublisherVersionIsShilohPlus)
            {
                StreamWriter    stSchFile = null;

                try
                {
                    // The file is opened in append mode with Unicode encoding, matching the other
                    // writers to this file, so existing content is kept.
                    stSchFile = new StreamWriter(strSchFilePath, true, Encoding.Unicode);

                    ResultSetScriptWriter resultSetScriptWriter
                        = new ResultSetScriptWriter(stSchFile, /* ensureFinalCarriageReturnLineFeed */ true);

                    ScriptConflictTableCommandCreator commandCreator
                        = new ScriptConflictTableCommandCreator(
                                      article.Name,
                                      m_TransSnapshotProvider.m_BasePublication.Name,
                                      AuxiliaryPublisherConnection
                              );

                    // Each result set row returned by sp_scriptsubconflicttable is written to the
                    // .sch file.
                    ExecuteWithOptionalResults(commandCreator.CommandSetupDelegate, resultSetScriptWriter.ScriptResultSetDelegate);
                }
                finally
                {
                    // The writer is closed even when the query throws, which releases the file for
                    // later appends.
                    if (stSchFile != null)
                    {
                        stSchFile.Close();
                        stSchFile = null;
                    }
                }
            }
        }

        private void AppendTableSetOptionsToScript(Microsoft.SqlServer.Management.Smo.Table smoTable, string strScriptPath)
        {
            StreamWriter stScriptFile = null;

            try
            {
                stScriptFile = new StreamWriter(strScriptPath, true, Encoding.Unicode);

                // Nothing is written for pre-Shiloh publishers, but the file is still opened and
                // closed.
                if (m_TransSnapshotProvider.PublisherVersionIsShilohPlus)
                {
                    stScriptFile.WriteLine(smoTable.AnsiNullsStatus ? "SET ANSI_NULLS ON" : "SET ANSI_NULLS OFF");
                    stScriptFile.WriteLine("\r\ngo\r\n");
                }
            }
            finally
            {
                if (stScriptFile != null)
                {
                    stScriptFile.Close();
                    stScriptFile = null;
                }
            }
        }

        private void GenerateLogBasedArticleSchScript(Microsoft.SqlServer.Management.Smo.Scripter          scripter,
                                                      BaseArticleWrapper                    articleWrapper,
                                                      Microsoft.SqlServer.Management.Smo.Table smoTable)
        {
            TransArticle        transArticle = (TransArticle)((Article)articleWrapper);

            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".sch");
            // Permissions are scripted only with the .sch file and only when the article asks for
            // them.
            scripter.Options.Permissions = ((transArticle.SchemaOption & CreationScriptOptions.Permissions) == CreationScriptOptions.Permissions);

            PerformanceTimer perfTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                                                        String.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name),
                                                        "Scripting",
                                                        ".Sch Script Generation");

            // When an earlier file is reused, nothing is scripted, but the timer still stops and
            // the file still goes through ProcessGeneratedFile.
            if (!m_TransSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                // AnsiPadding is forced on only while the .sch file is written and is restored at
                // the end of this branch. When the file is reused, the option is never touched.
                Boolean origAnsiPadding = scripter.Options.AnsiPadding;
                scripter.Options.AnsiPadding = true;
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);
                SnapshotProvider.PutCommandIntoScriptFile(articleWrapper.FormattedPreCreationCommand, scripter.Options.FileName);

                // The table is scripted only when PrimaryObject is set. Otherwise, the file holds
                // just the header, the pre-creation command and any appended parts.
                if ((transArticle.SchemaOption & CreationScriptOptions.PrimaryObject) == CreationScriptOptions.PrimaryObject)
                {
                    scripter.ScriptWithList(new Microsoft.SqlServer.Management.Smo.SqlSmoObject[] {smoTable});
                }

                if (GenerateCustomProcedures(transArticle))
                {
                    // The table's ANSI_NULLS setting is written before the custom procedures so
                    // they are created under the same setting as the table.
                    AppendTableSetOptionsToScript(smoTable, scripter.Options.FileName);

                    CustomProcScriptingManager procScriptingManager =
                        new CustomProcScriptingManager(m_TransSnapshotProvider,
                                                       new SqlServerCustomProcCommandCreator((SnapshotProvider.IBaseTransArticle)articleWrapper, PublisherConnection),
                                                       GeneratingConcurrentSnapshot);

                    procScriptingManager.AppendCustomProceduresToScript(scripter.Options.FileName);
                }
                else if ((transArticle.SchemaOption & CreationScriptOptions.CustomProcedures) == CreationScriptOptions.CustomProcedures)
                {
                    // Custom procedures were requested, but the publication is not transactional,
                    // so only a message is logged.
                    LogMessage(StringResources.NoCustomProceduresForSnapshotPublication, transArticle.Name);
                }

                // Conflict table declarations always go at the end of the .sch file, after the
                // table and any custom procedures.
                AppendConflictTableDeclarationsToSchScript(scripter.Options.FileName, articleWrapper);

                scripter.Options.AnsiPadding = origAnsiPadding;
            }

            perfTimer.Stop();

            ProcessGeneratedFile(new String[] {String.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name),
                                               "Scripting",
                                               ".Sch Script Generation"},
                                 scripter.Options.FileName,
                                 ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_SCHEMAGEN));
            // The scripter is shared by all files of the article, so permissions are switched off
            // again and do not leak into the .idx, .dri and other scripts.
            scripter.Options.Permissions = false;
        }

        private void ScriptPrimaryKeyIndexForConcurrentSnapshot(Microsoft.SqlServer.Management.Smo.Index         primaryKeyIndex,
                                                                Microsoft.SqlServer.Management.Smo.Table         baseTable,
                                                                Microsoft.SqlServer.Management.Smo.Scripter scripter)
        {
            // Uses the script name of the primary key and the identifier quoted name of the base table as the sole basis for output
            // Will not support tryreusing logic because we want the final call to write out the.Idx file so it is done after all the
            // .inc/.pk/.pre postprocessing has been done

            String              strPrimaryKeyFullDDL;
            StringBuilder    sbColumns = new StringBuilder();
            // This flag puts ", " between column names but not before the first one.
            bool                fFirst = true;

            foreach (Microsoft.SqlServer.Management.Smo.IndexedColumn indexedColumn in primaryKeyIndex.IndexedColumns)
            {
                if (fFirst)
                {
                    fFirst = false;
                }
                else
                {
                    sbColumns.Append(", ");
                }

                sbColumns.Append(Utilities.SquareBracketQuoteIdentifier(indexedColumn.Name));
            }

            // For a clustered key on two columns, this gives "CREATE UNIQUE CLUSTERED INDEX
            // MSCCSPK_" plus the stamp, then ON and the quoted table name, then the two quoted
            // columns separated by ", ", and finally a go separator. The script name and schema
            // are preferred over the real ones when they are set, and the schema is left out when
            // SchemaQualify is off.
            strPrimaryKeyFullDDL =
                String.Format(CultureInfo.InvariantCulture,
                              @"CREATE UNIQUE {0}INDEX {1} ON {2}({3}){4}",
                              primaryKeyIndex.IsClustered ? "CLUSTERED " : "",
                              "MSCCSPK_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture),
                              Utilities.GetSquareBracketQuotedQualifiedName(Utilities.IsEmptyString(baseTable.ScriptName) ? baseTable.Name : baseTable.ScriptName,
                                                                       scripter.Options.SchemaQualify ? (Utilities.IsEmptyString(baseTable.ScriptSchema) ? baseTable.Schema : baseTable.ScriptSchema) : ""),
                              sbColumns.ToString(),
                              "\r\ngo\r\n");

            SnapshotProvider.PutCommandIntoScriptFile(strPrimaryKeyFullDDL, scripter.Options.FileName);
        }

        private void GenerateLogBasedArticleIdxScript(Microsoft.SqlServer.Management.Smo.Scripter          scripter,
                                                      BaseArticleWrapper                    articleWrapper,
                                                      Microsoft.SqlServer.Management.Smo.Table smoTable)
        {
            // The caller's target version is saved and put back at the end of the method. A lower
            // index target version is used only when neither index partitioning schemes nor XML
            // indexes are requested.
            Microsoft.SqlServer.Management.Smo.SqlServerVersion originalTargetVersion = scripter.Options.TargetServerVersion;

            if ((articleWrapper.SchemaOption & CreationScriptOptions.IndexPartitioningSchemes) != CreationScriptOptions.IndexPartitioningSchemes &&
                (articleWrapper.SchemaOption & CreationScriptOptions.XmlIndexes) != CreationScriptOptions.XmlIndexes)
            {
                scripter.Options.TargetServerVersion = IndexScriptingTargetVersion;
            }

            TransArticle                  transArticle = (TransArticle)((Article)articleWrapper);

            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".idx");

            PerformanceTimer perfTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                                                        String.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name),
                                                        "Scripting",
                                                        ".Idx Script Generation");

            if (!m_TransSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                // Key and index DRI are switched on only for the .idx file, because
                // GenerateArticleScripts turns DriAll off for the object definitions. They are
                // switched off again right after the indexes are scripted.
                scripter.Options.DriAllKeys = true;
                scripter.Options.DriIndexes = true;
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);

                if (smoTable.Indexes.Count > 0)
                {
                    // The array is sized to the index count and gets exactly one slot per index,
                    // including indexes marked as ignored.
                    var indexArray = new Microsoft.SqlServer.Management.Smo.SqlSmoObject[smoTable.Indexes.Count];
                    int i = 0;

                    foreach (Microsoft.SqlServer.Management.Smo.Index smoIndex in smoTable.Indexes)
                    {
                        if ((articleWrapper.SchemaOption & CreationScriptOptions.FileGroups) == CreationScriptOptions.FileGroups)
                        {
                            // The value is discarded; reading FileGroup makes SMO load that
                            // property before the index is scripted with filegroups enabled.
                            String dummy = smoIndex.FileGroup;
                        }

                        indexArray[i] = smoIndex;
                        i++;
                    }

                    scripter.ScriptWithList(indexArray);
                }

                scripter.Options.DriAllKeys = false;
                scripter.Options.DriIndexes = false;


                if ((articleWrapper.SchemaOption & CreationScriptOptions.Statistics) == CreationScriptOptions.Statistics)
                {
                    // Statistics go into the same .idx file, after the indexes.
                    ScriptStatistics(scripter, smoTable.Statistics);
                }
            }

            perfTimer.Stop();

            ProcessGeneratedFile(
                new String[] {String.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name),
                              "Scripting",
                              ".Idx Script Generation",
                              "Post File Generation Processing"
                             },
                scripter.Options.FileName,
                ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_IDXGEN));

            scripter.Options.TargetServerVersion = originalTargetVersion;
        }

        private void GenerateLogBasedArticleDriScript(Microsoft.SqlServer.Management.Smo.Scripter scripter,
                                                      BaseArticleWrapper articleWrapper,
                                                      Microsoft.SqlServer.Management.Smo.Table smoTable)
        {
            TransArticle transArticle = (TransArticle)((Article)articleWrapper);

            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".dri");

            PerformanceTimer perfTimer =
                m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                                String.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name),
                                "Scripting",
                                ".Dri Script Generation");

            // When the .dri file is reused, nothing below runs and DriAll stays as it was.
            if (!m_TransSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                int			count;
                Boolean     concurrentSnapshotEnabled = m_TransSnapshotProvider.IsConcurrentSnapshotEnabled;

                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);
                // DriAll is on only while this file is produced and is turned off again before the
                // branch ends.
                scripter.Options.DriAll = true;

                count = 0;
                // Only foreign keys are counted at this point; the count is reused later for
                // defaults and checks.
                count = smoTable.ForeignKeys.Count;

                if (count > 0)
                {
                    // A one-element array is reused so that each foreign key is scripted by itself
                    // with its own SchemaQualifyForeignKeysReferences setting.
                    var scriptObjects = new Microsoft.SqlServer.Management.Smo.SqlSmoObject[1];
                    System.Collections.ArrayList deferredForeignKeys = null;
                    String oldScriptFileName = null;

                    // We squirrel away the dri file to defer the foreign key creation if we're doing concurrentsnapshot

                    if (concurrentSnapshotEnabled)
                    {
                        oldScriptFileName = scripter.Options.FileName;
                        // With an empty file name and AppendToFile off, each ScriptWithList call
                        // only returns its script text and does not write to the .dri file, so
                        // foreign keys can be held back in concurrent snapshot mode.
                        scripter.Options.FileName = "";

                        deferredForeignKeys = new ArrayList();

                        scripter.Options.AppendToFile = false;
                    }

                    foreach (Microsoft.SqlServer.Management.Smo.ForeignKey smoFK in smoTable.ForeignKeys)
                    {
                        scriptObjects[0] = smoFK;
                        // The compare is case-sensitive and uses the invariant culture. A foreign
                        // key whose referenced schema equals the unspecified marker is scripted
                        // without a schema prefix.
                        if (String.Compare(smoFK.ScriptReferencedTableSchema, SmoScriptingManager.UnspecifiedSchemaIndicator, false, CultureInfo.InvariantCulture) == 0)
                        {
                            scripter.Options.SchemaQualifyForeignKeysReferences = false;
                        }
                        else
                        {
                            // We must fully schema qualify the foreign key table references when deferring foreign keys, because those DRI SQL
                            // statements will never execute in the proper schema. They must always be fully qualified.

                            scripter.Options.SchemaQualifyForeignKeysReferences = true;
                        }

                        // Just script the FK the normal way if we're not doing a concurrent snapshot
                        if (concurrentSnapshotEnabled)
                        {
                            // Each list entry holds the script text returned for a single foreign
                            // key.
                            deferredForeignKeys.Add(scripter.ScriptWithList(scriptObjects));
                        }
                        else
                        {
                            scripter.ScriptWithList(scriptObjects);
                        }
                    }

                    if (concurrentSnapshotEnabled)
                    {
                        // The file name and append mode must be restored before the default and
                        // check constraints are scripted and before ProcessGeneratedFile reads
                        // scripter.Options.FileName below.
                        scripter.Options.FileName = oldScriptFileName;
                        scripter.Options.AppendToFile = true;
                        // This cast requires a TransArticleWrapper whenever concurrent snapshot is
                        // enabled.
                        TransArticleWrapper wrapper = (TransArticleWrapper) articleWrapper;
                        wrapper.DeferredForeignKeysScript = deferredForeignKeys;
                    }
                }

                // The count restarts at the number of CHECK constraints, and the loop below adds
                // one for each default constraint that will be scripted. The array built from it
                // is filled by a second pass with exactly the same three conditions followed by
                // all checks, so both filters must stay identical or the fill runs past the end of
                // the array or leaves null slots.
                count = smoTable.Checks.Count;

                foreach (Microsoft.SqlServer.Management.Smo.Column smoColumn in smoTable.Columns)
                {
                    if (smoColumn.DefaultConstraint != null &&
                        !smoColumn.IgnoreForScripting &&
                        !smoColumn.DefaultConstraint.IgnoreForScripting)
                    {
                        count++;
                    }
                }

                if (count > 0)
                {
                    var scriptObjects = new Microsoft.SqlServer.Management.Smo.SqlSmoObject[count];
                    int i = 0;

                    // This filter must match the counting loop above word for word, because the
                    // array length came from that count.
                    foreach (Microsoft.SqlServer.Management.Smo.Column smoColumn in smoTable.Columns)
                    {
                        if (smoColumn.DefaultConstraint != null &&
                            !smoColumn.IgnoreForScripting &&
                            !smoColumn.DefaultConstraint.IgnoreForScripting)
                        {
                            scriptObjects[i] = smoColumn.DefaultConstraint;
                            i++;
                        }
                    }

                    foreach (Microsoft.SqlServer.Management.Smo.SqlSmoObject smoCheckObject in smoTable.Checks)
                    {
                        scriptObjects[i] = smoCheckObject;
                        i++;
                    }

                    // Yukon already automatically disables DRI statements only for non sysadmin connections, so we don't need to script the
                    // SET QUOTED_IDENTIFIER OFF statement. Pre-yukon this is controlled by whether or not the b_nonSysadmin parameter to setquotedidentifier is specified.

                    if (m_TransSnapshotProvider.PublisherVersionIsShilohPlus && smoTable.QuotedIdentifierStatus)
                    {
                        scripter.ScriptWithList(scriptObjects);
                    }
                    else
                    {
                        ScriptQuotedIdentifierOffObjects(scripter, scriptObjects);
                    }
                }

                scripter.Options.DriAll = false;
            }

            perfTimer.Stop();
            ProcessGeneratedFile(
                new String[] {String.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name),
                              "Scripting",
                              ".Dri Script Generation",
                              "Post File Generation Processing"},
                scripter.Options.FileName,
                ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_CNTGEN));
        }

        /// <summary>
        /// On Yukon-plus publishers, this follows the article's Identity schema option. On older
        /// publishers, identities are dropped only when the publication does not support queued
        /// subscriptions.
        /// </summary>
        private Boolean  ScriptWithoutIdentityProperty(Article article)
        {
            if (m_TransSnapshotProvider.PublisherVersionIsYukonPlus)
            {
                return ((article.SchemaOption & (CreationScriptOptions.Identity)) == 0);
            }
            else
            {
                // The feature wasn't available on pre-yukon publishers, so we no-op if
                // we db to see if no publication supports queued subs.

                return !m_TransSnapshotProvider.PublicationSupportsQueuedSubscriptions;
            }
        }

        private void GenerateTableArticleFtxScript(Microsoft.SqlServer.Management.Smo.Scripter          scripter,
                                                   BaseArticleWrapper                    articleWrapper,
                                                   Microsoft.SqlServer.Management.Smo.Table smoTable)
        {
            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".ftx");
            scripter.Options.FullTextIndexes = true;
            Microsoft.SqlServer.Management.Smo.SqlServerVersion originalTargetVersion = scripter.Options.TargetServerVersion;

            // As with indexes, the caller's target version is kept only when index partitioning
            // schemes are requested, and it is restored at the end.
            if ((articleWrapper.SchemaOption & CreationScriptOptions.IndexPartitioningSchemes) != CreationScriptOptions.IndexPartitioningSchemes)
            {
                scripter.Options.TargetServerVersion = FullTextIndexScriptingTargetVersion;
            }

            PerformanceTimer perfTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                                                        String.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name),
                                                        "Scripting",
                                                        ".Ftx Script Generation");

            if (!m_TransSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);

                // A missing full-text index, or one marked as ignored, leaves the .ftx file with
                // just its header.
                if (smoTable.FullTextIndex != null && !smoTable.FullTextIndex.IgnoreForScripting)
                {
                    var scriptObjects = new Microsoft.SqlServer.Management.Smo.SqlSmoObject[1];
                    scriptObjects[0] = smoTable.FullTextIndex;

                    // If concurrent snapshot we defer the unique index creation for the search key
                    // as well as deferring the full text index creation
                    if (m_TransSnapshotProvider.IsConcurrentSnapshotEnabled)
                    {
                        var deferredFTSstrings = new ArrayList(1);
                        // The file name is left empty so the full-text script is only returned as
                        // text and kept on the wrapper. The .idx generator, which runs next, sets
                        // its own file name, and the file processing at the end of this method is
                        // skipped in this mode.
                        scripter.Options.FileName = "";
                        deferredFTSstrings.Add(scripter.ScriptWithList(scriptObjects));
                        ((TransArticleWrapper) articleWrapper).DeferredFullTextIndexesScript = deferredFTSstrings;
                    }
                    else
                    {
                        // A full-text index requires a unique key index, and it is looked up here
                        // by the name the full-text index records.
                        Microsoft.SqlServer.Management.Smo.Index searchKeyIndex = smoTable.Indexes[smoTable.FullTextIndex.UniqueIndexName];

                        // When creation is not deferred, the search key unique index goes into the
                        // .ftx file ahead of the full-text index and is then marked as ignored.
                        // That way the .idx step, which runs after this one, does not script it a
                        // second time. The array is then pointed back at the full-text index.
                        if (!(Boolean)m_SnapshotProvider.m_SnapshotGenerationAgent.m_DeferFullTextIndexCreation)
                        {
                            scriptObjects[0] = searchKeyIndex;
                            scripter.ScriptWithList(scriptObjects);
                            searchKeyIndex.IgnoreForScripting = true;
                            scriptObjects[0] = smoTable.FullTextIndex;
                        }

                        // We need to modify the full text index to use the generated script name of the search key index,
                        // if one has been generated (conflict/identity ranges).

                        if (!Utilities.IsEmptyString(searchKeyIndex.ScriptName))
                        {
                            // If the key index was given a different script name, the full-text
                            // index has to reference that name, or it would point at an index that
                            // does not exist on the subscriber.
                            smoTable.FullTextIndex.UniqueIndexName = searchKeyIndex.ScriptName;
                        }

                        scripter.ScriptWithList(scriptObjects);
                    }
                }
            }

            scripter.Options.FullTextIndexes = false;

            perfTimer.Stop();

            // In concurrent snapshot mode, the full-text script lives only on the wrapper and no
            // file is written, so file processing is skipped.
            if (!m_TransSnapshotProvider.IsConcurrentSnapshotEnabled)
            {
                ProcessGeneratedFile(
                    new String[] {String.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name),
                                "Scripting",
                                ".Ftx Script Generation",
                                "Post File Generation Processing"},
                    scripter.Options.FileName
                    );
            }

            scripter.Options.TargetServerVersion = originalTargetVersion;
        }

        /// <summary>
        /// Extended properties of non-ignored indexes and foreign keys are scripted as text and
        /// then marked as ignored, so the .xpp step that follows does not emit them again. The list
        /// is stored only when it is not empty.
        /// </summary>
        private void GenerateDeferredExtendedPropertyScriptList(Microsoft.SqlServer.Management.Smo.Scripter scripter, TransArticleWrapper article, Microsoft.SqlServer.Management.Smo.Table smoTable)
        {
            var propertyStrings = new ArrayList();

            foreach (Microsoft.SqlServer.Management.Smo.Index smoIndex in smoTable.Indexes)
            {
                if (!smoIndex.IgnoreForScripting)
                {
                    foreach (Microsoft.SqlServer.Management.Smo.ExtendedProperty smoProperty in smoIndex.ExtendedProperties)
                    {
                        propertyStrings.Add(ScriptOneExtendedProperty(scripter, smoProperty));
                        smoProperty.IgnoreForScripting = true;
                    }
                }
            }

            {
                foreach (Microsoft.SqlServer.Management.Smo.ForeignKey smoFK in smoTable.ForeignKeys)
                {
                    if (!smoFK.IgnoreForScripting)
                    {
                        foreach (Microsoft.SqlServer.Management.Smo.ExtendedProperty smoProperty in smoFK.ExtendedProperties)
                        {
                            propertyStrings.Add(ScriptOneExtendedProperty(scripter, smoProperty));
                            smoProperty.IgnoreForScripting = true;
                        }
                    }
                }

                if (propertyStrings.Count > 0)
                {
                    article.DeferredExtendedPropertiesScript = propertyStrings;
                }
            }
        }

        private void GenerateLogBasedArticleScripts(ArticleScriptingBundle articleScriptingBundle)
        {
            Microsoft.SqlServer.Management.Smo.Scripter     scripter = articleScriptingBundle.scripter;
            Microsoft.SqlServer.Management.Smo.Table         smoTable = (Microsoft.SqlServer.Management.Smo.Table)articleScriptingBundle.smoObject;
            BaseArticleWrapper                          articleWrapper = (BaseArticleWrapper)articleScriptingBundle.article;
            Article                                     article = (Article )articleWrapper;

            // If the article is using binary types in place of text types, script without identity property.
            if (ScriptWithoutIdentityProperty(article))
            {
                scripter.Options.NoIdentities = true;
            }

            // The .sch file comes first. The .ftx, .idx, .dri, trigger and .xpp files follow in
            // this order, and the .ftx step must come before .idx.
            GenerateLogBasedArticleSchScript(scripter, articleWrapper, smoTable);

            // Script out the a) indexes, b) defaults/fks/checks, c) triggers and d) xpp, with filters disabled at all times

            if ((article.SchemaOption & CreationScriptOptions.FullTextIndex) != 0)
            {
                // Must do this as a single SmoScriptingObject
                GenerateTableArticleFtxScript(scripter, articleWrapper, smoTable);
            }

            // This must run after the .ftx step, because that step can mark the full-text search
            // key index as ignored.
            GenerateLogBasedArticleIdxScript(scripter, articleWrapper, smoTable);

            // The .dri file is produced only when at least one of foreign keys, checks or defaults
            // is requested.
            if ((article.SchemaOption & (CreationScriptOptions.DriForeignKeys | CreationScriptOptions.DriChecks | CreationScriptOptions.DriDefaults)) != 0)
            {
                GenerateLogBasedArticleDriScript(scripter, articleWrapper, smoTable);
            }

            if ((article.SchemaOption & CreationScriptOptions.UserTriggers) != 0)
            {
                GenerateTableArticleTrgScript(scripter, articleWrapper, smoTable);
            }

            if ((article.SchemaOption & CreationScriptOptions.ExtendedProperties) != 0)
            {
                // GenerateTableArticleXppScript is called whether or not concurrent snapshot is
                // enabled.
                if (m_TransSnapshotProvider.IsConcurrentSnapshotEnabled)
                {
                    // In concurrent mode, index and foreign key properties are deferred along with
                    // their objects. This has to run before the .xpp script, because it marks
                    // those properties as ignored.
                    GenerateDeferredExtendedPropertyScriptList(scripter, (TransArticleWrapper) articleWrapper, smoTable);
                }

                GenerateTableArticleXppScript(scripter, articleWrapper, smoTable);
            }
        }

        protected override void GenerateArticleScripts(ArticleScriptingBundle articleScriptingBundle)
        {
            Microsoft.SqlServer.Management.Smo.Scripter     scripter = articleScriptingBundle.scripter;
            Article                                     article = (Article)((BaseArticleWrapper)articleScriptingBundle.article);

            LogMessage(StringResources.GeneratingSchemaScripts, articleScriptingBundle.article.Name);

            // Do not replicate any declarative referential integrity in the object definition - Completely overrides all DRI available in scripter.
            // We allow DRI to be scripted into individual script files in order for them to hit distribution and get on the subscriber
            // Also, materialized WITH_* views (whether of the logbased type or schema only types) have their DRI cleared out
            // So this is being turned off here for ALL article types.
            scripter.Options.DriAll = false;

            // Objects from individual article scripts are always appending to the file.
            scripter.Options.AppendToFile = true;

            // Do not use filegroup references in the object definition - Completely overrides all filegroup use in scripter
            scripter.Options.NoFileGroup =
                (((article.SchemaOption & CreationScriptOptions.FileGroups)) == CreationScriptOptions.FileGroups) ? false : true;

            // Collation is scripted only when the Collation schema option is set.
            scripter.Options.NoCollation =
                (((article.SchemaOption & CreationScriptOptions.Collation) != 0)) ? false : true;

            // Only create the primary object itself and not any dependent objects (including dbo schema creation) when you Script() directly
            // ScriptWithList will not also create dependent objects - we handle the workitems ourselves.
            scripter.Options.WithDependencies = false;

            // object should be placed on the destination owner
            scripter.Options.SchemaQualify = !Utilities.IsEmptyString(article.DestinationObjectOwner);

            // Do not script triggers(user and logbased engine), XP's or FTI until later
            // User triggers specified in schema options will be generated later
            // XP's specified in schema options will be generated later
            // FTI will be handled as a separate object later, so disable here for al types
            scripter.Options.Triggers = false;

            // Have to strip out the table partitioning scheme if the option is not set

            scripter.Options.NoTablePartitioningSchemes = ((article.SchemaOption & CreationScriptOptions.TablePartitioningScheme) == CreationScriptOptions.TablePartitioningScheme) ? false : true;
            scripter.Options.NoIndexPartitioningSchemes = ((article.SchemaOption & CreationScriptOptions.IndexPartitioningSchemes) == CreationScriptOptions.IndexPartitioningSchemes) ? false : true;

            // Bindings are always scripted, whatever the schema options say.
            scripter.Options.Bindings = true;

            // Do not script XML namespaces for the typed xml col's if specified
            scripter.Options.NoXmlNamespaces = ((article.SchemaOption & CreationScriptOptions.NoXmlSchemaCollections) == CreationScriptOptions.NoXmlSchemaCollections) ? true : false;

            // Suppress scripting of the UDT to its base type if the UserDefinedTypesToBaseTypes option is not set
            scripter.Options.ConvertUserDefinedDataTypesToBaseType =
              ((article.SchemaOption & CreationScriptOptions.UserDefinedTypesToBaseTypes) == 0) ? false : true;

            // Leave the names for default constraints, pk, uk and fk intact when scripting them.
            // However, in concurrent snapshot mode we defer the script-names of unique indexes and keys since they need to be created
            // sequentially - PK/UK's will have their script names etc handled for us

            scripter.Options.DriIncludeSystemNames = !m_TransSnapshotProvider.IsConcurrentSnapshotEnabled;

            // These cases must stay in line with the switch in GetTrimmedArticleScriptingBundle,
            // which has already trimmed the same object.
            switch (article.Type)
            {
                case ArticleOptions.LogBased:
                case ArticleOptions.LogBasedManualFilterProc:  // Not supported for personal subsriptions
                case ArticleOptions.LogBasedManualSyncView:    // Not supported for personal subsriptions
                case ArticleOptions.LogBasedManualBoth:        // Not supported for personal subsriptions
                case ArticleOptions.IndexedViewLogBased:
                case ArticleOptions.IndexedViewLogBasedManualFilterProc:  // Not supported for personal subsriptions
                case ArticleOptions.IndexedViewLogBasedManualSyncView:    // Not supported for personal subsriptions
                case ArticleOptions.IndexedViewLogBasedManualBoth:        // Not supported for personal subsriptions
                    GenerateLogBasedArticleScripts(articleScriptingBundle);
                    break;

                case ArticleOptions.FunctionSchemaOnly:
                    GenerateFunctionArticleScripts(articleScriptingBundle);
                    break;

                case ArticleOptions.ViewSchemaOnly:
                case ArticleOptions.IndexedViewSchemaOnly:
                    GenerateViewSchemaOnlyArticleScripts(articleScriptingBundle);
                    break;

                case ArticleOptions.ProcExecution:
                case ArticleOptions.SerializableProcExecution:
                case ArticleOptions.ProcSchemaOnly:
                    GenerateStoredProcedureArticleScripts(articleScriptingBundle);
                    break;

                case ArticleOptions.AggregateSchemaOnly:
                    GenerateAggregateArticleScripts(articleScriptingBundle);
                    break;

                default:
                    throw new InternalErrorException(StringResources.UnexpectedArticleType, article.Type.ToString(CultureInfo.CurrentCulture));
            }
        }

        #endregion

        #region Utility classes

        private class ScriptConflictTableCommandCreator: SqlDirectQueryManager
        {
            private string m_strArticle;
            private string m_strPublication;

            private ScriptConflictTableCommandCreator()
            {
            }

            public ScriptConflictTableCommandCreator(string strArticle, string strPublication, SqlConnection connection):
                base(connection)
            {
                m_strArticle = strArticle;
                m_strPublication = strPublication;
            }

            public override void CommandSetup(out SqlCommand command)
            {
                // Both parameters are nvarchar(128), so longer names are cut to that length by the
                // parameter size.
                command = new SqlCommand("sp_scriptsubconflicttable", m_Connection);

                command.CommandType = CommandType.StoredProcedure;

                var publicationNameParameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128);
                publicationNameParameter.Value = m_strPublication;

                var articleNameParameter = command.Parameters.Add("@article", SqlDbType.NVarChar, 128);
                articleNameParameter.Value = m_strArticle;
	        }
        }

        #endregion
	}
}
