namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines known encryption algorithms that can be used for Zip entries
	/// </summary>
	public enum EncryptionAlgorithm
	{
		/// <summary>
		/// No encryption has been used.
		/// </summary>
		None = 0,
		/// <summary>
		/// Encrypted using PKZIP 2.0 or 'classic' encryption.
		/// </summary>
		PkzipClassic = 0x0001,
		/// <summary>
		/// DES encryption has been used.
		/// </summary>
		Des =      0x6601,      /* strong crypto, DES 56bits only in US    */
		/// <summary>
		/// RCS encryption has been used for encryption.
		/// </summary>
		RC2 =      0x6602,      /* strong crypto, RC2 40-128 bit, export restricted in US */
		/// <summary>
		/// Triple DES encryption with 168 bit keys has been used for this entry.
		/// </summary>
		TripleDes168 = 0x6603,   /* strong crypto, Triple DES 168 bits, export restricted in US */
		/// <summary>
		/// Triple DES with 112 bit keys has been used for this entry.
		/// </summary>
		TripleDes112 = 0x6609,   /* strong crypto, Triple DES 112 bits, export restricted in US */
		/// <summary>
		/// AES 128 has been used for encryption.
		/// </summary>
		Aes128 =	0x660E,      /* strong cryptro, AES 128 bit, , export restricted in US */
		/// <summary>
		/// AES 192 has been used for encryption.
		/// </summary>
		Aes192 =	0x660F,      /* strong cryptro, AES 192 bit, , export restricted in US */
		/// <summary>
		/// AES 256 has been used for encryption.
		/// </summary>
		Aes256 =	0x6610,      /* strong cryptro, AES 256 bit, , export restricted in US */
		/// <summary>
		/// RC2 corrected has been used for encryption.
		/// </summary>
		RC2Corrected = 0x6702,  /* strong crypto, RC2 40-128 bit, export restricted in US */
		/// <summary>
		/// Blowfish has been used for encryption.
		/// </summary>
		Blowfish = 0x6720,			/* strong crypto, Blowfish 40-128 bit not export restrict in US */
		/// <summary>
		/// Twofish has been used for encryption.
		/// </summary>
		Twofish = 0x6721,			/* strong crypto, Twofish 128-bit, not export restrict in US */
		/// <summary>
		/// RC4 has been used for encryption.
		/// </summary>
		RC4 =	0x6801,       /* strong crypto, RC4 40-128 bit, , export restricted in US */
		/// <summary>
		/// An unknown algorithm has been used for encryption.
		/// </summary>
		Unknown = 0xffff,
	}
}
