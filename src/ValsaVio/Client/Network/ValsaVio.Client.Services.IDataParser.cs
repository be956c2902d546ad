/*
 * Contract for parsers that read text or a stream either into a storage node or into a Hashtable,
 * with a bool for success on the node forms. Four members carry ScriptExport, and the two Parse
 * overloads target IStorageProvider instead.
 */
using ValsaVio.Client;
using System.Collections;
using System.IO;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client.Network
{
    public interface IDataParser
    {
        [ScriptExport]
        bool ParseString(IStorageNode node, string data, string error_message);
        [ScriptExport]
        bool ParseStream(IStorageNode node, System.IO.Stream data, string error_message);
        [ScriptExport]
        Hashtable ParseStringToHashtable(string data, string error_message );
        [ScriptExport]
        Hashtable ParseStreamToHashtable(Stream data, string error_message );

        bool Parse(IStorageProvider node, string data, string error_message);
        bool Parse(IStorageProvider node, System.IO.Stream data, string error_message);
    }
}
