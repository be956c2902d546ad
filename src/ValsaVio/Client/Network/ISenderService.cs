using System.Net;
using System.IO;

namespace ValsaVio.Client.Network
{
	#region ISenderService

	/// <summary>
	/// Interface which must be implemented by all sender services such as
	/// <see cref="WebFeedService"/> and <see cref="WebReadersServices"/> 
	/// implementations of which can be added to <see cref="ServiceManager"/> 
	/// instances and therefore be serviced by <see cref="Connection"/> instances.
	/// </summary>
	public interface ISenderService
	{

		bool SendReady{ get; }

		void PreProcessRequest(Connection connection);

		/// <summary>
		/// Returns a long count written to the request stream.
		/// </summary>
		long Write(Stream requestStream);

		/// <summary>
		/// The response read is also given the headers.
		/// </summary>
		long Read(WebHeaderCollection headers, Stream responseStream);
		
	}

	#endregion
}
