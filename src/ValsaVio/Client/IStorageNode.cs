/*
 * Describes a script-exported tree of keyed storage nodes: each node holds a value, reaches its
 * parent and children by key, and raises onChange.
 */
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client
{
  [ScriptExport]
  public interface IStorageNode
  {
    [ScriptExport] object value { get; set; }
    [ScriptExport] IStorageNode getNode(string itemKey);
    [ScriptExport] IStorageNode parent { get; }
    [ScriptExport] int numChildren { get; }
    [ScriptExport] string[] childrenKeys { get; }
    [ScriptExport] IStorageNode createNode(string itemKey);
    [ScriptExport] void remove();
    [ScriptExport] event ClientEventHandler onChange;
  }
}
