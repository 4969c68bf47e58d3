// Replacement for SMO (Microsoft.SqlServer.Management.Smo), written from the agent's calls:
// loads a database's objects through fixed SQL Server 2005 catalog queries (sys.*), each kind in bulk.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace Microsoft.SqlServer.Management.Smo
{
	internal sealed class Catalog
	{
		internal const string DatabasesQuery = "SELECT name, database_id FROM sys.databases";

		internal const string TablesQuery =
			"SELECT t.object_id, t.name, SCHEMA_NAME(t.schema_id) AS schema_name, t.uses_ansi_nulls, " +
			"CAST(OBJECTPROPERTY(t.object_id, N'IsQuotedIdentOn') AS bit) AS uses_quoted_identifier, " +
			"ds.name AS data_space, ds.type AS data_space_type, lob.name AS lob_data_space " +
			"FROM sys.tables t LEFT JOIN sys.indexes i ON i.object_id = t.object_id AND i.index_id < 2 " +
			"LEFT JOIN sys.data_spaces ds ON ds.data_space_id = i.data_space_id " +
			"LEFT JOIN sys.data_spaces lob ON lob.data_space_id = t.lob_data_space_id " +
			"WHERE t.is_ms_shipped = 0";

		/// <summary>
		/// Rows with is_ms_shipped = 1 are dropped, so system views and procedures never reach
		/// these collections. SMO's Views and StoredProcedures collections also list them, with
		/// IsSystemObject set to true.
		/// </summary>
		internal const string ModulesQuery =
			"SELECT o.object_id, o.name, SCHEMA_NAME(o.schema_id) AS schema_name, o.type, m.definition, " +
			"ISNULL(m.uses_ansi_nulls, 1) AS uses_ansi_nulls, ISNULL(m.uses_quoted_identifier, 1) AS uses_quoted_identifier, " +
			"ISNULL(m.is_schema_bound, 0) AS is_schema_bound, a.name AS assembly_name, am.assembly_class, am.assembly_method " +
			"FROM sys.objects o LEFT JOIN sys.sql_modules m ON m.object_id = o.object_id " +
			"LEFT JOIN sys.assembly_modules am ON am.object_id = o.object_id " +
			"LEFT JOIN sys.assemblies a ON a.assembly_id = am.assembly_id " +
			"WHERE o.is_ms_shipped = 0 AND (o.type IN ('V', 'P', 'PC', 'FN', 'IF', 'TF', 'FS', 'FT', 'AF', 'R') OR (o.type = 'D' AND o.parent_object_id = 0))";

		internal const string ColumnsQuery =
			"SELECT c.object_id, c.column_id, c.name, t.name AS type_name, SCHEMA_NAME(t.schema_id) AS type_schema, " +
			"t.is_user_defined, t.is_assembly_type, TYPE_NAME(c.system_type_id) AS system_type_name, c.max_length, c.precision, c.scale, " +
			"c.is_nullable, c.is_identity, c.is_rowguidcol, c.is_computed, c.is_ansi_padded, c.collation_name, " +
			"CAST(ic.seed_value AS bigint) AS seed_value, CAST(ic.increment_value AS bigint) AS increment_value, " +
			"ic.is_not_for_replication, cc.definition AS computed_definition, cc.is_persisted, " +
			"dc.name AS default_constraint_name, dc.definition AS default_constraint_definition, dc.is_system_named AS default_constraint_is_system_named, " +
			"dc.object_id AS default_constraint_id, dfo.name AS default_name, SCHEMA_NAME(dfo.schema_id) AS default_schema, " +
			"ro.name AS rule_name, SCHEMA_NAME(ro.schema_id) AS rule_schema, xc.name AS xml_collection_name, SCHEMA_NAME(xc.schema_id) AS xml_collection_schema " +
			"FROM sys.columns c JOIN sys.objects o ON o.object_id = c.object_id JOIN sys.types t ON t.user_type_id = c.user_type_id " +
			"LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id " +
			"LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id " +
			"LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id " +
			"LEFT JOIN sys.objects dfo ON dfo.object_id = c.default_object_id AND dfo.parent_object_id = 0 " +
			"LEFT JOIN sys.objects ro ON ro.object_id = c.rule_object_id " +
			"LEFT JOIN sys.xml_schema_collections xc ON xc.xml_collection_id = c.xml_collection_id AND c.xml_collection_id <> 0 " +
			"WHERE o.is_ms_shipped = 0 AND o.type IN ('U', 'V', 'TF', 'IF', 'FT') ORDER BY c.object_id, c.column_id";

		internal const string ParametersQuery =
			"SELECT p.object_id, p.parameter_id, p.name, t.name AS type_name, SCHEMA_NAME(t.schema_id) AS type_schema, " +
			"t.is_user_defined, t.is_assembly_type, TYPE_NAME(p.system_type_id) AS system_type_name, p.max_length, p.precision, p.scale, p.is_output, " +
			"xc.name AS xml_collection_name, SCHEMA_NAME(xc.schema_id) AS xml_collection_schema " +
			"FROM sys.parameters p JOIN sys.objects o ON o.object_id = p.object_id JOIN sys.types t ON t.user_type_id = p.user_type_id " +
			"LEFT JOIN sys.xml_schema_collections xc ON xc.xml_collection_id = p.xml_collection_id AND p.xml_collection_id <> 0 " +
			"WHERE o.is_ms_shipped = 0 ORDER BY p.object_id, p.parameter_id";

		/// <summary>
		/// Only index types 1 and 2 are read, so XML indexes never appear under a table or view.
		/// SMO's Indexes collection also holds them, with IsXmlIndex set.
		/// </summary>
		internal const string IndexesQuery =
			"SELECT i.object_id, i.index_id, i.name, i.type, i.is_unique, i.is_primary_key, i.is_unique_constraint, i.ignore_dup_key, " +
			"i.fill_factor, i.is_padded, i.allow_row_locks, i.allow_page_locks, ds.name AS data_space, ds.type AS data_space_type, " +
			"ISNULL(s.no_recompute, 0) AS no_recompute, ISNULL(kc.is_system_named, 0) AS is_system_named, kc.object_id AS constraint_id " +
			"FROM sys.indexes i JOIN sys.objects o ON o.object_id = i.object_id " +
			"LEFT JOIN sys.data_spaces ds ON ds.data_space_id = i.data_space_id " +
			"LEFT JOIN sys.stats s ON s.object_id = i.object_id AND s.stats_id = i.index_id " +
			"LEFT JOIN sys.key_constraints kc ON kc.parent_object_id = i.object_id AND kc.unique_index_id = i.index_id " +
			"WHERE o.is_ms_shipped = 0 AND o.type IN ('U', 'V') AND i.type IN (1, 2) AND i.is_hypothetical = 0 ORDER BY i.object_id, i.index_id";

		internal const string IndexColumnsQuery =
			"SELECT ic.object_id, ic.index_id, c.name, ic.key_ordinal, ic.partition_ordinal, ic.is_descending_key, ic.is_included_column " +
			"FROM sys.index_columns ic JOIN sys.objects o ON o.object_id = ic.object_id " +
			"JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
			"WHERE o.is_ms_shipped = 0 AND o.type IN ('U', 'V') ORDER BY ic.object_id, ic.index_id, ic.key_ordinal, ic.index_column_id";

		internal const string ForeignKeysQuery =
			"SELECT fk.object_id, fk.name, fk.parent_object_id, ro.name AS referenced_table, SCHEMA_NAME(ro.schema_id) AS referenced_schema, " +
			"ki.name AS referenced_key, fk.delete_referential_action, fk.update_referential_action, fk.is_not_for_replication, " +
			"fk.is_not_trusted, fk.is_disabled, fk.is_system_named " +
			"FROM sys.foreign_keys fk JOIN sys.objects ro ON ro.object_id = fk.referenced_object_id " +
			"LEFT JOIN sys.indexes ki ON ki.object_id = fk.referenced_object_id AND ki.index_id = fk.key_index_id " +
			"WHERE fk.is_ms_shipped = 0";

		internal const string ForeignKeyColumnsQuery =
			"SELECT fkc.constraint_object_id, pc.name AS column_name, rc.name AS referenced_column_name " +
			"FROM sys.foreign_key_columns fkc JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id " +
			"JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id " +
			"ORDER BY fkc.constraint_object_id, fkc.constraint_column_id";

		internal const string ChecksQuery =
			"SELECT cc.object_id, cc.name, cc.parent_object_id, cc.definition, cc.is_not_for_replication, cc.is_not_trusted, " +
			"cc.is_disabled, cc.is_system_named FROM sys.check_constraints cc WHERE cc.is_ms_shipped = 0";

		internal const string TriggersQuery =
			"SELECT tr.object_id, tr.name, tr.parent_id, tr.is_disabled, tr.is_instead_of_trigger, tr.is_not_for_replication, tr.is_ms_shipped, " +
			"m.definition, ISNULL(m.uses_ansi_nulls, 1) AS uses_ansi_nulls, ISNULL(m.uses_quoted_identifier, 1) AS uses_quoted_identifier, " +
			"a.name AS assembly_name, am.assembly_class, am.assembly_method, " +
			"CAST(OBJECTPROPERTY(tr.object_id, N'IsEncrypted') AS bit) AS is_encrypted, " +
			"CAST(OBJECTPROPERTY(tr.object_id, N'ExecIsInsertTrigger') AS bit) AS is_insert, " +
			"CAST(OBJECTPROPERTY(tr.object_id, N'ExecIsUpdateTrigger') AS bit) AS is_update, " +
			"CAST(OBJECTPROPERTY(tr.object_id, N'ExecIsDeleteTrigger') AS bit) AS is_delete, " +
			"CASE WHEN OBJECTPROPERTY(tr.object_id, N'ExecIsFirstInsertTrigger') = 1 THEN 1 WHEN OBJECTPROPERTY(tr.object_id, N'ExecIsLastInsertTrigger') = 1 THEN 2 ELSE 0 END AS insert_order, " +
			"CASE WHEN OBJECTPROPERTY(tr.object_id, N'ExecIsFirstUpdateTrigger') = 1 THEN 1 WHEN OBJECTPROPERTY(tr.object_id, N'ExecIsLastUpdateTrigger') = 1 THEN 2 ELSE 0 END AS update_order, " +
			"CASE WHEN OBJECTPROPERTY(tr.object_id, N'ExecIsFirstDeleteTrigger') = 1 THEN 1 WHEN OBJECTPROPERTY(tr.object_id, N'ExecIsLastDeleteTrigger') = 1 THEN 2 ELSE 0 END AS delete_order " +
			"FROM sys.triggers tr LEFT JOIN sys.sql_modules m ON m.object_id = tr.object_id " +
			"LEFT JOIN sys.assembly_modules am ON am.object_id = tr.object_id LEFT JOIN sys.assemblies a ON a.assembly_id = am.assembly_id " +
			"WHERE tr.parent_class = 1";

		internal const string StatisticsQuery =
			"SELECT s.object_id, s.stats_id, s.name, s.auto_created, s.no_recompute, " +
			"CAST(CASE WHEN i.index_id IS NULL THEN 0 ELSE 1 END AS bit) AS from_index " +
			"FROM sys.stats s JOIN sys.objects o ON o.object_id = s.object_id " +
			"LEFT JOIN sys.indexes i ON i.object_id = s.object_id AND i.index_id = s.stats_id " +
			"WHERE o.is_ms_shipped = 0 AND o.type IN ('U', 'V')";

		internal const string StatisticColumnsQuery =
			"SELECT sc.object_id, sc.stats_id, c.name FROM sys.stats_columns sc JOIN sys.objects o ON o.object_id = sc.object_id " +
			"JOIN sys.columns c ON c.object_id = sc.object_id AND c.column_id = sc.column_id " +
			"WHERE o.is_ms_shipped = 0 AND o.type IN ('U', 'V') ORDER BY sc.object_id, sc.stats_id, sc.stats_column_id";

		internal const string ExtendedPropertiesQuery =
			"SELECT ep.class, ep.major_id, ep.minor_id, ep.name, CAST(ep.value AS nvarchar(4000)) AS value, " +
			"CAST(SQL_VARIANT_PROPERTY(ep.value, 'BaseType') AS nvarchar(128)) AS value_type FROM sys.extended_properties ep " +
			"WHERE ep.class IN (1, 2, 7) ORDER BY ep.class, ep.major_id, ep.minor_id, ep.name";

		internal const string FullTextIndexesQuery =
			"SELECT fi.object_id, ki.name AS unique_index_name, fc.name AS catalog_name, fi.change_tracking_state_desc " +
			"FROM sys.fulltext_indexes fi JOIN sys.indexes ki ON ki.object_id = fi.object_id AND ki.index_id = fi.unique_index_id " +
			"JOIN sys.fulltext_catalogs fc ON fc.fulltext_catalog_id = fi.fulltext_catalog_id";

		internal const string FullTextIndexColumnsQuery =
			"SELECT fic.object_id, c.name, fic.language_id FROM sys.fulltext_index_columns fic " +
			"JOIN sys.columns c ON c.object_id = fic.object_id AND c.column_id = fic.column_id ORDER BY fic.object_id, fic.column_id";

		internal const string UserDefinedDataTypesQuery =
			"SELECT t.user_type_id, t.name, SCHEMA_NAME(t.schema_id) AS schema_name, TYPE_NAME(t.system_type_id) AS system_type_name, " +
			"t.max_length, t.precision, t.scale, t.is_nullable, dfo.name AS default_name, SCHEMA_NAME(dfo.schema_id) AS default_schema, " +
			"ro.name AS rule_name, SCHEMA_NAME(ro.schema_id) AS rule_schema " +
			"FROM sys.types t LEFT JOIN sys.objects dfo ON dfo.object_id = t.default_object_id LEFT JOIN sys.objects ro ON ro.object_id = t.rule_object_id " +
			"WHERE t.is_user_defined = 1 AND t.is_assembly_type = 0";

		internal const string UserDefinedTypesQuery =
			"SELECT at.user_type_id, at.name, SCHEMA_NAME(at.schema_id) AS schema_name, a.name AS assembly_name, at.assembly_class " +
			"FROM sys.assembly_types at JOIN sys.assemblies a ON a.assembly_id = at.assembly_id";

		internal const string XmlSchemaCollectionsQuery =
			"SELECT xml_collection_id, name, SCHEMA_NAME(schema_id) AS schema_name FROM sys.xml_schema_collections WHERE schema_id <> SCHEMA_ID(N'sys')";

		internal const string AssembliesQuery = "SELECT assembly_id, name, permission_set_desc FROM sys.assemblies WHERE is_user_defined = 1";

		internal const string PartitionSchemesQuery =
			"SELECT ps.data_space_id, ps.name, pf.name AS function_name FROM sys.partition_schemes ps JOIN sys.partition_functions pf ON pf.function_id = ps.function_id";

		internal const string PartitionFunctionsQuery = "SELECT function_id, name FROM sys.partition_functions";

		internal const string FullTextCatalogsQuery = "SELECT fulltext_catalog_id, name, path, is_default, is_accent_sensitivity_on FROM sys.fulltext_catalogs";

		internal const string UsersQuery = "SELECT principal_id, name FROM sys.database_principals WHERE type IN ('S', 'U', 'G')";

		internal const string DependenciesQuery =
			"SELECT DISTINCT d.object_id, d.referenced_major_id FROM sys.sql_dependencies d WHERE d.class IN (0, 1) AND d.object_id <> d.referenced_major_id";

		internal const string PermissionsQuery =
			"SELECT p.major_id, p.permission_name, p.state, USER_NAME(p.grantee_principal_id) AS grantee FROM sys.database_permissions p " +
			"WHERE p.class = 1 AND p.minor_id = 0 ORDER BY p.major_id, p.permission_name";

		readonly Database m_Database;
		readonly Dictionary<int, SqlSmoObject> m_ObjectsById = new Dictionary<int, SqlSmoObject>();
		bool m_ObjectsLoaded;
		Dictionary<int, List<int>> m_Dependencies;
		Dictionary<int, List<string>> m_Permissions;

		internal Catalog(Database database)
		{
			m_Database = database;
		}

		DataTable Query(string text, params SqlParameter[] parameters)
		{
			return m_Database.Server.ConnectionContext.ExecuteQuery(m_Database.Name, text, parameters);
		}

		internal SqlSmoObject ObjectById(int id)
		{
			SqlSmoObject found;
			return m_ObjectsById.TryGetValue(id, out found) ? found : null;
		}

		T Owner<T>(DataRow row, string column) where T : SqlSmoObject
		{
			SqlSmoObject found;
			return m_ObjectsById.TryGetValue(Convert.ToInt32(row[column]), out found) ? found as T : null;
		}

		static string Str(DataRow row, string column)
		{
			return row.IsNull(column) ? "" : Convert.ToString(row[column]);
		}

		static bool Bool(DataRow row, string column)
		{
			return !row.IsNull(column) && Convert.ToBoolean(row[column]);
		}

		static int Int(DataRow row, string column)
		{
			return row.IsNull(column) ? 0 : Convert.ToInt32(row[column]);
		}

		// Tables, views, procedures, functions, aggregates, defaults and rules with everything under them.
		internal void LoadObjects()
		{
			if (m_ObjectsLoaded)
			{
				return;
			}
			m_ObjectsLoaded = true;
			foreach (DataRow row in Query(TablesQuery).Rows)
			{
				Table table = new Table(m_Database, Str(row, "name"), Str(row, "schema_name"), true);
				table.ID = Int(row, "object_id");
				table.m_AnsiNullsStatus = Bool(row, "uses_ansi_nulls");
				table.m_QuotedIdentifierStatus = Bool(row, "uses_quoted_identifier");
				if (Str(row, "data_space_type").Trim() == "PS")
				{
					table.PartitionScheme = Str(row, "data_space");
				}
				else
				{
					table.FileGroup = Str(row, "data_space");
				}
				table.TextFileGroup = Str(row, "lob_data_space");
				m_ObjectsById[table.ID] = table;
				m_Database.Tables.AddLoaded(table);
			}
			foreach (DataRow row in Query(ModulesQuery).Rows)
			{
				LoadModule(row);
			}
			foreach (DataRow row in Query(ColumnsQuery).Rows)
			{
				LoadColumn(row);
			}
			foreach (DataRow row in Query(ParametersQuery).Rows)
			{
				LoadParameter(row);
			}
			Dictionary<string, Index> indexes = new Dictionary<string, Index>();
			foreach (DataRow row in Query(IndexesQuery).Rows)
			{
				TableViewBase parent = Owner<TableViewBase>(row, "object_id");
				if (parent == null)
				{
					continue;
				}
				Index index = new Index(parent, Str(row, "name"));
				index.ID = Int(row, "index_id");
				index.IsClustered = Int(row, "type") == 1;
				index.IsUnique = Bool(row, "is_unique");
				index.IndexKeyType = Bool(row, "is_primary_key") ? IndexKeyType.DriPrimaryKey : Bool(row, "is_unique_constraint") ? IndexKeyType.DriUniqueKey : IndexKeyType.None;
				index.IgnoreDuplicateKeys = Bool(row, "ignore_dup_key");
				index.FillFactor = (byte)Int(row, "fill_factor");
				index.PadIndex = Bool(row, "is_padded");
				index.DisallowRowLocks = !Bool(row, "allow_row_locks");
				index.DisallowPageLocks = !Bool(row, "allow_page_locks");
				index.NoAutomaticRecomputation = Bool(row, "no_recompute");
				index.IsSystemNamed = Bool(row, "is_system_named");
				if (Str(row, "data_space_type").Trim() == "PS")
				{
					index.PartitionScheme = Str(row, "data_space");
				}
				else
				{
					index.FileGroup = Str(row, "data_space");
				}
				parent.Indexes.AddLoaded(index);
				indexes[parent.ID + "/" + index.ID] = index;
				if (!row.IsNull("constraint_id"))
				{
					m_ObjectsById[Int(row, "constraint_id")] = index;
				}
			}
			foreach (DataRow row in Query(IndexColumnsQuery).Rows)
			{
				Index index;
				string name = Str(row, "name");
				bool key = Int(row, "key_ordinal") > 0;
				bool included = Bool(row, "is_included_column");
				if (indexes.TryGetValue(Int(row, "object_id") + "/" + Int(row, "index_id"), out index))
				{
					if (key || included)
					{
						IndexedColumn column = new IndexedColumn(index, name);
						column.Descending = Bool(row, "is_descending_key");
						column.IsIncluded = included;
						index.IndexedColumns.AddLoaded(column);
					}
					if (Int(row, "partition_ordinal") > 0)
					{
						index.PartitionSchemeParameters.AddLoaded(new PartitionSchemeParameter(index, name));
					}
				}
				Table table = Owner<Table>(row, "object_id");
				if (table != null && Int(row, "index_id") < 2 && Int(row, "partition_ordinal") > 0)
				{
					table.PartitionSchemeColumns.Add(name);
				}
			}
			Dictionary<int, ForeignKey> foreignKeys = new Dictionary<int, ForeignKey>();
			foreach (DataRow row in Query(ForeignKeysQuery).Rows)
			{
				Table table = Owner<Table>(row, "parent_object_id");
				if (table == null)
				{
					continue;
				}
				ForeignKey key = new ForeignKey(table, Str(row, "name"));
				key.m_ReferencedTable = Str(row, "referenced_table");
				key.m_ReferencedTableSchema = Str(row, "referenced_schema");
				key.m_ReferencedKey = Str(row, "referenced_key");
				key.m_DeleteAction = (ForeignKeyAction)Int(row, "delete_referential_action");
				key.m_UpdateAction = (ForeignKeyAction)Int(row, "update_referential_action");
				key.NotForReplication = Bool(row, "is_not_for_replication");
				key.IsChecked = !Bool(row, "is_not_trusted");
				key.IsEnabled = !Bool(row, "is_disabled");
				key.m_IsSystemNamed = Bool(row, "is_system_named");
				table.ForeignKeys.AddLoaded(key);
				foreignKeys[Int(row, "object_id")] = key;
				m_ObjectsById[Int(row, "object_id")] = key;
			}
			foreach (DataRow row in Query(ForeignKeyColumnsQuery).Rows)
			{
				ForeignKey key;
				if (foreignKeys.TryGetValue(Int(row, "constraint_object_id"), out key))
				{
					key.Columns.AddLoaded(new ForeignKeyColumn(key, Str(row, "column_name"), Str(row, "referenced_column_name")));
				}
			}
			foreach (DataRow row in Query(ChecksQuery).Rows)
			{
				Table table = Owner<Table>(row, "parent_object_id");
				if (table == null)
				{
					continue;
				}
				Check check = new Check(table, Str(row, "name"));
				check.Text = Str(row, "definition");
				check.NotForReplication = Bool(row, "is_not_for_replication");
				check.IsChecked = !Bool(row, "is_not_trusted");
				check.IsEnabled = !Bool(row, "is_disabled");
				check.IsSystemNamed = Bool(row, "is_system_named");
				table.Checks.AddLoaded(check);
				m_ObjectsById[Int(row, "object_id")] = check;
			}
			foreach (DataRow row in Query(TriggersQuery).Rows)
			{
				LoadTrigger(row);
			}
			Dictionary<string, Statistic> statistics = new Dictionary<string, Statistic>();
			foreach (DataRow row in Query(StatisticsQuery).Rows)
			{
				TableViewBase parent = Owner<TableViewBase>(row, "object_id");
				if (parent == null)
				{
					continue;
				}
				Statistic statistic = new Statistic(parent, Str(row, "name"));
				statistic.m_IsAutoCreated = Bool(row, "auto_created");
				statistic.m_IsFromIndexCreation = Bool(row, "from_index");
				statistic.NoAutomaticRecomputation = Bool(row, "no_recompute");
				parent.Statistics.AddLoaded(statistic);
				statistics[parent.ID + "/" + Int(row, "stats_id")] = statistic;
			}
			foreach (DataRow row in Query(StatisticColumnsQuery).Rows)
			{
				Statistic statistic;
				if (statistics.TryGetValue(Int(row, "object_id") + "/" + Int(row, "stats_id"), out statistic))
				{
					statistic.StatisticColumns.AddLoaded(new StatisticColumn(statistic, Str(row, "name")));
				}
			}
			foreach (DataRow row in Query(ExtendedPropertiesQuery).Rows)
			{
				LoadExtendedProperty(row, indexes);
			}
		}

		void LoadModule(DataRow row)
		{
			string type = Str(row, "type").Trim();
			string name = Str(row, "name");
			string schema = Str(row, "schema_name");
			ModuleObjectBase module = null;
			ModuleText text = new ModuleText();
			text.Definition = Str(row, "definition");
			text.AnsiNullsStatus = Bool(row, "uses_ansi_nulls");
			text.QuotedIdentifierStatus = Bool(row, "uses_quoted_identifier");
			text.AssemblyName = Str(row, "assembly_name");
			text.ClassName = Str(row, "assembly_class");
			text.MethodName = Str(row, "assembly_method");
			int id = Int(row, "object_id");
			switch (type)
			{
				case "V":
					View view = new View(m_Database, name, schema);
					view.ID = id;
					view.Module = text;
					view.m_AnsiNullsStatus = text.AnsiNullsStatus;
					view.m_QuotedIdentifierStatus = text.QuotedIdentifierStatus;
					view.m_IsSchemaBound = Bool(row, "is_schema_bound");
					m_Database.Views.AddLoaded(view);
					m_ObjectsById[id] = view;
					return;
				case "P":
				case "PC":
					StoredProcedure procedure = new StoredProcedure(m_Database, name, schema);
					m_Database.StoredProcedures.AddLoaded(procedure);
					module = procedure;
					break;
				case "FN":
				case "IF":
				case "TF":
				case "FS":
				case "FT":
					UserDefinedFunction function = new UserDefinedFunction(m_Database, name, schema);
					function.m_FunctionType = type == "FN" || type == "FS" ? UserDefinedFunctionType.Scalar : type == "IF" ? UserDefinedFunctionType.Inline : UserDefinedFunctionType.Table;
					function.m_IsSchemaBound = Bool(row, "is_schema_bound");
					m_Database.UserDefinedFunctions.AddLoaded(function);
					module = function;
					break;
				case "AF":
					UserDefinedAggregate aggregate = new UserDefinedAggregate(m_Database, name, schema);
					m_Database.UserDefinedAggregates.AddLoaded(aggregate);
					module = aggregate;
					break;
				case "D":
					Default value = new Default(m_Database, name, schema);
					m_Database.Defaults.AddLoaded(value);
					module = value;
					break;
				case "R":
					Rule rule = new Rule(m_Database, name, schema);
					m_Database.Rules.AddLoaded(rule);
					module = rule;
					break;
				default:
					return;
			}
			module.ID = id;
			module.Module = text;
			m_ObjectsById[id] = module;
		}

		internal static DataType ReadDataType(DataRow row)
		{
			string typeName = Str(row, "type_name");
			string typeSchema = Str(row, "type_schema");
			string systemName = Str(row, "system_type_name");
			int maxLength = Int(row, "max_length");
			int precision = Int(row, "precision");
			int scale = Int(row, "scale");
			if (Bool(row, "is_assembly_type"))
			{
				return new DataType(SqlDataType.UserDefinedType, typeName, typeSchema, maxLength, precision, scale);
			}
			int length = maxLength > 0 && TypeNames.IsUnicode(systemName) ? maxLength / 2 : maxLength;
			// A sysname column comes back here as a user-defined data type named sysname, whereas
			// SMO reports such a column as SqlDataType.SysName.
			if (Bool(row, "is_user_defined") || string.Compare(typeName, "sysname", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return new DataType(SqlDataType.UserDefinedDataType, typeName, typeSchema, length, precision, scale);
			}
			SqlDataType sqlDataType = TypeNames.FromName(systemName, maxLength);
			if (sqlDataType == SqlDataType.Xml)
			{
				return new DataType(SqlDataType.Xml, Str(row, "xml_collection_name"), Str(row, "xml_collection_schema"), maxLength, precision, scale);
			}
			return new DataType(sqlDataType, TypeNames.SystemName(sqlDataType), "", length, precision, scale);
		}

		void LoadColumn(DataRow row)
		{
			SqlSmoObject owner = Owner<SqlSmoObject>(row, "object_id");
			ColumnCollection columns = owner is TableViewBase ? ((TableViewBase)owner).Columns : owner is UserDefinedFunction ? ((UserDefinedFunction)owner).Columns : null;
			if (columns == null)
			{
				return;
			}
			Column column = new Column(owner, Str(row, "name"));
			column.ID = Int(row, "column_id");
			column.DataType = ReadDataType(row);
			column.Nullable = Bool(row, "is_nullable");
			column.RowGuidCol = Bool(row, "is_rowguidcol");
			column.Collation = Str(row, "collation_name");
			column.AnsiPaddingStatus = Bool(row, "is_ansi_padded");
			column.Identity = Bool(row, "is_identity");
			if (column.Identity)
			{
				column.IdentitySeed = row.IsNull("seed_value") ? 1 : Convert.ToDecimal(row["seed_value"]);
				column.IdentityIncrement = row.IsNull("increment_value") ? 1 : Convert.ToDecimal(row["increment_value"]);
				column.NotForReplication = Bool(row, "is_not_for_replication");
			}
			column.Computed = Bool(row, "is_computed");
			column.ComputedText = Str(row, "computed_definition");
			column.IsPersisted = Bool(row, "is_persisted");
			if (!row.IsNull("default_constraint_name"))
			{
				DefaultConstraint constraint = new DefaultConstraint(column, Str(row, "default_constraint_name"), Str(row, "default_constraint_definition"));
				constraint.IsSystemNamed = Bool(row, "default_constraint_is_system_named");
				column.m_DefaultConstraint = constraint;
				m_ObjectsById[Int(row, "default_constraint_id")] = constraint;
			}
			column.Default = Str(row, "default_name");
			column.DefaultSchema = Str(row, "default_schema");
			column.Rule = Str(row, "rule_name");
			column.RuleSchema = Str(row, "rule_schema");
			columns.AddLoaded(column);
		}

		void LoadParameter(DataRow row)
		{
			SqlSmoObject owner = Owner<SqlSmoObject>(row, "object_id");
			int id = Int(row, "parameter_id");
			string name = Str(row, "name");
			ParameterBase parameter = null;
			if (owner is StoredProcedure)
			{
				parameter = new StoredProcedureParameter(owner, name);
				((StoredProcedure)owner).Parameters.AddLoaded((StoredProcedureParameter)parameter);
			}
			else if (owner is UserDefinedFunction)
			{
				UserDefinedFunction function = (UserDefinedFunction)owner;
				if (id == 0)
				{
					function.m_DataType = ReadDataType(row);
					return;
				}
				parameter = new UserDefinedFunctionParameter(owner, name);
				function.Parameters.AddLoaded((UserDefinedFunctionParameter)parameter);
			}
			else if (owner is UserDefinedAggregate)
			{
				UserDefinedAggregate aggregate = (UserDefinedAggregate)owner;
				if (id == 0)
				{
					aggregate.ReturnType = ReadDataType(row);
					return;
				}
				parameter = new UserDefinedAggregateParameter(owner, name);
				aggregate.Parameters.AddLoaded((UserDefinedAggregateParameter)parameter);
			}
			if (parameter != null)
			{
				parameter.ID = id;
				parameter.IsOutput = Bool(row, "is_output");
				parameter.DataType = ReadDataType(row);
			}
		}

		void LoadTrigger(DataRow row)
		{
			TableViewBase parent = Owner<TableViewBase>(row, "parent_id");
			if (parent == null)
			{
				return;
			}
			Trigger trigger = new Trigger(parent, Str(row, "name"));
			trigger.m_IsEnabled = !Bool(row, "is_disabled");
			trigger.m_IsSystemObject = Bool(row, "is_ms_shipped");
			trigger.m_IsEncrypted = Bool(row, "is_encrypted");
			trigger.InsteadOf = Bool(row, "is_instead_of_trigger");
			trigger.NotForReplication = Bool(row, "is_not_for_replication");
			trigger.AnsiNullsStatus = Bool(row, "uses_ansi_nulls");
			trigger.QuotedIdentifierStatus = Bool(row, "uses_quoted_identifier");
			trigger.AssemblyName = Str(row, "assembly_name");
			trigger.ClassName = Str(row, "assembly_class");
			trigger.MethodName = Str(row, "assembly_method");
			trigger.Insert = Bool(row, "is_insert");
			trigger.Update = Bool(row, "is_update");
			trigger.Delete = Bool(row, "is_delete");
			trigger.InsertOrder = Int(row, "insert_order");
			trigger.UpdateOrder = Int(row, "update_order");
			trigger.DeleteOrder = Int(row, "delete_order");
			trigger.TextBody = ModuleHeader.Body(Str(row, "definition"));
			parent.Triggers.AddLoaded(trigger);
			m_ObjectsById[Int(row, "object_id")] = trigger;
		}

		void LoadExtendedProperty(DataRow row, Dictionary<string, Index> indexes)
		{
			int kind = Int(row, "class");
			int major = Int(row, "major_id");
			int minor = Int(row, "minor_id");
			SqlSmoObject owner = ObjectById(major);
			if (kind == 1 && minor != 0)
			{
				TableViewBase tableView = owner as TableViewBase;
				UserDefinedFunction function = owner as UserDefinedFunction;
				owner = null;
				foreach (Column column in tableView != null ? tableView.Columns : function != null ? function.Columns : new ColumnCollection())
				{
					if (column.ID == minor)
					{
						owner = column;
					}
				}
			}
			else if (kind == 2)
			{
				owner = FindParameter(owner, minor);
			}
			else if (kind == 7)
			{
				Index index;
				owner = indexes.TryGetValue(major + "/" + minor, out index) ? index : null;
			}
			IExtendedProperties target = owner as IExtendedProperties;
			if (target == null)
			{
				return;
			}
			ExtendedProperty property = new ExtendedProperty(owner, Str(row, "name"));
			property.Value = row.IsNull("value") ? null : VariantValue(Str(row, "value"), Str(row, "value_type"));
			target.ExtendedProperties.AddLoaded(property);
		}

		// An extended property value, read as text, back in its own type where that matters for scripting.
		static object VariantValue(string text, string type)
		{
			// Types not listed here, such as datetime or binary, stay as the text produced by the
			// nvarchar(4000) cast, which also cuts longer values. SMO's ExtendedProperty.Value
			// holds the value in its own type.
			switch (type)
			{
				case "tinyint":
					return byte.Parse(text, CultureInfo.InvariantCulture);
				case "smallint":
					return short.Parse(text, CultureInfo.InvariantCulture);
				case "int":
					return int.Parse(text, CultureInfo.InvariantCulture);
				case "bigint":
					return long.Parse(text, CultureInfo.InvariantCulture);
				case "bit":
					return text == "1";
				case "decimal":
				case "numeric":
				case "money":
				case "smallmoney":
					return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
				case "float":
				case "real":
					return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
			}
			return text;
		}

		static SqlSmoObject FindParameter(SqlSmoObject owner, int id)
		{
			System.Collections.IEnumerable parameters = owner is StoredProcedure ? (System.Collections.IEnumerable)((StoredProcedure)owner).Parameters
				: owner is UserDefinedFunction ? ((UserDefinedFunction)owner).Parameters
				: owner is UserDefinedAggregate ? (System.Collections.IEnumerable)((UserDefinedAggregate)owner).Parameters : null;
			if (parameters != null)
			{
				foreach (ParameterBase parameter in parameters)
				{
					if (parameter.ID == id)
					{
						return parameter;
					}
				}
			}
			return null;
		}

		internal void LoadFullTextIndexes()
		{
			LoadObjects();
			foreach (Table table in m_Database.Tables.Items)
			{
				table.m_FullTextIndexLoaded = true;
			}
			foreach (DataRow row in Query(FullTextIndexesQuery).Rows)
			{
				Table table = Owner<Table>(row, "object_id");
				if (table != null)
				{
					FullTextIndex index = new FullTextIndex(table);
					index.UniqueIndexName = Str(row, "unique_index_name");
					index.m_CatalogName = Str(row, "catalog_name");
					index.ChangeTracking = Str(row, "change_tracking_state_desc");
					table.m_FullTextIndex = index;
				}
			}
			foreach (DataRow row in Query(FullTextIndexColumnsQuery).Rows)
			{
				Table table = Owner<Table>(row, "object_id");
				if (table != null && table.m_FullTextIndex != null)
				{
					table.m_FullTextIndex.Columns.Add(new KeyValuePair<string, int>(Str(row, "name"), Int(row, "language_id")));
				}
			}
		}

		internal void LoadUserDefinedDataTypes()
		{
			foreach (DataRow row in Query(UserDefinedDataTypesQuery).Rows)
			{
				UserDefinedDataType type = new UserDefinedDataType(m_Database, Str(row, "name"), Str(row, "schema_name"));
				string systemType = Str(row, "system_type_name");
				int maxLength = Int(row, "max_length");
				int length = maxLength > 0 && TypeNames.IsUnicode(systemType) ? maxLength / 2 : maxLength;
				type.m_ID = Int(row, "user_type_id");
				type.SystemType = systemType;
				type.m_Length = length;
				type.m_MaxLength = length;
				type.NumericPrecision = Int(row, "precision");
				type.NumericScale = Int(row, "scale");
				type.Nullable = Bool(row, "is_nullable");
				type.Default = Str(row, "default_name");
				type.DefaultSchema = Str(row, "default_schema");
				type.Rule = Str(row, "rule_name");
				type.RuleSchema = Str(row, "rule_schema");
				m_Database.UserDefinedDataTypes.AddLoaded(type);
			}
		}

		internal void LoadUserDefinedTypes()
		{
			foreach (DataRow row in Query(UserDefinedTypesQuery).Rows)
			{
				UserDefinedType type = new UserDefinedType(m_Database, Str(row, "name"), Str(row, "schema_name"));
				type.m_ID = Int(row, "user_type_id");
				type.m_AssemblyName = Str(row, "assembly_name");
				type.ClassName = Str(row, "assembly_class");
				m_Database.UserDefinedTypes.AddLoaded(type);
			}
		}

		internal void LoadXmlSchemaCollections()
		{
			foreach (DataRow row in Query(XmlSchemaCollectionsQuery).Rows)
			{
				XmlSchemaCollection collection = new XmlSchemaCollection(m_Database, Str(row, "name"), Str(row, "schema_name"));
				collection.m_ID = Int(row, "xml_collection_id");
				m_Database.XmlSchemaCollections.AddLoaded(collection);
			}
		}

		internal void LoadAssemblies()
		{
			foreach (DataRow row in Query(AssembliesQuery).Rows)
			{
				SqlAssembly assembly = new SqlAssembly(m_Database, Str(row, "name"));
				assembly.m_ID = Int(row, "assembly_id");
				assembly.PermissionSet = Str(row, "permission_set_desc");
				m_Database.Assemblies.AddLoaded(assembly);
			}
		}

		internal void LoadPartitionSchemes()
		{
			foreach (DataRow row in Query(PartitionSchemesQuery).Rows)
			{
				PartitionScheme scheme = new PartitionScheme(m_Database, Str(row, "name"));
				scheme.m_ID = Int(row, "data_space_id");
				scheme.m_PartitionFunction = Str(row, "function_name");
				m_Database.PartitionSchemes.AddLoaded(scheme);
			}
		}

		internal void LoadPartitionFunctions()
		{
			foreach (DataRow row in Query(PartitionFunctionsQuery).Rows)
			{
				PartitionFunction function = new PartitionFunction(m_Database, Str(row, "name"));
				function.m_ID = Int(row, "function_id");
				m_Database.PartitionFunctions.AddLoaded(function);
			}
		}

		internal void LoadFullTextCatalogs()
		{
			foreach (DataRow row in Query(FullTextCatalogsQuery).Rows)
			{
				FullTextCatalog catalog = new FullTextCatalog(m_Database, Str(row, "name"));
				catalog.m_ID = Int(row, "fulltext_catalog_id");
				catalog.RootPath = Str(row, "path");
				catalog.IsDefault = Bool(row, "is_default");
				catalog.IsAccentSensitive = Bool(row, "is_accent_sensitivity_on");
				m_Database.FullTextCatalogs.AddLoaded(catalog);
			}
		}

		internal void LoadUsers()
		{
			foreach (DataRow row in Query(UsersQuery).Rows)
			{
				m_Database.Users.AddLoaded(new User(m_Database, Str(row, "name")));
			}
		}

		// Objects each loaded object references in its module text (sys.sql_dependencies).
		internal List<int> DependenciesOf(int id)
		{
			if (m_Dependencies == null)
			{
				m_Dependencies = new Dictionary<int, List<int>>();
				foreach (DataRow row in Query(DependenciesQuery).Rows)
				{
					int from = Int(row, "object_id");
					List<int> list;
					if (!m_Dependencies.TryGetValue(from, out list))
					{
						m_Dependencies[from] = list = new List<int>();
					}
					list.Add(Int(row, "referenced_major_id"));
				}
			}
			List<int> found;
			return m_Dependencies.TryGetValue(id, out found) ? found : new List<int>();
		}

		// GRANT/DENY statements on an object, as "<state> <permission>|<grantee>".
		internal List<string> PermissionsOf(int id)
		{
			if (m_Permissions == null)
			{
				m_Permissions = new Dictionary<int, List<string>>();
				foreach (DataRow row in Query(PermissionsQuery).Rows)
				{
					int major = Int(row, "major_id");
					List<string> list;
					if (!m_Permissions.TryGetValue(major, out list))
					{
						m_Permissions[major] = list = new List<string>();
					}
					list.Add(Str(row, "state").Trim() + "|" + Str(row, "permission_name") + "|" + Str(row, "grantee"));
				}
			}
			List<string> found;
			return m_Permissions.TryGetValue(id, out found) ? found : new List<string>();
		}

		internal const string XmlSchemaTextQuery = "SELECT CAST(XML_SCHEMA_NAMESPACE(@schema, @name) AS nvarchar(max)) AS schema_text";

		internal const string AssemblyBitsQuery = "SELECT content FROM sys.assembly_files WHERE assembly_id = @id AND file_id = 1";

		internal const string PartitionRangeQuery =
			"SELECT pf.boundary_value_on_right, TYPE_NAME(pp.system_type_id) AS type_name, pp.max_length, pp.precision, pp.scale, rv.value " +
			"FROM sys.partition_functions pf JOIN sys.partition_parameters pp ON pp.function_id = pf.function_id " +
			"LEFT JOIN sys.partition_range_values rv ON rv.function_id = pf.function_id AND rv.parameter_id = pp.parameter_id " +
			"WHERE pf.function_id = @id ORDER BY rv.boundary_id";

		internal const string PartitionFileGroupsQuery =
			"SELECT ds.name FROM sys.destination_data_spaces dds JOIN sys.data_spaces ds ON ds.data_space_id = dds.data_space_id " +
			"WHERE dds.partition_scheme_id = @id ORDER BY dds.destination_id";

		internal string XmlSchemaText(string schema, string name)
		{
			DataTable rows = Query(XmlSchemaTextQuery, new SqlParameter("@schema", SqlDbType.NVarChar, 128) { Value = schema }, new SqlParameter("@name", SqlDbType.NVarChar, 128) { Value = name });
			return rows.Rows.Count == 0 ? "" : Str(rows.Rows[0], "schema_text");
		}

		internal byte[] AssemblyBits(int id)
		{
			DataTable rows = Query(AssemblyBitsQuery, new SqlParameter("@id", SqlDbType.Int) { Value = id });
			return rows.Rows.Count == 0 || rows.Rows[0].IsNull("content") ? new byte[0] : (byte[])rows.Rows[0]["content"];
		}

		internal List<object> PartitionFunctionRange(int id, out bool right, out string type)
		{
			DataTable rows = Query(PartitionRangeQuery, new SqlParameter("@id", SqlDbType.Int) { Value = id });
			List<object> values = new List<object>();
			right = false;
			type = "[int]";
			foreach (DataRow row in rows.Rows)
			{
				right = Bool(row, "boundary_value_on_right");
				SqlDataType sqlDataType = TypeNames.FromName(Str(row, "type_name"), Int(row, "max_length"));
				int length = TypeNames.IsUnicode(Str(row, "type_name")) ? Int(row, "max_length") / 2 : Int(row, "max_length");
				type = new DataType(sqlDataType, TypeNames.SystemName(sqlDataType), "", length, Int(row, "precision"), Int(row, "scale")).Name;
				type = sqlDataType == SqlDataType.Decimal ? "[decimal](" + Int(row, "precision") + ", " + Int(row, "scale") + ")"
					: sqlDataType == SqlDataType.Char || sqlDataType == SqlDataType.NChar || sqlDataType == SqlDataType.VarChar || sqlDataType == SqlDataType.NVarChar
						|| sqlDataType == SqlDataType.Binary || sqlDataType == SqlDataType.VarBinary ? "[" + type + "](" + length + ")" : "[" + type + "]";
				if (!row.IsNull("value"))
				{
					values.Add(row["value"]);
				}
			}
			return values;
		}

		internal List<string> PartitionSchemeFileGroups(int id)
		{
			List<string> names = new List<string>();
			foreach (DataRow row in Query(PartitionFileGroupsQuery, new SqlParameter("@id", SqlDbType.Int) { Value = id }).Rows)
			{
				names.Add(Str(row, "name"));
			}
			return names;
		}
	}
}
