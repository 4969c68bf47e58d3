/*
 * Configures and runs the snapshot agent. Every option that can be set from the command line or
 * through properties lives in a parameter object, and all of them share the base mutex.
 * InternalRun sets the order: validate the options, connect to the distributor, load the profile,
 * pick a snapshot provider, then generate. SetupDistributorConnections chains the distributor
 * lookups in a fixed order, because each lookup needs a value the one before it stored:
 * distribution database, publisher ID, agent ID, then stored publisher security. Each lookup is
 * split into a command-setup method and a result-reading method, which are handed to the base
 * execution helpers as delegates.
 */
namespace Microsoft.SqlServer.Replication {
    using System;
    using System.Reflection;
    using System.Text;
    using System.Security;
    using System.Security.Permissions;
    using System.Runtime.InteropServices;
    using System.Data.Common;
    using System.Data;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Threading;
    using System.Globalization;
    using System.Resources;
    using Microsoft.SqlServer.Management.Smo;
    using Microsoft.SqlServer.Replication;
    
    
    /// <summary>
    /// The Snapshot Agent generates the initial snapshot of a publication.
    /// </summary>
    ///	 <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/class/*' />
    ///	 <internalonly/>
    [ComSourceInterfaces(typeof(Replication.IComStatusEvent))]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [GuidAttribute("5388a04f-0218-4f95-8ebb-2027109bf903")]
    public sealed class SnapshotGenerationAgent : AgentCore, ISnapshotGenerationAgent {
        internal ServerNameParameter m_Publisher;
        /// <summary>
        /// Publisher database. It must be non-blank for an MSSQLSERVER publisher type. For an
        /// ORACLE-prefixed type it is overwritten from the distributor result.
        /// </summary>
        internal IdentifierParameter m_PublisherDatabase;
        /// <summary>
        /// Publication name. It may be blank only when a job ID or a non-zero task ID is supplied
        /// instead.
        /// </summary>
        internal IdentifierParameter m_Publication;
        /// <summary>
        /// Chooses the provider family in InstantiateSnapshotProvider: Transactional, or anything
        /// else treated as merge.
        /// </summary>
        internal ReplicationTypeParameter m_ReplicationType;
        /// <summary>
        /// Distributor server name. CheckRequirements requires it to be non-blank, and both
        /// distributor connections are opened against it.
        /// </summary>
        internal ServerNameParameter m_Distributor;
        /// <summary>
        /// Distributor authentication mode. It is only checked against the login when one of the
        /// two was set explicitly.
        /// </summary>
        internal SecurityModeParameter m_DistributorSecurityMode;
        internal LoginParameter m_DistributorLogin;
        /// <summary>
        /// A single object serves both the plain and the encrypted distributor password names, so
        /// the last one set wins.
        /// </summary>
        internal PackableParameter m_DistributorPassword;
        /// <summary>
        /// When neither this nor the publisher login is modified, GetPublisherSecurity loads all
        /// three publisher credentials from the distributor.
        /// </summary>
        internal SecurityModeParameter m_PublisherSecurityMode;
        internal LoginParameter m_PublisherLogin;
        /// <summary>
        /// Shared by the plain and encrypted publisher password names. The distributor's stored
        /// value is loaded into it through SetFromEncryptedString.
        /// </summary>
        internal PackableParameter m_PublisherPassword;
        internal MaxBcpThreadsParameter m_MaxBcpThreads;
        internal BcpBatchSizeParameter m_BcpBatchSize;
        internal RowDelimiterParameter m_RowDelimiter;
        internal FieldDelimiterParameter m_FieldDelimiter;
        /// <summary>
        /// Boolean option exposed as Supports70Subscribers and listed under merge snapshot
        /// generation in Usage.
        /// </summary>
        internal SphinxSubscribersParameter m_70Subscribers;
        internal IdentifierParameter m_DynamicFilterLogin;
        internal ServerNameParameter m_DynamicFilterHostName;
        /// <summary>
        /// A non-empty value is only accepted for merge replication. It adds the dynamic filter
        /// arguments to the agent-identity lookup.
        /// </summary>
        internal StringParameter m_DynamicSnapshotLocation;
        internal StartQueueTimeoutParameter m_StartQueueTimeout;
        internal MaxNetworkOptimizationParameter m_MaxNetworkOptimization;
        /// <summary>
        /// Compared case-sensitively by CheckNamedCancellationPoint. A match aborts the calling
        /// thread.
        /// </summary>
        internal StringParameter m_CancelPointName;
        /// <summary>
        /// A non-zero value lets the run proceed without a publication name.
        /// </summary>
        internal TaskIDParameter m_TaskID;
        /// <summary>
        /// Accepted but only causes a deprecation message in CheckRequirements.
        /// </summary>
        internal UsePerArticleContentsViewParameter m_UsePerArticleContentsView;
        internal OnetimeDynamicSnapshotParameter m_OnetimeDynamicSnapshot;
        internal ForceOdbcBcpParameter m_ForceOdbcBcp;
        internal ForceOleDbBcpParameter m_ForceOleDbBcp;
        internal NoBcpDataParameter m_NoBcpData;
        internal BooleanParameterWithArgumentAndRegistryDefault m_DisableAdaptiveTableLocking;
        internal DeadlockSimulationSequenceParameter m_DeadlockSimulationSequence;
        internal ScriptingTargetServerVersionParameter m_ScriptingTargetServerVersion;
        internal ArticleDependenciesAnalysisMethodParameter m_ArticleDependenciesAnalysisMethod;
        internal BooleanParameterWithArgumentAndRegistryDefault m_NoViewDependenciesRefresh;
        internal BooleanParameterWithArgumentAndRegistryDefault m_PrefetchTables;
        internal BooleanParameterWithArgumentAndRegistryDefault m_PrefetchViews;
        internal BooleanParameterWithArgumentAndRegistryDefault m_PrefetchStoredProcedures;
        internal BooleanParameterWithArgumentAndRegistryDefault m_PrefetchUserDefinedFunctions;
        internal BooleanParameterWithArgumentAndRegistryDefault m_PrefetchUserDefinedAggregates;
        internal BooleanParameterWithoutArgument m_DoBcpStress;
        internal BooleanParameterWithArgumentAndRegistryDefault m_DeferFullTextIndexCreation;
        internal BooleanParameterWithArgumentAndRegistryDefault m_DisableViewDependenciesReevaluation;
        internal BooleanParameterWithArgumentAndRegistryDefault m_DisableFunctionDependenciesReevaluation;
        internal BooleanParameterWithArgumentAndRegistryDefault m_EnableStoredProcedureDependenciesReevaluation;
        /// <summary>
        /// Publisher type string. If not set explicitly, it is filled from column 9 of
        /// sp_helpdistpublisher on newer distributors. It is compared against "MSSQLSERVER" and
        /// "ORACLE" to choose validation rules and the provider.
        /// </summary>
        internal PublisherTypeParameter m_PublisherType;
        /// <summary>
        /// Declared as StringParameter but built as an IdentifierParameter. It is filled from
        /// sp_helpdistpublisher column 1 and cleared again when InternalRun finishes.
        /// </summary>
        internal StringParameter m_DistributionDB;
        internal int m_PublisherID;
        /// <summary>
        /// The same instance is also stored in the base m_MessageFactory, so base and
        /// snapshot-specific message creation share it.
        /// </summary>
        internal ISnapshotGenerationAgentMessageFactory m_SnapshotMessageFactory;
        /// <summary>
        /// Filled from sp_helpdistpublisher column 6. It starts as an empty string so it is never
        /// null before that lookup runs.
        /// </summary>
        internal string m_WorkingDirectory;
        #region Constructor

        /// 
        /// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/SnapshotGenerationAgent/*' />
        /// 
        public SnapshotGenerationAgent() {
            // Every parameter below is created with the shared base mutex.
            m_WorkingDirectory = "";
            // The string passed to each named parameter is its display name, and the boolean
            // parameters receive a similar name as their first argument.
            m_Publisher = new ServerNameParameter(m_Mutex, "Publisher");
            m_PublisherDatabase = new IdentifierParameter(m_Mutex, "PublisherDB");
            m_Publication = new IdentifierParameter(m_Mutex, "Publication");
            m_ReplicationType = new ReplicationTypeParameter(m_Mutex);
            m_Distributor = new ServerNameParameter(m_Mutex, "Distributor");
            m_DistributorSecurityMode = new SecurityModeParameter(m_Mutex);
            m_DistributorLogin = new LoginParameter(m_Mutex, "DistributorLogin");
            m_DistributorPassword = new PackableParameter(m_Mutex);
            m_PublisherSecurityMode = new SecurityModeParameter(m_Mutex);
            m_PublisherLogin = new LoginParameter(m_Mutex, "PublisherLogin");
            m_PublisherPassword = new PackableParameter(m_Mutex);
            m_MaxBcpThreads = new MaxBcpThreadsParameter(m_Mutex);
            m_BcpBatchSize = new BcpBatchSizeParameter(m_Mutex);
            m_RowDelimiter = new RowDelimiterParameter(m_Mutex);
            m_FieldDelimiter = new FieldDelimiterParameter(m_Mutex);
            m_70Subscribers = new SphinxSubscribersParameter(m_Mutex);
            m_DynamicFilterLogin = new IdentifierParameter(m_Mutex, "DynamicFilterLogin");
            m_DynamicFilterHostName = new ServerNameParameter(m_Mutex, "DynamicFilterHostName");
            m_DynamicSnapshotLocation = new StringParameter(m_Mutex);
            m_StartQueueTimeout = new StartQueueTimeoutParameter(m_Mutex);
            m_MaxNetworkOptimization = new MaxNetworkOptimizationParameter(m_Mutex);
            m_CancelPointName = new StringParameter(m_Mutex);
            m_TaskID = new TaskIDParameter(m_Mutex);
            m_UsePerArticleContentsView = new UsePerArticleContentsViewParameter(m_Mutex);
            m_OnetimeDynamicSnapshot = new OnetimeDynamicSnapshotParameter(m_Mutex);
            m_ForceOdbcBcp = new ForceOdbcBcpParameter(m_Mutex);
            m_ForceOleDbBcp = new ForceOleDbBcpParameter(m_Mutex);
            m_NoBcpData = new NoBcpDataParameter(m_Mutex);
            m_DisableAdaptiveTableLocking = new BooleanParameterWithArgumentAndRegistryDefault("DisableAdaptiveTableLocking", m_Mutex);
            m_DeadlockSimulationSequence = new DeadlockSimulationSequenceParameter(m_Mutex);
            m_NoViewDependenciesRefresh = new BooleanParameterWithArgumentAndRegistryDefault("NoViewDependenciesRefresh", m_Mutex);
            m_PrefetchTables = new BooleanParameterWithArgumentAndRegistryDefault("PrefetchTables", m_Mutex);
            m_PrefetchViews = new BooleanParameterWithArgumentAndRegistryDefault("PrefetchViews", m_Mutex);
            m_PrefetchStoredProcedures = new BooleanParameterWithArgumentAndRegistryDefault("PrefetchStoredProcedures", m_Mutex);
            m_PrefetchUserDefinedFunctions = new BooleanParameterWithArgumentAndRegistryDefault("PrefetchUserDefinedFunctions", m_Mutex);
            m_PrefetchUserDefinedAggregates = new BooleanParameterWithArgumentAndRegistryDefault("PrefetchUserDefinedAggregates", m_Mutex);
            m_DoBcpStress = new BooleanParameterWithoutArgument("DoBcpStress", m_Mutex);
            m_DeferFullTextIndexCreation = new BooleanParameterWithArgumentAndRegistryDefault("DeferFullTextIndexCreation", m_Mutex);
            m_PublisherType = new PublisherTypeParameter(m_Mutex);
            // An IdentifierParameter is stored in the StringParameter field, which compiles only
            // because IdentifierParameter derives from StringParameter.
            m_DistributionDB = new IdentifierParameter(m_Mutex, "DistributionDB");
            m_ScriptingTargetServerVersion = new ScriptingTargetServerVersionParameter(m_Mutex);
            m_ArticleDependenciesAnalysisMethod = new ArticleDependenciesAnalysisMethodParameter(m_Mutex);
            m_DisableViewDependenciesReevaluation = new BooleanParameterWithArgumentAndRegistryDefault("DisableViewDependenciesReevaluation", m_Mutex);
            m_DisableFunctionDependenciesReevaluation = new BooleanParameterWithArgumentAndRegistryDefault("DisableFunctionDependenciesReevaluation", m_Mutex);
            m_EnableStoredProcedureDependenciesReevaluation = new BooleanParameterWithArgumentAndRegistryDefault("EnableStoredProcedureDependenciesReevaluation", m_Mutex);
            // The factory keeps a reference to this agent, so every history message it builds is
            // bound to this instance.
            m_SnapshotMessageFactory = new SnapshotGenerationAgentMessageFactory(this);
            // Assigning the same object to the base field means base logging and the snapshot
            // LogMessage overloads go through one factory.
            m_MessageFactory = m_SnapshotMessageFactory;
        }

		#endregion

        /// <summary>
        /// Picks the provider from replication type and publisher type, both compared
        /// case-insensitively. Transactional with "MSSQLSERVER" gives TransSnapshotProvider, and
        /// transactional with any other type gives OracleSnapshotProvider. Non-transactional with
        /// exactly "ORACLE" throws, and non-transactional with anything else gives
        /// MergeSnapshotProvider. Example: Merge with type "oracle" throws, while Merge with
        /// "MSSQLSERVER" gets a merge provider.
        /// </summary>
        private Snapshot.SnapshotProvider InstantiateSnapshotProvider() {
            // Any replication type other than Transactional falls through to the merge branch.
            if ((ReplicationType)m_ReplicationType == ReplicationType.Transactional) {
                // Transactional replication
                if (String.Compare((string)(StringParameter)m_PublisherType, "MSSQLSERVER", true, CultureInfo.InvariantCulture) == 0) {
                    // The provider receives this agent, so it can read every option field above.
                    return new Snapshot.TransSnapshotProvider(this);
                } else {
                    // Any publisher type other than "MSSQLSERVER", including an empty one, reaches
                    // this branch under transactional replication.
                    return new Snapshot.OracleSnapshotProvider(this);
                }
            } else {
                // Merge replication
                if (String.Compare((string)(StringParameter)m_PublisherType, "ORACLE", true, CultureInfo.InvariantCulture) == 0) {
                    // Only an exact case-insensitive "ORACLE" is rejected here. Prefixed variants
                    // were already rejected for merge in GetDistPublisherInformationProcessResult.
                    throw new ReplicationAgentException(StringResources.MergeReplicationNotSupportedByHRepl);
                } else {
                    return new Snapshot.MergeSnapshotProvider(this);
                }
            }
        }

		/// <summary>
		/// The parameters the agent takes by name: AgentCore's and its own
		/// </summary>
		public override System.Collections.IEnumerable NameParameterPairCollection {
			// Builds the name-to-parameter table once and reuses it from
			// CachedNameParameterPairCollection on later reads.
			get {
				// The list is rebuilt only while the cache is null.
				if (CachedNameParameterPairCollection == null) {
					// The base pairs are copied first, so the agent-specific pairs follow them in
					// the resulting order.
					System.Collections.ArrayList nameParameterPairs = new System.Collections.ArrayList((System.Collections.ICollection)BaseNameParameterPairCollection);
					// The plain and encrypted password names for publisher and distributor map to
					// the same parameter objects, so either name sets the one stored password.
					nameParameterPairs.AddRange(new NameParameterPair[] {
						new NameParameterPair(NonLocalizableStrings.cPublisherParam, m_Publisher),
						new NameParameterPair(NonLocalizableStrings.cPublisherDBParam, m_PublisherDatabase),
						new NameParameterPair(NonLocalizableStrings.cPublicationParam, m_Publication),
						new NameParameterPair(NonLocalizableStrings.cReplicationTypeParam, m_ReplicationType),
						new NameParameterPair(NonLocalizableStrings.cPublisherSecurityModeParam, m_PublisherSecurityMode),
						new NameParameterPair(NonLocalizableStrings.cPublisherLoginParam, m_PublisherLogin),
						new NameParameterPair(NonLocalizableStrings.cPublisherPasswordParam, m_PublisherPassword),
						new NameParameterPair(NonLocalizableStrings.cPublisherEncryptedPasswordParam, m_PublisherPassword),
						new NameParameterPair(NonLocalizableStrings.cPublisherTypeParam, m_PublisherType),
						new NameParameterPair(NonLocalizableStrings.cDistributorParam, m_Distributor),
						new NameParameterPair(NonLocalizableStrings.cDistributionDBParam, m_DistributionDB),
						new NameParameterPair(NonLocalizableStrings.cDistributorSecurityModeParam, m_DistributorSecurityMode),
						new NameParameterPair(NonLocalizableStrings.cDistributorLoginParam, m_DistributorLogin),
						new NameParameterPair(NonLocalizableStrings.cDistributorPasswordParam, m_DistributorPassword),
						new NameParameterPair(NonLocalizableStrings.cDistributorEncryptedPasswordParam, m_DistributorPassword),
						new NameParameterPair(NonLocalizableStrings.cMaxNetworkOptimizationParam, m_MaxNetworkOptimization),
						new NameParameterPair(NonLocalizableStrings.c70SubscribersParam, m_70Subscribers),
						new NameParameterPair(NonLocalizableStrings.cUsePerArticleContentsViewParam, m_UsePerArticleContentsView),
						new NameParameterPair(NonLocalizableStrings.cDynamicSnapshotLocationParam, m_DynamicSnapshotLocation),
						new NameParameterPair(NonLocalizableStrings.cDynamicFilterLoginParam, m_DynamicFilterLogin),
						new NameParameterPair(NonLocalizableStrings.cDynamicFilterHostNameParam, m_DynamicFilterHostName),
						new NameParameterPair(NonLocalizableStrings.cStartQueueTimeoutParam, m_StartQueueTimeout),
						new NameParameterPair(NonLocalizableStrings.cOnetimeDynamicSnapshotParam, m_OnetimeDynamicSnapshot),
						new NameParameterPair(NonLocalizableStrings.cMaxBcpThreadsParam, m_MaxBcpThreads),
						new NameParameterPair(NonLocalizableStrings.cBcpBatchSizeParam, m_BcpBatchSize),
						new NameParameterPair(NonLocalizableStrings.cRowDelimiterParam, m_RowDelimiter),
						new NameParameterPair(NonLocalizableStrings.cFieldDelimiterParam, m_FieldDelimiter),
						new NameParameterPair(NonLocalizableStrings.cForceOdbcBcpParam, m_ForceOdbcBcp),
						new NameParameterPair(NonLocalizableStrings.cForceOleDbBcpParam, m_ForceOleDbBcp),
						new NameParameterPair(NonLocalizableStrings.cNoBcpDataParam, m_NoBcpData),
						new NameParameterPair(NonLocalizableStrings.cDoBcpStressParam, m_DoBcpStress),
						new NameParameterPair(NonLocalizableStrings.cTaskIdParam, m_TaskID),
						new NameParameterPair(NonLocalizableStrings.cCancelPointNameParam, m_CancelPointName),
						new NameParameterPair(NonLocalizableStrings.cDisableAdaptiveTableLockingParam, m_DisableAdaptiveTableLocking),
						new NameParameterPair(NonLocalizableStrings.cDeadlockSimulationSequenceParam, m_DeadlockSimulationSequence),
						new NameParameterPair(NonLocalizableStrings.cScriptingTargetServerVersionParam, m_ScriptingTargetServerVersion),
						new NameParameterPair(NonLocalizableStrings.cArticleDependenciesAnalysisMethodParam, m_ArticleDependenciesAnalysisMethod),
						new NameParameterPair(NonLocalizableStrings.cNoViewDependenciesRefreshParam, m_NoViewDependenciesRefresh),
						new NameParameterPair(NonLocalizableStrings.cPrefetchTablesParam, m_PrefetchTables),
						new NameParameterPair(NonLocalizableStrings.cPrefetchViewsParam, m_PrefetchViews),
						new NameParameterPair(NonLocalizableStrings.cPrefetchStoredProceduresParam, m_PrefetchStoredProcedures),
						new NameParameterPair(NonLocalizableStrings.cPrefetchUserDefinedFunctionsParam, m_PrefetchUserDefinedFunctions),
						new NameParameterPair(NonLocalizableStrings.cPrefetchUserDefinedAggregatesParam, m_PrefetchUserDefinedAggregates),
						new NameParameterPair(NonLocalizableStrings.cDeferFullTextIndexCreationParam, m_DeferFullTextIndexCreation),
						new NameParameterPair(NonLocalizableStrings.cDisableViewDepenedenciesReevaluationParam, m_DisableViewDependenciesReevaluation),
						new NameParameterPair(NonLocalizableStrings.cDisableFunctionDependenciesReevaluationParam, m_DisableFunctionDependenciesReevaluation),
						new NameParameterPair(NonLocalizableStrings.cEnableStoredProcedureDependenciesReevaluationParam, m_EnableStoredProcedureDependenciesReevaluation)
					});
					// Storing the list here means later additions to the base pairs are not seen
					// unless the cache is reset.
					CachedNameParameterPairCollection = nameParameterPairs;
				}
				// On every call after the first, this returns the cached list without rebuilding.
				return CachedNameParameterPairCollection;
			}
		}

		/// <summary>
		/// Returns URL-link that contains help about agent usage
		/// </summary>
		public override string Usage {
            // A LinkDemand makes the immediate caller satisfy the strong-name identity check when
            // it binds to this getter.
            [StrongNameIdentityPermissionAttribute(SecurityAction.LinkDemand, Name="Microsoft.SqlServer.Replication", PublicKey="0024000004800000940000000602000000240000525341310004000001000100272736ad6e5f9586bac2d531eabc3acc666c2f8ec879fa94f8f7b0327d2ff2ed523448f83c3d5c5dd2dfc7bc99c5286b2c125117bf5cbe242b9d41750732b2bdffe649c6efb8e5526d526fdd130095ecdb7bf210809c6cdad8824faa9ac0310ac3cba2aa0523567b2dfa7fe250b30facbd62d4ec99b94ac47c7d3b28f1f6e4c8")]
			get {
				// Only {0} is a placeholder. It receives the banner resource formatted with the
				// assembly version and the file version, so the text must contain no other braces.
				// The [0] index assumes the assembly carries an AssemblyFileVersionAttribute.
				return String.Format(
					@"{0}
                    SQL Server Snapshot Agent Utility Options

                            - PUBLICATION  -

/Publication <...>
/ReplicationType <1|2>          1 - Transactional,Snapshot(default), 2 - Merge

                            - PUBLISHER CONNECTIVITY -

/Publisher <...>
/PublisherDB <...>
/PublisherSecurityMode <0|1>    0 - Standard(default), 1 - Integrated
/PublisherLogin <...>
/PublisherPassword <...>

                            - DISTRIBUTOR CONNECTIVITY-

/Distributor <...>
/DistributorSecurityMode <0|1>  0 - Standard(default), 1 - Integrated
/DistributorLogin <...>
/DistributorPassword <...>

                            - MERGE SNAPSHOT GENERATION -

/MaxNetworkOptimization
/70Subscribers

                            - MERGE DYNAMIC SNAPSHOT GENERATION -

/DynamicSnapshotLocation <...>
/DynamicFilterLogin <...>
/DynamicFilterHostName <...>
/StartQueueTimeout <n>          default 0 (unbounded wait)

                            - DIAGNOSTICS -

/HistoryVerboseLevel <0|1|2|3>  default 2
/OutputVerboseLevel <0|1|2>     default 1
/Output [<...>]

                            - BULK-COPY -

/MaxBcpThreads <n>              default 1
/BcpBatchSize <n>               default 100000 (rows)
/RowDelimiter <...>
/FieldDelimiter <...>

                            - MISCELLANEOUS -

/LoginTimeout <n>               default 15 (seconds)
/QueryTimeout <n>               default 30 (seconds)
/PacketSize <n>                 default 8192 (bytes)
/ProfileName <...>
", StringResources.SnapshotGenerationAgentBanner.FormatResourceString(new object[] { Assembly.GetExecutingAssembly().GetName().Version, ((AssemblyFileVersionAttribute)(Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0])).Version }));
			}
		}

		/// <summary>
		/// Gives derived agent chance to maping sphinx6.x parameter to sphinx7.0 parameters
		/// </summary>
		public override string TryMapping6xParameter(char firstCharInParameter) {
			// The default empty string is the result for any character without a case.
			string correctParameterName = "";

			// The single leading character selects a current parameter name. For example, 'f'
			// returns "FieldDelimiter" and 'a' returns "PacketSize".
			switch (firstCharInParameter) {
                case 'a':
                    correctParameterName = "PacketSize";
                    break;
                case 'f':
                    correctParameterName = "FieldDelimiter";
                    break;
                case 'r':
                    correctParameterName = "RowDelimiter";
                    break;
                case 't':
                    correctParameterName = "TaskId";
                    break;
                // 's' has its own case but sets nothing, so it returns an empty string like any
                // unmatched character.
                case 's':
                    break;
            }

			// The caller gets either one of the four names above or an empty string.
			return(correctParameterName);
		}

		/// <summary>
		/// Checks option combinations before any connection is opened. Each failure throws
		/// ReplicationAgentException naming the offending parameter.
		/// </summary>
		private void CheckRequirements() {
			// The length test trims whitespace, but the "%" test compares the untrimmed value
			// exactly.
			if ((((string)m_Publisher).Trim().Length == 0) || (((string)m_Publisher) == "%"))
				throw new ReplicationAgentException(StringResources.InvalidParameterValue, "Publisher", m_Publisher);
			// A distributor made only of whitespace counts as missing.
			if (((string)m_Distributor).Trim().Length == 0)
				throw new ReplicationAgentException(StringResources.MissingRequiredParameter, "Distributor");
			// Publication may be blank if a job ID or a non-zero task ID identifies the agent
			// instead. For example, an empty publication with TaskID 5 passes.
			if ((((string)m_Publication).Trim().Length == 0) && Utilities.IsEmptyString((string)m_JobID) && ((int)m_TaskID == 0))
				throw new ReplicationAgentException(StringResources.MissingRequiredParameter, "Publication");

			// The standard-security login rule applies only when mode or login was set explicitly.
			// Otherwise the credentials come from the distributor in GetPublisherSecurity.
			if (m_PublisherSecurityMode.Modified || m_PublisherLogin.Modified) {
				// Standard mode with a blank publisher login throws.
				if (((SecurityMode)m_PublisherSecurityMode) == SecurityMode.Standard && ((string)m_PublisherLogin).Trim().Length == 0)
					throw new ReplicationAgentException(StringResources.StandardSecurityRequiresLogin, "PublisherLogin", StringResources.resourceManager.GetString("Publisher", CultureInfo.CurrentCulture));
			}

			// The same rule for the distributor side, checked only when its mode or login was set
			// explicitly.
			if ((m_DistributorSecurityMode.Modified) || m_DistributorLogin.Modified) {
				if (((SecurityMode)m_DistributorSecurityMode) == SecurityMode.Standard && ((string)m_DistributorLogin).Trim().Length == 0)
					throw new ReplicationAgentException(StringResources.StandardSecurityRequiresLogin, "Distributor", StringResources.resourceManager.GetString("Distributor", CultureInfo.CurrentCulture));
			}

			// A dynamic snapshot location is only valid for merge replication.
			if (!Utilities.IsEmptyString((string)m_DynamicSnapshotLocation) && (ReplicationType != ReplicationType.Merge))
				throw new ReplicationAgentException(StringResources.INITSYNC_E_DYNSNAPRLONLY);

			// This option no longer affects validation; it only logs a deprecation message.
			if (this.m_UsePerArticleContentsView.Modified)
				base.LogMessage(StringResources.UsePerArticleContentsViewDeprecated);
		}

		#region Properties - Replicable

		/// <summary>
		/// Represents the <i>Publisher</i> property of the agent.
		/// </summary>
		/// <remarks>
		/// Unless modified, default value is "".
		/// </remarks>
		/// <seealso cref="Distributor">Property <b>Distributor</b></seealso>
		/// <seealso cref="DistributorSecurityMode">Property <b>DistributorSecurityMode</b></seealso>
		/// <seealso cref="PublisherLogin">Property <b>PublisherLogin</b></seealso>
		/// <seealso cref="PublisherSecurityMode">Property <b>PublisherSecurityMode</b></seealso>
		/// <seealso cref="PublisherDatabase">Property <b>PublisherDatabase</b></seealso>
        public string Publisher {
			// Returns the current value by casting the parameter object to string.
			get {
				return (String)m_Publisher;
			}
			set {
				// Stored through the parameter object's Set, which is also what CheckRequirements
				// and the lookups read.
				m_Publisher.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/PublisherDatabase/*'/>
        ///	<seealso cref="Distributor">Property <b>Distributor</b></seealso>
        ///	<seealso cref="DistributorSecurityMode">Property <b>DistributorSecurityMode</b></seealso>
        ///	<seealso cref="PublisherLogin">Property <b>PublisherLogin</b></seealso>
        ///	<seealso cref="PublisherSecurityMode">Property <b>PublisherSecurityMode</b></seealso>
        public string PublisherDatabase {
			// Returns the current value by casting the parameter object to string.
			get {
				return (string)m_PublisherDatabase;
			}
			set {
				// For ORACLE-prefixed publisher types the lookup overwrites this and rejects a
				// value that differs from Publisher.
				m_PublisherDatabase.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/Publication/*'/>
		///	<seealso cref="ReplicationType">Property <b>ReplicationType</b></seealso>
        public string Publication {
			get {
				// Read as a string; CheckRequirements also accepts it blank if a job ID or task ID
				// is present.
				return (string)m_Publication;
			}
			set {
				m_Publication.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/ReplicationType/*'/>
		///	<seealso cref="Publication">Property <b>Publication</b></seealso>
        public ReplicationType ReplicationType {
			get {
				// Read by InstantiateSnapshotProvider and GetDistPublisherInformationProcessResult
				// to choose between transactional and merge paths.
				return (ReplicationType)m_ReplicationType;
			}
			set {
				// Any value other than Transactional is treated as merge by
				// InstantiateSnapshotProvider.
				m_ReplicationType.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/Distributor/*'/>
		///	<seealso cref="DistributorLogin">Property <b>DistributorLogin</b></seealso>
		///	<seealso cref="DistributorSecurityMode">Property <b>DistributorSecurityMode</b></seealso>
		///	<seealso cref="DistributorPassword">Property <b>DistributorPassword</b></seealso>
        public string Distributor {
			get {
				// Returns the current value by casting the parameter object to string.
				return (String)m_Distributor;
			}
			set {
				// Both distributor connections and the agent-identity error message use this
				// value.
				m_Distributor.Set(value);
			}
		}
			
		/// <summary>
		/// Default value is SecurityMode.Standard.
		/// Work with DistributorLogin and DistributorPassword 
		/// </summary>
		/// <remarks>
		///	<para>The value of this property on the 
		///	agent must match the value on the Distribution Agent or Log Reader Agent 
		///	to which the agent will be connected.</para><para>This value must match regardless 
		///	of whether the agent will be connected to Distribution Agent running locally, 
		///	which uses the efficient RPC mechanism, or whether the agent will be connected 
		///	to a Local or Remote Distribution Agent via the TDS-SQLClient connection.</para>
		/// </remarks>
		/// <seealso cref="Distributor">Property <b>Distributor</b></seealso>
		/// <seealso cref="DistributorLogin">Property <b>DistributorLogin</b></seealso>
		/// <seealso cref="DistributorPassword">Property <b>DistributorPassword</b></seealso>
        public SecurityMode DistributorSecurityMode {
			get {
				// Cast from the parameter object; CheckRequirements reads the same cast.
				return(((SecurityMode)m_DistributorSecurityMode));
			}
			set {
				// Setting this, even to the current value, may make CheckRequirements apply the
				// login check if the parameter records it as modified.
				m_DistributorSecurityMode.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/DistributorLogin/*'/>
		///	<seealso cref="Distributor">Property <b>Distributor</b></seealso>
		///	<seealso cref="DistributorSecurityMode">Property <b>DistributorSecurityMode</b></seealso>
		///	<seealso cref="DistributorPassword">Property <b>DistributorPassword</b></seealso>
        public string DistributorLogin {
			get {
				// Returns the current value by casting the parameter object to string.
				return (String)m_DistributorLogin;
			}
			set {
				// A blank value with standard security fails CheckRequirements when either this or
				// the security mode was set.
				m_DistributorLogin.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/DistributorPassword/*'/>
		///	<seealso cref="DistributorEncryptedPassword">Property <b>DistributorPassword</b></seealso>
		///	<seealso cref="Distributor">Property <b>Distributor</b></seealso>
		///	<seealso cref="DistributorLogin">Property <b>DistributorLogin</b></seealso>
		///	<seealso cref="DistributorSecurityMode">Property <b>DistributorSecurityMode</b></seealso>
        public string DistributorPassword {
			get {
				// Reads the same parameter object as DistributorEncryptedPassword.
				return (String)m_DistributorPassword;
			}
			set {
				// Plain-text set; the encrypted property sets the same object through
				// SetFromEncryptedString.
				m_DistributorPassword.Set(value);
			}
		}

		/// <summary>
		/// Represents the <i>DistributorPassword</i> property of the agent, in encrypted form.
		/// </summary>
		/// <remarks>
		/// Unless modified, default value is "".
		/// </remarks>
		/// <seealso cref="DistributorPassword">Property <b>DistributorPassword</b></seealso>
        [ComVisibleAttribute(false)]
        public string DistributorEncryptedPassword {
			get {
				// Returns the same cast as DistributorPassword, since both properties share one
				// parameter object.
				return (String)m_DistributorPassword;
			}
			set {
				// Only the setter differs from DistributorPassword: it passes the value through
				// SetFromEncryptedString.
				m_DistributorPassword.SetFromEncryptedString(value);
			}
		}
		
		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/PublisherSecurityMode/*'/>
		///	<seealso cref="Distributor">Property <b>Distributor</b></seealso>
		///	<seealso cref="DistributorLogin">Property <b>DistributorLogin</b></seealso>
		///	<seealso cref="DistributorSecurityMode">Property <b>DistributorSecurityMode</b></seealso>
		///	<seealso cref="DistributorPassword">Property <b>DistributorPassword</b></seealso>
        ///	<seealso cref="Publisher">Property <b>Publisher</b></seealso>
        ///	<seealso cref="PublisherDatabase">Property <b>PublisherDatabase</b></seealso>
        ///	<seealso cref="PublisherLogin">Property <b>PublisherLogin</b></seealso>
        ///	<seealso cref="PublisherPassword">Property <b>PublisherPassword</b></seealso>
        ///	<seealso cref="PublisherEncryptedPassword">Property <b>PublisherPassword</b></seealso>
        public SecurityMode PublisherSecurityMode {
			get {
				// Returns the current value by casting the parameter object to SecurityMode.
				return (SecurityMode)m_PublisherSecurityMode;
			}
			set {
				// Setting it explicitly stops GetPublisherSecurity from loading stored
				// credentials, and it is rejected for ORACLE-prefixed publisher types.
				m_PublisherSecurityMode.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/PublisherLogin/*'/>
		///	<seealso cref="Publisher">Property <b>Publisher</b></seealso>
		///	<seealso cref="PublisherDatabase">Property <b>PublisherDatabase</b></seealso>
		///	<seealso cref="PublisherSecurityMode">Property <b>PublisherSecurityMode</b></seealso>
		///	<seealso cref="PublisherLogin">Property <b>PublisherLogin</b></seealso>
		///	<seealso cref="PublisherPassword">Property <b>PublisherPassword</b></seealso>
		///	<seealso cref="PublisherEncryptedPassword">Property <b>PublisherPassword</b></seealso>
        public string PublisherLogin {
			get {
				// Returns the current value by casting the parameter object to string.
				return (String)m_PublisherLogin;
			}
			set {
				// Setting it explicitly stops GetPublisherSecurity from loading stored
				// credentials, and it is rejected for ORACLE-prefixed publisher types.
				m_PublisherLogin.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/PublisherPassword/*'/>
		///	<seealso cref="Publisher">Property <b>Publisher</b></seealso>
		///	<seealso cref="PublisherDatabase">Property <b>PublisherDatabase</b></seealso>
		///	<seealso cref="PublisherSecurityMode">Property <b>PublisherSecurityMode</b></seealso>
		///	<seealso cref="PublisherLogin">Property <b>PublisherLogin</b></seealso>
		///	<seealso cref="PublisherPassword">Property <b>PublisherPassword</b></seealso>
		///	<seealso cref="PublisherEncryptedPassword">Property <b>PublisherPassword</b></seealso>
        public string PublisherPassword {
			get {
				// Reads the same parameter object as PublisherEncryptedPassword.
				return (String)m_PublisherPassword;
			}
			set {
				// Setting it explicitly is rejected for ORACLE-prefixed publisher types. It may
				// also be replaced by the stored value when login and mode were not set.
				m_PublisherPassword.Set(value);
			}
		}

		/// <summary>
		/// Represents the <i>PublisherPassword</i> property of the agent, in encrypted form.
		/// </summary>
		/// <remarks>
		/// Unless modified, default value is "".
		/// </remarks>
		/// <seealso cref="PublisherPassword">Property <b>PublisherPassword</b></seealso>
        [ComVisibleAttribute(false)]
        public string PublisherEncryptedPassword {
			get {
				// Returns the same cast as PublisherPassword, since both properties share one
				// parameter object.
				return (String)m_PublisherPassword;
			}
			set {
				// Only the setter differs from PublisherPassword: it passes the value through
				// SetFromEncryptedString, which is also how the stored password is loaded.
				m_PublisherPassword.SetFromEncryptedString(value);
			}
		}

		/// <summary>
		/// Represents the <i>MaxBcpThreads</i> property of the agent.
		/// </summary>
		/// <remarks>
		/// The default value is 1. MaxBcpThreads determines the number 
        /// threads that can concurrently bulk copy table subsets. 
		/// If the agent encounters gigantic text rows (above 16K), 
        /// only one BCP thread is used.
        ///	Unless modified, default value is 1.
		/// </remarks>
		/// <seealso cref="Snapshot.ReaderThread.GenerateTableSubsetByBCPOut()">Method <b>ReaderThread.GenerateTableSubsetByBCPOut()</b></seealso>
        public int MaxBcpThreads {
			get {
				// Returns the current value by casting the parameter object to int.
				return (int)m_MaxBcpThreads;
			}
			set {
				// Any range rule is applied inside MaxBcpThreadsParameter, not here.
				m_MaxBcpThreads.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/BCPBatchSize/*'/>
		///	<seealso cref="Snapshot.ReaderThread.GenerateTableSubsetByBCPOut()">Method <b>ReaderThread.GenerateTableSubsetByBCPOut()</b></seealso>
        public int BcpBatchSize {
			get {
				// Returns the current value by casting the parameter object to int.
				return (int)m_BcpBatchSize;
			}
			set {
				// Any range rule is applied inside BcpBatchSizeParameter, not here.
				m_BcpBatchSize.Set(value);
			}
		}

		/// <summary>
		/// Represents the <i>RowDelimiter</i> property of the agent. 
		/// </summary>
		/// <remarks>
        /// The snapshot agent normally sends rows to be generated through the 
        /// BCP-OUT process. BCP requires that the output data files have row and 
        /// field delimiters. This option allows the customer to set it to a 
        /// concatenation of any characters in the ASCII forms. E.g., 13 10 is 
        /// the ASCII equivalent of the regular row delimiter. Just careful to 
        /// choose a delimiter that will never be normally embedded in the data. 
        /// If the delimiter is embedded in the data, bad things will happen.
        /// Default value is 13 10.
        ///	Unless modified, default value is 13 10.
		/// </remarks>
		/// <seealso cref="Snapshot.ReaderThread.GenerateTableSubsetByBCPOut()">Method <b>ReaderThread.GenerateTableSubsetByBCPOut()</b></seealso>
		public string RowDelimiter {
			get {
				// Returns the current value by casting the parameter object to string.
				return (String)m_RowDelimiter;
			}
			set {
				// Parsing of the delimiter text is left to RowDelimiterParameter.
				m_RowDelimiter.Set(value);
			}
		}

		/// <summary>
		/// Represents the <i>FieldDelimiter</i> property of the agent. 
		/// </summary>
		/// <remarks>
		/// The snapshot agent normally sends rows to be generated through the BCP-OUT process. 
        /// BCP requires that the output data files have row and field delimiters. This option allows 
        /// the customer to set it to any concatenation of characters in the ASCII forms. E.g., 124 
        /// is the ASCII equivalent of the regular field delimiter. Just be careful to choose a delimiter 
        /// that will never be normally embedded in the data. If the delimiter is embedded in the data, bad things will happen.
        /// Unless modified, default value is 124.
		/// </remarks>
		/// <seealso cref="Snapshot.ReaderThread.GenerateTableSubsetByBCPOut()">Method <b>ReaderThread.GenerateTableSubsetByBCPOut()</b></seealso>
		public string FieldDelimiter {
			get {
				// Returns the current value by casting the parameter object to string.
				return (String)m_FieldDelimiter;
			}
			set {
				// Parsing of the delimiter text is left to FieldDelimiterParameter.
				m_FieldDelimiter.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/70Subscribers/*'/>
        ///	<seealso cref="MaxNetworkOptimization">Property <b>MaxNetworkOptimization</b></seealso>
        ///	<seealso cref="Snapshot.ReaderThread.GenerateTableSubsetByBCPOut()">Method <b>ReaderThread.GenerateTableSubsetByBCPOut()</b></seealso>
        public bool Supports70Subscribers {
			get {
				// Returns the current value by casting the parameter object to bool.
				return(bool)m_70Subscribers;
			}
			set {
				// Stored through the parameter object's Set.
				m_70Subscribers.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/DynamicFilterLogin/*'/>
        ///	<seealso cref="DynamicFilterHostName">Property <b>DynamicFilterHostName</b></seealso>
        ///	<seealso cref="DynamicSnapshotLocation">Property <b>DynamicSnapshotLocation</b></seealso>
        ///	<seealso cref="OnetimeDynamicSnapshot">Property <b>OnetimeDynamicSnapshot</b></seealso>
        ///	<seealso cref="StartQueueTimeout">Property <b>StartQueueTimeout</b></seealso>
        public string DynamicFilterLogin {
			get {
				// Returns the current value by casting the parameter object to string.
				return (String)m_DynamicFilterLogin;
			}
			set {
				// Sent to the agent-identity lookup only when non-empty, set explicitly, and a
				// dynamic snapshot location is also given.
				m_DynamicFilterLogin.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/DynamicFilterHostName/*'/>
		///	<seealso cref="DynamicFilterLogin">Property <b>DynamicFilterLogin</b></seealso>
 		///	<seealso cref="DynamicSnapshotLocation">Property <b>DynamicSnapshotLocation</b></seealso>
		///	<seealso cref="OnetimeDynamicSnapshot">Property <b>OnetimeDynamicSnapshot</b></seealso>
		///	<seealso cref="StartQueueTimeout">Property <b>StartQueueTimeout</b></seealso>
		public string DynamicFilterHostName {
			get {
				// Returns the current value by casting the parameter object to string.
				return (String)m_DynamicFilterHostName;
			}
			set {
				// Sent to the agent-identity lookup under the same three conditions as
				// DynamicFilterLogin.
				m_DynamicFilterHostName.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/DynamicSnapshotLocation/*'/>
		///	<seealso cref="DynamicFilterLogin">Property <b>DynamicFilterLogin</b></seealso>
		///	<seealso cref="DynamicFilterHostName">Property <b>DynamicFilterHostName</b></seealso>
		///	<seealso cref="OnetimeDynamicSnapshot">Property <b>OnetimeDynamicSnapshot</b></seealso>
		///	<seealso cref="StartQueueTimeout">Property <b>StartQueueTimeout</b></seealso>
		///	<seealso cref="Snapshot.ReaderThread.GenerateTableSubsetByBCPOut()">Method <b>ReaderThread.GenerateTableSubsetByBCPOut()</b></seealso>
		public string DynamicSnapshotLocation {
			get {
				// Returns the current value by casting the parameter object to string.
				return(string)m_DynamicSnapshotLocation;
			}
			set {
				// Setting a non-empty value makes CheckRequirements require merge replication.
				m_DynamicSnapshotLocation.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/StartQueueTimeout/*'/>
        ///	<seealso cref="DynamicFilterHostName">Property <b>DynamicFilterHostName</b></seealso>
        ///	<seealso cref="DynamicFilterLogin">Property <b>DynamicFilterLogin</b></seealso>
        ///	<seealso cref="DynamicSnapshotLocation">Property <b>DynamicSnapshotLocation</b></seealso>
        ///	<seealso cref="OnetimeDynamicSnapshot">Property <b>OnetimeDynamicSnapshot</b></seealso>
        public int StartQueueTimeout {
			get {
				// Returns the current value by casting the parameter object to int.
				return (int)m_StartQueueTimeout;
			}
			set {
				// Stored through the parameter object's Set.
				m_StartQueueTimeout.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/MaxNetworkOptimization/*'/>
        ///	<seealso cref="Supports70Subscribers">Property <b>Supports70Subscribers</b></seealso>
        public bool MaxNetworkOptimization {
			get {
				// Returns the current value by casting the parameter object to bool.
				return(bool)(m_MaxNetworkOptimization);
			}
			set {
				// Stored through the parameter object's Set.
				m_MaxNetworkOptimization.Set(value);
			}
		}

		///	<include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/OnetimeDynamicSnapshot/*'/>
        ///	<seealso cref="DynamicFilterHostName">Property <b>DynamicFilterHostName</b></seealso>
        ///	<seealso cref="DynamicFilterLogin">Property <b>DynamicFilterLogin</b></seealso>
        ///	<seealso cref="DynamicSnapshotLocation">Property <b>DynamicSnapshotLocation</b></seealso>
        ///	<seealso cref="StartQueueTimeout">Property <b>StartQueueTimeout</b></seealso>
        public bool OnetimeDynamicSnapshot {
			get {
				// Returns the current value by casting the parameter object to bool.
				return(bool)(m_OnetimeDynamicSnapshot);
			}
			set {
				// Stored through the parameter object's Set.
				m_OnetimeDynamicSnapshot.Set(value);
			}
		}

		#endregion

		#region Methods

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/CheckNamedCancellationPoint/*' />
		/// 
		///	<seealso cref="Snapshot.ReaderThread.GenerateTableSubsetByBCPOut()">Method <b>ReaderThread.GenerateTableSubsetByBCPOut()</b></seealso>
		internal void CheckNamedCancellationPoint(string cancelPointName) {
			// Fires only if a cancel point name was configured, with an exact case-sensitive
			// invariant comparison. With /CancelPointName "Start", a call with "Start" aborts the
			// calling thread and "start" does not. Thread.Abort raises ThreadAbortException in the
			// caller, so callers unwind through their finally blocks.
			if (m_CancelPointName.Modified && String.Compare((string)m_CancelPointName, cancelPointName, false, CultureInfo.InvariantCulture) == 0)
				Thread.CurrentThread.Abort();
		}

		#endregion

		/// <summary>
		/// Queries stored publisher security for this agent. It must run after GetAgentIdentity has
		/// set m_AgentID.
		/// </summary>
		private void GetPublisherSecurityCommand(out SqlCommand command) {
			// Runs on the first distributor connection, whose database has already been switched
			// to the distribution database.
			command = new SqlCommand("sp_MShelp_snapshot_agent", m_DistributorConnection);
			command.CommandType = CommandType.StoredProcedure;
			SqlParameter parameter = command.Parameters.Add("@agent_id", SqlDbType.Int);
			// m_AgentID comes from GetAgentIdentityProcessResult.
			parameter.Value = m_AgentID;
		}

		/// <summary>
		/// Reads only the first row, with columns 0 to 2 as security mode, login and encrypted
		/// password.
		/// </summary>
		private void GetPublisherSecurityProcessResult(SqlDataReader dataReader) {
			// No row means the lookup returned nothing for this agent, and the run stops with a
			// permissions-related message.
			if (!dataReader.Read())
				throw new ReplicationAgentException(StringResources.GetPublisherInfoRequiresDatabaseOwner);
			// A NULL security mode becomes 0.
			m_PublisherSecurityMode.Set(Utilities.OnNullSqlInt32MapTo0(dataReader.GetSqlInt32(0)));
			// A NULL login becomes an empty string.
			m_PublisherLogin.Set(Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(1)));
			// The stored password is applied in its encrypted form, and NULL becomes an empty
			// string first.
			m_PublisherPassword.SetFromEncryptedString(Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(2)));
		}

		/// <summary>
		/// Asks the distributor about this publisher; the sysname parameter is limited to 128
		/// characters.
		/// </summary>
		private void GetDistPublisherInformationCommand(out SqlCommand command) {
			command = new SqlCommand("sp_helpdistpublisher", m_DistributorConnection);
			command.CommandType = CommandType.StoredProcedure;
			SqlParameter parameter = command.Parameters.Add("@publisher", SqlDbType.NVarChar, 128); // sysname
			parameter.Value = (string)m_Publisher;
		}

		/// <summary>
		/// Stored credentials are loaded only when neither login nor security mode was set
		/// explicitly, so explicit options take precedence.
		/// </summary>
		private void GetPublisherSecurity() {
			if (!(m_PublisherLogin.Modified || m_PublisherSecurityMode.Modified))
                ExecuteWithOptionalResults(new CommandSetupDelegate(GetPublisherSecurityCommand), new ProcessResultsDelegate(GetPublisherSecurityProcessResult));
		}

		/// <summary>
		/// Uses columns 1 (distribution database), 5 (status), 6 (working directory) and 9
		/// (publisher type) of the first row, and applies per-publisher-type rules.
		/// </summary>
		private void GetDistPublisherInformationProcessResult(SqlDataReader dataReader) {
			// An empty result stops the run with the same message as the publisher security
			// lookup.
			if (!dataReader.Read())
				throw new ReplicationAgentException(StringResources.GetPublisherInfoRequiresDatabaseOwner);
			// 1-distribution, 5-status, 6-working directory
			if (!dataReader.GetBoolean(5))
				throw new ReplicationAgentException(StringResources.NoSnapshotForInactivePublisher);
            // The distribution database is always taken from the distributor, even if it was set
            // on the command line.
            m_DistributionDB.SetFromString(Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(1)));
            // An explicitly set publisher type is kept. Otherwise column 9 is read only when the
            // distributor's version reports IsYukonPlus.
            if (!m_PublisherType.Modified) {
				// This is to check if this is Yukon or not
                if (new SqlServerVersionCracker(new Version(m_DistributorConnection.ServerVersion)).IsYukonPlus) 
					m_PublisherType.SetFromString(Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(9)));
            }
			// This comparison is exact and case-sensitive, unlike the case-insensitive one in
			// InstantiateSnapshotProvider.
			if ((string)m_PublisherType == "MSSQLSERVER") {
                // A blank or whitespace publisher database is rejected for this publisher type.
                if (((string)m_PublisherDatabase).Trim().Length == 0) // PublisherDB.value
                    throw new ReplicationAgentException(StringResources.MissingRequiredParameter, "PublisherDB");
            } else if (((string)m_PublisherType).Substring(0, "ORACLE".Length).ToUpper(CultureInfo.InvariantCulture) == "ORACLE") {
                // A publisher database is optional here, but if given it must equal the publisher
                // name.
                if (((string)m_PublisherDatabase).Length > 0 && (string)m_Publisher != (string)m_PublisherDatabase)
					throw new ReplicationAgentException(StringResources.InvalidPublisherDB, m_PublisherDatabase, m_Publisher);
                // Merge is rejected for any ORACLE-prefixed type before a provider is chosen.
                if ((ReplicationType)m_ReplicationType == ReplicationType.Merge)
                    throw new ReplicationAgentException(StringResources.MergeReplicationNotSupportedByHRepl);
                // Login, password and security mode must not be set explicitly for this publisher
                // type; each one has its own error.
                if (m_PublisherLogin.Modified)
                    throw new ReplicationAgentException(StringResources.OptionNotSupportedByHRepl, "PublisherLogin");
                if (m_PublisherPassword.Modified)
                    throw new ReplicationAgentException(StringResources.OptionNotSupportedByHRepl, "PublisherPassword");
                if (m_PublisherSecurityMode.Modified)
                    throw new ReplicationAgentException(StringResources.OptionNotSupportedByHRepl, "PublisherSecurityMode");
                // The publisher database is replaced with column 1, the same value stored as the
                // distribution database.
                m_PublisherDatabase.SetFromString(Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(1)));
            }
			// Read with GetString, so unlike the other columns a NULL here is not mapped to a
			// default.
			m_WorkingDirectory = dataReader.GetString(6); // 6-working directory
		}

		/// <summary>
		/// After the result is processed, the connection switches to the distribution database it
		/// just learned. Later lookups on this connection run there.
		/// </summary>
		private void GetDistPublisherInformation() {
			ExecuteWithOptionalResults(new CommandSetupDelegate(GetDistPublisherInformationCommand), new ProcessResultsDelegate(GetDistPublisherInformationProcessResult));
			m_DistributorConnection.ChangeDatabase((string)m_DistributionDB);
		}

		/// <summary>
		/// Looks up the publisher's server ID. The master.. prefix makes this work while connected
		/// to the distribution database, and upper on both sides makes the name match
		/// case-insensitive.
		/// </summary>
		private void GetPublisherIDCommand(out SqlCommand command) {
            command = new SqlCommand("select 'id' = convert(int, srvid) from master..sysservers where upper(srvname) = upper(@publisher)", m_DistributorConnection);
            command.CommandType = CommandType.Text;
            SqlParameter parameter = command.Parameters.Add("@publisher", SqlDbType.NVarChar, 128); // sysname
            parameter.Value = (string)m_Publisher;
		}

		/// <summary>
		/// This delegate calls no Read itself. It takes column 0 of the row the reader is on when
		/// ExecuteWithResults hands it over.
		/// </summary>
		private void GetPublisherIDProcessResult(SqlDataReader dataReader) {
			m_PublisherID = dataReader.GetInt32(0);
		}

		/// <summary>
		/// Uses ExecuteWithResults rather than the optional variant used by the other lookups.
		/// </summary>
		private void GetPublisherID() {
			ExecuteWithResults(new CommandSetupDelegate(GetPublisherIDCommand), new ProcessResultsDelegate(GetPublisherIDProcessResult));
		}

		/// <summary>
		/// Looks up the agent's ID and name from publisher ID, database and publication. Optional
		/// arguments are added only when they have values.
		/// </summary>
		private void GetAgentIdentityCommand(out SqlCommand command) {
			command = new SqlCommand("sp_MShelp_snapshot_agentid", m_DistributorConnection);
			command.CommandType = CommandType.StoredProcedure;

			// The int publisher ID is sent as a SmallInt parameter.
			SqlParameter parameter = command.Parameters.Add("@publisher_id", SqlDbType.SmallInt);
			parameter.Value = m_PublisherID;

			parameter = command.Parameters.Add("@publisher_db", SqlDbType.NVarChar, 128); // sysname
			parameter.Value = (string)m_PublisherDatabase;

			parameter = command.Parameters.Add("@publication", SqlDbType.NVarChar, 128); // sysname
			parameter.Value = (string)m_Publication;

			// A non-empty job ID is converted from a hexadecimal string to a 16-byte binary
			// argument.
			if (!Utilities.IsEmptyString((string)(m_JobID))) {
				parameter = command.Parameters.Add("@job_id", SqlDbType.Binary, 16);
				parameter.Value = Utilities.HexadecimalStringToByteArray((string)(m_JobID));
			}

			// The dynamic filter arguments are considered only when a dynamic snapshot location is
			// given.
			if (!Utilities.IsEmptyString((string)m_DynamicSnapshotLocation)) {
				parameter = command.Parameters.Add("@dynamic_snapshot_location", SqlDbType.NVarChar, 255);
				parameter.Value = (string)m_DynamicSnapshotLocation;
				// Login is sent only if non-empty and set explicitly. For example, with a location
				// and /DynamicFilterLogin both set, @dynamic_filter_login is added; with only the
				// login set, neither argument is added.
				if (!Utilities.IsEmptyString((string)m_DynamicFilterLogin) && m_DynamicFilterLogin.Modified) {
					parameter = command.Parameters.Add("@dynamic_filter_login", SqlDbType.NVarChar, 128); // sysname
					parameter.Value = (string)m_DynamicFilterLogin;
				}
				// The host name follows the same rule as the login.
				if (!Utilities.IsEmptyString((string)m_DynamicFilterHostName) && m_DynamicFilterHostName.Modified) {
					parameter = command.Parameters.Add("@dynamic_filter_hostname", SqlDbType.NVarChar, 128); // sysname
					parameter.Value = (string)m_DynamicFilterHostName;
				}
			}
		}

		/// <summary>
		/// The first row supplies the agent ID (column 0) and agent name (column 1).
		/// GetPublisherSecurityCommand needs the ID.
		/// </summary>
		private void GetAgentIdentityProcessResult(SqlDataReader dataReader) {
			if (dataReader.Read()) {
				m_AgentID = dataReader.GetInt32(0);
				m_AgentName = dataReader.GetString(1);
				return;
			}
			// With no row, the error names distributor, publisher, publisher database and
			// publication so the missing agent can be identified.
			throw new ReplicationAgentException(StringResources.NoSnapshotGenerationAgentInfo, m_Distributor, m_Publisher, m_PublisherDatabase, m_Publication);
		}

		private void GetAgentIdentity() {
			ExecuteWithOptionalResults(new CommandSetupDelegate(GetAgentIdentityCommand), new ProcessResultsDelegate(GetAgentIdentityProcessResult));
		}

		/// <summary>
		/// Opens the distributor connection and runs the lookups in dependency order. The ID from
		/// GetPublisherID feeds GetAgentIdentity, whose agent ID feeds GetPublisherSecurity.
		/// </summary>
		private void SetupDistributorConnections() {
			LogMessage(StringResources.AgentHistoryStartup);
            LogMessage(StringResources.ConnectingToServer, StringResources.resourceManager.GetString("Distributor", CultureInfo.CurrentCulture), m_Distributor.ToString());
            // The connection name embeds publisher, database and publication, each cut to 23
            // characters by ContractStringToFit.
            m_DistributorConnection = Utilities.CreateOpenedSqlConnection("Snapshot Agent History Connection for publication '" + Utilities.ContractStringToFit((string)this.m_Publisher, 23) + ":" + Utilities.ContractStringToFit((string)this.m_PublisherDatabase, 23) + ":" + Utilities.ContractStringToFit((string)m_Publication, 23) + "'", m_Distributor, m_DistributionDB, m_DistributorSecurityMode, m_DistributorLogin, m_DistributorPassword, m_LoginTimeout, m_PacketSize, new ServerNameParameter(m_Mutex, "Distributor"));
			// The history logger is handed this first connection and the query timeout before the
			// logger is started.
			m_HistoryLogger.SetConnection(m_DistributorConnection, m_QueryTimeout);

			// Retrieve the distribution database and publisher information
			GetDistPublisherInformation();

			// Get the Publisher ID
			GetPublisherID();

			// Get the Agent Identity
			GetAgentIdentity();

			// Catch any publisher security modifications to agent's distdb.dbo.MSsnapshot_agent
			GetPublisherSecurity();

			// Starts the Thread History Writer
			m_HistoryLogger.Start();

			// Now let's get a connection to the distribution database
            m_DistributorConnection = Utilities.CreateOpenedSqlConnection("Snapshot Agent Distributor Connection for publication '" + Utilities.ContractStringToFit((string)this.m_Publisher, 23) + ":" + Utilities.ContractStringToFit((string)this.m_PublisherDatabase, 23) + ":" + Utilities.ContractStringToFit((string)m_Publication, 23) + "'", m_Distributor, m_DistributionDB, m_DistributorSecurityMode, m_DistributorLogin, m_DistributorPassword, m_LoginTimeout, m_PacketSize, new ServerNameParameter(m_Mutex, "Distributor"));
		}

		///	<include file='AgentCore.xml' path='doc/AgentCore/ProfileAgentType/*'/>
        protected override int ProfileAgentType  {
			get {
				// The value 1 stands for the snapshot agent type, as the trailing note says.
				return 1; // snapshot
			}
		}

        ///	<include file='AgentCore.xml' path='doc/AgentCore/AgentTypeString/*'/>
		protected override string AgentTypeString {
			get {
                // A localized display name read from the resource manager for the current culture.
                return StringResources.resourceManager.GetString("Snapshot", CultureInfo.CurrentCulture); // snapshot
			}
		}

		#region Execution
			
		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/InternalRun/*' />
		/// 
		/// <internalonly />
		protected override void InternalRun() {
			// The order is required. Options are validated before any connection, and the
			// distributor lookups fill the distribution database, agent ID and publisher type. The
			// profile is then loaded before the provider reads the options.
			try {
                // Fails fast on bad option combinations before any server is contacted.
                CheckRequirements();
                // Opens the distributor connections and fills the distribution database, agent
                // identity and publisher credentials.
                SetupDistributorConnections();
                // Loads the agent profile before the snapshot provider is created.
                GetAgentProfile();
				// The provider is chosen only after the lookups, because the publisher type may
				// have been filled from the distributor.
				Snapshot.SnapshotProvider snapshotProvider = InstantiateSnapshotProvider();
				// Generation runs within the try, so the cleanup below runs even if it fails or
				// the thread is aborted.
				snapshotProvider.GenerateSnapshot();
			} finally {
				// Clears the distribution database, so a later run on this object starts with an
				// empty value and looks it up again.
				m_DistributionDB.Set("");
                // The connection field is closed and nulled, so a second run opens new connections
                // and the null check guards against a failure before any connection existed.
                if (m_DistributorConnection != null) {
                    m_DistributorConnection.Close();
                    m_DistributorConnection = null;
                }
			}
		}


		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/GenerateSnapshot/*' />
		/// 
		public void GenerateSnapshot() {
			// Delegates to the base Run.
			Run();
		}

		#endregion

		/// <summary>
		/// Identifies the thread as a Snapshot Agent
		/// </summary>
		/// <seealso cref="Microsoft.SqlServer.Replication.AgentCore.DatabaseCleanup(SqlConnection[])">Method <b>AgentCore.DatabaseCleanup(SqlConnection[])</b></seealso>
        protected override string ThreadNamePrefix {
			get {
				// The trailing space leaves room for whatever text follows the prefix in the
				// thread name.
				return "Snapshot Agent ";
			}
		}

		/// <summary>
		/// Writes the agent banner to history file.
		/// </summary>
		/// <seealso cref="Microsoft.SqlServer.Replication.AgentCore.DisplayBanner()">Method <b>AgentCore.DisplayBanner()</b></seealso>
        protected override void DisplayBanner() {
            // Logs the same banner resource used in Usage, with assembly version and file version.
            LogMessage(StringResources.SnapshotGenerationAgentBanner, Assembly.GetExecutingAssembly().GetName().Version, ((AssemblyFileVersionAttribute)(Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0])).Version);
		}



		#region Message Logging 
			 
		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/LogMessage/*' />
		/// 
		internal void LogMessage(long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList) {
			// Wraps a message that carries the delivered-command count and duration. The resource
			// is cast to its MessageTag so the dispatcher can identify it.
			DispatchMessage(new TaggedReplMessage(
				(MessageTag)taggedStringResource, 
				m_SnapshotMessageFactory.CreateAgentMessage(deliveredCommands, duration, taggedStringResource, argumentList)));
		}

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/LogMessage/*' />
		/// 
		internal void LogMessage(MessageStatus messageStatus, long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList) {
			// Same as the previous overload, with an explicit message status.
			DispatchMessage(new TaggedReplMessage(
				(MessageTag)taggedStringResource, 
				m_SnapshotMessageFactory.CreateAgentMessage(messageStatus, deliveredCommands, duration, taggedStringResource, argumentList)));
		}

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/LogMessage/*' />
		/// 
		internal void LogMessage(MessageStatus messageStatus, byte percentCompleted, long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList) {
			// Same as the previous overload, with a completion percentage as a byte.
			DispatchMessage(new TaggedReplMessage(
				(MessageTag)taggedStringResource, 
				m_SnapshotMessageFactory.CreateAgentMessage(messageStatus, percentCompleted, deliveredCommands, duration, taggedStringResource, argumentList)));
		}

		#endregion
		#region ISnapshotGenerationAgent

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/saHistoryVerboseLevel/*' />
		/// 
		int ISnapshotGenerationAgent.HistoryVerboseLevel {
			get {
				// Each ISnapshotGenerationAgent member is an explicit implementation that forwards
				// to the base member of the same name.
				return base.HistoryVerboseLevel;
			}
			set {
				base.HistoryVerboseLevel = value;
			}
		}

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/scOutput/*' />
		/// 
		string ISnapshotGenerationAgent.Output {
			get {
				// Forwards to the base Output property.
				return base.Output;
			}
			set {
				base.Output = value;
			}
		}

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/saOutputVerboseLevel/*' />
		/// 
		int ISnapshotGenerationAgent.OutputVerboseLevel {
			get {
				// Forwards to the base OutputVerboseLevel property.
				return base.OutputVerboseLevel;
			}
			set {
				base.OutputVerboseLevel = value;
			}
		}

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/saPacketSize/*' />
		/// 
		int ISnapshotGenerationAgent.PacketSize {
			get {
				// Forwards to the base PacketSize property.
				return base.PacketSize;
			}
			set {
				base.PacketSize = value;
			}
		}

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/saProfileName/*' />
		/// 
		string ISnapshotGenerationAgent.ProfileName {
			get {
				// Forwards to the base ProfileName property.
				return base.ProfileName;
			}
			set {
				base.ProfileName = value;
			}
		}

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/saLoginTimeout/*' />
		/// 
		int ISnapshotGenerationAgent.LoginTimeout {
			get {
				// Forwards to the base LoginTimeout property.
				return base.LoginTimeout;
			}
			set {
				base.LoginTimeout = value;
			}
		}

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/saQueryTimeout/*' />
		/// 
		int ISnapshotGenerationAgent.QueryTimeout {
			get {
				// Forwards to the base QueryTimeout property.
				return base.QueryTimeout;
			}
			set {
				base.QueryTimeout = value;
			}
		}

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/saRun/*' />
		/// 
		void ISnapshotGenerationAgent.Run() {
			// Calls the base Run, the same path used by the public GenerateSnapshot.
			base.Run();
		}

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/ResetParametersToDefault/*' />
		/// 
		void ISnapshotGenerationAgent.ResetParametersToDefault() {
			// Forwards to the base ResetParametersToDefault.
			base.ResetParametersToDefault();
		}

		/// 
		/// <include file='SnapshotGenerationAgent.xml' path='doc/SnapshotGenerationAgent/saComErrorCollection/*' />
		/// 
		System.Collections.IEnumerable ISnapshotGenerationAgent.ComErrorCollection {
			get {
				// Forwards to the base ComErrorCollection property.
				return base.ComErrorCollection;
			}
		}


		#endregion

        /// <summary>
        /// Builds SnapshotHistoryMessage objects for each message shape. Every one is given the
        /// owning agent so it can draw on agent state.
        /// </summary>
        internal class SnapshotGenerationAgentMessageFactory : ISnapshotGenerationAgentMessageFactory {
            /// <summary>
            /// Set once by the public constructor and never reassigned.
            /// </summary>
            SnapshotGenerationAgent m_SnapshotGenerationAgent;

            /// <summary>
            /// Private, so the factory can only be created with an owning agent.
            /// </summary>
            SnapshotGenerationAgentMessageFactory() : base() { }

            public SnapshotGenerationAgentMessageFactory(SnapshotGenerationAgent snapshotGenerationAgent) {
                m_SnapshotGenerationAgent = snapshotGenerationAgent;
            }

            #region IAgentMessageFactory
            /// <summary>
            /// The basic shape: a resource and its arguments.
            /// </summary>
            public HistoryMessage CreateAgentMessage(TaggedStringResource taggedStringResource, params object[] argumentList) {
                return new Snapshot.SnapshotHistoryMessage(m_SnapshotGenerationAgent, taggedStringResource, argumentList);
            }

            /// <summary>
            /// Adds an explicit message status.
            /// </summary>
            public HistoryMessage CreateAgentMessage(MessageStatus messageStatus, TaggedStringResource taggedStringResource, params object[] argumentList) {
                return new Snapshot.SnapshotHistoryMessage(m_SnapshotGenerationAgent, messageStatus, taggedStringResource, argumentList);
            }

            /// <summary>
            /// Adds a completion percentage as a byte, from 0 to 255 by type.
            /// </summary>
            public HistoryMessage CreateAgentMessage(MessageStatus messageStatus, byte percentCompleted, TaggedStringResource taggedStringResource, params object[] argumentList) {
                return new Snapshot.SnapshotHistoryMessage(m_SnapshotGenerationAgent, messageStatus, percentCompleted, taggedStringResource, argumentList);
            }

            /// <summary>
            /// Builds a history message from an exception.
            /// </summary>
            public HistoryMessage CreateAgentMessage(Exception e) {
                return new Snapshot.SnapshotHistoryMessage(m_SnapshotGenerationAgent, e);
            }
            #endregion

            #region ISnapshotGenerationAgentMessageFactory
            /// <summary>
            /// The snapshot-specific shapes add the delivered-command count and duration used by
            /// the agent's LogMessage overloads.
            /// </summary>
            public HistoryMessage CreateAgentMessage(long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList) {
                return new Snapshot.SnapshotHistoryMessage(m_SnapshotGenerationAgent, deliveredCommands, duration, taggedStringResource, argumentList);
            }

            /// <summary>
            /// Adds an explicit message status to the command count and duration.
            /// </summary>
            public HistoryMessage CreateAgentMessage(MessageStatus messageStatus, long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList) {
                return new Snapshot.SnapshotHistoryMessage(m_SnapshotGenerationAgent, messageStatus, deliveredCommands, duration, taggedStringResource, argumentList);
            }

            /// <summary>
            /// Combines status, percentage, command count and duration, matching the third
            /// LogMessage overload.
            /// </summary>
            public HistoryMessage CreateAgentMessage(MessageStatus messageStatus, byte percentCompleted, long deliveredCommands, int duration, TaggedStringResource taggedStringResource, params object[] argumentList) {
                return new Snapshot.SnapshotHistoryMessage(m_SnapshotGenerationAgent, messageStatus, percentCompleted, deliveredCommands, duration, taggedStringResource, argumentList);
            }
            #endregion
        }
    }
}
