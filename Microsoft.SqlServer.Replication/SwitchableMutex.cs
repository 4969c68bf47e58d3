using System;
using System.Threading;

namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// A class for creating a class member mutex whose lockability can be initially set and later locked-down
	/// </summary>
	internal sealed	class SwitchableMutex
	{
		/// <summary>
		/// The contained mutex
		/// </summary>
		Mutex			m_Mutex;

		/// <summary>
		/// Indicates whether aquisition of this <c>SwitchableMutex</c> is allowed.
		/// </summary>				
		volatile bool	m_bAcquirable			= true;

		/// <summary>
		/// Initializes the mutex.
		/// </summary>
		/// <param name="initiallyOwned"><c>true</c> if the mutex is to be initially owned</param>
		public SwitchableMutex(bool initiallyOwned)
		{
			// The mutex is unnamed and must be released by the thread that acquired it.
			m_Mutex						= new Mutex(initiallyOwned);
		}

		/// <summary>
		/// Wait for the mutex to be aquired
		/// </summary>
		public void WaitOne()
		{
			m_Mutex.WaitOne();
			try
			{
			// Checked after acquiring, so a switch made while this thread waited is still seen. On
			// failure the mutex is released before rethrowing, so callers must not release it.
			if (!m_bAcquirable)
				throw new InvalidOperationException();
			}
			catch (Exception)
			{
				m_Mutex.ReleaseMutex();
				throw;
			}
		}

		/// <summary>
		/// Release the mutex
		/// </summary>
		public void ReleaseMutex()
		{
			m_Mutex.ReleaseMutex();
		}

		/// <summary>
		/// Switch the mutex to no longer be acquirable
		/// </summary>
		public void SwitchToNonAcquirableState()
		{
			// Affects only later WaitOne calls; a thread already holding the mutex keeps it until
			// it releases.
			m_bAcquirable				= false;
		}

		/// <summary>
		/// If the mutex was non-acquirable, restore acquirability
		/// </summary>
		public void RevertToAquirableState()
		{
			m_bAcquirable				= true;
		}
	}
}
