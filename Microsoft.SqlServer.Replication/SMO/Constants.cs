namespace Microsoft.SqlServer.Replication.SMO
{
    internal static class Constants
    {
        // ends a script's last line so that the batch delimiter after it stands alone
        public const string EmptyComment = "--";
    }
}
