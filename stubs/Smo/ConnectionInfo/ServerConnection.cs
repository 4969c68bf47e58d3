// Replacement for SMO's Microsoft.SqlServer.Management.Common connection types, written from the agent's calls:
// a ServerConnection wrapping a System.Data.SqlClient.SqlConnection.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

[assembly: AssemblyTitle("Microsoft.SqlServer.ConnectionInfo")]
[assembly: AssemblyVersion("9.0.242.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Microsoft.SqlServer.Smo")]

namespace Microsoft.SqlServer.Management.Common
{
	public enum AutoDisconnectMode
	{
		DisconnectIfPooled = 0,
		NoAutoDisconnect = 1
	}

	[Serializable]
	public class ConnectionFailureException : Exception
	{
		public ConnectionFailureException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	public sealed class ServerVersion
	{
		int m_Major;
		int m_Minor;
		int m_BuildNumber;

		public ServerVersion(int major, int minor, int buildNumber)
		{
			m_Major = major;
			m_Minor = minor;
			m_BuildNumber = buildNumber;
		}

		public int Major { get { return m_Major; } }
		public int Minor { get { return m_Minor; } }
		public int BuildNumber { get { return m_BuildNumber; } }

		public override string ToString()
		{
			return m_Major + "." + m_Minor + "." + m_BuildNumber;
		}
	}

	public class ServerConnection
	{
		SqlConnection m_Connection;
		string m_ConnectionString;
		string m_ServerInstance;
		string m_DatabaseName;
		bool m_NonPooled;
		int m_StatementTimeout = 600;
		AutoDisconnectMode m_AutoDisconnectMode = AutoDisconnectMode.DisconnectIfPooled;
		SqlCommand m_CurrentCommand;

		public string ConnectionString
		{
			get { return BuildConnectionString(); }
			set { m_ConnectionString = value; Reset(); }
		}

		public string ServerInstance
		{
			get { return m_ServerInstance ?? new SqlConnectionStringBuilder(m_ConnectionString ?? "").DataSource; }
			set { m_ServerInstance = value; Reset(); }
		}

		public string DatabaseName
		{
			get { return m_DatabaseName ?? new SqlConnectionStringBuilder(m_ConnectionString ?? "").InitialCatalog; }
			set { m_DatabaseName = value; Reset(); }
		}

		public bool NonPooledConnection
		{
			get { return m_NonPooled; }
			set { m_NonPooled = value; Reset(); }
		}

		public int StatementTimeout
		{
			get { return m_StatementTimeout; }
			set { m_StatementTimeout = value; }
		}

		/// <summary>
		/// The mode is only stored for reading back; nothing in this stub closes the connection
		/// after a command, whereas SMO with DisconnectIfPooled closes a pooled connection once
		/// each operation ends.
		/// </summary>
		public AutoDisconnectMode AutoDisconnectMode
		{
			get { return m_AutoDisconnectMode; }
			set { m_AutoDisconnectMode = value; }
		}

		public SqlConnection SqlConnectionObject
		{
			get
			{
				if (m_Connection == null)
				{
					m_Connection = new SqlConnection(BuildConnectionString());
				}
				return m_Connection;
			}
		}

		public ServerVersion ServerVersion
		{
			get
			{
				EnsureOpen();
				Version version = new Version(SqlConnectionObject.ServerVersion);
				return new ServerVersion(version.Major, version.Minor, version.Build < 0 ? 0 : version.Build);
			}
		}

		public void Connect()
		{
			EnsureOpen();
		}

		public void Disconnect()
		{
			if (m_Connection != null && m_Connection.State != ConnectionState.Closed)
			{
				m_Connection.Close();
			}
		}

		public void Cancel()
		{
			SqlCommand command = m_CurrentCommand;
			if (command != null)
			{
				command.Cancel();
			}
		}

		// Runs a catalog query for the object model; cancellable through Cancel().
		internal DataTable ExecuteQuery(string database, string text, params SqlParameter[] parameters)
		{
			EnsureOpen();
			string original = m_Connection.Database;
			if (!string.IsNullOrEmpty(database) && string.Compare(original, database, StringComparison.OrdinalIgnoreCase) != 0)
			{
				m_Connection.ChangeDatabase(database);
			}
			else
			{
				original = null;
			}
			using (SqlCommand command = new SqlCommand(text, m_Connection))
			{
				command.CommandTimeout = m_StatementTimeout;
				foreach (SqlParameter parameter in parameters)
				{
					command.Parameters.Add(parameter);
				}
				m_CurrentCommand = command;
				try
				{
					DataTable table = new DataTable();
					table.Locale = System.Globalization.CultureInfo.InvariantCulture;
					using (SqlDataReader reader = command.ExecuteReader())
					{
						table.Load(reader);
					}
					return table;
				}
				finally
				{
					m_CurrentCommand = null;
					if (original != null && m_Connection.State == ConnectionState.Open)
					{
						m_Connection.ChangeDatabase(original);
					}
				}
			}
		}

		void EnsureOpen()
		{
			SqlConnection connection = SqlConnectionObject;
			if (connection.State == ConnectionState.Open)
			{
				return;
			}
			try
			{
				connection.Open();
			}
			catch (Exception e)
			{
				if (e is SqlException || e is InvalidOperationException || e is ArgumentException)
				{
					throw new ConnectionFailureException("Failed to connect to server " + ServerInstance + ".", e);
				}
				throw;
			}
		}

		/// <summary>
		/// A property set while the connection is open is only stored here. The open SqlConnection
		/// keeps its old connection string and no error is raised, whereas SMO throws
		/// ConnectionCannotBeChangedException when the settings of a connected ServerConnection are
		/// changed.
		/// </summary>
		void Reset()
		{
			if (m_Connection != null && m_Connection.State == ConnectionState.Closed)
			{
				m_Connection.ConnectionString = BuildConnectionString();
			}
		}

		string BuildConnectionString()
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(m_ConnectionString ?? "");
			if (m_ConnectionString == null)
			{
				builder.IntegratedSecurity = true;
			}
			if (m_ServerInstance != null)
			{
				builder.DataSource = m_ServerInstance;
			}
			if (m_DatabaseName != null)
			{
				builder.InitialCatalog = m_DatabaseName;
			}
			if (m_NonPooled)
			{
				builder.Pooling = false;
			}
			return builder.ConnectionString;
		}
	}
}
