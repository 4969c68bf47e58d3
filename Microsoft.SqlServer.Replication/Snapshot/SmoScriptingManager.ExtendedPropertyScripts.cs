/*
 * Turns extended properties of SMO objects into sp_addextendedproperty calls and appends them to
 * the scripter's output file, and runs the analysis passes that look at table articles' check and
 * default constraints and at non-article dependencies. ScriptExtendedPropertyList calls
 * ScriptOneExtendedProperty for each property; that builds the name, uses FormatSqlVariant for the
 * value and uses GetParams for the level arguments, with GetParams recursing up through parent
 * objects and calling GetUser for the schema level. AnalyzeCheckAndDefaultConstraints passes no
 * constraint argument to its setup and result delegates; instead it writes the current constraint,
 * table and article into the m_CurrentCheckDefaultExternalReferencesAnalysisParameters field just
 * before each ExecuteWithOptionalResults call. The nested types are small carriers and adaptors
 * used by this scripting flow.
 */
namespace Microsoft.SqlServer.Replication.Snapshot {
	using System;
	using System.Collections;
	using System.Diagnostics;
	using System.IO;
	using System.Globalization;
	using System.Data;
	using Microsoft.SqlServer.Management.Smo;
	using Microsoft.SqlServer.Management.Common;
	using Microsoft.SqlServer.Replication;
	using Microsoft.SqlServer.Server;

    internal abstract partial class SmoScriptingManager: BaseScriptingManager{
        /// <summary>
        /// Shared marker instance; FormatSqlVariant matches its type and writes NULL for it, the
        /// same as for a C# null value.
        /// </summary>
        static internal NullExtendedPropertyValue   cNullExtendedPropertyValue = new NullExtendedPropertyValue();

        /// <summary>
        /// Holds the inputs for one check/default external-reference analysis.
        /// AnalyzeCheckAndDefaultConstraints sets the dictionary and function collection once per
        /// run, the article, table name and schema once per table, and checkOrDefault once per
        /// constraint.
        /// </summary>
        private struct CheckDefaultExternalReferencesAnalysisParameters{
            public System.Collections.IDictionary                   dictUrnKeyArticleScriptingBundles;
            public Microsoft.SqlServer.Management.Smo.UserDefinedFunctionCollection   userDefinedFunctionCollection;
            public string                                            baseTableName;
            public string                                            baseTableSchema;
            public Microsoft.SqlServer.Management.Smo.ScriptNameObjectBase   checkOrDefault;
            public Microsoft.SqlServer.Replication.Article         article;
        }

        /// <summary>
        /// Groups a check constraint with its base table's name and schema, its article and an
        /// array of replicated columns, so they can be handed on as one value.
        /// </summary>
        internal struct CheckConstraintColumnsAnalysisParameters{
            public System.Array                                     sortedReplicatedColumns;
            public string                                           baseTableName;
            public string                                           baseTableSchema;
            public Microsoft.SqlServer.Replication.Article          article;
            public Microsoft.SqlServer.Management.Smo.Check         smoCheck;
        }

        /// <summary>
        /// Empty class used only as a type tag, so that a value meaning SQL NULL can be told apart
        /// by its type.
        /// </summary>
        internal class NullExtendedPropertyValue{}

        /// <summary>
        /// Adapts a ServerConnection to ICancellableOperation so callers can cancel the SMO work
        /// running on that connection.
        /// </summary>
        private class SmoOperationCancellationWrapper:ICancellableOperation{
            private ServerConnection        m_ServerConnection;

            /// <summary>
            /// Private so that the wrapper can only be built with a connection.
            /// </summary>
            private SmoOperationCancellationWrapper(){}

            public SmoOperationCancellationWrapper(ServerConnection serverConnection){m_ServerConnection = serverConnection;}

            /// <summary>
            /// A null connection makes Cancel do nothing rather than throw.
            /// </summary>
            public void Cancel(){if (null != m_ServerConnection) m_ServerConnection.Cancel();}
        }

        /// <summary>
        /// Pairs a replication article with the SMO object that scripts it. The scripter is left
        /// null by the constructor, and any code that needs one must assign it.
        /// </summary>
        internal class ArticleScriptingBundle{
            public SqlServerSnapshotProvider.ISQLServerBaseArticle  article;
            public Microsoft.SqlServer.Management.Smo.SqlSmoObject  smoObject;
            public Microsoft.SqlServer.Management.Smo.Scripter      scripter;

            public ArticleScriptingBundle(SqlServerSnapshotProvider.ISQLServerBaseArticle article, Microsoft.SqlServer.Management.Smo.SqlSmoObject smoObject){
                this.article = article;
                this.smoObject = smoObject;
                scripter = null;
            }
        }

        /// <summary>
        /// Exposes a sorted SMO DependencyCollection as a plain IEnumerable so it can be passed
        /// where a list of Urns is expected.
        /// </summary>
        private class DependencyCollectionToUrnListEnumerationAdaptor:IEnumerable{
            /// <summary>
            /// Forwards MoveNext, Reset and Current to the wrapped collection enumerator without
            /// changing the items.
            /// </summary>
            private class DependencyNodeToUrnEnumerator:IEnumerator{
                IEnumerator     m_SortedDependencyNodeEnumerator;

                /// <summary>
                /// Private so that the enumerator can only be built around an existing enumerator.
                /// </summary>
                private DependencyNodeToUrnEnumerator(){}

                public DependencyNodeToUrnEnumerator(IEnumerator sortedDependencyNodeEnumerator){m_SortedDependencyNodeEnumerator = sortedDependencyNodeEnumerator;}

                public void Reset(){m_SortedDependencyNodeEnumerator.Reset();}

                public bool MoveNext(){
                    return m_SortedDependencyNodeEnumerator.MoveNext();
                }

                // the sorted collection's items are the objects' Urns
                public object Current{get{return m_SortedDependencyNodeEnumerator.Current;}}
            }

            Microsoft.SqlServer.Management.Smo.DependencyCollection     m_SortedDependencyCollection;

            /// <summary>
            /// Private so that the adaptor can only be built around a collection.
            /// </summary>
            private DependencyCollectionToUrnListEnumerationAdaptor(){}

            public DependencyCollectionToUrnListEnumerationAdaptor(Microsoft.SqlServer.Management.Smo.DependencyCollection sortedDependencyCollection){m_SortedDependencyCollection = sortedDependencyCollection;}

            /// <summary>
            /// Each call wraps a fresh enumerator of the collection, so every foreach starts from
            /// the first node on its own.
            /// </summary>
            public IEnumerator GetEnumerator(){return new DependencyNodeToUrnEnumerator(m_SortedDependencyCollection.GetEnumerator());}
        }

        /// <summary>
        /// Runs one external-reference query per check constraint and per column default constraint
        /// of each table article, and hands the results to AnalyzeCheckDefaultExternalReferences.
        /// </summary>
        protected virtual void AnalyzeCheckAndDefaultConstraints(ArrayList articleScriptingBundles, IDictionary dictUrnKeyArticleScriptingBundles){
            // When PublisherVersionIsShilohPlus is false the method returns at once, with no log
            // message, no timer and no analysis.
            if (m_SqlServerSnapshotProvider.PublisherVersionIsShilohPlus){
                LogMessage(StringResources.AnalyzingCheckAndDefaultConstraints);
                PerformanceTimer    performanceTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                    new string[]{
                                    "Scripting",
                                    "Analyzing Check and Default Constraint References"
                                }
                );
                // These two values stay the same for every constraint in this run, so they are set
                // once before the loops.
                m_CurrentCheckDefaultExternalReferencesAnalysisParameters.dictUrnKeyArticleScriptingBundles = dictUrnKeyArticleScriptingBundles;
                // The user-defined functions are looked up by name in the publisher database, as
                // given by the snapshot generation agent.
                m_CurrentCheckDefaultExternalReferencesAnalysisParameters.userDefinedFunctionCollection = m_SmoServer.Databases[m_SnapshotProvider.m_SnapshotGenerationAgent.PublisherDatabase].UserDefinedFunctions;

                foreach (ArticleScriptingBundle articleScriptingBundle in articleScriptingBundles){
                    // Non-article entries in the bundle list are skipped; the cast below goes
                    // through BaseArticleWrapper's conversion to reach the Article.
                    if (articleScriptingBundle.article.IsArticleObject){
                        Microsoft.SqlServer.Replication.Article article = (Microsoft.SqlServer.Replication.Article)(SqlServerSnapshotProvider.BaseArticleWrapper)articleScriptingBundle.article;
                        // Only articles whose type maps to the SMO type name "Table" have
                        // constraints to walk; the bundle's SMO object is then cast to Table.
                        if ("Table" == MapArticleTypeToSmoObjectType(article.Type)){
                            Table smoTable = (Table)articleScriptingBundle.smoObject;
                            // Per-table values are written before either constraint loop, so every
                            // constraint of this table is analyzed with the same article, name and
                            // schema.
                            m_CurrentCheckDefaultExternalReferencesAnalysisParameters.article = article;
                            m_CurrentCheckDefaultExternalReferencesAnalysisParameters.baseTableName = smoTable.Name;
                            m_CurrentCheckDefaultExternalReferencesAnalysisParameters.baseTableSchema = smoTable.Schema;
                            foreach (Microsoft.SqlServer.Management.Smo.Check smoCheck in smoTable.Checks){
                                // Checks marked IgnoreForScripting are not scripted, so they are
                                // not analyzed either.
                                if (!smoCheck.IgnoreForScripting){
                                    // The current constraint is recorded in the shared field just
                                    // before the call, because the delegates are given no
                                    // constraint argument.
                                    m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault = smoCheck;
                                    ExecuteWithOptionalResults(
                                        new Microsoft.SqlServer.Replication.AgentCore.CommandSetupDelegate(SetupGetCheckDefaultExternalReferencesCommand),
                                        new Microsoft.SqlServer.Replication.AgentCore.ProcessResultsDelegate(AnalyzeCheckDefaultExternalReferences)
                                    );
                                }
                            }
                            // Default constraints belong to columns, not to the table, so each
                            // column is inspected; columns with no default give null and are
                            // skipped.
                            foreach (Microsoft.SqlServer.Management.Smo.Column smoColumn in smoTable.Columns){
                                Microsoft.SqlServer.Management.Smo.DefaultConstraint smoDefaultConstraint = smoColumn.DefaultConstraint;
                                if ((null != smoDefaultConstraint) && !smoDefaultConstraint.IgnoreForScripting){
                                    m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault = smoDefaultConstraint;
                                    ExecuteWithOptionalResults(
                                        new Microsoft.SqlServer.Replication.AgentCore.CommandSetupDelegate(SetupGetCheckDefaultExternalReferencesCommand),
                                        new Microsoft.SqlServer.Replication.AgentCore.ProcessResultsDelegate(AnalyzeCheckDefaultExternalReferences)
                                    );
                                }
                            }
                        }
                    }
                }

                // The timer covers all tables and constraints of this pass.
                performanceTimer.Stop();
            }
        }

        /// <summary>
        /// Times and logs one pass of PerArticleDependenciesAnalyzer, built over the server, the
        /// provider, all article bundles and the shared scripter.
        /// </summary>
        protected virtual void AnalyzeNonArticleObjectDependencies(ArrayList articleScriptingBundles, Microsoft.SqlServer.Management.Smo.Scripter scripter){
            LogMessage(StringResources.AnalyzingNonArticleObjectDependencies);
            PerformanceTimer    performanceTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                new string[]{
                                "Scripting",
                                "Analyzing Non Article Object Dependencies"
                            }
            );
            PerArticleDependenciesAnalyzer  perArticleDependenciesAnalyzer = new PerArticleDependenciesAnalyzer(m_SmoServer, m_SqlServerSnapshotProvider, articleScriptingBundles, scripter);
            perArticleDependenciesAnalyzer.PerformPerArticleDependenciesAnalysis();
            performanceTimer.Stop();
        }

        /// <summary>
        /// Renders an extended property value as T-SQL literal text. Both null and the
        /// NullExtendedPropertyValue marker become the keyword NULL. Integer and floating types use
        /// the invariant culture, so a double 1.5 is written as 1.5 even on a machine whose decimal
        /// separator is a comma.
        /// </summary>
        protected string FormatSqlVariant(object sqlVariant){
            if ((null == sqlVariant) || (sqlVariant is NullExtendedPropertyValue))return "NULL";
            if ((sqlVariant is int) || (sqlVariant is short) || (sqlVariant is long) || (sqlVariant is double) || (sqlVariant is float))return System.Convert.ToString(sqlVariant, System.Globalization.CultureInfo.InvariantCulture);
            // Binary values go through ByteArrayToHexadecimalString and are not quoted like the
            // string cases below.
            if (sqlVariant is byte[])return Microsoft.SqlServer.Replication.Utilities.ByteArrayToHexadecimalString((byte[])sqlVariant);
            // A Guid is written in "D" form, which is 36 characters: 32 hex digits in five groups
            // joined by hyphens, and is then wrapped by MakeSqlNStringLiteral.
            if (sqlVariant is Guid)return Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(((System.Guid)sqlVariant).ToString("D", System.Globalization.CultureInfo.InvariantCulture));
            if (sqlVariant is string)return Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(sqlVariant.ToString());
            // A DateTime is written with the invariant culture's general "G" pattern, so the text
            // does not depend on the machine's locale; any type not listed falls through to its
            // own ToString().
            if (sqlVariant is DateTime)return Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(((System.DateTime)sqlVariant).ToString("G", System.Globalization.CultureInfo.InvariantCulture));
            return sqlVariant.ToString();
        }

        //ok not to check IgnorUserDependency, we never ignore user
        protected string GetUser(Microsoft.SqlServer.Management.Smo.SqlSmoObject objParent, Microsoft.SqlServer.Management.Smo.ScriptingOptions so){
            // Only schema-scoped objects get a level-0 pair; a non-empty ScriptSchema takes the
            // place of the object's Schema. For any other object null is returned, and
            // string.Format in GetParams turns that null into an empty string.
            ScriptSchemaObjectBase sbase = objParent as ScriptSchemaObjectBase;
            if (null != sbase){
                string s = Microsoft.SqlServer.Replication.Utilities.IsEmptyString(sbase.ScriptSchema)?sbase.Schema:sbase.ScriptSchema;
                // The enum values are compared as ints, so any target version at or above
                // Version90 gets the SCHEMA level-0 type; older targets get USER with the same
                // name.
                if ((int)SqlServerVersion.Version90 <= (int)this.DefaultTargetVersion)return string.Format(System.Globalization.CultureInfo.InvariantCulture, "N'SCHEMA', {0}", Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(s));
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "N'USER', {0}", Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(s));
            }
            return null;
        }

        /// <summary>
        /// Builds the level-type and level-name arguments that follow the value in
        /// sp_addextendedproperty. The object's own name is a non-empty ScriptName, else its Name.
        /// Child objects recurse into their parent and append their own pair. For example, a column
        /// C of table T in schema S with a Version90 target gives ",N'SCHEMA', &lt;S&gt;, N'TABLE',
        /// &lt;T&gt;, N'COLUMN', &lt;C&gt;", where each &lt;x&gt; is the MakeSqlNStringLiteral of
        /// that name.
        /// </summary>
        protected string GetParams(Microsoft.SqlServer.Management.Smo.SqlSmoObject objParent, Microsoft.SqlServer.Management.Smo.ScriptingOptions so){
            string s = null;
            string a = null;
            ScriptNameObjectBase nb = objParent as ScriptNameObjectBase;
            if (null != nb)
                a = Microsoft.SqlServer.Replication.Utilities.IsEmptyString(nb.ScriptName)?nb.Name:nb.ScriptName;
            else{
                NamedSmoObject n = objParent as NamedSmoObject;
                if (null != n)
                    a = n.Name;
            }

            // The switch matches the exact runtime type name, so only these concrete SMO types
            // have a case; any other type reaches the default case and its Debug.Fail.
            switch(objParent.GetType().ToString()){
                case "Microsoft.SqlServer.Management.Smo.Database":
                    // A property on the database itself takes no level arguments, so the result
                    // stays empty.
                    s = string.Empty;
                    break;
                case "Microsoft.SqlServer.Management.Smo.Schema":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "N'SCHEMA', {0}", Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.DatabaseRole":
                case "Microsoft.SqlServer.Management.Smo.ApplicationRole":
                case "Microsoft.SqlServer.Management.Smo.User":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "N'USER', {0}", Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.UserDefinedDataType":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "N'TYPE', {0}", Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.Table":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'TABLE', {1}", GetUser(objParent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.View":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'VIEW', {1}", GetUser(objParent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.StoredProcedure":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'PROCEDURE', {1}", GetUser(objParent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.Synonym":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'SYNONYM', {1}", GetUser(objParent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.Rule":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'RULE', {1}", GetUser(objParent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.Default":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'DEFAULT', {1}", GetUser(objParent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.UserDefinedFunction":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'FUNCTION', {1}", GetUser(objParent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.Column":
                    // A column's pair is appended to its parent's full argument list; that list
                    // already starts with a comma because of the prefix step below.
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'COLUMN', {1}", GetParams(((Microsoft.SqlServer.Management.Smo.Column)objParent).Parent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.Index":
                    Index   indexMember = (Microsoft.SqlServer.Management.Smo.Index)objParent;
                    // An index with IndexKeyType.None is written as INDEX; primary and unique keys
                    // are written as CONSTRAINT.
                    if (IndexKeyType.None == indexMember.IndexKeyType)
                        s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'INDEX', {1}", GetParams(((Microsoft.SqlServer.Management.Smo.Index)objParent).Parent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    else
                        s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'CONSTRAINT', {1}", GetParams(((Microsoft.SqlServer.Management.Smo.Index)objParent).Parent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.Trigger":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'TRIGGER', {1}", GetParams(((Microsoft.SqlServer.Management.Smo.Trigger)objParent).Parent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.StoredProcedureParameter":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'PARAMETER', {1}", GetParams(((Microsoft.SqlServer.Management.Smo.StoredProcedureParameter)objParent).Parent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.UserDefinedFunctionParameter":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'PARAMETER', {1}", GetParams(((Microsoft.SqlServer.Management.Smo.UserDefinedFunctionParameter)objParent).Parent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.UserDefinedAggregateParameter":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'PARAMETER', {1}", GetParams(((Microsoft.SqlServer.Management.Smo.UserDefinedAggregateParameter)objParent).Parent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.Check":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'CONSTRAINT', {1}", GetParams(((Microsoft.SqlServer.Management.Smo.Check)objParent).Parent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.ForeignKey":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'CONSTRAINT', {1}", GetParams(((Microsoft.SqlServer.Management.Smo.ForeignKey)objParent).Parent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.DefaultConstraint":
                    // A default constraint's Parent is its column, so Parent.Parent reaches the
                    // table, and CONSTRAINT is placed at the column's level.
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'CONSTRAINT', {1}", GetParams(((Microsoft.SqlServer.Management.Smo.DefaultConstraint)objParent).Parent.Parent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.XmlSchemaCollection":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'XML SCHEMA COLLECTION', {1}", GetUser(objParent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.PartitionFunction":
                    // Partition functions, schemes and assemblies are written with their own type
                    // as level 0, with no schema pair in front.
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "N'PARTITION FUNCTION', {0}", Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.PartitionScheme":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "N'PARTITION SCHEME', {0}", Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.SqlAssembly":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "N'ASSEMBLY', {0}", Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.UserDefinedType":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'TYPE', {1}", GetUser(objParent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                case "Microsoft.SqlServer.Management.Smo.UserDefinedAggregate":
                    s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, N'AGGREGATE', {1}", GetUser(objParent, so), Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(a));
                    break;
                default:
                    Debug.Fail("unexpected type argument");
                    break;
            }

            // A comma is added so the result can follow the value directly. Results that already
            // start with one (child objects that recurse) and the empty database result are left
            // as they are. For a table, GetUser gives "N'SCHEMA', <S>", so "N'SCHEMA', <S>,
            // N'TABLE', <T>" becomes ",N'SCHEMA', <S>, N'TABLE', <T>".
            if ((0 < s.Length) && (',' != s[0])) s = "," + s;
            return s;
        }

        protected string ScriptOneExtendedProperty(Microsoft.SqlServer.Management.Smo.Scripter scripter, Microsoft.SqlServer.Management.Smo.ExtendedProperty extendedProperty){
            // An ignored property gives an empty string, so callers can write the result without
            // checking.
            if (extendedProperty.IgnoreForScripting)return "";
            // The result has the form "exec sp_addextendedproperty <name>, <value> <levels> ".
            // GetParams supplies its own leading comma, which is why there is none between the
            // value and the levels; a database-level property ends just after the value.
            string  s = Microsoft.SqlServer.Replication.Utilities.IsEmptyString(extendedProperty.ScriptName)?extendedProperty.Name:extendedProperty.ScriptName;
            return  string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "exec sp_addextendedproperty {0}, {1} {2} ",
                        Microsoft.SqlServer.Replication.Utilities.MakeSqlNStringLiteral(s),
                        FormatSqlVariant(extendedProperty.Value),
                        GetParams(extendedProperty.Parent, scripter.Options)
                    );
        }

        /// <summary>
        /// Appends one statement per extended property to the scripter's output file. The writer
        /// opens in append mode, so output from earlier scripting is kept.
        /// </summary>
        protected void ScriptExtendedPropertyList(Microsoft.SqlServer.Management.Smo.Scripter scripter, Microsoft.SqlServer.Management.Smo.SqlSmoObject[] xppList){
            TextWriter tw = null;
            try{
                // UnicodeEncoding writes UTF-16, so the appended text uses the same encoding as
                // the rest of the script file.
                tw = new StreamWriter(scripter.Options.FileName, true, new System.Text.UnicodeEncoding());

                foreach (Microsoft.SqlServer.Management.Smo.SqlSmoObject o in xppList){
                    // Every list entry is cast to ExtendedProperty, so the list may hold only
                    // extended properties.
                    Microsoft.SqlServer.Management.Smo.ExtendedProperty extendedProperty = (Microsoft.SqlServer.Management.Smo.ExtendedProperty)o;

                    // A property is skipped if it or the object it belongs to is marked
                    // IgnoreForScripting.
                    if (!extendedProperty.Parent.IgnoreForScripting && !extendedProperty.IgnoreForScripting){
                        tw.Write(ScriptOneExtendedProperty(scripter, extendedProperty));
                        // Each statement is followed by a "go" line, which makes it a separate
                        // batch when the script runs.
                        tw.Write("\r\ngo\r\n");
                    }
                }
            }
            finally{
                // The finally block closes the writer even when a write or a property lookup
                // throws, which releases the file for the next writer.
                if (null != tw){tw.Close();tw = null;}
            }
	    }

        /// <summary>
        /// Logs the article's name and times GetTrimmedArticleScriptingBundle under a timer path
        /// keyed by that name, then returns that method's result unchanged.
        /// </summary>
        private ArticleScriptingBundle GetTrimmedArticleScriptingBundleTimedWrapper(ArticleScriptingBundle articleScriptingBundle){
            LogMessage(StringResources.CustomizingArticleObject, articleScriptingBundle.article.Name);
            PerformanceTimer    performanceTimer = m_SnapshotProvider.PerformanceTimerRepository.CreatePerformanceTimer(
                new string[]{
                                string.Format(CultureInfo.InvariantCulture, "Article:{0}", articleScriptingBundle.article.Name),
                                "Scripting",
                                "Per Article Customization"
                            }
            );

            ArticleScriptingBundle returnVal = GetTrimmedArticleScriptingBundle(articleScriptingBundle);

            performanceTimer.Stop();
            return returnVal;
        }

        /// <summary>
        /// Forwards to the SQL Server snapshot provider's tracker, so both share one progress
        /// state.
        /// </summary>
        protected ProgressTracker ProgressTracker{get{return m_SqlServerSnapshotProvider.ProgressTracker;}}

    }

}
