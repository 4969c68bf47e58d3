/*
 * Work items that bulk-copy the incremental contents of an article to a file and then pass the
 * file on for processing. IncrementalContentsBcpOutWorkItem fixes the order of steps in DoWork.
 * Its two subclasses differ only in which begin and end messages they log.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Security.Cryptography;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal abstract class IncrementalContentsBcpOutWorkItem : BaseContentsBcpOutWorkItem
    {
        /// <summary>
        /// Used only as the argument of the begin and end log messages; the bulk copy itself uses
        /// the base class's object name, owner and path.
        /// </summary>
        private String m_strArticleName;

        protected IncrementalContentsBcpOutWorkItem()
          : base()
        {
        }

        protected IncrementalContentsBcpOutWorkItem(String strContentsBcpObjectName,
                String strContentsBcpObjectOwner,
                String strBcpFilePath,
                String strArticleName)
          : base(strContentsBcpObjectName, strContentsBcpObjectOwner, strBcpFilePath)
        {
            m_strArticleName = strArticleName;
        }

        /// <summary>
        /// Logs the begin message, runs the copy through DoBcpOut so RowsProcessed is set, logs the
        /// end message, then hands the file on. If the copy throws, neither the end message nor the
        /// file hand-off happens.
        /// </summary>
        public override void DoWork(MergeSnapshotProvider snapshotProvider, IBcpOutProvider bcpOutProvider)
        {
            snapshotProvider.LogMessage(BeginBcpStringResource, m_strArticleName);

            this.DoBcpOut(bcpOutProvider);

            snapshotProvider.LogMessage(EndBcpStringResource, m_strArticleName);

            // Hand the generated bcp file over to the snapshot provider for processing.

            snapshotProvider.ProcessGeneratedFile(new SnapshotFileProcessor.WorkItem(BcpFilePath));
        }
    }

    internal class PreYukonIncrementalContentsBcpOutWorkItem : IncrementalContentsBcpOutWorkItem
    {
        private PreYukonIncrementalContentsBcpOutWorkItem()
          : base()
        {
        }

        public PreYukonIncrementalContentsBcpOutWorkItem(String strContentsBcpObjectName,
                String strContentsBcpObjectOwner,
                String strBcpFilePath,
                String strArticleName)
          : base(strContentsBcpObjectName, strContentsBcpObjectOwner, strBcpFilePath, strArticleName)
        {
        }

        /// <summary>
        /// The only behaviour this class adds is this pair of message resources, read by the
        /// inherited DoWork.
        /// </summary>
        protected override TaggedStringResource BeginBcpStringResource
        {
            get
            {
                return StringResources.BulkCopyingOutIncrementalContentsPreYukon;
            }
        }

        protected override TaggedStringResource EndBcpStringResource
        {
            get
            {
                return StringResources.BulkCopiedOutIncrementalContentsPreYukon;
            }
        }
    }

    internal class YukonForAllIncrementalContentsBcpOutWorkItem : IncrementalContentsBcpOutWorkItem
    {
        private YukonForAllIncrementalContentsBcpOutWorkItem()
          : base()
        {
        }

        public YukonForAllIncrementalContentsBcpOutWorkItem(String strContentsBcpObjectName,
                String strContentsBcpObjectOwner,
                String strBcpFilePath,
                String strArticleName)
          : base(strContentsBcpObjectName, strContentsBcpObjectOwner, strBcpFilePath, strArticleName)
        {
        }

        /// <summary>
        /// Same as the PreYukon class except for which resource pair is logged.
        /// </summary>
        protected override TaggedStringResource BeginBcpStringResource
        {
            get
            {
                return StringResources.BulkCopyingOutIncrementalContentsYukonForAll;
            }
        }

        protected override TaggedStringResource EndBcpStringResource
        {
            get
            {
                return StringResources.BulkCopiedOutIncrementalContentsYukonForAll;
            }
        }
    }
}
