namespace Microsoft.SqlServer.Replication.Snapshot
{
    // The main thread provider that prepares the merge articles, whatever the publisher's version
    internal interface ISphinxPrepareMergeArticlesMainThreadProvider : IMainWorkerThreadProvider
    {
    }
}
