namespace Microsoft.SqlServer.Replication
{
    using System;
    using System.IO;
    using System.Text;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Collections;

    internal class ReplMessage
    {

        protected ReplMessage()
        {
            // 255 lies outside 0..100 and marks "no progress value". Both ToString and
            // MessageLogger.LogMessage ignore it.
            m_PercentCompleted = 255;
            m_Status           = MessageStatus.Success; 
        }

        #region Protected member variables
        protected String  m_MessageText;		
        protected int     m_MessageCode;
        protected byte    m_PercentCompleted;
        protected MessageStatus m_Status;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="taggedStringResource">The tagged string resource of the message to display</param>
        public ReplMessage(TaggedStringResource taggedStringResource, params object [] argumentList)
        {
            m_PercentCompleted = 255;
            m_Status           = MessageStatus.Success; 
           
            // The resource supplies text, status and code here. The other constructors let the
            // caller override the status and percentage.
            m_MessageText      = taggedStringResource.FormatResourceString(argumentList);
            m_Status           = taggedStringResource.MessageStatus;
            m_MessageCode      = taggedStringResource.MessageCode;
        }

        public ReplMessage(MessageStatus status, TaggedStringResource taggedStringResource, params object [] argumentList)
        {
            m_PercentCompleted = 255;
            m_Status           = MessageStatus.Success; 
            
            m_MessageText      = taggedStringResource.FormatResourceString(argumentList);
            m_Status           = status;
            m_MessageCode      = taggedStringResource.MessageCode;
        }
        
        public ReplMessage(MessageStatus status, byte percentCompleted, TaggedStringResource taggedStringResource, params object [] argumentList)
        {
            m_PercentCompleted = 255;
            m_Status           = MessageStatus.Success; 
            
            m_MessageText      = taggedStringResource.FormatResourceString(argumentList);
            m_Status           = status;
            // Values above 100 are kept, but ToString and LogMessage treat them like 255.
            m_PercentCompleted = percentCompleted;
            m_MessageCode      = taggedStringResource.MessageCode;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="e">The exception that generated the message.</param>
        public ReplMessage(Exception e)
        {
            m_PercentCompleted = 255;
            m_Status           = MessageStatus.Success; 

            if (e == null)
            {
                throw new ArgumentNullException("e"); 
            }

            ReplicationAgentException replAgentException = e as ReplicationAgentException;
            if (replAgentException != null)
            {
                // This compares exact types, so a class derived from OSException does not take
                // this branch. It is handled like any other ReplicationAgentException.
                if (typeof(OSException).Equals(replAgentException.GetType()))
                {
                    m_MessageText  = StringResources.UnhandledException.FormatResourceString("OS", (e as OSException).GetType().ToString(), (e as OSException).Message, replAgentException.MessageCode);
                    m_Status       = (e as OSException).MessageStatus;
                    m_PercentCompleted = (e as OSException).PercentCompleted;
                    m_MessageCode  = (e as OSException).MessageCode;
                }
                else
                {
                    // get the status from the exception
                    if (replAgentException.MessageStatus == MessageStatus.Error || replAgentException.MessageStatus == MessageStatus.RetryableError)
                    {
                        // Only Error and RetryableError messages are wrapped in the
                        // UnhandledException text with the type name and code. Other statuses keep
                        // the exception's own message as plain text.
                        m_MessageText  = StringResources.UnhandledException.FormatResourceString("Replication", (replAgentException).GetType().ToString(), replAgentException.Message, replAgentException.MessageCode);
                    }
                    else
                    {
                        m_MessageText = replAgentException.Message;
                    }
                    
                    m_Status           = replAgentException.MessageStatus;
                    m_PercentCompleted = replAgentException.PercentCompleted;
                    m_MessageCode  = replAgentException.MessageCode;
                }
            }
            else
            {
                // Any other exception is reported as an error with code 0. The percentage stays at
                // 255, so no progress prefix is printed.
                m_MessageText  = StringResources.UnhandledException.FormatResourceString("Unknown", e.GetType().ToString(), e.Message, "Not Applicable"); 
                m_Status       = MessageStatus.Error;
                m_MessageCode  = 0;
            }
        }

        /// <summary>
        /// Returns the percentage that the instance of this class represents.
        /// </summary>
        public virtual byte PercentCompleted
        {
            get
            {
                return m_PercentCompleted;
            }
        }

        /// <summary>
        /// Returns the message in text form for display purposes
        /// </summary>
        public virtual string Text
        {
            get { return m_MessageText; }
        }

        /// <summary>
        /// Gets the message status
        /// </summary>
        public virtual MessageStatus Status
        {
            get { return m_Status; }
        }

		/// <summary>
		/// Converts this message into it's string equivalent.
		/// </summary>
		/// <returns></returns>
		public override String ToString()
		{
            // m_PercentCompleted is a byte, so the lower bound always holds. Only values 0..100
            // get the "[n%] " prefix, and the 255 default gets none. For example, 42 with the text
            // "Done" gives "[42%] Done".
            if (m_PercentCompleted <= 100 && m_PercentCompleted >= 0)
            {
                return "[" + m_PercentCompleted.ToString(System.Globalization.CultureInfo.CurrentCulture) + "%] "
                    + m_MessageText;
            }

            return m_MessageText;
        }
        
        /// <summary>
        /// Implicit conversion to string.
        /// </summary>
        public static implicit operator string(ReplMessage message) { return message.ToString(); }
    } // class ReplMessage

    /// <summary>
    /// This abstract class is the base class for all the replication message
    /// logging formats (file, database, etc.)
    /// </summary>
    internal abstract class MessageLogger : IDisposable
    {
        protected byte m_VerboseLevel;
        /// <summary>
        /// This is the high-water mark of progress across logged messages. It starts at 0, and
        /// LogMessage only ever raises it.
        /// </summary>
        protected byte m_PercentCompleted; 

        protected MessageLogger() {}

        protected MessageLogger(byte verboseLevel)
        {
            m_VerboseLevel = verboseLevel;
        }

        /// <summary>
        /// Logs a replication message
        /// </summary>
        /// <param name="message">The replication message being logged</param>
        /// <param name="messageVerboseLevel"></param>
        public virtual void LogMessage(ReplMessage message, int messageVerboseLevel)
        {
            // A null message throws before any filtering, so DoLogMessage never receives null from
            // this path.
            if (message == null)
            {
                throw new ArgumentException("message");
            }

            // m_VerboseLevel is the threshold: a message is logged only when its level is at or
            // below the logger's level. The percentage is recorded only for messages that pass.
            if (m_VerboseLevel >= messageVerboseLevel)
            {
                // This keeps the highest percentage seen so far. Lower values and the 255 "no
                // progress" value leave it unchanged.
                if (message.PercentCompleted >= 0 && 
                    message.PercentCompleted <= 100 &&
                    message.PercentCompleted > m_PercentCompleted)
                {
                    m_PercentCompleted = message.PercentCompleted;
                }
                DoLogMessage(message);
            }
        }

        /// <summary>
        /// Avoid the FxCop "Don't shadow" warning
        /// </summary>
        /// <param name="message"></param>
        public virtual void LogMessage(ReplMessage message)
        {
            // Level 0 always passes the threshold, since m_VerboseLevel is a byte.
            LogMessage(message, 0);
        }
        
        /// <summary>
        /// Sub-classes override this method to provide their own implementation
        /// details about how to actually log a particular message.
        /// </summary>
        /// <param name="message"></param>
        protected abstract void DoLogMessage(ReplMessage message);

        /// <summary>
        /// Basic implementation for derived classes.
        /// </summary>
        public virtual void Dispose()
        {
        }
    } // class MessageLogger

    internal class TaggedReplMessage
    {
        public MessageTag  m_MessageTag;
        public ReplMessage m_Message;

        /// <summary>
        /// This uses a default MessageTag. The other constructors take a tag or build one from
        /// targets and verbose levels.
        /// </summary>
        public TaggedReplMessage(ReplMessage message)
        {
            m_Message          = message;
            m_MessageTag       = new MessageTag();
        }

        public TaggedReplMessage(MessageTag messageTag, ReplMessage message)
        {
            m_Message = message;
            m_MessageTag = messageTag;
        }
        
        public TaggedReplMessage(MessageTarget messageTargets, byte [] verboseLevels, ReplMessage message)
        {
            m_Message    = message;
            m_MessageTag = new MessageTag(messageTargets, verboseLevels);
        }

        public ReplMessage Message
        {
            get { return m_Message; }
        }

        public MessageTag Tag
        {
            get { return m_MessageTag; }
        }

        public static implicit operator ReplMessage(TaggedReplMessage taggedMessage) { return(taggedMessage.m_Message); }

        public static implicit operator MessageTag(TaggedReplMessage taggedMessage) { return(taggedMessage.m_MessageTag); }
    }

    /// <summary>
    /// Abstract class to represent history message objects.  History messages are
    /// different from standard replication messages in that they can also be logged
    /// to the MSlogreader|distribution|snapshot_history table.  Table logging is
    /// facilitated through the DoLogHistory class method, thus any concrete class
    /// has to provide an implementation of this method.
    /// </summary>
    internal abstract class HistoryMessage : ReplMessage, IOutputMessage
    {
        public abstract void DoLogErrorDetail(int errorId, ErrorDetail errorDetail, SqlConnection connection, 
            QueryTimeoutParameter queryTimeout, byte historyVerboseLevel);

        public abstract void DoLogHistory(
            SqlConnection connection, 
            QueryTimeoutParameter queryTimeout,
            byte historyVerboseLevel);
    
        #region Member variables
        protected Exception m_Exception;
        #endregion
        
        /// <summary>
        /// Constructor
        /// </summary>
        protected HistoryMessage() {}

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="taggedStringResource">The tagged string resource of the message to display</param>
        protected HistoryMessage(TaggedStringResource taggedStringResource, params object [] argumentList) : base(taggedStringResource, argumentList)
        {
        }

        protected HistoryMessage(MessageStatus status, TaggedStringResource taggedStringResource, params object [] argumentList) : base(status, taggedStringResource, argumentList)
        {
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="taggedStringResource">The tagged string resource of the message to display</param>
        protected HistoryMessage(MessageStatus status, byte percentCompleted, TaggedStringResource taggedStringResource, params object [] argumentList) : base(status, percentCompleted, taggedStringResource, argumentList)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="e">The exception that generated the message.</param>
        protected HistoryMessage(Exception e) : base(e)
        {
            // base(e) has already thrown on null, so this only ever stores a real exception.
            m_Exception = e;
            ReplicationAgentException replAgentException = e as ReplicationAgentException;
            if (replAgentException != null)
            {
                // For statuses other than Error and RetryableError the exception is dropped.
                // Neither the verbose level 2 text nor the error detail list then carries its
                // stack or inner exceptions.
                if ( !(replAgentException.MessageStatus == MessageStatus.Error || replAgentException.MessageStatus == MessageStatus.RetryableError) )
                {
                    m_Exception = null; // we don't want stack traces for the command
                }
            }
        }

        /// <summary>
        /// Logs error detail to the history tables for the specified exception.
        /// </summary>
        /// <param name="errorId"></param>
        /// <param name="connection"></param>
        /// <param name="queryTimeout"></param>
        public void DoLogErrorDetailsList(
            int errorId, 
            SqlConnection connection, 
            QueryTimeoutParameter queryTimeout, 
            byte historyVerboseLevel)
        {
            ArrayList errorDetailsList = null;
           
            //
            // Get the error details for this exception and individually log them.
            // We log here since this call is actually hitting the database.
            //
            errorDetailsList = GetErrorDetailsList();
            if (errorDetailsList != null)
            {
                // This makes one DoLogErrorDetail call per entry, and each call hits the database.
                // An empty list makes no calls.
                foreach(object nextErrorDetail in errorDetailsList)
                {
                    DoLogErrorDetail(errorId, (ErrorDetail)nextErrorDetail, connection, queryTimeout, historyVerboseLevel);
                }
            }
        }

        /// <summary>
        /// Given a system generated exception, this method digs into the exception
        /// and retrieves all of the details as a list of ErrorDetail objects.
        /// </summary>
        /// <returns></returns>
        private ArrayList GetErrorDetailsList()
        {
            ArrayList errorDetailsList = new ArrayList();
            ArrayList sqlErrors        = null;
            ErrorDetail errorDetail    = null;

            // This walks the InnerException chain from the outermost exception inward, so details
            // are listed and logged in that order. A null m_Exception yields an empty list.
            for(Exception currentException = m_Exception; currentException != null; currentException = currentException.InnerException)
            {
                // The ReplicationAgentSqlException test must stay ahead of the
                // ReplicationAgentException test. If one type derives from the other, reordering
                // would lose the command text and parameters from the detail.
                if (currentException is SqlException)
                {
                    sqlErrors = GetSqlExceptionDetails((SqlException) currentException);
                }
                else if (currentException is ReplicationAgentSqlException)
                {
                    errorDetail = GetReplicationAgentSqlExceptionDetail((ReplicationAgentSqlException)currentException);
                }
                else if (currentException is ReplicationAgentException)
                {
                    errorDetail = GetReplicationAgentExceptionDetail((ReplicationAgentException)currentException);
                }
                else
                {
                    errorDetail = GetSystemExceptionDetail(currentException);
                }

                // A SqlException with no errors adds nothing for its level, since errorDetail is
                // still null at this point.
                if (sqlErrors != null && sqlErrors.Count > 0)
                {
                    errorDetailsList.AddRange(sqlErrors); 
                }
                else if (errorDetail != null)
                {
                    errorDetailsList.Add(errorDetail);
                }

                // These are reset so a result from this level is not added again for the next
                // inner exception.
                sqlErrors = null;
                errorDetail = null;
            }
            return errorDetailsList;
        }

        /// <summary>
        /// Given a SqlException instance, this method retrieves the error details
        /// and returns the result via a strongly typed array list of ErrorDetail
        /// instances.
        /// </summary>
        /// <param name="sqlException"></param>
        /// <returns></returns>
        private ArrayList GetSqlExceptionDetails(SqlException sqlException)
        {
            ArrayList errorDetailsList = new ArrayList();
            ErrorDetail errorDetail    = null;
            StringBuilder errorText    = new StringBuilder();

            if (sqlException == null)
                throw new ArgumentException("sqlException");

            foreach (SqlError err in sqlException.Errors)
            {
                errorDetail = new ErrorDetail();
                errorText.Append("Server "); 
                errorText.Append(err.Server);
                errorText.Append(", Level ");
                errorText.Append(err.Class.ToString(CultureInfo.InvariantCulture));
                errorText.Append(", State ");
                errorText.Append(err.State.ToString(CultureInfo.InvariantCulture));
                if (err.Procedure != null)
                {
                    errorText.Append(", Procedure ");
                    errorText.Append(err.Procedure);
                }
                errorText.Append(", Line ");
                errorText.Append(err.LineNumber.ToString(CultureInfo.InvariantCulture));
                errorText.Append("\r\n");
                errorText.Append(err.Message);
                errorDetail.SourceName  = err.Source;
                errorDetail.ErrorCode   = err.Number;
                errorDetail.ErrorText   = errorText.ToString();
                errorDetailsList.Add(errorDetail);
                // The buffer is reused across errors, so it must be emptied after each detail is
                // built.
                errorText.Remove(0, errorText.Length);
            }        
            return errorDetailsList;
        }

        /// <summary>
        /// Given a ReplicationAgentSqlException instance, this method retrieves the error details
        /// and returns the result as an ErrorDetail instance.
        /// </summary>
        /// <param name="replAgentSqlException"></param>
        /// <returns></returns>
        private ErrorDetail GetReplicationAgentSqlExceptionDetail(ReplicationAgentSqlException replAgentSqlException)
        {
            ErrorDetail errorDetail      = new ErrorDetail();
            StringBuilder errorTextBuffer = new StringBuilder();

            if (replAgentSqlException == null)
                throw new ArgumentException("replAgentSqlException");

            errorTextBuffer.Append("Message: ");
             errorTextBuffer.Append(replAgentSqlException.Message);
            errorTextBuffer.Append("\r\n");
            errorTextBuffer.Append("Command Text: ");
            // errorCommand is dereferenced directly, so the exception must carry the failing
            // command.
            errorTextBuffer.Append(replAgentSqlException.errorCommand.CommandText);
            errorTextBuffer.Append("\r\n");
            errorTextBuffer.Append("Parameters: ");
            errorTextBuffer.Append(Utilities.GetCommandParameterListing(replAgentSqlException.errorCommand));
            errorTextBuffer.Append("\r\n");
            errorTextBuffer.Append("Stack: ");
            errorTextBuffer.Append(replAgentSqlException.StackTrace);
            errorDetail.SourceName = replAgentSqlException.Source;
            // The agent's message code, not a SQL error number, becomes the ErrorCode here.
            errorDetail.ErrorCode  = replAgentSqlException.MessageCode;
            errorDetail.ErrorText  = errorTextBuffer.ToString();

            return errorDetail;
        }

        /// <summary>
        /// Given a ReplicationAgentException instance, this method retrieves the error details
        /// and returns the result as an ErrorDetail instance.
        /// </summary>
        /// <param name="replAgentException"></param>
        /// <returns></returns>
        private ErrorDetail GetReplicationAgentExceptionDetail(ReplicationAgentException replAgentException)
        {
            ErrorDetail errorDetail       = new ErrorDetail();
            StringBuilder errorTextBuffer = new StringBuilder();

            if (replAgentException == null)
                throw new ArgumentException("replAgentException");

            errorTextBuffer.Append("Message: ");
            errorTextBuffer.Append(replAgentException.Message);
            errorTextBuffer.Append("\r\n");
            errorTextBuffer.Append("Stack: ");
            errorTextBuffer.Append(replAgentException.StackTrace);
            errorDetail.SourceName     = replAgentException.Source;
            errorDetail.ErrorCode      = replAgentException.MessageCode;
            errorDetail.ErrorText      = errorTextBuffer.ToString();
            
            return errorDetail;
        }

        /// <summary>
        /// Given a system exception instance (not ReplicationAgentSqlException, ReplicationAgentException),
        /// this method retrieves the error details and returns the result as an ErrorDetail instance.
        /// </summary>
        /// <param name="systemException"></param>
        /// <returns></returns>
        private ErrorDetail GetSystemExceptionDetail(Exception systemException)
        {
            ErrorDetail errorDetail       = new ErrorDetail();
            StringBuilder errorTextBuffer = new StringBuilder();

            if (systemException == null)
                throw new ArgumentException("systemException");

            errorTextBuffer.Append("Source: ");
            errorTextBuffer.Append(systemException.Source);
            errorTextBuffer.Append("\r\n");
            errorTextBuffer.Append("Target Site: ");
            errorTextBuffer.Append(systemException.TargetSite);
            errorTextBuffer.Append("\r\n");
            errorTextBuffer.Append("Message: ");
            errorTextBuffer.Append(systemException.Message);
            errorTextBuffer.Append("\r\n");
            errorTextBuffer.Append("Stack: ");
            errorTextBuffer.Append(systemException.StackTrace);
            errorDetail.SourceName     = systemException.Source;
            errorDetail.ErrorCode      = 0; // no error code for system exceptions
            errorDetail.ErrorText      = errorTextBuffer.ToString();
            
            return errorDetail;
        }

        /// <summary>
        /// Returns the message in text form formatted appropriately 
        /// for output to the console.  (uses CR/LF)
        /// </summary>
        public string OutputVerboseLevel1Text
        {
            get
            {
                return ToString();
            }
        }

        /// <summary>
        /// Returns the message in text form formatted appropriately 
        /// for output to the console at verbose level 2
        /// </summary>
        public string OutputVerboseLevel2Text
        {
            get
            {
                // m_Exception.ToString() includes the type, message, inner exceptions and stack
                // trace. It is null when the HistoryMessage constructor dropped it or when the
                // message was built from a resource.
                if (m_Exception != null)
                {
                    return ToString() +
                           StringResources.UnhandledExceptionCallStack.FormatResourceString(m_Exception.ToString()); 
                }
                else
                {
                    return OutputVerboseLevel1Text;
                }
            }
        }

        /// <summary>
        /// Represents an instance of a details object matching the 
        /// table structures for h_* tables in msdb.
        /// </summary>
        internal class ErrorDetail
        {
            private MessageSource m_SourceTypeID;
            private int          m_ErrorTypeID;
            private String       m_SourceName;
            private int          m_ErrorCode;
            private String       m_ErrorText;

            public ErrorDetail() { Clear(); }

            public ErrorDetail(string sourceName, int errorCode, string errorText) 
            {
                Clear(); 
                m_SourceName = sourceName; 
                m_ErrorCode  = errorCode; 
                m_ErrorText  = errorText;
            }

            public int ErrorTypeID
            {
                get { return m_ErrorTypeID; }
            }

            public MessageSource SourceTypeID
            {
                // This is computed lazily on the first read, and only when no source type was set
                // and the name is not blank. The result is stored, so later reads and later
                // changes to SourceName do not recompute it. A null or blank name leaves it at 0.
                get 
                { 
                    // if undefined source ID, compute it
                    if (m_SourceTypeID == 0 && 
                        m_SourceName != null &&
                        m_SourceName.Trim().Length > 0)
                    {
                        // first check if it's SMO, since the ODBC driver could
                        // be part of SMO's stack trace
                        if (m_SourceName.IndexOf("Microsoft.SqlServer.Smo") > 0) 
                        {
                            m_SourceTypeID = MessageSource.SmoApplication;
                        }
                        // name belongs to either ODBC Driver Manager or SQL ODBC Driver
                        else if (m_SourceName.IndexOf("ODBC Driver Manager") > 0 ||
                            m_SourceName.IndexOf("ODBC SQL Server Driver") > 0)
                        {
                            m_SourceTypeID = MessageSource.SqlReplicationAgent;
                        }
                        // name belongs to SQL Server internal route
                        else if (m_SourceName.IndexOf("DBNMPNTW") > 0 ||
                            m_SourceName.IndexOf("DBMSSOCN") > 0 ||
                            m_SourceName.IndexOf("DBMSSPXN") > 0 ||
                            m_SourceName.IndexOf("DBMSRPCN") > 0)
                        {
                            // indicates error occurred inside a SQL Server back client.
                            m_SourceTypeID = MessageSource.SqlServer;
                        }
                        // for user exceptions both the criteria above will fail, but usually
                        // if one exception depth fail the 2nd tells what happens
                        else if (m_SourceName.IndexOf("Driver") == -1)
                        {
                            // user exception (local .Net one)
                            m_SourceTypeID = MessageSource.DotNetApplication;
                        }
                        else
                        {
                            // name belongs to some .NET ADO.Net driver or another reason 
                            // we can recognize
                            m_SourceTypeID = MessageSource.SqlReplicationAgent; 
                        }
                    }
                    return m_SourceTypeID; 
                }
                // Setting a nonzero value skips the name-based detection. Setting 0 lets the next
                // read compute it again.
                set { m_SourceTypeID = value; }
            }

            public string SourceName
            {
                get { return m_SourceName; }
                set { m_SourceName = value;  }
            }

            public int ErrorCode
            {
                get { return m_ErrorCode; }
                set { m_ErrorCode = value; }
            }

            public string ErrorText
            {
                get { return m_ErrorText; }
                set { m_ErrorText = value; }
            }

            /// <summary>
            /// Both constructors call this first, so every field starts at 0 or null before any
            /// value is assigned.
            /// </summary>
            public void Clear()
            {
                m_SourceTypeID   = 0;
                m_ErrorTypeID    = 0;
                m_SourceName     = null; 
                m_ErrorCode      = 0;
                m_ErrorText      = null;

            }
        }
    } // class HistoryMessage

    /// <summary>
    /// This is the file message logger object.  Calling DoLogMessage 
    /// causes the associated message to be logged to the supplied filename.
    /// </summary>
    /// <remarks>
    /// For an absolutely thread safe implementation of this object each message write
    /// will require requesting ownership of an OS file mutex until logging
    /// of that message is complete.  This is currently OVERKILL, therefore
    /// we do not do that, rather assume that snapshot agent logging is properly
    /// implemented to log messages in the correct sequence between multiple threads
    /// in such a way as to eliminate this concern.
    /// </remarks>
    internal sealed class OutputFile : MessageLogger
    {
        #region Private member variables
        TextWriter      m_OutputTextWriter = null;
        StreamWriter    m_FileStreamWriter = null;
        #endregion

        private OutputFile()
        {
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="outputVerboseLevel">The output verbose level controlling what and how much to display</param>
        /// <param name="filename">The name of the file to send the messages to</param>
        public OutputFile(OutputVerboseLevelParameter outputVerboseLevel, string filename) : 
            base((byte)outputVerboseLevel)
        {
            // A null or blank name, or "stdout" in any case, writes to the console. "null" or
            // "nul" in any case discards output. Any other value is treated as a file path.
            if (filename == null ||
                filename.Trim().Length == 0 ||
                String.Compare("stdout", filename, true, CultureInfo.InvariantCulture) == 0)
            {
                m_OutputTextWriter = Console.Out;
            }
            else if (String.Compare("null", filename, true, CultureInfo.InvariantCulture) == 0 ||
                String.Compare("nul", filename, true, CultureInfo.InvariantCulture) == 0)
            {
                m_OutputTextWriter = TextWriter.Null;   // no-op
            }
            else
            {
                try
                {
                    // This appends to an existing file rather than truncating it, writing UTF-16
                    // (Encoding.Unicode). AutoFlush pushes each line out at once, so the log stays
                    // current if the process ends abruptly. TextWriter.Synchronized makes each
                    // single WriteLine call thread-safe, but not a sequence of calls.
                    m_FileStreamWriter = new StreamWriter( filename, true, System.Text.Encoding.Unicode );
                    m_FileStreamWriter.AutoFlush = true;
                    m_OutputTextWriter = TextWriter.Synchronized(m_FileStreamWriter);
                }
                catch(Exception e)
                {
                    // The failure is echoed to the console before rethrowing, because no log file
                    // exists yet to record it. The constructor then fails.
                    Console.WriteLine(e.ToString());
                    throw;
                }                
            }
        }

        /// <summary>
        /// Implements base class's abstract member.  Converts the passed in 
        /// message to text and writes it to the file represented by this object.
        /// </summary>
        protected override void DoLogMessage(ReplMessage message)
        {
            // Level 0 writes the plain text with its percentage prefix. Level 1 uses the
            // IOutputMessage level 1 text, and level 2 or any higher level adds the exception call
            // stack when one is kept.
            if (m_VerboseLevel == 0)
            {
                m_OutputTextWriter.WriteLine( (string)message );
            }
            else
            {
                // requires the message to implement IOutputMessage interface
                try
                {
                    IOutputMessage verboseMessage = (IOutputMessage)message;
                    if (m_VerboseLevel == 1)
                    {
                        m_OutputTextWriter.WriteLine( verboseMessage.OutputVerboseLevel1Text );
                    }
                    else
                    {
                        m_OutputTextWriter.WriteLine( verboseMessage.OutputVerboseLevel2Text );
                    }
                }
                catch(System.InvalidCastException)
                {
                    // Messages that do not implement IOutputMessage fall back to the plain text at
                    // every level.
                    m_OutputTextWriter.WriteLine( (string)message );
                }
            }
        }

        /// <summary>
        /// Close the associated file.
        /// </summary>
        public override void Dispose()
        {
            // Only the file this object opened is closed; Console.Out and TextWriter.Null are left
            // open. Nulling the field makes a second Dispose a no-op.
            if (m_FileStreamWriter != null)
            {
                m_FileStreamWriter.Close();
                m_FileStreamWriter = null;
            }
        }
    } // class OutputFile
}
