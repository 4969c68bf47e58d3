/*
 * Provides the shared base for snapshot generation: it lays out the per-run snapshot folders,
 * names the generated article and script files, builds the pre-creation command run before an
 * article's data is loaded, and routes each generated file either straight to completion or
 * through a background SnapshotFileProcessor for compression or copying to an archive folder.
 * Database work and logging are forwarded to the owning SnapshotGenerationAgent, whose settings
 * (working directory, dynamic snapshot location, BCP thread limit) are also read and rewritten
 * here. A run needs PrepareSnapshotFileProcessing before files are generated and
 * WaitForSnapshotFileProcessorToFinish after the last one, since the processor is created only in
 * the former and drained only in the latter.
 */
using System;
using System.IO;
using System.Globalization;
using System.Data.SqlClient;
using System.Text;
using static Microsoft.SqlServer.Replication.AgentCore;
namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Derived providers implement GenerateSnapshot and the work-load estimation command; this base
    /// holds the folder and processing state those implementations share. The folder fields stay
    /// null until CreateSnapshotFolders runs.
    /// </summary>
    internal abstract class SnapshotProvider
    {
        /// <summary>
        /// Read-only view of the publication settings used here: script paths and their file
        /// sequence numbers for CopyPrePostSnapshotScripts, the compression and folder flags that
        /// decide post-processing, and InternetEnabled, which picks ftp or unc as the first per-run
        /// folder name.
        /// </summary>
        internal interface IBasePublication
        {
            string Name
            {
                get;
            }
            string PreSnapshotScript
            {
                get;
            }
            string PostSnapshotScript
            {
                get;
            }
            ulong PreSnapshotScriptSequenceNumber
            {
                get;
            }
            ulong PostSnapshotScriptSequenceNumber
            {
                get;
            }
            bool InternetEnabled
            {
                get;
            }
            bool CompressSnapshot
            {
                get;
            }
            bool SnapshotInDefaultFolder
            {
                get;
            }
            string AltSnapshotFolder
            {
                get;
            }
            string FtpLogin
            {
                get;
            }
            string EncryptedFtpPassword
            {
                get;
            }
            string FtpAddress
            {
                get;
            }
            int FtpPort
            {
                get;
            }
            string FtpSubdirectory
            {
                get;
            }
        }

        /// <summary>
        /// Per-article data that file naming needs: Name and ArticleFileSequenceNumber feed
        /// ConstructArticleFilePath, while the destination name and owner feed the pre-creation
        /// command.
        /// </summary>
        internal interface IBaseArticle
        {
            string Name
            {
                get;
            }
            ulong ArticleFileSequenceNumber
            {
                get;
            }
            bool SchemaScriptIsAutomaticallyGenerated
            {
                get;
            }
            string CreationScript
            {
                get;
            }
            string DestinationObjectName
            {
                get;
            }
            string DestinationObjectOwner
            {
                get;
            }
            string BcpLoadOrderingHint
            {
                get;
            }

            bool FireTriggersOnSnapshot
            {
                get;
            }
        }

        /// <summary>
        /// Adds the insert, update and delete command strings and the numeric article ID for
        /// article kinds that carry them.
        /// </summary>
        internal interface IBaseTransArticle : IBaseArticle
        {
            string InsertCommand
            {
                get;
            }
            string UpdateCommand
            {
                get;
            }
            string DeleteCommand
            {
                get;
            }
            int ArticleID
            {
                get;
            }
        }

        /// <summary>
        /// Default article implementation that supplies fallbacks for the optional members and
        /// builds the pre-creation command from PreCreationMethod, Type and FilterClause, which
        /// derived classes provide.
        /// </summary>
        internal abstract class BaseArticle : IBaseArticle
        {
            public abstract string Name
            {
                get;
            }

            public abstract ulong ArticleFileSequenceNumber
            {
                get;
            }

            public virtual bool SchemaScriptIsAutomaticallyGenerated
            {
                get
                {
                    return true;
                }
            }

            public virtual string CreationScript
            {
                get
                {
                    return "";
                }
            }

            public abstract string DestinationObjectName
            {
                get;
            }

            public abstract string DestinationObjectOwner
            {
                get;
            }

            protected abstract PreCreationOption PreCreationMethod
            {
                get;
            }

            public abstract ArticleOptions Type
            {
                get;
            }
            public abstract string FilterClause
            {
                get;
            }

            public virtual string BcpLoadOrderingHint
            {
                get
                {
                    return "";
                }
            }

            public virtual bool FireTriggersOnSnapshot
            {
                get
                {
                    return false;
                }
            }

            /// <summary>
            /// Cache for FormattedPreCreationCommand; null means not yet built, while an empty
            /// string means no command is needed.
            /// </summary>
            protected string m_strFormattedPreCreationCommand = null;
            protected ulong m_ArticleFileSequenceNumber = 0;
            /// <summary>
            /// Builds once and caches the T-SQL run against the destination before data loads. With
            /// Q the qualified name from GetSquareBracketQuotedQualifiedName: Drop gives drop
            /// &lt;type&gt; Q, Truncate gives truncate Table Q, Delete gives delete from Q plus an
            /// optional where clause. For example a Drop on a ProcExecution article yields drop
            /// Procedure Q followed by CRLF, go, CRLF. Once cached, later changes to the underlying
            /// properties are not reflected.
            /// </summary>
            public virtual string FormattedPreCreationCommand
            {
                get
                {
                    if (m_strFormattedPreCreationCommand == null)
                    {
                        if (PreCreationMethod == PreCreationOption.None)
                        {
                            m_strFormattedPreCreationCommand = "";
                        }
                        else
                        {
                            // Resolved before branching, so an unsupported article type throws
                            // even when the method is Drop.
                            string strDestinationObjectType = MapArticleTypeToDestinationSQLServerObjectType(Type);
                            StringBuilder strbldrPreCreationCommand = null;
                            string strDestinationObjectQualifiedName =
                                Microsoft.SqlServer.Replication.Utilities.GetSquareBracketQuotedQualifiedName(
                                    DestinationObjectName, DestinationObjectOwner);
                            if (PreCreationMethod == PreCreationOption.Drop)
                            {
                                strbldrPreCreationCommand =
                                    new System.Text.StringBuilder("drop ")
                                    .Append(strDestinationObjectType)
                                    .Append(" ")
                                    .Append(strDestinationObjectQualifiedName);
                            }
                            else
                            {
                                // Truncate and Delete are accepted only for table destinations;
                                // any other kind reaching them throws InternalErrorException
                                // naming the method, the type and the article.
                                if (strDestinationObjectType != "Table")
                                {
                                    if (PreCreationMethod == PreCreationOption.Delete ||
                                        PreCreationMethod == PreCreationOption.Truncate)
                                    {
                                        throw new InternalErrorException(StringResources.UnexpectedPreCreationMethod,
                                                                         PreCreationMethod, Type, Name);
                                    }
                                }
                                // Every option other than None, Drop and Truncate falls through to
                                // the delete form.
                                if (PreCreationMethod == PreCreationOption.Truncate)
                                {
                                    strbldrPreCreationCommand = new StringBuilder("truncate ")
                                        .Append(strDestinationObjectType)
                                        .Append(" ")
                                        .Append(strDestinationObjectQualifiedName);
                                }
                                else
                                {
                                    strbldrPreCreationCommand = new StringBuilder("delete from ")
                                        .Append(strDestinationObjectQualifiedName);
                                    // The filter may name the table through the <<TABLE>>
                                    // placeholder, which is replaced by Q; a filter of
                                    // <<TABLE>>.id > 5 becomes delete from Q where Q.id > 5. An
                                    // empty filter deletes every row.
                                    string strFilterClause = FilterClause;
                                    if (!Utilities.IsEmptyString(strFilterClause))
                                    {
                                        strbldrPreCreationCommand
                                            .Append(" where ")
                                            .Append(strFilterClause.Replace("<<TABLE>>", strDestinationObjectQualifiedName));
                                    }
                                }
                            }
                            // The go line closes the batch, so the command can sit in a script
                            // file ahead of other statements.
                            strbldrPreCreationCommand.Append("\r\ngo\r\n");
                            m_strFormattedPreCreationCommand = strbldrPreCreationCommand.ToString();
                        }
                    }
                    return m_strFormattedPreCreationCommand;
                }
            }

        }

        /// <summary>
        /// Upper bound on each name component in the per-run folder name and on article and script
        /// file names; GenerateShorterFilePrefix hashes anything longer down to fit.
        /// </summary>
        internal const int cMaxPubDirComponentLen = 30;

        /// <summary>
        /// Owning agent that logging, command execution and several run settings go through; the
        /// constructor taking an agent guarantees it is non-null.
        /// </summary>
        internal SnapshotGenerationAgent m_SnapshotGenerationAgent = null;
        /// <summary>
        /// Only UseDistPublisherWorkingDirForGeneration tolerates null here; the other members that
        /// read it dereference it directly.
        /// </summary>
        internal IBasePublication m_BasePublication = null;
        /// <summary>
        /// Unmapped alternate folder including the per-run subfolder; the m_Mapped fields below
        /// hold locations passed through TryMappingUNCPathToLocalPath and are the ones used for
        /// directory creation and file I/O.
        /// </summary>
        protected string m_FullAltSnapshotFolder = null;
        protected string m_MappedWorkingDirectory = null;
        protected string m_MappedAltSnapshotFolder = null;
        protected string m_MappedDynamicSnapshotLocation = null;

        protected bool m_bRemoveSnapshotFoldersOnExit = true;

        /// <summary>
        /// Created only by SetupSnapshotFileProcessor when RequiresSnapshotFilePostProcessing is
        /// true; otherwise it stays null and ProcessGeneratedFile completes work items inline.
        /// </summary>
        protected SnapshotFileProcessor m_SnapshotFileProcessor = null;

        protected SequenceNumberDispenser m_SnapshotFileSeqNoDispenser =
            new SequenceNumberDispenser();
        internal SequenceNumberDispenser SnapshotFileSeqNoDispenser
        {
            get
            {
                return m_SnapshotFileSeqNoDispenser;
            }
        }

        /// <summary>
        /// Starts as the shared empty tracker rather than null, so CopyPrePostSnapshotScripts can
        /// create completion delegates without a check.
        /// </summary>
        protected ProgressTracker m_ProgressTracker = ProgressTracker.EmptyProgressTracker;
        public ProgressTracker ProgressTracker
        {
            get
            {
                return m_ProgressTracker;
            }
        }

        /// <summary>
        /// Holds the timers created in ProcessGeneratedFile; DisplayPerformanceStatistics reads
        /// rolled-up totals from it by category.
        /// </summary>
        protected PerformanceTimerRepository m_PerformanceTimerRepository = new PerformanceTimerRepository();
        public PerformanceTimerRepository PerformanceTimerRepository
        {
            get
            {
                return m_PerformanceTimerRepository;
            }
        }

        /// <summary>
        /// Leaves m_SnapshotGenerationAgent null, so every forwarding member fails until it is
        /// assigned.
        /// </summary>
        protected SnapshotProvider()
        {
        }

        /// <summary>
        /// Maps an article type to the object keyword used in the pre-creation command. Log-based,
        /// table-based and indexed-view data articles, including their manual filter-procedure and
        /// sync-view combinations, load into a table; schema-only and procedure-execution articles
        /// map to their own kinds. Combined flag values are listed case by case, so any combination
        /// not listed throws InternalErrorException instead of being matched by bit tests.
        /// </summary>
        protected static string MapArticleTypeToDestinationSQLServerObjectType(ArticleOptions articleType)
        {
            switch (articleType)
            {
                case ArticleOptions.LogBased:
                case ArticleOptions.LogBasedManualFilterProc:
                case ArticleOptions.LogBasedManualSyncView:
                case ArticleOptions.LogBasedManualBoth:
                case ArticleOptions.TableBased:
                case ArticleOptions.IndexedView:
                case ArticleOptions.IndexedViewLogBased:
                case ArticleOptions.ManualFilterProc | ArticleOptions.IndexedView:
                case ArticleOptions.IndexedViewLogBasedManualFilterProc:
                case ArticleOptions.ManualSyncView | ArticleOptions.IndexedView:
                case ArticleOptions.IndexedViewLogBasedManualSyncView:
                case ArticleOptions.ManualFilterProc | ArticleOptions.ManualSyncView | ArticleOptions.IndexedView:
                case ArticleOptions.IndexedViewLogBasedManualBoth:
                    return "Table";
                case ArticleOptions.ProcExecution:
                case ArticleOptions.SerializableProcExecution:
                case ArticleOptions.ProcSchemaOnly:
                    return "Procedure";
                case ArticleOptions.ViewSchemaOnly:
                case ArticleOptions.IndexedViewSchemaOnly:
                    return "View";
                case ArticleOptions.AggregateSchemaOnly:
                    return "Aggregate";
                case ArticleOptions.FunctionSchemaOnly:
                    return "Function";
                default:
                    throw new InternalErrorException(StringResources.UnexpectedArticleType,
                        articleType.ToString(CultureInfo.InvariantCulture));
            }
        }

        protected SnapshotProvider(SnapshotGenerationAgent oSnapshotGenerationAgent)
        {
            if (oSnapshotGenerationAgent == null)
            {
                throw new ArgumentNullException("oSnapshotGenerationAgent");
            }

            m_SnapshotGenerationAgent = oSnapshotGenerationAgent;
        }

        /// <summary>
        /// Raises the BCP thread limit to the processor count only when the limit was not set
        /// explicitly. The count comes from the NUMBER_OF_PROCESSORS environment variable: 8 sets
        /// 8, while 1, an empty value, or text that does not parse as an int leaves the existing
        /// limit untouched. Parse and overflow failures are swallowed, with the same result.
        /// </summary>
        protected void SetNumberOfBcpThreadsBasedOnNumberOfProcessors()
        {
            if (!m_SnapshotGenerationAgent.m_MaxBcpThreads.Modified)
            {
                string strNumberOfProcessors = Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
                if (!Utilities.IsEmptyString(strNumberOfProcessors))
                {
                    try
                    {
                        int iNumProcessors = int.Parse(strNumberOfProcessors);
                        if (iNumProcessors > 1)
                        {
                            m_SnapshotGenerationAgent.m_MaxBcpThreads.Set(iNumProcessors);
                        }
                    }
                    catch (FormatException)
                    {
                    }
                    catch (OverflowException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Thin forwarders to the owning agent, so derived providers can log and run commands
        /// without reaching through m_SnapshotGenerationAgent.
        /// </summary>
        internal void LogMessage(
            TaggedStringResource stringResource,
            params object[] argumentList)
        {
            m_SnapshotGenerationAgent.LogMessage(stringResource, argumentList);
        }

        internal void LogMessage(long deliveredCommands, int duration,
            TaggedStringResource stringResource,
            params object[] argumentList)
        {
            m_SnapshotGenerationAgent.LogMessage(deliveredCommands, duration, stringResource, argumentList);
        }

        internal void AgentExecuteReader(SqlCommand command)
        {
            m_SnapshotGenerationAgent.AgentExecuteReader(command);
        }


        internal void AgentExecuteReader(SqlCommand command, int queryTimeout)
        {
            m_SnapshotGenerationAgent.AgentExecuteReader(command, queryTimeout);
        }

        /// <summary>
        /// Each execution forwarder passes its delegates, and the queryTimeout where given,
        /// straight to the agent method of the same name; result handling is decided there.
        /// </summary>
        internal void ExecuteWithResults(CommandSetupDelegate commandSetupDelegate,
            ProcessResultsDelegate processResultsDelegate)
        {
            m_SnapshotGenerationAgent.ExecuteWithResults(commandSetupDelegate, processResultsDelegate);
        }

        internal void ExecuteWithResults(CommandSetupDelegate commandSetupDelegate,
            ProcessResultsDelegate processResultsDelegate,
            int queryTimeout)
        {
            m_SnapshotGenerationAgent.ExecuteWithResults(commandSetupDelegate, processResultsDelegate, queryTimeout);
        }

        internal void ExecuteWithOptionalResults(CommandSetupDelegate commandSetupDelegate,
            ProcessResultsDelegate processResultsDelegate)
        {
            m_SnapshotGenerationAgent.ExecuteWithOptionalResults(commandSetupDelegate, processResultsDelegate);
        }

        internal void ExecuteWithOutputParamsNoResults(CommandSetupDelegate commandSetupDelegate,
            ProcessOutputDelegate processOutputDelegate)
        {
            m_SnapshotGenerationAgent.ExecuteWithOutputParamsNoResults(commandSetupDelegate, processOutputDelegate);
        }
        internal void ExecuteDiscardResults(CommandSetupDelegate commandSetupDelegate)
        {
            m_SnapshotGenerationAgent.ExecuteDiscardResults(commandSetupDelegate);
        }

        internal void ExecuteAdHocQueryDiscardResults(string strQuery, SqlConnection connection)
        {
            m_SnapshotGenerationAgent.ExecuteAdHocQueryDiscardResults(strQuery, connection);
        }

        /// <summary>
        /// Shortens a name longer than truncateToLen by keeping its first truncateToLen - 8
        /// characters and appending a lower-case hex hash of the rest, so distinct long names are
        /// unlikely to collide. The hex is not zero-padded, so the result is at most truncateToLen
        /// characters and may be shorter. Example: a 40-character name with truncateToLen 30 keeps
        /// characters 0 to 21 and hashes the 18 from index 22. Names at or under the limit return
        /// unchanged. Truncation needs truncateToLen of at least 8, or Substring throws.
        /// </summary>
        internal static string GenerateShorterFilePrefix(string strPrefix, int truncateToLen)
        {
            if (strPrefix.Length > truncateToLen)
            {
                // Hashes the UTF-16 little-endian bytes of the dropped tail, without a byte order
                // mark.
                byte[] bytes =
                    new UnicodeEncoding(false, false)
                    .GetBytes(strPrefix.Substring(truncateToLen - 8, strPrefix.Length - (truncateToLen - 8)));
                UInt32 uHash = 0;
                int shiftPos = 0;
                foreach (byte bByte in bytes)
                {
                    // Each byte is XORed into byte lane shiftPos and the accumulator is rotated
                    // right by shiftPos + 1 bits, so a byte's position in the tail affects the
                    // result.
                    uHash ^= ((UInt32)bByte << (shiftPos*8));
                    uHash = Utilities.UInt32RotR(uHash, shiftPos+1);
                    // Added the following checks below so that generated file names or folder names for which trailing
                    // bytes are 0 and differ only at trailing bytes do not have the same hash value. The byte at
                    // the least significant place of the UInt32 is usually 0 and hence can be ignored.
                    if (bByte != 0)
                    {
                        ++shiftPos;
                        shiftPos %= 4;
                    }
                }
                return strPrefix.Substring(0, truncateToLen - 8) + uHash.ToString("x", CultureInfo.InvariantCulture);
            }
            else
            {
            return strPrefix;
        }
        }

        /// <summary>
        /// Builds the local path of an article's generated file as the mapped generation folder,
        /// the prefix, an underscore, the sequence number and the extension. The prefix budget
        /// subtracts the extension, the sequence digits and the underscore from
        /// cMaxPubDirComponentLen, so the file name stays within 30 characters: with extension .bcp
        /// and sequence 12 the budget is 30 - 4 - 2 - 1 = 23. The folder is prepended as is;
        /// CreateSnapshotFolders gives it a trailing separator. A null extension counts as empty.
        /// </summary>
        internal string ConstructArticleFilePath(IBaseArticle article, string extension)
        {
            StringBuilder strbldrArticleFilePath = new StringBuilder(MappedFileGenerationFolder);
            if (extension == null)
            {
                extension = "";
            }
            int writePrefixLength =
                cMaxPubDirComponentLen -
                extension.Length -
                article.ArticleFileSequenceNumber.ToString(CultureInfo.InvariantCulture).Length -
                1;
            strbldrArticleFilePath.Append(GenerateShorterFilePrefix(article.Name, writePrefixLength));
            strbldrArticleFilePath.Append("_");
            strbldrArticleFilePath.Append(article.ArticleFileSequenceNumber.ToString(CultureInfo.InvariantCulture));
            strbldrArticleFilePath.Append(extension);
            return strbldrArticleFilePath.ToString();
        }

        /// <summary>
        /// Same file name as ConstructArticleFilePath, but rooted at the unmapped
        /// FileGenerationFolder, giving the path as configured rather than the locally mapped one.
        /// </summary>
        internal string ConstructArticleFileCommandPath(IBaseArticle article, string extension)
        {
            StringBuilder strbldrArticleFilePath = new StringBuilder(FileGenerationFolder);
            if (extension == null)
            {
                extension = "";
            }
            int writePrefixLength =
                cMaxPubDirComponentLen -
                extension.Length -
                article.ArticleFileSequenceNumber.ToString(CultureInfo.InvariantCulture).Length -
                1;
            strbldrArticleFilePath.Append(GenerateShorterFilePrefix(article.Name, writePrefixLength));
            strbldrArticleFilePath.Append("_");
            strbldrArticleFilePath.Append(article.ArticleFileSequenceNumber.ToString(CultureInfo.InvariantCulture));
            strbldrArticleFilePath.Append(extension);
            return strbldrArticleFilePath.ToString();
        }

        /// <summary>
        /// False only when a publication exists, does not require the default folder, and has an
        /// alternate snapshot folder; files are then generated directly in that alternate folder.
        /// </summary>
        internal bool UseDistPublisherWorkingDirForGeneration()
        {
            return
                // For compatibility, UserDefined and SQL7 bulk metadata snapshots
                // package snapshot based on the Working Directory.
                (m_BasePublication == null) ||
                // Ignore the alternate snapshot folder configuration if snapshot files
                // need to be in default folder.
                (m_BasePublication.SnapshotInDefaultFolder) ||
                // If an alternate snapshot folder isn't configured, then
                // generate to the check location
                Utilities.IsEmptyString(m_BasePublication.AltSnapshotFolder);
        }

        /// <summary>
        /// True when files are generated in the default folder and must also appear in the
        /// alternate folder; RequiresSnapshotFilePostProcessing uses the same condition, outside
        /// dynamic snapshots, to request the copy step.
        /// </summary>
        internal bool SnapshotFileIsDuplicated
        {
            get
            {
                return (m_BasePublication.SnapshotInDefaultFolder &&
                       !Microsoft.SqlServer.Replication.Utilities.IsEmptyString(m_BasePublication.AltSnapshotFolder));
            }
        }

        /// <summary>
        /// A non-empty dynamic snapshot location on the agent switches folder selection, folder
        /// creation and cleanup over to that location.
        /// </summary>
        internal bool GeneratingDynamicSnapshot
        {
            get
            {
                return !Microsoft.SqlServer.Replication.Utilities.IsEmptyString(m_SnapshotGenerationAgent.m_DynamicSnapshotLocation);
            }
        }
        /// <summary>
        /// Needs both the agent's one-time flag and a dynamic location; the flag alone has no
        /// effect.
        /// </summary>
        internal bool OnetimeDynamicSnapshot
        {
            get
            {
                return (m_SnapshotGenerationAgent.m_OnetimeDynamicSnapshot && GeneratingDynamicSnapshot);
            }
        }
        /// <summary>
        /// The target name is the script's file name without extension, shortened to fit, then an
        /// underscore, the sequence number and .sql. For pre.sql with sequence 7 the budget is 30 -
        /// 4 - 1 - 1 = 24, pre fits, and the result is strTargetFolder followed by pre_7.sql.
        /// strTargetFolder is prepended as is, so it must already end with a separator.
        /// </summary>
        internal static string ComposeUserDefinedScriptPath(string strTargetFolder,
            string strUserDefinedScriptPath,
            ulong fileSequenceNumber)
        {
            StringBuilder strbldrUserDefinedScriptPath = new StringBuilder(strTargetFolder);
            string strFilePrefix  =
                    SnapshotProvider.GenerateShorterFilePrefix(
                        Path.GetFileNameWithoutExtension(strUserDefinedScriptPath),
                        cMaxPubDirComponentLen -
                        ".sql".Length -
                        1 -
                        fileSequenceNumber.ToString(CultureInfo.InvariantCulture).Length);

            strbldrUserDefinedScriptPath.Append(strFilePrefix);
            strbldrUserDefinedScriptPath.Append("_");
            strbldrUserDefinedScriptPath.Append(fileSequenceNumber.ToString(CultureInfo.InvariantCulture));
            strbldrUserDefinedScriptPath.Append(".sql");
            return strbldrUserDefinedScriptPath.ToString();


        }

        internal void CopyUserDefinedScript(string strUserDefinedScriptPath, ulong fileSequenceNumber)
        {
            CopyUserDefinedScript(strUserDefinedScriptPath, fileSequenceNumber, Utilities.NoOpDelegate);
        }

        /// <summary>
        /// Copies a user script into the generation folder under its composed name, overwriting any
        /// earlier copy, then hands it to ProcessGeneratedFile so it is compressed or archived like
        /// the other snapshot files; postProcessFileDelegate becomes the work item's post-process
        /// step.
        /// </summary>
        internal void CopyUserDefinedScript(string strUserDefinedScriptPath, ulong fileSequenceNumber,
            Utilities.WorkItemDelegate postProcessFileDelegate)
        {
            LogMessage(StringResources.CopyingCustomScript, strUserDefinedScriptPath);
            string strTargetPath = ComposeUserDefinedScriptPath(MappedFileGenerationFolder, strUserDefinedScriptPath, fileSequenceNumber);

            File.Copy(strUserDefinedScriptPath, strTargetPath, true);
            // File.Copy carries over the source's read-only attribute; clearing it keeps the copy
            // overwritable by a later copy and deletable by folder cleanup.
            File.SetAttributes(strTargetPath, File.GetAttributes(strTargetPath) & ~FileAttributes.ReadOnly);
            ProcessGeneratedFile(
                new SnapshotFileProcessor.WorkItem(
                    strTargetPath,
                    postProcessFileDelegate));
        }

        /// <summary>
        /// Each configured script is copied with its own sequence number, and its post-process step
        /// marks the matching pre- or post-snapshot progress task complete. An empty script setting
        /// is skipped, so no completion delegate is created for it.
        /// </summary>
        internal void CopyPrePostSnapshotScripts()
        {
            if (!Utilities.IsEmptyString(m_BasePublication.PreSnapshotScript))
            {
                CopyUserDefinedScript(
                    m_BasePublication.PreSnapshotScript,
                    m_BasePublication.PreSnapshotScriptSequenceNumber,
                    ProgressTracker.CreateTaskCompletionDelegate(TaskID.INITSYNC_TASK_PRESNP));
            }

            if (!Utilities.IsEmptyString(m_BasePublication.PostSnapshotScript))
            {
                CopyUserDefinedScript(
                    m_BasePublication.PostSnapshotScript,
                    m_BasePublication.PostSnapshotScriptSequenceNumber,
                    ProgressTracker.CreateTaskCompletionDelegate(TaskID.INITSYNC_TASK_PSTSNP));
            }
        }

        /// <summary>
        /// Call after the last ProcessGeneratedFile, so queued compression or copying finishes
        /// before the run ends; it does nothing when no processor was created. The condition is
        /// evaluated again here, so the publication and dynamic-location settings must not change
        /// between setup and this call.
        /// </summary>
        protected void WaitForSnapshotFileProcessorToFinish()
        {
            if (RequiresSnapshotFilePostProcessing)
            {
                m_SnapshotFileProcessor.NormalShutdownAndWaitForCompletion();
            }
        }

        /// <summary>
        /// Post-processing is needed to compress files, or to copy them into the alternate folder
        /// when they are generated in the default folder. Dynamic snapshots never take the copy
        /// path; they are post-processed only when compressed.
        /// </summary>
        private bool RequiresSnapshotFilePostProcessing
        {
            get
            {
                return m_BasePublication.CompressSnapshot ||
                       (!Utilities.IsEmptyString(m_BasePublication.AltSnapshotFolder) &&
                        m_BasePublication.SnapshotInDefaultFolder &&
                        !GeneratingDynamicSnapshot);
            }
        }
        /// <summary>
        /// Matches ProcessGeneratedFile(WorkItem), so that method can be passed as a callback.
        /// </summary>
        internal delegate void ProcessGeneratedFileDelegate(SnapshotFileProcessor.WorkItem fileProcessingWorkItem);

        /// <summary>
        /// With a processor, the item is queued and a cabinet-folder flush request is queued right
        /// after it; otherwise the pre- and post-process steps run at once on the calling thread,
        /// in that order.
        /// </summary>
        internal void ProcessGeneratedFile(SnapshotFileProcessor.WorkItem fileProcessingWorkItem)
        {
            if (RequiresSnapshotFilePostProcessing)
            {
                m_SnapshotFileProcessor.EnqueueWorkItem(fileProcessingWorkItem);
                m_SnapshotFileProcessor.EnqueueFlushCabinetFolder();
            }
            else
            {
                fileProcessingWorkItem.PreProcessFileDelegate();
                fileProcessingWorkItem.PostProcessFileDelegate();
            }
        }

        /// <summary>
        /// Wraps the file in a performance timer under timerCategories: the timer starts as the
        /// pre-process step, and the post-process step runs the caller's delegate first and then
        /// stops the timer, since Delegate.Combine invokes in argument order. A null
        /// postProcessFileDelegate leaves only the stop step.
        /// </summary>
        internal void ProcessGeneratedFile(string[] timerCategories, string strSourceFile,
            Utilities.WorkItemDelegate postProcessFileDelegate)
        {

            PerformanceTimer performanceTimer =
                PerformanceTimerRepository.CreatePerformanceTimer(timerCategories, false);
            Utilities.WorkItemDelegate postProcessDelegate = performanceTimer.StopDelegate;
            if (postProcessFileDelegate != null)
            {
                postProcessDelegate =
                    (Utilities.WorkItemDelegate)Delegate.Combine(postProcessFileDelegate, postProcessDelegate);
            }

            ProcessGeneratedFile(
                new SnapshotFileProcessor.WorkItem(
                    performanceTimer.StartDelegate,
                    strSourceFile,
                    postProcessDelegate));
        }

        internal void ProcessGeneratedFile(string[] timerCategories, string strSourceFile)
        {
            ProcessGeneratedFile(timerCategories, strSourceFile, null);
        }

        /// <summary>
        /// Chooses the processor's archive destination and behavior: the mapped dynamic location
        /// for dynamic snapshots, else the mapped alternate folder. Compression adds CompressFile,
        /// plus DeleteOriginal when the publication does not keep files in the default folder or
        /// the snapshot is dynamic. Without compression the only way to get here is the
        /// default-plus-alternate case, so CopyFile is used. Reads fields set by
        /// CreateSnapshotFolders, which must run first.
        /// </summary>
        private void SetupSnapshotFileProcessor()
        {
            if (RequiresSnapshotFilePostProcessing)
            {
                SnapshotFileProcessor.ControlFlags postProcessingBehaviorFlags = 0x0;
                string strArchiveLocation =
                    GeneratingDynamicSnapshot ?
                    m_MappedDynamicSnapshotLocation  :
                    m_MappedAltSnapshotFolder;
                if (m_BasePublication.CompressSnapshot)
                {
                    postProcessingBehaviorFlags |= SnapshotFileProcessor.ControlFlags.CompressFile;

                    if (!m_BasePublication.SnapshotInDefaultFolder || GeneratingDynamicSnapshot)
                    {
                        postProcessingBehaviorFlags |= SnapshotFileProcessor.ControlFlags.DeleteOriginal;
                    }
                }
                else
                {
                    postProcessingBehaviorFlags |= SnapshotFileProcessor.ControlFlags.CopyFile;
                }

                // Skip work item files that already exist at the archive destination
                postProcessingBehaviorFlags |= SnapshotFileProcessor.ControlFlags.SkipIfExistsInArchive;

                m_SnapshotFileProcessor = new SnapshotFileProcessor(
                    m_SnapshotGenerationAgent,
                    strArchiveLocation, postProcessingBehaviorFlags);
            }
        }

        /// <summary>
        /// Order matters: CreateSnapshotFolders fills the mapped folder fields that
        /// SetupSnapshotFileProcessor reads for the archive location. It also extends the agent's
        /// working directory, so this should run once per generation.
        /// </summary>
        internal void PrepareSnapshotFileProcessing()
        {
            CreateSnapshotFolders();
            SetupSnapshotFileProcessor();
        }

        internal bool IsOldSnapshotFolderValid(string strOldSnapshotFolder)
        {
            CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            string strTemplate = Path.DirectorySeparatorChar + "{0}_{1}_{2}" + Path.DirectorySeparatorChar;
            string strPublicationDBFolderTemplate = string.Format(culture, strTemplate,
                    SnapshotProvider.GenerateShorterFilePrefix(m_SnapshotGenerationAgent.m_Publisher,
                    cMaxPubDirComponentLen).Replace("\\", "$"),
                    SnapshotProvider.GenerateShorterFilePrefix(m_SnapshotGenerationAgent.m_PublisherDatabase,
                    cMaxPubDirComponentLen).Replace("\\", "$"),
                    SnapshotProvider.GenerateShorterFilePrefix(m_SnapshotGenerationAgent.m_Publication,
                    cMaxPubDirComponentLen).Replace("\\", "$")
                    ).Replace(Convert.ToChar(0x0A, CultureInfo.InvariantCulture), 'n').Replace(Convert.ToChar(0x0D, CultureInfo.InvariantCulture), 'r');
            // 15 covers the 14-digit timestamp and the closing separator; 4 covers the leading
            // separator and the three letters of unc or ftp.
            int snapshotFolderLen =
                4 /* ftp| unc */ +
                strPublicationDBFolderTemplate.Length +
                15;

            // Too short to hold the layout; this also keeps the Substring below in range.
            if (strOldSnapshotFolder.Length < snapshotFolderLen)
            {
                return false;
            }

            // Only the tail is checked, so any root folder before it is accepted.
            string strTheRelevantPortion =
                strOldSnapshotFolder.Substring(strOldSnapshotFolder.Length - snapshotFolderLen, snapshotFolderLen);

            if ((String.Compare(strTheRelevantPortion, 0, Path.DirectorySeparatorChar + "unc", 0, 4, true, culture) != 0) &&
                (String.Compare(strTheRelevantPortion, 0, Path.DirectorySeparatorChar + "ftp", 0, 4, true, culture) != 0))
            {
                return false;
            }

            if (String.Compare(strTheRelevantPortion, 4, strPublicationDBFolderTemplate, 0,
                strPublicationDBFolderTemplate.Length, true, CultureInfo.CurrentCulture) != 0)
            {
                return false;
            }

            // The 14 characters after the name part must all be digits; Char.IsDigit accepts any
            // Unicode decimal digit, not only 0 to 9.
            string strScheduleTime =
                strTheRelevantPortion.Substring(4 + strPublicationDBFolderTemplate.Length, 14);

            foreach (char c in strScheduleTime)
            {
                if (!Char.IsDigit(c))
                {
                    return false;
                }
            }

            if (strTheRelevantPortion[strTheRelevantPortion.Length - 1] != Path.DirectorySeparatorChar)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates this run's folders and records their paths. Outside dynamic snapshots the
        /// per-run subfolder is unc or ftp, then publisher_database_publication, then a
        /// yyyyMMddHHmmss stamp, each ending in a separator; it is appended to the working
        /// directory when generating there, and to the alternate folder whenever one is configured.
        /// For dynamic snapshots the configured location is normalized and created if missing.
        /// </summary>
        internal void CreateSnapshotFolders()
        {
            CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;

            if (!GeneratingDynamicSnapshot)
            {
                string strTemplate = "{0}" + Path.DirectorySeparatorChar + "{1}_{2}_{3}" + Path.DirectorySeparatorChar + "{4}" + Path.DirectorySeparatorChar;
                string strPublicationDBFolderTemplate = String.Format(culture, strTemplate,
                        m_BasePublication.InternetEnabled ? "ftp" : "unc",
                        SnapshotProvider.GenerateShorterFilePrefix(m_SnapshotGenerationAgent.m_Publisher,
                        cMaxPubDirComponentLen).Replace("\\", "$"),
                        Microsoft.SqlServer.Replication.Utilities.TranslateInvalidFileSystemCharacters(SnapshotProvider.GenerateShorterFilePrefix(m_SnapshotGenerationAgent.m_PublisherDatabase,
                        cMaxPubDirComponentLen)),
                        SnapshotProvider.GenerateShorterFilePrefix(m_SnapshotGenerationAgent.m_Publication,
                        cMaxPubDirComponentLen).Replace("\\", "$"),
                        DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)).Replace(Convert.ToChar(0x0A, CultureInfo.InvariantCulture), 'n').Replace(Convert.ToChar(0x0D, CultureInfo.InvariantCulture), 'r');

                if (UseDistPublisherWorkingDirForGeneration())
                {
                    // Rewrites the agent's working directory to include the per-run subfolder,
                    // adding a separator only when the trimmed value does not already end in one,
                    // so FileGenerationFolder and later readers see the full folder. Calling this
                    // method again would append a second subfolder.
                    m_SnapshotGenerationAgent.m_WorkingDirectory =
                        m_SnapshotGenerationAgent.m_WorkingDirectory.Trim() +
                        ((m_SnapshotGenerationAgent.m_WorkingDirectory[
                        (m_SnapshotGenerationAgent.m_WorkingDirectory.Trim().Length -
                        1)] == Path.DirectorySeparatorChar) ? "" : Path.DirectorySeparatorChar.ToString()) +
                        strPublicationDBFolderTemplate;

                    // Directory creation uses the mapped form; an invalid path surfaces as
                    // ReplicationAgentException naming the working directory and the publisher.
                    m_MappedWorkingDirectory =
                        Utilities.TryMappingUNCPathToLocalPath(m_SnapshotGenerationAgent.m_WorkingDirectory);
                    try
                    {
                        Directory.CreateDirectory(m_MappedWorkingDirectory);
                    }
                    catch (ArgumentException argException)
                    {
                        throw new ReplicationAgentException(argException,
                            StringResources.InvalidPublisherWorkingDirectory,
                            m_MappedWorkingDirectory, m_SnapshotGenerationAgent.Publisher);
                    }
                    catch (NotSupportedException argException)
                    {
                        throw new ReplicationAgentException(argException,
                            StringResources.InvalidPublisherWorkingDirectory,
                            m_MappedWorkingDirectory, m_SnapshotGenerationAgent.Publisher);
                    }
                }

                // Create alternate snapshot folder
                if (m_BasePublication.AltSnapshotFolder != null &&
                    m_BasePublication.AltSnapshotFolder.Trim().Length != 0)
                {
                    // Same composition for the alternate folder, kept unmapped in
                    // m_FullAltSnapshotFolder and mapped for creation; errors here name the
                    // publisher, database and publication.
                    m_FullAltSnapshotFolder =
                        m_BasePublication.AltSnapshotFolder.Trim() +
                        ((m_BasePublication.AltSnapshotFolder[
                        (m_BasePublication.AltSnapshotFolder.Trim().Length - 1)] == Path.DirectorySeparatorChar) ? "" : Path.DirectorySeparatorChar.ToString()) +
                        strPublicationDBFolderTemplate;

                    m_MappedAltSnapshotFolder =
                        Utilities.TryMappingUNCPathToLocalPath(m_FullAltSnapshotFolder);

                    try
                    {
                        Directory.CreateDirectory(m_MappedAltSnapshotFolder);
                    }
                    catch (ArgumentException argException)
                    {
                        throw new ReplicationAgentException(argException,
                            StringResources.InvalidAlternateSnapshotFolder,
                            m_MappedAltSnapshotFolder,
                            m_SnapshotGenerationAgent.Publisher,
                            m_SnapshotGenerationAgent.PublisherDatabase,
                            m_SnapshotGenerationAgent.Publication);
                    }
                    catch (NotSupportedException argException)
                    {
                        throw new ReplicationAgentException(argException,
                            StringResources.InvalidAlternateSnapshotFolder,
                            m_MappedAltSnapshotFolder,
                            m_SnapshotGenerationAgent.Publisher,
                            m_SnapshotGenerationAgent.PublisherDatabase,
                            m_SnapshotGenerationAgent.Publication);
                    }
                }
            }
            else
            {
                // The trimmed value passed through BSlashTerminatePath is written back into the
                // agent setting, so later reads of it see the normalized form. No per-run
                // subfolder is added, and creation errors are not wrapped.
                m_SnapshotGenerationAgent.m_DynamicSnapshotLocation.Set(
                    Microsoft.SqlServer.Replication.Utilities.BSlashTerminatePath(
                        ((string)m_SnapshotGenerationAgent.m_DynamicSnapshotLocation).Trim()));
                m_MappedDynamicSnapshotLocation =
                    Microsoft.SqlServer.Replication.Utilities.TryMappingUNCPathToLocalPath(
                        m_SnapshotGenerationAgent.m_DynamicSnapshotLocation);
                if (!Directory.Exists(m_MappedDynamicSnapshotLocation))
                {
                    Directory.CreateDirectory(m_MappedDynamicSnapshotLocation);
                }
            }

        }

        /// <summary>
        /// Cleans up this run's generated output, ignoring errors; dynamic snapshot locations are
        /// left in place, as no per-run folder was created under them.
        /// </summary>
        protected void RemoveSnapshotFolders()
        {
            if (!GeneratingDynamicSnapshot)
            {
                if (!Utilities.IsEmptyString(FullAltSnapshotFolder))
                {
                    Utilities.DeleteFileIgnoreErrors(FullAltSnapshotFolder);
                }

                if (!Utilities.IsEmptyString(MappedFileGenerationFolder))
                {
                    Utilities.DeleteFolderIgnoreErrors(MappedFileGenerationFolder);
                }
            }
        }

        internal string FullAltSnapshotFolder
        {
            get
            {
                return m_FullAltSnapshotFolder;
            }
        }

        /// <summary>
        /// Unmapped counterpart of MappedFileGenerationFolder, chosen by the same rules; after
        /// CreateSnapshotFolders the working directory value already includes the per-run
        /// subfolder.
        /// </summary>
        internal string FileGenerationFolder
        {
            get
            {
                if (!GeneratingDynamicSnapshot)
                {
                    return UseDistPublisherWorkingDirForGeneration() ?
                      m_SnapshotGenerationAgent.m_WorkingDirectory : m_FullAltSnapshotFolder;
                }
                return m_SnapshotGenerationAgent.DynamicSnapshotLocation;
            }
        }

        /// <summary>
        /// Derived providers supply the work-load estimation command and the generation entry
        /// point.
        /// </summary>
        protected abstract void GetSnapshotWorkLoadEstimationCommand(out SqlCommand command);

        abstract internal void GenerateSnapshot();

        /// <summary>
        /// Virtual, so derived providers can substitute their own delimiters; the base returns the
        /// agent's settings.
        /// </summary>
        virtual public string EffectiveRowDelimiter
        {
            get
            {
                return m_SnapshotGenerationAgent.RowDelimiter;
            }
        }

        virtual public string EffectiveFieldDelimiter
        {
            get
            {
                return m_SnapshotGenerationAgent.FieldDelimiter;
            }
        }


        /// <summary>
        /// Creates or truncates a file whose only content is the UTF-16 byte order mark that
        /// StreamWriter writes for Encoding.Unicode when it flushes, so later appends by
        /// PutCommandIntoScriptFile produce a Unicode script.
        /// </summary>
        internal static void CreateEmptyUniCodeFileWithHeader(string strUniCodeFilePath)
        {
            StreamWriter oStreamWriter = null;

            try
            {
                oStreamWriter = new StreamWriter(strUniCodeFilePath, false, System.Text.Encoding.Unicode);
                oStreamWriter.AutoFlush = true;
            }
            finally
            {
                if (oStreamWriter != null)
                {
                    oStreamWriter.Close();
                }
            }
        }

        /// <summary>
        /// Creates or truncates a zero-byte file with no byte order mark.
        /// </summary>
        internal static void CreateEmptyFile(string strEmptyFilePath)
        {
            FileStream oFileStream = null;

            try
            {
                oFileStream = new FileStream(strEmptyFilePath, FileMode.Create);
                oFileStream.Flush();
            }
            finally
            {
                if (oFileStream != null)
                {
                    oFileStream.Close();
                }
            }
        }

        /// <summary>
        /// Appends strCommand and a line terminator in UTF-16. In append mode StreamWriter writes a
        /// byte order mark only when the file is empty, so appending to a file that already has
        /// content keeps a single mark at its start.
        /// </summary>
        internal static void PutCommandIntoScriptFile(string strCommand, string strScriptFilePath)
        {
            StreamWriter oStreamWriter = null;

            try
            {
                oStreamWriter = new StreamWriter(strScriptFilePath, true, System.Text.Encoding.Unicode);
                oStreamWriter.AutoFlush = true;
                oStreamWriter.WriteLine(strCommand);
            }
            finally
            {
                if (oStreamWriter != null)
                {
                    oStreamWriter.Close();
                }
            }
        }

        /// <summary>
        /// Locally mapped folder where generated files are written: the dynamic location for
        /// dynamic snapshots, else the working directory or the alternate folder as
        /// UseDistPublisherWorkingDirForGeneration decides. Null before CreateSnapshotFolders.
        /// </summary>
        internal string MappedFileGenerationFolder
        {
            get
            {
                if (!GeneratingDynamicSnapshot)
                {
                    return UseDistPublisherWorkingDirForGeneration() ?
                         m_MappedWorkingDirectory : m_MappedAltSnapshotFolder;
                }
                return m_MappedDynamicSnapshotLocation;
            }
        }

        /// <summary>
        /// Logs total seconds for each fixed timer category, in a set order between a header and a
        /// footer; a category with no rolled-up timer comes back null and its line is omitted.
        /// </summary>
        protected void DisplayPerformanceStatistics()
        {
            LogMessage(StringResources.PerfStatsHeader);

            PerformanceTimer performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Overall Snapshot Generation");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.OverallSnapshotGenerationTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Scripting");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.TotalScriptGenerationTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Prefetching Objects");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.PrefetchTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Analyzing Article Object Dependencies");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.TotalArticleObjectDependenciesAnalysisTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Per Article Customization");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.TotalArticleCustomizationTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Resolving Duplicate Names");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.TotalDupeNameResolutionTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Analyzing Foreign Key References");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.TotalForeignKeyAnalysisTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Analyzing Check and Default Constraint References");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.TotalCheckAndDefaultConstraintAnalysisTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Analyzing Non Article Object Dependencies");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.TotalNonArticleObjectDependenciesAnalysisTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Pre-Snapshot Files Generation Processing");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.SnapshotPreparationTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Refreshing View Dependencies");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.RefreshViewDependenciesTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Bcp File Generation");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.TotalBcpTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Post File Generation Processing");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.TotalPostFileGenerationProcessingTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Merge Article Preparation");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.TotalMergeArticlePreparationTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            performanceTimer =
                PerformanceTimerRepository.GetRolledUpTimerOnSpecifiedCategories("Post-Snapshot Files Generation Processing");
            if (performanceTimer != null)
            {
                LogMessage(StringResources.PostSnapshotFilesGenerationProcessingTime,
                                performanceTimer.Duration.TotalSeconds);
            }

            LogMessage(StringResources.PerfStatsFooter);
        }
    }
}
