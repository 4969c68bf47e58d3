/*
 * Connects to the publisher through SMO, prefetches database objects, orders the published objects
 * by dependency and then generates schema scripts for them in that order. DoScripting drives the
 * run: it opens the connection, prefetches, and builds the SMO object array plus a dictionary from
 * URN strings to lists of scripting bundles. It then picks either the replication analyzer or the
 * SMO dependency walker to get a sorted URN sequence, which it turns into
 * FullSortedPublishedObjectList. PerformGlobalAnalysis then renames clashing destination names
 * through GetUniqueName before any script is written. ReleaseSmoObjects reduces the list to
 * article wrappers, and the finally block always drops the connections.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Replication;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal abstract partial class SmoScriptingManager : BaseScriptingManager
    {
        /// <summary>
        /// Decides whether aggregates should be prefetched. An explicit user setting wins;
        /// otherwise prefetching pays off only when the aggregate articles outnumber a tenth of all
        /// aggregates in the database.
        /// </summary>
        private bool PrefetchUserDefinedAggregate
        {
            get
            {
                // User-defined aggregates are Yukon only
                if (!m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus)
                {
                    return false;
                }
                else
                {
                    // Modified tells whether the agent parameter was actually supplied, so an
                    // explicit false is honoured rather than replaced by the heuristic.
                    BooleanParameterWithArgument prefetch = m_SnapshotProvider.m_SnapshotGenerationAgent.m_PrefetchUserDefinedAggregates;

                    if (prefetch.Modified)
                    {
                        return (bool)prefetch;
                    }
                    else
                    {
                        ulong userDefinedAggregateArticleCounter = m_SqlServerSnapshotProvider.m_Publication.UserDefinedAggregateArticleCounter;
                        // Integer division: with 50 aggregates in the database the threshold is 5,
                        // so 6 aggregate articles give true and 5 give false; with fewer than 10
                        // aggregates the threshold is 0 and any single article turns prefetching
                        // on.
                        ulong userDefinedAggregateCount = GetTotalUserDefinedAggregateCount() / 10;
                        return (userDefinedAggregateArticleCounter > userDefinedAggregateCount) ? true : false;
                    }
                }
            }
        }
        
        /// <summary>
        /// Do prefetch here
        /// </summary>
        private void PrefetchObjects()
        {
            // Each branch below costs one round trip per object type, so the timer measures the
            // whole prefetch phase; it is stopped only on normal completion.
            PerformanceTimer prefetchTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer("Scripting", "Prefetching Objects");
            Database database = m_SmoServer.Databases[SnapshotGenerationAgent.PublisherDatabase];

            // CR#108983, always prefetch tables (except when pulling schemaOnly)
            if (PrefetchTables)
            {
                LogMessage(StringResources.PrefetchingTables);

                // The first PrefetchObject() call should Prefetch object properties as they're required for all objects.
                database.PrefetchObjects(typeof(Table), true);
            }

            // CR#108983, always prefetch stored procs (except when pulling schemaOnly)
            if (PrefetchStoredProcedures)
            {
                LogMessage(StringResources.PrefetchingStoredProcedures);

                // Prefetch SPs (needed for checking if the SP is sys.isms or sys.ism% internal SPs in the origin database.
                database.PrefetchObjects(typeof(StoredProcedure), true);
            }

            // CR#108983, always prefetch views (except when pulling schemaOnly)
            if (PrefetchViews)
            {
                // CR#109006, Why do we prefetch views if there are no views in the data articles?
                // From the SMO team,
                //      our prefetch code only knows how to filter by type, so we have to prefetch everything
                //      of a certain type or nothing. We consider this a perf optimization, so it seems ok
                //      to prefetch everything even if a user is only interested in one or two objects.
                LogMessage(StringResources.PrefetchingViews);

                // Prefetch views.
                database.PrefetchObjects(typeof(View), true);
            }

            // Users, defaults and rules are prefetched unconditionally, unlike the types above,
            // which depend on their own Prefetch* switches.
            database.PrefetchObjects(typeof(User), true);

            // CR#108983, always prefetch defaults and rules, only useful for schemaOption pulls
            database.PrefetchObjects(typeof(Default), true);
            database.PrefetchObjects(typeof(Microsoft.SqlServer.Management.Smo.Rule), true);

            // CR#108932, save 1.7 seconds on Northwind database if there are no UDF articles
            // otherwise, this prefetch would cost 3.3 seconds
            if (PrefetchUserDefinedFunctions)
            {
                // CR#108983, prefetch user-defined functions in one round trip to the publisher
                LogMessage(StringResources.PrefetchingUserDefinedFunctions);
                database.PrefetchObjects(typeof(UserDefinedFunction), true);
            }

            // If any PrefetchObjects call throws, the timer is not stopped; the exception
            // propagates to DoScripting's finally block.
            prefetchTimer.Stop();
        }

        /// <summary>
        /// Uses the SMO DependencyWalker/Topological Sort to walk the dependencies between the objects we added
        /// to the Scripter 
        /// </summary>
        private IEnumerable DoSmoDependenciesAnalysis(Scripter scripter, SqlSmoObject[] smoObjectArray)
        {
            DependencyTree smoObjectDependencies;
            DependencyCollection sortedSmoObjectDependencies;

            LogMessage(StringResources.DiscoveringDependencies);

            PerformanceTimer trDiscoverDependencies = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer("Scripting", "Dependencies Discovery");
            // Passing true asks SMO for the objects that the given ones depend on, so the tree
            // also holds non-article prerequisites such as referenced types or schemas.
            smoObjectDependencies = scripter.DiscoverDependencies(smoObjectArray, true);
            smoObjectArray = null;
            trDiscoverDependencies.Stop();

            LogMessage(StringResources.WalkingDependencies);

            PerformanceTimer trWalkDependencies = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer("Scripting", "Topological Sort");
            // The walk flattens the tree into topological order, so each dependency comes before
            // the objects that need it; scripts generated in this order can be applied one after
            // another.
            sortedSmoObjectDependencies = scripter.WalkDependencies(smoObjectDependencies);
            trWalkDependencies.Stop();

            // The adaptor lets the caller enumerate the sorted result as Urn values, the same
            // shape that DoReplicationDependenciesAnalysis returns, so DoScripting can treat both
            // methods alike.
            return new DependencyCollectionToUrnListEnumerationAdaptor(sortedSmoObjectDependencies);
        }

        /// <summary>
        /// Analyzes dependencies using the replication method
        /// </summary>
        private IEnumerable DoReplicationDependenciesAnalysis(Scripter scripter, SqlSmoObject[] smoObjectArray, IDictionary urnKeyArticleLookupTable)
        {
            LogMessage(StringResources.WalkingDependencies);

            ArticleDependenciesAnalyzer analyzer;
            // The analyzer receives the URN-to-bundle dictionary as well as the objects, so its
            // ordering can be tied back to the articles that own each URN.
            PerformanceTimer transformArticlesIntoUrnsTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer("Scripting", "Analyzing Article Object Dependencies");

            // analyze
            analyzer = new ArticleDependenciesAnalyzer(
                m_SqlServerSnapshotProvider,
                m_SmoServer,
                scripter,
                smoObjectArray,
                urnKeyArticleLookupTable);
            analyzer.PerformArticleDependenciesAnalysis();

            transformArticlesIntoUrnsTimer.Stop();
            
            // SortedUrnList is read only after PerformArticleDependenciesAnalysis has run; before
            // that call it has not been filled.
            return analyzer.SortedUrnList;
        }

        /// <summary>
        /// 1. Connect to the publisher.
        /// 2. Create SmoServer objects.
        /// 3. Prefetch objects.
        /// 4. Analyze dependencies.
        /// 5. Walk objects in publication.
        /// 6. Cleanup.
        /// </summary>
        public override void DoScripting()
        {
            //
            // SmoServer connection info.
            //
            ServerConnection serverConnection = new ServerConnection();
            // The connection carries the agent's publisher, database, security mode, credentials,
            // login timeout, packet size and host name, so SMO queries run against the same
            // publisher database as the rest of the snapshot.
            serverConnection.ConnectionString = Utilities.GetSqlConnectionString(
                "Snapshot Agent Smo Connection", // MSTAG
                SnapshotGenerationAgent.m_Publisher,
                SnapshotGenerationAgent.m_PublisherDatabase,
                SnapshotGenerationAgent.m_PublisherSecurityMode,
                SnapshotGenerationAgent.m_PublisherLogin,
                SnapshotGenerationAgent.m_PublisherPassword,
                SnapshotGenerationAgent.m_LoginTimeout,
                SnapshotGenerationAgent.m_PacketSize,
                SnapshotGenerationAgent.m_DynamicFilterHostName);
            serverConnection.StatementTimeout = SnapshotGenerationAgent.m_QueryTimeout;
            // NoAutoDisconnect keeps one connection open across the many SMO calls below; the
            // finally block disconnects it explicitly.
            serverConnection.AutoDisconnectMode = AutoDisconnectMode.NoAutoDisconnect;
            serverConnection.Connect();

            m_SmoServer = new Microsoft.SqlServer.Management.Smo.Server(serverConnection);
                        
            // As of KS, default to not doing text mode 3-part scripting of SQL objects, this will be
            // determined by new snapshot property SnapshotVersion in 9.0
            m_SmoServer.DefaultTextMode = false;

            try
            {
                // Initialize(true) loads the server object's properties up front, before
                // prefetching starts.
                m_SmoServer.Initialize(true);

                // Registers a wrapper around this connection so a cancellation of the current
                // thread's operation can reach the SMO work; the finally block removes the
                // registration on every exit path.
                CancellableOperationStore.SetCurrentThreadCancellableOperation(new SmoOperationCancellationWrapper(serverConnection));

                PrefetchObjects();

                // Create and use the SMO scripting engine to walk dependency tree.
                Scripter scripter = new Scripter(m_SmoServer);
                scripter.Options.SetTargetServerVersion(m_SmoServer.ConnectionContext.ServerVersion);
                ComputeDefaultTargetVersion(scripter.Options.TargetServerVersion);
                // Object prefetching was already done by PrefetchObjects above, so the scripter is
                // told not to repeat it.
                scripter.PrefetchObjects = false;

                IDictionary dictUrnKeyArticleScriptingBundles;
                // The out dictionary maps a URN string to an ArrayList of ArticleScriptingBundle,
                // because several articles can publish the same database object.
                SqlSmoObject[] smoObjectArray = BuildSmoObjectArrayAndUrnLookupTable(out dictUrnKeyArticleScriptingBundles);
                IEnumerable sortedUrnList = null;
                
                // Do the dependency work using the method chosen by the user
                if ((ArticleDependenciesAnalysisMethod)SnapshotGenerationAgent.m_ArticleDependenciesAnalysisMethod == ArticleDependenciesAnalysisMethod.ReplicationDefault)
                {
                    // The choice comes from the agent's ArticleDependenciesAnalysisMethod setting;
                    // any value other than ReplicationDefault falls back to the SMO dependency
                    // walker.
                    sortedUrnList = DoReplicationDependenciesAnalysis(scripter, smoObjectArray, dictUrnKeyArticleScriptingBundles);
                }
                else
                {
                    sortedUrnList= DoSmoDependenciesAnalysis(scripter, smoObjectArray);
                }

                // Rebuilt on every run; its order follows the sorted URN sequence, so scripts
                // later appear in dependency order.
                FullSortedPublishedObjectList = new ArrayList();
                
                // Iterate through SortedSmoObjectDependencies and build ArticleScriptingBundle
                // objects and insert it into DependencyArticleBundle list.
                ArticleObjectCloner articleObjectCloner = new ArticleObjectCloner(
                    m_SmoServer,
                    m_SmoServer.Databases[SnapshotGenerationAgent.PublisherDatabase],
                    scripter);

                Urn smoUrn;
                foreach (Urn localSmoUrn in sortedUrnList)
                {
                    smoUrn = localSmoUrn;

                    // The URN is resolved to its SMO object and converted back to a string so the
                    // key has the same form as the keys built into the dictionary. A null result
                    // means no article publishes this object; it was pulled in only as a
                    // dependency.
                    ArrayList smoSortedArticleObjectsArray = (ArrayList)dictUrnKeyArticleScriptingBundles[m_SmoServer.GetSmoObject(smoUrn).Urn.ToString()];

                    if (smoSortedArticleObjectsArray != null)
                    {
                        // The cloner factory may yield several bundles for one object, one per
                        // article in the list, and each is added in place through a timed, trimmed
                        // wrapper.
                        foreach (ArticleScriptingBundle scriptingBundle in articleObjectCloner.GetObjectClonerFactory(smoSortedArticleObjectsArray))
                        {
                            FullSortedPublishedObjectList.Add(GetTrimmedArticleScriptingBundleTimedWrapper(scriptingBundle));
                        }
                    }
                    else
                    {
                        // Not every object in FullSortedPublishedObjectsList is an article, 
                        // e.g., with schema_only articles.
                        // So, we add 'internal' wrappers around them.
                        // Tables, views, stored procedures, user-defined functions and aggregates
                        // that are only dependencies of published objects are not published themselves.
                        if ((string.Compare(smoUrn.Type, "Table", true, System.Globalization.CultureInfo.InvariantCulture) == 0) ||
                            (string.Compare(smoUrn.Type, "View", true, System.Globalization.CultureInfo.InvariantCulture) == 0) ||
                            (string.Compare(smoUrn.Type, "StoredProcedure", true, System.Globalization.CultureInfo.InvariantCulture) == 0) ||
                            (string.Compare(smoUrn.Type, "UserDefinedFunction", true, System.Globalization.CultureInfo.InvariantCulture) == 0) ||
                            (string.Compare(smoUrn.Type, "UserDefinedAggregate", true, System.Globalization.CultureInfo.InvariantCulture) == 0))
                        {
                            // These object kinds are published only through their own articles;
                            // when one appears only as a dependency it is logged and left out of
                            // the list.
                            LogMessage(StringResources.DependentObjectExcluded, smoUrn.ToString());
                        }
                        else
                        {
                            // Any other dependency kind is kept so that its script is generated
                            // ahead of the objects that need it.
                            SqlSmoObject smoObject = m_SmoServer.GetSmoObject(smoUrn);

                            // Wrap this object internally.
                            ArticleScriptingBundle scriptingBundle = new ArticleScriptingBundle(
                                new SqlServerSnapshotProvider.NonArticleObjectWrapper(smoObject, SnapshotFileSeqNoDispenser),
                                smoObject);
                            // Non-article bundles are created here rather than by the cloner, so
                            // the scripter has to be attached by hand.
                            scriptingBundle.scripter = scripter;

                            FullSortedPublishedObjectList.Add(scriptingBundle);
                        }
                    }
                }

                // Runs after the full list is built, because duplicate-name resolution and
                // constraint analysis look across every bundle at once.
                PerformGlobalAnalysis(
                    FullSortedPublishedObjectList,
                    dictUrnKeyArticleScriptingBundles,
                    scripter);

                // Dropping the only local reference lets the dictionary and its bundle lists be
                // collected before the potentially large script generation phase.
                dictUrnKeyArticleScriptingBundles = null;
                GC.Collect();

                // When no schema scripts are needed, the list is still built and analyzed, but
                // nothing is scripted.
                if (NeedToGenerateSchemaScripts)
                {
                    // Script out items...
                    foreach (ArticleScriptingBundle scriptingBundle in FullSortedPublishedObjectList)
                    {
                        GenerateObjectScripts(scriptingBundle);
                    }
                }

                // Called only on success; after this point FullSortedPublishedObjectList holds
                // article wrappers instead of bundles.
                ReleaseSmoObjects();
            }
            finally
            {
                // The auxiliary connection is closed here if it was opened by some step of the
                // run, and is reset to null so it is not reused.
                if (m_AuxiliaryPublisherConnection != null)
                {
                    m_AuxiliaryPublisherConnection.Close();
                    m_AuxiliaryPublisherConnection.Dispose();
                    m_AuxiliaryPublisherConnection = null;
                }

                // Force disconnect/Cleanup-SMO.
                if (m_SmoServer != null)
                {
                    // Disconnect is required because NoAutoDisconnect was set; nulling m_SmoServer
                    // also keeps later calls from using a closed server.
                    m_SmoServer.ConnectionContext.Disconnect();
                    m_SmoServer = null;
                }

                // Pairs with SetCurrentThreadCancellableOperation; it also runs when the failure
                // came before that call, for example in Initialize.
                CancellableOperationStore.ResetCurrentThreadCancellableOperation();
            }
        }

        /// <summary>
        /// When memory consumption gets smart, we should not release everything, 
        /// but only what it required for the current stage of the snapshot generation.
        /// </summary>
        protected virtual void ReleaseSmoObjects()
        {
            // The new list holds only the article wrapper of each bundle, in the same order. Once
            // it replaces the old list, the bundles, their SMO objects and their scripters are no
            // longer referenced from here and can be collected.
            ArrayList orphanedArticles = new ArrayList(FullSortedPublishedObjectList.Count);

            foreach(ArticleScriptingBundle articleBundle in FullSortedPublishedObjectList)
            {
                orphanedArticles.Add(articleBundle.article);

                // Only real articles carry key constraint references; non-article wrappers are
                // copied over unchanged.
                if (articleBundle.article.IsArticleObject)
                {
                    ((SqlServerSnapshotProvider.BaseArticleWrapper)articleBundle.article).KeyConstraintsReferencedByThisArticle = null;
                }
            }

            FullSortedPublishedObjectList = orphanedArticles;

            // An explicit collection right after the swap returns the released SMO memory at once
            // instead of at the next natural collection.
            GC.Collect();
        }

        /// <summary>
        /// Computed once and cached in m_CanonicalizedPublisherDatabaseName; later reads return the
        /// cached value without touching SMO.
        /// </summary>
        private string CanonicalizedPublisherDatabaseName
        {
            get
            {
                if (m_CanonicalizedPublisherDatabaseName == null)
                    // in order to properly escape special characters such as
                    // closing brackets we unescape the Database name first
                    // since it's already escaped. Otherwise, we'll get a double
                    // escape issue as the STRING_URN defines the escaping
                    // when it gets serialized 
                    m_CanonicalizedPublisherDatabaseName = m_SmoServer.Databases[SnapshotGenerationAgent.PublisherDatabase].Name;

                return m_CanonicalizedPublisherDatabaseName;
            }
        }

        string GetTableUrnString(string tableName, string tableSchema)
        {
            // Each value is escaped separately before being placed in the single-quoted URN
            // predicates, so quotes and brackets inside names cannot break the path.
            string xpath = string.Format(System.Globalization.CultureInfo.InvariantCulture, 
                "Server[@Name='{0}']/Database[@Name='{1}']/Table[@Name='{2}' and @Schema='{3}']", 
                Urn.EscapeString((string)SnapshotGenerationAgent.m_Publisher), 
                Urn.EscapeString(CanonicalizedPublisherDatabaseName), 
                Urn.EscapeString(tableName), 
                Urn.EscapeString(tableSchema));

            // Resolving through SMO and returning the object's own Urn gives the canonical string
            // form, the same as the keys in the URN-to-bundle dictionary.
            return m_SmoServer.GetSmoObject(xpath).Urn;
        }

        /// <summary>
        /// Version specific global analysis, like FK, CC and DF.
        /// </summary>
        protected virtual void PerformGlobalAnalysis(ArrayList articleScriptingBundles, IDictionary dictUrnKeyArticleScriptingBundles, Scripter scripter)
        {
            // Renaming comes first so that any ScriptName it assigns is already set when the
            // foreign key, constraint and dependency analyses run.
            ResolveDuplicateNames(articleScriptingBundles);

            // Analyze FK set/node
            AnalyzeForeignKeys(articleScriptingBundles, dictUrnKeyArticleScriptingBundles);

            // Analyze CC and DF
            AnalyzeCheckAndDefaultConstraints(articleScriptingBundles, dictUrnKeyArticleScriptingBundles);

            // Receives the scripter because non-article dependencies are scripted with the same
            // scripter as the articles.
            AnalyzeNonArticleObjectDependencies(articleScriptingBundles, scripter);
        }

        /// <summary>
        /// Builds a free name by appending a hexadecimal suffix to the original name, starting from
        /// the article name's hash code and counting up until the bracket-quoted schema-qualified
        /// key is free. The winning key is claimed for articleName in the shared table, so later
        /// calls see it as taken.
        /// </summary>
        string GetUniqueName(string originalObjectName, string originalObjectSchema, string articleName, IDictionary articleObjectNameLookupTable)
        {
            int seedHashcode = articleName.GetHashCode();

            string uniqueName = originalObjectName;

            // Check for overflow
            for (uint renameAttempts = 0; renameAttempts < UInt32.MaxValue; renameAttempts++)
            {
                // A negative hash code is formatted in two's complement, for example -1 gives
                // "FFFFFFFF", so the suffix is at most eight characters.
                string hashCodeString = seedHashcode.ToString("X", System.Globalization.CultureInfo.InvariantCulture);

                // 128 characters is the SQL Server identifier limit. A 125-character name with an
                // eight-character suffix keeps its first 120 characters, giving exactly 128.
                if (originalObjectName.Length + hashCodeString.Length > 128)
                {
                    // name length exceeds 128 if we tack on the numerical suffix, so we have to 
                    // chop off some of the original name's end
                    uniqueName = originalObjectName.Substring(0, 128 - hashCodeString.Length) + hashCodeString;
                }
                else
                {
                    uniqueName = originalObjectName + hashCodeString;
                }

                // The key includes the schema, so the same name under two different schemas does
                // not count as a clash.
                string key = Utilities.GetSquareBracketQuotedQualifiedName(uniqueName, originalObjectSchema);

                // With seed 0x1A2B, "PK_Orders" is tried as "PK_Orders1A2B"; if that key is taken,
                // the next pass tries "PK_Orders1A2C".
                if (articleObjectNameLookupTable[key] == null)
                {
                    articleObjectNameLookupTable[key] = articleName;
                    break;
                }

                seedHashcode += 1;
            }

            return uniqueName;
        }

        /// <summary>
        /// Appends destinationObjectSchema to articleObjectSchemaLookupTable
        /// </summary>
        protected virtual void AppendDestinationSchemaToLookupTable(IDictionary articleObjectSchemaLookupTable, string destinationObjectName, string destinationObjectSchema)
        {
            // Builds, per unqualified destination name, a comma-separated list of every schema
            // that uses it. For example, "Orders" under "dbo" and then under "sales" gives "dbo,
            // sales". A repeated schema is appended again.
            StringBuilder existingDestinationObjectSchema = null;

            // An empty owner records nothing, so names without an explicit destination schema
            // never appear in the table.
            if (!Utilities.IsEmptyString(destinationObjectSchema))
            {
                existingDestinationObjectSchema = (StringBuilder)articleObjectSchemaLookupTable[destinationObjectName];

                if (existingDestinationObjectSchema == null)
                {
                    articleObjectSchemaLookupTable[destinationObjectName] = new StringBuilder(destinationObjectSchema);
                }
                else
                {
                    existingDestinationObjectSchema.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, @", {0}", destinationObjectSchema);
                }
            }
        }

        /// <summary>
        /// Rename the destination object names to avoid duplication.
        /// </summary>
        protected virtual void ResolveDuplicateNames(ArrayList articleScriptingBundles)
        {
            // Capacity is three times the bundle count because besides each article the table also
            // stores the names of its indexes, constraints and triggers.
            Hashtable articleObjectNameLookupTable = new Hashtable(3 * articleScriptingBundles.Count);
            Hashtable articleObjectSchemaLookupTable = new Hashtable(articleScriptingBundles.Count);

            LogMessage(StringResources.ResolvingDuplicateObjectNames);

            String destinationObjectQualifiedName = null;
            String destinationObjectName = null;
            String destinationObjectOwner = null;
            Table smoTable = null;
            View smoView = null;

            PerformanceTimer resolveDuplicateNamesTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer("Scripting", "Resolving Duplicate Names");

            foreach (ArticleScriptingBundle scriptingBundle in articleScriptingBundles)
            {
                SqlServerSnapshotProvider.ISQLServerBaseArticle article = scriptingBundle.article;

                // Internal non-article wrappers are skipped; their names are not checked and do
                // not claim keys.
                if (!article.IsArticleObject)
                {
                    // Not a real article
                    continue;
                }

                destinationObjectName = article.DestinationObjectName;
                destinationObjectOwner = article.DestinationObjectOwner;

                // The key is the bracket-quoted qualified name, and the value stored under it is
                // the name of the article that first claimed it.
                destinationObjectQualifiedName = Utilities.GetSquareBracketQuotedQualifiedName(
                    destinationObjectName,
                    destinationObjectOwner);

                smoView = null;

                string storedArticleName = (string)articleObjectNameLookupTable[destinationObjectQualifiedName];

                // A clash between two articles' own destination objects is only logged; the first
                // article keeps the name and the second is not renamed here.
                if (storedArticleName != null)
                {
                    LogMessage(
                        StringResources.DuplicateDestinationObjectName,
                        destinationObjectQualifiedName,
                        article.Name,
                        storedArticleName);
                }
                else
                {
                    articleObjectNameLookupTable[destinationObjectQualifiedName] = article.Name;
                }

                // Every article name is recorded with its schema, clash or not, for the
                // unspecified-owner analysis at the end.
                AppendDestinationSchemaToLookupTable(articleObjectSchemaLookupTable, destinationObjectName, destinationObjectOwner);

                // Further analysis for tables only.
                smoTable = scriptingBundle.smoObject as Table;

                if (smoTable != null)
                {
                    // Sub-object names are checked under the article's destination owner, since
                    // constraints and triggers are created in the schema of their parent table.
                    foreach (Index indexObject in smoTable.Indexes)
                    {
                        if (indexObject.IgnoreForScripting)
                            continue;

                        // No test for being ClusteredIndex since IndexKeyType will be None then.
                        if (indexObject.IndexKeyType != IndexKeyType.None)
                        {
                            // Only indexes with a key type, which back primary key or unique
                            // constraints, take part, because constraint names share the schema's
                            // namespace while plain index names are per table.
                            destinationObjectName = indexObject.Name;
                            destinationObjectQualifiedName = Utilities.GetSquareBracketQuotedQualifiedName(
                                destinationObjectName,
                                destinationObjectOwner);

                            storedArticleName = (string)articleObjectNameLookupTable[destinationObjectQualifiedName];

                            if (storedArticleName != null)
                            {
                                // On a clash, only the sub-object's ScriptName changes; its Name
                                // stays as on the publisher. GetUniqueName registers the new key
                                // itself, so the else branch is not needed.
                                indexObject.ScriptName = GetUniqueName(destinationObjectName, destinationObjectOwner, article.Name, articleObjectNameLookupTable);

                                LogMessage(
                                    StringResources.RenamingDuplicateIndexName,
                                    destinationObjectName,
                                    article.Name, 
                                    indexObject.ScriptName, 
                                    storedArticleName);

                                // The renamed value, not the original, is what is recorded in the
                                // schema lookup below.
                                destinationObjectName = indexObject.ScriptName;
                            }
                            else
                            {
                                articleObjectNameLookupTable[destinationObjectQualifiedName] = article.Name;
                            }

                            AppendDestinationSchemaToLookupTable(articleObjectSchemaLookupTable, destinationObjectName, destinationObjectOwner);
                        }
                    }

                    foreach (Column column in smoTable.Columns)
                    {
                        if (column.IgnoreForScripting)
                        {
                            continue;
                        }

                        // Default constraints hang off columns, so each column is visited and
                        // those without a scriptable default are skipped.
                        DefaultConstraint defaultConstraintObject = column.DefaultConstraint;

                        if (defaultConstraintObject == null || defaultConstraintObject.IgnoreForScripting)
                        {
                            continue;
                        }

                        destinationObjectName = defaultConstraintObject.Name;

                        destinationObjectQualifiedName = Utilities.GetSquareBracketQuotedQualifiedName(
                            destinationObjectName,
                            destinationObjectOwner);

                        storedArticleName = (string)articleObjectNameLookupTable[destinationObjectQualifiedName];

                        if (storedArticleName != null)
                        {
                            defaultConstraintObject.ScriptName = GetUniqueName(destinationObjectName, destinationObjectOwner, article.Name, articleObjectNameLookupTable);
                            LogMessage(
                                StringResources.RenamingDuplicateDefaultName,
                                destinationObjectName,
                                article.Name, 
                                defaultConstraintObject.ScriptName,
                                storedArticleName);

                            destinationObjectName = defaultConstraintObject.ScriptName;
                        }
                        else
                        {
                            articleObjectNameLookupTable[destinationObjectQualifiedName] = article.Name;
                        }
                        
                        AppendDestinationSchemaToLookupTable(articleObjectSchemaLookupTable, destinationObjectName, destinationObjectOwner);
                    }

                    // Check constraints follow the same claim-or-rename pattern as indexes and
                    // defaults.
                    foreach (Check checkObject in smoTable.Checks)
                    {
                        if (checkObject.IgnoreForScripting)
                        {
                            continue;
                        }

                        destinationObjectName = checkObject.Name;

                        destinationObjectQualifiedName = Utilities.GetSquareBracketQuotedQualifiedName(
                            destinationObjectName,
                            destinationObjectOwner);

                        storedArticleName = (string)articleObjectNameLookupTable[destinationObjectQualifiedName];

                        if (storedArticleName != null)
                        {
                            checkObject.ScriptName = GetUniqueName(destinationObjectName, destinationObjectOwner, article.Name, articleObjectNameLookupTable);

                            LogMessage(
                                StringResources.RenamingDuplicateCheckName,
                                destinationObjectName,
                                article.Name, 
                                checkObject.ScriptName, 
                                storedArticleName);

                            destinationObjectName = checkObject.ScriptName;
                        }
                        else
                        {
                            articleObjectNameLookupTable[destinationObjectQualifiedName] = article.Name;
                        }

                        AppendDestinationSchemaToLookupTable(articleObjectSchemaLookupTable, destinationObjectName, destinationObjectOwner);
                    }

                    // Foreign key names are renamed here; the foreign key analysis that follows in
                    // PerformGlobalAnalysis runs after this renaming.
                    foreach (ForeignKey foreignKeyObject in smoTable.ForeignKeys)
                    {
                        if (foreignKeyObject.IgnoreForScripting)
                        {
                            continue;
                        }

                        destinationObjectName = foreignKeyObject.Name;

                        destinationObjectQualifiedName = Utilities.GetSquareBracketQuotedQualifiedName(
                            destinationObjectName,
                            destinationObjectOwner);

                        storedArticleName = (string)articleObjectNameLookupTable[destinationObjectQualifiedName];

                        if (storedArticleName != null)
                        {
                            foreignKeyObject.ScriptName = GetUniqueName(destinationObjectName, destinationObjectOwner, article.Name, articleObjectNameLookupTable);

                            LogMessage(
                                StringResources.RenamingDuplicateForeignKeyName,
                                destinationObjectName, 
                                article.Name, 
                                foreignKeyObject.ScriptName,
                                storedArticleName);

                            destinationObjectName = foreignKeyObject.ScriptName;
                        }
                        else
                        {
                            articleObjectNameLookupTable[destinationObjectQualifiedName] = article.Name;
                        }

                        AppendDestinationSchemaToLookupTable(articleObjectSchemaLookupTable, destinationObjectName, destinationObjectOwner);
                    }

                    foreach (Trigger triggerObject in smoTable.Triggers)
                    {
                        // Triggers follow the same claim-or-rename pattern, with the ignore test
                        // written as a positive condition.
                        if (!triggerObject.IgnoreForScripting)
                        {
                            destinationObjectName = triggerObject.Name;

                            destinationObjectQualifiedName = Utilities.GetSquareBracketQuotedQualifiedName(
                                destinationObjectName,
                                destinationObjectOwner);

                            storedArticleName = (string)articleObjectNameLookupTable[destinationObjectQualifiedName];

                            if (storedArticleName != null)
                            {
                                triggerObject.ScriptName = GetUniqueName(destinationObjectName, destinationObjectOwner, article.Name, articleObjectNameLookupTable);

                                LogMessage(
                                    StringResources.RenamingDuplicateTriggerName,
                                    destinationObjectName,
                                    article.Name, 
                                    triggerObject.ScriptName, 
                                    storedArticleName);

                                destinationObjectName = triggerObject.ScriptName;
                            }
                            else
                            {
                                articleObjectNameLookupTable[destinationObjectQualifiedName] = article.Name;
                            }
                        }

                        AppendDestinationSchemaToLookupTable(articleObjectSchemaLookupTable, destinationObjectName, destinationObjectOwner);
                    }
                }
            
                // only if it's really a view, because the cast would also get rid of table articles
                smoView = scriptingBundle.smoObject as View;

                // Views can carry key indexes and triggers, so they follow the same pattern as the
                // table branch.
                if (smoView != null)
                {
                    foreach (Index indexObject in smoView.Indexes)
                    {
                        if (indexObject.IgnoreForScripting)
                            continue;

                        // No test for being ClusteredIndex since IndexKeyType will be None then.
                        if (indexObject.IndexKeyType != IndexKeyType.None)
                        {
                            destinationObjectName = indexObject.Name;
                            destinationObjectQualifiedName = Utilities.GetSquareBracketQuotedQualifiedName(
                                destinationObjectName,
                                destinationObjectOwner);

                            storedArticleName = (string)articleObjectNameLookupTable[destinationObjectQualifiedName];

                            if (storedArticleName != null)
                            {
                                indexObject.ScriptName = GetUniqueName(destinationObjectName, destinationObjectOwner, article.Name, articleObjectNameLookupTable);
                                LogMessage(
                                    StringResources.RenamingDuplicateIndexName,
                                    destinationObjectName,
                                    article.Name,
                                    indexObject.ScriptName,
                                    storedArticleName);

                                destinationObjectName = indexObject.ScriptName;
                            }
                            else
                            {
                                articleObjectNameLookupTable[destinationObjectQualifiedName] = article.Name;
                            }
                            AppendDestinationSchemaToLookupTable(articleObjectSchemaLookupTable, destinationObjectName, destinationObjectOwner);
                        }
                    }

                    foreach (Trigger triggerObject in smoView.Triggers)
                    {
                        if (triggerObject.IgnoreForScripting)
                        {
                            continue;
                        }

                        destinationObjectName = triggerObject.Name;

                        destinationObjectQualifiedName = Utilities.GetSquareBracketQuotedQualifiedName(
                            destinationObjectName,
                            destinationObjectOwner);

                        storedArticleName = (string)articleObjectNameLookupTable[destinationObjectQualifiedName];

                        if (storedArticleName != null)
                        {
                            triggerObject.ScriptName = GetUniqueName(destinationObjectName, destinationObjectOwner, article.Name, articleObjectNameLookupTable);
                            LogMessage(
                                StringResources.RenamingDuplicateTriggerName,
                                destinationObjectName,
                                article.Name, 
                                triggerObject.ScriptName, 
                                storedArticleName);

                            destinationObjectName = triggerObject.ScriptName;
                        }
                        else
                        {
                            articleObjectNameLookupTable[destinationObjectQualifiedName] = article.Name;
                        }

                        AppendDestinationSchemaToLookupTable(articleObjectSchemaLookupTable, destinationObjectName, destinationObjectOwner);
                    }
                }    
            }

            // Runs once every name and schema has been recorded, so it sees the full
            // name-to-schemas table.
            AnalyzeUnspecifedDestinationOwners(articleScriptingBundles, articleObjectSchemaLookupTable);

            // The timer is stopped only on normal completion.
            resolveDuplicateNamesTimer.Stop();
        }

        /// <summary>
        /// Returns the ScriptName when one is set, which includes any rename made by
        /// ResolveDuplicateNames, and otherwise the object's Name; an empty ScriptName counts as
        /// unset.
        /// </summary>
        string GetObjectScriptName(ScriptNameObjectBase scriptNameObject)
        {
            // ScriptName is set lazily, and the ScriptName for an object is only set by App Code
            // if the ScriptName property was queried before the conflict was detected.
            if (!Utilities.IsEmptyString(scriptNameObject.ScriptName))
            {
                return scriptNameObject.ScriptName;
            }

            return scriptNameObject.Name;
        }
    }
}
