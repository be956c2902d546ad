namespace ValsaVio.Client.Network
{
	/// <summary>
	/// Summary description for ConnectionEvents.
	/// </summary>
	public delegate void ConnectionEventHandler(Connection c);


}
