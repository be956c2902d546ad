/*
 * Presents a script-facing, XMLHttpRequest-style object built on a WelretoXMLHttpRequestService.
 * Calling open resets the service and sets its method and URL, and the header setter fills its
 * headers. One of the send methods then queues the service on the default service manager. Status
 * updates come back through the handler, which stores them as the current response and raises
 * onStarted, onSucceeded or onFailed on the UI thread. Until the first update arrives, the
 * response getters return defaults.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

using ValsaVio.Client.Network.Manifest;
using ValsaVio.Diagnostics;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client.Network
{
	[ScriptExport]
	public class WelretoXMLHttpRequest : IXMLHttpRequest
	{
		private readonly WelretoXMLHttpRequestService _network_service;
		/// <summary>
		/// Latest status update from the service. It is null after construction and after each
		/// open, and the getters fall back to defaults while it is null.
		/// </summary>
		private WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs _responseArgs = null;

		[ScriptExport] public event ClientEventHandler onStarted;
		[ScriptExport] public event ClientEventHandler onSucceeded;
		[ScriptExport] public event ClientEventHandler onFailed;
		/// <summary>
		/// These are public mutable fields, and open compares against their current values.
		/// </summary>
		[ScriptExport] public string GET = "get";
		[ScriptExport] public string POST = "post";

		private object _tag = null;

		public WelretoXMLHttpRequest(Package package)
		{
			_network_service = new WelretoXMLHttpRequestService(package);
			_network_service.ServiceStatusUpdated += new WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdated(WelretoWebRequestServiceStatusUpdatedHandler);
		}

		#region IWelretoWebRequest Members

		[ScriptExport]
		public string responseText
		{
			get
			{
				if (null != _responseArgs)
					return _responseArgs.ResponseString;
				else
					return "";
			}
		}

		[ScriptExport]
		public string statusText
		{
			get
			{
				if (null != _responseArgs)
					return _responseArgs.StatusMessage;
				else
					return "";
			}
		}

		[ScriptExport]
		public short status
		{
			get
			{
				// Before any update this reports 501 rather than 0.
				if (null != _responseArgs)
					return (short)_responseArgs.Status;
				else
					return 501; // yes, we want to default to Not Implemented
			}
		}

		public Stream responseStream
		{
			get
			{
				if (null != _responseArgs)
					return _responseArgs.ResponseStream;
				else
					return null;
			}
		}

		public string url
		{
			get { return _network_service.Address; }
		}

		public object tag
		{
			get { return this._tag; }
			set { this._tag = value; }
		}

		#endregion

		#region IWelretoWebRequest Members

		[ScriptExport]
		public void open(string method, string url, bool async)
		{
			HttpRequestMethod m = HttpRequestMethod.NONE;

			// The method is lowercased before comparison, so "Get" maps to GET. Any other verb,
			// such as "PUT", leaves NONE.
			if (method.ToLower().Equals(GET))
				m = HttpRequestMethod.GET;
			else if (method.ToLower().Equals(POST))
				m = HttpRequestMethod.POST;

			open(m, url, async);
		}

		private void open(HttpRequestMethod method, string url, bool async)
		{
			// Clearing the previous response makes the getters return defaults until the new
			// request reports back.
			_responseArgs = null;

			// however, preserve _Service.Headers, when resuing a connection
			_network_service.Reset();
			_network_service.HttpRequestMethod = method;
			_network_service.Address = url;
		}

		[ScriptExport]
		public void setRequestHeader(string header, string value)
		{
			// Checking for the key first means a repeated header replaces the earlier value
			// instead of being added a second time.
			if (_network_service.Headers.ContainsKey(header))
				_network_service.Headers[header] = value;
			else
				_network_service.Headers.Add(header, value);
		}

		[ScriptExport]
		public void send()
		{
			ServiceManager svrMgr = Network.GetDefaultServiceManager();
			// Only queues the service. The outcome arrives later through
			// WelretoWebRequestServiceStatusUpdatedHandler.
			svrMgr.AddService(_network_service);
		}

		[ScriptExport]
		public void sendString(string data)
		{
			_network_service.Mime = "text/plain";
			_network_service.String_payload = data;

			ServiceManager svrMgr = Network.GetDefaultServiceManager();
			svrMgr.AddService(_network_service);
		}

		[ScriptExport]
		public void sendHashtable(Hashtable data)
		{
			_network_service.Mime = "application/x-www-form-urlencoded";

			StringBuilder datastring = new StringBuilder();

			// Each key and value is URL-encoded and followed by '&', so {a:"1", b:"2"} gives
			// "a=1&b=2&" before trimming. The pair order follows Hashtable enumeration.
			foreach (DictionaryEntry de in data)
			{
				datastring.Append(string.Format("{0}={1}", Network.UrlEncode(de.Key as string),
					Network.UrlEncode(de.Value as string)));
				datastring.Append('&');
			}

			ASCIIEncoding encoder = new ASCIIEncoding();
			// Trims the trailing separator. An empty table yields an empty payload.
			_network_service.Byte_payload = encoder.GetBytes(datastring.ToString().TrimEnd('&'));

			ServiceManager svrMgr = Network.GetDefaultServiceManager();
			svrMgr.AddService(_network_service);
		}

		[ScriptExport]
		public Hashtable getAllResponseHeaders()
		{
			if ((null != _responseArgs) && (null != _responseArgs.ResultHeaders))
				return _responseArgs.ResultHeaders;
			else
				return new Hashtable();
		}

		[ScriptExport]
		public string getResponseHeader(string header)
		{
			if ((null != _responseArgs) && (null != _responseArgs.ResultHeaders) && _responseArgs.ResultHeaders.ContainsKey(header))
				return _responseArgs.ResultHeaders[header] as string;
			else
				return string.Empty;
		}

		#endregion

		#region delegates

		public void WelretoWebRequestServiceStatusUpdatedHandler(object sender,
				WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs serviceStatusUpdatedArgs)
		{
			// Stored before dispatch so that any event handler reading responseText or status sees
			// this update.
			_responseArgs = serviceStatusUpdatedArgs;

			switch (serviceStatusUpdatedArgs.State)
			{
				case HttpRequestState.UNSENT: break;
				// needs to be done on the UI thread!
				case HttpRequestState.OPENED:
					// Invoke runs the onStarted signal on the UI control's thread. DONE and ERROR
					// are instead handed to NodeSyncHelper for UI-thread delivery.
					ThreadManager.UIControl.Invoke(new EventHandler(_signalOnStarted));
					break;
				case HttpRequestState.DONE:
					_safeInvoke(onSucceeded, new ClientEventArgs(this));
					break;
				case HttpRequestState.ERROR:
					_safeInvoke(onFailed, new ClientEventArgs(this));
					break;
			}
		}

		private void _signalOnStarted(object sender, EventArgs e)
		{
			if (null != onStarted)
				onStarted(new ClientEventArgs(this));
		}

		private void _safeInvoke(ClientEventHandler handler, ClientEventArgs args)
		{
			NodeSyncHelper._enqueueCallbackToUIThread(handler, args, this);
		}

		#endregion
	}
}
