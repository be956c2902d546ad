/*
 * Contract for picking the next ad node for a named tile and for building an ad inventory request
 * table.
 */
using System.Collections;
using ValsaVio.Diagnostics;
using ValsaVio.Runtime.Interop;
namespace ValsaVio.Client.AdServer
{
    public interface IAdLogic
    {
        IAdNode getNextAd(string TileName);
        Hashtable getNewAdInventoryRequest();
    }
}
