using System;
using Microsoft.Win32;

namespace Microsoft.SqlServer.Replication
{
	/// <summary> 
	/// Superclass for replication agent parameters.
	/// </summary>
	internal abstract class BaseParameter			:	IAgentParameter
	{
		#region internal parameter mode enumeration

		/// <summary>
		/// The parameter's mode.  A parameter begins in External mode.  A parameter may be switched to Internal
		/// mode permanently.  A parameter may be switched back and forth between Internal and External modes,
		/// but remembers its original mode in addition to always remembering its current mode.
		/// </summary>
		internal enum ParameterMode : byte
		{
			/// <summary>
			/// The parameter is currently in internal mode (i.e. used to populate the product metadata).
			/// </summary>
			Internal,

			/// <summary>
			/// The parameter is currently in external mode (i.e. to be populated by a user or other agent).
			/// </summary>
			External,
		}
		#endregion

		#region fields

		/// <summary>
		/// Indicates whether the parameter has been modified
		/// </summary>
		private bool				m_bModified;

		/// <summary>
		/// The modified state remembered when the parameter was switched to internal mode
		/// </summary>
		private bool				m_bModifiedExternally;

		/// <summary>
		/// Mutex guarding the state of this instance
		/// </summary>
		private SwitchableMutex		m_Mutex;

		/// <summary>
		/// The parameter's current mode
		/// </summary>
		private ParameterMode		m_ParameterMode			= ParameterMode.External;
		#endregion

		#region placeholders

		/// **********
		/// <summary>
		/// Placeholder instance of a parameter that accepts arguments.
		/// </summary>
		internal class PlaceholderParameterWithArgument			:	IAgentParameter
			{
			#region IAgentParameter Members

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void ResetToDefault()
				{
				}

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void SetToParameterPresentValue()
				{
				}

			/// <summary>
			/// Not an actual parameter, always returns true since this parameter takes an argument.
			/// </summary>
			/// <returns>Nothing</returns>
			public bool AcceptsArgument()
				{
				// Reports that an argument follows. Every setter ignores its input, so any
				// argument given is discarded.
				return true;
				}

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void Set(object NewValue)
				{
				}

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void SetFromString(string strNewValue)
				{
				}

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void SetFromEncryptedString(string strEncryptedNewValue)
				{
				}

			/// <summary>
			/// Not an actual parameter, always returns false
			/// </summary>
			/// <returns>False</returns>
			public bool Modified
				{
				// Always false, so the placeholder never counts as set.
				get
					{ return false; }
				}
			#endregion
			#region IModal members

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void SwitchToInternalMode()
				{
				}

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void RevertToExternalMode()
				{
				}
			#endregion
			}

		/// **********
		/// <summary>
		/// Placeholder instance of a parameter that accepts no arguments.
		/// </summary>
		internal class PlaceholderParameterWithoutArgument			:	IAgentParameter
			{
			#region IAgentParameter Members

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void ResetToDefault()
				{
				}

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void SetToParameterPresentValue()
				{
				}

			/// <summary>
			/// Not an actual parameter, always returns false since this parameter does
			/// not take an argument
			/// </summary>
			/// <returns>Nothing</returns>
			public bool AcceptsArgument()
				{
				// Reports no argument, so the placeholder stands for a flag that is accepted and
				// ignored.
				return false;
				}

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void Set(object NewValue)
				{
				}

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void SetFromString(string strNewValue)
				{
				}

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void SetFromEncryptedString(string strEncryptedNewValue)
				{
				}

			/// <summary>
			/// Not an actual parameter, always returns false
			/// </summary>
			/// <returns>False</returns>
			public bool Modified
				{
				get
					{ return false; }
				}
			#endregion
			#region IModal members

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void SwitchToInternalMode()
				{
				}

			/// <summary>
			/// Not an actual parameter
			/// </summary>
			/// <returns>Nothing</returns>
			public void RevertToExternalMode()
				{
				}
			#endregion
			}
		#endregion
		#region constructors

		#region Constructor-related constants

		/// <summary>
		/// Registry subkey holding the replication settings
		/// </summary>
		protected const string cReplicationKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\90\Replication";
		#endregion

		/// <summary>
		/// Hide the default constructor so that parameters are always created with a value.
		/// </summary>
		protected BaseParameter()
		{
		}

		/// <summary>
		/// Constructor.  Creates a new parameter instance with a default value identical to the
		/// factory reset value.
		/// </summary>
		/// <param name="mutex">
		/// Mutex to use to guard the state of this instance.
		/// </param>
		public BaseParameter(SwitchableMutex mutex)
		{
			// The mutex must be assigned before ResetToDefault, which locks it. ResetToDefault
			// also calls the abstract InternalSetToDefault from this base constructor, so a
			// derived constructor body has not yet run when it does.
			m_Mutex					= mutex;
			ResetToDefault();
		}
		#endregion

		/// **************************************************************
		/// Purpose:	Set the parameter to its default value and make it unmodified
		/// Remarks:	Thread-safe
		/// Parameters:	none
		/// Returns:	nothing
		/// **************************************************************
		public void ResetToDefault()
		{
			// If the mutex has been switched to non-acquirable, WaitOne throws here, before the
			// try. SwitchableMutex.WaitOne has already released the mutex in that case, so the
			// finally must not run.
			m_Mutex.WaitOne();
			try
			{
			m_bModified				= false;
			InternalSetToDefault();
			}
			finally
			{
				m_Mutex.ReleaseMutex();
			}
		}

		/// **************************************************************
		/// Purpose:	Set the parameter to the value it takes when the parameter is present
		///				and mark it modified
		/// Remarks:	Thread-safe
		/// Parameters:	none
		/// Returns:	nothing
		/// **************************************************************
		public void SetToParameterPresentValue()
		{
			m_Mutex.WaitOne();
			try
			{
			InternalSetToParameterPresentValue();
			// Modified is set only after the value change returns, so an exception leaves the flag
			// as it was.
			m_bModified				= true;
			}
			finally
			{
				m_Mutex.ReleaseMutex();
			}
		}

		/// **************************************************************
		/// Purpose:	Return whether or not this parameter accepts an argument.
		/// Remarks:	Thread-safe
		/// Parameters:	none
		/// Returns:	true if this parameter accepts an argument, false otherwise
		/// **************************************************************
		public virtual bool AcceptsArgument()
		{
			// Defaults to taking an argument; flag-style subclasses override this to return false.
			return true;
		}

		/// **************************************************************
		/// Purpose:	Sets the current value of this parameter.
		/// Remarks:	Thread-safe
		/// Parameters:	NewValue	- the new value
		/// Returns:	nothing
		/// **************************************************************
		public void Set(object NewValue)
		{
			m_Mutex.WaitOne();
			try
			{
			// If InternalSet throws, Modified is not set and the exception propagates unchanged.
			InternalSet(NewValue);
			m_bModified				= true;
			}
			finally
			{
				m_Mutex.ReleaseMutex();
			}
		}


		/// **************************************************************
		/// Purpose:	Set the value from a string, usually from command line
		/// Remarks:	Thread-safe
		/// Parameters:	strNewValue	- the new value as text
		/// Returns:	nothing
		/// **************************************************************
		public void SetFromString(string strNewValue)
		{
			m_Mutex.WaitOne();
			try
			{
				try
				{
				// Modified is set only after parsing succeeds.
				InternalSetFromString(strNewValue);
				m_bModified				= true;
				}
				catch (ArgumentNullException ane)
				{
				// Only these three parse failures are rewrapped as InvalidParameterValueException.
				// The new message is the original one, a space, and the subclass's hint. Any other
				// exception propagates as thrown.
				throw new InvalidParameterValueException(ane.Message + " " + GetInvalidValueExceptionMessage());
				}
				catch (System.FormatException fe)
				{
				throw new InvalidParameterValueException(fe.Message + " " + GetInvalidValueExceptionMessage());
				}
				catch (System.OverflowException oe)
				{
				throw new InvalidParameterValueException(oe.Message + " " + GetInvalidValueExceptionMessage());
				}
			}
			finally
			{
				 m_Mutex.ReleaseMutex();
			}
		}

		/// **************************************************************
		/// Purpose:	Set the value from an encrypted string
		/// Remarks:	Thread-safe.
		/// Parameters:	strEncryptedNewValue	- the new value as encrypted text
		/// Returns:	nothing
		/// **************************************************************
		public void SetFromEncryptedString(string strEncryptedNewValue)
		{
			m_Mutex.WaitOne();
			try
			{
			// The base implementation always throws, so unless a subclass overrides it, this never
			// marks the parameter modified.
			InternalSetFromEncryptedString(strEncryptedNewValue);
			m_bModified				= true;
			}
			finally
			{
				m_Mutex.ReleaseMutex();
			}
		}

		/// **************************************************************
		/// Purpose:	Returns whether or not this parameter has
		///				been set since it was last reset to its default.
		/// Remarks:	
		/// Parameters:	none
		/// Returns:	true if modified, otherwise false
		/// **************************************************************
		public bool Modified
		{
			// Read without taking the mutex.
			get
			{
			return m_bModified;
			}
		}

		#region Modal operation

		/// **************************************************************
		/// Purpose:	Switch the parameter to internal mode, remembering
		///				whether it was modified while in external mode.
		/// Remarks:	
		/// Parameters:	none
		/// Returns:	nothing
		/// **************************************************************
		public void SwitchToInternalMode()
		{
			// A repeated call while already internal does nothing. Otherwise it would overwrite
			// the saved external state with changes made in internal mode. Unlike the setters, the
			// modal methods do not take the mutex.
			if (m_ParameterMode != ParameterMode.Internal)
				{
				// remember the previous modified state
				m_bModifiedExternally							= m_bModified;
				
				// switch our parameter mode member
				m_ParameterMode			= ParameterMode.Internal;
				}
		}

		/// **************************************************************
		/// Purpose:	Switch the parameter from internal mode, back to external mode,
		///				restoring the default value if it was not modified externally.
		/// Remarks:	
		/// Parameters:	none
		/// Returns:	nothing
		/// **************************************************************
		public void RevertToExternalMode()
		{
			// Calling this while already external does nothing.
			if (m_ParameterMode != ParameterMode.External)
				{
				// If the parameter had been set before switching, changes made in internal mode
				// are kept. Otherwise the value and the flag both return to the default.
				if (!m_bModifiedExternally)
					{
					// reset to original value and unmodified value
					InternalSetToDefault();
					m_bModified				= false;
					}
				
				// switch our parameter mode member
				m_ParameterMode			= ParameterMode.External;
				}
		}
		#endregion

		#region Virtual Methods Dealing With Setting + Setting Based on Input String
		/// **************************************************************
		/// Purpose:	Set the parameter to the value it takes when the parameter is
		///				present; by default, the empty value.
		/// Remarks:	
		/// Parameters:	none
		/// Returns:	nothing
		/// **************************************************************
		protected virtual void InternalSetToParameterPresentValue()
		{
		// By default a parameter that is present takes the empty value; subclasses override this
		// to supply a different present value.
		InternalSetToEmpty();
		}
		
		/// **************************************************************
		/// Purpose:	Set the value of the parameter from a string that has been previously encrypted
		/// Remarks:	If the parameter does not support encrypted values, an
		///				exception is thrown.
		/// Parameters:	strEncryptedNewValue		the new value as encrypted text
		/// Returns:	none
		/// **************************************************************
		protected virtual void InternalSetFromEncryptedString(string	strEncryptedNewValue
											)
		{
		throw new ReplicationAgentException(StringResources.EncryptedValueNotSupported
											);
		}
		#endregion

		#region pure virtual functions

		/// <summary>
		/// Sets the value of this parameter to its factory default value
		/// </summary>
		protected abstract void InternalSetToDefault();

		/// <summary>
		/// Sets the value of this parameter to an empty value, i.e. StringParameter should set to Length = 0.
		/// </summary>
		protected abstract void InternalSetToEmpty();

		/// <summary>
		/// Sets the parameter's value to the parameter
		/// </summary>
		/// <param name="NewValue">
		/// The new value for this parameter
		/// </param>
		protected abstract void InternalSet(object NewValue);
		#endregion

		#region Virtual Methods Dealing With Error Reporting

		/// <summary>
		/// Obtains a string indicating why the present setting of the parameter is set to an invalid value.
		/// </summary>
		/// <returns>
		/// A string indicating why the value supplied to 
		/// this parameter is invalid and how the value may be changed to be valid. 
		/// </returns>
		protected virtual string GetInvalidValueExceptionMessage()
		{
		// Appended to parse-failure messages in SetFromString; subclasses override this to
		// describe the permitted values.
		return "";
		}
		#endregion

		/// <summary>
		/// Converts a string to a parameter value and checks for permissable values
		/// </summary>
		/// <param name="strNewValue">The new value of the parameter as a string.</param>
		/// <exception cref="ArgumentNullException">An empty or null string is not permissable.</exception>
		protected abstract void InternalSetFromString(string strNewValue);

		/// <summary>
		/// An instance of PlaceholderParameterWithArgument
		/// </summary>
		internal static BaseParameter.PlaceholderParameterWithArgument		placeholderParameterWithArgument			= new BaseParameter.PlaceholderParameterWithArgument();

		/// <summary>
		/// An instance of PlaceholderParameterWithoutArgument
		/// </summary>
		internal static BaseParameter.PlaceholderParameterWithoutArgument	placeholderParameterWithoutArgument			= new BaseParameter.PlaceholderParameterWithoutArgument();
	}
}
