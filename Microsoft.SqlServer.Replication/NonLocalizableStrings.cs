/*
 * Gathers the fixed text and numbers the replication code shares: agent parameter names, publisher
 * and object type names, default values and allowed ranges for settings, snapshot file names and
 * extensions, merge system table names, and ready-made T-SQL statements. None of it runs by
 * itself; other code reads these members, and because most are const, C# copies their values into
 * each caller at compile time. cNullSingleByte and cSnapshotDotCab are static fields instead, so
 * every reader shares one instance. Several T-SQL strings hold {0} and {1} placeholders and must
 * be filled by composite formatting before they reach a server.
 */
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Runtime.InteropServices;

namespace Microsoft.SqlServer.Replication
{
    /// <summary>
    /// Holds only constant text with no placeholders. The private constructor at the end keeps
    /// outside code from creating an instance, so members are reached only through the type name.
    /// </summary>
    internal class NonLocalizableStrings
    {
		/// <summary>
		/// Publisher, distributor and subscriber each get the same five names: server, security
		/// mode, login, password and encrypted password. Publisher and distributor also carry a
		/// database name.
		/// </summary>
		public const string cPublisherParam								= @"Publisher";
		public const string cPublisherSecurityModeParam					= @"PublisherSecurityMode";
		public const string cPublisherLoginParam						= @"PublisherLogin";
		public const string cPublisherPasswordParam						= @"PublisherPassword";
        public const string cPublisherEncryptedPasswordParam            = @"PublisherEncryptedPassword";
		public const string cPublisherDBParam							= @"PublisherDB";
		public const string cPublicationParam							= @"Publication";
		public const string cDistributorParam							= @"Distributor";
		public const string cDistributionDBParam						= @"DistributionDB";
		public const string cDistributorSecurityModeParam				= @"DistributorSecurityMode";
		public const string cDistributorLoginParam						= @"DistributorLogin";
		public const string cDistributorPasswordParam					= @"DistributorPassword";
        public const string cDistributorEncryptedPasswordParam          = @"DistributorEncryptedPassword";        
		public const string cSubscriberParam							= @"Subscriber";
		public const string cSubscriberSecurityModeParam				= @"SubscriberSecurityMode";
		public const string cSubscriberLoginParam						= @"SubscriberLogin";
		public const string cSubscriberPasswordParam					= @"SubscriberPassword";
        public const string cSubscriberEncryptedPasswordParam           = @"SubscriberEncryptedPassword";
		public const string cReplicationTypeParam						= @"ReplicationType";
		public const string cMaxBcpThreadsParam							= @"MaxBcpThreads";
		public const string cBcpBatchSizeParam							= @"BcpBatchSize";
		public const string cRowDelimiterParam							= @"RowDelimiter";
		public const string cFieldDelimiterParam						= @"FieldDelimiter";
		public const string c70SubscribersParam                         = @"70Subscribers";
		public const string cProfileNameParam							= @"ProfileName";
		public const string cDynamicFilterLoginParam					= @"DynamicFilterLogin";
		public const string cDynamicFilterHostNameParam					= @"DynamicFilterHostName";
		public const string cDynamicSnapshotLocationParam				= @"DynamicSnapshotLocation";
		public const string cStartQueueTimeoutParam						= @"StartQueueTimeout";
		public const string cOutputParam								= @"Output";
		public const string cOutputVerboseLevelParam					= @"OutputVerboseLevel";
		public const string cLoginTimeoutParam							= @"LoginTimeout";
		public const string cQueryTimeoutParam							= @"QueryTimeout";
		public const string cHistoryVerboseLevelParam					= @"HistoryVerboseLevel";
		public const string cMaxNetworkOptimizationParam				= @"MaxNetworkOptimization";
		public const string cTaskIdParam								= @"TaskId";
		public const string cPacketSizeParam							= @"PacketSize";
		public const string cDefinitionFileParam						= @"DefinitionFile";
		public const string cCancelPointNameParam						= @"CancelPointName";
		public const string cPublisherTypeParam							= @"PublisherType";
		public const string cManagedAgentParam							= @"ManagedAgent";
		public const string cUnmanagedAgentParam    					= @"UnmanagedAgent";
		public const string cXJOBIDParam								= @"XJOBID";
		public const string cXJOBNAMEParam								= @"XJOBNAME";
		public const string cXSTEPIDParam								= @"XSTEPID";
		public const string cXSUBSYSTEMParam							= @"XSUBSYSTEM";
		public const string cXSERVERParam								= @"XSERVER";
		public const string cXDATABASEParam								= @"XDATABASE";
		public const string cXCMDLINEParam								= @"XCMDLINE";
		public const string cXCANCELEVENTParam							= @"XCancelEventHandle";
		public const string cUsePerArticleContentsViewParam				= @"UsePerArticleContentsView";
		public const string cOnetimeDynamicSnapshotParam				= @"OnetimeDynamicSnapshot";
		public const string cForceOdbcBcpParam							= @"ForceOdbcBcp";
		public const string cForceOleDbBcpParam							= @"ForceOleDbBcp";
		public const string cNoBcpDataParam								= @"NoBcpData";
		public const string cDisableAdaptiveTableLockingParam			= @"DisableAdaptiveTableLocking";
		public const string cDeadlockSimulationSequenceParam			= @"DeadlockSimulationSequence";
		public const string cScriptingTargetServerVersionParam			= @"ScriptingTargetServerVersion";
		public const string cNoViewDependenciesRefreshParam				= @"NoViewDependenciesRefresh";
        public const string cPrefetchTablesParam                        = @"PrefetchTables";
        public const string cPrefetchViewsParam                         = @"PrefetchViews";
        public const string cPrefetchStoredProceduresParam              = @"PrefetchStoredProcedures";
        public const string cPrefetchUserDefinedFunctionsParam          = @"PrefetchUserDefinedFunctions";
		public const string cPrefetchUserDefinedAggregatesParam			= @"PrefetchUserDefinedAggregates";
		public const string cDoBcpStressParam							= @"DoBcpStress";
		public const string cUseExceptionBasedWorkerThreadsParam		= @"UseExceptionBasedWorkerThreads";
		public const string cDeferFullTextIndexCreationParam			= @"DeferFullTextIndexCreation";
		public const string cArticleDependenciesAnalysisMethodParam = @"ArticleDependenciesAnalysisMethod";
		public const string cDisableViewDepenedenciesReevaluationParam	= @"DisableViewDependenciesReevaluation";
		public const string cDisableFunctionDependenciesReevaluationParam = @"DisableFunctionDependenciesReevaluation";
		public const string cEnableStoredProcedureDependenciesReevaluationParam = @"EnableStoredProcedureDependenciesReevaluation";

        public const string cPublisherTypeMSSQL                         = @"MSSQLSERVER";
        public const string cPublisherTypeOracle                        = @"ORACLE";
        public const string cPublisherTypeOracleGateway                 = @"ORACLE GATEWAY";

		/// <summary>
		/// Object kinds as SMO spells them. The cSqlServerObjectType group further down names some
		/// of the same kinds differently, for example StoredProcedure here against Procedure there,
		/// and UserDefinedFunction against Function, while Table and View match.
		/// </summary>
		public const string cSmoObjectTypeTable							= @"Table";
		public const string cSmoObjectTypeView							= @"View";
		public const string cSmoObjectTypeStoredProcedure				= @"StoredProcedure";
		public const string cSmoObjectTypeFunction						= @"UserDefinedFunction";
		public const string cSmoObjectTypeAggregate						= @"UserDefinedAggregate";
		public const string cSmoObjectTypeRule							= @"Rule";
		public const string cSmoObjectTypeDefault						= @"Default";
		public const string cSmoObjectTypeUserDefinedDataType			= @"UserDefinedDataType";
		public const string cSmoObjectTypeClrUserDefinedDataType		= @"UserDefinedType";
		public const string cSmoObjectTypeXmlSchemaCollection			= @"XmlSchemaCollection";

		public const string cSmoTargetServerVersion70					= @"Version70";
		public const string cSmoTargetServerVersion80					= @"Version80";
		public const string cSmoTargetServerVersion90					= @"Version90";
		public const string cSmoTargetServerPublisherVersion			= @"PublisherVersion";

		public const string cSqlServerObjectTypeTable					= @"Table";
		public const string cSqlServerObjectTypeView					= @"View";
		public const string cSqlServerObjectTypeStoredProcedure			= @"Procedure";
		public const string cSqlServerObjectTypeFunction				= @"Function";
		public const string cSqlServerObjectTypeAggregate				= @"Aggregate";

        /// <summary>
        /// Private, so no instance can be built outside the class.
        /// </summary>
        private NonLocalizableStrings()
        {
        } // NonLocalizableStrings
    } // NonLocalizableStrings

	/// <summary>
	/// ComVisible(false) keeps this type hidden from COM clients even if the assembly as a whole is
	/// exposed to COM.
	/// </summary>
	[ComVisible(false)]
	internal class Constants
    {
	    /// <summary>
	    /// One array holding a single zero byte. Being static, the same instance is handed to every
	    /// reader, so its contents are shared by all of them.
	    /// </summary>
	    internal static byte[]			cNullSingleByte				= new byte[1];

        //
		// text length constants
		//

		internal const int				cUnicodeCharWidth				= 2;

        //
        // DB(M) commandline/registry default values
        //
        internal const int              cDefaultLoginTimeout            = 15;
        internal const int              cDefaultQueryTimeout            = 30;
        internal const int              cDefaultMaxBcpThreads           = 1;
        internal const int              cDefaultBcpBatchSize            = 100000;
        /// <summary>
        /// Both defaults are verbatim strings, so each backslash-n is two characters rather than a
        /// line break. Each delimiter is therefore nine characters long, one under
        /// cMaxBcpDelimiterLength.
        /// </summary>
        internal const string           cDefaultRowDelimiter            = @"\n<,@g>\n";
        internal const string           cDefaultFieldDelimiter          = @"\n<x$3>\n";
        internal const string           cDefaultLogin                   = @"sa";
        internal const int              cDefaultStartQueueTimeout       = 0;
		/// <summary>
		/// Both defaults sit inside the ranges declared further down: history level 2 within 0 to
		/// 3, and output level 1 within 0 to 2.
		/// </summary>
		internal const int				cDefaultHistoryVerboseLevel		= 2;
		internal const int				cDefaultOutputVerboseLevel		= 1;
        internal const int              cDefaultPacketSize              = 8192;

		internal const int				cDefaultHistoryQueueSize			= 20;
		internal const int				cDefaultHistoryTryEnqueueTimeout	= 10000;

		internal const int				cDefaultInitialWorkItemQueueSize	= 30;

		internal const int				cTypicalTSQLBatchSizeUpperBound		= 2048;

		internal const int				cMinStartQueueTimeout				= 300;
		internal const int				cMaxBcpDelimiterLength				= 10;

		/// <summary>
		/// Bounds for the packet size; the default of 8192 above lies between them.
		/// </summary>
		internal const int				cMinPacketSize						= 512;
		internal const int				cMaxPacketSize						= 32767;

		/// <summary>
		/// Declared as byte, the same type MessageTag uses for each verbose level it stores, so
		/// these bounds compare with a tag's levels without conversion.
		/// </summary>
		internal const byte				cMinHistoryVerboseLevel				= 0;
		internal const byte				cMaxHistoryVerboseLevel				= 3;

		internal const byte				cMinOutputVerboseLevel				= 0;
		internal const byte				cMaxOutputVerboseLevel				= 2;

        internal const int              cMaxUnpackedStringCharLen       = 128;
        internal const int              cMaxPackedStringByteLen         = 1050;
        /// <summary>
        /// Derived instead of written out: 1050 bytes divided by 2 bytes per character gives 525
        /// characters. Integer division would drop a last odd byte if the byte limit were made odd.
        /// </summary>
        internal const int              cMaxPackedStringCharLen         = cMaxPackedStringByteLen / cUnicodeCharWidth;

        //
        // Snapshot constants
        //
        internal const int              cDeadlockRetryDelay             = 5000;

		internal const int				cMaxFileNameLen					= 30;

        /// <summary>
        /// 65536 is 2 to the 16th.
        /// </summary>
        internal const int              cMaxDefinitionFileSize          = 65536;

		/// <summary>
		/// Static rather than const, so the value is read at run time and cannot be used as a
		/// switch case label or attribute argument.
		/// </summary>
		internal static string			cSnapshotDotCab					= "snapshot.cab";
		internal const string			cSnapshotDotPre					= "snapshot.pre";

        /// <summary>
        /// sysname is nvarchar(128) in SQL Server, so 128 counts characters. With cUnicodeCharWidth
        /// of 2 that is 256 bytes.
        /// </summary>
        internal const int              cSysnameWidth                   = 128;
        internal const int              cTranSequenceNumLen             = 16;
        internal const int              cTranSequenceNumDataLen         = 14;
        internal const int              cTranSequenceNumDataLenVer6     = 12;
        internal const int              cSchemaTextSize                 = 2000;
        internal const int              cQualifiedIdentifierWidth       = 517;
        internal const int              cHistoryMessageLength           = 255;
        internal const int              cStartTimeStringLength          = 25;
        internal const int              cFilePathFieldLength            = 255;
        internal const int              cReplCommandLength              = 1024;
        /// <summary>
        /// 512 equals 1024 divided by cUnicodeCharWidth. Unlike cMaxPackedStringCharLen it is
        /// written as a literal, so nothing recomputes it if cReplCommandLength changes.
        /// </summary>
        internal const int              cReplCommandCharLength          = 512;
        internal const int              cTypeCodeLength                 = 2;

        /// <summary>
        /// Every extension below keeps its leading dot, so it can be appended straight to a base
        /// file name.
        /// </summary>
        internal const string           cSchFileExtension               = ".sch";

        internal const string           cIdxFileExtension               = ".idx";

        internal const string           cDriFileExtension               = ".dri";

        internal const string           cTrgFileExtension               = ".trg";

        internal const string           cXppFileExtension               = ".xpp";

        internal const string           cBcpFileExtension               = ".bcp";

        internal const string           cSqlFileExtension               = ".sql";

		internal const string			cCftFileExtension				= ".cft";
		internal const string			cPreFileExtension				= ".pre";
		/// <summary>
		/// A complete file name, not an extension like its neighbours, so it is not appended to a
		/// base name.
		/// </summary>
		internal const string			cDynsnapValidationToken			= "dynsnapvalidation.tok";
		internal const string			cFtxFileExtension				= ".ftx";

		/// <summary>
		/// Every base table name here has at least one counterpart carrying 90. MSmerge_contents
		/// has two, _forall and _forglobal, and those suffixes reappear in the BCP file names
		/// 90_forall.bcp and 90_forglobal.bcp.
		/// </summary>
		internal const string			cMSmerge_contents				= "MSmerge_contents";
		internal const string			cMSmerge_genhistory				= "MSmerge_genhistory";
		internal const string			cMSmerge_tombstone				= "MSmerge_tombstone";
		internal const string			csysmergesubsetfilters			= "sysmergesubsetfilters";
		internal const string			cMSmerge_contents90_forall		= "MSmerge_contents90_forall";
		internal const string			cMSmerge_contents90_forglobal	= "MSmerge_contents90_forglobal";
		internal const string			cMSmerge_genhistory90			= "MSmerge_genhistory90";
		internal const string			cMSmerge_tombstone90			= "MSmerge_tombstone90";
		internal const string			csysmergesubsetfilters90		= "sysmergesubsetfilters90";
		internal const string			c90foralldotbcp					= "90_forall.bcp";
		internal const string			c90forglobaldotbcp				= "90_forglobal.bcp";
		internal const string			cMSmerge_rowtrack				= "MSmerge_rowtrack";
		internal const string			cMSmerge_rowtrack90				= "MSmerge_rowtrack90";
		internal const string			c90dotbcp						= "90.bcp";
		internal const string			cConcurrentSnapshotPrimaryKeyIndexPrefix = @"MSCCSPK_";

		/// <summary>
		/// 4 is the length of each of ins_, upd_ and del_ below, so skipping that many characters
		/// from the front of such a trigger name skips the prefix.
		/// </summary>
		internal const int				cMergeTriggerPrefixLength						= 4;
		internal const int				cMergeTriggerArticleGuidSuffixLength			= 32;

		internal const string			cMergeInsertTriggerPrefix						= @"ins_";
		internal const string			cMergeUpdateTriggerPrefix						= @"upd_";
		internal const string			cMergeDeleteTriggerPrefix						= @"del_";
		internal const string			cMergeYukonTriggerPrefix						= @"MSmerge_";

		/// <summary>
		/// 8 is the length of MSmerge_. The length is written by hand, so changing the prefix text
		/// means changing this number too.
		/// </summary>
		internal const int				cMergeYukonTriggerPrefixLength					= 8;

		internal const string			cReplIdentityRangeCheckConstraintPrefix			= @"repl_identity_range_";
		/// <summary>
		/// 20 is the length of repl_identity_range_. As with the trigger prefixes, nothing computes
		/// it from the string, so both must change together.
		/// </summary>
		internal const int				cReplIdentityRangeCheckConstraintPrefixLength	= 20;

		// Column name in the Oracle sync subscription table.
		public const string cSyncStat										= "SYNCSTAT";

		internal const int				cShilohSP1BuildNumber							= 384;
		internal const int				cShilohSP2BuildNumber							= 534;
		internal const int				cShilohSP3BuildNumber							= 714;

		/// <summary>
		/// A regular string literal, so it holds a real carriage return and line feed, unlike the
		/// verbatim delimiter defaults in this class.
		/// </summary>
		internal const string			cNewLine							= "\r\n";

        internal const string           cdbo              				= "dbo";

		internal const int				cJobIDStringLength									= 34;
		internal const int				cJobIDByteLength									= 16;

		private Constants()
		{
		}
	} // Constants

	/// <summary>
	/// Holds T-SQL text. Strings containing {0} or {1} are composite format templates whose
	/// arguments are inserted verbatim, so any identifier quoting or string-literal quoting must
	/// already be present in the arguments.
	/// </summary>
	internal class TSqlQueries
	{
		public const string cEmptyBatch = "";

		/// <summary>
		/// Concatenating constant strings yields another constant. Every piece but the last ends
		/// with a space, so the seven SET statements stay separated within one batch.
		/// </summary>
		public const string cSetIVCCIOptions =	"SET ARITHABORT ON " + 
												"SET NUMERIC_ROUNDABORT OFF " + 
												"SET ANSI_WARNINGS ON " + 
												"SET CONCAT_NULL_YIELDS_NULL ON " + 
												"SET QUOTED_IDENTIFIER ON " + 
												"SET ANSI_NULLS ON " + 
												"SET ANSI_PADDING ON";

		public const string cSetQuotedIdentifierOn =	@"SET QUOTED_IDENTIFIER ON";
		public const string cSetQuotedIdentifierOff =	@"SET QUOTED_IDENTIFIER OFF";
		public const string cSetAnsiNullsOn =			@"SET ANSI_NULLS ON";
		public const string cSetAnsiNullsOff =			@"SET ANSI_NULLS OFF";
		public const string cSpMsHelpProfile =			@"sp_MShelp_profile";

		/// <summary>
		/// Carriage return and line feed on both sides put go on a line of its own. The SMO
		/// delimiter below is uppercase and has no leading line break, so the two strings do not
		/// match each other's text.
		/// </summary>
		public const string cBatchDelimiter =				"\r\ngo\r\n";
		public const string cSmoScriptingBatchDelimiter =	"GO\r\n";

		/// <summary>
		/// Same text as cSetAnsiNullsOn and cSetAnsiNullsOff above, under names that differ only in
		/// letter case.
		/// </summary>
		public const string cSetANSINullsOn =				"SET ANSI_NULLS ON";
		public const string cSetANSINullsOff =				"SET ANSI_NULLS OFF";

		/// <summary>
		/// WHERE 1 = 2 returns no rows. TABLOCK takes a table-level lock without reading data, and
		/// HOLDLOCK keeps that lock until the enclosing transaction ends, so this only has a
		/// lasting effect inside an open transaction.
		/// </summary>
		public const string cLockTable = "SELECT * FROM {0} WITH (TABLOCK HOLDLOCK) WHERE 1 = 2";

		/// <summary>
		/// Two statements in one batch, separated by the semicolon: the isolation level is set
		/// first, then the transaction opens under it.
		/// </summary>
		public const string cBeginTransaction = "SET TRANSACTION ISOLATION LEVEL READ COMMITTED;BEGIN TRANSACTION";
		public const string cCommitTransaction = "COMMIT TRANSACTION";
		public const string cForceCommitTransaction = "WHILE (@@TRANCOUNT > 0) COMMIT TRANSACTION";
		/// <summary>
		/// The guard avoids the error a ROLLBACK raises when no transaction is open. In SQL Server
		/// one ROLLBACK undoes all nesting levels, so no loop is needed here.
		/// </summary>
		public const string cRollbackTransaction = "IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION";

		public const string cDropView = "DROP VIEW {0}";
		/// <summary>
		/// {0} goes to OBJECT_ID as a string expression, so it must arrive as a quoted literal,
		/// while {1} is the identifier for DROP VIEW. Type 'V' limits the check to views, so an
		/// object of another kind with that name is not dropped.
		/// </summary>
		public const string cDropViewWithExistenceCheck = "IF OBJECT_ID({0}, 'V') IS NOT NULL DROP VIEW {1}";

		public const string cTimestampTypeName = "timestamp";
		public const string cBinaryTypeName = "binary";
		public const string cNVarCharTypeName = "nvarchar";
		public const string cVarCharTypeName = "varchar";
		public const string cVarBinaryTypeName = "varbinary";
		public const string cNTextTypeName = "ntext";
		public const string cTextTypeName = "text";
		public const string cImageTypeName = "image";
		public const string cXmlTypeName = "xml";

		public const string cSys = "sys";
		public const string cSpMsDropFKReferencingArticle = "exec dbo.sp_MSdropfkreferencingarticle @destination_object_name = {0}, @destination_owner_name = {1}";
		/// <summary>
		/// System objects have negative object IDs in SQL Server, so the test passes only when that
		/// procedure exists as a system object. If it is absent, OBJECT_ID gives NULL, the
		/// comparison is not true, and the EXEC is skipped.
		/// </summary>
		public const string cSpMsDropFKReferencingArticleOnlyIfRestoreAvailable = "if object_id('sys.sp_MSrestoresavedforeignkeys') < 0 exec sys.sp_MSdropfkreferencingarticle @destination_object_name = {0}, @destination_owner_name = {1}";
		/// <summary>
		/// CREATE SCHEMA must begin its own batch in SQL Server, so this text cannot follow other
		/// statements in the same batch.
		/// </summary>
		public const string cCreateSchema = "CREATE SCHEMA {0}";

		/// <summary>
		/// Single-letter object type codes as used in sys.objects.type. That column is char(2), so
		/// a fetched value may carry a trailing space that has to be trimmed before comparing.
		/// </summary>
		public const string cCheckTypeCode = "C";
		public const string cDefaultTypeCode = "D";
	}
}
