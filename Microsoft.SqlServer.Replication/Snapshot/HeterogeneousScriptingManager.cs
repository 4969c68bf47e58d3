/*
 * Writes a schema (.sch) and an index (.idx) script file for each article of a heterogeneous
 * publication. DoScripting hooks server info messages into the log, then walks the provider's
 * article list. For each article, GenerateArticleScripts either copies a user-supplied creation
 * script or has stored procedures on the distributor connection produce the script text. Before
 * calling those procedures it stores the article in m_ScratchArticle, because the command setup
 * callbacks take only an out SqlCommand and read the article ID from that field. Each finished
 * file goes to ProcessGeneratedFile with a progress-tracker callback that marks the article's task
 * complete.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Globalization;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Replication;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Implements IScriptingManager for Heterogeneous snapshot generation
    /// </summary>
    internal class HeterogeneousScriptingManager : BaseScriptingManager
    {
        /// <summary>
        /// Must be assigned before ExecuteWithOptionalResults runs either Setup...Command method;
        /// otherwise the command carries the previous article's ID.
        /// </summary>
        private HeterogeneousSnapshotProvider.HeterogeneousArticle m_ScratchArticle;
        private HeterogeneousSnapshotProvider.HeterogeneousPublication m_Publication;
        private String m_Publisher;
        private ArrayList m_ArticleList;
        /// <summary>
        /// The distributor connection that every generated command runs on; DoScripting attaches
        /// InfoMessageHandler to it.
        /// </summary>
        private SqlConnection m_Connection;

        private HeterogeneousScriptingManager()
        {
        }

        public HeterogeneousScriptingManager(HeterogeneousSnapshotProvider snapshotProvider) :
            base(snapshotProvider)
        {
            m_Publication = snapshotProvider.Publication;
            m_Publisher = snapshotProvider.m_SnapshotGenerationAgent.Publisher;
            m_ArticleList = snapshotProvider.ArticleList;
            m_Connection = snapshotProvider.DistributorConnection;
        }

        #region Utility Functions for Script Manager
        /// <summary>Fills in SqlCommand parameters for sp_IHScriptSchFile sp</summary>
        protected void SetupScriptSchFileCommand(out SqlCommand command)
        {
            // Passed as a CommandSetupDelegate to ExecuteWithOptionalResults, which runs it; the
            // only parameter is the scratch article's ID.
            command = new SqlCommand("sys.sp_IHScriptSchFile", m_Connection);
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter paramArticleID = command.Parameters.Add("@article_id", SqlDbType.Int);
            paramArticleID.Value = m_ScratchArticle.ArticleID;
        }

        /// <summary>Fills in SqlCommand parameters for sp_IHScriptIdxFile sp</summary>
        protected void SetupScriptIdxFileCommand(out SqlCommand command)
        {
            command = new SqlCommand("sys.sp_IHScriptIdxFile", m_Connection);
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter paramArticleID = command.Parameters.Add("@article_id", SqlDbType.Int);
            paramArticleID.Value = m_ScratchArticle.ArticleID;
        }

        /// <summary>
        /// Handler that gets invoked when there is an info message
        /// coming from database.
        /// </summary>
        /// <param name="sender">The connection object</param>
        /// <param name="args">Sql Info message event args.</param>		
        protected void InfoMessageHandler(object sender, SqlInfoMessageEventArgs args)
        {
            // Log each message in the error collection
            foreach (SqlError err in args.Errors)
            {
                // Each error entry in an info message is logged as a scripting warning with its
                // text.
                LogMessage(StringResources.ScriptingObjectWarning, err.Message);
            }
        }
        #endregion

        /// <summary>
        /// Determines whether custom procedures should be scripted for this publication type.
        /// </summary>
        /// <param name="article"></param>
        /// <returns>true if custom procedures should be scripted.</returns>
        private bool GenerateCustomProcedures(HeterogeneousSnapshotProvider.HeterogeneousArticle article)
        {
            // The mask test accepts any option set that includes the CustomProcedures bit;
            // non-transactional publications never get custom procedures.
            return (m_Publication.PublicationType == PublicationType.Transactional &&
                ((article.SchemaOption & CreationScriptOptions.CustomProcedures) == CreationScriptOptions.CustomProcedures));
        }

        #region Script Generation
        protected void GenerateArticleSchScript(HeterogeneousSnapshotProvider.HeterogeneousArticle article)
        {
            m_ScratchArticle = article;
            // Generate & setup script generation parameters
            string scriptFileName = ConstructArticleFilePath(article, ".sch");
            StreamWriter writer = null;

            LogMessage(StringResources.GeneratingSchemaScripts, article.Name);
            // The file is created with its header first; the writer below opens it in append mode,
            // so the header is kept and Unicode text follows it.
            SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scriptFileName);

            try
            {
                writer = new StreamWriter(scriptFileName, true, System.Text.Encoding.Unicode);

                // Written ahead of the procedure output, so the pre-creation command comes first
                // in the script.
                writer.WriteLine(article.FormattedPreCreationCommand);

                // Run sp_IHScriptSchFile that generates the text for the article.
                ResultSetScriptWriter rsScriptWriter = new ResultSetScriptWriter(writer, true);
                ExecuteWithOptionalResults(new AgentCore.CommandSetupDelegate(SetupScriptSchFileCommand), rsScriptWriter.ScriptResultSetDelegate);
            }
            finally
            {
                if (writer != null)
                {
                    // Closing flushes and releases the file even when scripting throws, before the
                    // custom procedure manager appends to it by name.
                    writer.Close();
                    writer = null;
                }
            }

            // There are three outcomes: procedures are appended (transactional publication with
            // the bit set), a notice is logged (bit set on another publication type), or nothing
            // happens (bit clear).
            if (GenerateCustomProcedures(article))
            {
                CustomProcScriptingManager scriptManager = new CustomProcScriptingManager(m_SnapshotProvider, new HeterogeneousCustomProcCommandCreator(m_ScratchArticle, m_Connection), true);
                scriptManager.AppendCustomProceduresToScript(scriptFileName);
            }
            else if ((article.SchemaOption & CreationScriptOptions.CustomProcedures) == CreationScriptOptions.CustomProcedures)
            {
                // We're suppose to script custom procs but they're not supported
                LogMessage(StringResources.NoCustomProceduresForSnapshotPublication, article.Name);
            }

            // Post-processing starts only after every append is done; the delegate marks this
            // article's schema-generation task complete.
            ProcessGeneratedFile(new String[] { String.Format(CultureInfo.InvariantCulture, "Article:{0}", article.Name), "Scripting", ".Sch Script Generation", "Post File Generation Processing" },
                                 scriptFileName, this.ProgressTracker.CreateTaskCompletionDelegate(article.Name, TaskID.INITSYNC_TASK_SCHEMAGEN));
        }

        /// <summary>
        /// Mirrors the schema path without the pre-creation command or custom procedures, and
        /// reports INITSYNC_TASK_IDXGEN.
        /// </summary>
        protected void GenerateArticleIdxScript(HeterogeneousSnapshotProvider.HeterogeneousArticle article)
        {
            m_ScratchArticle = article;
            string scriptFileName = ConstructArticleFilePath(article, ".idx");
            StreamWriter writer = null;

            SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scriptFileName);

            try
            {
                writer = new StreamWriter(scriptFileName, true, System.Text.Encoding.Unicode);

                // Run sp_IHScriptIdxFile that generates the text for the article.
                ResultSetScriptWriter rsScriptWriter = new ResultSetScriptWriter(writer, true);
                ExecuteWithOptionalResults(new AgentCore.CommandSetupDelegate(SetupScriptIdxFileCommand), rsScriptWriter.ScriptResultSetDelegate);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                    writer = null;
                }
            }

            ProcessGeneratedFile(new String[] { String.Format(CultureInfo.InvariantCulture, "Article:{0}", article.Name), "Scripting", ".Idx Script Generation", "Post File Generation Processing" },
                                 scriptFileName, this.ProgressTracker.CreateTaskCompletionDelegate(article.Name, TaskID.INITSYNC_TASK_IDXGEN));
        }

        /// <summary>
        /// Produces a .sch file holding only the header and the article's pre-creation command, and
        /// reports it under the custom-schema task.
        /// </summary>
        protected void DoCopyCustomSchemaCreationScriptPreprocessor(HeterogeneousSnapshotProvider.HeterogeneousArticle article)
        {
            string schScriptFileName = ConstructArticleFilePath(article, ".sch");

            SnapshotProvider.CreateEmptyUniCodeFileWithHeader(schScriptFileName);
            SnapshotProvider.PutCommandIntoScriptFile(article.FormattedPreCreationCommand, schScriptFileName);

            ProcessGeneratedFile(new String[] { String.Format(CultureInfo.InvariantCulture, "Article:{0}", article.Name), "Scripting", ".Sch Script Generation", "Post File Generation Processing" },
                                 schScriptFileName, this.ProgressTracker.CreateTaskCompletionDelegate(article.Name, TaskID.INITSYNC_TASK_CSTSCH));
        }

        protected void GenerateArticleScripts(HeterogeneousSnapshotProvider.HeterogeneousArticle article)
        {
            // SchemaOption None means nothing is generated from the database: empty .sch and .idx
            // files are created and the user creation script, if present, is copied. Any other
            // value runs both stored-procedure generators.
            if (article.SchemaOption == CreationScriptOptions.None)
            {
                // base our filenames on the article name
                string schScriptFileName = ConstructArticleFilePath(article, ".sch");
                string idxScriptFileName = ConstructArticleFilePath(article, ".idx");

                // create the empty Sch, Idx file with header
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(schScriptFileName);
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(idxScriptFileName);

                // Calls CreateEmptyUniCodeFileWithHeader on the same .sch path again, then adds
                // the pre-creation command, so the .sch contains that command even without a user
                // script.
                DoCopyCustomSchemaCreationScriptPreprocessor(article);

                // The copy is keyed by the article's file sequence number and reports under the
                // same custom-schema task as the preprocessor call above.
                if (!Utilities.IsEmptyString(article.CreationScript))
                {
                    // Copy the user defined scripts information into schema.sch and idx into .idx
                    CopyUserDefinedScript(article.CreationScript,
                                          article.ArticleFileSequenceNumber,
                                          this.ProgressTracker.CreateTaskCompletionDelegate(article.Name, TaskID.INITSYNC_TASK_CSTSCH));
                }
            }
            else
            {
                // The .sch file is generated before the .idx file, and each call sets
                // m_ScratchArticle to this article.
                GenerateArticleSchScript(article);
                GenerateArticleIdxScript(article);
            }
        }

        #endregion

        public override void DoScripting()
        {
            PerformanceTimer scriptingSDPTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(new string[] { "Scripting" });

            // Attached before any procedure runs, so messages from every article's scripts reach
            // the log.
            m_Connection.InfoMessage += new SqlInfoMessageEventHandler(InfoMessageHandler);
            LogMessage(StringResources.HReplScripting);
            foreach (HeterogeneousSnapshotProvider.HeterogeneousArticle article in m_ArticleList)
            {
                GenerateArticleScripts(article);
            }

            scriptingSDPTimer.Stop();
        }

        /// <summary>
        /// Supplies the per-article completion delegates that are handed to ProcessGeneratedFile
        /// and CopyUserDefinedScript.
        /// </summary>
        protected ProgressTracker ProgressTracker
        {
            get { return m_SnapshotProvider.ProgressTracker; }
        }
    }
}
