/*
 * Wraps one Oracle client connection to a publisher and uses it to write a query's rows into a bcp
 * data file and to call the HREPL snapshot procedures. The constructor checks the mode and format,
 * builds the Unicode delimiters for character files, then connects and labels the session. A bulk
 * copy runs Init, then FetchOut as often as needed, then Close. Init runs the query, classifies
 * each column and creates the file, and FetchOut writes each row natively or as delimited UTF-16
 * text. Cancel may come from another thread, and Dispose closes any copy before the connection;
 * Oracle client failures pass through TranslateException.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.SqlServer.Replication.Snapshot.SqlServer;

namespace Microsoft.SqlServer.Replication.Snapshot.Oracle
{
	/// <summary>
	/// Bulk copies the rows of a query at the Oracle publisher out to a data file in SQL Server's bcp
	/// formats (native, or Unicode character with the field and row delimiters, as NativeBcpOutProvider
	/// writes them), and marks the beginning and end of an article's snapshot at the publisher.
	/// Failures of the Oracle client surface as OciException.
	/// </summary>
	internal sealed class BcpOutProvider : ICancellableOperation, IDisposable
	{
		/// <summary>
		/// The only bcp mode accepted, compared case-insensitively, so "queryout" also passes.
		/// </summary>
		private const string cQueryout = "QUERYOUT";
		/// <summary>
		/// The bcpFormat byte values; any other value is rejected in the constructor.
		/// </summary>
		private const byte cByteNativeBcp = 0;
		private const byte cByteCharBcp = 1;
		/// <summary>
		/// A limit in characters, checked after unescaping and before encoding, so a delimiter can
		/// take up to 32 bytes in UTF-16.
		/// </summary>
		private const int cMaxDelimiterLength = 16;

		// the procedures of the replication package the Distributor installs at the Oracle publisher
		private const string cSnapshotBegin =
			"BEGIN HREPL.SnapshotBegin(:table_owner, :table_name, :publication_id, :article_id, :directory, " +
			":script_path, :indexes_path, :bcp_command, :pre_command_script, :post_command_script, " +
			":creation_script_path, :ftp_address, :ftp_port, :ftp_subdirectory, :ftp_login, :ftp_password, " +
			":alt_snapshot_folder, :compress_snapshot); END;";
		private const string cSnapshotEnd =
			"BEGIN HREPL.SnapshotEnd(:table_owner, :table_name, :publication_id, :article_id); END;";
		/// <summary>
		/// Labels the session at the publisher with the application name as module, the connection
		/// name as action and the workstation as client info.
		/// </summary>
		private const string cSetApplicationInfo =
			"BEGIN DBMS_APPLICATION_INFO.SET_MODULE(:module_name, :action_name); " +
			"DBMS_APPLICATION_INFO.SET_CLIENT_INFO(:client_info); END;";

		/// <summary>
		/// Chooses the width of a native length prefix: Fixed 1 byte, Short 2 bytes, Max 8 bytes.
		/// </summary>
		private enum ColumnKind
		{
			Fixed,
			Short,
			Max
		}

		/// <summary>
		/// Opened by the constructor and kept across Close; only DisposeConnection releases it and
		/// sets it to null.
		/// </summary>
		private OracleConnection m_Connection;
		private bool m_Native;
		/// <summary>
		/// These stay empty for native files; in character mode they hold UTF-16 bytes.
		/// </summary>
		private byte[] m_FieldDelimiter = new byte[ 0 ];
		private byte[] m_RowDelimiter = new byte[ 0 ];

		// the bulk copy in progress (Init .. Close)
		private OracleCommand m_Command;
		/// <summary>
		/// A non-null reader marks a copy in progress; Init refuses to start another until Close.
		/// </summary>
		private IDataReader m_Reader;
		private BinaryWriter m_Writer;
		private string m_DataFile;
		/// <summary>
		/// One entry per reader field, in field order, set by Init from DescribeColumns.
		/// </summary>
		private ColumnKind[] m_Columns;
		/// <summary>
		/// Volatile because Cancel sets it from another thread while FetchOut reads it before each
		/// row.
		/// </summary>
		private volatile bool m_Cancelled;

		private BcpOutProvider()
		{
		}

		/// <summary>
		/// Connects to the Oracle publisher (a TNS name) with the login given; an empty login connects
		/// with the operating system's credentials.
		/// </summary>
		public BcpOutProvider(
			string strConnectionName,
			string strApplicationName,
			string strWorkstationId,
			string strServer,
			string strLogin,
			string strPassword,
			string strRowDelimiter,
			string strFieldDelimiter,
			byte bcpFormat,
			bool fDefaultPrefetch,
			string strBcpMode )
		{
			// A null mode also compares unequal and is rejected.
			if ( String.Compare( strBcpMode, cQueryout, StringComparison.OrdinalIgnoreCase ) != 0 )
			{
				throw new OciException( StringResources.OCI_INVALID_BCP_MODE, strBcpMode );
			}
			if ( bcpFormat != cByteNativeBcp && bcpFormat != cByteCharBcp )
			{
				throw new OciException( StringResources.OCI_INVALID_BCP_MODE, bcpFormat );
			}
			if ( Utilities.IsEmptyString( strServer ) )
			{
				throw new OciException( StringResources.OCI_NULL_PARAMETER, "Publisher" );
			}
			// fDefaultPrefetch asked OCI for 3 prefetched rows; System.Data.OracleClient sets none
			m_Native = ( bcpFormat == cByteNativeBcp );

			// native data files carry no delimiters
			if ( !m_Native )
			{
				// An empty unescaped delimiter falls back to tab between fields and newline after
				// a row.
				m_FieldDelimiter = DelimiterBytes( strFieldDelimiter, "\t" );
				m_RowDelimiter = DelimiterBytes( strRowDelimiter, "\n" );
			}

			// Connecting comes last, so a bad argument never opens a session.
			Connect( strConnectionName, strApplicationName, strWorkstationId, strServer, strLogin, strPassword );
		}

		/// <summary>
		/// Example: an unescaped delimiter of 17 characters throws, and an empty one with default
		/// "\t" gives the two bytes 0x09 0x00.
		/// </summary>
		private static byte[] DelimiterBytes( string strDelimiter, string strDefault )
		{
			string strTerminator = NativeBcpOutProvider.UnescapeDelimiter( strDelimiter );
			if ( strTerminator.Length > cMaxDelimiterLength )
			{
				throw new OciException( StringResources.OCI_BCP_DELIMITER_TOOLONG, strDelimiter );
			}
			return Encoding.Unicode.GetBytes( strTerminator.Length == 0 ? strDefault : strTerminator );
		}

		private void Connect(
			string strConnectionName, string strApplicationName, string strWorkstationId,
			string strServer, string strLogin, string strPassword )
		{
			OracleConnectionStringBuilder builder = new OracleConnectionStringBuilder();
			builder.DataSource = strServer;
			if ( Utilities.IsEmptyString( strLogin ) )
			{
				// An empty login uses the operating system account instead of a user name and
				// password.
				builder.IntegratedSecurity = true;
			}
			else
			{
				builder.UserID = strLogin;
				// A null password becomes an empty string whenever a login is given.
				builder.Password = ( strPassword == null ) ? "" : strPassword;
			}
			// Without pooling, disposing the connection ends the physical session instead of
			// returning it to a pool.
			builder.Pooling = false;

			try
			{
				m_Connection = new OracleConnection( builder.ConnectionString );
				m_Connection.Open();

				// A failure while labelling the session also disposes the newly opened connection
				// in the catch below.
				using ( OracleCommand command = new OracleCommand( cSetApplicationInfo, m_Connection ) )
				{
					AddParameter( command, "module_name", strApplicationName );
					AddParameter( command, "action_name", strConnectionName );
					AddParameter( command, "client_info", strWorkstationId );
					command.ExecuteNonQuery();
				}
			}
			catch ( Exception e )
			{
				// The translation is taken before the connection is disposed; a null result
				// rethrows the original exception with its stack.
				Exception translated = TranslateException( e );
				DisposeConnection();
				if ( translated == null )
				{
					throw;
				}
				throw translated;
			}
		}

		/// <summary>
		/// Maps a failure of the Oracle client to the agent's OciException; null if it is not one.
		/// </summary>
		private static Exception TranslateException( Exception e )
		{
			if ( e is OciException )
			{
				return e;
			}
			// Unwraps a type initializer failure so a missing native client library still maps to
			// OCI_CLIENTNOTINSTALLED.
			if ( e is TypeInitializationException && e.InnerException != null )
			{
				e = e.InnerException;
			}
			if ( e is DllNotFoundException )
			{
				return new OciException( StringResources.OCI_CLIENTNOTINSTALLED );
			}
			if ( e is EntryPointNotFoundException )
			{
				return new OciException( StringResources.OCI_API_NOT_FOUND, e.Message );
			}
			if ( e is OracleException )
			{
				// The Oracle error number is carried into OciException along with the message.
				return new OciException( e.Message, ( ( OracleException ) e ).Code );
			}
			// Null tells every caller to rethrow the original exception unchanged.
			return null;
		}

		private static void AddParameter( OracleCommand command, string strName, string strValue )
		{
			OracleParameter parameter = command.Parameters.Add( strName, OracleType.VarChar );
			// Null strings are bound as DBNull, so the PL/SQL parameter receives NULL.
			parameter.Value = ( strValue == null ) ? DBNull.Value : strValue;
		}

		private static void AddParameter( OracleCommand command, string strName, int value )
		{
			OracleParameter parameter = command.Parameters.Add( strName, OracleType.Int32 );
			parameter.Value = value;
		}

		private void CheckConnected()
		{
			// Fails after a failed connect, after Dispose, or when the client reports that the
			// connection is not open.
			if ( m_Connection == null || m_Connection.State != ConnectionState.Open )
			{
				throw new OciException( StringResources.OCI_NOT_CONNECTED );
			}
		}

		private void ExecutePublisherCall( OracleCommand command )
		{
			try
			{
				command.ExecuteNonQuery();
			}
			catch ( Exception e )
			{
				Exception translated = TranslateException( e );
				if ( translated == null )
				{
					throw;
				}
				throw translated;
			}
		}

		#region queryout

		/// <summary>Runs the query at the publisher and creates the data file its rows go to.</summary>
		public void Init( string strQueryoutCommand, string strDataFile )
		{
			// The connection is checked first, then whether a copy is already open, then the
			// arguments.
			CheckConnected();
			if ( m_Reader != null )
			{
				throw new OciException( StringResources.OCI_BCP_ALREADY_INITIALIZED );
			}
			if ( Utilities.IsEmptyString( strQueryoutCommand ) )
			{
				throw new OciException( StringResources.OCI_NULL_PARAMETER, "QueryoutCommand" );
			}
			if ( Utilities.IsEmptyString( strDataFile ) )
			{
				throw new OciException( StringResources.OCI_NULL_PARAMETER, "DataFile" );
			}

			// A Cancel made before this call is cleared here.
			m_Cancelled = false;
			m_DataFile = strDataFile;
			try
			{
				m_Command = new OracleCommand( strQueryoutCommand, m_Connection );
				m_Reader = m_Command.ExecuteReader( CommandBehavior.SingleResult );
			}
			catch ( Exception e )
			{
				Exception translated = TranslateException( e );
				// Close disposes the command created before the failure and leaves the connection
				// open.
				Close();
				if ( translated == null )
				{
					throw;
				}
				throw translated;
			}

			if ( m_Reader.FieldCount < 1 )
			{
				// The count is read before Close, which sets m_Reader to null.
				int fieldCount = m_Reader.FieldCount;
				Close();
				throw new OciException( StringResources.OCI_BCP_FIELDCOUNT_INVALID, fieldCount );
			}
			// Columns are classified before the file is created, so a query without columns never
			// truncates the target file.
			m_Columns = DescribeColumns( m_Reader );

			try
			{
				// FileMode.Create truncates an existing file, FileShare.Read lets others read it
				// while it is written, and writes are buffered 64 KB at a time.
				m_Writer = new BinaryWriter( new BufferedStream(
					new FileStream( strDataFile, FileMode.Create, FileAccess.Write, FileShare.Read ), 65536 ) );
			}
			catch ( Exception e )
			{
				// Only file-system failures close the copy and map to OCI_BCP_FILE_ERROR; any
				// other exception propagates unchanged.
				if ( !( e is IOException || e is UnauthorizedAccessException ||
					e is ArgumentException || e is NotSupportedException ) )
				{
					throw;
				}
				Close();
				throw new OciException( StringResources.OCI_BCP_FILE_ERROR, strDataFile );
			}
		}

		/// <summary>
		/// Writes up to batchSize more rows (all that are left when batchSize is not positive) to the
		/// data file; returns how many were written, 0 at the end.
		/// </summary>
		public int FetchOut( int batchSize )
		{
			if ( m_Reader == null || m_Writer == null )
			{
				throw new OciException( StringResources.OCI_BCP_NOT_INITIALIZED );
			}

			int rows = 0;
			// Declared outside the loop so the OverflowException handler can name the column being
			// written.
			int i = 0;
			try
			{
				// Example: with batchSize 1000 and 2500 rows left, calls return 1000, 1000, 500
				// and then 0; a batchSize of 0 or less drains everything in one call.
				while ( ( batchSize <= 0 || rows < batchSize ) && !m_Cancelled && m_Reader.Read() )
				{
					for ( i = 0; i < m_Columns.Length; i++ )
					{
						if ( m_Native )
						{
							WriteNativeValue( i );
						}
						else
						{
							WriteCharacterValue( i );
							// With three columns a row is v0, field delimiter, v1, field
							// delimiter, v2, row delimiter.
							m_Writer.Write( i < m_Columns.Length - 1 ? m_FieldDelimiter : m_RowDelimiter );
						}
					}
					rows++;
				}
			}
			catch ( IOException )
			{
				throw new OciException( StringResources.OCI_BCP_FILE_ERROR, m_DataFile );
			}
			catch ( OverflowException )
			{
				throw new OciException( StringResources.OCI_OUTPUT_BUFFER_TOO_SMALL, m_Reader.GetName( i ) );
			}
			catch ( Exception e )
			{
				Exception translated = TranslateException( e );
				if ( translated == null )
				{
					throw;
				}
				throw translated;
			}
			// A cancelled fetch throws instead of returning a count, even when some rows were
			// already written.
			if ( m_Cancelled )
			{
				throw new OciException( StringResources.OCI_SHUDOWN_IN_PROGRESS );
			}
			return rows;
		}

		/// <summary>Ends the bulk copy: closes the query and the data file; the connection stays.</summary>
		public void Close()
		{
			// The reader, command and writer are released in turn; reader close errors from the
			// Oracle client or InvalidOperationException are ignored.
			if ( m_Reader != null )
			{
				try
				{
					m_Reader.Close();
				}
				catch ( Exception e )
				{
					if ( TranslateException( e ) == null && !( e is InvalidOperationException ) )
					{
						throw;
					}
				}
				m_Reader = null;
			}
			if ( m_Command != null )
			{
				m_Command.Dispose();
				m_Command = null;
			}
			if ( m_Writer != null )
			{
				try
				{
					m_Writer.Close();
				}
				catch ( IOException )
				{
					// The writer is cleared before throwing, so a later Close or Dispose does not
					// close it again.
					m_Writer = null;
					throw new OciException( StringResources.OCI_BCP_FILE_ERROR, m_DataFile );
				}
				m_Writer = null;
			}
			m_Columns = null;
		}

		/// <summary>
		/// Example: CLOB, BLOB, NCLOB, LONG, LONG RAW and BFILE become Max; strings, byte arrays
		/// and TimeSpan values become Short; numbers and dates become Fixed.
		/// </summary>
		private static ColumnKind[] DescribeColumns( IDataReader reader )
		{
			ColumnKind[] columns = new ColumnKind[ reader.FieldCount ];
			for ( int i = 0; i < columns.Length; i++ )
			{
				Type type = reader.GetFieldType( i );
				string strTypeName = ( reader.GetDataTypeName( i ) ?? "" ).ToUpperInvariant();
				if ( strTypeName.IndexOf( "LOB", StringComparison.Ordinal ) >= 0 ||
					strTypeName.StartsWith( "LONG", StringComparison.Ordinal ) ||
					strTypeName == "BFILE" )
				{
					columns[ i ] = ColumnKind.Max;
				}
				else if ( type == typeof( string ) || type == typeof( byte[] ) || type == typeof( TimeSpan ) )
				{
					columns[ i ] = ColumnKind.Short;
				}
				else
				{
					columns[ i ] = ColumnKind.Fixed;
				}
			}
			return columns;
		}

		private object GetValue( int i )
		{
			object value = m_Reader.GetValue( i );
			if ( value is TimeSpan )
			{
				// TimeSpan values are written as text, such as "1.02:03:04" for one day, two
				// hours, three minutes and four seconds.
				return ( ( TimeSpan ) value ).ToString();
			}
			return value;
		}

		// the prefixes of bcp -n for nullable columns; the values as NativeBcpOutProvider stores them
		private void WriteNativeValue( int i )
		{
			bool fNull = m_Reader.IsDBNull( i );
			byte[] data = fNull ? null : NativeBcpOutProvider.ValueBytes( GetValue( i ) );
			switch ( m_Columns[ i ] )
			{
				case ColumnKind.Fixed:
					// A null fixed-width value is the single byte 0xFF with no data after it.
					m_Writer.Write( fNull ? ( byte ) 0xFF : ( byte ) data.Length );
					break;
				case ColumnKind.Short:
					// A non-null short value longer than 8000 bytes is rejected and the error
					// names its column.
					if ( !fNull && data.Length > 8000 )
					{
						throw new OciException( StringResources.OCI_BCP_DATABUFFER_ERROR, m_Reader.GetName( i ) );
					}
					// A null short value is written as 0xFFFF in two little-endian bytes.
					m_Writer.Write( fNull ? ( ushort ) 0xFFFF : ( ushort ) data.Length );
					break;
				default:
					// The conditional's type is long, so both branches write 8 bytes: -1 for null,
					// otherwise the length.
					m_Writer.Write( fNull ? -1L : data.Length );
					break;
			}
			if ( !fNull )
			{
				// The data bytes follow the prefix only for non-null values.
				m_Writer.Write( data );
			}
		}

		private void WriteCharacterValue( int i )
		{
			// A null value writes nothing, leaving the two delimiters next to each other.
			if ( m_Reader.IsDBNull( i ) )
			{
				return;
			}
			string text = CharacterText( GetValue( i ) );
			// An empty string is written as a single U+0000 (bytes 0x00 0x00), so it differs from
			// a null.
			m_Writer.Write( Encoding.Unicode.GetBytes( text.Length == 0 ? "\0" : text ) );
		}

		/// <summary>
		/// Example: bytes {0x0A, 0xFF} become "0AFF"; dates keep milliseconds; doubles and floats
		/// use round-trip format; everything else uses invariant culture.
		/// </summary>
		private static string CharacterText( object value )
		{
			if ( value is byte[] )
			{
				byte[] bytes = ( byte[] ) value;
				StringBuilder hex = new StringBuilder( bytes.Length * 2 );
				foreach ( byte b in bytes )
				{
					hex.Append( b.ToString( "X2", CultureInfo.InvariantCulture ) );
				}
				return hex.ToString();
			}
			if ( value is DateTime )
			{
				return ( ( DateTime ) value ).ToString( "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture );
			}
			if ( value is double )
			{
				return ( ( double ) value ).ToString( "R", CultureInfo.InvariantCulture );
			}
			if ( value is float )
			{
				return ( ( float ) value ).ToString( "R", CultureInfo.InvariantCulture );
			}
			return Convert.ToString( value, CultureInfo.InvariantCulture );
		}

		#endregion

		#region snapshot markers

		/// <summary>Records at the publisher that the snapshot of the table begins.</summary>
		public void SnapshotBegin(
			string TableOwner, string TableName,
			int PublicationId, int ArticleId, string Directory,
			string ScriptPath, string IndexesPath, string BcpCommand, string PreCommandScript,
			string PostCommandScript, string CreationScriptPath,
			string FtpAddress, string FtpPort, string FtpSubdirectory, string FtpLogin,
			string FtpPassword, string AlternateSnapshotFolder, string CompressSnapshot )
		{
			// The copy's reader does not need to be open; only the connection is checked.
			CheckConnected();
			using ( OracleCommand command = new OracleCommand( cSnapshotBegin, m_Connection ) )
			{
				AddParameter( command, "table_owner", TableOwner );
				AddParameter( command, "table_name", TableName );
				AddParameter( command, "publication_id", PublicationId );
				AddParameter( command, "article_id", ArticleId );
				AddParameter( command, "directory", Directory );
				AddParameter( command, "script_path", ScriptPath );
				AddParameter( command, "indexes_path", IndexesPath );
				AddParameter( command, "bcp_command", BcpCommand );
				AddParameter( command, "pre_command_script", PreCommandScript );
				AddParameter( command, "post_command_script", PostCommandScript );
				AddParameter( command, "creation_script_path", CreationScriptPath );
				AddParameter( command, "ftp_address", FtpAddress );
				AddParameter( command, "ftp_port", FtpPort );
				AddParameter( command, "ftp_subdirectory", FtpSubdirectory );
				AddParameter( command, "ftp_login", FtpLogin );
				AddParameter( command, "ftp_password", FtpPassword );
				AddParameter( command, "alt_snapshot_folder", AlternateSnapshotFolder );
				AddParameter( command, "compress_snapshot", CompressSnapshot );
				// Oracle client failures are translated into OciException before they leave this
				// method.
				ExecutePublisherCall( command );
			}
		}

		/// <summary>Records at the publisher that the snapshot of the table has ended.</summary>
		public void SnapshotEnd( string TableOwner, string TableName, int PublicationId, int ArticleId )
		{
			CheckConnected();
			using ( OracleCommand command = new OracleCommand( cSnapshotEnd, m_Connection ) )
			{
				AddParameter( command, "table_owner", TableOwner );
				AddParameter( command, "table_name", TableName );
				AddParameter( command, "publication_id", PublicationId );
				AddParameter( command, "article_id", ArticleId );
				// Uses the same four identifying values that SnapshotBegin passed for this table.
				ExecutePublisherCall( command );
			}
		}

		#endregion

		/// <summary>Stops the bulk copy in progress (called from another thread).</summary>
		public void Cancel()
		{
			// The flag is set first, so FetchOut stops before its next row even when no command
			// exists or the client cannot cancel.
			m_Cancelled = true;
			// A local copy is taken because Close on the copying thread can set m_Command to null
			// between the test and the call.
			OracleCommand command = m_Command;
			if ( command != null )
			{
				try
				{
					command.Cancel();
				}
				catch ( NotImplementedException )
				{
					// this client cannot interrupt a call; FetchOut stops at the next row
				}
				catch ( Exception e )
				{
					if ( TranslateException( e ) == null && !( e is InvalidOperationException ) )
					{
						throw;
					}
				}
			}
		}

		private void DisposeConnection()
		{
			if ( m_Connection != null )
			{
				try
				{
					m_Connection.Dispose();
				}
				catch ( Exception e )
				{
					if ( TranslateException( e ) == null && !( e is InvalidOperationException ) )
					{
						throw;
					}
				}
				// Once this is null, CheckConnected fails and a second Dispose does nothing.
				m_Connection = null;
			}
		}

		public void Dispose()
		{
			try
			{
				Close();
			}
			finally
			{
				// Runs in finally, so the connection is released even when Close throws a file
				// error.
				DisposeConnection();
			}
		}
	}
}
