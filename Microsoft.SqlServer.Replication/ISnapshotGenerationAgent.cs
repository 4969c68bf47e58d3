/*
 * Numbers the snapshot tasks and declares the dual COM interface of the snapshot generation agent,
 * plus an internal history-message factory. TaskID gives each task a small integer, and the
 * workload pseudo task shares zero with the total. ISnapshotGenerationAgent exposes get/set
 * properties for logging verbosity, timeouts, distributor and publisher connection and security
 * settings, delimiters, dynamic filtering and bulk-copy tuning. It also declares the parameterless
 * void methods Run, GenerateSnapshot, Abort and ResetParametersToDefault.
 * ISnapshotGenerationAgentMessageFactory extends IAgentMessageFactory with three
 * CreateAgentMessage overloads, each adding one more leading argument (first message status, then
 * percent completed) before the shared parameters.
 */
using System.Collections;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

using static Microsoft.SqlServer.Replication.AgentCore;
using Microsoft.SqlServer.Replication.Snapshot;
using Microsoft.Win32;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Enumeration that indicates the Snapshot Status
    /// </summary>
    internal enum TaskID : int
    {
        /// <summary>
        /// Members take implicit consecutive values: this one is 0 and each later one is one more,
        /// up to INITSYNC_TASK_PUBVW at 22. Inserting a member in the middle shifts every later
        /// value and changes what any stored integer means.
        /// </summary>
        INITSYNC_TASK_TOTAL = 0,
        INITSYNC_TASK_SCHEMAGEN,
        INITSYNC_TASK_TRGGEN,
        INITSYNC_TASK_XPPGEN,
        INITSYNC_TASK_BCPGEN,
        INITSYNC_TASK_ACTSUB,
        INITSYNC_TASK_SNPCMD,
        INITSYNC_TASK_SYSPRE,
        INITSYNC_TASK_FLHSCR,
        INITSYNC_TASK_CNTGEN,
        INITSYNC_TASK_PRESNP,
        INITSYNC_TASK_PSTSNP,
        INITSYNC_TASK_CSTSCH,
        INITSYNC_TASK_IDXGEN,
        INITSYNC_TASK_FLHCAB,
        INITSYNC_TASK_ARWGUID,
        INITSYNC_TASK_ARTPROC,
        INITSYNC_TASK_RLTRG,
        INITSYNC_TASK_SYSSCR,
        INITSYNC_TASK_SYSBCP,
        INITSYNC_TASK_PUBGEN,
        INITSYNC_TASK_CFTGEN,
        INITSYNC_TASK_PUBVW,
        // the publisher's row carrying the snapshot's whole workload
        PseudoTaskWORKLOAD = INITSYNC_TASK_TOTAL
    };
}

namespace Microsoft.SqlServer.Replication
{
    /// <summary>
    /// COM interface of the snapshot generation agent.
    /// </summary>
    [
    GuidAttribute("3075f5f7-1ba3-4eff-9b95-374a3aeed9fd"),
    InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]

    public interface ISnapshotGenerationAgent
    {       
        /// <summary>
        /// In a dual COM interface, the declaration order of members fixes their vtable slots.
        /// Adding, removing or reordering any member here changes the layout that existing COM
        /// clients were built against.
        /// </summary>
        int HistoryVerboseLevel
        {
            set;
            get;
        }

        string Output
        {
            set;
            get;
        }

        int OutputVerboseLevel
        {
            set;
            get;
        }

        int PacketSize
        {
            get;
            set;
        }

        string ProfileName
        {
            get;
            set;
        }

        int LoginTimeout
        {
            get;
            set;
        }

        int QueryTimeout
        {
            get;
            set;
        }

        void Abort();

        /// <summary>
        /// Run and GenerateSnapshot take no parameters. The settings declared on this interface are
        /// therefore the only values a caller can hand them through it.
        /// </summary>
        void Run();

        /// <summary>
        /// PreserveSig declares this slot to COM as a void method rather than one returning an
        /// HRESULT. Unlike its neighbours, it gives COM callers no HRESULT through which a failure
        /// could be reported.
        /// </summary>
        [System.Runtime.InteropServices.PreserveSig]
        void ResetParametersToDefault();

        /// <exclude/>
        System.Collections.IEnumerable ComErrorCollection { get; } 

        #region All Creation Properties

        string Distributor
        {
            get;
            set;
        }

        SecurityMode DistributorSecurityMode
        {
            get;
            set;
        }

        string DistributorLogin
        {
            get;
            set;
        }

        string DistributorPassword
        {
            get;
            set;
        }

        string Publisher
        {
            get;
            set;
        }

        string PublisherDatabase
        {
            get;
            set;
        }

        string Publication
        {
            get;
            set;
        }

        SecurityMode PublisherSecurityMode
        {
            get;
            set;
        }

        string PublisherLogin
        {
            get;
            set;
        }

        string PublisherPassword
        {
            get;
            set;
        }

        ReplicationType ReplicationType
        {
            get;
            set;
        }

        string FieldDelimiter
        {
            get;
            set;
        }

        string RowDelimiter
        {
            get;
            set;
        }

        string DynamicSnapshotLocation
        {
            get;
            set;
        }

        string DynamicFilterLogin
        {
            get;
            set;
        }

        string DynamicFilterHostName
        {
            get;
            set;
        }

        #endregion

        int StartQueueTimeout
        {
            get;
            set;
        }

        int BcpBatchSize
        {
            get;
            set;
        }

        int MaxBcpThreads
        {
            get;
            set;
        }

        bool MaxNetworkOptimization
        {
            get;
            set;
        }

        bool Supports70Subscribers
        {
            get;
            set;
        }

        void GenerateSnapshot();
    } //ISnapshotGenerationAgent

    /// <summary>
    /// Internal interface that is used to manage the messages in the history table.
    /// </summary>
    internal interface ISnapshotGenerationAgentMessageFactory : IAgentMessageFactory
    {
        /// <summary>
        /// Creates an Agent Message according to the specified arguments.
        /// </summary>
        HistoryMessage CreateAgentMessage(long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList);

        /// <summary>
        /// Creates an Agent Message according to the specified arguments.
        /// </summary>
        HistoryMessage CreateAgentMessage(MessageStatus messageStatus, long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList);

        /// <summary>
        /// Creates an Agent Message according to the specified arguments.
        /// </summary>
        HistoryMessage CreateAgentMessage(MessageStatus messageStatus, byte percentCompleted, long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList);
    }
}
