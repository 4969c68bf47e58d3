/*
 * Exports one table or view of the publisher database to a data file by running the bcp
 * command-line utility as a child process, and returns the row count that bcp reports. Every
 * overload fills in defaults and calls the six-argument BcpOut. That method builds the argument
 * string with FormatBCPArguments and, when a load ordering hint is given, rewrites it into an
 * ordered queryout. It then adds the packet size and starts the executable found by
 * FormatBCPExePath. Server, credentials, file format and delimiters all come from the snapshot
 * provider's generation agent.
 */
using System.Text;
using System.Data.SqlClient;
using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Replication.Snapshot;

namespace Microsoft.SqlServer.Replication.Snapshot.SqlServer
{
    internal partial class BcpOutProviderWithBcpExe : IBcpOutProvider
    {
        /// <summary>
        /// Source of the publisher database, server, login, file format, delimiters and packet size
        /// used to build every bcp command line.
        /// </summary>
        SqlServerSnapshotProvider m_SnapshotProvider;

        BcpOutProviderWithBcpExe()
        { }
        public BcpOutProviderWithBcpExe(SqlServerSnapshotProvider snapshotProvider)
        {
            m_SnapshotProvider = snapshotProvider;
        }

        /// <summary>
        /// Holds nothing between calls; each bcp process is created and disposed inside BcpOut.
        /// </summary>
        public void Dispose()
        {
        }
        /// <summary>
        /// An empty ordering hint makes the main overload do a plain "out" export of the whole
        /// object.
        /// </summary>
        public long BcpOut(string strBcpObjectName, string strBcpObjectOwner, 
                           string strDataFile)
        {
            return BcpOut(strBcpObjectName, strBcpObjectOwner, "", 
                          false, strDataFile, "");
        }
        public long BcpOut(string strBcpObjectName, string strBcpObjectOwner,
                           string strDataFile, string strLoadOrderingHint)
        {
            return BcpOut(strBcpObjectName, strBcpObjectOwner, "", 
                          false, strDataFile, strLoadOrderingHint);
        }
        public long BcpOut(string strBcpObjectName, string strBcpObjectOwner, 
                            string strQualifiedBaseBcpObjectName, 
                            string strDataFile, string strLoadOrderingHint)
        {
            return BcpOut(strBcpObjectName, strBcpObjectOwner, 
                            strQualifiedBaseBcpObjectName, false, 
                            strDataFile, strLoadOrderingHint);
        }
        public long BcpOut(string strBcpObjectName, string strBcpObjectOwner, 
                           bool fUnicodeConversion, string strDataFile)
        {
            return BcpOut(strBcpObjectName, strBcpObjectOwner, "", 
                           fUnicodeConversion, strDataFile, "");
        }
        public long BcpOut(string strBcpObjectName, string strBcpObjectOwner,
                           bool fUnicodeConversion, string strDataFile, 
                           string strLoadOrderingHint)
        {
            return BcpOut(strBcpObjectName, strBcpObjectOwner, "", 
                           fUnicodeConversion, strDataFile, strLoadOrderingHint);
        }
        public long BcpOut(string strBcpObjectName, string strBcpObjectOwner,
                           string strQualifiedBaseBcpObjectName, bool fUnicodeConversion,
                           string strDataFile, string strLoadOrderingHint)
        {
            string strArguments = FormatBCPArguments(strBcpObjectName, strBcpObjectOwner, strDataFile);

            // a load ordering hint "ORDER( [c1],[c2] ASC)" needs the rows in that order: queryout
            if (!Utilities.IsEmptyString(strLoadOrderingHint))
            {
                // The ORDER BY list is the text between the first '(' and the last ')'. For
                // "ORDER( [c1],[c2] ASC)" open is 5 and close is 20, giving "[c1],[c2] ASC". A
                // hint with no parentheses, nothing before '(', or nothing between them is ignored
                // and a plain export runs.
                int open = strLoadOrderingHint.IndexOf('(');
                int close = strLoadOrderingHint.LastIndexOf(')');
                if (open > 0 && close > open + 1)
                {
                    StringBuilder query = new StringBuilder("SELECT * FROM ");
                    query.Append(Utilities.SquareBracketQuoteIdentifier(m_SnapshotProvider.m_SnapshotGenerationAgent.PublisherDatabase));
                    query.Append(".");
                    // With an empty owner the name becomes "[db]..[name]", which SQL Server
                    // resolves through the default schema.
                    if (!Utilities.IsEmptyString(strBcpObjectOwner))
                        query.Append(Utilities.SquareBracketQuoteIdentifier(strBcpObjectOwner));
                    query.Append(".");
                    query.Append(Utilities.SquareBracketQuoteIdentifier(strBcpObjectName));
                    query.Append(" ORDER BY ");
                    query.Append(strLoadOrderingHint.Substring(open + 1, close - open - 1).Trim());
                    // Everything after " out" is kept, from the space before the quoted data file
                    // onward, so the quoted object name is swapped for the quoted query. The
                    // result reads "SELECT ... ORDER BY ..." queryout "file" followed by the
                    // remaining switches.
                    int outIndex = strArguments.IndexOf(" out ", System.StringComparison.Ordinal);
                    strArguments = Utilities.DoubleQuoteIdentifier(query.ToString()) + " queryout"
                                   + strArguments.Substring(outIndex + " out".Length);
                }
            }
            // Invariant culture keeps the packet size in plain ASCII digits whatever the thread's
            // locale.
            strArguments += " -a" + m_SnapshotProvider.m_SnapshotGenerationAgent.PacketSize.ToString(System.Globalization.CultureInfo.InvariantCulture);

            using (System.Diagnostics.Process process = new System.Diagnostics.Process())
            {
                process.StartInfo.FileName = FormatBCPExePath();
                process.StartInfo.Arguments = strArguments;
                // Shell execution must be off for standard output and error to be redirected.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;

                StringBuilder errors = new StringBuilder();
                string strOutput;
                // Standard error is collected asynchronously while standard output is read
                // synchronously, so a full pipe on either stream cannot stall bcp. The handler
                // runs on another thread, so the builder is locked.
                process.ErrorDataReceived += delegate(object sender, System.Diagnostics.DataReceivedEventArgs e)
                {
                    if (e.Data != null)
                        lock (errors) errors.AppendLine(e.Data);
                };
                process.Start();
                // Registering the process lets a cancellation request on this thread act on bcp.
                // The finally block clears the registration even if reading or waiting throws.
                CancellableOperationStore.SetCurrentThreadCancellableOperation(
                    new CancellableSpawnedProcessWrapper(process));
                try
                {
                    process.BeginErrorReadLine();
                    // Standard output is drained to its end before waiting, so bcp never blocks
                    // writing to a full pipe. The untimed WaitForExit also waits for the
                    // asynchronous error handler to finish.
                    strOutput = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
                finally
                {
                    CancellableOperationStore.ResetCurrentThreadCancellableOperation();
                }

                // bcp ends with "<n> rows copied."
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                    strOutput, @"^\s*(\d+) rows copied", System.Text.RegularExpressions.RegexOptions.Multiline);
                // A Multiline ^ matches at the start of each line, so an output line "1234 rows
                // copied." captures "1234". A non-zero exit code or a missing count throws, and
                // the message carries both the captured output and the collected error text.
                if (process.ExitCode != 0 || !match.Success)
                {
                    string strErrors;
                    lock (errors)
                        strErrors = errors.ToString();
                    throw new ReplicationAgentException(MessageStatus.Fail,
                        StringResources.REPL_BADOUTBCP.MessageCode,
                        StringResources.REPL_BADOUTBCP.FormatResourceString(strBcpObjectName)
                        + System.Environment.NewLine + strOutput + strErrors);
                }
                // The group holds only digits, so parsing fails only if the count exceeds
                // long.MaxValue.
                return long.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// The registry value is joined directly to the relative path, so it has to end in a
        /// separator. If the key or value is absent, the chained calls throw before any process
        /// starts.
        /// </summary>
        private string FormatBCPExePath()
        {
            string strVerSpecificRootDir =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\90").GetValue("VerSpecificRootDir").ToString();

            return strVerSpecificRootDir + @"tools\binn\bcp.exe";
        }
        /// <summary>
        /// Builds, for example, "Db.[dbo].[T]" out "C:\f.bcp" -c -t&lt;field&gt; -r&lt;row&gt;
        /// -SServer -T. The database name is inserted without brackets here, unlike in the queryout
        /// form. An empty owner yields "Db..[T]".
        /// </summary>
        private string FormatBCPArguments(
                                string strBcpObjectName,
                                string strBcpObjectOwner,
                                string strBcpFilePath)
        {
            StringBuilder bcpArgumentsBuilder = new StringBuilder();


            bcpArgumentsBuilder.Append(@"""");
            bcpArgumentsBuilder.Append(m_SnapshotProvider.m_SnapshotGenerationAgent.PublisherDatabase);
            bcpArgumentsBuilder.Append(".");

            if(!Utilities.IsEmptyString(strBcpObjectOwner) )
            {
                bcpArgumentsBuilder.Append(Utilities.SquareBracketQuoteIdentifier(strBcpObjectOwner));
            }

            bcpArgumentsBuilder.Append(".");
            bcpArgumentsBuilder.Append(Utilities.SquareBracketQuoteIdentifier(strBcpObjectName));

            bcpArgumentsBuilder.Append(@"""");

            bcpArgumentsBuilder.Append(" out ");
            bcpArgumentsBuilder.Append(Utilities.DoubleQuoteIdentifier(strBcpFilePath));

            // Character mode takes its field and row terminators from the agent settings;
            // otherwise the -N native format is used.
            if( !(m_SnapshotProvider.IsBcpFormatNative) )
            {
                bcpArgumentsBuilder.Append(" -c");
                bcpArgumentsBuilder.Append(" -t");
                bcpArgumentsBuilder.Append(m_SnapshotProvider.m_SnapshotGenerationAgent.FieldDelimiter);
                bcpArgumentsBuilder.Append(" -r");
                bcpArgumentsBuilder.Append(m_SnapshotProvider.m_SnapshotGenerationAgent.RowDelimiter);
            }
            else
            {
                bcpArgumentsBuilder.Append(" -N");
            }

            bcpArgumentsBuilder.Append(" -S");
            bcpArgumentsBuilder.Append((string)m_SnapshotProvider.m_SnapshotGenerationAgent.m_Publisher);

            // Integrated security uses a trusted connection (-T); any other mode passes the
            // publisher login and the unpacked password.
            if( m_SnapshotProvider.m_SnapshotGenerationAgent.PublisherSecurityMode
                            == Microsoft.SqlServer.Replication.SecurityMode.IntegratedSecurity)
            {
                bcpArgumentsBuilder.Append(" -T");
            }
            else
            {
                bcpArgumentsBuilder.Append(" -U");
                bcpArgumentsBuilder.Append((string)m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherLogin);
                bcpArgumentsBuilder.Append(" -P");
                bcpArgumentsBuilder.Append(m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherPassword.GetUnpackedString());
            }

            return bcpArgumentsBuilder.ToString();
        }
    }
}
