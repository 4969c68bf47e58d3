/*
 * Builds the SMO-based pieces of snapshot schema scripting that are shared by derived scripting
 * managers, reading and writing its state through the snapshot provider passed to the constructor.
 * Articles are turned into SMO URNs, resolved against the SMO server, and grouped by URN so that
 * several articles over one source object share a key. Objects published outside articles are
 * scripted into a .sch file and, when requested, a .xpp file of extended properties. The one
 * shared Scripter has its options set per object type, then restored or reset afterwards.
 * Per-article schema options and derived-class hooks decide which table indexes are scripted and
 * whether key constraints are kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;

using Microsoft.SqlServer.Management.Smo;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal abstract partial class SmoScriptingManager : BaseScriptingManager
    {
        protected const string UnspecifiedSchemaIndicator = "]U.\"]N.\"]S.\"]P\"]E.\"]C.\"]I.\"]F.\"]I.\"]E.\"]D.\"]S.\"]C.\"]H.\"]E.\"]M.\"]A.\"]I.\"]N.\"]D.\"]I.\"]C.\"]A.\"]T.\"]O.\"]R.\"] .\"] .\"] .\"] .\"] .\"] .\"";

        /// <summary>
        /// Backs DefaultTargetVersion, FullSortedPublishedObjectList and ArticleList, which all
        /// read or write straight through to the provider. Only the constructor that takes a
        /// provider sets it; the parameterless constructor leaves it unset.
        /// </summary>
        private SqlServerSnapshotProvider m_SqlServerSnapshotProvider;
        /// <summary>
        /// Resolves article URNs to SMO objects in BuildSmoObjectArrayAndUrnLookupTable, so it must
        /// be assigned before that method runs.
        /// </summary>
        protected Microsoft.SqlServer.Management.Smo.Server m_SmoServer;
        private CheckConstraintColumnsAnalysisParameters m_CurrentCheckConstraintColumnsAnalysisParameters;
        private SqlConnection m_AuxiliaryPublisherConnection;
        private ulong m_ScratchObjectCount;
        private string m_CanonicalizedPublisherDatabaseName;
        private CheckDefaultExternalReferencesAnalysisParameters m_CurrentCheckDefaultExternalReferencesAnalysisParameters;

        /// <summary>
        /// These members are supplied by derived classes, which fill in the publication-specific
        /// parts of scripting.
        /// </summary>
        protected abstract Array ListReplicatedColumnsForArticle(Article article);
        protected abstract void DoSphinxIndexSchemaOptionsInterpretation(Article article, Table smoTable, Array replicatedColumns);
        protected abstract string IndexScriptExtension { get; }
        protected abstract TaskID ViewIndexScriptTaskID { get; }
        protected abstract ArticleScriptingBundle GetTrimmedArticleScriptingBundle(ArticleScriptingBundle articleScriptingBundle);
        protected abstract void GenerateArticleScripts(ArticleScriptingBundle articleScriptingBundle);

        protected SqlServerVersion DefaultTargetVersion
        {
            get
            {
                return m_SqlServerSnapshotProvider.DefaultTargetVersion;
            }
        }

        /// <summary>
        /// Stores into the provider the version that scripts default to, given the publisher's
        /// version. The name match is case-insensitive and culture-invariant, so "version80" also
        /// matches. For example, "Version90" on a Version80 publisher gives Version80, because a
        /// target is clamped down to the publisher. "Version70" is stored as is, with no comparison
        /// to the publisher. Any other string, or an unmodified parameter, or one set to use the
        /// publisher version, gives the publisher version.
        /// </summary>
        private void ComputeDefaultTargetVersion(SqlServerVersion publisherVersion)
        {
            ScriptingTargetServerVersionParameter targetVersionParameter = m_SqlServerSnapshotProvider.m_SnapshotGenerationAgent.m_ScriptingTargetServerVersion;

            if (targetVersionParameter.Modified && !targetVersionParameter.UsePublisherVersion)
            {
                if (0 == String.Compare((string)targetVersionParameter, "Version70", true, CultureInfo.InvariantCulture))
                {
                    m_SqlServerSnapshotProvider.DefaultTargetVersion = SqlServerVersion.Version70;
                }
                else if (0 == String.Compare((string)targetVersionParameter, "Version80", true, CultureInfo.InvariantCulture))
                {
                    // Casting to int compares the enum values by order. A publisher at or above
                    // Version80 gets Version80; a lower one keeps its own version.
                    m_SqlServerSnapshotProvider.DefaultTargetVersion = (int)publisherVersion >= (int)SqlServerVersion.Version80 ? SqlServerVersion.Version80 : publisherVersion;
                }
                else if (0 == String.Compare((string)targetVersionParameter, "Version90", true, CultureInfo.InvariantCulture))
                {
                    m_SqlServerSnapshotProvider.DefaultTargetVersion = (int)publisherVersion >= (int)SqlServerVersion.Version90 ? SqlServerVersion.Version90 : publisherVersion;
                }
                else
                {
                    // one cannot script to a higher version than his current one.
                    m_SqlServerSnapshotProvider.DefaultTargetVersion = publisherVersion;
                }
            }
            else // if no specific version specified or if the publisher version was chosen
            {
                m_SqlServerSnapshotProvider.DefaultTargetVersion = publisherVersion;
            }
        }

        protected ArrayList FullSortedPublishedObjectList
        {
            get
            {
                return m_SqlServerSnapshotProvider.m_FullSortedPublishedObjectList;
            }
            set
            {
                m_SqlServerSnapshotProvider.m_FullSortedPublishedObjectList = value;
            }
        }

        protected SmoScriptingManager() { }

        protected SmoScriptingManager(SqlServerSnapshotProvider sqlServerSnapshotProvider) : base(sqlServerSnapshotProvider)
        {
            if (sqlServerSnapshotProvider == null)
                throw new ArgumentNullException("sqlServerSnapshotProvider");
            m_SqlServerSnapshotProvider = sqlServerSnapshotProvider;
        }

        protected SqlServerSnapshotProvider.BaseArticleWrapper[] ArticleList
        {
            get
            {
                return m_SqlServerSnapshotProvider.m_ArticleList;
            }
        }

        /// <summary>
        /// When the target-version parameter was never modified, indexes are scripted for Version70
        /// whatever the publisher is. Otherwise they use the value that ComputeDefaultTargetVersion
        /// stored.
        /// </summary>
        protected SqlServerVersion IndexScriptingTargetVersion
        {
            get
            {
                if (!this.SnapshotGenerationAgent.m_ScriptingTargetServerVersion.Modified)
                    return SqlServerVersion.Version70;
                else
                    return this.DefaultTargetVersion;
            }
        }

        /// <summary>
        /// Works like IndexScriptingTargetVersion, but the unmodified default is Version80.
        /// FunctionScriptingTargetVersion and StoredProcedureScriptingTargetVersion below follow
        /// the same rule.
        /// </summary>
        protected SqlServerVersion FullTextIndexScriptingTargetVersion
        {
            get
            {
                if (!this.SnapshotGenerationAgent.m_ScriptingTargetServerVersion.Modified)
                    return SqlServerVersion.Version80;
                else
                    return this.DefaultTargetVersion;
            }
        }

        protected SqlServerVersion FunctionScriptingTargetVersion
        {
            get
            {
                if (!this.SnapshotGenerationAgent.m_ScriptingTargetServerVersion.Modified)
                    return SqlServerVersion.Version80;
                else
                    return this.DefaultTargetVersion;
            }
        }

        protected SqlServerVersion StoredProcedureScriptingTargetVersion
        {
            get
            {
                if (!this.SnapshotGenerationAgent.m_ScriptingTargetServerVersion.Modified)
                    return SqlServerVersion.Version80;
                else
                    return this.DefaultTargetVersion;
            }
        }

        /// <summary>
        /// Gives the SMO element name that GetArticleBaseObjectUrn puts into the URN path. Every
        /// log-based and table-based article maps to "Table", and every view and indexed-view type
        /// maps to "View". Any article type not listed falls through to an InternalErrorException
        /// that carries the type name.
        /// </summary>
        protected static string MapArticleTypeToSmoObjectType(ArticleOptions articleType)
        {
            switch (articleType)
            {
                case ArticleOptions.LogBased:
                case ArticleOptions.LogBasedManualFilterProc:
                case ArticleOptions.LogBasedManualSyncView:
                case ArticleOptions.LogBasedManualBoth:
                case ArticleOptions.TableBased:
                    return "Table";
                case ArticleOptions.ViewSchemaOnly:
                case ArticleOptions.IndexedViewLogBased:
                case ArticleOptions.IndexedViewLogBasedManualFilterProc:
                case ArticleOptions.IndexedViewLogBasedManualSyncView:
                case ArticleOptions.IndexedViewLogBasedManualBoth:
                case ArticleOptions.IndexedViewSchemaOnly:
                    return "View";
                case ArticleOptions.ProcExecution:
                case ArticleOptions.SerializableProcExecution:
                case ArticleOptions.ProcSchemaOnly:
                    return "StoredProcedure";
                case ArticleOptions.AggregateSchemaOnly:
                    return "UserDefinedAggregate";
                case ArticleOptions.FunctionSchemaOnly:
                    return "UserDefinedFunction";
            }

            throw new InternalErrorException(
                StringResources.UnexpectedArticleType, articleType.ToString(CultureInfo.CurrentCulture));
        }

        protected Urn GetArticleBaseObjectUrn(Article article)
        {
            StringBuilder sbUrn = new StringBuilder();
            sbUrn.Append("Server[@Name='");
            sbUrn.Append(Urn.EscapeString((string)SnapshotGenerationAgent.m_Publisher));
            sbUrn.Append("']/Database[@Name='");
            sbUrn.Append(Urn.EscapeString((string)SnapshotGenerationAgent.m_PublisherDatabase));
            sbUrn.Append("']/");
            sbUrn.Append(MapArticleTypeToSmoObjectType(article.Type));
            sbUrn.Append("[");
            sbUrn.Append("@Name='");
            sbUrn.Append(Urn.EscapeString(article.SourceObjectName));
            // A null, empty or whitespace-only owner leaves the @Schema predicate out, so the URN
            // matches on name alone.
            if (article.SourceObjectOwner != null && article.SourceObjectOwner.Trim().Length != 0)
            {
                sbUrn.Append("' and @Schema='");
                sbUrn.Append(Urn.EscapeString(article.SourceObjectOwner));
            }
            sbUrn.Append("']");

            return new Urn(sbUrn.ToString());
        }

        /// <summary>
        /// Returns an array that runs parallel to ArticleList, with one SMO object per article at
        /// the same index. The out dictionary maps each URN string to an ArrayList of bundles. For
        /// example, two articles over one table give two array entries that hold the same object,
        /// and one dictionary key whose list holds two bundles.
        /// </summary>
        protected SqlSmoObject[] BuildSmoObjectArrayAndUrnLookupTable(out IDictionary dictUrnKeyArticleScriptingBundles)
        {
            // Build the array of SMO objects associated with the verticallly and horizontally filtered articles,
            // as well as a lookup table from Urns (stringified) to an array of Customized Articles.
            SqlSmoObject[] arraySmoObjects = new SqlSmoObject[ArticleList.Length];
            SqlSmoObject smoObject;
            int nIndex = 0;
            Hashtable tableUrnKeyArticleScriptingBundles = new Hashtable(ArticleList.Length);
            foreach (SqlServerSnapshotProvider.BaseArticleWrapper customizedArticle in ArticleList)
            {
                smoObject = m_SmoServer.GetSmoObject(GetArticleBaseObjectUrn((Article)customizedArticle));
                arraySmoObjects[nIndex] = smoObject;
                // The key is the resolved object's own URN string, not the one built by hand.
                // Articles that resolve to the same object therefore land under one key.
                if (tableUrnKeyArticleScriptingBundles[smoObject.Urn.ToString()] == null)
                {
                    tableUrnKeyArticleScriptingBundles[smoObject.Urn.ToString()] = new ArrayList(); // This array list resolves multiple articles with the same SMO source object.
                    // The scenario occurs when an Indexed View is published with Filter Proc or Sync View Options
                    // or when you publish a table with Filter Proc and Sync View Options at the same time.
                }
                ((ArrayList)tableUrnKeyArticleScriptingBundles[smoObject.Urn.ToString()]).Add(new ArticleScriptingBundle(customizedArticle, smoObject));
                nIndex++;
            }

            dictUrnKeyArticleScriptingBundles = tableUrnKeyArticleScriptingBundles;
            return arraySmoObjects;
        }

        /// <summary>
        /// Writes the .sch schema script for one object published outside an article. A header file
        /// is created first, and the scripter appends to it. The QUOTED_IDENTIFIER mode is chosen
        /// by the caller. The timer stops before ProcessGeneratedFile, so post-processing is timed
        /// under its own extra label. ProcessGeneratedFile runs even when an existing file was
        /// reused.
        /// </summary>
        protected virtual void GenerateNonArticleObjectSchScript(SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper, SqlSmoObject smoObject, Scripter scripter, bool quotedIdentifierOn)
        {
            string perfTimerKey = String.Format(CultureInfo.InvariantCulture, "NonArticle:{0}", ((NamedSmoObject)smoObject).Name);
            PerformanceTimer perfTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(perfTimerKey, "Scripting", ".Sch Script Generation");

            // Appending keeps the header that CreateEmptyUniCodeFileWithHeader writes just before
            // scripting.
            scripter.Options.AppendToFile = true;
            scripter.Options.FileName = ConstructArticleFilePath(nonArticleObjectWrapper, ".sch");
            scripter.Options.WithDependencies = false; // no dependencies list for now
            scripter.Options.SchemaQualify = true;
            scripter.Options.Permissions = nonArticleObjectWrapper.IncludesPermissions;

            // When the provider can reuse an existing file under this name, no new script is made,
            // but the file is still post-processed below.
            if (!m_SqlServerSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);
                SqlSmoObject[] arraySmoObjects;

                // Generate Schema Script
                arraySmoObjects = new SqlSmoObject[] { smoObject };
                if (quotedIdentifierOn)
                    ScriptQuotedIdentifierOnObjects(scripter, arraySmoObjects);
                else
                    ScriptQuotedIdentifierOffObjects(scripter, arraySmoObjects);
            }
            perfTimer.Stop();
            ProcessGeneratedFile(new string[] { perfTimerKey, "Scripting", ".Sch Script Generation", "Post File Generation Processing" }, scripter.Options.FileName);
            // Permissions stay on the shared scripter, so they are switched off here to keep them
            // out of later scripting calls.
            scripter.Options.Permissions = false;
        }

        /// <summary>
        /// Writes the .xpp script holding the extended properties of a non-article object. It
        /// follows the same reuse, header, timer and post-processing steps as the .sch script. The
        /// properties are copied into an SqlSmoObject array because ScriptExtendedPropertyList
        /// takes that array. An empty collection still passes a zero-length array.
        /// </summary>
        protected virtual void GenerateNonArticleObjectXppScript(SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper, ExtendedPropertyCollection extendedPropertyCollection, Scripter scripter)
        {
            string perfTimerKey = String.Format(CultureInfo.InvariantCulture, "NonArticle:{0}", ((NamedSmoObject)nonArticleObjectWrapper.m_SmoObject).Name);
            PerformanceTimer perfTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(perfTimerKey, "Scripting", ".Xpp Script Generation");

            scripter.Options.AppendToFile = true;
            scripter.Options.FileName = ConstructArticleFilePath(nonArticleObjectWrapper, ".xpp");
            scripter.Options.WithDependencies = false; // no dependencies list for now
            scripter.Options.SchemaQualify = true;
            scripter.Options.ExtendedProperties = true;

            if (!m_SqlServerSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);
                SqlSmoObject[] arraySmoObjects;

                // Generate extended properties
                arraySmoObjects = new SqlSmoObject[extendedPropertyCollection.Count];
                int index = 0;
                foreach (ExtendedProperty extenedProperty in extendedPropertyCollection)
                {
                    arraySmoObjects[index] = extenedProperty;
                    index++;
                }
                ScriptExtendedPropertyList(scripter, arraySmoObjects);
            }

            // Turns extended-property scripting back off on the shared scripter after this file is
            // done.
            scripter.Options.ExtendedProperties = false;
            perfTimer.Stop();
            ProcessGeneratedFile(new string[] { perfTimerKey, "Scripting", ".Xpp Script Generation", "Post File Generation Processing" }, scripter.Options.FileName);
        }

        /// <summary>
        /// Chooses scripting options by the object's exact runtime type, because
        /// typeof(...).Equals(GetType()) does not match subclasses. It then writes the .sch file
        /// and, when requested and possible, the .xpp file. A type not in the list is only logged
        /// as unsupported, and no file is written for it. Scripter options are restored at the end,
        /// so the shared scripter can be used for the next bundle.
        /// </summary>
        protected virtual void GenerateNonArticleObjectScripts(ArticleScriptingBundle articleScriptingBundle)
        {
            SqlServerSnapshotProvider.NonArticleObjectWrapper customizedNonArticle = (SqlServerSnapshotProvider.NonArticleObjectWrapper)articleScriptingBundle.article;
            SqlSmoObject smoObject = articleScriptingBundle.smoObject;

            // Set Scripter objects
            Scripter scripter = articleScriptingBundle.scripter;

            bool includeArticle = false;
            // Get qualified name of smoObject
            FullyQualifiedSmoObjectName nonArticleObjectName = new FullyQualifiedSmoObjectName(smoObject);
            // Default and Rule objects clear this flag, so they are scripted through the
            // QUOTED_IDENTIFIER OFF path.
            bool quotedIdentifierOn = true;
            
            /*
             * This method does not rely on the scripting method configured in the snapshot properties window.
             * The relevant scripting options are hardcoded in this method for specific objects supported in non-article mode.
             * This method assumes a default database context because the generated scripts do not include a Use statement.
             */
            
            // Save scripter settings so they are preserved
            bool saveTablePartitions = scripter.Options.NoTablePartitioningSchemes;
            bool saveIndexPartitions = scripter.Options.NoIndexPartitioningSchemes;
            SqlServerVersion saveTargetVersion = scripter.Options.TargetServerVersion;
            
            // Set the scripter options for the specific object type
            if (typeof(UserDefinedType).Equals(smoObject.GetType()))
            {
                includeArticle = true;
            }
            else if (typeof(XmlSchemaCollection).Equals(smoObject.GetType()))
            {
                scripter.Options.NoXmlNamespaces = false;
                includeArticle = true;
            }
            else if (typeof(UserDefinedDataType).Equals(smoObject.GetType()))
            {
                // UDDTs are only scriptable in the latest version
                scripter.Options.TargetServerVersion = this.DefaultTargetVersion;
                scripter.Options.Bindings = true;
                includeArticle = true;
            }
            else if (typeof(FullTextCatalog).Equals(smoObject.GetType()))
            {
                // Fulltext catalogs are only scriptable in the latest version
                scripter.Options.TargetServerVersion = this.DefaultTargetVersion;
                scripter.Options.FullTextCatalogs = true;
                includeArticle = true;
            }
            else if (typeof(Default).Equals(smoObject.GetType()) || typeof(Rule).Equals(smoObject.GetType()))
            {
                quotedIdentifierOn = false;
                includeArticle = true;
            }
            else if (typeof(SqlAssembly).Equals(smoObject.GetType()))
            {
                scripter.Options.NoAssemblies = false;
                includeArticle = true;
            }
            else if (typeof(PartitionScheme).Equals(smoObject.GetType()) || typeof(PartitionFunction).Equals(smoObject.GetType()))
            {
                // Both partitioning flags are cleared so that the partition scheme or function
                // itself is emitted. The saved values are restored afterwards.
                scripter.Options.NoIndexPartitioningSchemes = false;
                scripter.Options.NoTablePartitioningSchemes = false;
                includeArticle = true;
            }
                
            if (includeArticle)
            {
                LogMessage(StringResources.GeneratingSchemaScriptsForNonArticleObject, 
                                Utilities.GetSquareBracketQuotedQualifiedName(nonArticleObjectName.Name, nonArticleObjectName.Schema),
                                nonArticleObjectName.ObjectTypeName);
                GenerateNonArticleObjectSchScript(customizedNonArticle, smoObject, scripter, quotedIdentifierOn);
            
                // Extended properties are scripted only when the object implements
                // IExtendedProperties. Otherwise the wrapper's flag is cleared, so later readers
                // of IncludesExtendedProperties see false.
                if (customizedNonArticle.IncludesExtendedProperties)
                {
                    IExtendedProperties smoObjectWithExtendedProperty = smoObject as IExtendedProperties;
                    if (smoObjectWithExtendedProperty != null)
                    {
                        GenerateNonArticleObjectXppScript(customizedNonArticle, smoObjectWithExtendedProperty.ExtendedProperties, scripter);

                    }
                    else // Invalid option specified
                    {
                        customizedNonArticle.IncludesExtendedProperties = false;
                    }
                }
            }
            else
            {
                LogMessage(StringResources.UnsupportedObjectType, 
                                Utilities.GetSquareBracketQuotedQualifiedName(nonArticleObjectName.Name, nonArticleObjectName.Schema),
                                nonArticleObjectName.ObjectTypeName);
            }

            // Restore scripter settings
            scripter.Options.Bindings = false;
            scripter.Options.FullTextCatalogs = false;
            scripter.Options.NoAssemblies = true;
            scripter.Options.NoTablePartitioningSchemes = saveTablePartitions;
            scripter.Options.NoIndexPartitioningSchemes = saveIndexPartitions;
            scripter.Options.TargetServerVersion = saveTargetVersion;
        }

        /// <summary>
        /// Left empty here, so nothing happens unless a derived class overrides it.
        /// </summary>
        protected virtual void DoCopyCustomSchemaCreationScriptPreprocessing(SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper)
        {
        }

        /// <summary>
        /// This and the three hooks below return false here. A derived class can return true to
        /// override the article's schema options when DoYukonCommonIndexSchemaOptionsInterpretation
        /// decides which indexes and constraints are kept.
        /// </summary>
        protected virtual bool ForceIncludePrimaryKeyForArticle(Article article)
        {
            return false;
        }

        protected virtual bool ForceIncludePrimaryKeyConstraintForArticle(Article article)
        {
            return false;
        }

        protected virtual bool ForceIncludeUniqueConstraintsForArticle(Article article)
        {
            return false;
        }

        protected virtual bool ForceIncludeCheckConstraintsForArticle(Article article)
        {
            return false;
        }

        /// <summary>
        /// Looks up each indexed column by name in the table's column collection. It returns true
        /// at the first column whose SQL data type is a user-defined type, and false if there are
        /// none or the index has no columns.
        /// </summary>
        private bool IndexContainsUserDefinedTypeColumns(Table table, Index index)
        {
            ColumnCollection tableColumns = table.Columns;
            
            foreach (IndexedColumn indexedColumn in index.IndexedColumns)
            {
                if (tableColumns[indexedColumn.Name].DataType.SqlDataType == SqlDataType.UserDefinedType)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets IgnoreForScripting on each SMO index of the table, and may turn a key constraint
        /// into a plain index by setting IndexKeyType to None. The steps run in a fixed order:
        /// clustered or nonclustered option, then primary key override, then primary key and unique
        /// key options, then vertical partition, then user-defined types. A later step can undo an
        /// earlier one. For example, a nonclustered primary key with NonClusteredIndexes set but
        /// DriPrimaryKey unset and no override stays scripted, but as a plain index without the
        /// constraint.
        /// </summary>
        protected void DoYukonCommonIndexSchemaOptionsInterpretation(Article article, Table smoTable, Array replicatedColumns)
        {
            // This only logs a message. The option has no effect on the index decisions below.
            if (m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus && (article.SchemaOption & CreationScriptOptions.PrimaryKeyUniqueKeyAsConstraints) == CreationScriptOptions.PrimaryKeyUniqueKeyAsConstraints)
            {
                LogMessage(StringResources.PrimaryKeyUniqueKeyAsConstraintsSchemaOptionDeprecated);
            }

            foreach (Index smoIndex in smoTable.Indexes)
            {
                if (smoIndex.IsClustered)
                {
                    if ((article.SchemaOption & CreationScriptOptions.ClusteredIndexes) == 0)
                    {
                        smoIndex.IgnoreForScripting = true;
                    }
                }
                else
                {
                    if ((article.SchemaOption & CreationScriptOptions.NonClusteredIndexes) == 0)
                    {
                        smoIndex.IgnoreForScripting = true;
                    }
                }

                // We're here to take care of the backward compatibility behavior where the type data is stripped from the index constraints.
                // We need to trun off the ignorance flag if the article is overriding the schema option to replicate the indexed column info.
                if (smoIndex.IndexKeyType == IndexKeyType.DriPrimaryKey && ForceIncludePrimaryKeyForArticle(article))
                {
                    smoIndex.IgnoreForScripting = false;
                }

                if (smoIndex.IndexKeyType == IndexKeyType.DriPrimaryKey)
                {
                    // The DriPrimaryKey option or the constraint hook keeps the primary key as a
                    // constraint and un-ignores it. Without either, an index still marked for
                    // scripting loses its key type. An index already ignored keeps its key type.
                    if ((article.SchemaOption & CreationScriptOptions.DriPrimaryKey) == CreationScriptOptions.DriPrimaryKey || ForceIncludePrimaryKeyConstraintForArticle(article))
                    {
                        smoIndex.IgnoreForScripting = false;
                    }
                    else if (smoIndex.IgnoreForScripting == false)
                    {
                        smoIndex.IndexKeyType = IndexKeyType.None;
                    }
                }

                // Applies the same keep-or-downgrade rule to unique key constraints, driven only
                // by the DriUniqueKeys option, with no override hook.
                if (smoIndex.IndexKeyType == IndexKeyType.DriUniqueKey)
                {
                    if ((article.SchemaOption & CreationScriptOptions.DriUniqueKeys) == CreationScriptOptions.DriUniqueKeys)
                    {
                        smoIndex.IgnoreForScripting = false;
                    }
                    else if (smoIndex.IgnoreForScripting == false)
                    {
                        smoIndex.IndexKeyType = IndexKeyType.None;
                    }
                }

                // Array.BinarySearch needs replicatedColumns sorted in the default comparer's
                // order. Each indexed column missing from it is logged once, and the index is
                // marked ignored, so an index with two missing columns logs two messages. The
                // message follows the key type as it stands now, so a primary key already turned
                // into a plain index is logged as a clustered or nonclustered index.
                if (article.VerticalPartition && smoIndex.IgnoreForScripting == false)
                {
                    foreach (IndexedColumn smoIndexedColumn in smoIndex.IndexedColumns)
                    {
                        if (System.Array.BinarySearch(replicatedColumns, smoIndexedColumn.Name) < 0)
                        {
                            switch (smoIndex.IndexKeyType)
                            {
                                case IndexKeyType.DriPrimaryKey:
                                    LogMessage(StringResources.PrimaryKeyContainsUnpublishedColumn, smoTable.Schema, smoTable.Name, smoIndex.Name, article.Name, smoIndexedColumn.Name);
                                    break;
                                case IndexKeyType.DriUniqueKey:
                                    LogMessage(StringResources.UniqueConstraintContainsUnpublishedColumn, smoTable.Schema, smoTable.Name, smoIndex.Name, article.Name, smoIndexedColumn.Name);
                                    break;
                                case IndexKeyType.None:
                                    if (smoIndex.IsClustered)
                                    {
                                        LogMessage(StringResources.ClusteredIndexContainsUnpublishedColumn, smoTable.Schema, smoTable.Name, smoIndex.Name, article.Name, smoIndexedColumn.Name);
                                    }
                                    else
                                    {
                                        LogMessage(StringResources.NonClusteredIndexContainsUnpublishedColumn, smoTable.Schema, smoTable.Name, smoIndex.Name, article.Name, smoIndexedColumn.Name);
                                    }
                                    break;
                            }
                            smoIndex.IgnoreForScripting = true;
                        }
                    }
                }
                
                // When user-defined types are mapped to base types, an index that still touches a
                // user-defined-type column is logged and dropped from scripting.
                if (!smoIndex.IgnoreForScripting && IndexContainsUserDefinedTypeColumns(smoTable, smoIndex) && ((article.SchemaOption & CreationScriptOptions.UserDefinedTypesToBaseTypes) == CreationScriptOptions.UserDefinedTypesToBaseTypes))
                {
                    LogMessage(StringResources.IndexKeyReferencesUserDefinedTypeMappedToImage, smoTable.Schema, smoTable.Name, smoIndex.Name, article.Name);
                    smoIndex.IgnoreForScripting = true;
                }
            }
        }
    }
}
