/*
 * Runs each network service end to end against a local HttpListener. The constructor starts the
 * client's store, UI queue and network once per process. It then opens a listener on a free
 * loopback port and points the stored host URIs at it. A background thread records each request as
 * a Hit and replies with what the current test's _answer returns, so each test sets _answer before
 * adding its service. Tests pump the UI queue with WaitFor until a callback fires, then check the
 * recorded hits and the global store, which all tests share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ValsaVio.Client;
using ValsaVio.Client.Network;
using ValsaVio.Measurement;
using Xunit;

namespace Welreto.Tests
{
	/// <summary>
	/// The network jobs through the services as the client starts them (Network.Initialize/Start,
	/// GetDefaultServiceManager().AddService), each against an HttpListener on 127.0.0.1.
	/// </summary>
	[Collection("Store")]
	public class NetworkTests : IDisposable
	{
		/// <summary>
		/// One recorded request; the body is read in full before the reply is written.
		/// </summary>
		class Hit { public string Method, Path, Body; public NameValueCollection Headers; }

		/// <summary>
		/// Static because xUnit builds a new instance for every test, while the client's services
		/// must start only once per process.
		/// </summary>
		static bool _started;
		readonly HttpListener _listener = new HttpListener();
		readonly List<Hit> _hits = new List<Hit>();
		/// <summary>
		/// Set by each test and called under the _hits lock. It gets the response so it can set
		/// status, headers or content type before the body is written.
		/// </summary>
		Func<Hit, HttpListenerResponse, byte[]> _answer;

		public NetworkTests()
		{
			if (!_started)
			{
				// Another test class may have started the store or the queue already, so each is
				// started only when missing.
				if (ClientStore.Store == null)
					ClientStore.Start(false);
				if (ThreadManager.UIProcessQueue == null)
					ThreadManager.Start();
				Network.Start();
				_started = true;
			}
			// Port 0 lets the system pick a free port; the probe stops at once so the HttpListener
			// can bind that number.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			_listener.Prefixes.Add(url);
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();

			// Both the plain and the secure host URI point at the listener, and Initialize reads
			// them, so it runs after the listener has its URL.
			IStorageNode settings = GlobalStore.Root.createNode("system/network");
			settings.createNode("hosturi").value = url;
			settings.createNode("securehosturi").value = url;
			Network.Initialize(settings);
		}

		public void Dispose()
		{
			_listener.Close();
		}

		void Serve()
		{
			while (true)
			{
				HttpListenerContext c;
				// Closing the listener in Dispose makes GetContext throw, which ends this thread.
				try { c = _listener.GetContext(); } catch (Exception) { return; }
				Hit hit = new Hit { Method = c.Request.HttpMethod, Path = c.Request.Url.PathAndQuery, Headers = c.Request.Headers,
					Body = new StreamReader(c.Request.InputStream).ReadToEnd() };
				byte[] body;
				lock (_hits) { _hits.Add(hit); body = _answer(hit, c.Response); }
				c.Response.OutputStream.Write(body, 0, body.Length);
				c.Response.Close();
			}
		}

		Hit[] Hits(string path)
		{
			// Matches by prefix, so a path with a query string still counts.
			lock (_hits) return _hits.FindAll(h => h.Path.StartsWith(path)).ToArray();
		}

		// Waits for a condition, running the UI queue (callbacks) meanwhile.
		static void WaitFor(Func<bool> condition)
		{
			// After twenty seconds the Assert fails the test instead of letting it hang.
			DateTime end = DateTime.Now.AddSeconds(20);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "timed out");
				ThreadManager.UIProcessQueue.DoProcess();
				Thread.Sleep(50);
			}
		}

		static byte[] Text(string s) { return Encoding.UTF8.GetBytes(s); }

		[Fact]
		public void LoginWritesUserAndReportsWrongPassword()
		{
			_answer = (h, r) =>
			{
				// Only the right password gets a user document; other logins get 401, and
				// login=down gets 503.
				if (h.Path.Contains("password=secret&")) return Text("<user><zzid value=\"zz42\"/><distributor value=\"acme\"/></user>");
				r.StatusCode = h.Path.Contains("login=down&") ? 503 : 401;
				return new byte[0];
			};
			List<HttpStatusCode> results = new List<HttpStatusCode>();
			Network.GetDefaultServiceManager().AddService(new LoginService("bob", "secret", (s, a) => results.Add(a.Status)));
			WaitFor(() => results.Count == 1);
			Assert.Equal(HttpStatusCode.OK, results[0]);
			Assert.Equal("zz42", GlobalStore.Root.getNode("/user/zzid").value);
			Assert.Equal("acme", GlobalStore.Root.getNode("/user/distributor").value);
			Assert.StartsWith("/IdentityDownload?login=bob&password=secret&oeminfo=", Hits("/IdentityDownload")[0].Path);

			Network.GetDefaultServiceManager().AddService(new LoginService("bob", "wrong", (s, a) => results.Add(a.Status)));
			WaitFor(() => results.Count == 2);
			Assert.Equal(HttpStatusCode.Unauthorized, results[1]);
			// A refused login leaves the stored user as the first login wrote it.
			Assert.Equal("zz42", GlobalStore.Root.getNode("/user/zzid").value);

			Network.GetDefaultServiceManager().AddService(new LoginService("down", "x", (s, a) => results.Add(a.Status)));
			WaitFor(() => results.Count == 3);
			Assert.Equal(HttpStatusCode.ServiceUnavailable, results[2]);
		}

		[Fact]
		public void ScriptRequestWithoutIntervalRunsOnceWithParametersAndResults()
		{
			// The reply header X-ZZResultCity should reach ResultHeaders as City, with its prefix
			// stripped.
			_answer = (h, r) => { r.AddHeader("X-ZZResultCity", "Oslo"); return Text("ok"); };
			WelretoXMLHttpRequestService xhr = new WelretoXMLHttpRequestService(null);
			xhr.HttpRequestMethod = HttpRequestMethod.Get;
			xhr.Address = Network.HostUri + "Weather";
			// Goes out as X-ZZParameterZip, as checked below.
			xhr.Headers["Zip"] = "0150";
			List<HttpRequestState> states = new List<HttpRequestState>();
			WelretoXMLHttpRequestService.WelretoWebRequestServiceStatusUpdatedArgs last = null;
			xhr.ServiceStatusUpdated += (s, a) => { last = a; states.Add(a.State); };
			Network.GetDefaultServiceManager().AddService(xhr);
			WaitFor(() => states.Count == 2);
			// With no interval set, the service must not run again; the pause gives a second
			// request time to appear in the hits or the states.
			Thread.Sleep(300);

			Assert.Equal(new[] { HttpRequestState.Opened, HttpRequestState.Completed }, states.ToArray());
			Assert.Equal("ok", last.ResponseString);
			Assert.Equal("Oslo", last.ResultHeaders["City"]);
			Hit hit = Assert.Single(Hits("/Weather"));
			Assert.Equal("0150", hit.Headers["X-ZZParameterZip"]);
		}

		[Fact]
		public void GalleryReceiverRetriesAfter503AndReadsThe200()
		{
			int calls = 0;
			_answer = (h, r) =>
			{
				// The first request gets 503; the one-second interval lets the service retry and
				// get the 200.
				if (++calls == 1) { r.StatusCode = 503; return new byte[0]; }
				return Text("<gallery><games><pos type=\"int\" value=\"1\"/><tiles><t1><name value=\"Chess\"/></t1></tiles></games></gallery>");
			};
			bool done = false;
			GalleryReceiverService gallery = new GalleryReceiverService(() => done = true);
			gallery.ServiceInterval = TimeSpan.FromSeconds(1);
			Network.GetDefaultServiceManager().AddService(gallery);
			WaitFor(() => done);
			// Removed so it stops polling during later tests.
			Network.GetDefaultServiceManager().RemoveService(gallery);

			Assert.Equal(2, Hits("/PhoneGallery").Length);
			Assert.Equal(HttpStatusCode.OK, gallery.StatusCode);
			// type="int" stores an int, not the text "1".
			Assert.Equal(1, GlobalStore.Root.getNode("gallery/games/pos").value);
			Assert.Equal("Chess", GlobalStore.Root.getNode("gallery/games/tiles/t1/name").value);
		}

		[Fact]
		public void MessageSenderPostsBodyAndHeaders()
		{
			_answer = (h, r) => new byte[0];
			MessageSenderService.ResultCode result = MessageSenderService.ResultCode.NONE;
			Network.GetDefaultServiceManager().AddService(new MessageSenderService(Network.HostUri + "SendTileMessage",
				"try this", "amy@example.com", "tile7", rc => result = rc));
			WaitFor(() => result != MessageSenderService.ResultCode.NONE);

			Assert.Equal(MessageSenderService.ResultCode.SUCCESS, result);
			Hit hit = Hits("/SendTileMessage")[0];
			Assert.Equal("POST", hit.Method);
			Assert.Equal("try this", hit.Body);
			// The address arrives URL-encoded, with @ as %40.
			Assert.Equal("amy%40example.com", hit.Headers["X-ZZTo"]);
			Assert.Equal("tile7", hit.Headers["X-ZZTileId"]);
			Assert.Equal("1", hit.Headers["X-ZZMsgType"]);
			Assert.Equal("WindowsMobile/2", hit.Headers["X-ZZClientVersion"]);
		}

		// One inbox message in the InboxMessageManager format: Base64 name line, then file records.
		static byte[] InboxMessage(string name, string xml)
		{
			MemoryStream m = new MemoryStream();
			byte[] line = Text(Convert.ToBase64String(Text(name)) + "\r\n");
			m.Write(line, 0, line.Length);
			foreach (KeyValuePair<string, byte[]> file in new Dictionary<string, byte[]> { { "message.xml", Text(xml) }, { "thumb.png", Png() }, { "quarter.png", Png() } })
			{
				// Each file record is its name and then its length in decimal, each ended by CRLF,
				// followed by the raw bytes.
				byte[] head = Text(file.Key + "\r\n" + file.Value.Length + "\r\n");
				m.Write(head, 0, head.Length);
				m.Write(file.Value, 0, file.Value.Length);
			}
			return m.ToArray();
		}

		static byte[] Png()
		{
			MemoryStream m = new MemoryStream();
			// A 4×4 bitmap, so the stored thumb's Width is 4.
			new System.Drawing.Bitmap(4, 4).Save(m, System.Drawing.Imaging.ImageFormat.Png);
			return m.ToArray();
		}

		[Fact]
		public void InboxFetchLandsMessageInStoreAndAcks()
		{
			string xml = "<message><msg_type type=\"int\" value=\"1\"/><msg_id value=\"m1\"/><user value=\"amy\"/><to value=\"bob\"/>" +
				"<date value=\"2026-01-02 10:00:00\"/><text value=\"try this\"/><name value=\"Chess\"/><tile_id value=\"tile7\"/>" +
				"<desc value=\"A game\"/><desc_long value=\"A board game\"/><tile_type value=\"split\"/><version value=\"1\"/>" +
				"<thumb type=\"bitmap\" src=\"thumb.png\"/><quarter type=\"bitmap\" src=\"quarter.png\"/></message>";
			bool acked = false;
			_answer = (h, r) =>
			{
				// The count is 1 until the ack arrives and 0 after it, so the service fetches the
				// message once.
				if (h.Path.EndsWith("/Count")) return Text(acked ? "0\r\n" : "1\r\n");
				if (h.Path.StartsWith("/AckMessage/")) { acked = true; return new byte[0]; }
				return InboxMessage("m1", xml);
			};
			bool received = false;
			InboxReceiverService inbox = new InboxReceiverService(null, Network.HostUri, "zz42", (t, i) => { });
			inbox.onMessageReceived += (s, e) => received = true;
			Network.GetDefaultServiceManager().AddService(inbox);
			WaitFor(() => received);
			Network.GetDefaultServiceManager().RemoveService(inbox);

			Assert.Single(Hits("/AckMessage/zz42/1/1"));
			Assert.Single(Hits("/GetMessage/zz42/1/1"));
			IStorageNode data = GlobalStore.Root.getNode("conversations/messages/msg_m1/data");
			// The message XML has 14 elements, the two bitmaps included, and each becomes a child
			// of the data node.
			Assert.Equal(14, data.numChildren);
			Assert.Equal("amy", data.getNode("user").value);
			Assert.Equal("tile7", data.getNode("tile_id").value);
			Assert.Equal(4, ((ZZBitmap)data.getNode("thumb").value).Width);
			ArrayList keys = InboxMessageManager.GetSortedTileKeys("conversations/inbox-list");
			// The last sorted key is "count", as the next test shows, so the key before it is the
			// newest entry.
			Assert.Equal("msg_m1", GlobalStore.Root.getNode("conversations/inbox-list/" + keys[keys.Count - 2]).value);
		}

		[Fact]
		public void InboxListKeepsArrivalOrderAndRemovesByMessage()
		{
			// Earlier tests may have left entries in the list, so only the last two are checked
			// below.
			foreach (string id in new[] { "msg_x1", "msg_x2", "msg_x3" })
				InboxMessageManager.AddToList("/inbox", id);
			InboxMessageManager.RemoveInboxMessage("msg_x2");

			ArrayList keys = InboxMessageManager.GetSortedTileKeys("conversations/inbox-list");
			Assert.Equal("count", keys[keys.Count - 1]);
			List<object> ids = new List<object>();
			for (int i = 0; i < keys.Count - 1; i++)
				ids.Add(GlobalStore.Root.getNode("conversations/inbox-list/" + keys[i]).value);
			Assert.DoesNotContain("msg_x2", ids);
			Assert.Equal(new object[] { "msg_x1", "msg_x3" }, ids.GetRange(ids.Count - 2, 2));
		}

		[Fact]
		public void TileDownloadExtractsTarGzIntoTilesFolder()
		{
			MemoryStream tgz = new MemoryStream();
			// Disposing the tar stream also closes the gzip stream and finishes the archive;
			// MemoryStream.ToArray still works after the stream is closed.
			using (TarOutputStream tar = new TarOutputStream(new GZipOutputStream(tgz), Encoding.UTF8))
			{
				byte[] xml = Text("<tile><zzml type=\"file\" src=\"tile.zzml\"/></tile>");
				TarEntry entry = TarEntry.CreateTarEntry("tileA/StorageNode.xml");
				entry.Size = xml.Length;
				tar.PutNextEntry(entry);
				tar.Write(xml, 0, xml.Length);
				tar.CloseEntry();
			}
			// The content type marks the reply as an archive for the receiver to extract.
			_answer = (h, r) => { r.ContentType = "application/x-compressed"; return tgz.ToArray(); };
			TileReceiverService.ResultCode result = TileReceiverService.ResultCode.NONE;
			Network.GetDefaultServiceManager().AddService(new TileReceiverService("tileA", rc => result = rc));
			WaitFor(() => result != TileReceiverService.ResultCode.NONE);

			Assert.Equal(TileReceiverService.ResultCode.SUCCESS, result);
			Assert.Equal("/TileDownload?tileid=tileA", Hits("/TileDownload")[0].Path);
			Assert.True(File.Exists(ClientStore.RootStorePath + @"\tiles\tileA\StorageNode.xml"));
		}

		[Fact]
		public void MetricsSenderPostsEventsAndDeletesThemAfter200()
		{
			_answer = (h, r) => new byte[0];
			// The tf setting is switched on before Initialize so that TileFeedback events are
			// recorded.
			GlobalStore.Root.createNode("system/metrics/settings/tf/enabled").value = true;
			Metrics.Initialize();
			Metrics.Start();
			try {
				new Metrics.TileFeedback("tile7", 0, 4);
				// The checks right after Flush need no WaitFor, so the post has finished by the
				// time Flush returns.
				Metrics.Flush();

				Hit hit = Hits("/ReportMetrics")[0];
				Assert.Equal("POST", hit.Method);
				Assert.Contains("<metrics v=\"1\">", hit.Body);
				Assert.Contains("<tf ", hit.Body);
				Assert.Contains("tile7:0", hit.Body);
				// After the 200 reply the sent events are gone from the store.
				Assert.Empty(GlobalStore.Root.getNode("system/metrics/events").childrenKeys);
			}
			finally {
				// The program starts the sender once a process; the UI tests start it again.
				Network.GetDefaultServiceManager().RemoveService(Metrics._SenderService);
				Metrics._SenderService = null;
			}
		}
	}
}
