/*
 * Encrypts and decrypts byte arrays with a key derived from a passphrase, and computes MD5
 * digests, by calling CryptoAPI functions in coredll.dll through P/Invoke. Encrypt and Decrypt
 * each acquire a temporary provider context and get an RC2 key from GetCryptoKey, which derives it
 * from an MD5 hash of the passphrase. They then make one final cipher call and free the key and
 * context in finally blocks. CalculateMD5Hash follows the same acquire, hash, read and release
 * order. A failed API call is reported through Failed, which throws, so callers get an exception
 * instead of a false return.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;


namespace ValsaVio.Client
{
	/// <summary>
	/// Cryptographic services using Win API (through P/Invoke)
	/// Note: Doesn't work on desktop Windows platform
	/// </summary>
	public class Crypto {
		private class WinApi
		{
			/// <summary>
			/// Algorithm ids are a class, a type and a sub-id OR-ed together, as CryptoAPI lays
			/// them out; for example CALG_MD5 = (4&lt;&lt;13)|0|3 = 0x8003 and CALG_RC2 =
			/// (3&lt;&lt;13)|(3&lt;&lt;9)|2 = 0x6602.
			/// </summary>
			private const uint ALG_CLASS_HASH        = (4 << 13);
			private const uint ALG_TYPE_ANY          = (  0);
			private const uint ALG_CLASS_DATA_ENCRYPT= (3 << 13);
			private const uint ALG_TYPE_STREAM       = (4 << 9);
			private const uint ALG_TYPE_BLOCK        = (3 << 9);
			private const uint ALG_SID_DES           = 1;
			private const uint ALG_SID_RC4          = 1;
			private const uint ALG_SID_RC2           = 2;
			private const uint ALG_SID_MD5           = 3;
			 
			public static readonly uint CALG_MD5     = ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_MD5;
			public static readonly uint CALG_DES     =
				ALG_CLASS_DATA_ENCRYPT |
				ALG_TYPE_BLOCK | ALG_SID_DES;
			public static readonly uint CALG_RC2     = ALG_CLASS_DATA_ENCRYPT |
				ALG_TYPE_BLOCK | ALG_SID_RC2;
			public static readonly uint CALG_RC4     = ALG_CLASS_DATA_ENCRYPT |
				ALG_TYPE_STREAM | ALG_SID_RC4;
			
			public const uint HP_HASHVAL             = 0x0002;
			public const string MS_DEF_PROV          = "Microsoft Base Cryptographic Provider v1.0";
			public const uint PROV_RSA_FULL          = 1;
			/// <summary>
			/// With this flag the context opens no key container, which is enough for hashing and
			/// for keys derived here.
			/// </summary>
			public const uint CRYPT_VERIFYCONTEXT    = 0xF0000000;
			public const uint CRYPT_EXPORTABLE       = 1;

			/// <summary>
			/// Both names resolve to coredll.dll, so the crypto and error functions load from the
			/// same library.
			/// </summary>
			private const string CryptDll = "coredll.dll";
			private const string KernelDll = "coredll.dll";


			[DllImport(CryptDll, EntryPoint = "CryptAcquireContext" )]
			public static extern bool CryptAcquireContext ( ref IntPtr phProv,
				string pszContainer, string pszProvider,
				uint dwProvType, uint dwFlags);

			[DllImport(CryptDll, EntryPoint="CryptReleaseContext")]
			public static extern bool CryptReleaseContext (
				IntPtr hProv, uint dwFlags);

			[DllImport(CryptDll, EntryPoint="CryptDeriveKey")]
			public static extern bool CryptDeriveKey (
				IntPtr hProv, uint Algid, IntPtr hBaseData,
				uint dwFlags, ref IntPtr phKey);

			[DllImport(CryptDll, EntryPoint="CryptCreateHash")]
			public static extern bool CryptCreateHash ( IntPtr hProv,
				uint Algid, IntPtr hKey, uint dwFlags, ref IntPtr phHash);

			[DllImport(CryptDll, EntryPoint="CryptHashData")]
			public static extern bool CryptHashData ( IntPtr hHash,
				byte[] pbData, uint dwDataLen, uint dwFlags);

			[DllImport(CryptDll, EntryPoint="CryptGetHashParam")]
			public static extern bool CryptGetHashParam ( IntPtr hHash,
				uint dwParam, byte[] pbData,
				ref uint pdwDataLen, uint dwFlags);

			[DllImport(CryptDll, EntryPoint="CryptEncrypt")]
			public static extern bool CryptEncrypt (IntPtr hKey,
				IntPtr hHash, bool Final, uint dwFlags,
				byte[] pbData, ref uint pdwDataLen, uint dwBufLen);

			[DllImport(CryptDll, EntryPoint="CryptDecrypt")]
			public static extern bool CryptDecrypt (IntPtr hKey,
				IntPtr hHash, bool Final, uint dwFlags,
				byte[] pbData, ref uint pdwDataLen);

			[DllImport(CryptDll, EntryPoint="CryptDestroyHash")]
			public static extern bool CryptDestroyHash (IntPtr hHash);

			[DllImport(CryptDll, EntryPoint="CryptDestroyKey")]
			public static extern bool CryptDestroyKey (IntPtr hKey);

			[DllImport(KernelDll, EntryPoint="GetLastError")]
			public static extern uint GetLastError ();

			public const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
			
			[DllImport(KernelDll, EntryPoint="FormatMessage")]
			public static extern uint FormatMessage (uint dwFlags, string lpSource,
				uint dwMessageId, uint dwLanguageId,
				StringBuilder lpBuffer, uint nSize, string[] Arguments);
		}
		
		/// <summary>
		/// The constructor is private and every public member is static, so the class is never
		/// instantiated.
		/// </summary>
		private Crypto () { }

		/// <summary>
		/// Encrypt using a passphrase.
		/// </summary>
		/// <param name="passphrase"></param>
		/// <param name="data"></param>
		/// <returns>data encrypted with the passphrase.</returns>
		public static byte[] Encrypt (string passphrase, byte[] data)
		{
			byte[] encrypted = null;
			IntPtr hProv = IntPtr.Zero, hKey = IntPtr.Zero;

			try
			{
				if ( ! WinApi.CryptAcquireContext ( ref hProv, null,
												 WinApi.MS_DEF_PROV,
												 WinApi.PROV_RSA_FULL,
												 WinApi.CRYPT_VERIFYCONTEXT ) )
				Failed("CryptAcquireContext");

				hKey = GetCryptoKey(hProv, passphrase);
				
				// With a null buffer, CryptEncrypt only reports the size it needs. totalSize goes
				// in as the plaintext length and comes back as the ciphertext length, which the
				// block cipher can pad upward; 10 bytes with an 8-byte block become 16.
				uint totalSize = (uint) data.Length;
				uint noHashSize = (uint) data.Length;
			
				if (! WinApi.CryptEncrypt (hKey, IntPtr.Zero, true, 0, null,
											ref totalSize, noHashSize))
					Failed("CryptEncrypt");
			
				// The buffer is sized for the ciphertext and starts with the plaintext, because
				// CryptEncrypt encrypts in place.
				encrypted = new byte[totalSize];
				Buffer.BlockCopy (data, 0, encrypted, 0, data.Length);

				// totalSize is reset to the plaintext length for the real call, and the last
				// argument tells the API how much room the buffer has for padding.
				totalSize = (uint) data.Length;
				noHashSize = (uint) encrypted.Length;
				if (! WinApi.CryptEncrypt (hKey, IntPtr.Zero, true, 0,
											encrypted, ref totalSize, noHashSize))
					Failed("CryptEncrypt");

			}
			finally
			{
				// The key is destroyed before its provider context is released. A zero handle
				// means that step was never reached.
				if (hKey != IntPtr.Zero)
					WinApi.CryptDestroyKey (hKey);
				if (hProv != IntPtr.Zero)
					WinApi.CryptReleaseContext (hProv, 0);
			}
			return encrypted;
		}

		/// <summary>
		/// Decrypt using a passphrase.
		/// </summary>
		/// <param name="passphrase"></param>
		/// <param name="data"></param>
		/// <returns>Decrypted data.</returns>
		public static byte[] Decrypt (string passphrase, byte[] data) {
			
			// CryptDecrypt overwrites its buffer, so it works on a copy and leaves the caller's
			// array unchanged.
			byte[] encrypted = (byte[]) data.Clone ();
			byte[] decrypted = null;
			
			IntPtr hProv = IntPtr.Zero,hKey = IntPtr.Zero;

			try {
				if ( ! WinApi.CryptAcquireContext ( ref hProv, null, WinApi.MS_DEF_PROV,
												 WinApi.PROV_RSA_FULL,
												 WinApi.CRYPT_VERIFYCONTEXT ) )
				Failed ("CryptAcquireContext");

				hKey = GetCryptoKey (hProv, passphrase);
				
				uint totalSize = (uint) encrypted.Length;
				// On return totalSize is the plaintext length with padding removed, which is why
				// the result is trimmed to it.
				if (! WinApi.CryptDecrypt (hKey, IntPtr.Zero, true, 0, encrypted, ref totalSize))
					Failed ("CryptDecrypt");
			
				decrypted = new byte[totalSize];
				Buffer.BlockCopy (encrypted, 0, decrypted, 0, (int) totalSize);
			}
			finally {
				if (hKey != IntPtr.Zero)
					WinApi.CryptDestroyKey (hKey);
				if ( hProv!=IntPtr.Zero)
					WinApi.CryptReleaseContext ( hProv, 0);
			}
				
			return decrypted;
		}
		
		/// <summary>
		/// The caller owns the returned key handle and must destroy it. The hash handle is always
		/// destroyed here once the key is derived or a step has thrown.
		/// </summary>
		private static IntPtr GetCryptoKey (IntPtr hProv, string passphrase)
		{
			IntPtr hHash = IntPtr.Zero, hKey = IntPtr.Zero;

			try
			{
				// Get a hashed password as a key
				if ( !WinApi.CryptCreateHash( hProv, WinApi.CALG_MD5, IntPtr.Zero, 0, ref hHash) )
					Failed("CryptCreateHash");

				// Encoding.ASCII replaces any non-ASCII character with '?', so passphrases that
				// differ only in such characters give the same key.
				byte[] bPwd = System.Text.Encoding.ASCII.GetBytes ( passphrase);

				if ( !WinApi.CryptHashData( hHash, bPwd, (uint) bPwd.Length, 0) )
					Failed("CryptHashData");

				// The flags value 1 equals CRYPT_EXPORTABLE.
				if ( !WinApi.CryptDeriveKey ( hProv, WinApi.CALG_RC2, hHash, 1, ref hKey) )
					Failed("CryptDeriveKey");
			}
			finally
			{
				if ( hHash != IntPtr.Zero )
					WinApi.CryptDestroyHash ( hHash);
			}
			return hKey;
		}

		/// <summary>
		/// MD5 hash of provided data.
		/// </summary>
		/// <param name="data"></param>
		/// <returns>MD5 Digest</returns>
		static public Byte[] CalculateMD5Hash (Byte[] data) {
			IntPtr hProv = IntPtr.Zero, hHash = IntPtr.Zero;

			// The digest is computed over a copy of the input.
			byte[] bData = (byte[]) data.Clone ();
			byte[] bHash = new byte[16]; // MD5 digest is 16 bytes
			
            // size is in/out: it gives the buffer capacity and receives the digest length written.
            uint size = 16; // MD5 digest is 16 bytes
			try {
				if (!WinApi.CryptAcquireContext(ref hProv, null, WinApi.MS_DEF_PROV,
					WinApi.PROV_RSA_FULL, WinApi.CRYPT_VERIFYCONTEXT))
					Failed("CryptAcquireContext");
				
				if (!WinApi.CryptCreateHash(hProv, WinApi.CALG_MD5, IntPtr.Zero, 0, ref hHash))
					Failed("CryptCreateHash");

				if (!WinApi.CryptHashData(hHash, bData, (uint) data.Length, 0))
					Failed("CryptHashData");

				if (!WinApi.CryptGetHashParam(hHash, WinApi.HP_HASHVAL, bHash, ref size, 0))
					Failed("CryptGetHashParam");
			}
			finally {
				if (hHash != IntPtr.Zero)
					WinApi.CryptDestroyHash (hHash);
				if ( hProv!=IntPtr.Zero)
					WinApi.CryptReleaseContext (hProv, 0);
			}
			
	        return bHash;
		}
		
		/// <summary>
		/// Always throws. GetLastError is read first, before any other call can overwrite the error
		/// code.
		/// </summary>
		private static void Failed(string command)
		{
			uint err = WinApi.GetLastError();

			StringBuilder message = new StringBuilder(500);

			try
			{
				// Language id 0 lets the system pick the message language. If the call throws, for
				// example because the entry point is missing, "N/A." is appended to the message
				// instead.
				WinApi.FormatMessage( WinApi.FORMAT_MESSAGE_FROM_SYSTEM,
					null, err, 0, message, 500, null);
			}
			catch
			{
				message.Append("N/A.");
			}

			// The error code is shown in hexadecimal, next to the name of the failed function.
			throw new SystemException(String.Format("{0} failed.\r\nLast error - 0x{1:x}.\r\nError message - {2}",
				command, err, message.ToString()));
		}
	}//class
}//namespace
