/*
 * Defines the catalogue of replication agent messages as static TaggedStringResource fields. Each
 * field pairs a numeric id with a message target, a three-entry verbose-level array, a status and,
 * for managed messages, a key string. Each id is a range base plus an offset. Fields in the native
 * id ranges use the four-argument form and carry no key. The class also holds a ResourceManager
 * over the executing assembly's ReplAgentCore resources and a Cache wrapping a native string
 * loader, whose GetObject turns an int key into a format string. C# runs static initializers in
 * textual order, so the level arrays and the cache are built before any resource field that reads
 * them; GetTaggedStringResource maps an OCI_ field's name back to the field, falling back to
 * UnhandledException.
 */
using System.Resources;
using System.Reflection;
using System.Collections;


namespace Microsoft.SqlServer.Replication {
	/// <summary>
	/// <b>StringResources</b> provides objects for easily storing, organizing, and accessing
	/// string resources.
	/// </summary>
	internal class StringResources {
		//==================================================================================
		private const int cMicrosoftSqlServerReplicationBase = 50000;
		/// <summary>
		/// The invalid-parameter fields below take offsets 1 through 23, giving ids 51001 to 51023.
		/// Each base sits 1000 above the previous one, so an offset of 1000 or more would reach the
		/// next block's range.
		/// </summary>
		private const int cInvalidParamBase = 51000; // Top-level invalid-parameter resources.
		/// <summary>
		/// Offsets 1 through 18 are used below, giving ids 52001 to 52018; offset 2 (52002) is
		/// UnhandledException, the fallback of GetTaggedStringResource.
		/// </summary>
		private const int cCommonBase = 52000; // Top-level common resources.
		/// <summary>
		/// The fields below use offsets 1 through 27, then 37 for
		/// TotalArticleObjectDependenciesAnalysisTime, so ids 53028 to 53036 hold no field in this
		/// class.
		/// </summary>
		private const int cInformationalBase = 53000; // Top-level informational (and some progress) resources.
		/// <summary>
		/// Offsets 1 through 128 are used below, giving ids 54001 to 54128, well under the 55000
		/// boundary of the next block.
		/// </summary>
		private const int cSnapshotBase = 54000; // Top-level snapshot-specific resources.
		/// <summary>
		/// Ids 55001 to 55014 are built from this base below.
		/// </summary>
		private const int cUnexpectedErrorBase = 55000; // Top-level unexpected-error resources.
		/// <summary>
		/// The OCI_ fields below take their ids from cNativeRECF_OCI (40000), so their ids fall in
		/// the native ranges, not in the block starting at 56000.
		/// </summary>
		private const int cOciBase = 56000; // Top-level OCI (Oracle publishing) resources.
		/// <summary>
		/// Holds the same value as cNativeRECF_GENL, so native ids start at 20000, below the
		/// managed bases, which start at 51000.
		/// </summary>
		private const int cNativeRECF = 20000; // All resources loaded using the native cache.
		/// <summary>
		/// The REPL_ fields use offsets 38, 85, 126, 139, 140 and 141 from this base, giving ids
		/// 20038 through 20141.
		/// </summary>
		private const int cNativeRECF_GENL = 20000; // General native resources ("a++++" IDs).
		/// <summary>
		/// Native bases step by exactly 1000 from 20000 up to 40000, one per module letter in the
		/// trailing comments, so an offset must stay below 1000 to remain inside its module's
		/// block.
		/// </summary>
		private const int cNativeRECF_TL_DIST = 21000; // Distribution native resources ("b++++" IDs).
		private const int cNativeRECF_TL_LOGR = 22000; // Logreader native resources ("c++++" IDs).
		private const int cNativeRECF_RL_RECO = 23000; // RECONCILER native resources ("d++++" IDs).
		/// <summary>
		/// The INITSYNC_ fields take offsets 1 to 82 from this base, giving ids 24001 to 24082,
		/// with gaps where offsets are skipped.
		/// </summary>
		private const int cNativeRECF_CO_INIT = 24000; // Replication Initialization module native resources ("e++++" IDs).
		private const int cNativeRECF_TL_INIT = 25000; // Replication Initialization WORKER module native resources ("f++++" IDs).
		private const int cNativeRECF_PUBL = 26000; // Publisher module native resources ("g++++" IDs).
		/// <summary>
		/// REPOLE_S_SNAPSHOTNOTAVAILABLE uses offset 66 from this base, giving id 27066.
		/// </summary>
		private const int cNativeRECF_REP_INIT = 27000; // Remote procedures initialization module native resources ("h++++" IDs).
		private const int cNativeRECF_REP_UPD = 28000; // Remote procedures updated in this release native resources ("i++++" IDs).
		private const int cNativeRECF_REP_ERR = 29000; // Replication UPDATE ERROR values ("j++++" IDs).
		private const int cNativeRECF_DISTX = 30000; // Snapshot agent module native resources ("k++++" IDs).
		private const int cNativeRECF_MERGX = 31000; // Merge replication module native resources ("l++++" IDs).
		private const int cNativeRECF_RPSYNC = 32000; // Replication Algorithm Manager module native resources ("m++++" IDs).
		private const int cNativeRECF_ACTIVEX = 33000; // Active Scripting native error and warning resources ("n++++" IDs).
		private const int cNativeRECF_INITX = 34000; // Replication Initialization module APPLICATION native resources ("o++++" IDs).
		private const int cNativeRECF_DTSOLEDB = 35000; // Replication DTS OLEDB module native resources ("p++++" IDs).
		private const int cNativeRECF_TL_QRDR = 36000; // Replication Queue reader native resources ("q++++" IDs).
		private const int cNativeRECF_XPREPL_ERR = 37000; // XPREPL module native resources ("r++++" IDs).
		private const int cNativeRECF_XPREPL_INFO = 38000; // XPREPL module native resources ("s++++" IDs).
		private const int cNativeRECF_RESOLVER = 39000; // Resolver resources ("u++++" IDs).
		/// <summary>
		/// The OCI_ fields use offsets 0 to 24, so OCI_CLIENTNOTINSTALLED has id 40000 exactly and
		/// OCI_BCP_ALREADY_INITIALIZED has 40024.
		/// </summary>
		private const int cNativeRECF_OCI = 40000; // OCI resources ("x++++" IDs).

		//==================================================================================
		internal static ResourceManager resourceManager = new ResourceManager("ReplAgentCore", Assembly.GetExecutingAssembly());

		// The part suffix of the merge contents bcp messages; {0} is the part number.
		internal static string PartNumber
		{
			// Nothing is cached: each read performs a fresh lookup, so a culture change between
			// two reads yields text in the new culture.
			get
			{
				// ResourceManager.GetString returns null when neither the current culture nor its
				// fallbacks hold a resource named PartNumber, so formatting the result needs a
				// null check.
				return resourceManager.GetString("PartNumber", System.Globalization.CultureInfo.CurrentCulture);
			}
		}

		/// <summary>
		/// Declared before every resource field because static initializers run top to bottom; the
		/// wrapped loader struct keeps its NativeResourceStringLoader in a static field, shared by
		/// every copy of the struct.
		/// </summary>
		internal static Cache nativeResourceLoaderCache =
			new Cache(new CacheableNativeResourceStringLoader(new NativeResourceStringLoader()));
		//.............. evaluate messages ..............
		internal static byte[] defaultVerboseLevels = {
												   0,	// command line
												   0,	// history
												   0 	// output
											   };

		/// <summary>
		/// All three entries are nonzero: 2 for command line, 1 for history and 1 for output. Like
		/// every level array here, it must stay above the resource fields that name it, or those
		/// fields would be handed null during static construction.
		/// </summary>
		internal static byte[] informationalVerboseLevels = {
														 2,	// command line
														 1,	// history
														 1 	// output
												   	 };
		/// <summary>
		/// Only the history slot is nonzero. The timing entries such as PerfStatsHeader and
		/// TotalBcpTime pair this array with the History target.
		/// </summary>
		internal static byte[] perfStatsVerboseLevels = {
														0,	// command line
														1,	// history
														0	// output
											   		 };
		/// <summary>
		/// At 3, 2 and 2, this is the element-wise largest array in the class: in each position it
		/// is at least every other named or inline level array. For example,
		/// DeleteFileSystemObjectFailed's 1, 1, 2 stays within it.
		/// </summary>
		internal static byte[] maxVerboseLevels = {
											   3,	// command line
											   2,	// history
											   2 	// output
											   };


		// Following are resources common to all replication programs.
		public static TaggedStringResource CmdLineSyntaxError = 
				new TaggedStringResource(
					cInvalidParamBase + 1,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"CmdLineSyntaxError"
				);
		/// <summary>
		/// Id 51002 (51000 + 2). Like every invalid-parameter entry, it pairs the command-line
		/// target with the shared defaultVerboseLevels instance and Fail status.
		/// </summary>
		public static TaggedStringResource InvalidNonNegativeParameter = 
				new TaggedStringResource(
					cInvalidParamBase + 2,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidNonNegativeParameter"
				);

		/// <summary>
		/// Id 51003. The key string in the last argument repeats the field name, as in its
		/// neighbours.
		/// </summary>
		public static TaggedStringResource InvalidPositiveParameter = 
				new TaggedStringResource(
					cInvalidParamBase + 3,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidPositiveParameter"
					);
		
		/// <summary>
		/// Id 51004. Offsets in this block climb by one with no gaps up to 23.
		/// </summary>
		public static TaggedStringResource InvalidHistoryVerboseLevel = 
				new TaggedStringResource(
					cInvalidParamBase + 4,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidHistoryVerboseLevel"
					);
		
		/// <summary>
		/// Id 51005. Because it reads defaultVerboseLevels, all three channel levels are 0.
		/// </summary>
		public static TaggedStringResource InvalidOutputVerboseLevel = 
				new TaggedStringResource(
					cInvalidParamBase + 5,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidOutputVerboseLevel"
					);
		
		/// <summary>
		/// Id 51006, with the same target, levels and Fail status as the rest of the 51000 block.
		/// </summary>
		public static TaggedStringResource InvalidSecurityMode = 
				new TaggedStringResource(
					cInvalidParamBase + 6,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidSecurityMode"
					);
		
		/// <summary>
		/// Id 51007 (51000 + 7).
		/// </summary>
		public static TaggedStringResource InvalidReplicationType = 
				new TaggedStringResource(
					cInvalidParamBase + 7,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidReplicationType"
					);
		/// <summary>
		/// Id 51008. The next offset, 9, goes to InvalidLUBoundedInt32Parameter.
		/// </summary>
		public static TaggedStringResource InvalidStartQueueTimeout = 
				new TaggedStringResource(
					cInvalidParamBase + 8,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidStartQueueTimeout"
					);
		/// <summary>
		/// Id 51009.
		/// </summary>
		public static TaggedStringResource InvalidLUBoundedInt32Parameter = 
				new TaggedStringResource(
					cInvalidParamBase + 9,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidLUBoundedInt32Parameter"
					);
		/// <summary>
		/// Id 51010. It is built with the same five-argument form as every managed entry.
		/// </summary>
		public static TaggedStringResource InvalidParameterName = 
				new TaggedStringResource(
					cInvalidParamBase + 10,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidParameterName"
					);
		/// <summary>
		/// Id 51011.
		/// </summary>
		public static TaggedStringResource InvalidParameterArgument = 
				new TaggedStringResource(
					cInvalidParamBase + 11,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidParameterArgument"
					);
		/// <summary>
		/// Id 51012.
		/// </summary>
		public static TaggedStringResource StringValueTooLong = 
				new TaggedStringResource(
					cInvalidParamBase + 12,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"StringValueTooLong"
					);
		/// <summary>
		/// Id 51013, a command-line Fail entry like its neighbours.
		/// </summary>
		public static TaggedStringResource PasswordParamIsWriteOnly = 
			new TaggedStringResource(
				cInvalidParamBase + 13,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"PasswordParamIsWriteOnly"
			);
		/// <summary>
		/// Id 51014.
		/// </summary>
		public static TaggedStringResource DecryptedPasswordTooLong = 
			new TaggedStringResource(
				cInvalidParamBase + 14,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"DecryptedPasswordTooLong"
			);
		/// <summary>
		/// Id 51015. Offsets 13 to 15 form a consecutive run of password-related keys.
		/// </summary>
		public static TaggedStringResource EncryptedPasswordTooLong = 
			new TaggedStringResource(
				cInvalidParamBase + 15,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"EncryptedPasswordTooLong"
			);

		/// <summary>
		/// Id 51016.
		/// </summary>
		public static TaggedStringResource InvalidParameterValue = 
				new TaggedStringResource(
					cInvalidParamBase + 16,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidParameterValue"
					);
		/// <summary>
		/// Id 51017.
		/// </summary>
		public static TaggedStringResource StandardSecurityRequiresLogin = 
				new TaggedStringResource(
					cInvalidParamBase + 17, 
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"StandardSecurityRequiresLogin"
					);
		/// <summary>
		/// Id 51018.
		/// </summary>
		public static TaggedStringResource InvalidBooleanParameterValue = 
				new TaggedStringResource(
					cInvalidParamBase + 18, 
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidBooleanParameterValue"
					);
		/// <summary>
		/// Id 51019.
		/// </summary>
		public static TaggedStringResource InvalidPublisherType = 
				new TaggedStringResource(
					cInvalidParamBase + 19,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidPublisherType"
					);
		/// <summary>
		/// Id 51020 (51000 + 20).
		/// </summary>
		public static TaggedStringResource InvalidJobID =
				new TaggedStringResource(
					cInvalidParamBase + 20,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidJobID"
					);
		/// <summary>
		/// Id 51021.
		/// </summary>
		public static TaggedStringResource EmbeddedSpacesDisallowedInDelimiter = 
				new TaggedStringResource(
					cInvalidParamBase + 21, 
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"EmbeddedSpacesDisallowedInDelimiter"
					);
		/// <summary>
		/// Id 51022.
		/// </summary>
		public static TaggedStringResource InvalidScriptingTargetServerVersion = 
				new TaggedStringResource(
					cInvalidParamBase + 22, 
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidScriptingTargetServerVersion"
					);
		/// <summary>
		/// Id 51023, the highest id in the invalid-parameter block.
		/// </summary>
		public static TaggedStringResource InvalidArticleDependenciesAnalysisMethod = 
				new TaggedStringResource(
					cInvalidParamBase + 23, 
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.Fail, 
					"InvalidArticleDependenciesAnalysisMethod"
					);


		// Following are common resources.
		public static TaggedStringResource TopLevelUnhandledException = 
			new TaggedStringResource(
				cCommonBase + 1,
				default(MessageTarget),
				new byte[3],
				MessageStatus.Fail,
				"TopLevelUnhandledException"
			);
		/// <summary>
		/// Id 52002. GetTaggedStringResource returns this field for any name it does not recognise.
		/// </summary>
		public static TaggedStringResource UnhandledException = 
			new TaggedStringResource(
				cCommonBase + 2,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"UnhandledException"
			);
		/// <summary>
		/// Id 52003, with the same target, levels and Fail status as UnhandledException just above.
		/// </summary>
		public static TaggedStringResource UnhandledExceptionCallStack = 
			new TaggedStringResource(
				cCommonBase + 3,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"UnhandledExceptionCallStack"
			);
		/// <summary>
		/// Id 52004.
		/// </summary>
		public static TaggedStringResource InvalidDistPublisher = 
			new TaggedStringResource(
				cCommonBase + 4,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"InvalidDistPublisher"
			);
		/// <summary>
		/// Id 52005.
		/// </summary>
		public static TaggedStringResource UnquotableString = 
			new TaggedStringResource(
				cCommonBase + 5,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"UnquotableString"
				);
		/// <summary>
		/// Id 52006, paired with SqlCommandWarning at the next offset.
		/// </summary>
		public static TaggedStringResource SqlCommandError = 
			new TaggedStringResource(
				cCommonBase + 6, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"SqlCommandError"
			);
		/// <summary>
		/// Id 52007. Unlike its Fail neighbours, it carries InProgress status while keeping the
		/// command-line target and default levels.
		/// </summary>
		public static TaggedStringResource SqlCommandWarning = 
			new TaggedStringResource(
				cCommonBase + 7, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"SqlCommandWarning"
			);
		/// <summary>
		/// Id 52008.
		/// </summary>
		public static TaggedStringResource MissingRequiredParameter = 
			new TaggedStringResource(
				cCommonBase + 8, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"MissingRequiredParameter"
			);
		/// <summary>
		/// Id 52009. It uses its own inline array of 1, 1 and 2 rather than a shared one, so each
		/// channel gets a nonzero level, with output highest.
		/// </summary>
		public static TaggedStringResource DeleteFileSystemObjectFailed = 
			new TaggedStringResource(
				cCommonBase + 9, 
				MessageTarget.CommandLine, 
				new byte[]{ 1, 
					1, 
					2 }, 
				MessageStatus.Fail, 
				"DeleteFileSystemObjectFailed"
			);
		/// <summary>
		/// Id 52010.
		/// </summary>
		public static TaggedStringResource TempPathTooLong = 
			new TaggedStringResource(
				cCommonBase + 10, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"TempPathTooLong"
			);
		/// <summary>
		/// Id 52011.
		/// </summary>
		public static TaggedStringResource OSFileError = 
			new TaggedStringResource(
				cCommonBase + 11, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"OSFileError"
			);
		/// <summary>
		/// Id 52012.
		/// </summary>
		public static TaggedStringResource FCIError = 
			new TaggedStringResource(
				cCommonBase + 12, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"FCIError"
			);
		/// <summary>
		/// Id 52013.
		/// </summary>
		public static TaggedStringResource CabLimitExceeded = 
			new TaggedStringResource(
				cCommonBase + 13, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"CabLimitExceeded"
			);
		/// <summary>
		/// Id 52014.
		/// </summary>
		public static TaggedStringResource UncompressedLimitExceeded = 
			new TaggedStringResource(
				cCommonBase + 14, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"UncompressedLimitExceeded"
			);
		/// <summary>
		/// Id 52015.
		/// </summary>
		public static TaggedStringResource DefinitionFileLimitExceeded = 
			new TaggedStringResource(
				cCommonBase + 15, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"DefinitionFileLimitExceeded"
			);
		/// <summary>
		/// Id 52016. The closing parenthesis sits on the key line, unlike its neighbours; the
		/// arguments are the same kind.
		/// </summary>
		public static TaggedStringResource InvalidDefinitionFile = 
			new TaggedStringResource(
				cCommonBase + 16, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"InvalidDefinitionFile");
		/// <summary>
		/// Id 52017.
		/// </summary>
		public static TaggedStringResource UnexpectedParameterInDefinitionFile = 
			new TaggedStringResource(
				cCommonBase + 17, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"UnexpectedParameterInDefinitionFile"
			);
		/// <summary>
		/// Id 52018. It targets Output, while every other common entry built here targets
		/// CommandLine or default(MessageTarget).
		/// </summary>
		public static TaggedStringResource StatusEventHandlerTimeoutExpires = 
			new TaggedStringResource(
				cCommonBase + 18, 
				MessageTarget.Output, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"StatusEventHandlerTimeoutExpires"
			);

		// Following are informational resources.
		public static TaggedStringResource SnapshotGenerationAgentBanner = 
			new TaggedStringResource(
				cInformationalBase + 1,
				MessageTarget.History, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"SnapshotGenerationAgentBanner");
		/// <summary>
		/// Id 53002. It uses default levels and InProgress status, as most informational entries
		/// do.
		/// </summary>
		public static TaggedStringResource ConnectingToServer =
			new TaggedStringResource(
				cInformationalBase + 2, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"ConnectingToServer");
		/// <summary>
		/// Id 53003. It targets Output and carries Succeed status, a pairing that no other managed
		/// entry in this class uses.
		/// </summary>
		public static TaggedStringResource UserAbort =
			new TaggedStringResource(
				cInformationalBase + 3, 
				MessageTarget.Output, 
				defaultVerboseLevels,
				MessageStatus.Succeed, 
				"UserAbort");
		/// <summary>
		/// Id 53004. Its inline 0, 2, 0 array is a separate instance with the same values as the
		/// arrays given to DebugLoggingPlaceHolder, OciBcpQueryout, OciSnapshotBegin,
		/// OciSnapshotEnd and CycleList.
		/// </summary>
		public static TaggedStringResource SqlCommandDump =
			new TaggedStringResource(
				cInformationalBase + 4, 
				MessageTarget.CommandLine, 
				new byte[]{ 0, 
							  2, 
							  0 }, 
				MessageStatus.InProgress, 
				"SqlCommandDump");
		/// <summary>
		/// Id 53005. It targets Output and is the only entry in this class with Start status.
		/// </summary>
		public static TaggedStringResource AgentHistoryStartup =
			new TaggedStringResource(
				cInformationalBase + 5,
				MessageTarget.Output, 
				defaultVerboseLevels, 
				MessageStatus.Start, 
				"AgentHistoryStartup");
		/// <summary>
		/// Id 53006. Its inline array sets level 1 on all three channels.
		/// </summary>
		public static TaggedStringResource DependentObjectExcluded =
			new TaggedStringResource(
				cInformationalBase + 6, 
				MessageTarget.CommandLine, 
				new byte[]{ 1,
							  1, 
							  1 }, 
				MessageStatus.InProgress, 
				"DependentObjectExcluded");
		/// <summary>
		/// Id 53007.
		/// </summary>
		public static TaggedStringResource DiscoveringDependencies =
			new TaggedStringResource(
				cInformationalBase + 7, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"DiscoveringDependencies");
		/// <summary>
		/// Id 53008.
		/// </summary>
		public static TaggedStringResource WalkingDependencies =
			new TaggedStringResource(
				cInformationalBase + 8, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"WalkingDependencies");
		/// <summary>
		/// Id 53009.
		/// </summary>
		public static TaggedStringResource RetrievingPubArtInfo =
			new TaggedStringResource(
				cInformationalBase + 9, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"RetrievingPubArtInfo");
		/// <summary>
		/// Id 53010. It is the first entry to use informationalVerboseLevels (2, 1, 1).
		/// </summary>
		public static TaggedStringResource DeletedFile =
			new TaggedStringResource(
				cInformationalBase + 10, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"DeletedFile");
		/// <summary>
		/// Id 53011, with the same informational levels as DeletedFile.
		/// </summary>
		public static TaggedStringResource RemovedFolder =
			new TaggedStringResource(
				cInformationalBase + 11, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"RemovedFolder");
		/// <summary>
		/// Id 53012. It targets History with an inline 0, 2, 0 array, so only the history slot is
		/// nonzero.
		/// </summary>
		public static TaggedStringResource DebugLoggingPlaceHolder =
			new TaggedStringResource(
				cInformationalBase + 12,
				MessageTarget.History,
				new byte[]{ 0, 
							  2, 
							  0 }, 
				MessageStatus.InProgress, 
				"DebugLoggingPlaceHolder");
		/// <summary>
		/// Id 53013. Its inline 2, 1, 0 levels decrease from command line to output.
		/// </summary>
		public static TaggedStringResource FileCompressionStatus =
			new TaggedStringResource(
				cInformationalBase + 13, 
				MessageTarget.CommandLine, 
				new byte[]{ 2, 
							  1, 
							  0 }, 
				MessageStatus.InProgress, 
				"FileCompressionStatus");
		/// <summary>
		/// Id 53014.
		/// </summary>
		public static TaggedStringResource BcpInProgress =
			new TaggedStringResource(
				cInformationalBase + 14, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BcpInProgress");
		/// <summary>
		/// Id 53015. Like DebugLoggingPlaceHolder, it targets History with an inline 0, 2, 0 array.
		/// </summary>
		public static TaggedStringResource OciBcpQueryout =
			new TaggedStringResource(
				cInformationalBase + 15, 
				MessageTarget.History, 
				new byte[]{ 0, 
							  2, 
							  0 }, 
				MessageStatus.InProgress, 
				"OciBcpQueryout");
		/// <summary>
		/// Id 53016. It pairs the History target with perfStatsVerboseLevels, the combination used
		/// by the timing entries.
		/// </summary>
		public static TaggedStringResource PerfStatsHeader =
			new TaggedStringResource(
				cInformationalBase + 16, 
				MessageTarget.History, 
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"PerfStatsHeader");
		/// <summary>
		/// Id 53017, with the same target, levels and status as PerfStatsHeader at the previous
		/// offset.
		/// </summary>
		public static TaggedStringResource PerfStatsFooter =
			new TaggedStringResource(
				cInformationalBase + 17, 
				MessageTarget.History, 
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"PerfStatsFooter");
		/// <summary>
		/// Id 53018, a History entry with an inline 0, 2, 0 array.
		/// </summary>
		public static TaggedStringResource OciSnapshotBegin =
			new TaggedStringResource(
				cInformationalBase + 18, 
				MessageTarget.History,
				new byte[]{ 0, 
							  2, 
							  0 }, 
				MessageStatus.InProgress, 
				"OciSnapshotBegin");
		/// <summary>
		/// Id 53019, built like OciSnapshotBegin at the previous offset.
		/// </summary>
		public static TaggedStringResource OciSnapshotEnd =
			new TaggedStringResource(
				cInformationalBase + 19, 
				MessageTarget.History, 
				new byte[]{ 0, 
							  2, 
							  0 }, 
				MessageStatus.InProgress, 
				"OciSnapshotEnd");
		/// <summary>
		/// Id 53020, with informational levels.
		/// </summary>
		public static TaggedStringResource AnalyzingForeignKeys =
			new TaggedStringResource(
				cInformationalBase + 20, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"AnalyzingForeignKeys");
		/// <summary>
		/// Id 53021. It uses default levels, unlike the informational-level entries on either side.
		/// </summary>
		public static TaggedStringResource HReplScripting =
			new TaggedStringResource(
				cInformationalBase + 21,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"HReplScripting");
		/// <summary>
		/// Id 53022.
		/// </summary>
		public static TaggedStringResource AnalyzingCheckAndDefaultConstraints =
			new TaggedStringResource(
				cInformationalBase + 22,
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"AnalyzingCheckAndDefaultConstraints");
		/// <summary>
		/// Id 53023. It is a History and perfStats timing entry.
		/// </summary>
		public static TaggedStringResource TotalCheckAndDefaultConstraintAnalysisTime =
			new TaggedStringResource(
				cInformationalBase + 23, 
				MessageTarget.History, 
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"TotalCheckAndDefaultConstraintAnalysisTime");
		/// <summary>
		/// Id 53024.
		/// </summary>
		public static TaggedStringResource NoRefreshForViewWithMissingReferences =
			new TaggedStringResource(
				cInformationalBase + 24, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"NoRefreshForViewWithMissingReferences");
		/// <summary>
		/// Id 53025.
		/// </summary>
		public static TaggedStringResource NoRefreshForViewWithFunctionAncestor =
			new TaggedStringResource(
				cInformationalBase + 25, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"NoRefreshForViewWithFunctionAncestor");
		/// <summary>
		/// Id 53026.
		/// </summary>
		public static TaggedStringResource RefreshingViewDependencies =
			new TaggedStringResource(
				cInformationalBase + 26, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"RefreshingViewDependencies");
		/// <summary>
		/// Id 53027, a History and perfStats timing entry.
		/// </summary>
		public static TaggedStringResource RefreshViewDependenciesTime =
			new TaggedStringResource(
				cInformationalBase + 27, 
				MessageTarget.History, 
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"RefreshViewDependenciesTime");
		/// <summary>
		/// Id 53037 (53000 + 37). It jumps past 53028 to 53036, which no field here uses.
		/// </summary>
		public static TaggedStringResource TotalArticleObjectDependenciesAnalysisTime =
			new TaggedStringResource(
				cInformationalBase + 37, 
				MessageTarget.History, 
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"TotalArticleObjectDependenciesAnalysisTime");

		// Following are snapshot resources.
		public static TaggedStringResource UnexpectedUrnObjectType =
			new TaggedStringResource(
				cSnapshotBase + 1, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"UnexpectedUrnObjectType");
		/// <summary>
		/// Id 54002. It is a command-line Fail entry with default levels.
		/// </summary>
		public static TaggedStringResource UnexpectedArticleType =
			new TaggedStringResource(
				cSnapshotBase + 2, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"UnexpectedArticleType");
		/// <summary>
		/// Id 54003.
		/// </summary>
		public static TaggedStringResource NoSnapshotGenerationAgentInfo =
			new TaggedStringResource(
				cSnapshotBase + 3, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"NoSnapshotGenerationAgentInfo");
		/// <summary>
		/// Id 54004. It is the first InProgress entry in the snapshot block.
		/// </summary>
		public static TaggedStringResource GeneratingSchemaScripts =
			new TaggedStringResource(
				cSnapshotBase + 4,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"GeneratingSchemaScripts");
		/// <summary>
		/// Id 54005.
		/// </summary>
		public static TaggedStringResource CopyingCustomScript =
			new TaggedStringResource(
				cSnapshotBase + 5,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"CopyingCustomScript");
		/// <summary>
		/// Id 54006.
		/// </summary>
		public static TaggedStringResource GeneratingSchemaScriptsForNonArticleObject =
			new TaggedStringResource(
				cSnapshotBase + 6,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"GeneratingSchemaScriptsForNonArticleObject");
		/// <summary>
		/// Id 54007. It uses maxVerboseLevels (3, 2, 2), as do the next four entries up to offset
		/// 11.
		/// </summary>
		public static TaggedStringResource AddedFileToCabinet =
			new TaggedStringResource(
				cSnapshotBase + 7, 
				MessageTarget.CommandLine, 
				maxVerboseLevels, 
				MessageStatus.InProgress, 
				"AddedFileToCabinet");
		/// <summary>
		/// Id 54008, with maxVerboseLevels.
		/// </summary>
		public static TaggedStringResource FlushedCabinetFolder =
			new TaggedStringResource(
				cSnapshotBase + 8, 
				MessageTarget.CommandLine, 
				maxVerboseLevels, 
				MessageStatus.InProgress, 
				"FlushedCabinetFolder");
		/// <summary>
		/// Id 54009, with maxVerboseLevels.
		/// </summary>
		public static TaggedStringResource FlushedCabinet =
			new TaggedStringResource(
				cSnapshotBase + 9, 
				MessageTarget.CommandLine, 
				maxVerboseLevels, 
				MessageStatus.InProgress, 
				"FlushedCabinet");
		/// <summary>
		/// Id 54010, with maxVerboseLevels.
		/// </summary>
		public static TaggedStringResource CopiedFileToAltSnapshotFolder =
			new TaggedStringResource(
				cSnapshotBase + 10, 
				MessageTarget.CommandLine, 
				maxVerboseLevels, 
				MessageStatus.InProgress, 
				"CopiedFileToAltSnapshotFolder");
		/// <summary>
		/// Id 54011. It is the last entry that uses maxVerboseLevels.
		/// </summary>
		public static TaggedStringResource WaitingForSnapshotFileProcessorToShutdown =
			new TaggedStringResource(
				cSnapshotBase + 11, 
				MessageTarget.CommandLine, 
				maxVerboseLevels, 
				MessageStatus.InProgress, 
				"WaitingForSnapshotFileProcessorToShutdown");
		/// <summary>
		/// Id 54012. It carries Retry status, one of the few entries in this class that does.
		/// </summary>
		public static TaggedStringResource PrepareMergeArticleDeadlockVictim =
			new TaggedStringResource(
				cSnapshotBase + 12, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Retry, 
				"PrepareMergeArticleDeadlockVictim");
		/// <summary>
		/// Id 54013, also with Retry status.
		/// </summary>
		public static TaggedStringResource AddMergeSnapshotCommandsDeadlockVictim =
			new TaggedStringResource(
				cSnapshotBase + 13, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Retry, 
				"AddMergeSnapshotCommandsDeadlockVictim");
		/// <summary>
		/// Id 54014.
		/// </summary>
		public static TaggedStringResource PostingMergeSnapshotCommands =
			new TaggedStringResource(
				cSnapshotBase + 14, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"PostingMergeSnapshotCommands");
		/// <summary>
		/// Id 54015, with informational levels.
		/// </summary>
		public static TaggedStringResource AnalyzingNonArticleObjectDependencies =
			new TaggedStringResource(
				cSnapshotBase + 15, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"AnalyzingNonArticleObjectDependencies");
		/// <summary>
		/// Id 54016. It is a command-line Fail entry.
		/// </summary>
		public static TaggedStringResource MergeReplicationNotSupportedByHRepl =
			new TaggedStringResource(
				cSnapshotBase + 16, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"MergeReplicationNotSupportedByHRepl");
		/// <summary>
		/// Id 54017, with Fail status.
		/// </summary>
		public static TaggedStringResource OraclePublisherYukonOnly = 
			new TaggedStringResource(
				cSnapshotBase + 17, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"OraclePublisherYukonOnly"
			);
		/// <summary>
		/// Id 54018, with Fail status.
		/// </summary>
		public static TaggedStringResource InvalidOraclePublication = 
			new TaggedStringResource(
				cSnapshotBase + 18, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"InvalidOraclePublication"
			);
		/// <summary>
		/// Id 54019. It sits in the managed snapshot block and is separate from the native OCI_ ids
		/// starting at 40000.
		/// </summary>
		public static TaggedStringResource UnspecifiedOCIError = 
			new TaggedStringResource(
				cSnapshotBase + 19, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"UnspecifiedOCIError"
			);
		/// <summary>
		/// Id 54020. Offsets 20 through 25 alternate in-progress and completed keys in pairs.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutMergeContentsPreYukon =
			new TaggedStringResource(
				cSnapshotBase + 20, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutMergeContentsPreYukon");
		/// <summary>
		/// Id 54021.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutMergeContentsPreYukon =
			new TaggedStringResource(
				cSnapshotBase + 21, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutMergeContentsPreYukon");
		/// <summary>
		/// Id 54022.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutMergeContentsYukonForAll =
			new TaggedStringResource(
				cSnapshotBase + 22, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutMergeContentsYukonForAll");
		/// <summary>
		/// Id 54023.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutMergeContentsYukonForAll =
			new TaggedStringResource(
				cSnapshotBase + 23, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutMergeContentsYukonForAll");
		/// <summary>
		/// Id 54024.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutMergeContentsYukonForGlobal =
			new TaggedStringResource(
				cSnapshotBase + 24, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutMergeContentsYukonForGlobal");
		/// <summary>
		/// Id 54025.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutMergeContentsYukonForGlobal =
			new TaggedStringResource(
				cSnapshotBase + 25, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutMergeContentsYukonForGlobal");
		/// <summary>
		/// Id 54026, a Fail entry.
		/// </summary>
		public static TaggedStringResource InvalidPublisherDB =
			new TaggedStringResource(
				cSnapshotBase + 26, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"InvalidPublisherDB");
		/// <summary>
		/// Id 54027.
		/// </summary>
		public static TaggedStringResource BcpOutProgress =
			new TaggedStringResource(
				cSnapshotBase + 27, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BcpOutProgress");
		/// <summary>
		/// Id 54028. It carries Fail status and default levels.
		/// </summary>
		public static TaggedStringResource SnapshotFolderTamperedWith=
			new TaggedStringResource(
				cSnapshotBase + 28, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"SnapshotFolderTamperedWith");
		/// <summary>
		/// Id 54029.
		/// </summary>
		public static TaggedStringResource GeneratingIncrementalContentsBcp =
			new TaggedStringResource(
				cSnapshotBase + 29, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"GeneratingIncrementalContentsBcp");
		/// <summary>
		/// Id 54030. Offsets 30 through 36 are all History and perfStats timing entries.
		/// </summary>
		public static TaggedStringResource OverallSnapshotGenerationTime =
			new TaggedStringResource(
				cSnapshotBase + 30, 
				MessageTarget.History,
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"OverallSnapshotGenerationTime");
		/// <summary>
		/// Id 54031.
		/// </summary>
		public static TaggedStringResource TotalScriptGenerationTime =
			new TaggedStringResource(
				cSnapshotBase + 31, 
				MessageTarget.History,
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"TotalScriptGenerationTime");
		/// <summary>
		/// Id 54032.
		/// </summary>
		public static TaggedStringResource SnapshotPreparationTime =
			new TaggedStringResource(
				cSnapshotBase + 32, 
				MessageTarget.History,
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"SnapshotPreparationTime");
		/// <summary>
		/// Id 54033.
		/// </summary>
		public static TaggedStringResource TotalBcpTime =
			new TaggedStringResource(
				cSnapshotBase + 33, 
				MessageTarget.History,
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"TotalBcpTime");
		/// <summary>
		/// Id 54034.
		/// </summary>
		public static TaggedStringResource TotalPostFileGenerationProcessingTime =
			new TaggedStringResource(
				cSnapshotBase + 34, 
				MessageTarget.History,
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"TotalPostFileGenerationProcessingTime");
		/// <summary>
		/// Id 54035.
		/// </summary>
		public static TaggedStringResource TotalMergeArticlePreparationTime =
			new TaggedStringResource(
				cSnapshotBase + 35, 
				MessageTarget.History,
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"TotalMergeArticlePreparationTime");
		/// <summary>
		/// Id 54036, the last of this timing run.
		/// </summary>
		public static TaggedStringResource PostSnapshotFilesGenerationProcessingTime =
			new TaggedStringResource(
				cSnapshotBase + 36, 
				MessageTarget.History,
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"PostSnapshotFilesGenerationProcessingTime");
		/// <summary>
		/// Id 54037. Offsets 37 through 42 follow the same paired pattern as 20 through 25.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutIncrementalContentsPreYukon =
			new TaggedStringResource(
				cSnapshotBase + 37, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutIncrementalContentsPreYukon");
		/// <summary>
		/// Id 54038.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutIncrementalContentsPreYukon =
			new TaggedStringResource(
				cSnapshotBase + 38, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutIncrementalContentsPreYukon");
		/// <summary>
		/// Id 54039.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutIncrementalContentsYukonForAll =
			new TaggedStringResource(
				cSnapshotBase + 39, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutIncrementalContentsYukonForAll");
		/// <summary>
		/// Id 54040.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutIncrementalContentsYukonForAll =
			new TaggedStringResource(
				cSnapshotBase + 40, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutIncrementalContentsYukonForAll");
		/// <summary>
		/// Id 54041.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutIncrementalContentsYukonForGlobal =
			new TaggedStringResource(
				cSnapshotBase + 41, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutIncrementalContentsYukonForGlobal");
		/// <summary>
		/// Id 54042.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutIncrementalContentsYukonForGlobal =
			new TaggedStringResource(
				cSnapshotBase + 42, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutIncrementalContentsYukonForGlobal");
		/// <summary>
		/// Id 54043. It carries InProgress status.
		/// </summary>
		public static TaggedStringResource UsePerArticleContentsViewDeprecated =
			new TaggedStringResource(
				cSnapshotBase + 43, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"UsePerArticleContentsViewDeprecated");
		/// <summary>
		/// Id 54044, with Fail status.
		/// </summary>
		public static TaggedStringResource MergeLogMessageError =
			new TaggedStringResource(
				cSnapshotBase + 44, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"MergeLogMessageError");
		/// <summary>
		/// Id 54045.
		/// </summary>
		public static TaggedStringResource ScriptingObjectWarning =
			new TaggedStringResource(
				cSnapshotBase + 45, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"ScriptingObjectWarning");
		/// <summary>
		/// Id 54046, with informational levels.
		/// </summary>
		public static TaggedStringResource EncryptedTriggerNotScripted =
			new TaggedStringResource(
				cSnapshotBase + 46, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"EncryptedTriggerNotScripted");
		/// <summary>
		/// Id 54047, with Fail status.
		/// </summary>
		public static TaggedStringResource OptionNotSupportedByHRepl =
			new TaggedStringResource(
				cSnapshotBase + 47, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"OptionNotSupportedByHRepl");
		/// <summary>
		/// Id 54048. Offsets 48 through 56 share the command-line target, default levels and
		/// InProgress status.
		/// </summary>
		public static TaggedStringResource ForeignKeyContainsUnpublishedReferencingColumn =
			new TaggedStringResource(
				cSnapshotBase + 48, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"ForeignKeyContainsUnpublishedReferencingColumn");
		/// <summary>
		/// Id 54049.
		/// </summary>
		public static TaggedStringResource ForeignKeyReferencesUnpublishedKey =
			new TaggedStringResource(
				cSnapshotBase + 49, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"ForeignKeyReferencesUnpublishedKey");
		/// <summary>
		/// Id 54050.
		/// </summary>
		public static TaggedStringResource ForeignKeyReferencesUnpublishedTable =
			new TaggedStringResource(
				cSnapshotBase + 50, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"ForeignKeyReferencesUnpublishedTable");
		/// <summary>
		/// Id 54051.
		/// </summary>
		public static TaggedStringResource ForeignKeyReferencesIndexOnly =
			new TaggedStringResource(
				cSnapshotBase + 51, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"ForeignKeyReferencesIndexOnly");
		/// <summary>
		/// Id 54052.
		/// </summary>
		public static TaggedStringResource PrimaryKeyContainsUnpublishedColumn =
			new TaggedStringResource(
				cSnapshotBase + 52, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"PrimaryKeyContainsUnpublishedColumn");
		/// <summary>
		/// Id 54053.
		/// </summary>
		public static TaggedStringResource DefaultConstraintForUnpublishedColumn =
			new TaggedStringResource(
				cSnapshotBase + 53, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"DefaultConstraintForUnpublishedColumn");
		/// <summary>
		/// Id 54054.
		/// </summary>
		public static TaggedStringResource UniqueConstraintContainsUnpublishedColumn =
			new TaggedStringResource(
				cSnapshotBase + 54, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"UniqueConstraintContainsUnpublishedColumn");
		/// <summary>
		/// Id 54055.
		/// </summary>
		public static TaggedStringResource ClusteredIndexContainsUnpublishedColumn =
			new TaggedStringResource(
				cSnapshotBase + 55, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"ClusteredIndexContainsUnpublishedColumn");
		/// <summary>
		/// Id 54056.
		/// </summary>
		public static TaggedStringResource NonClusteredIndexContainsUnpublishedColumn =
			new TaggedStringResource(
				cSnapshotBase + 56, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"NonClusteredIndexContainsUnpublishedColumn");
		/// <summary>
		/// Id 54057, with Fail status.
		/// </summary>
		public static TaggedStringResource NoSnapshotForInactivePublisher =
			new TaggedStringResource(
				cSnapshotBase + 57, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"NoSnapshotForInactivePublisher");
		/// <summary>
		/// Id 54058, with informational levels.
		/// </summary>
		public static TaggedStringResource NoCustomProceduresForSnapshotPublication =
			new TaggedStringResource(
				cSnapshotBase + 58, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"NoCustomProceduresForSnapshotPublication");
		/// <summary>
		/// Id 54059. Offsets 59 through 68 all use informationalVerboseLevels.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutMergeContentsForLightweight =
			new TaggedStringResource(
				cSnapshotBase + 59, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutMergeContentsForLightweight");
		/// <summary>
		/// Id 54060.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutMergeContentsForLightweight =
			new TaggedStringResource(
				cSnapshotBase + 60, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutMergeContentsForLightweight");
		/// <summary>
		/// Id 54061.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutIncrementalContentsForLightweight =
			new TaggedStringResource(
				cSnapshotBase + 61, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutIncrementalContentsForLightweight");
		/// <summary>
		/// Id 54062.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutIncrementalContentsForLightweight =
			new TaggedStringResource(
				cSnapshotBase + 62, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutIncrementalContentsForLightweight");
		/// <summary>
		/// Id 54063.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutMergeSystemTablePreYukon =
			new TaggedStringResource(
				cSnapshotBase + 63, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutMergeSystemTablePreYukon");
		/// <summary>
		/// Id 54064.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutMergeSystemTablePreYukon =
			new TaggedStringResource(
				cSnapshotBase + 64, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutMergeSystemTablePreYukon"
			);
		/// <summary>
		/// Id 54065.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutMergeSystemTableYukonForAll =
			new TaggedStringResource(
				cSnapshotBase + 65, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutMergeSystemTableYukonForAll"
				);
		/// <summary>
		/// Id 54066.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutMergeSystemTableYukonForAll =
			new TaggedStringResource(
				cSnapshotBase + 66, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutMergeSystemTableYukonForAll"
			);
		/// <summary>
		/// Id 54067.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutMergeSystemTableYukonForGlobal =
			new TaggedStringResource(
				cSnapshotBase + 67, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutMergeSystemTableYukonForGlobal"
			);
		/// <summary>
		/// Id 54068.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutMergeSystemTableYukonForGlobal =
			new TaggedStringResource(
				cSnapshotBase + 68, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutMergeSystemTableYukonForGlobal"
			);
		/// <summary>
		/// Id 54069. Offsets 69 through 78 continue with informational levels and InProgress
		/// status.
		/// </summary>
		public static TaggedStringResource ResolvingDuplicateObjectNames =
			new TaggedStringResource(
				cSnapshotBase + 69, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"ResolvingDuplicateObjectNames");
		/// <summary>
		/// Id 54070.
		/// </summary>
		public static TaggedStringResource DuplicateDestinationObjectName =
			new TaggedStringResource(
				cSnapshotBase + 70, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"DuplicateDestinationObjectName");
		/// <summary>
		/// Id 54071.
		/// </summary>
		public static TaggedStringResource PotentialDefaultSchemaNameCollision =
			new TaggedStringResource(
				cSnapshotBase + 71, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"PotentialDefaultSchemaNameCollision");
		/// <summary>
		/// Id 54072.
		/// </summary>
		public static TaggedStringResource RenamingDuplicateIndexName =
			new TaggedStringResource(
				cSnapshotBase + 72, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"RenamingDuplicateIndexName");
		/// <summary>
		/// Id 54073.
		/// </summary>
		public static TaggedStringResource RenamingDuplicateDefaultName =
			new TaggedStringResource(
				cSnapshotBase + 73, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"RenamingDuplicateDefaultName");
		/// <summary>
		/// Id 54074.
		/// </summary>
		public static TaggedStringResource RenamingDuplicateCheckName =
			new TaggedStringResource(
				cSnapshotBase + 74, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"RenamingDuplicateCheckName");
		/// <summary>
		/// Id 54075.
		/// </summary>
		public static TaggedStringResource RenamingDuplicateForeignKeyName =
			new TaggedStringResource(
				cSnapshotBase + 75, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"RenamingDuplicateForeignKeyName");
		/// <summary>
		/// Id 54076.
		/// </summary>
		public static TaggedStringResource RenamingDuplicateTriggerName =
			new TaggedStringResource(
				cSnapshotBase + 76, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"RenamingDuplicateTriggerName");
		/// <summary>
		/// Id 54077.
		/// </summary>
		public static TaggedStringResource CustomizingArticleObject =
			new TaggedStringResource(
				cSnapshotBase + 77, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"CustomizingArticleObject");
		/// <summary>
		/// Id 54078.
		/// </summary>
		public static TaggedStringResource PrimaryKeyUniqueKeyAsConstraintsSchemaOptionDeprecated =
			new TaggedStringResource(
				cSnapshotBase + 78, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"PrimaryKeyUniqueKeyAsConstraintsSchemaOptionDeprecated");
		/// <summary>
		/// Id 54079. Offsets 79 through 81 are History and perfStats timing entries.
		/// </summary>
		public static TaggedStringResource TotalArticleCustomizationTime =
			new TaggedStringResource(
				cSnapshotBase + 79, 
				MessageTarget.History,
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"TotalArticleCustomizationTime");
		/// <summary>
		/// Id 54080.
		/// </summary>
		public static TaggedStringResource TotalDupeNameResolutionTime =
			new TaggedStringResource(
				cSnapshotBase + 80, 
				MessageTarget.History,
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"TotalDupeNameResolutionTime");
		/// <summary>
		/// Id 54081.
		/// </summary>
		public static TaggedStringResource TotalForeignKeyAnalysisTime =
			new TaggedStringResource(
				cSnapshotBase + 81, 
				MessageTarget.History,
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"TotalForeignKeyAnalysisTime");
		/// <summary>
		/// Id 54082. Offsets 82 through 85 return to default levels.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutIncrementalFiltersPreYukon =
			new TaggedStringResource(
				cSnapshotBase + 82, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutIncrementalFiltersPreYukon");
		/// <summary>
		/// Id 54083.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutIncrementalFiltersPreYukon =
			new TaggedStringResource(
				cSnapshotBase + 83, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutIncrementalFiltersPreYukon");
		/// <summary>
		/// Id 54084.
		/// </summary>
		public static TaggedStringResource BulkCopyingOutIncrementalFiltersYukon =
			new TaggedStringResource(
				cSnapshotBase + 84, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopyingOutIncrementalFiltersYukon");
		/// <summary>
		/// Id 54085.
		/// </summary>
		public static TaggedStringResource BulkCopiedOutIncrementalFiltersYukon =
			new TaggedStringResource(
				cSnapshotBase + 85, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"BulkCopiedOutIncrementalFiltersYukon");
		/// <summary>
		/// Id 54086.
		/// </summary>
		public static TaggedStringResource DDLAfterRegularSnapshot =
			new TaggedStringResource(
				cSnapshotBase + 86, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress, 
				"DDLAfterRegularSnapshot");
		/// <summary>
		/// Id 54087, with default levels.
		/// </summary>
		public static TaggedStringResource PrefetchingTables =
				new TaggedStringResource(
					cSnapshotBase + 87,
					MessageTarget.CommandLine, 
					defaultVerboseLevels, 
					MessageStatus.InProgress, 
					"PrefetchingTables");
		/// <summary>
		/// Id 54088, a History and perfStats timing entry.
		/// </summary>
		public static TaggedStringResource PrefetchTime =
				new TaggedStringResource(
					cSnapshotBase + 88, 
					MessageTarget.History,
					perfStatsVerboseLevels, 
					MessageStatus.InProgress, 
					"PrefetchTime");
		/// <summary>
		/// Id 54089.
		/// </summary>
		public static TaggedStringResource PartitioningSchemeReferencesUnpublishedColumn =
			new TaggedStringResource(
				cSnapshotBase + 89, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"PartitioningSchemeReferencesUnpublishedColumn");
		/// <summary>
		/// Id 54090.
		/// </summary>
		public static TaggedStringResource ForceIncludeIndexPartitioningSchemes =
			new TaggedStringResource(
				cSnapshotBase + 90, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"ForceIncludeIndexPartitioningSchemes");
		/// <summary>
		/// Id 54091. It pairs Retry status with informational levels.
		/// </summary>
		public static TaggedStringResource BcpOutDeadlockVictim =
			new TaggedStringResource(
				cSnapshotBase + 91,
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.Retry, 
				"BcpOutDeadlockVictim");
		/// <summary>
		/// Id 54092.
		/// </summary>
		public static TaggedStringResource InsertedDeferredForeignKeyCreationCommands =
			new TaggedStringResource(
				cSnapshotBase + 92, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"InsertedDeferredForeignKeyCreationCommands");
		/// <summary>
		/// Id 54093.
		/// </summary>
		public static TaggedStringResource StatisticReferencesUnpublishedColumn =
			new TaggedStringResource(
				cSnapshotBase + 93, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"StatisticReferencesUnpublishedColumn");
		/// <summary>
		/// Id 54094, a Fail entry with default levels.
		/// </summary>
		public static TaggedStringResource GetPublisherInfoRequiresDatabaseOwner =
			new TaggedStringResource(
				cSnapshotBase + 94, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"GetPublisherInfoRequiresDatabaseOwner");
		/// <summary>
		/// Id 54095, with Fail status.
		/// </summary>
		public static TaggedStringResource PublisherLoginMustBeDBOwnerForRegularSnapshot =
			new TaggedStringResource(
				cSnapshotBase + 95, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"PublisherLoginMustBeDBOwnerForRegularSnapshot");
		/// <summary>
		/// Id 54096, a History timing entry.
		/// </summary>
		public static TaggedStringResource TotalNonArticleObjectDependenciesAnalysisTime =
			new TaggedStringResource(
				cSnapshotBase + 96, 
				MessageTarget.History,
				perfStatsVerboseLevels, 
				MessageStatus.InProgress, 
				"TotalNonArticleObjectDependenciesAnalysisTime");
		/// <summary>
		/// Id 54097.
		/// </summary>
		public static TaggedStringResource DefaultBindingReferencesUnpublishedColumn =
			new TaggedStringResource(
				cSnapshotBase + 97, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"DefaultBindingReferencesUnpublishedColumn");
		/// <summary>
		/// Id 54098.
		/// </summary>
		public static TaggedStringResource RuleBindingReferencesUnpublishedColumn =
			new TaggedStringResource(
				cSnapshotBase + 98, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"RuleBindingReferencesUnpublishedColumn");
		/// <summary>
		/// Id 54099.
		/// </summary>
		public static TaggedStringResource DisregardingUnreferencedNonArticleObject =
			new TaggedStringResource(
				cSnapshotBase + 99, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"DisregardingUnreferencedNonArticleObject");
		/// <summary>
		/// Id 54100 (54000 + 100), a Fail entry.
		/// </summary>
		public static TaggedStringResource InvalidDependenciesEnumeratorState =
			new TaggedStringResource(
				cSnapshotBase + 100, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels,
				MessageStatus.Fail, 
				"InvalidDependenciesEnumeratorState");
		/// <summary>
		/// Id 54101.
		/// </summary>
		public static TaggedStringResource UndiscoveredDependentObject =
			new TaggedStringResource(
				cSnapshotBase + 101, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"UndiscoveredDependentObject");
		/// <summary>
		/// Id 54102.
		/// </summary>
		public static TaggedStringResource UnsupportedObjectType =
			new TaggedStringResource(
				cSnapshotBase + 102, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"UnsupportedObjectType");
		/// <summary>
		/// Id 54103.
		/// </summary>
		public static TaggedStringResource FullTextIndexReferencesUnpublishedIndex =
			new TaggedStringResource(
				cSnapshotBase + 103, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"FullTextIndexReferencesUnpublishedIndex");
		/// <summary>
		/// Id 54104.
		/// </summary>
		public static TaggedStringResource InsertedDependentObjectCommands =
			new TaggedStringResource(
				cSnapshotBase + 104, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"InsertedDependentObjectCommands");
		/// <summary>
		/// Id 54105.
		/// </summary>
		public static TaggedStringResource InsertedFullTextIndexCommand =
			new TaggedStringResource(
				cSnapshotBase + 105, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"InsertedFullTextIndexCommand");
		/// <summary>
		/// Id 54106.
		/// </summary>
		public static TaggedStringResource InsertedDeferredFullTextIndexCreationCommands =
			new TaggedStringResource(
				cSnapshotBase + 106, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"InsertedDeferredFullTextIndexCreationCommands");
		/// <summary>
		/// Id 54107.
		/// </summary>
		public static TaggedStringResource CheckConstraintReferencesUnpublishedColumn =
			new TaggedStringResource(
				cSnapshotBase + 107, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"CheckConstraintReferencesUnpublishedColumn");
		/// <summary>
		/// Id 54108, with Fail status.
		/// </summary>
		public static TaggedStringResource InvalidPublisherWorkingDirectory =
			new TaggedStringResource(
				cSnapshotBase + 108, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"InvalidPublisherWorkingDirectory");
		/// <summary>
		/// Id 54109, with Fail status.
		/// </summary>
		public static TaggedStringResource InvalidAlternateSnapshotFolder =
			new TaggedStringResource(
				cSnapshotBase + 109, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"InvalidAlternateSnapshotFolder");
		/// <summary>
		/// Id 54110, with Fail status.
		/// </summary>
		public static TaggedStringResource NoDynamicSnapshotDuringRegularSnapshot =
			new TaggedStringResource(
				cSnapshotBase + 110, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"NoDynamicSnapshotDuringRegularSnapshot");
		/// <summary>
		/// Id 54111, with Fail status.
		/// </summary>
		public static TaggedStringResource NoRegularSnapshotDuringDynamicSnapshots =
			new TaggedStringResource(
				cSnapshotBase + 111, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"NoRegularSnapshotDuringDynamicSnapshots");
		/// <summary>
		/// Id 54112.
		/// </summary>
		public static TaggedStringResource ConstraintReferencesUnpublishedObject =
			new TaggedStringResource(
				cSnapshotBase + 112, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"ConstraintReferencesUnpublishedObject");
		/// <summary>
		/// Id 54113.
		/// </summary>
		public static TaggedStringResource ConstraintReferencesRenamedObject =
			new TaggedStringResource(
				cSnapshotBase + 113, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"ConstraintReferencesRenamedObject");
		/// <summary>
		/// Id 54114.
		/// </summary>
		public static TaggedStringResource ConstraintReferencesUnqualifiedObject =
			new TaggedStringResource(
				cSnapshotBase + 114, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"ConstraintReferencesUnqualifiedObject");
		/// <summary>
		/// Id 54115.
		/// </summary>
		public static TaggedStringResource InsertedDropDependentObjectCommand =
			new TaggedStringResource(
				cSnapshotBase + 115, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"InsertedDropDependentObjectCommand");
		/// <summary>
		/// Id 54116. It uses informational levels, unlike PrefetchingTables at offset 87, which
		/// uses default levels.
		/// </summary>
		public static TaggedStringResource PrefetchingViews =
				new TaggedStringResource(
					cSnapshotBase + 116,
					MessageTarget.CommandLine, 
					informationalVerboseLevels, 
					MessageStatus.InProgress, 
					"PrefetchingViews");
		/// <summary>
		/// Id 54117.
		/// </summary>
		public static TaggedStringResource PrefetchingStoredProcedures =
				new TaggedStringResource(
					cSnapshotBase + 117, 
					MessageTarget.CommandLine, 
					informationalVerboseLevels, 
					MessageStatus.InProgress, 
					"PrefetchingStoredProcedures");
		/// <summary>
		/// Id 54118.
		/// </summary>
		public static TaggedStringResource PrefetchingUserDefinedFunctions =
				new TaggedStringResource(
					cSnapshotBase + 118, 
					MessageTarget.CommandLine, 
					informationalVerboseLevels, 
					MessageStatus.InProgress, 
					"PrefetchingUserDefinedFunctions");
		/// <summary>
		/// Id 54119.
		/// </summary>
		public static TaggedStringResource PrefetchingUserDefinedAggregates =
				new TaggedStringResource(
					cSnapshotBase + 119, 
					MessageTarget.CommandLine, 
					informationalVerboseLevels, 
					MessageStatus.InProgress, 
					"PrefetchingUserDefinedAggregates");
		/// <summary>
		/// Id 54120.
		/// </summary>
		public static TaggedStringResource InsertedDeferredExtendedPropertyCommands =
			new TaggedStringResource(
				cSnapshotBase + 120, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"InsertedDeferredExtendedPropertyCommands");
		/// <summary>
		/// Id 54121.
		/// </summary>
		public static TaggedStringResource IndexReferencesUserDefinedType =
			new TaggedStringResource(
				cSnapshotBase + 121, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"IndexReferencesUserDefinedType");
		/// <summary>
		/// Id 54122.
		/// </summary>
		public static TaggedStringResource IndexKeyReferencesUserDefinedTypeMappedToImage =
			new TaggedStringResource(
				cSnapshotBase + 122, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"IndexKeyReferencesUserDefinedTypeMappedToImage");
		/// <summary>
		/// Id 54123.
		/// </summary>
		public static TaggedStringResource UnpublishedDependency =
			new TaggedStringResource(
				cSnapshotBase + 123, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"UnpublishedDependency");
		/// <summary>
		/// Id 54124.
		/// </summary>
		public static TaggedStringResource UnpublishedForeignKeyReference =
			new TaggedStringResource(
				cSnapshotBase + 124, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"UnpublishedForeignKeyReference");
		/// <summary>
		/// Id 54125.
		/// </summary>
		public static TaggedStringResource CircularDependency =
			new TaggedStringResource(
				cSnapshotBase + 125, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"CircularDependency");
		/// <summary>
		/// Id 54126.
		/// </summary>
		public static TaggedStringResource CircularForeignKeyReference =
			new TaggedStringResource(
				cSnapshotBase + 126, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"CircularForeignKeyReference");
		/// <summary>
		/// Id 54127. It targets History with its own inline 0, 2, 0 array.
		/// </summary>
		public static TaggedStringResource CycleList =
			new TaggedStringResource(
				cSnapshotBase + 127, 
				MessageTarget.History, 
				new byte[]{ 0, 
							  2, 
							  0 }, 
				MessageStatus.InProgress, 
				"CycleList");
		/// <summary>
		/// Id 54128, the highest snapshot id in this class.
		/// </summary>
		public static TaggedStringResource InaccurateDependencyInformation =
			new TaggedStringResource(
				cSnapshotBase + 128, 
				MessageTarget.CommandLine, 
				informationalVerboseLevels, 
				MessageStatus.InProgress, 
				"InaccurateDependencyInformation");
		
		// Following are (possibly) unexpected error resources.
		public static TaggedStringResource EncryptedValueNotSupported =
			new TaggedStringResource(
				cUnexpectedErrorBase + 1, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"EncryptedValueNotSupported");
		/// <summary>
		/// Id 55002. Every entry in this block is a command-line Fail entry.
		/// </summary>
		public static TaggedStringResource HistoryConnectionAlreadySet =
			new TaggedStringResource(
				cUnexpectedErrorBase + 2, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"HistoryConnectionAlreadySet");
		/// <summary>
		/// Id 55003.
		/// </summary>
		public static TaggedStringResource HistoryQueueMaxCapacityReached =
			new TaggedStringResource(
				cUnexpectedErrorBase + 3, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"HistoryQueueMaxCapacityReached");
		/// <summary>
		/// Id 55004.
		/// </summary>
		public static TaggedStringResource CtrlCHandlerInstallationFailed =
			new TaggedStringResource(
				cUnexpectedErrorBase + 4, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"CtrlCHandlerInstallationFailed"
			);
		/// <summary>
		/// Id 55005.
		/// </summary>
		public static TaggedStringResource ContractedLengthTooShort =
			new TaggedStringResource(
				cUnexpectedErrorBase + 5, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels,
				MessageStatus.Fail, 
				"ContractedLengthTooShort");
		/// <summary>
		/// Id 55006.
		/// </summary>
		public static TaggedStringResource TooManyRowsReturned =
			new TaggedStringResource(
				cUnexpectedErrorBase + 6,
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"TooManyRowsReturned");
		/// <summary>
		/// Id 55007.
		/// </summary>
		public static TaggedStringResource TooFewRowsReturned =
			new TaggedStringResource(
				cUnexpectedErrorBase + 7, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"TooFewRowsReturned");
		/// <summary>
		/// Id 55008.
		/// </summary>
		public static TaggedStringResource InvalidProfileParameterValue =
			new TaggedStringResource(
				cUnexpectedErrorBase + 8, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"InvalidProfileParameterValue");
		/// <summary>
		/// Id 55009.
		/// </summary>
		public static TaggedStringResource InvalidProfileParameterName =
			new TaggedStringResource(
				cUnexpectedErrorBase + 9, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"InvalidProfileParameterName");
		/// <summary>
		/// Id 55010.
		/// </summary>
		public static TaggedStringResource UnexpectedPreCreationMethod =
			new TaggedStringResource(
				cUnexpectedErrorBase + 10, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"UnexpectedPreCreationMethod");
		/// <summary>
		/// Id 55011.
		/// </summary>
		public static TaggedStringResource UnexpectedNumberOfRowsReturned =
			new TaggedStringResource(
				cUnexpectedErrorBase + 11, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"UnexpectedNumberOfRowsReturned");
		/// <summary>
		/// Id 55012.
		/// </summary>
		public static TaggedStringResource UnspecifiedNativeConnectionError =
			new TaggedStringResource(
				cUnexpectedErrorBase + 12, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"UnspecifiedNativeConnectionError");
		/// <summary>
		/// Id 55013. The target is History combined with the CommandLine bits that Output does not
		/// share; the &amp; ~ clears any bit held by both before the union.
		/// </summary>
		public static TaggedStringResource HistoryThreadException =
			new TaggedStringResource(
				cUnexpectedErrorBase + 13, 
				MessageTarget.History | (MessageTarget.CommandLine & ~MessageTarget.Output), 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"HistoryThreadException");
		/// <summary>
		/// Id 55014.
		/// </summary>
		public static TaggedStringResource InconsistentMetaData =
			new TaggedStringResource(
				cUnexpectedErrorBase + 14, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail, 
				"InconsistentMetaData");

		// Following are native resources.
		public static TaggedStringResource REPL_BADOUTBCP =
			new TaggedStringResource(
				cNativeRECF_GENL + 38, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 20085. It is built with the four-argument form, so only the native id distinguishes
		/// it.
		/// </summary>
		public static TaggedStringResource REPL_STARTUP_NOTIFYAGENT =
			new TaggedStringResource(
				cNativeRECF_GENL + 85, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 20126.
		/// </summary>
		public static TaggedStringResource REPL_COPYING_FILE =
			new TaggedStringResource(
				cNativeRECF_GENL + 126, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 20139.
		/// </summary>
		public static TaggedStringResource REPL_ADDINGFILETOCAB =
			new TaggedStringResource(
				cNativeRECF_GENL + 139, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 20140.
		/// </summary>
		public static TaggedStringResource REPL_FLUSHINGCABINET =
			new TaggedStringResource(
				cNativeRECF_GENL + 140, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 20141.
		/// </summary>
		public static TaggedStringResource REPL_FLUSHINGFOLDER =
			new TaggedStringResource(
				cNativeRECF_GENL + 141, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24001. It is the first INITSYNC_ entry, with the command-line target and default
		/// levels like the rest.
		/// </summary>
		public static TaggedStringResource INITSYNC_BEGINBCP =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 1, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24002.
		/// </summary>
		public static TaggedStringResource INITSYNC_LOADINGCMDS =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 2, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24003.
		/// </summary>
		public static TaggedStringResource INITSYNC_LOCKINGTABLES =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 3, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24005. It carries Retry status, and offset 4 is skipped.
		/// </summary>
		public static TaggedStringResource INITSYNC_INACTIVEPUB =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 5, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Retry);
		/// <summary>
		/// Id 24007. It carries Succeed status.
		/// </summary>
		public static TaggedStringResource INITSYNC_NOSUBS =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 7, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Succeed);
		/// <summary>
		/// Id 24008. It carries Succeed status.
		/// </summary>
		public static TaggedStringResource INITSYNC_SUCCESS =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 8, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Succeed);
		/// <summary>
		/// Id 24012.
		/// </summary>
		public static TaggedStringResource INITSYNC_BCP =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 12, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24015.
		/// </summary>
		public static TaggedStringResource INITSYNC_ADDSCHEMACMD =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 15, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24016.
		/// </summary>
		public static TaggedStringResource INITSYNC_ADDBCPCMD =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 16, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24017, with Fail status.
		/// </summary>
		public static TaggedStringResource INITSYNC_BADTASKID =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 17, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 24019.
		/// </summary>
		public static TaggedStringResource INITSYNC_GENERATEGUIDS =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 19, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24020, with Fail status.
		/// </summary>
		public static TaggedStringResource INITSYNC_NOARTICLES =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 20, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 24024, with Fail status.
		/// </summary>
		public static TaggedStringResource INITSYNC_BADJOBID =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 24, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 24030.
		/// </summary>
		public static TaggedStringResource INITSYNC_ADDINDEXESCMD =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 30, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24038.
		/// </summary>
		public static TaggedStringResource INITSYNC_ACTIVATEDARTICLESPUB =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 38, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24049.
		/// </summary>
		public static TaggedStringResource INITSYNC_ADDTRIGGERCMD =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 49, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24050.
		/// </summary>
		public static TaggedStringResource INITSYNC_ADDDRICMD =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 50, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24051.
		/// </summary>
		public static TaggedStringResource INITSYNC_SYSPRESCRIPT =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 51, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24052.
		/// </summary>
		public static TaggedStringResource INITSYNC_ADDXPROPCMD =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 52, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24055. Offsets 55 and 58 through 63 all carry Fail status.
		/// </summary>
		public static TaggedStringResource INITSYNC_E_GETTRANPUBFAILED =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 55, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 24058.
		/// </summary>
		public static TaggedStringResource INITSYNC_E_DYNSNAPRLONLY =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 58, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 24059.
		/// </summary>
		public static TaggedStringResource INITSYNC_E_REGSNAPREQUIRED =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 59, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 24060.
		/// </summary>
		public static TaggedStringResource INITSYNC_E_DYNPUBONLY =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 60, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 24061.
		/// </summary>
		public static TaggedStringResource INITSYNC_E_DYNAMICSNAPSHOTSHILOHPUBONLY =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 61, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 24062.
		/// </summary>
		public static TaggedStringResource INITSYNC_E_REGENSNAPEXPIRED =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 62, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 24063.
		/// </summary>
		public static TaggedStringResource INITSYNC_E_GETMERGEPUBFAILED =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 63, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 24064. It carries InProgress status.
		/// </summary>
		public static TaggedStringResource INITSYNC_ADDDISABLECNSTTRICMD =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 64, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24067.
		/// </summary>
		public static TaggedStringResource INITSYNC_GENERATEDYNSNAP =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 67, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24068.
		/// </summary>
		public static TaggedStringResource INITSYNC_DYNFILTERLOGIN =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 68, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24069.
		/// </summary>
		public static TaggedStringResource INITSYNC_DYNFILTERHOSTNAME =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 69, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24070.
		/// </summary>
		public static TaggedStringResource INITSYNC_WAITINGINQUEUE =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 70, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24071. It carries Retry status.
		/// </summary>
		public static TaggedStringResource INITSYNC_STARTQUEUETIMEOUT =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 71, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Retry);
		/// <summary>
		/// Id 24072.
		/// </summary>
		public static TaggedStringResource INITSYNC_BEGINSYSTEMBCP =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 72, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24073.
		/// </summary>
		public static TaggedStringResource INITSYNC_ENDSYSTEMBCP =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 73, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24078.
		/// </summary>
		public static TaggedStringResource INITSYNC_GETSUBSCRIBERPARTID =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 78, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24079.
		/// </summary>
		public static TaggedStringResource INITSYNC_CLEARDYNSNAPLOCATION =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 79, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24080.
		/// </summary>
		public static TaggedStringResource INITSYNC_SETDYNSNAPLOCATION =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 80, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24081.
		/// </summary>
		public static TaggedStringResource INITSYNC_SETUPPARTGROUPS =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 81, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);
		/// <summary>
		/// Id 24082, the highest INITSYNC_ id. It carries InProgress status.
		/// </summary>
		public static TaggedStringResource INITSYNC_GETDYNSNAPAPPLOCKFAILED =
			new TaggedStringResource(
				cNativeRECF_CO_INIT + 82, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.InProgress);

		/// <summary>
		/// Id 40000, the base itself with no offset. Each OCI_ entry is a command-line Fail entry
		/// with default levels.
		/// </summary>
		public static TaggedStringResource OCI_CLIENTNOTINSTALLED =
			new TaggedStringResource(
				cNativeRECF_OCI, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40001.
		/// </summary>
		public static TaggedStringResource OCI_API_NOT_FOUND =
			new TaggedStringResource(
				cNativeRECF_OCI + 1, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40002.
		/// </summary>
		public static TaggedStringResource OCI_INVALID_DYNAMIC_TYPE =
			new TaggedStringResource(
				cNativeRECF_OCI + 2, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40003.
		/// </summary>
		public static TaggedStringResource OCI_INVALID_SCRIPT =
			new TaggedStringResource(
				cNativeRECF_OCI + 3, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40004.
		/// </summary>
		public static TaggedStringResource OCI_LOG_SCRIPT_ERROR =
			new TaggedStringResource(
				cNativeRECF_OCI + 4, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40005.
		/// </summary>
		public static TaggedStringResource OCI_READ_SCRIPT_ERROR =
			new TaggedStringResource(
				cNativeRECF_OCI + 5, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40006.
		/// </summary>
		public static TaggedStringResource OCI_SCRIPT_BUFFER_ERROR =
			new TaggedStringResource(
				cNativeRECF_OCI + 6, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40007.
		/// </summary>
		public static TaggedStringResource OCI_INVALID_BCP_MODE =
			new TaggedStringResource(
				cNativeRECF_OCI + 7, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40008.
		/// </summary>
		public static TaggedStringResource OCI_BCP_FILE_ERROR =
			new TaggedStringResource(
				cNativeRECF_OCI + 8, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40009.
		/// </summary>
		public static TaggedStringResource OCI_BCP_DELIMITER_TOOLONG =
			new TaggedStringResource(
				cNativeRECF_OCI + 9, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40010.
		/// </summary>
		public static TaggedStringResource OCI_BCP_FIELDCOUNT_INVALID =
			new TaggedStringResource(
				cNativeRECF_OCI + 10, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40011.
		/// </summary>
		public static TaggedStringResource OCI_BCP_QUERY_MEMORY_ERROR =
			new TaggedStringResource(
				cNativeRECF_OCI + 11, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40012.
		/// </summary>
		public static TaggedStringResource OCI_BCP_SEQUENCE_ERROR =
			new TaggedStringResource(
				cNativeRECF_OCI + 12, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40013.
		/// </summary>
		public static TaggedStringResource OCI_BCP_DATABUFFER_ERROR =
			new TaggedStringResource(
				cNativeRECF_OCI + 13, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40014.
		/// </summary>
		public static TaggedStringResource OCI_INVALID_BCP_CHAR_MODE =
			new TaggedStringResource(
				cNativeRECF_OCI + 14, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40015. GetTaggedStringResource returns this field for the exact name
		/// "OCI_NOT_CONNECTED".
		/// </summary>
		public static TaggedStringResource OCI_NOT_CONNECTED =
			new TaggedStringResource(
				cNativeRECF_OCI + 15, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40016.
		/// </summary>
		public static TaggedStringResource OCI_LOB_ALREADY_INITIALIZED =
			new TaggedStringResource(
				cNativeRECF_OCI + 16, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40017.
		/// </summary>
		public static TaggedStringResource OCI_ALLOCATION_FAILURE =
			new TaggedStringResource(
				cNativeRECF_OCI + 17, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40018.
		/// </summary>
		public static TaggedStringResource OCI_SHUDOWN_IN_PROGRESS =
			new TaggedStringResource(
				cNativeRECF_OCI + 18, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40019.
		/// </summary>
		public static TaggedStringResource OCI_NULL_PARAMETER =
			new TaggedStringResource(
				cNativeRECF_OCI + 19, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40020.
		/// </summary>
		public static TaggedStringResource OCI_OUTPUT_BUFFER_TOO_SMALL =
			new TaggedStringResource(
				cNativeRECF_OCI + 20, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40021.
		/// </summary>
		public static TaggedStringResource OCI_INVALID_COLUMN_NAME =
			new TaggedStringResource(
				cNativeRECF_OCI + 21, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40022.
		/// </summary>
		public static TaggedStringResource OCI_INVALID_VERSION =
			new TaggedStringResource(
				cNativeRECF_OCI + 22, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40023.
		/// </summary>
		public static TaggedStringResource OCI_BCP_NOT_INITIALIZED =
			new TaggedStringResource(
				cNativeRECF_OCI + 23, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);
		/// <summary>
		/// Id 40024, the last OCI_ field and the last case in GetTaggedStringResource.
		/// </summary>
		public static TaggedStringResource OCI_BCP_ALREADY_INITIALIZED =
			new TaggedStringResource(
				cNativeRECF_OCI + 24, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);

		/// <summary>
		/// Id 27066. It carries Fail status and is not reachable through GetTaggedStringResource.
		/// </summary>
		public static TaggedStringResource REPOLE_S_SNAPSHOTNOTAVAILABLE =
			new TaggedStringResource(
				cNativeRECF_REP_INIT + 66, 
				MessageTarget.CommandLine, 
				defaultVerboseLevels, 
				MessageStatus.Fail);

        // Looks up an OCI native resource by its name; unknown names yield UnhandledException.
        public static TaggedStringResource GetTaggedStringResource(string resource)
        {
            // A C# string switch compares with ordinal, case-sensitive equality, and a null
            // argument matches no case, so it goes to default.
            switch (resource)
            {
                // The 25 cases cover every OCI_ field, ids 40000 to 40024. Each label is spelled
                // exactly like its field, so adding an OCI_ field needs a matching case here.
                case "OCI_CLIENTNOTINSTALLED": return OCI_CLIENTNOTINSTALLED;
                case "OCI_API_NOT_FOUND": return OCI_API_NOT_FOUND;
                case "OCI_INVALID_DYNAMIC_TYPE": return OCI_INVALID_DYNAMIC_TYPE;
                case "OCI_INVALID_SCRIPT": return OCI_INVALID_SCRIPT;
                case "OCI_LOG_SCRIPT_ERROR": return OCI_LOG_SCRIPT_ERROR;
                case "OCI_READ_SCRIPT_ERROR": return OCI_READ_SCRIPT_ERROR;
                case "OCI_SCRIPT_BUFFER_ERROR": return OCI_SCRIPT_BUFFER_ERROR;
                case "OCI_INVALID_BCP_MODE": return OCI_INVALID_BCP_MODE;
                case "OCI_BCP_FILE_ERROR": return OCI_BCP_FILE_ERROR;
                case "OCI_BCP_DELIMITER_TOOLONG": return OCI_BCP_DELIMITER_TOOLONG;
                case "OCI_BCP_FIELDCOUNT_INVALID": return OCI_BCP_FIELDCOUNT_INVALID;
                case "OCI_BCP_QUERY_MEMORY_ERROR": return OCI_BCP_QUERY_MEMORY_ERROR;
                case "OCI_BCP_SEQUENCE_ERROR": return OCI_BCP_SEQUENCE_ERROR;
                case "OCI_BCP_DATABUFFER_ERROR": return OCI_BCP_DATABUFFER_ERROR;
                case "OCI_INVALID_BCP_CHAR_MODE": return OCI_INVALID_BCP_CHAR_MODE;
                case "OCI_NOT_CONNECTED": return OCI_NOT_CONNECTED;
                case "OCI_LOB_ALREADY_INITIALIZED": return OCI_LOB_ALREADY_INITIALIZED;
                case "OCI_ALLOCATION_FAILURE": return OCI_ALLOCATION_FAILURE;
                case "OCI_SHUDOWN_IN_PROGRESS": return OCI_SHUDOWN_IN_PROGRESS;
                case "OCI_NULL_PARAMETER": return OCI_NULL_PARAMETER;
                case "OCI_OUTPUT_BUFFER_TOO_SMALL": return OCI_OUTPUT_BUFFER_TOO_SMALL;
                case "OCI_INVALID_COLUMN_NAME": return OCI_INVALID_COLUMN_NAME;
                case "OCI_INVALID_VERSION": return OCI_INVALID_VERSION;
                case "OCI_BCP_NOT_INITIALIZED": return OCI_BCP_NOT_INITIALIZED;
                case "OCI_BCP_ALREADY_INITIALIZED": return OCI_BCP_ALREADY_INITIALIZED;

                // Any other input falls through to this line, including "oci_not_connected" in a
                // different case or a non-OCI name such as "INITSYNC_SUCCESS". The caller then
                // gets UnhandledException (id 52002) rather than null.
                default: return UnhandledException;
            }
        }
        /// <summary>
        /// Adapts the native loader to ICacheable. GetObject takes a boxed int id and returns the
        /// loader's CLR-compatible format string for it as an object.
        /// </summary>
        private struct CacheableNativeResourceStringLoader : ICacheable
		{

            /// <summary>
            /// Static although the constructor sets it, so every instance shares one loader, and
            /// each new construction replaces it for all copies.
            /// </summary>
            private static NativeResourceStringLoader m_NativeResourceLoader;
			
			/// <summary>
			/// Only this constructor stores the loader. An instance made with default(...) leaves
			/// the static field as a prior construction set it, or null if none ran.
			/// </summary>
			public CacheableNativeResourceStringLoader(NativeResourceStringLoader nativeResourceStringLoader)
			{
				m_NativeResourceLoader = nativeResourceStringLoader;
			}

			/// <summary>
			/// The key is unboxed as int. A boxed int such as 40015 passes through, while a boxed
			/// long or a string throws InvalidCastException, and null throws
			/// NullReferenceException, before the loader is reached.
			/// </summary>
			public object GetObject(object key) {
				// Reads the static loader, so the result comes from whichever
				// NativeResourceStringLoader was stored last.
				return m_NativeResourceLoader.GetCLRCompatibleFormatString((int)key);
			}
		}
    }
} // StringResources
