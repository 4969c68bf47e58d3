// Replacement for SMO (Microsoft.SqlServer.Management.Smo), written from the agent's calls:
// the object model, loaded from the server (Catalog.cs) or built offline by the agent.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Microsoft.SqlServer.Management.Smo
{
	/// <summary>
	/// Plain holder classes for the SQL Server object model: data types, columns, constraints,
	/// indexes, statistics, triggers, extended properties, tables and views, modules with their
	/// parameters, and database-level objects such as types, assemblies, partition functions and
	/// full-text catalogs. Each object takes its parent and name from its constructor, creates its
	/// own child and extended-property collections, and turns a null assigned to a string property
	/// into an empty string. Several values that SMO exposes as public properties are held here as
	/// internal fields, filled in by the loader or by the agent. Table.FullTextIndex is the only
	/// member that reaches back to the server: for a table built with the loaded flag set, the
	/// first read asks the owning database's Catalog to load full-text indexes, and later reads
	/// return the stored field.
	/// </summary>
	public class DataType
	{
		SqlDataType m_SqlDataType;
		string m_Name = "";
		string m_Schema = "";
		int m_MaximumLength;
		internal int NumericPrecision;
		internal int NumericScale;

		public DataType()
		{
		}

		public DataType(UserDefinedDataType userDefinedDataType)
		{
			m_SqlDataType = SqlDataType.UserDefinedDataType;
			m_Name = userDefinedDataType.Name;
			m_Schema = userDefinedDataType.Schema;
			m_MaximumLength = userDefinedDataType.MaxLength;
			NumericPrecision = userDefinedDataType.NumericPrecision;
			NumericScale = userDefinedDataType.NumericScale;
		}

		internal DataType(SqlDataType sqlDataType, string name, string schema, int maximumLength, int precision, int scale)
		{
			m_SqlDataType = sqlDataType;
			m_Name = name ?? "";
			m_Schema = schema ?? "";
			m_MaximumLength = maximumLength;
			NumericPrecision = precision;
			NumericScale = scale;
		}

		public string Name
		{
			get { return m_Name; }
			set { m_Name = value ?? ""; }
		}

		public string Schema
		{
			get { return m_Schema; }
		}

		// Setting a system type names the type after it (a user-defined type keeps its name).
		public SqlDataType SqlDataType
		{
			get { return m_SqlDataType; }
			set
			{
				m_SqlDataType = value;
				string name = TypeNames.SystemName(value);
				if (name != null)
				{
					m_Name = value == SqlDataType.Xml ? "" : name;
					m_Schema = "";
				}
			}
		}

		public int MaximumLength
		{
			get { return m_MaximumLength; }
			set { m_MaximumLength = value; }
		}

		internal DataType Copy()
		{
			return (DataType)MemberwiseClone();
		}
	}

	public sealed class Column : ScriptNameObjectBase, IExtendedProperties
	{
		DataType m_DataType = new DataType();
		bool m_Nullable = true;
		bool m_RowGuidCol;
		string m_Collation = "";
		string m_Default = "";
		string m_DefaultSchema = "";
		string m_Rule = "";
		string m_RuleSchema = "";
		internal DefaultConstraint m_DefaultConstraint;
		readonly ExtendedPropertyCollection m_ExtendedProperties = new ExtendedPropertyCollection();
		internal int ID;
		internal bool Identity;
		internal decimal IdentitySeed = 1;
		internal decimal IdentityIncrement = 1;
		internal bool NotForReplication;
		internal bool Computed;
		internal string ComputedText = "";
		internal bool IsPersisted;
		internal bool AnsiPaddingStatus = true;

		public Column(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}

		public SqlSmoObject Parent { get { return m_Parent; } }

		public DataType DataType
		{
			get { return m_DataType; }
			set { m_DataType = value; }
		}

		public bool Nullable { get { return m_Nullable; } set { m_Nullable = value; } }
		public bool RowGuidCol { get { return m_RowGuidCol; } set { m_RowGuidCol = value; } }
		public string Collation { get { return m_Collation; } set { m_Collation = value ?? ""; } }
		public string Default { get { return m_Default; } set { m_Default = value ?? ""; } }
		public string DefaultSchema { get { return m_DefaultSchema; } set { m_DefaultSchema = value ?? ""; } }
		public string Rule { get { return m_Rule; } set { m_Rule = value ?? ""; } }
		public string RuleSchema { get { return m_RuleSchema; } set { m_RuleSchema = value ?? ""; } }
		public DefaultConstraint DefaultConstraint { get { return m_DefaultConstraint; } }
		public ExtendedPropertyCollection ExtendedProperties { get { return m_ExtendedProperties; } }
	}

	public sealed class DefaultConstraint : ScriptNameObjectBase, IExtendedProperties
	{
		readonly ExtendedPropertyCollection m_ExtendedProperties = new ExtendedPropertyCollection();
		internal string Text = "";
		internal bool IsSystemNamed;

		internal DefaultConstraint(Column parent, string name, string text)
			: base(parent, name)
		{
			Text = text;
		}

		public Column Parent { get { return (Column)m_Parent; } }
		public ExtendedPropertyCollection ExtendedProperties { get { return m_ExtendedProperties; } }
	}

	public sealed class Check : ScriptNameObjectBase, IExtendedProperties
	{
		readonly ExtendedPropertyCollection m_ExtendedProperties = new ExtendedPropertyCollection();
		internal string Text = "";
		internal bool IsSystemNamed;
		internal bool NotForReplication;
		internal bool IsChecked = true;
		internal bool IsEnabled = true;

		internal Check(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}

		public SqlSmoObject Parent { get { return m_Parent; } }
		public ExtendedPropertyCollection ExtendedProperties { get { return m_ExtendedProperties; } }
	}

	public sealed class ForeignKeyColumn : NamedSmoObject
	{
		internal string ReferencedColumn;

		internal ForeignKeyColumn(ForeignKey parent, string name, string referencedColumn)
			: base(parent, name)
		{
			ReferencedColumn = referencedColumn;
		}
	}

	public sealed class ForeignKey : ScriptNameObjectBase, IExtendedProperties
	{
		readonly SmoCollection<ForeignKeyColumn> m_Columns = new SmoCollection<ForeignKeyColumn>();
		readonly ExtendedPropertyCollection m_ExtendedProperties = new ExtendedPropertyCollection();
		string m_ScriptReferencedTable = "";
		string m_ScriptReferencedTableSchema = "";
		internal string m_ReferencedTable;
		internal string m_ReferencedTableSchema;
		internal string m_ReferencedKey;
		internal bool m_IsSystemNamed;
		internal ForeignKeyAction m_DeleteAction;
		internal ForeignKeyAction m_UpdateAction;
		internal bool NotForReplication;
		internal bool IsChecked = true;
		internal bool IsEnabled = true;

		internal ForeignKey(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}

		public SqlSmoObject Parent { get { return m_Parent; } }
		public SmoCollection<ForeignKeyColumn> Columns { get { return m_Columns; } }
		/// <summary>
		/// ReferencedTable, ReferencedTableSchema, DeleteAction and UpdateAction can only be read
		/// in this stub; SMO's ForeignKey lets all four be set when a key is built.
		/// </summary>
		public string ReferencedTable { get { return m_ReferencedTable; } }
		public string ReferencedTableSchema { get { return m_ReferencedTableSchema; } }
		public string ReferencedKey { get { return m_ReferencedKey; } }
		public bool IsSystemNamed { get { return m_IsSystemNamed; } }
		public ForeignKeyAction DeleteAction { get { return m_DeleteAction; } }
		public ForeignKeyAction UpdateAction { get { return m_UpdateAction; } }
		public string ScriptReferencedTable { get { return m_ScriptReferencedTable; } set { m_ScriptReferencedTable = value ?? ""; } }
		public string ScriptReferencedTableSchema { get { return m_ScriptReferencedTableSchema; } set { m_ScriptReferencedTableSchema = value ?? ""; } }
		public ExtendedPropertyCollection ExtendedProperties { get { return m_ExtendedProperties; } }
	}

	public sealed class IndexedColumn : NamedSmoObject
	{
		bool m_Descending;
		internal bool IsIncluded;

		public IndexedColumn(Index index, string name)
			: base(index, name)
		{
		}

		public bool Descending { get { return m_Descending; } set { m_Descending = value; } }
	}

	public sealed class PartitionSchemeParameter : NamedSmoObject
	{
		public PartitionSchemeParameter(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}
	}

	public sealed class Index : ScriptNameObjectBase, IExtendedProperties
	{
		readonly SmoCollection<IndexedColumn> m_IndexedColumns = new SmoCollection<IndexedColumn>();
		readonly SmoCollection<PartitionSchemeParameter> m_PartitionSchemeParameters = new SmoCollection<PartitionSchemeParameter>();
		readonly ExtendedPropertyCollection m_ExtendedProperties = new ExtendedPropertyCollection();
		IndexKeyType m_IndexKeyType;
		bool m_IsClustered;
		bool m_IsUnique;
		string m_FileGroup = "";
		string m_PartitionScheme = "";
		byte m_FillFactor;
		internal int ID;
		internal bool IsSystemNamed;

		public Index(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}

		public SqlSmoObject Parent { get { return m_Parent; } }
		public IndexKeyType IndexKeyType { get { return m_IndexKeyType; } set { m_IndexKeyType = value; } }
		public bool IsClustered { get { return m_IsClustered; } set { m_IsClustered = value; } }
		public bool IsUnique { get { return m_IsUnique; } set { m_IsUnique = value; } }
		public string FileGroup { get { return m_FileGroup; } set { m_FileGroup = value ?? ""; } }
		public byte FillFactor { get { return m_FillFactor; } set { m_FillFactor = value; } }
		public bool PadIndex { get; set; }
		public bool IgnoreDuplicateKeys { get; set; }
		public bool NoAutomaticRecomputation { get; set; }
		public bool DisallowPageLocks { get; set; }
		public bool DisallowRowLocks { get; set; }
		public bool CompactLargeObjects { get; set; }
		public int MaximumDegreeOfParallelism { get; set; }
		public bool OnlineIndexOperation { get; set; }
		public bool SortInTempdb { get; set; }
		public string PartitionScheme { get { return m_PartitionScheme; } set { m_PartitionScheme = value ?? ""; } }
		public SmoCollection<PartitionSchemeParameter> PartitionSchemeParameters { get { return m_PartitionSchemeParameters; } }
		public SmoCollection<IndexedColumn> IndexedColumns { get { return m_IndexedColumns; } }
		public ExtendedPropertyCollection ExtendedProperties { get { return m_ExtendedProperties; } }
	}

	public sealed class StatisticColumn : NamedSmoObject
	{
		public StatisticColumn(Statistic statistic, string name)
			: base(statistic, name)
		{
		}
	}

	public sealed class Statistic : ScriptNameObjectBase
	{
		readonly SmoCollection<StatisticColumn> m_StatisticColumns = new SmoCollection<StatisticColumn>();
		internal bool m_IsAutoCreated;
		internal bool m_IsFromIndexCreation;
		internal bool NoAutomaticRecomputation;

		public Statistic(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}

		public bool IsAutoCreated { get { return m_IsAutoCreated; } }
		public bool IsFromIndexCreation { get { return m_IsFromIndexCreation; } }
		public SmoCollection<StatisticColumn> StatisticColumns { get { return m_StatisticColumns; } }
	}

	public sealed class Trigger : ScriptNameObjectBase, IExtendedProperties
	{
		readonly ExtendedPropertyCollection m_ExtendedProperties = new ExtendedPropertyCollection();
		string m_TextBody = "";
		string m_AssemblyName = "";
		string m_ClassName = "";
		string m_MethodName = "";
		bool m_AnsiNullsStatus = true;
		bool m_QuotedIdentifierStatus = true;
		internal bool m_IsEnabled = true;
		internal bool m_IsEncrypted;
		internal bool m_IsSystemObject;

		public Trigger(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}

		public SqlSmoObject Parent { get { return m_Parent; } }
		public string TextBody { get { return m_TextBody; } set { m_TextBody = value ?? ""; } }
		public string AssemblyName { get { return m_AssemblyName; } set { m_AssemblyName = value ?? ""; } }
		public string ClassName { get { return m_ClassName; } set { m_ClassName = value ?? ""; } }
		public string MethodName { get { return m_MethodName; } set { m_MethodName = value ?? ""; } }
		public bool AnsiNullsStatus { get { return m_AnsiNullsStatus; } set { m_AnsiNullsStatus = value; } }
		public bool QuotedIdentifierStatus { get { return m_QuotedIdentifierStatus; } set { m_QuotedIdentifierStatus = value; } }
		public bool Insert { get; set; }
		public bool Update { get; set; }
		public bool Delete { get; set; }
		// 0: none, 1: first, 2: last (sp_settriggerorder).
		public int InsertOrder { get; set; }
		public int UpdateOrder { get; set; }
		public int DeleteOrder { get; set; }
		public bool InsteadOf { get; set; }
		public bool NotForReplication { get; set; }
		/// <summary>
		/// IsEnabled can only be read in this stub, unlike SMO's Trigger, where it can also be set.
		/// </summary>
		public bool IsEnabled { get { return m_IsEnabled; } }
		public bool IsEncrypted { get { return m_IsEncrypted; } }
		public bool IsSystemObject { get { return m_IsSystemObject; } }
		public ExtendedPropertyCollection ExtendedProperties { get { return m_ExtendedProperties; } }
	}

	public sealed class ExtendedProperty : ScriptNameObjectBase
	{
		object m_Value;

		public ExtendedProperty(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}

		public SqlSmoObject Parent { get { return m_Parent; } }
		public object Value { get { return m_Value; } set { m_Value = value; } }
	}

	public sealed class FullTextIndex : SqlSmoObject
	{
		string m_UniqueIndexName = "";
		internal string m_CatalogName = "";
		internal readonly List<KeyValuePair<string, int>> Columns = new List<KeyValuePair<string, int>>();
		internal string ChangeTracking = "AUTO";

		internal FullTextIndex(Table parent)
		{
			m_Parent = parent;
		}

		public string CatalogName { get { return m_CatalogName; } }
		public string UniqueIndexName { get { return m_UniqueIndexName; } set { m_UniqueIndexName = value ?? ""; } }
	}

	// Tables and views: the column-bearing objects.
	public abstract class TableViewBase : ScriptSchemaObjectBase, IExtendedProperties
	{
		readonly ColumnCollection m_Columns = new ColumnCollection();
		readonly SmoCollection<Index> m_Indexes = new SmoCollection<Index>();
		readonly SmoCollection<Trigger> m_Triggers = new SmoCollection<Trigger>();
		readonly StatisticCollection m_Statistics = new StatisticCollection();
		readonly ExtendedPropertyCollection m_ExtendedProperties = new ExtendedPropertyCollection();
		internal bool m_AnsiNullsStatus = true;
		internal bool m_QuotedIdentifierStatus = true;
		internal int ID;

		internal TableViewBase(SqlSmoObject parent, string name, string schema)
			: base(parent, name, schema)
		{
		}

		public ColumnCollection Columns { get { return m_Columns; } }
		public SmoCollection<Index> Indexes { get { return m_Indexes; } }
		public SmoCollection<Trigger> Triggers { get { return m_Triggers; } }
		public StatisticCollection Statistics { get { return m_Statistics; } }
		public ExtendedPropertyCollection ExtendedProperties { get { return m_ExtendedProperties; } }
		public bool QuotedIdentifierStatus { get { return m_QuotedIdentifierStatus; } }
	}

	public sealed class Table : TableViewBase
	{
		readonly SmoCollection<ForeignKey> m_ForeignKeys = new SmoCollection<ForeignKey>();
		readonly SmoCollection<Check> m_Checks = new SmoCollection<Check>();
		string m_FileGroup = "";
		string m_PartitionScheme = "";
		internal readonly List<string> PartitionSchemeColumns = new List<string>();
		internal string TextFileGroup = "";
		internal FullTextIndex m_FullTextIndex;
		internal bool m_FullTextIndexLoaded;

		public Table(Database database, string name, string schema)
			: base(database, name, schema)
		{
			m_FullTextIndexLoaded = true;
		}

		internal Table(Database database, string name, string schema, bool loaded)
			: base(database, name, schema)
		{
			m_FullTextIndexLoaded = !loaded;
		}

		public bool AnsiNullsStatus { get { return m_AnsiNullsStatus; } set { m_AnsiNullsStatus = value; } }
		public SmoCollection<ForeignKey> ForeignKeys { get { return m_ForeignKeys; } }
		public SmoCollection<Check> Checks { get { return m_Checks; } }
		public string FileGroup { get { return m_FileGroup; } set { m_FileGroup = value ?? ""; } }
		public string PartitionScheme { get { return m_PartitionScheme; } set { m_PartitionScheme = value ?? ""; } }

		public FullTextIndex FullTextIndex
		{
			get
			{
				if (!m_FullTextIndexLoaded)
				{
					m_FullTextIndexLoaded = true;
					OwningDatabase.Catalog.LoadFullTextIndexes();
				}
				return m_FullTextIndex;
			}
		}
	}

	public sealed class View : TableViewBase
	{
		internal bool m_IsSchemaBound;
		internal ModuleText Module = new ModuleText();

		internal View(Database database, string name, string schema)
			: base(database, name, schema)
		{
		}

		/// <summary>
		/// AnsiNullsStatus can only be read on a view in this stub, unlike SMO's View, where it can
		/// also be set.
		/// </summary>
		public bool AnsiNullsStatus { get { return m_AnsiNullsStatus; } }
		public bool IsSchemaBound { get { return m_IsSchemaBound; } }

		// One row per column: ID, Name, DataType, Length, NumericPrecision, NumericScale, Nullable, Collation, AnsiPaddingStatus, RowGuidCol.
		public DataTable EnumColumns()
		{
			DataTable table = new DataTable("Column");
			table.Locale = CultureInfo.InvariantCulture;
			table.Columns.Add("ID", typeof(int));
			table.Columns.Add("Name", typeof(string));
			table.Columns.Add("DataType", typeof(string));
			table.Columns.Add("Length", typeof(int));
			table.Columns.Add("NumericPrecision", typeof(int));
			table.Columns.Add("NumericScale", typeof(int));
			table.Columns.Add("Nullable", typeof(bool));
			table.Columns.Add("Collation", typeof(string));
			table.Columns.Add("AnsiPaddingStatus", typeof(bool));
			table.Columns.Add("RowGuidCol", typeof(bool));
			foreach (Column column in Columns)
			{
				DataType type = column.DataType;
				string typeName = type.SqlDataType == SqlDataType.Xml ? "xml" : type.Name;
				table.Rows.Add(column.ID, column.Name, typeName, type.MaximumLength, type.NumericPrecision, type.NumericScale,
					column.Nullable, column.Collation.Length == 0 ? (object)DBNull.Value : column.Collation, column.AnsiPaddingStatus, column.RowGuidCol);
			}
			return table;
		}
	}

	// Module text as stored on the server: the header up to the AS that starts the body, then the body.
	internal sealed class ModuleText
	{
		public string Definition = "";
		public bool AnsiNullsStatus = true;
		public bool QuotedIdentifierStatus = true;
		public string AssemblyName = "";
		public string ClassName = "";
		public string MethodName = "";
	}

	public abstract class ParameterBase : ScriptNameObjectBase, IExtendedProperties
	{
		DataType m_DataType = new DataType();
		readonly ExtendedPropertyCollection m_ExtendedProperties = new ExtendedPropertyCollection();
		internal int ID;
		internal bool IsOutput;

		internal ParameterBase(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}

		public SqlSmoObject Parent { get { return m_Parent; } }
		public DataType DataType { get { return m_DataType; } set { m_DataType = value; } }
		public ExtendedPropertyCollection ExtendedProperties { get { return m_ExtendedProperties; } }
	}

	public sealed class StoredProcedureParameter : ParameterBase
	{
		internal StoredProcedureParameter(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}
	}

	public sealed class UserDefinedFunctionParameter : ParameterBase
	{
		internal UserDefinedFunctionParameter(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}
	}

	public sealed class UserDefinedAggregateParameter : ParameterBase
	{
		internal UserDefinedAggregateParameter(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}
	}

	public abstract class ModuleObjectBase : ScriptSchemaObjectBase, IExtendedProperties
	{
		readonly ExtendedPropertyCollection m_ExtendedProperties = new ExtendedPropertyCollection();
		internal ModuleText Module = new ModuleText();
		internal int ID;

		internal ModuleObjectBase(SqlSmoObject parent, string name, string schema)
			: base(parent, name, schema)
		{
		}

		public ExtendedPropertyCollection ExtendedProperties { get { return m_ExtendedProperties; } }
		public string AssemblyName { get { return Module.AssemblyName; } }
	}

	public sealed class StoredProcedure : ModuleObjectBase
	{
		readonly SmoCollection<StoredProcedureParameter> m_Parameters = new SmoCollection<StoredProcedureParameter>();

		internal StoredProcedure(Database database, string name, string schema)
			: base(database, name, schema)
		{
		}

		public bool QuotedIdentifierStatus { get { return Module.QuotedIdentifierStatus; } }
		public SmoCollection<StoredProcedureParameter> Parameters { get { return m_Parameters; } }
	}

	public sealed class UserDefinedFunction : ModuleObjectBase
	{
		readonly SmoCollection<UserDefinedFunctionParameter> m_Parameters = new SmoCollection<UserDefinedFunctionParameter>();
		readonly ColumnCollection m_Columns = new ColumnCollection();
		internal DataType m_DataType = new DataType();
		internal UserDefinedFunctionType m_FunctionType;
		internal bool m_IsSchemaBound;

		internal UserDefinedFunction(Database database, string name, string schema)
			: base(database, name, schema)
		{
		}

		public bool QuotedIdentifierStatus { get { return Module.QuotedIdentifierStatus; } }
		public bool IsSchemaBound { get { return m_IsSchemaBound; } }
		public UserDefinedFunctionType FunctionType { get { return m_FunctionType; } }
		public DataType DataType { get { return m_DataType; } }
		public ColumnCollection Columns { get { return m_Columns; } }
		public SmoCollection<UserDefinedFunctionParameter> Parameters { get { return m_Parameters; } }
	}

	public sealed class UserDefinedAggregate : ModuleObjectBase
	{
		readonly SmoCollection<UserDefinedAggregateParameter> m_Parameters = new SmoCollection<UserDefinedAggregateParameter>();
		internal DataType ReturnType = new DataType();

		internal UserDefinedAggregate(Database database, string name, string schema)
			: base(database, name, schema)
		{
		}

		public SmoCollection<UserDefinedAggregateParameter> Parameters { get { return m_Parameters; } }
	}

	public sealed class Default : ModuleObjectBase
	{
		internal Default(Database database, string name, string schema)
			: base(database, name, schema)
		{
		}
	}

	public sealed class Rule : ModuleObjectBase
	{
		internal Rule(Database database, string name, string schema)
			: base(database, name, schema)
		{
		}
	}

	public sealed class UserDefinedDataType : ScriptSchemaObjectBase, IExtendedProperties
	{
		readonly ExtendedPropertyCollection m_ExtendedProperties = new ExtendedPropertyCollection();
		string m_SystemType = "";
		string m_Default = "";
		string m_DefaultSchema = "";
		string m_Rule = "";
		string m_RuleSchema = "";
		internal int m_ID;
		internal int m_Length;
		internal int m_MaxLength;
		internal int NumericPrecision;
		internal int NumericScale;
		internal bool Nullable = true;

		internal UserDefinedDataType(Database database, string name, string schema)
			: base(database, name, schema)
		{
		}

		public int ID { get { return m_ID; } }
		public string SystemType { get { return m_SystemType; } set { m_SystemType = value ?? ""; } }
		// Length in characters for character types; -1 for (max).
		public int Length { get { return m_Length; } }
		public int MaxLength { get { return m_MaxLength; } }
		public string Default { get { return m_Default; } set { m_Default = value ?? ""; } }
		public string DefaultSchema { get { return m_DefaultSchema; } set { m_DefaultSchema = value ?? ""; } }
		public string Rule { get { return m_Rule; } set { m_Rule = value ?? ""; } }
		public string RuleSchema { get { return m_RuleSchema; } set { m_RuleSchema = value ?? ""; } }
		public ExtendedPropertyCollection ExtendedProperties { get { return m_ExtendedProperties; } }
	}

	public sealed class UserDefinedType : ScriptSchemaObjectBase
	{
		internal int m_ID;
		internal string m_AssemblyName = "";
		internal string ClassName = "";

		internal UserDefinedType(Database database, string name, string schema)
			: base(database, name, schema)
		{
		}

		public int ID { get { return m_ID; } }
		public string AssemblyName { get { return m_AssemblyName; } }
	}

	public sealed class XmlSchemaCollection : ScriptSchemaObjectBase
	{
		internal int m_ID;

		internal XmlSchemaCollection(Database database, string name, string schema)
			: base(database, name, schema)
		{
		}

		public int ID { get { return m_ID; } }
	}

	public sealed class SqlAssembly : ScriptNameObjectBase
	{
		internal int m_ID;
		internal string PermissionSet = "SAFE";

		internal SqlAssembly(Database database, string name)
			: base(database, name)
		{
		}

		public int ID { get { return m_ID; } }
	}

	public sealed class PartitionFunction : ScriptNameObjectBase
	{
		internal int m_ID;

		internal PartitionFunction(Database database, string name)
			: base(database, name)
		{
		}

		public int ID { get { return m_ID; } }
	}

	public sealed class PartitionScheme : ScriptNameObjectBase
	{
		internal int m_ID;
		internal string m_PartitionFunction = "";

		internal PartitionScheme(Database database, string name)
			: base(database, name)
		{
		}

		public int ID { get { return m_ID; } }
		public string PartitionFunction { get { return m_PartitionFunction; } }
	}

	public sealed class FullTextCatalog : ScriptNameObjectBase
	{
		internal int m_ID;
		string m_RootPath = "";
		internal bool IsDefault;
		internal bool IsAccentSensitive = true;

		internal FullTextCatalog(Database database, string name)
			: base(database, name)
		{
		}

		public int ID { get { return m_ID; } }
		public string RootPath { get { return m_RootPath; } set { m_RootPath = value ?? ""; } }
	}

	public sealed class User : ScriptNameObjectBase
	{
		internal User(Database database, string name)
			: base(database, name)
		{
		}
	}
}
