// Replacement for SMO (Microsoft.SqlServer.Management.Smo), written from the agent's calls:
// the T-SQL each object scripts to, as ScriptingOptions say.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;

namespace Microsoft.SqlServer.Management.Smo
{
	/// <summary>
	/// Turns one object from the model into T-SQL batches, which are appended to the
	/// StringCollection given at construction. Script picks a method by the object's runtime type.
	/// ScriptingOptions.TargetServerVersion decides the syntax. At Version90 and above it gives
	/// schema-qualified type names, (max) types and WITH (...) index options. Below Version90, max
	/// types fall back to text, ntext or image. Version80 and above is needed for COLLATE, WITH
	/// CHECK/NOCHECK, AFTER and ON DELETE/UPDATE CASCADE. ScriptDrops switches each method to its
	/// DROP statement. ScriptTable emits its statements in this order: SET options, CREATE TABLE
	/// with inline key constraints, bindings, checks, foreign keys, other indexes, triggers,
	/// extended properties, then permissions. Module text is reused from the stored definition,
	/// with the object name swapped in by ModuleHeader.Rename. Permissions, XML schema text,
	/// assembly bits and partition ranges are read through the owning database's Catalog.
	/// </summary>
	internal sealed class ScriptWriter
	{
		readonly ScriptingOptions m_Options;
		readonly StringCollection m_Batches;

		internal ScriptWriter(ScriptingOptions options, StringCollection batches)
		{
			m_Options = options;
			m_Batches = batches;
		}

		bool Yukon { get { return m_Options.TargetServerVersion >= SqlServerVersion.Version90; } }
		bool Shiloh { get { return m_Options.TargetServerVersion >= SqlServerVersion.Version80; } }
		bool Drops { get { return m_Options.ScriptDrops; } }

		void Add(string batch)
		{
			m_Batches.Add(batch);
		}

		internal void Script(SqlSmoObject smoObject)
		{
			if (smoObject is Table)
			{
				ScriptTable((Table)smoObject);
			}
			else if (smoObject is View)
			{
				ScriptView((View)smoObject);
			}
			else if (smoObject is StoredProcedure || smoObject is UserDefinedFunction || smoObject is UserDefinedAggregate || smoObject is Default || smoObject is Rule)
			{
				ScriptModule((ModuleObjectBase)smoObject);
			}
			else if (smoObject is Index)
			{
				ScriptIndex((Index)smoObject);
			}
			else if (smoObject is ForeignKey)
			{
				ScriptForeignKey((ForeignKey)smoObject);
			}
			else if (smoObject is Check)
			{
				ScriptCheck((Check)smoObject);
			}
			else if (smoObject is DefaultConstraint)
			{
				ScriptDefaultConstraint((DefaultConstraint)smoObject);
			}
			else if (smoObject is Trigger)
			{
				ScriptTrigger((Trigger)smoObject);
			}
			else if (smoObject is Statistic)
			{
				ScriptStatistic((Statistic)smoObject);
			}
			else if (smoObject is ExtendedProperty)
			{
				ScriptExtendedProperty((ExtendedProperty)smoObject);
			}
			else if (smoObject is FullTextIndex)
			{
				ScriptFullTextIndex((FullTextIndex)smoObject);
			}
			else if (smoObject is UserDefinedDataType)
			{
				ScriptUserDefinedDataType((UserDefinedDataType)smoObject);
			}
			else if (smoObject is UserDefinedType)
			{
				ScriptUserDefinedType((UserDefinedType)smoObject);
			}
			else if (smoObject is XmlSchemaCollection)
			{
				ScriptXmlSchemaCollection((XmlSchemaCollection)smoObject);
			}
			else if (smoObject is SqlAssembly)
			{
				ScriptAssembly((SqlAssembly)smoObject);
			}
			else if (smoObject is PartitionFunction)
			{
				ScriptPartitionFunction((PartitionFunction)smoObject);
			}
			else if (smoObject is PartitionScheme)
			{
				ScriptPartitionScheme((PartitionScheme)smoObject);
			}
			else if (smoObject is FullTextCatalog)
			{
				ScriptFullTextCatalog((FullTextCatalog)smoObject);
			}
			else
			{
				// Any type not matched above throws here, whereas SMO can also script other
				// objects, such as schemas, logins and databases.
				throw new NotSupportedException("Scripting of " + smoObject.GetType().Name + " is not supported.");
			}
		}

		// Names

		internal static string Quote(string name)
		{
			return "[" + name.Replace("]", "]]") + "]";
		}

		internal static string Literal(string text)
		{
			return "N'" + (text ?? "").Replace("'", "''") + "'";
		}

		string Name(ScriptSchemaObjectBase smoObject)
		{
			return m_Options.SchemaQualify && !string.IsNullOrEmpty(smoObject.EffectiveSchema)
				? Quote(smoObject.EffectiveSchema) + "." + Quote(smoObject.EffectiveName) : Quote(smoObject.EffectiveName);
		}

		static string FullName(ScriptSchemaObjectBase smoObject)
		{
			return Quote(smoObject.EffectiveSchema) + "." + Quote(smoObject.EffectiveName);
		}

		static string ConstraintName(ScriptNameObjectBase smoObject)
		{
			return Quote(smoObject.EffectiveName);
		}

		string ConstraintPrefix(ScriptNameObjectBase smoObject, bool systemNamed)
		{
			return systemNamed && !m_Options.DriIncludeSystemNames ? "" : "CONSTRAINT " + ConstraintName(smoObject) + " ";
		}

		string DropIfExists(ScriptSchemaObjectBase smoObject, string kind)
		{
			return "IF OBJECT_ID(" + Literal(FullName(smoObject)) + ") IS NOT NULL\r\nDROP " + kind + " " + Name(smoObject);
		}

		void SetOptions(bool ansiNulls, bool quotedIdentifier)
		{
			Add("SET ANSI_NULLS " + (ansiNulls ? "ON" : "OFF"));
			Add("SET QUOTED_IDENTIFIER " + (quotedIdentifier ? "ON" : "OFF"));
		}

		// Types

		internal string TypeText(DataType type, Database database)
		{
			switch (type.SqlDataType)
			{
				case SqlDataType.UserDefinedDataType:
					if (string.Compare(type.Schema, "sys", StringComparison.OrdinalIgnoreCase) == 0 || type.Schema.Length == 0)
					{
						return Quote(type.Name);
					}
					if (m_Options.ConvertUserDefinedDataTypesToBaseType && database != null)
					{
						UserDefinedDataType udt = database.UserDefinedDataTypes[type.Name, type.Schema];
						if (udt != null)
						{
							return SystemTypeText(TypeNames.FromName(udt.SystemType, udt.MaxLength), udt.MaxLength, udt.NumericPrecision, udt.NumericScale);
						}
					}
					return Yukon ? Quote(type.Schema) + "." + Quote(type.Name) : Quote(type.Name);
				case SqlDataType.UserDefinedType:
					return Yukon ? Quote(type.Schema) + "." + Quote(type.Name) : "[image]";
				case SqlDataType.Xml:
					if (!Yukon)
					{
						return "[ntext]";
					}
					return type.Name.Length != 0 && !m_Options.NoXmlNamespaces ? "[xml](CONTENT " + Quote(type.Schema) + "." + Quote(type.Name) + ")" : "[xml]";
			}
			return SystemTypeText(type.SqlDataType, type.MaximumLength, type.NumericPrecision, type.NumericScale);
		}

		string SystemTypeText(SqlDataType type, int length, int precision, int scale)
		{
			bool max = type == SqlDataType.NVarCharMax || type == SqlDataType.VarCharMax || type == SqlDataType.VarBinaryMax
				|| (length <= 0 && (type == SqlDataType.NVarChar || type == SqlDataType.VarChar || type == SqlDataType.VarBinary));
			string name = TypeNames.SystemName(type);
			if (max)
			{
				if (!Yukon)
				{
					return type == SqlDataType.NVarChar || type == SqlDataType.NVarCharMax ? "[ntext]" : type == SqlDataType.VarChar || type == SqlDataType.VarCharMax ? "[text]" : "[image]";
				}
				return Quote(name) + "(max)";
			}
			switch (type)
			{
				case SqlDataType.Char:
				case SqlDataType.NChar:
				case SqlDataType.VarChar:
				case SqlDataType.NVarChar:
				case SqlDataType.Binary:
				case SqlDataType.VarBinary:
					return Quote(name) + "(" + length.ToString(CultureInfo.InvariantCulture) + ")";
				case SqlDataType.Decimal:
					return Quote(name) + "(" + precision.ToString(CultureInfo.InvariantCulture) + ", " + scale.ToString(CultureInfo.InvariantCulture) + ")";
				case SqlDataType.Float:
					return precision > 0 && precision != 53 ? "[float](" + precision.ToString(CultureInfo.InvariantCulture) + ")" : "[float]";
				case SqlDataType.None:
					throw new InvalidOperationException("A column or parameter has no data type.");
			}
			return Quote(name);
		}

		static bool IsLob(DataType type)
		{
			switch (type.SqlDataType)
			{
				case SqlDataType.Text:
				case SqlDataType.NText:
				case SqlDataType.Image:
				case SqlDataType.Xml:
				case SqlDataType.NVarCharMax:
				case SqlDataType.VarCharMax:
				case SqlDataType.VarBinaryMax:
				case SqlDataType.UserDefinedType:
					return true;
			}
			return type.MaximumLength < 0;
		}

		// Tables

		bool ScriptsPrimaryKeys { get { return m_Options.DriAll || m_Options.DriAllKeys || m_Options.DriPrimaryKey; } }
		bool ScriptsUniqueKeys { get { return m_Options.DriAll || m_Options.DriAllKeys; } }
		bool ScriptsDefaults { get { return m_Options.DriAll || m_Options.DriDefaults; } }
		bool ScriptsChecks { get { return m_Options.DriAll; } }
		bool ScriptsForeignKeys { get { return m_Options.DriAll || m_Options.DriAllKeys; } }

		void ScriptTable(Table table)
		{
			if (Drops)
			{
				Add(DropIfExists(table, "TABLE"));
				return;
			}
			Database database = table.OwningDatabase;
			SetOptions(table.AnsiNullsStatus, table.QuotedIdentifierStatus);
			if (m_Options.AnsiPadding)
			{
				bool padded = true;
				foreach (Column column in table.Columns)
				{
					padded &= column.AnsiPaddingStatus;
				}
				Add("SET ANSI_PADDING " + (padded ? "ON" : "OFF"));
			}
			List<string> items = new List<string>();
			bool lob = false;
			foreach (Column column in table.Columns)
			{
				if (!column.IgnoreForScripting)
				{
					items.Add("\t" + ColumnDefinition(column, database));
					lob |= !column.Computed && IsLob(column.DataType);
				}
			}
			foreach (Index index in table.Indexes)
			{
				if (!index.IgnoreForScripting && ((index.IndexKeyType == IndexKeyType.DriPrimaryKey && ScriptsPrimaryKeys) || (index.IndexKeyType == IndexKeyType.DriUniqueKey && ScriptsUniqueKeys)))
				{
					items.Add(" " + KeyConstraint(index, true));
				}
			}
			StringBuilder text = new StringBuilder();
			text.Append("CREATE TABLE ").Append(Name(table)).Append("(\r\n");
			text.Append(string.Join(",\r\n", items.ToArray()));
			text.Append("\r\n)");
			if (table.PartitionScheme.Length != 0 && !m_Options.NoTablePartitioningSchemes && Yukon)
			{
				text.Append(" ON ").Append(Quote(table.PartitionScheme)).Append("(").Append(ColumnList(table.PartitionSchemeColumns)).Append(")");
			}
			else if (table.FileGroup.Length != 0 && !m_Options.NoFileGroup)
			{
				text.Append(" ON ").Append(Quote(table.FileGroup));
			}
			if (lob && table.TextFileGroup.Length != 0 && !m_Options.NoFileGroup)
			{
				text.Append(" TEXTIMAGE_ON ").Append(Quote(table.TextFileGroup));
			}
			Add(text.ToString());
			if (m_Options.Bindings)
			{
				foreach (Column column in table.Columns)
				{
					if (!column.IgnoreForScripting)
					{
						Bindings(column.Default, column.DefaultSchema, column.Rule, column.RuleSchema, FullName(table) + "." + Quote(column.Name));
					}
				}
			}
			if (ScriptsChecks)
			{
				foreach (Check check in table.Checks)
				{
					if (!check.IgnoreForScripting)
					{
						ScriptCheck(check);
					}
				}
			}
			if (ScriptsForeignKeys)
			{
				foreach (ForeignKey key in table.ForeignKeys)
				{
					if (!key.IgnoreForScripting)
					{
						ScriptForeignKey(key);
					}
				}
			}
			foreach (Index index in table.Indexes)
			{
				if (!index.IgnoreForScripting && index.IndexKeyType == IndexKeyType.None && (index.IsClustered ? m_Options.DriIndexes : m_Options.NonClusteredIndexes))
				{
					ScriptIndex(index);
				}
			}
			if (m_Options.Triggers)
			{
				foreach (Trigger trigger in table.Triggers)
				{
					if (!trigger.IgnoreForScripting)
					{
						ScriptTrigger(trigger);
					}
				}
			}
			if (m_Options.ExtendedProperties)
			{
				ScriptExtendedProperties(table);
				foreach (Column column in table.Columns)
				{
					if (!column.IgnoreForScripting)
					{
						ScriptExtendedProperties(column);
					}
				}
			}
			ScriptPermissions(table, table.ID);
		}

		string ColumnDefinition(Column column, Database database)
		{
			StringBuilder text = new StringBuilder(Quote(column.Name));
			if (column.Computed)
			{
				text.Append(" AS ").Append(column.ComputedText);
				if (column.IsPersisted && Yukon)
				{
					text.Append(" PERSISTED");
				}
				return text.ToString();
			}
			text.Append(" ").Append(TypeText(column.DataType, database));
			if (column.Collation.Length != 0 && !m_Options.NoCollation && Shiloh)
			{
				text.Append(" COLLATE ").Append(column.Collation);
			}
			if (column.Identity && !m_Options.NoIdentities)
			{
				text.Append(" IDENTITY(").Append(column.IdentitySeed.ToString(CultureInfo.InvariantCulture)).Append(",").Append(column.IdentityIncrement.ToString(CultureInfo.InvariantCulture)).Append(")");
				if (column.NotForReplication)
				{
					text.Append(" NOT FOR REPLICATION");
				}
			}
			if (column.RowGuidCol)
			{
				text.Append(" ROWGUIDCOL");
			}
			text.Append(column.Nullable ? " NULL" : " NOT NULL");
			DefaultConstraint constraint = column.DefaultConstraint;
			if (constraint != null && !constraint.IgnoreForScripting && ScriptsDefaults)
			{
				text.Append(" ").Append(ConstraintPrefix(constraint, constraint.IsSystemNamed)).Append("DEFAULT ").Append(Parenthesized(constraint.Text));
			}
			return text.ToString();
		}

		static string Parenthesized(string expression)
		{
			expression = (expression ?? "").Trim();
			return expression.StartsWith("(", StringComparison.Ordinal) && expression.EndsWith(")", StringComparison.Ordinal) ? expression : "(" + expression + ")";
		}

		static string ColumnList(IEnumerable<string> names)
		{
			List<string> quoted = new List<string>();
			foreach (string name in names)
			{
				quoted.Add(Quote(name));
			}
			return string.Join(", ", quoted.ToArray());
		}

		void Bindings(string defaultName, string defaultSchema, string ruleName, string ruleSchema, string target)
		{
			string owner = Yukon ? "sys." : "dbo.";
			if (!string.IsNullOrEmpty(defaultName))
			{
				Add("EXEC " + owner + "sp_bindefault @defname=" + Literal(Qualified(defaultSchema, defaultName)) + ", @objname=" + Literal(target) + " , @futureonly='futureonly'");
			}
			if (!string.IsNullOrEmpty(ruleName))
			{
				Add("EXEC " + owner + "sp_bindrule @rulename=" + Literal(Qualified(ruleSchema, ruleName)) + ", @objname=" + Literal(target) + " , @futureonly='futureonly'");
			}
		}

		static string Qualified(string schema, string name)
		{
			return string.IsNullOrEmpty(schema) ? Quote(name) : Quote(schema) + "." + Quote(name);
		}

		// Indexes and key constraints

		static TableViewBase ParentOf(SqlSmoObject smoObject)
		{
			TableViewBase parent = smoObject.m_Parent as TableViewBase;
			if (parent == null)
			{
				throw new InvalidOperationException("The " + smoObject.GetType().Name + " has no table or view parent.");
			}
			return parent;
		}

		string KeyColumns(Index index)
		{
			List<string> keys = new List<string>();
			foreach (IndexedColumn column in index.IndexedColumns)
			{
				if (!column.IsIncluded)
				{
					keys.Add("\t" + Quote(column.Name) + (column.Descending ? " DESC" : " ASC"));
				}
			}
			return "\r\n(\r\n" + string.Join(",\r\n", keys.ToArray()) + "\r\n)";
		}

		string IndexOptions(Index index, bool constraint, bool inCreateTable)
		{
			List<string> options = new List<string>();
			if (Yukon)
			{
				if (index.PadIndex)
				{
					options.Add("PAD_INDEX = ON");
				}
				if (index.FillFactor != 0)
				{
					options.Add("FILLFACTOR = " + index.FillFactor.ToString(CultureInfo.InvariantCulture));
				}
				if (index.IgnoreDuplicateKeys)
				{
					options.Add("IGNORE_DUP_KEY = ON");
				}
				if (index.NoAutomaticRecomputation)
				{
					options.Add("STATISTICS_NORECOMPUTE = ON");
				}
				if (index.DisallowRowLocks)
				{
					options.Add("ALLOW_ROW_LOCKS = OFF");
				}
				if (index.DisallowPageLocks)
				{
					options.Add("ALLOW_PAGE_LOCKS = OFF");
				}
				if (!inCreateTable)
				{
					if (index.SortInTempdb)
					{
						options.Add("SORT_IN_TEMPDB = ON");
					}
					if (index.OnlineIndexOperation)
					{
						options.Add("ONLINE = ON");
					}
					if (index.MaximumDegreeOfParallelism > 0)
					{
						options.Add("MAXDOP = " + index.MaximumDegreeOfParallelism.ToString(CultureInfo.InvariantCulture));
					}
				}
				return options.Count == 0 ? "" : " WITH (" + string.Join(", ", options.ToArray()) + ")";
			}
			if (index.FillFactor != 0)
			{
				options.Add("FILLFACTOR = " + index.FillFactor.ToString(CultureInfo.InvariantCulture));
			}
			if (!constraint)
			{
				if (index.PadIndex)
				{
					options.Insert(0, "PAD_INDEX");
				}
				if (index.IgnoreDuplicateKeys)
				{
					options.Add("IGNORE_DUP_KEY");
				}
				if (index.NoAutomaticRecomputation)
				{
					options.Add("STATISTICS_NORECOMPUTE");
				}
				if (index.SortInTempdb)
				{
					options.Add("SORT_IN_TEMPDB");
				}
			}
			return options.Count == 0 ? "" : " WITH " + string.Join(", ", options.ToArray());
		}

		string IndexDataSpace(Index index)
		{
			if (index.PartitionScheme.Length != 0 && !m_Options.NoIndexPartitioningSchemes && Yukon)
			{
				List<string> columns = new List<string>();
				foreach (PartitionSchemeParameter parameter in index.PartitionSchemeParameters)
				{
					columns.Add(parameter.Name);
				}
				return " ON " + Quote(index.PartitionScheme) + "(" + ColumnList(columns) + ")";
			}
			return index.FileGroup.Length != 0 && !m_Options.NoFileGroup ? " ON " + Quote(index.FileGroup) : "";
		}

		string KeyConstraint(Index index, bool inCreateTable)
		{
			return ConstraintPrefix(index, index.IsSystemNamed)
				+ (index.IndexKeyType == IndexKeyType.DriPrimaryKey ? "PRIMARY KEY " : "UNIQUE ")
				+ (index.IsClustered ? "CLUSTERED" : "NONCLUSTERED")
				+ KeyColumns(index) + IndexOptions(index, true, inCreateTable) + IndexDataSpace(index);
		}

		void ScriptIndex(Index index)
		{
			TableViewBase parent = ParentOf(index);
			if (index.IndexKeyType != IndexKeyType.None)
			{
				Add(Drops
					? "ALTER TABLE " + Name(parent) + " DROP CONSTRAINT " + ConstraintName(index)
					: "ALTER TABLE " + Name(parent) + " ADD " + KeyConstraint(index, false));
			}
			else if (Drops)
			{
				Add(Yukon ? "DROP INDEX " + ConstraintName(index) + " ON " + Name(parent) : "DROP INDEX " + Name(parent) + "." + ConstraintName(index));
			}
			else
			{
				StringBuilder text = new StringBuilder("CREATE ");
				if (index.IsUnique)
				{
					text.Append("UNIQUE ");
				}
				text.Append(index.IsClustered ? "CLUSTERED" : "NONCLUSTERED").Append(" INDEX ").Append(ConstraintName(index)).Append(" ON ").Append(Name(parent));
				text.Append(KeyColumns(index));
				List<string> included = new List<string>();
				foreach (IndexedColumn column in index.IndexedColumns)
				{
					if (column.IsIncluded)
					{
						included.Add(column.Name);
					}
				}
				if (included.Count != 0 && Yukon)
				{
					text.Append(" INCLUDE (").Append(ColumnList(included)).Append(")");
				}
				text.Append(IndexOptions(index, false, false)).Append(IndexDataSpace(index));
				Add(text.ToString());
			}
			if (!Drops && m_Options.ExtendedProperties)
			{
				ScriptExtendedProperties(index);
			}
		}

		void ScriptStatistic(Statistic statistic)
		{
			if (statistic.IsAutoCreated || statistic.IsFromIndexCreation)
			{
				return;
			}
			TableViewBase parent = ParentOf(statistic);
			if (Drops)
			{
				Add("DROP STATISTICS " + Name(parent) + "." + ConstraintName(statistic));
				return;
			}
			List<string> columns = new List<string>();
			foreach (StatisticColumn column in statistic.StatisticColumns)
			{
				columns.Add(column.Name);
			}
			Add("CREATE STATISTICS " + ConstraintName(statistic) + " ON " + Name(parent) + "(" + ColumnList(columns) + ")" + (statistic.NoAutomaticRecomputation ? " WITH NORECOMPUTE" : ""));
		}

		// Constraints

		void ScriptForeignKey(ForeignKey key)
		{
			TableViewBase parent = ParentOf(key);
			if (Drops)
			{
				Add("ALTER TABLE " + Name(parent) + " DROP CONSTRAINT " + ConstraintName(key));
				return;
			}
			List<string> columns = new List<string>();
			List<string> referenced = new List<string>();
			foreach (ForeignKeyColumn column in key.Columns)
			{
				columns.Add(column.Name);
				referenced.Add(column.ReferencedColumn);
			}
			string table = key.ScriptReferencedTable.Length != 0 ? key.ScriptReferencedTable : key.ReferencedTable;
			string schema = key.ScriptReferencedTableSchema.Length != 0 ? key.ScriptReferencedTableSchema : key.ReferencedTableSchema;
			string referencedName = m_Options.SchemaQualifyForeignKeysReferences && !string.IsNullOrEmpty(schema) ? Quote(schema) + "." + Quote(table) : Quote(table);
			StringBuilder text = new StringBuilder("ALTER TABLE ").Append(Name(parent));
			if (Shiloh)
			{
				text.Append(key.IsChecked ? " WITH CHECK" : " WITH NOCHECK");
			}
			text.Append(" ADD ").Append(ConstraintPrefix(key, key.IsSystemNamed)).Append("FOREIGN KEY(").Append(ColumnList(columns)).Append(")\r\n");
			text.Append("REFERENCES ").Append(referencedName).Append(" (").Append(ColumnList(referenced)).Append(")");
			text.Append(ReferentialAction("DELETE", key.DeleteAction)).Append(ReferentialAction("UPDATE", key.UpdateAction));
			if (key.NotForReplication)
			{
				text.Append("\r\nNOT FOR REPLICATION");
			}
			Add(text.ToString());
			if (!key.IsEnabled)
			{
				Add("ALTER TABLE " + Name(parent) + " NOCHECK CONSTRAINT " + ConstraintName(key));
			}
			if (m_Options.ExtendedProperties)
			{
				ScriptExtendedProperties(key);
			}
		}

		string ReferentialAction(string statement, ForeignKeyAction action)
		{
			switch (action)
			{
				case ForeignKeyAction.Cascade:
					return Shiloh ? "\r\nON " + statement + " CASCADE" : "";
				case ForeignKeyAction.SetNull:
					return Yukon ? "\r\nON " + statement + " SET NULL" : "";
				case ForeignKeyAction.SetDefault:
					return Yukon ? "\r\nON " + statement + " SET DEFAULT" : "";
			}
			return "";
		}

		void ScriptCheck(Check check)
		{
			TableViewBase parent = ParentOf(check);
			if (Drops)
			{
				Add("ALTER TABLE " + Name(parent) + " DROP CONSTRAINT " + ConstraintName(check));
				return;
			}
			StringBuilder text = new StringBuilder("ALTER TABLE ").Append(Name(parent));
			if (Shiloh)
			{
				text.Append(check.IsChecked ? " WITH CHECK" : " WITH NOCHECK");
			}
			text.Append(" ADD ").Append(ConstraintPrefix(check, check.IsSystemNamed)).Append("CHECK ");
			if (check.NotForReplication)
			{
				text.Append("NOT FOR REPLICATION ");
			}
			text.Append(Parenthesized(check.Text));
			Add(text.ToString());
			if (!check.IsEnabled)
			{
				Add("ALTER TABLE " + Name(parent) + " NOCHECK CONSTRAINT " + ConstraintName(check));
			}
			if (m_Options.ExtendedProperties)
			{
				ScriptExtendedProperties(check);
			}
		}

		void ScriptDefaultConstraint(DefaultConstraint constraint)
		{
			Column column = constraint.Parent;
			TableViewBase parent = ParentOf(column);
			if (Drops)
			{
				Add("ALTER TABLE " + Name(parent) + " DROP CONSTRAINT " + ConstraintName(constraint));
				return;
			}
			Add("ALTER TABLE " + Name(parent) + " ADD " + ConstraintPrefix(constraint, constraint.IsSystemNamed) + "DEFAULT " + Parenthesized(constraint.Text) + " FOR " + Quote(column.Name));
			if (m_Options.ExtendedProperties)
			{
				ScriptExtendedProperties(constraint);
			}
		}

		// Triggers

		void ScriptTrigger(Trigger trigger)
		{
			TableViewBase parent = ParentOf(trigger);
			string name = m_Options.SchemaQualify ? Quote(parent.EffectiveSchema) + "." + Quote(trigger.EffectiveName) : Quote(trigger.EffectiveName);
			if (Drops)
			{
				Add("IF OBJECT_ID(" + Literal(Quote(parent.EffectiveSchema) + "." + Quote(trigger.EffectiveName)) + ") IS NOT NULL\r\nDROP TRIGGER " + name);
				return;
			}
			bool clr = trigger.AssemblyName.Length != 0;
			if (!clr)
			{
				SetOptions(trigger.AnsiNullsStatus, trigger.QuotedIdentifierStatus);
			}
			List<string> events = new List<string>();
			if (trigger.Insert)
			{
				events.Add("INSERT");
			}
			if (trigger.Update)
			{
				events.Add("UPDATE");
			}
			if (trigger.Delete)
			{
				events.Add("DELETE");
			}
			StringBuilder text = new StringBuilder("CREATE TRIGGER ").Append(name).Append(" ON ").Append(Name(parent)).Append("\r\n");
			text.Append(trigger.InsteadOf ? "INSTEAD OF " : Shiloh ? "AFTER " : "FOR ").Append(string.Join(", ", events.ToArray())).Append("\r\n");
			if (trigger.NotForReplication)
			{
				text.Append("NOT FOR REPLICATION\r\n");
			}
			if (clr)
			{
				text.Append("AS\r\nEXTERNAL NAME ").Append(Quote(trigger.AssemblyName)).Append(".").Append(Quote(trigger.ClassName)).Append(".").Append(Quote(trigger.MethodName));
			}
			else
			{
				string body = trigger.TextBody;
				text.Append("AS").Append(body.Length != 0 && char.IsWhiteSpace(body[0]) ? "" : "\r\n").Append(body);
			}
			Add(text.ToString());
			string[] orders = { "", "First", "Last" };
			int[] order = { trigger.InsertOrder, trigger.UpdateOrder, trigger.DeleteOrder };
			string[] statements = { "INSERT", "UPDATE", "DELETE" };
			for (int i = 0; i < 3; i++)
			{
				if (order[i] == 1 || order[i] == 2)
				{
					Add("EXEC sp_settriggerorder @triggername=" + Literal(name) + ", @order=" + Literal(orders[order[i]]) + ", @stmttype=" + Literal(statements[i]));
				}
			}
			if (!trigger.IsEnabled && Shiloh)
			{
				Add("ALTER TABLE " + Name(parent) + " DISABLE TRIGGER " + Quote(trigger.EffectiveName));
			}
			if (m_Options.ExtendedProperties)
			{
				ScriptExtendedProperties(trigger);
			}
		}

		// Views, procedures, functions, aggregates, defaults and rules

		void ScriptView(View view)
		{
			if (Drops)
			{
				Add(DropIfExists(view, "VIEW"));
				return;
			}
			SetOptions(view.AnsiNullsStatus, view.QuotedIdentifierStatus);
			Add(ModuleHeader.Rename(Definition(view, view.Module), Name(view)));
			if (m_Options.Triggers)
			{
				foreach (Trigger trigger in view.Triggers)
				{
					if (!trigger.IgnoreForScripting)
					{
						ScriptTrigger(trigger);
					}
				}
			}
			if (m_Options.ExtendedProperties)
			{
				ScriptExtendedProperties(view);
			}
			ScriptPermissions(view, view.ID);
		}

		static string Definition(ScriptSchemaObjectBase smoObject, ModuleText module)
		{
			if (module.Definition.Length == 0)
			{
				throw new InvalidOperationException("The text of " + FullName(smoObject) + " is encrypted or not available; it cannot be scripted.");
			}
			return module.Definition;
		}

		static string KindOf(ModuleObjectBase smoObject)
		{
			return smoObject is StoredProcedure ? "PROCEDURE" : smoObject is UserDefinedFunction ? "FUNCTION" : smoObject is UserDefinedAggregate ? "AGGREGATE" : smoObject is Default ? "DEFAULT" : "RULE";
		}

		void ScriptModule(ModuleObjectBase module)
		{
			if (Drops)
			{
				Add(DropIfExists(module, KindOf(module)));
				return;
			}
			bool clr = module.Module.AssemblyName.Length != 0 || module is UserDefinedAggregate;
			if (module is StoredProcedure || module is UserDefinedFunction)
			{
				if (!clr)
				{
					SetOptions(module.Module.AnsiNullsStatus, module.Module.QuotedIdentifierStatus);
				}
			}
			Add(clr ? ClrModule(module) : ModuleHeader.Rename(Definition(module, module.Module), Name(module)));
			if (m_Options.ExtendedProperties)
			{
				ScriptExtendedProperties(module);
			}
			if (!(module is Default || module is Rule))
			{
				ScriptPermissions(module, module.ID);
			}
		}

		string ClrModule(ModuleObjectBase module)
		{
			Database database = module.OwningDatabase;
			List<string> parameters = new List<string>();
			IEnumerable list = module is StoredProcedure ? ((StoredProcedure)module).Parameters
				: module is UserDefinedFunction ? ((UserDefinedFunction)module).Parameters : (IEnumerable)((UserDefinedAggregate)module).Parameters;
			foreach (ParameterBase parameter in list)
			{
				parameters.Add(parameter.Name + " " + TypeText(parameter.DataType, database) + (parameter.IsOutput ? " OUTPUT" : ""));
			}
			string external = Quote(module.Module.AssemblyName) + "." + Quote(module.Module.ClassName);
			if (module is UserDefinedAggregate)
			{
				return "CREATE AGGREGATE " + Name(module) + "(" + string.Join(", ", parameters.ToArray()) + ")\r\nRETURNS "
					+ TypeText(((UserDefinedAggregate)module).ReturnType, database) + "\r\nEXTERNAL NAME " + external;
			}
			external += "." + Quote(module.Module.MethodName);
			if (module is StoredProcedure)
			{
				return "CREATE PROCEDURE " + Name(module) + (parameters.Count == 0 ? "" : "\r\n\t" + string.Join(",\r\n\t", parameters.ToArray())) + "\r\nAS\r\nEXTERNAL NAME " + external;
			}
			UserDefinedFunction function = (UserDefinedFunction)module;
			string returns;
			if (function.FunctionType == UserDefinedFunctionType.Table)
			{
				List<string> columns = new List<string>();
				foreach (Column column in function.Columns)
				{
					columns.Add(Quote(column.Name) + " " + TypeText(column.DataType, database));
				}
				returns = "TABLE (" + string.Join(", ", columns.ToArray()) + ")";
			}
			else
			{
				returns = TypeText(function.DataType, database);
			}
			return "CREATE FUNCTION " + Name(module) + "(" + string.Join(", ", parameters.ToArray()) + ")\r\nRETURNS " + returns + "\r\nAS\r\nEXTERNAL NAME " + external;
		}

		void ScriptPermissions(ScriptSchemaObjectBase smoObject, int id)
		{
			Database database = smoObject.OwningDatabase;
			if (!m_Options.Permissions || id == 0 || database == null)
			{
				return;
			}
			foreach (string permission in database.Catalog.PermissionsOf(id))
			{
				string[] parts = permission.Split('|');
				if (parts[0] == "R")
				{
					continue;
				}
				string statement = parts[0] == "D" ? "DENY " : "GRANT ";
				Add(statement + parts[1] + " ON " + Name(smoObject) + " TO " + Quote(parts[2]) + (parts[0] == "W" ? " WITH GRANT OPTION" : ""));
			}
		}

		// Extended properties

		void ScriptExtendedProperties(SqlSmoObject smoObject)
		{
			IExtendedProperties owner = smoObject as IExtendedProperties;
			if (owner != null)
			{
				foreach (ExtendedProperty property in owner.ExtendedProperties)
				{
					if (!property.IgnoreForScripting)
					{
						ScriptExtendedProperty(property);
					}
				}
			}
		}

		void ScriptExtendedProperty(ExtendedProperty property)
		{
			List<string> levels = new List<string>();
			SqlSmoObject owner = property.Parent;
			if (owner is DefaultConstraint)
			{
				Column column = ((DefaultConstraint)owner).Parent;
				Levels(levels, ParentOf(column), "CONSTRAINT", ((DefaultConstraint)owner).EffectiveName);
			}
			else if (owner is Column || owner is Trigger || owner is Check || owner is ForeignKey || owner is Index)
			{
				string kind = owner is Column ? "COLUMN" : owner is Trigger ? "TRIGGER" : owner is Index && ((Index)owner).IndexKeyType == IndexKeyType.None ? "INDEX" : "CONSTRAINT";
				SqlSmoObject parent = owner.m_Parent;
				string name = owner is ScriptNameObjectBase ? ((ScriptNameObjectBase)owner).EffectiveName : ((NamedSmoObject)owner).Name;
				if (parent is ModuleObjectBase)
				{
					Levels(levels, (ModuleObjectBase)parent, kind, name);
				}
				else
				{
					Levels(levels, ParentOf(owner), kind, name);
				}
			}
			else if (owner is ParameterBase)
			{
				Levels(levels, (ScriptSchemaObjectBase)owner.m_Parent, "PARAMETER", ((ParameterBase)owner).Name);
			}
			else if (owner is ScriptSchemaObjectBase)
			{
				Levels(levels, (ScriptSchemaObjectBase)owner, null, null);
			}
			string procedure = (Yukon ? "sys." : "dbo.") + (Drops ? "sp_dropextendedproperty" : "sp_addextendedproperty");
			StringBuilder text = new StringBuilder("EXEC ").Append(procedure).Append(" @name=").Append(Literal(property.EffectiveName));
			if (!Drops)
			{
				text.Append(", @value=").Append(ValueLiteral(property.Value));
			}
			foreach (string level in levels)
			{
				text.Append(", ").Append(level);
			}
			Add(text.ToString());
		}

		void Levels(List<string> levels, ScriptSchemaObjectBase owner, string kind, string name)
		{
			string ownerKind = owner is Table ? "TABLE" : owner is View ? "VIEW" : owner is StoredProcedure ? "PROCEDURE" : owner is UserDefinedFunction ? "FUNCTION"
				: owner is UserDefinedAggregate ? "AGGREGATE" : owner is Default ? "DEFAULT" : owner is Rule ? "RULE" : owner is UserDefinedDataType || owner is UserDefinedType ? "TYPE" : "XML SCHEMA COLLECTION";
			levels.Add("@level0type=" + Literal(Yukon ? "SCHEMA" : "USER") + ",@level0name=" + Literal(owner.EffectiveSchema));
			if (!Yukon && ownerKind == "TYPE")
			{
				levels.Clear();
				levels.Add("@level0type=" + Literal("TYPE") + ",@level0name=" + Literal(owner.EffectiveName));
				return;
			}
			levels.Add("@level1type=" + Literal(ownerKind) + ",@level1name=" + Literal(owner.EffectiveName));
			if (kind != null)
			{
				levels.Add("@level2type=" + Literal(kind) + ",@level2name=" + Literal(name));
			}
		}

		internal static string ValueLiteral(object value)
		{
			if (value == null || value is DBNull)
			{
				return "NULL";
			}
			if (value is string)
			{
				return Literal((string)value);
			}
			if (value is bool)
			{
				return (bool)value ? "1" : "0";
			}
			if (value is byte[])
			{
				return "0x" + BitConverter.ToString((byte[])value).Replace("-", "");
			}
			if (value is DateTime)
			{
				return Literal(((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture));
			}
			if (value is IFormattable)
			{
				return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
			}
			return Literal(value.ToString());
		}

		// Full-text

		void ScriptFullTextIndex(FullTextIndex index)
		{
			Table table = (Table)index.m_Parent;
			if (Yukon)
			{
				if (Drops)
				{
					Add("DROP FULLTEXT INDEX ON " + Name(table));
					return;
				}
				List<string> columns = new List<string>();
				foreach (KeyValuePair<string, int> column in index.Columns)
				{
					columns.Add(Quote(column.Key) + " LANGUAGE " + column.Value.ToString(CultureInfo.InvariantCulture));
				}
				string tracking = index.ChangeTracking.ToUpperInvariant() == "MANUAL" ? "MANUAL" : index.ChangeTracking.ToUpperInvariant() == "OFF" ? "OFF" : "AUTO";
				Add("CREATE FULLTEXT INDEX ON " + Name(table) + "(" + string.Join(", ", columns.ToArray()) + ")\r\nKEY INDEX " + Quote(index.UniqueIndexName)
					+ " ON " + Quote(index.CatalogName) + "\r\nWITH CHANGE_TRACKING " + tracking);
				return;
			}
			string tableName = Literal(FullName(table));
			if (Drops)
			{
				Add("EXEC dbo.sp_fulltext_table @tabname=" + tableName + ", @action=N'drop'");
				return;
			}
			Add("EXEC dbo.sp_fulltext_table @tabname=" + tableName + ", @action=N'create', @keyname=" + Literal(index.UniqueIndexName) + ", @ftcat=" + Literal(index.CatalogName));
			foreach (KeyValuePair<string, int> column in index.Columns)
			{
				Add("EXEC dbo.sp_fulltext_column @tabname=" + tableName + ", @colname=" + Literal(column.Key) + ", @action=N'add', @language=" + column.Value.ToString(CultureInfo.InvariantCulture));
			}
			Add("EXEC dbo.sp_fulltext_table @tabname=" + tableName + ", @action=N'activate'");
		}

		void ScriptFullTextCatalog(FullTextCatalog catalog)
		{
			if (Yukon)
			{
				Add(Drops ? "DROP FULLTEXT CATALOG " + Quote(catalog.EffectiveName)
					: "CREATE FULLTEXT CATALOG " + Quote(catalog.EffectiveName) + (catalog.RootPath.Length != 0 ? "\r\nIN PATH " + Literal(catalog.RootPath) : "")
						+ "\r\nWITH ACCENT_SENSITIVITY = " + (catalog.IsAccentSensitive ? "ON" : "OFF") + (catalog.IsDefault ? "\r\nAS DEFAULT" : ""));
				return;
			}
			Add("EXEC dbo.sp_fulltext_catalog @ftcat=" + Literal(catalog.EffectiveName) + ", @action=" + (Drops ? "N'drop'" : "N'create'")
				+ (!Drops && catalog.RootPath.Length != 0 ? ", @path=" + Literal(catalog.RootPath) : ""));
		}

		// Types, XML schema collections, assemblies, partitioning

		void ScriptUserDefinedDataType(UserDefinedDataType type)
		{
			string baseType = SystemTypeText(TypeNames.FromName(type.SystemType, type.MaxLength), type.MaxLength, type.NumericPrecision, type.NumericScale);
			if (Yukon)
			{
				Add(Drops ? "DROP TYPE " + Name(type) : "CREATE TYPE " + Name(type) + " FROM " + baseType + (type.Nullable ? " NULL" : " NOT NULL"));
			}
			else
			{
				Add(Drops ? "EXEC dbo.sp_droptype @typename=" + Literal(type.EffectiveName)
					: "EXEC dbo.sp_addtype @typename=" + Literal(type.EffectiveName) + ", @phystype=" + Literal(baseType.Replace("[", "").Replace("]", ""))
						+ ", @nulltype=" + Literal(type.Nullable ? "NULL" : "NOT NULL") + ", @owner=" + Literal(type.EffectiveSchema));
			}
			if (!Drops && m_Options.Bindings)
			{
				Bindings(type.Default, type.DefaultSchema, type.Rule, type.RuleSchema, Yukon ? FullName(type) : Quote(type.EffectiveName));
			}
		}

		void ScriptUserDefinedType(UserDefinedType type)
		{
			Add(Drops ? "DROP TYPE " + Name(type) : "CREATE TYPE " + Name(type) + "\r\nEXTERNAL NAME " + Quote(type.AssemblyName) + "." + Quote(type.ClassName));
		}

		void ScriptXmlSchemaCollection(XmlSchemaCollection collection)
		{
			if (Drops)
			{
				Add("DROP XML SCHEMA COLLECTION " + Name(collection));
				return;
			}
			string text = collection.OwningDatabase.Catalog.XmlSchemaText(collection.Schema, collection.Name);
			Add("CREATE XML SCHEMA COLLECTION " + Name(collection) + " AS " + Literal(text));
		}

		void ScriptAssembly(SqlAssembly assembly)
		{
			if (Drops)
			{
				Add("DROP ASSEMBLY " + Quote(assembly.EffectiveName));
				return;
			}
			byte[] bits = assembly.OwningDatabase.Catalog.AssemblyBits(assembly.ID);
			Add("CREATE ASSEMBLY " + Quote(assembly.EffectiveName) + "\r\nFROM " + ValueLiteral(bits) + "\r\nWITH PERMISSION_SET = " + (assembly.PermissionSet == "EXTERNAL_ACCESS" ? "EXTERNAL_ACCESS" : assembly.PermissionSet.Replace("_ACCESS", "")));
		}

		void ScriptPartitionFunction(PartitionFunction function)
		{
			if (Drops)
			{
				Add("DROP PARTITION FUNCTION " + Quote(function.EffectiveName));
				return;
			}
			bool right;
			string type;
			List<object> values = function.OwningDatabase.Catalog.PartitionFunctionRange(function.ID, out right, out type);
			List<string> literals = new List<string>();
			foreach (object value in values)
			{
				literals.Add(ValueLiteral(value));
			}
			Add("CREATE PARTITION FUNCTION " + Quote(function.EffectiveName) + "(" + type + ") AS RANGE " + (right ? "RIGHT" : "LEFT") + " FOR VALUES (" + string.Join(", ", literals.ToArray()) + ")");
		}

		void ScriptPartitionScheme(PartitionScheme scheme)
		{
			if (Drops)
			{
				Add("DROP PARTITION SCHEME " + Quote(scheme.EffectiveName));
				return;
			}
			List<string> fileGroups = scheme.OwningDatabase.Catalog.PartitionSchemeFileGroups(scheme.ID);
			Add("CREATE PARTITION SCHEME " + Quote(scheme.EffectiveName) + " AS PARTITION " + Quote(scheme.PartitionFunction) + " TO (" + ColumnList(fileGroups) + ")");
		}
	}

	internal static class TypeNames
	{
		static readonly string[] s_Names =
		{
			"bigint", "binary", "bit", "char", "datetime", "decimal", "float", "image", "int", "money", "nchar", "ntext", "nvarchar",
			"real", "smalldatetime", "smallint", "smallmoney", "text", "timestamp", "tinyint", "uniqueidentifier", "varbinary", "varchar", "sql_variant", "xml"
		};

		static readonly SqlDataType[] s_Types =
		{
			SqlDataType.BigInt, SqlDataType.Binary, SqlDataType.Bit, SqlDataType.Char, SqlDataType.DateTime, SqlDataType.Decimal, SqlDataType.Float,
			SqlDataType.Image, SqlDataType.Int, SqlDataType.Money, SqlDataType.NChar, SqlDataType.NText, SqlDataType.NVarChar, SqlDataType.Real,
			SqlDataType.SmallDateTime, SqlDataType.SmallInt, SqlDataType.SmallMoney, SqlDataType.Text, SqlDataType.Timestamp, SqlDataType.TinyInt,
			SqlDataType.UniqueIdentifier, SqlDataType.VarBinary, SqlDataType.VarChar, SqlDataType.Variant, SqlDataType.Xml
		};

		internal static string SystemName(SqlDataType type)
		{
			switch (type)
			{
				case SqlDataType.NVarCharMax: return "nvarchar";
				case SqlDataType.VarCharMax: return "varchar";
				case SqlDataType.VarBinaryMax: return "varbinary";
			}
			int i = Array.IndexOf(s_Types, type);
			return i < 0 ? null : s_Names[i];
		}

		internal static SqlDataType FromName(string name, int maxLength)
		{
			name = (name ?? "").ToLowerInvariant();
			if (name == "numeric")
			{
				return SqlDataType.Decimal;
			}
			if (name == "sysname")
			{
				return SqlDataType.NVarChar;
			}
			int i = Array.IndexOf(s_Names, name);
			if (i < 0)
			{
				return SqlDataType.None;
			}
			SqlDataType type = s_Types[i];
			if (maxLength == -1)
			{
				switch (type)
				{
					case SqlDataType.NVarChar: return SqlDataType.NVarCharMax;
					case SqlDataType.VarChar: return SqlDataType.VarCharMax;
					case SqlDataType.VarBinary: return SqlDataType.VarBinaryMax;
				}
			}
			return type;
		}

		internal static bool IsUnicode(string name)
		{
			name = (name ?? "").ToLowerInvariant();
			return name == "nchar" || name == "nvarchar" || name == "sysname";
		}
	}

	// Reads the header of stored module text (CREATE <kind> <name> ... AS) without touching the rest.
	internal static class ModuleHeader
	{
		// Moves past whitespace and comments and returns the next token: a bare word (upper case), a quoted name, a string or one character.
		static string Next(string text, ref int i, out int start)
		{
			while (i < text.Length)
			{
				if (char.IsWhiteSpace(text[i]))
				{
					i++;
				}
				else if (text[i] == '-' && i + 1 < text.Length && text[i + 1] == '-')
				{
					while (i < text.Length && text[i] != '\n')
					{
						i++;
					}
				}
				else if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
				{
					int depth = 0;
					do
					{
						if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
						{
							depth++; i += 2;
						}
						else if (text[i] == '*' && i + 1 < text.Length && text[i + 1] == '/')
						{
							depth--; i += 2;
						}
						else
						{
							i++;
						}
					}
					while (depth > 0 && i < text.Length);
				}
				else
				{
					break;
				}
			}
			start = i;
			if (i >= text.Length)
			{
				return null;
			}
			char c = text[i];
			if (c == '[' || c == '"' || c == '\'' || ((c == 'N' || c == 'n') && i + 1 < text.Length && text[i + 1] == '\''))
			{
				if (c == 'N' || c == 'n')
				{
					i++;
					c = '\'';
				}
				char close = c == '[' ? ']' : c;
				i++;
				while (i < text.Length)
				{
					if (text[i] == close)
					{
						if (i + 1 < text.Length && text[i + 1] == close)
						{
							i += 2;
							continue;
						}
						i++;
						break;
					}
					i++;
				}
				return text.Substring(start, i - start);
			}
			if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$')
			{
				while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '@' || text[i] == '#' || text[i] == '$'))
				{
					i++;
				}
				return text.Substring(start, i - start).ToUpperInvariant();
			}
			i++;
			return c.ToString();
		}

		// The text after the AS that ends the header (outside parentheses, not EXECUTE AS).
		internal static string Body(string definition)
		{
			int i = 0;
			int start;
			int depth = 0;
			string previous = null;
			string token;
			while ((token = Next(definition, ref i, out start)) != null)
			{
				if (token == "(")
				{
					depth++;
				}
				else if (token == ")")
				{
					depth--;
				}
				else if (token == "AS" && depth == 0 && previous != "EXECUTE" && previous != "EXEC")
				{
					return definition.Substring(i);
				}
				previous = token;
			}
			return definition;
		}

		// Replaces the object name after CREATE <kind> with the given one.
		internal static string Rename(string definition, string name)
		{
			int i = 0;
			int start;
			string token = Next(definition, ref i, out start);
			if (token != "CREATE")
			{
				return definition;
			}
			Next(definition, ref i, out start);
			int nameStart = -1;
			int nameEnd = i;
			while (true)
			{
				int save = i;
				token = Next(definition, ref i, out start);
				if (token == null || token == "(" || token == "@" || (token.Length > 0 && token[0] == '@'))
				{
					i = save;
					break;
				}
				if (nameStart < 0)
				{
					nameStart = start;
				}
				nameEnd = i;
				save = i;
				token = Next(definition, ref i, out start);
				if (token != ".")
				{
					i = save;
					break;
				}
			}
			return nameStart < 0 ? definition : definition.Substring(0, nameStart) + name + definition.Substring(nameEnd);
		}
	}
}
