/*
 * Lists two text encodings: UNICODE (0) and ASCII (1).
 */
namespace ValsaVio.Client.Network
{
	#region _Encoding

	public enum _Encoding
	{
		UNICODE = 0,
		ASCII = 1
	}

	#endregion
}
