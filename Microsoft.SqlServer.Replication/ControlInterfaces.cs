using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Microsoft.SqlServer.Replication
{
    /// <summary>
    /// A single agent parameter that can be reset, set from text, from an encrypted string or from
    /// an object, and that reports whether it was modified.
    /// </summary>
    internal interface IAgentParameter
    {
        void ResetToDefault();
        void SetToParameterPresentValue();
        bool AcceptsArgument();
        void SetFromString(String strNewValue);
        void SetFromEncryptedString(String strEncryptedNewValue);
        void Set(object NewValue);
        bool Modified{get;}
        void SwitchToInternalMode();
        void RevertToExternalMode();
    
    }

    /// <summary>
    /// The string representation of an event that is sent to subscribers of the COM property event
    /// </summary>
    [
        InterfaceType(ComInterfaceType.InterfaceIsDual), 
        Guid("2e0e2cfa-ef4c-4ff6-8995-ecb3010991aa")
    ]
    public interface IStatusEventData
    {
        /// <summary>The message of the event</summary>
        string Message{get;}
        /// <summary>The percent complete of the event</summary>
        byte PercentCompleted{get;}
        /// <summary>The status of the event</summary>
        MessageStatus MessageStatus{get;}
    }
    
    /// <summary>
    /// IComErrorRecord is an error information object used for passing to COM ErrorLogging functionality
    /// Different Errors sources can have different information that should be reported to an error logging functionality
    /// This interface provides the basic information that client will need. 
    /// </summary>
    [
        InterfaceType(ComInterfaceType.InterfaceIsDual),
        Guid("967ee70c-ab7f-4e3d-bae7-19f75174138f")
    ]
    public interface IComErrorRecord
    {
        /// <summary>
        /// Returns the Source type of the error.
        /// This can be the Data provider, the traget SQLServer 
        /// </summary>
        string SourceType {get;}

        /// <summary>
        /// Detailed text of the error 
        /// The detail might contain the error from the source and additional replication object related information
        /// that will be beneficial to the client in troubleshooting the error
        /// </summary>
        string Description {get;}

        /// <summary>
        /// Error number from the source of the error
        /// If error is from the SQL server, the number provides the details on the error.
        /// Else, this value can be -9999, if there is no more Error information available from the source
        /// For current implementation, the source will always be SQLServer 
        /// </summary>
        int ErrorNumber {get;}
    }

    /// <summary>
    /// This is the COM Interface that can be inherited by any implementation interested in status events 
    /// You may extend this interface to handle any of the replication agent specific events
    /// </summary>
    [
        InterfaceType(ComInterfaceType.InterfaceIsIDispatch),
        Guid("1724d39c-da5e-4148-894e-1e770096c0af")
    ]
    public interface IComStatusEvent
    {
        /// <summary>
        /// Raised after ever message that is output to the single destination of a replication agent instance 
        /// ie., if multiple instances of the agent are running, there will be multiple destinations
        /// This is an important feature because we don't want any gui update to one instance to result in message delivery or
        /// presentation updates that don't apply to the whole instance even if it will end up updating everything anyway. 
        /// Implementors should make sure that their names find some way to qualify the event to the instance the way that the agent wants.
        /// The agent will try to resolve all messages it can into english terms, resolving the event ids, 
        /// and the message names.  It is possible that messages may not be properly found, in which case, the resultant
        /// message will just be as the joined stream of parameters.  This parameter handoff is done to all event delivery functionality
        /// </summary>
        [DispId(1610743808)]
        void ComStatus(object sender, StatusEventArgs args);
    }

    internal interface ICancellableOperation
    {
        void Cancel();
    }
    
    /// <summary>This interface is used to encapsulte the functionality of bcping.  Right now, only out is supported.</summary>
    /// <remarks>
    /// This was created during a debug effort to make functionality more testable.  Adding BcpIn is easy to do should needs present themselves.
    /// </remarks>
    internal interface IBcpOutProvider : IDisposable
    {
        /// <summary>
        /// Each overload takes the object name, its owner and a data file. The other overloads add
        /// a load ordering hint, a qualified base object name or a Unicode conversion flag. The
        /// provider is IDisposable, so callers should dispose it when finished.
        /// </summary>
        long BcpOut(string strBcpObjectName,
                    string strBcpObjectOwner,
                    string strDataFile);

        long BcpOut(string strBcpObjectName,
                    string strBcpObjectOwner,
                    string strDataFile,
                    string strLoadOrderingHint);

        long BcpOut(string strBcpObjectName,
                    string strBcpObjectOwner,
                    string strQualifiedBaseBcpObjectName,
                    string strDataFile,
                    string strLoadOrderingHint);

        long BcpOut(string strBcpObjectName,
                    string strBcpObjectOwner,
                    bool fUnicodeConversion,
                    string strDataFile);

        long BcpOut(string strBcpObjectName,
                    string strBcpObjectOwner,
                    bool fUnicodeConversion,
                    string strDataFile,
                    string strLoadOrderingHint);

        long BcpOut(string strBcpObjectName,
                    string strBcpObjectOwner,
                    string strQualifiedBaseBcpObjectName,
                    bool fUnicodeConversion,
                    string strDataFile,
                    string strLoadOrderingHint);
    }

    /// <summary>
    /// Supplies a message's text at two verbosity levels.
    /// </summary>
    internal interface IOutputMessage 
    {
        string OutputVerboseLevel1Text
        {
            get;
        }

        string OutputVerboseLevel2Text
        {
            get;
        }
        
    }
}
