/*
 * Minimal store-node contract: a string form, a name and deletion.
 */
namespace ValsaVio.Client.AdServer
{
    public interface IAdsStoreNode
    {
        string toString();
        string get_Name();
        void Delete();
    }
}
