/*
 * Declares a contract with one parameterless void call, DoScripting, through which an implementing
 * manager scripts its articles.
 */
using System.Data.SqlClient;
using System.Xml.Serialization;

using static Microsoft.SqlServer.Replication.Snapshot.SnapshotProvider;
using Microsoft.Win32;

using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Replication.Snapshot;



namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal interface IScriptingManager
    {
        /// <summary>
        /// Scripts the articles.
        /// </summary>
        void DoScripting();
    }
}
