namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines the compression methods that can be used for an archive entry.
	/// </summary>
	public enum CompressionMethod
	{
		/// <summary>
		/// The entry is stored uncompressed.
		/// </summary>
		Stored = 0,

		/// <summary>
		/// The entry is Deflated.
		/// </summary>
		Deflated = 8,

		/// <summary>
		/// The entry is Deflate64 compressed.
		/// </summary>
		Deflate64 = 9,

		/// <summary>
		/// The entry is BZip2 compressed.
		/// </summary>
		BZip2 = 11,

		/// <summary>
		/// The entry is encrypted using WinZip AES.
		/// </summary>
		WinZipAES = 99,
	}
}
