using System;

namespace ValsaVio.Client.Network
{
	/// <summary>
	/// A network failure of the given kind.
	/// </summary>
	public class NetworkException : Exception
	{
		public NetworkException(Exception inner, NetworkExceptionType type)
			: base(type.ToString(), inner)
		{
		}
	}
}
