/*
 * Declares an internal class whose only member is an empty constructor.
 */
namespace Microsoft.SqlServer.Replication
{
    class ReplicationServer
    {
        public ReplicationServer()
        {
            
        }
    }
}
