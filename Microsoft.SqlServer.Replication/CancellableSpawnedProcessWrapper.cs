using System;

namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// Adapts a <c>System.Diagnostics.Process</c> reference to the ICancellableOperation interface.
	/// </summary>
	internal class CancellableSpawnedProcessWrapper : ICancellableOperation
	{
		/// <summary>
		/// Embodies the <c>System.Diagnostics.Process</c> being wrapped.
		/// </summary>
		private System.Diagnostics.Process	m_Process;

		/// <summary>
		/// The constructor.
		/// </summary>
		/// <param name="process">The <c>System.Diagnostics.Process</c> being wrapped.</param>
		public CancellableSpawnedProcessWrapper(System.Diagnostics.Process process)
		{
			m_Process					= process;
		}
		
		#region ICancellableOperation implementation

		/// <summary>
		/// Asynchronously cancel the operation
		/// </summary>
		public void Cancel()
		{
			// kill the process if it's not already dead
			if (!m_Process.HasExited)
			{
				try
				{
					// Any exception from Kill is ignored, so a process that exits after the
					// HasExited check does not make Cancel throw.
					m_Process.Kill();
				}
				catch (Exception)
				{
					// process may have died within the 2 ms that we looked
				}
			}
		}

		#endregion
	}
}
