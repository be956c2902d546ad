namespace ValsaVio.Client.Network
{
	/// <summary>
	/// Summary description for IConnectionLimitController.
	/// </summary>
	public interface IConnectionLimitController
	{
		/// <summary>
		/// Called when a counted byte total goes past the configured limit.
		/// </summary>
		void ProcessReadLimitExceeded(Connection connection);
		void ProcessSendLimitExceeded(Connection connection);
	}
}
