/*
 * Exports a table, view or SELECT query to a data file by running the query on its own
 * SqlConnection and writing each row itself, in native or Unicode character layout. The
 * constructor unescapes the delimiters, stores them as UTF-16 bytes and opens the connection,
 * which Dispose closes. Each BcpOut overload fills in defaults and calls the six-argument
 * overload. That overload builds the query with FormatQuery and retries BcpOutQuery on deadlock.
 * BcpOutQuery describes the columns once with DescribeColumns, then passes each value to
 * WriteNativeValue or WriteCharacterValue, which turn it into bytes through the conversion
 * helpers.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Microsoft.SqlServer.Replication.Snapshot.SqlServer
{
	/// <summary>
	/// Bulk copies a table, view or query out to a data file in SQL Server's bcp native format
	/// (bcp -n: fixed-length values raw, little-endian, with a 1-byte length prefix when the column
	/// is nullable; (n)char, (n)varchar, (var)binary with a 2-byte prefix; text, ntext, image and
	/// sql_variant with a 4-byte prefix; (max) types and xml with an 8-byte prefix; NULL is a prefix
	/// of all 0xFF bytes) or in Unicode character format (bcp -w: UTF-16LE text with the field and
	/// row delimiters; NULL is an empty field, an empty string a single NUL character).
	/// </summary>
	internal sealed class NativeBcpOutProvider : IBcpOutProvider
	{
		/// <summary>
		/// BcpOut makes up to cDeadlockRetries + 1 = 4 attempts when the query is chosen as
		/// deadlock victim (error 1205).
		/// </summary>
		const int cDeadlockRetries = 3;
		const int cSqlDeadlockVictim = 1205;

		Utilities.LogMessageCallback m_LogMessage;
		SqlConnection m_Connection;
		int m_BatchSize;
		int m_QueryTimeout;
		/// <summary>
		/// Only bcpFormat 0 selects native output; any other value selects Unicode character
		/// output.
		/// </summary>
		bool m_Native;
		/// <summary>
		/// The delimiters are stored as UTF-16LE bytes. The field delimiter is written between
		/// fields and the row delimiter after the last field; in native mode both may be empty, and
		/// then neither is written.
		/// </summary>
		byte[] m_FieldDelimiter;
		byte[] m_RowDelimiter;

		/// <summary>
		/// Sets the width of the native length prefix: Fixed has a 1-byte prefix only when the
		/// column is nullable, Short has 2 bytes, Text and Variant have 4, and Max has 8.
		/// </summary>
		enum ColumnKind
		{
			Fixed,
			Short,
			Text,
			Max,
			Variant
		}

		/// <summary>
		/// Facts about each result column, worked out once per query by DescribeColumns and then
		/// reused for every row.
		/// </summary>
		sealed class Column
		{
			internal string TypeName;
			internal ColumnKind Kind;
			internal bool Nullable;
			internal bool NonUnicode;
		}

		public NativeBcpOutProvider(Utilities.LogMessageCallback logMessageCallback,
			string strPublisher, string strConnectionName, string strWorkstationId,
			string strServer, string strDatabase, SecurityMode securityMode,
			string strLogin, string strPassword, int batchSize, int loginTimeout,
			int queryTimeout, int packetSize, string strRowDelimiter, string strFieldDelimiter,
			byte bcpFormat, bool fForceOdbcBcp, bool fForceOleDbBcp)
		{
			m_LogMessage = logMessageCallback;
			m_BatchSize = batchSize;
			m_QueryTimeout = queryTimeout;
			m_Native = (bcpFormat == 0);

			string strFieldTerminator = UnescapeDelimiter(strFieldDelimiter);
			string strRowTerminator = UnescapeDelimiter(strRowDelimiter);
			// In character format, an empty field terminator defaults to a tab and an empty row
			// terminator to a newline. Native format keeps both as given, even when empty.
			if (!m_Native)
			{
				if (strFieldTerminator.Length == 0)
					strFieldTerminator = "\t";
				if (strRowTerminator.Length == 0)
					strRowTerminator = "\n";
			}
			m_FieldDelimiter = Encoding.Unicode.GetBytes(strFieldTerminator);
			m_RowDelimiter = Encoding.Unicode.GetBytes(strRowTerminator);

			SwitchableMutex mutex = new SwitchableMutex(false);
			ServerNameParameter server = new ServerNameParameter(mutex, "Publisher");
			// An empty strServer makes the connection go to strPublisher.
			server.Set(Utilities.IsEmptyString(strServer) ? strPublisher : strServer);
			StringParameter database = new StringParameter(mutex);
			database.Set(strDatabase);
			SecurityModeParameter security = new SecurityModeParameter(mutex);
			security.Set((int)securityMode);
			LoginParameter login = new LoginParameter(mutex, "PublisherLogin");
			login.Set(strLogin);
			PackableParameter password = new PackableParameter(mutex);
			password.Set(strPassword);
			LoginTimeoutParameter loginTimeoutParameter = new LoginTimeoutParameter(mutex);
			loginTimeoutParameter.Set(loginTimeout);
			PacketSizeParameter packetSizeParameter = new PacketSizeParameter(mutex);
			packetSizeParameter.Set(packetSize);
			ServerNameParameter workstation = new ServerNameParameter(mutex, "DynamicFilterHostName");
			workstation.Set(strWorkstationId);

			m_Connection = Utilities.CreateOpenedSqlConnection(strConnectionName, server, database,
				security, login, password, loginTimeoutParameter, packetSizeParameter, workstation);
		}

		public void SetTransactionIsolationLevelReadUncommitted()
		{
			// Must be called before BcpOut to affect it, because the isolation level stays for the
			// rest of the connection's session.
			using (SqlCommand command = new SqlCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED", m_Connection))
			{
				command.CommandTimeout = m_QueryTimeout;
				command.ExecuteNonQuery();
			}
		}

		public void Dispose()
		{
			// a cancelled run (Thread.Abort) must not wait in Close for the rest of an unread answer
			if (m_Connection != null && (Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) == 0)
			{
				m_Connection.Close();
				m_Connection = null;
			}
		}

		#region IBcpOutProvider

		public long BcpOut(string strBcpObjectName, string strBcpObjectOwner, string strDataFile)
		{
			return BcpOut(strBcpObjectName, strBcpObjectOwner, "", false, strDataFile, "");
		}

		public long BcpOut(string strBcpObjectName, string strBcpObjectOwner, string strDataFile,
			string strLoadOrderingHint)
		{
			return BcpOut(strBcpObjectName, strBcpObjectOwner, "", false, strDataFile, strLoadOrderingHint);
		}

		public long BcpOut(string strBcpObjectName, string strBcpObjectOwner,
			string strQualifiedBaseBcpObjectName, string strDataFile, string strLoadOrderingHint)
		{
			return BcpOut(strBcpObjectName, strBcpObjectOwner, strQualifiedBaseBcpObjectName, false,
				strDataFile, strLoadOrderingHint);
		}

		public long BcpOut(string strBcpObjectName, string strBcpObjectOwner, bool fUnicodeConversion,
			string strDataFile)
		{
			return BcpOut(strBcpObjectName, strBcpObjectOwner, "", fUnicodeConversion, strDataFile, "");
		}

		public long BcpOut(string strBcpObjectName, string strBcpObjectOwner, bool fUnicodeConversion,
			string strDataFile, string strLoadOrderingHint)
		{
			return BcpOut(strBcpObjectName, strBcpObjectOwner, "", fUnicodeConversion, strDataFile,
				strLoadOrderingHint);
		}

		public long BcpOut(string strBcpObjectName, string strBcpObjectOwner,
			string strQualifiedBaseBcpObjectName, bool fUnicodeConversion, string strDataFile,
			string strLoadOrderingHint)
		{
			string strQuery = FormatQuery(strBcpObjectName, strBcpObjectOwner, strLoadOrderingHint);
			// attempt counts from 1, and the filter lets attempts 1 to 3 retry after a deadlock. A
			// fourth deadlock, like any other exception, is logged as a failed bcp and rethrown.
			// Each retry reruns BcpOutQuery, whose FileMode.Create truncates any rows written
			// before the deadlock.
			for (int attempt = 1; ; attempt++)
			{
				try
				{
					return BcpOutQuery(strQuery, strBcpObjectName, fUnicodeConversion, strDataFile);
				}
				catch (SqlException e) when (e.Number == cSqlDeadlockVictim && attempt <= cDeadlockRetries)
				{
					m_LogMessage(StringResources.BcpOutDeadlockVictim, strBcpObjectName,
						Constants.cDeadlockRetryDelay / 1000);
					Thread.Sleep(Constants.cDeadlockRetryDelay);
				}
				catch (Exception)
				{
					m_LogMessage(StringResources.REPL_BADOUTBCP, strBcpObjectName);
					throw;
				}
			}
		}

		#endregion

		static string FormatQuery(string strObjectName, string strObjectOwner, string strLoadOrderingHint)
		{
			// Text with no owner that starts with "select " in any letter case, after leading
			// whitespace, is run unchanged as a query and ignores the ordering hint.
			if (Utilities.IsEmptyString(strObjectOwner)
				&& strObjectName.TrimStart().StartsWith("select ", StringComparison.OrdinalIgnoreCase))
			{
				return strObjectName;
			}

			StringBuilder query = new StringBuilder("SELECT * FROM ");
			if (!Utilities.IsEmptyString(strObjectOwner))
			{
				query.Append(QuoteName(strObjectOwner));
				query.Append('.');
			}
			query.Append(QuoteName(strObjectName));

			// "ORDER( [c1],[c2] ASC)": the data must come out in the order the load hint promises
			if (!Utilities.IsEmptyString(strLoadOrderingHint))
			{
				// Example: for "ORDER( [c1],[c2] ASC)", open is 5 and close is 20, so the text
				// between them, trimmed, is "[c1],[c2] ASC" and the query ends "ORDER BY [c1],[c2]
				// ASC". A hint that does not start with ORDER, or whose parentheses are empty,
				// adds nothing.
				string strHint = strLoadOrderingHint.Trim();
				int open = strHint.IndexOf('(');
				int close = strHint.LastIndexOf(')');
				if (strHint.StartsWith("ORDER", StringComparison.OrdinalIgnoreCase) && open > 0 && close > open + 1)
				{
					query.Append(" ORDER BY ");
					query.Append(strHint.Substring(open + 1, close - open - 1).Trim());
				}
			}
			return query.ToString();
		}

		static string QuoteName(string strName)
		{
			// A name that already starts with '[' is taken as quoted and passed through unchanged;
			// any other name is bracket-quoted.
			return strName.StartsWith("[", StringComparison.Ordinal)
				? strName : Utilities.SquareBracketQuoteIdentifier(strName);
		}

		/// <summary>
		/// Turns the escapes \n, \t, \r, \0 and \\ into their characters. Any other backslash,
		/// including one at the end, is kept as typed. For example, the typed text \t|\r\n becomes
		/// a tab, '|', CR and LF. A null delimiter gives an empty string.
		/// </summary>
		internal static string UnescapeDelimiter(string strDelimiter)
		{
			if (strDelimiter == null)
				return "";
			StringBuilder result = new StringBuilder(strDelimiter.Length);
			for (int i = 0; i < strDelimiter.Length; i++)
			{
				char c = strDelimiter[i];
				if (c == '\\' && i + 1 < strDelimiter.Length)
				{
					switch (strDelimiter[i + 1])
					{
						case 'n': result.Append('\n'); i++; continue;
						case 't': result.Append('\t'); i++; continue;
						case 'r': result.Append('\r'); i++; continue;
						case '0': result.Append('\0'); i++; continue;
						case '\\': result.Append('\\'); i++; continue;
					}
				}
				result.Append(c);
			}
			return result.ToString();
		}

		long BcpOutQuery(string strQuery, string strObjectName, bool fUnicodeConversion, string strDataFile)
		{
			long rows = 0;
			long batchRows = 0;
			using (SqlCommand command = new SqlCommand(strQuery, m_Connection))
			{
				command.CommandTimeout = m_QueryTimeout;
				// SingleResult reads only the first result set. The file is created or truncated
				// before the first row, opened with FileShare.Read, and buffered 64 KB at a time
				// to batch the many small writes.
				using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult))
				using (BinaryWriter writer = new BinaryWriter(
					new BufferedStream(new FileStream(strDataFile, FileMode.Create, FileAccess.Write, FileShare.Read), 65536)))
				{
					Column[] columns = DescribeColumns(reader, fUnicodeConversion);
					while (reader.Read())
					{
						for (int i = 0; i < columns.Length; i++)
						{
							if (m_Native)
								WriteNativeValue(writer, reader, i, columns[i]);
							else
								WriteCharacterValue(writer, reader, i, columns[i]);
							// When native output has both delimiters empty, fields are written
							// back to back and the length prefixes separate them. Otherwise, with
							// three columns, a row is v0 F v1 F v2 R.
							if (m_Native && m_FieldDelimiter.Length == 0 && m_RowDelimiter.Length == 0)
								continue;
							writer.Write(i < columns.Length - 1 ? m_FieldDelimiter : m_RowDelimiter);
						}
						rows++;
						// Progress is logged every m_BatchSize rows. A batch size of 0 or less
						// turns logging off, and a final partial batch is not logged.
						if (m_BatchSize > 0 && ++batchRows == m_BatchSize)
						{
							m_LogMessage(StringResources.BcpOutProgress, batchRows, strObjectName, rows);
							batchRows = 0;
						}
					}
				}
			}
			return rows;
		}

		static Column[] DescribeColumns(SqlDataReader reader, bool fUnicodeConversion)
		{
			DataTable schema = reader.GetSchemaTable();
			Column[] columns = new Column[reader.FieldCount];
			for (int i = 0; i < columns.Length; i++)
			{
				DataRow row = schema.Rows[i];
				Column column = new Column();
				column.TypeName = reader.GetDataTypeName(i).ToLowerInvariant();
				// A missing or non-bool AllowDBNull counts as nullable. IsLong marks the (max)
				// forms of the string and binary types, which then take the 8-byte prefix.
				column.Nullable = !(row["AllowDBNull"] is bool) || (bool)row["AllowDBNull"];
				bool fLong = (row["IsLong"] is bool) && (bool)row["IsLong"];
				switch (column.TypeName)
				{
					case "bit": case "tinyint": case "smallint": case "int": case "bigint":
					case "real": case "float": case "smallmoney": case "money":
					case "smalldatetime": case "datetime": case "uniqueidentifier":
					case "decimal": case "numeric": case "timestamp": case "rowversion":
						column.Kind = ColumnKind.Fixed;
						break;
					case "text": case "ntext": case "image":
						column.Kind = ColumnKind.Text;
						break;
					case "sql_variant":
						column.Kind = ColumnKind.Variant;
						break;
					case "char": case "varchar": case "nchar": case "nvarchar": case "binary": case "varbinary":
						column.Kind = fLong ? ColumnKind.Max : ColumnKind.Short;
						break;
					// Any type not listed, such as xml, date, datetime2, time or a CLR type,
					// becomes Max and gets the 8-byte prefix.
					default:
						column.Kind = ColumnKind.Max;
						break;
				}
				// Only char, varchar and text are written in the column's code page, and only when
				// fUnicodeConversion is false.
				column.NonUnicode = !fUnicodeConversion
					&& (column.TypeName == "char" || column.TypeName == "varchar" || column.TypeName == "text");
				columns[i] = column;
			}
			return columns;
		}

		static void WriteNativeValue(BinaryWriter writer, SqlDataReader reader, int i, Column column)
		{
			// The NULL marker is the length prefix with all bits set. For example, a nullable int
			// 5 is written 04 05 00 00 00, and a NULL nvarchar is FF FF with no data after it.
			bool fNull = reader.IsDBNull(i);
			byte[] data = fNull ? null : GetNativeBytes(reader, i, column);
			switch (column.Kind)
			{
				case ColumnKind.Fixed:
					if (column.Nullable)
						writer.Write(fNull ? (byte)0xFF : (byte)data.Length);
					else if (fNull)
						throw new InvalidOperationException("NULL in a NOT NULL column " + reader.GetName(i));
					break;
				case ColumnKind.Short:
					writer.Write(fNull ? (ushort)0xFFFF : (ushort)data.Length);
					break;
				case ColumnKind.Text:
				case ColumnKind.Variant:
					writer.Write(fNull ? -1 : data.Length);
					break;
				default:
					writer.Write(fNull ? -1L : data.Length);
					break;
			}
			if (!fNull)
				writer.Write(data);
		}

		static byte[] GetNativeBytes(SqlDataReader reader, int i, Column column)
		{
			switch (column.TypeName)
			{
				case "decimal":
				case "numeric":
					return NumericBytes(reader.GetSqlDecimal(i));
				case "smallmoney":
					// The value is scaled by 10,000 into a 4-byte integer; for example, 12.3456
					// gives 123456, written 40 E2 01 00.
					return BitConverter.GetBytes((int)decimal.Round(reader.GetDecimal(i) * 10000m));
				case "money":
					return MoneyBytes(reader.GetDecimal(i));
				case "smalldatetime":
				{
					DateTime value = reader.GetDateTime(i);
					byte[] result = new byte[4];
					// Two ushorts: days since the 1900 base, then whole minutes since midnight. A
					// value one day and 90 minutes after the base gives 01 00 5A 00.
					BitConverter.GetBytes((ushort)(value.Date - new DateTime(1900, 1, 1)).Days).CopyTo(result, 0);
					BitConverter.GetBytes((ushort)value.TimeOfDay.TotalMinutes).CopyTo(result, 2);
					return result;
				}
				case "sql_variant":
					return VariantBytes(reader.GetValue(i));
			}
			// This is checked after the special types, so in practice it applies only to char,
			// varchar and text.
			if (column.NonUnicode)
				return reader.GetSqlString(i).GetNonUnicodeBytes();
			return ValueBytes(reader.GetValue(i));
		}

		internal static byte[] ValueBytes(object value)
		{
			// Turns the CLR value into bytes: numbers in BitConverter's byte order, strings as
			// UTF-16, Guid in ToByteArray order, decimal through NumericBytes and DateTime through
			// DateTimeBytes. Any other type becomes its invariant-culture text in UTF-16.
			if (value is byte[]) return (byte[])value;
			if (value is string) return Encoding.Unicode.GetBytes((string)value);
			if (value is bool) return new byte[] { (byte)((bool)value ? 1 : 0) };
			if (value is byte) return new byte[] { (byte)value };
			if (value is short) return BitConverter.GetBytes((short)value);
			if (value is int) return BitConverter.GetBytes((int)value);
			if (value is long) return BitConverter.GetBytes((long)value);
			if (value is float) return BitConverter.GetBytes((float)value);
			if (value is double) return BitConverter.GetBytes((double)value);
			if (value is Guid) return ((Guid)value).ToByteArray();
			if (value is decimal) return NumericBytes(new SqlDecimal((decimal)value));
			if (value is DateTime) return DateTimeBytes((DateTime)value);
			return Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		static byte[] NumericBytes(SqlDecimal value)
		{
			// Writes 19 bytes: precision, scale, sign (1 for positive, 0 for negative), then the
			// four 32-bit magnitude words, lowest first. For example, 12.5 as decimal(3,1) gives
			// 03 01 01 7D followed by zero bytes, since 0x7D is 125.
			byte[] result = new byte[19];
			result[0] = value.Precision;
			result[1] = value.Scale;
			result[2] = (byte)(value.IsPositive ? 1 : 0);
			int[] magnitude = value.Data;
			for (int k = 0; k < 4; k++)
				BitConverter.GetBytes(magnitude[k]).CopyTo(result, 3 + 4 * k);
			return result;
		}

		static byte[] MoneyBytes(decimal value)
		{
			// The value is scaled by 10,000 to 64 bits and written high half first, then low half,
			// each little-endian. For example, 1.0000 gives 10000 = 0x2710, written 00 00 00 00 10
			// 27 00 00.
			long scaled = (long)decimal.Round(value * 10000m);
			byte[] result = new byte[8];
			BitConverter.GetBytes((int)(scaled >> 32)).CopyTo(result, 0);
			BitConverter.GetBytes((uint)scaled).CopyTo(result, 4);
			return result;
		}

		static byte[] DateTimeBytes(DateTime value)
		{
			byte[] result = new byte[8];
			// Writes the days since the 1900 base as an int, then the time of day in 1/300-second
			// units, rounded. For example, noon gives 43200 × 300 = 12,960,000.
			BitConverter.GetBytes((value.Date - new DateTime(1900, 1, 1)).Days).CopyTo(result, 0);
			BitConverter.GetBytes((uint)Math.Round(value.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond)).CopyTo(result, 4);
			return result;
		}

		// sql_variant: base type, property bytes, properties, value (as TDS and bcp store it)
		static byte[] VariantBytes(object value)
		{
			byte type;
			byte[] properties = new byte[0];
			// The value bytes come from ValueBytes, and the leading type byte is chosen by the CLR
			// type of the value. Binary, decimal and the string fallback add property bytes, and
			// the second byte holds their count. For decimal, the 19 NumericBytes bytes are split:
			// precision and scale become the two properties, and the remaining 17 bytes (sign and
			// magnitude) become the value.
			byte[] data = ValueBytes(value);
			if (value is int) type = 0x38;
			else if (value is long) type = 0x7F;
			else if (value is short) type = 0x34;
			else if (value is byte) type = 0x30;
			else if (value is bool) type = 0x32;
			else if (value is double) type = 0x3E;
			else if (value is float) type = 0x3B;
			else if (value is DateTime) type = 0x3D;
			else if (value is Guid) type = 0x24;
			else if (value is byte[])
			{
				type = 0xA5;
				properties = BitConverter.GetBytes((ushort)8000);
			}
			else if (value is decimal)
			{
				type = 0x6C;
				properties = new byte[] { data[0], data[1] };
				byte[] numeric = new byte[17];
				Array.Copy(data, 2, numeric, 0, 17);
				data = numeric;
			}
			else
			{
				// nvarchar, collation SQL_Latin1_General_CP1_CI_AS, max length 8000 bytes
				type = 0xE7;
				properties = new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34, 0x40, 0x1F };
			}
			byte[] result = new byte[2 + properties.Length + data.Length];
			result[0] = type;
			result[1] = (byte)properties.Length;
			properties.CopyTo(result, 2);
			data.CopyTo(result, 2 + properties.Length);
			return result;
		}

		static void WriteCharacterValue(BinaryWriter writer, SqlDataReader reader, int i, Column column)
		{
			// NULL writes no bytes, which leaves an empty field, while an empty string is written
			// as one NUL character (00 00), so the two stay distinct.
			if (reader.IsDBNull(i))
				return;
			string text = CharacterText(reader, i, column);
			writer.Write(Encoding.Unicode.GetBytes(text.Length == 0 ? "\0" : text));
		}

		static string CharacterText(SqlDataReader reader, int i, Column column)
		{
			switch (column.TypeName)
			{
				case "decimal":
				case "numeric":
					return reader.GetSqlDecimal(i).ToString();
				case "money":
				case "smallmoney":
					// Money values always have four decimals in the invariant culture; for
					// example, 12.5 becomes "12.5000". smalldatetime is written to the second, and
					// other DateTime values to the millisecond.
					return reader.GetDecimal(i).ToString("0.0000", CultureInfo.InvariantCulture);
				case "smalldatetime":
					return reader.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			}
			object value = reader.GetValue(i);
			// Binary values become upper-case hex with no 0x prefix; for example, {0x0A, 0xFF}
			// gives "0AFF".
			if (value is byte[])
			{
				byte[] bytes = (byte[])value;
				StringBuilder hex = new StringBuilder(bytes.Length * 2);
				foreach (byte b in bytes)
					hex.Append(b.ToString("X2", CultureInfo.InvariantCulture));
				return hex.ToString();
			}
			if (value is bool) return (bool)value ? "1" : "0";
			if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
			// The "R" format writes floating values so that parsing the text gives back the same
			// value.
			if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
			if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
			if (value is Guid) return ((Guid)value).ToString("D").ToUpperInvariant();
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
