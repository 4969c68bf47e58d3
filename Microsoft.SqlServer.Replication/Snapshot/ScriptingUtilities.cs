using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;

using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using static Microsoft.SqlServer.Replication.AgentCore;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal abstract partial class SmoScriptingManager : BaseScriptingManager
    {

        //
        // Common index schema option interpretation for Shiloh, Shiloh SP1, and Yukon.
        //
        protected void DoShilohCommonIndexSchemaOptionsInterpretation(Article article, Table smoTable, Array replicatedColumns)
        {

            //
            // Primary key scripting interpretation
            //
            if (ForceIncludePrimaryKeyForArticle(article) == false &&
                (article.SchemaOption & CreationScriptOptions.DriPrimaryKey) == 0)
            {

                //
                // Users turned off scripting of primary keys, so we need to
                // ignore them. Note, we won't go through the trouble of checking
                // proper parameters.
                //
                foreach (Index smoIndex in smoTable.Indexes)
                {
                    // Only primary key indexes are affected. Unique, clustered and nonclustered
                    // indexes are decided by the blocks below.
                    if (smoIndex.IndexKeyType == IndexKeyType.DriPrimaryKey)
                    {
                        smoIndex.IgnoreForScripting = true;
                    }
                }
            }
            else
            {

                //
                // Users turned on script PKs block. However, if the article
                // is a vertical partition, we need to check to make sure that
                // if we include primary keys, the primary key only contains 
                // columns in the vertical partition of the article.
                //
                if (article.VerticalPartition == true)
                {
                    // Primary keys are checked against the published columns only for vertically
                    // partitioned articles. Otherwise every primary key is scripted as is.
                    foreach (Index smoIndex in smoTable.Indexes)
                    {
                        if (smoIndex.IndexKeyType == IndexKeyType.DriPrimaryKey)
                        {
                            foreach (IndexedColumn smoPKField in smoIndex.IndexedColumns)
                            {
                                //
                                // Since we will never scripting out timestamp columns with the article,
                                // we don't want to include PKs that have timestamp columns in them
                                // We also cant have PKs on nullable columns, so we won't check for that
                                //
                                if (Array.BinarySearch(replicatedColumns, smoPKField.Name) < 0)
                                {
                                    // One message is logged for each unpublished column, so a key
                                    // with several such columns is logged several times.
                                    LogMessage(StringResources.PrimaryKeyContainsUnpublishedColumn, smoTable.Schema, smoTable.Name, smoIndex.Name, 
                                        article.Name, smoPKField.Name);
                                    // IgnoreForScripting is only ever set to true in this method.
                                    // An index excluded by one block stays excluded whatever the
                                    // later blocks decide.
                                    smoIndex.IgnoreForScripting = true;
                                }
                            }
                        }
                    }
                }
            }

            //
            // Unique key scripting interpretation.
            //
            if (ForceIncludeUniqueConstraintsForArticle(article) == false &&
                (article.SchemaOption & CreationScriptOptions.DriUniqueKeys) == 0)
            {

                //
                // Users turned off scripting of unique keys, so we need to
                // ignore them. Note, we won't go through the trouble of checking
                // proper parameters.
                //
                foreach (Index smoIndex in smoTable.Indexes)
                {
                    if (smoIndex.IndexKeyType == IndexKeyType.DriUniqueKey)
                    {
                        smoIndex.IgnoreForScripting = true;
                    }
                }
            }
            else
            {

                //
                // Users turned on script unique keys block. However, if the article
                // is a vertical partition, we need to check to make sure that
                // if we include unique keys, the unique key only contains 
                // columns in the vertical partition of the article.
                //
                if (article.VerticalPartition == true)
                {
                    foreach (Index smoIndex in smoTable.Indexes)
                    {
                        if (smoIndex.IndexKeyType == IndexKeyType.DriUniqueKey)
                        {
                            foreach (IndexedColumn smoPKField in smoIndex.IndexedColumns)
                            {
                                //
                                // Since we will never scripting out timestamp columns with the article,
                                // we don't want to include unique keys that have timestamp columns in them
                                //
                                if (Array.BinarySearch(replicatedColumns, smoPKField.Name) < 0)
                                {
                                    LogMessage(StringResources.UniqueConstraintContainsUnpublishedColumn, smoTable.Schema, smoTable.Name, smoIndex.Name,
                                        article.Name, smoPKField.Name);
                                    smoIndex.IgnoreForScripting = true;
                                }
                            }
                        }
                    }
                }
            }

            //
            // Interpretation of nonclustered index scripting option
            //
            if ((article.SchemaOption & CreationScriptOptions.NonClusteredIndexes) == 0)
            {

                foreach (Index smoIndex in smoTable.Indexes)
                {
                    // Keying on IndexKeyType.None keeps primary key and unique constraint indexes
                    // out of the nonclustered rules. Those stay governed only by their own options
                    // above.
                    if (smoIndex.IsClustered == false && smoIndex.IndexKeyType == IndexKeyType.None)
                    {
                        //
                        // We should not bother checking to see if columns in this index
                        // are replicated or not, as we pretty much ignore ALL non-clustered
                        // indexes.
                        //
                        smoIndex.IgnoreForScripting = true;
                    }
                }
            }
            else
            {

                //
                // Users turned on script nonclustered index block. However, 
                // if the article is a vertical partition, we need to check to 
                // make sure that if we include nonclustered indexes, the index 
                // only contains columns in the vertical partition of the article.
                //
                if (article.VerticalPartition == true)
                {
                    foreach (Index smoIndex in smoTable.Indexes)
                    {
                        if (smoIndex.IsClustered == false && smoIndex.IndexKeyType == IndexKeyType.None)
                        {
                            foreach (IndexedColumn smoIndexColumn in smoIndex.IndexedColumns)
                            {
                                // Same sorted-array requirement as the primary key check. A lookup
                                // that misses excludes the whole index.
                                if (Array.BinarySearch(replicatedColumns, smoIndexColumn.Name) < 0)
                                {
                                    LogMessage(StringResources.NonClusteredIndexContainsUnpublishedColumn, smoTable.Schema, smoTable.Name, smoIndex.Name,
                                        article.Name, smoIndexColumn.Name);
                                    smoIndex.IgnoreForScripting = true;
                                }
                            }
                        }
                    }
                }
            }

            //
            // Interpretation of clustered index scripting option
            //
            if ((article.SchemaOption & CreationScriptOptions.ClusteredIndexes) == 0)
            {

                //
                // Users turned off clustered index scripting.
                //
                foreach (Index smoIndex in smoTable.Indexes)
                {
                    // A clustered primary key or unique key is not touched here. Turning off
                    // clustered indexes does not remove a clustered primary key.
                    if (smoIndex.IsClustered == true && smoIndex.IndexKeyType == IndexKeyType.None)
                    {
                        //
                        // We should not bother checking to see if columns in this index
                        // are replicated or not, as we pretty much ignore ALL clustered
                        // indexes.
                        //
                        smoIndex.IgnoreForScripting = true;
                    }
                }
            }
            else
            {

                //
                // Users turned on script clustered index block. However, 
                // if the article is a vertical partition, we need to check to 
                // make sure that if we include clustered indexes, the index 
                // only contains columns in the vertical partition of the article.
                //
                if (article.VerticalPartition == true)
                {
                    foreach (Index smoIndex in smoTable.Indexes)
                    {
                        if (smoIndex.IsClustered == true && smoIndex.IndexKeyType == IndexKeyType.None)
                        {
                            foreach (IndexedColumn smoCLField in smoIndex.IndexedColumns)
                            {
                                if (Array.BinarySearch(replicatedColumns, smoCLField.Name) < 0)
                                {
                                    LogMessage(StringResources.ClusteredIndexContainsUnpublishedColumn, smoTable.Schema, smoTable.Name, smoIndex.Name, 
                                        article.Name, smoCLField.Name);
                                    smoIndex.IgnoreForScripting = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Statistics are scripted with NonClusteredIndexes forced on, then the caller's setting is
        /// put back. The shared Scripter options are left as they were found for the index
        /// scripting that follows.
        /// </summary>
        protected void ScriptStatistics(Scripter scripter, StatisticCollection statisticCollection)
        {
            // Since the statistics are the nonclustered indexes, we want to script them out until 
            // we have finished with the statistics. But, because only some of the indexes are 
            // enabled for replication, we have to place back the original setting.
            //
            if (statisticCollection.Count > 0)
            {
                // An empty collection skips the whole block, so the options are never changed in
                // that case.
                bool originalAllSetting = scripter.Options.NonClusteredIndexes;
                scripter.Options.NonClusteredIndexes = true;


                // Build the statistic array.
                //
                SqlSmoObject[] smoStatistics = new SqlSmoObject[statisticCollection.Count];
                // The collection is copied into an array because ScriptWithList takes an array of
                // SqlSmoObject.
                int i = 0;
                foreach (Statistic st in statisticCollection)
                {
                    smoStatistics[i] = st;
                    i++;
                }
                scripter.ScriptWithList(smoStatistics);

                // Restore only happens after ScriptWithList returns normally. If it throws, the
                // Scripter keeps NonClusteredIndexes set to true.
                scripter.Options.NonClusteredIndexes = originalAllSetting;
            }
        }

        //
        // Columns that are referenced in check constraints need to be finely examined. 
        // If a check constraint references columns not in the article, it has to be ignored.
        //
        private void SetupGetCheckConstraintDependenciesCommand(out SqlCommand command)
        {
            // This runs on the publisher connection. The constraint name comes from
            // m_CurrentCheckConstraintColumnsAnalysisParameters, which must be filled in before
            // the command is executed.
            command = new SqlCommand("sp_depends", m_SqlServerSnapshotProvider.PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;
            SqlParameter objParam = command.Parameters.Add("@objname", SqlDbType.NVarChar, 517);
            // The name is square-bracket quoted and schema-qualified, so a constraint name
            // containing dots or spaces still resolves to a single object.
            objParam.Value = Utilities.GetSquareBracketQuotedQualifiedName(m_CurrentCheckConstraintColumnsAnalysisParameters.smoCheck.Name, m_CurrentCheckConstraintColumnsAnalysisParameters.baseTableSchema);
        }

        private void ProcessCheckConstraintsDependencies(SqlDataReader dataReader)
        {
            // This must produce the same "schema.table" form that sp_depends returns in its first
            // column. The comparison below is exact.
            string fullyQualifiedBaseTableName = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", 
                m_CurrentCheckConstraintColumnsAnalysisParameters.baseTableSchema, 
                m_CurrentCheckConstraintColumnsAnalysisParameters.baseTableName);
            string column;

            while (dataReader.Read())
            {

                //
                // The first column of sp_depends will contain the fully
                // qualifed base table, if it has the check constraint in it. 
                //
                if (String.Compare(fullyQualifiedBaseTableName, dataReader.GetString(0), false, CultureInfo.InvariantCulture) == 0)
                {

                    //
                    // If we get a column name, that means we already have a
                    // dependency. 
                    //
                    column = Utilities.OnNullSqlStringMapToNull(dataReader.GetSqlString(4));
                    // A NULL or empty column in the fifth field is skipped. Only named columns
                    // that are missing from the sorted published list exclude the constraint.
                    if (!Utilities.IsEmptyString(column) && Array.BinarySearch(m_CurrentCheckConstraintColumnsAnalysisParameters.sortedReplicatedColumns, column) < 0)
                    {

                        //
                        // Some column that this check references has not been
                        // replicated. Fail out for this check constraint.
                        //
                        LogMessage(StringResources.CheckConstraintReferencesUnpublishedColumn, 
                            m_CurrentCheckConstraintColumnsAnalysisParameters.baseTableSchema, 
                            m_CurrentCheckConstraintColumnsAnalysisParameters.baseTableName, 
                            m_CurrentCheckConstraintColumnsAnalysisParameters.smoCheck.Name, 
                            m_CurrentCheckConstraintColumnsAnalysisParameters.article.Name, 
                            column);
                        // The constraint stays excluded even if later rows name published columns,
                        // because the flag is never reset here.
                        m_CurrentCheckConstraintColumnsAnalysisParameters.smoCheck.IgnoreForScripting = true;
                    }
                }
            }

            // Remaining results are consumed so the publisher connection can be reused by the next
            // command.
            Utilities.DrainResults(dataReader);
        }

        private void CheckIfCheckConstraintReferencesUnpublishedColumns(Check smoCheck)
        {

            //
            // We only need to go through checking if the publisher is Shiloh or later
            //
            if (m_SqlServerSnapshotProvider.PublisherVersionIsShilohPlus)
            {
                // The setup and result delegates take no arguments and read this shared field. It
                // has to be assigned before ExecuteWithOptionalResults runs, and one analysis must
                // finish before the next begins.
                m_CurrentCheckConstraintColumnsAnalysisParameters.smoCheck = smoCheck;
                m_SnapshotProvider.ExecuteWithOptionalResults(
                    new CommandSetupDelegate(SetupGetCheckConstraintDependenciesCommand),
                    new ProcessResultsDelegate(ProcessCheckConstraintsDependencies));
            }
        }
    }
}
