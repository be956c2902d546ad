using System;
using System.Xml;

namespace ValsaVio.SelfUpgrade
{
	/// <summary>
	/// Welreto.Client.Upgrader.exe, started by the client's UpgradeStub.StartApp from the upgrade
	/// folder: it signals ready, waits for the client's exit, installs each package the manifest
	/// names and starts the client again. Its log is beside it in the upgrade folder.
	/// </summary>
	public class Upgrader
	{
		public static void Main(string[] args)
		{
			UpgradeLog.Writer = new System.IO.StreamWriter(new System.IO.FileInfo(ProcessUtil.ProcessModulePath()).DirectoryName + "\\Welreto Upgrade Log.txt", true);
			UpgradeStub.ProcessUpdateCommandLineArgs(args);
			UpgradeStub.SignalReady();
			// The client signals as soon as it has heard the ready event, then closes.
			if(!UpgradeStub.WaitForExit(60000))
			{
				UpgradeLog.WriteLine("Timed out waiting for the exit event");
				return;
			}

			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(UpgradeStub.ManifestPath);
			foreach(XmlElement package in doc.GetElementsByTagName("Package"))
			{
				IntPtr hProc;
				if(UpgradeStub.InstallApp(UpgradeStub.UpgradeSourceDir + "\\" + package.GetAttribute("name"), out hProc))
					ProcessUtil.WaitForProcess(hProc, (uint)EventWrapper.APIConstants.INFINITE);
			}

			IntPtr hApp;
			UpgradeStub.StartApp(UpgradeStub.CallingApp, "", false, 0, out hApp);
		}
	}
}
