namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// snapshot.exe, the Snapshot Agent's command line program
	/// </summary>
	internal sealed class SnapshotAgentApplication : AgentApplication
	{
		private SnapshotAgentApplication()
		{
		}

		/// <summary>
		/// Entry point for snapshot.exe; the process exit code is whatever AgentMain returns for a
		/// new agent.
		/// </summary>
		static int Main()
		{
			return AgentMain(new SnapshotGenerationAgent());
		}
	}
}
