// Stand-in for the device test server plug-in (IDeviceTestServer) that ValsaVioTestFacility loads
// from beside the exe. It listens on 127.0.0.1 at Port and takes one command a line:
//   tile | tileid | view | tiles | key <ClientKey> | zoomspace | screenshot <file> | events
// and answers one line from IClientTestAPI.
using System;
using System.Collections;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ValsaVio.Test.Client {
	public sealed class TestServer : IDeviceTestServer, IEventSink {
		private int _port;
		private TcpListener _listener;
		private IClientTestAPI _api;
		private readonly ArrayList _events = new ArrayList();

		public int Port {
			get { return _port; }
			set { _port = value; }
		}

		public void Start(IClientTestAPI testApi) {
			_api = testApi;
			if (_api != null) {
				foreach (string name in new string[] { "FormActivated", "Form.Load", "FormClosing" })
					_api.RegisterEvent(name, this);
			}
			_listener = new TcpListener(IPAddress.Loopback, _port);
			_listener.Start();
			Thread thread = new Thread(new ThreadStart(Serve));
			thread.IsBackground = true;
			thread.Start();
		}

		public void Stop() {
			if (_listener != null) {
				_listener.Stop();
				_listener = null;
			}
		}

		public void ProcessEvent(object container, string eventName, object[] args) {
			lock (_events)
				_events.Add(eventName);
		}

		private void Serve() {
			try {
				while (_listener != null) {
					using (TcpClient client = _listener.AcceptTcpClient())
					using (NetworkStream stream = client.GetStream())
					using (StreamReader reader = new StreamReader(stream))
					using (StreamWriter writer = new StreamWriter(stream)) {
						writer.AutoFlush = true;
						string line;
						while ((line = reader.ReadLine()) != null)
							writer.WriteLine(Answer(line.Trim()));
					}
				}
			}
			catch (SocketException) {
			}
			catch (ObjectDisposedException) {
			}
		}

		internal string Answer(string line) {
			string[] parts = line.Split(new char[] { ' ' }, 2);
			string arg = parts.Length > 1 ? parts[1].Trim() : null;
			if (_api == null)
				return "error no client API";
			try {
				switch (parts[0].ToLower()) {
					case "tile": return _api.TileName;
					case "tileid": return _api.GetCurrentTileId();
					case "view": return _api.ViewName;
					case "tiles": return _api.GetTileList();
					case "key":
						_api.InjectKey((ClientKey) Enum.Parse(typeof(ClientKey), arg, true));
						return "ok";
					case "zoomspace":
						_api.GoToZoomSpace();
						return "ok";
					case "screenshot":
						using (System.Drawing.Image image = _api.GetScreenshot())
							image.Save(arg, ImageFormat.Png);
						return "ok " + arg;
					case "events":
						lock (_events)
							return string.Join(",", (string[]) _events.ToArray(typeof(string)));
				}
				return "error unknown command " + parts[0];
			}
			catch (Exception e) {
				return "error " + e.Message;
			}
		}
	}
}
