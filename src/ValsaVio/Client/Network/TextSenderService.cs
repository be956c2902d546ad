using System;
using System.IO;

namespace ValsaVio.Client.Network
{
	/// <summary>
	/// A base class for sending text. Meant to be subclassed
        /// and have various methods overridden to provide
        /// specific services.
	/// </summary>
	public abstract class TextSenderService : PeriodicSenderService {
		private string _text;

		/// <summary>
		/// A null text means nothing is ready to send.
		/// </summary>
		public TextSenderService(Package parent, string url, string mime, string text, TimeSpan serviceInterval, TimeSpan initialWait ) : base(parent, url, mime, serviceInterval, initialWait) {
			_text = text;
		}

		protected string Text {
			get {
				return(_text);
			}
			set {
				_text = value;
			}
		}

		/// <summary>
		/// Returns whether this service has valid text to send.
		/// </summary>
		public override bool SendReady {
			get {
				return(Text != null);
			}
		}

		/// <summary>
		/// Supports text/xml and text/plain mime types.
		/// </summary>
		/// <param name="requestStream">
		/// The <see cref="Stream"/> that represents where we
		/// should place the string.
		/// </param>
		/// <returns>
		/// Returns the length of the string that was sent.
		/// </returns>
		public override long Write(Stream requestStream) {
			long bytesWritten = -1;

			switch(Mime) {
			case "text/xml":
			case "text/plain":
				StreamWriter sw = new StreamWriter(requestStream);
				sw.Write(Text);
				sw.Flush();
				sw.Close();
				// This counts characters, not encoded bytes, so multibyte text reports fewer than
				// were sent.
				bytesWritten = Text.Length;
				break;
			default:
				throw new ArgumentException("TextSenderService only accepts text/xml or text/plain");
			}

			return(bytesWritten);
		}
	}
}
