using System.IO;

namespace ValsaVio.Client.Network
{
	#region IReceiverService

	/// <summary>
	/// Interface which must be implemented by all receiver services such as
	/// <see cref="WebFileService"/> and <see cref="WebFeedService"/> implementations
	/// of which can be added to <see cref="ServiceManager"/> instances and therefore be
	/// serviced by <see cref="Connection"/> instances.
	/// </summary>
	public interface IReceiverService
	{
		bool Ready
		{
			get;
		}
        

		/// <summary>
		/// Called with the connection before the service is read.
		/// </summary>
		void PreProcessRequest(Connection connection);

		/// <summary>
		/// Returns a long count read from the stream.
		/// </summary>
		long Read(Stream receiveStream);
	}

	#endregion
}
