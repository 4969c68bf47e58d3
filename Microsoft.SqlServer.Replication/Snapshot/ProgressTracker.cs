/*
 * Turns a per-article task workload table into a running percentage and passes it to the snapshot
 * agent. The constructor reads the rows from a SqlDataReader. A row with the PseudoTaskWORKLOAD ID
 * sets the total workload; every other row is stored under a key built from its article and task
 * ID. Each completion report looks up that key, adds the task's load to the running progress and
 * sends the resulting percentage to the agent's UpdateProgress. WorkItemDelegateFactory binds an
 * article and task ID into a parameterless delegate, so another component can report the
 * completion later.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    class ProgressTracker
    {
        /// <summary>
        /// Built with the parameterless constructor, so its table is empty and it has no agent.
        /// Every lookup in ReportTaskCompletion misses, so reports are ignored and UpdateProgress
        /// is never called.
        /// </summary>
        internal static ProgressTracker          EmptyProgressTracker     = new ProgressTracker();

        /// <summary>
        /// Maps article text plus the task ID's string form to a boxed long workload. A duplicate
        /// key from the reader overwrites the earlier entry.
        /// </summary>
        Hashtable                                     m_htTaskLoadBreakdown;

        /// <summary>
        /// The denominator of the percentage; set from the PseudoTaskWORKLOAD row, and if several
        /// such rows exist the last one read wins.
        /// </summary>
        long                                    m_TotalPseudoWorkLoad;
        long                                    m_CurrentProgress;

        SnapshotGenerationAgent            m_SnapshotGenerationAgent;

        internal class WorkItemDelegateFactory
        {
            /// <summary>
            /// Holds the article and task ID so the delegate can carry them without parameters.
            /// Each Delegate read returns a new delegate instance bound to this factory.
            /// </summary>
            private ProgressTracker m_ProgressTracker;
            private string m_strArticle;
            private TaskID m_TaskID;

            WorkItemDelegateFactory()
            {
            }

            public WorkItemDelegateFactory(ProgressTracker progressTracker,
                                           string strArticle,
                                           TaskID taskID)
            {
                if(progressTracker == null)
                    throw new ArgumentNullException("progressTracker");

                if(strArticle == null)
                    throw new ArgumentNullException("strArticle");

                m_ProgressTracker = progressTracker;

                m_strArticle = strArticle;

                m_TaskID = taskID;
            }

            public void ReportTaskCompletion()
            {
                m_ProgressTracker.ReportTaskCompletion(m_strArticle, m_TaskID);
            }

            public Utilities.WorkItemDelegate Delegate
            {
                get
                {
                    return new Utilities.WorkItemDelegate(ReportTaskCompletion);
                }
            }

        } //ProgressTracker.WorkItemDelegateFactory

        public ProgressTracker()
        {
            m_htTaskLoadBreakdown = new Hashtable(1);
        }

        public ProgressTracker(SqlDataReader dataReader,
                               SnapshotGenerationAgent snapshotGenerationAgent)
        {
            if(dataReader == null)
                throw new System.ArgumentNullException("dataReader");

            if(snapshotGenerationAgent == null)
                throw new System.ArgumentNullException("snapshotGenerationAgent");

            m_SnapshotGenerationAgent = snapshotGenerationAgent;

            m_CurrentProgress = 0;

            m_htTaskLoadBreakdown = new Hashtable();

            // Reads column 0 as the article, column 1 as the task ID and column 2 as the workload.
            // The workload is widened to long so that the unboxing in ReportTaskCompletion matches
            // the stored type.
            while(dataReader.Read())
            {
                string strMapKey;

                string strArticle = Utilities.OnNullSqlStringMapToEmptyString
                                                (dataReader.GetSqlString(0));

                TaskID taskID      =  (TaskID) dataReader.GetInt32(1);
                long taskWorkLoad  =           dataReader.GetInt32(2);

                if(taskID == TaskID.PseudoTaskWORKLOAD)
                {
                    m_TotalPseudoWorkLoad = taskWorkLoad;
                }
                else
                {
                    // Uses the same key format as ReportTaskCompletion. The overloads that take no
                    // article use "", so they match rows whose article column yields an empty
                    // string.
                    strMapKey = strArticle + taskID.ToString(CultureInfo.InvariantCulture);

                    m_htTaskLoadBreakdown[strMapKey] = taskWorkLoad;
                }
            }
        }

        public void ReportTaskCompletion(TaskID taskID)
        {
            ReportTaskCompletion("",  taskID);
        }

        /// <summary>
        /// Task IDs with no table entry are ignored. Each call recomputes the percentage from the
        /// accumulated progress and sends it to the agent.
        /// </summary>
        public void ReportTaskCompletion(string strArticle, TaskID taskID)
        {
            string strMapKey = strArticle + taskID.ToString(CultureInfo.InvariantCulture);

            object objTaskLoad = m_htTaskLoadBreakdown[strMapKey];

            if(objTaskLoad != null)
            {
                long taskLoad = (long)objTaskLoad;    //unboxing may throw a InvalidCastException

                // Keeps progress below the total, so the reported percentage stays under 100.
                // Example: with a total of 200 and progress of 150, a load of 40 gives 190 and
                // reports 95. A load of 60 would reach 210, so progress stays at 150 and 75 is
                // reported again.
                if(taskLoad + m_CurrentProgress < m_TotalPseudoWorkLoad)
                {
                    m_CurrentProgress += taskLoad;
                }

                byte percentCompleted = (byte)
                    (m_CurrentProgress* 100/m_TotalPseudoWorkLoad);

                m_SnapshotGenerationAgent.UpdateProgress(percentCompleted);
            }
        }

        public Utilities.WorkItemDelegate CreateTaskCompletionDelegate(TaskID taskID)
        {
            return CreateTaskCompletionDelegate("", taskID);
        }

        public Utilities.WorkItemDelegate CreateTaskCompletionDelegate(string strArticle, TaskID taskID)
        {
            return new WorkItemDelegateFactory(this, strArticle, taskID).Delegate;
        }

    } //class ProgressTracker
}//namespace Microsoft.SqlServer.Replication.Snapshot
