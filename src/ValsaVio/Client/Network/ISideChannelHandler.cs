using System.Net;

namespace ValsaVio.Client.Network
{
	#region ISideChannelHandler

	/// <summary>
	/// An interface implemented by objects wishing to handle 'side
	/// channel' or out of band messages received as part of the HTTP web
	/// request or response headers
	/// </summary>
	/// <remarks>
	/// Objects implementing this interface should be added to specific implementations
	/// of the <see cref="ServiceManager"/>
	/// </remarks>
	public interface ISideChannelHandler
	{
		/// <summary>
		/// Executed by the Connection to allow an object implementing this interface
		/// to read any side channel messages in the request headers
		/// </summary>
		/// <param name="headers">Collection of sent request headers, containing any side channel messages sent by the client to any given content provider</param>
		/// <returns>True to process additional side channel handlers added to the ServiceManager
		/// object, false otherwise</returns>
		/// <remarks>
		/// Implementations of this interface must be used anticipating their receipt of 
		/// connection requests which fail. This means that they should only modify the state
		/// of the client program when executing the <see cref="ISideChannelHandler.WriteHeaders"/>
		/// method, since that method is guaranteed to be executed by the <see cref="Connection"/>
		/// ONLY for requests which are successful.
		/// </remarks>
		bool ReadHeaders(WebHeaderCollection headers);

		/// <summary>
		/// Executed by the Connection to allow an object implementing this interface
		/// to write any side channel messages to the response headers.
		/// </summary>
		/// <param name="headers">Collection of response headers, intended to contain 
		/// any side channel messages sent by any given content provider</param>
		/// <returns>True to process additional side channel handlers added to the ServiceManager
		/// object, false otherwise</returns>
		/// <remarks>
		/// No connection is guaranteed to have been successful (have a status equal to HttpStatusCode.OK) 
		/// until it has been read (OnProcessComplete and OnReadComplete events have fired). 
		/// Only implementations of this interface registered with a given request which resulted in 
		/// a successful HTTP request must, therefore, rely upon having their ProcessHeaders method executed 
		/// when they are expected to perform updates on the state of the client program. In other words,
		/// implementations may only expect to have their WriteHeaders method executed whenever all
		/// other implementations of this interface do.
		/// </remarks>
		bool WriteHeaders(WebHeaderCollection headers);
	}

	#endregion
}
