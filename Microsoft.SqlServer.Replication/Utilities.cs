using System;
using System.Collections;
using System.Text;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Security.Permissions;

using Microsoft.Win32;

namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// A collection of miscellaneous useful static methods/fields.
	/// </summary>
	[StrongNameIdentityPermissionAttribute(SecurityAction.LinkDemand, Name = "Microsoft.SqlServer.Replication", PublicKey = "0024000004800000940000000602000000240000525341310004000001000100272736ad6e5f9586bac2d531eabc3acc666c2f8ec879fa94f8f7b0327d2ff2ed523448f83c3d5c5dd2dfc7bc99c5286b2c125117bf5cbe242b9d41750732b2bdffe649c6efb8e5526d526fdd130095ecdb7bf210809c6cdad8824faa9ac0310ac3cba2aa0523567b2dfa7fe250b30facbd62d4ec99b94ac47c7d3b28f1f6e4c8")]
	sealed internal class Utilities
	{
		#region fields, delegates 

		// the publisher's procedures that record an article's conflict table and its script
		internal const string cSpMSSetConflictTable = "sp_MSsetconflicttable";
		internal const string cSpMSSetConflictScript = "sp_MSsetconflictscript";

		/// <summary>
		/// Version object with all elements set to zero
		/// </summary>
		internal static readonly SqlServerVersionCracker		NullVersion
			= new SqlServerVersionCracker(new Version());

		/// <summary>
		/// A placeholder for the mutex passed to InstantiateBaseParameterSubclass
		/// </summary>
		internal static readonly SwitchableMutex	PlaceHolderMutex			= new SwitchableMutex(false);

		/// <summary>
		/// Determines whether or not connection pooling is enabled in built connection strings
		/// </summary>
		internal static bool EnableConnectionPooling = false;

		/// <summary>
		/// Zero-element object array useful as an empty argument list placeholder
		/// </summary>
		internal static readonly object[]	EmptyArray					= new object[0];

		/// <summary>
		/// Zero-element ArrayList useful as an empty argument list placeholder
		/// </summary>
		internal static readonly ArrayList	EmptyArrayList				= new ArrayList();

		/// <summary>
		/// A delegate for a void, no-argument function
		/// </summary>
		internal delegate void			WorkItemDelegate				();

		/// <summary>
		/// A delegate for a function accepting anException parameter
		/// </summary>
		public	delegate void			LogExceptionCallback			(
																		Exception			e
																		);

		/// <summary>
		/// A delegate for a function accepting an IStringResource and additional arguments
		/// </summary>
		public	delegate void			LogMessageCallback				(
																		TaggedStringResource		taggedStringResource,
																		params object[]		argumentList
																		);
		
		/// <summary>
		/// A function that does nothing
		/// </summary>
		internal static readonly WorkItemDelegate	NoOpDelegate				= new WorkItemDelegate(NoOp);
		#endregion

		#region Constructors

		/// **************************************************************
		/// Purpose:	Prevent instantiation of this class by making constructor private
		/// Remarks:	
		/// Parameters:	None
		/// Returns:	None
		/// **************************************************************
		private Utilities()
		{
		}
		#endregion

		#region Miscellaneous static methods for performing odd jobs

		/// **************************************************************
		/// Purpose:	Do nothing.
		/// Remarks:	No return value
		/// Parameters:	none
		/// Returns:	none
		/// **************************************************************
		internal static void NoOp()
		{
		}
	
		/// **************************************************************
		/// Purpose:	Determines whether a string contains only hexadecimal digits
		/// Remarks:	
		/// Parameters:	s	- string containing hexadecimal digits, and possibly other garbage
		/// Returns:	If s does not consist entirely of hexadecimal digits,
		///				false, otherwise true
		/// **************************************************************
		internal static bool IsHexadecimalString		(string			s
														)
		{
		// An empty string has nothing to reject and returns true; a null string throws when
		// enumerated.
		foreach (char c in s)
			{
			// Lower-casing with the invariant culture lets 'A' to 'F' pass alongside 'a' to 'f'.
			if (!Char.IsNumber(c) && ((Char.ToLower(c, CultureInfo.InvariantCulture) < 'a') || (Char.ToLower(c, CultureInfo.InvariantCulture) > 'f')))
				return false;
			}
		
		return true;
		}
		
		/// **************************************************************
		/// Purpose:	Right rotate a uint.
		/// Remarks:	
		/// Parameters:	number	- uint to rotate
		///				shift	- number of bits to shift by
		/// Returns:	The uint after 'shift' is shifted.
		/// **************************************************************
		internal static uint UInt32RotR(uint	number,
										int	shift
										)
		{
		// C# % keeps the sign of the dividend, so -1 % 32 is -1; adding 32 turns it into 31, which
		// rotates left by one. Shifts of 32 or more wrap, so 33 behaves as 1.
		shift		%= 32;
		if (shift < 0)
			shift	+= 32;

		// Example: rotating 0x00000001 by 1 gives 0x80000000, and by 4 gives 0x10000000.
		uint			returnValue = number;

		// Careful! Actual right rotate calculation is not valid with a zero shift
		if (shift > 0)
			returnValue		= (number << (32 - shift)) | (number >> shift);

		return returnValue;
		}

		/// **************************************************************
		/// Purpose:	Convert a byte array directly into a hexadecimal string
		///				of the form 0xHHHHHH...
		/// Remarks:	
		/// Parameters:	byteArray	- the byte array
		/// Returns:	The string representation
		/// **************************************************************
		internal static string ByteArrayToHexadecimalString
											(
											byte[]	byteArray
											)
		{
		// Two digits per byte plus the "0x" prefix, so three bytes need eight characters.
		int				estimatedStringLength	= byteArray.Length * 2 + 2;

		// PERF: Use a StringBuilder for speed; it's much faster than constantly tacking onto a string
		StringBuilder	stringBuilder			= new StringBuilder("0x", estimatedStringLength);

		// "X2" pads to two upper-case digits, so 0x0A becomes "0A", not "A". An empty array yields
		// just "0x".
		foreach (byte b in byteArray)
			stringBuilder.Append(b.ToString("X2", CultureInfo.InvariantCulture));
	
		return stringBuilder.ToString();
		}

		/// **************************************************************
		/// Purpose:	Convert a string representation of a binary number into a byte array
		/// Remarks:	The string representation is assumed to start with an even character, i.e. "0x"
		///				or no characters at all.  If you don't want to assume this, modifiy method acccordingly.
		/// Parameters:	hexString	- string representaiton (shown above)
		/// Returns:	The byte array representation.  Really.
		/// **************************************************************
		internal static byte[] HexadecimalStringToByteArray
											(
											string		hexString
											)
		{
		// strip the optional prefix before sizing the array
		if (hexString.StartsWith("0x"))
			hexString					= hexString.Substring(2);

		// first, allocate the byte array
		int				arrayLength			= (hexString.Length + 1) / 2;
		// An odd digit count rounds up: "ABC" fills two bytes, 0xAB and 0xC0, with the lone last
		// digit in the high nibble. A bare "0x" gives an empty array.
		byte[]			byteArray			= new byte[arrayLength];
		byte			byteValue			= 0;

		// Now decode the string
		for (int index = 0; index < hexString.Length; index++)
			{
			// Digits are taken in pairs, high nibble first, so "1F" decodes to 0x1F. The even
			// position assigns rather than ORs, which also sets the low nibble to zero before the
			// odd position fills it.
			switch (hexString[index])
				{
				case '0':
					byteValue			= 0;
					break;
				case '1':
					byteValue			= 1;
					break;
				case '2':
					byteValue			= 2;
					break;
				case '3':
					byteValue			= 3;
					break;
				case '4':
					byteValue			= 4;
					break;
				case '5':
					byteValue			= 5;
					break;
				case '6':
					byteValue			= 6;
					break;
				case '7':
					byteValue			= 7;
					break;
				case '8':
					byteValue			= 8;
					break;
				case '9':
					byteValue			= 9;
					break;
				case 'A':
				case 'a':
					byteValue			= 10;
					break;
				case 'B':
				case 'b':
					byteValue			= 11;
					break;
				case 'C':
				case 'c':
					byteValue			= 12;
					break;
				case 'D':
				case 'd':
					byteValue			= 13;
					break;
				case 'E':
				case 'e':
					byteValue			= 14;
					break;
				case 'F':
				case 'f':
					byteValue			= 15;
					break;
				default:
					// Any other character, including whitespace or a second "0x" inside the
					// string, aborts the whole conversion.
					throw new ArgumentException("hexString contains invalid characters");
				}

			// Now open up room for the nibble at hand
			if (index % 2 == 0)
				byteArray[index / 2]	= (byte) (byteValue << 4);
			else
				byteArray[index / 2]	|= byteValue;
			}
				
		return byteArray;		
		}

		/// **************************************************************
		/// Purpose:	Translate the "invalid" characters for (among other things) a filename
		/// Remarks:	
		/// Parameters:	stringToTranslate	- string to translate
		/// Returns:	The translated string
		/// **************************************************************
		internal static string TranslateInvalidFileSystemCharacters
											(string	stringToTranslate
											)
		{
		// Each character maps to exactly one letter, so the length is unchanged. The mapping
		// cannot be reversed: "a.b" and "aDb" both come out as "aDb".
		return stringToTranslate.Replace("<", "L").Replace(">", "R").Replace("|", "I").Replace("\"", "Q").Replace("\\", "B").Replace(".", "D").Replace("&", "A").Replace("%", "P").Replace("/", "F").Replace(":", "C");
		}

		/// **************************************************************
		/// Purpose:	Append a backslash character to a path if it doesn't already end in a backslash.
		/// Remarks:	Do not invoke this method on invalid paths.
		/// Parameters:	strPath	- path to CORRECT
		/// Returns:	The corrected path
		/// **************************************************************
		internal static string BSlashTerminatePath
														(
														string		strPath
														)
		{
		// strPath must be non-empty, because an empty string throws IndexOutOfRangeException here.
		// Example: "c:\temp" becomes "c:\temp\", while "c:\temp\" is returned as is.
		if (strPath[strPath.Length - 1] != Path.DirectorySeparatorChar)
			return strPath + Path.DirectorySeparatorChar;

		return strPath;
		}

		/// **************************************************************
		/// Purpose:	Delete a file, igoring any errors.
		/// Remarks:	
		///				The first form is to be used if there is no log, the second when there is.
		///				Failures are not thrown; when a callback is given, the deletion
		///				or the failure is reported through it.
		/// Parameters:	filename	The file to delete
		///				logMessageCallback	A method to invoke with a message for logging
		/// Returns:	None
		/// **************************************************************
		internal static void DeleteFileIgnoreErrors(string strFile)
		{
		// With no callback, failures are dropped and nothing is logged.
		DeleteFileIgnoreErrors(strFile, null);
		}

		internal static void DeleteFileIgnoreErrors			
													(string				strFile,
													LogMessageCallback	logMessageCallback
													)
		{
		try
			{
			// A FileNotFoundException is swallowed without any message; only other exceptions
			// reach the logging branch.
			File.Delete(strFile);
		
			// The success message follows File.Delete, so a delete that throws never reports
			// DeletedFile.
			if (logMessageCallback != null)
				logMessageCallback(StringResources.DeletedFile, new object[]{strFile});
			}
		catch (FileNotFoundException)
			{
			}
		catch (Exception e)
			{
			// The failure message takes the path and the exception text, in that order. The folder
			// variant uses the same message.
			if (logMessageCallback != null)
				logMessageCallback(StringResources.DeleteFileSystemObjectFailed, new object[]{strFile, e.Message});
			}
		}

		/// **************************************************************
		/// Purpose:	Obtain a Transact-SQL qualified name wrapped in [ and ]
		/// Remarks:	
		/// Parameters:	strObjectName	- name of object
		///				strSchema	         - name of schema.  if null or empty, schema is ignored
		/// Returns:	The qualified name or schema-less object name
		/// **************************************************************
		internal static string GetSquareBracketQuotedQualifiedName
														(
														string		strObjectName,
														string		strSchema
														)
		{
		// IsEmptyString trims, so a whitespace-only object name is rejected here even though it is
		// not null.
		if (Utilities.IsEmptyString(strObjectName))
			throw new	ArgumentNullException("strObjectName");

		// A whitespace-only schema counts as absent and yields a one-part name.
		if (Utilities.IsEmptyString(strSchema))
			{
			// Closing brackets are doubled so the name cannot end the delimited identifier early:
			// a]b becomes [a]]b].
			return string.Format(CultureInfo.InvariantCulture, "[{0}]", strObjectName.Replace("]", "]]"));
			}
		else
			{
			// Example: object t in schema dbo gives [dbo].[t].
			return string.Format(CultureInfo.InvariantCulture, "[{0}].[{1}]", strSchema.Replace("]", "]]"), strObjectName.Replace("]", "]]"));
			}
		}

		/// **************************************************************
		/// Purpose:	Obtain an Oracle qualified name wrapped in double quotes
		/// Remarks:	
		/// Parameters:	strObjectName	- name of object
		///				strSchema	         - name of schema.  if null or empty, schema is ignored
		/// Returns:	The qualified name
		/// **************************************************************
		internal static string GetDoubleQuotedQualifiedNameForOracle
														(
														string		strObjectName,
														string		strSchema
														)
		{
		// The same emptiness rule applies as in the bracketed form, so whitespace-only names
		// throw.
		if (Utilities.IsEmptyString(strObjectName))
			throw new	ArgumentNullException("strObjectName");

		if (Utilities.IsEmptyString(strSchema))
			{
			// Embedded double quotes are doubled, so a"b becomes "a""b".
			return string.Format(CultureInfo.InvariantCulture, "\"{0}\"", strObjectName.Replace("\"", "\"\""));
			}
		else
			{
			// Example: object T in schema S gives "S"."T", with case kept as given.
			return string.Format(CultureInfo.InvariantCulture, "\"{0}\".\"{1}\"", strSchema.Replace("\"", "\"\""), strObjectName.Replace("\"", "\"\""));
			}
		}

		/// **************************************************************
		/// Purpose:	Delete a folder and its contents, ignoring any errors.
		/// Remarks:	The first form is to be used if there is no log, the second when there is.
		///				Failures are not thrown; when a callback is given, the deletion
		///				or the failure is reported through it.
		/// Parameters:	strFolder	The folder to delete, i.e. "c:\banana"
		///				logMessageCallback	A method to invoke with a message for logging
		/// Returns:	none
		/// **************************************************************
		internal static void DeleteFolderIgnoreErrors(string strFolder)
		{
		// Passes null, so nothing is logged.
		DeleteFolderIgnoreErrors(strFolder, null);
		}

		internal static void DeleteFolderIgnoreErrors
																(
																string				strFolder,
																LogMessageCallback	logMessageCallback
																)
		{
		// Recursive Directory.Delete also removes files and subfolders. A missing folder raises
		// DirectoryNotFoundException, which is ignored without a message.
		try
			{
			// Passing true as second argument means delete the contents of all subfolders first
			Directory.Delete(strFolder, true);

			// log
			if (logMessageCallback != null)
				logMessageCallback(StringResources.RemovedFolder, new object[]{strFolder});
			}
		catch (DirectoryNotFoundException)
			{
			}
		catch (Exception e)
			{
			if (logMessageCallback != null)
				logMessageCallback(StringResources.DeleteFileSystemObjectFailed, new object[]{strFolder, e.Message});
			}
		}

		/// **************************************************************
		/// Purpose:	Determine if a string is a program parameter switch, i.e. "-" or "/"
		/// Remarks:	
		/// Parameters:	parameter	- the string in question
		/// Returns:	If the string begins with "-" or "/", true,
		///				otherwise false
		/// **************************************************************
		internal static bool StringIsParameterSwitch(string parameter)
		{
		// A null parameter throws. An empty string is not a switch.
		return parameter.StartsWith("/") || parameter.StartsWith("-");
		}

		/// **************************************************************
		/// Purpose:	Determine if a char is a breaking space, i.e. if it is whitespace and not the
		///				non-breaking space U+00a0.
		/// Remarks:	
		/// Parameters:	c	- the character in question
		/// Returns:	If the character is whitespace other than U+00a0, true,
		///				otherwise false
		/// **************************************************************
		internal static bool IsBreakingSpace(char c)
		{
		// Char.IsWhiteSpace accepts U+00A0, so it has to be excluded explicitly.
		return Char.IsWhiteSpace(c) && c != '\x00a0';
		}

		/// **************************************************************
		/// Purpose:	Returns true if a string is null or empty, else false.
		/// Remarks:	
		/// Parameters:	s	- string to check
		/// Returns:	
		/// **************************************************************
		internal static bool IsEmptyString(string		s
											)
		{
		// Whitespace-only strings count as empty too, so " " returns true.
		return (s == null || s.Trim().Length == 0);
		}

		/// **************************************************************
		/// Purpose:	Returns a "mapped" version of a UNC path if it is a potential drive share.
		/// Remarks:	If UNCPath looks like \\MANGO\X$\..., where X is a letter, we
		///				return X:\.  Otherwise, UNCPath is returned unchanged.
		/// Parameters:	UNCPath	- a UNC path
		/// Returns:	The munged path, or UNCPath if no munging could be performed.
		/// **************************************************************
		internal static string TryMappingUNCPathToLocalPath
												(string			UNCPath
												)
		{
		// looking for <machinename>\<letter>$-rooted paths
		if (UNCPath.StartsWith("\\\\" + Environment.MachineName + "\\")
			&& UNCPath.Length > Environment.MachineName.Length + 5
			&& UNCPath[Environment.MachineName.Length + 4] == '$'
			&& UNCPath[Environment.MachineName.Length + 5] == '\\'
			&& Char.IsLetter(UNCPath[Environment.MachineName.Length + 3]))
			{
			// they are shares underneath the current
			// drive...
			// rewrite the path from UNC to local
			return UNCPath[Environment.MachineName.Length + 3] + @":\" 
				+ UNCPath.Substring(Environment.MachineName.Length + 6, UNCPath.Length - Environment.MachineName.Length - 6);
			}
		
		// Only \\<this machine>\<letter>$\ paths are rewritten above: for machine PC, \\PC\D$\data
		// becomes D:\data and \\PC\D$\ becomes D:\. Other hosts, longer share names and a bare
		// \\PC\D$ come back unchanged. The machine name is compared case-sensitively.
		return UNCPath;
		}

		/// **************************************************************
		/// Purpose:	Determine if a string is one of the encrypted replication agent parameters
		/// Remarks:	
		/// Parameters:	parameter	- the string in question
		/// Returns:	If the string is "PublisherEncryptedPassword", "DistributorEncryptedPassword", or
		///				"SubscriberEncryptedPassword", true, otherwise false
		/// **************************************************************
		internal static bool StringIsEncryptedParameterName(string parameter)
		{
		// Matching ignores case under the invariant culture, so "publisherencryptedpassword" also
		// matches. A null parameter compares unequal and returns false.
		return		0 == string.Compare(parameter, "PublisherEncryptedPassword", true, CultureInfo.InvariantCulture)
				||	0 == string.Compare(parameter, "DistributorEncryptedPassword", true, CultureInfo.InvariantCulture)
				||	0 == string.Compare(parameter, "SubscriberEncryptedPassword", true, CultureInfo.InvariantCulture);
		}

		/// **************************************************************
		/// Purpose:	Returns an object name in SQL Server Transact-SQL brackets
		/// Remarks:	
		/// Parameters:	strUnquotedIdentifier	- name of object
		/// Returns:	
		/// **************************************************************
		internal static  String SquareBracketQuoteIdentifier
														(String		strUnquotedIdentifier
														)
		{
		// Closing brackets are doubled, so a]b becomes [a]]b]. Unlike
		// GetSquareBracketQuotedQualifiedName, an empty name is accepted and gives [].
		StringBuilder	returnValue	= new StringBuilder("[");
		returnValue.Append(strUnquotedIdentifier.Replace("]", "]]"));
		returnValue.Append("]");
		return returnValue.ToString();
		}

		/// **************************************************************
		/// Purpose:	Returns an object name in SQL Server Compatibility Level 90+ TSQL double quotes
		/// Remarks:	
		/// Parameters:	strUnquotedIdentifier	- name of object
		/// Returns:	
		/// **************************************************************
		internal static  String DoubleQuoteIdentifier
														(String		strUnquotedIdentifier
														)
		{
		// Embedded double quotes are doubled, so a"b becomes "a""b".
		StringBuilder	returnValue	= new StringBuilder("\"");
		returnValue.Append(strUnquotedIdentifier.Replace("\"", "\"\""));
		returnValue.Append("\"");
		return returnValue.ToString();
		}

		/// **************************************************************
		/// Purpose:	Returns an identifier that is the result of contracting an already-quoted
		///				identifier to a certian length by cutting out its middle and inserting an ellipsis
		/// Remarks:	
		/// Parameters:	inputString	- string to contract (already quoted)
		///				lengthToFit	- length of contracted output
		/// Returns:	
		/// **************************************************************
		internal static string ContractStringToFit
											(string		inputString,
											int			lengthToFit)
		{
		// Five is the least length that keeps one character on each side of the three-dot
		// ellipsis.
		if (lengthToFit < 5)
			throw new InternalErrorException(StringResources.ContractedLengthTooShort, new object[]{5});

		// Strings that already fit come back unchanged, even when they are shorter than
		// lengthToFit.
		if (inputString.Length <= lengthToFit)
			return inputString;

		// Each end keeps (lengthToFit - 3) / 2 characters, so the quote characters at both ends
		// survive. With 11 the result is 4 + 3 + 4 = 11 characters; with an even 10 it is 3 + 3 +
		// 3 = 9, one short of the target.
		StringBuilder	returnValue = new StringBuilder(inputString.Substring(0, (lengthToFit - 3) / 2));
		
		returnValue.Append("...");
		
		returnValue.Append(inputString.Substring(inputString.Length - (lengthToFit - 3) / 2, (lengthToFit - 3) / 2));

		return returnValue.ToString();
		}

		/// **************************************************************
		/// Purpose:	Returns quoted string appropriate for Transact-SQL
		/// Remarks:	
		/// Parameters:	inputString	- string to quote
		/// Returns:	
		/// **************************************************************
		internal static StringBuilder QuoteStringForSqlConnection
												(string	unquotedString
												)
		{
		// Single quotes are preferred, and double quotes are used only when the value contains a
		// single quote. Nothing inside is escaped, so the chosen quote must be absent from the
		// value. An empty value yields ''.
		StringBuilder	returnValue;

		if (unquotedString.IndexOf("'", 0) == -1)
			{
			returnValue			= new StringBuilder("'");
			returnValue.Append(unquotedString);
			returnValue.Append("'");
			}
		else if (unquotedString.IndexOf("\"", 0) == -1)
			{
			returnValue			= new StringBuilder("\"");
			returnValue.Append(unquotedString);
			returnValue.Append("\"");
			}
		else
			{
			// current (2.0PDC) parsing code can't handle embedded semicolons...
			if (unquotedString.IndexOf(";", 0) != -1)
				throw new UnquotableStringException(unquotedString);

			// A value holding both quote characters is written bare. That works only without
			// semicolons, since a semicolon would start another connection-string keyword.
			returnValue			= new StringBuilder(unquotedString);
			}

		// Callers append the returned builder directly into the connection string.
		return returnValue;
		}

		/// **************************************************************
		/// Purpose:	Returns quoted string appropriate for Transact-SQL,
		///				mangling if necessary.
		/// Remarks:	If the string would be unquotable, it will be mangled
		///				by replacing single quotes with accent graves (`).
		/// Parameters:	inputString	- string to quote
		/// Returns:	
		/// **************************************************************
		internal static StringBuilder QuoteStringForSqlConnectionWithPotentialMangling
														(
														string		unquotedString
														)
		{
		// The strict form throws only when the value holds a single quote, a double quote and a
		// semicolon together.
		try
			{
			return QuoteStringForSqlConnection(unquotedString);
			}
		catch (UnquotableStringException)
			{
			// Replacing every single quote with a grave accent leaves none, so the retry always
			// takes the single-quoted branch and cannot throw again. Example: a'b"c;d becomes
			// 'a`b"c;d'.
			return QuoteStringForSqlConnection(unquotedString.Replace("'", "`"));
			}
		}

		/// **************************************************************
		/// Purpose:	Returns quotable literal with "N'" to indicate a Unicode string
		/// Remarks:	
		/// Parameters:	unquotedString	- string to quote
		/// Returns:	
		/// **************************************************************
		internal static string MakeSqlNStringLiteral
												(string	unquotedString
												)
		{
		// Single quotes are doubled inside the literal, so O'Brien becomes N'O''Brien'.
		StringBuilder	returnValue		= new StringBuilder("N'");
		returnValue.Append(unquotedString.Replace("'", "''"));
		returnValue.Append("'");
		return returnValue.ToString();
		}

		/// **************************************************************
		/// Purpose:	Obtains a tabbed, carriage-return delimited list of all the parameters in a command.
		/// Remarks:	password parameters' values are returned as asterisks.
		/// Parameters:	command	- the command to enumerate the parameters of
		/// Returns:	the string
		/// **************************************************************
		internal static String GetCommandParameterListing
														(SqlCommand		command
														)
		{
		StringBuilder	returnValue
							= new StringBuilder("");

		// Each parameter becomes one line of tab, name, " = ", value and CRLF. A command with no
		// parameters yields an empty string.
		foreach (SqlParameter param in command.Parameters)
			{
			returnValue.Append("\t");
			returnValue.Append(param.ParameterName);

			// Names containing password or passwd in any case, such as @NewPassword or @PASSWD,
			// get a fixed run of asterisks, so the listing never shows the value or its length.
			returnValue.Append(" = ");

			// if the parameter text contains "password" or "passwd", don't log it
			if (param.ParameterName.IndexOf("password", StringComparison.OrdinalIgnoreCase) != -1 || param.ParameterName.IndexOf("passwd", StringComparison.OrdinalIgnoreCase) != -1)
				returnValue.Append("********************");
			else
				returnValue.Append(param.Value);
			// A null value appends nothing, leaving "name = " with an empty right side.
			returnValue.Append("\r\n");
			}

		return returnValue.ToString();
		}

	
		/// **************************************************************
		/// Purpose:	Builds a Transact-SQL connection string given the SQL Server connection
		///				pieces: server name, datbase name, security mode, login, password, and
		///				connection timeout
		/// Remarks:	The password property is taken to be securitymode-discriminated, i.e.
		///				it may be null when the number of int params is two or three		
		/// Parameters:	serverName			server to connect to
		///				databaseName		database to connect to, i.e "northwind"
		///				securityMode		integrated or password
		///				login				login name
		///				password			SqlCommandParameterString with password, securitymode discriminated
		///				loginTimeout		number of seconds to wait for login before timing out
		///				packetSize			size of TDS packets to follow from Sql Server
		///				WorkstationID		aribtrary text to identify this machine
		/// ********
		///	NOTE -- IMPORTANT:   IF YOU ADD OR CHANGE THIS ROUTINE, CHANGE EnumLogreaderParametersFromAgentMetadata!!!!!!!!!!!
		/// ********
		///	
		/// Returns:	The string
		/// **************************************************************
		internal static string GetSqlConnectionString
												(	string					applicationName,
													ServerNameParameter		serverName,
													StringParameter			databaseName,
													SecurityModeParameter	securityMode,
													LoginParameter			login,
													PackableParameter		password,
													LoginTimeoutParameter	loginTimeout,
													PacketSizeParameter		packetSize,
													ServerNameParameter		workstationID
												)
		{
		StringBuilder	returnValue;
		// An empty application name omits the key entirely. A non-empty one is mangled rather than
		// rejected when it cannot be quoted.
		if (applicationName == null || applicationName.Length == 0)
			returnValue = new StringBuilder("");
		else
			{
			returnValue			= new StringBuilder("Application Name=");
			returnValue.Append(QuoteStringForSqlConnectionWithPotentialMangling(applicationName));
			returnValue.Append(";");
			}

		returnValue.Append("Server=");
		// Server, login, password and workstation use the strict quoting, so an unquotable value
		// there throws UnquotableStringException to the caller.
		returnValue.Append(QuoteStringForSqlConnection((string) serverName));
		returnValue.Append(";");

		// A blank database name leaves the key out, so the login's default database applies.
		if ((string) databaseName != null && ((string) databaseName).Trim().Length != 0)
			{
			returnValue.Append("Database=");
			try
				{
				returnValue.Append(QuoteStringForSqlConnection((string) databaseName));
				}
			catch (UnquotableStringException)
				{
				// This distinct exception lets CreateOpenedSqlConnection connect without the name
				// and then switch databases.
				throw new DatabaseNameIsUnquotableException();
				}
			returnValue.Append(";");
			}

		// Any mode other than SqlServerAuthentication falls through to integrated security. Only
		// SQL authentication reads login and password, so password may be null otherwise.
		if ((SecurityMode) securityMode == SecurityMode.SqlServerAuthentication)
			{
			returnValue.Append("User ID=");
			returnValue.Append(QuoteStringForSqlConnection((string) login));
			returnValue.Append(";");

			returnValue.Append("Password=");
			returnValue.Append(QuoteStringForSqlConnection(password.GetUnpackedString()));
			returnValue.Append(";");
			}
		else
			{
			// we are here if it is integrated security
			returnValue.Append("Integrated Security=True;");
			}
		
		returnValue.Append("Connect Timeout=");
		returnValue.Append(loginTimeout.ToString());
		returnValue.Append(";");

		returnValue.Append("Packet Size=");
		returnValue.Append(packetSize.ToString());
		returnValue.Append(";");
		
		returnValue.Append("Workstation ID=");
		returnValue.Append(QuoteStringForSqlConnection((string) workstationID));
		returnValue.Append(";");

		// Connection pooling follows EnableConnectionPooling

		returnValue.Append("Pooling=");
		// bool.ToString gives "True" or "False". The flag is read each time a string is built, so
		// changing it affects only connections created afterwards.
		returnValue.Append(EnableConnectionPooling.ToString(CultureInfo.InvariantCulture));

		// This fixed tail always comes last and carries no trailing semicolon.
		returnValue.Append(";replication=true;multipleactiveresultsets=false");
		
		return returnValue.ToString();
		}

		/// **************************************************************
		/// Purpose:	Creates, opens, and returns a SqlConnection to a certain db with a certain timeout
		/// Remarks:	Throws ConnectionFailureException on failure to create the connection
		/// Parameters:	serverName			server to connect to
		///				databaseName		database to connect to, i.e "test"
		///				securityMode		integrated or password
		///				login				login name
		///				password			protected password
		///				loginTimeout		number of seconds to wait for login before timing out
		///				packetSize			size of TDS packets to follow from Sql Server
		///				WorkstationID		aribtrary text to identify this machine
		/// Returns:	On success, the connection.  On failure, ConnectionFailureException.
		/// **************************************************************
		internal static SqlConnection CreateOpenedSqlConnection
											(	
												string					applicationName,
												ServerNameParameter		serverName,
												StringParameter			databaseName,
												SecurityModeParameter	securityMode,
												LoginParameter			login,
												PackableParameter		password,
												LoginTimeoutParameter	loginTimeout,
												PacketSizeParameter		packetSize,
												ServerNameParameter		workstationID
											)
		{
		String			connectionString;
		SqlConnection	returnValue;

		try
			{
			// The first attempt throws DatabaseNameIsUnquotableException before any SqlConnection
			// exists, so nothing is left open when the fallback starts.
			try
				{
				connectionString	= Utilities.GetSqlConnectionString(applicationName, serverName, databaseName, securityMode, login, password, loginTimeout, packetSize, workstationID);
				returnValue			= new SqlConnection(connectionString);
				returnValue.Open();
				}
			catch (DatabaseNameIsUnquotableException)
				{
				// The database name N cannot be quoted in a connection string, so we
				// connect using a placeholder database parameter and then switch to N.
				connectionString	= Utilities.GetSqlConnectionString(applicationName, serverName, new StringParameter(PlaceHolderMutex), securityMode, login, password, loginTimeout, packetSize, workstationID);
				returnValue			= new SqlConnection(connectionString);
				returnValue.Open();
				// ChangeDatabase takes the name as a plain argument, so connection-string quoting
				// no longer applies.
				returnValue.ChangeDatabase((string) databaseName);
				}
			}
		catch (SqlException e)
			{
			// Only SqlException is wrapped. UnquotableStringException from the other fields, and
			// any other exception, passes through unchanged.
			throw new ConnectionFailureException(e);
			}

		// The caller owns the returned open connection and must close it.
		return returnValue;
		}

		/// **************************************************************
		/// Purpose:	Drains results set(s) from an opened dataReader
		/// Remarks:	
		/// Parameters:	dataReader			SQL server data reader
		/// Returns:	None
		/// **************************************************************
		internal static void DrainResults(SqlDataReader	dataReader)
		{
		// Every row of every result set is read until NextResult reports none left. Errors raised
		// by later statements of a batch surface only when their results are reached.
		do
			{
			while (dataReader.Read());
			}
		while (dataReader.NextResult());
		}

		/// ********************************************************
		/// Purpose:	Maps SqlBoolean.Null to false, otherwise SqlBoolean.Value is returned
		/// Remarks:	
		/// Parameters:
		///		sqlBool			
		/// 
		/// Returns:		SqlBoolean.Value
		/// ********************************************************			
		internal static bool OnNullSqlBooleanMapToFalse(SqlBoolean sqlBoolean)
		{
		// Reading Value on a null SqlBoolean throws SqlNullValueException, hence the check first.
		if (sqlBoolean.IsNull)
			return false;

		return sqlBoolean.Value;
		}

		/// ********************************************************
		/// Purpose:	Maps SqlString.Null to null, otherwise SqlString.Value is returned
		/// Remarks:	
		/// Parameters:
		///		sqlString			
		/// 
		/// Returns:		string
		///
		/// NOTE:	Reading the .Value property of a SQL null
		///			throws SqlNullValueException, so check IsNull first.
		/// ********************************************************
		internal static string OnNullSqlStringMapToNull
												(SqlString sqlString)
		{
		if (sqlString.IsNull)
			return null;
    
		return sqlString.Value;
		}

		/// ********************************************************
		/// Purpose:	Maps SqlString.Null to String.Empty, otherwise SqlString.Value is returned
		/// Remarks:	
		/// Parameters:
		///		sqlString			
		/// 
		/// Returns:		string
		///
		/// NOTE:	Reading the .Value property of a SQL null
		///			throws SqlNullValueException, so check IsNull first.
		/// ********************************************************
		internal static string OnNullSqlStringMapToEmptyString
												(SqlString sqlString)
		{
		// A SQL null and an empty string both return String.Empty and cannot be told apart.
		if (sqlString.IsNull)
			return String.Empty;
    
		return sqlString.Value;
		}

		/// ********************************************************
		/// Purpose:	Maps SqlInt32.Null to 0, otherwise SqlInt32.Value is returned
		/// Remarks:	
		/// Parameters:
		///		sqlInt32			
		/// 
		/// Returns:		int
		/// ********************************************************			
		internal static int	OnNullSqlInt32MapTo0(SqlInt32 sqlInt32)
		{
		// A SQL null and a stored 0 both come back as 0 and cannot be told apart.
		if (sqlInt32.IsNull)
			return 0;

		return sqlInt32.Value;
		}
		#endregion

		#region Cross-platform object model DDL

		/// ********************************************************
		/// Purpose:	Useful for dropping a view if it exists prior to creating one
		///				These objects care about the view name and nothing else.
		/// Remarks:	Ex: certain metadata/profile objects
		/// Parameters:	strView	- name of the view
		/// Returns:	The Transact-SQL command
		/// ********************************************************
		internal static string GetDropViewCommand(string strView)
			{
			// Same as passing a null schema, so the name is one-part.
			return GetDropViewCommand(strView, null);
			}

		/// ********************************************************
		/// Purpose:	Useful for dropping a view if it exists prior to creating one
		///				These objects care optionally care about schema and view name only.
		/// Remarks:	Ex: object model objects with an associated schema.
		/// Parameters:	strView		- name of the view
		///				strSchema	- name of the schema, may be null
		/// Returns:	The Transact-SQL command
		/// ********************************************************
		internal static string GetDropViewCommand(string strView, string strSchema)
			{
			// The bracketed name goes into OBJECT_ID as an N'' literal, so brackets are doubled
			// first and single quotes second.
			string strQuotedName = GetSquareBracketQuotedQualifiedName(strView, strSchema);
			// Example: view v in schema dbo gives IF OBJECT_ID(N'[dbo].[v]', 'V') IS NOT NULL DROP
			// VIEW [dbo].[v]. The 'V' type limits the check to views, so a table with that name
			// does not trigger the drop.
			return string.Format(CultureInfo.InvariantCulture, "IF OBJECT_ID({0}, 'V') IS NOT NULL DROP VIEW {1}", MakeSqlNStringLiteral(strQuotedName), strQuotedName);
			}
		#endregion
	}
}
