/*
 * Declares a message processor that exposes an address, a MIME type, caching dates and an HTTP
 * status. Its ProcessMessage takes a Connection, and it raises OnProcessMessageCompleted.
 */
using System;
using System.Net;

namespace ValsaVio.Client.Network
{
	#region IProcessMessages

	/// <summary>
	/// Summary description for IProcessMessages.
	/// </summary>
	public interface IProcessMessages
	{
		string Address
		{
			get;
			set;
		}

		string Mime
		{
			get;
		}

		DateTime ModifiedSince
		{
			get;
		}

		DateTime ContentExpires
		{
			get;
		}

		HttpStatusCode StatusCode
		{
			get;
		}

		void ProcessMessage(Connection connection);

		event ProcessServiceMessageHandler OnProcessMessageCompleted;
	}

	#endregion
}
