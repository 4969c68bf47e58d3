using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.SqlServer.Replication;
using Xunit;

namespace Tests
{
	// snapshot.exe's start: usage, bad parameters, definition files, 6.x switches, encrypted passwords.
	public class AgentStartTests
	{
		internal static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;

		// Runs a program of bin/ under mono in the given folder; returns its exit code and output.
		internal static int Run(string program, string arguments, string folder, out string output)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(BinFolder, program) + "\" " + arguments);
			start.WorkingDirectory = folder;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using (Process process = Process.Start(start))
			{
				string error = process.StandardError.ReadToEndAsync().Result;
				output = process.StandardOutput.ReadToEnd() + error;
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		internal static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "snapshot-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		// A port on this machine that nothing listens on.
		internal static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		class Application : AgentApplication
		{
			public static int Start(AgentCore agent, string commandLine)
			{
				return AgentMain(agent, commandLine);
			}
		}

		[Fact]
		public void HelpPrintsTheUsage()
		{
			string output;
			Assert.Equal((int)ExitCode.Success, Run("snapshot.exe", "-?", NewFolder(), out output));
			Assert.Contains("SQL Server Snapshot Agent Utility Options", output);
		}

		[Fact]
		public void BadParameterPrintsItsErrorAndTheUsage()
		{
			string output;
			Assert.Equal((int)ExitCode.Failure, Run("snapshot.exe", "-Publisher p -Bogus 1", NewFolder(), out output));
			Assert.Contains("The parameter '-Bogus' is not valid for this agent.", output);
			Assert.Contains("SQL Server Snapshot Agent Utility Options", output);
		}

		[Fact]
		public void DefinitionFileParametersAreApplied()
		{
			string folder = NewFolder();
			string distributor = "127.0.0.1," + FreePort();
			File.WriteAllText(Path.Combine(folder, "agent.def"), "-Publisher pub1 -PublisherDB db1 -Publication p1\n-Distributor " + distributor + " -DistributorLogin sa -DistributorPassword x -LoginTimeout 2\n");
			File.WriteAllText(Path.Combine(folder, "help.def"), "-Publisher pub1 -?");
			File.WriteAllText(Path.Combine(folder, "nested.def"), "-DefinitionFile agent.def");

			string output;
			Assert.Equal((int)ExitCode.Failure, Run("snapshot.exe", "-DefinitionFile agent.def", folder, out output));
			Assert.Contains("Connecting to Distributor '" + distributor + "'", output);
			Assert.Contains("ConnectionFailureException", output);

			Assert.Equal((int)ExitCode.Failure, Run("snapshot.exe", "-DefinitionFile help.def", folder, out output));
			Assert.Contains("The parameter -? cannot be used inside an agent definition file.", output);
			Assert.Equal((int)ExitCode.Failure, Run("snapshot.exe", "-DefinitionFile nested.def", folder, out output));
			Assert.Contains("The parameter -DefinitionFile cannot be used inside an agent definition file.", output);
		}

		[Fact]
		public void SixXSwitchesAndEncryptedPasswordsAreTaken()
		{
			SnapshotGenerationAgent agent = new SnapshotGenerationAgent();
			string commandLine = "snapshot.exe -a4096 -f| -Publisher pub1 -PublisherDB db1 -Publication p1 -Distributor 127.0.0.1," + FreePort()
				+ " -DistributorLogin sa -DistributorEncryptedPassword " + StringPacker.PackStringV2("secret") + " -LoginTimeout 2";

			Assert.Equal((int)ExitCode.Failure, Application.Start(agent, commandLine));
			Assert.Equal(4096, agent.PacketSize);
			Assert.Equal("|", (string)(StringParameter)agent.m_FieldDelimiter);
			Assert.Equal("secret", agent.m_DistributorPassword.GetUnpackedString());
		}
	}
}
