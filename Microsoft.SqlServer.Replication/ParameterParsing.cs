/*
 * Typed parsers for agent parameters, each deriving directly or through another class here from
 * BaseParameter. Each overrides hooks for resetting to a default or empty value, setting from an
 * object or from text, and checking the range, and keeps the result in a protected field that
 * implicit conversions hand back. String parsers send empty input to InternalSetToEmpty and run
 * ThrowIfInvalidStringValue only on non-empty text. Integer parsers pass text through int.Parse
 * into InternalSet, which checks the range before storing. Some string and boolean parsers read a
 * named value under the local-machine key cReplicationKey in their constructor, and leave the
 * value untouched when the key, the value or the permission is missing.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace Microsoft.SqlServer.Replication
{
    // NOTE: this class exists internally to wrap strings
    internal class StringParameter : BaseParameter
    {
		#region Overrideable methods which allow the actual value of the parameter to be seen on ToString

        /// <summary>
        /// Holds the parsed text; subclasses write it directly in their default and empty hooks,
        /// and those writes bypass ThrowIfInvalidStringValue.
        /// </summary>
        protected string m_strValue;

        // default constructor.
        protected StringParameter() {}

        public StringParameter(SwitchableMutex mutex) : base (mutex) { }

        protected override void InternalSetToDefault()
        {
            // default string = ""
            m_strValue = "";
        }

        /// <summary>
        /// Empty and default both give an empty string here; the login, publisher-type and
        /// delimiter parsers redirect empty to their own default instead.
        /// </summary>
        protected override void InternalSetToEmpty()
        {
            m_strValue = "";
        }

        /// <summary>
        /// Returns the stored text unchanged; PackableParameter overrides this to throw.
        /// </summary>
        public override string ToString()
        {
            return m_strValue;
        }

		#endregion

		#region Overrideable methods to implement string length checking

        /// <summary>
        /// A non-string object fails the cast with InvalidCastException; strings then get the same
        /// empty check and validation as text from the command line.
        /// </summary>
        protected override void InternalSet(object NewValue)
        {
            InternalSetFromString((string)NewValue);
        }

        protected override void InternalSetFromString(string strNewValue)
        {
            // Empty input skips validation and goes to InternalSetToEmpty, so a subclass whose
            // empty hook installs a default gets that default, e.g. the login parser stores "sa".
            if (Utilities.IsEmptyString(strNewValue))
            {
                InternalSetToEmpty();
                return;
            }

            // Validation runs before the assignment, so a rejected value leaves the previous
            // m_strValue in place.
            ThrowIfInvalidStringValue(strNewValue);
            m_strValue = strNewValue;
        }

        // Override this to implement your own string value range checking
        protected virtual void ThrowIfInvalidStringValue(string Value) {}

		#endregion

		#region data extraction

        public static implicit operator string(StringParameter Parameter) { return Parameter.m_strValue; }

        public string Value { get { return m_strValue; } }

		#endregion
    }

    /// <summary>
    /// Accepts only binary job IDs written as "0x" plus hexadecimal digits: 34 characters minus the
    /// 2-character prefix leaves 32 digits, two per byte, so 16 bytes.
    /// </summary>
    internal class JobIDParameter : StringParameter
    {
		#region Overrideable methods to implement parameter value checking

        private JobIDParameter() {}

        public JobIDParameter(SwitchableMutex mutex) : base (mutex) { }

        protected override void ThrowIfInvalidStringValue(string Value)
        {
            // Binary data is expressed using the format 0x<string-of-hexdigits>
            if ((Value.Length != 34) ||
                !Value.StartsWith("0x") ||
                !Utilities.IsHexadecimalString(Value.Substring(2)))
            {
                // The length, prefix and digit checks share one error, which carries the rejected
                // text.
                throw new ParameterValueOutOfRangeException(StringResources.InvalidJobID, Value);
            }
        }

		#endregion
    }

    /// <summary>
    /// This parameter parser will throw comprehensive length checking which includes the length check and the parameter name in the message.
    /// </summary>
    internal class BoundedStringParameter : StringParameter
    {
		#region Overrideable methods to implement parameter value checking

        /// <summary>
        /// Name inserted into the too-long error message.
        /// </summary>
        protected string m_strParameterName;
        /// <summary>
        /// Inclusive maximum character count: a value of exactly m_MaxLength characters passes.
        /// </summary>
        protected int m_MaxLength;

        protected BoundedStringParameter() {}

        public BoundedStringParameter(SwitchableMutex mutex, string strParameterName, int MaxLength) : base (mutex)
        {
            m_strParameterName = strParameterName;
            m_MaxLength = MaxLength;
        }

        protected override void ThrowIfInvalidStringValue(string Value)
        {
            if (Value.Length > m_MaxLength)
            {
                // The rejected value is longer than m_MaxLength, and with the bounds used in this
                // code (128 and 10) it has at least 11 characters, so the 10-character excerpt is
                // always in range.
                throw new ParameterValueOutOfRangeException(StringResources.StringValueTooLong, 
                    Value.Substring(0, 10), // Show the first 10 characters of the bad string
                    m_strParameterName,
                    m_MaxLength.ToString(CultureInfo.CurrentCulture));
            }
        }

		#endregion
    }

    /// <summary>
    /// Server-name parser capped at 128 characters; its empty and default values both read the
    /// machine name when the hook runs.
    /// </summary>
    internal sealed class ServerNameParameter : BoundedStringParameter
    {
        private ServerNameParameter() {}

        public ServerNameParameter(SwitchableMutex mutex, string parameterName) : base(mutex, parameterName, 128) { }

        protected override void InternalSetToEmpty()
        {
            // default is machine name
            m_strValue = System.Environment.MachineName;
        }

        protected override void InternalSetToDefault()
        {
            // default is machine name
            m_strValue = System.Environment.MachineName;
        }
    }

    // NOTE: this class exists internally to wrap booleans
    internal class BaseBooleanParameter : BaseParameter
    {
        #region Overrideable methods which allow the actual value of the parameter to be seen on ToString

        /// <summary>
        /// Stored flag; the default and empty hooks both reset it to false.
        /// </summary>
        protected bool m_bValue;

        protected string m_strParameterName; // used by parsing exceptions

        // default constructor.
        protected BaseBooleanParameter() {}

        protected BaseBooleanParameter(string strParameterName, SwitchableMutex mutex) : base (mutex) 
        {
            m_strParameterName = strParameterName;
        }

        protected override void InternalSetToDefault()
        {
            // default bool = false
            m_bValue = false;
        }

        protected override void InternalSetToEmpty()
        {
            // default bool value = false
            m_bValue = false;
        }

        /// <summary>
        /// Unboxes with no validation; a non-bool object throws InvalidCastException.
        /// </summary>
        protected override void InternalSet(object NewValue)
        {
            m_bValue = (bool)NewValue;
        }

        protected override void InternalSetFromString(string NewValue)
        {
            try
            {
                // The textual form is tried first: bool.Parse ignores letter case, so "TRUE" gives
                // true.
                m_bValue = bool.Parse(NewValue);
            }
            catch (FormatException)
            {
                try
                {
                    // Reached only after bool.Parse reports a format error: "1" gives true, "0"
                    // gives false and "2" throws InvalidParameterValueException. Text that is
                    // neither form, such as "yes", makes int.Parse throw its own FormatException,
                    // which propagates.
                    int iValue = int.Parse(NewValue, CultureInfo.InvariantCulture);
                    if ((iValue != 0) && (iValue != 1)) 
                    {
                        throw new InvalidParameterValueException(StringResources.InvalidBooleanParameterValue, m_strParameterName);
                    }
                    m_bValue = (iValue == 0) ? false : true;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Formats the invalid-boolean message with the name captured at construction.
        /// </summary>
        protected override string GetInvalidValueExceptionMessage()
        {
            return StringResources.InvalidBooleanParameterValue.FormatResourceString(m_strParameterName);
        }

        public override string ToString()
        {
            // Boolean.ToString ignores the provider, so the result is "True" or "False" in any
            // culture.
            return m_bValue.ToString(CultureInfo.CurrentCulture);
        }
        #endregion
    }

    // Boolean parameter that always requires an argument.
    internal class BooleanParameterWithArgument : BaseBooleanParameter
    {
        #region data extraction

        // default constructor.
        protected BooleanParameterWithArgument() {}

        /// <summary>
        /// Parsing is inherited unchanged; the class adds only an implicit bool conversion.
        /// </summary>
        public BooleanParameterWithArgument(string strParameterName, SwitchableMutex mutex) : base (strParameterName, mutex) { }

        public static implicit operator bool(BooleanParameterWithArgument Parameter) { return Parameter.m_bValue; }
        #endregion
    }

    // This class contains handling for boolean parameters whose
    // value can be over-ridden by a named key in the registry.
    // By adding the new key to the registry, it's possible for
    // customer support to turn off boolean settings that might
    // interfere with replication execution on a customer site.
    internal class BooleanParameterWithArgumentAndRegistryDefault : BooleanParameterWithArgument
    {
        private BooleanParameterWithArgumentAndRegistryDefault() {}

        /// <summary>
        /// After the base constructor, looks up a value with this parameter's own name under the
        /// local-machine replication key and stores it only if its kind is DWORD: 0 gives false and
        /// any other number, such as 2, gives true.
        /// </summary>
        public BooleanParameterWithArgumentAndRegistryDefault(string parameterName, SwitchableMutex mutex) : base(parameterName,mutex) 
        {
            // check registry settings for this parameter.
            RegistryKey l_onLocalMachineRegSubKey = null;

            // The outer handler covers a security exception from opening the key, and the inner
            // one the IOException from GetValueKind for a missing value; in either case the
            // parameter keeps the value it held before the lookup.
            try 
            {
                // Replication key root.
                l_onLocalMachineRegSubKey = Registry.LocalMachine.OpenSubKey(
                    cReplicationKey 
                    );

                try
                {
                    // Don't assume replication is installed, since this routine can be called at install time etc.
                    if (l_onLocalMachineRegSubKey != null)
                    {
                        // read named value from registry, update parameter if found.
                        if (l_onLocalMachineRegSubKey.GetValueKind(parameterName) == RegistryValueKind.DWord)
                        {
                            // The DWORD kind check guarantees that the boxed value is an int, so
                            // this unboxing cast matches it.
                            int val = (int)l_onLocalMachineRegSubKey.GetValue(parameterName);
                            // Passes a boxed bool to Set, which matches what this class's
                            // InternalSet unboxes.
                            Set(val == 0 ? false : true);
                        }
                    }
                }
                catch (IOException) {} // value does not exist - use default
            }
            catch (System.Security.SecurityException) {} // permissions probably prevented access - use default
            finally 
            {
                // Runs whether the read succeeded or threw, and does nothing when opening the key
                // returned null.
                if (l_onLocalMachineRegSubKey != null)
                {
                    l_onLocalMachineRegSubKey.Close(); // Close key to free resources
                    l_onLocalMachineRegSubKey = null;
                }
            }
        }
    }

    // parameters starting as empty which can be changed in the registry 
    internal abstract class StringParameterWithRegistryDefault : StringParameter
    {
        protected StringParameterWithRegistryDefault()
        {}

        /// <summary>
        /// Reads a string value with the given name from the local-machine replication key and, if
        /// it is present and non-empty, applies it through SetFromString so the subclass's
        /// validation applies. This runs inside the base constructor, so subclass hook overrides
        /// execute before any subclass constructor body and must not depend on fields that such a
        /// body sets.
        /// </summary>
        protected StringParameterWithRegistryDefault(SwitchableMutex mutex, string registryValueName) : base(mutex)
        {
            RegistryKey k = null;

            // An out-of-range registry value is ignored and the earlier value stays; other
            // exception types from SetFromString are not caught here.
            try
            {
                k = Registry.LocalMachine.OpenSubKey(cReplicationKey);

                if (k != null)
                {
                    // The as cast turns a missing value, or a value of another kind such as a
                    // DWORD, into null, which the emptiness check then skips.
                    string valueStr = k.GetValue(registryValueName) as string;
                    if(!Utilities.IsEmptyString(valueStr))
                        SetFromString(valueStr);
                }
            }
            catch (System.Security.SecurityException) {} // permissions probably prevented access - use default
            catch (ParameterValueOutOfRangeException){}
            finally
            {
                if (k != null)
                {
                    k.Close();
                    k = null;
                }
            }
        }
    }

    /// <summary>
    /// Enum-backed parser: the text must match a member name of ArticleDependenciesAnalysisMethod,
    /// and empty input falls back to the name of the DF_BRUTE_FORCE member.
    /// </summary>
    internal class ArticleDependenciesAnalysisMethodParameter : StringParameterWithRegistryDefault
    {
        private ArticleDependenciesAnalysisMethodParameter() {}

        public ArticleDependenciesAnalysisMethodParameter(SwitchableMutex mutex) : base(mutex, "ArticleDependenciesAnalysisMethod") { }

        protected override void InternalSetToEmpty()
        {
            InternalSetToDefault();
        }

        protected override void InternalSetToDefault()
        {
            // default is DF_BRUTE_FORCE
            m_strValue = ArticleDependenciesAnalysisMethod.DF_BRUTE_FORCE.ToString();
        }

        protected override void ThrowIfInvalidStringValue(string Value)
        {
            bool validValue = false;
            foreach (string name in System.Enum.GetNames(typeof(ArticleDependenciesAnalysisMethod)))
            {
                // The compare is case-sensitive (ignoreCase is false), in line with the
                // case-sensitive Enum.Parse in the conversion below, so "df_brute_force" is
                // rejected.
                if (string.Compare(name, Value, false, CultureInfo.InvariantCulture) == 0)
                    validValue = true;
            }

            if (!validValue)
            {
                throw new ParameterValueOutOfRangeException(
                    StringResources.InvalidArticleDependenciesAnalysisMethod);
            }
        }

        public static implicit operator ArticleDependenciesAnalysisMethod(ArticleDependenciesAnalysisMethodParameter Parameter)
        {
            // Parses the stored name back into the enum on every conversion and caches nothing.
            return (ArticleDependenciesAnalysisMethod) System.Enum.Parse(
                typeof(ArticleDependenciesAnalysisMethod),
                Parameter.m_strValue);
        }
    }

    /// <summary>
    /// Accepts one of four version names in any letter case and stores the text as given, which is
    /// why the checks below also compare without regard to case.
    /// </summary>
    internal class ScriptingTargetServerVersionParameter : StringParameterWithRegistryDefault
    {
        private ScriptingTargetServerVersionParameter() { }

        public ScriptingTargetServerVersionParameter(SwitchableMutex mutex) : base(mutex, "ScriptingTargetServerVersion") { }

        protected override void InternalSetToEmpty()
        {
            InternalSetToDefault();
        }

        protected override void InternalSetToDefault()
        {
            m_strValue = "PublisherVersion";
        }

        protected override void ThrowIfInvalidStringValue(string Value)
        {
            if (string.Compare(Value, "Version70", true, CultureInfo.InvariantCulture) != 0
             && string.Compare(Value, "Version80", true, CultureInfo.InvariantCulture) != 0
             && string.Compare(Value, "Version90", true, CultureInfo.InvariantCulture) != 0
             && string.Compare(Value, "PublisherVersion", true, CultureInfo.InvariantCulture) != 0) 
            {
                throw new ParameterValueOutOfRangeException(StringResources.InvalidScriptingTargetServerVersion);
            }
        }

        #region parameter information

        public bool UsePublisherVersion
        {
            // For example, "publisherversion" set from text yields true here.
            get { return string.Compare(m_strValue, "PublisherVersion", true, CultureInfo.InvariantCulture) == 0; }
        }

        public bool ForcePublisherVersion
        {
            // Because Modified is part of the test, an unmodified PublisherVersion default reports
            // false here while UsePublisherVersion reports true.
            get { return Modified && UsePublisherVersion; } // Registry key is not "modified"
        }

        #endregion

        #region data extraction

        public static implicit operator string(ScriptingTargetServerVersionParameter parameter) 
        { 
            return parameter.m_strValue; 
        }

        #endregion
    }

    internal class DeadlockSimulationSequenceParameter : StringParameterWithRegistryDefault
    {
        private DeadlockSimulationSequenceParameter() { }

        public DeadlockSimulationSequenceParameter(SwitchableMutex mutex) : base(mutex, "DeadlockSimulationSequence") { }

        /// <summary>
        /// Parses the comma-separated text again on every read: "1,2,3" gives {1, 2, 3}, and
        /// int.Parse allows spaces around each number, so "1, 2" gives {1, 2}.
        /// </summary>
        public int[] DeadlockSimulationSequenceArray
        {
            get
            {
                // Empty text returns the shared zero-length array rather than a new one.
                if (Utilities.IsEmptyString(m_strValue))
                    return emptyDeadlockSequenceArray;

                string[] strArray = m_strValue.Split(',');
                if (strArray == null)
                    return emptyDeadlockSequenceArray;

                int[] result = new int[strArray.Length];
                try
                {
                    for (int index = 0; index < strArray.Length; ++index)
                        result[index] = int.Parse(strArray[index], CultureInfo.InvariantCulture);
                }
                catch (OverflowException)
                {
                    // One entry beyond the Int32 range discards the whole sequence:
                    // "1,99999999999" returns an empty array, not {1}.
                    return emptyDeadlockSequenceArray;
                }
                return result;
            }
        }

        private static int[] emptyDeadlockSequenceArray = new int[0];
    }

	/// <summary>
	/// This parameter parser will validate identifiers based on the TSQL Language Reference.
	/// </summary>
	internal sealed class IdentifierParameter : BoundedStringParameter
	{
		#region Overrideable methods to implement parameter value checking

		private IdentifierParameter() {}

        /// <summary>
        /// Only the 128-character bound from BoundedStringParameter is enforced; the class adds no
        /// other identifier rule.
        /// </summary>
        public IdentifierParameter(SwitchableMutex mutex, string parameterName) : base(mutex, parameterName, 128) { }

		#endregion
	}

	/// <summary>
	/// This parameter parser will validate logins based on the TSQL Language Reference.
	/// </summary>
	internal sealed class LoginParameter : BoundedStringParameter
	{
		#region Overrideable methods to implement parameter value checking

		private LoginParameter() {}

		/// <summary>
		/// Login parser bounded at 128 characters; empty input resolves to the same value as a
		/// reset to default.
		/// </summary>
		public LoginParameter(SwitchableMutex mutex, string parameterName) : base(mutex, parameterName, 128) { }

        protected override void InternalSetToEmpty()
        {
            InternalSetToDefault();
        }

        protected override void InternalSetToDefault()
        {
            // default login is sa
            m_strValue = "sa";
        }

		#endregion
	}

    // NOTE: this class exists internally to handle passwords securely!
    [System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Name="Microsoft.SqlServer.Replication", PublicKey="0024000004800000940000000602000000240000525341310004000001000100272736ad6e5f9586bac2d531eabc3acc666c2f8ec879fa94f8f7b0327d2ff2ed523448f83c3d5c5dd2dfc7bc99c5286b2c125117bf5cbe242b9d41750732b2bdffe649c6efb8e5526d526fdd130095ecdb7bf210809c6cdad8824faa9ac0310ac3cba2aa0523567b2dfa7fe250b30facbd62d4ec99b94ac47c7d3b28f1f6e4c8")]
    sealed internal class PackableParameter : StringParameter
    {
        #region data extraction

        // this class is for internal use only and has no extraction mechanism.
        private bool m_bPacked;

        /// <summary>
        /// Holds either plain text or packed text, as recorded in m_bPacked, and exposes neither
        /// through ToString nor through a string conversion; only GetUnpackedString, internal to
        /// the assembly, returns the plain value. The link demand in the attribute limits direct
        /// callers to code with the named strong-name identity.
        /// </summary>
        private PackableParameter() {}

        public PackableParameter(SwitchableMutex mutex) : base (mutex) { }
        #endregion

        #region Overrideable methods to implement encryption checking

        /// <summary>
        /// Replaces the base empty handling: null becomes an empty plain string instead of going to
        /// InternalSetToEmpty, and ThrowIfInvalidStringValue is never called; only the
        /// 128-character cap applies.
        /// </summary>
        protected override void InternalSetFromString(string strNewValue)
        {
            if (strNewValue == null)
                strNewValue = "";

            if (strNewValue.Length > 128)
            {
                throw new InvalidParameterValueException(StringResources.DecryptedPasswordTooLong,
                    128.ToString(CultureInfo.CurrentCulture));
            }

            m_bPacked = false; // must come first in the event of exceptions
            m_strValue = strNewValue;
        }

        /// <summary>
        /// Stores the packed form as received, without unpacking it; a separate, larger cap of 525
        /// characters applies to it.
        /// </summary>
        protected override void InternalSetFromEncryptedString(string strNewEncryptedStringValue)
        {
            if (strNewEncryptedStringValue == null)
                strNewEncryptedStringValue = "";

            if (strNewEncryptedStringValue.Length > 525)
            {
                throw new InvalidParameterValueException(StringResources.EncryptedPasswordTooLong,
                    525.ToString(CultureInfo.CurrentCulture));
            }

            m_bPacked = true;
            m_strValue = strNewEncryptedStringValue;
        }

        public override string ToString()
        {
            // Throws on every call, so formatting this parameter as a string never yields the
            // stored text.
            throw new PasswordWriteOnlyException();
        }

        // Used internally only!
        public static implicit operator string(PackableParameter Parameter) 
        {
            // Also throws, which closes the implicit string conversion that StringParameter
            // otherwise offers.
            throw new PasswordWriteOnlyException();
        }

        internal string GetUnpackedString()
        {
            // Unpacks only a non-empty value that came in packed; an empty packed value is
            // returned as it is, so StringPacker.UnpackString never receives an empty string.
            if (m_bPacked)
                return (m_strValue.Length == 0) ? m_strValue : StringPacker.UnpackString(m_strValue);
            else
                return m_strValue;
        }
        #endregion
    }

    /// <summary>
    /// Accepts one of three publisher type names in any letter case; empty input resolves to the
    /// same default as a reset.
    /// </summary>
    internal class PublisherTypeParameter : StringParameter
    {
        private PublisherTypeParameter() {} 

        public PublisherTypeParameter(SwitchableMutex mutex) : base (mutex) { }

        protected override void InternalSetToEmpty()
        {
            InternalSetToDefault();
        }

        protected override void InternalSetToDefault()
        {
            // default server is MSSQLSERVER
            m_strValue = "MSSQLSERVER";
        }

        protected override void ThrowIfInvalidStringValue(string Value)
        {
            if (string.Compare(Value, "MSSQLSERVER", true, CultureInfo.InvariantCulture) != 0
             && string.Compare(Value, "ORACLE", true, CultureInfo.InvariantCulture) != 0
             && string.Compare(Value, "ORACLE GATEWAY", true, CultureInfo.InvariantCulture) != 0 ) 
            {
                throw new ParameterValueOutOfRangeException(StringResources.InvalidPublisherType);
            }
        }

        public static implicit operator string(PublisherTypeParameter parameter) 
        { 
            return parameter.m_strValue; 
        }
    }


    // NOTE: this class exists internally to wrap string delimiters with BCP-related length checking
    internal class BcpDelimiterParameter : BoundedStringParameter
    {
        protected BcpDelimiterParameter() {}

        /// <summary>
        /// Delimiters are capped at 10 characters by the bounded base class.
        /// </summary>
        protected BcpDelimiterParameter(SwitchableMutex mutex, string strParameterName) : base(mutex, strParameterName, 10) { }

        /// <summary>
        /// Throws if the delimiter contains spaces, as this results in a BCP crash
        /// </summary>
        protected override void ThrowIfInvalidStringValue(string Value)
        {
            // BCP in SQL Server 7 crashes badly when delimiters contain spaces, so disallow them
            if (Value.IndexOf(' ') != -1)
            {
                throw new InvalidParameterValueException(StringResources.EmbeddedSpacesDisallowedInDelimiter, Value);
            }

            // Runs after the space test, so "a b" reports the space error while an 11-character
            // value without spaces reports the length error.
            base.ThrowIfInvalidStringValue(Value);
        }

    }

    internal sealed class RowDelimiterParameter : BcpDelimiterParameter
    {
        private RowDelimiterParameter() {}

        public RowDelimiterParameter(SwitchableMutex mutex) : base(mutex, "RowDelimiter") { }

        protected override void InternalSetToEmpty()
        {
            InternalSetToDefault();
        }

        /// <summary>
        /// The C# literal holds backslash-and-n pairs, not newline characters: 9 characters in all,
        /// within the 10-character cap, though default values do not pass through validation.
        /// </summary>
        protected override void InternalSetToDefault()
        {
            // default row delimiter for bcp is "\n<,@g>\n"
            m_strValue = "\\n<,@g>\\n";
        }
    }

    internal sealed class FieldDelimiterParameter : BcpDelimiterParameter
    {
        private FieldDelimiterParameter() {}

        public FieldDelimiterParameter(SwitchableMutex mutex) : base(mutex, "FieldDelimiter") { }

        protected override void InternalSetToEmpty()
        {
            InternalSetToDefault();
        }

        /// <summary>
        /// Same 9-character shape as the row default, also with literal backslash-and-n pairs.
        /// </summary>
        protected override void InternalSetToDefault()
        {
            // default field delimiter for bcp is "\n<x$3>\n"
            m_strValue = "\\n<x$3>\\n";
        }
    }

    /// <summary>
    /// Integer parser whose subclasses change only the default, the empty value and
    /// ThrowIfRangeCheckFailed; values set from an object or from text go through InternalSet and
    /// its range check, while the default and empty hooks write m_iValue directly.
    /// </summary>
    internal class Int32Parameter : BaseParameter
    {
        #region data extraction

        /// <summary>
        /// Written directly by the default and empty hooks, without a range check.
        /// </summary>
        protected int m_iValue;

        protected string m_strParameterName;
        #endregion

        #region protected constructors, accessors, and internal methods

        protected Int32Parameter() {} // force subclasses to pass a name to the other constructor

        public Int32Parameter(SwitchableMutex mutex, string strParameterName) : base (mutex)
        {
            if (string.IsNullOrEmpty(strParameterName))
                throw new ReplicationAgentException("Parameter name cannot be null or empty!");

            // The InternalSetToDefault call below is virtual and runs before any subclass
            // constructor body: PacketSizeParameter gets 8192 here, while
            // LUBoundedInt32Parameter's override still sees zero bounds and stores 0, then its
            // constructor calls the hook again once the bounds are stored.
            m_strParameterName = strParameterName;
            // force the default value in case the set to empty/default doesn't actually effect a change
            // so we wind up in the ctor.
            InternalSetToDefault();
        }
        #endregion

        #region Overrideable methods to implement Int32 limit checking

        /// <summary>
        /// Default equals empty unless overridden, so PositiveInt32Parameter's default becomes 1
        /// and NonNegativeInt32Parameter's becomes 0.
        /// </summary>
        protected override void InternalSetToDefault()
        {
            // Default int = Empty int for this class
            InternalSetToEmpty();
        }

        protected override void InternalSetToEmpty()
        {
            // Default int for this class = 0
            m_iValue = 0;
        }

        protected override void InternalSet(object NewValue)
        {
            int iNewValue = (int)NewValue;
            // The check comes before the store, so a rejected value leaves the previous one; a
            // non-int object fails the unboxing cast first.
            ThrowIfRangeCheckFailed(iNewValue);
            m_iValue = iNewValue;
        }

        protected override void InternalSetFromString(string strNewValue)
        {
            // Uses the number format of the current culture; text outside the Int32 range throws
            // OverflowException and non-numeric text throws FormatException, both before any range
            // check.
            InternalSet(int.Parse(strNewValue, CultureInfo.CurrentCulture));
        }

        public override string ToString()
        {
            return m_iValue.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Does nothing by default, so a plain Int32Parameter accepts any Int32.
        /// </summary>
        protected virtual void ThrowIfRangeCheckFailed(int Value) {}
        #endregion

        #region data extraction

        public static implicit operator int(Int32Parameter Parameter) { return Parameter.m_iValue; }
        #endregion
    }

    // NOTE: this class exists internally to wrap Int32s, with 0 as the default
    // This integer parameter must be nonnegative
    internal class NonNegativeInt32Parameter : Int32Parameter
    {
        #region constructors, accessors, and methods to implement limit checking
        protected NonNegativeInt32Parameter() {}

        public NonNegativeInt32Parameter(SwitchableMutex mutex, string strParameterName) : base(mutex, strParameterName)
        {}

        /// <summary>
        /// Zero passes and -1 fails.
        /// </summary>
        protected override void ThrowIfRangeCheckFailed(int Value)
        {
            if (Value < 0)
            {
                throw new ParameterValueOutOfRangeException(GetInvalidValueExceptionMessage());
            }
        }

        protected override string GetInvalidValueExceptionMessage()
        {
            return StringResources.InvalidNonNegativeParameter.FormatResourceString(m_strParameterName);
        }
        #endregion
    }

    // NOTE: this class exists internally to wrap Int32s, with 1 as the default
    // This integer parameter must be positive
    internal class PositiveInt32Parameter : Int32Parameter
    {
        #region constructors, accessors, and methods to implement limit checking
        protected PositiveInt32Parameter() {}

        public PositiveInt32Parameter(SwitchableMutex mutex, string strParameterName) : base(mutex, strParameterName)
        {}

        /// <summary>
        /// Rejects zero and negatives; the empty value of 1 below keeps a reset within this rule.
        /// </summary>
        protected override void ThrowIfRangeCheckFailed(int Value)
        {
            if (Value <= 0)
            {
                throw new ParameterValueOutOfRangeException(GetInvalidValueExceptionMessage());
            }
        }

        protected override void InternalSetToEmpty()
        {
            m_iValue = 1; // positive so 1.
        }

        protected override string GetInvalidValueExceptionMessage()
        {
            return StringResources.InvalidPositiveParameter.FormatResourceString(m_strParameterName);
        }
        #endregion
    }

    internal class TaskIDParameter : NonNegativeInt32Parameter
    {
        private TaskIDParameter() {}
        /// <summary>
        /// Non-negative id whose default is 0, reported as "TaskId" in messages.
        /// </summary>
        public TaskIDParameter(SwitchableMutex mutex) : base(mutex, "TaskId") { }
    }

    /// <summary>
    /// An integer parameter within specific lower and upper bounds
    /// </summary>
    internal class LUBoundedInt32Parameter : Int32Parameter
    {
        #region constructors, accessors, and methods to implement limit checking
        /// <summary>
        /// Inclusive bounds, checked in ThrowIfRangeCheckFailed; both are still zero while the base
        /// constructor runs.
        /// </summary>
        protected int m_LowerBound;
        protected int m_UpperBound;

        protected LUBoundedInt32Parameter() {}

        public LUBoundedInt32Parameter(SwitchableMutex mutex, string strParameterName, int LowerBound, int UpperBound) : base(mutex, strParameterName)
        {
            m_LowerBound = LowerBound;
            m_UpperBound = UpperBound;
            InternalSetToDefault();
        }

        /// <summary>
        /// Uses the lower bound unless a subclass overrides this, as PacketSizeParameter does.
        /// </summary>
        protected override void InternalSetToDefault()
        {
            m_iValue = m_LowerBound;
        }

        protected override void ThrowIfRangeCheckFailed(int Value)
        {
            // Both ends are inclusive: with bounds 512 and 32767, 512 and 32767 pass while 511 and
            // 32768 fail.
            if ((Value < m_LowerBound) || (Value > m_UpperBound))
            {
                throw new ParameterValueOutOfRangeException(GetInvalidValueExceptionMessage());
            }
        }

        protected override string GetInvalidValueExceptionMessage()
        {
            return StringResources.InvalidLUBoundedInt32Parameter.FormatResourceString(m_strParameterName,
                m_LowerBound.ToString(CultureInfo.CurrentCulture), m_UpperBound.ToString(CultureInfo.CurrentCulture));
        }
        #endregion
    }

    /// <summary>
    /// Controls BCP concurrency within a single publisher connection and/or database.
    /// </summary>
    internal sealed class MaxBcpThreadsParameter : PositiveInt32Parameter
    {
        private MaxBcpThreadsParameter() {}
        /// <summary>
        /// Positive thread count; its default and empty value are both 1, from
        /// PositiveInt32Parameter.
        /// </summary>
        public MaxBcpThreadsParameter(SwitchableMutex mutex) : base(mutex, "MaxBcpThreads") { }
    }

    /// <summary>
    /// Controls BCP batch size -- number of rows in a single batch.
    /// </summary>
    internal sealed class BcpBatchSizeParameter : NonNegativeInt32Parameter
    {
        private BcpBatchSizeParameter() {}
        public BcpBatchSizeParameter(SwitchableMutex mutex) : base(mutex, "BcpBatchSize") { }

        /// <summary>
        /// The 100000 default differs from the empty value, which stays 0 from Int32Parameter, so
        /// an explicitly empty batch size is 0.
        /// </summary>
        protected override void InternalSetToDefault()
        {
            m_iValue = 100000;
        }
    }

    internal sealed class PacketSizeParameter : LUBoundedInt32Parameter
    {
        private PacketSizeParameter() {}
        public PacketSizeParameter(SwitchableMutex mutex) : base(mutex, "PacketSize", 512, 32767) { }

        /// <summary>
        /// A reset gives 8192, while an empty value gives the lower bound of 512.
        /// </summary>
        protected override void InternalSetToDefault()
        {
            m_iValue = 8192;
        }

        protected override void InternalSetToEmpty()
        {
            m_iValue = 512;
        }
    }

    internal sealed class LoginTimeoutParameter : NonNegativeInt32Parameter
    {
        private LoginTimeoutParameter() {}
        public LoginTimeoutParameter(SwitchableMutex mutex) : base(mutex, "LoginTimeout") { }

        protected override void InternalSetToDefault()
        {
            m_iValue = 15;
        }

        protected override void InternalSet(object NewValue)
        {
            int iNewValue = (int)NewValue;

            ThrowIfRangeCheckFailed(iNewValue);
            m_iValue = iNewValue;

            // After the non-negative check, 0 and anything above 32767 are stored as 32767: 0 and
            // 40000 both become 32767, while 60 stays 60. The default of 15 is set directly by its
            // hook and never reaches this clamp.
            if ((m_iValue == 0) || (m_iValue > 32767))
            {
                m_iValue = 32767;
            }
        }
    }

    internal sealed class QueryTimeoutParameter : NonNegativeInt32Parameter
    {
        private QueryTimeoutParameter() {}
        public QueryTimeoutParameter(SwitchableMutex mutex) : base(mutex, "QueryTimeout") { }

        protected override void InternalSetToDefault()
        {
            m_iValue = 30;
        }

        protected override void InternalSet(object NewValue)
        {
            int iNewValue = (int)NewValue;

            ThrowIfRangeCheckFailed(iNewValue);
            m_iValue = iNewValue;

            // Same clamp as the login timeout: 0 and values above 32767 become 32767, and the
            // default of 30 is stored directly.
            if ((m_iValue == 0) || (m_iValue > 32767))
            {
                m_iValue = 32767;
            }
        }
    }

    internal sealed class StartQueueTimeoutParameter : NonNegativeInt32Parameter
    {
        private StartQueueTimeoutParameter() {}
        public StartQueueTimeoutParameter(SwitchableMutex mutex) : base(mutex, "StartQueueTimeout") { }

        protected override void ThrowIfRangeCheckFailed(int Value)
        {
            // Replaces the non-negative check: zero passes, and any other value must be at least
            // 300, so 120 and -5 fail while 300 passes. The default and empty value stay 0 from
            // Int32Parameter.
            if ((Value != 0) && (Value < 300))
            {
                throw new ParameterValueOutOfRangeException(GetInvalidValueExceptionMessage());
            }
        }

        protected override string GetInvalidValueExceptionMessage()
        {
            return StringResources.InvalidStartQueueTimeout.FormatResourceString(300.ToString(CultureInfo.CurrentCulture));
        }
    }

    /// <summary>
    /// Base class of parsers for the HistoryVerboseLevel & OutputVerboseLevel parameters
    /// </summary>
    internal abstract class VerboseLevelParameter : NonNegativeInt32Parameter
    {
        protected VerboseLevelParameter() {} // force subclasses to pass a name to the other constructor

        protected VerboseLevelParameter(SwitchableMutex mutex, string strParameterName) : base(mutex, strParameterName) { }

        public static implicit operator int(VerboseLevelParameter Parameter) { return Parameter.m_iValue; }
        /// <summary>
        /// The byte cast would truncate larger numbers, but the subclasses here hold only 0 through
        /// 3, so the value survives intact.
        /// </summary>
        public static implicit operator byte(VerboseLevelParameter Parameter) { return (byte) Parameter.m_iValue; }
    }

    internal sealed class HistoryVerboseLevelParameter : VerboseLevelParameter
    {
        private HistoryVerboseLevelParameter() {}
        public HistoryVerboseLevelParameter(SwitchableMutex mutex) : base(mutex, "HistoryVerboseLevel") { }

        protected override void InternalSetToDefault()
        {
            // Default 2 lies within the 0-3 range checked below; the empty value stays 0.
            m_iValue = 2;
        }

        #region overrideable methods to perform value checking
        protected override void ThrowIfRangeCheckFailed(int Value)
        {
            if ((Value < 0) || (Value > 3))
            {
                throw new ParameterValueOutOfRangeException(GetInvalidValueExceptionMessage());
            }
        }

        protected override string GetInvalidValueExceptionMessage()
        {
            // The message takes no arguments, unlike the message of the non-negative base, which
            // carries the parameter name.
            return StringResources.InvalidHistoryVerboseLevel.FormatResourceString();
        }
        #endregion 
    }

    internal sealed class OutputVerboseLevelParameter : VerboseLevelParameter
    {
        public OutputVerboseLevelParameter(SwitchableMutex mutex) : base(mutex, "OutputVerboseLevelParameter") { }

        protected override void InternalSetToDefault()
        {
            m_iValue = 1;
        }

        #region overrideable methods to perform limit checking
        /// <summary>
        /// Narrower than the history level: 3 is valid there but rejected here.
        /// </summary>
        protected override void ThrowIfRangeCheckFailed(int Value)
        {
            if ((Value < 0) || (Value > 2))
            {
                throw new ParameterValueOutOfRangeException(GetInvalidValueExceptionMessage());
            }
        }

        protected override string GetInvalidValueExceptionMessage()
        {
            return StringResources.InvalidOutputVerboseLevel.FormatResourceString();
        }
        #endregion
    }

    // Boolean parameter that can accept no argument. Used for switches
    // such as "NoBcpData"
    // NOTE: this class exists internally to wrap booleans
    internal class BooleanParameterWithoutArgument : BaseBooleanParameter
    {
        #region Overrideable methods which allow the actual value of the parameter to be seen on ToString

        // default constructor.
        protected BooleanParameterWithoutArgument() {}

        public BooleanParameterWithoutArgument(string strParameterName, SwitchableMutex mutex) : base (strParameterName , mutex) { }

        // Boolean parameters without arguments don't accept arguments.
        public override bool AcceptsArgument()
        {
            return false;
        }

        /// <summary>
        /// Sets true without any text to parse, so this hook can never turn the switch off.
        /// </summary>
        protected override void InternalSetToParameterPresentValue()
        {
            m_bValue = true;
        }
        #endregion

        #region data extraction

        public static implicit operator bool(BooleanParameterWithoutArgument Parameter) { return Parameter.m_bValue; }
        #endregion
    }

    internal sealed class SphinxSubscribersParameter : BooleanParameterWithArgument
    {
        private SphinxSubscribersParameter() {}
        /// <summary>
        /// Reported as "70Subscribers" in error messages; otherwise a plain boolean that takes an
        /// argument.
        /// </summary>
        public SphinxSubscribersParameter(SwitchableMutex mutex) : base("70Subscribers", mutex) { }

        public static implicit operator bool(SphinxSubscribersParameter Parameter) { return Parameter.m_bValue; }
    }

    internal sealed class UsePerArticleContentsViewParameter : BooleanParameterWithArgument
    {
        private UsePerArticleContentsViewParameter() {}
        public UsePerArticleContentsViewParameter(SwitchableMutex mutex) : base("UsePerArticleContentsView", mutex) { }

        public static implicit operator bool(UsePerArticleContentsViewParameter Parameter) { return Parameter.m_bValue; }
    }

    internal sealed class NoBcpDataParameter : BooleanParameterWithoutArgument
    {
        private NoBcpDataParameter() {}
        /// <summary>
        /// Argument-free switch: the present-value hook sets it to true.
        /// </summary>
        public NoBcpDataParameter(SwitchableMutex mutex) : base("NoBcpData", mutex) { }

        public static implicit operator bool(NoBcpDataParameter Parameter) { return Parameter.m_bValue; }
    }

    internal sealed class OnetimeDynamicSnapshotParameter : BooleanParameterWithArgument
    {
        private OnetimeDynamicSnapshotParameter() {}
        public OnetimeDynamicSnapshotParameter(SwitchableMutex mutex) : base("OnetimeDynamicSnapshot", mutex) { }

        public static implicit operator bool(OnetimeDynamicSnapshotParameter parameter) { return parameter.m_bValue; }
    }

    internal sealed class ForceOdbcBcpParameter : BooleanParameterWithoutArgument
    {
        private ForceOdbcBcpParameter() {}
        /// <summary>
        /// Argument-free switch whose value comes only from the present-value hook or from the
        /// default and empty resets.
        /// </summary>
        public ForceOdbcBcpParameter(SwitchableMutex mutex) : base("ForceOdbcBcp", mutex) { }

        public static implicit operator bool(ForceOdbcBcpParameter parameter) { return parameter.m_bValue; }
    }

    internal sealed class ForceOleDbBcpParameter : BooleanParameterWithoutArgument
    {
        private ForceOleDbBcpParameter() {}
        public ForceOleDbBcpParameter(SwitchableMutex mutex) : base("ForceOleDbBcp", mutex) { }

        public static implicit operator bool(ForceOleDbBcpParameter parameter) { return parameter.m_bValue; }
    }

    internal sealed class MaxNetworkOptimizationParameter : BooleanParameterWithArgument
    {
        private MaxNetworkOptimizationParameter() {}
        public MaxNetworkOptimizationParameter(SwitchableMutex mutex) : base("MaxNetworkOptimization", mutex) { }

        public static implicit operator bool(MaxNetworkOptimizationParameter Parameter) { return Parameter.m_bValue; }
    }

    /// <summary>
    /// This class represents security mode corresponding to agent jobs. It is a more deliberate type 
    /// than an integer
    /// </summary>
    internal sealed class SecurityModeParameter : Int32Parameter
    {
        private SecurityModeParameter() {}
        public SecurityModeParameter(SwitchableMutex mutex) : base(mutex, "SecurityMode") { }

        /// <summary>
        /// The empty value of 0 is written directly and so skips the enum check below.
        /// </summary>
        protected override void InternalSetToEmpty()
        {
            m_iValue = 0;
        }

        protected override void ThrowIfRangeCheckFailed(int Value)
        {
            // Accepts only integers that are defined values of SecurityMode; any other number
            // fails.
            if (!System.Enum.IsDefined(typeof(SecurityMode), Value))
            {
                throw new ParameterValueOutOfRangeException(GetInvalidValueExceptionMessage());
            }
        }

        protected override string GetInvalidValueExceptionMessage()
        {
            return StringResources.InvalidSecurityMode.FormatResourceString();
        }

        /// <summary>
        /// Casts without checking again and relies on InternalSet's range check or on the empty
        /// value of 0.
        /// </summary>
        public static implicit operator SecurityMode(SecurityModeParameter Parameter) { return (SecurityMode) Parameter.m_iValue; }
    }
}
