/*
 * Hands out SMO object and scripter pairs for a group of article scripting bundles, so that each
 * bundle in the group can work on its own copy of the group's article object. ArticleObjectCloner
 * keeps a list of local trees, each holding a server, a database and a scripter. Tree 0 is the one
 * passed to the constructor, and later trees are built on demand over the same connection and
 * database name. GetObjectClonerFactory wraps the bundles in an enumerable whose enumerator is
 * chosen by the first bundle's article type. BaseCloner re-fetches the first bundle's object by
 * URN from tree k for the k-th bundle; IndexedViewCloner does the same for schema-only indexed
 * view articles and rebuilds other indexed view articles as a table. Bundles are changed in place
 * each time Current is read, and view column metadata is cached per view URN on the side.
 */
namespace Microsoft.SqlServer.Replication.Snapshot
{
    using System;
    using System.Data;
    using System.Collections;
    using System.Security;
    using System.Globalization;
    using System.Resources;
    using System.Runtime.Versioning;

    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Smo;
    using DataColumn = System.Data.DataColumn;
    using DataTable = System.Data.DataTable;
    using Replication = Microsoft.SqlServer.Replication;
    using Microsoft.SqlServer.Replication;


    internal class ArticleObjectCloner
	{
		/// <summary>
		/// Only the starting capacity of the tree list; the ArrayList still grows past it as
		/// GetNthLocalTree adds trees.
		/// </summary>
		const int cInitialTreeListCapacity = 5;

		/// <summary>
		/// This connection and the database name below are what GetNthLocalTree uses to open
		/// further Server instances and find the same database again by name.
		/// </summary>
		Management.Common.ServerConnection m_ServerConnection = null;
		string m_strDatabase = null;
		/// <summary>
		/// Holds SmoLocalTree entries, where index 0 is the tree from the constructor and index n
		/// is the n-th tree created on demand. Entries are never removed, so an enumeration
		/// restarted with Reset reuses trees already built.
		/// </summary>
		ArrayList m_SmoLocalTreeList = null;
		/// <summary>
		/// Maps a view's URN string to its SmoColumnShell array, and is filled only by
		/// ResolveAndCacheViewColumnCollection.
		/// </summary>
		Hashtable m_ViewColumnCollectionLookup = null;
		Server m_Server = null;
        /// <summary>
        /// Parsed once in the constructor from the connection's server version string; its
        /// IsYukonPlus flag decides which index and trigger properties CloningIndexedViewAsTable
        /// copies.
        /// </summary>
        Microsoft.SqlServer.Replication.SqlServerVersionCracker m_ServerVersion;
        public Microsoft.SqlServer.Replication.SqlServerVersionCracker ServerVersion
        {
            get
            {
                return m_ServerVersion;
            }
        }
		public ArrayList SmoLocalTreeList
		{
			get
			{
				return m_SmoLocalTreeList;
			}
		}

		/// <summary>
		/// One independent SMO object graph: a Server, the article database looked up inside it and
		/// a Scripter bound to that Server.
		/// </summary>
		private class SmoLocalTree
		{
			private Server			m_Server = null;
			private Scripter		m_Scripter = null;
			private Database		m_Database = null;
			private TableCollection m_Tables = null;

			SmoLocalTree()
			{
			}

			public SmoLocalTree(Server server, Database database, Scripter scripter)
			{
				m_Server	= server;
				m_Database	= database;
				m_Scripter	= scripter;
			}

			public 		Server	Server { get{ return m_Server; } }
			public		Database	Database { get{ return m_Database; } }
			public		Scripter	Scripter { get{ return m_Scripter; } }
			/// <summary>
			/// Reads the database's table collection on first access and returns that same
			/// collection on every later access.
			/// </summary>
			public		TableCollection	Tables
			{
				get
				{
					if (m_Tables == null)
					{
						m_Tables = m_Database.Tables;
					}
					return m_Tables;
				}
			}
		}

		private ArticleObjectCloner()
		{
		}

		/// <summary>
		/// All three arguments are checked before any field is set. The supplied objects become
		/// tree 0, and only the connection and database name are kept for building later trees.
		/// </summary>
		public ArticleObjectCloner(Server server, Database database, Scripter scripter)
		{
			if (server == null)
			{
				throw new ArgumentNullException("server");
			}

			if (database == null)
			{
				throw new ArgumentNullException("database");
			}

			if (scripter == null)
			{
				throw new ArgumentNullException("scripter");
			}

			m_Server = server;
			m_ServerConnection	= server.ConnectionContext;
			m_strDatabase		= database.Name;

			m_SmoLocalTreeList = new ArrayList(ArticleObjectCloner.cInitialTreeListCapacity);
			m_SmoLocalTreeList.Add(new SmoLocalTree(server, database, scripter));

			m_ViewColumnCollectionLookup = new Hashtable();

            // System.Version throws if the server's version string isn't in dotted numeric form,
            // so construction fails then.
            m_ServerVersion = new SqlServerVersionCracker(new Version(m_ServerConnection.SqlConnectionObject.ServerVersion));
		}

		/// <summary>
		/// Holds plain values read from one row of a view's column enumeration, rather than SMO
		/// column objects.
		/// </summary>
		internal struct SmoColumnShell
		{
			public string	Name;
			public string	DataType;
			public short	Length;
			public byte		NumericPrecision;
			public byte		NumericScale;
			public bool		Nullable;
			public string	Collation;
			public bool		AnsiPaddingStatus;
			public bool		RowGuidCol;
		};

		/// <summary>
		/// Returns the cached array when this view's URN was seen before. Otherwise it builds one
		/// element per enumerated column row, stores the array under the URN and returns it.
		/// Repeated calls for the same URN return the same array instance, so a caller that changes
		/// an element changes the cached copy too.
		/// </summary>
		internal SmoColumnShell[] ResolveAndCacheViewColumnCollection(View view)
		{
			SmoColumnShell[]	smoColumnView = null;

			smoColumnView = (SmoColumnShell[])m_ViewColumnCollectionLookup[view.Urn.ToString()];

			if (smoColumnView != null)
			{
				return	smoColumnView;
			}

			System.Data.DataTable dt = view.EnumColumns();
			// A null filter selects every row, and the sort on ID makes array position follow the
			// ID value rather than the table's row order.
			DataRow[] rows = dt.Select(null, "ID ASC");

			smoColumnView = new SmoColumnShell[rows.Length];

			for (int i = 0; i < smoColumnView.Length; i++)
			{
				DataRow		row = rows[i];

				smoColumnView[i].Name				= row["Name"].ToString();
				smoColumnView[i].DataType			= row["DataType"].ToString();
				// Each value goes through ToString and an invariant-culture parse; a length beyond
				// Int16 range, or a precision or scale beyond 0 to 255, throws, and then nothing
				// is cached for this view.
				smoColumnView[i].Length				= Int16.Parse(row["Length"].ToString(),			CultureInfo.InvariantCulture);
				smoColumnView[i].NumericPrecision	= Byte.Parse(row["NumericPrecision"].ToString(),	CultureInfo.InvariantCulture);
				smoColumnView[i].NumericScale		= Byte.Parse(row["NumericScale"].ToString(),		CultureInfo.InvariantCulture);
				smoColumnView[i].Nullable			= (bool)row ["Nullable"];
				// A null collation is stored as an empty string, so Collation is never null in the
				// cached shell.
				smoColumnView[i].Collation			= row.IsNull("Collation") ? "" : row["Collation"].ToString();
				smoColumnView[i].AnsiPaddingStatus	= (bool)row ["AnsiPaddingStatus"];
				smoColumnView[i].RowGuidCol			= (bool)row ["RowGuidCol"];
			}

			// The cache entry is written before the table is disposed; an exception in the loop
			// above skips both.
			m_ViewColumnCollectionLookup[view.Urn.ToString()] = smoColumnView;

			dt.Dispose();

			return smoColumnView;
		}

		/// <summary>
		/// Returns tree n, creating it only when n equals the current count, so at most one tree is
		/// added per call. Trees must therefore be asked for in order: with one tree, n = 1 creates
		/// tree 1, but n = 2 throws before tree 1 exists.
		/// </summary>
		private SmoLocalTree GetNthLocalTree(int n)
		{
			if (n >= SmoLocalTreeList.Count)
			{
				if (n > SmoLocalTreeList.Count)
				{
					throw new InvalidOperationException("n > SmoLocalTreeList.Count + 1");
				}

				// The new Server shares the stored ServerConnection but has its own object graph,
				// and the database is found again by the name kept in the constructor.
				Server		server		= new Server(m_ServerConnection);
				Database	database	= server.Databases[m_strDatabase];
				Scripter	scripter	= new Scripter(server);

				// The new scripter targets the connected server's version, and DefaultTextMode is
				// turned off on the new Server.
				scripter.Options.SetTargetServerVersion(server.ConnectionContext.ServerVersion);

				server.DefaultTextMode = false;

				SmoLocalTreeList.Add(new SmoLocalTree(server, database, scripter));
			}

			return ((SmoLocalTree)SmoLocalTreeList[n]);
		}

		/// <summary>
		/// The bundle list is not copied; the enumerators read it and overwrite fields of its
		/// bundles as they go.
		/// </summary>
		public IEnumerable GetObjectClonerFactory(ArrayList articleScriptingBundles)
		{
			return new ArticleObjectClonerFactory(articleScriptingBundles, this);
		}

		private class ArticleObjectClonerFactory : IEnumerable
		{
			private ArrayList				m_ArticleScriptingBundles = null;
			private ArticleObjectCloner		m_ArticleObjectCloner = null;

			ArticleObjectClonerFactory()
			{
			}

			public ArticleObjectClonerFactory(ArrayList articleScriptingBundles, ArticleObjectCloner articleObjectCloner)
			{
				m_ArticleScriptingBundles	= articleScriptingBundles;
				m_ArticleObjectCloner		= articleObjectCloner;
			}

			/// <summary>
			/// The enumerator type is picked from bundle 0's article type alone; the types of later
			/// bundles don't change the choice. An empty list throws from the ArrayList indexer,
			/// and any type outside the two case groups throws ArgumentException carrying the
			/// type's name.
			/// </summary>
			public IEnumerator GetEnumerator()
			{
				SqlServerSnapshotProvider.BaseArticleWrapper	firstArticle = (SqlServerSnapshotProvider.BaseArticleWrapper)((SmoScriptingManager.ArticleScriptingBundle)m_ArticleScriptingBundles[0]).article;

				switch(firstArticle.Type)
				{
					case ArticleOptions.IndexedViewLogBased:
					case ArticleOptions.IndexedViewLogBasedManualFilterProc:
					case ArticleOptions.IndexedViewLogBasedManualSyncView:
					case ArticleOptions.IndexedViewLogBasedManualBoth:
					case ArticleOptions.IndexedViewSchemaOnly:
						return new ArticleObjectClonerFactory.IndexedViewCloner(m_ArticleScriptingBundles, m_ArticleObjectCloner);

					case ArticleOptions.LogBased:
					case ArticleOptions.LogBasedManualFilterProc:
					case ArticleOptions.LogBasedManualSyncView:
					case ArticleOptions.LogBasedManualBoth:
					case ArticleOptions.ProcExecution:
					case ArticleOptions.TableBased:
					case ArticleOptions.SerializableProcExecution:
					case ArticleOptions.ProcSchemaOnly:
					case ArticleOptions.ViewSchemaOnly:
					case ArticleOptions.AggregateSchemaOnly:
					case ArticleOptions.FunctionSchemaOnly:
						return new ArticleObjectClonerFactory.BaseCloner(m_ArticleScriptingBundles, m_ArticleObjectCloner);

					default:
						throw new System.ArgumentException(firstArticle.Type.ToString(CultureInfo.CurrentCulture));
				}
			}

			private class BaseCloner : IEnumerator
			{
				protected ArrayList				m_ArticleScriptingBundles = null;
				protected ArticleObjectCloner	m_ArticleObjectCloner	  = null;
				/// <summary>
				/// m_CurrentIndex is -1 before the first MoveNext, and m_Count is fixed at
				/// construction, so bundles added to the list afterwards are not visited.
				/// </summary>
				protected int					m_CurrentIndex			  = 0;
				protected int					m_Count					  = 0;
				/// <summary>
				/// URN of bundle 0's object as it was at construction. Every bundle after the first
				/// receives the object found at this URN in its own tree, whatever object it held
				/// before.
				/// </summary>
				protected Urn					m_ArticleObjectUrn		  = null;

				protected BaseCloner()
				{
				}

				public BaseCloner(ArrayList articleScriptingBundles, ArticleObjectCloner articleObjectCloner)
				{
					m_ArticleScriptingBundles	= articleScriptingBundles;
					m_ArticleObjectCloner		= articleObjectCloner;

					m_CurrentIndex = -1;
					m_Count = m_ArticleScriptingBundles.Count;

					// This copy will be useful if we need to re-acquire it for subsequent
					// trees.
					
					m_ArticleObjectUrn = ((SmoScriptingManager.ArticleScriptingBundle)m_ArticleScriptingBundles[0]).smoObject.Urn;
				}

				public virtual void Reset()
				{
					m_CurrentIndex = -1;
				}

				/// <summary>
				/// Advances only while the next index is below m_Count; with three bundles it
				/// returns true three times, for indexes 0, 1 and 2, then false without moving the
				/// index.
				/// </summary>
				public bool MoveNext()
				{
					if (m_CurrentIndex + 1 < m_Count)
					{
						++m_CurrentIndex;

						return true;
					}

					return false;
				}

				protected virtual void TryCloningFirstArticleObject(SmoScriptingManager.ArticleScriptingBundle articleScriptingBundle)
				{
					// The first bundle keeps its own smoObject and only receives tree 0's
					// scripter.
					articleScriptingBundle.scripter = m_ArticleObjectCloner.GetNthLocalTree(0).Scripter;
				}

				protected virtual void TryCloningSubsequentArticleObject(SmoScriptingManager.ArticleScriptingBundle articleScriptingBundle)
				{
					// Bundle k uses tree k. With three bundles, index 1 creates tree 1 and index 2
					// creates tree 2, so each bundle ends up with its own Server, object and
					// scripter.
					SmoLocalTree	sourceTree = m_ArticleObjectCloner.GetNthLocalTree(m_CurrentIndex);

					articleScriptingBundle.scripter		= sourceTree.Scripter;
					articleScriptingBundle.smoObject	= sourceTree.Server.GetSmoObject(m_ArticleObjectUrn);
				}

				/// <summary>
				/// The cloning work runs inside this getter, so reading Current twice at one index
				/// fetches the object again and overwrites the bundle again. Because
				/// GetNthLocalTree adds one tree per call, Current must be read at each index in
				/// order on the first pass; reading index 2 when index 1 was skipped throws
				/// InvalidOperationException.
				/// </summary>
				public object Current
				{
					get
					{
						// An index of -1 means MoveNext has not yet been called since construction
						// or Reset.
						if (m_CurrentIndex == -1 || m_CurrentIndex == m_Count)
						{
							throw new System.InvalidOperationException("m_CurrentIndex == -1 || m_CurrentIndex == m_Count");
						}

						SmoScriptingManager.ArticleScriptingBundle	articleScriptingBundle = (SmoScriptingManager.ArticleScriptingBundle)m_ArticleScriptingBundles[m_CurrentIndex];

						if (m_CurrentIndex == 0)
						{
							TryCloningFirstArticleObject(articleScriptingBundle);
						}
						else
						{
							TryCloningSubsequentArticleObject(articleScriptingBundle);
						}

						return (articleScriptingBundle);
					}
				}
			}

			private class IndexedViewCloner : BaseCloner
			{
				/// <summary>
				/// The original view of bundle 0 and tree 0's scripter go to the first schema-only
				/// indexed view bundle only; the flag records that this has happened, and
				/// m_CurrentTreeIndex counts schema-only bundles served so far and chooses the tree
				/// for the next clone.
				/// </summary>
				private SqlSmoObject		m_OriginalIndexedView = null;
				private Scripter			m_OriginalScripter	  = null;
				private bool				m_bOriginalIndexedViewUsed = false;
				private int					m_CurrentTreeIndex		= 0;

				IndexedViewCloner()
				{
				}

				public IndexedViewCloner(ArrayList articleScriptingBundles, ArticleObjectCloner articleObjectCloner)
					: 
					base(articleScriptingBundles, articleObjectCloner)
				{
					// This one needs special handling 

					SmoScriptingManager.ArticleScriptingBundle	firstArticleBundle = (SmoScriptingManager.ArticleScriptingBundle)m_ArticleScriptingBundles[0];

					m_OriginalIndexedView		= firstArticleBundle.smoObject;
					m_OriginalScripter			= m_ArticleObjectCloner.GetNthLocalTree(0).Scripter;
					m_CurrentTreeIndex			= 0;
					m_bOriginalIndexedViewUsed	= false;
				}

				public override void Reset()
				{
					// Clearing the counter and flag makes a new pass hand out the original view
					// first again; the trees already built stay in the list and are reused.
					m_CurrentTreeIndex			= 0;
					m_bOriginalIndexedViewUsed	= false;

					base.Reset();
				}

				protected override void TryCloningFirstArticleObject(SmoScriptingManager.ArticleScriptingBundle articleScriptingBundle)
				{
					// Handle as a subsequent clone for IV

					TryCloningSubsequentArticleObject(articleScriptingBundle);
				}

				protected override void TryCloningSubsequentArticleObject(SmoScriptingManager.ArticleScriptingBundle articleScriptingBundle)
				{
					// Only IndexedViewSchemaOnly bundles get a copy of the view. With two such
					// bundles, the first receives the original view and scripter and the counter
					// becomes 1; the second receives the view fetched by URN from tree 1, which is
					// created if it doesn't exist.
					if (((SqlServerSnapshotProvider.BaseArticleWrapper)articleScriptingBundle.article).Type == ArticleOptions.IndexedViewSchemaOnly)
					{
						if (m_bOriginalIndexedViewUsed == true)
						{
							// Clone the view

							SmoLocalTree	sourceTree = m_ArticleObjectCloner.GetNthLocalTree(m_CurrentTreeIndex);

							articleScriptingBundle.smoObject = sourceTree.
                                        Server.GetSmoObject(m_ArticleObjectUrn);
							articleScriptingBundle.scripter = sourceTree.Scripter;
						}
						else
						{
							// Use the original

							articleScriptingBundle.smoObject = m_OriginalIndexedView;
							articleScriptingBundle.scripter = m_OriginalScripter;

							m_bOriginalIndexedViewUsed = true;
						}

						// The counter advances in both branches, so the tree index equals the
						// number of schema-only bundles already served.
						++m_CurrentTreeIndex;

						return;
					}

					// Now for the IndexedView handling: we'll perform two clones on the indexed view.
					// The first will provide us with a table surface we can use to extract indexes
					// and triggers from. The second will provide us with a table surface onto which
					// we can paste the objects we've extracted.
					//
					// This will accommodate collections changes in SMO without having to writing code
					// to explicitly copy indexes and triggers.

					CloningIndexedViewAsTable(articleScriptingBundle);
				}

                /// <summary>
                /// Maps a system type name, compared after lowercasing, to an SqlDataType. A
                /// maximumLength of -1 selects the max form for nvarchar, varbinary and varchar:
                /// ("VARCHAR", -1) gives VarCharMax, while ("varchar", 50) gives VarChar. Any name
                /// not listed returns SqlDataType.None.
                /// </summary>
                private SqlDataType TypeStringToSqlDataType(string typeString, int maximumLength)
                {
                    // Check basic types from the enumerator...

                    typeString = typeString.ToLower();

                    // Both decimal and numeric map to SqlDataType.Decimal, so the two names can't
                    // be told apart after this mapping.
                    switch (typeString)
                    {
                        case "bigint":
                            return (SqlDataType.BigInt);

                        case "binary":
                            return (SqlDataType.Binary);

                        case "bit":
                            return (SqlDataType.Bit);

                        case "char":
                            return (SqlDataType.Char);

                        case "datetime":
                            return (SqlDataType.DateTime);

                        case "decimal":
                            return (SqlDataType.Decimal);

                        case "numeric":
                            return (SqlDataType.Decimal);

                        case "float":
                            return (SqlDataType.Float);

                        case "image":
                            return (SqlDataType.Image);

                        case "int":
                            return (SqlDataType.Int);

                        case "money":
                            return (SqlDataType.Money);

                        case "nchar":
                            return (SqlDataType.NChar);

                        case "ntext":
                            return (SqlDataType.NText);

                        case "nvarchar":
                            if (maximumLength == -1)
                            {
                                return (SqlDataType.NVarCharMax);
                            }

                            return (SqlDataType.NVarChar);

                        case "real":
                            return (SqlDataType.Real);

                        case "smalldatetime":
                            return (SqlDataType.SmallDateTime);

                        case "smallint":
                            return (SqlDataType.SmallInt);

                        case "smallmoney":
                            return (SqlDataType.SmallMoney);

                        case "text":
                            return (SqlDataType.Text);

                        case "timestamp":
                            return (SqlDataType.Timestamp);

                        case "tinyint":
                            return (SqlDataType.TinyInt);

                        case "uniqueidentifier":
                            return (SqlDataType.UniqueIdentifier);

                        // sysname has no entry of its own here and maps to plain NVarChar whatever
                        // the length.
                        case "sysname":
                            return (SqlDataType.NVarChar);

                        case "varbinary":
                            if (maximumLength == -1)
                            {
                                return (SqlDataType.VarBinaryMax);
                            }

                            return (SqlDataType.VarBinary);

                        case "varchar":
                            if (maximumLength == -1)
                            {
                                return (SqlDataType.VarCharMax);
                            }

                            return (SqlDataType.VarChar);

                        case "sql_variant":
                            return (SqlDataType.Variant);

                        case "xml":
                            return (SqlDataType.Xml);
                    }

                    return (SqlDataType.None);
                }

                /// <summary>
                /// Only a user-defined data type outside the sys schema and not named sysname is
                /// converted, both checks ignoring case. The type is looked up in tree 0's
                /// database; when it isn't found, the original DataType is returned unchanged.
                /// </summary>
                private DataType ConvertUserDefinedDataTypeToBaseType(DataType sourceDataType)
                {
                    // Check for UDT and convert if needed.

                    if (sourceDataType.SqlDataType == SqlDataType.UserDefinedDataType)
                    {
                        if (string.Compare(sourceDataType.Schema, "sys", true, CultureInfo.InvariantCulture) != 0 &&
                            string.Compare(sourceDataType.Name, "sysname", true, CultureInfo.InvariantCulture) != 0)
                        {
                            UserDefinedDataType     sourceUdt = null;
                            UserDefinedDataTypeCollection sourceUdtCollection = m_ArticleObjectCloner.
                                                        GetNthLocalTree(0).Database.UserDefinedDataTypes;

                            // With no schema on the data type, the lookup is by name alone;
                            // otherwise by name and schema.
                            if (Utilities.IsEmptyString(sourceDataType.Schema) == true)
                            {
                                sourceUdt = sourceUdtCollection[sourceDataType.Name];
                            }
                            else
                            {
                                sourceUdt = sourceUdtCollection[sourceDataType.Name, sourceDataType.Schema];
                            }

                            if (sourceUdt != null)
                            {
                                // The DataType is built from the user-defined type, and then its
                                // SqlDataType is overwritten with the mapped base system type; a
                                // type on varchar with MaxLength -1 ends up as VarCharMax.
                                sourceDataType = new DataType(sourceUdt);

                                sourceDataType.SqlDataType = TypeStringToSqlDataType(sourceUdt.SystemType, sourceUdt.MaxLength);
                            }
                        }
                    }

                    return (sourceDataType);
                }

				/// <summary>
				/// Builds a Table in memory in tree 0's database that mirrors the indexed view's
				/// columns, indexes, user statistics and triggers, then puts that table into the
				/// bundle in place of the view. No Create call is made on the table in this method.
				/// </summary>
				private void CloningIndexedViewAsTable(SmoScriptingManager.ArticleScriptingBundle articleScriptingBundle)
				{
					View	sourceIndexedView = (View)articleScriptingBundle.smoObject;

					Database	database = m_ArticleObjectCloner.GetNthLocalTree(0).Database;
					// The table's own name is a GUID string with hyphens removed, 32 hex digits,
					// in the view's schema; ScriptName and ScriptSchema below make scripts use the
					// view's name and schema instead.
					Table		table = new Table(database, Guid.NewGuid().ToString().Replace("-", ""), sourceIndexedView.Schema);

					// Straight through copy of simple properties

					table.AnsiNullsStatus            = sourceIndexedView.AnsiNullsStatus;
					table.ScriptName	             = sourceIndexedView.Name;
					table.ScriptSchema				 = sourceIndexedView.Schema;

					// The table itself gets an empty partition scheme; partition schemes are
					// copied only onto indexes, and only when the article's option is set.
					table.PartitionScheme            = "";
					
					// Extended properties

					foreach (ExtendedProperty source in sourceIndexedView.ExtendedProperties)
					{
						ExtendedProperty	destination = new ExtendedProperty(table, source.Name);
	
						table.ExtendedProperties.Add(destination);

						// A null source value is replaced by
						// SmoScriptingManager.cNullExtendedPropertyValue; the same rule is used
						// for column, index and trigger properties below.
						destination.Value = (source.Value == null) ? SmoScriptingManager.cNullExtendedPropertyValue :source.Value;
					}

					// Columns

					foreach (Column sourceColumn in sourceIndexedView.Columns)
					{
						Column	destinationColumn = new Column(table, sourceColumn.Name);

						// Each column is added to the table before its properties are set;
						// indexes, indexed columns, triggers and extended properties follow the
						// same order.
						table.Columns.Add(destinationColumn);

						destinationColumn.RuleSchema			= sourceColumn.RuleSchema;
						destinationColumn.Rule					= sourceColumn.Rule;
						destinationColumn.DefaultSchema			= sourceColumn.DefaultSchema;
						destinationColumn.Default				= sourceColumn.Default;
					
						DataType	dataType = sourceColumn.DataType;
                    
                        // It is only in the case of direct articles on views that
                        // we convert based on the setting. This is not a possibility
                        // for a horizontal partition since the ArticleDestTranslator
                        // is not smart enough for it. When we get to the point that
                        // the translation actually comes from server to server,
                        // we'll need to rework this.

                        // We only want to convert isolated types. i.e. UDT must 
                        // be in it's own table, and possibly computed columns
                        // CAN NOT be in the table. This limitation is implicit
                        // in the way we build out the tables for an indexed
                        // view. If these are extended at all, this restriction
                        // will have to be addressed.

                        SqlServerSnapshotProvider.BaseArticleWrapper    dummy = (SqlServerSnapshotProvider.BaseArticleWrapper)
                                                                                articleScriptingBundle.article;

                        Replication.Article article = (Replication.Article)dummy;

                        // The base type conversion runs only when the article's SchemaOption has
                        // the UserDefinedTypesToBaseTypes bit set; otherwise the view column's
                        // data type is copied as it is.
                        if ((article.SchemaOption & CreationScriptOptions.UserDefinedTypesToBaseTypes) ==
                            CreationScriptOptions.UserDefinedTypesToBaseTypes)
                        {
                            dataType = ConvertUserDefinedDataTypeToBaseType(dataType);
                        }

						destinationColumn.DataType				= dataType;
						destinationColumn.Nullable				= sourceColumn.Nullable;
						destinationColumn.RowGuidCol			= sourceColumn.RowGuidCol;
						destinationColumn.Collation				= sourceColumn.Collation;

						// Extended properties

						foreach (ExtendedProperty source in sourceColumn.ExtendedProperties)
						{
							ExtendedProperty	destination = new ExtendedProperty(destinationColumn, source.Name);
		
							destinationColumn.ExtendedProperties.Add(destination);

							destination.Value = (source.Value == null) ? SmoScriptingManager.cNullExtendedPropertyValue : source.Value;
						}
					}

					// Indexes

					foreach (Management.Smo.Index sourceIndex in sourceIndexedView.Indexes)
					{
						Management.Smo.Index	destinationIndex = new Management.Smo.Index(table, sourceIndex.Name);

						table.Indexes.Add(destinationIndex);

						destinationIndex.IsClustered = sourceIndex.IsClustered;

						// A clustered index's filegroup also becomes the table's filegroup.
						if (destinationIndex.IsClustered)
						{
							table.FileGroup = sourceIndex.FileGroup;
						}

						foreach (IndexedColumn sourceIndexedColumn in sourceIndex.IndexedColumns)
						{
							IndexedColumn	destinationIndexedColumn = new IndexedColumn(destinationIndex, sourceIndexedColumn.Name);

							destinationIndex.IndexedColumns.Add(destinationIndexedColumn);

							destinationIndexedColumn.Descending = sourceIndexedColumn.Descending;
						}

						destinationIndex.IndexKeyType = sourceIndex.IndexKeyType;
						destinationIndex.IsUnique = sourceIndex.IsUnique;
						destinationIndex.FileGroup = sourceIndex.FileGroup;

                        // Handle partition indexing here. Clone partition scheme information, and indexed
                        // view index information.

                        if ((((Replication.Article)((SqlServerSnapshotProvider.BaseArticleWrapper)articleScriptingBundle.article)).
                             SchemaOption & CreationScriptOptions.IndexPartitioningSchemes) ==
                                CreationScriptOptions.IndexPartitioningSchemes)
                        {
                            destinationIndex.PartitionScheme = sourceIndex.PartitionScheme;

                            // Only the parameter names are copied onto the destination index, in
                            // source order.
                            foreach (PartitionSchemeParameter source in sourceIndex.PartitionSchemeParameters)
                            {
                                PartitionSchemeParameter    destination = new PartitionSchemeParameter(destinationIndex, source.Name);

                                destinationIndex.PartitionSchemeParameters.Add(destination);
                            }
                        }

						destinationIndex.DisallowPageLocks = sourceIndex.DisallowPageLocks;
						destinationIndex.DisallowRowLocks = sourceIndex.DisallowRowLocks;
                        
                        // A fill factor of 0 is left unset on the destination index rather than
                        // copied.
                        if (sourceIndex.FillFactor != 0)
                        {
						    destinationIndex.FillFactor = sourceIndex.FillFactor;
                        }

						destinationIndex.NoAutomaticRecomputation = sourceIndex.NoAutomaticRecomputation;
						destinationIndex.PadIndex = sourceIndex.PadIndex;
        
                        // 2K5 specific options.

                        if (m_ArticleObjectCloner.ServerVersion.IsYukonPlus == true)
                        {
                            // These three options are copied only when the server version reports
                            // IsYukonPlus.
                            destinationIndex.CompactLargeObjects = sourceIndex.CompactLargeObjects;
                            destinationIndex.MaximumDegreeOfParallelism = sourceIndex.MaximumDegreeOfParallelism;
                            destinationIndex.OnlineIndexOperation = sourceIndex.OnlineIndexOperation;
                        }

						destinationIndex.IgnoreDuplicateKeys = sourceIndex.IgnoreDuplicateKeys;
						destinationIndex.SortInTempdb = sourceIndex.SortInTempdb;

						// Extended properties

						foreach (ExtendedProperty source in sourceIndex.ExtendedProperties)
						{
							ExtendedProperty	destination = new ExtendedProperty(destinationIndex, source.Name);
		
							destinationIndex.ExtendedProperties.Add(destination);

							destination.Value = (source.Value == null) ? SmoScriptingManager.cNullExtendedPropertyValue : source.Value;
						}
					}

                    // Statistics

                    foreach (Statistic sourceStatistic in sourceIndexedView.Statistics)
                    {
                        // Only statistics that are neither auto-created nor created with an index
                        // are copied. Their columns are added before the statistic is added to the
                        // table.
                        if (sourceStatistic.IsAutoCreated == false &&
                            sourceStatistic.IsFromIndexCreation == false)
                        {
                            Statistic       destinationStatistic = new Statistic(table, sourceStatistic.Name);

                            foreach (StatisticColumn sourceStatisticColumn in sourceStatistic.StatisticColumns)
                            {
                                StatisticColumn destinationStatisticColumn = new StatisticColumn(destinationStatistic,
                                                                                    sourceStatisticColumn.Name);

                                destinationStatistic.StatisticColumns.Add(destinationStatisticColumn);
                            }

                            table.Statistics.Add(destinationStatistic);
                        }
                    }

					// Triggers

					foreach (Trigger sourceTrigger in sourceIndexedView.Triggers)
					{
						// System triggers are skipped entirely.
						if (sourceTrigger.IsSystemObject == false)
						{
                            // An encrypted trigger is copied only when IsYukonPlus is true and it
                            // has an AssemblyName; an encrypted trigger with an empty AssemblyName
                            // is skipped on every server version.
                            if (sourceTrigger.IsEncrypted == true)
                            {
                                // Any encrypted trigger will be skipped for some versions
                                // of the SQL Server engine.

                                if (m_ArticleObjectCloner.ServerVersion.IsYukonPlus == false ||
                                    Utilities.IsEmptyString(sourceTrigger.AssemblyName) == true)
                                {
                                    continue;
                                }
                            }

							Trigger	destinationTrigger = new Trigger(table, sourceTrigger.Name);

							table.Triggers.Add(destinationTrigger);

                            // ANSI nulls and quoted identifier settings are copied only for
                            // triggers with no AssemblyName, or on any trigger when IsYukonPlus is
                            // false.
                            if (m_ArticleObjectCloner.ServerVersion.IsYukonPlus == false ||
                                Utilities.IsEmptyString(sourceTrigger.AssemblyName) == true)
                            {
							    destinationTrigger.AnsiNullsStatus = sourceTrigger.AnsiNullsStatus;
							    destinationTrigger.QuotedIdentifierStatus = sourceTrigger.QuotedIdentifierStatus;
                            }

							destinationTrigger.TextBody = sourceTrigger.TextBody;
							destinationTrigger.NotForReplication = sourceTrigger.NotForReplication;
							destinationTrigger.DeleteOrder = sourceTrigger.DeleteOrder;
							destinationTrigger.InsertOrder = sourceTrigger.InsertOrder;
							destinationTrigger.UpdateOrder = sourceTrigger.UpdateOrder;
							destinationTrigger.Delete = sourceTrigger.Delete;
							destinationTrigger.Insert = sourceTrigger.Insert;
							destinationTrigger.Update = sourceTrigger.Update;
							destinationTrigger.InsteadOf = sourceTrigger.InsteadOf;

                            // Assembly, class and method names are copied only when IsYukonPlus is
                            // true, whether or not they are empty.
                            if (m_ArticleObjectCloner.ServerVersion.IsYukonPlus == true)
                            {
                                destinationTrigger.AssemblyName = sourceTrigger.AssemblyName;
                                destinationTrigger.ClassName = sourceTrigger.ClassName;
                                destinationTrigger.MethodName = sourceTrigger.MethodName;
                            }

							foreach (ExtendedProperty source in sourceTrigger.ExtendedProperties)
							{
								ExtendedProperty	destination = new ExtendedProperty(destinationTrigger, source.Name);
			
								destinationTrigger.ExtendedProperties.Add(destination);

								destination.Value = (source.Value == null) ? SmoScriptingManager.cNullExtendedPropertyValue : source.Value;
							}
						}
					}

					// The bundle now holds the table and tree 0's scripter instead of the view.
					// For these bundles m_CurrentTreeIndex is not advanced, so they don't use up a
					// tree.
					articleScriptingBundle.smoObject = table;
					articleScriptingBundle.scripter	 = m_OriginalScripter;
				}
			}
		}
    }
}
