/*
 * Generates the per-article script files for stored procedures, user-defined aggregates and table
 * triggers and extended properties, and decides whether each kind of publisher object should be
 * prefetched. Each file generator points the shared Scripter at an article file and times the
 * work. It writes the file only when TryReusingGeneratedFile reports nothing to reuse, and it
 * always hands the file to ProcessGeneratedFile with a task-completion delegate. The prefetch
 * properties compare a publication's article count with a fraction of the database's total object
 * count. The Get...Count methods obtain that total by pairing a Setup...Command builder with
 * ProcessGetTotalObjectCountResult, which passes the value back through the shared
 * m_ScratchObjectCount field.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.IO;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Replication;
using static Microsoft.SqlServer.Replication.AgentCore;
using Microsoft.SqlServer.Replication.Snapshot;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal abstract partial class SmoScriptingManager : BaseScriptingManager
    {
        /// <summary>
        /// Configures the shared Scripter for a stored procedure and writes its schema script. It
        /// then writes a separate extended-property script when the article's SchemaOption includes
        /// ExtendedProperties. The Scripter's options stay changed after the call, so later callers
        /// see NoFileGroup, AppendToFile and the other settings made here.
        /// </summary>
        protected virtual void GenerateStoredProcedureArticleScripts(ArticleScriptingBundle articleScriptingBundle)
        {

            Scripter scripter = articleScriptingBundle.scripter;
            SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper = (SqlServerSnapshotProvider.BaseArticleWrapper)articleScriptingBundle.article;
            StoredProcedure smoStoredProcedure = (StoredProcedure)articleScriptingBundle.smoObject;

            // Names are schema-qualified only when the article has a non-empty destination owner.
            scripter.Options.SchemaQualify = !Utilities.IsEmptyString(articleWrapper.DestinationObjectOwner);
            scripter.Options.NoFileGroup = true;
            scripter.Options.DriAll = false;
            scripter.Options.AppendToFile = true;
            scripter.Options.WithDependencies = false;
            // make sure the assemblies are never scripted
            scripter.Options.NoAssemblies = true;

            // Need to know if the quoted identifier status of the stored procedure will already be set to On by the CLR,
            // in which case we don't need to include it
            bool needQuotedIdentifierOn = false;
            // A procedure with a non-empty AssemblyName on a publisher where
            // PublisherVersionIsYukonPlus is true keeps needQuotedIdentifierOn false. Every other
            // procedure takes the value from its own QuotedIdentifierStatus.
            if (!m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus || Utilities.IsEmptyString(smoStoredProcedure.AssemblyName))
            {
                needQuotedIdentifierOn = smoStoredProcedure.QuotedIdentifierStatus;
            }

            // Save off the target server version so we can restore it after scripting out this sproc.
            SqlServerVersion saveTargetVersion = scripter.Options.TargetServerVersion;
            // Procedures are scripted against StoredProcedureScriptingTargetVersion, which derived
            // classes may supply. The previous target version is put back afterwards, so the next
            // article scripted with this Scripter gets its usual target.
            scripter.Options.TargetServerVersion = this.StoredProcedureScriptingTargetVersion;
            this.GenerateNonTableArticleSchScript(scripter, articleWrapper, smoStoredProcedure, needQuotedIdentifierOn);
            scripter.Options.TargetServerVersion = saveTargetVersion;

            // All bits of ExtendedProperties must be set in SchemaOption for the .xpp script to be
            // produced.
            if ((articleWrapper.SchemaOption & CreationScriptOptions.ExtendedProperties) == CreationScriptOptions.ExtendedProperties)
            {
                GenerateStoredProcedureArticleXppScript(scripter, articleWrapper, smoStoredProcedure);
            }
        }

        /// <summary>
        /// Writes the aggregate's extended properties to the article's .xpp file. When the
        /// aggregate has none, the file holds only the header written by
        /// CreateEmptyUniCodeFileWithHeader.
        /// </summary>
        protected virtual void GenerateAggregateArticleXppScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, UserDefinedAggregate smoUserDefinedAggregate)
        {
            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".xpp");
            // If DriAll is not explicitly set to false, the PKEY references get scripted,
            // which causes replication headaches.
            scripter.Options.DriAll = false;

            // The three-part timer name is article, phase and step. ProcessGeneratedFile later
            // gets the same three parts plus "Post File Generation Processing", so the
            // post-processing time is recorded under the same article and step.
            PerformanceTimerRepository performanceTimerRepository = m_SnapshotProvider.PerformanceTimerRepository;
            string[] timerName = new string[3];
            {
                timerName[0] = string.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name);
                timerName[1] = "Scripting";
                timerName[2] = ".Xpp Script Generation";
            }
            PerformanceTimer performanceTimer = performanceTimerRepository.CreatePerformanceTimer(timerName);

            // If this is a continuation of script generation, we may already have the file generated and we should not
            // regenerate it.
            if (!m_SqlServerSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                // Starts a fresh Unicode file with a header. The Scripter appends to it because
                // AppendToFile is set by the caller.
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);

                int objectCount = 0;
                objectCount += smoUserDefinedAggregate.ExtendedProperties.Count;

                if (objectCount > 0)
                {
                    // The array is sized from the count taken above and filled in the same order
                    // as the collection is enumerated, so every slot is filled once.
                    SqlSmoObject[] smoObjects = new SqlSmoObject[objectCount];
                    int objectIndex = 0;
                    foreach (ExtendedProperty extendedProperty in smoUserDefinedAggregate.ExtendedProperties)
                    {
                        smoObjects[objectIndex] = extendedProperty;
                        ++objectIndex;
                    }
                    ScriptExtendedPropertyList(scripter, smoObjects);
                }
            }
            // The timer is stopped before post-processing so that it measures only generation.
            // ProcessGeneratedFile runs even when an existing file was reused.
            performanceTimer.Stop();

            ProcessGeneratedFile(
                new string[]{
                    string.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name),
                    "Scripting",
                    ".Xpp Script Generation",
                    "Post File Generation Processing"},
                scripter.Options.FileName,
                this.ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_XPPGEN));
        }

        /// <summary>
        /// Same setup as the stored procedure path, except that the schema script always requests
        /// QUOTED_IDENTIFIER ON and the target server version is left unchanged.
        /// </summary>
        protected virtual void GenerateAggregateArticleScripts(ArticleScriptingBundle articleScriptingBundle)
        {
            Scripter scripter = articleScriptingBundle.scripter;
            SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper = (SqlServerSnapshotProvider.BaseArticleWrapper)articleScriptingBundle.article;

            UserDefinedAggregate smoUserDefinedAggregate = (UserDefinedAggregate)articleScriptingBundle.smoObject;

            scripter.Options.SchemaQualify = !Utilities.IsEmptyString(articleWrapper.DestinationObjectOwner);

            scripter.Options.NoFileGroup = true;
            scripter.Options.DriAll = false;
            scripter.Options.AppendToFile = true;
            scripter.Options.WithDependencies = false;
            // make sure the assemblies are never scripted
            scripter.Options.NoAssemblies = true;

            GenerateNonTableArticleSchScript(scripter, articleWrapper, smoUserDefinedAggregate, true);

            if ((articleWrapper.SchemaOption & CreationScriptOptions.ExtendedProperties) == CreationScriptOptions.ExtendedProperties)
            {
                GenerateAggregateArticleXppScript(scripter, articleWrapper, smoUserDefinedAggregate);
            }
        }

        /// <summary>
        /// Appends to an existing script file one ALTER TABLE ... DISABLE TRIGGER batch for each
        /// scriptable trigger that is disabled on the source table. As a result, triggers created
        /// by the preceding CREATE statements end up disabled again on the destination.
        /// </summary>
        private void AppendDisableTriggerCommands(string scriptFilePath, bool destinationTableIsOwnerQualified, Table smoTable)
        {
            // When owner qualification is requested, the table's ScriptSchema and ScriptName are
            // combined into one bracket-quoted qualified name. Otherwise only the bracket-quoted
            // ScriptName is used.
            string qualifiedTableName = destinationTableIsOwnerQualified ?
                Utilities.GetSquareBracketQuotedQualifiedName(smoTable.ScriptName, smoTable.ScriptSchema)
                : Utilities.SquareBracketQuoteIdentifier(smoTable.ScriptName);

            TextWriter textWriter = null;
            try
            {
                // Opens in append mode with Unicode encoding, matching the file that
                // CreateEmptyUniCodeFileWithHeader produced, so the header and earlier trigger
                // scripts are kept.
                textWriter = new StreamWriter(scriptFilePath, true, Encoding.Unicode);
                textWriter.WriteLine("SET QUOTED_IDENTIFIER ON");
                // Each statement is followed by its own GO batch separator, terminated explicitly
                // with CRLF.
                textWriter.Write("GO\r\n");
                foreach (Trigger trigger in smoTable.Triggers)
                {
                    if (!trigger.IgnoreForScripting && !trigger.IsEnabled)
                    {
                        textWriter.WriteLine("ALTER TABLE {0} DISABLE TRIGGER {1}",
                            qualifiedTableName,
                            Utilities.SquareBracketQuoteIdentifier(Utilities.IsEmptyString(trigger.ScriptName) ? trigger.Name : trigger.ScriptName));
                        textWriter.Write("GO\r\n");
                    }
                }
            }
            finally
            {
                // The writer is closed in the finally block, so the file handle is released even
                // if a write throws partway through the trigger list.
                if (textWriter != null)
                {
                    textWriter.Close();
                    textWriter = null;
                }
            }
        }

        /// <summary>
        /// Writes all of a table's scriptable triggers to the article's .trg file and then appends
        /// the disable commands. It turns the Scripter's Triggers option on only for the duration
        /// of this call.
        /// </summary>
        protected void GenerateTableArticleTrgScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, Table smoTable)
        {
            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".trg");
            scripter.Options.Triggers = true;

            PerformanceTimerRepository performanceTimerRepository = m_SnapshotProvider.PerformanceTimerRepository;
            string[] timerName = new string[3];
            {
                timerName[0] = string.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name);
                timerName[1] = "Scripting";
                timerName[2] = ".Trg Script Generation";
            }
            PerformanceTimer performanceTimer = performanceTimerRepository.CreatePerformanceTimer(timerName);

            // If this is a continuation of script generation, we may already have the file generated and we should not
            // regenerate it.
            if (!m_SqlServerSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);

                if (smoTable.Triggers.Count > 0)
                {
                    // A single-element array is reused so that each trigger is scripted on its
                    // own, with the quoted-identifier handling chosen per trigger.
                    SqlSmoObject[] triggerList = new SqlSmoObject[1];

                    // Script the triggers individually.
                    foreach (Trigger trigger in smoTable.Triggers)
                    {
                        if (!trigger.IgnoreForScripting)
                        {
                            triggerList[0] = trigger;
                            // Assembly-based triggers on a publisher where
                            // PublisherVersionIsYukonPlus is true, and triggers created with
                            // QUOTED_IDENTIFIER on, are scripted directly. Any other trigger goes
                            // through ScriptQuotedIdentifierOffObjects.
                            if ((m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus && !Utilities.IsEmptyString(trigger.AssemblyName))
                                || trigger.QuotedIdentifierStatus)
                            {
                                scripter.ScriptWithList(triggerList);
                            }
                            else
                            {
                                ScriptQuotedIdentifierOffObjects(scripter, triggerList);
                            }
                        }
                    }
                    // Articles whose Type has the IndexedView flag get no disable commands. All
                    // other articles get them as long as the table has at least one trigger.
                    if ((articleWrapper.Type & ArticleOptions.IndexedView) != ArticleOptions.IndexedView)
                    {
                        AppendDisableTriggerCommands(scripter.Options.FileName, !Utilities.IsEmptyString(articleWrapper.DestinationObjectOwner), smoTable);
                    }
                }
            }
            // Triggers are switched off again so that later scripting with the same Scripter does
            // not emit them.
            scripter.Options.Triggers = false;

            performanceTimer.Stop();

            ProcessGeneratedFile(
                new string[] {
                    string.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name),
                    "Scripting",
                    ".Trg Script Generation",
                    "Post File Generation Processing"},
                scripter.Options.FileName,
                this.ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_TRGGEN));
        }

        /// <summary>
        /// Collects the extended properties of the table and of its scriptable columns, default
        /// constraints, indexes, checks, foreign keys and triggers into one array. It then scripts
        /// that array into the article's .xpp file.
        /// </summary>
        protected void GenerateTableArticleXppScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, Table smoTable)
        {
            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".xpp");

            PerformanceTimerRepository performanceTimerRepository = m_SnapshotProvider.PerformanceTimerRepository;
            string[] performanceTimerName = new string[3];
            {
                performanceTimerName[0] = string.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name);
                performanceTimerName[1] = "Scripting";
                performanceTimerName[2] = ".Xpp Script Generation";
            }
            PerformanceTimer performanceTimer = performanceTimerRepository.CreatePerformanceTimer(performanceTimerName);

            // If this is a continuation of script generation, we may already have the file generated and we should not
            // regenerate it.
            if (!m_SqlServerSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);

                // First pass: counts properties to size the array exactly. For example, a table
                // with 2 properties, one column with 1 property and a default constraint with 1,
                // and nothing else gives objectCount = 4.
                int objectCount = 0;
                objectCount += smoTable.ExtendedProperties.Count;

                // Columns flagged IgnoreForScripting are skipped along with their default
                // constraints. The second pass must apply the same filters in the same order, or
                // the array would overflow or be left with null slots.
                foreach (Column column in smoTable.Columns)
                {
                    if (!column.IgnoreForScripting)
                    {
                        objectCount += column.ExtendedProperties.Count;
                        if (column.DefaultConstraint != null)
                        {
                            objectCount += column.DefaultConstraint.ExtendedProperties.Count;
                        }
                    }
                }

                foreach (Index index in smoTable.Indexes)
                {
                    if (!index.IgnoreForScripting)
                    {
                        objectCount += index.ExtendedProperties.Count;
                    }
                }

                foreach (Check check in smoTable.Checks)
                {
                    if (!check.IgnoreForScripting)
                    {
                        objectCount += check.ExtendedProperties.Count;
                    }
                }

                foreach (ForeignKey foreignKey in smoTable.ForeignKeys)
                {
                    if (!foreignKey.IgnoreForScripting)
                    {
                        objectCount += foreignKey.ExtendedProperties.Count;
                    }
                }

                foreach (Trigger trigger in smoTable.Triggers)
                {
                    if (!trigger.IgnoreForScripting)
                    {
                        objectCount += trigger.ExtendedProperties.Count;
                    }
                }

                // With objectCount at zero, no scripting call is made and the file keeps only its
                // header.
                if (objectCount > 0)
                {
                    SqlSmoObject[] smoObjects = new SqlSmoObject[objectCount];
                    int objectIndex = 0;
                    // Second pass, in fixed order: table, columns with their default constraints,
                    // indexes, checks, foreign keys, then triggers. This is the order in which the
                    // properties are scripted.
                    foreach (ExtendedProperty extendedProperty in smoTable.ExtendedProperties)
                    {
                        smoObjects[objectIndex] = extendedProperty;
                        ++objectIndex;
                    }

                    foreach (Column column in smoTable.Columns)
                    {
                        if (!column.IgnoreForScripting)
                        {
                            foreach (ExtendedProperty extendedProperty in column.ExtendedProperties)
                            {
                                smoObjects[objectIndex] = extendedProperty;
                                ++objectIndex;
                            }

                            if (column.DefaultConstraint != null)
                            {
                                foreach (ExtendedProperty extendedProperty in column.DefaultConstraint.ExtendedProperties)
                                {
                                    smoObjects[objectIndex] = extendedProperty;
                                    ++objectIndex;
                                }
                            }
                        }
                    }

                    foreach (Index index in smoTable.Indexes)
                    {
                        if (!index.IgnoreForScripting)
                        {
                            foreach (ExtendedProperty extendedProperty in index.ExtendedProperties)
                            {
                                smoObjects[objectIndex] = extendedProperty;
                                ++objectIndex;
                            }
                        }
                    }

                    foreach (Check check in smoTable.Checks)
                    {
                        if (!check.IgnoreForScripting)
                        {
                            foreach (ExtendedProperty extendedProperty in check.ExtendedProperties)
                            {
                                smoObjects[objectIndex] = extendedProperty;
                                ++objectIndex;
                            }
                        }
                    }

                    foreach (ForeignKey foreignKey in smoTable.ForeignKeys)
                    {
                        if (!foreignKey.IgnoreForScripting)
                        {
                            foreach (ExtendedProperty extendedProperty in foreignKey.ExtendedProperties)
                            {
                                smoObjects[objectIndex] = extendedProperty;
                                ++objectIndex;
                            }
                        }
                    }

                    foreach (Trigger trigger in smoTable.Triggers)
                    {
                        if (!trigger.IgnoreForScripting)
                        {
                            foreach (ExtendedProperty extendedProperty in trigger.ExtendedProperties)
                            {
                                smoObjects[objectIndex] = extendedProperty;
                                ++objectIndex;
                            }
                        }
                    }

                    this.ScriptExtendedPropertyList(scripter, smoObjects);
                }
            }
            performanceTimer.Stop();

            this.ProcessGeneratedFile(
                new string[] {
                    string.Format(CultureInfo.InvariantCulture, "Article:{0}", articleWrapper.Name),
                    "Scripting",
                    ".Xpp Script Generation",
                    "Post File Generation Processing"},
                scripter.Options.FileName,
                this.ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_XPPGEN));
        }

        /// <summary>
        /// Always true here. Being virtual, it lets derived classes report that no schema scripts
        /// are needed.
        /// </summary>
        protected virtual bool NeedToGenerateSchemaScripts
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Opens a second Publisher connection lazily on first access, using the agent's publisher,
        /// database, security, login, timeout, packet-size and distributor settings. The same
        /// opened connection is cached and returned on every later access.
        /// </summary>
        protected System.Data.SqlClient.SqlConnection AuxiliaryPublisherConnection
        {
            get
            {
                if (m_AuxiliaryPublisherConnection == null)
                {
                    m_AuxiliaryPublisherConnection = Utilities.CreateOpenedSqlConnection(
                        "Snapshot Agent auxiliary Publisher connection",
                        m_SnapshotProvider.m_SnapshotGenerationAgent.m_Publisher,
                        m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherDatabase,
                        m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherSecurityMode,
                        m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherLogin,
                        m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherPassword,
                        m_SnapshotProvider.m_SnapshotGenerationAgent.m_LoginTimeout,
                        m_SnapshotProvider.m_SnapshotGenerationAgent.m_PacketSize,
                        m_SnapshotProvider.m_SnapshotGenerationAgent.m_Distributor
                        );
                }
                return m_AuxiliaryPublisherConnection;
            }
        }

        /// <summary>
        /// Builds the table-count query on the main PublisherConnection. The catalog used depends
        /// on the version flags. The YukonPlus and ShilohPlus branches return a bigint from
        /// count_big, and the oldest branch returns an int from count.
        /// </summary>
        private void SetupGetTotalTableCountCommand(out System.Data.SqlClient.SqlCommand command)
        {
            string commandText = m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus ? "select count_big(*) from sys.tables"
                : (m_SqlServerSnapshotProvider.PublisherVersionIsShilohPlus ? "select count_big(*) from sysobjects where xtype = 'U'"
                : "select count(*) from sysobjects where xtype = 'U'");

            command = new System.Data.SqlClient.SqlCommand(commandText, m_SqlServerSnapshotProvider.PublisherConnection);
            command.CommandType = CommandType.Text;
        }

        /// <summary>
        /// Same pattern as the table count, filtering views (xtype 'V') in the older catalogs.
        /// </summary>
        private void SetupGetTotalViewCountCommand(out System.Data.SqlClient.SqlCommand command)
        {
            string commandText = m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus ? "select count_big(*) from sys.views"
                : (m_SqlServerSnapshotProvider.PublisherVersionIsShilohPlus ? "select count_big(*) from sysobjects where xtype = 'V' "
                : "select count(*) from sysobjects where xtype = 'V'");

            command = new System.Data.SqlClient.SqlCommand(commandText, m_SqlServerSnapshotProvider.PublisherConnection);
            command.CommandType = CommandType.Text;
        }

        /// <summary>
        /// Same pattern as the table count, filtering stored procedures (xtype 'P') in the older
        /// catalogs.
        /// </summary>
        private void SetupGetTotalStoredProcedureCountCommand(out System.Data.SqlClient.SqlCommand command)
        {
            string commandText = m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus ? "select count_big(*) from sys.procedures"
                : (m_SqlServerSnapshotProvider.PublisherVersionIsShilohPlus ? "select count_big(*) from sysobjects where xtype = 'P'"
                : "select count(*) from sysobjects where xtype = 'P'");

            command = new System.Data.SqlClient.SqlCommand(commandText, m_SqlServerSnapshotProvider.PublisherConnection);
            command.CommandType = CommandType.Text;
        }

        /// <summary>
        /// When PublisherVersionIsYukonPlus is true, five object types are counted, including FS
        /// and FT. The ShilohPlus branch counts three xtypes. The oldest branch returns a constant
        /// int 0 rather than querying.
        /// </summary>
        private void SetupGetTotalUserDefinedFunctionCountCommand(out System.Data.SqlClient.SqlCommand command)
        {
            string commandText = m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus ? "select count_big(*) from sys.objects where type in ('FN','FS','FT','TF','IF')"
                : (m_SqlServerSnapshotProvider.PublisherVersionIsShilohPlus ? "select count_big(*) from sysobjects where xtype in ('FN','TF','IF')"
                : "select convert(int, 0)");

            command = new System.Data.SqlClient.SqlCommand(commandText, m_SqlServerSnapshotProvider.PublisherConnection);
            command.CommandType = CommandType.Text;
        }

        /// <summary>
        /// Only the YukonPlus branch queries for type 'AF'. Both other branches return a constant
        /// int 0.
        /// </summary>
        private void SetupGetTotalUserDefinedAggregateCountCommand(out System.Data.SqlClient.SqlCommand command)
        {
            string commandText = m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus ? "select count_big(*) from sys.objects where type = 'AF'"
                : (m_SqlServerSnapshotProvider.PublisherVersionIsShilohPlus ? "select convert(int, 0)"
                : "select convert(int, 0)");

            command = new System.Data.SqlClient.SqlCommand(commandText, m_SqlServerSnapshotProvider.PublisherConnection);
            command.CommandType = CommandType.Text;
        }

        /// <summary>
        /// Reads the single count column into m_ScratchObjectCount. It uses GetInt64 when
        /// PublisherVersionIsShilohPlus is true and GetInt32 otherwise, to match the bigint or int
        /// that the queries above return.
        /// </summary>
        private void ProcessGetTotalObjectCountResult(SqlDataReader dataReader)
        {
            if (m_SqlServerSnapshotProvider.PublisherVersionIsShilohPlus)
            {
                // COUNT_BIG is never negative, so casting to ulong keeps the value.
                m_ScratchObjectCount = (ulong)dataReader.GetInt64(0);
            }
            else
            {
                m_ScratchObjectCount = (ulong)dataReader.GetInt32(0);
            }
        }

        /// <summary>
        /// Relies on ExecuteWithResults running the setup and result callbacks before it returns,
        /// because the count is read from m_ScratchObjectCount immediately afterwards. Sharing that
        /// field means two counts must not be taken at the same time.
        /// </summary>
        private ulong GetTotalTableCount()
        {
            m_SqlServerSnapshotProvider.ExecuteWithResults(SetupGetTotalTableCountCommand,
                ProcessGetTotalObjectCountResult);
            return m_ScratchObjectCount;
        }

        private ulong GetTotalViewCount()
        {
            m_SqlServerSnapshotProvider.ExecuteWithResults(SetupGetTotalViewCountCommand,
                ProcessGetTotalObjectCountResult);
            return m_ScratchObjectCount;
        }

        private ulong GetTotalStoreProcedureCount()
        {
            m_SqlServerSnapshotProvider.ExecuteWithResults(SetupGetTotalStoredProcedureCountCommand,
                ProcessGetTotalObjectCountResult);
            return m_ScratchObjectCount;
        }

        private ulong GetTotalUserDefinedFunctionCount()
        {
            m_SqlServerSnapshotProvider.ExecuteWithResults(SetupGetTotalUserDefinedFunctionCountCommand,
               ProcessGetTotalObjectCountResult);
            return m_ScratchObjectCount;
        }

        private ulong GetTotalUserDefinedAggregateCount()
        {
            m_SqlServerSnapshotProvider.ExecuteWithResults(SetupGetTotalUserDefinedAggregateCountCommand,
              ProcessGetTotalObjectCountResult);
            return m_ScratchObjectCount;
        }

        /// <summary>
        /// An explicitly modified agent parameter decides the outcome outright. Otherwise tables
        /// are prefetched when the publication has more table articles than one hundredth of all
        /// tables.
        /// </summary>
        private bool PrefetchTables
        {
            get
            {
                BooleanParameterWithArgument prefetchTables = m_SnapshotProvider.m_SnapshotGenerationAgent.m_PrefetchTables;

                if (prefetchTables.Modified)
                {
                    return (bool)prefetchTables;
                }

                // Work out how many objects of this type are in the publication. If there are none,
                // do not prefetch.
                ulong articlesInPublication = m_SqlServerSnapshotProvider.m_Publication.TableArticleCounter;
                if (articlesInPublication == 0)
                {
                    return false;
                }

                // Work out the threshold fraction of all such objects in the database
                ulong articlesToScript = this.GetTotalTableCount() / 100;

                // If the articles in the publication exceed that fraction, then prefetch
                return (articlesInPublication > articlesToScript);
            }
        }

        /// <summary>
        /// Same rule as PrefetchTables, with a threshold of one twentieth of all views. For
        /// example, with 100 views the threshold is 5 and 6 view articles prefetch.
        /// </summary>
        private bool PrefetchViews
        {
            get
            {
                BooleanParameterWithArgument prefetchViews = m_SnapshotProvider.m_SnapshotGenerationAgent.m_PrefetchViews;

                if (prefetchViews.Modified)
                {
                    return (bool)prefetchViews;
                }

                // Work out how many objects of this type are in the publication. If there are none,
                // do not prefetch.
                ulong articlesInPublication = m_SqlServerSnapshotProvider.m_Publication.ViewArticleCounter;
                if (articlesInPublication == 0)
                {
                    return false;
                }

                // Work out the threshold fraction of all such objects in the database
                ulong articlesToScript = this.GetTotalViewCount() / 20;

                // If the articles in the publication exceed that fraction, then prefetch
                return (articlesInPublication > articlesToScript);
            }
        }

        /// <summary>
        /// Same rule with a threshold of one third of all stored procedures. For example, with 30
        /// procedures the threshold is 10 and 11 procedure articles prefetch.
        /// </summary>
        private bool PrefetchStoredProcedures
        {
            get
            {
                BooleanParameterWithArgument prefetchStoredProcedures = m_SnapshotProvider.m_SnapshotGenerationAgent.m_PrefetchStoredProcedures;

                if (prefetchStoredProcedures.Modified)
                {
                    return (bool)prefetchStoredProcedures;
                }

                // Work out how many objects of this type are in the publication. If there are none,
                // do not prefetch.
                ulong articlesInPublication = m_SqlServerSnapshotProvider.m_Publication.StoredProcedureArticleCounter;
                if (articlesInPublication == 0)
                {
                    return false;
                }

                // Work out the threshold fraction of all such objects in the database
                ulong articlesToScript = this.GetTotalStoreProcedureCount() / 3;

                // If the articles in the publication exceed that fraction, then prefetch
                return (articlesInPublication > articlesToScript);
            }
        }

        /// <summary>
        /// Returns false outright unless PublisherVersionIsShilohPlus is true, before the agent
        /// parameter is consulted. Otherwise it follows the same rule with a threshold of one fifth
        /// of all functions, so 50 functions give a threshold of 10.
        /// </summary>
        private bool PrefetchUserDefinedFunctions
        {
            get
            {
                if (!m_SqlServerSnapshotProvider.PublisherVersionIsShilohPlus)
                {
                    return false;
                }

                BooleanParameterWithArgument prefetchUserDefinedFunction = m_SnapshotProvider.m_SnapshotGenerationAgent.m_PrefetchUserDefinedFunctions;

                if (prefetchUserDefinedFunction.Modified)
                {
                    return (bool)prefetchUserDefinedFunction;
                }

                // Work out how many objects of this type are in the publication. If there are none,
                // do not prefetch.
                ulong articlesInPublication = m_SqlServerSnapshotProvider.m_Publication.UserDefinedFunctionArticleCounter;
                if (articlesInPublication == 0)
                {
                    return false;
                }

                // Work out the threshold fraction of all such objects in the database
                ulong articlesToScript = this.GetTotalUserDefinedFunctionCount() / 5;

                // If the articles in the publication exceed that fraction, then prefetch
                return (articlesInPublication > articlesToScript);
            }
        }
    }
}
