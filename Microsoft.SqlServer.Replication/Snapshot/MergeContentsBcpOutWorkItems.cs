/*
 * Defines bulk-copy-out work items for snapshot generation, where each concrete class only chooses
 * the pair of log messages written around its copy. The incremental-contents and
 * incremental-filters items inherit all copying behaviour from their base and differ only in those
 * messages. The merge-contents items share one abstract base. Its DoWork logs a begin message,
 * runs DoBcpOut, logs an end message and then, in multi-part mode, signals an event. Other threads
 * blocked in WaitForBcpDone resume once that event is signalled. SwitchToSingletonMode must be
 * called before DoWork for it to change the file path, the message text and the signalling.
 */
namespace Microsoft.SqlServer.Replication.Snapshot
{
	using System;
	using System.Data.SqlTypes;
	using System.Data.SqlClient;
	using System.Globalization;
	using System.Runtime.CompilerServices;
	using System.Security.Cryptography;
	using System.Text;
	using System.Threading;
	using Utilities = Microsoft.SqlServer.Replication.Utilities;
	using MSReplication = Microsoft.SqlServer.Replication;
	using Microsoft.SqlServer.Server;
	using StringBuilder = System.Text.StringBuilder;

	/// <summary>
	/// Incremental contents item whose only difference from its siblings is the resource pair it
	/// reports through the two overridden properties.
	/// </summary>
	class YukonForGlobalIncrementalContentsBcpOutWorkItem : IncrementalContentsBcpOutWorkItem
	{
		//	Disable the default constructor
		private YukonForGlobalIncrementalContentsBcpOutWorkItem()
		{
		}

		public YukonForGlobalIncrementalContentsBcpOutWorkItem(
			string strContentsBcpObjectName,
			string strContentsBcpObjectOwner,
			string strBcpFilePath,
			string strArticleName) : base(strContentsBcpObjectName, strContentsBcpObjectOwner, strBcpFilePath, strArticleName)
		{
		}

		protected override TaggedStringResource BeginBcpStringResource
		{
			get
			{
				return StringResources.BulkCopyingOutIncrementalContentsYukonForGlobal;
			}
		}

		protected override TaggedStringResource EndBcpStringResource
		{
			get
			{
				return StringResources.BulkCopiedOutIncrementalContentsYukonForGlobal;
			}
		}
	}

	class YukonForLightweightIncrementalContentsBcpOutWorkItem : IncrementalContentsBcpOutWorkItem
	{
		//	Disable the default constructor
		private YukonForLightweightIncrementalContentsBcpOutWorkItem()
		{
		}

		public YukonForLightweightIncrementalContentsBcpOutWorkItem(
			string strContentsBcpObjectName,
			string strContentsBcpObjectOwner,
			string strBcpFilePath,
			string strArticleName) : base(strContentsBcpObjectName, strContentsBcpObjectOwner, strBcpFilePath, strArticleName)
		{
		}

		protected override TaggedStringResource BeginBcpStringResource
		{
			get
			{
				return StringResources.BulkCopyingOutIncrementalContentsForLightweight;
			}
		}

		protected override TaggedStringResource EndBcpStringResource
		{
			get
			{
				return StringResources.BulkCopiedOutIncrementalContentsForLightweight;
			}
		}
	}

	/// <summary>
	/// Filters items reuse the incremental contents base, passing filter object name and owner
	/// where contents names are expected.
	/// </summary>
	class PreYukonIncrementalFiltersBcpOutWorkItem : IncrementalContentsBcpOutWorkItem
	{
		//	Disable the default constructor
		private PreYukonIncrementalFiltersBcpOutWorkItem()
		{
		}

		public PreYukonIncrementalFiltersBcpOutWorkItem(
			string strFiltersBcpObjectName,
			string strFiltersBcpObjectOwner,
			string strBcpFilePath,
			string strArticleName) : base(strFiltersBcpObjectName, strFiltersBcpObjectOwner, strBcpFilePath, strArticleName)
		{
		}

		protected override TaggedStringResource BeginBcpStringResource
		{
			get
			{
				return StringResources.BulkCopyingOutIncrementalFiltersPreYukon;
			}
		}

		protected override TaggedStringResource EndBcpStringResource
		{
			get
			{
				return StringResources.BulkCopiedOutIncrementalFiltersPreYukon;
			}
		}
	}

	class YukonIncrementalFiltersBcpOutWorkItem : IncrementalContentsBcpOutWorkItem
	{
		//	Disable the default constructor
		private YukonIncrementalFiltersBcpOutWorkItem()
		{
		}

		public YukonIncrementalFiltersBcpOutWorkItem(
			string strFiltersBcpObjectName,
			string strFiltersBcpObjectOwner,
			string strBcpFilePath,
			string strArticleName) : base(strFiltersBcpObjectName, strFiltersBcpObjectOwner, strBcpFilePath, strArticleName)
		{
		}

		protected override TaggedStringResource BeginBcpStringResource
		{
			get
			{
				return StringResources.BulkCopyingOutIncrementalFiltersYukon;
			}
		}

		protected override TaggedStringResource EndBcpStringResource
		{
			get
			{
				return StringResources.BulkCopiedOutIncrementalFiltersYukon;
			}
		}
	}

	/// <summary>
	/// Base for merge contents items that may be split into numbered parts; subclasses supply only
	/// the begin and end messages used by DoWork.
	/// </summary>
	abstract class MergeContentsBcpOutWorkItem : BaseContentsBcpOutWorkItem
	{
		/// <summary>
		/// Formatted into both log messages unless singleton mode is on, so the log shows which
		/// part was copied.
		/// </summary>
		private int m_PartNumber;
		/// <summary>
		/// Manual-reset, so once set it stays set and every waiter, including one that calls
		/// WaitForBcpDone after completion, returns at once.
		/// </summary>
		private ManualResetEvent m_BcpDoneEvent; 
		/// <summary>
		/// When true, DoWork drops the part number from messages and never sets the done event.
		/// </summary>
		private bool m_SingletonMode = false;

		//	Disable the default constructor
		protected MergeContentsBcpOutWorkItem()
		{
		}

		protected MergeContentsBcpOutWorkItem(
			string strContentsBcpObjectName,
			string strContentsBcpObjectOwner,
			string strBcpFilePath,
			int partNumber
			) : base(strContentsBcpObjectName, strContentsBcpObjectOwner, strBcpFilePath)
		{
			m_PartNumber = partNumber;
			// Starts unsignalled so WaitForBcpDone blocks until this item's DoWork has finished
			// its copy.
			m_BcpDoneEvent = new ManualResetEvent(false);
		}

		public override void DoWork(MergeSnapshotProvider snapshotProvider, IBcpOutProvider bcpOutProvider)
		{
			string strPartNumber;

			// For example, part 3 formats StringResources.PartNumber with 3 using the current
			// culture, and both messages receive the result.
			if (!m_SingletonMode)
			{
				strPartNumber = String.Format(CultureInfo.CurrentCulture, StringResources.PartNumber, m_PartNumber);
			}
			else
			{
				// An empty argument leaves the messages without any part text for a single unsplit
				// file.
				strPartNumber = "";
			}

			// Begin message, copy, end message run in this order on the calling thread. If
			// DoBcpOut throws, the end message and the Set below are skipped, so waiters stay
			// blocked.
			snapshotProvider.LogMessage(this.BeginBcpStringResource, strPartNumber);
			this.DoBcpOut(bcpOutProvider);
			snapshotProvider.LogMessage(this.EndBcpStringResource, strPartNumber);

			if (!m_SingletonMode)
			{
				// Signalled only after the copy returns, so a waiter may rely on the file being
				// complete.
				m_BcpDoneEvent.Set();
			}
		}

		/// <summary>
		/// Redirects output to the given path and switches off part numbering. WaitForBcpDone must
		/// not then be used, because DoWork will never set the event.
		/// </summary>
		public void SwitchToSingletonMode(string strContentsBcpFilePath)
		{
			m_SingletonMode = true;
			// Overwrites the inherited path set by the constructor, so the copy writes to the new
			// file.
			m_strBcpFilePath = strContentsBcpFilePath;
		}

		/// <summary>
		/// Blocks the caller until DoWork completes in multi-part mode; there is no timeout.
		/// </summary>
		public void WaitForBcpDone()
		{
			m_BcpDoneEvent.WaitOne();
		}
	}

	/// <summary>
	/// Merge contents item that only selects its begin and end messages; splitting and signalling
	/// come from the base.
	/// </summary>
	class PreYukonMergeContentsBcpWorkItem : MergeContentsBcpOutWorkItem
	{
		//	Disable the default constructor
		private PreYukonMergeContentsBcpWorkItem()
		{
		}

		public PreYukonMergeContentsBcpWorkItem(
			string strContentsBcpObjectName,
			string strContentsBcpObjectOwner,
			string strBcpFilePath,
			int partNumber) : base(strContentsBcpObjectName, strContentsBcpObjectOwner, strBcpFilePath, partNumber)
		{
		}

		protected override TaggedStringResource BeginBcpStringResource
		{
			get
			{
				return StringResources.BulkCopyingOutMergeContentsPreYukon;
			}
		}

		protected override TaggedStringResource EndBcpStringResource
		{
			get
			{
				return StringResources.BulkCopiedOutMergeContentsPreYukon;
			}
		}
	}

	/// <summary>
	/// Same as the other merge items except for the resource pair returned below.
	/// </summary>
	class YukonForAllMergeContentsBcpWorkItem : MergeContentsBcpOutWorkItem
	{
		//	Disable the default constructor
		private YukonForAllMergeContentsBcpWorkItem()
		{
		}

		public YukonForAllMergeContentsBcpWorkItem(
			string strContentsBcpObjectName,
			string strContentsBcpObjectOwner,
			string strBcpFilePath,
			int partNumber) : base(strContentsBcpObjectName, strContentsBcpObjectOwner, strBcpFilePath, partNumber)
		{
		}

		protected override TaggedStringResource BeginBcpStringResource
		{
			get
			{
				return StringResources.BulkCopyingOutMergeContentsYukonForAll;
			}
		}

		protected override TaggedStringResource EndBcpStringResource
		{
			get
			{
				return StringResources.BulkCopiedOutMergeContentsYukonForAll;
			}
		}
	}

	/// <summary>
	/// Differs from its siblings only in the messages logged around the copy.
	/// </summary>
	class YukonForGlobalMergeContentsBcpWorkItem : MergeContentsBcpOutWorkItem
	{
		//	Disable the default constructor
		private YukonForGlobalMergeContentsBcpWorkItem()
		{
		}

		public YukonForGlobalMergeContentsBcpWorkItem(
			string strContentsBcpObjectName,
			string strContentsBcpObjectOwner,
			string strBcpFilePath,
			int partNumber) : base(strContentsBcpObjectName, strContentsBcpObjectOwner, strBcpFilePath, partNumber)
		{
		}

		protected override TaggedStringResource BeginBcpStringResource
		{
			get
			{
				return StringResources.BulkCopyingOutMergeContentsYukonForGlobal;
			}
		}

		protected override TaggedStringResource EndBcpStringResource
		{
			get
			{
				return StringResources.BulkCopiedOutMergeContentsYukonForGlobal;
			}
		}
	}

	/// <summary>
	/// Last merge variant; like the others, it only overrides the two message properties used by
	/// DoWork.
	/// </summary>
	class YukonForLightweightMergeContentsBcpWorkItem : MergeContentsBcpOutWorkItem
	{
		//	Disable the default constructor
		private YukonForLightweightMergeContentsBcpWorkItem()
		{
		}

		public YukonForLightweightMergeContentsBcpWorkItem(
			string strContentsBcpObjectName,
			string strContentsBcpObjectOwner,
			string strBcpFilePath,
			int partNumber) : base(strContentsBcpObjectName, strContentsBcpObjectOwner, strBcpFilePath, partNumber)
		{
		}

		protected override TaggedStringResource BeginBcpStringResource
		{
			get
			{
				return StringResources.BulkCopyingOutMergeContentsForLightweight;
			}
		}

		protected override TaggedStringResource EndBcpStringResource
		{
			get
			{
				return StringResources.BulkCopiedOutMergeContentsForLightweight;
			}
		}
	}
}
