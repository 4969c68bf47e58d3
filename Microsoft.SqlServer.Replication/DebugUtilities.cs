/*
 * Triggers a native debugger breakpoint through the kernel32 DebugBreak import.
 */
namespace Microsoft.SqlServer.Replication
{
	internal class DebugUtilities
	{
		private DebugUtilities()
		{ }

		public static void Break()
		{
			Module.DebugBreak();
		}
	}
}
