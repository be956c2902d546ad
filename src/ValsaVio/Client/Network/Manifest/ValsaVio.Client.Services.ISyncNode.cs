/*
 * Describes a node in a sync tree that has a parent, URL, package, temporary storage and sync
 * state. It keeps string metadata by key and can be synced, enqueued and handed a finished web
 * request's result args to parse.
 */
using ValsaVio.Client;
using ValsaVio.Client.Network;

namespace ValsaVio.Client.Network.Manifest
{
    public interface ISyncNode
    {
        void Sync();
        void Parse(WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs args);
        void Enqueue();
        void RegisterNodeStateChange();
        void SetMetadata(string key, string value);
        string GetMetadata(string key);
        void RemoveMetadata(string key);
        void DebugDump(string message);
		bool Atomic { get; }
        string SyncUrl { get; }
        ISyncNode SyncParent { get; }
        Package Package { get; }
        IStorageProvider TempNode { get; }
        NodeSyncStates.SyncStateEnum SyncState { get; set; }
    }
}
