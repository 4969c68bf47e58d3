using System;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Replication
{
	public abstract partial class AgentCore
	{
		//
		// maps an exception that reached the top of an agent thread
		// to the agent's own exception types before it is logged
		//
		internal virtual Exception TranslateException(Exception e)
		{
			SqlException sqlException = e as SqlException;
			if (sqlException == null)
			{
				return e;
			}

			// The first matching test wins, so an error that fits several becomes a deadlock
			// before a timeout, and a timeout before a connection failure.
			if (ReplicationAgentSqlException.IsSqlDeadlockException(sqlException))
			{
				return new SqlDeadlockException(sqlException, null);
			}

			if (ReplicationAgentSqlException.IsSqlCommandTimeoutException(sqlException))
			{
				return new SqlCommandTimeoutException(sqlException, null);
			}

			if (ReplicationAgentSqlException.IsSqlConnectionFailureException(sqlException))
			{
				return new ConnectionFailureException(sqlException);
			}

			return new ReplicationAgentSqlException(sqlException, null);
		}

		//
		// a 6.x switch given as a whole name, its value in the next argument
		//
		public virtual string TryMapping6xParameter(string parameterName)
		{
			// Only one-character names can map; null or any other length gives an empty string.
			if (parameterName == null || parameterName.Length != 1)
			{
				return "";
			}

			return TryMapping6xParameter(parameterName[0]);
		}
	}
}
