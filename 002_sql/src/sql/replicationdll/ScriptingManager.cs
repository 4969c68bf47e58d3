using System.Data.SqlClient;
using System.Xml.Serialization;

using Microsoft.SqlServer.Replication.SnapshotProvider;
using Microsoft.Win32;

using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Replication.BusinessLogicSupport;
using Microsoft.SqlServer.Replication.Snapshot;

using MSReplTools = Microsoft.SqlServer.Replication.BusinessLogicSupport.MSReplTools;
using Utils = Microsoft.SqlServer.Replication.BusinessLogicSupport.Utils;
using ArticleProperties = Microsoft.SqlServer.Replication.BusinessLogicSupport.ArticleProperties;
using MergeArticleProperties = Microsoft.SqlServer.Replication.BusinessLogicSupport.MergeArticleProperties;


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
