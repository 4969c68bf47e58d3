using System; 
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.SqlServer.Replication.Snapshot.Oracle;

namespace Microsoft.SqlServer.Replication.Snapshot
{
	/// <summary>
	/// The Oracle specialization of the base SnapshotProvider class.
	/// </summary>
	internal class OracleSnapshotProvider : HeterogeneousSnapshotProvider
	{


		#region bcp native datatype <-> byte constants
		/// <summary>
		/// Byte values handed to BcpOutProvider: 1 selects character-mode bcp, 0 native mode.
		/// </summary>
		private const byte cByteCharBcp = 1;
		private const byte cByteNativeBcp = 0;
		#endregion

		/// <summary>
		/// Used in TO_CHAR for DATE columns; output has whole seconds only.
		/// </summary>
		private const string OracleDateFormat = "YYYY-MM-DD HH24:MI:SS";
		// Oracle won't accept the sqlbcp format of
		// YYYY-MM-DD HH24:MI:SS.FFF
		// Timestamp values are typically entered as follows:
		// TIMESTAMP '1998-12-25 14:02:06'
		// Hexadecimal values may be inserted using the following:
		// '064A4F484E20444F45'
		// Milliseconds may only be 3 digits long, not sqlbcp's default of 7.
		private const string OracleTimestampFormat = "YYYY-MM-DD HH24:MI:SS.FF3";


		/// <summary>
		/// This is the bcp out provider.
		/// </summary>
		private BcpOutProvider m_BcpOutProvider;

		/// <summary>
		/// This constructor is hidden to spoof out the default constructor.
		/// </summary>
		private OracleSnapshotProvider()
		{
		}


		/// <summary>
		/// This constructor is called by the SnapshotGenerationAgent.
		/// </summary>
		/// <param name="oSnapshotGenerationAgent">A reference to the agent with the configuration hashtable.</param>
		public OracleSnapshotProvider( SnapshotGenerationAgent oSnapshotGenerationAgent )
			:
			base( oSnapshotGenerationAgent )
		{} // do nothing, base class does all necessary work
		/// <summary>
		/// Only BcpChar and ConcurrentChar map to character mode; every other sync type, including
		/// any added later, falls to native.
		/// </summary>
		public static byte MapInitialSyncTypeToNativeByteValue( InitialSyncType initialSyncType )
		{
			// bcp out from oledb provider is C-based,
			// thus all chars, whether CHAR or NCHAR, are in fact narrow  
			switch ( initialSyncType )
			{
				case InitialSyncType.BcpChar:
				case InitialSyncType.ConcurrentChar:
					{
						return ( cByteCharBcp );
					}
				default:
					{
						// treat pre-sql 2000 specially too
						return ( cByteNativeBcp );
					}
			}
		}

		#region function overrides



		/// <summary>
		/// This method simply creates the worker thread's bcp out provider when the main thread
		/// receives the BCP_OUT command from the Distribution Database.
		/// </summary>
		private void Connect()
		{
			// Mirrors the BcpOutThreadProvider constructor; keep the argument lists in step.
			m_BcpOutProvider = new BcpOutProvider(
				"Snapshot Agent BCP Connection",
				"Microsoft SQL Server Replication Snapshot Agent",
				System.Environment.MachineName,
				m_SnapshotGenerationAgent.Publisher,
				m_SnapshotGenerationAgent.PublisherLogin,
				m_SnapshotGenerationAgent.m_PublisherPassword.GetUnpackedString(),
				m_SnapshotGenerationAgent.RowDelimiter,
				m_SnapshotGenerationAgent.FieldDelimiter,
				MapInitialSyncTypeToNativeByteValue( this.Publication.InitialSyncType ),
				true, // true == defaults OCI Query Processor prefetch count from 1 to 3;
				// see CPPOciRowBuffer::BindColumns in oleds.dll
				"QUERYOUT");
		}

		/// <summary>
		/// Destroys the bcp out provider in the main thread.
		/// </summary>
		private void Disconnect()
		{
			// check for the existence of an outstanding bcp out provider
			if ( ( null != m_BcpOutProvider ) )
			{
				m_BcpOutProvider.Dispose();
			}
		}

		/// <summary>
		/// This provider specific method performs any necessary provider-specific version tests
		/// and assumptions -- at present, we only support Distributors equal to or later than YUKON
		/// </summary>
		protected override void DoProviderSpecificVersionCheck()
		{
			// Runs as a version gate: a Distributor older than Yukon stops the snapshot with an
			// exception.
			if ( !DistributorIsYukonPlus )
			{
				throw ( new ReplicationAgentException(
					StringResources.OraclePublisherYukonOnly ) );
			}
		}


		/// <summary>
		/// This method instantiates the BcpOut provider.
		/// </summary>
		/// <returns>The IMainWorkerThreadProvider to use in the main work queue loop.</returns>
		protected override IMainWorkerThreadProvider InstantiateBcpOutProvider()
		{
			// The main-thread provider both enumerates the articles and creates one
			// BcpOutThreadProvider per worker.
			return ( new BcpOutMainThreadProvider( this ) );
		}


		/// <summary>
		/// This method formats and sends the beginning snapshot command to the destination.
		/// </summary>
		/// <param name="TableOwner">The name of the table (article) owner.</param>
		/// <param name="TableName">The name of the table (article).</param>
		/// <param name="PublicationId">The internal id of the containing publication.</param>
		/// <param name="ArticleId">The internal id of the article (table).</param>
		/// <param name="Directory">The directory for intermediate files.</param>
		/// <param name="ScriptPath">The pathname for the base table creation script.</param>
		/// <param name="IndexesPath">The pathname for the index creation scripts file.</param>
		/// <param name="BcpCommand">The bcp command text -- client specific.</param>
		/// <param name="PreCommandScript">The table precommand script.</param>
		/// <param name="PostCommandScript">The table postcommand script.</param>
		/// <param name="CreationScriptPath">The pathname for the table creation scripts file.</param>
		protected override void SendSnapshotBeginCommand(
			string TableOwner, string TableName,
			int PublicationId, int ArticleId, string Directory,
			string ScriptPath, string IndexesPath, string BcpCommand, string PreCommandScript,
			string PostCommandScript, string CreationScriptPath,
			string FtpAddress, string FtpPort, string FtpSubdirectory, string FtpLogin,
			string FtpPassword, string AlternateSnapshotFolder, string CompressSnapshot)
		{
			// connect to the Distributor
			if ( null == m_BcpOutProvider )
			{
				// Lazy connect: whichever of the begin or end commands runs first creates the
				// provider, and later calls reuse it.
				Connect();
			}

			// issue a progress status message
			LogMessage(
				StringResources.OciSnapshotBegin,
				TableOwner, TableName, PublicationId, ArticleId, Directory, ScriptPath,
				IndexesPath, BcpCommand, PreCommandScript, PostCommandScript, CreationScriptPath,
				FtpAddress, FtpPort, FtpSubdirectory, FtpLogin, "********", AlternateSnapshotFolder,
				CompressSnapshot );

			// Only this call receives the real FtpPassword; the log message above shows a fixed
			// mask in its place.
			m_BcpOutProvider.SnapshotBegin(
				TableOwner, TableName,
				PublicationId, ArticleId, Directory,
				ScriptPath, IndexesPath, BcpCommand, PreCommandScript,
				PostCommandScript, CreationScriptPath, FtpAddress, FtpPort, FtpSubdirectory, FtpLogin,
				FtpPassword, AlternateSnapshotFolder, CompressSnapshot );
		}

		/// <summary>
		/// This method formats and sends the ending snapshot command to the destination.
		/// </summary>
		/// <param name="TableOwner">The name of the table (article) owner.</param>
		/// <param name="TableName">The name of the table (article).</param>
		/// <param name="PublicationId">The internal id of the containing publication.</param>
		/// <param name="ArticleId">The internal id of the article (table).</param>
		protected override void SendSnapshotEndCommand(
			string TableOwner,
			string TableName,
			int PublicationId,
			int ArticleId )
		{
			// connect to the Distributor
			if ( null == m_BcpOutProvider )
			{
				Connect();
			}

			// issue a progress status message
			LogMessage(
				StringResources.OciSnapshotEnd,
				TableOwner, TableName, PublicationId, ArticleId );

			m_BcpOutProvider.SnapshotEnd(
				TableOwner, TableName,
				PublicationId, ArticleId );
		}


		/// <summary>
		/// This method is executed on a per column basis from the GetQueryoutString method to
		/// apply any special formatting for the given column.
		/// </summary>
		protected override  String GetBcpColumnName(
			String column,
			String pubType,
			Int32 pubLen,
			Int32 pubPrec,
			Int32 pubScale,
			String subType,
			Int32 subLen,
			Int32 subPrec,
			Int32 subScale )
		{

			StringBuilder sb = new StringBuilder(512);

			// Subscriber types are tested before publisher types. A RAW or DATE column mapped to a
			// float, real, decimal or numeric subscriber column therefore takes one of the first
			// two branches.
			if (subType=="float" || subType=="real")
			{
				sb.AppendFormat( CultureInfo.InvariantCulture,
					"TO_CHAR({0},",
					Utilities.DoubleQuoteIdentifier(column));

				//generally, lengths for float and real provide precision in that order
				//However, we don't support scientific notation for the Oracle Pub<->Subscriber,
				// hence we cannot be sure of the precision provided by the user
				// (consider a float that will store 0.000000011, the user may have provided a
				// 'safe' precision of 2, which will be read as 0). As such we are going to use the
				// max for a float!!
				if ( subType == "real" || ((subPrec>0) && (subPrec<=24)))
				{
					//precision taken as 'safeval'/'max supported' = 7
					subPrec = 7;
				}
				else
				{
					//precision taken as 'safeval'/'max supported' = 15
					subPrec = 15;
				}
				//decimal separator '.' not being customised right now
				sb.Append("'9.");
				// One more digit than subPrec follows the point. Real gives '9.' plus 8 nines and
				// 'EEEE'; float with precision above 24 or not set gives 16 nines.
				sb.Append('9', subPrec + 1);
				sb.Append("EEEE')");
			}
			else if (subType=="decimal" || subType=="numeric")
			{
				sb.AppendFormat( CultureInfo.InvariantCulture,
					"TO_CHAR({0}", Utilities.DoubleQuoteIdentifier(column));
				// With no subscriber precision the value is converted by plain TO_CHAR(column)
				// with no format mask.
				if (subPrec>0)
				{
					//if subscriber prec & scale are 7,2, need to produce: 'FM9999999.99'
					//this is to take care of data like .45, 0.45 getting converted to .5, 0.5
					//incase the precision/scale clauses ar enot present
					sb.Append(",'FM");
					// Digits before the point are precision minus scale: 7,2 gives 'FM99999.99',
					// and 5,5 gives 'FM.99999'. A scale greater than the precision makes this
					// count negative, and StringBuilder.Append throws ArgumentOutOfRangeException.
					sb.Append('9',subPrec-subScale);
					if(subScale>0)
					{
						sb.Append(".");
						sb.Append('9', subScale);
					}
					sb.Append("'");
				}
				sb.Append(")");
			}
			else if ( ( ( pubType == "FLOAT" )
				||  ( pubType == "NUMBER" ) )
				&&
				( (subType=="varchar")
				||(subType=="nvarchar")
				||(subType=="char")
				||(subType=="nchar")))
			{
				// A numeric Oracle column going to a character subscriber column is converted with
				// default TO_CHAR formatting.
				sb.AppendFormat( CultureInfo.InvariantCulture,
					"TO_CHAR({0})", Utilities.DoubleQuoteIdentifier(column));
			}
			else if ( pubType == "RAW" )
			{
				// RAW is written as hexadecimal text.
				sb.AppendFormat( CultureInfo.InvariantCulture,
					"RAWTOHEX({0})",
					Utilities.DoubleQuoteIdentifier(column));
			}
			else if ( pubType == "DATE" )
			{
				sb.AppendFormat( CultureInfo.InvariantCulture,
					"TO_CHAR({0},'{1}')" ,
					Utilities.DoubleQuoteIdentifier(column),
					OracleDateFormat);
			}
			else if ( pubType == "TIMESTAMP" )
			{
				// FF3 keeps three fractional-second digits, to match the format Oracle accepts as
				// described above.
				sb.AppendFormat ( CultureInfo.InvariantCulture,
					"TO_CHAR({0},'{1}')" ,
					Utilities.DoubleQuoteIdentifier(column),
					OracleTimestampFormat);
			}
			else
			{
				// All other columns are selected by quoted name only, with no conversion.
				sb.AppendFormat( CultureInfo.InvariantCulture,
					"{0}", Utilities.DoubleQuoteIdentifier(column));
			}

			return ( sb.ToString() );
		}
		#endregion
	}
}
