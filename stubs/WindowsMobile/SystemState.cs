// Stand-in for Microsoft.WindowsMobile.Status.SystemState, BatteryState and BatteryLevel: power
// state is read from this machine (/sys/class/power_supply); without a battery it is a
// mains-powered device. This machine has no phone radio.
using System;
using System.IO;
using System.Net.NetworkInformation;

namespace Microsoft.WindowsMobile.Status
{
	[Flags]
	public enum BatteryState
	{
		Normal = 0,
		NotPresent = 1,
		Charging = 2,
		Low = 4,
		Critical = 8
	}

	public enum BatteryLevel
	{
		VeryLow = 0,
		Low = 21,
		Medium = 41,
		High = 61,
		VeryHigh = 81
	}

	public static class SystemState
	{
		const string PowerSupply = "/sys/class/power_supply";

		/// <summary>
		/// Reads a value of the first power supply of the given type, or null.
		/// </summary>
		static string Supply(string type, string value)
		{
			try
			{
				foreach (string dir in Directory.GetDirectories(PowerSupply))
				{
					if (Read(dir, "type") == type && Read(dir, value) != null)
						return Read(dir, value);
				}
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			return null;
		}

		static string Read(string dir, string name)
		{
			string path = Path.Combine(dir, name);
			return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
		}

		public static BatteryState PowerBatteryState
		{
			get
			{
				string status = Supply("Battery", "status");
				if (status == null)
					return BatteryState.NotPresent;
				if (status == "Charging")
					return BatteryState.Charging;
				string level = Supply("Battery", "capacity_level");
				if (level == "Critical")
					return BatteryState.Critical;
				if (level == "Low")
					return BatteryState.Low;
				return BatteryState.Normal;
			}
		}

		public static BatteryLevel PowerBatteryStrength
		{
			get
			{
				int capacity;
				if (!int.TryParse(Supply("Battery", "capacity"), out capacity))
					return BatteryLevel.VeryHigh;
				if (capacity >= (int)BatteryLevel.VeryHigh)
					return BatteryLevel.VeryHigh;
				if (capacity >= (int)BatteryLevel.High)
					return BatteryLevel.High;
				if (capacity >= (int)BatteryLevel.Medium)
					return BatteryLevel.Medium;
				if (capacity >= (int)BatteryLevel.Low)
					return BatteryLevel.Low;
				return BatteryLevel.VeryLow;
			}
		}

		/// <summary>
		/// On external power: the mains supply is online, or there is no battery at all.
		/// </summary>
		public static bool CradlePresent
		{
			get
			{
				string online = Supply("Mains", "online");
				return online != null ? online == "1" : Supply("Battery", "status") == null;
			}
		}

		public static bool PhoneRadioOff { get { return true; } }
		public static bool PhoneNoService { get { return true; } }
		public static bool PhoneRoaming { get { return false; } }
		public static bool PhoneHomeService { get { return false; } }
		public static bool PhoneGprsCoverage { get { return false; } }
		public static bool Phone1xRttCoverage { get { return false; } }
		public static string PhoneOperatorName { get { return ""; } }
		public static int PhoneSignalStrength { get { return 0; } }
		public static string PhoneProfile { get { return "Normal"; } }

		/// <summary>
		/// This machine's network connections that are up, loopback excepted.
		/// </summary>
		public static int ConnectionsNetworkCount
		{
			get { return Connections().Length; }
		}

		public static string ConnectionsNetworkDescriptions
		{
			get { return string.Join(";", Connections()); }
		}

		static string[] Connections()
		{
			System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
			try
			{
				foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
						names.Add(ni.Name);
				}
			}
			catch (NetworkInformationException) { }
			return names.ToArray();
		}
	}
}
