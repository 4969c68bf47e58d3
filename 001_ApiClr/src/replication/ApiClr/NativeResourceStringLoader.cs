namespace Microsoft.SqlServer.Replication
{
	using System;

	/// <include file='doc\NativeResourceStringLoader.uex' path='docs/doc[@for="NativeResourceStringLoader"]/*' />
	internal class NativeResourceStringLoader
    {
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
                m_umhResourceRLL = null;
                throw new ApplicationException(LoadResourceDLLFailed);
            }

            if (m_umhResourceRLL == null)
            {
                throw new ApplicationException(LoadResourceDLLFailed);
            }

            // Setup the shutdown hook in case we load the resource DLL but the AppDomain unloads
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(AppDomainUnloadHandler);
        }

        public unsafe void AppDomainUnloadHandler(Object sender, EventArgs e)
        {
            if(m_umhResourceRLL != null)
            {
                Module.FreeLibrary(m_umhResourceRLL);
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
        private static unsafe HINSTANCE__* m_umhResourceRLL;		// Handle to the resource DLL
    }
}
