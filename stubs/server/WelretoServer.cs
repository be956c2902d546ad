// Stand-in for the Welreto server that the client talks to (the real one can't be had). A small working
// replacement: it listens on http://127.0.0.1:<port>/ (default 18080, where the shipped store points the
// client) and answers the client's requests from
// the request and the state it keeps: accounts (sign-in is a plain stand-in), one inbox queue per user,
// the sample tiles it builds at start (SampleTiles.cs), ads (a plain stand-in), metrics it receives
// (printed on stdout and kept) and an optional upgrade package placed in its upgrade folder.
// Start: mono stubs/server/bin/Debug/net48/WelretoServer.exe [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;

namespace Welreto.Server
{
	public class WelretoServer
	{
		class Account
		{
			public string Login, Password, Zzid, Name;
		}

		class Message
		{
			public string Name;
			public int Type;	// 1 tile message, 2 remove tile, 3 tile metadata
			public string From, To, Text, TileId;
			public DateTime Date;
		}

		readonly object _lock = new object();
		readonly List<Account> _accounts = new List<Account>();
		readonly Dictionary<string, Queue<Message>> _inbox = new Dictionary<string, Queue<Message>>();
		readonly List<string> _metrics = new List<string>();
		readonly Dictionary<string, int> _counters = new Dictionary<string, int>();
		readonly SampleTiles _tiles;
		readonly string _upgradeDir;
		int _nextId = 1000;

		public WelretoServer(SampleTiles tiles, string upgradeDir)
		{
			_tiles = tiles;
			_upgradeDir = upgradeDir;
			AddAccount("demo@example.com", "demo", "Demo");
			AddAccount("friend@example.com", "friend", "Friend");
		}

		public static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 18080;
			string baseDir = AppDomain.CurrentDomain.BaseDirectory;
			SampleTiles tiles = new SampleTiles(Path.Combine(baseDir, "tiles"), Path.Combine(baseDir, "built-tiles", port.ToString()), "http://127.0.0.1:" + port + "/");
			string upgradeDir = Path.Combine(baseDir, "upgrade");
			Directory.CreateDirectory(upgradeDir);
			WelretoServer server = new WelretoServer(tiles, upgradeDir);

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Prefixes.Add("http://localhost:" + port + "/");
			listener.Start();
			Console.WriteLine("Welreto server stand-in on http://127.0.0.1:{0}/ (tiles: {1}; upgrade folder: {2})",
				port, string.Join(", ", tiles.Ids.ToArray()), upgradeDir);
			while (true) {
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(delegate { server.Handle(context); });
			}
		}

		Account AddAccount(string login, string password, string name)
		{
			Account a = new Account();
			a.Login = login;
			a.Password = password;
			a.Name = name;
			a.Zzid = "zz" + (_nextId++);
			_accounts.Add(a);
			return a;
		}

		Account FindAccount(string loginOrZzid)
		{
			if (loginOrZzid == null)
				return null;
			foreach (Account a in _accounts)
				if (loginOrZzid.Equals(a.Zzid) || loginOrZzid.Equals(a.Login, StringComparison.OrdinalIgnoreCase))
					return a;
			return null;
		}

		void Handle(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;
			try {
				// The client checks that an echoed request id is its own.
				if (request.Headers["X-ZZRequestId"] != null)
					response.Headers["X-ZZRequestId"] = request.Headers["X-ZZRequestId"];
				string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
				Reply reply;
				lock (_lock)
					reply = Route(path, request);
				Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.PathAndQuery, reply.Status);
				response.StatusCode = reply.Status;
				if (reply.ContentType != null)
					response.ContentType = reply.ContentType;
				foreach (KeyValuePair<string, string> h in reply.Headers)
					response.Headers[h.Key] = h.Value;
				if (reply.Body != null && reply.Status != 204) {
					response.ContentLength64 = reply.Body.Length;
					response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
				}
			}
			catch (Exception e) {
				Console.WriteLine("{0} {1} failed: {2}", request.HttpMethod, request.Url.PathAndQuery, e);
				try { response.StatusCode = 500; } catch (Exception) {}
			}
			finally {
				try { response.Close(); } catch (Exception) {}
			}
		}

		class Reply
		{
			public int Status = 200;
			public string ContentType;
			public byte[] Body;
			public Dictionary<string, string> Headers = new Dictionary<string, string>();

			public Reply(int status) { Status = status; }
			public Reply(string contentType, byte[] body) { ContentType = contentType; Body = body; }
			public Reply(string contentType, string body) : this(contentType, Encoding.UTF8.GetBytes(body)) {}
		}

		Reply Route(string[] path, HttpListenerRequest request)
		{
			string q(string key) { return request.QueryString[key]; }
			switch (path[0].ToLowerInvariant()) {
				case "identitydownload": return Login(q("login"), q("password"), q("distributor"), request);
				case "getmessage": return path.Length == 3 && path[2] == "Count" ? InboxCount(path[1]) : InboxFetch(path[1]);
				case "ackmessage": return InboxAck(path[1]);
				case "sendtilemessage": return SendTileMessage(request);
				case "removetile": return RemoveTile(q("to"), q("tileid"));
				case "phonegallery": return new Reply("text/xml", _tiles.GalleryXml());
				case "tiledownload": return TileDownload(q("tileid"));
				case "gettilemetadata": return TileMetadata(q("tileid"), q("zzid"));
				case "personalize": return Personalize(request);
				case "tileservice": return TileService(path, request);
				case "synctree": return SyncTree(path, request);
				case "admanifest": return AdManifest(request);
				case "adimage": return AdImage(q("IMAGEURL"));
				case "banner": return new Reply("image/png", SampleTiles.Png(60, 20, "#336699", path.Length > 1 ? Uri.UnescapeDataString(path[1]) : "", "#FFFFFF"));
				case "reportmetrics": return Metrics(request);
				case "clientupgrade": return Upgrade();
			}
			// An upgrade package is fetched at HostUri + its name.
			string file = Path.Combine(_upgradeDir, Path.GetFileName(request.Url.AbsolutePath));
			if (path.Length == 1 && File.Exists(file))
				return new Reply("application/octet-stream", File.ReadAllBytes(file));
			return new Reply(404);
		}

		static string Host(HttpListenerRequest request)
		{
			return "http://" + request.Url.Authority + "/";
		}

		static string X(string s)
		{
			return SecurityElement.Escape(s ?? "");
		}

		// ---- sign-in

		Reply Login(string login, string password, string distributor, HttpListenerRequest request)
		{
			Account a;
			bool anonymous = login == null;
			if (anonymous) {
				a = new Account();
				a.Zzid = "zz" + (_nextId++);
				a.Name = "Guest " + a.Zzid;
				_accounts.Add(a);
			}
			else {
				a = FindAccount(login);
				if (a == null || a.Login == null || a.Password != password)
					return new Reply(401);
			}
			string host = Host(request);
			StringBuilder x = new StringBuilder("<user>");
			x.AppendFormat("<zzid value=\"{0}\"/>", X(a.Zzid));
			x.AppendFormat("<anonymous type=\"boolean\" value=\"{0}\"/>", anonymous ? "true" : "false");
			x.AppendFormat("<distributor value=\"{0}\"/>", X(distributor));
			x.AppendFormat("<name value=\"{0}\"/>", X(a.Name));
			x.Append("<chrome><zoneview>");
			x.AppendFormat("<leftbanner><url value=\"{0}Banner/{1}\"/></leftbanner>", host, X(Uri.EscapeDataString(a.Name)));
			x.AppendFormat("<rightbanner><url value=\"{0}Banner/Welreto\"/></rightbanner>", host);
			x.Append("</zoneview></chrome></user>");
			return new Reply("text/xml", x.ToString());
		}

		// ---- inbox: name line, then file records "name CRLF length CRLF bytes"

		Queue<Message> Inbox(string zzid)
		{
			Queue<Message> queue;
			if (!_inbox.TryGetValue(zzid, out queue))
				_inbox[zzid] = queue = new Queue<Message>();
			return queue;
		}

		Reply InboxCount(string zzid)
		{
			return new Reply("text/plain", Inbox(zzid).Count + "\r\n");
		}

		Reply InboxFetch(string zzid)
		{
			Queue<Message> queue = Inbox(zzid);
			if (queue.Count == 0)
				return new Reply(204);
			Message m = queue.Peek();
			// Only tile messages are acknowledged by the client; others leave the queue when fetched.
			if (m.Type != 1)
				queue.Dequeue();
			return new Reply("application/octet-stream", MessageBytes(m, true));
		}

		Reply InboxAck(string zzid)
		{
			Queue<Message> queue = Inbox(zzid);
			if (queue.Count > 0 && queue.Peek().Type == 1)
				queue.Dequeue();
			return new Reply("text/plain", "OK");
		}

		Message NewMessage(int type, string from, string to, string text, string tileId)
		{
			Message m = new Message();
			m.Name = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + (_nextId++);
			m.Type = type;
			m.From = from;
			m.To = to;
			m.Text = text;
			m.TileId = tileId;
			m.Date = DateTime.Now;
			return m;
		}

		Reply SendTileMessage(HttpListenerRequest request)
		{
			string text;
			using (StreamReader r = new StreamReader(request.InputStream, Encoding.ASCII))
				text = r.ReadToEnd();
			Account from = FindAccount(request.Headers["X-ZZFrom"]);
			Account to = FindAccount(HttpUtility.UrlDecode(request.Headers["X-ZZTo"] ?? ""));
			string tileId = request.Headers["X-ZZTileId"];
			if (to == null || _tiles.Find(tileId) == null)
				return new Reply(404);
			Inbox(to.Zzid).Enqueue(NewMessage(1, from != null ? from.Name : "A friend", to.Login, text, tileId));
			return new Reply("text/plain", "OK");
		}

		/// <summary>Queues a remove-tile request for a user (the server's side of the "remove tile" job).</summary>
		Reply RemoveTile(string to, string tileId)
		{
			Account a = FindAccount(to);
			if (a == null || tileId == null)
				return new Reply(404);
			Inbox(a.Zzid).Enqueue(NewMessage(2, "Welreto", a.Login, "", tileId));
			return new Reply("text/plain", "OK");
		}

		Reply TileMetadata(string tileId, string zzid)
		{
			SampleTiles.Tile t = _tiles.Find(tileId);
			if (t == null)
				return new Reply(404);
			Account a = FindAccount(zzid);
			Message m = NewMessage(3, "Welreto", a != null ? a.Login : zzid, t.Description, tileId);
			return new Reply("application/octet-stream", MessageBytes(m, false));
		}

		byte[] MessageBytes(Message m, bool base64Name)
		{
			MemoryStream s = new MemoryStream();
			string name = base64Name ? Convert.ToBase64String(Encoding.UTF8.GetBytes(m.Name)) : m.Name;
			Write(s, name + "\r\n");
			StringBuilder x = new StringBuilder("<message>");
			x.AppendFormat("<msg_type value=\"{0}\"/><tile_id value=\"{1}\"/>", m.Type, X(m.TileId));
			SampleTiles.Tile t = _tiles.Find(m.TileId);
			if (m.Type != 2 && t != null) {
				x.AppendFormat("<msg_id value=\"{0}\"/><user value=\"{1}\"/><to value=\"{2}\"/><date value=\"{3}\"/>",
					X(m.Name), X(m.From), X(m.To), m.Date.ToString("yyyy-MM-dd HH:mm:ss"));
				x.AppendFormat("<text value=\"{0}\"/><name value=\"{1}\"/><desc value=\"{2}\"/><desc_long value=\"{3}\"/>",
					X(m.Text), X(t.Name), X(t.Description), X(t.LongDescription));
				x.AppendFormat("<tile_type value=\"{0}\"/><version value=\"{1}\"/>", t.Type == 1 ? "full" : "split", t.Version);
				x.Append("<thumb type=\"bitmap\" src=\"thumb.png\"/><quarter type=\"bitmap\" src=\"quarter.png\"/>");
			}
			x.Append("</message>");
			FileRecord(s, "message.xml", Encoding.UTF8.GetBytes(x.ToString()));
			if (m.Type != 2 && t != null) {
				FileRecord(s, "thumb.png", t.ThumbPng);
				FileRecord(s, "quarter.png", t.QuarterPng);
			}
			return s.ToArray();
		}

		static void FileRecord(Stream s, string name, byte[] data)
		{
			Write(s, name + "\r\n" + data.Length + "\r\n");
			s.Write(data, 0, data.Length);
		}

		static void Write(Stream s, string text)
		{
			byte[] b = Encoding.UTF8.GetBytes(text);
			s.Write(b, 0, b.Length);
		}

		// ---- tiles

		Reply TileDownload(string tileId)
		{
			SampleTiles.Tile t = _tiles.Find(tileId);
			if (t == null)
				return new Reply(404);
			return new Reply("application/x-compressed", t.Package);
		}

		// ---- personalization, script XHR, sync

		/// <summary>Results computed from the X-ZZParameter headers: each parameter comes back
		/// normalised (trimmed, first letters upper case) and a forecast is derived for a City.</summary>
		static Dictionary<string, string> Compute(HttpListenerRequest request)
		{
			Dictionary<string, string> results = new Dictionary<string, string>();
			foreach (string key in request.Headers.AllKeys) {
				if (!key.StartsWith("X-ZZParameter", StringComparison.OrdinalIgnoreCase))
					continue;
				string name = key.Substring("X-ZZParameter".Length);
				string value = request.Headers[key].Trim();
				results[name] = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant());
				if (name.Equals("City", StringComparison.OrdinalIgnoreCase)) {
					results["Temperature"] = Temperature(value) + " C";
					results["Sky"] = Sky(value);
				}
			}
			results["Count"] = results.Count.ToString();
			return results;
		}

		static int Temperature(string place)
		{
			int h = 0;
			foreach (char c in place.ToLowerInvariant())
				h = h * 31 + c;
			return Math.Abs(h + DateTime.Now.Hour) % 30;
		}

		static string Sky(string place)
		{
			string[] skies = { "Sunny", "Cloudy", "Rain", "Showers", "Clear" };
			return skies[(Temperature(place) + DateTime.Now.Minute / 10) % skies.Length];
		}

		Reply Personalize(HttpListenerRequest request)
		{
			string tile = request.Headers["X-ZZTileId"];
			if (tile == null)
				return new Reply(400);
			Reply r = new Reply("text/plain", "OK");
			foreach (KeyValuePair<string, string> kv in Compute(request))
				r.Headers["X-ZZResult" + kv.Key] = kv.Value;
			Console.WriteLine("Personalize {0}: {1} result(s)", tile, r.Headers.Count);
			return r;
		}

		/// <summary>Script XHR: TileService/&lt;tile&gt;/&lt;what&gt;. "quote" hands out the next quote per user;
		/// "echo" answers the parameters. Results also travel as X-ZZResult headers.</summary>
		Reply TileService(string[] path, HttpListenerRequest request)
		{
			string what = path.Length > 2 ? path[2].ToLowerInvariant() : "echo";
			Reply r;
			if (what == "quote") {
				string[] quotes = _tiles.Quotes;
				string key = (request.Headers["X-ZZFrom"] ?? "anyone") + "/quote";
				int n;
				_counters.TryGetValue(key, out n);
				_counters[key] = n + 1;
				r = new Reply("text/plain", quotes[n % quotes.Length]);
				r.Headers["X-ZZResultNumber"] = (n % quotes.Length + 1) + "/" + quotes.Length;
			}
			else {
				StringBuilder body = new StringBuilder();
				r = new Reply("text/plain", "");
				foreach (KeyValuePair<string, string> kv in Compute(request)) {
					body.AppendFormat("{0}: {1}\n", kv.Key, kv.Value);
					r.Headers["X-ZZResult" + kv.Key] = kv.Value;
				}
				r.Body = Encoding.UTF8.GetBytes(body.ToString());
			}
			return r;
		}

		/// <summary>Sync trees: SyncTree/weather?city=.. answers storage XML computed now.</summary>
		Reply SyncTree(string[] path, HttpListenerRequest request)
		{
			string city = request.QueryString["city"] ?? "Springfield";
			StringBuilder x = new StringBuilder("<forecast>");
			x.AppendFormat("<city value=\"{0}\"/>", X(city));
			x.AppendFormat("<temp value=\"{0} C\"/>", Temperature(city));
			x.AppendFormat("<sky value=\"{0}\"/>", Sky(city));
			x.AppendFormat("<updated value=\"{0}\"/>", DateTime.Now.ToString("HH:mm:ss"));
			x.Append("</forecast>");
			return new Reply("text/xml", x.ToString());
		}

		// ---- ads: a plain stand-in

		Reply AdManifest(HttpListenerRequest request)
		{
			string host = Host(request);
			StringBuilder x = new StringBuilder("<ads><version value=\"0.1\"/><delay value=\"3600\"/>");
			StringBuilder inventory = new StringBuilder();
			string exp = DateTime.Now.AddDays(30).ToString("yyyy-MM-dd");
			foreach (string key in request.Headers.AllKeys) {
				if (key.Equals("X-ZZHouse", StringComparison.OrdinalIgnoreCase)) {
					x.Append("<house><ads><ad_house_0/></ads></house>");
					inventory.Append(Ad("ad_house_0", host + "ads/house.png", "Welreto: tiles for your phone", host, exp));
				}
				else if (key.StartsWith("X-ZZTileId-", StringComparison.OrdinalIgnoreCase)) {
					string tileId = key.Substring("X-ZZTileId-".Length).ToLowerInvariant();
					SampleTiles.Tile t = _tiles.Find(tileId);
					if (t == null || !t.CarriesAds)
						continue;
					string name = "ad_" + tileId + "_0";
					x.AppendFormat("<tiles><{0}><ads><{1}/></ads></{0}></tiles>", tileId, name);
					inventory.Append(Ad(name, host + "ads/" + tileId + ".png", "Sponsor of " + t.Name, host + "TileService/" + tileId + "/echo", exp));
				}
			}
			x.Append("<ad_inventory><ads>").Append(inventory).Append("</ads></ad_inventory></ads>");
			return new Reply("text/xml", x.ToString());
		}

		static string Ad(string name, string imageUrl, string text, string clickUrl, string exp)
		{
			return string.Format("<{0}><url value=\"{1}\"/><weight type=\"int\" value=\"10\"/><maxi type=\"int\" value=\"1000\"/>" +
				"<curi type=\"int\" value=\"0\"/><exp type=\"date\" value=\"{2}\"/><track value=\"{3}\"/>" +
				"<click><click_action value=\"http\"/><click_param value=\"{3}\"/><click_track value=\"{3}\"/></click><alt value=\"{4}\"/></{0}>",
				name, X(imageUrl), exp, X(clickUrl), X(text));
		}

		Reply AdImage(string imageUrl)
		{
			if (imageUrl == null)
				return new Reply(404);
			string file = Path.GetFileNameWithoutExtension(new Uri(imageUrl).AbsolutePath);
			SampleTiles.Tile t = _tiles.Find(file);
			string text = t != null ? "Sponsor of " + t.Name : "Welreto: tiles for your phone";
			return new Reply("image/png", SampleTiles.Png(215, 34, t != null ? t.Color : "#994400", text, "#FFFFFF"));
		}

		// ---- metrics, upgrade

		Reply Metrics(HttpListenerRequest request)
		{
			if (request.HttpMethod == "GET")
				return new Reply("text/plain", string.Join("\n", _metrics.ToArray()));
			string body;
			using (StreamReader r = new StreamReader(request.InputStream, Encoding.UTF8))
				body = r.ReadToEnd();
			_metrics.Add(body);
			Console.WriteLine("Metrics from {0}: {1}", request.Headers["X-ZZFrom"], body);
			return new Reply("text/plain", "OK");
		}

		Reply Upgrade()
		{
			string[] packages = Directory.GetFiles(_upgradeDir);
			if (packages.Length == 0)
				return new Reply(204);
			string name = Path.GetFileName(packages[0]);
			return new Reply("text/xml", string.Format("<UpgradeManifest><Package name=\"{0}\"/><DialogText>{1}</DialogText></UpgradeManifest>",
				X(name), X("A new version of Welreto is ready (" + name + ").")));
		}
	}
}
