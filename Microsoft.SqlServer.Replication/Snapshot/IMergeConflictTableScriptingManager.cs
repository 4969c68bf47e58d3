using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Internal contract whose implementations do all conflict table scripting in one call.
    /// </summary>
    internal interface IMergeConflictTableScriptingManager
    {
        /// <summary>
        /// Creates the conflict tables for the articles included in a schema package.
        /// </summary>
        void DoConflictTableScripting();
    }
}
