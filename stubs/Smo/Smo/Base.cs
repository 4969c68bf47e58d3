// Replacement for SMO (Microsoft.SqlServer.Management.Smo), written from the agent's calls:
// object bases, Urn, collections and enums.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

[assembly: AssemblyTitle("Microsoft.SqlServer.Smo")]
[assembly: AssemblyVersion("9.0.242.0")]

namespace Microsoft.SqlServer.Management.Smo
{
	public enum SqlServerVersion
	{
		Version70 = 0,
		Version80 = 1,
		Version90 = 2
	}

	public enum IndexKeyType
	{
		None = 0,
		DriPrimaryKey = 1,
		DriUniqueKey = 2
	}

	public enum ForeignKeyAction
	{
		NoAction = 0,
		Cascade = 1,
		SetNull = 2,
		SetDefault = 3
	}

	public enum UserDefinedFunctionType
	{
		Unknown = 0,
		Scalar = 1,
		Table = 2,
		Inline = 3
	}

	public enum SqlDataType
	{
		None, BigInt, Binary, Bit, Char, DateTime, Decimal, Float, Image, Int, Money, NChar, NText, NVarChar, NVarCharMax,
		Real, SmallDateTime, SmallInt, SmallMoney, Text, Timestamp, TinyInt, UniqueIdentifier, UserDefinedDataType,
		UserDefinedType, VarBinary, VarBinaryMax, VarChar, VarCharMax, Variant, Xml, SysName, Numeric
	}

	[Serializable]
	public class MissingObjectException : Exception
	{
		public MissingObjectException(string message)
			: base(message)
		{
		}
	}

	// An XPath-like object address: Server[@Name='s']/Database[@Name='d']/Table[@Name='t' and @Schema='dbo'].
	public sealed class Urn
	{
		readonly string m_Value;

		public Urn(string value)
		{
			m_Value = value ?? "";
		}

		public string Type
		{
			get
			{
				List<Segment> segments = Parse();
				return segments.Count == 0 ? "" : segments[segments.Count - 1].Type;
			}
		}

		public static string EscapeString(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		public override string ToString()
		{
			return m_Value;
		}

		public static implicit operator Urn(string value)
		{
			return value == null ? null : new Urn(value);
		}

		public static implicit operator string(Urn urn)
		{
			return urn == null ? null : urn.m_Value;
		}

		internal sealed class Segment
		{
			public string Type;
			public Dictionary<string, string> Filter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			public string Get(string attribute)
			{
				string value;
				return Filter.TryGetValue(attribute, out value) ? value : null;
			}
		}

		internal static string Segment1(string type, string name)
		{
			return type + "[@Name='" + EscapeString(name) + "']";
		}

		internal static string Segment2(string type, string name, string schema)
		{
			return type + "[@Name='" + EscapeString(name) + "' and @Schema='" + EscapeString(schema) + "']";
		}

		// Segments split on '/' outside quotes; filters are @Attr='value' joined by 'and'.
		internal List<Segment> Parse()
		{
			List<Segment> segments = new List<Segment>();
			string s = m_Value;
			int i = 0;
			while (i < s.Length)
			{
				Segment segment = new Segment();
				int start = i;
				while (i < s.Length && s[i] != '[' && s[i] != '/')
				{
					i++;
				}
				segment.Type = s.Substring(start, i - start).Trim();
				if (i < s.Length && s[i] == '[')
				{
					i++;
					while (true)
					{
						while (i < s.Length && (char.IsWhiteSpace(s[i])))
						{
							i++;
						}
						if (i >= s.Length)
						{
							throw new FormatException("Bad Urn: " + s);
						}
						if (s[i] == ']')
						{
							i++;
							break;
						}
						if (string.Compare(s, i, "and", 0, 3, StringComparison.OrdinalIgnoreCase) == 0 && i + 3 < s.Length && !char.IsLetterOrDigit(s[i + 3]))
						{
							i += 3;
							continue;
						}
						if (s[i] != '@')
						{
							throw new FormatException("Bad Urn: " + s);
						}
						int nameStart = ++i;
						while (i < s.Length && s[i] != '=' && !char.IsWhiteSpace(s[i]))
						{
							i++;
						}
						string attribute = s.Substring(nameStart, i - nameStart);
						while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '='))
						{
							i++;
						}
						if (i >= s.Length || s[i] != '\'')
						{
							throw new FormatException("Bad Urn: " + s);
						}
						i++;
						StringBuilder value = new StringBuilder();
						while (true)
						{
							if (i >= s.Length)
							{
								throw new FormatException("Bad Urn: " + s);
							}
							if (s[i] == '\'')
							{
								if (i + 1 < s.Length && s[i + 1] == '\'')
								{
									value.Append('\'');
									i += 2;
									continue;
								}
								i++;
								break;
							}
							value.Append(s[i++]);
						}
						segment.Filter[attribute] = value.ToString();
					}
				}
				segments.Add(segment);
				while (i < s.Length && (s[i] == '/' || char.IsWhiteSpace(s[i])))
				{
					i++;
				}
			}
			return segments;
		}
	}

	public interface IExtendedProperties
	{
		ExtendedPropertyCollection ExtendedProperties { get; }
	}

	public abstract class SqlSmoObject
	{
		internal SqlSmoObject m_Parent;
		bool m_IgnoreForScripting;

		internal SqlSmoObject()
		{
		}

		public Urn Urn
		{
			get
			{
				string segment = UrnSegment;
				return new Urn(m_Parent == null ? segment : m_Parent.Urn + "/" + segment);
			}
		}

		public bool IgnoreForScripting
		{
			get { return m_IgnoreForScripting; }
			set { m_IgnoreForScripting = value; }
		}

		internal virtual string UrnSegment
		{
			get { return GetType().Name; }
		}

		internal Database OwningDatabase
		{
			get
			{
				SqlSmoObject o = this;
				while (o != null && !(o is Database))
				{
					o = o.m_Parent;
				}
				return (Database)o;
			}
		}
	}

	public abstract class NamedSmoObject : SqlSmoObject
	{
		internal string m_Name;

		internal NamedSmoObject()
		{
		}

		internal NamedSmoObject(SqlSmoObject parent, string name)
		{
			m_Parent = parent;
			m_Name = name;
		}

		public string Name
		{
			get { return m_Name; }
		}

		internal override string UrnSegment
		{
			get { return Urn.Segment1(GetType().Name, m_Name); }
		}
	}

	public abstract class ScriptNameObjectBase : NamedSmoObject
	{
		string m_ScriptName = "";

		internal ScriptNameObjectBase()
		{
		}

		internal ScriptNameObjectBase(SqlSmoObject parent, string name)
			: base(parent, name)
		{
		}

		public string ScriptName
		{
			get { return m_ScriptName; }
			set { m_ScriptName = value ?? ""; }
		}

		internal string EffectiveName
		{
			get { return m_ScriptName.Length != 0 ? m_ScriptName : m_Name; }
		}
	}

	public abstract class ScriptSchemaObjectBase : ScriptNameObjectBase
	{
		internal string m_Schema;
		string m_ScriptSchema = "";

		internal ScriptSchemaObjectBase()
		{
		}

		internal ScriptSchemaObjectBase(SqlSmoObject parent, string name, string schema)
			: base(parent, name)
		{
			m_Schema = schema;
		}

		public string Schema
		{
			get { return m_Schema; }
		}

		public string ScriptSchema
		{
			get { return m_ScriptSchema; }
			set { m_ScriptSchema = value ?? ""; }
		}

		internal string EffectiveSchema
		{
			get { return m_ScriptSchema.Length != 0 ? m_ScriptSchema : m_Schema; }
		}

		internal override string UrnSegment
		{
			get { return Urn.Segment2(GetType().Name, m_Name, m_Schema); }
		}
	}

	// Objects of one kind under a parent; filled from the server on first use when a loader is set.
	public class SmoCollection<T> : IEnumerable where T : NamedSmoObject
	{
		readonly List<T> m_Items = new List<T>();
		Action m_Loader;

		internal SmoCollection()
		{
		}

		internal SmoCollection(Action loader)
		{
			m_Loader = loader;
		}

		public int Count
		{
			get { EnsureLoaded(); return m_Items.Count; }
		}

		public T this[string name]
		{
			get
			{
				EnsureLoaded();
				T found = null;
				foreach (T item in m_Items)
				{
					if (string.Compare(item.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
					{
						ScriptSchemaObjectBase schemaObject = item as ScriptSchemaObjectBase;
						// When no match is in dbo, this stub still returns the first match from
						// another schema. SMO's one-key indexer looks the name up in the default
						// schema only and gives null otherwise.
						if (schemaObject == null || string.Compare(schemaObject.Schema, "dbo", StringComparison.OrdinalIgnoreCase) == 0)
						{
							return item;
						}
						if (found == null)
						{
							found = item;
						}
					}
				}
				return found;
			}
		}

		public T this[string name, string schema]
		{
			get
			{
				EnsureLoaded();
				foreach (T item in m_Items)
				{
					ScriptSchemaObjectBase schemaObject = item as ScriptSchemaObjectBase;
					if (string.Compare(item.Name, name, StringComparison.OrdinalIgnoreCase) == 0
						&& (schemaObject == null || string.Compare(schemaObject.Schema, schema, StringComparison.OrdinalIgnoreCase) == 0))
					{
						return item;
					}
				}
				return null;
			}
		}

		public void Add(T item)
		{
			// A duplicate name is accepted here without any check, whereas SMO's collections throw
			// when an object with the same key is already present.
			EnsureLoaded();
			m_Items.Add(item);
		}

		public IEnumerator GetEnumerator()
		{
			EnsureLoaded();
			return m_Items.ToArray().GetEnumerator();
		}

		internal List<T> Items
		{
			get { EnsureLoaded(); return m_Items; }
		}

		// Adds an object read from the server (or built offline); the collection then counts as loaded.
		internal void AddLoaded(T item)
		{
			m_Loader = null;
			m_Items.Add(item);
		}

		internal void EnsureLoaded()
		{
			Action loader = m_Loader;
			if (loader != null)
			{
				m_Loader = null;
				loader();
			}
		}
	}

	public sealed class ColumnCollection : SmoCollection<Column>
	{
		internal ColumnCollection()
		{
		}
	}

	public sealed class ExtendedPropertyCollection : SmoCollection<ExtendedProperty>
	{
		internal ExtendedPropertyCollection()
		{
		}
	}

	public sealed class StatisticCollection : SmoCollection<Statistic>
	{
		internal StatisticCollection()
		{
		}
	}

	public sealed class TableCollection : SmoCollection<Table>
	{
		internal TableCollection(Action loader)
			: base(loader)
		{
		}
	}

	public sealed class UserDefinedDataTypeCollection : SmoCollection<UserDefinedDataType>
	{
		internal UserDefinedDataTypeCollection(Action loader)
			: base(loader)
		{
		}
	}

	public sealed class UserDefinedFunctionCollection : SmoCollection<UserDefinedFunction>
	{
		internal UserDefinedFunctionCollection(Action loader)
			: base(loader)
		{
		}
	}
}
