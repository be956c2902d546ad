namespace ValsaVio.Client.Network
{
	#region ServiceManager Events

	/// <summary>
	/// Summary description for ServiceManagerEvent.
	/// </summary>
	public delegate void ServiceManagerEventHandler(ServiceManager s);

	/// <summary>
	/// Summary description for ServiceManagerServiceEvent.
	/// </summary>
	public delegate void ServiceManagerServiceEventHandler(ServiceManager m, IProcessMessages s);

	#endregion
}
