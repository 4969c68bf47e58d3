// Replacement for SMO (Microsoft.SqlServer.Management.Smo), written from the agent's calls:
// Server and Database, and Urn resolution.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
	public sealed class Server : SqlSmoObject
	{
		readonly ServerConnection m_ConnectionContext;
		readonly SmoCollection<Database> m_Databases;
		bool m_DefaultTextMode = true;

		public Server(ServerConnection serverConnection)
		{
			m_ConnectionContext = serverConnection;
			m_Databases = new SmoCollection<Database>(LoadDatabases);
		}

		public ServerConnection ConnectionContext { get { return m_ConnectionContext; } }
		public SmoCollection<Database> Databases { get { return m_Databases; } }

		// Scripting always builds headers from the object's properties and keeps bodies as stored.
		public bool DefaultTextMode { get { return m_DefaultTextMode; } set { m_DefaultTextMode = value; } }

		internal string Name
		{
			get { return m_ConnectionContext.ServerInstance ?? ""; }
		}

		internal override string UrnSegment
		{
			get { return Urn.Segment1("Server", Name); }
		}

		public bool Initialize(bool allProperties)
		{
			m_ConnectionContext.Connect();
			m_Databases.EnsureLoaded();
			return true;
		}

		// Server[@Name='s']/Database[@Name='d']/<Type>[@Name='n' and @Schema='s']/<SubType>[@Name='n']; the server name is not checked.
		public SqlSmoObject GetSmoObject(Urn urn)
		{
			List<Urn.Segment> segments = urn.Parse();
			if (segments.Count == 0 || string.Compare(segments[0].Type, "Server", StringComparison.OrdinalIgnoreCase) != 0)
			{
				throw new MissingObjectException("Urn does not start at the server: " + urn);
			}
			SqlSmoObject current = this;
			for (int i = 1; i < segments.Count; i++)
			{
				current = Child(current, segments[i]);
				if (current == null)
				{
					throw new MissingObjectException("The object " + urn + " does not exist on the server.");
				}
			}
			return current;
		}

		static SqlSmoObject Child(SqlSmoObject parent, Urn.Segment segment)
		{
			string name = segment.Get("Name");
			string schema = segment.Get("Schema");
			string type = segment.Type;
			if (name == null)
			{
				return null;
			}
			Server server = parent as Server;
			if (server != null)
			{
				return type == "Database" ? server.Databases[name] : null;
			}
			Database database = parent as Database;
			if (database != null)
			{
				return database.Find(type, name, schema);
			}
			TableViewBase tableView = parent as TableViewBase;
			if (tableView != null)
			{
				Table table = parent as Table;
				switch (type)
				{
					case "Column": return tableView.Columns[name];
					case "Index": return tableView.Indexes[name];
					case "Trigger": return tableView.Triggers[name];
					case "Statistic": return tableView.Statistics[name];
					case "ExtendedProperty": return tableView.ExtendedProperties[name];
					case "ForeignKey": return table == null ? null : table.ForeignKeys[name];
					case "Check": return table == null ? null : table.Checks[name];
				}
			}
			return null;
		}

		void LoadDatabases()
		{
			DataTable rows = m_ConnectionContext.ExecuteQuery(null, Catalog.DatabasesQuery);
			foreach (DataRow row in rows.Rows)
			{
				m_Databases.AddLoaded(new Database(this, (string)row["name"]));
			}
		}
	}

	public sealed class Database : ScriptNameObjectBase
	{
		internal readonly Catalog Catalog;
		readonly TableCollection m_Tables;
		readonly SmoCollection<View> m_Views;
		readonly SmoCollection<StoredProcedure> m_StoredProcedures;
		readonly UserDefinedFunctionCollection m_UserDefinedFunctions;
		readonly SmoCollection<UserDefinedAggregate> m_UserDefinedAggregates;
		readonly SmoCollection<Default> m_Defaults;
		readonly SmoCollection<Rule> m_Rules;
		readonly UserDefinedDataTypeCollection m_UserDefinedDataTypes;
		readonly SmoCollection<UserDefinedType> m_UserDefinedTypes;
		readonly SmoCollection<XmlSchemaCollection> m_XmlSchemaCollections;
		readonly SmoCollection<SqlAssembly> m_Assemblies;
		readonly SmoCollection<PartitionScheme> m_PartitionSchemes;
		readonly SmoCollection<PartitionFunction> m_PartitionFunctions;
		readonly SmoCollection<FullTextCatalog> m_FullTextCatalogs;
		readonly SmoCollection<User> m_Users;

		internal Database(Server server, string name)
			: base(server, name)
		{
			Catalog = new Catalog(this);
			Action objects = Catalog.LoadObjects;
			m_Tables = new TableCollection(objects);
			m_Views = new SmoCollection<View>(objects);
			m_StoredProcedures = new SmoCollection<StoredProcedure>(objects);
			m_UserDefinedFunctions = new UserDefinedFunctionCollection(objects);
			m_UserDefinedAggregates = new SmoCollection<UserDefinedAggregate>(objects);
			m_Defaults = new SmoCollection<Default>(objects);
			m_Rules = new SmoCollection<Rule>(objects);
			m_UserDefinedDataTypes = new UserDefinedDataTypeCollection(Catalog.LoadUserDefinedDataTypes);
			m_UserDefinedTypes = new SmoCollection<UserDefinedType>(Catalog.LoadUserDefinedTypes);
			m_XmlSchemaCollections = new SmoCollection<XmlSchemaCollection>(Catalog.LoadXmlSchemaCollections);
			m_Assemblies = new SmoCollection<SqlAssembly>(Catalog.LoadAssemblies);
			m_PartitionSchemes = new SmoCollection<PartitionScheme>(Catalog.LoadPartitionSchemes);
			m_PartitionFunctions = new SmoCollection<PartitionFunction>(Catalog.LoadPartitionFunctions);
			m_FullTextCatalogs = new SmoCollection<FullTextCatalog>(Catalog.LoadFullTextCatalogs);
			m_Users = new SmoCollection<User>(Catalog.LoadUsers);
		}

		internal Server Server { get { return (Server)m_Parent; } }

		public TableCollection Tables { get { return m_Tables; } }
		internal SmoCollection<View> Views { get { return m_Views; } }
		internal SmoCollection<StoredProcedure> StoredProcedures { get { return m_StoredProcedures; } }
		public UserDefinedFunctionCollection UserDefinedFunctions { get { return m_UserDefinedFunctions; } }
		internal SmoCollection<UserDefinedAggregate> UserDefinedAggregates { get { return m_UserDefinedAggregates; } }
		public SmoCollection<Default> Defaults { get { return m_Defaults; } }
		public SmoCollection<Rule> Rules { get { return m_Rules; } }
		public UserDefinedDataTypeCollection UserDefinedDataTypes { get { return m_UserDefinedDataTypes; } }
		public SmoCollection<UserDefinedType> UserDefinedTypes { get { return m_UserDefinedTypes; } }
		public SmoCollection<XmlSchemaCollection> XmlSchemaCollections { get { return m_XmlSchemaCollections; } }
		public SmoCollection<SqlAssembly> Assemblies { get { return m_Assemblies; } }
		public SmoCollection<PartitionScheme> PartitionSchemes { get { return m_PartitionSchemes; } }
		public SmoCollection<PartitionFunction> PartitionFunctions { get { return m_PartitionFunctions; } }
		public SmoCollection<FullTextCatalog> FullTextCatalogs { get { return m_FullTextCatalogs; } }
		internal SmoCollection<User> Users { get { return m_Users; } }

		// Loads the objects of a kind (and, for the schema objects, their columns, keys, indexes and triggers) in bulk.
		public void PrefetchObjects(Type objectType, bool prefetchAllProperties)
		{
			// This stub ignores prefetchAllProperties, unlike SMO, where it decides whether all
			// properties of the objects are fetched. Any type other than User and
			// UserDefinedDataType runs the same bulk load of the catalog.
			if (objectType == typeof(User))
			{
				m_Users.EnsureLoaded();
			}
			else if (objectType == typeof(UserDefinedDataType))
			{
				m_UserDefinedDataTypes.EnsureLoaded();
			}
			else
			{
				Catalog.LoadObjects();
			}
		}

		internal SqlSmoObject Find(string type, string name, string schema)
		{
			switch (type)
			{
				case "Table": return schema == null ? m_Tables[name] : m_Tables[name, schema];
				case "View": return schema == null ? m_Views[name] : m_Views[name, schema];
				case "StoredProcedure": return schema == null ? m_StoredProcedures[name] : m_StoredProcedures[name, schema];
				case "UserDefinedFunction": return schema == null ? m_UserDefinedFunctions[name] : m_UserDefinedFunctions[name, schema];
				case "UserDefinedAggregate": return schema == null ? m_UserDefinedAggregates[name] : m_UserDefinedAggregates[name, schema];
				case "Default": return schema == null ? m_Defaults[name] : m_Defaults[name, schema];
				case "Rule": return schema == null ? m_Rules[name] : m_Rules[name, schema];
				case "UserDefinedDataType": return schema == null ? m_UserDefinedDataTypes[name] : m_UserDefinedDataTypes[name, schema];
				case "UserDefinedType": return schema == null ? m_UserDefinedTypes[name] : m_UserDefinedTypes[name, schema];
				case "XmlSchemaCollection": return schema == null ? m_XmlSchemaCollections[name] : m_XmlSchemaCollections[name, schema];
				case "SqlAssembly": return m_Assemblies[name];
				case "PartitionScheme": return m_PartitionSchemes[name];
				case "PartitionFunction": return m_PartitionFunctions[name];
				case "FullTextCatalog": return m_FullTextCatalogs[name];
				case "User": return m_Users[name];
			}
			return null;
		}
	}
}
