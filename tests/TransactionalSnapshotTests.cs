/*
 * Runs snapshot.exe end to end for transactional publications. Each test builds a Run, which
 * starts a StandIn on the named scenario, runs the agent in a fresh folder and captures the exit
 * code, the UTF-16 output and the request log. Tests then check the snapshot files and the
 * commands rebuilt from the logged RPCs. ArticleFile, Script and Holds are internal and static, so
 * MergeSnapshotTests shares them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using SqlServerStandIn;
using Xunit;

namespace Tests
{
	// Transactional snapshots, end to end: snapshot.exe against the SQL Server stand-in answering as the
	// Distributor and Publisher from the scenarios in stubs/SqlServer/scenarios (copied to bin/scenarios).
	public class TransactionalSnapshotTests
	{
		// One run of the agent: its exit code, folder, -Output file, the stand-in's log and the snapshot commands posted.
		sealed class Run
		{
			public int ExitCode;
			public string Folder;
			public string Output;
			public List<LogEntry> Log;

			public Run(string scenario, string publication = "sales_tx")
			{
				string scenarios = Path.Combine(AgentStartTests.BinFolder, "scenarios");
				// The scenario is included by absolute path from the copied scenarios folder.
				using (StandIn standIn = new StandIn("include " + Path.Combine(scenarios, scenario) + "\n"))
				{
					Folder = AgentStartTests.NewFolder();
					string server = "127.0.0.1," + standIn.Port;
					string console;
					ExitCode = AgentStartTests.Run("snapshot.exe", "-Publisher " + server + " -PublisherDB salesdb -Publication " + publication + " -Distributor " + server
						+ " -DistributorLogin repl_distributor -DistributorPassword Dist$ecret1 -Output snapshot.log", Folder, out console);
					Output = File.ReadAllText(Path.Combine(Folder, "snapshot.log"), Encoding.Unicode);
					// Read inside the using, before Dispose deletes the StandIn's folder and its
					// log.
					Log = standIn.Log;
				}
			}

			// The one timestamp folder under <root>/unc/<publisher>_salesdb_sales_tx/.
			public string SnapshotFolder(string root)
			{
				// root is "repldata" or "altsnapshot"; Single throws unless exactly one
				// publication folder exists.
				string publication = Directory.GetDirectories(Path.Combine(Folder, root, "unc")).Single();
				// The suffix is fixed to sales_tx, so this helper only works for that publication.
				Assert.EndsWith("_salesdb_sales_tx", publication);
				return Directory.GetDirectories(publication).Single();
			}

			public List<LogEntry> Calls(string procedure)
			{
				return Log.Where(e => e.Kind == "rpc" && e.Name.EndsWith(procedure, StringComparison.OrdinalIgnoreCase)).ToList();
			}

			// The texts of the snapshot commands (sp_MSadd_repl_command, UTF-16 in parts).
			public List<string> Commands
			{
				get
				{
					List<string> commands = new List<string>();
					string text = "";
					foreach (LogEntry call in Calls("sp_MSadd_repl_command"))
					{
						// Substring(2) drops the first two characters of the hex text, and each
						// following pair is parsed in base 16. For example "0x73007900" gives 73
						// 00 79 00, which decodes to "sy".
						string hex = call.Parameters["@command"].Substring(2);
						byte[] bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
						text += Encoding.Unicode.GetString(bytes);
						// Parts are concatenated until a call with @partial_command "0" ends the
						// command. A trailing run of parts with no such call is dropped.
						if (call.Parameters["@partial_command"] == "0")
						{
							commands.Add(text);
							text = "";
						}
					}
					return commands;
				}
			}
		}

		// The file of an article with this extension in a snapshot folder (article files are <article>_<n><ext>).
		internal static string ArticleFile(string folder, string article, string extension)
		{
			// Single throws unless exactly one file matches, so callers use this call as an
			// existence check.
			return Directory.GetFiles(folder, article + "_*" + extension).Single();
		}

		internal static string Script(string folder, string article, string extension)
		{
			return File.ReadAllText(ArticleFile(folder, article, extension), Encoding.Unicode);
		}

		internal static bool Holds(byte[] data, byte[] part)
		{
			// Tries each offset in turn, from 0 to data.Length - part.Length. An empty part
			// matches at offset 0, and data shorter than part gives false.
			for (int i = 0; i + part.Length <= data.Length; i++)
			{
				if (data.Skip(i).Take(part.Length).SequenceEqual(part))
				{
					return true;
				}
			}
			return false;
		}

		[Fact]
		public void RegularSnapshotWritesTheScriptsAndDataAndPostsTheCommands()
		{
			Run run = new Run("transactional.txt");

			Assert.True(run.ExitCode == 0, run.Output);
			string folder = run.SnapshotFolder("repldata");
			// Each ArticleFile call throws unless exactly one file matches, for both tables and
			// every extension.
			foreach (string extension in new[] { ".pre", ".sch", ".idx", ".dri", ".trg", ".bcp" })
			{
				ArticleFile(folder, "customers", extension);
				ArticleFile(folder, "orders", extension);
			}
			Assert.Contains("CREATE TABLE [dbo].[customers](", Script(folder, "customers", ".sch"));
			Assert.Contains("[customer_id] [int] IDENTITY(1,1) NOT FOR REPLICATION NOT NULL", Script(folder, "customers", ".sch"));
			Assert.Contains("create procedure [sp_MSins_dbocustomers]", Script(folder, "customers", ".sch"));
			Assert.Contains("ADD CONSTRAINT [PK_customers] PRIMARY KEY CLUSTERED", Script(folder, "customers", ".idx"));
			Assert.Contains("DEFAULT (getdate()) FOR [created]", Script(folder, "customers", ".dri"));
			Assert.Contains("[amount] [decimal](10, 2) NOT NULL", Script(folder, "orders", ".sch"));
			Assert.Contains("CREATE NONCLUSTERED INDEX [IX_orders_customer_id] ON [dbo].[orders]", Script(folder, "orders", ".idx"));
			// The scripts use "\r\n" line ends.
			Assert.Contains("FOREIGN KEY([customer_id])\r\nREFERENCES [dbo].[customers] ([customer_id])", Script(folder, "orders", ".dri"));
			Assert.Contains("CHECK ([amount]>=(0))", Script(folder, "orders", ".dri"));
			Assert.Contains("CREATE TRIGGER [dbo].[trg_orders_limit] ON [dbo].[orders]", Script(folder, "orders", ".trg"));
			Assert.Contains("CREATE VIEW [dbo].[customer_totals]", Script(folder, "customer_totals", ".sch"));
			Assert.Contains("CREATE PROCEDURE [dbo].[add_order]", Script(folder, "add_order", ".sch"));
			byte[] customers = File.ReadAllBytes(ArticleFile(folder, "customers", ".bcp"));
			// native: customer_id int NOT NULL as 4 bytes, name nvarchar with a 2-byte length, email NULL as 0xFFFF
			Assert.Equal(new byte[] { 1, 0, 0, 0, 22, 0 }.Concat(Encoding.Unicode.GetBytes("Anna Müller")).ToArray(), customers.Take(28).ToArray());
			Assert.True(Holds(customers, new byte[] { 0xFF, 0xFF }));
			Assert.True(Holds(customers, Encoding.Unicode.GetBytes("Björn Øster")));
			Assert.True(Holds(File.ReadAllBytes(ArticleFile(folder, "orders", ".bcp")), new byte[] { 0xCA, 0xFE, 0xBA, 0xBE }));

			List<string> commands = run.Commands;
			foreach (string table in new[] { "customers", "orders" })
			{
				Assert.Contains(commands, c => c.StartsWith("sync -t\"dbo\".\"" + table + "\" -d\"") && c.Contains(Path.GetFileName(ArticleFile(folder, table, ".bcp"))));
				foreach (string extension in new[] { ".pre", ".sch", ".idx", ".dri", ".trg" })
				{
					// Each script's command ends with "/" followed by its file name.
					Assert.Contains(commands, c => c.EndsWith("/" + Path.GetFileName(ArticleFile(folder, table, extension))));
				}
			}
			Assert.Contains(run.Calls("sp_MSadd_snapshot_history"), e => e.Parameters["@runstatus"] == "1" && e.Parameters["@comments"] == "Starting agent.");
			// The run status 2 row carries the same success text as the output.
			Assert.Contains(run.Calls("sp_MSadd_snapshot_history"), e => e.Parameters["@runstatus"] == "2" && e.Parameters["@comments"].Contains("A snapshot of 4 article(s) was generated."));
			// Four calls, matching the four articles counted in the success message.
			Assert.Equal(4, run.Calls("sp_MSdist_activate_auto_sub").Count);
			Assert.Contains("A snapshot of 4 article(s) was generated.", run.Output);
			Assert.DoesNotContain(run.Log, e => e.Answer.Contains("50404"));
		}

		[Fact]
		public void CharacterModeWritesTheRowsAsTextWithTheDelimiters()
		{
			Run run = new Run("transactional-char.txt");

			Assert.True(run.ExitCode == 0, run.Output);
			string folder = run.SnapshotFolder("repldata");
			Assert.True(Holds(File.ReadAllBytes(ArticleFile(folder, "customers", ".bcp")), Encoding.Unicode.GetBytes("1\n<x$3>\nAnna Müller\n<x$3>\nanna@example.com\n<x$3>\n")));
			// In C# "\\n" is a backslash followed by n, so the command holds the escape sequence
			// as literal text.
			Assert.Contains(run.Commands, c => c.StartsWith("sync -t\"dbo\".\"orders\"") && c.Contains("-f\"\\n<x$3>\\n\" -r\"\\n<,@g>\\n\""));
		}

		[Fact]
		public void CompressedSnapshotGoesIntoTheAlternateFolderAsACabinet()
		{
			Run run = new Run("transactional-compressed.txt");

			Assert.True(run.ExitCode == 0, run.Output);
			// A compressed snapshot writes nothing under repldata.
			Assert.False(Directory.Exists(Path.Combine(run.Folder, "repldata")));
			string folder = run.SnapshotFolder("altsnapshot");
			// The timestamp folder holds only the cabinet.
			Assert.Equal(new[] { "snapshot.cab" }, Directory.GetFiles(folder).Select(Path.GetFileName).ToArray());
			string extracted = Path.Combine(run.Folder, "extracted");
			using (Process cabextract = Process.Start(new ProcessStartInfo("cabextract", "-q -d \"" + extracted + "\" \"" + Path.Combine(folder, "snapshot.cab") + "\"") { UseShellExecute = false }))
			{
				cabextract.WaitForExit();
				Assert.Equal(0, cabextract.ExitCode);
			}
			Assert.Contains("CREATE TABLE [dbo].[orders](", Script(extracted, "orders", ".sch"));
			Assert.True(Holds(File.ReadAllBytes(ArticleFile(extracted, "customers", ".bcp")), Encoding.Unicode.GetBytes("Chen Wei 陈伟")));
		}

		[Fact]
		public void ConcurrentSnapshotLocksOnlyTheSchemaAndDefersTheChecks()
		{
			Run run = new Run("transactional-concurrent.txt");

			Assert.True(run.ExitCode == 0, run.Output);
			string folder = run.SnapshotFolder("repldata");
			// Only these two tables get a schema update, customers before orders.
			Assert.Equal(new[] { "[dbo].[customers]", "[dbo].[orders]" }, run.Calls("sp_MSreplupdateschema").Select(e => e.Parameters["@object_name"]).ToArray());
			Assert.Contains(run.Calls("sp_MSactivate_auto_sub"), e => e.Parameters["@status"] == "startsnapshottransaction");
			Assert.Contains("create procedure [sp_MSins_dbocustomers_msrepl_ccs]", Script(folder, "customers", ".sch"));
			// List.Contains needs the whole command to equal this text.
			Assert.Contains("exec sp_MSdefer_check @objname = N'orders', @objowner = N'dbo'", run.Commands);
			Assert.DoesNotContain(run.Calls("sp_MSadd_snapshot_history"), e => e.Parameters["@runstatus"] == "6");
			ArticleFile(folder, "orders", ".bcp");
		}

		[Fact]
		public void WithoutImmediateSyncTheSnapshotIsTakenForAnAutomaticSubscription()
		{
			Run run = new Run("transactional-subscribed.txt");

			Assert.True(run.ExitCode == 0, run.Output);
			// Exactly one subscription lookup was made.
			Assert.Single(run.Calls("sp_helpsubscription"));
			ArticleFile(run.SnapshotFolder("repldata"), "orders", ".bcp");
		}

		[Fact]
		public void UnknownPublicationEndsWithTheAgentsError()
		{
			Run run = new Run("transactional.txt", "no_such_pub");

			Assert.Equal(2, run.ExitCode);
			Assert.Contains("has no Snapshot Agent for the publication 'no_such_pub' of the database 'salesdb'", run.Output);
			// The agent fails before any snapshot folder is created or any command is posted.
			Assert.False(Directory.Exists(Path.Combine(run.Folder, "repldata")));
			Assert.Empty(run.Calls("sp_MSadd_repl_command"));
		}
	}
}
