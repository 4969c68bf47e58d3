using System;
using System.IO;
using System.Collections.Specialized;	// for ListDictionary
using System.Globalization;	// for CultureInfo
using System.Collections;
using System.Security;
using System.Runtime.InteropServices;

namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// Agent entry point and utility function for building parameter tables of various kinds
	/// </summary>
	[ComVisible(false)]
	public abstract class AgentApplication
	{

		/// <summary>
		/// Console control event codes handled by ConsoleCtrlHandler; any other code takes the
		/// default case there.
		/// </summary>
		private class SystemEvents
		{
			//
			// From Wincon.h
			//
			public const int CTRL_C_EVENT			= 0;
			public const int CTRL_BREAK_EVENT		= 1;
			public const int CTRL_CLOSE_EVENT		= 2;
			public const int CTRL_LOGOFF_EVENT		= 5;
			public const int CTRL_SHUTDOWN_EVENT	= 6;
		}
		#region "Native Methods Wrappers"

		/// <summary>
		/// native method declarations used by this class
		/// </summary>
		private sealed class NativeMethods 
		{
			[DllImport("kernel32",
			CharSet=CharSet.Ansi, 
			CallingConvention=CallingConvention.StdCall, 
			EntryPoint="SetConsoleCtrlHandler")]
			internal extern static bool SetConsoleCtrlHandler(ConsoleCtrlHandlerDelegate handler, bool fInstall);														  

			private NativeMethods()
			{
			}
		}

		#endregion

		
		/// <summary>
		/// Matches the native handler routine: it receives the event code and returns true when the
		/// event is handled.
		/// </summary>
		internal delegate bool ConsoleCtrlHandlerDelegate(int type);

		/// <summary>
		/// Keeps the delegate given to SetConsoleCtrlHandler reachable, so the garbage collector
		/// cannot reclaim it while native code still holds its function pointer.
		/// </summary>
		internal static ConsoleCtrlHandlerDelegate m_Handler = null;

		/// <summary>
		/// Console Ctrl_C and Ctrl_Break Handler
		/// </summary>
		public static bool ConsoleCtrlHandler(int type)
		{
			// Ctrl+C, Break, close and shutdown all abort the agent. m_AgentCore is null only
			// until AgentMain stores it, and Abort does nothing unless Run has set the state to
			// running.
			switch (type)
			{
				case SystemEvents.CTRL_C_EVENT:
				case SystemEvents.CTRL_BREAK_EVENT:   
				case SystemEvents.CTRL_CLOSE_EVENT:
				case SystemEvents.CTRL_SHUTDOWN_EVENT:
				    
					if ( m_AgentCore != null )
						m_AgentCore.Abort();
                    break;
			    // Returning true marks logoff as handled, so the agent neither aborts nor ends
			    // when an interactive user logs off.
			    case SystemEvents.CTRL_LOGOFF_EVENT:    
					return true;
					
				default:
					if ( m_AgentCore != null )
						m_AgentCore.Abort();
					break;
			}			
			
			// At this point we've started cancellation and want to keep the process alive until
			// we're done.  Stay alive for an additional second to let our cancel complete before
			// we leave
			System.Threading.Thread.Sleep(1000);
			
			// Set before returning false. False passes the event to the next handler, whose
			// default ends the process, so this is the exit code the process reports.
			Environment.ExitCode = (int)ExitCode.AgentCancelled;

			return false;
		}

		/// <summary>
		/// Waits on an external cancel event on its own thread and aborts the agent core if that
		/// event fires. SignalThreadAbort wakes the thread without aborting once the agent has
		/// finished on its own.
		/// </summary>
		private class CancelThreadManager
		{
			// The core object which will actually do the aborting
			private AgentCore m_agentCore;

			// The external (unmanaged) event which is used for cancelling all agent instances
			private IntPtr m_cancelEvent;

			/// <summary>
			/// Constructor.  Starts the thread waiting to cancel
			/// </summary>
			/// <param name="agentCore">agent core (returned by the OtherInitialization function) to abort if cancelled</param>
			/// <param name="cancelEvent">cancellation event</param>
			public CancelThreadManager(AgentCore agentCore, IntPtr cancelEvent)
			{
				m_agentCore = agentCore;
				m_cancelEvent = cancelEvent;
				m_cancelWaitHandle = new System.Threading.ManualResetEvent(true);
				// The wait handle's own event is replaced by the external handle, so its initial
				// state plays no part and WaitAny watches the caller's event.
				m_cancelWaitHandle.Handle = m_cancelEvent;
				m_internalSignal = false;

				return;
			}

			private System.Threading.ManualResetEvent m_cancelWaitHandle;
			private bool m_internalSignal;
			private System.Threading.ManualResetEvent m_internalWaitHandle = new System.Threading.ManualResetEvent(false);

			/// <summary>
			/// Signal the thread that is waiting to cancel that it should wake up (Agents are shutting down)
			/// </summary>
			public void SignalThreadAbort() 
			{
                // Set before the event so CancelThread, once woken, sees the flag and skips Abort.
                m_internalSignal = true;

				m_internalWaitHandle.Set();

				return;
			}

			/// <summary>
			/// The procedure used by the thread created to wait for the cancellation event.
			/// </summary>
			public void CancelThread()
			{
				try
				{
					// Returns on whichever handle fires first. If the wait itself throws,
					// execution falls through and still aborts unless the internal flag was set.
					System.Threading.WaitHandle.WaitAny(new System.Threading.WaitHandle[] { m_cancelWaitHandle, m_internalWaitHandle });
				}
				catch (Exception)
				{
					Console.WriteLine("CancelThreadWait Failed");
				}
				
				if (!m_internalSignal)
				{
					try
					{
						m_agentCore.Abort();
					}
					catch (Exception)
					{
						// Try really hard not to throw exceptions up to unmanaged code
					}
				}
			}

			// Private / hidden constructor for class
			private CancelThreadManager()
			{
			}
		}



        /// <summary>
		/// Convert 6.x parameter switch to corresponding 7.0 parameter switch by size property, and returns the converted strings in string
		/// </summary>
        /// <param name="agentCore">AgentCore structure</param>
		/// <param name="strCandidateParameter">6.x parameter (including arguments)</param>
		/// <param name="strParameterValue">string contains value of the argument, when the parameter argument pair is well formed</param>
		/// <returns>Corresponding 7.0 parameter, if any. Emtpy string otherwise</returns>
		/// <remarks>A properly formed 6.x parameter should presumably be either -{parameter} or -{parameter}{first char of argument}</remarks>
        private static string TryParsing6xParameter(AgentCore agentCore, string strCandidateParameter, out string strParameterValue)
		{
			// Example: "b5" is mapped by its first character 'b' and yields the value "5". A
			// single character yields value "". Empty input returns "" with value "".
			string strTempParameterName = "";
			strParameterValue = "";
			
			if (!Utilities.IsEmptyString(strCandidateParameter))
			{
				strTempParameterName = agentCore.TryMapping6xParameter(strCandidateParameter[0]);
				//Check whether it is the case -{parameter}{first char of argument}
				if (strCandidateParameter.Length > 1)
					strParameterValue = strCandidateParameter.Substring(1, strCandidateParameter.Length - 1);
			}
			return strTempParameterName;
		}

		/// <summary>
		/// Set the argument of each parameter from argument list
		/// </summary>
		/// <param name="agentCore">AgentCore base structure</param>
		/// <param name="htParameterLookupTable">Hashtable of parameters</param>
		/// <param name="alParameters">Command line argument list</param>
		/// <param name="startIndex">Index indicating where the parsing of the argument list initiates</param>
		/// <param name="bOutsideDefinitionFile">is it outside the definition file?</param>
		/// <param name="cancelHandle">(Output)Cancel thread</param>
		/// <returns>none</returns>
		private static void SetAgentParametersFromArgumentList(AgentCore agentCore,
			System.Collections.Hashtable htParameterLookupTable,
			ArrayList alParameters,
			int startIndex,
			bool bOutsideDefinitionFile,
			out IntPtr cancelHandle)
		{
		    
			// Stays zero unless a parseable XCancelEventHandle value is found.
			cancelHandle = (IntPtr)0;

			for (int i = startIndex; i < alParameters.Count; ++i)
			{
				string strParameterValue = null;
				bool bIsTrueBooleanParameter = false;

				// Any argument not starting with a dash is considered badly formed.
				if (Utilities.StringIsParameterSwitch((string)alParameters[i]))
				{	
					string strParameterName = (string)alParameters[i];
					// Drops the leading switch character, so "-Output" is looked up as "Output".
					// With the table from ParameterLookupTable this lookup ignores case.
					strParameterName = strParameterName.Remove(0, 1);

					// if the parameter is an alias, throw exception
					IAgentParameter agentParameter = (IAgentParameter)htParameterLookupTable[strParameterName];
					if (agentParameter == null)
					{
						// help doesn't work inside a definition file
						if (strParameterName == "?")
						{
							if (bOutsideDefinitionFile)
							{
								throw new HelpRequestedException();
							}
							else
							{
								throw new InvalidCommandLineException(StringResources.UnexpectedParameterInDefinitionFile, "?");
							}
						}
						if (String.Compare(strParameterName, "XCancelEventHandle", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
						{
							// A missing value, or a value that looks like a switch, leaves the
							// handle at zero and lets the next token be parsed normally.
							if (i + 1 >= alParameters.Count)
							{
								continue;
							}
							string cancelHandleArg = (string)alParameters[i+1];
							if (Utilities.StringIsParameterSwitch(cancelHandleArg))
							{
								continue;
							}
							Int64 cancelHandleArgInt64 = 0;
							// Int64.TryParse only validates the text. The 32-bit branch can still
							// overflow: "4294967296" parses as Int64 but not as Int32, and the
							// catch then resets the handle to zero.
							if (!Utilities.IsEmptyString(cancelHandleArg) && Int64.TryParse(cancelHandleArg, out cancelHandleArgInt64))
							{
								try
								{
									if (IntPtr.Size == 8)
									{
										cancelHandle = (IntPtr)Int64.Parse(cancelHandleArg);
									}
									else
									{
										cancelHandle = (IntPtr)Int32.Parse(cancelHandleArg);
									}
								}
								catch (OverflowException)
								{
									cancelHandle = (IntPtr)0;
								}
							}
							// The value token is skipped even when it did not parse.
							i++;
							continue;
						}
						// in a definition file, 'DefinitionFile' is only valid from outside the definition file
						if (String.Compare(strParameterName, "DefinitionFile", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
						{
							if (bOutsideDefinitionFile)
							{
								// Without a usable path this falls through to the alias mapping
								// below, which throws InvalidParameterName unless the name maps.
								if (i + 1 < alParameters.Count)
								{
									string argumentValue = (string)alParameters[i+1];
									if (!Utilities.IsEmptyString(argumentValue) && !Utilities.StringIsParameterSwitch(argumentValue))
									{

										// The nested call passes false, so a definition file can
										// neither name another definition file nor ask for help.
										SetAgentParametersFromDefinitionFile(agentCore, (string)alParameters[i+1], htParameterLookupTable);
										++i;
										continue;
									}
								}
							}
							else
							{
								throw new InvalidCommandLineException(StringResources.UnexpectedParameterInDefinitionFile, "DefinitionFile");
							}
						}

						// something went wrong or this is an alias.  Lets figure out what we should have
						string strTempParameterName = "";
						// A name not in the table is tried first as a whole alias, then as a 6.x
						// switch whose first character is the name and whose remainder is the
						// value.
						strTempParameterName = agentCore.TryMapping6xParameter(strParameterName); 

						if (Utilities.IsEmptyString(strTempParameterName)) // This means the parameter we got is a 6.x parameter which need reran separate from the alias
						{
							strTempParameterName = TryParsing6xParameter(agentCore, strParameterName, out strParameterValue);
						}

						agentParameter = (IAgentParameter) htParameterLookupTable[strTempParameterName];
						if(agentParameter == null)
						{
							throw new InvalidCommandLineException(StringResources.InvalidParameterName, (string)alParameters[i]);
						}

						// For mapped names i is never advanced past a value, so the following
						// token is still visited as an argument of its own.
						bIsTrueBooleanParameter = true;
					}

					// set the value to true, indicating that the parameter is explicitly present
					agentParameter.SetToParameterPresentValue();

					// The switch was marked present first, so a switch at the end of the list, or
					// one followed by another switch, keeps its present value.
					if ((i + 1) < alParameters.Count)
					{

						// An inline 6.x value takes precedence over the next token.
						if (strParameterValue == null)
						{
							strParameterValue = (string)alParameters[i+1];
						}

						// try to set the value of the parameter - the parameter MUST take an argument
						if (agentParameter.AcceptsArgument() && 
							!(Utilities.StringIsParameterSwitch(strParameterValue)))
						{
							try 
							{
								// Tested against the name as typed, without the dash, not against
								// the mapped name.
								if (Utilities.StringIsEncryptedParameterName(strParameterName))
								{
									agentParameter.SetFromEncryptedString(strParameterValue);
								}
								else
								{
									agentParameter.SetFromString(strParameterValue);
								}

								// if the parameter is a non-boolean switch, read the argument
								if(!bIsTrueBooleanParameter)
								{
									i++;
								}
							}
							catch (Exception e)
							{
								// Every failure to set the value, including range errors, is
								// reported with the value, the name and the underlying message.
								throw new InvalidCommandLineException(
									StringResources.InvalidParameterArgument,
									strParameterValue,
									strParameterName,
									e.Message);
							}
						}
					}
				}
				else
				{
					// Every token not consumed as a value must be a switch.
					throw new InvalidCommandLineException(StringResources.InvalidParameterName, (string)alParameters[i]);
				}
			}
		}
		
        /// <summary>
		/// Set the argument of each parameter from definition file
		/// </summary>
		/// <param name="agentCore">AgentCore structure</param>
		/// <param name="strDefinitionFilePath">Path to the definition file</param>
		/// <param name="htParameterLookupTable">Hash table to store arguments of each parameter</param>
		/// <returns>none</returns>
		private static void SetAgentParametersFromDefinitionFile(AgentCore agentCore,
			string strDefinitionFilePath,
			Hashtable htParameterLookupTable)
		{
			string commandArgs = null;
			
			StreamReader inputFile = null;
			ArrayList alParameters = null;

			// read the parameters (command args) from the input file
			try
			{
				// The reader honours a byte order mark and otherwise decodes UTF-8.
				inputFile = new StreamReader(strDefinitionFilePath, System.Text.Encoding.UTF8, true);
				
				// a quick test to determine the "reasonability" of the file
				if (inputFile.BaseStream.Length > 0x10000)
				{
					// The limit is 0x10000 = 65536 bytes of file length, checked before reading,
					// so a larger file is refused whole.
					throw new InvalidCommandLineException(StringResources.DefinitionFileLimitExceeded, 0x10000);
				}

				commandArgs = inputFile.ReadToEnd();
			
			}
			finally
			{
				if (inputFile != null) 
				{
					// The file is closed before parsing begins, so a parse error cannot leave it
					// open.
					inputFile.Close();
					inputFile = null;
				}
			}

			try
			{
				// build the list of command arguments
				alParameters = CommandLineTokenizer.ParseCommandLine(commandArgs);

				// A cancel handle given inside a definition file is parsed and then discarded.
				IntPtr defFileCancelHandle;

				// do cool tokenizer stuff
				SetAgentParametersFromArgumentList(agentCore, htParameterLookupTable, alParameters, 0, false, out defFileCancelHandle);
			}
			catch (Exception ex)
			{
				// Every failure, including an InvalidCommandLineException from the nested parse,
				// is rewrapped with the file path.
				throw new InvalidCommandLineException(StringResources.InvalidDefinitionFile, strDefinitionFilePath, ex.Message);
			}
		}

		
		/// <summary>
		/// Skip program name in command line (if it is there) and get program name.
		/// </summary>
		/// <param name="programName">Value from the Environment.CommandLine passed in as a reference to return the program name</param>
		/// <returns>String containing the command line</returns>
		private static string SkipProgramNameInCommandLine(string commandLine, out string programName)
		{
			// Example: for a quoted "C:\My Dir\a.exe" -x 1, programName keeps its quotes and " -x
			// 1" is returned with its leading space. An unclosed quote makes the whole line the
			// program name and returns "".
			System.Text.StringBuilder sb = new System.Text.StringBuilder(64);
			bool inQuote = false;

			// program name wrapped in quotes is special in that a space can
			// be a valid part of said program name
			for (int i = 0; i < commandLine.Length; ++i)
			{
				
				if (inQuote)
				{
					if (commandLine[i]=='\"')
					{
						inQuote = false;
					}
				}
				else
				{
					if (Utilities.IsBreakingSpace(commandLine[i]))
					{
						break;
					}

					if (commandLine[i]=='\"')
					{
						inQuote = true;
					}
				}

				sb.Append(commandLine[i]);
			}
	
			// Empty input gives "" for both the program name and the result.
			programName = sb.ToString();

			// remove the program name from the command line and return the rest in an array of string
			if (sb.Length < commandLine.Length)
			{
				return commandLine.Substring(sb.Length, ((commandLine.Length) - sb.Length));
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Sets AgentParameter values of AgentCore from Environment.CommandLine 
		/// </summary>
		/// <param name="agentCore">AgentCore base structure</param>
		/// <param name="commandLine">Value from the Environment.CommandLine</param>
		/// <param name="cancelHandle">(Output)Cancellation handler</param>
		private static void SetAgentParameters(AgentCore agentCore, string commandLine, out IntPtr cancelHandle)
		{
			System.Collections.Hashtable htParameterLookupTable = agentCore.ParameterLookupTable;
			// The command line begins with the program name. It is stripped here and kept in
			// m_strProgramName for PrintUsage.
			ArrayList alParameters = CommandLineTokenizer.ParseCommandLine(SkipProgramNameInCommandLine(commandLine, out m_strProgramName));

			SetAgentParametersFromArgumentList(agentCore, htParameterLookupTable, alParameters, 0, true, out cancelHandle);

			htParameterLookupTable = null;
			alParameters = null;
		}



		/// <summary>
		/// Prints Usage message when the parameters are wrong
		/// </summary>
		/// <param name="agentCore">AgentCore base structure</param>
		private static void PrintUsage(AgentCore agentCore)
		{
			// When there is no usage text, prints the program name and then each parameter name
			// with a leading dash.
			string strUsage = agentCore.Usage;

			if (Utilities.IsEmptyString(strUsage))
			{
				Console.WriteLine(m_strProgramName);
				foreach(NameParameterPair nameParameterPair in agentCore.NameParameterPairCollection)
				{
					Console.WriteLine("  -" + nameParameterPair.Name);
				}
			}
			else
			{
				Console.WriteLine(strUsage);
			}
		}

		/// <summary>
		/// Replication agent application entry point;
		/// Attempts to initialize the replication agent from the command line, then passed it off to
		/// agent's main worker function
		/// </summary>
		/// <param name="agentCore">AgentCore corresponding to the agent to instantiate</param>
		/// <returns></returns>
		/// <remarks> Enables an agent to inject several steps into the initialization/execution process
		/// by overriding AgentCore function calls</remarks>
		protected static int AgentMain(AgentCore agentCore)
		{
			return AgentMain(agentCore, Environment.CommandLine);
		}

		/// <summary>
		/// Replication agent application entry point;
		/// Attempts to initialize the replication agent from the given string, then passed it off to
		/// agent's main worker function
		/// </summary>
		/// <param name="agentCore">AgentCore corresponding to the agent to instantiate</param>
		/// <param name="commandLine">String start to tokenize as if from the command line of the agent</param>
		/// <returns></returns>
		/// <remarks> Enables an agent to inject several steps into the initialization/execution process
		/// by overriding AgentCore function calls</remarks>
		protected static int AgentMain(AgentCore agentCore, string commandLine)
		{
			IntPtr cancelHandle = (IntPtr)0;
			ExitCode exitCode = ExitCode.Success;

			// Stored before the control handler is installed, so the handler has a target as soon
			// as it can fire.
			m_AgentCore = agentCore;

			// Turn off connection pooling.
			Utilities.EnableConnectionPooling = false;
			
			try
			{
                m_Handler = new ConsoleCtrlHandlerDelegate(AgentApplication.ConsoleCtrlHandler);
                // If installation fails the agent never runs, and the exception ends as exit code
                // Failure.
                if (!AgentApplication.NativeMethods.SetConsoleCtrlHandler(m_Handler, true))
                {
                    throw new ReplicationAgentException(StringResources.CtrlCHandlerInstallationFailed);
                }

				SetAgentParameters(m_AgentCore, commandLine, out cancelHandle);

				// Is a thread wanted to detect the cancel event??
				GC.Collect();	
				// A cancel-watching thread is started only when XCancelEventHandle gave a nonzero
				// handle.
				if (cancelHandle.ToInt64() != 0)
				{
					CancelThreadManager cm = new CancelThreadManager(agentCore, cancelHandle);
					System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ThreadStart(cm.CancelThread));
                    try
                    {
    					th.Start();
						agentCore.Run();
                    }
                    finally
                    {
					    // The signal comes before the abort so the watcher, if it wakes, skips
					    // aborting a core that has already finished.
					    cm.SignalThreadAbort();
                        th.Abort();
                    }
				}
				else
				{
					agentCore.Run();
				}

			}
			catch (HelpRequestedException)
			{
                // A help request leaves the exit code at Success.
                PrintUsage(m_AgentCore);
			}
			catch (InvalidCommandLineException e)
			{
				Console.WriteLine(e.Message);
                PrintUsage(m_AgentCore);
				exitCode = ExitCode.Failure;
			}
			catch (System.Threading.ThreadAbortException)
			{
				exitCode = ExitCode.AgentCancelled;
				// Without ResetAbort the abort would be raised again at the end of this catch, and
				// the exit code would never be returned.
				System.Threading.Thread.ResetAbort();
			}
			catch (ReplicationAgentContainerException e)
			{
				// The container exception carries its own exit code.
				exitCode = e.ExitCode;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				exitCode = ExitCode.Failure;
			}

			return (int)exitCode;
		}

		/// <summary>
		/// Program name read from the command line
		/// </summary>
		private static string m_strProgramName = null;

		/// <summary>
		/// AgentCore used in the AgentApplication
		/// </summary>
		private static AgentCore m_AgentCore = null;
	}
}
