namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// Adapts a <c>SqlCommand</c> to the ICancellableOperation interface.
	/// </summary>
	internal class CancellableSqlCommandWrapper : ICancellableOperation
	{
		/// <summary>
		/// Embodies the <c>SqlCommand</c> that is being wrapped.
		/// </summary>
		private System.Data.SqlClient.SqlCommand	m_Command;

		/// <summary>
		/// The constructor.
		/// </summary>
		/// <param name="command">The <c>SqlCommand</c> being wrapped.</param>
		public CancellableSqlCommandWrapper(System.Data.SqlClient.SqlCommand command)
		{
			m_Command					= command;
		}
		
		#region ICancellableOperation implementation

		/// <summary>
		/// Asynchronously cancel the operation
		/// </summary>
		public void Cancel()
		{
			// Called from the thread requesting cancellation while the command may still be
			// executing on the owning thread.
			m_Command.Cancel();
		}

		#endregion
	}
}
