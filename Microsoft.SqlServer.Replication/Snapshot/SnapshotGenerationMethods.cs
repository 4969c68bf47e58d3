namespace Microsoft.SqlServer.Replication.Snapshot
{
    // A publication's snapshot methods, as its SnapshotMethod holds them
    internal static class SnapshotGenerationMethods
    {
        /// <summary>
        /// Native snapshots use the BcpNative initial sync type.
        /// </summary>
        public const InitialSyncType Native = InitialSyncType.BcpNative;
    }
}
