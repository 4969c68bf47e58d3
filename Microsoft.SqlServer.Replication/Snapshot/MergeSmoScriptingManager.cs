/*
 * Generates the merge-replication schema script files for each published article with SMO's
 * Scripter, on top of the shared SmoScriptingManager flow. Before scripting,
 * GetTrimmedArticleScriptingBundle marks SMO objects that must stay out of the output as
 * IgnoreForScripting, such as identity-range checks, merge triggers tied to the article GUID and,
 * in some cases, default constraints. GenerateArticleScripts then sets common Scripter options and
 * dispatches by article type. For tables it writes the .sch file, then the .dri file, then
 * optional trigger and extended-property files, and always the conflict-table script. One Scripter
 * instance is shared by all these steps, so each step changes options and sets them back.
 * Publisher version flags on the merge snapshot provider decide which constraints are forced in
 * and which conflict-table manager is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Replication;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    #region MergeSmoScriptingManager Class

    /// <summary>
    /// Wrapper class for scripting input and output.
    /// </summary>
    internal class MergeSmoScriptingManager : SmoScriptingManager
    {
        #region Constructors

        /// <summary>
        /// The class is never expected to be constructed in the default manner.
        /// </summary>
        private MergeSmoScriptingManager()
        {
        }

        /// <summary>
        /// Constructor for the initialization of a MergeSmoScriptingManager instance.
        /// </summary>
        /// <param name="mergeSnapshotProvider">Instance of MergeSnapshotProvider to be used
        /// for the constructed instance's final operations in order to access the final
        /// Snapshot object creation necessities.</param>
        /// <exception cref="System.ArgumentNullException">Throw if the mergeSnapshotProvider
        /// parameter is unset (null).</exception>
        public MergeSmoScriptingManager(MergeSnapshotProvider mergeSnapshotProvider)
            : base(mergeSnapshotProvider)
        {
            // The base constructor has already received the same argument by this point; the check
            // keeps a null from being stored as the merge-typed provider that the overrides below
            // dereference.
            if (mergeSnapshotProvider == null)
            {
                throw (new System.ArgumentNullException("mergeSnapshotProvider"));
            }

            m_MergeSnapshotProvider = mergeSnapshotProvider;
        }

        #endregion

        #region Private Member Variables

        /// <summary>
        /// Same provider that was passed to the base class, kept with its merge type so merge-only
        /// members such as PublisherVersionIsShilohPlus, TryReusingGeneratedFile and m_Publication
        /// can be reached without casts.
        /// </summary>
        private MergeSnapshotProvider m_MergeSnapshotProvider;

        #endregion

        #region SmoScriptingManager Overridables

        /// <summary>
        /// Index scripts produced through the base flow use the .dri extension, the same one
        /// GenerateTableArticleDriScript gives a table article's index and constraint file.
        /// </summary>
        protected override string IndexScriptExtension
        {
            get
            {
                return ".dri";
            }
        }

        /// <summary>
        /// Progress for view index scripts is reported under the same task id that the table .dri
        /// step uses when it reports completion.
        /// </summary>
        protected override TaskID ViewIndexScriptTaskID
        {
            get
            {
                return TaskID.INITSYNC_TASK_CNTGEN;
            }
        }

        /// <summary>
        /// Merge specific.  Get columns that will be replicated.
        /// </summary>
        /// <param name="article">SQL Replication article</param>
        /// <returns>Array of the article's replicated columns</returns>
        protected override Array ListReplicatedColumnsForArticle(Article article)
        {
            // The cast requires a MergeArticle, and any other Article type raises
            // InvalidCastException here; the merge article itself decides which columns are
            // replicated.
            return ((MergeArticle)article).ListReplicatedColumns();
        }

        protected override bool ForceIncludePrimaryKeyForArticle(Article article)
        {
            // Forced inclusion is on only when the publisher is not Shiloh-plus; for newer
            // publishers the article's schema options decide. The unique and check constraint
            // overrides below apply the same test.
            return !m_MergeSnapshotProvider.PublisherVersionIsShilohPlus;
        }

        protected override bool ForceIncludeUniqueConstraintsForArticle(Article article)
        {
            return !m_MergeSnapshotProvider.PublisherVersionIsShilohPlus;
        }

        protected override bool ForceIncludeCheckConstraintsForArticle(Article article)
        {
            return !m_MergeSnapshotProvider.PublisherVersionIsShilohPlus;
        }

        protected override void DoSphinxIndexSchemaOptionsInterpretation(Article article, Table smoTable, Array replicatedColumns)
        {
            // Sphinx-level interpretation is delegated to the Shiloh routine, so both publisher
            // levels filter indexes by the same rules.
            this.DoShilohCommonIndexSchemaOptionsInterpretation(article, smoTable, replicatedColumns);
        }

        #endregion

        #region Table Scripting Functions

        /// <summary>
        /// Marks merge-managed parts of a table as IgnoreForScripting so later scripting of this
        /// table leaves them out. It changes the SMO objects in place and returns nothing.
        /// </summary>
        private void TrimTableArticleObjectForScripting(Article article, Table smoTable)
        {
            // Runs first so the merge-specific rules below act on the table state that the common
            // customizations leave behind.
            this.DoCommonTableArticleCustomizations(article, smoTable);

            foreach (Check smoCheck in smoTable.Checks)
            {
                // Compares the first 20 characters, the full length of the prefix,
                // case-sensitively; a check named repl_identity_range_ followed by anything
                // matches, while one starting with REPL_ does not.
                if (String.Compare(smoCheck.Name, 0, "repl_identity_range_", 0, 20, false, CultureInfo.InvariantCulture) == 0)
                {
                    smoCheck.IgnoreForScripting = true;
                }
            }

            if ((((article.SchemaOption & CreationScriptOptions.DriDefaults) == 0) && m_MergeSnapshotProvider.PublisherVersionIsShilohPlus))
            {
                //Determine all "Default" type Constraints and mark them to be IgnoreForScripting = true.
                //  There are two specific conditions to be met to make sure not to ignore the Default
                //  Constraints, the presence of the "CreationScriptOptions.DriDefaults" value flag indicating
                //  that Default Constraint should be scripted and if the publisher is SQL2KSP3+.  Row guid
                //  column defaults are always kept.

                foreach (Column smoColumn in smoTable.Columns)
                {
                    if ((smoColumn.DefaultConstraint != null) && (!smoColumn.RowGuidCol))
                    {
                        smoColumn.DefaultConstraint.IgnoreForScripting = true;
                    }
                }
            }

            // Built lazily, at most once per table, and only when a trigger passes the name tests
            // below, so tables without such triggers never read the article GUID.
            string articleGuidAsHexString = null;
            foreach (Trigger smoTableTrigger in smoTable.Triggers)
            {
                // Triggers already excluded by earlier trimming are skipped.
                if (!smoTableTrigger.IgnoreForScripting)
                {
                    int triggerNameLength = smoTableTrigger.Name.Length;
                    // Only two name lengths can match: a 4-character prefix plus 32 hex digits
                    // gives 36, and a name whose GUID starts at position 12 gives 12 + 32 = 44,
                    // matching the offsets used below.
                    if ((triggerNameLength == 36) ||
                        (triggerNameLength == 44))
                    {
                        // The ins_, upd_ and del_ prefixes count only when the trigger fires on
                        // that same action, while any name beginning MSmerge_ qualifies whatever
                        // its actions; all prefix checks are case-sensitive.
                        if (((smoTableTrigger.Insert) && (String.Compare(smoTableTrigger.Name, 0, "ins_", 0, 4, false, CultureInfo.InvariantCulture) == 0)) ||
                            ((smoTableTrigger.Update) && (String.Compare(smoTableTrigger.Name, 0, "upd_", 0, 4, false, CultureInfo.InvariantCulture) == 0)) ||
                            ((smoTableTrigger.Delete) && (String.Compare(smoTableTrigger.Name, 0, "del_", 0, 4, false, CultureInfo.InvariantCulture) == 0)) ||
                            (String.Compare(smoTableTrigger.Name, 0, "MSmerge_", 0, 8, false, CultureInfo.InvariantCulture) == 0))
                        {
                            if (articleGuidAsHexString == null)
                            {
                                // Guid.ToString() yields the dashed 8-4-4-4-12 form of 36
                                // characters; removing the four dashes leaves 32 hex digits,
                                // upper-cased with the invariant culture so they can be matched
                                // case-sensitively.
                                articleGuidAsHexString = ((MergeArticle)article).ArticleGuid.ToString().Replace("-", "").ToUpper(CultureInfo.InvariantCulture);
                            }

                            // The GUID may start right after a 4-character prefix or at position
                            // 12; for example ins_ followed by the 32 upper-case digits matches at
                            // offset 4. A trigger whose digits are lower-case or belong to another
                            // article is left for scripting.
                            if ((String.Compare(smoTableTrigger.Name, 4, articleGuidAsHexString, 0, 32, false, CultureInfo.InvariantCulture) == 0) ||
                                (String.Compare(smoTableTrigger.Name, 12, articleGuidAsHexString, 0, 32, false, CultureInfo.InvariantCulture) == 0))
                            {
                                smoTableTrigger.IgnoreForScripting = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the per-type trimming to the bundle's SMO object in place and returns the same
        /// bundle instance. Any type not listed falls to the default branch, which asserts in debug
        /// builds and throws InternalErrorException.
        /// </summary>
        protected override ArticleScriptingBundle GetTrimmedArticleScriptingBundle(ArticleScriptingBundle articleScriptingBundle)
        {
            Article article = (SqlServerSnapshotProvider.BaseArticleWrapper)articleScriptingBundle.article;

            switch (article.Type)
            {
                case ArticleOptions.TableBased:
                    // smoObject is cast to the SMO class that matches the article type, so a
                    // bundle whose object and type disagree fails here with InvalidCastException.
                    TrimTableArticleObjectForScripting(article, (Table)(articleScriptingBundle.smoObject));
                    break;
                case ArticleOptions.FunctionSchemaOnly:
                    TrimFunctionArticleObjectForScripting(article, (UserDefinedFunction)(articleScriptingBundle.smoObject));
                    break;
                case ArticleOptions.ViewSchemaOnly:
                case ArticleOptions.IndexedViewSchemaOnly:
                    TrimViewArticleObjectForScripting(article, (View)(articleScriptingBundle.smoObject));
                    break;
                case ArticleOptions.ProcSchemaOnly:
                    TrimStoredProcedureArticleObjectForScripting(article, (StoredProcedure)(articleScriptingBundle.smoObject));
                    break;
                default:
                    Debug.Assert(false, String.Format(CultureInfo.CurrentCulture, "Unexpected article type {0}", article.Type.ToString()));
                    throw (new InternalErrorException(StringResources.UnexpectedArticleType, article.Type.ToString(CultureInfo.CurrentCulture)));
            }

            //
            //Do nothing else...
            //

            return articleScriptingBundle;
        }

        /// <summary>
        /// Writes the .sch file holding the table's CREATE statement after the article's
        /// pre-creation command. When the provider can reuse an existing file nothing is scripted,
        /// but the timer still stops and the file still goes through ProcessGeneratedFile.
        /// </summary>
        private void GenerateTableArticleSchScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, Table smoTable)
        {
            //
            //Setup article specific Scripter options
            //

            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".sch");
            // Permissions follow the article's schema option for this file only; the flag is
            // cleared at the end of the method so later files scripted with the same Scripter do
            // not include them.
            scripter.Options.Permissions = (articleWrapper.SchemaOption & CreationScriptOptions.Permissions) == CreationScriptOptions.Permissions;

            //
            //Get perfmon counter object for timing
            //

            PerformanceTimer timer1 = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer("Article:" + String.Format(CultureInfo.InvariantCulture, "{0}", articleWrapper.Name), "Scripting", ".Sch Script Generation");

            //
            //Setup scripter to marshal script into File
            //

            if (!m_MergeSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                //
                //Do scripter setup...
                //

                bool priorPaddingOption = scripter.Options.AnsiPadding;
                // Native snapshots force ANSI padding on while scripting; the prior value was
                // saved just above and is put back after scripting.
                if (m_MergeSnapshotProvider.m_Publication.SnapshotMethod == SnapshotGenerationMethods.Native)
                {
                    scripter.Options.AnsiPadding = true;
                }
                // The file is created with a Unicode header first; because GenerateArticleScripts
                // turns AppendToFile on, the pre-creation command and then the table script are
                // appended after it in that order.
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);
                SnapshotProvider.PutCommandIntoScriptFile(articleWrapper.FormattedPreCreationCommand, scripter.Options.FileName);
                // A one-element list, so the table can go through either ScriptWithList or the
                // ANSI-null stripping helper.
                SqlSmoObject[] smoObjectsList = new SqlSmoObject[1] { smoTable };
                // Saved because the primary-key branch may lower the target version; it is
                // restored together with AnsiPadding.
                SqlServerVersion actualTargetVerstion = scripter.Options.TargetServerVersion;

                //
                //Adjust scripter options to make the script come out as desired...
                //

                if (m_MergeSnapshotProvider.ScriptDefaultConstraintsWithTableDefinition)
                {
                    // Default constraints go inside CREATE TABLE here; the .dri step tests the
                    // same provider flag and then leaves them out of its own list.
                    scripter.Options.DriDefaults = true;
                }

                if (m_MergeSnapshotProvider.ScriptPrimaryKeyWithTableDefinition)
                {
                    scripter.Options.DriPrimaryKey = true;

                    //Primary Key constraints may have same names as table and index creates for primary keys
                    //  are disallowed, (at least under this scripting configuration), so set the targeted
                    //  server version to get it to stop assuming that the column id on the index has to be specified...
                    scripter.Options.TargetServerVersion = SqlServerVersion.Version80;
                }

                // The stripping helper is used only with the single-object list built above, which
                // the assertion checks.
                if (m_MergeSnapshotProvider.StripAnsiNullsSettingsFromScripts)
                {
                    Debug.Assert(smoObjectsList.Length == 1);
                    SmoScriptingManager.ScriptObjectWithoutAnsiNullSettings(scripter, smoObjectsList);
                }
                else
                {
                    scripter.ScriptWithList(smoObjectsList);
                }

                //Restore the scripter environment to account for the adjustments that were made to create the desired scripts.  This may not be
                //  required but it is being done just to be as consistent as possible...
                if (m_MergeSnapshotProvider.ScriptDefaultConstraintsWithTableDefinition)
                {
                    //Required for proper restoration of possible state on entry...
                    scripter.Options.DriDefaults = false;
                }

                // The primary-key indexes are already in the .sch output, and they are marked
                // IgnoreForScripting only after scripting so they still appear in the table
                // definition. They carry that flag into the .dri step, whose full-text branch
                // checks it on the backing unique index.
                if (m_MergeSnapshotProvider.ScriptPrimaryKeyWithTableDefinition)
                {
                    scripter.Options.DriPrimaryKey = false;

                    //Loop to set all the Primary keys to be marked as IgnoreForScripting after the script generation is complete...
                    foreach (Index smoIndex in smoTable.Indexes)
                    {
                        if (smoIndex.IndexKeyType == IndexKeyType.DriPrimaryKey)
                        {
                            smoIndex.IgnoreForScripting = true;
                        }
                    }
                }

                //
                //Restore scripter's overhead options...
                //

                scripter.Options.AnsiPadding = priorPaddingOption;
                // Put back so the Scripter leaves this method with the padding and target version
                // it came in with.
                scripter.Options.TargetServerVersion = actualTargetVerstion;
            }

            //Done generating file...
            timer1.Stop();

            // Post-processing runs whether the file was new or reused, and completion is reported
            // under the schema-generation task id.
            ProcessGeneratedFile(new string[] { "Article:" + String.Format(CultureInfo.InvariantCulture, "{0}", articleWrapper.Name), "Scripting", ".Sch Script Generation", "Post File Generation Processing" }, scripter.Options.FileName, ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_SCHEMAGEN));
            scripter.Options.Permissions = false;
        }

        /// <summary>
        /// Scripts the merge conflict table for the article. Shiloh-plus publishers use the Shiloh
        /// manager and all others the Sphinx one; both get the same provider, Scripter, article and
        /// table and are driven by one DoConflictTableScripting call.
        /// </summary>
        private void GenerateTableArticleCftScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, Table smoTable)
        {
            IMergeConflictTableScriptingManager mergeConflictTableScriptingManager;
            if (m_MergeSnapshotProvider.PublisherVersionIsShilohPlus)
            {
                mergeConflictTableScriptingManager = new ShilohMergeConflictTableScriptingManager(m_MergeSnapshotProvider, scripter, articleWrapper, smoTable);
            }
            else
            {
                mergeConflictTableScriptingManager = new SphinxMergeConflictTableScriptingManager(m_MergeSnapshotProvider, scripter, articleWrapper, smoTable);
            }
            mergeConflictTableScriptingManager.DoConflictTableScripting();
        }

        /// <summary>
        /// Appends each foreign key not marked IgnoreForScripting to the current script file as
        /// hand-written ALTER TABLE ... ADD ... FOREIGN KEY ... REFERENCES text, each ending in a
        /// go line, in place of SMO output. The file name comes from the Scripter, so the caller
        /// must already have set it and written the header; the table name uses ScriptName and
        /// ScriptSchema when set.
        /// </summary>
        private void ScriptForeignKeysInSQLCEDaytonaCompatibleFormat(Scripter scripter, Table smoTable)
        {
            string smoTableName;

            // Declared outside the try so the finally block can close whatever was opened, even
            // when writing fails midway.
            StreamWriter scriptFileWriter = null;
            try
            {
                //Construct...
                string articleFullyQualifiedName = Utilities.GetSquareBracketQuotedQualifiedName(
                    Utilities.IsEmptyString(smoTable.ScriptName) ? smoTable.Name : smoTable.ScriptName,
                    Utilities.IsEmptyString(smoTable.ScriptSchema) ? smoTable.Schema : smoTable.ScriptSchema);

                smoTableName = null;

                //Prep output file...
                scriptFileWriter = new StreamWriter(scripter.Options.FileName, true, System.Text.Encoding.Unicode);

                bool firstColumn;
                // Referenced key columns are read from the live publisher database, looked up by
                // the referenced table's real name and schema, not its script names.
                TableCollection allLiveTables = m_SmoServer.Databases[m_SnapshotProvider.m_SnapshotGenerationAgent.PublisherDatabase].Tables;

                //Go generate the output based on all the pertinent information of the table's Foreign Keys...
                foreach (ForeignKey smoForeignKey in smoTable.ForeignKeys)
                {
                    if (!smoForeignKey.IgnoreForScripting)
                    {
                        scriptFileWriter.Write("ALTER TABLE {0} ADD", articleFullyQualifiedName);

                        // System-named keys get no CONSTRAINT clause, so the target server names
                        // the constraint itself.
                        if (!smoForeignKey.IsSystemNamed)
                        {
                            scriptFileWriter.Write(" CONSTRAINT {0}", Utilities.SquareBracketQuoteIdentifier(smoForeignKey.Name));
                        }

                        scriptFileWriter.WriteLine();
                        scriptFileWriter.WriteLine("    FOREIGN KEY");
                        scriptFileWriter.WriteLine("    (");

                        // firstColumn puts a comma and newline before every column except the
                        // first; for columns a and b this writes two indented lines with a comma
                        // ending the first.
                        firstColumn = true;
                        foreach (ForeignKeyColumn smoForeignKeyColumn in smoForeignKey.Columns)
                        {
                            if (firstColumn == false)
                            {
                                scriptFileWriter.WriteLine(",");
                            }
                            else
                            {
                                firstColumn = false;
                            }

                            scriptFileWriter.Write("        ");
                            scriptFileWriter.Write(Utilities.SquareBracketQuoteIdentifier(smoForeignKeyColumn.Name));
                        }

                        scriptFileWriter.WriteLine();
                        // The REFERENCES target uses the script name when one is set. Its schema
                        // is empty when ScriptReferencedTableSchema equals
                        // UnspecifiedSchemaIndicator, otherwise it is the script schema or, if
                        // that is empty, the real one.
                        smoTableName = Utilities.GetSquareBracketQuotedQualifiedName(Utilities.IsEmptyString(smoForeignKey.ScriptReferencedTable) ? smoForeignKey.ReferencedTable : smoForeignKey.ScriptReferencedTable,
                            String.Compare(smoForeignKey.ScriptReferencedTableSchema, UnspecifiedSchemaIndicator, false, CultureInfo.InvariantCulture) == 0 ? String.Empty : Utilities.IsEmptyString(smoForeignKey.ScriptReferencedTableSchema) ? smoForeignKey.ReferencedTableSchema : smoForeignKey.ScriptReferencedTableSchema);
                        scriptFileWriter.WriteLine("    ) REFERENCES {0} (", smoTableName);

                        firstColumn = true;
                        // The referenced columns are the indexed columns of the index named by
                        // ReferencedKey on the referenced table, in index order, so they pair with
                        // the foreign-key columns written above.
                        foreach (IndexedColumn smoIndexedColumn in (allLiveTables[smoForeignKey.ReferencedTable, smoForeignKey.ReferencedTableSchema]).Indexes[smoForeignKey.ReferencedKey].IndexedColumns)
                        {
                            if (firstColumn == false)
                            {
                                scriptFileWriter.WriteLine(",");
                            }
                            else
                            {
                                firstColumn = false;
                            }

                            scriptFileWriter.Write("        ");
                            scriptFileWriter.Write(Utilities.SquareBracketQuoteIdentifier(smoIndexedColumn.Name));
                        }

                        scriptFileWriter.WriteLine();
                        scriptFileWriter.WriteLine("    )");
                        // Cascade clauses are written only for Shiloh-plus publishers, and only
                        // for actions set to Cascade; every other action writes no clause.
                        if (m_MergeSnapshotProvider.PublisherVersionIsShilohPlus)
                        {
                            if (smoForeignKey.DeleteAction == ForeignKeyAction.Cascade)
                            {
                                scriptFileWriter.WriteLine("    ON DELETE CASCADE");
                            }

                            if (smoForeignKey.UpdateAction == ForeignKeyAction.Cascade)
                            {
                                scriptFileWriter.WriteLine("    ON UPDATE CASCADE");
                            }
                        }
                        // Each key ends with its own go separator, so every ALTER TABLE runs as a
                        // separate batch.
                        scriptFileWriter.Write("\r\ngo\r\n");
                    }
                }
            }
            finally
            {
                if (scriptFileWriter != null)
                {
                    // Close flushes the appended text; it runs even when an exception escapes the
                    // loop.
                    scriptFileWriter.Close();
                    scriptFileWriter = null;
                }
            }
        }

        /// <summary>
        /// Writes the .dri file in this order: indexes and, for native snapshots, the key
        /// constraints this article references; then the full-text index, foreign keys, default and
        /// check constraints, and optionally statistics. A reusable file skips all scripting but is
        /// still post-processed, with completion reported under the CNTGEN task id.
        /// </summary>
        private void GenerateTableArticleDriScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, Table smoTable)
        {
            //
            //Setup article specific Scripter options
            //

            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".dri");

            //
            //Get perfmon counter object for timing
            //

            PerformanceTimer timer1 = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer("Article:" + String.Format(CultureInfo.InvariantCulture, "{0}", articleWrapper.Name), "Scripting", ".Dri Script Generation");

            //
            //Setup scripter to marshal script into File
            //

            if (!m_MergeSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                //
                //Do scripter setup...
                //

                scripter.Options.DriAll = true;
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);

                // The array is sized before it is filled: one slot per index plus, for native
                // snapshots, one per referenced key constraint. The loops below fill it in the
                // same order and under the same condition, so 3 indexes and 2 key constraints give
                // 5 slots.
                int targetCount = 0;

                //Indexes and Key Constraints are scripted out in a single go as to allow for optimized scripting...
                targetCount += smoTable.Indexes.Count;

                //Count up the key constraints, (if native snapshot), that are supposed to be scripted along with the base article's constraints...
                if ((m_MergeSnapshotProvider.m_Publication.SnapshotMethod == SnapshotGenerationMethods.Native) && (articleWrapper.KeyConstraintsReferencedByThisArticle != null))
                {
                    targetCount += articleWrapper.KeyConstraintsReferencedByThisArticle.Count;
                }

                // With no indexes and no key constraints, no ScriptWithList call is made for this
                // group.
                if (targetCount > 0)
                {
                    //Create list of objects to script in one big go...
                    SqlSmoObject[] smoObjectsList = new SqlSmoObject[targetCount];
                    int objectIndex = 0;

                    //The first group collected are all the indexes...
                    foreach (Index smoIndex in smoTable.Indexes)
                    {
                        smoObjectsList[objectIndex] = smoIndex;
                        objectIndex++;
                    }

                    //Queue up the key constraints, (if native snapshot), that are supposed to be scripted along with the base article's constraints...
                    if ((m_MergeSnapshotProvider.m_Publication.SnapshotMethod == SnapshotGenerationMethods.Native) && (articleWrapper.KeyConstraintsReferencedByThisArticle != null))
                    {
                        foreach (SqlSmoObject smoKeyConstraint in articleWrapper.KeyConstraintsReferencedByThisArticle)
                        {
                            smoObjectsList[objectIndex] = smoKeyConstraint;
                            objectIndex++;
                        }
                    }

                    SqlServerVersion smoTargetVersionWorkingCopy = scripter.Options.TargetServerVersion;
                    // The target version is lowered to IndexScriptingTargetVersion only when
                    // neither index partitioning schemes nor XML indexes are requested, and is
                    // restored right after scripting.
                    if (((articleWrapper.SchemaOption & CreationScriptOptions.IndexPartitioningSchemes) != CreationScriptOptions.IndexPartitioningSchemes) &&
                        ((articleWrapper.SchemaOption & CreationScriptOptions.XmlIndexes) != CreationScriptOptions.XmlIndexes))
                    {
                        scripter.Options.TargetServerVersion = IndexScriptingTargetVersion;
                    }

                    //Script the safely combinable Index and Key Constraint SMO objects in one big go...
                    scripter.ScriptWithList(smoObjectsList);
                    scripter.Options.TargetServerVersion = smoTargetVersionWorkingCopy;

                    // Reset because targetCount is reused below for the foreign-key and constraint
                    // counts.
                    targetCount = 0;
                }

                //
                //Determine if there is a full-text index on the table, if so script it
                //

                if ((smoTable.FullTextIndex != null) && (!smoTable.FullTextIndex.IgnoreForScripting))
                {
                    // The unique index that backs the full-text index is found by name among the
                    // table's indexes.
                    Index smoIndex = smoTable.Indexes[smoTable.FullTextIndex.UniqueIndexName];

                    //
                    // Only script the full-text index here when its unique index
                    //   is not ignored for scripting.
                    //
                    if (!smoIndex.IgnoreForScripting)
                    {
                        SqlSmoObject[] smoObjectsList = new SqlSmoObject[1] { smoTable.FullTextIndex };
                        scripter.ScriptWithList(smoObjectsList);
                    }
                }

                //
                //Generate [ProcessTable] Foreign Key...
                //

                targetCount = smoTable.ForeignKeys.Count;
                if (targetCount > 0)
                {
                    // When PublicationIsSQLCEDaytonaSubscribersCompatible is set, foreign keys are
                    // written as hand-built text; otherwise SMO scripts them.
                    if (m_MergeSnapshotProvider.PublicationIsSQLCEDaytonaSubscribersCompatible)
                    {
                        ScriptForeignKeysInSQLCEDaytonaCompatibleFormat(scripter, smoTable);
                    }
                    else
                    {
                        // One single-slot list is reused, and each key is scripted on its own so
                        // SchemaQualifyForeignKeysReferences can differ from key to key.
                        SqlSmoObject[] smoObjectsList = new SqlSmoObject[1] { null };
                        foreach (ForeignKey smoForeignKey in smoTable.ForeignKeys)
                        {
                            smoObjectsList[0] = smoForeignKey;
                            // Keys whose referenced schema equals UnspecifiedSchemaIndicator are
                            // scripted with schema qualification of references turned off; all
                            // other keys turn it on.
                            if (String.Compare(smoForeignKey.ScriptReferencedTableSchema, UnspecifiedSchemaIndicator, false, CultureInfo.InvariantCulture) == 0)
                            {
                                scripter.Options.SchemaQualifyForeignKeysReferences = false;
                            }
                            else
                            {
                                scripter.Options.SchemaQualifyForeignKeysReferences = true;
                            }
                            scripter.ScriptWithList(smoObjectsList);
                        }
                    }
                }

                //
                //Generate [ProcessTable] Check Constraints

                targetCount = smoTable.Checks.Count;
                // When defaults are not in the table definition, each column that has a default
                // constraint and is not itself IgnoreForScripting adds a slot; 2 checks and 3 such
                // columns give 5 slots, defaults first, then checks.
                if (m_MergeSnapshotProvider.ScriptDefaultConstraintsWithTableDefinition == false)
                {
                    foreach (Column smoColumn in smoTable.Columns)
                    {
                        if ((smoColumn.DefaultConstraint != null) && (!smoColumn.IgnoreForScripting))
                        {
                            targetCount++;
                        }
                    }
                }
                if (targetCount > 0)
                {
                    SqlSmoObject[] smoObjectsList = new SqlSmoObject[targetCount];
                    targetCount = 0;

                    // The fill uses the same condition as the count above, so every slot is used
                    // and none is written past the end.
                    if (m_MergeSnapshotProvider.ScriptDefaultConstraintsWithTableDefinition == false)
                    {
                        foreach (Column smoColumn in smoTable.Columns)
                        {
                            if ((smoColumn.DefaultConstraint != null) && (!smoColumn.IgnoreForScripting))
                            {
                                smoObjectsList[targetCount] = smoColumn.DefaultConstraint;
                                targetCount++;
                            }
                        }
                    }

                    foreach (Check smoCheck in smoTable.Checks)
                    {
                        smoObjectsList[targetCount] = smoCheck;
                        targetCount++;
                    }
                    // Shiloh-plus publishers with a table whose QUOTED_IDENTIFIER status is on
                    // script the constraints directly; in every other case
                    // ScriptQuotedIdentifierOffObjects handles them.
                    if (m_MergeSnapshotProvider.PublisherVersionIsShilohPlus && smoTable.QuotedIdentifierStatus == true)
                    {
                        scripter.ScriptWithList(smoObjectsList);
                    }
                    else
                    {
                        ScriptQuotedIdentifierOffObjects(scripter, smoObjectsList);
                    }
                }

                //
                //Restore scripter's overhead options...
                //

                scripter.Options.DriAll = false;

                //
                //Script Statistics ...
                //
                if ((articleWrapper.SchemaOption & CreationScriptOptions.Statistics) == CreationScriptOptions.Statistics)
                {
                    // Statistics are scripted after DriAll is cleared, and only when the article's
                    // schema option asks for them.
                    ScriptStatistics(scripter, smoTable.Statistics);
                }
            }

            // The timer covers only generation; the post-processing below runs after it stops.
            timer1.Stop();

            ProcessGeneratedFile(new string[] { "Article:" + String.Format(CultureInfo.InvariantCulture, "{0}", articleWrapper.Name), "Scripting", ".Dri Script Generation", "Post File Generation Processing" }, scripter.Options.FileName, ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_CNTGEN));
        }

        /// <summary>
        /// Runs the table scripts in a fixed order on one Scripter: .sch, then .dri, then triggers
        /// and extended properties when their schema option bits are set, then the conflict table.
        /// .sch must come first because it marks primary-key indexes ignored after putting them in
        /// the table definition.
        /// </summary>
        private void GenerateTableArticleScripts(ArticleScriptingBundle articleScriptingBundle)
        {
            Scripter scripter = articleScriptingBundle.scripter;
            Table smoTable = (Table)(articleScriptingBundle.smoObject);
            SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper = (SqlServerSnapshotProvider.BaseArticleWrapper)(articleScriptingBundle.article);
            Article article = (Article)articleWrapper;

            // Conversion of user-defined types to base types is set before .sch and stays on the
            // Scripter for the later steps, since nothing here resets it.
            scripter.Options.ConvertUserDefinedDataTypesToBaseType = !((article.SchemaOption & CreationScriptOptions.UserDefinedTypesToBaseTypes) == 0);
            GenerateTableArticleSchScript(scripter, articleWrapper, smoTable);

            // Full-text index scripting is enabled only around the .dri step and cleared right
            // after it.
            scripter.Options.FullTextIndexes = ((article.SchemaOption & CreationScriptOptions.FullTextIndex) == CreationScriptOptions.FullTextIndex);
            GenerateTableArticleDriScript(scripter, articleWrapper, smoTable);
            scripter.Options.FullTextIndexes = false;

            if ((article.SchemaOption & CreationScriptOptions.UserTriggers) != 0)
            {
                GenerateTableArticleTrgScript(scripter, articleWrapper, smoTable);
            }

            if ((article.SchemaOption & CreationScriptOptions.ExtendedProperties) != 0)
            {
                GenerateTableArticleXppScript(scripter, articleWrapper, smoTable);
            }

            // The conflict-table script is produced for every table article, with no schema option
            // check.
            GenerateTableArticleCftScript(scripter, articleWrapper, smoTable);
        }

        #endregion // MergeSmoScriptingManager Specific Article Scripting Functions

        #region MergeSmoScriptingManager Article Scripting Functions

        /// <summary>
        /// Entry point for one article: logs the start, sets options shared by every article type
        /// from the article's schema option bits, then dispatches by type. Aggregate articles are
        /// also dispatched here; other unlisted types assert and throw InternalErrorException.
        /// </summary>
        protected override void GenerateArticleScripts(ArticleScriptingBundle articleScriptingBundle)
        {
            Article article = (SqlServerSnapshotProvider.BaseArticleWrapper)articleScriptingBundle.article;
            Scripter scripter = articleScriptingBundle.scripter;

            this.LogMessage(StringResources.GeneratingSchemaScripts, articleScriptingBundle.article.Name);

            //
            //Adjust the Scripter Options' state
            //

            scripter.Options.DriAll = false;
            // Every generated file is first created with a header and then appended to, so
            // appending must be on.
            scripter.Options.AppendToFile = true;
            // These No options are the inverse of the matching schema option bits; for example, an
            // article without the FileGroups bit gets NoFileGroup set to true.
            scripter.Options.NoFileGroup = !((article.SchemaOption & CreationScriptOptions.FileGroups) == CreationScriptOptions.FileGroups);
            scripter.Options.NoCollation = (((article.SchemaOption & CreationScriptOptions.Collation) == 0)) ? true : false;
            // Scripts are schema-qualified only when the article names a destination owner.
            scripter.Options.SchemaQualify = !(Utilities.IsEmptyString(article.DestinationObjectOwner));
            scripter.Options.WithDependencies = false;
            // Dependencies and triggers are off here; table triggers are written by their own step
            // when the UserTriggers bit is set.
            scripter.Options.Triggers = false;
            scripter.Options.NoTablePartitioningSchemes = (!((article.SchemaOption & CreationScriptOptions.TablePartitioningScheme) == CreationScriptOptions.TablePartitioningScheme));
            scripter.Options.NoIndexPartitioningSchemes = (!((article.SchemaOption & CreationScriptOptions.IndexPartitioningSchemes) == CreationScriptOptions.IndexPartitioningSchemes));
            // This bit maps directly, not inverted: setting NoXmlSchemaCollections turns
            // NoXmlNamespaces on.
            scripter.Options.NoXmlNamespaces = ((article.SchemaOption & CreationScriptOptions.NoXmlSchemaCollections) == CreationScriptOptions.NoXmlSchemaCollections);
            scripter.Options.DriIncludeSystemNames = true;

            //
            // Set the SMO objects and generate the scripts
            //
            switch (article.Type)
            {
                case ArticleOptions.TableBased:
                    GenerateTableArticleScripts(articleScriptingBundle);
                    break;
                case ArticleOptions.FunctionSchemaOnly:
                    GenerateFunctionArticleScripts(articleScriptingBundle);
                    break;
                case ArticleOptions.ViewSchemaOnly:
                case ArticleOptions.IndexedViewSchemaOnly:
                    GenerateViewSchemaOnlyArticleScripts(articleScriptingBundle);
                    break;
                case ArticleOptions.ProcSchemaOnly:
                    GenerateStoredProcedureArticleScripts(articleScriptingBundle);
                    break;
                case ArticleOptions.AggregateSchemaOnly:
                    GenerateAggregateArticleScripts(articleScriptingBundle);
                    break;
                default:
                    Debug.Assert(false, String.Format(CultureInfo.CurrentCulture, "Unexpected article type {0}", article.Type.ToString()));
                    throw (new InternalErrorException(StringResources.UnexpectedArticleType, article.Type.ToString(CultureInfo.CurrentCulture)));
            }
        }

        /// <summary>
        /// Only non-article objects flagged as referenced get schema scripts.
        /// </summary>
        protected override bool GenerateSchemaScriptsForNonArticleObject(SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper)
        {
            return (nonArticleObjectWrapper.IsReferenced);
        }

        #endregion
    }

    #endregion
}
