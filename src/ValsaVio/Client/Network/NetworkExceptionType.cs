namespace ValsaVio.Client.Network
{
	#region NetworkExceptionType

	/// <summary>
	/// Summary description for NetworkException.
	/// </summary>
	public enum NetworkExceptionType
	{
		/// <summary>
		/// Kinds of network failure.
		/// </summary>
		AsyncWebRequestError,
		ConnectionOpenFailed
	}

	#endregion
}
