/*
 * Finds, for each article in a snapshot, the non-article schema objects its creation script needs,
 * and lists those prerequisites ahead of the objects that need them. Articles and supported
 * non-article objects in the caller's sorted scripting-bundle list become dependency nodes. Each
 * article node then roots a depth-first search whose neighbours come from per-type enumerators
 * walking columns, parameters, indexes, triggers, bindings and assemblies. Dependencies missing
 * from the lookup table are created on demand, logged and appended to that list. Node colours are
 * keyed to the current root's article name, and post-order visits fill that root's creation-order
 * list.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Globalization;	
using System.Resources;
using System.Reflection;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

using Microsoft.SqlServer.Replication;
using static Microsoft.SqlServer.Replication.AgentCore;

using SqlDataReader                 = System.Data.SqlClient.SqlDataReader;
using SqlCommand                    = System.Data.SqlClient.SqlCommand;
using SqlConnection                 = System.Data.SqlClient.SqlConnection;
using SqlParameter                  = System.Data.SqlClient.SqlParameter;
using SqlErrorCollection            = System.Data.SqlClient.SqlErrorCollection;
using CommandType                   = System.Data.CommandType;
using SqlDbType                     = System.Data.SqlDbType;
using ValidationEventArgs           = System.Xml.Schema.ValidationEventArgs;

#endregion

namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Owns the graph for one analysis run: the caller's bundle list (extended in place as new
    /// dependencies turn up), a lookup table of non-article nodes, the article roots and the root
    /// being searched. Nested node classes hold this instance as their analysis context. They reach
    /// back into it for lookups, the server version and the current root, so a node only works
    /// while its analyzer drives a search.
    /// </summary>
    internal class PerArticleDependenciesAnalyzer
    {
        #region Private data members

        /// <summary>
        /// Server whose connection context and Databases collection back every SMO lookup and the
        /// assembly-reference query.
        /// </summary>
        private Microsoft.SqlServer.Management.Smo.Server m_Server;
        /// <summary>
        /// Scripter given to the constructor and copied onto every bundle this class appends for a
        /// dependency it discovers.
        /// </summary>
        private Scripter m_Scripter;
        /// <summary>
        /// Provider used for logging, the publisher database name and version, the file sequence
        /// value stored in new wrappers, and query execution.
        /// </summary>
        private SqlServerSnapshotProvider m_SnapshotProvider;
        /// <summary>
        /// The caller's sorted bundle list, held by reference. The first loop of
        /// PerformPerArticleDependenciesAnalysis reads it to build nodes, and the LookupOrCreate
        /// methods later append newly found dependencies to its end.
        /// </summary>
        private ArrayList m_FullSortedArticleScriptingBundles;
        /// <summary>
        /// Non-article nodes keyed by FullyQualifiedSmoObjectName. It lets repeated requests for
        /// one object return one shared node, so colour marks and wrapper flags build up on a
        /// single instance across all roots.
        /// </summary>
        private Hashtable m_NonArticleNodesLookupTable;
        /// <summary>
        /// Article whose search is running. DependencyNodeBase compares colour markers against its
        /// name, and non-article nodes and enumerators read its schema options through it.
        /// </summary>
        private ArticleDependencyNode m_CurrentRootArticleDependencyNode;
        /// <summary>
        /// User-defined data type nodes built from the caller's bundles. They are kept so their
        /// unreferenced rule and default bindings can be cleared once every root has been searched.
        /// </summary>
        private ArrayList m_UserDefinedDataTypeNodeList;
        /// <summary>
        /// Article nodes in bundle order; PerformPerArticleDependenciesAnalysis uses each one once
        /// as a search root.
        /// </summary>
        private ArrayList m_ArticleRootNodeList;
        /// <summary>
        /// Version helper built once from the publisher version. Its IsYukonPlus flag gates
        /// user-defined type lookups and every assembly dependency.
        /// </summary>
        private SqlServerVersionCracker m_ServerVersion;

        #endregion

        //
        // Local Data Type mapping methods                 
        //
        #region Local methods that map datatypes (e.g. "max" data types to their non-max equivalent)

        // is the given type a MAX type?
        internal static bool IsMaxType(DataType dataType)
        {
             // A MAX type is recognised either by its explicit MAX enum value or by nvarchar,
             // varchar or varbinary with a MaximumLength of zero or less. For example, nvarchar
             // with MaximumLength -1 gives true, nvarchar with MaximumLength 50 gives false, and
             // varbinary with 0 gives true. Any other SqlDataType gives false whatever its length.
             return 
                dataType.SqlDataType == SqlDataType.NVarCharMax
                ||
                dataType.SqlDataType == SqlDataType.VarBinaryMax
                ||
                dataType.SqlDataType == SqlDataType.VarCharMax
                ||
                // having a non-positive length is what really identifies a MAX-type
                (
                    (dataType.MaximumLength <= 0)
                    &&
                    (
                        dataType.SqlDataType == SqlDataType.NVarChar
                        ||
                        dataType.SqlDataType == SqlDataType.VarBinary
                        ||
                        dataType.SqlDataType == SqlDataType.VarChar
                    )
                );
        }

        // is the given type a user-defined data type?
        internal static bool IsUserDefinedDataType(DataType dataType)
        {
            // True only for SqlDataType.UserDefinedDataType outside schema sys and not named
            // sysname, both compared without regard to case. So any type named sysname, or any
            // type in schema SYS or sys, is treated by every enumerator like a built-in type and
            // never becomes a dependency.
            return (dataType.SqlDataType == SqlDataType.UserDefinedDataType)
                    && ( string.Compare(dataType.Schema,  "sys", true, CultureInfo.InvariantCulture) != 0 )
                    && ( string.Compare(dataType.Name, "sysname", true, CultureInfo.InvariantCulture) != 0 );
        }

        // is the given type a user-defined type?
        internal static bool IsUserDefinedType(DataType dataType)
        {
            // True only for SqlDataType.UserDefinedType whose schema is not sys in any letter
            // case; unlike IsUserDefinedDataType, no type name is excluded.
            return (dataType.SqlDataType == SqlDataType.UserDefinedType)
                    && ( string.Compare(dataType.Schema,  "sys", true, CultureInfo.InvariantCulture) != 0 );
        }

        // map SQL MAX type to SQL non-MAX base type
        internal static DataType MapMaxTypeToMatchingNonMaxType(DataType inputDataType)
        {
            // Rewrites the SqlDataType of the given DataType in place: nvarchar goes to ntext,
            // varchar to text and varbinary to image, whether or not the type is MAX. A plain
            // nvarchar(50) would therefore also become ntext, which is why every caller checks
            // IsMaxType first. Any other type is left as it was.
            switch (inputDataType.SqlDataType)
            {
                case SqlDataType.NVarChar:
                case SqlDataType.NVarCharMax:
                    inputDataType.SqlDataType = SqlDataType.NText;
                    break;
                case SqlDataType.VarChar:
                case SqlDataType.VarCharMax:
                    inputDataType.SqlDataType = SqlDataType.Text;
                    break;
                case SqlDataType.VarBinary:
                case SqlDataType.VarBinaryMax:
                    inputDataType.SqlDataType = SqlDataType.Image;
                    break;
            }
            // Returns the same instance it was given, now carrying the new SqlDataType.
            return inputDataType;
        }

        /// <summary>
        /// Maps a MAX base-type name to its legacy name by case-insensitive comparison. For
        /// example, "NVarChar" gives "ntext" and "varchar" gives "text".
        /// </summary>
        internal static string MapStringMaxTypeToMatchingNonMaxTypeString(string maxType)
        {
            if (string.Compare("nvarchar", maxType, true, CultureInfo.InvariantCulture) == 0)
            {
                return "ntext";
            }
            else if (string.Compare("varchar", maxType, true, CultureInfo.InvariantCulture) == 0)
            {
                return "text";
            }
            
            // Any other input, "varbinary" included, yields "image". The only caller, in
            // UserDefinedDataTypeDependencyNode, first checks BaseUserDefinedDataTypeIsMaxType, so
            // only nvarchar, varchar or varbinary reach here.
            return "image";
        }


        // map SQL MAX-based user-data type to SQL non-MAX base type
        internal SqlDataType MapUserDefinedMaxTypeToMatchingNonMaxType(DataType inputDataType)
        {
            // map user-defined type MAX types to matching non-MAX types
            if(IsUserDefinedDataType(inputDataType))
            {
                // The user-defined data type is fetched from the publisher database by name and
                // schema, to read the base type's declared Length and SystemType.
                UserDefinedDataType userDefinedDataType = 
                    SmoPublisherDatabase.UserDefinedDataTypes[inputDataType.Name, inputDataType.Schema];

                // A missing type or a positive length means the base is not MAX, and control falls
                // through to return the unchanged SqlDataType. Example: a type declared over
                // varchar(max) has Length -1 and SystemType varchar, so SqlDataType.Text is
                // returned. A type over varchar(20) keeps UserDefinedDataType.
                if (    userDefinedDataType != null
                        && 
                        userDefinedDataType.Length <= 0  // non-positive length value signifies MAX type
                   )
                {
                    string systemType = userDefinedDataType.SystemType;
                    if (string.Compare("nvarchar", systemType, true, CultureInfo.InvariantCulture) == 0)
                    {
                        return SqlDataType.NText;
                    }
                    if (string.Compare("varchar", systemType, true, CultureInfo.InvariantCulture) == 0)
                    {
                        return SqlDataType.Text;
                    }
                    // A MAX length with any other system type also falls through unchanged.
                    if (string.Compare("varbinary", systemType, true, CultureInfo.InvariantCulture) == 0)
                    {
                        return SqlDataType.Image;
                    }
                }
            }  // user-defined data type check

            // fall thru if we dont need to stuff a new value in
            return inputDataType.SqlDataType;
        }

        /// <summary>
        /// True for an xml type whose Name is non-empty and not sys in any letter case. The
        /// enumerators pass that Name on as the schema-collection name, so this test decides
        /// whether an xml column, parameter or return type yields an XmlSchemaCollection
        /// dependency.
        /// </summary>
        private bool DataTypeHasValidXmlSchemaCollection(DataType inputDataType)
        {
            return (inputDataType.SqlDataType == SqlDataType.Xml &&
                    !Utilities.IsEmptyString(inputDataType.Name) &&
                    String.Compare(inputDataType.Name, "sys", true, CultureInfo.InvariantCulture) != 0);
        }

        #endregion

        //
        // Local Smo/T-SQL shared state accessors (can be called only during dependency discovery phase)
        // 
        #region Local accessors for Smo state (objects, connection, database, help and utility methods)

        private SqlConnection PublisherConnection
        {
            // Every read calls ChangeDatabase on the shared SMO connection before handing it out,
            // so a command built on it targets the publisher database whatever database the
            // connection was last switched to.
            get
            {
                // switch database context - should now only have to do this once but is critical now that we're nested two-ways
                m_Server.ConnectionContext.SqlConnectionObject.ChangeDatabase(m_SnapshotProvider.m_SnapshotGenerationAgent.m_PublisherDatabase);
                return m_Server.ConnectionContext.SqlConnectionObject;
            }
        }

        private Database SmoPublisherDatabase
        {
            get
            {
                // Indexes the server's Databases collection by the provider's PublisherDatabase
                // name on each access. All lookups and every LookupOrCreate method go through it.
                return m_Server.Databases[m_SnapshotProvider.m_SnapshotGenerationAgent.PublisherDatabase];
            }
        }

        private Microsoft.SqlServer.Management.Smo.Server SmoPublisher
        {
            get
            {
                return m_Server;
            }
        }

        /// <summary>
        /// Passes command setup and result processing to the snapshot provider;
        /// AssemblyDependencyNode uses it to run its reference query.
        /// </summary>
        private void ExecuteWithOptionalResults(CommandSetupDelegate commandSetupDelegate, ProcessResultsDelegate processResultsDelegate)
        {
            m_SnapshotProvider.ExecuteWithOptionalResults(commandSetupDelegate, processResultsDelegate);
        }

        #region State for Properties

        private ArrayList FullSortedArticleScriptingBundle
        {
            get
            {
                return m_FullSortedArticleScriptingBundles;
            }
        }

        /// <summary>
        /// Valid only after AnalyzeArticleDependencies has set the first root. Before that the
        /// field is null, and the colour properties and MarkGrey, which read its ArticleName, would
        /// throw.
        /// </summary>
        private ArticleDependencyNode CurrentRootArticleDependencyNode
        {
            get
            {
                return m_CurrentRootArticleDependencyNode;
            }
        }

        private SqlServerVersionCracker ServerVersion
        {
            get
            {
                return m_ServerVersion;
            }
        }

        #endregion

        #region Methods that Look Up Objects

        /// <summary>
        /// Returns the user-defined data type for name and schema, or null in three cases. The
        /// first is a schema that is empty or exactly "sys"; this test is case-sensitive, unlike
        /// IsUserDefinedDataType. The second is a server where IsYukonPlus holds and a user-defined
        /// type of that name and schema exists. The third is SMO reporting the data type missing.
        /// </summary>
        private UserDefinedDataType LookupUserDefinedDataType(string name, string schema)
        {
            UserDefinedDataType userDefinedDataType = null;

            try
            {
                if(    (0 == string.Compare(schema, "sys", false, CultureInfo.InvariantCulture))
                    || Utilities.IsEmptyString(schema) )
                {
                    return null;  // trivially not found (and avoids errors)
                }

                // first we need to make sure that this isn't really a user-defined *TYPE*
                // rather than a user-defined *DATA* type
                if(ServerVersion.IsYukonPlus)
                {
                    // The user-defined type is checked first so that a name shared with a
                    // user-defined type returns null instead of a data type.
                    UserDefinedType checkUserDefinedType = 
                        SmoPublisherDatabase.UserDefinedTypes[name, schema];
                        
                    if(null != checkUserDefinedType)
                    {
                        return null;  // found as user-defined type. no need to continue (since there'll be a semantic error if we do and possibly an exception for trying in the later code)
                    }
                }
            }
            catch(MissingObjectException)
            {
                // swallow it and proceed to try checking for our new user-defined data type
            }

            // Both lookups swallow only MissingObjectException; any other exception reaches the
            // caller.
            try 
            {
                userDefinedDataType = 
                    SmoPublisherDatabase.UserDefinedDataTypes[name, schema];
            }
            catch(MissingObjectException)
            {
                // swallow it in this case, we do not try parsing if we cannot find it
            }
            return userDefinedDataType;
        }

        private UserDefinedDataType LookupUserDefinedDataType(string parameterTypeString)
        {
            return null;
        }

        /// <summary>
        /// Returns the user-defined type for name and schema, or null when the schema is empty or
        /// exactly "sys", when IsYukonPlus is false, or when SMO reports it missing.
        /// </summary>
        private UserDefinedType LookupUserDefinedType(string name, string schema)
        {
            UserDefinedType userDefinedType = null;

            if(    (0 == string.Compare(schema, "sys", false, CultureInfo.InvariantCulture))
                || Utilities.IsEmptyString(schema) )
            {
                return null;  // trivially not found (and avoids errors)
            }

            // Servers for which IsYukonPlus is false are treated as having no user-defined types,
            // so the collection is never queried on them.
            if(!ServerVersion.IsYukonPlus)
            {
                return null;
            }

            try 
            {
                userDefinedType = 
                    SmoPublisherDatabase.UserDefinedTypes[name, schema];
            }
            catch(MissingObjectException)
            {
                // swallow it in this case, we do not try parsing if we cannot find it
            }
            return userDefinedType;
        }

        private UserDefinedType LookupUserDefinedType(string parameterTypeString)
        {
            return null;
        }

        /// <summary>
        /// Looks up a schema collection by name alone, through the single-argument indexer of
        /// XmlSchemaCollections, without a schema.
        /// </summary>
        private XmlSchemaCollection LookupXmlSchemaCollection(string XmlSchemaCollection)
        {
            return SmoPublisherDatabase.XmlSchemaCollections[XmlSchemaCollection];
        }

        #endregion
        #endregion

        #region Methods that manage internal bookkeeping data structures during dependency discovery

        #region Methods for Adding Missing Objects (not Connected to any Article)

        /// <summary>
        /// Logs that a dependency was found during analysis although it had no node from the
        /// caller's bundle list. The message carries the bracket-quoted schema-qualified name and
        /// the object type name taken from the key.
        /// </summary>
        private void LogUndiscoveredDependentObjectMessage( FullyQualifiedSmoObjectName key)
        {
            this.m_SnapshotProvider.LogMessage(StringResources.UndiscoveredDependentObject, Utilities.GetSquareBracketQuotedQualifiedName(key.Name, key.Schema), key.ObjectTypeName);
        }

        /// <summary>
        /// Returns the single Default node for name and schema and creates it on first request. A
        /// new node gets a NonArticleObjectWrapper built from the provider's
        /// SnapshotFileSeqNoDispenser value. If no node is stored under the node's own key, it is
        /// logged, wrapped in a bundle with this analyzer's scripter, appended to the shared list
        /// and registered. The other LookupOrCreate methods repeat this sequence for their object
        /// types.
        /// </summary>
        private DefaultDependencyNode LookupOrCreateDefaultDependencyNode(string name, string schema)
        {
            FullyQualifiedSmoObjectName fullyQualifiedSmoObjectName = new FullyQualifiedSmoObjectName(name, schema, typeof(Microsoft.SqlServer.Management.Smo.Default));

            // The first probe uses a key built from the requested name, schema and SMO type.
            DefaultDependencyNode defaultDependencyNode = (DefaultDependencyNode) m_NonArticleNodesLookupTable[fullyQualifiedSmoObjectName];


            if (defaultDependencyNode == null)
            {
                // The SMO Default is fetched from the publisher database before the node exists,
                // because the node's own key is derived from the SMO object.
                Microsoft.SqlServer.Management.Smo.Default smoDefaultType = SmoPublisherDatabase.Defaults[name, schema];
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper =
                    new SqlServerSnapshotProvider.NonArticleObjectWrapper(
                        smoDefaultType,
                        (ulong) m_SnapshotProvider.SnapshotFileSeqNoDispenser);

                defaultDependencyNode = new DefaultDependencyNode(this, smoDefaultType, nonArticleObjectWrapper);

                // The table is probed again, this time under the key derived from the SMO object.
                // If a node is already stored there, the node and wrapper just built are dropped
                // and the stored node is returned. Otherwise the new node is registered and its
                // bundle appended.
                if (m_NonArticleNodesLookupTable[defaultDependencyNode.Key] == null)
                {
                    LogUndiscoveredDependentObjectMessage(defaultDependencyNode.Key);

                    // Appending here grows the caller's list during a search.
                    // PerformPerArticleDependenciesAnalysis has finished iterating that list by
                    // then, so its foreach is not disturbed.
                    SmoScriptingManager.ArticleScriptingBundle articleScriptingUnit =
                        new SmoScriptingManager.ArticleScriptingBundle(nonArticleObjectWrapper, smoDefaultType);

                    articleScriptingUnit.scripter = m_Scripter;
                    m_FullSortedArticleScriptingBundles.Add(articleScriptingUnit);
                    // Registering under the node's own key makes later requests for the same
                    // object, from any root, return this node.
                    m_NonArticleNodesLookupTable[defaultDependencyNode.Key] = defaultDependencyNode;
                }
                else
                {
                    defaultDependencyNode = (DefaultDependencyNode) m_NonArticleNodesLookupTable[defaultDependencyNode.Key];
                }
            }

            return defaultDependencyNode;
        }

        /// <summary>
        /// Same lookup-or-create sequence as for defaults, applied to a rule fetched from the
        /// publisher database's Rules collection by name and schema.
        /// </summary>
        private RuleDependencyNode LookupOrCreateRuleDependencyNode(string name, string schema)
        {
            FullyQualifiedSmoObjectName fullyQualifiedSmoObjectName = new FullyQualifiedSmoObjectName(name, schema, typeof(Microsoft.SqlServer.Management.Smo.Rule));

            RuleDependencyNode ruleDependencyNode = (RuleDependencyNode) m_NonArticleNodesLookupTable[fullyQualifiedSmoObjectName];

            if (ruleDependencyNode == null)
            {
                Rule smoRule = SmoPublisherDatabase.Rules[name, schema];
                
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper =
                    new SqlServerSnapshotProvider.NonArticleObjectWrapper(
                        smoRule,
                        (ulong) m_SnapshotProvider.SnapshotFileSeqNoDispenser);

                ruleDependencyNode = new RuleDependencyNode(this, smoRule, nonArticleObjectWrapper);

                if (m_NonArticleNodesLookupTable[ruleDependencyNode.Key] == null)
                {
                    LogUndiscoveredDependentObjectMessage(ruleDependencyNode.Key);

                    SmoScriptingManager.ArticleScriptingBundle articleScriptingUnit =
                        new SmoScriptingManager.ArticleScriptingBundle(nonArticleObjectWrapper, smoRule);

                    articleScriptingUnit.scripter = m_Scripter;

                    m_FullSortedArticleScriptingBundles.Add(articleScriptingUnit);
                    m_NonArticleNodesLookupTable[ruleDependencyNode.Key] = ruleDependencyNode;
                }
                else
                {
                    ruleDependencyNode = (RuleDependencyNode) m_NonArticleNodesLookupTable[ruleDependencyNode.Key];
                }
            }

            return ruleDependencyNode;
        }
            
        /// <summary>
        /// True when the type's declared Length is zero or less and its system type is nvarchar,
        /// varchar or varbinary, ignoring case. Example: a type over nvarchar(max) with Length -1
        /// gives true. A type over nvarchar(40) gives false, and so does a type over int whatever
        /// its Length.
        /// </summary>
        private bool BaseUserDefinedDataTypeIsMaxType(UserDefinedDataType userDefinedDataType)
        {
            return (
                        userDefinedDataType.Length <= 0
                        &&
                        (
                            (0 == string.Compare("nvarchar", userDefinedDataType.SystemType, true, CultureInfo.InvariantCulture))
                            ||
                            (0 == string.Compare("varchar", userDefinedDataType.SystemType, true, CultureInfo.InvariantCulture))
                            ||
                            (0 == string.Compare("varbinary", userDefinedDataType.SystemType, true, CultureInfo.InvariantCulture))
                            
                        )
                   );
        }

        /// <summary>
        /// Builds the lookup key from name, schema and the UserDefinedDataType SMO type, then
        /// defers to the key-based overload.
        /// </summary>
        private UserDefinedDataTypeDependencyNode LookupOrCreateUserDefinedDataTypeDependencyNode(string name, string schema)
        {
            FullyQualifiedSmoObjectName fullyQualifiedSmoObjectName = new FullyQualifiedSmoObjectName(name, schema, typeof(Microsoft.SqlServer.Management.Smo.UserDefinedDataType));
            return LookupOrCreateUserDefinedDataTypeDependencyNode(fullyQualifiedSmoObjectName);
        }

        /// <summary>
        /// Key-based lookup-or-create for user-defined data types. A node created here does not
        /// join m_UserDefinedDataTypeNodeList; only CreateNonArticleDependencyNode adds to that
        /// list.
        /// </summary>
        private UserDefinedDataTypeDependencyNode LookupOrCreateUserDefinedDataTypeDependencyNode(FullyQualifiedSmoObjectName key)
        {
            UserDefinedDataTypeDependencyNode userDefinedDataTypeDependencyNode = (UserDefinedDataTypeDependencyNode) m_NonArticleNodesLookupTable[key];

            if (userDefinedDataTypeDependencyNode == null)
            {
                // The SMO object is read with the key's own name and schema, so the node's derived
                // key can differ from the probe key only as far as SMO reports the name
                // differently.
                UserDefinedDataType userDefinedDataType = SmoPublisherDatabase.UserDefinedDataTypes[key.Name, key.Schema];

                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper =
                    new SqlServerSnapshotProvider.NonArticleObjectWrapper(
                        userDefinedDataType,
                        (ulong) m_SnapshotProvider.SnapshotFileSeqNoDispenser);

                userDefinedDataTypeDependencyNode = new UserDefinedDataTypeDependencyNode(this, userDefinedDataType, nonArticleObjectWrapper);

                if (m_NonArticleNodesLookupTable[userDefinedDataTypeDependencyNode.Key] == null)
                {
                    LogUndiscoveredDependentObjectMessage(userDefinedDataTypeDependencyNode.Key);

                    SmoScriptingManager.ArticleScriptingBundle articleScriptingUnit =
                        new SmoScriptingManager.ArticleScriptingBundle(nonArticleObjectWrapper, userDefinedDataType);

                    articleScriptingUnit.scripter = m_Scripter;

                    m_FullSortedArticleScriptingBundles.Add(articleScriptingUnit);
                    m_NonArticleNodesLookupTable[userDefinedDataTypeDependencyNode.Key] = userDefinedDataTypeDependencyNode;
                }
                else
                {
                    userDefinedDataTypeDependencyNode = (UserDefinedDataTypeDependencyNode) m_NonArticleNodesLookupTable[userDefinedDataTypeDependencyNode.Key];
                }
            }

            return userDefinedDataTypeDependencyNode;
        }

        /// <summary>
        /// Builds the key for a user-defined type and defers to the key-based overload.
        /// </summary>
        private UserDefinedTypeDependencyNode LookupOrCreateUserDefinedTypeDependencyNode(string name, string schema)
        {
            FullyQualifiedSmoObjectName fullyQualifiedSmoObjectName = new FullyQualifiedSmoObjectName(name, schema, typeof(Microsoft.SqlServer.Management.Smo.UserDefinedType));
            return LookupOrCreateUserDefinedTypeDependencyNode(fullyQualifiedSmoObjectName);
        }

        /// <summary>
        /// Lookup-or-create for user-defined types, reading the SMO object from UserDefinedTypes by
        /// name and schema. These nodes are reached from columns, parameters and function return
        /// types.
        /// </summary>
        private UserDefinedTypeDependencyNode LookupOrCreateUserDefinedTypeDependencyNode(FullyQualifiedSmoObjectName key)
        {
            UserDefinedTypeDependencyNode userDefinedTypeDependencyNode = (UserDefinedTypeDependencyNode) m_NonArticleNodesLookupTable[key];

            if (userDefinedTypeDependencyNode == null)
            {
                UserDefinedType userDefinedType = SmoPublisherDatabase.UserDefinedTypes[key.Name, key.Schema];

                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper =
                    new SqlServerSnapshotProvider.NonArticleObjectWrapper(
                        userDefinedType,
                        (ulong) m_SnapshotProvider.SnapshotFileSeqNoDispenser);

                userDefinedTypeDependencyNode = new UserDefinedTypeDependencyNode(this, userDefinedType, nonArticleObjectWrapper);

                if (m_NonArticleNodesLookupTable[userDefinedTypeDependencyNode.Key] == null)
                {
                    LogUndiscoveredDependentObjectMessage(userDefinedTypeDependencyNode.Key);

                    SmoScriptingManager.ArticleScriptingBundle articleScriptingUnit =
                        new SmoScriptingManager.ArticleScriptingBundle(nonArticleObjectWrapper, userDefinedType);

                    articleScriptingUnit.scripter = m_Scripter;

                    m_FullSortedArticleScriptingBundles.Add(articleScriptingUnit);
                    m_NonArticleNodesLookupTable[userDefinedTypeDependencyNode.Key] = userDefinedTypeDependencyNode;
                }
                else
                {
                    userDefinedTypeDependencyNode = (UserDefinedTypeDependencyNode) m_NonArticleNodesLookupTable[userDefinedTypeDependencyNode.Key];
                }
            }

            return userDefinedTypeDependencyNode;
        }

        /// <summary>
        /// Builds the key for an XML schema collection and defers to the key-based overload.
        /// </summary>
        private XmlSchemaCollectionDependencyNode LookupOrCreateXmlSchemaCollectionDependencyNode(string name, string schema)
        {
            FullyQualifiedSmoObjectName fullyQualifiedSmoObjectName = new FullyQualifiedSmoObjectName(name, schema, typeof(Microsoft.SqlServer.Management.Smo.XmlSchemaCollection));
            return LookupOrCreateXmlSchemaCollectionDependencyNode(fullyQualifiedSmoObjectName);
        }

        /// <summary>
        /// Lookup-or-create for XML schema collections, reading the SMO object by name and schema.
        /// The enumerators supply the name from the xml DataType's Name.
        /// </summary>
        private XmlSchemaCollectionDependencyNode LookupOrCreateXmlSchemaCollectionDependencyNode(FullyQualifiedSmoObjectName key)
        {
            XmlSchemaCollectionDependencyNode xmlSchemaCollectionDependencyNode = (XmlSchemaCollectionDependencyNode) m_NonArticleNodesLookupTable[key];

            if (xmlSchemaCollectionDependencyNode == null)
            {
                XmlSchemaCollection xmlSchemaCollection = SmoPublisherDatabase.XmlSchemaCollections[key.Name, key.Schema];

                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper =
                    new SqlServerSnapshotProvider.NonArticleObjectWrapper(
                        xmlSchemaCollection,
                        (ulong) m_SnapshotProvider.SnapshotFileSeqNoDispenser);

                xmlSchemaCollectionDependencyNode = new XmlSchemaCollectionDependencyNode(this, xmlSchemaCollection, nonArticleObjectWrapper);

                if (m_NonArticleNodesLookupTable[xmlSchemaCollectionDependencyNode.Key] == null)
                {
                    LogUndiscoveredDependentObjectMessage(xmlSchemaCollectionDependencyNode.Key);

                    SmoScriptingManager.ArticleScriptingBundle articleScriptingUnit =
                        new SmoScriptingManager.ArticleScriptingBundle(nonArticleObjectWrapper, xmlSchemaCollection);

                    articleScriptingUnit.scripter = m_Scripter;

                    m_FullSortedArticleScriptingBundles.Add(articleScriptingUnit);
                    m_NonArticleNodesLookupTable[xmlSchemaCollectionDependencyNode.Key] = xmlSchemaCollectionDependencyNode;
                }
                else
                {
                    xmlSchemaCollectionDependencyNode = (XmlSchemaCollectionDependencyNode) m_NonArticleNodesLookupTable[xmlSchemaCollectionDependencyNode.Key];
                }
            }

            return xmlSchemaCollectionDependencyNode;
        }

        /// <summary>
        /// Assemblies are looked up without a schema, so the key is built with a blank schema and
        /// the SMO object comes from Assemblies by name. Partition schemes, partition functions and
        /// full-text catalogs below are keyed the same way.
        /// </summary>
        private AssemblyDependencyNode LookupOrCreateAssemblyDependencyNode(string name)
        {
            FullyQualifiedSmoObjectName fullyQualifiedSmoObjectName = new FullyQualifiedSmoObjectName(name, "", typeof(Microsoft.SqlServer.Management.Smo.SqlAssembly));

            AssemblyDependencyNode assemblyDependencyNode = (AssemblyDependencyNode) m_NonArticleNodesLookupTable[fullyQualifiedSmoObjectName];

            if (assemblyDependencyNode == null)
            {
                SqlAssembly sqlAssembly = SmoPublisherDatabase.Assemblies[name];

                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper =
                    new SqlServerSnapshotProvider.NonArticleObjectWrapper(
                        sqlAssembly,
                        (ulong) m_SnapshotProvider.SnapshotFileSeqNoDispenser);

                assemblyDependencyNode = new AssemblyDependencyNode(this, sqlAssembly, nonArticleObjectWrapper);

                if (m_NonArticleNodesLookupTable[assemblyDependencyNode.Key] == null)
                {
                    LogUndiscoveredDependentObjectMessage(assemblyDependencyNode.Key);

                    SmoScriptingManager.ArticleScriptingBundle articleScriptingUnit =
                        new SmoScriptingManager.ArticleScriptingBundle(nonArticleObjectWrapper, sqlAssembly);

                    articleScriptingUnit.scripter = m_Scripter;

                    m_FullSortedArticleScriptingBundles.Add(articleScriptingUnit);
                    m_NonArticleNodesLookupTable[assemblyDependencyNode.Key] = assemblyDependencyNode;
                }
                else
                {
                    assemblyDependencyNode = (AssemblyDependencyNode) m_NonArticleNodesLookupTable[assemblyDependencyNode.Key];
                }
            }

            return assemblyDependencyNode;
        }

        /// <summary>
        /// Lookup-or-create for partition schemes, named without a schema. Both index partitioning
        /// and table partitioning in the enumerators request these nodes.
        /// </summary>
        private PartitionSchemeDependencyNode LookupOrCreatePartitionSchemeDependencyNode(string name)
        {
            FullyQualifiedSmoObjectName fullyQualifiedSmoObjectName = new FullyQualifiedSmoObjectName(name, "", typeof(Microsoft.SqlServer.Management.Smo.PartitionScheme));

            PartitionSchemeDependencyNode partitionSchemeDependencyNode = (PartitionSchemeDependencyNode) m_NonArticleNodesLookupTable[fullyQualifiedSmoObjectName];

            if (partitionSchemeDependencyNode == null)
            {
                PartitionScheme smoPartitionScheme = SmoPublisherDatabase.PartitionSchemes[name];

                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper =
                    new SqlServerSnapshotProvider.NonArticleObjectWrapper(
                        smoPartitionScheme,
                        (ulong) m_SnapshotProvider.SnapshotFileSeqNoDispenser);

                partitionSchemeDependencyNode = new PartitionSchemeDependencyNode(this, smoPartitionScheme, nonArticleObjectWrapper);

                if (m_NonArticleNodesLookupTable[partitionSchemeDependencyNode.Key] == null)
                {
                    LogUndiscoveredDependentObjectMessage(partitionSchemeDependencyNode.Key);

                    SmoScriptingManager.ArticleScriptingBundle articleScriptingUnit =
                        new SmoScriptingManager.ArticleScriptingBundle(nonArticleObjectWrapper, smoPartitionScheme);

                    articleScriptingUnit.scripter = m_Scripter;

                    m_FullSortedArticleScriptingBundles.Add(articleScriptingUnit);
                    m_NonArticleNodesLookupTable[partitionSchemeDependencyNode.Key] = partitionSchemeDependencyNode;
                }
                else
                {
                    partitionSchemeDependencyNode = (PartitionSchemeDependencyNode) m_NonArticleNodesLookupTable[partitionSchemeDependencyNode.Key];
                }
            }

            return partitionSchemeDependencyNode;
        }

        /// <summary>
        /// Lookup-or-create for partition functions; the only request for one comes from
        /// PartitionSchemeDependencyNode's enumerator.
        /// </summary>
        private PartitionFunctionDependencyNode LookupOrCreatePartitionFunctionDependencyNode(string name)
        {
            FullyQualifiedSmoObjectName fullyQualifiedSmoObjectName = new FullyQualifiedSmoObjectName(name, "", typeof(Microsoft.SqlServer.Management.Smo.PartitionFunction));

            PartitionFunctionDependencyNode partitionFunctionDependencyNode = (PartitionFunctionDependencyNode) m_NonArticleNodesLookupTable[fullyQualifiedSmoObjectName];

            if (partitionFunctionDependencyNode == null)
            {
                PartitionFunction smoPartitionFunction = SmoPublisherDatabase.PartitionFunctions[name];

                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper =
                    new SqlServerSnapshotProvider.NonArticleObjectWrapper(
                        smoPartitionFunction,
                        (ulong) m_SnapshotProvider.SnapshotFileSeqNoDispenser);

                partitionFunctionDependencyNode = new PartitionFunctionDependencyNode(this, smoPartitionFunction, nonArticleObjectWrapper);

                if (m_NonArticleNodesLookupTable[partitionFunctionDependencyNode.Key] == null)
                {
                    LogUndiscoveredDependentObjectMessage(partitionFunctionDependencyNode.Key);

                    SmoScriptingManager.ArticleScriptingBundle articleScriptingUnit =
                        new SmoScriptingManager.ArticleScriptingBundle(nonArticleObjectWrapper, smoPartitionFunction);

                    articleScriptingUnit.scripter = m_Scripter;

                    m_FullSortedArticleScriptingBundles.Add(articleScriptingUnit);
                    m_NonArticleNodesLookupTable[partitionFunctionDependencyNode.Key] = partitionFunctionDependencyNode;
                }
                else
                {
                    partitionFunctionDependencyNode = (PartitionFunctionDependencyNode) m_NonArticleNodesLookupTable[partitionFunctionDependencyNode.Key];
                }
            }

            return partitionFunctionDependencyNode;
        }

        /// <summary>
        /// Lookup-or-create for full-text catalogs, requested for a table's full-text index.
        /// Constructing the node also clears the catalog's RootPath on the SMO object.
        /// </summary>
        private FullTextCatalogDependencyNode LookupOrCreateFullTextCatalogDependencyNode(string name)
        {
            FullyQualifiedSmoObjectName fullyQualifiedSmoObjectName = new FullyQualifiedSmoObjectName(name, "", typeof(Microsoft.SqlServer.Management.Smo.FullTextCatalog));

            FullTextCatalogDependencyNode fullTextCatalogDependencyNode = (FullTextCatalogDependencyNode) m_NonArticleNodesLookupTable[fullyQualifiedSmoObjectName];

            if (fullTextCatalogDependencyNode == null)
            {
                FullTextCatalog smoFullTextCatalog = SmoPublisherDatabase.FullTextCatalogs[name];

                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper =
                    new SqlServerSnapshotProvider.NonArticleObjectWrapper(
                        smoFullTextCatalog,
                        (ulong) m_SnapshotProvider.SnapshotFileSeqNoDispenser);

                fullTextCatalogDependencyNode = new FullTextCatalogDependencyNode(this, smoFullTextCatalog, nonArticleObjectWrapper);

                if (m_NonArticleNodesLookupTable[fullTextCatalogDependencyNode.Key] == null)
                {
                    LogUndiscoveredDependentObjectMessage(fullTextCatalogDependencyNode.Key);

                    SmoScriptingManager.ArticleScriptingBundle articleScriptingUnit =
                        new SmoScriptingManager.ArticleScriptingBundle(nonArticleObjectWrapper, smoFullTextCatalog);

                    articleScriptingUnit.scripter = m_Scripter;

                    m_FullSortedArticleScriptingBundles.Add(articleScriptingUnit);
                    m_NonArticleNodesLookupTable[fullTextCatalogDependencyNode.Key] = fullTextCatalogDependencyNode;
                }
                else
                {
                    fullTextCatalogDependencyNode = (FullTextCatalogDependencyNode) m_NonArticleNodesLookupTable[fullTextCatalogDependencyNode.Key];
                }
            }

            return fullTextCatalogDependencyNode;
        }

        #endregion

        private PerArticleDependenciesAnalyzer()
        {
        }

        /// <summary>
        /// Stores the shared state and sizes the collections from the bundle count. Nothing is
        /// analysed until PerformPerArticleDependenciesAnalysis runs.
        /// </summary>
        public PerArticleDependenciesAnalyzer(
            Microsoft.SqlServer.Management.Smo.Server server, SqlServerSnapshotProvider snapshotProvider, ArrayList fullSortedArticleScriptingBundles,
            Scripter scripter)

        {
            m_Server = server;
            m_SnapshotProvider = snapshotProvider;
            m_FullSortedArticleScriptingBundles = fullSortedArticleScriptingBundles;
            // Capacities are only starting sizes. With 30 bundles the lookup table and data-type
            // list start at 10 and the root list at 30; fewer than 3 bundles gives 0. All of them
            // grow as needed.
            m_NonArticleNodesLookupTable = new Hashtable(fullSortedArticleScriptingBundles.Count/3);
            m_UserDefinedDataTypeNodeList = new ArrayList(fullSortedArticleScriptingBundles.Count/3);
            m_ArticleRootNodeList = new ArrayList(fullSortedArticleScriptingBundles.Count);
            m_Scripter = scripter;
            // The version is read once here, and every later IsYukonPlus check uses this instance.
            m_ServerVersion = new SqlServerVersionCracker(m_SnapshotProvider.PublisherVersion);
        }

        /// <summary>
        /// Builds the node matching the SMO object's exact runtime type and registers it under its
        /// own key. Types outside the nine handled here are logged as unsupported and get no node.
        /// </summary>
        private void CreateNonArticleDependencyNode(
            SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper,
            SqlSmoObject smoObject)
        {
            NonArticleDependencyNode nonArticleDependencyNode = null;

            // The branches compare exact types rather than testing with is, so a subclass of one
            // of these SMO types matches no branch and is logged as unsupported.
            if (typeof(Microsoft.SqlServer.Management.Smo.Default).Equals(smoObject.GetType()))
            {
                nonArticleDependencyNode =
                    new DefaultDependencyNode(this, (Microsoft.SqlServer.Management.Smo.Default) smoObject,
                                              nonArticleObjectWrapper);
            }
            else if (typeof(Microsoft.SqlServer.Management.Smo.Rule).Equals(smoObject.GetType()))
            {
                nonArticleDependencyNode =
                    new RuleDependencyNode(this, (Microsoft.SqlServer.Management.Smo.Rule) smoObject,
                                           nonArticleObjectWrapper);
            }
            else if (typeof(Microsoft.SqlServer.Management.Smo.UserDefinedDataType).Equals(smoObject.GetType()))
            {
                nonArticleDependencyNode =
                    new UserDefinedDataTypeDependencyNode(this,
                                                          (Microsoft.SqlServer.Management.Smo.UserDefinedDataType)
                                                          smoObject, nonArticleObjectWrapper);
                // Only data-type nodes built here join the list that FixupUnreferencedBindings
                // runs over at the end.
                m_UserDefinedDataTypeNodeList.Add(nonArticleDependencyNode);
            }
            else if (typeof(Microsoft.SqlServer.Management.Smo.UserDefinedType).Equals(smoObject.GetType()))
            {
                nonArticleDependencyNode =
                    new UserDefinedTypeDependencyNode(this, (Microsoft.SqlServer.Management.Smo.UserDefinedType) smoObject,
                                                      nonArticleObjectWrapper);
            }
            else if (typeof(Microsoft.SqlServer.Management.Smo.SqlAssembly).Equals(smoObject.GetType()))
            {
                nonArticleDependencyNode =
                    new AssemblyDependencyNode(this, (Microsoft.SqlServer.Management.Smo.SqlAssembly) smoObject,
                                               nonArticleObjectWrapper);
            }
            else if (typeof(Microsoft.SqlServer.Management.Smo.XmlSchemaCollection).Equals(smoObject.GetType()))
            {
                nonArticleDependencyNode =
                    new XmlSchemaCollectionDependencyNode(this,
                                                          (Microsoft.SqlServer.Management.Smo.XmlSchemaCollection)
                                                          smoObject, nonArticleObjectWrapper);
            }
            else if (typeof(Microsoft.SqlServer.Management.Smo.PartitionScheme).Equals(smoObject.GetType()))
            {
                nonArticleDependencyNode =
                    new PartitionSchemeDependencyNode(this, (Microsoft.SqlServer.Management.Smo.PartitionScheme) smoObject,
                                                      nonArticleObjectWrapper);
            }
            else if (typeof(Microsoft.SqlServer.Management.Smo.PartitionFunction).Equals(smoObject.GetType()))
            {
                nonArticleDependencyNode =
                    new PartitionFunctionDependencyNode(this,
                                                        (Microsoft.SqlServer.Management.Smo.PartitionFunction) smoObject,
                                                        nonArticleObjectWrapper);
            }
            else if (typeof(Microsoft.SqlServer.Management.Smo.FullTextCatalog).Equals(smoObject.GetType()))
            {
                nonArticleDependencyNode =
                    new FullTextCatalogDependencyNode(this, (Microsoft.SqlServer.Management.Smo.FullTextCatalog) smoObject,
                                                      nonArticleObjectWrapper);
            }
            else
            {
                // The unsupported-object message uses the bracket-quoted qualified name and the
                // type name derived from the SMO object.
                FullyQualifiedSmoObjectName fullyQualifiedSmoObjectName =
                    new FullyQualifiedSmoObjectName(smoObject);
                m_SnapshotProvider.LogMessage(
                    StringResources.UnsupportedObjectType,
                    Utilities.GetSquareBracketQuotedQualifiedName(fullyQualifiedSmoObjectName.Name,
                                                                  fullyQualifiedSmoObjectName.Schema),
                    fullyQualifiedSmoObjectName.ObjectTypeName);
            }

            // The Hashtable indexer overwrites an existing entry, so if two bundles wrap the same
            // object the later node is the one stored.
            if (nonArticleDependencyNode != null)
            {
                m_NonArticleNodesLookupTable[nonArticleDependencyNode.Key] = nonArticleDependencyNode;
            }
        }

        /// <summary>
        /// Creates the root node for an article bundle by exact SMO type and appends it to the root
        /// list. Tables, views, stored procedures, user-defined functions and user-defined
        /// aggregates are accepted. Anything else throws InvalidProgramException, which ends the
        /// whole analysis.
        /// </summary>
        private void CreateArticleDependencyNode(
            SqlServerSnapshotProvider.BaseArticleWrapper baseArticleWrapper,
            SqlSmoObject smoObject)
        {
            ArticleDependencyNode articleDependencyNode;

            if (typeof (Microsoft.SqlServer.Management.Smo.Table).Equals(smoObject.GetType()))
            {
                articleDependencyNode = new TableDependencyNode(this, (Microsoft.SqlServer.Management.Smo.Table) smoObject, baseArticleWrapper);
            }
            else if (typeof (Microsoft.SqlServer.Management.Smo.View).Equals(smoObject.GetType()))
            {
                articleDependencyNode = new ViewDependencyNode(this, (Microsoft.SqlServer.Management.Smo.View) smoObject, baseArticleWrapper);
            }
            else if (typeof (Microsoft.SqlServer.Management.Smo.StoredProcedure).Equals(smoObject.GetType()))
            {
                articleDependencyNode = new StoredProcedureDependencyNode(this, (Microsoft.SqlServer.Management.Smo.StoredProcedure) smoObject, baseArticleWrapper);
            }
            else if (typeof (Microsoft.SqlServer.Management.Smo.UserDefinedFunction).Equals(smoObject.GetType()))
            {
                articleDependencyNode = new UserDefinedFunctionDependencyNode(this, (Microsoft.SqlServer.Management.Smo.UserDefinedFunction) smoObject, baseArticleWrapper);
            }
            else if (typeof (Microsoft.SqlServer.Management.Smo.UserDefinedAggregate).Equals(smoObject.GetType()))
            {
                articleDependencyNode = new UserDefinedAggregateDependencyNode(this, (Microsoft.SqlServer.Management.Smo.UserDefinedAggregate) smoObject, baseArticleWrapper);
            }
            else
            {
                throw new InvalidProgramException(
                    string.Format("Unexpected article object type '{0}'.", smoObject.GetType().Name));
            }

            // Roots are never placed in the lookup table. No enumerator's Current returns an
            // article node, so an article is reached only as its own root.
            m_ArticleRootNodeList.Add(articleDependencyNode);
        }

        /// <summary>
        /// Recursive depth-first visit: the node turns grey, each white neighbour is visited in
        /// enumeration order, then the node turns black. Grey neighbours are still on the recursion
        /// stack and are skipped, so a cycle such as two assemblies referencing each other ends
        /// instead of recursing forever. Turning black after all neighbours is what lets
        /// NonArticleDependencyNode.MarkBlack append prerequisites first. Recursion depth equals
        /// the longest chain.
        /// </summary>
        private void DepthFirstSearchVisit(IDependencyNode dependencyNode)
        {
            dependencyNode.MarkGrey();

            // Enumerating AdjacencyList runs the node's own enumerator. Its MoveNext may rewrite
            // SMO data types, and its Current may create nodes, append bundles and log.
            foreach (IDependencyNode element in dependencyNode.AdjacencyList)
            {
                if (element.IsWhite) DepthFirstSearchVisit(element);
            }

            dependencyNode.MarkBlack();
        }

        /// <summary>
        /// Setting the current root first is required, because colour checks compare markers
        /// against this root's name. Every node reached from an earlier root reads as white again
        /// and is walked again for this article. Example: a rule blackened under article A has both
        /// markers set to A. When B becomes the root, both comparisons fail, so the rule is visited
        /// again and added to B's list too.
        /// </summary>
        private void AnalyzeArticleDependencies(ArticleDependencyNode articleRootNode)
        {
            // establish which article we're beginning our dependency analysis with
            m_CurrentRootArticleDependencyNode = articleRootNode;

            // depth-first traversal of the article's dependencies
            DepthFirstSearchVisit(articleRootNode);
        }

        #endregion

        #region Method containining dependency discovery algorithm and top level driver method that invokes it

        #region Top Level Dependency Discovery Driver Method that Delegates to Algorithm

        /// <summary>
        /// Runs three phases in a fixed order: a node for each bundle, then one search per article
        /// root in bundle order, then binding cleanup. Node creation must finish first, because
        /// searches append to the bundle list the first loop iterates. Cleanup must wait for every
        /// root, because any root may mark a binding as referenced.
        /// </summary>
        public void PerformPerArticleDependenciesAnalysis()
        {
            // create a dependency node for every article and non-article object in the scripting bundles
            foreach (SmoScriptingManager.ArticleScriptingBundle scriptAndWrapperObject in m_FullSortedArticleScriptingBundles)
            {
                // IsArticleObject decides which wrapper type the bundle's article field holds, and
                // the casts below rely on it.
                if ((scriptAndWrapperObject.article).IsArticleObject)
                {
                    CreateArticleDependencyNode((SqlServerSnapshotProvider.BaseArticleWrapper) scriptAndWrapperObject.article,
                                                scriptAndWrapperObject.smoObject);
                }
                else
                {
                    CreateNonArticleDependencyNode(
                        (SqlServerSnapshotProvider.NonArticleObjectWrapper) scriptAndWrapperObject.article,
                        scriptAndWrapperObject.smoObject);
                }
            }

            // Searches share only what is left on non-article nodes and their wrappers, such as
            // IsReferenced, extended-property, permission and binding flags. These accumulate
            // across roots.
            foreach (ArticleDependencyNode articleDependencyNode in m_ArticleRootNodeList)
            {
                AnalyzeArticleDependencies(articleDependencyNode);
            }

            // after everything, drop the rule and default bindings of user-defined data types
            // that no article asked to include
            foreach (UserDefinedDataTypeDependencyNode userDefinedDataTypeDependencyNode in m_UserDefinedDataTypeNodeList)
            {
                // Clears the rule or default binding of each collected data type whose binding was
                // never reached under a root that includes that kind of binding.
                userDefinedDataTypeDependencyNode.FixupUnreferencedBindings();
            }
        }
        #endregion
        #endregion

        #region Dependency Nodes

        #region Inner Class that Implements Dependency Discovery Algorithm Support Methods

        /// <summary>
        /// Contract the depth-first search relies on: three colours, and an adjacency list whose
        /// enumeration yields neighbouring nodes.
        /// </summary>
        interface IDependencyNode : IEnumerable
        {
            void MarkGrey();
            void MarkBlack();
            bool IsWhite { get; }
            bool IsGrey { get; }
            bool IsBlack { get; }
            /// <summary>
            /// DependencyNodeBase returns the node itself here, so enumerating the list calls the
            /// node's GetEnumerator override.
            /// </summary>
            IEnumerable AdjacencyList { get; }

            // no GetEnumerator() here since it's already included in the basic Iterator interface
            // plus it's easier to inherit the basic iterator interface for both article and non-article dependency nodes
        }

        /// <summary>
        /// Supplies colour state and an empty adjacency list. Colour is not a stored enum: a node
        /// is grey or black for the current root when the matching marker holds that root's article
        /// name. Switching roots therefore recolours every node white without a reset pass. Two
        /// roots with the same name would see each other's marks.
        /// </summary>
        private class DependencyNodeBase : IDependencyNode
        {
            protected PerArticleDependenciesAnalyzer m_AnalysisContext;
            protected SqlSmoObject m_SmoObject;

            /// <summary>
            /// Markers start empty; MarkGrey and MarkBlack set them to the current root's article
            /// name.
            /// </summary>
            private string m_GreyMarker = "";
            private string m_BlackMarker = "";

            protected DependencyNodeBase()
            {
            }

            protected DependencyNodeBase(PerArticleDependenciesAnalyzer analysisContext, SqlSmoObject smoObject)
            {
                m_AnalysisContext = analysisContext;
                m_SmoObject = smoObject;
            }

            public virtual void MarkGrey()
            {
                m_GreyMarker = m_AnalysisContext.CurrentRootArticleDependencyNode.ArticleName;
            }

            public virtual void MarkBlack()
            {
                m_BlackMarker = m_AnalysisContext.CurrentRootArticleDependencyNode.ArticleName;
            }

            /// <summary>
            /// Once a node is marked under the current root it stays non-white for the rest of that
            /// search. IsGrey also stays true after MarkBlack, because the grey marker is not
            /// cleared.
            /// </summary>
            public bool IsWhite
            {
                get { return (!IsGrey) && (!IsBlack); }
            }

            /// <summary>
            /// Ordinal, case-sensitive comparison with the current root's name.
            /// </summary>
            public bool IsGrey
            {
                get
                {
                    return
                        string.Compare(m_GreyMarker, m_AnalysisContext.CurrentRootArticleDependencyNode.ArticleName, false, CultureInfo.InvariantCulture) == 0;
                }
            }

            public bool IsBlack
            {
                get
                {
                    return
                        string.Compare(m_BlackMarker, m_AnalysisContext.CurrentRootArticleDependencyNode.ArticleName, false, CultureInfo.InvariantCulture) == 0;
                }
            }

            public IEnumerable AdjacencyList
            {
                get { return this; }
            }

            /// <summary>
            /// Leaf default: nodes that do not override GetEnumerator have no outgoing
            /// dependencies. These are defaults, rules, schema collections, partition functions and
            /// full-text catalogs.
            /// </summary>
            public virtual IEnumerator GetEnumerator()
            {
                return Utilities.EmptyArray.GetEnumerator();
            }
        }

        #endregion

        #region DependencyNodes that Are Articles

        /// <summary>
        /// Root node for an article. It decodes the article's SchemaOption flags once, so its
        /// enumerator and the non-article nodes marked during its search can read them through
        /// properties.
        /// </summary>
        private class ArticleDependencyNode : DependencyNodeBase
        {
            protected SqlServerSnapshotProvider.BaseArticleWrapper m_BaseArticleWrapper;

            protected bool m_IncludeExtendedProperties;
            protected bool m_NoXmlSchemaCollections;

            private bool m_IncludesDefaultBindings;
            private bool m_IncludesRuleBindings;
            private bool m_IncludesUserDefinedDataTypes;
            private bool m_TranslatesXmlToNText;
            private bool m_TranslatesMaxTypesToMatchingNonMaxTypes;
            private bool m_IncludesPermissions;

            protected ArticleDependencyNode()
            {
            }

            protected ArticleDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                SqlSmoObject smoObject, 
                SqlServerSnapshotProvider.BaseArticleWrapper baseArticleWrapper) : base(analysisContext, smoObject)
            {
                m_BaseArticleWrapper = baseArticleWrapper;
                // The wrapper is cast to Article to read SchemaOption; each flag below is true
                // when its bit is set in that value.
                Article articleObject = (Article)baseArticleWrapper;
                
                // process article flags
                m_IncludeExtendedProperties = ((articleObject.SchemaOption & CreationScriptOptions.ExtendedProperties) == CreationScriptOptions.ExtendedProperties);
                // Inverted: the article includes user-defined data types unless
                // UserDefinedTypesToBaseTypes is set. The enumerators use this same flag for
                // user-defined types.
                m_IncludesUserDefinedDataTypes = (!((articleObject.SchemaOption & CreationScriptOptions.UserDefinedTypesToBaseTypes) == CreationScriptOptions.UserDefinedTypesToBaseTypes));
                m_NoXmlSchemaCollections = ((articleObject.SchemaOption & CreationScriptOptions.NoXmlSchemaCollections) == CreationScriptOptions.NoXmlSchemaCollections);

                // process other options
                m_IncludesDefaultBindings = ((articleObject.SchemaOption & CreationScriptOptions.DefaultBindings) == CreationScriptOptions.DefaultBindings);
                m_IncludesRuleBindings = ((articleObject.SchemaOption & CreationScriptOptions.RuleBindings) == CreationScriptOptions.RuleBindings);
                m_TranslatesMaxTypesToMatchingNonMaxTypes = ((articleObject.SchemaOption & CreationScriptOptions.MaxTypesToMatchingNonMaxTypes) == CreationScriptOptions.MaxTypesToMatchingNonMaxTypes);
                m_TranslatesXmlToNText = ((articleObject.SchemaOption & CreationScriptOptions.XmlToNText) == CreationScriptOptions.XmlToNText);
                m_IncludesPermissions = ((articleObject.SchemaOption & CreationScriptOptions.Permissions) == CreationScriptOptions.Permissions);
            }

            /// <summary>
            /// Creation-order list on the article wrapper; NonArticleDependencyNode.MarkBlack
            /// appends to it while this node is the current root.
            /// </summary>
            public ArrayList DependentNonArticleObjectListInCreationOrder
            {
                get
                {
                    return m_BaseArticleWrapper.DependentNonArticleObjectDependencyListInCreationOrder;
                }
            }

            public bool IncludesExtendedProperties
            {
                get { return m_IncludeExtendedProperties; }
            }

            public virtual bool IncludesDefaultBindings
            {
                get { return m_IncludesDefaultBindings; }
            }

            public virtual bool IncludesRuleBindings
            {
                get { return m_IncludesRuleBindings; }
            }

            public virtual bool IncludesUserDefinedDataTypes
            {
                get { return m_IncludesUserDefinedDataTypes; }
            }
            public virtual bool NoXmlSchemaCollections
            {
                get { return m_NoXmlSchemaCollections; }
            }
            public virtual bool TranslatesMaxTypesToMatchingNonMaxTypes
            {
                get { return m_TranslatesMaxTypesToMatchingNonMaxTypes; }
            }

            public virtual bool TranslatesXmlToNText
            {
                get { return m_TranslatesXmlToNText; }
            }

            public virtual bool IncludesPermissions
            {
                get { return m_IncludesPermissions; }
            }

            /// <summary>
            /// Used as the colour marker, so this name identifies the root during its search.
            /// </summary>
            public string ArticleName
            {
                get { return m_BaseArticleWrapper.Name; }
            }
        }

        /// <summary>
        /// Table article. Its enumerator yields dependencies from columns, then indexes, then
        /// triggers, then the table's partition scheme and full-text catalog, and it applies the
        /// article's type translations to columns on the way.
        /// </summary>
        private sealed class TableDependencyNode : ArticleDependencyNode
        {
            Table m_SmoTable;

            // yes, tables do this but other articles (e.g. views) do not
            bool m_IncludesTablePartitioningScheme;
            /// <summary>
            /// Set from the TablePartitioningScheme and IndexPartitioningSchemes bits; each one
            /// gates the matching partition-scheme dependency.
            /// </summary>
            bool m_IncludesIndexPartitioningSchemes;
            
            private TableDependencyNode()
            {
            }

            public TableDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                Table smoTable, 
                SqlServerSnapshotProvider.BaseArticleWrapper baseArticleWrapper)
                : base(analysisContext, smoTable, baseArticleWrapper)
            {
                m_SmoTable = smoTable;

                Article articleObject = (Article)baseArticleWrapper;
                m_IncludesTablePartitioningScheme = ((articleObject.SchemaOption & CreationScriptOptions.TablePartitioningScheme) == CreationScriptOptions.TablePartitioningScheme);
                m_IncludesIndexPartitioningSchemes = ((articleObject.SchemaOption & CreationScriptOptions.IndexPartitioningSchemes) == CreationScriptOptions.IndexPartitioningSchemes);
            }

            /// <summary>
            /// Returns a fresh enumerator per call, so each search walks the table's collections
            /// again from the start.
            /// </summary>
            public override IEnumerator GetEnumerator()
            {
                return new TableDependenciesEnumerator(this);
            }

            /// <summary>
            /// Hand-written resumable state machine. MoveNext advances until it reaches a
            /// dependency, records where it stopped in the outer and inner state fields, and
            /// returns true; Current turns that position into a node. An At state marks a pending
            /// dependency. The next MoveNext enters the case it shares with the matching Done state
            /// and goes on with the following check.
            /// </summary>
            private sealed class TableDependenciesEnumerator : IEnumerator
            {
                /// <summary>
                /// Outer phases in the order visited. Initial is the enum's zero value, so a new
                /// enumerator starts there without Reset being called.
                /// </summary>
                enum EnumeratorStates
                {
                    Initial,
                    AtColumns,
                    DoneColumns,
                    AtIndexes,
                    DoneIndexes,
                    AtTriggers,
                    DoneTriggers,
                    AtTableParitioningScheme,
                    DoneTablePartitioningScheme,
                    AtFullTextCatalog,
                    DoneFullTextCatalog,
                    Done,
                };

                /// <summary>
                /// Checks made for each column, in this order. Each At value is a stopping point
                /// that Current maps to a node.
                /// </summary>
                enum EnumeratorColumnStates
                {
                    Initial,
                    AtUserDefinedDataType,
                    DoneUserDefinedDataType,
                    AtUserDefinedType,
                    DoneUserDefinedType,
                    AtXmlSchemaCollection,
                    DoneXmlSchemaCollection,
                    AtDefaultBinding,
                    DoneDefaultBinding,
                    AtRuleBinding,
                    DoneRuleBinging,
                    Done
                };

                enum EnumeratorIndexStates
                {
                    Initial,
                    AtIndexPartitioningScheme,
                    DoneIndexPartitioningScheme,
                    Done
                };

                enum EnumeratorTriggerStates
                {
                    Initial,
                    AtAssembly,
                    DoneAssembly,
                    Done
                };

                TableDependencyNode m_Parent;
                EnumeratorStates m_State;
                IEnumerator m_ColumnsEnumerator;
                IEnumerator m_IndexesEnumerator;
                IEnumerator m_TriggersEnumerator;

                /// <summary>
                /// Inner states start as Done, so the first pass through each At phase skips the
                /// inner loop and advances the collection enumerator before anything reads its
                /// Current.
                /// </summary>
                EnumeratorColumnStates m_ColumnState = EnumeratorColumnStates.Done;
                EnumeratorIndexStates m_IndexState = EnumeratorIndexStates.Done;
                EnumeratorTriggerStates m_TriggerState = EnumeratorTriggerStates.Done;

                Column m_CurrentColumn;
                Index m_CurrentIndex;
                Trigger m_CurrentTrigger;

                private TableDependenciesEnumerator()
                {
                }

                public TableDependenciesEnumerator(TableDependencyNode parent)
                {
                    m_Parent = parent;
                }

                /// <summary>
                /// Restores the same starting position a new instance has, including nulling the
                /// collection enumerators and current items.
                /// </summary>
                public void Reset()
                {
                    m_State = EnumeratorStates.Initial;
                    m_ColumnState = EnumeratorColumnStates.Done;
                    m_IndexState = EnumeratorIndexStates.Done;
                    m_TriggerState = EnumeratorTriggerStates.Done;
                    m_ColumnsEnumerator = null;
                    m_IndexesEnumerator = null;
                    m_TriggersEnumerator = null;
                    m_CurrentColumn = null;
                    m_CurrentIndex = null;
                    m_CurrentTrigger = null;
                }

                /// <summary>
                /// Loops until it stops at a dependency or runs out. Example: a table whose only
                /// dependency is a user-defined data type column, with IncludesUserDefinedDataTypes
                /// set. The first call opens the columns, advances to the column, finds the type
                /// and returns true at AtUserDefinedDataType. The second call finishes that
                /// column's checks and the columns, passes empty indexes and triggers and the
                /// missing partition scheme and full-text index, reaches Done and returns false.
                /// </summary>
                public bool MoveNext()
                {
                    while (m_State != EnumeratorStates.Done)
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.Initial:
                                m_ColumnState = EnumeratorColumnStates.Done;
                                // The SMO column enumerator starts before the first element; the
                                // inner Done state makes AtColumns call MoveNext on it before
                                // reading Current.
                                m_ColumnsEnumerator = m_Parent.m_SmoTable.Columns.GetEnumerator();
                                m_State = EnumeratorStates.AtColumns;
                                continue;
                            case EnumeratorStates.AtColumns:
                                // Runs the remaining checks for the current column. When they
                                // finish the inner state is Done, and the next column is fetched
                                // below.
                                while (m_ColumnState != EnumeratorColumnStates.Done)
                                {
                                    switch (m_ColumnState)
                                    {
                                        case EnumeratorColumnStates.Initial:
                                            m_CurrentColumn = (Column)m_ColumnsEnumerator.Current;
                                            // A column flagged IgnoreForScripting contributes no
                                            // dependency and skips every type rewrite.
                                            if (m_CurrentColumn.IgnoreForScripting)
                                            {
                                                m_ColumnState = EnumeratorColumnStates.Done;
                                                continue;
                                            }

                                            // MAX translation comes first, so a varchar(max)
                                            // column reaches the checks below as text, and the
                                            // rewrite stays on the SMO column.
                                            if (m_Parent.TranslatesMaxTypesToMatchingNonMaxTypes)
                                            {
                                                if (PerArticleDependenciesAnalyzer.IsMaxType(m_CurrentColumn.DataType))
                                                {
                                                    m_CurrentColumn.DataType =
                                                        PerArticleDependenciesAnalyzer.MapMaxTypeToMatchingNonMaxType(m_CurrentColumn.
                                                                                                                          DataType);
                                                }
                                            }

                                            // A user-defined data type column either becomes a
                                            // dependency or, when the article converts such types
                                            // to base types, may have its SqlDataType replaced.
                                            if (IsUserDefinedDataType(m_CurrentColumn.DataType))
                                            {
                                                if (m_Parent.IncludesUserDefinedDataTypes)
                                                {
                                                    m_ColumnState = EnumeratorColumnStates.AtUserDefinedDataType;
                                                    return true;
                                                }
                                                else
                                                {
                                                    // Example: with MaxTypesToMatchingNonMaxTypes and
                                                    // UserDefinedTypesToBaseTypes both set, a column of
                                                    // a type declared over nvarchar(max) gets
                                                    // SqlDataType.NText. A column of a type over
                                                    // nvarchar(20) keeps its type.
                                                    if (m_Parent.TranslatesMaxTypesToMatchingNonMaxTypes)
                                                    {
                                                        m_CurrentColumn.DataType.SqlDataType =
                                                            m_Parent.m_AnalysisContext.
                                                                MapUserDefinedMaxTypeToMatchingNonMaxType(
                                                                    m_CurrentColumn.DataType);
                                                    }
                                                    m_ColumnState = EnumeratorColumnStates.DoneUserDefinedDataType;
                                                    continue;
                                                }
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneUserDefinedDataType;
                                            continue;
                                        // Resuming from AtUserDefinedDataType joins the path of a
                                        // column that yielded nothing at the previous check.
                                        case EnumeratorColumnStates.AtUserDefinedDataType:
                                        case EnumeratorColumnStates.DoneUserDefinedDataType:
                                            if (IsUserDefinedType(m_CurrentColumn.DataType))
                                            {
                                                if (m_Parent.IncludesUserDefinedDataTypes)
                                                {
                                                    m_ColumnState = EnumeratorColumnStates.AtUserDefinedType;
                                                    return true;
                                                }
                                                else
                                                {
                                                    // Without user-defined type inclusion, a
                                                    // user-defined type column is rewritten to image, so
                                                    // it yields neither the type nor, through it, an
                                                    // assembly.
                                                    m_CurrentColumn.DataType.SqlDataType = SqlDataType.Image;
                                                    m_ColumnState = EnumeratorColumnStates.DoneUserDefinedType;
                                                    continue;
                                                }
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneUserDefinedType;
                                            continue;
                                        case EnumeratorColumnStates.AtUserDefinedType:
                                        case EnumeratorColumnStates.DoneUserDefinedType:
                                            // Xml columns are handled in one of three ways. With
                                            // XmlToNText they are rewritten to ntext and nothing
                                            // is yielded. Otherwise a valid schema collection name
                                            // yields a dependency, unless the current root's
                                            // NoXmlSchemaCollections is set.
                                            if (m_CurrentColumn.DataType.SqlDataType == SqlDataType.Xml)
                                            {
                                                if (m_Parent.TranslatesXmlToNText)
                                                {
                                                    m_CurrentColumn.DataType.SqlDataType = SqlDataType.NText;
                                                }
                                                else
                                                {
                                                    if (!m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.
                                                            NoXmlSchemaCollections &&

                                                        m_Parent.m_AnalysisContext.DataTypeHasValidXmlSchemaCollection(
                                                            m_CurrentColumn.DataType))
                                                    {
                                                        m_ColumnState = EnumeratorColumnStates.AtXmlSchemaCollection;
                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        if (m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.
                                                                NoXmlSchemaCollections)
                                                        {
                                                            // With NoXmlSchemaCollections the collection name is
                                                            // emptied on the column's DataType.
                                                            // DataTypeHasValidXmlSchemaCollection then returns
                                                            // false for that column in every later search as
                                                            // well.
                                                            m_CurrentColumn.DataType.Name = "";
                                                        }
                                                    }
                                                }

                                                m_ColumnState = EnumeratorColumnStates.DoneXmlSchemaCollection;
                                                continue;
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneXmlSchemaCollection;
                                            continue;
                                        case EnumeratorColumnStates.AtXmlSchemaCollection:
                                        case EnumeratorColumnStates.DoneXmlSchemaCollection:
                                            // Default and rule bindings are followed only when the
                                            // article includes that kind of binding and the column
                                            // names one; each name comes with its own schema.
                                            if (
                                                (m_Parent.IncludesDefaultBindings) &&
                                                (!Utilities.IsEmptyString(m_CurrentColumn.Default))
                                                )
                                            {
                                                m_ColumnState = EnumeratorColumnStates.AtDefaultBinding;
                                                return true;
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneDefaultBinding;
                                            continue;
                                        case EnumeratorColumnStates.AtDefaultBinding:
                                        case EnumeratorColumnStates.DoneDefaultBinding:
                                            if (
                                                (m_Parent.IncludesRuleBindings) &&
                                                (!Utilities.IsEmptyString(m_CurrentColumn.Rule))
                                                )
                                            {
                                                m_ColumnState = EnumeratorColumnStates.AtRuleBinding;
                                                return true;
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneRuleBinging;
                                            continue;
                                        // All end-of-column states collapse to Done, which ends
                                        // the inner loop.
                                        case EnumeratorColumnStates.AtRuleBinding:
                                        case EnumeratorColumnStates.DoneRuleBinging:
                                        case EnumeratorColumnStates.Done:
                                            m_ColumnState = EnumeratorColumnStates.Done;
                                            continue;
                                    }
                                }

                                // Advances to the next column; when none remain, the phase moves
                                // on to indexes.
                                if (m_ColumnsEnumerator.MoveNext())
                                {
                                    m_ColumnState = EnumeratorColumnStates.Initial;
                                    continue;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneColumns;
                                    continue;
                                }
                            // Each collection is opened in the Done state of the phase before it,
                            // so every phase has the same shape: open, advance, check, repeat.
                            case EnumeratorStates.DoneColumns:
                                m_IndexState = EnumeratorIndexStates.Done;
                                m_IndexesEnumerator = m_Parent.m_SmoTable.Indexes.GetEnumerator();
                                m_State = EnumeratorStates.AtIndexes;
                                continue;
                            case EnumeratorStates.AtIndexes:
                                while (m_IndexState != EnumeratorIndexStates.Done)
                                {
                                    switch (m_IndexState)
                                    {
                                        case EnumeratorIndexStates.Initial:
                                            m_CurrentIndex = (Index)m_IndexesEnumerator.Current;
                                            // Ignored indexes yield nothing. So do indexes without
                                            // a partition scheme, and all indexes when
                                            // IndexPartitioningSchemes is off.
                                            if (m_CurrentIndex.IgnoreForScripting)
                                            {
                                                m_IndexState = EnumeratorIndexStates.Done;
                                                continue;
                                            }

                                            if (m_Parent.m_IncludesIndexPartitioningSchemes && !Utilities.IsEmptyString(m_CurrentIndex.PartitionScheme))
                                            {
                                                m_IndexState = EnumeratorIndexStates.AtIndexPartitioningScheme;
                                                return true;
                                            }

                                            m_IndexState = EnumeratorIndexStates.DoneIndexPartitioningScheme;
                                            continue;
                                        case EnumeratorIndexStates.AtIndexPartitioningScheme:
                                        case EnumeratorIndexStates.DoneIndexPartitioningScheme:
                                        case EnumeratorIndexStates.Done:
                                            m_IndexState = EnumeratorIndexStates.Done;
                                            continue;
                                    }
                                }

                                if (m_IndexesEnumerator.MoveNext())
                                {
                                    m_IndexState = EnumeratorIndexStates.Initial;
                                    continue;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneIndexes;
                                    continue;
                                }
                            case EnumeratorStates.DoneIndexes:
                                m_TriggerState = EnumeratorTriggerStates.Done;
                                m_TriggersEnumerator = m_Parent.m_SmoTable.Triggers.GetEnumerator();
                                m_State = EnumeratorStates.AtTriggers;
                                continue;
                            case EnumeratorStates.AtTriggers:
                                // Same per-item loop as columns and indexes, with a single
                                // assembly check per trigger.
                                while (m_TriggerState != EnumeratorTriggerStates.Done)
                                {
                                    switch (m_TriggerState)
                                    {
                                        case EnumeratorTriggerStates.Initial:
                                            m_CurrentTrigger = (Trigger)m_TriggersEnumerator.Current;
                                            if (m_CurrentTrigger.IgnoreForScripting)
                                            {
                                                m_TriggerState = EnumeratorTriggerStates.Done;
                                                continue;
                                            }

                                            // A trigger's assembly is followed only when
                                            // IsYukonPlus holds and the trigger names an assembly.
                                            if ((m_Parent.m_AnalysisContext.ServerVersion.IsYukonPlus) && (!Utilities.IsEmptyString(m_CurrentTrigger.AssemblyName)))
                                            {
                                                m_TriggerState = EnumeratorTriggerStates.AtAssembly;
                                                return true;
                                            }

                                            m_TriggerState = EnumeratorTriggerStates.DoneAssembly;
                                            continue;
                                        case EnumeratorTriggerStates.AtAssembly:
                                        case EnumeratorTriggerStates.DoneAssembly:
                                        case EnumeratorTriggerStates.Done:
                                            m_TriggerState = EnumeratorTriggerStates.Done;
                                            continue;
                                    }
                                }

                                if (m_TriggersEnumerator.MoveNext())
                                {
                                    m_TriggerState = EnumeratorTriggerStates.Initial;
                                    continue;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneTriggers;
                                    continue;
                                }
                            // Table-level partition scheme, gated by the TablePartitioningScheme
                            // option.
                            case EnumeratorStates.DoneTriggers:
                                if (m_Parent.m_IncludesTablePartitioningScheme && !Utilities.IsEmptyString(m_Parent.m_SmoTable.PartitionScheme))
                                {
                                    m_State = EnumeratorStates.AtTableParitioningScheme;
                                    return true;
                                }
                                m_State = EnumeratorStates.DoneTablePartitioningScheme;
                                continue;
                            case EnumeratorStates.AtTableParitioningScheme:
                            case EnumeratorStates.DoneTablePartitioningScheme:
                                // A full-text index that exists and is not ignored yields the
                                // catalog named by its CatalogName.
                                if ((m_Parent.m_SmoTable.FullTextIndex != null) && (!m_Parent.m_SmoTable.FullTextIndex.IgnoreForScripting))
                                {
                                    m_State = EnumeratorStates.AtFullTextCatalog;
                                    return true;
                                }
                                m_State = EnumeratorStates.DoneFullTextCatalog;
                                continue;
                            case EnumeratorStates.AtFullTextCatalog:
                            case EnumeratorStates.DoneFullTextCatalog:
                            case EnumeratorStates.Done:
                                m_State = EnumeratorStates.Done;
                                continue;
                        }
                    }

                    // Reached once the state is Done; later calls keep returning false because the
                    // loop no longer runs.
                    return false;
                }

                /// <summary>
                /// Maps the stopping position to a node by name through the analyzer's
                /// LookupOrCreate methods, so reading Current can build a node, append a bundle and
                /// log. Reading it twice at one position returns the stored node both times.
                /// Outside an At position, including before the first MoveNext and after the last,
                /// it throws InvalidOperationException.
                /// </summary>
                public object Current
                {
                    get
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.AtColumns:
                                {
                                    switch (m_ColumnState)
                                    {
                                        case EnumeratorColumnStates.AtUserDefinedDataType:
                                            // Data type, user-defined type and schema-collection
                                            // dependencies are all named by the column DataType's
                                            // Name and Schema.
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedDataTypeDependencyNode(
                                                    m_CurrentColumn.DataType.Name, m_CurrentColumn.DataType.Schema);
                                        case EnumeratorColumnStates.AtUserDefinedType:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedTypeDependencyNode(
                                                    m_CurrentColumn.DataType.Name, m_CurrentColumn.DataType.Schema);
                                        case EnumeratorColumnStates.AtXmlSchemaCollection:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateXmlSchemaCollectionDependencyNode(
                                                    m_CurrentColumn.DataType.Name, m_CurrentColumn.DataType.Schema);
                                        // Binding nodes are named by the column's Default and
                                        // DefaultSchema, or its Rule and RuleSchema.
                                        case EnumeratorColumnStates.AtDefaultBinding:
                                            return m_Parent.m_AnalysisContext.LookupOrCreateDefaultDependencyNode(
                                                m_CurrentColumn.Default, m_CurrentColumn.DefaultSchema);
                                        case EnumeratorColumnStates.AtRuleBinding:
                                            return m_Parent.m_AnalysisContext.LookupOrCreateRuleDependencyNode(
                                                m_CurrentColumn.Rule, m_CurrentColumn.RuleSchema);
                                        default:
                                            throw new System.InvalidOperationException(
                                                StringResources.InvalidDependenciesEnumeratorState.FormatResourceString
                                                    (this.GetType().Name));
                                    }
                                }
                            case EnumeratorStates.AtIndexes:
                                {
                                    switch (m_IndexState)
                                    {
                                        case EnumeratorIndexStates.AtIndexPartitioningScheme:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreatePartitionSchemeDependencyNode(
                                                    m_CurrentIndex.PartitionScheme);
                                        default:
                                            throw new System.InvalidOperationException(
                                                StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                                    this.GetType().Name));
                                    }
                                }
                            case EnumeratorStates.AtTriggers:
                                {
                                    switch (m_TriggerState)
                                    {
                                        case EnumeratorTriggerStates.AtAssembly:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateAssemblyDependencyNode(
                                                    m_CurrentTrigger.AssemblyName);
                                        default:
                                            throw new System.InvalidOperationException(
                                                StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                                    this.GetType().Name));
                                    }
                                }
                            // The table-level scheme is named by the table's own PartitionScheme.
                            case EnumeratorStates.AtTableParitioningScheme:
                                {
                                    return
                                        m_Parent.m_AnalysisContext.LookupOrCreatePartitionSchemeDependencyNode(
                                            m_Parent.m_SmoTable.PartitionScheme);
                                }
                            case EnumeratorStates.AtFullTextCatalog:
                                {
                                    return
                                        m_Parent.m_AnalysisContext.LookupOrCreateFullTextCatalogDependencyNode(
                                            m_Parent.m_SmoTable.FullTextIndex.CatalogName);
                                }
                            default:
                                throw new System.InvalidOperationException(
                                    StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                        this.GetType().Name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// View article. It walks columns, indexes and triggers like a table, but has no
        /// partition-scheme or full-text steps and does no type rewriting.
        /// </summary>
        private sealed class ViewDependencyNode : ArticleDependencyNode
        {
            Microsoft.SqlServer.Management.Smo.View m_SmoView;

            /// <summary>
            /// Only index partitioning is read for views; there is no table-level partition-scheme
            /// step.
            /// </summary>
            bool m_IncludesIndexPartitioningSchemes;
            
            private ViewDependencyNode()
            {
            }

            public ViewDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                Microsoft.SqlServer.Management.Smo.View smoView, 
                SqlServerSnapshotProvider.BaseArticleWrapper baseArticleWrapper)
                : base(analysisContext, smoView, baseArticleWrapper)
            {
                m_SmoView = smoView;
                Article articleObject = (Article)baseArticleWrapper;

                m_IncludesIndexPartitioningSchemes = ((articleObject.SchemaOption & CreationScriptOptions.IndexPartitioningSchemes) == CreationScriptOptions.IndexPartitioningSchemes);

            }

            /// <summary>
            /// Returns a fresh enumerator per search.
            /// </summary>
            public override IEnumerator GetEnumerator()
            {
                return new ViewDependenciesEnumerator(this);
            }

            /// <summary>
            /// Same state-machine pattern as the table enumerator, with three outer phases.
            /// </summary>
            private sealed class ViewDependenciesEnumerator : IEnumerator
            {
                enum EnumeratorStates
                {
                    Initial,
                    AtColumns,
                    DoneColumns,
                    AtIndexes,
                    DoneIndexes,
                    AtTriggers,
                    DoneTriggers,
                    Done
                };

                enum EnumeratorColumnStates
                {
                    Initial,
                    AtUserDefinedDataType,
                    DoneUserDefinedDataType,
                    AtUserDefinedType,
                    DoneUserDefinedType,
                    AtXmlSchemaCollection,
                    DoneXmlSchemaCollection,
                    AtDefaultBinding,
                    DoneDefaultBinding,
                    AtRuleBinding,
                    DoneRuleBinging,
                    Done
                };

                enum EnumeratorIndexStates
                {
                    Initial,
                    AtIndexPartitioningScheme,
                    DoneIndexPartitioningScheme,
                    Done
                };

                enum EnumeratorTriggerStates
                {
                    Initial,
                    AtAssembly,
                    DoneAssembly,
                    Done
                };

                ViewDependencyNode m_Parent;
                EnumeratorStates m_State;
                IEnumerator m_ColumnsEnumerator;
                IEnumerator m_IndexesEnumerator;
                IEnumerator m_TriggersEnumerator;

                EnumeratorColumnStates m_ColumnState = EnumeratorColumnStates.Done;
                EnumeratorIndexStates m_IndexState = EnumeratorIndexStates.Done;
                EnumeratorTriggerStates m_TriggerState = EnumeratorTriggerStates.Done;

                Column m_CurrentColumn;
                Index m_CurrentIndex;
                Trigger m_CurrentTrigger;

                private ViewDependenciesEnumerator()
                {
                }

                public ViewDependenciesEnumerator(ViewDependencyNode parent)
                {
                    m_Parent = parent;
                }

                public void Reset()
                {
                    m_State = EnumeratorStates.Initial;
                    m_ColumnState = EnumeratorColumnStates.Done;
                    m_IndexState = EnumeratorIndexStates.Done;
                    m_TriggerState = EnumeratorTriggerStates.Done;
                    m_ColumnsEnumerator = null;
                    m_IndexesEnumerator = null;
                    m_TriggersEnumerator = null;
                    m_CurrentColumn = null;
                    m_CurrentIndex = null;
                    m_CurrentTrigger = null;
                }

                /// <summary>
                /// Same loop shape as the table enumerator; it returns false after triggers.
                /// </summary>
                public bool MoveNext()
                {
                    while (m_State != EnumeratorStates.Done)
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.Initial:
                                m_ColumnState = EnumeratorColumnStates.Done;
                                m_ColumnsEnumerator = m_Parent.m_SmoView.Columns.GetEnumerator();
                                m_State = EnumeratorStates.AtColumns;
                                continue;
                            case EnumeratorStates.AtColumns:
                                while (m_ColumnState != EnumeratorColumnStates.Done)
                                {
                                    switch (m_ColumnState)
                                    {
                                        case EnumeratorColumnStates.Initial:
                                            m_CurrentColumn = (Column)m_ColumnsEnumerator.Current;
                                            if (m_CurrentColumn.IgnoreForScripting)
                                            {
                                                m_ColumnState = EnumeratorColumnStates.Done;
                                                continue;
                                            }

                                            // Unlike a table, a view yields every user-defined
                                            // data type and user-defined type it meets, whatever
                                            // IncludesUserDefinedDataTypes says, and leaves MAX
                                            // types unchanged.
                                            if (IsUserDefinedDataType(m_CurrentColumn.DataType))
                                            {
                                                m_ColumnState = EnumeratorColumnStates.AtUserDefinedDataType;
                                                return true;
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneUserDefinedDataType;
                                            continue;
                                        case EnumeratorColumnStates.AtUserDefinedDataType:
                                        case EnumeratorColumnStates.DoneUserDefinedDataType:
                                            if (IsUserDefinedType(m_CurrentColumn.DataType))
                                            {
                                                m_ColumnState = EnumeratorColumnStates.AtUserDefinedType;
                                                return true;
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneUserDefinedType;
                                            continue;
                                        case EnumeratorColumnStates.AtUserDefinedType:
                                        case EnumeratorColumnStates.DoneUserDefinedType:
                                            // An xml collection dependency depends only on the
                                            // current root's NoXmlSchemaCollections and the
                                            // collection name. XmlToNText is not read here, and
                                            // the name is never emptied.
                                            if ((!m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.NoXmlSchemaCollections) && 
                                               (m_CurrentColumn.DataType.SqlDataType == SqlDataType.Xml) &&
                                               (m_Parent.m_AnalysisContext.DataTypeHasValidXmlSchemaCollection(m_CurrentColumn.DataType))
                                               )
                                            {
                                                m_ColumnState = EnumeratorColumnStates.AtXmlSchemaCollection;
                                                return true;
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneXmlSchemaCollection;
                                            continue;
                                        case EnumeratorColumnStates.AtXmlSchemaCollection:
                                        case EnumeratorColumnStates.DoneXmlSchemaCollection:
                                            if (
                                                (m_Parent.IncludesDefaultBindings) &&
                                                (!Utilities.IsEmptyString(m_CurrentColumn.Default))
                                                )
                                            {
                                                m_ColumnState = EnumeratorColumnStates.AtDefaultBinding;
                                                return true;
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneDefaultBinding;
                                            continue;
                                        case EnumeratorColumnStates.AtDefaultBinding:
                                        case EnumeratorColumnStates.DoneDefaultBinding:
                                            if (
                                                (m_Parent.IncludesRuleBindings) &&
                                                (!Utilities.IsEmptyString(m_CurrentColumn.Rule))
                                                )
                                            {
                                                m_ColumnState = EnumeratorColumnStates.AtRuleBinding;
                                                return true;
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneRuleBinging;
                                            continue;
                                        case EnumeratorColumnStates.AtRuleBinding:
                                        case EnumeratorColumnStates.DoneRuleBinging:
                                        case EnumeratorColumnStates.Done:
                                            m_ColumnState = EnumeratorColumnStates.Done;
                                            continue;
                                    }
                                }

                                if (m_ColumnsEnumerator.MoveNext())
                                {
                                    m_ColumnState = EnumeratorColumnStates.Initial;
                                    continue;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneColumns;
                                    continue;
                                }
                            case EnumeratorStates.DoneColumns:
                                m_IndexState = EnumeratorIndexStates.Done;
                                m_IndexesEnumerator = m_Parent.m_SmoView.Indexes.GetEnumerator();
                                m_State = EnumeratorStates.AtIndexes;
                                continue;
                            case EnumeratorStates.AtIndexes:
                                while (m_IndexState != EnumeratorIndexStates.Done)
                                {
                                    switch (m_IndexState)
                                    {
                                        case EnumeratorIndexStates.Initial:
                                            m_CurrentIndex = (Index)m_IndexesEnumerator.Current;
                                            if (m_CurrentIndex.IgnoreForScripting)
                                            {
                                                m_IndexState = EnumeratorIndexStates.Done;
                                                continue;
                                            }

                                            if (m_Parent.m_IncludesIndexPartitioningSchemes && !Utilities.IsEmptyString(m_CurrentIndex.PartitionScheme))
                                            {
                                                m_IndexState = EnumeratorIndexStates.AtIndexPartitioningScheme;
                                                return true;
                                            }

                                            m_IndexState = EnumeratorIndexStates.DoneIndexPartitioningScheme;
                                            continue;
                                        case EnumeratorIndexStates.AtIndexPartitioningScheme:
                                        case EnumeratorIndexStates.DoneIndexPartitioningScheme:
                                        case EnumeratorIndexStates.Done:
                                            m_IndexState = EnumeratorIndexStates.Done;
                                            continue;
                                    }
                                }

                                if (m_IndexesEnumerator.MoveNext())
                                {
                                    m_IndexState = EnumeratorIndexStates.Initial;
                                    continue;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneIndexes;
                                    continue;
                                }
                            case EnumeratorStates.DoneIndexes:
                                m_TriggerState = EnumeratorTriggerStates.Done;
                                m_TriggersEnumerator = m_Parent.m_SmoView.Triggers.GetEnumerator();
                                m_State = EnumeratorStates.AtTriggers;
                                continue;
                            case EnumeratorStates.AtTriggers:
                                while (m_TriggerState != EnumeratorTriggerStates.Done)
                                {
                                    switch (m_TriggerState)
                                    {
                                        case EnumeratorTriggerStates.Initial:
                                            m_CurrentTrigger = (Trigger)m_TriggersEnumerator.Current;
                                            if (m_CurrentTrigger.IgnoreForScripting)
                                            {
                                                m_TriggerState = EnumeratorTriggerStates.Done;
                                                continue;
                                            }

                                            if ((m_Parent.m_AnalysisContext.ServerVersion.IsYukonPlus) && (!Utilities.IsEmptyString(m_CurrentTrigger.AssemblyName)))
                                            {
                                                m_TriggerState = EnumeratorTriggerStates.AtAssembly;
                                                return true;
                                            }

                                            m_TriggerState = EnumeratorTriggerStates.DoneAssembly;
                                            continue;
                                        case EnumeratorTriggerStates.AtAssembly:
                                        case EnumeratorTriggerStates.DoneAssembly:
                                        case EnumeratorTriggerStates.Done:
                                            m_TriggerState = EnumeratorTriggerStates.Done;
                                            continue;
                                    }
                                }

                                if (m_TriggersEnumerator.MoveNext())
                                {
                                    m_TriggerState = EnumeratorTriggerStates.Initial;
                                    continue;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneTriggers;
                                    continue;
                                }
                            // The view enumerator finishes after triggers.
                            case EnumeratorStates.DoneTriggers:
                            case EnumeratorStates.Done:
                                m_State = EnumeratorStates.Done;
                                continue;
                        }
                    }

                    return false;
                }

                /// <summary>
                /// Same position-to-node mapping as the table enumerator, without the table
                /// partition and catalog positions.
                /// </summary>
                public object Current
                {
                    get
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.AtColumns:
                                {
                                    switch (m_ColumnState)
                                    {
                                        case EnumeratorColumnStates.AtUserDefinedDataType:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedDataTypeDependencyNode(
                                                    m_CurrentColumn.DataType.Name, m_CurrentColumn.DataType.Schema);
                                        case EnumeratorColumnStates.AtUserDefinedType:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedTypeDependencyNode(
                                                    m_CurrentColumn.DataType.Name, m_CurrentColumn.DataType.Schema);
                                        case EnumeratorColumnStates.AtXmlSchemaCollection:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateXmlSchemaCollectionDependencyNode(
                                                    m_CurrentColumn.DataType.Name, m_CurrentColumn.DataType.Schema);
                                        case EnumeratorColumnStates.AtDefaultBinding:
                                            return m_Parent.m_AnalysisContext.LookupOrCreateDefaultDependencyNode(
                                                m_CurrentColumn.Default, m_CurrentColumn.DefaultSchema);
                                        case EnumeratorColumnStates.AtRuleBinding:
                                            return m_Parent.m_AnalysisContext.LookupOrCreateRuleDependencyNode(
                                                m_CurrentColumn.Rule, m_CurrentColumn.RuleSchema);
                                        default:
                                            throw new System.InvalidOperationException(
                                                StringResources.InvalidDependenciesEnumeratorState.FormatResourceString
                                                    (this.GetType().Name));
                                    }
                                }
                            case EnumeratorStates.AtIndexes:
                                {
                                    switch (m_IndexState)
                                    {
                                        case EnumeratorIndexStates.AtIndexPartitioningScheme:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreatePartitionSchemeDependencyNode(
                                                    m_CurrentIndex.PartitionScheme);
                                        default:
                                            throw new System.InvalidOperationException(
                                                StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                                    this.GetType().Name));
                                    }
                                }
                            case EnumeratorStates.AtTriggers:
                                {
                                    switch (m_TriggerState)
                                    {
                                        case EnumeratorTriggerStates.AtAssembly:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateAssemblyDependencyNode(
                                                    m_CurrentTrigger.AssemblyName);
                                        default:
                                            throw new System.InvalidOperationException(
                                                StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                                    this.GetType().Name));
                                    }
                                }
                            default:
                                throw new System.InvalidOperationException(
                                    StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                        this.GetType().Name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stored procedure article. It yields its assembly when it has one, then the dependencies
        /// of its parameters. Parameters get the same type rewrites tables apply to columns, but
        /// default and rule bindings are not followed.
        /// </summary>
        private sealed class StoredProcedureDependencyNode : ArticleDependencyNode
        {
            Microsoft.SqlServer.Management.Smo.StoredProcedure m_SmoStoredProcedure;
  
            private StoredProcedureDependencyNode()
            {
            }

            public StoredProcedureDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                Microsoft.SqlServer.Management.Smo.StoredProcedure smoStoredProcedure,
                SqlServerSnapshotProvider.BaseArticleWrapper baseArticleWrapper)
                : base(analysisContext, smoStoredProcedure, baseArticleWrapper)
            {
                m_SmoStoredProcedure = smoStoredProcedure;
            }

            public override IEnumerator GetEnumerator()
            {
                return new StoredProcedureDependenciesEnumerator(this);
            }

            /// <summary>
            /// Two-level state machine: an outer phase for assembly then parameters, and an inner
            /// sequence of checks for each parameter.
            /// </summary>
            private sealed class StoredProcedureDependenciesEnumerator : IEnumerator
            {
                enum EnumeratorStates
                {
                    Initial,
                    AtAssembly,
                    DoneAssembly,
                    AtParameters,
                    DoneParameters,
                    Done
                };

                enum EnumeratorParameterStates
                {
                    Initial,
                    AtUserDefinedDataType,
                    DoneUserDefinedDataType,
                    AtXmlSchemaCollection,
                    DoneXmlSchemaCollection,
                    AtUserDefinedType,
                    DoneUserDefinedType,
                    Done
                };

                StoredProcedureDependencyNode m_Parent;
                EnumeratorStates m_State;
                IEnumerator m_ParametersEnumerator;

                EnumeratorParameterStates m_ParameterState = EnumeratorParameterStates.Done;

                StoredProcedureParameter m_CurrentParameter;

                private StoredProcedureDependenciesEnumerator()
                {
                }

                public StoredProcedureDependenciesEnumerator(StoredProcedureDependencyNode parent)
                {
                    m_Parent = parent;
                }

                /// <summary>
                /// Clears the parameter cursor but not m_CurrentParameter; MoveNext overwrites that
                /// before reading it.
                /// </summary>
                public void Reset()
                {
                    m_State = EnumeratorStates.Initial;
                    m_ParameterState = EnumeratorParameterStates.Done;
                    m_ParametersEnumerator = null;
                }

                /// <summary>
                /// Same loop shape as the table enumerator: advance to the next stopping point, or
                /// return false once Done.
                /// </summary>
                public bool MoveNext()
                {
                    while (m_State != EnumeratorStates.Done)
                    {
                        switch (m_State)
                        {
                            // A procedure with an assembly name, on a server where IsYukonPlus
                            // holds, stops first at its assembly.
                            case EnumeratorStates.Initial:
                                if (
                                        (m_Parent.m_AnalysisContext.ServerVersion.IsYukonPlus) &&
                                        (!Utilities.IsEmptyString(m_Parent.m_SmoStoredProcedure.AssemblyName))
                                    )
                                {
                                    m_State = EnumeratorStates.AtAssembly;
                                    return true;
                                }

                                m_State = EnumeratorStates.DoneAssembly;
                                continue;
                            case EnumeratorStates.AtAssembly:
                            case EnumeratorStates.DoneAssembly:
                                // Parameters are opened whichever way the assembly step went,
                                // because AtAssembly and DoneAssembly share this case.
                                m_ParametersEnumerator = m_Parent.m_SmoStoredProcedure.Parameters.GetEnumerator();
                                m_State = EnumeratorStates.AtParameters;
                                continue;
                            case EnumeratorStates.AtParameters:
                                while (m_ParameterState != EnumeratorParameterStates.Done)
                                {
                                    switch (m_ParameterState)
                                    {
                                        case EnumeratorParameterStates.Initial:
                                            m_CurrentParameter = (StoredProcedureParameter)m_ParametersEnumerator.Current;
                                            if (m_CurrentParameter.IgnoreForScripting)
                                            {
                                                m_ParameterState = EnumeratorParameterStates.Done;
                                                continue;
                                            }

                                            // Same order as table columns: MAX translation, then
                                            // user-defined data type, user-defined type and xml
                                            // checks.
                                            if (m_Parent.TranslatesMaxTypesToMatchingNonMaxTypes)
                                            {
                                                if (PerArticleDependenciesAnalyzer.IsMaxType(m_CurrentParameter.DataType))
                                                {
                                                    m_CurrentParameter.DataType =
                                                        PerArticleDependenciesAnalyzer.MapMaxTypeToMatchingNonMaxType(m_CurrentParameter.DataType);
                                                }

                                            }
                                            if (IsUserDefinedDataType(m_CurrentParameter.DataType))
                                            {
                                                if (m_Parent.IncludesUserDefinedDataTypes)
                                                {
                                                    m_ParameterState = EnumeratorParameterStates.AtUserDefinedDataType;
                                                    return true;
                                                }
                                                else 
                                                {
                                                    if (m_Parent.TranslatesMaxTypesToMatchingNonMaxTypes)
                                                    {
                                                        m_CurrentParameter.DataType.SqlDataType = m_Parent.m_AnalysisContext.MapUserDefinedMaxTypeToMatchingNonMaxType(m_CurrentParameter.DataType);
                                                    }
                                                    m_ParameterState = EnumeratorParameterStates.DoneUserDefinedDataType;
                                                    continue;
                                                }
                                            }

                                            m_ParameterState = EnumeratorParameterStates.DoneUserDefinedDataType;
                                            continue;
                                        case EnumeratorParameterStates.AtUserDefinedDataType:
                                        case EnumeratorParameterStates.DoneUserDefinedDataType:
                                            // Excluded user-defined type parameters are rewritten
                                            // to image and yield nothing.
                                            if (IsUserDefinedType(m_CurrentParameter.DataType))
                                            {
                                                if (m_Parent.IncludesUserDefinedDataTypes)
                                                {
                                                    m_ParameterState = EnumeratorParameterStates.AtUserDefinedType;
                                                    return true;
                                                }
                                                else
                                                {
                                                    m_CurrentParameter.DataType.SqlDataType = SqlDataType.Image;
                                                    m_ParameterState = EnumeratorParameterStates.DoneUserDefinedType;
                                                    continue;
                                                }
                                            }

                                            m_ParameterState = EnumeratorParameterStates.DoneUserDefinedType;
                                            continue;
                                        case EnumeratorParameterStates.AtUserDefinedType:
                                        case EnumeratorParameterStates.DoneUserDefinedType:
                                            // Xml handling mirrors columns: ntext rewrite, a
                                            // collection dependency, or an emptied collection
                                            // name.
                                            if (m_CurrentParameter.DataType.SqlDataType == SqlDataType.Xml)
                                            {
                                                if (m_Parent.TranslatesXmlToNText)
                                                {
                                                    m_CurrentParameter.DataType.SqlDataType = SqlDataType.NText;
                                                }
                                                else
                                                {
                                                    if (!m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.
                                                            NoXmlSchemaCollections &&

                                                        m_Parent.m_AnalysisContext.DataTypeHasValidXmlSchemaCollection(
                                                            m_CurrentParameter.DataType))
                                                    {
                                                        m_ParameterState = EnumeratorParameterStates.AtXmlSchemaCollection;
                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        if (m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.
                                                                NoXmlSchemaCollections)
                                                        {
                                                            m_CurrentParameter.DataType.Name="";
                                                        }
                                                    }
                                                }

                                                m_ParameterState = EnumeratorParameterStates.DoneXmlSchemaCollection;
                                                continue;
                                            }

                                            m_ParameterState = EnumeratorParameterStates.DoneXmlSchemaCollection;
                                            continue;
                                        case EnumeratorParameterStates.AtXmlSchemaCollection:
                                        case EnumeratorParameterStates.DoneXmlSchemaCollection:
                                        case EnumeratorParameterStates.Done:
                                            m_ParameterState = EnumeratorParameterStates.Done;
                                            continue;
                                    }
                                }

                                if (m_ParametersEnumerator.MoveNext())
                                {
                                    m_ParameterState = EnumeratorParameterStates.Initial;
                                    continue;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneParameters;
                                    continue;
                                }
                            case EnumeratorStates.DoneParameters:
                            case EnumeratorStates.Done:
                                m_State = EnumeratorStates.Done;
                                continue;
                        }
                    }

                    return false;
                }

                /// <summary>
                /// Maps the assembly position and the three parameter positions to nodes; any other
                /// state throws InvalidOperationException.
                /// </summary>
                public object Current
                {
                    get
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.AtAssembly:
                                return
                                    m_Parent.m_AnalysisContext.LookupOrCreateAssemblyDependencyNode(
                                        m_Parent.m_SmoStoredProcedure.AssemblyName);
                            case EnumeratorStates.AtParameters:
                                {
                                    switch (m_ParameterState)
                                    {
                                        case EnumeratorParameterStates.AtUserDefinedDataType:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedDataTypeDependencyNode(
                                                    m_CurrentParameter.DataType.Name, m_CurrentParameter.DataType.Schema);
                                        case EnumeratorParameterStates.AtUserDefinedType:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedTypeDependencyNode(
                                                    m_CurrentParameter.DataType.Name, m_CurrentParameter.DataType.Schema);
                                        case EnumeratorParameterStates.AtXmlSchemaCollection:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateXmlSchemaCollectionDependencyNode(
                                                    m_CurrentParameter.DataType.Name, m_CurrentParameter.DataType.Schema);
                                        default:
                                            throw new System.InvalidOperationException(
                                                StringResources.InvalidDependenciesEnumeratorState.FormatResourceString
                                                    (this.GetType().Name));
                                    }
                                }
                            default:
                                throw new System.InvalidOperationException(
                                    StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                        this.GetType().Name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// User-defined function article. It yields its assembly, the dependencies of its
        /// parameters and of a table function's columns, and, for a scalar function, the
        /// dependencies of its return type.
        /// </summary>
        private sealed class UserDefinedFunctionDependencyNode : ArticleDependencyNode
        {
            Microsoft.SqlServer.Management.Smo.UserDefinedFunction m_SmoUserDefinedFunction;
            
            private UserDefinedFunctionDependencyNode()
            {
            }

            public UserDefinedFunctionDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                Microsoft.SqlServer.Management.Smo.UserDefinedFunction smoUserDefinedFunction,
                SqlServerSnapshotProvider.BaseArticleWrapper baseArticleWrapper)
                : base(analysisContext, smoUserDefinedFunction, baseArticleWrapper)
            {
                m_SmoUserDefinedFunction = smoUserDefinedFunction;
            }

            public override IEnumerator GetEnumerator()
            {
                return new UserDefinedFunctionDependenciesEnumerator(this);
            }

            /// <summary>
            /// Three-level walk: outer phases, plus separate inner sequences for parameters and for
            /// table columns.
            /// </summary>
            private sealed class UserDefinedFunctionDependenciesEnumerator : IEnumerator
            {
                enum EnumeratorStates
                {
                    Initial,
                    AtAssembly,
                    DoneAssembly,
                    AtParameters,
                    DoneParameters,
                    AtColumns,
                    DoneColumns,
                    AtReturnUserDefinedDataType,
                    DoneReturnUserDefinedDataType,
                    AtReturnXmlSchemaCollection,
                    DoneReturnXmlSchemaCollection,
                    AtReturnUserDefinedType,
                    DoneReturnUserDefinedType,
                    Done
                };

                enum EnumeratorParameterStates
                {
                    Initial,
                    AtUserDefinedDataType,
                    DoneUserDefinedDataType,
                    AtXmlSchemaCollection,
                    DoneXmlSchemaCollection,
                    AtUserDefinedType,
                    DoneUserDefinedType,
                    Done
                };

                enum EnumeratorColumnStates
                {
                    Initial,
                    AtUserDefinedDataType,
                    DoneUserDefinedDataType,
                    AtUserDefinedType,
                    DoneUserDefinedType,
                    AtXmlSchemaCollection,
                    DoneXmlSchemaCollection,
                    Done
                };

                UserDefinedFunctionDependencyNode m_Parent;
                EnumeratorStates m_State;
                IEnumerator m_ParametersEnumerator;
                EnumeratorParameterStates m_ParameterState = EnumeratorParameterStates.Done;
                UserDefinedFunctionParameter m_CurrentParameter;
                IEnumerator m_ColumnsEnumerator;
                EnumeratorColumnStates m_ColumnState = EnumeratorColumnStates.Done;
                Column m_CurrentColumn;

                private UserDefinedFunctionDependenciesEnumerator()
                {
                }

                public UserDefinedFunctionDependenciesEnumerator(UserDefinedFunctionDependencyNode parent)
                {
                    m_Parent = parent;
                }

                public void Reset()
                {
                    m_State = EnumeratorStates.Initial;
                    m_ParameterState = EnumeratorParameterStates.Done;
                    m_ParametersEnumerator = null;
                    m_ColumnState = EnumeratorColumnStates.Done;
                    m_ColumnsEnumerator = null;
                }

                /// <summary>
                /// Same loop shape as the procedure enumerator, with column and return-type phases
                /// added after parameters.
                /// </summary>
                public bool MoveNext()
                {
                    while (m_State != EnumeratorStates.Done)
                    {
                        switch (m_State)
                        {
                            // Same assembly gate as for stored procedures: IsYukonPlus and a
                            // non-empty AssemblyName.
                            case EnumeratorStates.Initial:
                                if (
                                        (m_Parent.m_AnalysisContext.ServerVersion.IsYukonPlus) &&
                                        (!Utilities.IsEmptyString
                                            (m_Parent.m_SmoUserDefinedFunction.
                                                AssemblyName))
                                    )
                                {
                                    m_State = EnumeratorStates.AtAssembly;
                                    return true;
                                }

                                m_State = EnumeratorStates.DoneAssembly;
                                continue;
                            case EnumeratorStates.AtAssembly:
                            case EnumeratorStates.DoneAssembly:
                                // Parameters are opened after the assembly step whichever way it
                                // went.
                                m_ParametersEnumerator = m_Parent.m_SmoUserDefinedFunction.Parameters.GetEnumerator();
                                m_State = EnumeratorStates.AtParameters;
                                continue;
                            case EnumeratorStates.AtParameters:
                                while (m_ParameterState != EnumeratorParameterStates.Done)
                                {
                                    switch (m_ParameterState)
                                    {
                                        case EnumeratorParameterStates.Initial:
                                            m_CurrentParameter =
                                                (UserDefinedFunctionParameter)m_ParametersEnumerator.Current;
                                            if (m_CurrentParameter.IgnoreForScripting)
                                            {
                                                m_ParameterState = EnumeratorParameterStates.Done;
                                                continue;
                                            }

                                            if (m_Parent.TranslatesMaxTypesToMatchingNonMaxTypes)
                                            {
                                                if(PerArticleDependenciesAnalyzer.IsMaxType(m_CurrentParameter.DataType))
                                                {
                                                    m_CurrentParameter.DataType =
                                                        PerArticleDependenciesAnalyzer.MapMaxTypeToMatchingNonMaxType(m_CurrentParameter.DataType);
                                                }

                                            }
                                            if (IsUserDefinedDataType(m_CurrentParameter.DataType))
                                            {
                                                if (m_Parent.IncludesUserDefinedDataTypes)
                                                {
                                                    m_ParameterState = EnumeratorParameterStates.AtUserDefinedDataType;
                                                    return true;
                                                }
                                                else
                                                {
                                                    if (m_Parent.TranslatesMaxTypesToMatchingNonMaxTypes)
                                                    {
                                                        m_CurrentParameter.DataType.SqlDataType = m_Parent.m_AnalysisContext.MapUserDefinedMaxTypeToMatchingNonMaxType(m_CurrentParameter.DataType);
                                                    }
                                                    m_ParameterState = EnumeratorParameterStates.DoneUserDefinedDataType;
                                                    continue;
                                                }
                                            }

                                            m_ParameterState = EnumeratorParameterStates.DoneUserDefinedDataType;
                                            continue;
                                        case EnumeratorParameterStates.AtUserDefinedDataType:
                                        case EnumeratorParameterStates.DoneUserDefinedDataType:
                                            if (
                                                IsUserDefinedType(m_CurrentParameter.DataType)
                                               )
                                            {
                                                if (m_Parent.IncludesUserDefinedDataTypes)
                                                {
                                                    m_ParameterState = EnumeratorParameterStates.AtUserDefinedType;
                                                    return true;
                                                }
                                                else
                                                {
                                                    m_CurrentParameter.DataType.SqlDataType = SqlDataType.Image;
                                                    m_ParameterState = EnumeratorParameterStates.DoneUserDefinedType;
                                                    continue;
                                                }
                                            }

                                            m_ParameterState = EnumeratorParameterStates.DoneUserDefinedType;
                                            continue;
                                        case EnumeratorParameterStates.AtUserDefinedType:
                                        case EnumeratorParameterStates.DoneUserDefinedType:
                                            if (
                                                    (m_CurrentParameter.DataType.SqlDataType == SqlDataType.Xml)
                                               )
                                            {
                                                if (m_Parent.TranslatesXmlToNText)
                                                {
                                                    m_CurrentParameter.DataType.SqlDataType = SqlDataType.NText;
                                                }
                                                else
                                                {
                                                    if (!m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.
                                                            NoXmlSchemaCollections &&

                                                        m_Parent.m_AnalysisContext.DataTypeHasValidXmlSchemaCollection(m_CurrentParameter.DataType))
                                                    {
                                                        m_ParameterState = EnumeratorParameterStates.AtXmlSchemaCollection;
                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        if (m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.
                                                                NoXmlSchemaCollections)
                                                        {
                                                            m_CurrentParameter.DataType.Name = "";
                                                        }
                                                    }
                                                }

                                                m_ParameterState = EnumeratorParameterStates.DoneXmlSchemaCollection;
                                                continue;
                                            }

                                            m_ParameterState = EnumeratorParameterStates.DoneXmlSchemaCollection;
                                            continue;
                                        case EnumeratorParameterStates.AtXmlSchemaCollection:
                                        case EnumeratorParameterStates.DoneXmlSchemaCollection:
                                        case EnumeratorParameterStates.Done:
                                            m_ParameterState = EnumeratorParameterStates.Done;
                                            continue;
                                    }
                                }

                                if (m_ParametersEnumerator.MoveNext())
                                {
                                    m_ParameterState = EnumeratorParameterStates.Initial;
                                    continue;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneParameters;
                                    continue;
                                }
                            case EnumeratorStates.DoneParameters:
                                // Only functions whose FunctionType is Table have their Columns
                                // walked; every other type goes straight to the return-type phase.
                                if (m_Parent.m_SmoUserDefinedFunction.FunctionType == UserDefinedFunctionType.Table)
                                {
                                    m_ColumnsEnumerator = m_Parent.m_SmoUserDefinedFunction.Columns.GetEnumerator();
                                    m_ColumnState = EnumeratorColumnStates.Done;
                                    m_State = EnumeratorStates.AtColumns;
                                    continue;
                                }

                                m_State = EnumeratorStates.DoneColumns;
                                continue;
                            case EnumeratorStates.AtColumns:
                                while (m_ColumnState != EnumeratorColumnStates.Done)
                                {
                                    switch (m_ColumnState)
                                    {
                                        case EnumeratorColumnStates.Initial:
                                            // Columns of a table function get the same MAX,
                                            // user-defined and xml handling as parameters, without
                                            // binding checks.
                                            m_CurrentColumn = (Column)m_ColumnsEnumerator.Current;
                                            if (m_CurrentColumn.IgnoreForScripting)
                                            {
                                                m_ColumnState = EnumeratorColumnStates.Done;
                                                continue;
                                            }

                                            if (m_Parent.TranslatesMaxTypesToMatchingNonMaxTypes)
                                            {
                                                if(PerArticleDependenciesAnalyzer.IsMaxType(m_CurrentColumn.DataType))
                                                {
                                                    m_CurrentColumn.DataType =
                                                        PerArticleDependenciesAnalyzer.MapMaxTypeToMatchingNonMaxType(m_CurrentColumn.DataType);
                                                }

                                            }
                                            if (IsUserDefinedDataType(m_CurrentColumn.DataType))
                                            {
                                                if (m_Parent.IncludesUserDefinedDataTypes)
                                                {
                                                    m_ColumnState = EnumeratorColumnStates.AtUserDefinedDataType;
                                                    return true;
                                                }
                                                else
                                                {
                                                    if (m_Parent.TranslatesMaxTypesToMatchingNonMaxTypes)
                                                    {
                                                        m_CurrentColumn.DataType.SqlDataType = m_Parent.m_AnalysisContext.MapUserDefinedMaxTypeToMatchingNonMaxType(m_CurrentColumn.DataType);
                                                    }
                                                    m_ColumnState = EnumeratorColumnStates.DoneUserDefinedDataType;
                                                    continue;
                                                }
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneUserDefinedDataType;
                                            continue;
                                        case EnumeratorColumnStates.AtUserDefinedDataType:
                                        case EnumeratorColumnStates.DoneUserDefinedDataType:
                                            if (
                                                IsUserDefinedType(m_CurrentColumn.DataType)
                                               )
                                            {
                                                if (m_Parent.IncludesUserDefinedDataTypes)
                                                {
                                                    m_ColumnState = EnumeratorColumnStates.AtUserDefinedType;
                                                    return true;
                                                }
                                                else
                                                {
                                                    m_CurrentColumn.DataType.SqlDataType = SqlDataType.Image;
                                                    m_ColumnState = EnumeratorColumnStates.DoneUserDefinedType;
                                                    continue;
                                                }
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneUserDefinedType;
                                            continue;
                                        case EnumeratorColumnStates.AtUserDefinedType:
                                        case EnumeratorColumnStates.DoneUserDefinedType:
                                            if (
                                                    (m_CurrentColumn.DataType.SqlDataType == SqlDataType.Xml)
                                               )
                                            {
                                                if (m_Parent.TranslatesXmlToNText)
                                                {
                                                    m_CurrentColumn.DataType.SqlDataType = SqlDataType.NText;
                                                }
                                                else
                                                {
                                                    if (!m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.
                                                            NoXmlSchemaCollections &&

                                                        m_Parent.m_AnalysisContext.DataTypeHasValidXmlSchemaCollection(m_CurrentColumn.DataType))
                                                    {
                                                        m_ColumnState = EnumeratorColumnStates.AtXmlSchemaCollection;
                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        if (m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.
                                                                NoXmlSchemaCollections)
                                                        {
                                                            m_CurrentColumn.DataType.Name = "";
                                                        }
                                                    }
                                                }

                                                m_ColumnState = EnumeratorColumnStates.DoneXmlSchemaCollection;
                                                continue;
                                            }

                                            m_ColumnState = EnumeratorColumnStates.DoneXmlSchemaCollection;
                                            continue;
                                        case EnumeratorColumnStates.AtXmlSchemaCollection:
                                        case EnumeratorColumnStates.DoneXmlSchemaCollection:
                                        case EnumeratorColumnStates.Done:
                                            m_ColumnState = EnumeratorColumnStates.Done;
                                            continue;
                                    }
                                }

                                if (m_ColumnsEnumerator.MoveNext())
                                {
                                    m_ColumnState = EnumeratorColumnStates.Initial;
                                    continue;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneColumns;
                                    continue;
                                }
                            case EnumeratorStates.DoneColumns:
                                // Any function type other than Scalar ends here, so table and
                                // inline functions yield no return-type dependency.
                                if (m_Parent.m_SmoUserDefinedFunction.FunctionType != UserDefinedFunctionType.Scalar)
                                {
                                    m_State = EnumeratorStates.Done;
                                    continue;
                                }

                                // The scalar return type gets no MAX or image rewrite. A
                                // user-defined data type return is yielded only with
                                // IncludesUserDefinedDataTypes. An xml return may yield its
                                // collection or have its name emptied, and a user-defined type
                                // return is yielded regardless of that option.
                                if (
                                    IsUserDefinedDataType
                                        (m_Parent.
                                            m_SmoUserDefinedFunction.DataType) &&
                                    m_Parent.IncludesUserDefinedDataTypes
                                )
                                {
                                    m_State = EnumeratorStates.AtReturnUserDefinedDataType;
                                    return true;
                                }

                                m_State = EnumeratorStates.DoneReturnUserDefinedDataType;
                                continue;
                            case EnumeratorStates.AtReturnUserDefinedDataType:
                            case EnumeratorStates.DoneReturnUserDefinedDataType:
                                // For the return type, only NoXmlSchemaCollections and the
                                // collection name decide; XmlToNText is not read here.
                                if (m_Parent.m_SmoUserDefinedFunction.DataType.SqlDataType == SqlDataType.Xml)
                                {
                                    if (
                                            (!m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.NoXmlSchemaCollections) &&
                                            (
                                                m_Parent.m_AnalysisContext.DataTypeHasValidXmlSchemaCollection(m_Parent.m_SmoUserDefinedFunction.DataType)
                                            )
                                       ) 
                                    {
                                        m_State = EnumeratorStates.AtReturnXmlSchemaCollection;
                                        return true;
                                    }
                                    else
                                    {
                                        if (m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.
                                            NoXmlSchemaCollections)
                                        {
                                            m_Parent.m_SmoUserDefinedFunction.DataType.Name = "";
                                        }
                                    }

                                    m_State = EnumeratorStates.DoneReturnXmlSchemaCollection;
                                    continue;
                                }

                                m_State = EnumeratorStates.DoneReturnXmlSchemaCollection;
                                continue;
                            case EnumeratorStates.AtReturnXmlSchemaCollection:
                            case EnumeratorStates.DoneReturnXmlSchemaCollection:
                                // The return type's user-defined type check comes after xml; it
                                // has no inclusion test.
                                if (
                                        IsUserDefinedType(m_Parent.m_SmoUserDefinedFunction.DataType)
                                   )
                                {
                                    m_State = EnumeratorStates.AtReturnUserDefinedType;
                                    return true;
                                }

                                m_State = EnumeratorStates.DoneReturnUserDefinedType;
                                continue;
                            case EnumeratorStates.AtReturnUserDefinedType:
                            case EnumeratorStates.DoneReturnUserDefinedType:
                            case EnumeratorStates.Done:
                                m_State = EnumeratorStates.Done;
                                continue;
                        }
                    }

                    return false;
                }

                /// <summary>
                /// Return-type positions read the function's own DataType, while parameter and
                /// column positions read the current parameter or column.
                /// </summary>
                public object Current
                {
                    get
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.AtAssembly:
                                return
                                    m_Parent.m_AnalysisContext.LookupOrCreateAssemblyDependencyNode(
                                        m_Parent.m_SmoUserDefinedFunction.AssemblyName);
                            case EnumeratorStates.AtParameters:
                                {
                                    switch (m_ParameterState)
                                    {
                                        case EnumeratorParameterStates.AtUserDefinedDataType:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedDataTypeDependencyNode(
                                                    m_CurrentParameter.DataType.Name, m_CurrentParameter.DataType.Schema);
                                        case EnumeratorParameterStates.AtUserDefinedType:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedTypeDependencyNode(
                                                    m_CurrentParameter.DataType.Name, m_CurrentParameter.DataType.Schema);
                                        case EnumeratorParameterStates.AtXmlSchemaCollection:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateXmlSchemaCollectionDependencyNode(
                                                    m_CurrentParameter.DataType.Name, m_CurrentParameter.DataType.Schema);
                                        default:
                                            throw new System.InvalidOperationException(
                                                StringResources.InvalidDependenciesEnumeratorState.FormatResourceString
                                                    (this.GetType().Name));
                                    }
                                }
                            case EnumeratorStates.AtColumns:
                                {
                                    switch (m_ColumnState)
                                    {
                                        case EnumeratorColumnStates.AtUserDefinedDataType:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedDataTypeDependencyNode(
                                                    m_CurrentColumn.DataType.Name, m_CurrentColumn.DataType.Schema);
                                        case EnumeratorColumnStates.AtUserDefinedType:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedTypeDependencyNode(
                                                    m_CurrentColumn.DataType.Name, m_CurrentColumn.DataType.Schema);
                                        case EnumeratorColumnStates.AtXmlSchemaCollection:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateXmlSchemaCollectionDependencyNode(
                                                    m_CurrentColumn.DataType.Name, m_CurrentColumn.DataType.Schema);
                                        default:
                                            throw new System.InvalidOperationException(
                                                StringResources.InvalidDependenciesEnumeratorState.FormatResourceString
                                                    (this.GetType().Name));
                                    }
                                }
                            case EnumeratorStates.AtReturnUserDefinedDataType:
                                return
                                    m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedDataTypeDependencyNode(
                                        m_Parent.m_SmoUserDefinedFunction.DataType.Name,
                                        m_Parent.m_SmoUserDefinedFunction.DataType.Schema);
                            case EnumeratorStates.AtReturnXmlSchemaCollection:
                                return
                                    m_Parent.m_AnalysisContext.LookupOrCreateXmlSchemaCollectionDependencyNode(
                                        m_Parent.m_SmoUserDefinedFunction.DataType.Name,
                                        m_Parent.m_SmoUserDefinedFunction.DataType.Schema);
                            case EnumeratorStates.AtReturnUserDefinedType:
                                return
                                    m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedTypeDependencyNode(
                                        m_Parent.m_SmoUserDefinedFunction.DataType.Name,
                                        m_Parent.m_SmoUserDefinedFunction.DataType.Schema);
                            default:
                                throw new System.InvalidOperationException(
                                    StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                        this.GetType().Name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// User-defined aggregate article; it yields its assembly and the dependencies of its
        /// parameters.
        /// </summary>
        private sealed class UserDefinedAggregateDependencyNode : ArticleDependencyNode
        {
            Microsoft.SqlServer.Management.Smo.UserDefinedAggregate m_SmoUserDefinedAggregate;

            private UserDefinedAggregateDependencyNode()
            {
            }

            public UserDefinedAggregateDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                Microsoft.SqlServer.Management.Smo.UserDefinedAggregate smoUserDefinedAggregate,
                SqlServerSnapshotProvider.BaseArticleWrapper baseArticleWrapper)
                : base(analysisContext, smoUserDefinedAggregate, baseArticleWrapper)
            {
                m_SmoUserDefinedAggregate = smoUserDefinedAggregate;
            }

            public override IEnumerator GetEnumerator()
            {
                return new UserDefinedAggregateDependenciesEnumerator(this);
            }

            /// <summary>
            /// Same two-level pattern as the stored procedure enumerator.
            /// </summary>
            private sealed class UserDefinedAggregateDependenciesEnumerator : IEnumerator
            {
                enum EnumeratorStates
                {
                    Initial,
                    AtAssembly,
                    DoneAssembly,
                    AtParameters,
                    DoneParameters,
                    Done
                };

                enum EnumeratorParameterStates
                {
                    Initial,
                    AtUserDefinedDataType,
                    DoneUserDefinedDataType,
                    AtXmlSchemaCollection,
                    DoneXmlSchemaCollection,
                    AtUserDefinedType,
                    DoneUserDefinedType,
                    Done
                };

                UserDefinedAggregateDependencyNode m_Parent;
                EnumeratorStates m_State;
                IEnumerator m_ParametersEnumerator;

                EnumeratorParameterStates m_ParameterState = EnumeratorParameterStates.Done;

                UserDefinedAggregateParameter m_CurrentParameter;

                private UserDefinedAggregateDependenciesEnumerator()
                {
                }

                public UserDefinedAggregateDependenciesEnumerator(UserDefinedAggregateDependencyNode parent)
                {
                    m_Parent = parent;
                }

                public void Reset()
                {
                    m_State = EnumeratorStates.Initial;
                    m_ParameterState = EnumeratorParameterStates.Done;
                    m_ParametersEnumerator = null;
                }

                public bool MoveNext()
                {
                    while (m_State != EnumeratorStates.Done)
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.Initial:
                                if (
                                        (m_Parent.m_AnalysisContext.ServerVersion.IsYukonPlus) &&
                                        (!Utilities.IsEmptyString(m_Parent.m_SmoUserDefinedAggregate.AssemblyName))
                                   )
                                {
                                    m_State = EnumeratorStates.AtAssembly;
                                    return true;
                                }

                                m_State = EnumeratorStates.DoneAssembly;
                                continue;
                            case EnumeratorStates.AtAssembly:
                            case EnumeratorStates.DoneAssembly:
                                m_ParametersEnumerator = m_Parent.m_SmoUserDefinedAggregate.Parameters.GetEnumerator();
                                m_State = EnumeratorStates.AtParameters;
                                continue;
                            case EnumeratorStates.AtParameters:
                                while (m_ParameterState != EnumeratorParameterStates.Done)
                                {
                                    switch (m_ParameterState)
                                    {
                                        case EnumeratorParameterStates.Initial:
                                            m_CurrentParameter =
                                                (UserDefinedAggregateParameter)m_ParametersEnumerator.Current;
                                            if (m_CurrentParameter.IgnoreForScripting)
                                            {
                                                m_ParameterState = EnumeratorParameterStates.Done;
                                                continue;
                                            }

                                            // Aggregate parameters have no initial IsMaxType
                                            // rewrite. Only the user-defined data type branch
                                            // below can map a MAX base type.
                                            if (IsUserDefinedDataType(m_CurrentParameter.DataType))
                                            {
                                                if (m_Parent.IncludesUserDefinedDataTypes)
                                                {
                                                    m_ParameterState = EnumeratorParameterStates.AtUserDefinedDataType;
                                                    return true;
                                                }
                                                else
                                                {
                                                    if (m_Parent.TranslatesMaxTypesToMatchingNonMaxTypes)
                                                    {
                                                        m_CurrentParameter.DataType.SqlDataType = m_Parent.m_AnalysisContext.MapUserDefinedMaxTypeToMatchingNonMaxType(m_CurrentParameter.DataType);
                                                    }
                                                    m_ParameterState = EnumeratorParameterStates.DoneUserDefinedDataType;
                                                    continue;
                                                }
                                            }

                                            m_ParameterState = EnumeratorParameterStates.DoneUserDefinedDataType;
                                            continue;
                                        case EnumeratorParameterStates.AtUserDefinedDataType:
                                        case EnumeratorParameterStates.DoneUserDefinedDataType:
                                            if (
                                                    IsUserDefinedType(m_CurrentParameter.DataType)
                                               )
                                            {
                                                if (m_Parent.IncludesUserDefinedDataTypes)
                                                {
                                                        m_ParameterState = EnumeratorParameterStates.AtUserDefinedType;
                                                        return true;
                                                }
                                                else
                                                {
                                                    m_CurrentParameter.DataType.SqlDataType = SqlDataType.Image;
                                                    m_ParameterState = EnumeratorParameterStates.DoneUserDefinedType;
                                                    continue;
                                                }
                                            }

                                            m_ParameterState = EnumeratorParameterStates.DoneUserDefinedType;
                                            continue;
                                        case EnumeratorParameterStates.AtUserDefinedType:
                                        case EnumeratorParameterStates.DoneUserDefinedType:
                                            // Xml parameters follow the same ntext, collection or
                                            // emptied-name handling as procedure parameters.
                                            if (
                                                    (m_CurrentParameter.DataType.SqlDataType == SqlDataType.Xml)
                                               )
                                            {
                                                if (m_Parent.TranslatesXmlToNText)
                                                {
                                                    m_CurrentParameter.DataType.SqlDataType = SqlDataType.NText;
                                                }
                                                else
                                                {
                                                    if (!m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.
                                                            NoXmlSchemaCollections &&

                                                        m_Parent.m_AnalysisContext.DataTypeHasValidXmlSchemaCollection(
                                                            m_CurrentParameter.DataType))
                                                    {
                                                        m_ParameterState = EnumeratorParameterStates.AtXmlSchemaCollection;
                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        if (m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.
                                                                NoXmlSchemaCollections)
                                                        {
                                                            m_CurrentParameter.DataType.Name = "";
                                                        }
                                                    }
                                                }

                                                m_ParameterState = EnumeratorParameterStates.DoneXmlSchemaCollection;
                                                continue;
                                            }

                                            m_ParameterState = EnumeratorParameterStates.DoneXmlSchemaCollection;
                                            continue;
                                        case EnumeratorParameterStates.AtXmlSchemaCollection:
                                        case EnumeratorParameterStates.DoneXmlSchemaCollection:
                                        case EnumeratorParameterStates.Done:
                                            m_ParameterState = EnumeratorParameterStates.Done;
                                            continue;
                                    }
                                }

                                if (m_ParametersEnumerator.MoveNext())
                                {
                                    m_ParameterState = EnumeratorParameterStates.Initial;
                                    continue;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneParameters;
                                    continue;
                                }
                            case EnumeratorStates.DoneParameters:
                            case EnumeratorStates.Done:
                                m_State = EnumeratorStates.Done;
                                continue;
                        }
                    }

                    return false;
                }

                /// <summary>
                /// Maps the assembly position and the three parameter positions to nodes; any other
                /// state throws InvalidOperationException.
                /// </summary>
                public object Current
                {
                    get
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.AtAssembly:
                                return
                                    m_Parent.m_AnalysisContext.LookupOrCreateAssemblyDependencyNode(
                                        m_Parent.m_SmoUserDefinedAggregate.AssemblyName);
                            case EnumeratorStates.AtParameters:
                                {
                                    switch (m_ParameterState)
                                    {
                                        case EnumeratorParameterStates.AtUserDefinedDataType:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedDataTypeDependencyNode(
                                                    m_CurrentParameter.DataType.Name, m_CurrentParameter.DataType.Schema);
                                        case EnumeratorParameterStates.AtUserDefinedType:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateUserDefinedTypeDependencyNode(
                                                    m_CurrentParameter.DataType.Name, m_CurrentParameter.DataType.Schema);
                                        case EnumeratorParameterStates.AtXmlSchemaCollection:
                                            return
                                                m_Parent.m_AnalysisContext.LookupOrCreateXmlSchemaCollectionDependencyNode(
                                                    m_CurrentParameter.DataType.Name, m_CurrentParameter.DataType.Schema);
                                        default:
                                            throw new System.InvalidOperationException(
                                                StringResources.InvalidDependenciesEnumeratorState.FormatResourceString
                                                    (this.GetType().Name));
                                    }
                                }
                            default:
                                throw new System.InvalidOperationException(
                                    StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                        this.GetType().Name));
                        }
                    }
                }
            }
        }

        #endregion

        #region DependencyNodes that Aren't Articles

        /// <summary>
        /// Shared behaviour for dependencies that are not articles. Flags live on the
        /// NonArticleObjectWrapper, so they outlast the node's colour and accumulate across roots,
        /// and the lookup key is derived from the SMO object.
        /// </summary>
        private class NonArticleDependencyNode : DependencyNodeBase
        {
            /// <summary>
            /// The same wrapper object the node's bundle holds, whether it came from the caller's
            /// list or from a LookupOrCreate method.
            /// </summary>
            protected SqlServerSnapshotProvider.NonArticleObjectWrapper m_NonArticleObjectWrapper =
                null;

            /// <summary>
            /// Filled on first read of Key.
            /// </summary>
            protected FullyQualifiedSmoObjectName m_Key = null;

            protected NonArticleDependencyNode()
            {
            }

            protected NonArticleDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, SqlSmoObject smoObject,
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper)
                : base(analysisContext, smoObject)
            {
                m_NonArticleObjectWrapper = nonArticleObjectWrapper;
            }

            /// <summary>
            /// Reads and writes go straight to the wrapper.
            /// </summary>
            public bool IsReferenced
            {
                get { return m_NonArticleObjectWrapper.IsReferenced; }
                set { m_NonArticleObjectWrapper.IsReferenced = value; }
            }

            public bool IncludesExtendedProperties
            {
                get { return m_NonArticleObjectWrapper.IncludesExtendedProperties; }
                set { m_NonArticleObjectWrapper.IncludesExtendedProperties = value; }
            }

            public bool IncludesPermissions
            {
                get { return m_NonArticleObjectWrapper.IncludesPermissions; }
                set { m_NonArticleObjectWrapper.IncludesPermissions = value; }
            }

            /// <summary>
            /// Marking grey turns on extended properties and permissions when the current root
            /// wants them, and marks the object referenced. This code only ever sets these flags to
            /// true, so one root asking is enough.
            /// </summary>
            public override void MarkGrey()
            {
                //
                // set flags, mark as referenced and part of dependent list
                //

                if (m_AnalysisContext.CurrentRootArticleDependencyNode.IncludesExtendedProperties)
                {
                    IncludesExtendedProperties = true;
                }

                if(m_AnalysisContext.CurrentRootArticleDependencyNode.IncludesPermissions)
                {
                    IncludesPermissions = true;
                }

                IsReferenced = true;

                base.MarkGrey();
            }

            /// <summary>
            /// Post-order append: MarkBlack runs after all neighbours, so prerequisites reach the
            /// root's list first. Example: a table column of data type U bound to rule R. The
            /// search goes table, U, R; R turns black and is appended, then U, giving [R, U]. The
            /// IsBlack test stops a node already blackened under this root from being appended
            /// twice.
            /// </summary>
            public override void MarkBlack()
            {
                // add the object to the current root's dependent list only once
                if(!IsBlack)
                {
                    m_AnalysisContext.CurrentRootArticleDependencyNode.DependentNonArticleObjectListInCreationOrder.Add(m_NonArticleObjectWrapper);
                    base.MarkBlack();
                }
            }

            /// <summary>
            /// Built from the SMO object on first use and cached; this is the key the node is
            /// registered under.
            /// </summary>
            public FullyQualifiedSmoObjectName Key
            {
                get
                {
                    if (m_Key == null)
                    {
                        m_Key = new FullyQualifiedSmoObjectName(m_SmoObject);
                    }
                    return m_Key;
                }
            }
        }

        /// <summary>
        /// Default object; a leaf with no neighbours.
        /// </summary>
        private sealed class DefaultDependencyNode : NonArticleDependencyNode
        {
            Default m_SmoDefault;

            private DefaultDependencyNode()
            {
            }

            public DefaultDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                Default smoDefault,
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper)
                : base(analysisContext, smoDefault, nonArticleObjectWrapper)
            {
                m_SmoDefault = smoDefault;
            }

            /// <summary>
            /// Sets the default's extended-properties flag when the current root includes extended
            /// properties, and IsReferenced when it includes default bindings. It then runs the
            /// shared marking in NonArticleDependencyNode.MarkGrey.
            /// </summary>
            public override void MarkGrey()
            {
                //
                // set flags, mark as referenced and part of dependent list
                //

                if (m_AnalysisContext.CurrentRootArticleDependencyNode.IncludesExtendedProperties)
                {
                    m_NonArticleObjectWrapper.IncludesExtendedProperties = true;
                }

                if (m_AnalysisContext.CurrentRootArticleDependencyNode.IncludesDefaultBindings)
                {
                    m_NonArticleObjectWrapper.IsReferenced = true;
                }

                base.MarkGrey();
            }
        }

        /// <summary>
        /// Rule object; a leaf with no neighbours.
        /// </summary>
        private sealed class RuleDependencyNode : NonArticleDependencyNode
        {
            Microsoft.SqlServer.Management.Smo.Rule m_SmoRule;

            private RuleDependencyNode()
            {
            }

            public RuleDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                Microsoft.SqlServer.Management.Smo.Rule smoRule,
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper)
                : base(analysisContext, smoRule, nonArticleObjectWrapper)
            {
                m_SmoRule = smoRule;
            }

            /// <summary>
            /// Mirrors DefaultDependencyNode.MarkGrey, with the RuleBindings option in place of
            /// DefaultBindings.
            /// </summary>
            public override void MarkGrey()
            {
                if (m_AnalysisContext.CurrentRootArticleDependencyNode.IncludesExtendedProperties)
                {
                    m_NonArticleObjectWrapper.IncludesExtendedProperties = true;
                }

                if (m_AnalysisContext.CurrentRootArticleDependencyNode.IncludesRuleBindings)
                {
                    m_NonArticleObjectWrapper.IsReferenced = true;
                }

                base.MarkGrey();
            }
        }

        /// <summary>
        /// User-defined data type. Its neighbours are its bound rule and default, and it records
        /// whether any root that includes those bindings reached them, so unused bindings can be
        /// stripped afterwards.
        /// </summary>
        private sealed class UserDefinedDataTypeDependencyNode : NonArticleDependencyNode
        {
            UserDefinedDataType m_SmoUserDefinedDataType;

            // default to not-referenced for each binding
            bool m_RuleBindingIsReferenced = false;
            /// <summary>
            /// Both flags are set only in the enumerator's Current and read only in
            /// FixupUnreferencedBindings.
            /// </summary>
            bool m_DefaultBindingIsReferenced = false;

            private UserDefinedDataTypeDependencyNode()
            {
            }

            public UserDefinedDataTypeDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                Microsoft.SqlServer.Management.Smo.UserDefinedDataType smoUserDefinedDataType,
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper)
                : base(analysisContext, smoUserDefinedDataType, nonArticleObjectWrapper)
            {
                m_SmoUserDefinedDataType = smoUserDefinedDataType;
            }

            /// <summary>
            /// Must run after all searches, because a binding cleared early would leave a later
            /// root that includes bindings with nothing to follow. Example: type U bound to rule R,
            /// searched only under roots without RuleBindings. m_RuleBindingIsReferenced stays
            /// false, and U's Rule and RuleSchema are emptied on the SMO object.
            /// </summary>
            public void FixupUnreferencedBindings()
            {
                // called only after the full exploration has completed
                if (!m_RuleBindingIsReferenced)
                {
                    m_SmoUserDefinedDataType.Rule = "";
                    m_SmoUserDefinedDataType.RuleSchema = "";
                }

                if (!m_DefaultBindingIsReferenced)
                {
                    m_SmoUserDefinedDataType.Default = "";
                    m_SmoUserDefinedDataType.DefaultSchema = "";
                }
            }


            /// <summary>
            /// Translation is decided by the current root each time the node is enumerated, and it
            /// changes the SMO object's SystemType permanently. Example: SystemType "varchar" with
            /// Length -1 becomes "text" under a root with MaxTypesToMatchingNonMaxTypes. Later
            /// roots then see text, which BaseUserDefinedDataTypeIsMaxType no longer matches.
            /// </summary>
            public override IEnumerator GetEnumerator()
            {
                // as an extra scenario friendliness enhancement we map ourself
                // to non-MAX user-defined ourself if really a base-level MAX-type (e.g. nvarchar(max), varchar(max))
                if (m_AnalysisContext.CurrentRootArticleDependencyNode.TranslatesMaxTypesToMatchingNonMaxTypes &&
                    m_AnalysisContext.BaseUserDefinedDataTypeIsMaxType(m_SmoUserDefinedDataType))
                {
                    m_SmoUserDefinedDataType.SystemType =
                        PerArticleDependenciesAnalyzer.MapStringMaxTypeToMatchingNonMaxTypeString(m_SmoUserDefinedDataType.SystemType);
                }

                return new UserDefinedDataTypeDependenciesEnumerator(this);
            }

            /// <summary>
            /// Yields the bound rule, then the bound default.
            /// </summary>
            private sealed class UserDefinedDataTypeDependenciesEnumerator : IEnumerator
            {
                enum EnumeratorStates
                {
                    Initial,
                    AtRuleBinding,
                    DoneRuleBinding,
                    AtDefaultBinding,
                    DoneDefaultBinding,
                    AtXmlSchemaCollection,
                    DoneXmlSchemaCollection,
                    Done
                };

                UserDefinedDataTypeDependencyNode m_Parent;
                EnumeratorStates m_State;

                private UserDefinedDataTypeDependenciesEnumerator()
                {
                }

                public UserDefinedDataTypeDependenciesEnumerator(UserDefinedDataTypeDependencyNode parent)
                {
                    m_Parent = parent;
                }


                /// <summary>
                /// Restores the starting state, which is also the zero value a new instance has.
                /// </summary>
                public void Reset()
                {
                    m_State = EnumeratorStates.Initial;
                }

                public bool MoveNext()
                {
                    while (m_State != EnumeratorStates.Done)
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.Initial:
                                    // A non-empty Rule name is a dependency whatever the root's
                                    // options; the options only decide whether Current records the
                                    // binding as referenced.
                                    if (!Utilities.IsEmptyString(m_Parent.m_SmoUserDefinedDataType.Rule))
                                    {
                                        m_State = EnumeratorStates.AtRuleBinding;
                                        return true;
                                    }
                                    else
                                    {
                                        m_State = EnumeratorStates.DoneRuleBinding;
                                        continue;
                                    }
                            case EnumeratorStates.AtRuleBinding:
                            case EnumeratorStates.DoneRuleBinding:
                                if (!Utilities.IsEmptyString(m_Parent.m_SmoUserDefinedDataType.Default))
                                {
                                    m_State = EnumeratorStates.AtDefaultBinding;
                                    return true;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneDefaultBinding;
                                    continue;
                                }
                            case EnumeratorStates.AtDefaultBinding:
                            case EnumeratorStates.DoneDefaultBinding:
                            case EnumeratorStates.Done:
                                m_State = EnumeratorStates.Done;
                                continue;
                        }
                    }

                    return false;
                }

                /// <summary>
                /// Reading Current builds or fetches the binding node. If the current root includes
                /// that kind of binding, it also records that the binding is referenced. The search
                /// reads Current once per neighbour, so the flag is set exactly when the binding is
                /// reached under such a root.
                /// </summary>
                public object Current
                {
                    get
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.AtRuleBinding:
                                {
                                    NonArticleDependencyNode ruleDependencyNode =
                                        m_Parent.m_AnalysisContext.LookupOrCreateRuleDependencyNode(
                                        m_Parent.m_SmoUserDefinedDataType.Rule, m_Parent.m_SmoUserDefinedDataType.RuleSchema);
                                    
                                    if (m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.IncludesRuleBindings)
                                    {
                                        m_Parent.m_RuleBindingIsReferenced = true;
                                    }                              
                                    
                                    return ruleDependencyNode;
                                }
                            case EnumeratorStates.AtDefaultBinding:
                                {
                                    NonArticleDependencyNode defaultDependencyNode =
                                        m_Parent.m_AnalysisContext.LookupOrCreateDefaultDependencyNode(
                                            m_Parent.m_SmoUserDefinedDataType.Default, m_Parent.m_SmoUserDefinedDataType.DefaultSchema);
                                    if (m_Parent.m_AnalysisContext.CurrentRootArticleDependencyNode.IncludesDefaultBindings)
                                    {
                                        m_Parent.m_DefaultBindingIsReferenced = true;
                                    }
                                    
                                    return defaultDependencyNode;
                                }
                            default:
                                throw new System.InvalidOperationException(
                                    StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                        this.GetType().Name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// User-defined type; its one possible neighbour is the assembly it is built from.
        /// </summary>
        private sealed class UserDefinedTypeDependencyNode : NonArticleDependencyNode
        {
            UserDefinedType m_SmoUserDefinedType;

            private UserDefinedTypeDependencyNode()
            {
            }

            public UserDefinedTypeDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                Microsoft.SqlServer.Management.Smo.UserDefinedType smoUserDefinedType,
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper)
                : base(analysisContext, smoUserDefinedType, nonArticleObjectWrapper)
            {
                m_SmoUserDefinedType = smoUserDefinedType;
            }

            public override IEnumerator GetEnumerator()
            {
                return new UserDefinedTypeDependenciesEnumerator(this);
            }

            private sealed class UserDefinedTypeDependenciesEnumerator : IEnumerator
            {
                enum EnumeratorStates
                {
                    Initial,
                    AtAssembly,
                    DoneAssembly,
                    Done
                };

                UserDefinedTypeDependencyNode m_Parent;
                EnumeratorStates m_State;

                private UserDefinedTypeDependenciesEnumerator()
                {
                }

                public UserDefinedTypeDependenciesEnumerator(UserDefinedTypeDependencyNode parent)
                {
                    m_Parent = parent;
                }


                public void Reset()
                {
                    m_State = EnumeratorStates.Initial;
                }

                public bool MoveNext()
                {
                    while (m_State != EnumeratorStates.Done)
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.Initial:
                                // The assembly is followed only when IsYukonPlus holds and an
                                // assembly name is present.
                                if (
                                        (m_Parent.m_AnalysisContext.ServerVersion.IsYukonPlus) &&
                                        (!Utilities.IsEmptyString
                                            (m_Parent.m_SmoUserDefinedType.AssemblyName))
                                    )
                                {
                                    m_State = EnumeratorStates.AtAssembly;
                                    return true;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DoneAssembly;
                                    continue;
                                }
                            case EnumeratorStates.AtAssembly:
                            case EnumeratorStates.DoneAssembly:
                            case EnumeratorStates.Done:
                                m_State = EnumeratorStates.Done;
                                continue;
                        }
                    }

                    return false;
                }

                public object Current
                {
                    get
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.AtAssembly:
                                return
                                    m_Parent.m_AnalysisContext.LookupOrCreateAssemblyDependencyNode(
                                        m_Parent.m_SmoUserDefinedType.AssemblyName);
                            default:
                                throw new System.InvalidOperationException(
                                    StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                        this.GetType().Name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// XML schema collection; a leaf with no neighbours.
        /// </summary>
        private sealed class XmlSchemaCollectionDependencyNode : NonArticleDependencyNode
        {
            XmlSchemaCollection m_SmoXmlSchemaCollection;

            private XmlSchemaCollectionDependencyNode()
            {
            }

            public XmlSchemaCollectionDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                Microsoft.SqlServer.Management.Smo.XmlSchemaCollection smoXmlSchemaCollection,
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper)
                : base(analysisContext, smoXmlSchemaCollection, nonArticleObjectWrapper)
            {
                m_SmoXmlSchemaCollection = smoXmlSchemaCollection;
            }

            void XsdValidationHandler( object sender, ValidationEventArgs e)
            {
            }
        }
        
        /// <summary>
        /// Assembly. Its neighbours are the assemblies it references directly, fetched from the
        /// publisher once and cached for all later searches.
        /// </summary>
        private sealed class AssemblyDependencyNode : NonArticleDependencyNode
        {
            SqlAssembly m_SmoSqlAssembly;
            /// <summary>
            /// Null until first use, then the assembly names from the query, then, after
            /// MaterializeDependentSqlAssemblyNodes, the nodes for those names.
            /// DependentSqlAssemblyNodes runs both steps back to back, so enumeration only sees
            /// nodes.
            /// </summary>
            ArrayList m_DependentSqlAssemblyNodes = null;

            private AssemblyDependencyNode()
            {
            }

            public AssemblyDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext, 
                Microsoft.SqlServer.Management.Smo.SqlAssembly smoSqlAssembly,
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper)
                : base(analysisContext, smoSqlAssembly, nonArticleObjectWrapper)
            {
                m_SmoSqlAssembly = smoSqlAssembly;
            }

            /// <summary>
            /// The query matches the referencing assembly (asm2) by name, joins through
            /// sys.assembly_references, and returns the name of each assembly it references (asm1).
            /// Rows where an assembly references itself are excluded, so no node lists itself.
            /// </summary>
            private void SetupGetAssemblyReferencesCommand(out SqlCommand command)
            {
                // returns the assemblies directly referenced by this assembly on the publisher
                command = new SqlCommand(
                    "\r\n" +
                    "    select asm1.name\r\n" +
                    "      from sys.assemblies asm1\r\n" +
                    "inner join sys.assembly_references asm_ref \r\n" +
                    "        on asm1.assembly_id = asm_ref.referenced_assembly_id\r\n" +
                    "inner join sys.assemblies asm2\r\n" +
                    "        on asm_ref.assembly_id = asm2.assembly_id\r\n" +
                    "     where asm_ref.assembly_id <> asm_ref.referenced_assembly_id\r\n" +
                    "       and asm2.name = @referencing_assembly_name"

                    , m_AnalysisContext.PublisherConnection);

                // has a single string parameter
                command.CommandType = CommandType.Text;
                // The name parameter is nvarchar(128). The command's connection comes from
                // PublisherConnection, which switches to the publisher database first.
                SqlParameter referencingAssemblyParameter = command.Parameters.Add("@referencing_assembly_name", SqlDbType.NVarChar, 128);
                referencingAssemblyParameter.Value = m_SmoSqlAssembly.Name;  
            }

            /// <summary>
            /// Replaces the list with the names read from the first column. An assembly with no
            /// references gets an empty, non-null list, which still counts as fetched.
            /// </summary>
            private void ProcessAssemblyReferencesQueryResult(SqlDataReader dataReader)
            {
                m_DependentSqlAssemblyNodes = new ArrayList();
                while (dataReader.Read())
                {
                    m_DependentSqlAssemblyNodes.Add(dataReader.GetString(0));
                }
            }

            /// <summary>
            /// Swaps each name for its node in place, creating nodes, bundles and log entries for
            /// referenced assemblies that are not yet known.
            /// </summary>
            private void MaterializeDependentSqlAssemblyNodes()
            {
                for (int i = 0; i < m_DependentSqlAssemblyNodes.Count; ++i)
                {
                    m_DependentSqlAssemblyNodes[i] = m_AnalysisContext.LookupOrCreateAssemblyDependencyNode((string)m_DependentSqlAssemblyNodes[i]);
                }
            }

            /// <summary>
            /// Runs the query and materialisation on first read only; every later search reuses the
            /// node list.
            /// </summary>
            ArrayList DependentSqlAssemblyNodes
            {
                get
                {
                    if (m_DependentSqlAssemblyNodes == null)
                    {
                        // Both delegates are bound to this node, so the query results land in its
                        // own list.
                        m_AnalysisContext.ExecuteWithOptionalResults(new CommandSetupDelegate(SetupGetAssemblyReferencesCommand), new ProcessResultsDelegate(ProcessAssemblyReferencesQueryResult));
                        MaterializeDependentSqlAssemblyNodes();
                    }

                    return m_DependentSqlAssemblyNodes;
                }
            }

            /// <summary>
            /// Enumerates the cached nodes; the first call for a node triggers the database query.
            /// </summary>
            public override IEnumerator GetEnumerator()
            {
                return DependentSqlAssemblyNodes.GetEnumerator();
            }

        }
     
        /// <summary>
        /// Partition scheme; its neighbour is the partition function it names, when it names one.
        /// </summary>
        private sealed class PartitionSchemeDependencyNode : NonArticleDependencyNode
        {
            PartitionScheme m_SmoPartitionScheme;

            private PartitionSchemeDependencyNode()
            {
            }

            public PartitionSchemeDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext,
                PartitionScheme smoPartitionScheme,
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper
                )
                : base(analysisContext, smoPartitionScheme, nonArticleObjectWrapper)
            {
                m_SmoPartitionScheme = smoPartitionScheme;
            }

            public override IEnumerator GetEnumerator()
            {
                return new PartitionSchemeDependenciesEnumerator(this);
            }

            private sealed class PartitionSchemeDependenciesEnumerator : IEnumerator
            {
                enum EnumeratorStates
                {
                    Initial,
                    AtPartitionFunction,
                    DonePartitionFunction,
                    Done
                };

                PartitionSchemeDependencyNode m_Parent;
                EnumeratorStates m_State;

                private PartitionSchemeDependenciesEnumerator()
                {
                }

                public PartitionSchemeDependenciesEnumerator(PartitionSchemeDependencyNode parent)
                {
                    m_Parent = parent;
                }


                public void Reset()
                {
                    m_State = EnumeratorStates.Initial;
                }

                public bool MoveNext()
                {
                    while (m_State != EnumeratorStates.Done)
                    {
                        switch (m_State)
                        {
                            case EnumeratorStates.Initial:
                                // An empty PartitionFunction name ends the enumeration without
                                // yielding anything.
                                if (!Utilities.IsEmptyString(m_Parent.m_SmoPartitionScheme.PartitionFunction))
                                {
                                    m_State = EnumeratorStates.AtPartitionFunction;
                                    return true;
                                }
                                else
                                {
                                    m_State = EnumeratorStates.DonePartitionFunction;
                                    continue;
                                }
                            case EnumeratorStates.AtPartitionFunction:
                            case EnumeratorStates.DonePartitionFunction:
                            case EnumeratorStates.Done:
                                m_State = EnumeratorStates.Done;
                                continue;
                        }
                    }

                    return false;
                }

                public object Current
                {
                    get
                    {
                        switch (m_State)
                        {
                            // The function is looked up by name alone, through
                            // LookupOrCreatePartitionFunctionDependencyNode.
                            case EnumeratorStates.AtPartitionFunction:
                                return
                                    m_Parent.m_AnalysisContext.LookupOrCreatePartitionFunctionDependencyNode(
                                        m_Parent.m_SmoPartitionScheme.PartitionFunction);
                            default:
                                throw new System.InvalidOperationException(
                                    StringResources.InvalidDependenciesEnumeratorState.FormatResourceString(
                                        this.GetType().Name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Partition function; a leaf with no neighbours.
        /// </summary>
        private sealed class PartitionFunctionDependencyNode : NonArticleDependencyNode
        {
            PartitionFunction m_SmoPartitionFunction;

            private PartitionFunctionDependencyNode()
            {
            }

            public PartitionFunctionDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext,
                PartitionFunction smoPartitionFunction, 
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper)
                : base(analysisContext, smoPartitionFunction, nonArticleObjectWrapper)
            {
                m_SmoPartitionFunction = smoPartitionFunction;
            }
        }
        
        /// <summary>
        /// Full-text catalog; a leaf with no neighbours.
        /// </summary>
        private sealed class FullTextCatalogDependencyNode : NonArticleDependencyNode
        {
            FullTextCatalog m_SmoFullTextCatalog;

            private FullTextCatalogDependencyNode()
            {
            }

            public FullTextCatalogDependencyNode(
                PerArticleDependenciesAnalyzer analysisContext,
                FullTextCatalog smoFullTextCatalog,
                SqlServerSnapshotProvider.NonArticleObjectWrapper nonArticleObjectWrapper)
                : base(analysisContext, smoFullTextCatalog, nonArticleObjectWrapper)
            {
                // The RootPath change is made on the SMO object as soon as the node is
                // constructed, whether by CreateNonArticleDependencyNode or on demand, before any
                // search reaches it.
                m_SmoFullTextCatalog = smoFullTextCatalog;
                // the root path is not scripted
                m_SmoFullTextCatalog.RootPath = "";
            }
        }

        #endregion
        #endregion
    }
}
