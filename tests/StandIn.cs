using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;
using Xunit;

namespace Tests
{
	// Starts the SQL Server stand-in (stubs/SqlServer, bin/sqlserver-standin.exe) on a free port with a scenario and
	// stops it on Dispose: the Distributor and Publisher of the end-to-end tests.
	sealed class StandIn : IDisposable
	{
		public readonly int Port;
		public readonly string Folder;
		public readonly string LogPath;
		readonly Process process;

		// files: other scenario files (name, text) beside it, for its include lines; port: the port to listen on (a free
		// one when 0).
		public StandIn(string scenario, IDictionary<string, string> files = null, int port = 0)
		{
			Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			foreach (KeyValuePair<string, string> file in files ?? new Dictionary<string, string>())
			{
				File.WriteAllText(Path.Combine(Folder, file.Key), file.Value);
			}
			string scenarioPath = Path.Combine(Folder, "scenario.txt");
			File.WriteAllText(scenarioPath, scenario);
			LogPath = Path.Combine(Folder, "requests.log");
			// Port 0 asks the system for a free port. The probe is stopped so that the child
			// process can bind the same number.
			TcpListener probe = new TcpListener(IPAddress.Loopback, port);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sqlserver-standin.exe");
			// The arguments are the program, the scenario path, the port and the log path, with
			// every path quoted.
			ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2} \"{3}\"", exe, scenarioPath, Port, LogPath));
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			process = Process.Start(info);
			// This blocks until the first output line. A null line means the process ended before
			// writing; any line without "listening" is taken as a failed start.
			string line = process.StandardOutput.ReadLine();
			if (line == null || !line.Contains("listening"))
			{
				string error = process.StandardError.ReadToEnd();
				// A throwing constructor leaves no object for a using block to dispose, so the
				// process and folder are cleaned up here.
				Dispose();
				throw new InvalidOperationException("the stand-in did not start: " + line + error);
			}
		}

		public string ConnectionString(string user, string password, bool pooling = false)
		{
			return string.Format("Server=127.0.0.1,{0};User ID={1};Password={2};Pooling={3}", Port, user, password, pooling);
		}

		public SqlConnection Open(bool pooling = false)
		{
			SqlConnection connection = new SqlConnection(ConnectionString("repl", "secret", pooling));
			connection.Open();
			return connection;
		}

		// The requests so far, one entry each (LogEntry, stubs/SqlServer/Log.cs).
		public List<LogEntry> Log
		{
			// The log file is read again on every get, so each access sees the requests up to that
			// moment.
			get { return LogEntry.Read(LogPath); }
		}

		public void Dispose()
		{
			// Pools are cleared first, so no pooled connection stays aimed at the killed process's
			// port.
			SqlConnection.ClearAllPools();
			try
			{
				// Kill throws InvalidOperationException when the process has already exited. That
				// case is ignored.
				process.Kill();
				process.WaitForExit(5000);
			}
			catch (InvalidOperationException)
			{
			}
			process.Dispose();
			try
			{
				// An IOException, such as from a file still held open, leaves the folder in place
				// rather than failing the test.
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
			}
		}
	}

}
