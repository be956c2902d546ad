using System;
using System.Net;
using System.Text;

namespace ValsaVio.Client.Network {
	/// <summary>
	/// Side channel for the client device crypto message digest to add
	/// security to requests and results.
	/// </summary>
	public class CryptoSideChannelHandler : ISideChannelHandler {

		// This is a shared salt that allows the server to decide if the device
		// crypto message digest is valid. The digest is a MD5 of the device id {x}
		// plus this salt {s}. MD5({x}{s}) == {h}.
		internal const string _HTTP_REQUEST_SECRET_ = "<REQUEST_SECRET>";
		
		/// <summary>
		/// The cache is static, so all instances share one hash, keyed on the last Zzid seen.
		/// </summary>
		private static string _ZZHash = null;
		private static string _ZZIdLast = null;
		private string _ZZHeader;
		
		/// <summary>
		/// Construct a CryptoSideChannelHandler.
		/// </summary>
		/// <param name="header">The name of the X-header to send the d.m.h. in.</param>
		public CryptoSideChannelHandler(string header) {
			this._ZZHeader = header;
		}
		
		/// <summary>
		/// Event handler for when ZZID changes.
		/// </summary>
		/// <param name="args"></param>
		private void zzid_OnChangeEvent(ClientEventArgs args) {
			_ZZIdLast = GlobalStore.Zzid;
			_ZZHash = CryptoSideChannelHandler.generateHash(_ZZIdLast);
		}

		/// <summary>
		/// Calculate the device crypto message digest.
		/// </summary>
		/// <param name="from"></param>
		/// <returns></returns>
		public static string generateHash(string from) {
			// A null id concatenates as empty. The 16-byte MD5 becomes 32 hex characters.
			string ss = from + CryptoSideChannelHandler._HTTP_REQUEST_SECRET_;

			UTF8Encoding ue = new UTF8Encoding();
			Byte [] digest = Crypto.CalculateMD5Hash (ue.GetBytes(ss));

			StringBuilder sb = new StringBuilder (digest.Length *2);
			for (int i = 0; i < digest.Length; i++)
				sb.Append (String.Format ("{0:X2}", digest[i]));

			return sb.ToString().ToUpper();
		}

		#region ISideChannelHandler Members

		/// <summary>
		/// Read the headers. Doesn't currently do anything.
		/// </summary>
		/// <param name="headers"></param>
		/// <returns></returns>
		public bool ReadHeaders(WebHeaderCollection headers) {
			return true;
		}

		/// <summary>
		/// Write the headers... Write the device crypto message
		/// digest X-header.
		/// </summary>
		/// <param name="headers"></param>
		/// <returns></returns>
		public bool WriteHeaders(WebHeaderCollection headers) {
			string zzIdCurr = GlobalStore.Zzid;

			// The hash is recomputed only when Zzid changes. While Zzid is null, it is recomputed
			// on every call but never written.
			if (_ZZIdLast == null || !_ZZIdLast.Equals(zzIdCurr)) {
				_ZZIdLast = zzIdCurr;
				_ZZHash = CryptoSideChannelHandler.generateHash(_ZZIdLast);
			}

			// Without a Zzid, the header is left out and the request still proceeds.
			if (zzIdCurr != null)
				headers[this._ZZHeader] = _ZZHash;

			return true;		
		}

		#endregion
	}
}
