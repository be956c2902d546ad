using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ValsaVio.Client;
using Path = System.IO.Path;
using Xunit;

namespace Welreto.Tests
{
	/// <summary>
	/// The client's core screens through ValsaVioControl as ValsaVioForm creates it. The form runs
	/// on a UI thread of its own (under xvfb-run); keys go in through ProcessKey and drags through
	/// the control's mouse handlers. The store starts from Welreto/InitialStore with a user id set.
	/// In the "Store" collection: the store and network tests share the client's static state.
	/// </summary>
	[Collection("Store")]
	public class UiCoreTests
	{
		static ValsaVioForm _form;
		static readonly object _lock = new object();

		static ValsaVioControl Control { get { return _form.ValsaVioControl; } }

		// BeginInvoke always queues to the form's thread (Mono's Invoke may run on the caller's).
		static T Ui<T>(Func<T> f) { return (T)_form.EndInvoke(_form.BeginInvoke(f)); }
		static void Ui(Action a) { _form.EndInvoke(_form.BeginInvoke(a)); }

		static void WaitFor(Func<bool> condition, string what)
		{
			for (int i = 0; i < 400; i++) {
				if (Ui(condition))
					return;
				Thread.Sleep(50);
			}
			Assert.True(false, "timed out waiting for " + what);
		}

		/// <summary>Waits until no view change, animation or queued input is pending.</summary>
		static void Settle()
		{
			WaitFor(() => !Control.InTransition && Control.Activities.Count == 0, "the transition to end");
			Thread.Sleep(100);
			WaitFor(() => !Control.InTransition && Control.Activities.Count == 0, "the transition to end");
		}

		static void Key(Keys key)
		{
			Ui(() => Control.ProcessKey(key));
			Settle();
		}

		static string ViewName { get { return Ui(() => Control.ActiveViewName); } }

		/// <summary>Back to the zoom space, focus on zone 1.</summary>
		static void Home()
		{
			Settle();
			Ui(() => { Control.PopToZoomSpaceView(); ((ZoomSpaceView)Control.ActiveView).SetZoneNum(1); });
			Settle();
		}

		static int ZoomSpaceZone { get { return Ui(() => ((ZoomSpaceView)Control.ActiveView).CurrentZoneNum); } }
		static int ZoneNum { get { return Ui(() => Control.ActiveZoneView.zoneNode.ZoneNum); } }

		static void Escape()
		{
			KeyPressEventArgs e = new KeyPressEventArgs((char)27);
			Ui(() => typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Control, new object[] { e }));
			Settle();
		}

		static object Field(object o, string name)
		{
			for (Type t = o.GetType(); ; t = t.BaseType) {
				FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
				if (f != null)
					return f.GetValue(o);
			}
		}

		static string MessageText { get { return Ui(() => ((Text)Field(Field(Control.ActiveView, "_node"), "_messageText")).text); } }

		/// <summary>A request to the server stand-in, at the host the client's settings name.</summary>
		static string Server(string path)
		{
			return new WebClient().DownloadString(ValsaVio.Client.Network.Network.HostUri + path);
		}

		[DllImport("libc")] static extern int dup(int fd);
		[DllImport("libc")] static extern int dup2(int fd, int fd2);

		/// <summary>What the native device stand-in reports on stderr while a runs.</summary>
		static string Stderr(Action a)
		{
			string file = Path.GetTempFileName();
			int saved = dup(2);
			using (FileStream f = File.OpenWrite(file)) {
				dup2((int)f.SafeFileHandle.DangerousGetHandle(), 2);
				try { a(); }
				finally { dup2(saved, 2); }
			}
			return File.ReadAllText(file);
		}

		static void Mouse(string handler, int x, int y)
		{
			MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
			Ui(() => typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Control, new object[] { e }));
		}

		static void Drag(int x0, int y0, int x1, int y1)
		{
			Mouse("OnMouseDown", x0, y0);
			for (int i = 1; i <= 4; i++)
				Mouse("OnMouseMove", x0 + (x1 - x0) * i / 4, y0 + (y1 - y0) * i / 4);
			Mouse("OnMouseUp", x1, y1);
			Settle();
		}

		/// <summary>
		/// Starts the platform over a copy of the initial store (no first-run metric pending, a
		/// user id set) and the form on its own thread, then waits for the zoom space.
		/// </summary>
		static void Start()
		{
			lock (_lock) {
				if (_form != null)
					return;
				if (!ValsaVioPlatform.IsInitialized) {
					// The device's install step, as start.sh plays it: InstallDir points at a device folder.
					string root = Path.Combine(Path.GetTempPath(), "welreto-uicore-" + Guid.NewGuid().ToString("N"));
					Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
					Environment.SetEnvironmentVariable("WELRETO_DEVICE_ROOT", root);
					Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Apps\Welreto", "InstallDir", root);
					string store = ClientStore.RootStorePath.Replace('\\', '/');
					if (!File.Exists(Path.Combine(store, "welreto.xml")))
						CopyTree(FindInitialStore(), store);
					// The network tests start the threads and the network by themselves: stop them
					// so that the platform starts everything as the program does.
					if (ThreadManager.UIProcessQueue != null) {
						ValsaVio.Client.Network.Network.Stop();
						ThreadManager.Stop();
					}
					ValsaVioPlatform.Initialize(true);
				}
				ClientStore._Root.OpenKey("/user/zzid").Value = "uicore";
				ClientStore._Root.OpenKey("system/metrics/settings/install/sent").Value = true;

				ManualResetEvent created = new ManualResetEvent(false);
				Thread ui = new Thread(() => {
					_form = new ValsaVioForm();
					_form.ValsaVioControl.Size = new System.Drawing.Size(240, 294);
					_form.Load += delegate { created.Set(); };
					Application.Run(_form);
				});
				ui.SetApartmentState(ApartmentState.STA);
				ui.IsBackground = true;
				ui.Start();
				created.WaitOne();
				// Without a window manager the X server never activates the window: raise Activated.
				Ui(() => { if (Control.ActiveView == null) typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { EventArgs.Empty }); });
				WaitFor(() => Control.ActiveView is ZoomSpaceView && Control.Activities.Count == 0, "the zoom space after loading");
				Settle();
			}
		}

		internal static string FindInitialStore()
		{
			string dir = Path.GetDirectoryName(typeof(UiCoreTests).Assembly.Location);
			while (!Directory.Exists(Path.Combine(dir, "Welreto/InitialStore")))
				dir = Path.GetDirectoryName(dir);
			return Path.Combine(dir, "Welreto/InitialStore");
		}

		internal static void CopyTree(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string f in Directory.GetFiles(from))
				File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
			foreach (string d in Directory.GetDirectories(from))
				CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
		}

		[Fact]
		public void LoadingFillsEverySlotAndEndsInTheZoomSpace()
		{
			Start();
			Assert.Equal("ZoomSpaceView", ViewName);
			Assert.Equal("Complete", Ui(() => Field(Control, "_currentLoadingState").ToString()));
			Assert.True(Ui(() => Array.TrueForAll(Control._tiles, t => t == null) == false && Control._tiles.Length == Control.NumTiles + 1));
			for (int i = 1; i <= 16; i++)
				Assert.NotNull(Ui(() => Control._tiles[i]));
			Assert.IsType<StateTile>(Ui(() => Control._tiles[16]));
		}

		[Fact]
		public void ZoomSpaceArrowsMoveTheFocusAndBounceAtTheEdges()
		{
			Start();
			Home();
			System.Drawing.RectangleF view = Ui(() => Control.Camera.ViewBounds);
			Key(Keys.Right);
			Assert.Equal(2, ZoomSpaceZone);
			Key(Keys.Right);
			Assert.Equal(2, ZoomSpaceZone);
			Assert.Equal(view, Ui(() => Control.Camera.ViewBounds));
			Key(Keys.Down);
			Assert.Equal(4, ZoomSpaceZone);
			Key(Keys.Down);
			Assert.Equal(0, ZoomSpaceZone);
			Key(Keys.Down);
			Assert.Equal(0, ZoomSpaceZone);
			Key(Keys.Up);
			Assert.Equal(4, ZoomSpaceZone);
			Key(Keys.Left);
			Key(Keys.Up);
			Assert.Equal(1, ZoomSpaceZone);
			Key(Keys.Up);
			Assert.Equal(1, ZoomSpaceZone);
			Assert.Equal("ZoomSpaceView", ViewName);
			// The zero-menu button sits centred on the bottom edge.
			System.Drawing.Size screen = Ui(() => Control.ScreenDim);
			Assert.Equal(screen.Height, Ui(() => Control.ZeroMenu.Y + Control.ZeroMenu.height));
			Assert.Equal(screen.Width / 2, Ui(() => (int)(Control.ZeroMenu.X + Control.ZeroMenu.width / 2)));
		}

		/// <summary>The picture on the screen, as the test API's screenshot takes it.</summary>
		static System.Drawing.Bitmap Screen()
		{
			return Ui(() => new System.Drawing.Bitmap(Control.Camera.ToImage(Control.Width, Control.Height)));
		}

		static bool SamePicture(System.Drawing.Bitmap a, System.Drawing.Bitmap b)
		{
			for (int x = 0; x < a.Width; x++)
				for (int y = 0; y < a.Height; y++)
					if (a.GetPixel(x, y) != b.GetPixel(x, y))
						return false;
			return true;
		}

		[Fact]
		public void ZoomSpaceFocusShowsAfterAZoneIsOpenedAndLeft()
		{
			Start();
			Home();
			// The zone view caches the zoom space's picture; what changes after must still show.
			StartTests.Keys("key 1");
			WaitFor(() => Control.ActiveView is ZoneView && !UIWorkQueue.Instance.Contains("cache_zsl"), "zone 1 and its caching");
			StartTests.Keys("key Escape");
			WaitFor(() => Control.ActiveView is ZoomSpaceView, "the zoom space");
			Settle();
			System.Drawing.Bitmap before = Screen();
			StartTests.Keys("key Right");
			WaitFor(() => ((ZoomSpaceView)Control.ActiveView).CurrentZoneNum == 2, "the focus on zone 2");
			Settle();
			Assert.False(SamePicture(before, Screen()), "the focus moved, the picture did not");
		}

		[Fact]
		public void ZoneOpensFromTheZoomSpaceMovesAndZoomsBackOut()
		{
			Start();
			Home();
			Key(Keys.D7);
			Assert.Equal("ZoneView", ViewName);
			Assert.Equal(3, ZoneNum);
			Key(Keys.D6);
			Assert.Equal(4, ZoneNum);
			Key(Keys.D6);
			Assert.Equal(4, ZoneNum);
			Key(Keys.D5);
			Assert.Equal("ZoomSpaceView", ViewName);
			Assert.Equal(4, ZoomSpaceZone);
		}

		[Fact]
		public void ZoneDragChangesTheZoneOnlyPastASixthOfTheScreen()
		{
			Start();
			Home();
			Key(Keys.D1);
			Drag(150, 140, 120, 140);
			Assert.Equal("ZoneView", ViewName);
			Assert.Equal(1, ZoneNum);
			Drag(180, 140, 100, 140);
			Assert.Equal(2, ZoneNum);
			Drag(120, 100, 120, 180);
			Assert.Equal(2, ZoneNum);
			Drag(120, 180, 120, 100);
			Assert.Equal(4, ZoneNum);
			Key(Keys.D5);
		}

		[Fact]
		public void FullViewOpensFromTheZoneWithItsButtonsOnScreenAndCloses()
		{
			Start();
			Home();
			Key(Keys.D1);
			Key(Keys.D9);
			Assert.Equal("FullView", ViewName);
			System.Drawing.Size screen = Ui(() => Control.ScreenDim);
			FullNode full = Ui(() => Control.ActiveFullView.fullNode);
			Assert.Equal(1, Ui(() => full.ZoneNum));
			Assert.Equal(4, Ui(() => full.Quartile));
			Assert.Equal(0f, Ui(() => full.Button4.Y));
			Assert.Equal(screen.Width, Ui(() => full.Button6.X + full.Button6.width));
			Assert.Equal(screen.Height, Ui(() => full.Button9.Y + full.Button9.height));
			Assert.Equal(screen.Height, Ui(() => full.Button7.Y + full.Button7.height));
			Key(Keys.Z);
			Assert.Equal("ZoneView", ViewName);
			Key(Keys.D5);
			Assert.Equal("ZoomSpaceView", ViewName);
		}

		[Fact]
		public void DetailAndDialogOpenFromTheTileAndAnswerItsHandlers()
		{
			Start();
			Home();
			Key(Keys.D1);
			Key(Keys.D9);
			Tile tile = Ui(() => Control.ActiveFullView.fullNode.Tile);
			Canvas next = Ui(() => new Canvas(tile));
			bool submitted = false;
			Ui(() => {
				Canvas detail = new Canvas(tile);
				detail.onNext += delegate(ClientEventArgs e) { ((DetailEventArgs)e).canvas = next; ((DetailEventArgs)e).previous = true; };
				tile.showDetail(detail, null, false, true);
			});
			Settle();
			Assert.Equal("DetailView", ViewName);
			// A long detail: a pan held at the top gives an edit back its box, a pan that clears the
			// focus keeps the strip the next key starts from, and a new element replaces a child.
			FullNode full = Ui(() => Control.ActiveDetailView.fullView.fullNode);
			Canvas shown = Ui(() => Control.ActiveDetailView.detailCanvas);
			Text edit = null, top = null, bottom = null, fresh = null;
			Ui(() => {
				shown.height = 4 * shown.availableHeight;
				edit = new Text("edit"); edit.setBounds(8, 40, 100, 20); edit.editable = true; shown.appendChild(edit);
				top = new Text("top"); top.setBounds(8, 10, 100, 20); top.focusable = true; shown.appendChild(top);
				bottom = new Text("bottom"); bottom.setBounds(8, shown.height - 30, 100, 20); bottom.focusable = true; shown.appendChild(bottom);
				// The first pan takes the detail to its top; the second is held there.
				full.PanCanvas(shown, 50f, false);
				edit.Editing = true;
				full.PanCanvas(shown, 50f, false);
			});
			Assert.True(Ui(() => edit.Editing));
			Ui(() => { edit.Editing = false; shown.removeChild(edit); full.Focus = top; });
			Key(Keys.Down);
			Assert.Null(Ui(() => full.Focus));
			Assert.True(((System.Drawing.RectangleF)Field(full, "pannedFocusBounds")).Width > 0);
			Ui(() => { fresh = new Text("fresh"); shown.replaceChild(fresh, top); });
			Assert.Same(shown, Ui(() => fresh.Parent));
			Assert.Null(Ui(() => top.Parent));
			Key(Keys.D6);
			Assert.Same(next, Ui(() => Control.ActiveDetailView.detailCanvas));
			Assert.True(Ui(() => Control.ActiveDetailView.fullView.fullNode.Button4.enabled));
			Ui(() => tile.showDialog(new Canvas(tile), "Ok", delegate { submitted = true; }));
			Settle();
			Assert.Equal("DialogView", ViewName);
			Ui(() => ((DialogView)Control.ActiveView).SubmitButton.doClick());
			Assert.True(submitted);
			Ui(() => tile.hideDialog());
			Settle();
			Key(Keys.Z);
			Assert.Equal("FullView", ViewName);
			Key(Keys.Z);
			Key(Keys.D5);
			Assert.Equal("ZoomSpaceView", ViewName);
		}

		[Fact]
		public void ProgressShowsTheStoredMessagesInTurn()
		{
			Start();
			Home();
			ProgressView progress = Ui(() => new ProgressView(Control));
			Ui(() => {
				int interval;
				progress.Messages = Control.GetProgressMessages(out interval);
				Control.PushView(progress);
			});
			Settle();
			Assert.Equal("ProgressView", ViewName);
			string first = Ui(() => ((Text)Field(Field(progress, "_node"), "_messageText")).text);
			Assert.Equal("Loading your tiles.", first);
			// The rotation starts only once the first message is read, so a slow step can't skip it.
			Ui(() => { progress.RotateInterval = 100; progress.RotateMessages = true; });
			WaitFor(() => ((Text)Field(Field(progress, "_node"), "_messageText")).text != first, "the next message");
			Escape();
			Assert.Equal("ProgressView", ViewName);
			Ui(() => Control.PopView());
			Settle();
		}

		[Fact]
		public void ShapesFromThePathFactoriesTakeTheBoundsOfTheirPoints()
		{
			Start();
			Home();
			// The welcome tile's ZZML rect, its blue header, is 240x48.
			ValsaVio.Client.Path header = Ui(() => (ValsaVio.Client.Path)Control._tiles[1].fullCanvas.ChildrenReference.Find(c => c is ValsaVio.Client.Path));
			Assert.True(Ui(() => header.width >= 240 && header.height >= 48));
			// A message (after a wrong password) lies in the dialog's band.
			MessageView message = Ui(() => new MessageView(Control, LoginNode._incorrectCredentials, null));
			Ui(() => { message.AddButton(MessageView.ButtonTypes.Ok, true); Control.PushView(message); });
			Settle();
			object node = Field(message, "_node");
			ValsaVio.Client.Path band = (ValsaVio.Client.Path)Field(node, "_box");
			Text text = (Text)Field(node, "_messageText");
			Assert.True(Ui(() => band.height > 0 && band.width == Control.Width));
			Assert.True(Ui(() => text.Y > band.Y && text.Y + text.Height < band.Y + band.Height));
			Ui(() => Control.PopView());
			Settle();
		}

		[Fact]
		public void TileTextWrapsInItsBoxKeepingEveryWordAndSpace()
		{
			Start();
			// The welcome tile's about text, 224 wide: a ZZML text that is set in a box narrower than it.
			Text about = Ui(() => (Text)Control._tiles[1].getCanvasById("detailcanvas").ChildrenReference.FindLast(c => c is Text));
			string all = Ui(() => about.text);
			Assert.True(Ui(() => about.numLines) > 1);
			string joined = "";
			foreach (Text.Line line in (ArrayList)Field(about, "_lines")) {
				joined += line.Text;
				Assert.True(ClientUtil.MeasureString(line.Text.TrimEnd(), Ui(() => about.font.NativeFont)).Width <= 224, line.Text);
			}
			Assert.Equal(all, joined.TrimEnd());
		}

		[Fact]
		public void TermsAskBeforeDecliningAndAcceptingLeadsToSignIn()
		{
			Start();
			Home();
			Ui(() => { ClientStore._Root.OpenKey("/user/anonymous").Value = false; Control.PushView(new EULAView(Control)); });
			Settle();
			Escape();
			Assert.Equal("EULAView", ViewName);
			Key(Keys.D2);
			Assert.Equal("MessageView", ViewName);
			Key(Keys.D2);
			Assert.Equal("EULAView", ViewName);
			Key(Keys.D1);
			Assert.Equal("CreateAccountView", ViewName);
			Key(Keys.Down);
			Key(Keys.Enter);
			Assert.Equal("LoginView", ViewName);
			// The login text edits at once; up moves the focus to the forgot-password link, and the
			// keys reach the views again. Signing in by keys: StartTests, as start.sh runs the program.
			LoginNode login = Ui(() => (LoginNode)Field(Control.ActiveView, "_node"));
			Ui(() => login.MoveUp());
			Assert.False(Ui(() => Control.EditingText));
			Ui(() => Control.PopView());
			Settle();
			Assert.Equal("ZoomSpaceView", ViewName);
		}

		[Fact]
		public void RatingAStarRecordsItForTheTile()
		{
			Start();
			Home();
			Key(Keys.D1);
			Key(Keys.D1);
			Key(Keys.D9);
			Assert.True(Ui(() => Control.ActiveFullView.fullNode.RatingMenuDisplayed));
			// The third star is preselected; up moves to the fourth, Enter rates with it.
			Key(Keys.Up);
			Key(Keys.Enter);
			WaitFor(() => !Control.ActiveFullView.fullNode.RatingMenuDisplayed, "the rating menu to close");
			Assert.Equal("3", Ui(() => ClientStore._Root.OpenKey("system/metrics/feedback/welcome/tile-rating").Value));
			Key(Keys.Z);
			Key(Keys.D5);
		}

		[Fact]
		public void SendingATileByKeysReachesTheServerAndConfirms()
		{
			Start();
			Home();
			int before = int.Parse(Server("GetMessage/zz1001/Count").Trim());
			Key(Keys.D1);
			Key(Keys.D1);
			Key(Keys.D6);
			Assert.Equal("DialogView", ViewName);
			// The address edits at once; Enter moves to the message, Enter to Send, Enter sends.
			StartTests.Keys("type friend@example.com", "key Return", "key Return", "key Return");
			WaitFor(() => Control.ActiveView is MessageView && ((Text)Field(Field(Control.ActiveView, "_node"), "_messageText")).text == "The Tile has been sent", "the confirmation");
			Assert.Equal(before + 1, int.Parse(Server("GetMessage/zz1001/Count").Trim()));
			Key(Keys.D1);
			Key(Keys.Z);
			Key(Keys.D5);
		}

		[Fact]
		public void SendDialogKeepsTheSpaceBetweenOrAndTheContactsLink()
		{
			Start();
			Home();
			Key(Keys.D1);
			Key(Keys.D1);
			Key(Keys.D6);
			Assert.Equal("DialogView", ViewName);
			// "or " and the link, side by side in a horizontal group: the link starts past the space.
			Canvas canvas = (Canvas)Field(Control, "_p2pCanvas");
			Text or = Ui(() => (Text)canvas.ChildrenReference.Find(c => c is Group && c.ChildrenCount == 2 && c.ChildrenReference[0] is Text).ChildrenReference[0]);
			Text link = Ui(() => (Text)or.Parent.ChildrenReference[1]);
			Assert.Equal("or ", Ui(() => or.text));
			Assert.True(Ui(() => link.X - or.X > ClientUtil.MeasureString("or", or.font.NativeFont).Width), "the link starts at the end of \"or\"");
			// The address edits at once: Escape ends it, Escape again closes the dialog.
			StartTests.Keys("key Escape", "key Escape");
			WaitFor(() => !(Control.ActiveView is DialogView), "the dialog to close");
			Settle();
		}

		[Fact]
		public void SplitTileShowsItsAdAndSponsorLaunchesTheAdsUrl()
		{
			Start();
			Home();
			Key(Keys.D1);
			Key(Keys.D1);
			// The full view takes the ad that is there when it opens: the server's (AdManifest,
			// AdImage) comes in a sync round after the start; until then the default ad.
			FullNode full = Ui(() => Control.ActiveFullView.fullNode);
			Func<bool> served = () => full.MMAURL != null && full.MMAURL.StartsWith(ValsaVio.Client.Network.Network.HostUri);
			for (int i = 0; i < 40 && !Ui(served); i++) {
				Key(Keys.Z);
				Thread.Sleep(1000);
				Key(Keys.D1);
				full = Ui(() => Control.ActiveFullView.fullNode);
			}
			Assert.True(Ui(served), "no ad from the server");
			Assert.True(Ui(() => ((ValsaVio.Client.Image)full.MMANode).ZZBitmap.Width) > 0, "no ad image");
			string url = Ui(() => full.MMAURL);
			string reported = Stderr(() => Key(Keys.D7));
			Assert.Contains("CreateProcess: iexplore.exe", reported);
			Assert.Contains(url, reported);
			Key(Keys.Z);
			Key(Keys.D5);
		}

		[Fact]
		public void WeatherSyncTreeLandsInItsStoreAndShowsInItsCanvas()
		{
			Start();
			Tile weather = Ui(() => Control._tiles[3]);
			Text sky = Ui(() => (Text)weather.fullCanvas.ChildrenReference.Find(c => c is Text && ((Text)c).storePath == "forecast/sky"));
			// The tree's own step, without waiting out its shelf life.
			Ui(() => weather.GetSyncTreeById("forecast")).TimeToService = TimeSpan.Zero;
			WaitFor(() => (string)weather.Store.getNode("store/forecast/sky").value != "waiting for the server", "the sync tree");
			WaitFor(() => sky.text == (string)weather.Store.getNode("store/forecast/sky").value, "the canvas to show it");
		}

		[Fact]
		public void UpgradePackageOnTheServerIsFetchedAndOffersInstallOrClose()
		{
			Start();
			Home();
			string upgrade = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(FindInitialStore())), "stubs/server/bin/Debug/net48/upgrade");
			Directory.CreateDirectory(upgrade);
			File.WriteAllText(Path.Combine(upgrade, "Welreto_2.cab"), "cab");
			try {
				// The manager's own steps (manifest, then package) without its 300 s period.
				ValsaVio.Client.Network.PeriodicServiceBase manager = (ValsaVio.Client.Network.PeriodicServiceBase)typeof(ValsaVio.Client.Network.UpgradeManager).GetField("_StaticInstance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				for (int i = 0; i < 20 && !Ui(() => Control.ActiveView is MessageView); i++) {
					manager.TimeToService = TimeSpan.Zero;
					Thread.Sleep(1000);
				}
				Settle();
				Assert.Equal("MessageView", ViewName);
				Assert.Contains("Welreto_2.cab", MessageText);
				Assert.True(File.Exists(Path.Combine((string)Ui(() => ClientStore._Root.OpenKey("/upgrade/location").Value), "Welreto_2.cab")));
			}
			finally {
				File.Delete(Path.Combine(upgrade, "Welreto_2.cab"));
				Ui(() => Control.PopView());
				Settle();
			}
		}
	}
}
