using System;
using System.Collections;
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Replication.Snapshot.SqlServer;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    // Common part of the transactional, merge and heterogeneous snapshot command managers:
    // the snapshot header, directory and trailer commands, the file paths and bcp command
    // texts the subscriber's agent reads, and the deferred object creation commands of a
    // concurrent snapshot. The subclasses decide where a command goes (AddSnapshotCommand).
    internal abstract class BaseSnapshotCommandManager
    {
        // The text of the header begin and trailer commands; the transactional command manager
        // cannot post an empty text (a command of no parts), so it is a single space there.
        private const string cNonEmptyControlCommandText = " ";

        /// <summary>
        /// Source of the snapshot folder, alternate folder, delimiters and command execution used
        /// below.
        /// </summary>
        private SnapshotProvider m_BaseSnapshotProvider;
        protected SnapshotProvider.IBasePublication m_BasePublication;

        // Merge commands are rows of sysmergeschemachange at the publisher; the others go to
        // the distribution database.
        protected readonly bool m_IsMergePublication;
        // The publication's subscriptions transform the snapshot through DTS packages.
        protected readonly bool m_IsDtsPublication;

        /// <summary>
        /// Leaves every field unset; the command-adding methods need the other constructors.
        /// </summary>
        protected BaseSnapshotCommandManager()
        {
        }

        /// <summary>
        /// Merge is inferred from the provider's type. DTS is always false on this path.
        /// </summary>
        protected BaseSnapshotCommandManager(SnapshotProvider snapshotProvider)
            : this(snapshotProvider, snapshotProvider is MergeSnapshotProvider, false)
        {
        }

        protected BaseSnapshotCommandManager(SnapshotProvider snapshotProvider, bool isMergePublication, bool isDtsPublication)
        {
            if (snapshotProvider == null)
                throw new ArgumentNullException("snapshotProvider");

            m_BaseSnapshotProvider = snapshotProvider;
            m_BasePublication = snapshotProvider.m_BasePublication;
            m_IsMergePublication = isMergePublication;
            m_IsDtsPublication = isDtsPublication;
        }

        protected abstract string SnapshotHeaderEndCommandText
        {
            get;
        }

        protected abstract void AddSnapshotCommand(string strCommandText, ReplicationCommandType commandType);

        public abstract void AddSnapshotCommands();

        private string ControlCommandText
        {
            get
            {
                return m_IsMergePublication ? "" : cNonEmptyControlCommandText;
            }
        }

        // The folder the snapshot files are generated in; every file path in the commands starts
        // with it, so the subscriber's agent can find a file through the directory command when
        // it reads the snapshot from the alternate folder, the cabinet or the FTP site.
        private string SnapshotFolder
        {
            get
            {
                return m_BaseSnapshotProvider.FileGenerationFolder;
            }
        }

        protected string PreSnapshotScriptCommandText
        {
            get
            {
                return SnapshotProvider.ComposeUserDefinedScriptPath(SnapshotFolder,
                    m_BasePublication.PreSnapshotScript,
                    m_BasePublication.PreSnapshotScriptSequenceNumber);
            }
        }

        protected string PostSnapshotScriptCommandText
        {
            get
            {
                return SnapshotProvider.ComposeUserDefinedScriptPath(SnapshotFolder,
                    m_BasePublication.PostSnapshotScript,
                    m_BasePublication.PostSnapshotScriptSequenceNumber);
            }
        }

        protected void AddSnapshotHeaderCommands()
        {
            // Header begin always comes first and header end always last, with the optional
            // folder, cabinet and FTP commands between them.
            AddSnapshotCommand(ControlCommandText, ReplicationCommandType.SnapshotHeaderBegin);

            if (m_BasePublication != null)
            {
                string strAltSnapshotFolder = m_BaseSnapshotProvider.FullAltSnapshotFolder;
                // No alternate folder command is sent for a dynamic snapshot, or when the folder
                // is empty.
                if (!m_BaseSnapshotProvider.GeneratingDynamicSnapshot && !Utilities.IsEmptyString(strAltSnapshotFolder))
                {
                    AddSnapshotCommand(strAltSnapshotFolder, ReplicationCommandType.AlternateSnapshotFolder);
                }

                if (m_BasePublication.CompressSnapshot)
                {
                    // The cabinet is written where the files are archived: the alternate snapshot
                    // folder, or the dynamic snapshot location.
                    string strArchiveFolder = m_BaseSnapshotProvider.GeneratingDynamicSnapshot
                        ? SnapshotFolder
                        : strAltSnapshotFolder;
                    // Without an archive folder, for example a non-dynamic snapshot with no
                    // alternate folder, no cabinet command is sent even if compression is on.
                    if (!Utilities.IsEmptyString(strArchiveFolder))
                    {
                        AddSnapshotCommand(strArchiveFolder + Constants.cSnapshotDotCab, ReplicationCommandType.CompressedSnapshot);
                    }
                }

                if (m_BasePublication.InternetEnabled)
                {
                    // The port is always sent for an internet-enabled publication. The address,
                    // subdirectory, login and password are sent only when non-empty. The password
                    // goes out in its encrypted form.
                    AddOptionalSnapshotCommand(m_BasePublication.FtpAddress, ReplicationCommandType.FtpAddress);
                    AddSnapshotCommand(m_BasePublication.FtpPort.ToString(CultureInfo.InvariantCulture), ReplicationCommandType.FtpPort);
                    AddOptionalSnapshotCommand(m_BasePublication.FtpSubdirectory, ReplicationCommandType.FtpSubdirectory);
                    AddOptionalSnapshotCommand(m_BasePublication.FtpLogin, ReplicationCommandType.FtpLogin);
                    AddOptionalSnapshotCommand(m_BasePublication.EncryptedFtpPassword, ReplicationCommandType.FtpPassword);
                }
            }

            // Sent even when there is no publication, so the header is always closed.
            AddSnapshotCommand(SnapshotHeaderEndCommandText, ReplicationCommandType.SnapshotHeaderEnd);
        }

        private void AddOptionalSnapshotCommand(string strCommandText, ReplicationCommandType commandType)
        {
            if (!Utilities.IsEmptyString(strCommandText))
            {
                AddSnapshotCommand(strCommandText, commandType);
            }
        }

        protected void AddDirectoryCommand()
        {
            AddSnapshotCommand(SnapshotFolder, ReplicationCommandType.Directory);
        }

        protected void AddSnapshotTrailer()
        {
            AddSnapshotCommand(ControlCommandText, ReplicationCommandType.SnapshotTrailer);
        }

        // A concurrent snapshot keeps the scripts of foreign keys, full-text indexes and the
        // extended properties on them out of the article files; they run after the data.
        protected void AddDeferredObjectCreationCommandsForConcurrentSnapshot()
        {
            SqlServerSnapshotProvider sqlServerSnapshotProvider = m_BaseSnapshotProvider as SqlServerSnapshotProvider;
            // Only SQL Server providers with a sorted published object list have deferred scripts;
            // otherwise nothing is added.
            if (sqlServerSnapshotProvider == null || sqlServerSnapshotProvider.m_FullSortedPublishedObjectList == null)
            {
                return;
            }

            foreach (SqlServerSnapshotProvider.BaseArticleWrapper baseArticle in
                new SortedTableArticlesEnumeratorFactory(sqlServerSnapshotProvider.m_FullSortedPublishedObjectList))
            {
                // Only transactional article wrappers carry deferred scripts; other wrappers are
                // skipped.
                TransArticleWrapper article = baseArticle as TransArticleWrapper;
                if (article == null)
                {
                    continue;
                }

                // The message is logged only if at least one non-blank command was posted for that
                // kind.
                if (AddDeferredScriptCommands(article.DeferredForeignKeysScript, ReplicationCommandType.DeferredForeignKeys))
                {
                    //STRING: "Inserted the deferred foreign key creation commands for article '{0}'"
                    LogMessage(StringResources.InsertedDeferredForeignKeyCreationCommands, article.Name);
                }
                if (AddDeferredScriptCommands(article.DeferredFullTextIndexesScript, ReplicationCommandType.DeferredFullTextIndexes))
                {
                    //STRING: "Inserted the deferred full-text index creation commands for article '{0}'"
                    LogMessage(StringResources.InsertedDeferredFullTextIndexCreationCommands, article.Name);
                }
                if (AddDeferredScriptCommands(article.DeferredExtendedPropertiesScript, ReplicationCommandType.DeferredExtendedProperties))
                {
                    //STRING: "Inserted the deferred extended property commands for article '{0}'"
                    LogMessage(StringResources.InsertedDeferredExtendedPropertyCommands, article.Name);
                }
            }
        }

        // The entries are scripts (strings) or the batch lists Scripter.ScriptWithList returns.
        private bool AddDeferredScriptCommands(ArrayList deferredScripts, ReplicationCommandType commandType)
        {
            bool bCommandAdded = false;

            if (deferredScripts == null)
            {
                return false;
            }

            // Entries that are neither strings nor enumerable are ignored, as are non-string items
            // inside a batch list.
            foreach (object deferredScript in deferredScripts)
            {
                string strScript = deferredScript as string;
                if (strScript != null)
                {
                    // |= does not short-circuit, so every remaining entry is still posted after
                    // the first success.
                    bCommandAdded |= AddDeferredScriptCommand(strScript, commandType);
                }
                else if (deferredScript is IEnumerable)
                {
                    foreach (object batch in (IEnumerable)deferredScript)
                    {
                        bCommandAdded |= AddDeferredScriptCommand(batch as string, commandType);
                    }
                }
            }
            return bCommandAdded;
        }

        private bool AddDeferredScriptCommand(string strScript, ReplicationCommandType commandType)
        {
            // Null, empty and whitespace-only scripts are not posted.
            if (strScript == null || strScript.Trim().Length == 0)
            {
                return false;
            }
            AddSnapshotCommand(strScript, commandType);
            return true;
        }

        protected string ConstructArticleFileCommandPath(SnapshotProvider.IBaseArticle article, string extension)
        {
            return m_BaseSnapshotProvider.ConstructArticleFileCommandPath(article, extension);
        }

        protected string FormatBcpCommand(SnapshotProvider.IBaseArticle article)
        {
            return FormatBcpCommand(article, false);
        }

        protected string FormatBcpCommand(SnapshotProvider.IBaseArticle article, bool unicodeConversion)
        {
            // A null article throws before its file path is built.
            if (article == null)
                throw new ArgumentNullException("article");

            return FormatBcpCommand(ConstructArticleFileCommandPath(article, ".bcp"),
                article.DestinationObjectName,
                article.DestinationObjectOwner,
                unicodeConversion,
                article.BcpLoadOrderingHint);
        }

        protected string FormatBcpCommand(string strDataFile, string strTableName, string strTableOwner)
        {
            return FormatBcpCommand(strDataFile, strTableName, strTableOwner, false, null);
        }

        // sync -t"owner"."table" -d"data file" [-f"field delimiter"] [-r"row delimiter"] [-u] [-hORDER( [c1] ASC)]
        private string FormatBcpCommand(string strDataFile, string strTableName, string strTableOwner,
            bool unicodeConversion, string strLoadOrderingHint)
        {
            if (strDataFile == null)
                throw new ArgumentNullException("strDataFile");
            if (strTableName == null)
                throw new ArgumentNullException("strTableName");

            // Example: owner dbo, table T, file C:\s\T.bcp, no delimiters, unicode on, no hint
            // gives sync -t"dbo"."T" -d"C:\s\T.bcp" -u.
            StringBuilder strbldrBcpCommand = new StringBuilder("sync -t");
            if (!Utilities.IsEmptyString(strTableOwner))
            {
                // An empty owner leaves only the quoted table name after -t.
                strbldrBcpCommand.Append(Utilities.DoubleQuoteIdentifier(strTableOwner)).Append(".");
            }
            strbldrBcpCommand.Append(Utilities.DoubleQuoteIdentifier(strTableName));

            strbldrBcpCommand.Append(" -d").Append(Utilities.DoubleQuoteIdentifier(strDataFile));

            // Empty in native mode unless the provider overrides them (merge system tables)
            string strFieldDelimiter = m_BaseSnapshotProvider.EffectiveFieldDelimiter;
            if (!Utilities.IsEmptyString(strFieldDelimiter))
            {
                strbldrBcpCommand.Append(" -f").Append(Utilities.DoubleQuoteIdentifier(strFieldDelimiter));
            }
            string strRowDelimiter = m_BaseSnapshotProvider.EffectiveRowDelimiter;
            if (!Utilities.IsEmptyString(strRowDelimiter))
            {
                strbldrBcpCommand.Append(" -r").Append(Utilities.DoubleQuoteIdentifier(strRowDelimiter));
            }

            if (unicodeConversion)
            {
                strbldrBcpCommand.Append(" -u");
            }

            if (!Utilities.IsEmptyString(strLoadOrderingHint))
            {
                // The hint is appended as given, without quoting.
                strbldrBcpCommand.Append(" -h").Append(strLoadOrderingHint);
            }
            return strbldrBcpCommand.ToString();
        }

        protected void ExecuteDiscardResults(AgentCore.CommandSetupDelegate commandSetupDelegate)
        {
            m_BaseSnapshotProvider.ExecuteDiscardResults(commandSetupDelegate);
        }

        protected void LogMessage(TaggedStringResource stringResource, params object[] argumentList)
        {
            m_BaseSnapshotProvider.LogMessage(stringResource, argumentList);
        }
    }
}
