using System;

namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// Cracks various SQL Server version objects (Version, string) providing returning booleans
	/// on whether or not the version is applicable for a given version.
	/// </summary>
	internal struct SqlServerVersionCracker
	{
		/// <summary>
		/// The version being cracked
		/// </summary>
		private Version		m_SqlServerVersion;
		#region constructors/destructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="sqlServerVersion"></param>
		public SqlServerVersionCracker(Version sqlServerVersion)
		{
			// The version is stored as given. A null version, or a default-constructed struct,
			// makes every property throw NullReferenceException.
			m_SqlServerVersion		= sqlServerVersion;
		}
		#endregion

		#region properies

		#region Hydra...

		/// <summary>
		/// Indicates if the server is at least of SQL Server 6.5 version
		/// </summary>
		public bool IsHydraPlus
		{
			get
			{
				// For example, 6.5 and 7.0 give true, while 6.0 gives false.
				return m_SqlServerVersion.Major > 6 || (m_SqlServerVersion.Major == 6 && m_SqlServerVersion.Minor >= 5);
			}
		}

		#endregion

		#region Sphinx..

		/// <summary>
		/// Indicates if the server is at least of SQL Server 7
		/// </summary>
		public bool IsSphinxPlus
		{
			get
			{
				return m_SqlServerVersion.Major >= 7;
			}
		}

		/// <summary>
		/// Indicates if the server is at least of SQL Server 7 Service Pack 2
		/// </summary>
		public bool IsSphinxSP2Plus
		{
			get
			{
				// For major 7 only Build is compared and Minor is ignored. For example, 7.0.842
				// gives true and 7.0.841 gives false.
				return m_SqlServerVersion.Major > 7 || (m_SqlServerVersion.Major == 7 && m_SqlServerVersion.Build >= 842);
			}
		}

		#endregion

		#region Shiloh...

		/// <summary>
		/// Indicates if the server is at least of SQL Server 2000 RTM version
		/// </summary>
		public bool IsShilohRTMPlus
		{
			get
			{
				return m_SqlServerVersion.Major >= 8;
			}
		}

		/// <summary>
		/// Indicates if the server is at least of SQL Server 2000 Service Pack 1 version
		/// </summary>
		public bool IsShilohSP1Plus
		{
			get
			{
				// Any major above 8 passes regardless of build. For example, 9.0.0 gives true,
				// 8.0.384 gives true, and 8.0.383 gives false.
				return m_SqlServerVersion.Major > 8 || (m_SqlServerVersion.Major == 8 && m_SqlServerVersion.Build >= 384);
			}
		}

		/// <summary>
		/// Indicates if the server is at least of SQL Server 2000 Service Pack 2 version
		/// </summary>
		public bool IsShilohSP2Plus
		{
			get
			{
				return m_SqlServerVersion.Major > 8 || (m_SqlServerVersion.Major == 8 && m_SqlServerVersion.Build >= 534);
			}
		}

		/// <summary>
		///Indicates if the server is at least of SQL Server 2000 Service Pack 3 version
		/// </summary>
		public bool IsShilohSP3Plus
		{
			get
			{
				return m_SqlServerVersion.Major > 8 || (m_SqlServerVersion.Major == 8 && m_SqlServerVersion.Build >= 714);
			}
		}

		#endregion

		#region Yukon

		/// <summary>
		/// Indicates if the server is at least of SQL Server 2005 RTM
		/// </summary>
		public bool IsYukonPlus
		{
			get
			{
				return m_SqlServerVersion.Major >= 9;
			}
		}
		#endregion

		#endregion
		#region Implicit Conversion Operators
		/// <summary>
		/// Enables implicit conversion from this structure type to a SQL Server version number
		/// </summary>
		/// <returns>The SQL Server Version number (i.e., 8.00.990.0) that was cranked.</returns>
		public static implicit operator Version(SqlServerVersionCracker versionCracker)
		{
			// Returns the stored reference, which is null for a default-constructed struct.
			return versionCracker.m_SqlServerVersion;
		}
		#endregion
	}
}
