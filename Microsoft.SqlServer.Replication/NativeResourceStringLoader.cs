/*
 * Loads a native resource DLL and turns its string resources, looked up by integer id, into .NET
 * composite format strings. The constructor must succeed before GetCLRCompatibleFormatString is
 * useful: it stores the handle in a static field shared by every instance and hooks AppDomain
 * unload to free it. A string is read into a stack buffer and passed to ConvertToCLRFormatString,
 * a single-pass state machine that rewrites FormatMessage-style placeholders and escapes into
 * brace syntax. Errors are reported as ApplicationException built from the static message
 * templates.
 */
namespace Microsoft.SqlServer.Replication
{
	using System;

	/// <include file='doc\NativeResourceStringLoader.uex' path='docs/doc[@for="NativeResourceStringLoader"]/*' />
	internal class NativeResourceStringLoader
    {
        /// <summary>
        /// Fills the message templates; the {0} in some of them receives the resource id.
        /// </summary>
        static NativeResourceStringLoader()
        {
            LoadResourceDLLFailed = "The native replication resource dll failed to load.";
            LoadResourceStringFailed = "The native replication resource string (id: {0}) failed to load.";
            ResourceStringNotFound = "The requested native resource string (id: {0}) was not found.";
            StringConvertFailed = "The requested native resource string (id: {0}) could not be converted to a CLR compatible string.";
            InvalidArgPlaceHolder = "Argument place holders can only be a value from 1 - 99.";
            InvalidResourceStringFormat = "Invalid format string syntax.";
        }

        //
        // Helper functions
        //
        private enum ConverterState { InMessageBlock, SeenPlaceHolderFlag, InPlaceHolderBlock, SeenFormatSpecificationFlag, InFormatSpecificationBlock };
        /// <summary>
        /// InitSharedBins runs first; only the handle from SharedLoadResourceDLL is kept, and it
        /// overwrites the shared static field.
        /// </summary>
        protected unsafe void LoadResourceDLL()
        {
            Module.InitSharedBins();
            m_umhResourceRLL = Module.SharedLoadResourceDLL();
        }

        public unsafe NativeResourceStringLoader()
        {
            try
            {
                LoadResourceDLL();
            }
            catch(Exception)
            {
                // Clears the shared handle, so GetCLRCompatibleFormatString on any instance throws
                // LoadResourceStringFailed until a later constructor succeeds; the original
                // exception is not kept as the inner exception.
                m_umhResourceRLL = null;
                throw new ApplicationException(LoadResourceDLLFailed);
            }

            if (m_umhResourceRLL == null)
            {
                // A load that returns a null handle without throwing is reported with the same
                // message.
                throw new ApplicationException(LoadResourceDLLFailed);
            }

            // Setup the shutdown hook in case we load the resource DLL but the AppDomain unloads
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(AppDomainUnloadHandler);
        }

        //
        // Loads a native message string and converts its FormatMessage syntax
        // (%1 .. %99, %1!s! specifications, %% %n %t ...) into a .NET format string.
        //
        public unsafe String GetCLRCompatibleFormatString(int resourceId)
        {
            // Buffer capacity in characters, passed unchanged to LoadStringW; the stack allocation
            // is 8192 bytes.
            const int cMaxResourceStringLength = 4096;
            ushort* buffer = stackalloc ushort[cMaxResourceStringLength];
            int length;

            if (m_umhResourceRLL == null)
            {
                throw new ApplicationException(String.Format(LoadResourceStringFailed, resourceId));
            }

            length = Module.LoadStringW(m_umhResourceRLL, (uint)resourceId, buffer, cMaxResourceStringLength);
            // An empty string resource also counts as not found here.
            if (length <= 0)
            {
                throw new ApplicationException(String.Format(ResourceStringNotFound, resourceId));
            }

            try
            {
                // Only ApplicationException from the conversion is wrapped with the resource id;
                // other exception types propagate as they are.
                return ConvertToCLRFormatString(new String((char*)buffer, 0, length));
            }
            catch (ApplicationException e)
            {
                throw new ApplicationException(String.Format(StringConvertFailed, resourceId), e);
            }
        }

        /// <summary>
        /// Example: "Copy %1 to %2!s! {x}%n" becomes "Copy {0} to {1} {{x}}" followed by
        /// Environment.NewLine. The input must not be null, since its Length is read first.
        /// </summary>
        internal static String ConvertToCLRFormatString(String nativeFormatString)
        {
            // The extra 16 characters leave room for doubled braces and newline expansions before
            // the builder has to grow.
            System.Text.StringBuilder result = new System.Text.StringBuilder(nativeFormatString.Length + 16);
            ConverterState state = ConverterState.InMessageBlock;
            int argumentNumber = 0;
            String formatSpecification = "";

            for (int i = 0; i < nativeFormatString.Length; i++)
            {
                char c = nativeFormatString[i];
                switch (state)
                {
                    case ConverterState.InMessageBlock:
                        if (c == '%')
                        {
                            state = ConverterState.SeenPlaceHolderFlag;
                        }
                        else if (c == '{' || c == '}')
                        {
                            // Literal braces are doubled so String.Format does not read them as
                            // placeholders.
                            result.Append(c).Append(c);
                        }
                        else
                        {
                            result.Append(c);
                        }
                        break;

                    case ConverterState.SeenPlaceHolderFlag:
                        // Each escape is one character long, so the state returns to the message
                        // unless a digit starts a placeholder.
                        state = ConverterState.InMessageBlock;
                        if (c >= '1' && c <= '9')
                        {
                            // A placeholder number begins with 1 to 9; a zero in this position is
                            // the %0 terminator instead.
                            argumentNumber = c - '0';
                            state = ConverterState.InPlaceHolderBlock;
                        }
                        else if (c == '0')
                        {
                            // %0 ends the message
                            return result.ToString();
                        }
                        else if (c == 'n')
                        {
                            result.Append(Environment.NewLine);
                        }
                        else if (c == 't')
                        {
                            result.Append('\t');
                        }
                        else if (c == 'r')
                        {
                            result.Append('\r');
                        }
                        else if (c == 'b')
                        {
                            // %b is written as a single space.
                            result.Append(' ');
                        }
                        else if (c == '%' || c == '!' || c == '.' || c == ' ')
                        {
                            // %%, %!, %. and "% " produce the second character literally.
                            result.Append(c);
                        }
                        else
                        {
                            // Any other character after '%', for example "%q", rejects the whole
                            // string.
                            throw new ApplicationException(InvalidResourceStringFormat);
                        }
                        break;

                    case ConverterState.InPlaceHolderBlock:
                        if (c >= '0' && c <= '9')
                        {
                            // Digits accumulate in decimal, so "%12" is argument 12 and "%123"
                            // throws at the third digit, because 123 exceeds 99.
                            argumentNumber = argumentNumber * 10 + (c - '0');
                            if (argumentNumber > 99)
                            {
                                throw new ApplicationException(InvalidArgPlaceHolder);
                            }
                        }
                        else if (c == '!')
                        {
                            // Clears any specification left over from an earlier placeholder.
                            formatSpecification = "";
                            state = ConverterState.SeenFormatSpecificationFlag;
                        }
                        else
                        {
                            AppendPlaceHolder(result, argumentNumber, "");
                            state = ConverterState.InMessageBlock;
                            // For example, in "%1%2" the second '%' is handled again in the
                            // message state and starts the next placeholder.
                            i--; // the character belongs to the message
                        }
                        break;

                    case ConverterState.SeenFormatSpecificationFlag:
                    case ConverterState.InFormatSpecificationBlock:
                        // Characters collect until the closing '!'; "%1!!" throws because the
                        // second '!' arrives before any specification character.
                        if (c != '!')
                        {
                            formatSpecification += c;
                            state = ConverterState.InFormatSpecificationBlock;
                        }
                        else if (state == ConverterState.InFormatSpecificationBlock)
                        {
                            AppendPlaceHolder(result, argumentNumber, formatSpecification);
                            state = ConverterState.InMessageBlock;
                        }
                        else
                        {
                            throw new ApplicationException(InvalidResourceStringFormat);
                        }
                        break;
                }
            }

            // A string that ends in placeholder digits still emits that placeholder; one that ends
            // right after '%' or inside an unclosed !...! specification throws.
            if (state == ConverterState.InPlaceHolderBlock)
            {
                AppendPlaceHolder(result, argumentNumber, "");
            }
            else if (state != ConverterState.InMessageBlock)
            {
                throw new ApplicationException(InvalidResourceStringFormat);
            }
            return result.ToString();
        }

        // printf-style specifications: hexadecimal ones keep their case, the others take the argument as it is
        private static void AppendPlaceHolder(System.Text.StringBuilder result, int argumentNumber, String formatSpecification)
        {
            // FormatMessage numbers arguments from 1, and .NET numbers them from 0, so %1 becomes
            // {0}.
            result.Append('{').Append(argumentNumber - 1);
            if (formatSpecification.EndsWith("x", StringComparison.Ordinal) || formatSpecification.EndsWith("X", StringComparison.Ordinal))
            {
                // For example, "%1!08x!" becomes "{0:x}" with the width and padding dropped, and
                // "%1!d!" becomes "{0}".
                result.Append(':').Append(formatSpecification[formatSpecification.Length - 1]);
            }
            result.Append('}');
        }

        /// <summary>
        /// Every constructed instance registers this handler, so the null check and reset make sure
        /// the shared handle is freed once and the other handlers do nothing.
        /// </summary>
        public unsafe void AppDomainUnloadHandler(Object sender, EventArgs e)
        {
            if(m_umhResourceRLL != null)
            {
                Module.FreeLibrary(m_umhResourceRLL);
                // After this, GetCLRCompatibleFormatString throws LoadResourceStringFailed.
                m_umhResourceRLL = null;
            }
        }

        //
        // Private variables
        //
        private static String LoadResourceDLLFailed;
        private static String LoadResourceStringFailed;
        private static String ResourceStringNotFound;
        private static String StringConvertFailed;
        private static String InvalidArgPlaceHolder;
        private static String InvalidResourceStringFormat;
        /// <summary>
        /// Static, so every instance reads and overwrites the same handle.
        /// </summary>
        private static unsafe HINSTANCE__* m_umhResourceRLL;		// Handle to the resource DLL
    }
}
