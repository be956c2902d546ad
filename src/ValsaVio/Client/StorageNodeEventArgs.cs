/*
 * Carries a storage node event's key and its target object, and hands the sending node to the base
 * arguments.
 */
namespace ValsaVio.Client
{
    public class StorageNodeEventArgs : ClientEventArgs
    {
        public StorageNodeEventKey EventKey;

        public object Target;

        public StorageNodeEventArgs(StorageNode sender, StorageNodeEventKey eventKey, object target) 
            : base(sender)
        {
            EventKey = eventKey;
            Target = target;
        }
    } 
}
