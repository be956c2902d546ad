using System;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines the possible values to be used for the <see cref="ZipEntry.Flags">ZipEntry flags</see>.
	/// </summary>
	/// <remarks>
	/// The generals bit flags for an entry are defined in the zip specification.
	/// </remarks>
	[Flags]
	public enum GeneralBitFlags
	{
		/// <summary>
		/// Bit 0 if set indicates that the file is encrypted
		/// </summary>
		Encrypted =		0x0001,
		
		/// <summary>
		/// Bits 1 and 2 define the compression method used.
		/// </summary>
		Method =		0x0006,

		/// <summary>
		/// Bit 3 if set indicates a trailing data desciptor is appended to the entry data
		/// </summary>
		Descriptor =	0x0008,
		
		/// <summary>
		/// Bit 4 is reserved for use with compression type 9
		/// </summary>
		ReservedPKware4 = 0x0010,
		
		/// <summary>
		/// Bit 5 if set indicates the file contains Pkzip compressed patched data.
		/// </summary>
		Patched =		0x0020,

		/// <summary>
		/// Bit 6 if set indicates strong encryption has been used for this entry.
		/// </summary>
		StrongEncryption = 0x0040,
		
		/// <summary>
		/// Bit 7 is currently unused
		/// </summary>
		Unused7 =		0x0080,

		/// <summary>
		/// Bit 8 is currently unused
		/// </summary>
		Unused8 =		0x0100,

		/// <summary>
		/// Bit 9 is currently unused
		/// </summary>
		Unused9 =		0x0200,

		/// <summary>
		/// Bit 10 is currently unused
		/// </summary>
		Unused10 =		0x0400,

		/// <summary>
		/// Bit 11 if set indicates the filename and
		/// comment fields for this file must be encoded using UTF-8.
		/// </summary>
		UnicodeText =	0x0800,
		
		/// <summary>
		/// Bit 12 is documented as being reserved by PKware for enhanced compression.
		/// </summary>
		EnhancedCompress = 0x1000,

		/// <summary>
		/// Bit 13 if set indicates that values in the local header are masked to hide
		/// their actual values, and the central directory is encrypted.
		/// </summary>
		/// <remarks>
		/// Used when encrypting the central directory contents., or selective encryption of values in the local header
		/// </remarks>
		HeaderMasked =	0x2000, // Used when encrypting the central directory contents.
		
		/// <summary>
		/// Bit 14 is documented as being reserved for use by PKware
		/// </summary>
		ReservedPkware14 = 0x4000,
		/// <summary>
		/// Bit 15 is documented as being reserved for use by PKware
		/// </summary>
		ReservedPkware15 = 0x8000
	}
}
