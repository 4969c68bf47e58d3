/*
 * Runs snapshot.exe as a merge agent (-ReplicationType 2) against a StandIn process that replays
 * merge.txt, then checks four things: the exit code, the UTF-16 -Output log, the StandIn's request
 * log and the files left under the run folder. Run does one agent run: it starts the StandIn, runs
 * the agent and captures the results before the StandIn is disposed. ArticleFile, Script and Holds
 * come from TransactionalSnapshotTests through the static using. The dynamic test needs the
 * regular test's snapshot folder and port, so its two runs must happen in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SqlServerStandIn;
using Xunit;
using static Tests.TransactionalSnapshotTests;

namespace Tests
{
	// Merge snapshots (-ReplicationType 2), end to end: snapshot.exe against the SQL Server stand-in answering as
	// the Distributor and the Publisher of salesmerge from stubs/SqlServer/scenarios/merge.txt (README, "Merge snapshot").
	public class MergeSnapshotTests
	{
		/// <summary>
		/// Scenario files copied beside the test binaries; MergeScenario includes merge.txt from
		/// here by absolute path.
		/// </summary>
		static readonly string Scenarios = Path.Combine(AgentStartTests.BinFolder, "scenarios");

		// One run of the agent in a folder: its exit code, -Output file and the stand-in's log.
		sealed class Run
		{
			public int ExitCode;
			public string Output;
			public List<LogEntry> Log;
			/// <summary>
			/// Kept so that a later Run can listen on the same port, which keeps the publisher
			/// name, and so the folder name, unchanged.
			/// </summary>
			public int Port;

			// scenario: the stand-in's scenario text; port: the stand-in's port (a free one when 0).
			public Run(string folder, string scenario, string publication, string arguments = "", int port = 0)
			{
				// Everything is read inside the using, because StandIn.Dispose kills the process
				// and deletes the folder that holds its request log.
				using (StandIn standIn = Start(scenario, port))
				{
					Port = standIn.Port;
					// SQL Server's "host,port" form; the same server answers both as Publisher and
					// as Distributor.
					string server = "127.0.0.1," + standIn.Port;
					string console;
					// Extra arguments go after -Output. The output file is read from folder, so
					// the agent's relative -Output lands there.
					ExitCode = AgentStartTests.Run("snapshot.exe", "-Publisher " + server + " -PublisherDB salesmerge -Publication " + publication
						+ " -Distributor " + server + " -DistributorLogin repl_distributor -DistributorPassword Dist$ecret1 -ReplicationType 2"
						+ " -Output snapshot.log " + arguments, folder, out console);
					Output = File.ReadAllText(Path.Combine(folder, "snapshot.log"), Encoding.Unicode);
					// Log rereads the log file on each access, so it is captured once here, while
					// the file still exists.
					Log = standIn.Log;
				}
			}

			// A port just given up may stay taken a moment.
			static StandIn Start(string scenario, int port)
			{
				// The loop only ends by returning a StandIn or by letting an exception through.
				for (int attempt = 1; ; attempt++)
				{
					try
					{
						return new StandIn(scenario, null, port);
					}
					catch (Exception e) when (port != 0 && attempt < 20 && (e is SocketException || e is InvalidOperationException))
					{
						// Retries only when a fixed port was asked for, and only on a socket
						// failure or a start that never reported "listening". Attempts 1 to 19 are
						// retried 500 ms apart, about 9.5 s in all; the 20th failure propagates.
						// With port 0 the first failure propagates.
						Thread.Sleep(500);
					}
				}
			}

			/// <summary>
			/// Matches RPC entries by a case-insensitive suffix, so a schema-qualified name such as
			/// "dbo.sp_x" still counts as a call to sp_x.
			/// </summary>
			public List<LogEntry> Calls(string procedure)
			{
				return Log.Where(e => e.Kind == "rpc" && e.Name.EndsWith(procedure, StringComparison.OrdinalIgnoreCase)).ToList();
			}

			// The merge commands posted at the publisher (sp_MSadd_mergereplcommand): schematype and text.
			public List<KeyValuePair<string, string>> Commands
			{
				get
				{
					// One pair per call, in log order: the @schematype value paired with the
					// @schematext value.
					return Calls("sp_MSadd_mergereplcommand").Select(e => new KeyValuePair<string, string>(e.Parameters["@schematype"], e.Parameters["@schematext"])).ToList();
				}
			}
		}

		static string MergeScenario
		{
			// A scenario made of one include line, ended by a newline.
			get { return "include " + Path.Combine(Scenarios, "merge.txt") + "\n"; }
		}

		// The one timestamp folder under <folder>/repldata/unc/<publisher>_salesmerge_<publication>/.
		static string SnapshotFolder(string folder, string publication)
		{
			// Single throws unless exactly one publication folder exists, so the run folder must
			// be fresh, one from NewFolder.
			string publicationFolder = Directory.GetDirectories(Path.Combine(folder, "repldata", "unc")).Single();
			Assert.EndsWith("_salesmerge_" + publication, publicationFolder);
			// Again exactly one timestamp folder is allowed, which is the one the run wrote.
			return Directory.GetDirectories(publicationFolder).Single();
		}

		[Fact]
		public void RegularSnapshotPreparesTheArticlesWritesTheFilesAndPostsTheCommands()
		{
			string folder = AgentStartTests.NewFolder();
			Run run = new Run(folder, MergeScenario, "sales_merge");

			Assert.True(run.ExitCode == 0, run.Output);
			Assert.DoesNotContain(run.Log, e => e.Answer.Contains("50404"));
			// The order is checked too: customers is prepared before orders.
			Assert.Equal(new[] { "customers", "orders" }, run.Calls("sp_MSprepare_mergearticle").Select(e => e.Parameters["@source_table"]).ToArray());
			Assert.Single(run.Log, e => e.Kind == "batch" && e.Text == "exec sp_MSmakegeneration");

			string snapshot = SnapshotFolder(folder, "sales_merge");
			foreach (string table in new[] { "customers", "orders" })
			{
				foreach (string extension in new[] { ".sch", ".dri", ".trg", ".cft", ".bcp" })
				{
					// ArticleFile throws unless exactly one <table>_*<ext> file exists, so this
					// call is itself the assertion.
					ArticleFile(snapshot, table, extension);
				}
			}
			Assert.Contains("[rowguid] [uniqueidentifier] ROWGUIDCOL NOT NULL", Script(snapshot, "customers", ".sch"));
			Assert.Contains("CREATE UNIQUE NONCLUSTERED INDEX [MSmerge_index_245575913] ON [dbo].[customers]", Script(snapshot, "customers", ".dri"));
			Assert.Contains("CREATE TRIGGER [dbo].[trg_orders_limit] ON [dbo].[orders]", Script(snapshot, "orders", ".trg"));
			string conflictTable = Script(snapshot, "customers", ".cft");
			Assert.Contains("CREATE TABLE [dbo].[MSmerge_conflict_sales_merge_customers](", conflictTable);
			Assert.Contains("exec sp_MSsetconflicttable @article = N'customers', @conflict_table = N'MSmerge_conflict_sales_merge_customers'", conflictTable);
			Assert.Contains("CREATE VIEW [dbo].[customer_totals]", Script(snapshot, "customer_totals", ".sch"));
			// The drop of the view sits in the shared snapshot.pre and not in a per-article file.
			Assert.Contains("drop View [dbo].[customer_totals]", File.ReadAllText(Path.Combine(snapshot, "snapshot.pre"), Encoding.Unicode));
			byte[] customers = File.ReadAllBytes(ArticleFile(snapshot, "customers", ".bcp"));
			Assert.True(Holds(customers, Encoding.Unicode.GetBytes("Björn Øster")));
			// The uniqueidentifier is searched in Guid.ToByteArray order, where the first three
			// groups are little-endian.
			Assert.True(Holds(customers, new Guid("7E2F1C03-8B5A-DD11-9C3E-000C29A1B201").ToByteArray()));
			foreach (string system in new[] { "MSmerge_contents90_forall", "MSmerge_genhistory90", "MSmerge_tombstone", "sysmergesubsetfilters90" })
			{
				Assert.True(File.Exists(Path.Combine(snapshot, system + ".bcp")), system);
			}
			// the per-article contents views, one part each, make MSmerge_contents
			Assert.True(Holds(File.ReadAllBytes(Path.Combine(snapshot, "MSmerge_contents90_forall.bcp")), new Guid("7E2F1C14-8B5A-DD11-9C3E-000C29A1B201").ToByteArray()));
			// The tombstone file must carry this row's GUID in the same byte order.
			Assert.True(Holds(File.ReadAllBytes(Path.Combine(snapshot, "MSmerge_tombstone.bcp")), new Guid("7E2F1C15-8B5A-DD11-9C3E-000C29A1B201").ToByteArray()));

			List<KeyValuePair<string, string>> commands = run.Commands;
			// Command texts end with a path using '/', so the file name is matched after the last
			// forward slash.
			Assert.Contains(commands, c => c.Value.EndsWith("/snapshot.pre"));
			Assert.Contains(commands, c => c.Value.EndsWith("/" + Path.GetFileName(ArticleFile(snapshot, "orders", ".sch"))));
			Assert.Contains(commands, c => c.Value.StartsWith("sync -t\"dbo\".\"customers\" -d\"") && c.Value.Contains(Path.GetFileName(ArticleFile(snapshot, "customers", ".bcp"))));
			// MSmerge_contents is loaded from the _forall file and not from a file named after the
			// table.
			Assert.Contains(commands, c => c.Value.StartsWith("sync -t\"dbo\".\"MSmerge_contents\" -d\"") && c.Value.EndsWith("/MSmerge_contents90_forall.bcp\""));
			Assert.Contains(run.Calls("sp_MSsetconflictscript"), e => e.Parameters["@article"] == "orders" && e.Parameters["@conflict_script"].EndsWith("/" + Path.GetFileName(ArticleFile(snapshot, "orders", ".cft"))));
			Assert.Contains(run.Calls("sp_changemergepublication"), e => e.Parameters["@property"] == "snapshot_ready" && e.Parameters["@value"] == "true");
			Assert.Contains(run.Calls("sp_MSremove_mergereplcommand"), e => e.Parameters["@article"] == "customer_totals" && e.Parameters["@schematype"] == "64");
			// Four articles are counted, although only three have names checked above.
			Assert.Contains("A snapshot of 4 article(s) was generated.", run.Output);
		}

		[Fact]
		public void DynamicSnapshotFollowsTheRegularOneIntoItsOwnFolder()
		{
			string folder = AgentStartTests.NewFolder();
			Run regular = new Run(folder, MergeScenario, "sales_merge_part");
			// The exit code goes into the message as well, since this run's output alone may not
			// show why it failed.
			Assert.True(regular.ExitCode == 0, regular.ExitCode + " " + regular.Output);
			string snapshot = SnapshotFolder(folder, "sales_merge_part");
			// a dynamic-filter publication's regular snapshot holds no data: each partition's dynamic snapshot does
			Assert.Empty(Directory.GetFiles(snapshot, "customers_*.bcp"));

			// The publisher now knows the regular snapshot's folder (sp_browsemergesnapshotfolder); the publisher's name
			// is part of the folder, so the second stand-in takes the same port.
			string scenario = "rpc sp_browsemergesnapshotfolder\n  db salesmerge\n  match @publication = sales_merge_part\n"
				+ "  columns snapshot_folder:nvarchar(255)\n  row " + snapshot + Path.DirectorySeparatorChar + "\n" + MergeScenario;
			// (relative: the agent reads a value starting with '/' as a switch)
			Run dynamic = new Run(folder, scenario, "sales_merge_part",
				"-DynamicSnapshotLocation partitions/host2 -DynamicFilterLogin repl_subscriber -DynamicFilterHostName 2", regular.Port);
			// -DynamicSnapshotLocation partitions/host2 resolves against the run folder.
			string location = Path.Combine(folder, "partitions", "host2");

			Assert.True(dynamic.ExitCode == 0, dynamic.Output);
			Assert.DoesNotContain(dynamic.Log, e => e.Answer.Contains("50404"));
			// the regular snapshot must be there first; then the partition of host 2, its lock and its views
			List<string> order = dynamic.Log.Where(e => e.Kind == "rpc").Select(e => e.Name.Substring(e.Name.LastIndexOf('.') + 1)).ToList();
			// The regular snapshot's status is checked before the partition of host 2 is looked
			// up.
			Assert.True(order.IndexOf("sp_MSchecksnapshotstatus") < order.IndexOf("sp_MSget_subscriber_partition_id"));
			// The overrides carry the -DynamicFilterHostName and -DynamicFilterLogin values.
			Assert.Contains(dynamic.Calls("sp_MSget_subscriber_partition_id"), e => e.Parameters["@host_name_override"] == "2" && e.Parameters["@suser_sname_override"] == "repl_subscriber");
			Assert.Contains(dynamic.Calls("sp_MSmakedynsnapshotvws"), e => e.Parameters["@dynamic_filter_login"] == "repl_subscriber");
			// The location is posted relative, with a trailing '/'.
			Assert.Contains(dynamic.Calls("sp_MSadd_dynamic_snapshot_location"), e => e.Parameters["@partition_id"] == "2" && e.Parameters["@dynsnap_location"] == "partitions/host2/");
			Assert.Single(dynamic.Calls("sp_MSacquireserverresourcefordynamicsnapshot"));
			Assert.Single(dynamic.Calls("sp_MSreleaseSlotLock"), e => e.Parameters["@process_name"].EndsWith("_slot1"));
			Assert.Single(dynamic.Calls("sp_MSdropdynsnapshotvws"));
			// A dynamic snapshot posts no merge commands of its own.
			Assert.Empty(dynamic.Calls("sp_MSadd_mergereplcommand"));

			// its own folder: the partition's rows (character mode), the merge system tables, the scripts reused
			Assert.Contains("Copying the file '" + snapshot + Path.DirectorySeparatorChar + "customers_2.sch'", dynamic.Output);
			// The .sch script is copied unchanged from the regular folder.
			Assert.Equal(Script(snapshot, "customers", ".sch"), Script(location, "customers", ".sch"));
			byte[] customers = File.ReadAllBytes(ArticleFile(location, "customers", ".bcp"));
			// A row of partition 2 in character mode, each field followed by the "\n<x$3>\n"
			// terminator.
			Assert.True(Holds(customers, Encoding.Unicode.GetBytes("2\n<x$3>\nBjörn Øster\n<x$3>\n")));
			// Rows outside the partition must not appear in the partition's file.
			Assert.False(Holds(customers, Encoding.Unicode.GetBytes("Anna")));
			Assert.True(Holds(File.ReadAllBytes(ArticleFile(location, "orders", ".bcp")), Encoding.Unicode.GetBytes("express delivery")));
			// Unlike the regular folder, the dynamic folder also holds MSmerge_rowtrack90.
			foreach (string system in new[] { "MSmerge_contents90_forall", "MSmerge_genhistory90", "MSmerge_rowtrack90", "MSmerge_tombstone", "sysmergesubsetfilters90" })
			{
				Assert.True(File.Exists(Path.Combine(location, system + ".bcp")), system);
			}
			Assert.StartsWith("<<Undefined timestamp folder>>,", File.ReadAllText(Path.Combine(location, "dynsnapvalidation.tok"), Encoding.Unicode));
			// The dynamic run added no second timestamp folder beside the regular one.
			Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(snapshot)));
		}

		[Fact]
		public void DynamicSnapshotLocationOnATransactionalPublicationEndsWithTheAgentsError()
		{
			string folder = AgentStartTests.NewFolder();
			// A transactional scenario with no -ReplicationType 2, so the run is not a merge
			// publication; this StandIn uses a free port with no retry.
			using (StandIn standIn = new StandIn("include " + Path.Combine(Scenarios, "transactional.txt") + "\n"))
			{
				string server = "127.0.0.1," + standIn.Port;
				string console;
				int exitCode = AgentStartTests.Run("snapshot.exe", "-Publisher " + server + " -PublisherDB salesdb -Publication sales_tx -Distributor " + server
					+ " -DistributorLogin repl_distributor -DistributorPassword Dist$ecret1 -DynamicSnapshotLocation dyn -Output snapshot.log", folder, out console);

				// Exit code 2, the same code the unknown-publication test expects.
				Assert.Equal(2, exitCode);
				Assert.Contains("A partitioned snapshot (DynamicSnapshotLocation) can be generated only for a merge publication.",
					File.ReadAllText(Path.Combine(folder, "snapshot.log"), Encoding.Unicode));
				Assert.False(Directory.Exists(Path.Combine(folder, "dyn")));
				// The agent fails before creating either the dynamic folder or the regular
				// snapshot folder.
				Assert.False(Directory.Exists(Path.Combine(folder, "repldata")));
			}
		}
	}
}
