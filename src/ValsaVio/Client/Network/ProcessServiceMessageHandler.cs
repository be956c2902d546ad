namespace ValsaVio.Client.Network
{
	/// <summary>
	/// Summary description for ProcessServiceMessageHandler.
	/// </summary>
	public delegate void ProcessServiceMessageHandler(IProcessMessages s);


}
