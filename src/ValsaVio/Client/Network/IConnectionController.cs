namespace ValsaVio.Client.Network
{
	#region IConnectionController

	/// <summary>
	/// An interface implemented by any object wishing to control network traffic
	/// (using a connection) according to its own policies
	/// </summary>
	public interface IConnectionController
	{
		/// <summary>
		/// Allows the controller to perform any checks following a read from a connection
		/// </summary>
		/// <param name="c"></param>
		void ProcessReceiveCompleted(Connection c);

		/// <summary>
		/// Allows the controller to perform any checks following a write from a connection
		/// </summary>
		/// <param name="c"></param>
		void ProcessSendCompleted(Connection c);
	}

	#endregion
}
