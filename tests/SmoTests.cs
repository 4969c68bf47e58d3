using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Text;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Xunit;

namespace Tests
{
	// The SMO replacement (stubs/Smo): scripting of offline objects under option sets, dependency order, Urn rules.
	public class SmoTests
	{
		static Database NewDatabase()
		{
			ServerConnection connection = new ServerConnection();
			connection.ServerInstance = "PUB";
			Server server = new Server(connection);
			Database database = new Database(server, "pubdb");
			server.Databases.AddLoaded(database);
			return database;
		}

		static Column AddColumn(Table table, string name, SqlDataType type, int length, bool nullable)
		{
			Column column = new Column(table, name);
			column.DataType = new DataType();
			column.DataType.SqlDataType = type;
			column.DataType.MaximumLength = length;
			column.Nullable = nullable;
			table.Columns.Add(column);
			return column;
		}

		static Index AddIndex(Table table, string name, IndexKeyType keyType, bool clustered, params string[] columns)
		{
			Index index = new Index(table, name);
			index.IndexKeyType = keyType;
			index.IsClustered = clustered;
			index.IsUnique = keyType != IndexKeyType.None;
			foreach (string column in columns)
			{
				index.IndexedColumns.Add(new IndexedColumn(index, column));
			}
			table.Indexes.Add(index);
			return index;
		}

		// [dbo].[orders]: identity key, text columns, PK, unique key, FK to [dbo].[customers], check, default, index, trigger, extended properties.
		static Table Orders(Database database)
		{
			Table customers = new Table(database, "customers", "dbo");
			AddColumn(customers, "id", SqlDataType.Int, 0, false);
			database.Tables.AddLoaded(customers);

			Table table = new Table(database, "orders", "dbo");
			Column id = AddColumn(table, "id", SqlDataType.Int, 0, false);
			id.Identity = true;
			id.NotForReplication = true;
			Column name = AddColumn(table, "name", SqlDataType.NVarChar, 50, true);
			name.Collation = "Latin1_General_CI_AS";
			name.m_DefaultConstraint = new DefaultConstraint(name, "DF_orders_name", "(N'none')");
			AddColumn(table, "notes", SqlDataType.NVarCharMax, -1, true);
			AddColumn(table, "customer", SqlDataType.Int, 0, false);
			Index primaryKey = AddIndex(table, "PK_orders", IndexKeyType.DriPrimaryKey, true, "id");
			primaryKey.FillFactor = 80;
			AddIndex(table, "UQ_orders_name", IndexKeyType.DriUniqueKey, false, "name");
			AddIndex(table, "IX_orders_customer", IndexKeyType.None, false, "customer");

			ForeignKey key = new ForeignKey(table, "FK_orders_customers");
			key.m_ReferencedTable = "customers";
			key.m_ReferencedTableSchema = "dbo";
			key.m_DeleteAction = ForeignKeyAction.Cascade;
			key.Columns.Add(new ForeignKeyColumn(key, "customer", "id"));
			table.ForeignKeys.Add(key);

			Check check = new Check(table, "CK_orders_id");
			check.Text = "([id]>(0))";
			table.Checks.Add(check);

			Trigger trigger = new Trigger(table, "orders_ins");
			trigger.Insert = true;
			trigger.Update = true;
			trigger.NotForReplication = true;
			trigger.TextBody = "\r\nBEGIN\r\n\tSET NOCOUNT ON\r\nEND";
			table.Triggers.Add(trigger);

			ExtendedProperty description = new ExtendedProperty(table, "MS_Description");
			description.Value = "Customer's orders";
			table.ExtendedProperties.Add(description);
			ExtendedProperty columnDescription = new ExtendedProperty(name, "MS_Description");
			columnDescription.Value = 7;
			name.ExtendedProperties.Add(columnDescription);

			database.Tables.AddLoaded(table);
			return table;
		}

		static string Script(Scripter scripter, params SqlSmoObject[] objects)
		{
			StringCollection batches = scripter.ScriptWithList(objects);
			string[] all = new string[batches.Count];
			batches.CopyTo(all, 0);
			return string.Join("\nGO\n", all);
		}

		static DataTable Rows(string columns, params object[][] rows)
		{
			DataTable table = new DataTable();
			foreach (string column in columns.Split(' '))
			{
				table.Columns.Add(column, typeof(object));
			}
			foreach (object[] row in rows)
			{
				table.Rows.Add(row);
			}
			return table;
		}

		[Fact]
		public void CatalogRowsBecomeObjectsThatScriptAndOrder()
		{
			Database database = NewDatabase();
			Dictionary<string, DataTable> answers = new Dictionary<string, DataTable>();
			answers[Catalog.TablesQuery] = Rows("object_id name schema_name uses_ansi_nulls uses_quoted_identifier data_space data_space_type lob_data_space",
				new object[] { 1, "orders", "dbo", true, true, "PRIMARY", "FG", null },
				new object[] { 2, "customers", "dbo", true, true, "PRIMARY", "FG", null });
			answers[Catalog.ModulesQuery] = Rows("object_id name schema_name type definition uses_ansi_nulls uses_quoted_identifier is_schema_bound assembly_name assembly_class assembly_method",
				new object[] { 3, "recent", "dbo", "V ", "CREATE VIEW recent AS SELECT id FROM dbo.orders", true, false, false, null, null, null });
			string columns = "object_id column_id name type_name type_schema is_user_defined is_assembly_type system_type_name max_length precision scale is_nullable is_identity "
				+ "is_rowguidcol is_computed is_ansi_padded collation_name seed_value increment_value is_not_for_replication computed_definition is_persisted "
				+ "default_constraint_name default_constraint_definition default_constraint_is_system_named default_constraint_id default_name default_schema rule_name rule_schema xml_collection_name xml_collection_schema";
			answers[Catalog.ColumnsQuery] = Rows(columns,
				new object[] { 1, 1, "id", "int", "sys", false, false, "int", 4, 10, 0, false, true, false, false, true, null, 100L, 5L, true, null, null, null, null, null, null, null, null, null, null, null, null },
				new object[] { 1, 2, "name", "nvarchar", "sys", false, false, "nvarchar", 100, 0, 0, true, false, false, false, true, "Latin1_General_CI_AS", null, null, null, null, null, "DF_name", "(N'x')", true, 9, null, null, null, null, null, null },
				new object[] { 1, 3, "customer", "int", "sys", false, false, "int", 4, 10, 0, false, false, false, false, true, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null },
				new object[] { 2, 1, "id", "int", "sys", false, false, "int", 4, 10, 0, false, false, false, false, true, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null },
				new object[] { 3, 1, "id", "int", "sys", false, false, "int", 4, 10, 0, false, false, false, false, true, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null });
			answers[Catalog.IndexesQuery] = Rows("object_id index_id name type is_unique is_primary_key is_unique_constraint ignore_dup_key fill_factor is_padded allow_row_locks allow_page_locks data_space data_space_type no_recompute is_system_named constraint_id",
				new object[] { 1, 1, "PK_orders", 1, true, true, false, false, 0, false, true, true, "PRIMARY", "FG", false, false, 7 });
			answers[Catalog.IndexColumnsQuery] = Rows("object_id index_id name key_ordinal partition_ordinal is_descending_key is_included_column",
				new object[] { 1, 1, "id", 1, 0, true, false });
			answers[Catalog.ForeignKeysQuery] = Rows("object_id name parent_object_id referenced_table referenced_schema referenced_key delete_referential_action update_referential_action is_not_for_replication is_not_trusted is_disabled is_system_named",
				new object[] { 8, "FK_orders", 1, "customers", "dbo", "PK_customers", 0, 0, true, false, false, false });
			answers[Catalog.ForeignKeyColumnsQuery] = Rows("constraint_object_id column_name referenced_column_name", new object[] { 8, "customer", "id" });
			answers[Catalog.TriggersQuery] = Rows("object_id name parent_id is_disabled is_instead_of_trigger is_not_for_replication is_ms_shipped definition uses_ansi_nulls uses_quoted_identifier "
				+ "assembly_name assembly_class assembly_method is_encrypted is_insert is_update is_delete insert_order update_order delete_order",
				new object[] { 10, "orders_del", 1, false, false, false, false, "CREATE TRIGGER orders_del ON dbo.orders FOR DELETE AS\r\nSELECT 1", true, true, null, null, null, false, false, false, true, 0, 0, 2 });
			answers[Catalog.ExtendedPropertiesQuery] = Rows("class major_id minor_id name value value_type",
				new object[] { 1, 1, 2, "caption", "Name", "nvarchar" }, new object[] { 1, 7, 0, "pk", "1", "int" }, new object[] { 1, 10, 0, "trg", "t", "varchar" });
			answers[Catalog.DependenciesQuery] = Rows("object_id referenced_major_id", new object[] { 3, 1 });
			List<string> asked = new List<string>();
			database.Catalog.Source = (text, parameters) =>
			{
				asked.Add(text);
				DataTable answer;
				return answers.TryGetValue(text, out answer) ? answer : new DataTable();
			};

			Table orders = database.Tables["orders"];
			View recent = (View)database.Server.GetSmoObject("Server[@Name='PUB']/Database[@Name='pubdb']/View[@Name='recent' and @Schema='dbo']");

			Assert.Equal(13, asked.Count);
			Assert.Equal(50, orders.Columns["name"].DataType.MaximumLength);
			Assert.Equal("DF_name", orders.Columns["name"].DefaultConstraint.Name);
			Assert.Equal(IndexKeyType.DriPrimaryKey, orders.Indexes["PK_orders"].IndexKeyType);
			Assert.Equal(1, orders.Indexes["PK_orders"].ExtendedProperties["pk"].Value);
			Assert.Equal("customers", orders.ForeignKeys["FK_orders"].ReferencedTable);
			Assert.Equal("\r\nSELECT 1", orders.Triggers["orders_del"].TextBody);
			Assert.Equal(2, orders.Triggers["orders_del"].DeleteOrder);
			Assert.Equal("Name", orders.Columns["name"].ExtendedProperties["caption"].Value);
			Assert.False(recent.QuotedIdentifierStatus);

			Scripter scripter = new Scripter(database.Server);
			scripter.Options.DriAll = true;
			scripter.Options.Triggers = true;
			string script = Script(scripter, orders, recent);
			Assert.Contains("\t[id] [int] IDENTITY(100,5) NOT FOR REPLICATION NOT NULL,\r\n\t[name] [nvarchar](50) COLLATE Latin1_General_CI_AS NULL DEFAULT (N'x'),", script);
			Assert.Contains("PRIMARY KEY CLUSTERED\r\n(\r\n\t[id] DESC\r\n) ON [PRIMARY]\r\n) ON [PRIMARY]", script);
			Assert.Contains("REFERENCES [customers] ([id])\r\nNOT FOR REPLICATION", script);
			Assert.Contains("CREATE TRIGGER [dbo].[orders_del] ON [dbo].[orders]\r\nAFTER DELETE\r\nAS\r\nSELECT 1\nGO\nEXEC sp_settriggerorder @triggername=N'[dbo].[orders_del]', @order=N'Last', @stmttype=N'DELETE'", script);
			Assert.Contains("SET QUOTED_IDENTIFIER OFF\nGO\nCREATE VIEW [dbo].[recent] AS SELECT id FROM dbo.orders", script);

			DependencyCollection order = scripter.WalkDependencies(scripter.DiscoverDependencies(new SqlSmoObject[] { recent }, true));
			Assert.Equal(new[] { "customers", "orders", "recent" }, Array.ConvertAll(order.ToArray(), u => ((NamedSmoObject)database.Server.GetSmoObject((Urn)u)).Name));
		}

		[Fact]
		public void TableWithoutDriScriptsColumnsOnly()
		{
			Database database = NewDatabase();
			Table table = Orders(database);
			Scripter scripter = new Scripter(database.Server);

			StringCollection batches = scripter.ScriptWithList(new SqlSmoObject[] { table });

			Assert.Equal("SET ANSI_NULLS ON", batches[0]);
			Assert.Equal("SET QUOTED_IDENTIFIER ON", batches[1]);
			Assert.Equal(3, batches.Count);
			Assert.Equal("CREATE TABLE [dbo].[orders](\r\n"
				+ "\t[id] [int] IDENTITY(1,1) NOT FOR REPLICATION NOT NULL,\r\n"
				+ "\t[name] [nvarchar](50) COLLATE Latin1_General_CI_AS NULL,\r\n"
				+ "\t[notes] [nvarchar](max) NULL,\r\n"
				+ "\t[customer] [int] NOT NULL\r\n)", batches[2]);
		}

		[Fact]
		public void TableWithDriScriptsKeysConstraintsIndexesTriggersAndProperties()
		{
			Database database = NewDatabase();
			Table table = Orders(database);
			Scripter scripter = new Scripter(database.Server);
			scripter.Options.DriAll = true;
			scripter.Options.NonClusteredIndexes = true;
			scripter.Options.Triggers = true;
			scripter.Options.ExtendedProperties = true;

			string script = Script(scripter, table);

			Assert.Contains("\t[name] [nvarchar](50) COLLATE Latin1_General_CI_AS NULL CONSTRAINT [DF_orders_name] DEFAULT (N'none'),\r\n", script);
			Assert.Contains(" CONSTRAINT [PK_orders] PRIMARY KEY CLUSTERED\r\n(\r\n\t[id] ASC\r\n) WITH (FILLFACTOR = 80),\r\n CONSTRAINT [UQ_orders_name] UNIQUE NONCLUSTERED", script);
			Assert.Contains("ALTER TABLE [dbo].[orders] WITH CHECK ADD CONSTRAINT [CK_orders_id] CHECK ([id]>(0))", script);
			Assert.Contains("ALTER TABLE [dbo].[orders] WITH CHECK ADD CONSTRAINT [FK_orders_customers] FOREIGN KEY([customer])\r\nREFERENCES [customers] ([id])\r\nON DELETE CASCADE", script);
			Assert.Contains("CREATE NONCLUSTERED INDEX [IX_orders_customer] ON [dbo].[orders]\r\n(\r\n\t[customer] ASC\r\n)", script);
			Assert.Contains("CREATE TRIGGER [dbo].[orders_ins] ON [dbo].[orders]\r\nAFTER INSERT, UPDATE\r\nNOT FOR REPLICATION\r\nAS\r\nBEGIN", script);
			Assert.Contains("EXEC sys.sp_addextendedproperty @name=N'MS_Description', @value=N'Customer''s orders', @level0type=N'SCHEMA',@level0name=N'dbo', @level1type=N'TABLE',@level1name=N'orders'", script);
			Assert.Contains("@value=7, @level0type=N'SCHEMA',@level0name=N'dbo', @level1type=N'TABLE',@level1name=N'orders', @level2type=N'COLUMN',@level2name=N'name'", script);
			Assert.True(script.IndexOf("CREATE TABLE", StringComparison.Ordinal) < script.IndexOf("FOREIGN KEY", StringComparison.Ordinal));
		}

		[Fact]
		public void Target2000AndNoSchemaQualifyChangeTypesOptionsAndProcedures()
		{
			Database database = NewDatabase();
			Table table = Orders(database);
			Scripter scripter = new Scripter(database.Server);
			scripter.Options.TargetServerVersion = SqlServerVersion.Version80;
			scripter.Options.SchemaQualify = false;
			scripter.Options.ExtendedProperties = true;

			string script = Script(scripter, table, table.Indexes["PK_orders"]);

			Assert.Contains("CREATE TABLE [orders](", script);
			Assert.Contains("\t[notes] [ntext] NULL", script);
			Assert.DoesNotContain("(max)", script);
			Assert.Contains("EXEC dbo.sp_addextendedproperty @name=N'MS_Description', @value=N'Customer''s orders', @level0type=N'USER',@level0name=N'dbo'", script);
			Assert.Contains("ALTER TABLE [orders] ADD CONSTRAINT [PK_orders] PRIMARY KEY CLUSTERED\r\n(\r\n\t[id] ASC\r\n) WITH FILLFACTOR = 80", script);
		}

		[Fact]
		public void ScriptingOverridesAndDropsAreHonoured()
		{
			Database database = NewDatabase();
			Table table = Orders(database);
			table.ScriptName = "orders_copy";
			table.ScriptSchema = "repl";
			table.Columns["notes"].IgnoreForScripting = true;
			table.Indexes["UQ_orders_name"].IgnoreForScripting = true;
			table.Indexes["PK_orders"].ScriptName = "MSCCSPK_1";
			ForeignKey key = table.ForeignKeys["FK_orders_customers"];
			key.ScriptReferencedTable = "clients";
			key.ScriptReferencedTableSchema = "repl";
			Scripter scripter = new Scripter(database.Server);
			scripter.Options.DriAllKeys = true;
			scripter.Options.SchemaQualifyForeignKeysReferences = true;
			scripter.Options.NoIdentities = true;

			string script = Script(scripter, table);

			Assert.Contains("CREATE TABLE [repl].[orders_copy](\r\n\t[id] [int] NOT NULL,", script);
			Assert.DoesNotContain("notes", script);
			Assert.DoesNotContain("UQ_orders_name", script);
			Assert.Contains("CONSTRAINT [MSCCSPK_1] PRIMARY KEY", script);
			Assert.Contains("REFERENCES [repl].[clients] ([id])", script);

			scripter.Options.ScriptDrops = true;
			Assert.Equal("IF OBJECT_ID(N'[repl].[orders_copy]') IS NOT NULL\r\nDROP TABLE [repl].[orders_copy]", Script(scripter, table));
			Assert.Equal("ALTER TABLE [repl].[orders_copy] DROP CONSTRAINT [FK_orders_customers]", Script(scripter, key));
		}

		[Fact]
		public void ScriptsAreAppendedToAUnicodeFileWithGoLines()
		{
			Database database = NewDatabase();
			Table table = Orders(database);
			string file = Path.GetTempFileName();
			try
			{
				File.WriteAllText(file, "-- header\r\n", Encoding.Unicode);
				Scripter scripter = new Scripter(database.Server);
				scripter.Options.FileName = file;
				scripter.Options.AppendToFile = true;

				StringCollection batches = scripter.ScriptWithList(new SqlSmoObject[] { table.Checks["CK_orders_id"], table.Triggers["orders_ins"] });

				byte[] bytes = File.ReadAllBytes(file);
				Assert.Equal(new byte[] { 0xFF, 0xFE }, new byte[] { bytes[0], bytes[1] });
				string text = File.ReadAllText(file, Encoding.Unicode);
				Assert.StartsWith("-- header\r\nALTER TABLE [dbo].[orders] WITH CHECK ADD CONSTRAINT [CK_orders_id] CHECK ([id]>(0))\r\nGO\r\nSET ANSI_NULLS ON\r\nGO\r\n", text);
				Assert.EndsWith("END\r\nGO\r\n", text);
				Assert.Equal(4, batches.Count);

				scripter.Options.FileName = "";
				File.Delete(file);
				Assert.Single(scripter.ScriptWithList(new SqlSmoObject[] { table.Checks["CK_orders_id"] }));
				Assert.False(File.Exists(file));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void ModulesKeepTheirTextUnderANewName()
		{
			Database database = NewDatabase();
			View view = new View(database, "v", "dbo");
			view.Module.Definition = "/* v */ CREATE   VIEW dbo.v (a) WITH SCHEMABINDING AS SELECT 1 AS [x] -- AS\r\n";
			view.m_QuotedIdentifierStatus = false;
			view.ScriptSchema = "repl";
			Scripter scripter = new Scripter(database.Server);

			StringCollection batches = scripter.ScriptWithList(new SqlSmoObject[] { view });

			Assert.Equal("SET QUOTED_IDENTIFIER OFF", batches[1]);
			Assert.Equal("/* v */ CREATE   VIEW [repl].[v] (a) WITH SCHEMABINDING AS SELECT 1 AS [x] -- AS\r\n", batches[2]);
			Assert.Equal("\r\nBEGIN SELECT 'AS' END", ModuleHeader.Body("CREATE TRIGGER [t r] ON t WITH EXECUTE AS CALLER FOR INSERT /* AS */ AS\r\nBEGIN SELECT 'AS' END"));
		}

		[Fact]
		public void DependenciesComeBeforeWhatReferencesThem()
		{
			Database database = NewDatabase();
			Table a = new Table(database, "a", "dbo");
			Table b = new Table(database, "b", "dbo");
			Table c = new Table(database, "c", "dbo");
			foreach (Table table in new[] { a, b, c })
			{
				database.Tables.AddLoaded(table);
			}
			Reference(a, b);
			Reference(b, c);
			Reference(c, a);
			Reference(b, b);
			Scripter scripter = new Scripter(database.Server);

			DependencyCollection order = scripter.WalkDependencies(scripter.DiscoverDependencies(new SqlSmoObject[] { a, c }, true));

			Assert.Equal(new object[] { c.Urn.ToString(), b.Urn.ToString(), a.Urn.ToString() }, Array.ConvertAll(order.ToArray(), u => (object)u.ToString()));
			Assert.IsType<Urn>(order[0]);
		}

		static void Reference(Table from, Table to)
		{
			ForeignKey key = new ForeignKey(from, "FK_" + from.Name + "_" + to.Name);
			key.m_ReferencedTable = to.Name;
			key.m_ReferencedTableSchema = to.Schema;
			from.ForeignKeys.Add(key);
		}

		[Fact]
		public void UrnsEscapeResolveAndNameTheirType()
		{
			Database database = NewDatabase();
			Table table = new Table(database, "o'brien", "dbo");
			database.Tables.AddLoaded(table);
			Column column = AddColumn(table, "c", SqlDataType.Int, 0, false);

			Assert.Equal("o''brien", Urn.EscapeString("o'brien"));
			Assert.Equal("Server[@Name='PUB']/Database[@Name='pubdb']/Table[@Name='o''brien' and @Schema='dbo']", table.Urn.ToString());
			Urn urn = "Server[@Name='other']/Database[@Name='PUBDB']/Table[@Name='" + Urn.EscapeString("o'brien") + "' and @Schema='dbo']";
			Assert.Equal("Table", urn.Type);
			Assert.Same(table, database.Server.GetSmoObject(urn));
			Assert.Same(column, database.Server.GetSmoObject(table.Urn + "/Column[@Name='c']"));
			string text = database.Server.GetSmoObject(urn).Urn;
			Assert.Equal(table.Urn.ToString(), text);
			Assert.Throws<MissingObjectException>(() => database.Server.GetSmoObject("Server[@Name='PUB']/Database[@Name='pubdb']/Table[@Name='none' and @Schema='dbo']"));
		}

		[Fact]
		public void ServerConnectionBuildsItsSqlConnectionAndWrapsConnectFailures()
		{
			ServerConnection connection = new ServerConnection();
			connection.ConnectionString = "Data Source=127.0.0.1,1;User ID=sa;Password=x;Connect Timeout=2";
			connection.DatabaseName = "pubdb";
			connection.NonPooledConnection = true;

			System.Data.SqlClient.SqlConnectionStringBuilder built = new System.Data.SqlClient.SqlConnectionStringBuilder(connection.SqlConnectionObject.ConnectionString);
			Assert.Equal("pubdb", built.InitialCatalog);
			Assert.False(built.Pooling);
			Assert.Equal("127.0.0.1,1", built.DataSource);
			ConnectionFailureException failure = Assert.Throws<ConnectionFailureException>(() => connection.Connect());
			Assert.NotNull(failure.InnerException);
		}
	}
}
