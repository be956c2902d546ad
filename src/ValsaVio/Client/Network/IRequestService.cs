
/*
 * Declares a source of service requests, raised through OnServiceRequested with an
 * IProcessMessages.
 */
namespace ValsaVio.Client.Network
{
	#region IRequestService

	public interface IRequestService 
	{
		event ProcessServiceMessageHandler OnServiceRequested;


	}

	#endregion
}
