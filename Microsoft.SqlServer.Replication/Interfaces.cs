/*
 * Declares the contracts agents use to spread work across worker threads, to build history
 * messages from string resources or exceptions, and to track run state.
 */
using System;
using System.Collections;

namespace Microsoft.SqlServer.Replication
{
    /// <summary>
    /// Providers are disposable, so whoever holds one disposes it when done; each exposes the
    /// AgentCore it serves.
    /// </summary>
    internal interface IWorkerThreadProvider : IDisposable
    {
        void Initialize();
        void DoWork(WorkItem workItem);
        AgentCore AgentCore { get;}
    }

    /// <summary>
    /// A main provider can also be enumerated and creates the further worker providers.
    /// </summary>
    internal interface IMainWorkerThreadProvider : IEnumerable, IWorkerThreadProvider
    {
        IWorkerThreadProvider CreateWorkerThreadProvider();
    }

    internal interface IAgentMessageFactory
    {
        /// <summary>
        /// Each overload takes trailing arguments as a params array, so callers may pass none.
        /// </summary>
        HistoryMessage CreateAgentMessage(TaggedStringResource taggedStringResource, 
                                            params Object[] argumentList);
        
        HistoryMessage CreateAgentMessage(MessageStatus messageStatus,
                                            TaggedStringResource taggedStringResource, 
                                            params Object[] argumentList);
        
        HistoryMessage CreateAgentMessage(MessageStatus messageStatus,
                                           byte percentCompleted,
                                           TaggedStringResource taggedStringResource, 
                                           params Object[] argumentList);
        /// <summary>Exception-semintized message constructor.  Called once an error happens.</summary>
        HistoryMessage CreateAgentMessage(Exception e);
    }
    internal enum ExecutionState : byte
    {
        NotRunning,
        Running,
        AbortingOnUserRequest,
        AbortingOnFailure,
        ShuttingDownOnSuccess,
        /// <summary>
        /// Finished has the same byte value as ShuttingDownOnSuccess (4), so the two compare equal
        /// and a switch cannot list both as separate cases.
        /// </summary>
        Finished = ShuttingDownOnSuccess
    }
}
