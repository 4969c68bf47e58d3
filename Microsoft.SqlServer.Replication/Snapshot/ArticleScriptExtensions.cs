namespace Microsoft.SqlServer.Replication.Snapshot
{
    // The extensions of the per-article script files
    internal static class ArticleScriptExtensions
    {
        /// <summary>
        /// File extension for an article's conflict table script.
        /// </summary>
        public const string ConflictTable = ".cft";
    }
}
