using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Replication;
using SqlServerStandIn;
using Xunit;

namespace Tests
{
	// A snapshot of an Oracle publication. The distributor side runs on the stand-in (scenarios/oracle.txt); with
	// no Oracle client here the run ends at the Oracle connect with the agent's own error.
	public class OracleSnapshotTests
	{
		// A scenario file of the repo's stubs/SqlServer/scenarios (copied beside the tests, or read from the repo).
		internal static string ScenarioText(string name)
		{
			// The copy in bin/scenarios wins. Otherwise the file is read from the repo folder one
			// level above bin.
			string copied = Path.Combine(AgentStartTests.BinFolder, "scenarios", name);
			return File.ReadAllText(File.Exists(copied) ? copied
				: Path.Combine(AgentStartTests.BinFolder, "..", "stubs", "SqlServer", "scenarios", name));
		}

		[Fact]
		public void OracleSnapshotAsksTheDistributorThenFailsAtTheOracleClient()
		{
			using (StandIn standIn = new StandIn(ScenarioText("oracle.txt")))
			{
				string output;
				int exitCode = AgentStartTests.Run("snapshot.exe", "-Publisher ORAPUB -PublisherDB ORAPUB -Publication ora_tx" +
					" -Distributor 127.0.0.1," + standIn.Port + " -DistributorLogin repl_distributor -DistributorPassword Dist$ecret1" +
					" -PublisherType ORACLE", AgentStartTests.NewFolder(), out output);

				Assert.Equal((int)ExitCode.Failure, exitCode);
				Assert.Contains("Exception Type: Microsoft.SqlServer.Replication.OciException", output);
				Assert.Contains("The Oracle client software is not installed on this computer.", output);

				// the distributor's requests, in order, without the history rows
				List<LogEntry> log = standIn.Log;
				// History rows (sp_MSadd_*) are dropped. Ad hoc queries are reduced to the table
				// they read plus their key parameter, so the order check doesn't depend on the
				// exact SQL text.
				string[] requests = log.Where(e => e.Kind == "rpc" && !e.Name.StartsWith("sp_MSadd_")).Select(e =>
					e.Text == null ? e.Name
					: e.Text.Contains("master..sysservers") ? "sysservers " + e.Parameters["@publisher"]
					: e.Text.Contains("dbo.IHcolumns") ? "IHcolumns " + e.Parameters["@article_id"]
					: e.Text).ToArray();
				// The list must match exactly. No other distributor request may come before the
				// failing Oracle connect.
				Assert.Equal(new[] { "sp_helpdistpublisher", "sysservers ORAPUB", "sp_MShelp_snapshot_agentid", "sp_MShelp_snapshot_agent",
					"sp_MShelp_profile", "sp_helppublication", "sp_helparticle", "IHcolumns 1", "IHcolumns 2" }, requests);

				// the failure's history row and its error row
				LogEntry failure = log.SingleOrDefault(e => e.Name == "sp_MSadd_snapshot_history" && e.Parameters["@runstatus"] == "6");
				Assert.True(failure != null, "no failure row (sp_MSadd_snapshot_history @runstatus=6) in the distributor's history");
				Assert.StartsWith("The Oracle client software is not installed on this computer.", failure.Parameters["@comments"]);
				LogEntry error = log.SingleOrDefault(e => e.Name == "sp_MSadd_repl_error");
				Assert.True(error != null, "no error row (sp_MSadd_repl_error) in the distributor's history");
				// Logged parameters are text, hence the string comparisons.
				Assert.Equal("22", error.Parameters["@id"]);
				Assert.Equal("40000", error.Parameters["@error_code"]);
			}
		}
	}
}
