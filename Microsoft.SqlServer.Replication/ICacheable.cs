/*
 * Supplies the object for a key when Cache has a miss.
 */
namespace Microsoft.SqlServer.Replication
{
    internal interface ICacheable
    {
        object GetObject(object key);
    }
}
