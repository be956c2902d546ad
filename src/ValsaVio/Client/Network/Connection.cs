using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Collections;
using System.Threading;
using System.Runtime.CompilerServices;
using ValsaVio.Diagnostics;


namespace ValsaVio.Client.Network{

	
	/// <summary>
	/// The representation of an HTTP Connection.
	/// </summary>
	public class  Connection {
		// 60,000
		private const int _DEFAULT_FIRST_NETWORK_TIMEOUT_MS_ = 60000;
		/// <summary>
		/// Both timeouts are 60000 ms, so the first-to-regular switch in _Send and _Connect
		/// currently leaves the value unchanged.
		/// </summary>
		private const int _DEFAULT_NETWORK_TIMEOUT_MS_ = 60000;

		// Number of retries
		private const int _DEFAULT_NUM_RETRIES_         = 1;

		// public members

		/// <summary>
		/// The HTTP request created by the connection
		/// </summary>
		public HttpWebRequest Request;

		/// <summary>
		/// The response object for the connection
		/// </summary>
		public HttpWebResponse Response;

		/// <summary>
		/// The base URI for this connection
		/// </summary>
		public Uri BaseUri {
			get { return _uriBase; }
		}
		
		/// <summary>
		/// The unique request id for server transactions
		/// </summary>
		public string RequestId {
			get { return _requestId; }
		}

		/// <summary>
		/// The result code received by the server
		/// </summary>
		public HttpStatusCode StatusCode {
			set { _status = value; }
			get { return _status; }
		}

		/// <summary>
		/// The total bytes sent with this connection
		/// </summary>
		public long BytesSent;
		
		/// <summary>
		/// The total bytes read from this connection
		/// </summary>
		public long BytesRead;

		// delegate definition
		// create an EventHandler for changes...
		private ConnectionEventHandler SendCompleted;
		private ConnectionEventHandler ReceiveCompleted;


		// declare events for connection to send file...
		// notify everyone it happened
		public event ConnectionEventHandler SendCompletedEvent {
			// Synchronized accessors lock on this instance, the same lock Release takes.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { SendCompleted += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { SendCompleted -= value; }
		}

		public event ConnectionEventHandler ReceiveCompletedEvent {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { ReceiveCompleted += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { ReceiveCompleted -= value; }
		}

		// random number generator
		private static Random _rand = new Random();

		// The root URI for this connection.
		private Uri _uriBase      = null;
		
		// Keep track of who last bound the connection
		private object _inUse     = null;

		// Keep track of any side-channel header handlers.
		private Hashtable _sideChannelHandlers = new Hashtable();
		
		// Timing information
		private DateTime _connectionStart;
		private TimeSpan _connectionTime;
		
		private int _timeout;

		// Result code
		private HttpStatusCode _status;

		// RequestId
		private string _requestId;

		/// <summary>
		/// A connection to the host of the given base URI.
		/// </summary>
		public Connection (Uri baseUri) {
			_uriBase = baseUri;
			_timeout = _DEFAULT_FIRST_NETWORK_TIMEOUT_MS_;
		}

		
		/// <summary>
		/// Build an HTTP POST request. POST requests are generally used to
		/// send data to Internet resources.
		/// </summary>
		/// <param name="url">The resource to connect to.</param>
		/// <param name="mime">The message MIME type.</param>
		/// <param name="who">Object reserving rights to this connection.</param>
		/// <param name="chroot_url">chroot url if necessary (xyz.org -> http://aaa.xyz.org won't chroot)</param>
		/// <returns></returns>
		public HttpWebRequest Bind2Post (String url, String mime, object who, Boolean chroot_url) {
			return Bind (url, "POST", mime, who, chroot_url);
		}

		
		/// <summary>
		/// Build an HTTP GET request. GET requests are generally used to
		/// request data from Internet resources.
		/// </summary>
		/// <param name="url">The resource to connect to.</param>
		/// <param name="mime">The message MIME type.</param>
		/// <param name="who">Object reserving rights to this connection.</param>
		/// <param name="chroot_url">chroot url if necessary (xyz.org -> http://aaa.xyz.org won't chroot)</param>
		/// <returns></returns>
		public HttpWebRequest Bind2Get (String url, String mime, object who, Boolean chroot_url) {
			return Bind (url, "GET", mime, who, chroot_url);
		}


		/// <summary>
		/// Build an HTTP request with the given request type (GET, POST, etc).
		/// </summary>
		/// <param name="url">The resource to connect to.</param>
		/// <param name="verb">The HTTP request type.</param>
		/// <param name="mime">The message MIME type.</param>
		/// <param name="who">Object reserving rights to this connection.</param>
		/// <param name="chroot_url">chroot url if necessary (xyz.org -> http://aaa.xyz.org won't chroot)</param>
		/// <returns></returns>
		public HttpWebRequest Bind (string url, string verb, string mime, object who, Boolean chroot_url) {
			// Binding again with the same owner is allowed. A different owner gets an
			// ApplicationException.
			if (_inUse != null && _inUse != who)
				throw new ApplicationException ("Connection: in use by " + _inUse);
			
			_inUse = who;
			Uri uri;

			// With chroot_url set, a host that is neither the base host nor whitelisted is
			// rewritten through the base host. Otherwise the URL is used unchanged.
			if (chroot_url)
			 uri = _MakeBaseQualifiedUri (Network.CleanUrl (url));
			else
				uri = new Uri(url);

			// Replaces Request and generates a new request id on every bind.
			_Connect (uri);
			Request.ContentType = mime;
			Request.Method = verb;

			// The server always sends an empty body, which .Net
			// does not handle. Keep-alive stays off.
			Request.KeepAlive   = false;

			return Request;
		}

		/// <summary>
		/// Release the connection and all held resources.
		/// </summary>
		public void Release() {
			lock (this) {
				try {
					// Connection time accumulates across binds. _connectionStart is reset in
					// _Connect.
					_connectionTime += (DateTime.Now - _connectionStart);
					_inUse = null;

					// Recycle response
					_RecycleConnection();
				} catch (Exception e) {
					LOG.WARN (e, "");
				}
			}
		}

		/// <summary>
		/// Send a POST request with a message expected to take a
		/// given number of bytes to send.
		/// </summary>
		/// <param name="messageLength">Expected message size.</param>
		/// <returns>The contents of the host's response.</returns>
		public Stream Post (long messageLength) {
			string mimeType = null;
			return SendReceive (messageLength, out mimeType);
		}
		
		/// <summary>
		/// Open an HTTP request with the given verb.
		/// </summary>
		/// <param name="messageLength">Expected message size.</param>
		public Stream SendReceive (long messageLength) {
			string mimeType;
			return SendReceive (messageLength, out mimeType);
		}

		/// <summary>
		/// Open an HTTP request with the given verb.
		/// </summary>
		/// <param name="messageLength">Expected message size.</param>
		public Stream SendReceive (long messageLength, out string mimeType) {
			
			// Try to get the mime-type first...
			mimeType = Request.ContentType;

			// From here on, mimeType holds the response Content-Type, or null when no HTTP
			// response came back.
			Stream tr = _Send (out mimeType);

			// Content-length for logging and bean counts. The user might have
			// forgotten to set it. Now, read it off the request...
			long clen = messageLength;
			// Falls back to the request's Content-Length only when the caller gave no positive
			// length, the header is set, a response type came back, and the verb is not GET.
			if (clen <= 0 && Request != null &&
				Request.Headers ["Content-Length"] != null &&
				mimeType != null && !Request.Method.ToUpper().Equals ("GET") )
				clen = Request.ContentLength;

			if (clen > 0) {
				BytesSent += clen;
				
				if (_inUse is Package)
					((Package)_inUse).WriteBytes += clen;
			}

			// Raised after BytesSent is updated, so monitors see the new total.
			_OnSendCompleted ();
				
			// Return the stream for the message
			return tr;
		}

		
		/// <summary>
		/// Records the bytes read from this connection and raises the
		/// receive-completed event.
		/// </summary>
		/// <param name="bytesRead"></param>
		public void ReceiveComplete (long bytesRead) {
			// Int32.Parse throws on a non-numeric header and on values above Int32.MaxValue.
			long _br = bytesRead;
			if (_br <= 0 && Response != null && Response.Headers ["Content-Length"] != null)
				_br = Int32.Parse (Response.Headers ["Content-Length"]);

			if (_br > 0) {
				BytesRead += _br;

				if (_inUse is Package)
					((Package)_inUse).ReadBytes += _br;
			}

			_OnReceiveComplete();
		}


	
		// Send the request and return the response stream.
		private Stream _Send(out string mimeType) {
			System.IO.Stream _responseStream = null;
			
			// All was not well
			Exception err = null;
			
			// Try to send the data
			Response = null;
			mimeType = null;
			
			// Defaults to InternalServerError, so any exit before the real status is read reports
			// 500.
			_status = HttpStatusCode.InternalServerError;
			try {
				// Fudge the timeout. Request timeouts being returned pre-maturely
				if (_timeout > Request.Timeout)
					Request.Timeout = _timeout;
				
				// After the first request, later requests use the regular timeout.
				if (_timeout == _DEFAULT_FIRST_NETWORK_TIMEOUT_MS_)
					_timeout = _DEFAULT_NETWORK_TIMEOUT_MS_;

				// Get a response...
				Response = Network.GetWebResponse (Request) as HttpWebResponse;

				// Map the response if its an HTTP response
				if (Response != null) {
					// Keep track of the mime-type of the response...
					mimeType = Response.Headers["Content-Type"];

					if (Response.Headers != null && this._ReadSideChannelHeaders(Response.Headers) == false)
						throw new WebException("couldn't read side-channel headers", WebExceptionStatus.ConnectFailure);

					// A missing echo header is accepted. An id that differs from the one sent in
					// _Connect is rejected.
					String responseId = Response.Headers["X-ZZRequestId"];
					if (responseId != null && !responseId.Equals(this.RequestId)) {
						throw new WebException("HTTP response id (" + responseId + ") does not match request id (" + RequestId + ").", WebExceptionStatus.ServerProtocolViolation);
					}

					_responseStream = Response.GetResponseStream();
					_status = Response.StatusCode;
					
					// Unauthorized counts as success so the caller can inspect StatusCode. 408,
					// 404 and 503 keep their own code, while any other status is reported as 500.
					switch (_status) {
					case HttpStatusCode.OK:
					case HttpStatusCode.Created:
					case HttpStatusCode.Accepted:
					case HttpStatusCode.NoContent:
					case HttpStatusCode.PartialContent:
					case HttpStatusCode.NotModified:
					case HttpStatusCode.Unauthorized:
						break;

					case HttpStatusCode.RequestTimeout:
					case HttpStatusCode.NotFound:
					case HttpStatusCode.ServiceUnavailable:
						throw new WebException ("Status Code = " + Response.StatusCode, null, WebExceptionStatus.ConnectFailure, Response);
					default:
						_status = HttpStatusCode.InternalServerError;
						throw new WebException ("Status Code = " + Response.StatusCode, null, WebExceptionStatus.ConnectFailure, Response);
					}
				}
			} catch (WebException e) {
				// The WebException for an HTTP error carries the response. It is kept so Release
				// can close it and StatusCode stays readable.
				err = e;
				
				if (Response == null)
					Response = (HttpWebResponse)e.Response;
			} catch (UriFormatException) {				
				// Lookup, file and socket failures are all rethrown as WebException with a
				// matching status.
				err = new WebException ("", WebExceptionStatus.NameResolutionFailure);
			} catch (FileNotFoundException) {
				err = new WebException ("", WebExceptionStatus.ConnectFailure);
			} catch (SocketException) {
                err = new WebException("", WebExceptionStatus.ConnectFailure);
			}

			// 404 Not Found will end up here. No Question about it.
			if (err != null) throw err;
			
			return _responseStream;
		}


		// Release the response.
		private void _RecycleConnection() {
			if (Response != null) {
				Response.Close();
				Response         = null;
			}
		}


		// (re)Initialize the connection for the current host.
		private void _Connect (Uri uri) {
			Request = null;
			// A new id per request, made of a random integer plus the local time. The response
			// check in _Send compares against it.
			_requestId = _rand.Next() + " " + DateTime.Now.ToString();

			try {
				// Create the request...
				Request = WebRequest.Create (uri) as HttpWebRequest;
				
				Request.Timeout         = _timeout;

				if (_timeout == _DEFAULT_FIRST_NETWORK_TIMEOUT_MS_)
					_timeout = _DEFAULT_NETWORK_TIMEOUT_MS_;

				// Do some required stuff for now...
				Request.AllowWriteStreamBuffering = true;

				// Initialize the connection time
				_connectionStart = DateTime.Now;
				
				if (Request.Headers == null)
					Request.Headers = new WebHeaderCollection();
				
				Request.Headers.Add ("X-ZZRequestId", _requestId);
				Request.Headers.Add ("X-ZZClientVersion", GlobalStore.ClientVersion);

				if (GlobalStore.Zzid != null) 
					Request.Headers.Add ("X-ZZFrom", GlobalStore.Zzid);
				
				// Add the side-channel headers
				if (this._WriteSideChannelHeaders(Request.Headers) == false) {
					throw new WebException("couldn't write side-channel headers", WebExceptionStatus.SendFailure);
				}

			} catch (SocketException e) {
				// Any failure while building the request leaves Request null. The original
				// exception is only logged before ConnectionOpenFailed is thrown.
				LOG.WARN (e, "");
				Request = null;
			} catch (Exception e) {
				LOG.WARN (e, "");
				Request = null;
			}			 

			if (Request == null)
				throw new NetworkException (null, NetworkExceptionType.ConnectionOpenFailed);
		}

		/// <summary>
		/// Associate a side-channel handler to the connection.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="sideChannelHandler"></param>
		public void AddSideChannelHandler(string id, ISideChannelHandler sideChannelHandler) {
			// The indexer replaces an existing handler with the same id.
			this._sideChannelHandlers[id] = sideChannelHandler;
		}

		/// <summary>
		/// Disassociate a side-channel handler to the connection.
		/// </summary>
		/// <param name="id"></param>
		public void RemoveSideChannelHandler(string id) {
			this._sideChannelHandlers.Remove(id);
		}

		/// <summary>
		/// Loop through the set of side channels and write the headers to the output buffer.
		/// </summary>
		/// <param name="headers"></param>
		/// <returns></returns>
		protected bool _WriteSideChannelHeaders(WebHeaderCollection headers) {
			// Hashtable order is unspecified, and the loop stops at the first handler that returns
			// false. A null handler throws NullReferenceException.
			foreach (DictionaryEntry entry in this._sideChannelHandlers) {
				string id = entry.Key as string;
				ISideChannelHandler handler = entry.Value as ISideChannelHandler;
				if (!handler.WriteHeaders(headers))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Loop through the set of side channels and read the headers from the input buffer.
		/// </summary>
		/// <param name="headers"></param>
		/// <returns></returns>
		protected bool _ReadSideChannelHeaders(WebHeaderCollection headers) {
			foreach (DictionaryEntry entry in this._sideChannelHandlers) {
				string id = entry.Key as string;
				ISideChannelHandler handler = entry.Value as ISideChannelHandler;
				if (!handler.ReadHeaders(headers))
					return false;
			}
			return true;
		}

		private void _OnReceiveComplete() {
			if (ReceiveCompleted != null)
				ReceiveCompleted (this);
		}

		
		private void _OnSendCompleted() {
			if (SendCompleted != null)
				SendCompleted (this);
		}


		// Check the uri for the base and the host whitelist. If not in
		// the base or in the whitelist combine the scheme and host to the base to
		// create a semi-fake URL you can use to get the resource through the base.
		private Uri _MakeBaseQualifiedUri(Uri uri) {

			// If passed headers from the server or some-such...
			try {

				// If the hosts are the same, good
				if (uri.Host.Equals (_uriBase.Host))
					return uri;
			
				// If the host is whitelisted its in the same boat.
				if (Network.HostWhiteList.Contains (uri.Host))
					return uri;

				// Take the scheme and toss it on yer hood...
				String head = _uriBase.ToString().Replace (_uriBase.Scheme, "");
				String full = uri.Scheme + head.Substring (0, head.Length - 1) + uri.PathAndQuery;

				return new Uri (full);

			} catch (Exception e) {
				// If CONSTRAINT.FAIL returns, Bind passes the null on to _Connect, which reports
				// ConnectionOpenFailed.
				CONSTRAINT.FAIL (e, "_MakeBaseQualifiedUri: Invalid URL");
				return null;
			}
		}
	}
}
