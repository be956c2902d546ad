namespace ICSharpCode.SharpZipLib.Zip.Compression
{
	/// <summary>
	/// This enum contains the constants for the strategy attribute.
	/// They can be used to set the strategy of the deflater but this does
	/// not affect the result, so there is no need to worry about them.
	/// </summary>
	public enum DeflateStrategy
	{
		/// <summary>
		/// The default strategy
		/// </summary>
		Default = 0,
		/// <summary>
		/// Use filter
		/// </summary>
		Filtered = 1,
		/// <summary>
		/// Use huffman only
		/// </summary>
		HuffmanOnly = 2,
	}
}
