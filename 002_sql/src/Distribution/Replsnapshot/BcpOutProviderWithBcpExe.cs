using System.Text;
using System.Data.SqlClient;
using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Replication.Snapshot;

namespace Microsoft.SqlServer.Replication.Snapshot.SqlServer
{
    internal partial class BcpOutProviderWithBcpExe : IBcpOutProvider
    {
        SqlServerSnapshotProvider m_SnapshotProvider;

        BcpOutProviderWithBcpExe()
        { }
        public BcpOutProviderWithBcpExe(SqlServerSnapshotProvider snapshotProvider)
        {
            m_SnapshotProvider = snapshotProvider;
        }

        public void Dispose()
        {
        }
        public long BcpOut(string strBcpObjectName, string strBcpObjectOwner, 
                           string strDataFile)
        {
            return BcpOut(strBcpObjectName, strBcpObjectOwner, "", 
                          false, strDataFile, "");
        }
        public long BcpOut(string strBcpObjectName, string strBcpObjectOwner,
                           string strDataFile, string strLoadOrderingHint)
        {
            return BcpOut(strBcpObjectName, strBcpObjectOwner, "", 
                          false, strDataFile, strLoadOrderingHint);
        }
        public long BcpOut(string strBcpObjectName, string strBcpObjectOwner, 
                            string strQualifiedBaseBcpObjectName, 
                            string strDataFile, string strLoadOrderingHint)
        {
            return BcpOut(strBcpObjectName, strBcpObjectOwner, 
                            strQualifiedBaseBcpObjectName, false, 
                            strDataFile, strLoadOrderingHint);
        }
        public long BcpOut(string strBcpObjectName, string strBcpObjectOwner, 
                           bool fUnicodeConversion, string strDataFile)
        {
            return BcpOut(strBcpObjectName, strBcpObjectOwner, "", 
                           fUnicodeConversion, strDataFile, "");
        }
        public long BcpOut(string strBcpObjectName, string strBcpObjectOwner,
                           bool fUnicodeConversion, string strDataFile, 
                           string strLoadOrderingHint)
        {
            return BcpOut(strBcpObjectName, strBcpObjectOwner, "", 
                           fUnicodeConversion, strDataFile, strLoadOrderingHint);
        }
        private string FormatBCPExePath()
        {
            string strVerSpecificRootDir =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\90").GetValue("VerSpecificRootDir").ToString();

            return strVerSpecificRootDir + @"tools\binn\bcp.exe";
        }
        private string FormatBCPArguments(
                                string strBcpObjectName,
                                string strBcpObjectOwner,
                                string strBcpFilePath)
        {
            StringBuilder bcpArgumentsBuilder = new StringBuilder();


            bcpArgumentsBuilder.Append(@"""");
            bcpArgumentsBuilder.Append(m_SnapshotProvider.m_SnapshotGenerationAgent.PublisherDatabase);
            bcpArgumentsBuilder.Append(".");

            if(!Utilities.IsEmptyString(strBcpObjectOwner) )
            {
                bcpArgumentsBuilder.Append(Utilities.SquareBracketQuoteIdentifier(strBcpObjectOwner));
            }

            bcpArgumentsBuilder.Append(".");
            bcpArgumentsBuilder.Append(Utilities.SquareBracketQuoteIdentifier(strBcpObjectName));

            bcpArgumentsBuilder.Append(@"""");

            bcpArgumentsBuilder.Append(" out ");
            bcpArgumentsBuilder.Append(Utilities.DoubleQuoteIdentifier(strBcpFilePath));

            if( !(m_SnapshotProvider.IsBcpFormatNative) )
            {
                bcpArgumentsBuilder.Append(" -c");
                bcpArgumentsBuilder.Append(" -t");
                bcpArgumentsBuilder.Append(m_SnapshotProvider.m_SnapshotGenerationAgent.FieldDelimiter);
                bcpArgumentsBuilder.Append(" -r");
                bcpArgumentsBuilder.Append(m_SnapshotProvider.m_SnapshotGenerationAgent.RowDelimiter);
            }
            else
            {
                bcpArgumentsBuilder.Append(" -N");
            }

            bcpArgumentsBuilder.Append(" -S");
            bcpArgumentsBuilder.Append((string)m_SnapshotProvider.m_SnapshotGenerationAgent.m_Publisher);

            if( m_SnapshotProvider.m_SnapshotGenerationAgent.PublisherSecurityMode
                            == Microsoft.SqlServer.Replication.SecurityMode.IntegratedSecurity)
            {
                bcpArgumentsBuilder.Append(" -T");
            }
            else
            {
                bcpArgumentsBuilder.Append(" -U");
                bcpArgumentsBuilder.Append((string)m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherLogin);
                bcpArgumentsBuilder.Append(" -P");
                bcpArgumentsBuilder.Append(m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherPassword.GetUnpackedString());
            }

            return bcpArgumentsBuilder.ToString();
        }
    }
}
