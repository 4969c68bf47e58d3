using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.SqlServer.Replication;
using SqlServerStandIn;
using Xunit;

namespace Tests
{
	// The agent's host jobs, end to end against the SQL Server stand-in (scenarios stubs/SqlServer/scenarios/jobs-*.txt,
	// which include transactional.txt): messages (-Output, -OutputVerboseLevel), history rows (-HistoryVerboseLevel, error
	// details), profiles and registry defaults, cancellation (SIGINT, Abort(), -CancelPointName) and exit codes, and use
	// from .NET (SnapshotGenerationAgent in-process: properties, Status, GenerateSnapshot, ComErrorCollection).
	public class AgentJobsTests
	{
		static readonly string Scenarios = Path.Combine(AgentStartTests.BinFolder, "scenarios");

		// One snapshot.exe run against a stand-in answering from a scenario: its exit code, console, -Output file
		// (snapshot.log) and the stand-in's log.
		sealed class AgentRun
		{
			public int ExitCode;
			public string Folder;
			public string Console = "";
			public string Output = "";
			public List<LogEntry> Log;
			public TimeSpan SignalToExit;

			// signalAfter: a console line at which the run gets SIGINT (kill -INT).
			public AgentRun(string scenario, string arguments, IDictionary<string, string> environment = null, string signalAfter = null)
			{
				Folder = AgentStartTests.NewFolder();
				using (StandIn standIn = new StandIn("include " + Path.Combine(Scenarios, scenario) + "\n"))
				{
					string server = "127.0.0.1," + standIn.Port;
					ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AgentStartTests.BinFolder, "snapshot.exe") + "\" -Publisher " + server
						+ " -PublisherDB salesdb -Publication sales_tx -Distributor " + server + " -DistributorLogin repl_distributor -DistributorPassword Dist$ecret1 " + arguments);
					start.WorkingDirectory = Folder;
					start.UseShellExecute = false;
					start.RedirectStandardOutput = true;
					start.RedirectStandardError = true;
					foreach (KeyValuePair<string, string> variable in environment ?? new Dictionary<string, string>())
					{
						start.EnvironmentVariables[variable.Key] = variable.Value;
					}
					using (Process process = Process.Start(start))
					{
						System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
						Stopwatch signalled = null;
						string line;
						while ((line = process.StandardOutput.ReadLine()) != null)
						{
							Console += line + "\n";
							if (signalAfter != null && signalled == null && line.Contains(signalAfter))
							{
								Thread.Sleep(300);
								using (Process kill = Process.Start(new ProcessStartInfo("kill", "-INT " + process.Id) { UseShellExecute = false }))
								{
									kill.WaitForExit();
								}
								signalled = Stopwatch.StartNew();
							}
						}
						process.WaitForExit();
						SignalToExit = signalled == null ? TimeSpan.Zero : signalled.Elapsed;
						Console += error.Result;
						ExitCode = process.ExitCode;
					}
					string output = Path.Combine(Folder, "snapshot.log");
					if (File.Exists(output))
					{
						Output = File.ReadAllText(output, Encoding.Unicode);
					}
					Log = standIn.Log;
				}
			}

			public List<LogEntry> Calls(string procedure)
			{
				return Log.Where(e => e.Kind == "rpc" && e.Name.EndsWith(procedure, StringComparison.OrdinalIgnoreCase)).ToList();
			}

			// The @comments of the history rows.
			public List<string> History
			{
				get { return Calls("sp_MSadd_snapshot_history").Select(e => e.Parameters["@comments"]).ToList(); }
			}
		}

		// Several runs at the same time (each with its own stand-in and folder), to keep the suite fast.
		static AgentRun[] Together(params Func<AgentRun>[] runs)
		{
			System.Threading.Tasks.Task<AgentRun>[] tasks = runs.Select(run => System.Threading.Tasks.Task.Run(run)).ToArray();
			return tasks.Select(task => task.Result).ToArray();
		}

		[Fact]
		public void OutputFileHoldsWhatEachVerboseLevelAsks()
		{
			AgentRun[] runs = Together(
				() => new AgentRun("transactional.txt", "-Output snapshot.log -OutputVerboseLevel 0"),
				() => new AgentRun("transactional.txt", "-Output snapshot.log -OutputVerboseLevel 1"),
				() => new AgentRun("transactional.txt", "-Output snapshot.log -OutputVerboseLevel 2"));
			AgentRun plain = runs[0], normal = runs[1], verbose = runs[2];

			foreach (AgentRun run in new[] { plain, normal, verbose })
			{
				Assert.True(run.ExitCode == 0, run.Output);
				Assert.Equal("", run.Console);
				Assert.Contains("Starting agent.", run.Output);
				Assert.Contains("[100%] A snapshot of 4 article(s) was generated.", run.Output);
			}
			// 0: the progress messages; 1: and the informational ones; 2: and every SQL command with its parameters
			Assert.DoesNotContain("Prefetching the objects of the published stored procedures", plain.Output);
			Assert.Contains("Prefetching the objects of the published stored procedures", normal.Output);
			Assert.DoesNotContain("Command Text:", normal.Output);
			Assert.Contains("Prefetching the objects of the published stored procedures", verbose.Output);
			Assert.Contains("Command Text: sp_MShelp_snapshot_agentid", verbose.Output);
			Assert.Contains("\t@publication = sales_tx", verbose.Output);
		}

		[Fact]
		public void HistoryRowsFollowTheHistoryVerboseLevelAndAFailureLeavesItsErrorDetails()
		{
			AgentRun[] runs = Together(
				() => new AgentRun("transactional.txt", "-HistoryVerboseLevel 0 -Output nul"),
				() => new AgentRun("transactional.txt", "-HistoryVerboseLevel 2 -Output nul"),
				() => new AgentRun("jobs-error.txt", "-HistoryVerboseLevel 1 -Output snapshot.log -OutputVerboseLevel 2"));
			AgentRun updating = runs[0], inserting = runs[1], failing = runs[2];

			// 0: the progress rows update the run's row (@update_existing_row = 1); 1: progress rows are added;
			// 2: and the informational ones
			Assert.Equal(0, updating.ExitCode);
			Assert.All(updating.Calls("sp_MSadd_snapshot_history"), e => Assert.Equal("1", e.Parameters["@update_existing_row"]));
			Assert.DoesNotContain("[35%] Prefetching the objects of the published stored procedures", updating.History);
			Assert.Equal(0, inserting.ExitCode);
			Assert.All(inserting.Calls("sp_MSadd_snapshot_history"), e => Assert.Equal("0", e.Parameters["@update_existing_row"]));
			Assert.Contains("[35%] Prefetching the objects of the published stored procedures", inserting.History);
			Assert.Contains(inserting.Calls("sp_MSadd_snapshot_history"), e => e.Parameters["@runstatus"] == "2" && e.Parameters["@comments"] == "[100%] A snapshot of 4 article(s) was generated.");
			Assert.Empty(inserting.Calls("sp_MSadd_repl_error"));

			Assert.Equal(2, failing.ExitCode);
			Assert.Equal("Starting agent.", failing.History[0]);
			Assert.Contains(failing.History, c => c.StartsWith("Retrieving publication and article information"));
			LogEntry failure = failing.Calls("sp_MSadd_snapshot_history").Last();
			Assert.Equal("6", failure.Parameters["@runstatus"]);
			Assert.Equal("1", failure.Parameters["@log_error"]);
			Assert.StartsWith("A SQL Server command failed: The EXECUTE permission was denied on the object 'sp_helparticle'", failure.Parameters["@comments"]);
			List<LogEntry> details = failing.Calls("sp_MSadd_repl_error");
			Assert.Equal(2, details.Count);
			Assert.All(details, e => Assert.Equal("12", e.Parameters["@id"]));
			Assert.All(details, e => Assert.Equal("229", e.Parameters["@error_code"]));
			Assert.Contains("Command Text: sp_helparticle", details[0].Parameters["@error_text"]);
			Assert.Contains("Procedure sp_helparticle", details[1].Parameters["@error_text"]);
			// the output at level 2 adds the exception's call stack
			Assert.Contains("Exception Type: Microsoft.SqlServer.Replication.ReplicationAgentSqlException", failing.Output);
			Assert.Contains("Call stack:", failing.Output);
		}

		[Fact]
		public void ProfileAndRegistryDefaultsApplyWhereTheCommandLineIsSilent()
		{
			// the registry Mono keeps for HKEY_LOCAL_MACHINE (MONO_REGISTRY_PATH), with PrefetchTables = 0 under the key the
			// agent reads (BaseParameter.cReplicationKey)
			string registry = AgentStartTests.NewFolder();
			string key = Path.Combine(registry, "LocalMachine", "software", "microsoft", "microsoft sql server", "90", "replication");
			Directory.CreateDirectory(key);
			File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"PrefetchTables\"\ntype=\"int\">0</value>\n</values>\n");
			Dictionary<string, string> environment = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", registry }, { "HOME", registry } };

			AgentRun[] runs = Together(
				() => new AgentRun("jobs-profile.txt", "-Output snapshot.log", environment),
				() => new AgentRun("jobs-profile.txt", "-Output snapshot.log -BcpBatchSize 3 -PrefetchTables 1", environment));
			AgentRun defaults = runs[0], given = runs[1];

			Assert.True(defaults.ExitCode == 0, defaults.Output);
			Assert.Contains("Bulk copied 2 rows of 'orders' (2 rows in total so far)", defaults.Output);
			Assert.Contains("Bulk copied 2 rows of 'orders' (4 rows in total so far)", defaults.Output);
			Assert.Contains("The agent profile parameter '-NoSuchParameter' is not a valid Snapshot Agent parameter; it is ignored.", defaults.Output);
			Assert.Contains("The agent profile value 'zero' of the parameter -MaxBcpThreads is not valid; it is ignored.", defaults.Output);
			Assert.DoesNotContain("Prefetching the objects of the published tables", defaults.Output);
			Assert.Contains("Prefetching the objects of the published stored procedures", defaults.Output);

			Assert.True(given.ExitCode == 0, given.Output);
			Assert.Contains("Bulk copied 3 rows of 'orders' (3 rows in total so far)", given.Output);
			Assert.DoesNotContain("Bulk copied 2 rows", given.Output);
			Assert.Contains("Prefetching the objects of the published tables", given.Output);
		}

		// With jobs-hold.txt, the last message before the main thread waits for the bcp thread held in its read of
		// dbo.orders: the tests cancel the run there. (Cancelled at the start of that bulk copy instead, while the main
		// thread was still scripting, the in-process run now and then went on for over 10 seconds under load.)
		const string HoldingMessage = "Generating the system pre-snapshot script";

		[Fact]
		public void SigintWhileABcpThreadWaitsEndsTheRunAsCancelled()
		{
			AgentRun run = new AgentRun("jobs-hold.txt", "", null, HoldingMessage);

			Assert.Equal((int)ExitCode.AgentCancelled, run.ExitCode);
			Assert.Contains("The agent was stopped by the user.", run.Console);
			Assert.True(run.SignalToExit < TimeSpan.FromSeconds(10), "exited " + run.SignalToExit + " after SIGINT");
			Assert.DoesNotContain("A snapshot of 4 article(s) was generated.", run.Console);
			Assert.Empty(run.Calls("sp_MSadd_repl_command"));
		}

		[Fact]
		public void CancelPointNameAbortsTheRunThere()
		{
			AgentRun run = new AgentRun("transactional.txt", "-Output snapshot.log -CancelPointName AfterObjectReplication");

			Assert.Equal((int)ExitCode.AgentCancelled, run.ExitCode);
			Assert.Contains("The agent was stopped by the user.", run.Output);
			// the point is right after sp_MSenableobjectsreplication: the tables are not locked, nothing is bulk copied
			Assert.Single(run.Calls("sp_MSenableobjectsreplication"));
			Assert.DoesNotContain(run.Log, e => e.Kind == "batch" && e.Text.Contains("TABLOCK HOLDLOCK"));
			Assert.Empty(run.Calls("sp_MSadd_repl_command"));
		}

		// The publisher as the Distributor knows it, with the snapshot working directory in this folder (absolute, so that
		// an in-process run does not write under the test's current directory).
		static string DistributorWith(string folder)
		{
			return "rpc sp_helpdistpublisher\n  columns name:sysname distribution_db:sysname security_mode:int login:sysname password:nvarchar(524) active:bit working_directory:nvarchar(255)"
				+ " trusted:bit thirdparty_flag:bit publisher_type:sysname publisher_data_source:nvarchar(4000)\n"
				+ "  row STANDIN|distribution|0|repl_publisher|NULL|1|" + Path.Combine(folder, "repldata") + "|0|0|MSSQLSERVER|NULL\n";
		}

		// A SnapshotGenerationAgent as a .NET caller sets it up for the stand-in, writing its messages to folder/snapshot.log.
		static SnapshotGenerationAgent NewAgent(StandIn standIn, string folder)
		{
			SnapshotGenerationAgent agent = new SnapshotGenerationAgent();
			agent.Publisher = "127.0.0.1," + standIn.Port;
			agent.PublisherDatabase = "salesdb";
			agent.Publication = "sales_tx";
			agent.Distributor = "127.0.0.1," + standIn.Port;
			agent.DistributorSecurityMode = SecurityMode.Standard;
			agent.DistributorLogin = "repl_distributor";
			agent.DistributorPassword = "Dist$ecret1";
			agent.Output = Path.Combine(folder, "snapshot.log");
			return agent;
		}

		[Fact]
		public void AbortFromAnotherThreadStopsGenerateSnapshot()
		{
			string folder = AgentStartTests.NewFolder();
			using (StandIn standIn = new StandIn(DistributorWith(folder) + "include " + Path.Combine(Scenarios, "jobs-hold.txt") + "\n"))
			{
				SnapshotGenerationAgent agent = NewAgent(standIn, folder);
				ManualResetEvent holding = new ManualResetEvent(false);
				agent.Status += (sender, e) =>
				{
					if (e.Message.Contains(HoldingMessage))
					{
						holding.Set();
					}
				};
				Exception ended = null;
				Thread runner = new Thread(() =>
				{
					try
					{
						agent.GenerateSnapshot();
					}
					catch (ThreadAbortException e)
					{
						ended = e;
						Thread.ResetAbort();
					}
					catch (Exception e)
					{
						ended = e;
					}
				});
				runner.Start();
				Assert.True(holding.WaitOne(15000), "the run did not reach the wait for the bulk copy");
				Thread.Sleep(300);
				Stopwatch aborting = Stopwatch.StartNew();
				agent.Abort();

				Assert.True(runner.Join(10000), "GenerateSnapshot did not end after Abort()");
				Assert.True(aborting.Elapsed < TimeSpan.FromSeconds(10));
				Assert.IsType<ThreadAbortException>(ended);
				string output = File.ReadAllText(agent.Output, Encoding.Unicode);
				Assert.Contains("The agent was stopped by the user.", output);
				Assert.DoesNotContain("A snapshot of 4 article(s) was generated.", output);
			}
		}

		[Fact]
		public void DotNetCallerSetsPropertiesGetsStatusAndReadsTheErrors()
		{
			string folder = AgentStartTests.NewFolder();
			List<StatusEventArgs> statuses = new List<StatusEventArgs>();
			using (StandIn standIn = new StandIn(DistributorWith(folder) + "include " + Path.Combine(Scenarios, "transactional.txt") + "\n"))
			{
				SnapshotGenerationAgent agent = NewAgent(standIn, folder);
				agent.Status += (sender, e) => { lock (statuses) statuses.Add(e); };

				agent.GenerateSnapshot();

				Assert.Empty(agent.ComErrorCollection.Cast<ComErrorRecord>());
				Assert.Single(Directory.GetDirectories(Path.Combine(folder, "repldata", "unc")));
			}
			lock (statuses)
			{
				Assert.StartsWith("Connecting to Distributor '", statuses[0].Message);
				StatusEventArgs last = statuses.Last();
				Assert.Equal("A snapshot of 4 article(s) was generated.", last.Message);
				Assert.Equal(100, last.PercentCompleted);
				Assert.Equal(MessageStatus.Succeed, last.MessageStatus);
			}

			using (StandIn standIn = new StandIn(DistributorWith(folder) + "include " + Path.Combine(Scenarios, "jobs-error.txt") + "\n"))
			{
				SnapshotGenerationAgent agent = NewAgent(standIn, folder);

				Assert.Throws<ReplicationAgentContainerException>(() => agent.GenerateSnapshot());

				// the agent's ReplicationAgentSqlException is sanitized to its SqlException (no command text), one record per SqlError
				ComErrorRecord error = agent.ComErrorCollection.Cast<ComErrorRecord>().Single();
				Assert.Equal("System.Data.SqlClient", error.SourceType);
				Assert.Equal(229, error.ErrorNumber);
				Assert.Equal("The EXECUTE permission was denied on the object 'sp_helparticle', database 'salesdb', schema 'sys'.", error.Description);
			}
		}
	}
}
