// Replacement for SMO (Microsoft.SqlServer.Management.Smo), written from the agent's calls:
// Scripter, its options, and dependency ordering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
	public sealed class ScriptingOptions
	{
		string m_FileName = "";

		public string FileName { get { return m_FileName; } set { m_FileName = value ?? ""; } }
		public SqlServerVersion TargetServerVersion { get; set; } = SqlServerVersion.Version90;
		public bool AnsiPadding { get; set; }
		public bool AppendToFile { get; set; }
		public bool Bindings { get; set; }
		public bool ConvertUserDefinedDataTypesToBaseType { get; set; }
		public bool DriAll { get; set; }
		public bool DriAllKeys { get; set; }
		public bool DriDefaults { get; set; }
		public bool DriIncludeSystemNames { get; set; }
		public bool DriIndexes { get; set; }
		public bool DriPrimaryKey { get; set; }
		public bool ExtendedProperties { get; set; }
		public bool FullTextCatalogs { get; set; }
		public bool FullTextIndexes { get; set; }
		public bool NoAssemblies { get; set; }
		public bool NoCollation { get; set; }
		public bool NoFileGroup { get; set; }
		public bool NoIdentities { get; set; }
		public bool NoIndexPartitioningSchemes { get; set; }
		public bool NoTablePartitioningSchemes { get; set; }
		public bool NoXmlNamespaces { get; set; }
		public bool NonClusteredIndexes { get; set; }
		public bool Permissions { get; set; }
		public bool SchemaQualify { get; set; } = true;
		public bool SchemaQualifyForeignKeysReferences { get; set; }
		public bool ScriptDrops { get; set; }
		public bool Triggers { get; set; }
		public bool WithDependencies { get; set; }

		public void SetTargetServerVersion(ServerVersion version)
		{
			TargetServerVersion = version.Major <= 7 ? SqlServerVersion.Version70 : version.Major == 8 ? SqlServerVersion.Version80 : SqlServerVersion.Version90;
		}
	}

	// The objects handed to DiscoverDependencies with what each one references, transitively.
	public sealed class DependencyTree
	{
		internal readonly List<SqlSmoObject> Roots = new List<SqlSmoObject>();
		internal readonly Dictionary<SqlSmoObject, List<SqlSmoObject>> References = new Dictionary<SqlSmoObject, List<SqlSmoObject>>();
	}

	// The Urns of a DependencyTree's objects, each after everything it references.
	public sealed class DependencyCollection : ArrayList
	{
	}

	public sealed class Scripter
	{
		readonly Server m_Server;
		readonly ScriptingOptions m_Options = new ScriptingOptions();

		public Scripter(Server server)
		{
			m_Server = server;
		}

		public ScriptingOptions Options { get { return m_Options; } }

		// The catalog is loaded in bulk anyway (Database.PrefetchObjects); kept for the callers.
		public bool PrefetchObjects { get; set; }

		// Scripts the objects in order; batches go to Options.FileName (Unicode, GO after each) when it is set, and are returned.
		public StringCollection ScriptWithList(SqlSmoObject[] objects)
		{
			StringCollection batches = new StringCollection();
			ScriptWriter writer = new ScriptWriter(m_Options, batches);
			foreach (SqlSmoObject smoObject in objects)
			{
				if (smoObject != null && !smoObject.IgnoreForScripting)
				{
					writer.Script(smoObject);
				}
			}
			if (m_Options.FileName.Length != 0)
			{
				using (StreamWriter file = new StreamWriter(m_Options.FileName, m_Options.AppendToFile, Encoding.Unicode))
				{
					foreach (string batch in batches)
					{
						file.Write(batch);
						file.Write("\r\nGO\r\n");
					}
				}
			}
			return batches;
		}

		public DependencyTree DiscoverDependencies(SqlSmoObject[] objects, bool parents)
		{
			DependencyTree tree = new DependencyTree();
			Queue<SqlSmoObject> pending = new Queue<SqlSmoObject>();
			foreach (SqlSmoObject smoObject in objects)
			{
				if (smoObject != null)
				{
					tree.Roots.Add(smoObject);
					pending.Enqueue(smoObject);
				}
			}
			while (pending.Count > 0)
			{
				SqlSmoObject current = pending.Dequeue();
				if (tree.References.ContainsKey(current))
				{
					continue;
				}
				// With parents false, this stub records each object with an empty reference list
				// and discovers nothing more. SMO instead discovers the objects that depend on the
				// given ones.
				List<SqlSmoObject> references = parents ? Dependencies.Of(current) : new List<SqlSmoObject>();
				tree.References[current] = references;
				foreach (SqlSmoObject reference in references)
				{
					pending.Enqueue(reference);
				}
			}
			return tree;
		}

		public DependencyCollection WalkDependencies(DependencyTree tree)
		{
			DependencyCollection result = new DependencyCollection();
			HashSet<SqlSmoObject> done = new HashSet<SqlSmoObject>();
			HashSet<SqlSmoObject> visiting = new HashSet<SqlSmoObject>();
			foreach (SqlSmoObject root in tree.Roots)
			{
				Visit(tree, root, done, visiting, result);
			}
			return result;
		}

		static void Visit(DependencyTree tree, SqlSmoObject smoObject, HashSet<SqlSmoObject> done, HashSet<SqlSmoObject> visiting, DependencyCollection result)
		{
			if (done.Contains(smoObject) || !visiting.Add(smoObject))
			{
				return;
			}
			List<SqlSmoObject> references;
			if (tree.References.TryGetValue(smoObject, out references))
			{
				foreach (SqlSmoObject reference in references)
				{
					Visit(tree, reference, done, visiting, result);
				}
			}
			visiting.Remove(smoObject);
			done.Add(smoObject);
			// The collection gets the bare Urn, whereas SMO's DependencyCollection holds
			// DependencyCollectionNode items that carry the Urn.
			result.Add(smoObject.Urn);
		}
	}

	// What an object needs to exist before it: referenced tables (foreign keys), the types of its columns and
	// parameters, and the objects its module text uses (sys.sql_dependencies).
	internal static class Dependencies
	{
		internal static List<SqlSmoObject> Of(SqlSmoObject smoObject)
		{
			List<SqlSmoObject> result = new List<SqlSmoObject>();
			Database database = smoObject.OwningDatabase;
			if (database == null)
			{
				return result;
			}
			Table table = smoObject as Table;
			if (table != null)
			{
				foreach (ForeignKey key in table.ForeignKeys)
				{
					Table referenced = database.Tables[key.ReferencedTable, key.ReferencedTableSchema];
					if (referenced != null && referenced != table)
					{
						Add(result, referenced);
					}
				}
			}
			TableViewBase tableView = smoObject as TableViewBase;
			if (tableView != null)
			{
				foreach (Column column in tableView.Columns)
				{
					AddType(result, database, column.DataType);
				}
			}
			IEnumerable parameters = smoObject is StoredProcedure ? ((StoredProcedure)smoObject).Parameters
				: smoObject is UserDefinedFunction ? ((UserDefinedFunction)smoObject).Parameters
				: smoObject is UserDefinedAggregate ? (IEnumerable)((UserDefinedAggregate)smoObject).Parameters : null;
			if (parameters != null)
			{
				foreach (ParameterBase parameter in parameters)
				{
					AddType(result, database, parameter.DataType);
				}
			}
			int id = tableView != null ? tableView.ID : smoObject is ModuleObjectBase ? ((ModuleObjectBase)smoObject).ID : 0;
			if (id != 0)
			{
				foreach (int referencedId in database.Catalog.DependenciesOf(id))
				{
					SqlSmoObject referenced = database.Catalog.ObjectById(referencedId);
					if (referenced != null && referenced != smoObject && (referenced is TableViewBase || referenced is ModuleObjectBase))
					{
						Add(result, referenced);
					}
				}
			}
			return result;
		}

		static void AddType(List<SqlSmoObject> result, Database database, DataType type)
		{
			if (type == null || string.Compare(type.Schema, "sys", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return;
			}
			switch (type.SqlDataType)
			{
				case SqlDataType.UserDefinedDataType:
					Add(result, database.UserDefinedDataTypes[type.Name, type.Schema]);
					break;
				case SqlDataType.UserDefinedType:
					Add(result, database.UserDefinedTypes[type.Name, type.Schema]);
					break;
				case SqlDataType.Xml:
					if (type.Name.Length != 0)
					{
						Add(result, database.XmlSchemaCollections[type.Name, type.Schema]);
					}
					break;
			}
		}

		static void Add(List<SqlSmoObject> result, SqlSmoObject smoObject)
		{
			if (smoObject != null && !result.Contains(smoObject))
			{
				result.Add(smoObject);
			}
		}
	}
}
