/*
 * Defines the exception types that replication agents throw, plus the small enumerable helpers
 * that one of them uses. ReplicationAgentException holds a message code, a MessageStatus, a
 * MessageTag and a percent-complete byte. Each subclass fills these from a TaggedStringResource, a
 * SqlException number, an OS error packet or an explicit code, and a derived constructor body runs
 * after the base one, so it overwrites what the base set. Static helpers on
 * ReplicationAgentSqlException classify SQL error numbers, and ConnectionFailureException and
 * NativeSqlConnectionException use them to choose Retry. ReplicationAgentContainerException wraps
 * a list of exceptions, flattens their inner-exception chains through ChainedCollection and
 * ExceptionChainCollection, and maps its inner exception's status to an ExitCode.
 */
using System;
using System.Data.SqlClient;
using System.Collections;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Microsoft.SqlServer.Replication
{
    /// <summary>
    /// ResourceStrings is a collection of constant strings that
    /// are used as input to <see cref="MessageCode"/> along with the 
    /// parameters specified by the documentation. These strings are 
    /// all accessible by all replication providers.
    /// </summary>
    [ComVisible(false)]
    public sealed class ResourceStrings {
        /// <summary>
        /// The private constructor keeps the class from being instantiated, so its static members
        /// are reached only through the type.
        /// </summary>
        private ResourceStrings() { }

        #region  Generic message string

        /// <summary>
        /// Inform the agent that the publication isn't
        /// configured properly
        /// </summary>
        public static string ReplicationStartupNotifyAgent {
            // The resource is formatted with no arguments on every read, and nothing is cached.
            get { return StringResources.REPL_STARTUP_NOTIFYAGENT.FormatResourceString(); }
        }


        #endregion
    }

    /// <summary>
    /// Holds a native error number and its text for OSException, which uses ErrorString as the
    /// exception message and ErrorCode as MessageCode.
    /// </summary>
    internal class OSErrorPacket 
    {
        public int      ErrorCode;
        public string   ErrorString;
    }


    /// <summary>
    /// Base exception class for the replication agents.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class ReplicationAgentException : ApplicationException
    {
        /// <summary>
        /// Stays 0 unless a constructor supplies a code, either directly, from a
        /// TaggedStringResource, or from a SqlException number in a subclass.
        /// </summary>
        internal int messageCode;
        
        /// <summary>
        /// Kept only by constructors that take neither a TaggedStringResource nor explicit targets:
        /// every target, with a three-element verbose-level array.
        /// </summary>
        private MessageTag messageTag = new MessageTag(MessageTarget.All, new byte[3]);
        /// <summary>
        /// Stays Fail unless a constructor or subclass sets it;
        /// ReplicationAgentContainerException.ExitCode maps this value to an ExitCode.
        /// </summary>
        internal MessageStatus messageStatus = MessageStatus.Fail;
        /// <summary>
        /// Stays 255 unless a constructor that takes a percentCompleted argument replaces it.
        /// </summary>
        private byte percentCompleted = 255;

        internal ReplicationAgentException():
            base()
        {
        }

        internal ReplicationAgentException(string message):
            base(message)
        {
        }

        internal ReplicationAgentException(string message, Exception innerException):
            base(message, innerException)
        {
        }
    
        /// <exclude>
        /// </exclude>
        internal ReplicationAgentException(MessageStatus messageStatus,
                                           int messageCode,
                                           string message):
            base(message)
        {
            this.messageCode = messageCode;
            this.messageStatus = messageStatus;
        }

        internal ReplicationAgentException(Exception innerException, string message) :
            base(message, innerException) {}
    
        /// <summary>
        /// The message is formatted from the resource with argumentList before this body runs. The
        /// resource then also serves as the tag and supplies both status and code. The constructors
        /// that follow use the same pattern and differ only in whether status, percent, tag targets
        /// or an inner exception are passed explicitly.
        /// </summary>
        internal ReplicationAgentException(TaggedStringResource taggedStringResource, 
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList))
        {
            messageTag = taggedStringResource;
            messageStatus = taggedStringResource.MessageStatus;
            messageCode = taggedStringResource.MessageCode;
        }

        /// <summary>
        /// The caller's messageStatus replaces the resource's own status, while the code still
        /// comes from the resource.
        /// </summary>
        internal ReplicationAgentException(MessageStatus messageStatus, TaggedStringResource taggedStringResource, 
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList))
        {
            messageTag = taggedStringResource;
            this.messageStatus = messageStatus;
            messageCode = taggedStringResource.MessageCode;
        }

        /// <summary>
        /// Same as the previous form, but it also replaces the default percent value.
        /// </summary>
        internal ReplicationAgentException(MessageStatus messageStatus, byte percentCompleted, 
            TaggedStringResource taggedStringResource, 
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList))
        {
            messageTag = taggedStringResource;
            this.messageStatus = messageStatus;
            this.percentCompleted = percentCompleted;
            messageCode = taggedStringResource.MessageCode;
        }

        /// <summary>
        /// The tag is built from messageTargets and verboseLevels instead of being the resource, so
        /// the resource supplies only the formatted text, the status and the code.
        /// </summary>
        internal ReplicationAgentException(
            MessageTarget messageTargets, byte[] verboseLevels,
            TaggedStringResource taggedStringResource, 
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList))
        {
            this.messageTag = new MessageTag(messageTargets, verboseLevels);
            this.messageStatus = taggedStringResource.MessageStatus;
            this.messageCode = taggedStringResource.MessageCode;
        }
        
        internal ReplicationAgentException(
            MessageTarget messageTargets, byte[] verboseLevels, MessageStatus messageStatus,
            TaggedStringResource taggedStringResource, 
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList))
        {
            this.messageTag = new MessageTag(messageTargets, verboseLevels);
            this.messageStatus = messageStatus;
            this.messageCode = taggedStringResource.MessageCode;
        }

        internal ReplicationAgentException(
            MessageTarget messageTargets, byte[] verboseLevels, MessageStatus messageStatus, byte percentCompleted,
            TaggedStringResource taggedStringResource, 
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList))
        {
            this.messageTag = new MessageTag(messageTargets, verboseLevels);
            this.messageStatus = messageStatus;
            this.percentCompleted = percentCompleted;
            this.messageCode = taggedStringResource.MessageCode;
        }


        /// <summary>
        /// The inner exception goes to the base unchanged and is visible through InnerException;
        /// status, code and tag come from the resource as in the form without an inner exception.
        /// </summary>
        internal ReplicationAgentException(Exception innerException,
            TaggedStringResource taggedStringResource,
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList), innerException)
        {
            messageTag = taggedStringResource;
            messageStatus = taggedStringResource.MessageStatus;
            messageCode = taggedStringResource.MessageCode;
        }

        internal ReplicationAgentException(Exception innerException,
            MessageStatus messageStatus,
            TaggedStringResource taggedStringResource,
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList), innerException)
        {
            messageTag = taggedStringResource;
            this.messageStatus = messageStatus;
            messageCode = taggedStringResource.MessageCode;
        }

        internal ReplicationAgentException(Exception innerException, 
            MessageStatus messageStatus, byte percentCompleted,
            TaggedStringResource taggedStringResource,
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList), innerException)
        {
            messageTag = taggedStringResource;
            this.messageStatus = messageStatus;
            this.percentCompleted = percentCompleted;
            messageCode = taggedStringResource.MessageCode;
        }

        internal ReplicationAgentException(Exception innerException,
            MessageTarget messageTargets, byte[] verboseLevels,
            TaggedStringResource taggedStringResource,
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList), innerException)
        {
            this.messageTag = new MessageTag(messageTargets, verboseLevels);
            this.messageStatus = taggedStringResource.MessageStatus;
            this.messageCode = taggedStringResource.MessageCode;
        }

        internal ReplicationAgentException(Exception innerException,
            MessageTarget messageTargets, byte[] verboseLevels, 
            MessageStatus messageStatus,
            TaggedStringResource taggedStringResource,
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList), innerException)
        {
            this.messageTag = new MessageTag(messageTargets, verboseLevels);
            this.messageStatus = messageStatus;
            this.messageCode = taggedStringResource.MessageCode;
        }

        internal ReplicationAgentException(Exception innerException, 
            MessageTarget messageTargets, byte[] verboseLevels, 
            MessageStatus messageStatus, byte percentCompleted,
            TaggedStringResource taggedStringResource,
            params object[] argumentList) :
            base(taggedStringResource.FormatResourceString(argumentList), innerException)
        {
            this.messageTag = new MessageTag(messageTargets, verboseLevels);
            this.messageStatus = messageStatus;
            this.percentCompleted = percentCompleted;
            this.messageCode = taggedStringResource.MessageCode;
        }

        /// <summary>
        /// These accessors are internal; MessageCode below is the only public one.
        /// </summary>
        internal MessageTag Tag { get { return messageTag; } }
        internal MessageStatus MessageStatus { get { return messageStatus; } }
        internal byte PercentCompleted { get { return percentCompleted; } }
        
        /// <summary>
        /// Gets the messge code associated with the exception
        /// </summary>
        public int MessageCode { get { return messageCode; } }


        /// <summary>
        /// This property should be overridden in any version of the exception that can contain
        /// sensitive information and must be sanitized before access
        /// from outside replisharedlib.
        /// </summary>
        protected virtual Exception SanitizedVersion { get { return this; } }

        /// <summary>
        /// Returns the sanitized version of a <b>ReplicationAgentException</b>;
        /// any other exception is returned unchanged.
        /// </summary>
        internal static Exception SanitizeException(Exception e)
        {
            // The virtual SanitizedVersion decides the result, so a subclass such as
            // ReplicationAgentSqlException can return an exception other than itself. A null e is
            // not a ReplicationAgentException and comes back as null.
            if (e is ReplicationAgentException)
            {
                return ((ReplicationAgentException)e).SanitizedVersion;
            }

            return e;
        }
    }

    /// <summary>
    /// This exception indicates a runtime failure to connect to a database
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class ConnectionFailureException : ReplicationAgentException
    {
        private ConnectionFailureException() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="innerException">value to set as inner exception</param>
        internal ConnectionFailureException(Exception innerException) : 
            base(innerException, innerException.Message) 
        {  
            // innerException must not be null, because the base call reads its Message before this
            // body runs. For a SqlException the SQL error number becomes the code. For another
            // ReplicationAgentException its status and code are carried over. For any other
            // exception the status stays Fail and the code stays 0.
            SqlException e = innerException as SqlException;
            if (e != null)
            {
                // Only numbers accepted by IsRetryableSqlConnectionFailureCode change the status
                // to Retry; every other SqlException leaves it at Fail.
                if (ReplicationAgentSqlException.IsRetryableSqlConnectionFailure(e))
                {
                    messageStatus = MessageStatus.Retry;
                }
                messageCode = e.Number;
            }
            else if (innerException is ReplicationAgentException)
            {
                // replicate status and code
                ReplicationAgentException rie = (ReplicationAgentException)innerException;
                messageStatus = rie.MessageStatus;
                messageCode = rie.MessageCode;
            }
        } 
    } 
    
    /// <summary>
    /// This exception indicates an unhandled sql command failure occurred
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class NativeSqlConnectionException : ReplicationAgentException 
    {
        private string sqlState;
        private string errorSource; 

        private NativeSqlConnectionException() { }

        internal NativeSqlConnectionException(TaggedStringResource taggedStringResource, params object[] argumentList) :
            base(taggedStringResource, argumentList) {}

        /// <exclude>
        /// </exclude>
        public bool IsDeadlockVictim
        {
            // Compares the stored code. That code is the native error number for the five-argument
            // constructor but the resource's code for the resource constructor; 1205 is also the
            // number IsSqlDeadlockException tests.
            get { return (messageCode == 1205); }
        }

        internal NativeSqlConnectionException(
            string message, string errorSource, 
            int nativeErrorCode, string sqlState,
            Exception innerException) :
            base(message, innerException)
        {
            this.sqlState = sqlState;
            this.errorSource = errorSource;
            this.messageCode = nativeErrorCode;

            // Retry is chosen for any retryable connection code and also for 1205, which
            // IsRetryableSqlConnectionFailureCode does not include. Any other code leaves the
            // status at Fail.
            if (ReplicationAgentSqlException.IsRetryableSqlConnectionFailureCode(nativeErrorCode) ||
                (messageCode == 1205))
            {
                messageStatus = MessageStatus.Retry;
            }
        }

        /// <exclude>
        /// </exclude>
        public string ErrorSource { get { return this.errorSource; } }

        /// <exclude>
        /// </exclude>
        public string SqlState { get { return this.sqlState; } }
    }

    /// <summary>
    /// This exception indicates an OCI failure occurred
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class OciException : ReplicationAgentException 
    {
        private OciException():base() { }

        internal OciException(TaggedStringResource taggedStringResource, params object[] argumentList) :
            base(taggedStringResource, argumentList) {}

        /// <summary>
        /// The code is set directly and the status stays at the default Fail.
        /// </summary>
        internal OciException(string message, int messageCode):
            base(message) 
        {
            this.messageCode = messageCode;
        }

    }


    [Serializable]
    [ComVisible(false)]
    internal class FciDummyException : ReplicationAgentException
    {
        /// <summary>
        /// Fixed message text, with code 0 and status Fail.
        /// </summary>
        internal FciDummyException():base("FciDummyException") { }
    }

    [Serializable]
    [ComVisible(false)]
    public class FciException : ReplicationAgentException
    {
        private FciException(): base() { }

        internal FciException(int fciErrorCode, TaggedStringResource taggedStringResource, params object[] arguments) :
            base(taggedStringResource, arguments)
        {
            // Runs after the base constructor has copied the resource's code, so fciErrorCode
            // replaces it; the status and tag still come from the resource.
            messageCode = fciErrorCode;
        }

        internal FciException(int fciErrorCode, Exception innerException, TaggedStringResource taggedStringResource, params object[] arguments) :
            base(innerException, taggedStringResource, arguments)
        {
            messageCode = fciErrorCode;
        }
    }

    /// <summary>
    /// This exception indicates a native OS error occurred
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class OSException : ReplicationAgentException
    {
        private OSException(): base() { }

        internal OSException(OSErrorPacket errorPacket):
            base(errorPacket.ErrorString)
        {
            // The base call has already read ErrorString for the message, so errorPacket must not
            // be null.
            messageCode = errorPacket.ErrorCode;
        }
    }

    /// <summary>
    /// This exception indicates a unhandled sql command failure occurred
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class ReplicationAgentSqlException: 
        ReplicationAgentException
    {
        /// <summary>
        /// The command that failed, kept on the exception; SanitizedVersion does not carry it over.
        /// </summary>
        internal SqlCommand errorCommand;

        /// <exclude>
        /// </exclude>
        internal ReplicationAgentSqlException(
            SqlCommand errorCommand,
            TaggedStringResource taggedStringResource, 
            params object[] argumentList):
            base(taggedStringResource, argumentList)
        {
            this.errorCommand = errorCommand;
            
        }

        /// <summary>
        /// The text is the SqlCommandError resource formatted with the inner exception's message,
        /// so innerException must not be null.
        /// </summary>
        internal ReplicationAgentSqlException(
            Exception innerException, SqlCommand errorCommand):
            base(innerException, StringResources.SqlCommandError, innerException.Message)
        {
            this.errorCommand = errorCommand;

            // Only a SqlException replaces the code with its error number; any other inner
            // exception keeps the code of the SqlCommandError resource.
            SqlException innerSqlException = innerException as SqlException;
            if (innerSqlException != null)
            {
                messageCode = innerSqlException.Number;
            }
        }

        /// <summary>
        /// Returns the <see cref="Exception.InnerException"/> if there is one,
        /// otherwise a plain <b>ReplicationAgentException</b> with the same message.
        /// </summary>
        protected override Exception SanitizedVersion 
        {
            get 
            {
                // When there is an inner exception it is returned as is, without this wrapper's
                // command, status and tag. Otherwise a new base exception carries only the
                // message, so its status is Fail and its code 0.
                if (InnerException != null)
                {
                    return InnerException;
                } 
                else
                {
                    return new ReplicationAgentException(this.Message);
                }
            }
        }

        internal static bool IsSqlConnectionFailureException(Exception e)
        {
            // The as-cast yields null for null or non-SqlException input, so such input returns
            // false.
            SqlException exception = e as SqlException;
            if (exception != null)
            {
                // 18456 is accepted here in addition to the retryable codes, but
                // IsRetryableSqlConnectionFailureCode returns false for it.
                if ((exception.Number == 18456) ||
                    IsRetryableSqlConnectionFailure(exception))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsRetryableSqlConnectionFailureCode(int errorNumber)
        {
            // Exactly these seven numbers count as retryable. -2 is among them and is also the
            // number IsSqlCommandTimeoutException accepts, while 1205 is not in the list.
            if ((errorNumber == 11) ||
                (errorNumber == 17142) ||
                (errorNumber == 18461) ||
                (errorNumber == -2) ||
                (errorNumber == 17246) ||
                (errorNumber == 17302) ||
                (errorNumber == 5828) )
            {
                return true;
            }
            return false;
        }

        internal static bool IsRetryableSqlConnectionFailure(SqlException e)
        {
            // e must not be null, since its Number is read directly.
            if (IsRetryableSqlConnectionFailureCode(e.Number) )
            {
                return true;
            }
            return false;
        }

        internal static bool IsSqlDeadlockException(SqlException e)
        {
            // This classifier and the next compare only SqlException.Number, not the error class
            // or state.
            return (e.Number == 1205);
        }

        internal static bool IsSqlCommandTimeoutException(SqlException e)
        {
            return (e.Number == -2);
        }

        internal static bool IsIgnorableDependencyRefreshException(int errorNumber)
        {
            // Exactly four numbers are ignorable; every other number, including 0, returns false.
            switch (errorNumber)
            {
                case 207: 
                        return true;
                case 208:
                        return true;
                case 264:
                        return true;
                case 7601:
                        return true;
            }
            return false;
        }

    }

    /// <summary>
    /// This exception indicates the merge agent could not log a message
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class MergeAgentLogMessageException : ReplicationAgentException 
    {
        /// <summary>
        /// The private constructor blocks creation without an HRESULT. The public constructor
        /// formats hr as lowercase hexadecimal with no prefix, so -1 appears as ffffffff and 255 as
        /// ff.
        /// </summary>
        private MergeAgentLogMessageException() { }

        /// <exclude>
        /// </exclude>
        public MergeAgentLogMessageException(int hr):
            base(StringResources.MergeLogMessageError, hr.ToString("x", CultureInfo.CurrentCulture)) {}
    }

    /// <summary>
    /// This exception indicates a SqlException error 1205 occurred and should be retried.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class SqlDeadlockException : ReplicationAgentSqlException
    {
        /// <summary>
        /// The placeholder inner exception is not a SqlException, so the code stays that of the
        /// SqlCommandError resource. The new command has no connection and gets only the text set
        /// below.
        /// </summary>
        internal SqlDeadlockException():
            base(new System.InvalidOperationException(), new SqlCommand())
        {
            // The text is a T-SQL comment, so errorCommand holds a statement that does nothing if
            // executed.
            errorCommand.CommandText = "-- no-op";
            errorCommand.CommandType = System.Data.CommandType.Text;	
        }
        internal SqlDeadlockException(
            SqlCommand errorCommand,
            TaggedStringResource taggedStringResource, 
            params object[] argumentList):
            base(errorCommand, taggedStringResource, argumentList)
        {
            // Set after the base constructor, overriding whatever status the resource carries.
            this.messageStatus = MessageStatus.Retry;
        }
            
        internal SqlDeadlockException(
            SqlException innerException, SqlCommand errorCommand):
            base(innerException, errorCommand)
        {
            // The base has already taken the inner SqlException's number as the code; only the
            // status changes here.
            this.messageStatus = MessageStatus.Retry;
        }
    }

    /// <summary>
    /// This exception indicates a sql command timed out and should be retried.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class SqlCommandTimeoutException : ReplicationAgentSqlException 
    {
        internal SqlCommandTimeoutException(
            SqlCommand errorCommand,
            TaggedStringResource taggedStringResource, 
            params object[] argumentList):
            base(errorCommand, taggedStringResource, argumentList)
        {
            // Both constructors force Retry, regardless of the resource's status or the SQL error
            // number.
            this.messageStatus = MessageStatus.Retry;
        }
            
        internal SqlCommandTimeoutException(SqlException innerException,
            SqlCommand errorCommand):
            base(innerException, errorCommand)
        {
            this.messageStatus = MessageStatus.Retry;
        }
    }

    /// <summary>
    /// This exception is used internally to serialize thread state across thread boundaries
    /// It should not be used by providers.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public sealed class ReplicationAgentContainerException : ReplicationAgentException 
    {
        /// <summary>
        /// The list reference passed in is stored, not copied, so ExceptionCollection returns the
        /// caller's own list.
        /// </summary>
        private ArrayList exceptionCollection;

        internal ReplicationAgentContainerException(Exception innerException,
            ArrayList exceptionCollection) :
            base(innerException, StringResources.TopLevelUnhandledException.FormatResourceString())
        {
            this.exceptionCollection = exceptionCollection;
        }

        /// <exclude>
        /// </exclude>
        public ArrayList ExceptionCollection
        {
            get { return exceptionCollection; }
        }

        /// <summary>
        /// Shared zero-length seed for the flattened chain, so an empty collection flattens to an
        /// empty enumerable.
        /// </summary>
        static readonly object [] emptyArray = new object[0];
            
        /// <summary>
        /// Built on the first read and then cached; exceptions added to the list afterwards are not
        /// in the cached chain.
        /// </summary>
        private IEnumerable flatExceptionCollection = null;
            
        /// <exclude>
        /// </exclude>
        public IEnumerable FlatExceptionCollection
        {
            get
            {
                if (flatExceptionCollection == null)
                {
                    flatExceptionCollection = emptyArray;
                    foreach (Exception e in exceptionCollection)
                    {
                        // Each pass wraps the previous result, so the flat sequence gives every
                        // collected exception followed by its inner-exception chain, in list
                        // order. For example, a list [A, C] where A's inner is B flattens to A, B,
                        // C. With n exceptions the nesting is n levels deep, so each enumeration
                        // step passes through up to n ChainedEnumerators.
                        flatExceptionCollection = new ChainedCollection(
                            flatExceptionCollection,
                            new ExceptionChainCollection(e)
                            );
                    }
                }
                return flatExceptionCollection;
            }
        }

        internal ExitCode ExitCode
        {
            get
            {
                if (InnerException is ReplicationAgentException)
                {
                    // Only the inner exception's status is consulted, not this container's status
                    // or the statuses in the collection.
                    MessageStatus status = ((ReplicationAgentException)InnerException).MessageStatus;
                    switch (status)
                    {
                        case MessageStatus.Succeed:
                            return ExitCode.Succeeded;
                        case MessageStatus.Fail:
                            return ExitCode.Failed;
                        case MessageStatus.Retry:
                            return ExitCode.Retry;
                        case MessageStatus.InProgress:
                            // Should not happen
                            return ExitCode.Failed;
                    default:
                        // Should not happen
                        return ExitCode.Failed;
                    }
                }
                // Any inner exception that is not a ReplicationAgentException, including a null
                // one, gives Failed.
                return ExitCode.Failed;
            }
        }
    }


    [Serializable]
    [ComVisible(false)]
    internal sealed class InternalErrorException : ReplicationAgentException
    {
        internal InternalErrorException(TaggedStringResource taggedStringResource, params object[] argumentList) : base(taggedStringResource, argumentList) {}
    }
    

	/// <summary>
	/// This exception indicates the user tried to read a write-only password parameter
	/// </summary>
	[Serializable]
	[ComVisible(false)]
	public class PasswordWriteOnlyException : ReplicationAgentException
	{
		/// <exclude>
		/// </exclude>
		public PasswordWriteOnlyException() : 
				base(StringResources.PasswordParamIsWriteOnly)
		{}
	}
	
	/// <summary>
	/// This exception indicates the parameter value is out of range
	/// </summary>
	[Serializable]
	[ComVisible(false)]
	public class ParameterValueOutOfRangeException : ReplicationAgentException
	{

		/// <summary>
		/// The message is used as is, without a resource, so the status stays Fail and the code
		/// stays 0.
		/// </summary>
		public ParameterValueOutOfRangeException(string message) : 
				base(message)
		{
		}

		/// <summary>
		/// Text, status and code all come from the resource.
		/// </summary>
		internal ParameterValueOutOfRangeException(TaggedStringResource taggedStringResource, 
			params object[] argumentList) :
			base(taggedStringResource, argumentList)
		{}

	}

	/// <summary>
	/// This exception indicates the command line parameters were not of the expected format or type.
	/// </summary>
	[Serializable]
	[ComVisible(false)]
	public class InvalidCommandLineException : ReplicationAgentException
	{
		public InvalidCommandLineException(string message) :
			base(message)
		{
		}

		internal InvalidCommandLineException(TaggedStringResource taggedStringResource, params object[] argumentList) :
			base(taggedStringResource, argumentList)
		{
		}
	}

	/// <summary>
	/// This exception indicates an invalid parameter was passed.
	/// </summary>
	[Serializable]
	[ComVisible(false)]
	public class InvalidParameterValueException : InvalidCommandLineException
	{
		/// <summary>
		/// Derives from InvalidCommandLineException, so handlers that catch that type also catch
		/// this one.
		/// </summary>
		public InvalidParameterValueException(string message) :
			base(message)
		{
		}

		internal InvalidParameterValueException(TaggedStringResource taggedStringResource, params object[] argumentList) :
			base(taggedStringResource, argumentList)
		{
		}
	}

	/// <summary>
	/// This exception indicates a string not known to be unquotable was passed to the quoting engine
	/// </summary>
	[Serializable]
	[ComVisible(false)]
	public class UnquotableStringException : ReplicationAgentException
	{
		/// <summary>
		/// The offending string is a format argument of the UnquotableString resource, not the
		/// whole message.
		/// </summary>
		public UnquotableStringException(string unquotableString): 
			base(StringResources.UnquotableString, unquotableString)
		{
		}
	}

	/// <summary>
	/// This exception indicates a database name could not be quoted
	/// </summary>
	[Serializable]
	[ComVisible(false)]
	internal class DatabaseNameIsUnquotableException : ReplicationAgentException
	{
		/// <summary>
		/// Uses the default ApplicationException message, with code 0 and status Fail.
		/// </summary>
		public DatabaseNameIsUnquotableException() :
			base()
		{}
	}

	/// <summary>
	/// This exception indicates a command line syntax error
	/// </summary>
	[Serializable]
	[ComVisible(false)]
	internal class InvalidCommandSyntaxException : InvalidCommandLineException
	{
		/// <summary>
		/// The message argument is inserted into the CmdLineSyntaxError resource rather than used
		/// as the text.
		/// </summary>
		public InvalidCommandSyntaxException(string message) : 
			base(StringResources.CmdLineSyntaxError, message)
		{}
	}
	/// <summary>
	/// This exception indicates help was requested on the command line
	/// </summary>
	[Serializable]
	[ComVisible(false)]
	internal class HelpRequestedException : InvalidCommandLineException
	{
		/// <summary>
		/// Passes an empty message, so only the type marks the help request; handlers that catch
		/// InvalidCommandLineException catch it too.
		/// </summary>
		public HelpRequestedException() : 
			base("")
		{}
	}

    /// <summary>
    /// Yields one exception followed by each InnerException in turn. For example, A whose inner is
    /// B, where B has no inner, yields A then B; a null exception yields nothing.
    /// </summary>
    class ExceptionChainCollection : IEnumerable 
    {
        Exception m_Exception;

        private ExceptionChainCollection() { }

        internal ExceptionChainCollection(Exception e) 
        {
            m_Exception = e;
        }

        public IEnumerator GetEnumerator() 
        {
            // Each call returns a fresh enumerator, so the chain can be enumerated repeatedly.
            return new ExceptionChainEnumerator(m_Exception);
        }
        
        private class ExceptionChainEnumerator : IEnumerator
        {
            Exception m_ChainHead;
            Exception m_Current;
            /// <summary>
            /// Tells "before the first element" apart from "past the end", since m_Current is null
            /// in both states.
            /// </summary>
            bool m_Exhausted;

            private ExceptionChainEnumerator() { }

            internal ExceptionChainEnumerator(Exception e) 
            {
                m_ChainHead = e;
                m_Current = null;
                m_Exhausted = false;
            }

            public void Reset() 
            {
                m_Current = null;
                m_Exhausted = false;
            }

            public bool MoveNext() 
            {
                // At the start or after Reset the head is taken; otherwise the walk moves one
                // level inward.
                if (m_Current == null && !m_Exhausted) 
                {
                    m_Current = m_ChainHead;
                } 
                else 
                {
                    m_Current = m_Current.InnerException;
                }

                // A null inner exception marks the end and leaves Current invalid.
                if (m_Current == null) 
                {
                    m_Exhausted = true;
                    return false;
                }

                return true;
            }

            public object Current 
            {
                get 
                {
                    // Throws before the first MoveNext and after the end, as IEnumerator requires.
                    if (m_Current == null) 
                    {
                        throw new System.InvalidOperationException();
                    }
                    return m_Current;
                }
            }
        }
    }
    
    /// <summary>
    /// Yields every array element once, starting at startIndex and wrapping to the front. For
    /// example, an array of length 4 with startIndex 1 yields elements 1, 2, 3, 0; startIndex 5
    /// gives the same order, because the index is taken modulo the length.
    /// </summary>
    struct ShiftedCircularArrayEnumFactory : IEnumerable 
    {
        int m_StartIndex;
        Array m_Array;

        /// <summary>
        /// A null array is rejected here, before any enumerator exists.
        /// </summary>
        public ShiftedCircularArrayEnumFactory(Array array, int startIndex)
        {
            if (array == null) 
            {
                throw new ArgumentNullException("array");
            }
            m_Array = array;
            m_StartIndex = startIndex;
        }
        
        public IEnumerator GetEnumerator()
        {
            return new ShiftedCircularArrayEnumerator(m_Array, m_StartIndex);
        }

        /// <summary>
        /// Returned as IEnumerator, this struct is boxed, so MoveNext advances the boxed copy that
        /// the caller holds.
        /// </summary>
        private struct ShiftedCircularArrayEnumerator : IEnumerator
        {
            int m_StartIndex;
            int m_CurrentShiftedIndex;
            int m_Count;
            Array m_Array;

            public ShiftedCircularArrayEnumerator(Array array, int startIndex)
            {
                this.m_StartIndex = startIndex;
                // -1 means before the first element; MoveNext stops at m_Count - 1.
                this.m_CurrentShiftedIndex = -1;
                m_Array = array;
                m_Count = m_Array.Length;
            }

            public void Reset()
            {
                m_CurrentShiftedIndex = -1;
            }
    
            public bool MoveNext()
            {
                if (m_CurrentShiftedIndex + 1 < m_Count)
                {
                    m_CurrentShiftedIndex++;
                    return true;
                }
                return false;
            }

            public object Current
            {
                get
                {
                    if (m_CurrentShiftedIndex == -1 ||
                        m_CurrentShiftedIndex == m_Count) 
                    {
                        throw new System.InvalidOperationException();
                    }
                    // The offset is wrapped by the array length; an empty array never reaches this
                    // line, because MoveNext returns false at once.
                    return m_Array.GetValue( (m_StartIndex + m_CurrentShiftedIndex) % m_Count);
                }
            }
        }
    }

    /// <summary>
    /// Yields an ArrayList from its last element to its first, so [a, b, c] gives c, b, a.
    /// </summary>
    struct ReversedArrayListEnumFactory : IEnumerable 
    {
        ArrayList m_ArrayList;

        public ReversedArrayListEnumFactory(ArrayList arrayList)
        {
            if (arrayList == null) 
            {
                throw new ArgumentNullException("arrayList");
            }
            m_ArrayList = arrayList;
        }

        public IEnumerator GetEnumerator()
        {
            return new ReversedArrayListEnumerator(m_ArrayList);
        }

        private struct ReversedArrayListEnumerator : IEnumerator
        {
            int m_CurrentReversedIndex;
            int m_Count;
            ArrayList m_ArrayList;

            public ReversedArrayListEnumerator(ArrayList arrayList)
            {
                this.m_CurrentReversedIndex = -1;
                m_ArrayList = arrayList;
                // The count is captured when the enumerator is created, so items added later are
                // not visited.
                m_Count = m_ArrayList.Count;
            }

            public void Reset()
            {
                m_CurrentReversedIndex = -1;
            }
    
            public bool MoveNext()
            {
                if (m_CurrentReversedIndex + 1 < m_Count) 
                {
                    m_CurrentReversedIndex++;
                    return true;
                }
                return false;
            }

            public object Current
            {
                get
                {
                    if (m_CurrentReversedIndex == -1 ||
                        m_CurrentReversedIndex == m_Count) 
                    {
                        throw new System.InvalidOperationException();
                    }

                    // Maps step i to index m_Count - i - 1: with 3 items, steps 0, 1, 2 read
                    // indices 2, 1, 0.
                    return m_ArrayList[m_Count - m_CurrentReversedIndex - 1];
                }
            }

        }

    }

    /// <summary>
    /// Yields everything from the first enumerator and then everything from the second, switching
    /// when the first runs out.
    /// </summary>
    class ChainedEnumerator : IEnumerator
    {
        /// <summary>
        /// False until the first enumerator runs out; only Reset sets it back to false.
        /// </summary>
        private bool m_DoneFirstEnumerator;
        private IEnumerator m_FirstEnumerator;
        private IEnumerator m_SecondEnumerator;

        private ChainedEnumerator() { }

        public ChainedEnumerator(IEnumerator firstEnumerator, IEnumerator secondEnumerator)
        {
            m_FirstEnumerator = firstEnumerator;
            m_SecondEnumerator = secondEnumerator;
        }

        /// <summary>
        /// Rewinds both inner enumerators along with the switch flag.
        /// </summary>
        public void Reset()
        {
            m_DoneFirstEnumerator = false;
            m_FirstEnumerator.Reset();
            m_SecondEnumerator.Reset();
        }
        public bool MoveNext() 
        {
            if (!m_DoneFirstEnumerator) 
            {
                if (!m_FirstEnumerator.MoveNext()) 
                {
                    // The switch happens within the same call, so an empty first enumerator goes
                    // straight to the second without returning false in between.
                    m_DoneFirstEnumerator = true;
                    return m_SecondEnumerator.MoveNext();
                }
                return true;
            }
            return m_SecondEnumerator.MoveNext();
        }

        public object Current
        {
            get 
            {
                // Before the first MoveNext this reads the first enumerator's Current, which
                // throws for the enumerators in this file.
                if (m_DoneFirstEnumerator) 
                {
                    return m_SecondEnumerator.Current;
                }
                return m_FirstEnumerator.Current;
            }
        }
    }
        
    /// <summary>
    /// Joins two enumerables lazily: neither is enumerated until GetEnumerator is called, and each
    /// call builds fresh inner enumerators.
    /// </summary>
    class ChainedCollection : IEnumerable
    {
        private IEnumerable m_FirstCollection;
        private IEnumerable m_SecondCollection;

        private ChainedCollection() { }

        public ChainedCollection(IEnumerable firstCollection, IEnumerable secondCollection)
        {
            m_FirstCollection = firstCollection;
            m_SecondCollection = secondCollection;
        }

        public IEnumerator GetEnumerator()
        {
            return new ChainedEnumerator(m_FirstCollection.GetEnumerator(), m_SecondCollection.GetEnumerator());
        }

    }

    /// <summary>
    /// Yields a contiguous range of an ArrayList through ArrayList.GetEnumerator(index, count).
    /// </summary>
    struct SubRangeEnumFactory : IEnumerable 
    {
        int m_StartIndex;
        int m_Count;
        ArrayList m_ArrayList;

        public SubRangeEnumFactory(ArrayList arrayList) 
        {
            m_ArrayList = arrayList;
            m_StartIndex = 0;
            m_Count = arrayList.Count;
        }

        public SubRangeEnumFactory(ArrayList arrayList, int startIndex) 
        {
            m_ArrayList = arrayList;
            m_StartIndex = startIndex;
            // The count is fixed at construction: a list of 5 items with startIndex 2 gives count
            // 3 and indices 2 to 4, even if the list grows later.
            m_Count = arrayList.Count - startIndex;

        }

        public SubRangeEnumFactory(ArrayList arrayList, int startIndex, int count) 
        {
            m_ArrayList = arrayList;
            m_StartIndex = startIndex;
            m_Count = count;
        }

        public IEnumerator GetEnumerator() 
        {
            // ArrayList.GetEnumerator throws ArgumentOutOfRangeException when the range does not
            // fit the list, so a bad startIndex or count fails here rather than in the
            // constructor. The returned enumerator also throws if the list is modified during
            // enumeration.
            return m_ArrayList.GetEnumerator(m_StartIndex, m_Count);
        }
    }
}
