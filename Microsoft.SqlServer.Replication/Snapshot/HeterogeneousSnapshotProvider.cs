/*
 * Generates a snapshot for a publisher other than SQL Server, reading its publication, articles
 * and column mappings from the Distributor. GenerateSnapshot loads the publication and articles,
 * builds a SELECT over each table article's mapped columns, sends publisher-side begin markers,
 * and runs the subclass's bulk copy threads while scripting. It then sends end markers and, in a
 * retried Distributor transaction, posts the snapshot commands and sequence numbers. In a
 * concurrent snapshot the publisher sequence number is taken before the files are generated,
 * otherwise after them. Setup and Process delegates take no parameters, so scratch fields carry
 * the current article and connection into them and these calls run one at a time.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;
using static Microsoft.SqlServer.Replication.AgentCore;

namespace Microsoft.SqlServer.Replication.Snapshot
{
	/// <summary>
	/// The base of the snapshot providers for non-SQL Server (heterogeneous) publishers. The publication,
	/// its articles and their column mappings are kept at the Distributor, so everything but the data
	/// (and the publisher-side snapshot markers) is read from and written to the distribution database.
	/// </summary>
	internal abstract class HeterogeneousSnapshotProvider : SnapshotProvider
	{
		#region publication

		/// <summary>
		/// A heterogeneous publication, as sp_helppublication @publisher returns it at the Distributor.
		/// </summary>
		internal class HeterogeneousPublication : SnapshotProvider.IBasePublication
		{
			/// <summary>
			/// Filled from fixed column ordinals of the sp_helppublication row; the fields left
			/// unread keep these defaults.
			/// </summary>
			private int m_PubID;
			private string m_Name;
			private State m_Status;
			private PublicationType m_PublicationType;
			private InitialSyncType m_InitialSyncType;
			private PublicationAttributes m_Attributes = PublicationAttributes.None;
			private string m_AltSnapshotFolder = "";
			private string m_PreSnapshotScript = "";
			private string m_PostSnapshotScript = "";
			private string m_FtpAddress = "";
			/// <summary>
			/// Used as the FTP port also when the column is null.
			/// </summary>
			private int m_FtpPort = 21;
			private string m_FtpSubdirectory = "";
			private string m_FtpLogin = "";
			private string m_EncryptedFtpPassword = "";
			private ulong m_PreSnapshotScriptSequenceNumber;
			private ulong m_PostSnapshotScriptSequenceNumber;

			private HeterogeneousPublication()
			{
			}

			// columns as the transactional publication reads them (Release7/Publication.cs)
			internal HeterogeneousPublication( SqlDataReader dataReader, SequenceNumberDispenser sequenceNumberDispenser )
			{
				m_PubID = dataReader.GetInt32( 0 );
				m_Name = dataReader.GetString( 1 );
				m_Status = ( State ) dataReader.GetByte( 3 );
				// Zero reads as transactional and any other value as snapshot.
				m_PublicationType = ( dataReader.GetByte( 5 ) == 0 ) ? PublicationType.Transactional : PublicationType.Snapshot;
				m_InitialSyncType = ( InitialSyncType ) dataReader.GetByte( 6 );

				// Each true bit column adds one flag to m_Attributes, which the flag properties
				// below test.
				if ( dataReader.GetBoolean( 8 ) )
					m_Attributes |= PublicationAttributes.ImmediateSync;
				if ( dataReader.GetBoolean( 9 ) )
					m_Attributes |= PublicationAttributes.InternetEnabled;
				if ( dataReader.GetBoolean( 21 ) )
					m_Attributes |= PublicationAttributes.SnapshotInDefaultFolder;
				m_AltSnapshotFolder = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 22 ) );
				m_PreSnapshotScript = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 23 ) );
				m_PostSnapshotScript = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 24 ) );
				if ( dataReader.GetBoolean( 25 ) )
					m_Attributes |= PublicationAttributes.CompressSnapshot;
				m_FtpAddress = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 26 ) );
				m_FtpPort = dataReader.IsDBNull( 27 ) ? 21 : dataReader.GetInt32( 27 );
				m_FtpSubdirectory = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 28 ) );
				m_FtpLogin = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 29 ) );
				if ( dataReader.GetBoolean( 30 ) )
					m_Attributes |= PublicationAttributes.AllowDtsTransformation;

				// Both scripts draw from the dispenser through its explicit ulong conversion, the
				// pre-snapshot script first.
				m_PreSnapshotScriptSequenceNumber = ( ulong ) sequenceNumberDispenser;
				m_PostSnapshotScriptSequenceNumber = ( ulong ) sequenceNumberDispenser;
			}

			public int PubID { get { return m_PubID; } }
			public string Name { get { return m_Name; } }
			public State Status { get { return m_Status; } }
			public PublicationType PublicationType { get { return m_PublicationType; } }
			public InitialSyncType InitialSyncType { get { return m_InitialSyncType; } }
			public PublicationAttributes Attributes { get { return m_Attributes; } }

			public string PreSnapshotScript { get { return m_PreSnapshotScript; } }
			public string PostSnapshotScript { get { return m_PostSnapshotScript; } }
			public ulong PreSnapshotScriptSequenceNumber { get { return m_PreSnapshotScriptSequenceNumber; } }
			public ulong PostSnapshotScriptSequenceNumber { get { return m_PostSnapshotScriptSequenceNumber; } }
			public bool InternetEnabled
			{
				get { return ( m_Attributes & PublicationAttributes.InternetEnabled ) == PublicationAttributes.InternetEnabled; }
			}
			public bool CompressSnapshot
			{
				get { return ( m_Attributes & PublicationAttributes.CompressSnapshot ) == PublicationAttributes.CompressSnapshot; }
			}
			public bool SnapshotInDefaultFolder
			{
				get { return ( m_Attributes & PublicationAttributes.SnapshotInDefaultFolder ) == PublicationAttributes.SnapshotInDefaultFolder; }
			}
			public string AltSnapshotFolder { get { return m_AltSnapshotFolder; } }
			public string FtpLogin { get { return m_FtpLogin; } }
			public string EncryptedFtpPassword { get { return m_EncryptedFtpPassword; } }
			public string FtpAddress { get { return m_FtpAddress; } }
			public int FtpPort { get { return m_FtpPort; } }
			public string FtpSubdirectory { get { return m_FtpSubdirectory; } }
		}

		#endregion

		#region article

		/// <summary>
		/// A heterogeneous article, as sp_helparticle @publisher returns it at the Distributor, with the
		/// query that bulk copies its published columns out of the publisher table.
		/// </summary>
		internal class HeterogeneousArticle : SnapshotProvider.BaseArticle, SnapshotProvider.IBaseTransArticle
		{
			/// <summary>
			/// Read from fixed column ordinals of one sp_helparticle row.
			/// </summary>
			private int m_ArticleID;
			private string m_Name;
			private string m_DestinationObjectName;
			private string m_DestinationObjectOwner;
			private ArticleOptions m_Type;
			private string m_InsertCommand;
			private string m_UpdateCommand;
			private string m_DeleteCommand;
			private string m_CreationScript;
			private PreCreationOption m_PreCreationMethod;
			private string m_FilterClause;
			private CreationScriptOptions m_SchemaOption;
			private string m_SourceObjectOwner;
			private string m_SourceObjectName;
			private bool m_FireTriggersOnSnapshot;
			/// <summary>
			/// Empty until BuildQueryoutCommand sets it, which happens only for table articles.
			/// </summary>
			private string m_QueryoutCommand = "";

			private HeterogeneousArticle()
			{
			}

			// columns as the transactional article reads them (TransArticle.cs), 9.0 layout
			internal HeterogeneousArticle( SqlDataReader dataReader, ulong articleFileSequenceNumber )
			{
				byte[] schemaOption = new byte[ 8 ];

				m_ArticleFileSequenceNumber = articleFileSequenceNumber;
				m_ArticleID = dataReader.GetInt32( 0 );
				m_Name = dataReader.GetString( 1 );
				m_DestinationObjectName = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 3 ) );
				m_Type = ( ArticleOptions ) dataReader.GetInt16( 5 );
				m_InsertCommand = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 9 ) );
				m_UpdateCommand = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 10 ) );
				m_DeleteCommand = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 11 ) );
				m_CreationScript = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 12 ) );
				m_PreCreationMethod = ( PreCreationOption ) dataReader.GetByte( 14 );
				m_FilterClause = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 15 ) );
				// A null column leaves all eight bytes zero, so SchemaOption is None; otherwise
				// bytes 4 to 7 are taken big-endian, e.g. 00 00 01 73 gives 0x173.
				if ( !dataReader.IsDBNull( 16 ) )
				{
					dataReader.GetBytes( 16, 0, schemaOption, 0, 8 );
				}
				// the low 32 bits of the binary(8), as Article.GetLow32BitsFromSchemaOption takes them
				m_SchemaOption = ( CreationScriptOptions ) ( ( schemaOption[ 4 ] << 24 ) | ( schemaOption[ 5 ] << 16 ) |
					( schemaOption[ 6 ] << 8 ) | schemaOption[ 7 ] );
				m_DestinationObjectOwner = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 17 ) );
				m_SourceObjectOwner = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 18 ) );
				m_SourceObjectName = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 19 ) );
				// False when the row has 29 or fewer columns or the value is null.
				m_FireTriggersOnSnapshot = ( dataReader.FieldCount > 29 ) && !dataReader.IsDBNull( 29 ) && dataReader.GetBoolean( 29 );

				// An empty destination name falls back to the article name.
				if ( m_DestinationObjectName.Length == 0 )
				{
					m_DestinationObjectName = m_Name;
				}
			}

			public override string Name { get { return m_Name; } }
			public override ulong ArticleFileSequenceNumber { get { return m_ArticleFileSequenceNumber; } }
			public override string DestinationObjectName { get { return m_DestinationObjectName; } }
			public override string DestinationObjectOwner { get { return m_DestinationObjectOwner; } }
			protected override PreCreationOption PreCreationMethod { get { return m_PreCreationMethod; } }
			public override ArticleOptions Type { get { return m_Type; } }
			public override string FilterClause { get { return m_FilterClause; } }
			public override string CreationScript { get { return m_CreationScript; } }
			public override bool FireTriggersOnSnapshot { get { return m_FireTriggersOnSnapshot; } }

			// the Distributor scripts the article unless the user's creation script replaces it
			public override bool SchemaScriptIsAutomaticallyGenerated
			{
				get { return m_SchemaOption != CreationScriptOptions.None; }
			}

			public string InsertCommand { get { return m_InsertCommand; } }
			public string UpdateCommand { get { return m_UpdateCommand; } }
			public string DeleteCommand { get { return m_DeleteCommand; } }
			public int ArticleID { get { return m_ArticleID; } }
			public CreationScriptOptions SchemaOption { get { return m_SchemaOption; } }
			public string SourceObjectOwner { get { return m_SourceObjectOwner; } }
			public string SourceObjectName { get { return m_SourceObjectName; } }

			/// <summary>
			/// Only these types get a queryout command, begin and end markers and bulk copy.
			/// </summary>
			public bool IsTableArticle
			{
				get
				{
					return m_Type == ArticleOptions.LogBased ||
						m_Type == ArticleOptions.LogBasedManualFilterProc ||
						m_Type == ArticleOptions.LogBasedManualSyncView ||
						m_Type == ArticleOptions.LogBasedManualBoth ||
						m_Type == ArticleOptions.TableBased;
				}
			}

			public bool IsViewSchemaOnlyArticle
			{
				get { return m_Type == ArticleOptions.ViewSchemaOnly || m_Type == ArticleOptions.IndexedViewSchemaOnly; }
			}

			// sp_IHScriptSchFile and sp_IHScriptIdxFile write everything there is: no .trg, .dri or .xpp files
			public bool RequiresTrigScript { get { return false; } }
			public bool RequiresDriScript { get { return false; } }
			public bool RequiresXppScript { get { return false; } }

			/// <summary>The publisher-side query whose rows make the article's bcp file.</summary>
			public string QueryoutCommand { get { return m_QueryoutCommand; } }

			/// <summary>The publisher table, for messages.</summary>
			public string SyncObjectQualifiedName
			{
				get
				{
					return Utilities.IsEmptyString( m_SourceObjectOwner )
						? Utilities.DoubleQuoteIdentifier( m_SourceObjectName )
						: Utilities.DoubleQuoteIdentifier( m_SourceObjectOwner ) + "." + Utilities.DoubleQuoteIdentifier( m_SourceObjectName );
				}
			}

			/// <summary>
			/// Called by BuildQueryoutCommand after it has built the SELECT text.
			/// </summary>
			internal void SetQueryoutCommand( string strQueryoutCommand )
			{
				m_QueryoutCommand = strQueryoutCommand;
			}
		}

		#endregion

		/// <summary>
		/// Null until InitializePublicationObject has run; most members below use it.
		/// </summary>
		private HeterogeneousPublication m_Publication;
		private ArrayList m_ArticleList = new ArrayList();
		/// <summary>
		/// Both stay Null until the activation, LSN or new-seqno calls set them.
		/// </summary>
		private SqlBinary m_PublisherTranSequenceNum = SqlBinary.Null;
		private SqlBinary m_DistributorTranSequenceNum = SqlBinary.Null;

		// state carried between the Setup/Process delegates
		private HeterogeneousArticle m_ScratchArticle;
		private StringBuilder m_ScratchColumnList;
		private SqlConnection m_ScratchConnection;

		protected HeterogeneousSnapshotProvider()
		{
		}

		protected HeterogeneousSnapshotProvider( SnapshotGenerationAgent oSnapshotGenerationAgent )
			:
			base( oSnapshotGenerationAgent )
		{
		}

		#region provider-specific members

		/// <summary>Throws unless the Distributor and publisher can take this kind of snapshot.</summary>
		protected abstract void DoProviderSpecificVersionCheck();

		/// <summary>The provider of the data threads (the publisher's bulk copy out).</summary>
		protected abstract IMainWorkerThreadProvider InstantiateBcpOutProvider();

		/// <summary>Marks the start of an article's snapshot at the publisher.</summary>
		protected abstract void SendSnapshotBeginCommand(
			string TableOwner, string TableName,
			int PublicationId, int ArticleId, string Directory,
			string ScriptPath, string IndexesPath, string BcpCommand, string PreCommandScript,
			string PostCommandScript, string CreationScriptPath,
			string FtpAddress, string FtpPort, string FtpSubdirectory, string FtpLogin,
			string FtpPassword, string AlternateSnapshotFolder, string CompressSnapshot );

		/// <summary>Marks the end of an article's snapshot at the publisher.</summary>
		protected abstract void SendSnapshotEndCommand( string TableOwner, string TableName, int PublicationId, int ArticleId );

		/// <summary>The select-list expression that bulk copies a publisher column into its subscriber type.</summary>
		protected abstract string GetBcpColumnName(
			string column, string pubType, int pubLen, int pubPrec, int pubScale,
			string subType, int subLen, int subPrec, int subScale );

		#endregion

		#region properties

		public HeterogeneousPublication Publication
		{
			get { return m_Publication; }
		}

		public ArrayList ArticleList
		{
			get { return m_ArticleList; }
		}

		public SqlConnection DistributorConnection
		{
			get { return m_SnapshotGenerationAgent.m_DistributorConnection; }
		}

		public bool DistributorIsYukonPlus
		{
			// Parses the server's version string on every read.
			get { return new SqlServerVersionCracker( new Version( DistributorConnection.ServerVersion ) ).IsYukonPlus; }
		}

		public SqlBinary DistributorTranSequenceNum
		{
			get { return m_DistributorTranSequenceNum; }
		}

		public SqlBinary PublisherTranSequenceNum
		{
			get { return m_PublisherTranSequenceNum; }
		}

		public bool IsAddSchemaCommandsAllowed
		{
			// A publication that allows DTS transformation does not allow adding schema commands.
			get { return ( m_Publication.Attributes & PublicationAttributes.AllowDtsTransformation ) != PublicationAttributes.AllowDtsTransformation; }
		}

		public bool IsConcurrentSnapshotEnabled
		{
			get
			{
				return m_Publication.InitialSyncType == InitialSyncType.ConcurrentChar ||
					m_Publication.InitialSyncType == InitialSyncType.ConcurrentNative;
			}
		}

		public bool IsBcpFormatNative
		{
			get
			{
				// Native unless the initial sync type is one of the two character modes.
				return m_Publication.InitialSyncType != InitialSyncType.BcpChar &&
					m_Publication.InitialSyncType != InitialSyncType.ConcurrentChar;
			}
		}

		// the Oracle bcp writes native data files without delimiters
		public override string EffectiveRowDelimiter
		{
			get { return IsBcpFormatNative ? "" : base.EffectiveRowDelimiter; }
		}

		public override string EffectiveFieldDelimiter
		{
			get { return IsBcpFormatNative ? "" : base.EffectiveFieldDelimiter; }
		}

		#endregion

		#region publication and articles

		private void SetupFetchPublicationCommand( out SqlCommand command )
		{
			command = new SqlCommand( "sp_helppublication", DistributorConnection );
			command.CommandType = CommandType.StoredProcedure;
			SqlParameter parameter = command.Parameters.Add( "@publication", SqlDbType.NVarChar, 128 );
			parameter.Value = m_SnapshotGenerationAgent.Publication;
			parameter = command.Parameters.Add( "@publisher", SqlDbType.NVarChar, 128 );
			parameter.Value = m_SnapshotGenerationAgent.Publisher;
		}

		private void ProcessFetchPublicationResult( SqlDataReader dataReader )
		{
			// Only the first row is used; with no row m_Publication stays null and
			// InitializePublicationObject throws.
			if ( dataReader.Read() )
			{
				m_Publication = new HeterogeneousPublication( dataReader, m_SnapshotFileSeqNoDispenser );
			}
		}

		private void SetupFetchArticlesCommand( out SqlCommand command )
		{
			command = new SqlCommand( "sp_helparticle", DistributorConnection );
			command.CommandType = CommandType.StoredProcedure;
			SqlParameter parameter = command.Parameters.Add( "@publication", SqlDbType.NVarChar, 128 );
			parameter.Value = m_Publication.Name;
			parameter = command.Parameters.Add( "@publisher", SqlDbType.NVarChar, 128 );
			parameter.Value = m_SnapshotGenerationAgent.Publisher;
		}

		private void ProcessFetchArticlesResults( SqlDataReader dataReader )
		{
			// Cleared so that a second fetch does not duplicate articles.
			m_ArticleList.Clear();
			while ( dataReader.Read() )
			{
				// Each article takes the next number from the dispenser, in the order the rows
				// arrive.
				m_ArticleList.Add( new HeterogeneousArticle( dataReader, ( ulong ) m_SnapshotFileSeqNoDispenser ) );
			}
		}

		// the article's published columns with their publisher and subscriber (mapped) types
		private void SetupFetchArticleColumnsCommand( out SqlCommand command )
		{
			// Ordered by column_ordinal so that the select list keeps the article's column order.
			command = new SqlCommand(
				"select pc.name, pc.type, pc.length, pc.prec, pc.scale, " +
				"c.mapped_type, c.mapped_length, c.mapped_prec, c.mapped_scale " +
				"from dbo.IHcolumns c join dbo.IHpublishercolumns pc on pc.publishercolumn_id = c.publishercolumn_id " +
				"where c.article_id = @article_id order by c.column_ordinal",
				DistributorConnection );
			command.CommandType = CommandType.Text;
			SqlParameter parameter = command.Parameters.Add( "@article_id", SqlDbType.Int );
			// m_ScratchArticle must be set by the caller before this delegate runs.
			parameter.Value = m_ScratchArticle.ArticleID;
		}

		private void ProcessFetchArticleColumnsResults( SqlDataReader dataReader )
		{
			while ( dataReader.Read() )
			{
				// Joins expressions with commas, e.g. expressions X and Y give "X, Y".
				if ( m_ScratchColumnList.Length > 0 )
				{
					m_ScratchColumnList.Append( ", " );
				}
				// Publisher types are upper-cased and subscriber types lower-cased before
				// GetBcpColumnName sees them; null types become empty strings.
				m_ScratchColumnList.Append( GetBcpColumnName(
					dataReader.GetString( 0 ),
					Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 1 ) ).ToUpperInvariant(),
					GetInt32OrZero( dataReader, 2 ), GetInt32OrZero( dataReader, 3 ), GetInt32OrZero( dataReader, 4 ),
					Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 5 ) ).ToLowerInvariant(),
					GetInt32OrZero( dataReader, 6 ), GetInt32OrZero( dataReader, 7 ), GetInt32OrZero( dataReader, 8 ) ) );
			}
		}

		private static int GetInt32OrZero( SqlDataReader dataReader, int ordinal )
		{
			// Null becomes 0; any other value goes through Convert.ToInt32, whatever numeric type
			// the column returns.
			return dataReader.IsDBNull( ordinal ) ? 0 : Convert.ToInt32( dataReader.GetValue( ordinal ), CultureInfo.InvariantCulture );
		}

		private void BuildQueryoutCommand( HeterogeneousArticle article )
		{
			m_ScratchArticle = article;
			m_ScratchColumnList = new StringBuilder();
			// ProcessFetchArticleColumnsResults appends into m_ScratchColumnList, which was reset
			// just before.
			ExecuteWithOptionalResults(
				new CommandSetupDelegate( SetupFetchArticleColumnsCommand ),
				new ProcessResultsDelegate( ProcessFetchArticleColumnsResults ) );

			// An article without mapped columns would give an empty SELECT, so the publication is
			// rejected.
			if ( m_ScratchColumnList.Length == 0 )
			{
				throw new ReplicationAgentException( StringResources.InvalidOraclePublication, m_Publication.Name );
			}

			// With expressions X and Y and filter "ID > 5" the result is "SELECT X, Y FROM " plus
			// SyncObjectQualifiedName plus " WHERE ID > 5".
			StringBuilder query = new StringBuilder( "SELECT " );
			query.Append( m_ScratchColumnList.ToString() );
			query.Append( " FROM " );
			query.Append( article.SyncObjectQualifiedName );
			if ( !Utilities.IsEmptyString( article.FilterClause ) )
			{
				query.Append( " WHERE " );
				query.Append( article.FilterClause );
			}
			article.SetQueryoutCommand( query.ToString() );
			m_ScratchArticle = null;
		}

		private void InitializePublicationObject()
		{
			LogMessage( StringResources.RetrievingPubArtInfo,
				m_SnapshotGenerationAgent.Publisher,
				m_SnapshotGenerationAgent.PublisherDatabase );

			ExecuteWithOptionalResults(
				new CommandSetupDelegate( SetupFetchPublicationCommand ),
				new ProcessResultsDelegate( ProcessFetchPublicationResult ) );
			// A missing publication or a merge publication ends the snapshot here.
			if ( m_Publication == null || m_Publication.PublicationType == PublicationType.Merge )
			{
				throw new ReplicationAgentException( StringResources.InvalidOraclePublication, m_SnapshotGenerationAgent.Publication );
			}
			// The base class and the command managers read the publication through
			// m_BasePublication.
			m_BasePublication = m_Publication;
			m_SnapshotGenerationAgent.m_Publication.Set( m_Publication.Name );
		}

		private void FetchArticles()
		{
			ExecuteWithOptionalResults(
				new CommandSetupDelegate( SetupFetchArticlesCommand ),
				new ProcessResultsDelegate( ProcessFetchArticlesResults ) );
			// A publication without articles fails before any file is generated.
			if ( m_ArticleList.Count == 0 )
			{
				throw new ReplicationAgentException( StringResources.INITSYNC_NOARTICLES, m_Publication.Name );
			}

			foreach ( HeterogeneousArticle article in m_ArticleList )
			{
				if ( article.IsTableArticle )
				{
					BuildQueryoutCommand( article );
				}
			}
		}

		#endregion

		#region activation and sequence numbers (all at the Distributor)

		/// <summary>
		/// The activation call's transaction sequence number becomes the publisher sequence number.
		/// </summary>
		private void SetPublisherTranSequenceNumViaActivation( PublicationActivationState publicationActivationState, SqlConnection connection )
		{
			ActivateAutoSubCommandQueryManager qm = new ActivateAutoSubCommandQueryManager(
				m_Publication.Name, publicationActivationState, false, false, false, connection,
				m_SnapshotGenerationAgent.Publisher );
			ExecuteWithResults( qm.CommandSetupDelegate, qm.ProcessResultsDelegate );
			m_PublisherTranSequenceNum = qm.TransactionSequenceNumber;
		}

		/// <summary>
		/// Same activation request as above, with its result set discarded.
		/// </summary>
		private void ActivatePublication( PublicationActivationState publicationActivationState, SqlConnection connection )
		{
			ActivateAutoSubCommandQueryManager qm = new ActivateAutoSubCommandQueryManager(
				m_Publication.Name, publicationActivationState, false, false, false, connection,
				m_SnapshotGenerationAgent.Publisher );
			ExecuteDiscardResults( qm.CommandSetupDelegate );
		}

		private void SetPublisherTranSequenceNumViaReplIncLSN( SqlConnection connection )
		{
			ReplIncrementLSNCommandQueryManager qm = new ReplIncrementLSNCommandQueryManager(
				connection, m_SnapshotGenerationAgent.Publisher );
			ExecuteWithResults( qm.CommandSetupDelegate, qm.ProcessResultsDelegate );
			m_PublisherTranSequenceNum = qm.PublisherTranSequenceNum;
		}

		/// <summary>
		/// Gets a new transaction sequence number at the Distributor for the publisher and
		/// database.
		/// </summary>
		private void SetDistributorTranSequenceNum( SqlConnection connection )
		{
			GetNewXactSeqnoCommandQueryManager qm = new GetNewXactSeqnoCommandQueryManager(
				m_SnapshotGenerationAgent.m_PublisherID,
				m_SnapshotGenerationAgent.PublisherDatabase,
				true,
				connection );
			ExecuteWithResults( qm.CommandSetupDelegate, qm.ProcessResultsDelegate );
			m_DistributorTranSequenceNum = qm.DistributorTranSequenceNum;
		}

		private void SetupLockAutoSubCommand( out SqlCommand command )
		{
			command = new SqlCommand( "sp_MSlock_auto_sub", m_ScratchConnection );
			command.CommandType = CommandType.StoredProcedure;
			SqlParameter parameter = command.Parameters.Add( "@publisher_id", SqlDbType.Int );
			parameter.Value = m_SnapshotGenerationAgent.m_PublisherID;
			parameter = command.Parameters.Add( "@publisher_db", SqlDbType.NVarChar, 128 );
			parameter.Value = m_SnapshotGenerationAgent.PublisherDatabase;
			parameter = command.Parameters.Add( "@publication", SqlDbType.NVarChar, 128 );
			parameter.Value = m_Publication.Name;
			parameter = command.Parameters.Add( "@reset", SqlDbType.Bit );
			parameter.Value = ( m_Publication.PublicationType == PublicationType.Snapshot ) ? 1 : 0;
		}

		/// <summary>
		/// Records both sequence numbers for m_ScratchArticle; both scratch fields must be set
		/// first.
		/// </summary>
		private void SetupSetSnapshotXactSeqnoCommand( out SqlCommand command )
		{
			command = new SqlCommand( "sp_MSset_snapshot_xact_seqno", m_ScratchConnection );
			command.CommandType = CommandType.StoredProcedure;
			SqlParameter parameter = command.Parameters.Add( "@publisher_id", SqlDbType.Int );
			parameter.Value = m_SnapshotGenerationAgent.m_PublisherID;
			parameter = command.Parameters.Add( "@publisher_db", SqlDbType.NVarChar, 128 );
			parameter.Value = m_SnapshotGenerationAgent.PublisherDatabase;
			parameter = command.Parameters.Add( "@article_id", SqlDbType.Int );
			parameter.Value = m_ScratchArticle.ArticleID;
			parameter = command.Parameters.Add( "@xact_seqno", SqlDbType.VarBinary, 16 );
			parameter.Value = m_DistributorTranSequenceNum;
			parameter = command.Parameters.Add( "@reset", SqlDbType.Bit );
			parameter.Value = ( m_Publication.PublicationType == PublicationType.Snapshot ) ? 1 : 0;
			parameter = command.Parameters.Add( "@publisher_seqno", SqlDbType.VarBinary, 16 );
			parameter.Value = m_PublisherTranSequenceNum;
			parameter = command.Parameters.Add( "@ss_cplt_seqno", SqlDbType.VarBinary, 16 );
			parameter.Value = SqlBinary.Null;
		}

		/// <summary>
		/// Run only for concurrent snapshots, inside a retried transaction, before any article file
		/// is generated.
		/// </summary>
		private void StartSnapshotTransaction( SqlConnection connection )
		{
			SetPublisherTranSequenceNumViaActivation( PublicationActivationState.StartSnapshotTransaction, connection );
			LogMessage( StringResources.INITSYNC_ACTIVATEDARTICLESPUB, m_Publication.Name );
		}

		private void AddSnapshotCommandsTransaction( SqlConnection connection )
		{
			// A non-concurrent snapshot gets a fresh Distributor sequence number here; a
			// concurrent one reuses the publisher number from StartSnapshotTransaction when none
			// is set yet.
			if ( !IsConcurrentSnapshotEnabled )
			{
				SetDistributorTranSequenceNum( connection );
			}
			else if ( m_DistributorTranSequenceNum.IsNull )
			{
				m_DistributorTranSequenceNum = m_PublisherTranSequenceNum;
			}

			// Posts the snapshot commands inside this transaction, before the sequence numbers are
			// recorded.
			new HeterogeneousSnapshotCommandManager( this, connection ).AddSnapshotCommands();

			// The scratch connection and article feed the parameterless setup delegates and are
			// cleared once the loop ends.
			m_ScratchConnection = connection;
			ExecuteDiscardResults( new CommandSetupDelegate( SetupLockAutoSubCommand ) );
			foreach ( HeterogeneousArticle article in m_ArticleList )
			{
				m_ScratchArticle = article;
				ExecuteDiscardResults( new CommandSetupDelegate( SetupSetSnapshotXactSeqnoCommand ) );
			}
			m_ScratchArticle = null;
			m_ScratchConnection = null;

			// In a non-concurrent snapshot each article's Distributor subscriptions are activated
			// in the same transaction.
			if ( !IsConcurrentSnapshotEnabled )
			{
				foreach ( HeterogeneousArticle article in m_ArticleList )
				{
					ActivateDistSubscriptionsCommandQueryManager qm = new ActivateDistSubscriptionsCommandQueryManager(
						m_SnapshotGenerationAgent.m_PublisherID,
						m_SnapshotGenerationAgent.PublisherDatabase,
						article.ArticleID,
						connection );
					ExecuteDiscardResults( qm.CommandSetupDelegate );
				}
			}
		}

		private void DoPreArticleFilesGenerationProcessing()
		{
			SetNumberOfBcpThreadsBasedOnNumberOfProcessors();

			// Only an active publication can be snapshotted; the check runs before any marker or
			// file work.
			if ( m_Publication.Status != State.Active )
			{
				throw new ReplicationAgentException( StringResources.INITSYNC_INACTIVEPUB );
			}

			if ( IsConcurrentSnapshotEnabled )
			{
				new RetryableSqlServerTransactionManager(
					new RetryableSqlServerTransactionManager.TransactionDelegate( StartSnapshotTransaction ),
					DistributorConnection,
					m_SnapshotGenerationAgent ).ExecuteTransaction();
			}
		}

		private void DoPostArticleFilesGenerationProcessing()
		{
			// A non-concurrent snapshot takes the publisher sequence number and ends activation
			// only after the files exist; a concurrent one ends activation after the commands
			// transaction.
			if ( !IsConcurrentSnapshotEnabled )
			{
				SetPublisherTranSequenceNumViaReplIncLSN( DistributorConnection );
				ActivatePublication( PublicationActivationState.EndSnapshotTransaction, DistributorConnection );
				LogMessage( StringResources.INITSYNC_ACTIVATEDARTICLESPUB, m_Publication.Name );
			}

			// The transaction manager may rerun AddSnapshotCommandsTransaction, so it keeps no
			// state beyond the sequence numbers it sets.
			new RetryableSqlServerTransactionManager(
				new RetryableSqlServerTransactionManager.TransactionDelegate( AddSnapshotCommandsTransaction ),
				DistributorConnection,
				m_SnapshotGenerationAgent ).ExecuteTransaction();

			if ( IsConcurrentSnapshotEnabled )
			{
				ActivatePublication( PublicationActivationState.EndSnapshotTransaction, DistributorConnection );
			}
		}

		#endregion

		#region publisher-side snapshot markers

		/// <summary>
		/// An empty script path stays empty, so the marker gets an empty argument instead of a
		/// composed path.
		/// </summary>
		private string UserDefinedScriptCommandPath( string strScriptPath, ulong sequenceNumber )
		{
			return Utilities.IsEmptyString( strScriptPath ) ? "" :
				SnapshotProvider.ComposeUserDefinedScriptPath( FileGenerationFolder, strScriptPath, sequenceNumber );
		}

		/// <summary>
		/// Sends one begin marker per table article with its file paths, scripts, FTP settings,
		/// alternate folder and compression flag ("1" or "0").
		/// </summary>
		private void SendSnapshotBeginCommands()
		{
			string strFtpPassword = m_Publication.EncryptedFtpPassword;
			foreach ( HeterogeneousArticle article in m_ArticleList )
			{
				if ( !article.IsTableArticle )
				{
					continue;
				}
				SendSnapshotBeginCommand(
					article.SourceObjectOwner, article.SourceObjectName,
					m_Publication.PubID, article.ArticleID,
					FileGenerationFolder,
					ConstructArticleFileCommandPath( article, ".sch" ),
					ConstructArticleFileCommandPath( article, ".idx" ),
					ConstructArticleFileCommandPath( article, ".bcp" ),
					UserDefinedScriptCommandPath( m_Publication.PreSnapshotScript, m_Publication.PreSnapshotScriptSequenceNumber ),
					UserDefinedScriptCommandPath( m_Publication.PostSnapshotScript, m_Publication.PostSnapshotScriptSequenceNumber ),
					UserDefinedScriptCommandPath( article.CreationScript, article.ArticleFileSequenceNumber ),
					m_Publication.FtpAddress,
					m_Publication.FtpPort.ToString( CultureInfo.InvariantCulture ),
					m_Publication.FtpSubdirectory,
					m_Publication.FtpLogin,
					strFtpPassword,
					Utilities.IsEmptyString( FullAltSnapshotFolder ) ? "" : FullAltSnapshotFolder,
					m_Publication.CompressSnapshot ? "1" : "0" );
			}
		}

		/// <summary>
		/// Pairs with SendSnapshotBeginCommands for the same table articles.
		/// </summary>
		private void SendSnapshotEndCommands()
		{
			foreach ( HeterogeneousArticle article in m_ArticleList )
			{
				if ( article.IsTableArticle )
				{
					SendSnapshotEndCommand( article.SourceObjectOwner, article.SourceObjectName,
						m_Publication.PubID, article.ArticleID );
				}
			}
		}

		#endregion

		// not run: without a publisher-side estimate the heterogeneous snapshot keeps the empty progress tracker
		protected override void GetSnapshotWorkLoadEstimationCommand( out SqlCommand command )
		{
			command = new SqlCommand( "sp_MSestimatesnapshotworkload", DistributorConnection );
			command.CommandType = CommandType.StoredProcedure;
			SqlParameter parameter = command.Parameters.Add( "@publication", SqlDbType.NVarChar, 128 );
			parameter.Value = m_Publication.Name;
			parameter = command.Parameters.Add( "@publisher", SqlDbType.NVarChar, 128 );
			parameter.Value = m_SnapshotGenerationAgent.Publisher;
		}

		/// <summary>
		/// True when at least one article is a table article, i.e. has data to copy.
		/// </summary>
		private bool RequiresBcp
		{
			get
			{
				foreach ( HeterogeneousArticle article in m_ArticleList )
				{
					if ( article.IsTableArticle )
					{
						return true;
					}
				}
				return false;
			}
		}

		// main entry point; the same steps as SqlServerSnapshotProvider.GenerateSnapshot
		internal override void GenerateSnapshot()
		{
			// Non-null while bulk copy threads run and their end markers are still owed; finally
			// relies on this.
			MainWorkerThread parentThreadMonitor = null;
			try
			{
				PerformanceTimer LifeTime = PerformanceTimerRepository.CreatePerformanceTimer(
					"Overall Snapshot Generation" );
				PerformanceTimer PreSnapshotProcessingTimer = PerformanceTimerRepository.CreatePerformanceTimer(
					"Pre-Snapshot Files Generation Processing" );

				// Version check, then publication, then articles: each step needs the one before
				// it.
				DoProviderSpecificVersionCheck();

				InitializePublicationObject();

				m_SnapshotGenerationAgent.UpdateProgress( 0 );

				FetchArticles();

				PrepareSnapshotFileProcessing();

				DoPreArticleFilesGenerationProcessing();

				CopyPrePostSnapshotScripts();

				PreSnapshotProcessingTimer.Stop();

				// Begin markers are sent before the threads start, as the publisher copy follows
				// them.
				if ( RequiresBcp )
				{
					SendSnapshotBeginCommands();
					parentThreadMonitor = new MainWorkerThread(
						InstantiateBcpOutProvider(), m_SnapshotGenerationAgent.MaxBcpThreads );
				}

				// Scripting runs on this thread while the bulk copy threads run.
				new HeterogeneousScriptingManager( this ).DoScripting();
				if ( m_BasePublication.CompressSnapshot )
				{
					ProgressTracker.ReportTaskCompletion( TaskID.INITSYNC_TASK_FLHSCR );
				}
				ProgressTracker.ReportTaskCompletion( TaskID.INITSYNC_TASK_SYSPRE );

				if ( parentThreadMonitor != null )
				{
					parentThreadMonitor.WaitForAllWorkerThreadsToFinish();
					// Set to null before the end markers so finally does not wait or send them
					// again.
					parentThreadMonitor = null;
					SendSnapshotEndCommands();
				}

				// Commands are posted only after the file processor has finished with every file.
				WaitForSnapshotFileProcessorToFinish();
				ProgressTracker.ReportTaskCompletion( TaskID.INITSYNC_TASK_FLHCAB );

				PerformanceTimer postProcessTimer = PerformanceTimerRepository.CreatePerformanceTimer(
					"Post-Snapshot Files Generation Processing" );

				DoPostArticleFilesGenerationProcessing();

				postProcessTimer.Stop();

				ProgressTracker.ReportTaskCompletion( TaskID.INITSYNC_TASK_SNPCMD );
				m_SnapshotGenerationAgent.ForceProgressCompletion();

				LogMessage( StringResources.INITSYNC_SUCCESS, m_ArticleList.Count );
				// Cleared only after success, so a failure anywhere above removes the snapshot
				// folders in finally.
				m_bRemoveSnapshotFoldersOnExit = false;

				LifeTime.Stop();
				m_SnapshotGenerationAgent.ResetProgress();
				DisplayPerformanceStatistics();
			}
			finally
			{
				// After a failure the threads are still awaited and the end markers sent even if
				// the wait throws.
				if ( parentThreadMonitor != null )
				{
					try
					{
						parentThreadMonitor.WaitForAllWorkerThreadsToFinish();
					}
					finally
					{
						SendSnapshotEndCommands();
					}
				}
				if ( m_bRemoveSnapshotFoldersOnExit )
				{
					RemoveSnapshotFolders();
				}
			}
		}
	}
}
