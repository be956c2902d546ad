/*
 * Declares a script-facing HTTP request object modelled on the XMLHttpRequest pattern. A caller
 * opens a method and URL, sets headers, sends with no body, a string or a Hashtable, then reads
 * status and response. Start, success and failure arrive as events.
 */
using System.Collections;

namespace ValsaVio.Client.Network
{
	#region IXMLHttpRequest

	/// <summary>
	/// Summary description for IXMLHttpRequest.
	/// </summary>
	public interface IXMLHttpRequest
	{
		event ClientEventHandler onStarted;

		event ClientEventHandler onSucceeded;

		event ClientEventHandler onFailed;

		void open(string method, string url, bool async);

		void setRequestHeader(string header, string value);

		void send();

        void sendString(string data);

        void sendHashtable(Hashtable data);

        Hashtable getAllResponseHeaders();

		string getResponseHeader(string header);

		string responseText{get;}

		short status{get;}

		string statusText{get;}

	}

	#endregion
}
