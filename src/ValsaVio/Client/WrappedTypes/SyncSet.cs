/*
 * Declares the script-visible SyncPair and SyncSet interfaces. A pair ties a read-only storePath
 * to a settable url, and a set carries an id, shelfLife, read-only age and stale, an enabled flag,
 * error and completion events, and its pairs. TileContext keeps SyncSet objects in a list and
 * finds them by id.
 */
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client.WrappedTypes
{
    [ScriptExport]
    public interface SyncPair
    {
        [ScriptExport]
        [ReadOnly]
        string storePath
        {
            get;
        }
        [ScriptExport]
        string url
        {
            get;
            set;
        }
    };

    /// <summary>
    /// ZZ syncSet wrapper
    /// </summary>
    [ScriptExport]
    public interface SyncSet
    {
        [ScriptExport]
        [ReadOnly]
        bool stale
        {
            get;
        }

        [ScriptExport]
        string id
        {
            get;
            set;
        }
        [ScriptExport]
        long shelfLife
        {
            get;
            set;
        }
        [ScriptExport]
        [ReadOnly]
        long age
        {
            get;
        }
        [ScriptExport]
        bool enabled
        {
            get;
            set;
        }

        [ScriptExport]
        event ClientEventHandler onError;
        [ScriptExport]
        event ClientEventHandler onComplete;

		[ScriptExport]
		SyncPair getSyncPairByPath(string path);

        [ScriptExport]
        SyncPair addSyncPair(string path, string url);

        [ScriptExport]
		SyncPair[] pairs
        {
            get;
        }

		/// <summary>
		/// Unlike every other member here, clear carries no ScriptExport attribute.
		/// </summary>
		void clear();
	}
}
