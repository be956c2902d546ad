using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ValsaVio.SelfUpgrade;
using Xunit;
using Path = System.IO.Path;

namespace Welreto.Tests
{
	/// <summary>
	/// The program's start as start.sh runs it: Welreto.exe under mono with a device folder of its
	/// own (the registry's InstallDir points at it), driven through the test-server plug-in that
	/// ValsaVioTestFacility loads from beside the exe.
	/// </summary>
	public class StartTests
	{
		static Process Run(string file, string args, string device)
		{
			ProcessStartInfo info = new ProcessStartInfo(file, args);
			info.UseShellExecute = false;
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(device, "registry");
			info.EnvironmentVariables["WELRETO_DEVICE_ROOT"] = device;
			return Process.Start(info);
		}

		/// <summary>A connection to a program's port on this machine, once it listens.</summary>
		static TcpClient Connect(int port)
		{
			for (int i = 0; ; i++) {
				try {
					return new TcpClient("127.0.0.1", port);
				}
				catch (SocketException) {
					if (i == 120)
						throw;
					Thread.Sleep(500);
				}
			}
		}

		class TestApi : IDisposable
		{
			TcpClient _client;
			StreamReader _reader;
			StreamWriter _writer;

			public TestApi()
			{
				_client = Connect(9090);
				_reader = new StreamReader(_client.GetStream());
				_writer = new StreamWriter(_client.GetStream());
				_writer.AutoFlush = true;
			}

			public string Ask(string command)
			{
				_writer.WriteLine(command);
				return _reader.ReadLine();
			}

			public void WaitForView(string name)
			{
				string view = null;
				for (int i = 0; i < 120 && view != name; i++) {
					Thread.Sleep(500);
					view = Ask("view");
				}
				Assert.Equal(name, view);
			}

			public void Dispose()
			{
				_client.Close();
			}
		}

		/// <summary>A device folder with a copy of the initial store, the registry pointing at it.</summary>
		static string Device(out string root, out string store)
		{
			string initialStore = UiCoreTests.FindInitialStore();
			root = Path.GetDirectoryName(Path.GetDirectoryName(initialStore));
			string device = Path.Combine(Path.GetTempPath(), "welreto-start-" + Guid.NewGuid().ToString("N"));
			store = Path.Combine(device, "Program Files/Welreto/My Welreto Store");
			UiCoreTests.CopyTree(initialStore, store);
			Run("csharp", "-e \"Microsoft.Win32.Registry.SetValue(@\\\"HKEY_LOCAL_MACHINE\\Software\\Apps\\Welreto\\\", \\\"InstallDir\\\", \\\"" + device + "\\\");\"", device).WaitForExit();
			return device;
		}

		/// <summary>A program of the build under mono, as start.sh starts it.</summary>
		static Process Mono(string root, string program, string device)
		{
			return Run("mono", "\"" + Path.Combine(root, program) + "\"", device);
		}

		/// <summary>Real keys on the display, to the window that has the focus, as a user types.</summary>
		internal static void Keys(params string[] args)
		{
			foreach (string a in args) {
				Process.Start("xdotool", a).WaitForExit();
				Thread.Sleep(500);
			}
		}

		[Fact]
		public void FirstStartShowsTheTermsAndDeclineExitsSavingTheStore()
		{
			string root, store;
			string device = Device(out root, out store);
			DateTime copied = File.GetLastWriteTimeUtc(Path.Combine(store, "welreto.xml"));

			Process client = Mono(root, "Welreto/bin/Debug/net48/Welreto.exe", device);
			try {
				using (TestApi api = new TestApi()) {
					api.WaitForView("EULAView");
					Assert.Contains("Form.Load", api.Ask("events"));
					Assert.Equal("welcome|clock|weather|quotes|_NoTile|", api.Ask("tiles").Substring(0, 37));
					string shot = Path.Combine(device, "screen.png");
					Assert.Equal("ok " + shot, api.Ask("screenshot " + shot));
					Assert.True(new FileInfo(shot).Length > 0);

					// Key 2 declines; the confirmation's first button (key 1) is Yes.
					Assert.Equal("ok", api.Ask("key KEYPAD_UPPER_MIDDLE"));
					api.WaitForView("MessageView");
					Assert.Equal("ok", api.Ask("key KEYPAD_UPPER_LEFT"));
				}
				Assert.True(client.WaitForExit(60000), "the client did not exit");
				Assert.True(File.GetLastWriteTimeUtc(Path.Combine(store, "welreto.xml")) > copied, "the store was not saved");
				Assert.False(File.Exists(Path.Combine(device, "Program Files/Welreto/Welreto Crash Log.txt")));
			}
			finally {
				if (!client.HasExited)
					client.Kill();
				Directory.Delete(device, true);
			}
		}

		[Fact]
		public void SignInByKeysRetriesWhenTheServerIsDownAndEndsInTheProgressView()
		{
			string root, store;
			string device = Device(out root, out store);
			Process client = Mono(root, "Welreto/bin/Debug/net48/Welreto.exe", device);
			Process server = null;
			try {
				using (TestApi api = new TestApi()) {
					api.WaitForView("EULAView");
					Keys("key 1");
					api.WaitForView("CreateAccountView");
					Keys("key Down", "key Return");
					api.WaitForView("LoginView");
					// The address edits at once. Escape ends it; Ok with the prompt in place keeps the
					// form and puts the focus back on the address, which edits again.
					Keys("key Escape", "key 1");
					Assert.Equal("LoginView", api.Ask("view"));
					Keys("type demo@example.com", "key Tab", "type wrong", "key Return", "key 1");
					// No server: "server unavailable"; its Ok leaves the focus on the form's Ok.
					api.WaitForView("MessageView");
					Thread.Sleep(1000);
					Keys("key 1");
					api.WaitForView("LoginView");
					// The server stand-in, on its default port, which the shipped store names, as start.sh starts it.
					server = Mono(root, "stubs/server/bin/Debug/net48/WelretoServer.exe", device);
					Connect(18080).Close();
					Keys("key 1");
					api.WaitForView("MessageView");
					Thread.Sleep(1000);
					Keys("key 1");
					api.WaitForView("LoginView");
					Keys("key Tab", "type demo", "key Return", "key 1");
					api.WaitForView("ProgressView");
				}
			}
			finally {
				client.Kill();
				if (server != null)
					server.Kill();
				Directory.Delete(device, true);
			}
		}

		[Fact]
		public void BrokenStoreWritesTheCrashLogAndShowsTheErrorBox()
		{
			string root, store;
			string device = Device(out root, out store);
			File.WriteAllText(Path.Combine(store, "welreto.xml"), "broken<");
			Process client = Mono(root, "Welreto/bin/Debug/net48/Welreto.exe", device);
			try {
				string log = Path.Combine(device, "Program Files/Welreto/Welreto Crash Log.txt");
				for (int i = 0; i < 120 && !File.Exists(log); i++)
					Thread.Sleep(500);
				Assert.Contains("XmlException", File.ReadAllText(log));
				// The error box waits for its Ok; then the program ends.
				Process box = Process.Start("xdotool", "search --sync --onlyvisible --name \"Welreto Internal Error\"");
				Assert.True(box.WaitForExit(60000), "no error box");
				Assert.False(client.HasExited);
				Keys("key Return");
				Assert.True(client.WaitForExit(30000), "the client did not exit after the error box");
			}
			finally {
				if (!client.HasExited)
					client.Kill();
				Directory.Delete(device, true);
			}
		}

		/// <summary>
		/// The hand-over of the self-upgrade, as UpgradeStub.StartUpgradeThread starts the upgrader
		/// (copied into the upgrade folder, through the device stand-in's CreateProcess): it signals
		/// ready, and installs the manifest's package only after the client's exit signal. It then
		/// starts the calling program again: here the test runner, which refuses its arguments.
		/// </summary>
		[Fact]
		public void UpgraderSignalsReadyAndInstallsAfterTheClientsExit()
		{
			string root = Path.GetDirectoryName(Path.GetDirectoryName(UiCoreTests.FindInitialStore()));
			string dir = Path.Combine(Path.GetTempPath(), "welreto-upgrade-" + Guid.NewGuid().ToString("N"));
			string log = Path.Combine(dir, "Welreto Upgrade Log.txt");
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "UpgradeManifest.xml"), "<UpgradeManifest><Package name=\"Welreto_2.cab\"/></UpgradeManifest>");
			File.WriteAllText(Path.Combine(dir, "Welreto_2.cab"), "cab");
			File.Copy(Path.Combine(root, "Welreto/bin/Debug/net48/Welreto.Client.Upgrader.exe"), Path.Combine(dir, "Upgrader.exe"));
			try {
				IntPtr upgrader;
				Assert.True(UpgradeStub.StartApp(dir + "\\Upgrader.exe", "--UpgradeSource \"" + dir + "\"", true, 30000, out upgrader), "no ready signal");
				Thread.Sleep(1000);
				Assert.DoesNotContain("InstallApp", File.ReadAllText(log));
				UpgradeStub.SignalExit();
				Assert.True(ProcessUtil.WaitForProcess(upgrader, 30000), "the upgrader did not end");
				Assert.Contains("InstallApp(" + dir + "\\Welreto_2.cab)", File.ReadAllText(log));
			}
			finally {
				Directory.Delete(dir, true);
			}
		}
	}
}
