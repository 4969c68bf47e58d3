namespace Microsoft.SqlServer.Replication
{
    // Sizes, in characters, of the server's names and paths
    internal enum TypeSize
    {
        /// <summary>
        /// sysname is nvarchar(128), so this counts characters, not bytes.
        /// </summary>
        SQL_SYSNAME = 128,
        /// <summary>
        /// 260 matches the Windows MAX_PATH limit.
        /// </summary>
        MAXPATH = 260
    }
}
