// Stand-in for SQL Server used by the tests and the README's example: the Snapshot Agent's Distributor and Publisher.
//
//     mono sqlserver-standin.exe <scenario file> <port> <log file>
//
// listens on 127.0.0.1:<port>, prints "sqlserver-standin: listening on 127.0.0.1:<port>" when ready and runs until it is
// killed. It speaks TDS 7.4 to Mono's SqlClient: PRELOGIN (no encryption, no MARS), LOGIN7 with the scenario's SQL
// logins, SQL batches, RPCs (by name as written, sp_executesql), SqlTransaction's requests, attention, a pooled
// connection's reset. Each request is answered from the scenario file and written to the log file.
//
// README-format (stubs/SqlServer scenario files)
// ----------------------------------------------
// Plain text, one statement a line; blank lines and lines starting with # or -- are comments. Indenting is free.
//
// Server-wide lines, anywhere:
//   server NAME                      server name in error messages (STANDIN)
//   version 9.00.3042                version reported at login (SqlConnection.ServerVersion "09.00.3042")
//   login NAME PASSWORD [DATABASE]   a SQL login and its default database (master); with no login line any login
//                                    is accepted; a wrong one gets error 18456 "Login failed for user 'NAME'."
//   database NAME [NAME ...]         the databases there are; with none, any name is accepted; else USE or a login to
//                                    another one fails (911, 4060)
//   include FILE                     reads another scenario file (path relative to this one)
//
// Entries: an entry starts with a line naming the requests it answers; the lines after it, up to the next entry,
// say which of those and what the answer is.
//   rpc NAME                         a procedure call. sp_x answers [dbo].[sp_x], dbo.sp_x and sys.sp_x; dbo.sp_x
//                                    answers only calls naming dbo (a name of k dotted parts is compared with the
//                                    call's last k parts); brackets and case don't matter
//   batch TEXT                       a SQL batch, or sp_executesql whose statement is TEXT; compared with whitespace
//                                    runs as one blank, case-insensitive, without trailing semicolons
//   + TEXT                           continues the batch text of the line before
//   A * at the end of a name or text means "starts with", at the start "ends with", at both "contains"; a * alone
//   answers everything of its kind.
//   db NAME                          only while the connection's database is NAME
//   match @p = VALUE                 only when parameter @p (#n: the n-th) has this value, shown as the log shows it
//                                    (numbers invariant, bit 1/0, datetime yyyy-MM-dd HH:mm:ss.fff, binary 0x...);
//                                    case-insensitive, * as above, NULL for NULL. Works for sp_executesql's parameters
//                                    (rpc sp_executesql with match @stmt = ... is another way to answer it)
//   once                             answers one request only; the next one goes to the next entry that fits
//   delay MS                         waits before answering; an attention meanwhile cancels the request (Mono's
//                                    SqlClient sends its attention only after the answer, and on a command timeout
//                                    drops the connection instead)
// Of the entries that fit a request the most particular answers: more match lines, then db, then no *; then the
// first in the file. The answer, in the order written:
//   columns NAME:TYPE NAME:TYPE ...  starts a result set. TYPE: int smallint tinyint bigint bit float real money
//                                    smallmoney datetime smalldatetime decimal(p,s) numeric(p,s) uniqueidentifier
//                                    nvarchar(n|max) nchar(n) varchar(n|max) char(n) varbinary(n|max) binary(n)
//                                    sysname sql_variant (holding text). :TYPE alone is an unnamed column; [a b]:int
//                                    A ! after the type (id:int!) makes the column NOT NULL; else it is nullable
//   row V1|V2|...                    a row; values trimmed; NULL is NULL; \| \\ \n \r \t \s (blank); \NULL is the
//                                    text NULL; binary as 0x...; datetime as 2026-01-31 12:00:00.000
//   error NUMBER CLASS [state=N] MESSAGE   an error (class 11..25) at this point of the answer
//   info NUMBER MESSAGE              an informational message (SqlConnection.InfoMessage)
//   output @p = VALUE                an output parameter's value (sent in the type the caller declared); output
//                                    parameters not given come back with the value they were sent with
//   return N                         the return status of a procedure call (0 when not given, none after an error)
//   rowcount N                       rows affected (ExecuteNonQuery's result)
// An entry with no answer lines answers "done" (and return 0 for an RPC).
//
// Answered by the stand-in itself, before the scenario: batches made only of USE db (ChangeDatabase), SET options,
// BEGIN/COMMIT/ROLLBACK/SAVE TRAN[SACTION] and IF @@TRANCOUNT > 0 COMMIT/ROLLBACK; and SqlTransaction's begin, commit,
// rollback, save. A request no entry answers gets error 50404 "stand-in: no answer for RPC sp_x" (for a batch
// "... for batch: TEXT", for sp_executesql "... for sp_executesql: STATEMENT"), class 16.
//
// Example:
//   login distributor_admin secret distribution
//   database distribution pubdb
//
//   rpc sp_helpdistributor
//     columns distributor:sysname distribdb:sysname directory:nvarchar(255) account:nvarchar(255)
//     row DIST|distribution|/tmp/repldata|NULL
//
//   rpc sp_MSadd_snapshot_history
//     return 0
//
//   rpc sp_MShelp_profile
//     match @agent_type = 1
//     columns profile_id:int parameter_name:sysname value:nvarchar(255)
//     row 1|-BcpBatchSize|100000
//     row 1|-HistoryVerboseLevel|2
//
//   rpc sp_MSget_repl_version
//     output @version = 90
//
//   batch select name, rate, created from dbo.prices where id = @id
//     match @id = 7
//     columns name:nvarchar(max) rate:decimal(10,4) created:datetime
//     row Widget|1.2500|2026-01-31 12:00:00.000
//
//   batch select count(*) from *
//     columns :int
//     row 0
//
//   rpc sp_MSdrop_old_articles
//     error 20011 16 Cannot perform this operation on a publication that does not exist.
//
// The log file: one line per request, tab-separated: sequence, connection (c1, c2 ...), database, kind (login,
// batch, rpc, tm, reset, attention; failure when a request could not be read), the request, the answer. A request
// is the batch text, or the procedure as sent and its parameters @name=value (NULL; text quoted '...' with '' for ';
// OUTPUT after an output parameter), or SqlTransaction's "begin read committed" / "commit" / "rollback". Backslash,
// newline, return and tab in a field are written \\ \n \r \t. The answer says what was sent and the entry
// (file:line) that said it. LogEntry.Read parses it:
//   7	c2	distribution	rpc	sp_MSadd_snapshot_history @agent_id=1 @runstatus=1 @comments='Starting agent.'	return 0 (s.txt:12)
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("usage: mono sqlserver-standin.exe <scenario file> <port> <log file>");
				return 2;
			}
			Scenario scenario;
			int port;
			try
			{
				scenario = Scenario.Load(args[0]);
			}
			catch (ScenarioException e)
			{
				Console.Error.WriteLine("sqlserver-standin: " + e.Message);
				return 2;
			}
			if (!int.TryParse(args[1], out port) || port <= 0 || port > 65535)
			{
				Console.Error.WriteLine("sqlserver-standin: bad port " + args[1]);
				return 2;
			}
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			try
			{
				listener.Start();
			}
			catch (SocketException e)
			{
				Console.Error.WriteLine("sqlserver-standin: cannot listen on 127.0.0.1:" + port + ": " + e.Message);
				return 2;
			}
			using (RequestLog log = new RequestLog(args[2]))
			{
				Console.WriteLine("sqlserver-standin: listening on 127.0.0.1:" + port);
				Console.Out.Flush();
				int connections = 0;
				while (true)
				{
					Socket socket = listener.AcceptSocket();
					socket.NoDelay = true;
					Session session = new Session(scenario, log, socket, ++connections);
					Thread thread = new Thread(session.Run);
					thread.IsBackground = true;
					thread.Start();
				}
			}
		}
	}
}
