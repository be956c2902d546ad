#region Using directives
using System;
using System.Collections;        // The Hashtable Class

#endregion

namespace ValsaVio.Client.Network
{
	/// <summary>
	/// Summary description for ZZHeader.
	/// </summary>
	public sealed class ZZHeader
	{
		/// <summary>
		/// Header names for side channel values sent with each request.
		/// </summary>
		public const string From = "X-ZZFrom";
		public const string Hash = "X-ZZHash";
		public const string Version = "X-ZZClientVersion";
		public const string RequestId = "X-ZZRequestId";
		public const string TileId = "X-ZZTileId";



		/// <summary>
		/// private ctor prevents instantiation
		/// </summary>
		private ZZHeader()
		{
		}
	}
}
