/*
 * Defines the integer codes for publication, subscription and article state, publication and
 * article option flags, command and schema-scripting options, pre-creation actions, compatibility
 * levels, merge article state and initial sync method. The enums marked Flags are combined with |
 * and tested bitwise; the rest are single values. Every member has an explicit value, so moving
 * lines changes nothing, but renumbering a member changes its code.
 */
using System;

namespace Microsoft.SqlServer.Replication
{
	internal enum State : int
	{
		Inactive	= 0,
		Active		= 1
	};

	internal enum SubscriptionState : int
	{
		Inactive	= 0,
		Subscribed	= 1,
		Active		= 2,
		Initiated	= 3
	};

	internal enum PublicationType : int
	{
		Transactional = 0,
		Snapshot = 1,
		Merge = 2
	};

	/// <summary>
	/// Each member is one bit. The values jump from 262144 (1 &lt;&lt; 18) to 2097152 (1 &lt;&lt;
	/// 21), so bits 19 and 20 have no name. AllowPush | AllowPull gives 3, and a value carrying an
	/// unnamed bit prints as a plain number.
	/// </summary>
	[FlagsAttribute]
	internal enum PublicationAttributes
	{
		None                                = 0,
		AllowPush                           = 1,
		AllowPull                           = 2,
		AllowAnonymous                      = 4,
		InternetEnabled                     = 8,
		ImmediateSync                       = 16,
		IndependentAgent                    = 32,
		SnapshotInDefaultFolder             = 64,
		CompressSnapshot                    = 128,
		AllowSubscriptionCopy               = 256,
		AllowSynchronousTransactions        = 512,
		AutomaticGenerateSyncProcedures     = 1024,
		CentralizedConflicts                = 2048,
        InActiveDirectory                   = 4096,
        AllowQueuedTransactions             = 8192,
        AllowDtsTransformation              = 16384,
        DynamicFilters                      = 32768,
        KeepPartitionChanges                = 65536,
        AllowSyncToAlternate                = 131072,
        HasDownloadonlyArticles             = 262144,
        EnabledForPeerToPeer                = 2097152
	};

	/// <summary>
	/// Several members are unions of others rather than single bits: 3 = 1 | 2, 7 = 1 | 2 | 4, 96 =
	/// 32 | 64, and the indexed-view members add 256 (263 = 256 | 7, 320 = 256 | 64). So
	/// HasFlag(ManualFilterProc) is also true for TableBased (10 = 8 | 2).
	/// AggregateSchemaOnly.HasFlag(ProcSchemaOnly) is true, but the reverse is false.
	/// </summary>
	[FlagsAttribute]
	internal enum ArticleOptions
	{
		LogBased                        = 1,
		ManualFilterProc                = 2,
		LogBasedManualFilterProc        = 3,
		ManualSyncView                  = 4,
		LogBasedManualSyncView          = 5,
		LogBasedManualBoth              = 7,
		ProcExecution                   = 8,
		SerializableProcExecution       = 24,
		TableBased                      = 10,
		ProcSchemaOnly                  = 32,
		ViewSchemaOnly                  = 64,
		FunctionSchemaOnly              = 128,
		AggregateSchemaOnly             = 96,
		IndexedView                     = 256,
		IndexedViewLogBased             = 257,
		IndexedViewLogBasedManualFilterProc = 259,
		IndexedViewLogBasedManualSyncView   = 261,
		IndexedViewLogBasedManualBoth       = 263,
		IndexedViewSchemaOnly               = 320,
	};

	/// <summary>
	/// No member is zero, so default(CommandOptions) matches no name; the bits start at 8.
	/// </summary>
	[FlagsAttribute]
	internal enum CommandOptions
	{
		IncludeInsertColumnNames    = 8,
		BinaryParameters            = 16,
		ParameterizedStatement      = 32,
        DtsHorizontalPartition      = 64
	};

	/// <summary>
	/// Bit i of the mask is the member (1 &lt;&lt; i), and DisableScripting and None both name the
	/// empty mask.
	/// </summary>
	[FlagsAttribute]
	internal enum CreationScriptOptions : int
	{
		DisableScripting                          = 0,
		None                                      = DisableScripting,
		PrimaryObject                             = (1 << 0),
		CustomProcedures                          = (1 << 1),
		Identity                                  = (1 << 2),
		KeepTimestamp                             = (1 << 3),
		ClusteredIndexes                          = (1 << 4),
		UserDefinedTypesToBaseTypes               = (1 << 5),
		NonClusteredIndexes                       = (1 << 6),
		DriPrimaryKey                             = (1 << 7),
		UserTriggers                              = (1 << 8),
		DriForeignKeys                            = (1 << 9),
		DriChecks                                 = (1 << 10),
		DriDefaults                               = (1 << 11),
		Collation                                 = (1 << 12),
		ExtendedProperties                        = (1 << 13),
		DriUniqueKeys                             = (1 << 14),
		PrimaryKeyUniqueKeyAsConstraints          = (1 << 15),
		MarkReplicatedCheckConstraintsAsNotForReplication =(1 << 16),
		MarkReplicatedForeignKeyConstraintsAsNotForReplication = (1 << 17),
        FileGroups                                = (1 << 18),
        TablePartitioningScheme                   = (1 << 19),
        IndexPartitioningSchemes                  = (1 << 20),
        Statistics                                = (1 << 21),
        DefaultBindings                           = (1 << 22),
        RuleBindings                              = (1 << 23),
        FullTextIndex                             = (1 << 24),
        NoXmlSchemaCollections                    = (1 << 25),
        XmlIndexes                                = (1 << 26),
        Schema                                    = (1 << 27),
        XmlToNText                                = (1 << 28),
        MaxTypesToMatchingNonMaxTypes             = (1 << 29),
        Permissions                               = (1 << 30),
        /// <summary>
        /// 1 &lt;&lt; 31 overflows int, so it needs unchecked and yields int.MinValue. Any mask
        /// containing this bit compares below zero.
        /// </summary>
        AttemptToDropNonArticleDependencies       = unchecked(1 << 31)
    };

    internal enum PreCreationOption
    {
        None = 0,
        Drop = 1,
        Delete = 2,
        Truncate = 3
    };

	/// <summary>
	/// Values rise with each named level, so levels order numerically, e.g. Version80SP3 (60) &lt;
	/// Version90 (90). Shiloh and Yukon are aliases of 40 and 90.
	/// </summary>
	internal enum PublicationCompatibilityLevel
	{
		Version70					= 10,		
		Version70SP1				= 20,
		Version70SP2				= 30,
		Version70SP3				= 35,
		Version80					= 40,
		Version80SP1				= 50,
		Version80SP3				= 60,
		Version90					= 90,
		Shiloh						= Version80,
		Yukon						= Version90
	};	

	/// <summary>
	/// Codes 3 and 4 have no name here.
	/// </summary>
	internal enum MergeArticleState
	{
		Unsynchronized  = 1,
		Active			= 2,
		NewInactive		= 5,
		NewActive		= 6,
	};

    internal enum InitialSyncType
    {
        BcpNative         = 0,
        BcpChar           = 1,
        None              = 2,
        ConcurrentNative  = 3,
        ConcurrentChar    = 4
    }
}
