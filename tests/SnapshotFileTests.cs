/*
 * Writes three files of random bytes, packs them into a cabinet with CabCreator, then unpacks it
 * with the external cabextract tool. The unpacked files must match byte for byte, and the message
 * callback must have fired exactly three times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.SqlServer.Replication;
using Xunit;

namespace Tests
{
	// The files a snapshot is made of, where no server is needed.
	public class SnapshotFileTests
	{
		[Fact]
		public void CabinetIsReadBackByCabextract()
		{
			string folder = AgentStartTests.NewFolder();
			// A fixed seed of 7 gives the same content on every run.
			Random random = new Random(7);
			Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
			// The sizes cover an empty file, a small one and a 100000-byte one.
			foreach (KeyValuePair<string, int> file in new Dictionary<string, int> { { "orders_2.sch", 300 }, { "orders_2.bcp", 100000 }, { "customers_1.bcp", 0 } })
			{
				byte[] content = new byte[file.Value];
				random.NextBytes(content);
				files[file.Key] = content;
				File.WriteAllBytes(Path.Combine(folder, file.Key), content);
			}
			List<string> messages = new List<string>();

			using (CabCreator cabinet = new CabCreator(Path.Combine(folder, "snapshot.cab"), (message, arguments) => messages.Add(message.FormatResourceString(arguments))))
			{
				cabinet.AddFileToCabinet(Path.Combine(folder, "orders_2.sch"));
				cabinet.AddFileToCabinet(Path.Combine(folder, "orders_2.bcp"));
				// Ends the current folder, so the cabinet holds two folders, the second of them
				// containing the empty file.
				cabinet.FlushFolder();
				cabinet.AddFileToCabinet(Path.Combine(folder, "customers_1.bcp"));
				cabinet.FlushCabinet();
			}

			string extracted = Path.Combine(folder, "extracted");
			// cabextract must be on the PATH; -q quiets it and -d sets the target folder.
			ProcessStartInfo start = new ProcessStartInfo("cabextract", "-q -d \"" + extracted + "\" \"" + Path.Combine(folder, "snapshot.cab") + "\"");
			start.UseShellExecute = false;
			using (Process process = Process.Start(start))
			{
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
			foreach (KeyValuePair<string, byte[]> file in files)
			{
				Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(extracted, file.Key)));
			}
			Assert.Equal(3, messages.Count);
		}
	}
}
