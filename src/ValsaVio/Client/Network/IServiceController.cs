namespace ValsaVio.Client.Network
{
	#region IServiceController

	/// <summary>
	/// An interface implemented by any object wishing to control the processing of
	/// messages received by a <see cref="ServiceManager"/>
	/// </summary>
	public interface IServiceController
	{
		/// <summary>
		/// Executed when processing a received message has completed
		/// </summary>
		/// <param name="service"></param>
		void ProcessMessageCompleted(IProcessMessages service);
	}

	#endregion
}
