using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Remoting;
using System.Text;

using Microsoft.SqlServer.Replication;
using static Microsoft.SqlServer.Replication.Snapshot.SnapshotProvider;

using static Microsoft.SqlServer.Replication.AgentCore;

using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;


namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Builds the commands that return the scripts of the custom insert, update
    /// and delete procedures of an article.
    /// </summary>
    internal abstract class BaseCustomProcCommandCreator
    {
        #region Public

        /// <summary>
        /// SQL Server version publisher types
        /// </summary>
        public enum PublisherTypes
        {
            /// <summary>
            /// The publisher is of a shiloh/yukon release
            /// </summary>
            Sql = 1,
            /// <summary>
            /// The publisher is an OLEDB source - no sql
            /// </summary>
            Hetero  = 2
        }

        /// <summary>
        /// Type of the publisher
        /// </summary>
        public abstract PublisherTypes PublisherType    { get; } 
        /// <summary>
        /// Prefixes that an article's insert, update or delete command can start with. Matching is
        /// case-insensitive and invariant, so "call" also counts. No prefix is the start of
        /// another, so the order of the checks below does not change which one matches.
        /// </summary>
        public const string cXCALL = "XCALL";
        public const string cMCALL = "MCALL";
        public const string cCALL  = "CALL"; 
        public const string cVCALL = "VCALL";


        #endregion
        
        #region Protected Fields

        /// <summary>
        /// information about the article
        /// </summary>
        private IBaseTransArticle                   m_Article;
		/// <summary>
		/// connection to the Server
		/// </summary>
		private SqlConnection						m_SqlConnection;
        /// <summary>
        /// Server version of the connection. VCALL commands count only when it reports IsYukonPlus.
        /// </summary>
        protected SqlServerVersionCracker           m_SqlServerVersion;

        #endregion

        #region Private Constructors

        /// <summary>
        /// default constructor
        /// </summary>
        protected BaseCustomProcCommandCreator()
        {
        }

        #endregion
        
        #region Constructors

        /// <summary>
        /// Generates custom sps for an article
        /// </summary>
        /// <param name="article">article to create sps for</param>
        /// <param name="connection">Connection to use for Server</param>
        public BaseCustomProcCommandCreator(IBaseTransArticle article,
            SqlConnection connection)
        {
            m_Article = article;
            m_SqlConnection = connection;

            // SqlConnection.ServerVersion throws InvalidOperationException on a closed connection,
            // so the connection must already be open here. System.Version parses the string, so it
            // must be in dotted numeric form.
            m_SqlServerVersion = new SqlServerVersionCracker(new Version(connection.ServerVersion));
        }

        #endregion
        

        #region Function
        /// <summary>
        /// returns whether insert procs are needed for this article
        /// </summary>
        public bool NeedInsProcs
        {
            get 
            {
				// Only the CALL prefix leads to insert procedures. Unlike the update and delete
				// checks, no text is needed after the prefix: a command of exactly "CALL" returns
				// true.
				return (0 == string.Compare(cCALL, 0, m_Article.InsertCommand, 0, cCALL.Length, true, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// returns whether update procs are needed for this article
        /// </summary>
        public bool NeedUpdProcs
        {
            get 
            {
				// True when the update command starts with CALL, MCALL or XCALL, or with VCALL on
				// a Yukon-or-later server, and has at least one character after the prefix. For
				// example "XCALL" alone gives false, "XCALL x" gives true, and "VCALL x" gives
				// false on an older server.
				if (
					(0 == string.Compare(cCALL, 0, m_Article.UpdateCommand, 0, cCALL.Length, true, CultureInfo.InvariantCulture) && m_Article.UpdateCommand.Length > cCALL.Length) ||
					(0 == string.Compare(cMCALL, 0, m_Article.UpdateCommand, 0, cMCALL.Length, true, CultureInfo.InvariantCulture) && m_Article.UpdateCommand.Length > cMCALL.Length) ||
					(0 == string.Compare(cXCALL, 0, m_Article.UpdateCommand, 0, cXCALL.Length, true, CultureInfo.InvariantCulture) && m_Article.UpdateCommand.Length > cXCALL.Length) ||
					(m_SqlServerVersion.IsYukonPlus && 0 == string.Compare(cVCALL, 0, m_Article.UpdateCommand, 0, cVCALL.Length, true, CultureInfo.InvariantCulture) && m_Article.UpdateCommand.Length > cVCALL.Length)
					) 
				{
					return true;
				}
				else
				{
					return false;
				}
            }
        }

        /// <summary>
        /// returns whether del procs are needed for this article
        /// </summary>
        public bool NeedDelProcs
        {
            get 
            {
				// Same rule as NeedUpdProcs but without MCALL: only CALL, XCALL and, on
				// Yukon-or-later servers, VCALL count.
				if (
					(0 == string.Compare(cCALL, 0, m_Article.DeleteCommand, 0, cCALL.Length, true, CultureInfo.InvariantCulture) && m_Article.DeleteCommand.Length > cCALL.Length) ||
					(0 == string.Compare(cXCALL, 0, m_Article.DeleteCommand, 0, cXCALL.Length, true, CultureInfo.InvariantCulture) && m_Article.DeleteCommand.Length > cXCALL.Length) ||
					(m_SqlServerVersion.IsYukonPlus && 0 == string.Compare(cVCALL, 0, m_Article.DeleteCommand, 0, cVCALL.Length, true, CultureInfo.InvariantCulture) && m_Article.DeleteCommand.Length > cVCALL.Length)
					) 
				{
					return true;
				}
				else
				{
					return false;
				}
            }
        }

        /// <summary>
        /// Gets SqlCommand to retrieve tsql necessary for ins proc
        /// </summary>
        /// <param name="command">output SqlCommand to use in operation</param>
        public void GetScriptInsProcCommand(out SqlCommand command)
        {
			// Stays null when the insert command has no CALL prefix, and the command is then built
			// with no procedure name. AppendCustomProceduresToScript checks NeedInsProcs before
			// calling this.
			string strProcNameSpScript = null;

			string strInsertCommand = m_Article.InsertCommand;
			if (0 == string.Compare(cCALL, 0, strInsertCommand, 0, cCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
				strProcNameSpScript = SpScriptInsProc;
			}
            GetScriptCommandWithPublisherType(out command, strProcNameSpScript);
        }

        /// <summary>
        /// Gets SqlCommand to retrieve tsql necessary for upd proc
        /// </summary>
        /// <param name="command">output SqlCommand to use in operation</param>
		public void GetScriptUpdProcCommand(out SqlCommand command)
		{
			string strProcNameSpScript = null;

			string strUpdateCommand = m_Article.UpdateCommand;
			// The version and trailing-text checks are not repeated here. NeedUpdProcs makes them,
			// and AppendCustomProceduresToScript consults it before calling this.
			if (0 == string.Compare(cCALL, 0, strUpdateCommand, 0, cCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
                strProcNameSpScript = SpScriptUpdProc;
			} 
			else if (0 == string.Compare(cMCALL, 0, strUpdateCommand, 0, cMCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
				strProcNameSpScript = SpScriptMappedUpdProc;
			}
			else if (0 == string.Compare(cXCALL, 0, strUpdateCommand, 0, cXCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
				strProcNameSpScript = SpScriptXUpdProc;
			}
			else if (0 == string.Compare(cVCALL, 0, strUpdateCommand, 0, cVCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
				strProcNameSpScript = SpScriptVUpdProc;
			}
            GetScriptCommandWithPublisherType(out command, strProcNameSpScript);
		}

        /// <summary>
        /// Gets SqlCommand to retrieve tsql necessary for del proc
        /// </summary>
        /// <param name="command">output SqlCommand to use in operation</param>
		public void GetScriptDelProcCommand(out SqlCommand command)
		{
			string strProcNameSpScript = null;

			string strDeleteCommand = m_Article.DeleteCommand;
			// Maps CALL, XCALL and VCALL to their own delete procedures; MCALL has no delete form.
			if (0 == string.Compare(cCALL, 0, strDeleteCommand, 0, cCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
                strProcNameSpScript = SpScriptDelProc;
			} 
			else if (0 == string.Compare(cXCALL, 0, strDeleteCommand, 0, cXCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
				strProcNameSpScript = SpScriptXDelProc;
			}
			else if (0 == string.Compare(cVCALL, 0, strDeleteCommand, 0, cVCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
				strProcNameSpScript = SpScriptVDelProc;
			}
            GetScriptCommandWithPublisherType(out command, strProcNameSpScript);
		}

        /// <summary>
        /// Gets SqlCommand to retrieve tsql necessary for reconciliation ins proc
        /// </summary>
        /// <param name="command">output SqlCommand to use in operation</param>
		public void GetScriptRecInsProcCommand(out SqlCommand command)
		{
			string strProcNameSpScript = null;

			string strInsertCommand = m_Article.InsertCommand;
			// Reconciliation insert procedures exist only for the CALL form.
			if (0 == string.Compare(cCALL, 0, strInsertCommand, 0, cCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
				strProcNameSpScript = SpScriptReconciliationInsProc;
			}
            GetScriptCommandWithPublisherType(out command, strProcNameSpScript);
		}

        /// <summary>
        /// Gets SqlCommand to retrieve tsql necessary for reconciliation del proc
        /// </summary>
        /// <param name="command">output SqlCommand to use in operation</param>
		public void GetScriptRecDelProcCommand(out SqlCommand command)
		{
			string strProcNameSpScript = null;

			string strDeleteCommand = m_Article.DeleteCommand;
			// Same prefix mapping as GetScriptDelProcCommand, but to the reconciliation
			// procedures.
			if (0 == string.Compare(cCALL, 0, strDeleteCommand, 0, cCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
                strProcNameSpScript = SpScriptReconciliationDelProc;
			} 
			else if (0 == string.Compare(cXCALL, 0, strDeleteCommand, 0, cXCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
				strProcNameSpScript = SpScriptReconciliationXDelProc;
			}
			else if (0 == string.Compare(cVCALL, 0, strDeleteCommand, 0, cVCALL.Length, true, CultureInfo.InvariantCulture)) 
			{
				strProcNameSpScript = SpScriptReconciliationVDelProc;
			}
            GetScriptCommandWithPublisherType(out command, strProcNameSpScript);
		}
        #endregion

        #region Helpers

        /// <summary>
        /// creates a sql command out of the given string
        /// @artid param is already added to the returned sqlcommand
        /// </summary>
        /// <param name="command">the output sqlcommand</param>
        /// <param name="strCommandText">the commandtext for the output</param>
		private void GetScriptCommand(out SqlCommand command, string strCommandText)
		{
			command = new SqlCommand(strCommandText, m_SqlConnection);
			command.CommandType = CommandType.StoredProcedure;

			SqlParameter objSqlParam;

			// The scripting procedure identifies the article by its ArticleID.
			objSqlParam = command.Parameters.Add("@artid", SqlDbType.Int);
			objSqlParam.Value = m_Article.ArticleID;
		}

        /// <summary>
        /// creates a sql command out of the given string
        /// @artid param already added to the returned sqlcommand
        /// @publisher_type param is also added when publisher is hetero (used internally by Agents)
        /// </summary>
        /// <param name="command">the output sqlcommand</param>
        /// <param name="strCommandText">the commandtext for the output</param>
        private void GetScriptCommandWithPublisherType(out SqlCommand command, string strCommandText)
        {
            command = new SqlCommand(strCommandText, m_SqlConnection);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter objSqlParam;

            objSqlParam = command.Parameters.Add("@artid", SqlDbType.Int);
            objSqlParam.Value = m_Article.ArticleID;

            // Only heterogeneous publishers add @publishertype, sent as 2, the Hetero value. For
            // Sql publishers the command carries @artid alone.
            if (this.PublisherType == PublisherTypes.Hetero)
            {
                objSqlParam = command.Parameters.Add("@publishertype", SqlDbType.Int);
                objSqlParam.Value = this.PublisherType;
            }
        }
        
        #endregion

        #region Key Methods

        /// <summary>
        /// Creates a stored procedure that performs inserts at the Subscriber.
        /// </summary>
        protected abstract string SpScriptInsProc { get; }

        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected abstract string SpScriptUpdProc { get; }
        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected abstract string SpScriptMappedUpdProc { get; }
        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected abstract string SpScriptXUpdProc { get; }

        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected abstract string SpScriptVUpdProc { get; }

        /// <summary>
        /// Creates a stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected abstract string SpScriptDelProc { get; }
        /// <summary>
        /// Creates a stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected abstract string SpScriptXDelProc { get; }

        /// <summary>
        /// Creates a stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected abstract string SpScriptVDelProc { get; }
        #endregion

        #region Reconciliation Methods

        /// <summary>
        /// Creates a reconciliation stored procedure that performs inserts at the Subscriber.
        /// </summary>
        protected abstract string SpScriptReconciliationInsProc { get; }

        /// <summary>
        /// Creates a reconciliation stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected abstract string SpScriptReconciliationDelProc { get; }
        /// <summary>
        /// Creates a reconciliation stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected abstract string SpScriptReconciliationXDelProc { get; }

        /// <summary>
        /// Creates a reconciliation stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected abstract string SpScriptReconciliationVDelProc { get; }

        #endregion
    }

    /// <summary>
    /// Appends the scripts of an article's custom procedures to a schema script file.
    /// The file is written in UTF-16LE.
    /// </summary>
    internal struct CustomProcScriptingManager
    {
        /// <summary>
        /// provider that executes the scripting commands
        /// </summary>
        private SnapshotProvider m_SnapshotProvider;
        /// <summary>
        /// creator of the scripting commands
        /// </summary>
        private BaseCustomProcCommandCreator m_CustomProcCommandCreator;
        /// <summary>
        /// Set when the snapshot is concurrent. Together with a Sql publisher, it turns on the
        /// reconciliation procedures.
        /// </summary>
        private bool m_GeneratingConcurrentSnapshot;

        public CustomProcScriptingManager(SnapshotProvider snapshotProvider,
            BaseCustomProcCommandCreator customProcCommandCreator,
            bool generatingConcurrentSnapshot)
        {
            m_SnapshotProvider = snapshotProvider;
            m_CustomProcCommandCreator = customProcCommandCreator;
            m_GeneratingConcurrentSnapshot = generatingConcurrentSnapshot;
        }

        private bool GeneratingConcurrentSnapshot
        {
            get
            {
                return m_GeneratingConcurrentSnapshot;
            }
        }

        private void ExecuteWithOptionalResults(CommandSetupDelegate commandSetupDelegate,
            ProcessResultsDelegate processResultsDelegate)
        {
            m_SnapshotProvider.ExecuteWithOptionalResults(commandSetupDelegate, processResultsDelegate);
        }

        /// <summary>
        /// Appends the custom procedures of the article to the given script file.
        /// Reconciliation procedures are added for concurrent snapshots of SQL Server publishers.
        /// </summary>
        /// <param name="strScriptFilePath">path of the script file</param>
        public void AppendCustomProceduresToScript(string strScriptFilePath)
        {
            // Opens in append mode with UTF-16LE, so text already in the file is kept.
            // StreamWriter writes no byte-order mark when appending to a non-empty file, so
            // existing content must already be UTF-16LE for the file to stay in one encoding.
            using (StreamWriter scriptWriter = new StreamWriter(strScriptFilePath, true, Encoding.Unicode))
            {
                ResultSetScriptWriter resultSetWriter = new ResultSetScriptWriter(scriptWriter, true);
                // Reconciliation procedures are added only for concurrent snapshots of Sql
                // publishers. The update procedure has no reconciliation form.
                bool needReconciliationProcs = GeneratingConcurrentSnapshot &&
                    m_CustomProcCommandCreator.PublisherType == BaseCustomProcCommandCreator.PublisherTypes.Sql;

                // Written ahead of every procedure script so each is created with
                // QUOTED_IDENTIFIER ON, a setting SQL Server stores with the procedure. "go" must
                // stand on a line of its own to act as a batch separator.
                scriptWriter.WriteLine("SET QUOTED_IDENTIFIER ON");
                scriptWriter.WriteLine("\r\ngo\r\n");

                // Scripts are appended in a fixed order: insert, update, delete, with each
                // reconciliation script right after its regular one. A kind whose Need check is
                // false is skipped, so the file may gain only the SET header.
                if (m_CustomProcCommandCreator.NeedInsProcs)
                {
                    ExecuteWithOptionalResults(new CommandSetupDelegate(m_CustomProcCommandCreator.GetScriptInsProcCommand),
                        resultSetWriter.ScriptResultSetDelegate);
                    if (needReconciliationProcs)
                    {
                        ExecuteWithOptionalResults(new CommandSetupDelegate(m_CustomProcCommandCreator.GetScriptRecInsProcCommand),
                            resultSetWriter.ScriptResultSetDelegate);
                    }
                }

                if (m_CustomProcCommandCreator.NeedUpdProcs)
                {
                    ExecuteWithOptionalResults(new CommandSetupDelegate(m_CustomProcCommandCreator.GetScriptUpdProcCommand),
                        resultSetWriter.ScriptResultSetDelegate);
                }

                if (m_CustomProcCommandCreator.NeedDelProcs)
                {
                    ExecuteWithOptionalResults(new CommandSetupDelegate(m_CustomProcCommandCreator.GetScriptDelProcCommand),
                        resultSetWriter.ScriptResultSetDelegate);
                    if (needReconciliationProcs)
                    {
                        ExecuteWithOptionalResults(new CommandSetupDelegate(m_CustomProcCommandCreator.GetScriptRecDelProcCommand),
                            resultSetWriter.ScriptResultSetDelegate);
                    }
                }
            }
        }
    }
}
