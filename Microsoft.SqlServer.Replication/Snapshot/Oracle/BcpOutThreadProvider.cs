using System; 
using System.Globalization;

namespace Microsoft.SqlServer.Replication.Snapshot.Oracle
{
	/// <summary>
	/// This class implements the main methods used by the multi-threaded snapshot agent for replication Oracle BCP Out generation.
	/// </summary>
	internal class BcpOutThreadProvider : BaseWorkerThreadProvider
	{
		#region main thread variables

		/// <summary>Backpointer to the OracleSnapshotProvider that instantiated me.</summary>
		protected OracleSnapshotProvider m_SnapshotProvider;

		#endregion
		#region individual worker thread variables

		private BcpOutProvider m_BcpOutProvider;
		#endregion

		/// <summary>This constructor is provided for sub-class implementations.</summary>
		protected BcpOutThreadProvider()
		{
			// hide the default constructor
			// but make it available to my subclass

		}
		/// <summary>
		/// This constructor is used by the OracleSnapshotProvider to instantiate a BcpOutThreadProvider.
		/// </summary>
		/// <param name="snapshotProvider">Backpointer to the OracleSnapshotProvider.</param>
		public BcpOutThreadProvider( OracleSnapshotProvider snapshotProvider )
		{
			m_SnapshotProvider = snapshotProvider;

			// These arguments match OracleSnapshotProvider.Connect; keep the two in step so worker
			// and main-thread connections behave alike.
			m_BcpOutProvider = new BcpOutProvider(
				"Snapshot Agent BCP Connection",
				"Microsoft SQL Server Replication Snapshot Agent",
				System.Environment.MachineName,
				snapshotProvider.m_SnapshotGenerationAgent.Publisher,
				snapshotProvider.m_SnapshotGenerationAgent.PublisherLogin,
				snapshotProvider.m_SnapshotGenerationAgent.m_PublisherPassword.GetUnpackedString(),
				snapshotProvider.m_SnapshotGenerationAgent.RowDelimiter,
				snapshotProvider.m_SnapshotGenerationAgent.FieldDelimiter,
				OracleSnapshotProvider.MapInitialSyncTypeToNativeByteValue(
					snapshotProvider.Publication.InitialSyncType),
				true, // true == defaults OCI Query Processor prefetch count from 1 to 3;
				// see CPPOciRowBuffer::BindColumns in oleds.dll
				"QUERYOUT");
		}

		/// <summary>
		/// Log the message given by the resource string with the given argument list
		/// </summary>
		/// <param name="taggedStringResource">Message Resource String</param>
		/// <param name="argumentList">List of arguments in the message's format string</param>
		private void LogMessage( TaggedStringResource taggedStringResource, params object[] argumentList )
		{
			AgentCore.LogMessage( taggedStringResource, argumentList );
		}
		/// <summary>
		/// Log the message given by the resource string with the given argument list
		/// </summary>
		/// <param name="stringResource">Message Resource String</param>
		/// <param name="argumentList">List of arguments in the message's format string</param>
		private void LogMessage(
			long deliveredCommands,
			int duration, TaggedStringResource stringResource,
			params object[] argumentList )
		{
			m_SnapshotProvider.LogMessage( deliveredCommands, duration, stringResource, argumentList );
		}

		/// <summary>
		/// Retrieves a ProgressTracker instance from the InitialSync Instance
		/// </summary>
		private ProgressTracker ProgressTracker
		{
			get
			{
				return m_SnapshotProvider.ProgressTracker;
			}
		}

		// implementation of WorkerThreadProvider interface
		public override void DoWork( WorkItem workItem )
		{			
			// Work items come from WorkItemEnumerator; any other WorkItem type makes this cast
			// throw InvalidCastException.
			OracleSnapshotProvider.HeterogeneousArticle article = 
				( ( BcpOutWorkItem ) workItem ).Article;

			String bcpFileName = m_SnapshotProvider.ConstructArticleFilePath(
				article,
				".bcp" );

			// This is the row count requested from each FetchOut call, and the threshold for
			// logging progress.
			int articleRowsInBatch = m_SnapshotProvider.m_SnapshotGenerationAgent.BcpBatchSize;
			int articleBatchRowCount = 0;
			int articleTotalRowCount = 0;

			LogMessage( StringResources.INITSYNC_BEGINBCP, article.Name );

			// start recording performance
			PerformanceTimer timer = m_SnapshotProvider.PerformanceTimerRepository
				.CreatePerformanceTimer( new string[2] {
												String.Format(CultureInfo.InvariantCulture,"Article:{0}",article.Name),
												"Bcp File Generation"},
					 "rows" );

			// An exception inside propagates after the finally block. In that case the timer stop,
			// completion log and ProcessGeneratedFile below run only after the whole file has been
			// fetched.
			try
			{
				// look for cancellation requests
				LogMessage( StringResources.OciBcpQueryout, article.QueryoutCommand );

				// Registering before Init lets a cancellation request reach both Init and the
				// fetch loop; the finally block clears the registration for this thread.
				CancellableOperationStore.SetCurrentThreadCancellableOperation(
					m_BcpOutProvider );

				// fetch the dump to the bcp file
				m_BcpOutProvider.Init( article.QueryoutCommand, bcpFileName );
				do
				{

					// The loop ends only on a fetch of zero rows. With a batch size of 1000 and
					// 2500 rows, the fetches return 1000, 1000, 500 and 0, for a total of 2500.
					articleBatchRowCount = m_BcpOutProvider.FetchOut( articleRowsInBatch );							
					articleTotalRowCount = articleTotalRowCount + articleBatchRowCount;
		
					// Progress is logged only for full batches: twice in the 2500-row example,
					// never for the 500-row tail.
					if ( articleBatchRowCount >= articleRowsInBatch )
					{
						LogMessage(
							StringResources.BcpOutProgress,
							articleBatchRowCount, 
							article.SyncObjectQualifiedName, 
							articleTotalRowCount );
					}
				}
				while ( articleBatchRowCount > 0 );
			}
			finally
			{
				// Close runs even when Init or FetchOut throws, and before the cancellation
				// registration is cleared.
				m_BcpOutProvider.Close();
				// stop looking for cancellation requests
				CancellableOperationStore.ResetCurrentThreadCancellableOperation();				
			}

			// stop recording
			timer.Stop( articleTotalRowCount );
			
			// init seconds
			LogMessage(
				articleTotalRowCount, timer.Duration.Seconds,
				StringResources.INITSYNC_BCP,
				article.Name, articleTotalRowCount );

			// send status message
			m_SnapshotProvider.ProcessGeneratedFile( 
				new string [3] { 
								 String.Format(CultureInfo.InvariantCulture,"Article:{0}",article.Name),
								 "Bcp File Generation",
								 "Post File Generation Processing"},
				bcpFileName, 
				this.ProgressTracker.CreateTaskCompletionDelegate( 
					article.Name, 
					TaskID.INITSYNC_TASK_BCPGEN ) );
		}
		/// <summary>
		/// The main-thread subclass also builds a BcpOutProvider through the public base
		/// constructor, so this disposes that one too.
		/// </summary>
		public override void Dispose()
		{
			m_BcpOutProvider.Dispose();
		}
		public override AgentCore AgentCore
		{
			get
			{
				// LogMessage routes through this agent, so messages from workers land in the
				// snapshot agent's log.
				return m_SnapshotProvider.m_SnapshotGenerationAgent;
			}
		}
	}

}
