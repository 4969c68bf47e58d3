/*
 * Base for work items that bulk-copy a named, owner-qualified database object out to a file. A
 * derived class's DoWork calls DoBcpOut with an IBcpOutProvider. That call exports the object held
 * in the name and owner fields to m_strBcpFilePath and keeps the returned row count for
 * RowsProcessed. Derived classes also supply the begin and end message resources used around the
 * copy.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Security.Cryptography;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal abstract class BaseContentsBcpOutWorkItem : WorkItem
    {
        //
        // The data members.
        //

        private String m_strContentsBcpObjectName;
        private String m_strContentsBcpObjectOwner;

        protected String m_strBcpFilePath;
        private long m_RowsProcessed;

        //
        // The constructors.
        //

        protected BaseContentsBcpOutWorkItem()
          : base()
        {
        }

        /// <summary>
        /// Values are stored as given, with no null checks; the parameterless constructor leaves
        /// all three null.
        /// </summary>
        protected BaseContentsBcpOutWorkItem(String strContentsBcpObjectName, String strContentsBcpObjectOwner, String strBcpFilePath)
        {
            m_strContentsBcpObjectName = strContentsBcpObjectName;
            m_strContentsBcpObjectOwner = strContentsBcpObjectOwner;
            m_strBcpFilePath = strBcpFilePath;
        }

        /// <summary>
        /// Stays 0 until DoBcpOut has run, then holds whatever count the provider returned.
        /// </summary>
        public long RowsProcessed
        {
            get
            {
                return m_RowsProcessed;
            }
        }

        public String BcpFilePath
        {
            get
            {
                return m_strBcpFilePath;
            }
        }

        public String BcpObjectName
        {
            get
            {
                return m_strContentsBcpObjectName;
            }
        }

        public String BcpObjectOwner
        {
            get
            {
                return m_strContentsBcpObjectOwner;
            }
        }

        protected void DoBcpOut(IBcpOutProvider bcpOutProvider)
        {
            m_RowsProcessed = bcpOutProvider.BcpOut(m_strContentsBcpObjectName, m_strContentsBcpObjectOwner, m_strBcpFilePath);
        }

        public abstract void DoWork(MergeSnapshotProvider snapshotProvider, IBcpOutProvider bcpOutProvider);
        protected abstract TaggedStringResource BeginBcpStringResource
        {
            get;
        }

        protected abstract TaggedStringResource EndBcpStringResource
        {
            get;
        }
    }
}
