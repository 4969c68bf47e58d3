/*
 * Prepares SMO objects for the snapshot's schema scripts and writes parts of those scripts
 * directly. GenerateObjectScripts routes each bundle. An article object with automatic scripting
 * goes to GenerateArticleScripts; otherwise its custom creation script is copied. A non-article
 * object is scripted only when GenerateSchemaScriptsForNonArticleObject agrees, and is logged when
 * it does not. The trimming methods for tables, views, functions, procedures and aggregates change
 * the SMO object in place. They set its script name and schema and mark parts with
 * IgnoreForScripting, following the article's SchemaOption and vertical partition, so they take
 * effect only if they run before the object is scripted. The remaining helpers wrap
 * Scripter.ScriptWithList to put SET QUOTED_IDENTIFIER batches into the scripter's output file, or
 * to leave SET ANSI_NULLS batches out of it.
 */
namespace Microsoft.SqlServer.Replication.Snapshot
{
    using System;
    using System.Collections.Specialized;
    using System.IO;
    using System.Text;

    using Microsoft.SqlServer.Management.Smo;

    internal abstract partial class SmoScriptingManager : BaseScriptingManager
    {
        /// <summary>
        /// IsArticleObject alone decides the cast: true casts the bundle's article to
        /// BaseArticleWrapper, false to NonArticleObjectWrapper. An article of the other wrapper
        /// type throws InvalidCastException at the cast.
        /// </summary>
        protected virtual void GenerateObjectScripts(SmoScriptingManager.ArticleScriptingBundle articleScriptingBundle)
        {
            if (articleScriptingBundle.article.IsArticleObject)
            {
                SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper = (SqlServerSnapshotProvider.BaseArticleWrapper)articleScriptingBundle.article;

                if (articleWrapper.SchemaScriptIsAutomaticallyGenerated)
                {
                    GenerateArticleScripts(articleScriptingBundle);
                }
                else
                {
                    // Scripting is disabled for the article: the .sch only holds the pre-creation command,
                    // and the user's creation script, if any, is copied beside it.
                    DoCopyCustomSchemaCreationScriptPreprocessing(articleWrapper);

                    // An empty CreationScript leaves nothing to copy, but the pre-creation
                    // preprocessing above has already run. The completion delegate is made for the
                    // article's name and the custom schema task.
                    if (!Utilities.IsEmptyString(articleWrapper.CreationScript))
                    {
                        CopyUserDefinedScript(
                            articleWrapper.CreationScript,
                            articleWrapper.ArticleFileSequenceNumber,
                            this.ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_CSTSCH));
                    }
                }
            }
            else
            {
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper = (SqlServerSnapshotProvider.NonArticleObjectWrapper)articleScriptingBundle.article;

                if (GenerateSchemaScriptsForNonArticleObject(nonArticleObjectWrapper))
                {
                    GenerateNonArticleObjectScripts(articleScriptingBundle);
                }
                else
                {
                    // A skipped non-article object gets no script; only its square-bracket quoted
                    // schema-qualified name and object type name are logged.
                    FullyQualifiedSmoObjectName nonArticleObjectName = new FullyQualifiedSmoObjectName(articleScriptingBundle.smoObject);
                    LogMessage(StringResources.DisregardingUnreferencedNonArticleObject,
                        Utilities.GetSquareBracketQuotedQualifiedName(nonArticleObjectName.Name, nonArticleObjectName.Schema),
                        nonArticleObjectName.ObjectTypeName);
                }
            }
        }

        /// <summary>
        /// Returning false makes GenerateObjectScripts log the object as disregarded instead of
        /// scripting it. This base version returns true, so only an override can skip objects.
        /// </summary>
        protected virtual bool GenerateSchemaScriptsForNonArticleObject(SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper)
        {
            return true;
        }

        /// <summary>
        /// Works through the table in a fixed order: columns, indexes and partition schemes, check
        /// constraints, foreign keys, triggers, then statistics. Each part is marked
        /// IgnoreForScripting when SchemaOption excludes it or when it uses a column left out of a
        /// vertical partition. The changes stay on the SMO objects and on article.SchemaOption
        /// after the method returns.
        /// </summary>
        protected virtual void DoCommonTableArticleCustomizations(Article article, Table smoTable)
        {
            ScriptUnderDestinationName(article, smoTable);

            // The replicated column list is only needed (and only asked for) for vertical partitions.
            Array replicatedColumns = new string[0];
            // Without a vertical partition the array stays empty. Every BinarySearch in this
            // method is behind a VerticalPartition test, and the index interpretation methods
            // receive the empty array.
            if (article.VerticalPartition)
            {
                replicatedColumns = ListReplicatedColumnsForArticle(article);
                // Sorting is a precondition of the Array.BinarySearch calls below, and both use
                // the default comparer. For example, with the sorted list {"A","B","C"}, "B" is
                // found at index 1, while "D" gives a negative result and so counts as
                // unpublished.
                Array.Sort(replicatedColumns);
            }

            //
            // Columns: unpublished columns, their default constraints and their bindings
            //
            foreach (Column smoColumn in smoTable.Columns)
            {
                if (article.VerticalPartition && Array.BinarySearch(replicatedColumns, smoColumn.Name) < 0)
                {
                    // An unpublished column also loses its default constraint. A constraint that
                    // is already ignored is neither logged nor changed again.
                    smoColumn.IgnoreForScripting = true;

                    if (smoColumn.DefaultConstraint != null && !smoColumn.DefaultConstraint.IgnoreForScripting)
                    {
                        LogMessage(StringResources.DefaultConstraintForUnpublishedColumn, smoTable.Schema, smoTable.Name, smoColumn.DefaultConstraint.Name, article.Name, smoColumn.Name);
                        smoColumn.DefaultConstraint.IgnoreForScripting = true;
                    }
                    // Bound defaults and rules on an unpublished column are only logged here. The
                    // bindings themselves are cleared by the checks below, because
                    // IgnoreForScripting is now true.
                    if (!Utilities.IsEmptyString(smoColumn.Default))
                    {
                        LogMessage(StringResources.DefaultBindingReferencesUnpublishedColumn, smoTable.Schema, smoTable.Name, smoColumn.Default, article.Name, smoColumn.Name);
                    }
                    if (!Utilities.IsEmptyString(smoColumn.Rule))
                    {
                        LogMessage(StringResources.RuleBindingReferencesUnpublishedColumn, smoTable.Schema, smoTable.Name, smoColumn.Rule, article.Name, smoColumn.Name);
                    }
                }

                // This runs for every column, published or not. With DefaultBindings or
                // RuleBindings off, no column keeps that binding in the script.
                if ((article.SchemaOption & CreationScriptOptions.DefaultBindings) == 0 || smoColumn.IgnoreForScripting)
                {
                    smoColumn.Default = "";
                    smoColumn.DefaultSchema = "";
                }
                if ((article.SchemaOption & CreationScriptOptions.RuleBindings) == 0 || smoColumn.IgnoreForScripting)
                {
                    smoColumn.Rule = "";
                    smoColumn.RuleSchema = "";
                }
            }

            //
            // Indexes and keys
            //
            if ((article.SchemaOption & CreationScriptOptions.TablePartitioningScheme) == CreationScriptOptions.TablePartitioningScheme &&
                (article.SchemaOption & CreationScriptOptions.IndexPartitioningSchemes) == 0 &&
                !Utilities.IsEmptyString(smoTable.PartitionScheme))
            {
                // A partitioned table keeps its clustered index on the partition scheme.
                LogMessage(StringResources.ForceIncludeIndexPartitioningSchemes, article.Name);
                // Example: TablePartitioningScheme is set, IndexPartitioningSchemes is clear and
                // the table has a PartitionScheme, so the index option is logged and ORed into the
                // article's SchemaOption. The index interpretation just below then sees it set.
                article.SchemaOption |= CreationScriptOptions.IndexPartitioningSchemes;
            }

            // Exactly one index pass runs, chosen by publisher version with the newest test first:
            // Yukon-plus, then Shiloh-plus, else Sphinx.
            if (m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus)
            {
                DoYukonCommonIndexSchemaOptionsInterpretation(article, smoTable, replicatedColumns);
            }
            else if (m_SqlServerSnapshotProvider.PublisherVersionIsShilohPlus)
            {
                DoShilohCommonIndexSchemaOptionsInterpretation(article, smoTable, replicatedColumns);
            }
            else
            {
                DoSphinxIndexSchemaOptionsInterpretation(article, smoTable, replicatedColumns);
            }

            if (article.VerticalPartition)
            {
                foreach (Index smoIndex in smoTable.Indexes)
                {
                    // Indexes that are already ignored, or that are not on a partition scheme,
                    // need no check. An index whose partitioning column is unpublished is kept but
                    // loses its PartitionScheme. The break limits this to one log line per index.
                    if (smoIndex.IgnoreForScripting || Utilities.IsEmptyString(smoIndex.PartitionScheme))
                    {
                        continue;
                    }

                    foreach (PartitionSchemeParameter smoPartitionSchemeParameter in smoIndex.PartitionSchemeParameters)
                    {
                        if (Array.BinarySearch(replicatedColumns, smoPartitionSchemeParameter.Name) < 0)
                        {
                            LogMessage(StringResources.PartitioningSchemeReferencesUnpublishedColumn, smoTable.Schema, smoTable.Name, smoIndex.Name, article.Name, smoPartitionSchemeParameter.Name);
                            smoIndex.PartitionScheme = "";
                            break;
                        }
                    }
                }
            }

            //
            // Check constraints
            //
            if ((article.SchemaOption & CreationScriptOptions.DriChecks) == 0 && !ForceIncludeCheckConstraintsForArticle(article))
            {
                // With DriChecks off and no forced inclusion, every check constraint is dropped,
                // whatever columns it uses.
                foreach (Check smoCheck in smoTable.Checks)
                {
                    smoCheck.IgnoreForScripting = true;
                }
            }
            else if (article.VerticalPartition)
            {
                // These fields are member state read by
                // CheckIfCheckConstraintReferencesUnpublishedColumns, so they must be filled
                // before the loop. They keep this table's values after the method returns.
                m_CurrentCheckConstraintColumnsAnalysisParameters.sortedReplicatedColumns = replicatedColumns;
                m_CurrentCheckConstraintColumnsAnalysisParameters.baseTableName = smoTable.Name;
                m_CurrentCheckConstraintColumnsAnalysisParameters.baseTableSchema = smoTable.Schema;
                m_CurrentCheckConstraintColumnsAnalysisParameters.article = article;

                foreach (Check smoCheck in smoTable.Checks)
                {
                    if (!smoCheck.IgnoreForScripting)
                    {
                        CheckIfCheckConstraintReferencesUnpublishedColumns(smoCheck);
                    }
                }
            }

            //
            // Foreign keys
            //
            foreach (ForeignKey smoForeignKey in smoTable.ForeignKeys)
            {
                // Only the referencing columns are tested against the published list. The break
                // gives one log line per foreign key, even when several of its columns are
                // unpublished.
                if ((article.SchemaOption & CreationScriptOptions.DriForeignKeys) == 0)
                {
                    smoForeignKey.IgnoreForScripting = true;
                }
                else if (article.VerticalPartition)
                {
                    foreach (ForeignKeyColumn smoForeignKeyColumn in smoForeignKey.Columns)
                    {
                        if (Array.BinarySearch(replicatedColumns, smoForeignKeyColumn.Name) < 0)
                        {
                            LogMessage(StringResources.ForeignKeyContainsUnpublishedReferencingColumn, smoTable.Schema, smoTable.Name, smoForeignKey.Name, article.Name, smoForeignKeyColumn.Name);
                            smoForeignKey.IgnoreForScripting = true;
                            break;
                        }
                    }
                }
            }

            //
            // Triggers
            //
            foreach (Trigger smoTrigger in smoTable.Triggers)
            {
                // System triggers are never scripted. An encrypted trigger is kept only on a
                // Yukon-plus publisher and only when its AssemblyName is non-empty; otherwise it
                // is logged and ignored.
                if (smoTrigger.IsSystemObject || (article.SchemaOption & CreationScriptOptions.UserTriggers) == 0)
                {
                    smoTrigger.IgnoreForScripting = true;
                }
                else if (smoTrigger.IsEncrypted &&
                    (!m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus || Utilities.IsEmptyString(smoTrigger.AssemblyName)))
                {
                    LogMessage(StringResources.EncryptedTriggerNotScripted, smoTrigger.Name, article.Name);
                    smoTrigger.IgnoreForScripting = true;
                }
            }

            //
            // Statistics: only those created by users, on published columns
            //
            foreach (Statistic smoStatistic in smoTable.Statistics)
            {
                // Statistics created by the server or by index creation are always left out. On a
                // vertical partition, a user-created statistic is also dropped as soon as one of
                // its columns is unpublished.
                if (smoStatistic.IsAutoCreated || smoStatistic.IsFromIndexCreation)
                {
                    smoStatistic.IgnoreForScripting = true;
                }
                else if (article.VerticalPartition)
                {
                    foreach (StatisticColumn smoStatisticColumn in smoStatistic.StatisticColumns)
                    {
                        if (Array.BinarySearch(replicatedColumns, smoStatisticColumn.Name) < 0)
                        {
                            LogMessage(StringResources.StatisticReferencesUnpublishedColumn, smoTable.Schema, smoTable.Name, smoStatistic.Name, article.Name, smoStatisticColumn.Name);
                            smoStatistic.IgnoreForScripting = true;
                            break;
                        }
                    }
                }
            }
        }

        // the article's object is scripted under the name and owner it has at the subscriber
        private static void ScriptUnderDestinationName(Article article, ScriptSchemaObjectBase smoObject)
        {
            // An empty destination name or owner leaves the SMO object's own name or schema in
            // place, so each can be overridden on its own.
            if (!Utilities.IsEmptyString(article.DestinationObjectName))
            {
                smoObject.ScriptName = article.DestinationObjectName;
            }
            if (!Utilities.IsEmptyString(article.DestinationObjectOwner))
            {
                smoObject.ScriptSchema = article.DestinationObjectOwner;
            }
        }

        protected virtual void TrimFunctionArticleObjectForScripting(Article article, UserDefinedFunction smoUserDefinedFunction)
        {
            ScriptUnderDestinationName(article, smoUserDefinedFunction);
        }

        protected virtual void TrimViewArticleObjectForScripting(Article article, View smoView)
        {
            ScriptUnderDestinationName(article, smoView);

            // View indexes are filtered only by the ClusteredIndexes and NonClusteredIndexes
            // options; there is no partition or column check for views here.
            foreach (Index smoIndex in smoView.Indexes)
            {
                if (smoIndex.IsClustered)
                {
                    if ((article.SchemaOption & CreationScriptOptions.ClusteredIndexes) == 0)
                    {
                        smoIndex.IgnoreForScripting = true;
                    }
                }
                else
                {
                    if ((article.SchemaOption & CreationScriptOptions.NonClusteredIndexes) == 0)
                    {
                        smoIndex.IgnoreForScripting = true;
                    }
                }
            }

            // View triggers follow the same rules as table triggers: system triggers are dropped,
            // and encrypted ones are dropped unless the publisher is Yukon-plus and AssemblyName
            // is set.
            foreach (Trigger smoTrigger in smoView.Triggers)
            {
                if (smoTrigger.IsSystemObject || (article.SchemaOption & CreationScriptOptions.UserTriggers) == 0)
                {
                    smoTrigger.IgnoreForScripting = true;
                }
                else if (smoTrigger.IsEncrypted &&
                    (!m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus || Utilities.IsEmptyString(smoTrigger.AssemblyName)))
                {
                    LogMessage(StringResources.EncryptedTriggerNotScripted, smoTrigger.Name, article.Name);
                    smoTrigger.IgnoreForScripting = true;
                }
            }
        }

        protected virtual void TrimStoredProcedureArticleObjectForScripting(Article article, StoredProcedure smoStoredProcedure)
        {
            ScriptUnderDestinationName(article, smoStoredProcedure);
        }

        protected virtual void TrimAggregateArticleObjectForScripting(Article article, UserDefinedAggregate smoUserDefinedAggregate)
        {
            ScriptUnderDestinationName(article, smoUserDefinedAggregate);
        }

        // The SET lines go into the scripter's file as batches of their own, in the UTF-16 text and "GO" separators
        // ScriptWithList uses, so both interleave in the one file.
        protected void ScriptQuotedIdentifierOnObjects(Scripter scripter, SqlSmoObject[] smoObjects)
        {
            ScriptObjectsAfterQuotedIdentifierSetting(scripter, smoObjects, "ON");
        }

        protected void ScriptQuotedIdentifierOffObjects(Scripter scripter, SqlSmoObject[] smoObjects)
        {
            // When scripting to a file, the file ends up as SET QUOTED_IDENTIFIER OFF, GO, the
            // object batches, then SET QUOTED_IDENTIFIER ON, GO.
            ScriptObjectsAfterQuotedIdentifierSetting(scripter, smoObjects, "OFF");

            // The scripts that follow in the snapshot expect the setting back on.
            if (!Utilities.IsEmptyString(scripter.Options.FileName))
            {
                WriteQuotedIdentifierSetting(scripter, "ON");
            }
        }

        private static void ScriptObjectsAfterQuotedIdentifierSetting(Scripter scripter, SqlSmoObject[] smoObjects, string setting)
        {
            // Without an output file there is nowhere to put a SET line. The objects are scripted
            // alone, and the batches ScriptWithList returns are discarded.
            if (Utilities.IsEmptyString(scripter.Options.FileName))
            {
                scripter.ScriptWithList(smoObjects);
                return;
            }

            WriteQuotedIdentifierSetting(scripter, setting);

            // AppendToFile is forced on so that ScriptWithList adds its batches after the SET line
            // instead of replacing the file. The finally restores the caller's value even if
            // scripting throws.
            bool appendToFile = scripter.Options.AppendToFile;
            scripter.Options.AppendToFile = true;
            try
            {
                scripter.ScriptWithList(smoObjects);
            }
            finally
            {
                scripter.Options.AppendToFile = appendToFile;
            }
        }

        private static void WriteQuotedIdentifierSetting(Scripter scripter, string setting)
        {
            StreamWriter scriptFileWriter = null;
            try
            {
                // Opens the file in append mode with Encoding.Unicode, which writes a byte order
                // mark only into an empty file. The writer is closed before the scripter writes
                // again, so the two never hold the file at the same time.
                scriptFileWriter = new StreamWriter(scripter.Options.FileName, true, Encoding.Unicode);
                scriptFileWriter.Write("SET QUOTED_IDENTIFIER " + setting);
                scriptFileWriter.Write("\r\nGO\r\n");
            }
            finally
            {
                if (scriptFileWriter != null)
                {
                    scriptFileWriter.Close();
                    scriptFileWriter = null;
                }
            }
        }

        // For subscribers that do not take SET ANSI_NULLS (SQL Server CE): the batches are scripted to strings and
        // written to the scripter's file without those statements.
        internal static void ScriptObjectWithoutAnsiNullSettings(Scripter scripter, SqlSmoObject[] smoObjects)
        {
            string fileName = scripter.Options.FileName;
            StringCollection batches;

            // A blank FileName makes ScriptWithList return the batches as strings instead of
            // writing them. The finally puts the name back even if scripting fails.
            scripter.Options.FileName = "";
            try
            {
                batches = scripter.ScriptWithList(smoObjects);
            }
            finally
            {
                scripter.Options.FileName = fileName;
            }

            // With no file name, the scripted batches are dropped and no file is touched.
            if (Utilities.IsEmptyString(fileName))
            {
                return;
            }

            StreamWriter scriptFileWriter = null;
            try
            {
                // The scripter's own AppendToFile setting decides whether the file is extended or
                // replaced.
                scriptFileWriter = new StreamWriter(fileName, scripter.Options.AppendToFile, Encoding.Unicode);
                foreach (string batch in batches)
                {
                    // A batch is skipped when, after leading whitespace, it begins with SET
                    // ANSI_NULLS in any letter case; for example, "  set ansi_nulls on" is
                    // skipped. Every other batch is written followed by a GO line.
                    if (batch.TrimStart().StartsWith("SET ANSI_NULLS", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    scriptFileWriter.Write(batch);
                    scriptFileWriter.Write("\r\nGO\r\n");
                }
            }
            finally
            {
                if (scriptFileWriter != null)
                {
                    scriptFileWriter.Close();
                    scriptFileWriter = null;
                }
            }
        }
    }
}
