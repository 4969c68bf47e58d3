using System;
using System.Runtime.InteropServices;

namespace Microsoft.SqlServer.Replication
{
	#region Enums
	/// <summary>
	/// Defines the different agent types.
	/// </summary>
	internal enum AgentType : byte
	{
		/// <summary>
		/// Values start at 1, so 0 is not a defined agent type. The byte backing caps any added
		/// value at 255.
		/// </summary>
		Snapshot = 1,
		LogReader,
		Distribution,
		Merge,
		QueueReader,
	}

	
	/// <summary>
	/// ReplicationDefault is an alias of Replication (2), not a separate method. Adding a value
	/// here does not change which method is the default.
	/// </summary>
	internal enum ArticleDependenciesAnalysisMethod
	{
		Smo = 1,
		Replication = 2,
		DF_BRUTE_FORCE = 3,
		ReplicationDefault = Replication,
		ViewTable = 4
	}

	/// <summary>
	/// Defines the different HTTP data source types.
	/// </summary>
	public enum DataSourceType
	{
		/// <summary>
		/// Values are implicit and 0-based, so order defines them: SqlServer is 0 and is also
		/// default(DataSourceType). New members must be appended to keep existing values.
		/// </summary>
		SqlServer,
		OdbcDsn,
		Jet4Database,
		OleDbDataSource,
		Exchange,
		Oracle,
		DB2Universal,
		SqlServerCE,
		XmlDataSource,
	}

	/// <summary>
	/// Defines the exit codes that are returned when a step has completed.
	/// </summary>
	[ComVisible(false)]
	public enum ExitCode
	{
		/// <summary>
		/// Success, Failure and AgentCancelled share values with the names above. A switch cannot
		/// list both names of a pair, because that would be a duplicate case label.
		/// </summary>
		Succeeded = 0, // The step completed successfully. 
		Retry = 1, // The step failed, but retry 
		Failed = 2, // The step failed. 
		Aborted = 3, // The step completed because the user or another step cancelled it. 
		Success = Succeeded,
		Failure = Failed,
		AgentCancelled = Aborted,
	}
	
	/// <summary>
	/// Defines the types of FTP connections that are supported.
	/// </summary>
	public enum FileTransferOptions
	{
		/// <summary>
		/// Unc is 0, so an unset value means a UNC share.
		/// </summary>
		Unc,
		Ftp
	}	
	

	/// <summary>
	/// Specifies the type of each replication agent instance check.
	/// </summary>
	internal enum InstanceCheckAgentType
	{
		Snapshot					= 1,
		LogReader					= 2,
        /// <summary>
        /// The numbers are explicit and not in order (QueueReader 9, PostShilohDistribution 10).
        /// Each must stay as written rather than follow declaration order.
        /// </summary>
        PreShilohDistribution       = 3,
        PostShilohDistribution      = 10,
		Merge						= 4,
        QueueReader                 = 9,
        SnapshotDotNet              = Snapshot,
        SnapshotAgentType           = Snapshot
	}

	
	public enum MergeExchangeType
	{
		/// <summary>
		/// BiDirectional (3) equals Upload | Download numerically, but the enum is not [Flags], so
		/// compare it with == rather than testing bits.
		/// </summary>
		Upload = 1,
		Download = 2,
		BiDirectional = 3
	}

	/// <summary>
	/// Specifies the location where a message was generated.
	/// </summary>
	internal enum MessageSource : byte
	{
		/// <summary>
		/// The byte backing limits values to 0-255. Command through RMO count up from 1, so OS is 3
		/// and SMO is 11. Because aliases share values, ToString on a shared value may return
		/// either name.
		/// </summary>
		Null = 0,
		Command,
		Agent,
		OS,
		ODBC,
		SQLServer,
		NetLib,
		SQLDMO,
		MergeProvider,
		MergeProcess,
		OCI,
		SMO,
		RMO,
		SqlReplicationAgent = Agent,
		SqlServer = SQLServer,
		SmoApplication = SMO,
		DotNetApplication = OS,
	}

	/// <summary>
	/// Defines the status of a step when a message is logged.
	/// </summary>
	public enum MessageStatus
	{
		/// <summary>
		/// Values run 1-6 in order: Start 1, Succeed 2, InProgress 3, Idle 4, Retry 5, Fail 6. The
		/// aliases add no new values.
		/// </summary>
		Start = 1,
		Succeed,
		InProgress,
		Idle,
		Retry,
		Fail,
		Success = Succeed,
		Progress = InProgress,
		Error = Fail,
		RetryableError = Retry
	}

	/// <summary>
	/// Defines the different message targets.
	/// </summary>
	[Flags]
	internal enum MessageTarget : byte
	{
		/// <summary>
		/// Test targets with a bitwise AND, since combined values exist. All is 0x07, Output is
		/// 0x03, and StatusMessageCallback is the same bit as Status (0x04).
		/// </summary>
		None = 0,
		History = 0x01,
		OutputFile = 0x02,
		Status = 0x04,
		All = History | OutputFile | Status,
		StatusMessageCallback = Status,
		// the agent's written output: the output file and the history, not the status callback
		Output = OutputFile | History,
		// messages of a command line run go everywhere
		CommandLine = All
	}

	/// <summary>
	/// Defines the network type used to connect to the server.
	/// </summary>
	public enum NetworkType
	{
		/// <summary>
		/// DefaultNetwork is 0 and the rest count up from it, so reordering would change stored
		/// values.
		/// </summary>
		DefaultNetwork = 0,
		TcpIpSockets,
		MultiProtocol,
	}
	
	/// <summary>
	/// Defines the agent types used by agent profiles.
	/// </summary>
	internal enum ProfileAgentType
	{
		/// <summary>
		/// These numbers match InstanceCheckAgentType for 1, 2, 4 and 9. Distribution here is 3
		/// only, while the instance check splits it into 3 and 10.
		/// </summary>
		Snapshot					= 1,
		LogReader					= 2,
		Distribution				= 3,
		Merge						= 4,
        QueueReader                 = 9,           
	}	

	/// <summary>
	/// Defines the publication activation state.
	/// </summary>
	internal enum PublicationActivationState
	{
		// The publication initiation has been sent to the subscribers.
		Initiated = 1,
		// The publication activation is complete because at least one 
		//subscriber had been successfully activated.
		Active = 2,
		// a concurrent snapshot's transaction starts (subscriptions initiated) and ends (activated)
		StartSnapshotTransaction = Initiated,
		/// <summary>
		/// These are aliases, so a concurrent snapshot's start and end are stored as Initiated (1)
		/// and Active (2).
		/// </summary>
		EndSnapshotTransaction = Active,
	}
	
	/// <summary>
	/// Specifies the different command types that are in the transaction log.
	/// </summary>
	internal enum ReplicationCommandType
	{
		
		/// <summary>
		/// Every code is explicit and the gaps are unassigned. The alias blocks below refer to
		/// these names, so renumbering one also renumbers all of its aliases.
		/// </summary>
		ArticleCommand								= 0x0000,
		SqlCommand									= 0x0001,
		SqlScript									= 0x0002,

		//
		//  Bulk copy commands
		//
		NativeBcp									= 0x0003,
		CharBcp										= 0x0004,

		//
		//  Miscellaneous Commands
		//
		ManualSyncCommand							= 0x0005,
		SkippedXact									= 0x0006,
		Directory									= 0x0007,
		PriorityChange								= 0x0008,
		//
		//  Sync only
		//
		SyncTran									= 0x0009,
		TriggerScript								= 0x000A,
		//
		//  ALTER TABLE, etc.
		//
		AlterTable									= 0x000B,
		//
		//	postpone an operation weaker than a user operation
		//	if there operations already in the segment
		//
		CompensatingCommand							= 0x000C,
		
		// for tran Sync mode
		DeferredForeignKeys							= 0x000D,

		//
		// a group of commands with explicit multiple returns
		// that the OLEDB adapter needs 
		//
		DriScript									= 0x000F,

        //
        // system table cluster commands
        // (ALL bcp EXCEPT CHAR_BCP)
        //
        SystemTable                                 = 0x0014, // 20
		
		AlternateSnapshotFolder						= 0x0019, // 25

		ParameterizedCommand						= 0x001E, // 30

		Schema										= 0x001F, // 31
		DropPreYukonDependentObject					= 0x0020, // 32
		DropYukonDependentObject					= 0x0021, // 33
		SqlServerArticleCommand						= 0x0023, // 35

		RestoreDatabase					= 0x0024,			//36

		SyncInit						= 0x0025,			//37
		SyncDone						= 0x0026,			//38
		SetOriginator					= 0x0027,			//39
		
		PreSnapshotScript				= 0x0028,			//40


		PostSnapshotScript			= 0x002D,				//45

		UserDefinedScript			= 0x002E,				//46

		// For header snap shot script
		SnapshotHeaderBegin			= 0x0032,				//50
		SnapshotHeaderEnd			= 0x0033,				//51
		SnapshotTrailer				= 0x0034,				//52

		FtpAddress					= 0x0035,				//53
		FtpPort						= 0x0036,				//54
		FtpSubdirectory				= 0x0037,				//55

		CompressedSnapshot			= 0x0038,				//56

		FtpLogin					= 0x0039,				//57
		FtpPassword					= 0x003A,				//58

		DropConstraint				= 0x003B,				//59

		SytemPreSnapshotScript		= 0x003C,				//60
		StoredProcedureSchemaOnly	= 0x003D,				//61	
		ViewSchemaOnly				= 0x003E,				//62
		UserDefinedFunctionSchemaOnly=0x003F,				//63
		ViewIndexesScript			= 0x0040,				//64	
		ExtendedPropertiesScript	= 0x0041,				//65

		// This command will lead the Merge Agent 
		// to reinit.  All changes at the subscriber will be lost. 
		ReinitializeAll				= 0x0042,				//66

		// This command will lead the Merge Agent 
		// to reinit but first upload the changes.
		ReinitializeWithUpload		= 0x0043,				//67


		SubscriptionValidationMarker = 0x0044,				//68
		SubscriptionValidation		= 0x0045,				//69

		DisableConstraintsTriggers	= 0x0046, //for the scale-out scneario //70

        DynsnapValidationToken     	= 0x0047,                //71

		//
		// bcp commands that come from system objects
		SystemTableNativeBcp90							= 0x0050, // 80
		SystemTableCharBcp90							= 0x0051, // 81
		SystemTableNativeBcp90ForGlobalOnly				= 0x0052, // 82
		SystemTableCharBcp90ForGlobalOnly				= 0x0053, // 83
		SystemTableNativeBcp90ForLightweight			= 0x0054, // 84
		SystemTableCharBcp90ForLightweight				= 0x0055, // 85

		//
		// Command for Yukon new types
		Rule											= 0x0056, // 86
		Default                                         = 0x0057, // 87
		UserDefinedDataType                             = 0x0058, // 88
		ClrUserDefinedDataType                          = 0x0059, // 89
		Assembly                                        = 0x005A, // 90
		PartitionScheme                                 = 0x005B, // 91
		PartitionFunction                               = 0x005C, // 92
		XmlSchemaCollection                             = 0x005D, // 93

		//
		// Add's for FTS
		//
		AggregateSchemaOnly   		            		= 0x005E, // 94
		FullTextIndex                  			        = 0x005F, // 95
		FullTextCatalogue              			        = 0x0060, // 96

		YukonExtendedPropertiesScript	                = 0x0061, // 97
		DeferredFullTextIndexes                         = 0x0062, // 98
		DeferredExtendedProperties                      = 0x0063, // 99

		// Set bits to mark the commands as dynamic snapshot commands
		
		DynamicBcpBit         = 0x00000080,// 128

		/// <summary>
		/// Each dynamic code is its base code OR DynamicBcpBit (0x80). For example NativeBcp 0x03
		/// becomes 0x83, and SystemTableCharBcp90ForLightweight 0x55 becomes 0xD5. Masking with
		/// ~0x80 gives the base code back.
		/// </summary>
		DynamicNativeBcp                    = 0x00000083, // 131
		DynamicCharBcp                      = 0x00000084, // 132
		DynamicSystemTableNativeBcp90       = 0x000000d0, // 208
		DynamicSystemTableCharBcp90         = 0x000000d1, // 209
		DynamicSystemTableNativeBcp90ForGlobalOnly  = 0x000000d2, // 210
		DynamicSystemTableCharBcp90ForGlobalOnly    = 0x000000d3, // 211
		DynamicSystemTableNativeBcp90ForLightweight = 0x000000d4, // 212
		DynamicSystemTableCharBcp90ForLightweight   = 0x000000d5, // 213

		/// <summary>
		/// This is int.MinValue, the sign bit. Any code with it set is negative, so range checks
		/// such as "code &gt; 0" exclude it.
		/// </summary>
		SnapshotCommandBit            		= -2147483648, // 0x80000000

		/// <summary>
		/// The value is explicit, so its place after the bit constants does not matter.
		/// </summary>
		TracerTokenCommand					= 0x002F, // 47

		//
		// The names the snapshot command managers use
		//
		// TransSnapshotCommandManager
		AddCommand							= SqlCommand,
		AddFileCommand						= SqlScript,
		AddSchemaCommand					= Schema,
		AddPreSnapshotFileCommand			= SytemPreSnapshotScript,
		AddProceduralSchemaFileCommand		= StoredProcedureSchemaOnly,
		AddIndexedViewSchemaFileCommand		= ViewSchemaOnly,
		AddFunctionSchemaFileCommand		= UserDefinedFunctionSchemaOnly,
		AddIndexedViewIndicesFileCommand	= ViewIndexesScript,
		AddFullTextIndexFileCommand			= FullTextIndex,
		AddSynchronizationCommand			= SyncTran,
		SynchronizationInitializationCommand = SyncInit,
		PopulateTableCommand				= SqlCommand,
		ScriptAfterSnapshotWithRetryCommand	= DisableConstraintsTriggers,
		BcpCommand							= NativeBcp,
		BcpCharCommand						= CharBcp,
		CreatePreSnapshotCommand			= PreSnapshotScript,
		CreatePostSnapshotCommand			= PostSnapshotScript,

		// HeterogeneousSnapshotCommandManager
		READBCPFILE							= SqlScript,
		CREATEBCPFILE						= CharBcp,
		BCP									= NativeBcp,
		ADD_HDR_IDX							= ViewIndexesScript,
		SYNCTRAN_ON							= SyncInit,
		BEGINSYNCTRAN						= SyncTran,
		CMD_DEFERREDIDX_OFF					= DisableConstraintsTriggers,
		CmdArtPosSync						= TracerTokenCommand,
		PreSnapshotCommand					= SytemPreSnapshotScript,
		ProcSchemaScript					= StoredProcedureSchemaOnly,
		ViewSchemaScript					= ViewSchemaOnly,
		FunctionSchemaScript				= UserDefinedFunctionSchemaOnly,
		UserPreSnapshotScript				= PreSnapshotScript,
		UserPostSnapshotScript				= PostSnapshotScript,

		// MergeSnapshotCommandManager; a subset-filtered (dynamic) command carries the dynamic bit
		CommandTypeSubsetFilter				= DynamicBcpBit,
		CommandPublication					= Schema,
		CommandTable						= SqlScript,
		CommandView							= ViewSchemaOnly,
		CommandProc							= StoredProcedureSchemaOnly,
		CommandUdf							= UserDefinedFunctionSchemaOnly,
		CommandTableIndex					= SqlScript,
		CommandViewIndex					= ViewIndexesScript,
		CommandTrigger						= TriggerScript,
		CommandTableXProp					= ExtendedPropertiesScript,
		CommandUdt							= UserDefinedDataType,
		CommandUdtClr						= ClrUserDefinedDataType,
		CommandXSDClr						= XmlSchemaCollection,
		CommandAssembly						= Assembly,
		CommandPartitionScheme				= PartitionScheme,
		CommandPartitionFunction			= PartitionFunction,
		CommandFullTextCatalog				= FullTextCatalogue,
		CommandMergeSystemTableSchema		= SystemTable,
		CommandReplInit						= SytemPreSnapshotScript,
		CommandSnapshotValidationToken		= DynsnapValidationToken,
		CommandPreSnapshotScript			= PreSnapshotScript,
		CommandPostSnapshotScript			= PostSnapshotScript,
		CommandBcpNative					= NativeBcp,
		CommandBcpCharUnicode				= CharBcp,
		CommandSystemTableBcp90				= SystemTableNativeBcp90,
		CommandSystemTableBcp90ForGlobalOnly	= SystemTableNativeBcp90ForGlobalOnly,
		CommandSystemTableBcp90ForLightweight	= SystemTableNativeBcp90ForLightweight,
		CommandSystemTableBcp80UnicodeNonNative90Owner				= SystemTableCharBcp90,
		CommandSystemTableBcp80UnicodeNonNative90OwnerGlobalOnly	= SystemTableCharBcp90ForGlobalOnly,
		CommandSystemTableBcp80UnicodeNonNative90OwnerLightweight	= SystemTableCharBcp90ForLightweight,
		CommandSystemTableBcp90SubsetFilter				= DynamicSystemTableNativeBcp90,
		CommandSystemTableBcp90ForGlobalOnlySubsetFilter	= DynamicSystemTableNativeBcp90ForGlobalOnly,
		CommandSystemTableBcp90ForLightweightSubsetFilter	= DynamicSystemTableNativeBcp90ForLightweight,
		CommandSystemTableBcp80UnicodeNonNative90OwnerSubsetFilter				= DynamicSystemTableCharBcp90,
		CommandSystemTableBcp80UnicodeNonNative90OwnerGlobalOlnlySubsetFilter	= DynamicSystemTableCharBcp90ForGlobalOnly,
		CommandSystemTableBcp80UnicodeNonNative90OwnerLightweightSubsetFilter	= DynamicSystemTableCharBcp90ForLightweight,

		// SqlServerSnapshotProvider's non-article objects
		CMD_TYPE_DEFAULT					= SqlScript,
		CMD_TYPE_CREATE_DEFAULT				= Default,
		CMD_TYPE_CREATE_RULE				= Rule,
		CMD_TYPE_CREATE_TYPE				= UserDefinedDataType,
		CMD_TYPE_CREATE_UDT					= ClrUserDefinedDataType,
		CMD_TYPE_CREATE_ASSEMBLY			= Assembly,
		CMD_TYPE_CREATE_XMLSCHEMACOLLECTION	= XmlSchemaCollection,
		CMD_TYPE_CREATE_PARTITIONFUNCTION	= PartitionFunction,
		CMD_TYPE_CREATE_PARTITIONSCHEME		= PartitionScheme,
		CMD_TYPE_CREATE_FULLTEXTCATALOG		= FullTextCatalogue,
		CMD_TYPE_DROP_UDDTRULEDFLT			= DropPreYukonDependentObject,
		CMD_TYPE_DROP_SCHEMAANDARTICLE		= DropYukonDependentObject,
		CMD_TYPE_EXTPROP					= ExtendedPropertiesScript
	}

	/// <summary>
	/// Defines the replication type.
	/// </summary>
	public enum ReplicationType
	{
		/// <summary>
		/// Transactional and Snapshot are both 1, so a stored 1 cannot say which one was set.
		/// </summary>
		Transactional = 1,  //While there is an implicit mapping from 
		                    // ReplicationType.Snapshot to ReplicationType.Transactiona, we preserve the integer 
		                    // value for backward compatibility
		Snapshot = 1,
		Merge = 2
	}

	public enum SecurityMode
	{
		/// <summary>
		/// Standard is 0 and therefore the default. Each long-named alias equals its short name.
		/// </summary>
		Standard,
		Integrated,
		SqlServerAuthentication = Standard,
		IntegratedSecurity = Integrated
	}

	/// <summary>
	/// Defines the possible status conditions.
	/// </summary>
	internal enum SnapshotStatus
	{
		// 0 means the snapshot is not ready.
		SnapshotNotReady = 0,
		
		// 1 means the snapshot is ready for use.
		SnapshotReady = 1,
		
		// 2 means the snapshot is obsolete, but has not expired.
		SnapshotObsolete,
		
		// 3 means the snapshot has expired and now resides on
		// timed storage or has been deleted.
		SnapshotExpired,

		/// <summary>
		/// The aliases keep the 0-3 codes, so stored status values read the same under either name.
		/// </summary>
		NotAvailable = SnapshotNotReady,
		Available = SnapshotReady,
		ExpiredForOutOfDateSubscribers = SnapshotObsolete,
		ExpiredForAllSubscribers = SnapshotExpired,
	}

	/// <summary>
	/// Defines the subscription options.
	/// </summary>
	public enum SubscriptionOptions
	{
		/// <summary>
		/// Push is 0 and therefore default(SubscriptionOptions).
		/// </summary>
		Push,
		Pull,
		Anonymous,
		Lightweight
	}

	/// <summary>
	/// Defines the subscription initialization options.
	/// </summary>
	internal enum SynchronizationMethod
	{
		/// <summary>
		/// Counting starts at 1, so None is 2, not 0, and 0 is not a defined method. Concurrent is
		/// 6.
		/// </summary>
		Automatic = 1,
		None,
		ReplicationSupportOnly,
		InitializeWithBackup,
		InitializeFromLSN,
		Concurrent
	}

	/// <summary>
	/// Specifies the level of validation needed.
	/// </summary>
	public enum ValidateType
	{
		/// <summary>
		/// Values run 0-6 in declaration order, and NoValidation (0) is the default.
		/// </summary>
		NoValidation,
		RowCountOnly,
		RowCountAndChecksum,
		// No accuracy
		FastRowCountOnly,
		// No accuracy
		FastRowCountAndChecksum,
		RowCountAndBinaryChecksum,
		// No accuracy
		FastRowCountAndBinaryChecksum,
	}
	#endregion
}
