/*
 * Writes the snapshot script files for function, view and stored-procedure articles, using one SMO
 * Scripter that is passed from call to call. GenerateFunctionArticleScripts and
 * GenerateViewSchemaOnlyArticleScripts set the scripter's options and always write the .sch file
 * through GenerateNonTableArticleSchScript. They then write the index, trigger and
 * extended-property files, each only when the matching SchemaOption flags are set. Each generator
 * points Options.FileName at a path from ConstructArticleFilePath and times its work. It skips
 * writing when TryReusingGeneratedFile returns true; otherwise it creates a header-only Unicode
 * file and appends scripts to it. Either way, it then passes the file to ProcessGeneratedFile. The
 * scripter's options are shared and changed in place, so each generator sets the flags it needs,
 * and some put TargetServerVersion or Permissions back afterwards.
 */
namespace Microsoft.SqlServer.Replication.Snapshot
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.IO;

    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Smo;

    internal abstract partial class SmoScriptingManager : BaseScriptingManager
    {
        /// <summary>
        /// Builds the function's .xpp file in two passes: first it counts the extended properties
        /// on the function, its columns and its parameters, then it fills an array of exactly that
        /// size in the same order. The fill loops must visit the same objects as the counting
        /// loops, so that index ends exactly at the array length.
        /// </summary>
        protected virtual void GenerateFunctionArticleXppScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, UserDefinedFunction smoUserDefinedFunction)
        {
            // Scripts are appended to this path, because the callers set AppendToFile; the header
            // file created below therefore comes first in the output.
            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".xpp");
            // Turns off SMO's scripting of all declarative referential integrity, so only the
            // listed extended properties are written.
            scripter.Options.DriAll = false;
            // The timer is keyed by the labels "Article:<name>", "Scripting" and ".Xpp Script
            // Generation"; ProcessGeneratedFile later gets the same labels plus a fourth one.
            PerformanceTimer timer = 
                m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                    new string[3]
                    {
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Article:{0}",
                            new object[] { articleWrapper.Name }),
                        "Scripting",
                        ".Xpp Script Generation"
                    });
            // When an existing file can be reused, the whole generation block is skipped, but the
            // timer stop and ProcessGeneratedFile below still run, so the task is still reported
            // complete.
            if (!this.m_SqlServerSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                // The file is created even if nothing follows, so a function with no extended
                // properties still gets an .xpp file that holds only the header.
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);
                int extendedPropertyCount = 0;

                // Counting pass: the function's own properties come first, matching the first fill
                // loop below.
                extendedPropertyCount += smoUserDefinedFunction.ExtendedProperties.Count;
                // The enumerator is walked by hand and disposed in finally only when it implements
                // IDisposable, which behaves the same as a foreach over the collection.
                IEnumerator columnCountEnumerator = smoUserDefinedFunction.Columns.GetEnumerator();
                try
                {
                    while (columnCountEnumerator.MoveNext())
                    {
                        Column column = (Column)columnCountEnumerator.Current;
                        extendedPropertyCount += column.ExtendedProperties.Count;
                    }
                }
                finally
                {
                    IDisposable columnCountDisposable = columnCountEnumerator as IDisposable;
                    if (columnCountDisposable == null)
                    {
                    }
                    else
                    {
                        columnCountDisposable.Dispose();
                    }
                }
                // Parameters is cast to the non-generic IEnumerable, and each item is cast to
                // UserDefinedFunctionParameter when it is read.
                IEnumerator parameterCountEnumerator = ((IEnumerable)smoUserDefinedFunction.Parameters).GetEnumerator();
                try
                {
                    while (parameterCountEnumerator.MoveNext())
                    {
                        UserDefinedFunctionParameter udfp = (UserDefinedFunctionParameter)parameterCountEnumerator.Current;
                        extendedPropertyCount += udfp.ExtendedProperties.Count;
                    }
                }
                finally
                {
                    IDisposable parameterCountDisposable = parameterCountEnumerator as IDisposable;
                    if (parameterCountDisposable == null)
                    {
                    }
                    else
                    {
                        parameterCountDisposable.Dispose();
                    }
                }
                // Example: one function property, two columns with 2 and 0 properties, and one
                // parameter with 1 give a count of 4, and the array is filled as [function,
                // column1, column1, parameter]. A count of 0 skips scripting entirely.
                if (extendedPropertyCount > 0)
                {
                    // The array has exactly the counted size; each of the three fill loops moves
                    // the shared index forward.
                    SqlSmoObject[] list = new SqlSmoObject[extendedPropertyCount];
                    int index = 0;
                    foreach (ExtendedProperty ep in smoUserDefinedFunction.ExtendedProperties)
                    {
                        list[index] = ep;
                        index++;
                    }
                    IEnumerator columnEnumerator = smoUserDefinedFunction.Columns.GetEnumerator();
                    try
                    {
                        while (columnEnumerator.MoveNext())
                        {
                            Column c = (Column)columnEnumerator.Current;
                            foreach (ExtendedProperty ep in c.ExtendedProperties)
                            {
                                list[index] = ep;
                                index++;
                            }
                        }
                    }
                    finally
                    {
                        IDisposable columnDisposable = columnEnumerator as IDisposable;
                        if (columnDisposable == null)
                        {
                        }
                        else
                        {
                            columnDisposable.Dispose();
                        }
                    }
                    IEnumerator parameterEnumerator = ((IEnumerable)smoUserDefinedFunction.Parameters).GetEnumerator();
                    try
                    {
                        while (parameterEnumerator.MoveNext())
                        {
                            UserDefinedFunctionParameter udfp = (UserDefinedFunctionParameter)parameterEnumerator.Current;
                            foreach (ExtendedProperty ep in udfp.ExtendedProperties)
                            {
                                list[index] = ep;
                                index++;
                            }
                        }
                    }
                    finally
                    {
                        IDisposable parameterDisposable = parameterEnumerator as IDisposable;
                        if (parameterDisposable == null)
                        {
                        }
                        else
                        {
                            parameterDisposable.Dispose();
                        }
                    }
                    // All collected properties go to the scripter in one call and are written into
                    // the current .xpp file.
                    ScriptExtendedPropertyList(scripter, list);
                }
            }
            // The timer stops before post-processing, so it covers only generation or the reuse
            // check.
            timer.Stop();
            // The completion delegate ties this file to the INITSYNC_TASK_XPPGEN task for this
            // article, so progress is reported per article once processing is done.
            ProcessGeneratedFile(new string[4]
            {
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Article:{0}",
                    new object[] { articleWrapper.Name }),
                "Scripting",
                ".Xpp Script Generation",
                "Post File Generation Processing"
            }, scripter.Options.FileName, 
            this.ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_XPPGEN));
        }

        /// <summary>
        /// Scripts a user-defined function article. It configures the shared scripter, chooses the
        /// quoted-identifier setting, writes the .sch file under FunctionScriptingTargetVersion,
        /// and writes the .xpp file only when all ExtendedProperties bits of SchemaOption are set.
        /// </summary>
        protected virtual void GenerateFunctionArticleScripts(SmoScriptingManager.ArticleScriptingBundle articleScriptingBundle)
        {
            Scripter scripter = articleScriptingBundle.scripter;
            SqlServerSnapshotProvider.BaseArticleWrapper baseArticleWrapper = (SqlServerSnapshotProvider.BaseArticleWrapper)articleScriptingBundle.article;
            UserDefinedFunction smoUserDefinedFunction = (UserDefinedFunction)articleScriptingBundle.smoObject;
            // Object names are qualified with their schema only when the article has a non-empty
            // destination owner.
            scripter.Options.SchemaQualify = !Utilities.IsEmptyString(baseArticleWrapper.DestinationObjectOwner);
            // Appending is needed because each generator first creates its file with a header and
            // then scripts into it.
            scripter.Options.AppendToFile = true;
            scripter.Options.NoFileGroup = true;
            scripter.Options.DriAll = false;
            scripter.Options.WithDependencies = false;
            // Assemblies are not scripted along with the function.
            scripter.Options.NoAssemblies = true;
            // Stays false for a function on a PublisherVersionIsYukonPlus publisher whose
            // AssemblyName is not empty, because neither branch below runs in that case.
            bool QIDIsOn = false;
            // The cases are: PublisherVersionIsYukonPlus with an assembly name gives false; no
            // PublisherVersionIsYukonPlus with a table-type function gives true; anything else
            // uses the function's own QuotedIdentifierStatus. Example: a table function on a
            // publisher without PublisherVersionIsYukonPlus is scripted with quoted identifiers
            // on, even if its stored status is off.
            if (!this.m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus || Utilities.IsEmptyString(smoUserDefinedFunction.AssemblyName))
            {
                if (!this.m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus && smoUserDefinedFunction.FunctionType == UserDefinedFunctionType.Table)
                {
                    QIDIsOn = true;
                }
                else
                {
                    QIDIsOn = smoUserDefinedFunction.QuotedIdentifierStatus;
                }
            }
            // The target version is changed only around the .sch script, so the .xpp script that
            // follows uses the caller's version again.
            SqlServerVersion originalTargetServerVersion = scripter.Options.TargetServerVersion;
            scripter.Options.TargetServerVersion = this.FunctionScriptingTargetVersion;
            this.GenerateNonTableArticleSchScript(scripter, baseArticleWrapper, smoUserDefinedFunction, QIDIsOn);
            scripter.Options.TargetServerVersion = originalTargetServerVersion;
            // The test needs every bit of the ExtendedProperties flag to be set in SchemaOption,
            // not just any one of them.
            if ((baseArticleWrapper.SchemaOption & CreationScriptOptions.ExtendedProperties) == CreationScriptOptions.ExtendedProperties)
            {
                this.GenerateFunctionArticleXppScript(scripter, baseArticleWrapper, smoUserDefinedFunction);
            }
        }

        /// <summary>
        /// Builds the view's .xpp file from the extended properties of the view, its columns, its
        /// indexes and its triggers, in that order. Indexes and triggers marked IgnoreForScripting
        /// are left out of both passes alike; otherwise the fill would not match the array size.
        /// </summary>
        protected virtual void GenerateViewSchemaOnlyArticleXppScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, View smoView)
        {
            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".xpp");
            scripter.Options.DriAll = false;
            PerformanceTimer timer = 
                m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                    new string[3]
                    {
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Article:{0}",
                            new object[] { articleWrapper.Name }),
                        "Scripting",
                        ".Xpp Script Generation"
                    });
            if (!this.m_SqlServerSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);
                int extendedPropertyCount = 0;

                extendedPropertyCount += smoView.ExtendedProperties.Count;
                IEnumerator columnCountEnumerator = smoView.Columns.GetEnumerator();
                try
                {
                    while (columnCountEnumerator.MoveNext())
                    {
                        Column column = (Column)columnCountEnumerator.Current;
                        extendedPropertyCount += column.ExtendedProperties.Count;
                    }
                }
                finally
                {
                    IDisposable columnCountDisposable = columnCountEnumerator as IDisposable;
                    if (columnCountDisposable == null)
                    {
                    }
                    else
                    {
                        columnCountDisposable.Dispose();
                    }
                }
                // Indexes marked IgnoreForScripting add nothing to the count, which matches the
                // skip in the fill loop below.
                IEnumerator indexCountEnumerator = ((IEnumerable)smoView.Indexes).GetEnumerator();
                try
                {
                    while (indexCountEnumerator.MoveNext())
                    {
                        Index countedIndex = (Index)indexCountEnumerator.Current;
                        if (!countedIndex.IgnoreForScripting)
                        {
                            extendedPropertyCount += countedIndex.ExtendedProperties.Count;
                        }
                    }
                }
                finally
                {
                    IDisposable indexCountDisposable = indexCountEnumerator as IDisposable;
                    if (indexCountDisposable == null)
                    {
                    }
                    else
                    {
                        indexCountDisposable.Dispose();
                    }
                }
                // Triggers are counted with the same IgnoreForScripting rule as indexes.
                IEnumerator triggerCountEnumerator = ((IEnumerable)smoView.Triggers).GetEnumerator();
                try
                {
                    while (triggerCountEnumerator.MoveNext())
                    {
                        Trigger trigger = (Trigger)triggerCountEnumerator.Current;
                        if (!trigger.IgnoreForScripting)
                        {
                            extendedPropertyCount += trigger.ExtendedProperties.Count;
                        }
                    }
                }
                finally
                {
                    IDisposable triggerCountDisposable = triggerCountEnumerator as IDisposable;
                    if (triggerCountDisposable == null)
                    {
                    }
                    else
                    {
                        triggerCountDisposable.Dispose();
                    }
                }
                // Example: 1 view property, 2 column properties, an ignored index with 3
                // properties and a kept trigger with 1 property give a count of 4; the ignored
                // index's properties are neither counted nor stored.
                if (extendedPropertyCount > 0)
                {
                    // The order of the fill loops (view, columns, indexes, triggers) is the order
                    // in which the properties are scripted.
                    SqlSmoObject[] list = new SqlSmoObject[extendedPropertyCount];
                    int index = 0;
                    foreach (ExtendedProperty ep in smoView.ExtendedProperties)
                    {
                        list[index] = ep;
                        index++;
                    }
                    IEnumerator columnEnumerator = smoView.Columns.GetEnumerator();
                    try
                    {
                        while (columnEnumerator.MoveNext())
                        {
                            Column c = (Column)columnEnumerator.Current;
                            foreach (ExtendedProperty ep in c.ExtendedProperties)
                            {
                                list[index] = ep;
                                index++;
                            }
                        }
                    }
                    finally
                    {
                        IDisposable columnDisposable = columnEnumerator as IDisposable;
                        if (columnDisposable == null)
                        {
                        }
                        else
                        {
                            columnDisposable.Dispose();
                        }
                    }
                    IEnumerator indexEnumerator = ((IEnumerable)smoView.Indexes).GetEnumerator();
                    try
                    {
                        while (indexEnumerator.MoveNext())
                        {
                            Index i = (Index)indexEnumerator.Current;
                            if (!i.IgnoreForScripting)
                            {
                                foreach (ExtendedProperty ep in i.ExtendedProperties)
                                {
                                    list[index] = ep;
                                    index++;
                                }
                            }
                        }
                    }
                    finally
                    {
                        IDisposable indexDisposable = indexEnumerator as IDisposable;
                        if (indexDisposable == null)
                        {
                        }
                        else
                        {
                            indexDisposable.Dispose();
                        }
                    }
                    IEnumerator triggerEnumerator = ((IEnumerable)smoView.Triggers).GetEnumerator();
                    try
                    {
                        while (triggerEnumerator.MoveNext())
                        {
                            Trigger trigger = (Trigger)triggerEnumerator.Current;
                            if (!trigger.IgnoreForScripting)
                            {
                                foreach (ExtendedProperty ep in trigger.ExtendedProperties)
                                {
                                    list[index] = ep;
                                    index++;
                                }
                            }
                        }
                    }
                    finally
                    {
                        IDisposable triggerDisposable = triggerEnumerator as IDisposable;
                        if (triggerDisposable == null)
                        {
                        }
                        else
                        {
                            triggerDisposable.Dispose();
                        }
                    }
                    // Writes all gathered properties into the view's .xpp file in one call.
                    ScriptExtendedPropertyList(scripter, list);
                }
            }
            timer.Stop();
            // Uses the same labels and XPPGEN completion task as the function and procedure .xpp
            // generators.
            ProcessGeneratedFile(new string[4]
            {
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Article:{0}",
                    new object[] { articleWrapper.Name }),
                "Scripting",
                ".Xpp Script Generation",
                "Post File Generation Processing"
            }, scripter.Options.FileName, 
            this.ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_XPPGEN));
        }

        /// <summary>
        /// Writes the view's .trg file, scripting each trigger not marked IgnoreForScripting one at
        /// a time. The quoted-identifier handling is chosen per trigger, so one file can hold
        /// triggers scripted in both ways.
        /// </summary>
        protected virtual void GenerateViewSchemaOnlyArticleTrgScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, View smoView)
        {
            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".trg");
            scripter.Options.DriAll = false;
            PerformanceTimer timer = 
                m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                    new string[3]
                    {
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Article:{0}",
                            new object[] { articleWrapper.Name }),
                        "Scripting",
                        ".Trg Script Generation"
                    });
            if (!this.m_SqlServerSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);
                // A view without triggers still gets a .trg file that holds only the header.
                if (smoView.Triggers.Count > 0)
                {
                    // One single-slot array is reused: each kept trigger overwrites slot 0 before
                    // it is scripted, so every call sees exactly one trigger.
                    SqlSmoObject[] singleTriggerArray = new SqlSmoObject[1];
                    IEnumerator triggerEnumerator = ((IEnumerable)smoView.Triggers).GetEnumerator();
                    try
                    {
                        while (triggerEnumerator.MoveNext())
                        {
                            Trigger trig = (Trigger)triggerEnumerator.Current;
                            if (!trig.IgnoreForScripting)
                            {
                                singleTriggerArray[0] = trig;
                                // Because && binds tighter than ||, this reads as
                                // (PublisherVersionIsYukonPlus and an assembly name) or
                                // QuotedIdentifierStatus. Example: a trigger with no assembly name
                                // and quoted identifiers off takes the else branch even on a
                                // PublisherVersionIsYukonPlus publisher.
                                if (this.m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus && !Utilities.IsEmptyString(trig.AssemblyName) || trig.QuotedIdentifierStatus)
                                {
                                    scripter.ScriptWithList(singleTriggerArray);
                                }
                                else
                                {
                                    // Triggers that meet neither condition go through the
                                    // quoted-identifier-off helper instead of plain
                                    // ScriptWithList.
                                    ScriptQuotedIdentifierOffObjects(scripter, singleTriggerArray);
                                }
                            }
                        }
                    }
                    finally
                    {
                        IDisposable triggerDisposable = triggerEnumerator as IDisposable;
                        if (triggerDisposable == null)
                        {
                        }
                        else
                        {
                            triggerDisposable.Dispose();
                        }
                    }
                }
            }
            timer.Stop();
            // This generator passes only the three timer labels, with no post-processing label,
            // and reports completion under INITSYNC_TASK_TRGGEN.
            ProcessGeneratedFile(new string[3]
            {
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Article:{0}",
                    new object[] { articleWrapper.Name }), "Scripting", ".Trg Script Generation"
            }, scripter.Options.FileName, 
            this.ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_TRGGEN));
        }

        /// <summary>
        /// Writes the view's index file and, when requested, its statistics. The file extension and
        /// completion task come from IndexScriptExtension and ViewIndexScriptTaskID.
        /// TargetServerVersion is saved first and put back only at the very end, after
        /// post-processing.
        /// </summary>
        protected virtual void GenerateViewSchemaOnlyArticleIdxScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, View smoView)
        {
            SqlServerVersion originalTargetServerVersion = scripter.Options.TargetServerVersion;
            // IndexScriptingTargetVersion is used unless every IndexPartitioningSchemes bit is
            // set; with that flag set, the caller's version stays in force.
            if ((articleWrapper.SchemaOption & CreationScriptOptions.IndexPartitioningSchemes) != CreationScriptOptions.IndexPartitioningSchemes)
            {
                scripter.Options.TargetServerVersion = this.IndexScriptingTargetVersion;
            }
            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, this.IndexScriptExtension);
            scripter.Options.DriAll = false;
            PerformanceTimer timer = 
                m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                    new string[3]
                    {
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Article:{0}",
                            new object[] { articleWrapper.Name }),
                        "Scripting",
                        ".Idx Script Generation"
                    });
            if (!this.m_SqlServerSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);
                // With no indexes the index script step is skipped, but statistics may still be
                // written below.
                if (smoView.Indexes.Count > 0)
                {
                    // The array is sized to the full Indexes count and filled with every index;
                    // unlike the .xpp generator, IgnoreForScripting is not checked here, so all of
                    // them are passed to ScriptWithList.
                    SqlSmoObject[] idxList = new SqlSmoObject[smoView.Indexes.Count];
                    int index = 0;
                    IEnumerator indexEnumerator = ((IEnumerable)smoView.Indexes).GetEnumerator();
                    try
                    {
                        while (indexEnumerator.MoveNext())
                        {
                            Index i = (Index)indexEnumerator.Current;
                            if ((articleWrapper.SchemaOption & CreationScriptOptions.FileGroups) == CreationScriptOptions.FileGroups)
                            {
                                string fileGroupName = i.FileGroup;
                            }
                            idxList[index] = i;
                            index++;
                        }
                    }
                    finally
                    {
                        IDisposable indexDisposable = indexEnumerator as IDisposable;
                        if (indexDisposable == null)
                        {
                        }
                        else
                        {
                            indexDisposable.Dispose();
                        }
                    }
                    scripter.ScriptWithList(idxList);
                }

                // Statistics are written only when every Statistics bit of SchemaOption is set,
                // and they follow the indexes in the same file.
                if ((articleWrapper.SchemaOption & CreationScriptOptions.Statistics) == CreationScriptOptions.Statistics)
                {
                    IEnumerator statisticEnumerator = smoView.Statistics.GetEnumerator();
                    try
                    {
                        while (statisticEnumerator.MoveNext())
                        {
                            Statistic statistic = (Statistic)statisticEnumerator.Current;
                            // Clearing IgnoreForScripting on each statistic changes the SMO
                            // objects themselves, so the flag stays cleared after this method
                            // returns.
                            statistic.IgnoreForScripting = false;
                        }
                    }
                    finally
                    {
                        IDisposable statisticDisposable = statisticEnumerator as IDisposable;
                        if (statisticDisposable == null)
                        {
                        }
                        else
                        {
                            statisticDisposable.Dispose();
                        }
                    }
                    ScriptStatistics(scripter, smoView.Statistics);
                }
            }
            timer.Stop();
            ProcessGeneratedFile(new string[4]
            {
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Article:{0}",
                    new object[] { articleWrapper.Name }),
                "Scripting",
                ".Idx Script Generation",
                "Post File Generation Processing"
            }, scripter.Options.FileName, 
            this.ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, this.ViewIndexScriptTaskID));
            // Putting the version back after ProcessGeneratedFile means post-processing still runs
            // while the overridden target version is in effect on the scripter.
            scripter.Options.TargetServerVersion = originalTargetServerVersion;
        }

        /// <summary>
        /// Writes the .sch file for a function or view: a header, then the article's pre-creation
        /// command, then the object itself if all PrimaryObject bits are set. SchemaOption is read
        /// through the Article cast. Permissions are scripted only when that flag is set, and they
        /// are reset to false at the end so that later generators using the same scripter do not
        /// script them.
        /// </summary>
        protected virtual void GenerateNonTableArticleSchScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, SqlSmoObject smoObject, bool quotedIdentifierOn)
        {
            Article article = (Article)articleWrapper;
            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".sch");
            scripter.Options.DriAll = false;
            scripter.Options.Permissions = (article.SchemaOption & CreationScriptOptions.Permissions) == CreationScriptOptions.Permissions;
            PerformanceTimer timer = 
                m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                    new string[3]
                    {
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Article:{0}",
                            new object[] { articleWrapper.Name }),
                        "Scripting",
                        ".Sch Script Generation"
                    });
            if (!this.m_SqlServerSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);
                // The pre-creation command is written after the header and before the object
                // definition, so it runs first when the file is applied.
                SnapshotProvider.PutCommandIntoScriptFile(articleWrapper.FormattedPreCreationCommand, scripter.Options.FileName);
                // The object is wrapped in a one-element array because the quoted-identifier
                // helpers take a list.
                SqlSmoObject[] list = new SqlSmoObject[1]
                {
                    smoObject
                };
                // Without PrimaryObject, the .sch file holds only the header and the pre-creation
                // command.
                if ((article.SchemaOption & CreationScriptOptions.PrimaryObject) == CreationScriptOptions.PrimaryObject)
                {
                    // The caller decides this flag; functions pass the result of their case
                    // analysis, and views pass their own QuotedIdentifierStatus.
                    if (quotedIdentifierOn)
                    {
                        ScriptQuotedIdentifierOnObjects(scripter, list);
                    }
                    else
                    {
                        ScriptQuotedIdentifierOffObjects(scripter, list);
                    }
                }
            }
            timer.Stop();
            // No completion delegate is passed here, unlike the index, trigger and .xpp
            // generators; this method also calls no ProgressTracker itself.
            ProcessGeneratedFile(new string[4]
            {
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Article:{0}",
                    new object[] { articleWrapper.Name }),
                "Scripting",
                ".Sch Script Generation",
                "Post File Generation Processing"
            }, scripter.Options.FileName);
            scripter.Options.Permissions = false;
        }

        /// <summary>
        /// Scripts a view article in schema-only form. The .sch file is always written; the index,
        /// trigger and .xpp files follow in that order, each controlled by its own SchemaOption
        /// test. Unlike the function path, it leaves TargetServerVersion unchanged for the .sch
        /// file and does not set NoFileGroup or NoAssemblies.
        /// </summary>
        protected virtual void GenerateViewSchemaOnlyArticleScripts(SmoScriptingManager.ArticleScriptingBundle articleScriptingBundle)
        {
            Scripter scripter = articleScriptingBundle.scripter;
            SqlServerSnapshotProvider.BaseArticleWrapper baseArticleWrapper = (SqlServerSnapshotProvider.BaseArticleWrapper)articleScriptingBundle.article;
            Article article = (Article)baseArticleWrapper;
            View view = (View)articleScriptingBundle.smoObject;
            scripter.Options.SchemaQualify = !Utilities.IsEmptyString(baseArticleWrapper.DestinationObjectOwner);
            scripter.Options.DriAll = false;
            scripter.Options.AppendToFile = true;
            scripter.Options.WithDependencies = false;
            // The view's stored QuotedIdentifierStatus is passed straight through, with no version
            // or assembly cases as there are for functions.
            this.GenerateNonTableArticleSchScript(scripter, baseArticleWrapper, view, view.QuotedIdentifierStatus);
            // Either index flag is enough, because the test only needs a non-zero overlap.
            // Example: with only NonClusteredIndexes set, the masked value is non-zero and the
            // index file is generated.
            if ((article.SchemaOption & (CreationScriptOptions.ClusteredIndexes | CreationScriptOptions.NonClusteredIndexes)) != 0)
            {
                this.GenerateViewSchemaOnlyArticleIdxScript(scripter, baseArticleWrapper, view);
            }
            // Triggers need all bits of UserTriggers, and extended properties need all bits of
            // ExtendedProperties.
            if ((article.SchemaOption & CreationScriptOptions.UserTriggers) == CreationScriptOptions.UserTriggers)
            {
                this.GenerateViewSchemaOnlyArticleTrgScript(scripter, baseArticleWrapper, view);
            }
            if ((article.SchemaOption & CreationScriptOptions.ExtendedProperties) == CreationScriptOptions.ExtendedProperties)
            {
                this.GenerateViewSchemaOnlyArticleXppScript(scripter, baseArticleWrapper, view);
            }
        }

        /// <summary>
        /// Builds a stored procedure's .xpp file, using the same count-then-fill pattern as the
        /// function version, but over only the procedure's own extended properties and those of its
        /// parameters.
        /// </summary>
        protected virtual void GenerateStoredProcedureArticleXppScript(Scripter scripter, SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper, StoredProcedure smoStoredProcedure)
        {
            scripter.Options.FileName = ConstructArticleFilePath(articleWrapper, ".xpp");
            scripter.Options.DriAll = false;
            PerformanceTimer timer = 
                m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                    new string[3]
                    {
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Article:{0}",
                            new object[] { articleWrapper.Name }),
                        "Scripting",
                        ".Xpp Script Generation"
                    });
            if (!this.m_SqlServerSnapshotProvider.TryReusingGeneratedFile(scripter.Options.FileName))
            {
                SnapshotProvider.CreateEmptyUniCodeFileWithHeader(scripter.Options.FileName);
                int extendedPropertyCount = 0;

                extendedPropertyCount += smoStoredProcedure.ExtendedProperties.Count;
                // Parameters is enumerated without generics, and each item is cast to
                // StoredProcedureParameter.
                IEnumerator parameterCountEnumerator = ((IEnumerable)smoStoredProcedure.Parameters).GetEnumerator();
                try
                {
                    while (parameterCountEnumerator.MoveNext())
                    {
                        StoredProcedureParameter spp = (StoredProcedureParameter)parameterCountEnumerator.Current;
                        extendedPropertyCount += spp.ExtendedProperties.Count;
                    }
                }
                finally
                {
                    IDisposable parameterCountDisposable = parameterCountEnumerator as IDisposable;
                    if (parameterCountDisposable == null)
                    {
                    }
                    else
                    {
                        parameterCountDisposable.Dispose();
                    }
                }
                // Example: 2 procedure properties and parameters carrying 1 and 0 properties give
                // a count of 3, filled as [procedure, procedure, parameter1]. A count of 0 leaves
                // a header-only file.
                if (extendedPropertyCount > 0)
                {
                    SqlSmoObject[] list = new SqlSmoObject[extendedPropertyCount];
                    int index = 0;
                    foreach (ExtendedProperty ep in smoStoredProcedure.ExtendedProperties)
                    {
                        list[index] = ep;
                        index++;
                    }
                    IEnumerator parameterEnumerator = ((IEnumerable)smoStoredProcedure.Parameters).GetEnumerator();
                    try
                    {
                        while (parameterEnumerator.MoveNext())
                        {
                            StoredProcedureParameter spp = (StoredProcedureParameter)parameterEnumerator.Current;
                            foreach (ExtendedProperty ep in spp.ExtendedProperties)
                            {
                                list[index] = ep;
                                index++;
                            }
                        }
                    }
                    finally
                    {
                        IDisposable parameterDisposable = parameterEnumerator as IDisposable;
                        if (parameterDisposable == null)
                        {
                        }
                        else
                        {
                            parameterDisposable.Dispose();
                        }
                    }
                    // The fill must end with index equal to the array length, which holds only
                    // while both passes walk the same parameters.
                    ScriptExtendedPropertyList(scripter, list);
                }
            }
            timer.Stop();
            // Reports completion under the same XPPGEN task used by the function and view
            // extended-property files.
            ProcessGeneratedFile(new string[4]
            {
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Article:{0}",
                    new object[] { articleWrapper.Name }),
                "Scripting",
                ".Xpp Script Generation",
                "Post File Generation Processing"
            }, scripter.Options.FileName, 
            this.ProgressTracker.CreateTaskCompletionDelegate(articleWrapper.Name, TaskID.INITSYNC_TASK_XPPGEN));
        }
    }
}
