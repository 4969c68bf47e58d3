using System.Threading;

namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// An inter-thread sempahore that is attachable to a single threading loop.
	/// </summary>
	sealed internal class Semaphore
	{
		/// <summary>
		/// Number of shareable resources protected by this semaphore.
		/// </summary>
		volatile uint	m_Value;

		/// <summary>
		/// No-argument constructor hidden to avoid semaphore corruption
		/// <remarks>
		/// We hide this constructor to avoid creation of a semaphore whose value
		/// was unspecified and therefore potentially corrupt.  Instead, by hiding it,
		/// we provied compile-time error checking on callers.
		/// </remarks>
		/// </summary>
		private Semaphore()
		{
		}

		/// <summary>
		/// Initialization accepting the initial semaphore value
		/// <param name="initialValue">
		/// The initial value; generally this is equal to the number of threads, processes,
		/// or whatever entity is sharing the aspect of program state being protected by
		/// the semaphore.
		/// </param>
		/// </summary>
		public Semaphore(uint initialValue)
		{
			m_Value			= initialValue;
		}

		/// <summary>
		/// The P (wait) operation as described by Dijkstra.
		/// </summary>
		/// <param name="millisecondsTimeout">
		/// The maximum number of milliseconds to wait to acquire the semaphore.
		/// </param>
		/// <returns>
		/// <c>true</c> if the semaphore was acquired, <c>false</c> if the timeout was exceeded.
		/// </returns>
		public bool P(int millisecondsTimeout)
		{
			lock (this)
			{
				// A loop rather than an if, because Pulse wakes one waiter but another thread may
				// take the count first. Since m_Value is unsigned, <= 0 means == 0.
				while (m_Value <= 0)
				{
					// Each wake-up restarts the full timeout, so the total wait can exceed
					// millisecondsTimeout. Timeout.Infinite waits without limit.
					if (!Monitor.Wait(this, millisecondsTimeout)) 
					{
						// wait timed out
						return false;
					}
				}
				// acquire the semaphore
				m_Value--;

				return true;
			}
		}

		/// <summary>
		/// The P (wait) operation as described by Dijkstra, with no timeout.
		/// </summary>
		public void P()
		{
			P(Timeout.Infinite);
		}

		/// <summary>
		/// The V (signal) operation as described by Dijkstra.
		/// </summary>
		public void V()
		{
			lock (this)
			{
				// There is no upper bound, so a V without a matching P raises the count above the
				// initial value.
				m_Value++;
			
				// One unit was added, so one waiter is woken.
				Monitor.Pulse(this);
			}
		}
		#region Acquire/Release aliases

		/// <summary>
		/// Another name for P() as the semaphore is often used to guard
		/// access to a shared variable.
		/// </summary>
		public void Acquire()
		{
			P(Timeout.Infinite);
		}

		/// <summary>
		/// Another name for P() as the semaphore is often used to guard
		/// access to a shared variable.
		/// </summary>
		/// <param name="millisecondsTimeout">
		/// The maximum number of milliseconds to wait to acquire the semaphore.
		/// </param>
		/// <returns>
		/// <c>true</c> if the semaphore was acquired, <c>false</c> if the timeout was exceeded.
		/// </returns>
		public bool Acquire(int millisecondsTimeout)
		{
			return P(millisecondsTimeout);
		}

		/// <summary>
		/// Another name for V
		/// </summary>
		public void Release()
		{
			V();
		}
		#endregion
	}
}
