// Stand-in for ManagedBatchParser (the T-SQL batch parser assembly of SQL Server's tools). The snapshot
// provider constructs a Parser and a LoaderDeadlockAvoidancePlaceholder once, before its bcp threads start,
// so that the assembly is loaded on the main thread; nothing else of it is called.
namespace ManagedBatchParser
{
	/// <summary>
	/// Empty in this stub, unlike the real Parser, which has batch-parsing members.
	/// </summary>
	public class Parser
	{
	}

	public class LoaderDeadlockAvoidancePlaceholder
	{
	}
}
