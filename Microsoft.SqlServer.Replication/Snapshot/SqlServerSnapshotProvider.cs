#region USings

using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Collections;
using System.Globalization;
using System.Diagnostics;
using System.Text;

using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Replication.Snapshot.SqlServer;
using static Microsoft.SqlServer.Replication.AgentCore;
using ManagedBatchParser;

#endregion




namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    ///     provides snapshots for publications of type SqlServer
    /// </summary>
    internal abstract class SqlServerSnapshotProvider : SnapshotProvider
    {
        #region Sql Server Specific Subclasses

        /// <summary>
        ///     common interface of article and non-article objects
        /// </summary>
        internal interface ISQLServerBaseArticle : SnapshotProvider.IBaseArticle
        {
            bool IsArticleObject
            {
                get;
            }
            ArticleOptions Type
            {
                get;
            }
        }

        /// <summary>
        ///     abstracts over Article, LogBasedArticle and TransArticle 
        ///     acts as a common base class for TransArticleWrapper and MergeArticleWrapper
        ///     this class also holds pre_creation_method
        /// </summary>
        internal class BaseArticleWrapper : BaseArticle, ISQLServerBaseArticle
        {
            #region Constructors

            /// <summary>
            /// m_Article stays null after this constructor, so members that read it throw until a
            /// subclass assigns it.
            /// </summary>
            protected BaseArticleWrapper()
            {
            }

            internal BaseArticleWrapper(Article article,  ulong articleFileSequenceNumber)
            {
                m_Article = article;
                // populated early during initializations, used during phases
                // 1) sorting
                // 2) creating header schema files
                // 3) parallel processing
                m_ArticleFileSequenceNumber = articleFileSequenceNumber;

                // reset the value of m_strFormattedPreCreationCommand, so that it will be recomputed
                // when SnapshotProvider.FormatPreCreationCommand is called.
                this.m_strFormattedPreCreationCommand = null;
            }

            #endregion

            #region IBaseArticle Members

            public override string Name
            {
                get {return m_Article.Name;}
            }
            
            public bool IsTableArticle
            {
                get 
                {
                    return SqlServerSnapshotProvider.IsTableArticle(m_Article);
                }
            }
            
            public override ulong ArticleFileSequenceNumber { get {return m_ArticleFileSequenceNumber;} }

            public override bool SchemaScriptIsAutomaticallyGenerated
            {
                // Scripting is automatic unless SchemaOption is exactly DisableScripting.
                get {return (m_Article.SchemaOption != CreationScriptOptions.DisableScripting);}
            }

            /// <summary>
            /// Used when user has provided a creation script with the article
            /// ExtendedProperties/ScriptingManager will use this script and not generate their own.
            /// </summary>
            public override string CreationScript
            {
                get {return m_Article.CreationScript;}
            }
            public override string DestinationObjectName
            {
                get {return m_Article.DestinationObjectName;}
            }
            public override string DestinationObjectOwner
            {
                get {return m_Article.DestinationObjectOwner;}
            }
            public override string BcpLoadOrderingHint
            {
                get {return m_strBcpLoadOrderingHint;}
            }
            public override string FilterClause
            {
                get
                {
                    if (IsTransArticle)
                        return ((TransArticle)m_Article).FilterClause;
                    return ((MergeArticle)m_Article).FilterClause;
                }
            }
            protected override PreCreationOption PreCreationMethod
            {
                get {return m_Article.PreCreationMethod;}
            }
            public override ArticleOptions Type
            {
                get {return m_Article.Type;}
            }
            public CreationScriptOptions SchemaOption
            {
                get {return m_Article.SchemaOption;}
            }

            /// <summary>
            /// The type must match TransArticle exactly. Everything else, including subclasses of
            /// TransArticle, is cast to MergeArticle in the getters below, and that cast throws if
            /// the article is not one.
            /// </summary>
            private bool IsTransArticle
            {
                get {return typeof (TransArticle).Equals(m_Article.GetType());}
            }
            public virtual string SnapshotObjectName
            {
                get 
                {
                    if (IsTransArticle)
                        return ((TransArticle)m_Article).SnapshotObjectName;
                    return ((MergeArticle)m_Article).SnapshotObjectName;
                }
            }
            public virtual string SnapshotObjectOwner
            {
                get 
                {
                    if (IsTransArticle)
                        return ((TransArticle)m_Article).SnapshotObjectOwner;
                    return ((MergeArticle)m_Article).SnapshotObjectOwner;
                }
            }

            #endregion

            #region ISQLServerBaseArticle Members

            public bool IsArticleObject
            {
                get {return true;}
            }
            
            // always returns false for ordinary articles
            public virtual bool UnicodeConversion
            {
                get {return false;}
            }
            
            public bool RequiresTrigScript
            {
                get {return ((m_Article.SchemaOption & CreationScriptOptions.UserTriggers) == CreationScriptOptions.UserTriggers);}
            }

            public bool RequiresXppScript
            {
                get {return ((m_Article.SchemaOption & CreationScriptOptions.ExtendedProperties) == CreationScriptOptions.ExtendedProperties);}
            }

            public bool RequiresFtxScript
            {
                get {return ((m_Article.SchemaOption & CreationScriptOptions.FullTextIndex) == CreationScriptOptions.FullTextIndex);}
            }

            public bool IsViewSchemaOnlyArticle
            {
                get {return m_Article.Type == ArticleOptions.IndexedViewSchemaOnly
                        || m_Article.Type == ArticleOptions.ViewSchemaOnly;}
            }

            /// <summary>
            /// Null is rejected so that BcpLoadOrderingHint is never null. Its default before any
            /// call is the empty string.
            /// </summary>
            internal void SetCachedBcpLoadOrderingHint(string strBcpLoadOrderingHint)
            {
                if (strBcpLoadOrderingHint == null)
                {
                    throw new ArgumentNullException("strBcpLoadOrderingHint");
                }

                m_strBcpLoadOrderingHint = strBcpLoadOrderingHint;
            }

            #endregion

            #region operator
            /// <summary>
            /// A null wrapper throws NullReferenceException here rather than converting to null.
            /// </summary>
            public static implicit operator Article(BaseArticleWrapper articleWrapper)
            {
                return articleWrapper.m_Article;
            }
            #endregion

            #region ISQLServerBaseArticle

            public ArrayList DependentNonArticleObjectDependencyListInCreationOrder
            {
                get 
                {
                    return m_DependentNonArticleObjectListInCreationOrder;
                }
            }
            public ArrayList KeyConstraintsReferencedByThisArticle
            {
                get
                {
                    return m_KeyConstraintsReferencedByThisArticle;
                }
                set 
                {
                    m_KeyConstraintsReferencedByThisArticle = value;
                }
            }
            public string CreateSchemaCommand
            {
                get 
                {
                    // Null means "not computed yet"; the empty string means "computed, no
                    // command". A missing owner, or an owner of dbo in any letter case, yields an
                    // empty string. Any other owner yields CREATE SCHEMA [owner].
                    if (m_CreateSchemaCommand == null)
                    {
                        // initialize for first and subsequent calls
                        m_CreateSchemaCommand = "";

                        if (!Utilities.IsEmptyString(DestinationObjectOwner))
                        {
                            // we are guaranteed that dest_table owner has been assigned a value, 
                            // because we have validated the metadata
                            if (0 != String.Compare(DestinationObjectOwner, "dbo", true, System.Globalization.CultureInfo.InvariantCulture))
                            {
                                m_CreateSchemaCommand = "CREATE SCHEMA " + Utilities.SquareBracketQuoteIdentifier(DestinationObjectOwner);
                            }
                        }
                    }
                    return m_CreateSchemaCommand;
                }
            }

            public ArrayList DropReferencingCheckConstraintCommands
            {
                get{ return m_DropReferencingCheckConstraintCommands;}
            }
            public bool IncludesDependentSchemas
            {
                get {return ((m_Article.SchemaOption & CreationScriptOptions.Schema) == CreationScriptOptions.Schema);}
            }

            #endregion

            #region Data members

            protected Article m_Article;

            private string m_strBcpLoadOrderingHint =  "";

            // Right now, it only contains non-article default, rules, udd, and udt objects
            private ArrayList m_DependentNonArticleObjectListInCreationOrder = new ArrayList();
            // No access wrapper is necessary because no schema transformations are performed on KeyConstraintArticle
            private ArrayList m_KeyConstraintsReferencedByThisArticle        = new ArrayList();

            private ArrayList m_DropReferencingCheckConstraintCommands       = new ArrayList(1) ;

            private string m_CreateSchemaCommand = null;

            #endregion
        }

        /// <summary>
        /// represents a non-article objects (e.g. default, rule, udt, udd, trigger) required by articles being replicated
        /// </summary> 
        internal class NonArticleObjectWrapper : ISQLServerBaseArticle
        {
            #region Constructors

            internal NonArticleObjectWrapper(SqlSmoObject smoObject,  ulong articleFileSequenceNumber)
            {
                m_SmoObject = smoObject;
                // populated early during initializations, used during phases
                // 1) sorting
                // 2) creating header schema files
                // 3) parallel processing
                m_ArticleFileSequenceNumber = articleFileSequenceNumber; 
            }

            #endregion

            #region IBaseArticle Members

            public bool FireTriggersOnSnapshot
            {
                get {return false;}
            }

            public string Name
            {
                // The name is passed through TranslateInvalidFileSystemCharacters so it can be
                // used in snapshot file names.
                get {return Utilities.TranslateInvalidFileSystemCharacters(((NamedSmoObject)m_SmoObject).Name);}
            }

            public ulong ArticleFileSequenceNumber { get {return m_ArticleFileSequenceNumber;} }
            public bool SchemaScriptIsAutomaticallyGenerated
            {
                get {return true;}
            }

            /// <summary>
            /// Used when user has provided a creation script with the article
            /// ExtendedProperties/ScriptingManager will use this script and not generate their own.
            /// </summary>
            public string CreationScript
            {
                // Non-article objects have no creation script, destination, hint or article type.
                // Callers must check IsArticleObject before reading these members.
                get {throw new InvalidOperationException();}
            }
            public string DestinationObjectName
            {
                get {throw new InvalidOperationException();}
            }
            public string DestinationObjectOwner
            {
                get {throw new InvalidOperationException();}
            }
            public FullyQualifiedSmoObjectName FullyQualifiedObjectName
            {
                get
                {
                    return new FullyQualifiedSmoObjectName(this.m_SmoObject);
                }
            }
            public string BcpLoadOrderingHint
            {
                get {throw new InvalidOperationException();}
            }

            #endregion

            #region ISQLServerBaseArticle

            public bool IsArticleObject 
            {
                get{return false;}
            }

            public ArticleOptions Type
            {
                get {throw new InvalidOperationException();}
            }

            public bool IsReferenced 
            {
                get{return m_IsReferenced;}
                set{m_IsReferenced = value;}
            }

            public bool IncludesExtendedProperties
            {
                get{return m_IncludesExtendedProperties;}
                set{m_IncludesExtendedProperties = value;}
            }
            public bool IncludesPermissions
            {
                get{return m_IncludesPermissions;}
                set{m_IncludesPermissions = value;}
            }
            public ReplicationCommandType SchCommandType
            {
                get
                {
                    // Types are matched exactly, so a subclass of any listed SMO type falls
                    // through to CMD_TYPE_DEFAULT.
                    if      (typeof(Default  ).Equals(this.m_SmoObject.GetType())) return ReplicationCommandType.CMD_TYPE_CREATE_DEFAULT;
                    else if (typeof(Microsoft.SqlServer.Management.Smo.Rule     ).Equals(this.m_SmoObject.GetType())) return ReplicationCommandType.CMD_TYPE_CREATE_RULE;
                    else if (typeof(UserDefinedDataType).Equals(this.m_SmoObject.GetType())) return ReplicationCommandType.CMD_TYPE_CREATE_TYPE;
                    else if (typeof(UserDefinedType    ).Equals(this.m_SmoObject.GetType())) return ReplicationCommandType.CMD_TYPE_CREATE_UDT;
                    else if (typeof(SqlAssembly        ).Equals(this.m_SmoObject.GetType())) return ReplicationCommandType.CMD_TYPE_CREATE_ASSEMBLY;
                    else if (typeof(XmlSchemaCollection).Equals(this.m_SmoObject.GetType())) return ReplicationCommandType.CMD_TYPE_CREATE_XMLSCHEMACOLLECTION;
                    else if (typeof(PartitionScheme)   .Equals(this.m_SmoObject.GetType())) return ReplicationCommandType.CMD_TYPE_CREATE_PARTITIONSCHEME;
                    else if (typeof(PartitionFunction) .Equals(this.m_SmoObject.GetType())) return ReplicationCommandType.CMD_TYPE_CREATE_PARTITIONFUNCTION;
                    else if (typeof(FullTextCatalog)   .Equals(this.m_SmoObject.GetType())) return ReplicationCommandType.CMD_TYPE_CREATE_FULLTEXTCATALOG;

                    return ReplicationCommandType.CMD_TYPE_DEFAULT;
                }
            }
            /// <summary>
            /// Defaults and rules always use CMD_TYPE_DROP_UDDTRULEDFLT. Full-text catalogs and
            /// user-defined data types use it only for targets older than version 9.0. Every other
            /// object, and those two on 9.0+, get CMD_TYPE_DROP_SCHEMAANDARTICLE.
            /// </summary>
            public ReplicationCommandType GetDropSchemaCommandType(SqlServerVersion targetServerVersion)
            {
                System.Type objectType = this.m_SmoObject.GetType();
                if ( typeof(Default).Equals(objectType) 
                  || typeof(Microsoft.SqlServer.Management.Smo.Rule   ).Equals(objectType)
                  || ( (targetServerVersion < SqlServerVersion.Version90) && 
                       (typeof(FullTextCatalog  ).Equals(objectType) ||typeof(UserDefinedDataType).Equals(objectType))
                     )
                   )
                {
                    return ReplicationCommandType.CMD_TYPE_DROP_UDDTRULEDFLT;
                }
                else // for rest of objects
                {
                    return ReplicationCommandType.CMD_TYPE_DROP_SCHEMAANDARTICLE;
                }
            }
            public string GetDropSchemaCommand(SqlServerVersion targetServerVersion)
            {
                // The text is cached by the first call, so later calls get that text whatever
                // targetServerVersion they pass. An object type not listed below gets an empty
                // string. The empty string also marks the command as already computed.
                if (m_DropSchemaCommand == null)
                {
                    m_DropSchemaCommand = "";

                    System.Type objectType = this.m_SmoObject.GetType() ;
                    if (typeof(Default).Equals(objectType))
                    {
                        Default defobj = (Default)this.m_SmoObject;
                        // The qualified name is used twice: once as an N'' literal for OBJECT_ID
                        // and once as a bracket-quoted identifier for DROP. The drop runs only if
                        // a default with that name exists.
                        m_DropSchemaCommand = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "IF OBJECT_ID({0}, 'D') IS NOT NULL DROP DEFAULT {1}", 
                            Utilities.MakeSqlNStringLiteral(Utilities.GetSquareBracketQuotedQualifiedName(defobj.Name, defobj.Schema)), 
                            // must qualify the object name, because BOL says dropping default does not match up any schema
                            Utilities.GetSquareBracketQuotedQualifiedName(defobj.Name, defobj.Schema));
                    }
                    else if (typeof(Microsoft.SqlServer.Management.Smo.Rule).Equals(objectType))
                    {
                        Microsoft.SqlServer.Management.Smo.Rule ruleobj = (Microsoft.SqlServer.Management.Smo.Rule)this.m_SmoObject;
                        m_DropSchemaCommand = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "IF OBJECT_ID({0}, 'R') IS NOT NULL DROP RULE {1}", 
                            Utilities.MakeSqlNStringLiteral(Utilities.GetSquareBracketQuotedQualifiedName(ruleobj.Name, ruleobj.Schema)),
                            // must qualify the object name, because dropping rule does not match up any schema
                            Utilities.GetSquareBracketQuotedQualifiedName(ruleobj.Name, ruleobj.Schema));
                    }
                    else if (typeof(UserDefinedDataType).Equals(objectType))
                    {
                        UserDefinedDataType uddobj = (UserDefinedDataType)this.m_SmoObject;
                        // Version 9.0+ targets match by name and schema in sys.types and drop the
                        // qualified type. Older targets look only at systypes by name and use
                        // sp_droptype.
                        m_DropSchemaCommand = (targetServerVersion>=SqlServerVersion.Version90)?
                            string.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                "IF EXISTS (SELECT * FROM sys.types WHERE name = {0} AND schema_id = schema_id({1})) DROP TYPE {2}",
                                Utilities.MakeSqlNStringLiteral(uddobj.Name),
                                Utilities.MakeSqlNStringLiteral(uddobj.Schema),
                                // it must be qualified, because we match specifically by schema name
                                Utilities.GetSquareBracketQuotedQualifiedName(uddobj.Name, uddobj.Schema)):
                            string.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                "IF EXISTS (SELECT * FROM systypes WHERE name = {0}) EXECUTE sp_droptype @typename = {0}",
                                Utilities.MakeSqlNStringLiteral(uddobj.Name));
                    }
                    else if (typeof(UserDefinedType).Equals(objectType))
                    {
                        UserDefinedType udtobj = (UserDefinedType)this.m_SmoObject;
                        m_DropSchemaCommand = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "IF EXISTS (SELECT * FROM sys.types WHERE name = {0} AND schema_id = schema_id({1})) DROP TYPE {2}",
                            Utilities.MakeSqlNStringLiteral(udtobj.Name),
                            Utilities.MakeSqlNStringLiteral(udtobj.Schema),
                            // it must be qualify, because we match specifically by schema
                            Utilities.GetSquareBracketQuotedQualifiedName(udtobj.Name, udtobj.Schema));
                    }
                    else if (typeof(SqlAssembly).Equals(objectType))
                    {
                        // Assemblies, partition schemes, partition functions and full-text
                        // catalogs are not schema-scoped, so they are matched and dropped by name
                        // alone.
                        SqlAssembly assemblyobj = (SqlAssembly)this.m_SmoObject;
                        m_DropSchemaCommand = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "IF EXISTS (SELECT * FROM sys.assemblies WHERE name = {0}) DROP ASSEMBLY {1}",
                            Utilities.MakeSqlNStringLiteral(assemblyobj.Name),
                            Utilities.SquareBracketQuoteIdentifier(assemblyobj.Name));
                    }
                    else if (typeof(XmlSchemaCollection).Equals(objectType))
                    {
                        XmlSchemaCollection xscobj = (XmlSchemaCollection)this.m_SmoObject;
                        m_DropSchemaCommand = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "IF EXISTS (SELECT * FROM sys.xml_schema_collections WHERE name = {0} and schema_id = schema_id({1})) DROP XML SCHEMA COLLECTION {2}",
                            Utilities.MakeSqlNStringLiteral(xscobj.Name),
                            Utilities.MakeSqlNStringLiteral(xscobj.Schema),
                            Utilities.GetSquareBracketQuotedQualifiedName(xscobj.Name, xscobj.Schema));
                    }
                    else if (typeof(PartitionScheme).Equals(objectType))
                    {
                        PartitionScheme partitionScheme = (PartitionScheme) this.m_SmoObject;
                        m_DropSchemaCommand = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "IF EXISTS (SELECT * FROM sys.partition_schemes WHERE name = {0}) DROP PARTITION SCHEME {1}",
                            Utilities.MakeSqlNStringLiteral(partitionScheme.Name),
                            Utilities.SquareBracketQuoteIdentifier(partitionScheme.Name));
                    }
                    else if (typeof(PartitionFunction).Equals(objectType))
                    {
                        PartitionFunction partitionFunction = (PartitionFunction) this.m_SmoObject;
                        m_DropSchemaCommand = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "IF EXISTS (SELECT * FROM sys.partition_functions WHERE name = {0}) DROP PARTITION FUNCTION {1}",
                            Utilities.MakeSqlNStringLiteral(partitionFunction.Name),
                            Utilities.SquareBracketQuoteIdentifier(partitionFunction.Name));
                    }
                    else if (typeof(FullTextCatalog).Equals(objectType))
                    {
                        FullTextCatalog ftindexcat = (FullTextCatalog)this.m_SmoObject;
                        m_DropSchemaCommand = (targetServerVersion >= SqlServerVersion.Version90 ) ?
                            string.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                "IF EXISTS (SELECT * FROM sys.fulltext_catalogs WHERE name = {0}) DROP FULLTEXT CATALOG {1}",
                                Utilities.MakeSqlNStringLiteral(ftindexcat.Name),
                                Utilities.SquareBracketQuoteIdentifier(ftindexcat.Name)):
                            string.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                "IF EXISTS (SELECT * FROM sysfulltextcatalogs WHERE name = {0}) exec sp_fulltext_catalog @ftcat = {0}, @action = 'Drop'",
                                Utilities.MakeSqlNStringLiteral(ftindexcat.Name));

                    }
                }
                return m_DropSchemaCommand;
            }

            public string CreateSchemaCommand 
            {
                get
                {
                    if (m_CreateSchemaCommand == null)
                    {
                        //
                        // we only support database user schema scripting right now
                        //
                        // so we do this special check here.
                        //
                        m_CreateSchemaCommand = "";
                        // Only schema-scoped SMO objects can need a CREATE SCHEMA. Objects that
                        // are not ScriptSchemaObjectBase keep an empty string.
                        ScriptSchemaObjectBase scriptSchemaObject = m_SmoObject as ScriptSchemaObjectBase;
                        if(scriptSchemaObject != null)
                        {
                            if (0 != String.Compare(scriptSchemaObject.Schema, "dbo", true, System.Globalization.CultureInfo.InvariantCulture))
                            {
                                m_CreateSchemaCommand = string.Format("CREATE SCHEMA {0}", Utilities.SquareBracketQuoteIdentifier(scriptSchemaObject.Schema));
                            }
                        }
                    }
                    return m_CreateSchemaCommand;
                }
            }
            public ReplicationCommandType XppCommandType
            {
                get {return ReplicationCommandType.CMD_TYPE_EXTPROP;}
            }

            #endregion

            #region Data members

            public SqlSmoObject m_SmoObject;

            // value is loaded in the constructor
            private ulong m_ArticleFileSequenceNumber;

            private bool m_IsReferenced           = false;
            private bool m_IncludesExtendedProperties = false;
            private bool m_IncludesPermissions = false;

            private string m_DropSchemaCommand    = null;

            private string m_CreateSchemaCommand = null;

            #endregion
        }
        #endregion


        internal Publication              m_Publication;
        internal BaseArticleWrapper[]     m_ArticleList;

        // .NET equivalent of InitConnectionObject, FetchPubInfo, and
        // FetchArticlesAndProperties
        protected abstract Publication GetPublication();

        protected abstract string GetEncryptedFtpPassword();

        protected abstract bool CheckIfSystemPreSnapshotScriptNeeded();

        protected abstract BaseArticleWrapper InstantiateArticleWrapper(Article article, ulong articleFileSequenceNumber);

        protected SqlConnection           m_PublisherConnection = null;
        protected ServerConnectionEmulator    m_PublisherServerConnection = null;

        internal ArrayList m_FullSortedPublishedObjectList = null;

        private System.Collections.IEnumerable m_TableLockingEnumeratorFactory = null;

        private SqlServerVersionCracker m_PublisherVersion = Utilities.NullVersion;
        /// <summary>
        /// Gets the publisher version. This property is internal,
        /// because the underlying type SqlServerVersionCracker
        /// is also internal.
        /// </summary>
        internal Version PublisherVersion
        {
            // Before EstablishPublisherConnection runs, this reflects Utilities.NullVersion.
            get {return (Version)this.m_PublisherVersion;}
        }

        /// <summary>
        /// Called after instantiation
        /// Avoid assigning values at this time.
        /// </summary>
        protected SqlServerSnapshotProvider() 
        {}
        protected SqlServerSnapshotProvider(SnapshotGenerationAgent oSnapshotGenerationAgent): base(oSnapshotGenerationAgent)
        {}

        /// <summary>
        /// This virtual property is overridden by 
        /// custom subclasses in the dynamic snapshot scenario.
        /// </summary>
        protected virtual SqlConnection BcpOutConnection
        {
            get
            {
                return this.m_PublisherConnection;
            }
        }
        /// <summary>
        /// This virtual property is overridden by 
        /// custom subclasses in the dynamic snapshot scenario.
        /// </summary>
        internal virtual SqlConnection PublisherConnection
        {
            get
            {
                return this.m_PublisherConnection;
            }
        }
        
        /// <summary>
        /// Provide access to the emulated server connection to the 
        /// overrides for the bulk copy providers, that will
        /// in turn deal with the dynamic snapshot stuff.
        /// 
        /// This property is final -- do not override.
        /// </summary>
        public ServerConnection PublisherServerConnection
        {
            get
            {
                return this.m_PublisherServerConnection;
            }
        }

        #region SqlServerVersion Properties
        /// <summary>
        /// This property is internal,
        /// because the underlying type SqlServerVersionCracker
        /// is also internal.
        /// </summary>
        internal bool PublisherVersionIsHydraPlus
        {
            get {return this.m_PublisherVersion.IsHydraPlus;}
        }

        /// <summary>
        /// This property is internal,
        /// because the underlying type SqlServerVersionCracker
        /// is also internal.
        /// </summary>
        internal bool PublisherVersionIsSphinxPlus
        {
            get {return this.m_PublisherVersion.IsSphinxPlus;}
        }
        /// <summary>
        /// This property is internal,
        /// because the underlying type SqlServerVersionCracker
        /// is also internal.
        /// </summary>
        internal bool PublisherVersionIsSphinxSP2Plus
        {
            get {return this.m_PublisherVersion.IsSphinxSP2Plus;}
        }
        /// <summary>
        /// This property is internal,
        /// because the underlying type SqlServerVersionCracker
        /// is also internal.
        /// </summary>
        internal bool PublisherVersionIsShilohPlus
        {
            get {return this.m_PublisherVersion.IsShilohRTMPlus;}
        }
        /// <summary>
        /// This property is internal,
        /// because the underlying type SqlServerVersionCracker
        /// is also internal.
        /// </summary>
        internal bool PublisherVersionIsShilohSP2Plus
        {
            get {return this.m_PublisherVersion.IsShilohSP2Plus;}
        }
        /// <summary>
        /// This property is internal,
        /// because the underlying type SqlServerVersionCracker
        /// is also internal.
        /// </summary>
        internal bool PublisherVersionIsShilohSP3Plus
        {
            get {return this.m_PublisherVersion.IsShilohSP3Plus;}
        }
        /// <summary>
        /// This property is internal,
        /// because the underlying type SqlServerVersionCracker
        /// is also internal.
        /// </summary>
        internal bool PublisherVersionIsYukonPlus
        {
            get {return this.m_PublisherVersion.IsYukonPlus;}
        }
        // The target version defaults to Yukon
        private SqlServerVersion m_DefaultTargetVersion = SqlServerVersion.Version90;

        /// <summary>
        /// Default target version is Yukon
        /// </summary>
        internal SqlServerVersion DefaultTargetVersion
        {
            get{ return this.m_DefaultTargetVersion;}
            set{ this.m_DefaultTargetVersion = value;}
        }
        #endregion


        /// <summary>
        /// For PagedMode bcp, this is false, but
        /// for regular mode it is true. In the dynamic snapshot provider
        /// this propery is overridden to false, because we do not know whether
        /// HTTP will be used or not.
        /// </summary>
        protected virtual bool RequiresBcp
        {
            get
            {
                return true;
            }
        }

        #region Bcp Switches

        public bool IsBcpFormatNative
        {
            get 
            {
                // Both BcpNative and ConcurrentNative count as native format.
                return m_Publication.SnapshotMethod == InitialSyncType.BcpNative || m_Publication.SnapshotMethod == InitialSyncType.ConcurrentNative;
            }
        }

        // return empty string by default N/A
        public override string EffectiveRowDelimiter
        {
            get 
            {
                // Native bcp format uses no delimiters, so the empty string is returned. This
                // applies only when the user has not set the row delimiter; an explicit value is
                // passed through even for native format.
                if (!m_SnapshotGenerationAgent.m_RowDelimiter.Modified && IsBcpFormatNative)
                {
                    return "";
                }
                return base.EffectiveRowDelimiter;
            }
        }

        // return empty string by default N/A
        public override string EffectiveFieldDelimiter
        {
            get
            {
                // The same rule as for rows: native format ignores the field delimiter unless it
                // was set explicitly.
                if (!m_SnapshotGenerationAgent.m_FieldDelimiter.Modified && IsBcpFormatNative)
                {
                    return "";
                }
                return base.EffectiveFieldDelimiter;
            }
        }

        /// <summary>
        /// Translates the Publiction.SnapshotMethod into a
        /// InitialSyncType type.
        /// </summary>
        internal InitialSyncType SnapshotMethod
        {
            get
            {
                // The concurrent variants map to their plain counterparts, for example
                // ConcurrentNative to BcpNative. Any other snapshot method throws
                // ArgumentException.
                switch (this.m_Publication.SnapshotMethod)
                {
                    case InitialSyncType.BcpChar:
                    case InitialSyncType.ConcurrentChar:
                        return InitialSyncType.BcpChar;

                    case InitialSyncType.BcpNative:
                    case InitialSyncType.ConcurrentNative:
                        return InitialSyncType.BcpNative;

                    default:
                        throw (new ArgumentException("Argument must be BCPChar, BcpNative, ConcurrentChar or ConcurrentNative.", "m_Publication.SnapshotMethod"));
                }
            }
        }

        #endregion


        /// <summary>
        /// Local variable used to hold the value of an instance of the
        /// IEnumerable interface that enables enumeration of the table articles
        /// in the publication.
        ///
        /// We store it here for efficiency, so we dont' have to recompute it.
        /// </summary>
        protected IEnumerable TableLockingEnumeratorFactory
        {
            get
            {

                // The factory is built once, on first access, so m_ArticleList must already be
                // filled by then. m_DisableAdaptiveTableLocking is read only at that moment;
                // changing it later has no effect.
                if(this.m_TableLockingEnumeratorFactory == null)
                {
                    if(m_SnapshotGenerationAgent.m_DisableAdaptiveTableLocking)
                    {
                        this.m_TableLockingEnumeratorFactory = new TableArticlesEnumeratorFactory(this.m_ArticleList);
                    }
                    else
                    {
                        this.m_TableLockingEnumeratorFactory = new AdaptiveTableLockingEnumeratorFactory(
                            this.m_ArticleList, 
                            m_SnapshotGenerationAgent.m_DeadlockSimulationSequence.DeadlockSimulationSequenceArray);
                    }
                }
                return this.m_TableLockingEnumeratorFactory;
            }
        }

        //------------------------------------------------------------------------------
        // Function: GenerateSystemPreSnapshotScript
        //
        // Description: Generates the requested system pre snapshot filter script
        //  (Only intended to be called if this.NeedSystemPreSnapshotScript is true)
        //------------------------------------------------------------------------------
        protected virtual void GenerateSystemPreSnapshotScript()
        {
            Debug.Assert(false, "Subclasses must implement this and call it only if there is a filter!");
        }

        private bool m_NeedSystemPreSnapshotScript = false;
        public bool NeedSystemPreSnapshotScript
        {
            get {return this.m_NeedSystemPreSnapshotScript;}
        }

        /// <summary>
        /// Test to see if given article is a merge or trans table article.
        ///
        /// the method is necessary, because server side filters 
        /// (logbased, logbasedmanualfilterproc, logbasedmanualsyncview, 
        /// logbasedmanualboth, indexedviewlogbased,indexviewlogbasedmanualfilterproc, 
        /// indexviewlogbasedmanualsyncview, indexviewlogbasedmanualboth) 
        /// belong to a separate inheritance chain in the C# type hierarchy.
        /// </summary>
        public static bool IsTableArticle(Article article)
        {
            // Log-based and indexed-view log-based types count as table articles even though they
            // sit in a separate type chain. View schema-only and procedure articles do not count.
            return 
                article.Type == ArticleOptions.TableBased ||
                article.Type == ArticleOptions.LogBased ||
                article.Type == ArticleOptions.LogBasedManualBoth ||
                article.Type == ArticleOptions.LogBasedManualFilterProc ||
                article.Type == ArticleOptions.LogBasedManualSyncView ||
                article.Type == ArticleOptions.IndexedViewLogBased ||
                article.Type == ArticleOptions.IndexedViewLogBasedManualBoth ||
                article.Type == ArticleOptions.IndexedViewLogBasedManualFilterProc ||
                article.Type == ArticleOptions.IndexedViewLogBasedManualSyncView;
        }


        #region Implementation of previously inline C/C++ code (now refactored to methods on IDLM)
        
        /// <summary>
        /// This method's job is only to create an instance of SqlServerVersionCracker
        /// to indicate the publisher's version to its member: protected m_PublisherVersion.
        /// </summary>
        protected virtual void EstablishPublisherConnection()
        {
            LogMessage(StringResources.ConnectingToServer, 
                StringResources.resourceManager.GetString("Publisher", System.Globalization.CultureInfo.CurrentCulture), 
                m_SnapshotGenerationAgent.Publisher);
            
            this.m_PublisherServerConnection = new ServerConnectionEmulator(
                this.m_SnapshotGenerationAgent, 
                Utilities.GetSqlConnectionString(m_SnapshotGenerationAgent.m_AgentName,
                                                 m_SnapshotGenerationAgent.m_Publisher,
                                                 new StringParameter(m_SnapshotGenerationAgent.m_Mutex),
                                                 m_SnapshotGenerationAgent.m_PublisherSecurityMode,
                                                 m_SnapshotGenerationAgent.m_PublisherLogin,
                                                 m_SnapshotGenerationAgent.m_PublisherPassword,
                                                 m_SnapshotGenerationAgent.m_LoginTimeout,
                                                 m_SnapshotGenerationAgent.m_PacketSize,
                                                 m_SnapshotGenerationAgent.m_DynamicFilterHostName)
                    );
            this.m_PublisherServerConnection.StatementTimeout = m_SnapshotGenerationAgent.m_QueryTimeout;
            // This keeps the session open between commands. The session-owned application lock and
            // the SqlConnection taken below both depend on that session staying alive for the
            // whole run.
            this.m_PublisherServerConnection.AutoDisconnectMode = AutoDisconnectMode.NoAutoDisconnect;

            this.m_PublisherServerConnection.Connect();

            this.m_PublisherConnection = this.m_PublisherServerConnection.SqlConnectionObject;
            // All later commands run in the publication database. The db_owner check therefore
            // tests membership in that database.
            this.m_PublisherConnection.ChangeDatabase(m_SnapshotGenerationAgent.m_PublisherDatabase);


            // initialize an instance of a lightweight struct,
            // which contains methods only, so this is inexpensive
            m_PublisherVersion = new SqlServerVersionCracker(new Version(m_PublisherConnection.ServerVersion));
        }
        
        /// <summary>
        /// Initializes the publication database.
        /// </summary>
        protected void InitializePublicationObject()
        {
            LogMessage(StringResources.RetrievingPubArtInfo, 
                this.m_SnapshotGenerationAgent.m_Publisher, 
                this.m_SnapshotGenerationAgent.m_PublisherDatabase);

            m_Publication = this.GetPublication();
            // The FTP password is fetched only from Shiloh+ publishers; older ones get an empty
            // string. The wrapper draws the pre and post script sequence numbers from the
            // dispenser here, in that order. FetchArticles runs later and draws the article
            // numbers after them.
            this.m_BasePublication = new BasePublicationWrapper(m_Publication, this.m_SnapshotFileSeqNoDispenser, PublisherVersionIsShilohPlus?GetEncryptedFtpPassword():"");

            // always read names from DB to make sure it is correct
            this.m_SnapshotGenerationAgent.m_Publisher.Set(m_PublisherConnection.DataSource);
            this.m_SnapshotGenerationAgent.m_PublisherDatabase.Set(m_PublisherConnection.Database);
            this.m_SnapshotGenerationAgent.m_Publication.Set(m_Publication.Name);
        }

        // the inverse of CheckInstance
        bool m_AcquiredAgentInstanceApplicationLock = false;

        private void SetupAcquireAgentInstanceApplicationLockCommand(out SqlCommand command)
        {
            // for Shiloh+, we acquire an application lock on the server that must last
            // for the duration of agent instance.
            // 
            // Users can't see the name of this lock from the UI, so they can't drop it.
            //
            string sp_getapplock =
            this.PublisherVersionIsYukonPlus? @"
declare @retcode int 
exec @retcode = sys.sp_getapplock @Resource = {0}, 
                                  @LockMode = N'Exclusive',
                                  @LockOwner = N'Session',
                                  @LockTimeout = 0,
                                  @DbPrincipal = N'db_owner'
if @retcode < 0 raiserror(21036, 16, -1, 'snapshot')":
            @"
declare @retcode int 
exec @retcode = sp_getapplock @Resource = {0}, 
                              @LockOwner = N'Session',
                              @LockMode = N'Exclusive',
                              @LockTimeout = 0
if @retcode < 0 raiserror(21036, 16, -1, 'snapshot')";
            command = new SqlCommand(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                sp_getapplock, 
                Utilities.MakeSqlNStringLiteral(m_SnapshotGenerationAgent.m_AgentName)
                ),
                this.m_PublisherConnection
                );
            command.CommandType = CommandType.Text;
        }
        private void SetupReleaseAgentInstanceApplicationLockCommand(out SqlCommand command)
        {
            command = new SqlCommand(
                this.PublisherVersionIsYukonPlus?"sys.sp_releaseapplock":"sp_releaseapplock",
                this.m_PublisherConnection);
            command.CommandType = CommandType.StoredProcedure;
            
            SqlParameter sqlParameter = null;
            sqlParameter = command.Parameters.Add("@Resource", System.Data.SqlDbType.NVarChar, 128);
            sqlParameter.Value = m_SnapshotGenerationAgent.m_AgentName;

            sqlParameter = command.Parameters.Add("@LockOwner", System.Data.SqlDbType.NVarChar, 128);
            sqlParameter.Value = "Session";

            if (this.PublisherVersionIsYukonPlus)
            {
                sqlParameter = command.Parameters.Add("@DbPrincipal", System.Data.SqlDbType.NVarChar, 128);
                sqlParameter.Value = "db_owner";
            }
        }
        private void SetupDbOwnerCheckCommand(out SqlCommand command)
        {
            // is_member returns NULL when the role cannot be evaluated. isnull maps that to 0, so
            // it counts as "not a member". The convert to int lets the result be read with
            // GetInt32.
            command = new SqlCommand("select convert(int, isnull(is_member('db_owner'),0))", this.m_PublisherConnection);
            command.CommandType = CommandType.Text;
        }
        private void ProcessDbOwnerCheckResult(SqlDataReader dataReader)
        {
            // A zero result stops the run, because a regular snapshot needs db_owner on the
            // publication database.
            if (0== dataReader.GetInt32(0))
            {
                 throw new ReplicationAgentException(
                    StringResources.PublisherLoginMustBeDBOwnerForRegularSnapshot);
            }
        }
        /// <summary>
        /// Do the instance checking, ie.
        /// 1. checking whether the agent is running
        /// 2. checking whether the user is db owner on the publication database
        /// 
        /// There is no need to do this for dynamic filter scenario.
        /// </summary>
        protected virtual void DoAgentInstanceChecking()
        {
            // The dynamic snapshot path skips both the db_owner check and the instance lock, so
            // nothing is released for it in GenerateSnapshot.
            if (!this.GeneratingDynamicSnapshot)
            {
                this.ExecuteWithResults(
                    new CommandSetupDelegate(this.SetupDbOwnerCheckCommand),
                    new ProcessResultsDelegate(this.ProcessDbOwnerCheckResult));
                
                // Before Shiloh there is no application lock, so the agent's own instance check is
                // used instead. In that case m_AcquiredAgentInstanceApplicationLock stays false.
                if (this.PublisherVersionIsShilohPlus)
                {
                    this.ExecuteDiscardResults(
                        new CommandSetupDelegate(this.SetupAcquireAgentInstanceApplicationLockCommand));

                    // The flag is set only after the acquire command returns without error. A
                    // raiserror from a lock held by another session leaves it false.
                    this.m_AcquiredAgentInstanceApplicationLock = true;
                }
                else
                {
                    this.m_SnapshotGenerationAgent.DoAgentInstanceChecking(
                        this.m_PublisherConnection, 
                        InstanceCheckAgentType.SnapshotAgentType);
                }
            }
        }

        protected void InitializeProgressTrackerTransaction(SqlConnection connection)
        {
            ExecuteWithOptionalResults(
                new CommandSetupDelegate(GetSnapshotWorkLoadEstimationCommand),
                new ProcessResultsDelegate(CreateProgressTracker));
        }

        
        protected virtual void InitializeProgressTracker()
        {
            // Before Shiloh, sp_MSenum_snapshot_work_load is not called and no tracker is created
            // here.
            if (this.PublisherVersionIsShilohPlus)
            {
                // This is the only place where the agent relies upon getting output from the server
                // (sp_MSenum_snapshot_work_load).
                this.InitializeProgressTrackerTransaction(this.PublisherConnection);
            }
        }

        
        private void CreateProgressTracker(SqlDataReader dataReader)
        {
            // The reader is left open because the tracker keeps reading from it during later
            // setup.
            this.m_ProgressTracker = new ProgressTracker(dataReader, this.m_SnapshotGenerationAgent);
            // we dont close the data reader here, because we will use it inside
            
            // publication setup later.
        }

        // Read all the articles of the publication and populate m_ArticleList, but do not
        // do any data validation
        internal void FetchArticles()
        {
            ArrayList articleList = m_Publication.EnumArticles();
            // A publication with no articles stops the run with INITSYNC_NOARTICLES before any
            // files are produced.
            if (articleList.Count == 0)
            { 
                throw new ReplicationAgentException(StringResources.INITSYNC_NOARTICLES, m_SnapshotGenerationAgent.Publication);
            } 

            this.m_ArticleList = new BaseArticleWrapper[articleList.Count];
            int articleIndex = 0;
            foreach (Article article in articleList)
            {
                // m_ArticleList keeps the order returned by EnumArticles. Each article gets its
                // file sequence number at this point, and the number is used later for sorting,
                // header files and parallel processing.
                this.m_ArticleList[articleIndex] = this.InstantiateArticleWrapper(article, (ulong)this.m_SnapshotFileSeqNoDispenser);
                articleIndex++;
            }
        }


        protected virtual void DoScripting()
        {
            InstantiateScriptingManager().DoScripting();

            // The FLHSCR task is reported here only for compressed snapshots.
            if (this.m_BasePublication.CompressSnapshot)
            {
                this.ProgressTracker.ReportTaskCompletion(TaskID.INITSYNC_TASK_FLHSCR);
            }
        }

        private void ResolveBcpLoadOrderingHintsForAllArticles()
        {
            // for performance, this statement was pulled outside the loop
            BcpLoadOrderingHintResolver bcpLoadOrderingHintResolver = 
                new BcpLoadOrderingHintResolver(this, this.PublisherConnection);

            foreach (BaseArticleWrapper articleWrapper in this.m_ArticleList)
            {
                // bind articleWrapper.BcpLoadOrderingHint to the value of
                // (hint) from the result set named resultsetbcpclustindex
                bcpLoadOrderingHintResolver.ResolveBcpLoadOrderingHint(articleWrapper);
            }
        }
        #endregion

        #region Dynamic Filter members

        /// <summary>
        /// Indicates whether the prerequisite scripts can be reused for the next snapshot 
        /// generated for the same publication and publisher database. To be set with a value 
        /// from the publication table here.
        /// </summary>
        internal virtual bool CanReuseGeneratedScripts
        {
            // These defaults disable script reuse and ANSI_NULLS stripping; only overriding
            // subclasses change them.
            get { return false; }
        }

        /// <summary>
        /// Tries to reuse generated scripts if the publication and filter have not changed.
        /// </summary>
        /// <param name="strNewFilePath">The full path of the new script file.</param>
        /// <returns>True if the script has been successfully reused. False otherwise.</returns>
        internal virtual bool TryReusingGeneratedFile(string strNewFilePath)
        {
            return false;
        }

        /// <summary>
        /// Indicates whether the ANSI_NULLS settings should be stripped from all the scripts
        /// being generated. If false, any ANSI_NULLS settings would not be overriden. If true, 
        /// the settings will be stripped. Currently false by default unless some subclasses override
        /// this attribute.
        /// </summary>
        internal virtual bool StripAnsiNullsSettingsFromScripts
        {
            get { return false; }
        }

        #endregion

        // main entry point
        internal override void GenerateSnapshot()
        {
            try
            {
                PerformanceTimer LifeTime = PerformanceTimerRepository.CreatePerformanceTimer(
                    "Overall Snapshot Generation");
               
                PerformanceTimer PreSnapshotProcessingTimer = PerformanceTimerRepository.CreatePerformanceTimer(
                    "Pre-Snapshot Files Generation Processing"
                    );

                this.EstablishPublisherConnection();

                // This must follow EstablishPublisherConnection. It needs the open connection, and
                // it picks the lock or the legacy check by publisher version.
                this.DoAgentInstanceChecking(); // requires this.PublisherConnection

                this.InitializePublicationObject(); // requires this.PublisherConnection

                // Progress is reset to zero before the tracker is built, so a rerun does not show
                // the previous run's value.
                this.m_SnapshotGenerationAgent.UpdateProgress(0);
                // setup reader to feed the progress tracker
                this.InitializeProgressTracker();

                this.FetchArticles(); // requires this.m_Publication

                // This flag must be set before DoScripting, because it is read right after
                // scripting to decide on GenerateSystemPreSnapshotScript.
                this.m_NeedSystemPreSnapshotScript = this.CheckIfSystemPreSnapshotScriptNeeded();

                // compression requires GenerateHeaderFilesForCompression
                // which in turn, depends on GenerateArticleSchemaFile having been called and having produced the desired
                // & expected results, so this method must only be called from within GenerateSnapshot()
                this.PrepareSnapshotFileProcessing(); // requires this.m_bCompressed and this.m_BasePublication;

                this.DoPreArticleFilesGenerationProcessing();

                this.CopyPrePostSnapshotScripts(); // requires this.m_publication

                // Each wrapper's hint is filled in before any bcp thread starts. Wrappers that the
                // resolver does not set keep the empty-string default.
                this.ResolveBcpLoadOrderingHintsForAllArticles();

                PreSnapshotProcessingTimer.Stop();

                new Parser();

                new LoaderDeadlockAvoidancePlaceholder();

                MainWorkerThread parentThreadMonitor = null;

                // When bcp stress is on, DoBcpStress loops forever, so this method never gets past
                // this call.
                if (m_SnapshotGenerationAgent.m_DoBcpStress)
                {
                    // the call below will block until all bcp threads have been brought up
                    DoBcpStress();
                }

                if (this.RequiresBcp)
                {
                    // The bcp monitor is created before scripting and is waited on only after
                    // scripting and the system pre-snapshot script are done.
                    parentThreadMonitor = new MainWorkerThread(
                        new BcpOutMainThreadProvider(this), m_SnapshotGenerationAgent.MaxBcpThreads);
                }

                this.DoScripting();
                if (this.NeedSystemPreSnapshotScript)
                    this.GenerateSystemPreSnapshotScript();

                this.ProgressTracker.ReportTaskCompletion(TaskID.INITSYNC_TASK_SYSPRE);
                // Both this block and the one that creates the monitor read RequiresBcp. An
                // override must return the same value on both reads. If it flips from false to
                // true, parentThreadMonitor is still null here and the wait throws
                // NullReferenceException.
                if (this.RequiresBcp)
                {
                    // it is necessary to wait until all BCPs have completed before processing subscriber files
                    parentThreadMonitor.WaitForAllWorkerThreadsToFinish();
                    // release / decrement reference count
                    parentThreadMonitor = null;
                }

                // wait for the main thread to finish before moving forward with post snapshot processing
                WaitForSnapshotFileProcessorToFinish();
                this.ProgressTracker.ReportTaskCompletion(TaskID.INITSYNC_TASK_FLHCAB);

                PerformanceTimer postProcessTimer = PerformanceTimerRepository.CreatePerformanceTimer(
                    "Post-Snapshot Files Generation Processing");

                this.DoPostArticleFilesGenerationProcessing();

                postProcessTimer.Stop();

                // final snapshot commands file taskID
                this.ProgressTracker.ReportTaskCompletion(TaskID.INITSYNC_TASK_SNPCMD);

                // this is necessary to close small gap in status bar progress indicator at the end
                this.m_SnapshotGenerationAgent.ForceProgressCompletion();

                LogMessage(StringResources.INITSYNC_SUCCESS, this.m_ArticleList.Length);
                // This line is reached only after every step above has succeeded. Any exception
                // skips it, so the finally block then removes the snapshot folders.
                m_bRemoveSnapshotFoldersOnExit = false;

                LifeTime.Stop();
                m_SnapshotGenerationAgent.ResetProgress();
                this.DisplayPerformanceStatistics();
            }
            finally
            {
                // Cleanup runs first, while the publisher connection is still open, so DoCleanUp
                // may still use it. The lock release and the dispose come after it.
                this.DoCleanUp();
                if (m_bRemoveSnapshotFoldersOnExit)
                {
                    RemoveSnapshotFolders();
                }
                // The lock is released only if this run acquired it and the session is still open.
                // The lock is owned by the session, so it must be released before the connection
                // is disposed below. If the acquire threw, the flag is still false and no release
                // is attempted.
                if (this.m_AcquiredAgentInstanceApplicationLock && this.PublisherConnection.State == ConnectionState.Open)
                {
                    this.ExecuteDiscardResults(
                        new CommandSetupDelegate(this.SetupReleaseAgentInstanceApplicationLockCommand));

                    this.m_AcquiredAgentInstanceApplicationLock = false;
                }

                // close any opened connections
                if (null != this.m_PublisherConnection)
                {
                    this.m_PublisherConnection.Dispose();
                    this.m_PublisherConnection = null;
                }
            }
        }
        
        protected abstract void DoPreArticleFilesGenerationProcessing();
        protected abstract void DoPostArticleFilesGenerationProcessing();
        protected abstract IScriptingManager InstantiateScriptingManager();

        internal abstract IBcpOutProvider InstantiateBcpOutProvider(string strBcpConnectionName);
        private void DoBcpStress()
        {
            MainWorkerThread parentThreadMonitor = null;

            // this will never exit, this is a stress test, check the task manager to ensure that things are happy
            while (true)
            {
                parentThreadMonitor = new MainWorkerThread(
                    new BcpOutMainThreadProvider(this), m_SnapshotGenerationAgent.MaxBcpThreads);
                parentThreadMonitor.WaitForAllWorkerThreadsToFinish();
                parentThreadMonitor = null;
            }
        }

        /// <summary>
        /// Cleanup that is always executed at the conclusion
        /// of GenerateSnapshot.
        /// </summary>
        protected abstract void DoCleanUp();


        internal struct BasePublicationWrapper : SnapshotProvider.IBasePublication
        {
            internal BasePublicationWrapper(
                Publication publication, 
                Microsoft.SqlServer.Replication.SequenceNumberDispenser sequenceNumberDispenser,
                string strEncryptedFtpPassword)
            {
                this.m_Publication = publication;
                // Pre is taken before post, so the pre-snapshot script's number comes first.
                // Swapping these two lines swaps the order of the two scripts.
                this.m_PreSnapshotScriptSequenceNumber  = (ulong)sequenceNumberDispenser;
                this.m_PostSnapshotScriptSequenceNumber = (ulong)sequenceNumberDispenser;
                
                this.m_strEncryptedFtpPassword = strEncryptedFtpPassword;
            }
            
            public string Name
            {
                get {return this.m_Publication.Name;}
            }
            public string PreSnapshotScript
            {
                get {return this.m_Publication.PreSnapshotScript;}
            }
            public string PostSnapshotScript
            {
                get {return this.m_Publication.PostSnapshotScript;}
            }
            
            // only the values of the pre / post script sequence numbers are returned
            public ulong PreSnapshotScriptSequenceNumber
            {
                get {return this.m_PreSnapshotScriptSequenceNumber;}
            }
            public ulong PostSnapshotScriptSequenceNumber
            {
                get {return this.m_PostSnapshotScriptSequenceNumber;}
            }
            
            public bool InternetEnabled
            {
                // Each attribute is tested as a single flag, so other bits set in Attributes do
                // not affect the result.
                get {return ((this.m_Publication.Attributes & PublicationAttributes.InternetEnabled) == PublicationAttributes.InternetEnabled);}
            }
            public bool CompressSnapshot
            {
                get {return ((this.m_Publication.Attributes & PublicationAttributes.CompressSnapshot) == PublicationAttributes.CompressSnapshot);}
            }
            public bool SnapshotInDefaultFolder
            {
                get {return ((this.m_Publication.Attributes & PublicationAttributes.SnapshotInDefaultFolder) == PublicationAttributes.SnapshotInDefaultFolder);}
            }
            public string AltSnapshotFolder
            {
                get {return this.m_Publication.AltSnapshotFolder;}
            }
            
            public string FtpLogin
            {
                // if you are going to ftp the server has the login name already
                get {return this.m_Publication.FtpLogin;}
            }
            public string EncryptedFtpPassword
            {
                get {return this.m_strEncryptedFtpPassword;}
            }
            public string FtpAddress
            {
                get {return this.m_Publication.FtpAddress;}
            }
            public Int32 FtpPort
            {
                get {return this.m_Publication.FtpPort;}
            }
            public string FtpSubdirectory
            {
                get {return this.m_Publication.FtpSubdirectory;}
            }

            private string m_strEncryptedFtpPassword;
            
            private Publication m_Publication;
            private ulong m_PreSnapshotScriptSequenceNumber;
            private ulong m_PostSnapshotScriptSequenceNumber;
        }
    }
}
