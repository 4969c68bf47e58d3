using System;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Threading;

namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// Stores a cancellable operation and later invokes its cancellation method if requested.
	/// </summary>
	[StrongNameIdentityPermissionAttribute(SecurityAction.LinkDemand, Name = "Microsoft.SqlServer.Replication", PublicKey = "0024000004800000940000000602000000240000525341310004000001000100272736ad6e5f9586bac2d531eabc3acc666c2f8ec879fa94f8f7b0327d2ff2ed523448f83c3d5c5dd2dfc7bc99c5286b2c125117bf5cbe242b9d41750732b2bdffe649c6efb8e5526d526fdd130095ecdb7bf210809c6cdad8824faa9ac0310ac3cba2aa0523567b2dfa7fe250b30facbd62d4ec99b94ac47c7d3b28f1f6e4c8")]
	sealed internal class CancellableOperationStore
	{
		/// <summary>
		/// A <c>LocalDataStoreSlot</c> node to store thread-local values
		/// </summary>
		private static LocalDataStoreSlot CancellableStoreThreadLocalDataSlot = Thread.AllocateDataSlot();

		/// <summary>
		/// The contained reference to the <c>ICancellableOperation</c> being wrapped by this store
		/// </summary>
		private volatile ICancellableOperation m_CancellableOperation;

		/// <summary>
		/// Public constructor.  Registers the thread-local storage slot.
		/// </summary>
		public CancellableOperationStore()
		{
			// Binds this instance to the constructing thread's slot; constructing another store on
			// the same thread replaces it. Each thread must construct a store before using the
			// static Set/Reset methods.
			Thread.SetData(CancellableStoreThreadLocalDataSlot, this);
		}

		/// <summary>
		/// Private method to establish an association between an <c>ICancellableOperation</c> and this store.
		/// </summary>
		/// <param name="cancellableOperation"></param>
		private void SetCancellableOperation(ICancellableOperation cancellableOperation)
		{
			// lock against cancellations, which may occur on other threads
			lock (this)
			{
				m_CancellableOperation	= cancellableOperation;
			}
		}

		/// <summary>
		/// Public static method to establish an association between an <c>ICancellableOperation</c>
		/// and the <c>CancellableOperationStore</c> that is unique to the current thread.
		/// </summary>
		/// <param name="cancellableOperation"></param>
		public static void SetCurrentThreadCancellableOperation(ICancellableOperation cancellableOperation)
		{
			GetCurrentThreadInstance().SetCancellableOperation(cancellableOperation);
		}

		/// <summary>
		/// Private method to reset the association between this <c>CancellableOPerationStore</c>
		/// and its stored <c>ICancellableOperation</c>.
		/// </summary>
		private void ResetCancellableOperation()
		{
			// lock against cancellations, which may occur on other threads
			lock (this)
			{
				m_CancellableOperation	= null;
			}
		}

		/// <summary>
		/// Public static method to reset the association between the <c>CancellableOperationStore</c>
		/// unique to the current thread and the store's associated <c>ICancellableOperation</c>.
		/// </summary>
		public static void ResetCurrentThreadCancellableOperation()
		{
			GetCurrentThreadInstance().ResetCancellableOperation();
		}

		/// <summary>
		/// Asynchronously cancel the current <c>ICancellableOperation</c>, if there is one.
		/// </summary>
		public void CancelStoredOperation()
		{
			// lock so we don't only worry about concurrency with setting, etc
			lock (this)
			{
				if (m_CancellableOperation != null)
				{
					// Cancel runs while the lock is held, so Set and Reset on the owning thread
					// wait until it returns.
					m_CancellableOperation.Cancel();
				}
			}			
		}

		/// <summary>
		/// Returns the unique <c>CancellableOperationStore</c> for the current thread.
		/// </summary>
		/// <returns></returns>
		private static CancellableOperationStore GetCurrentThreadInstance()
		{
			// Thread.GetData returns null on a thread that never constructed a store. The static
			// Set/Reset methods then throw NullReferenceException.
			return (CancellableOperationStore)Thread.GetData(CancellableStoreThreadLocalDataSlot);
		}
	}
}
