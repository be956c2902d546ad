/*
 * Keeps device and build descriptors as static string properties stored under /Runtime/DeviceData
 * in the client store. The static constructor opens that node once, and each property forwards to
 * a _get_ or _set_ method that passes its own key constant to the shared _get or _set helper.
 * Those helpers log store failures instead of throwing. The distributor is read-only and is read
 * from /user/distributor, outside the device data node.
 */
namespace ValsaVio.Client
{
	using System;

	public class DeviceMapping
	{
		/// <summary>
		/// Each constant names one child key under the DeviceData node, and each public property
		/// reads and writes exactly one of them.
		/// </summary>
		private const string STORE_DEVICE_DATA_OSVERSIONPLATFORM = "osversion_platform";
		private const string STORE_DEVICE_DATA_OSVERSIONVERSION = "osversion_version";
		private const string STORE_DEVICE_DATA_ENVIRONMENTVERSION = "environment_version";
		private const string STORE_DEVICE_DATA_OEMINFO = "oeminfo";
		private const string STORE_DEVICE_DATA_MANUFACTURER = "manufacturer";
		private const string STORE_DEVICE_DATA_PLATFORM = "platform";
		private const string STORE_DEVICE_DATA_ZUMOBIBUILD = "zumobibuild";

		private const string STORE_RUNTIME = "/Runtime";
		private const string STORE_DEVICE_DATA = "DeviceData";

		/// <summary>
		/// Stays null if the static constructor fails to open the key; _get and _set check for
		/// that.
		/// </summary>
		private static readonly IStorageProvider _sp;
		/// <summary>
		/// An absolute path from the store root, so it is not looked up under _sp.
		/// </summary>
		private static readonly string STORE_DISTRIBUTOR = "/user/distributor";

		static DeviceMapping ()
		{
			// Runs once, before the first use of any member, so every property shares the same
			// node.
			IStorageProvider runtime = ClientStore._Root.OpenKey(STORE_RUNTIME);
			 // The runtime subtree is marked volatile, so device data written here is meant to be
			 // rebuilt at each start, not kept.
			 Storage._MakeVolatile (runtime);
			_sp = runtime.OpenKey(STORE_DEVICE_DATA);
		}

		public static string oeminfo { get { return _get_oeminfo(); } set { _set_oeminfo(value); } }
		public static string manufacturer { get { return _get_manufacturer(); } set { _set_manufacturer(value); } }
		public static string platform { get { return _get_platform(); } set { _set_platform(value); } }
		public static string zumobibuild { get { return _get_zumobibuild(); } set { _set_zumobibuild(value); } }
		public static string osversion_platform { get { return _get_osversion_platform(); } set { _set_osversion_platform(value); } }
		public static string osversion_version { get { return _get_osversion_version(); } set { _set_osversion_version(value); } }
		public static string environment_version { get { return _get_environment_version(); } set { _set_environment_version(value); } }
		/// <summary>
		/// Has no setter, so this class can only read the distributor, never write it.
		/// </summary>
		public static string distributor { get { return _get_distributor(); } }

		public static void _set_oeminfo(string oeminfo)
		{
			_set(STORE_DEVICE_DATA_OEMINFO, oeminfo);
		}

		public static void _set_manufacturer(string manufacturer)
		{
			_set(STORE_DEVICE_DATA_MANUFACTURER, manufacturer);
		}

		public static void _set_platform(string platform)
		{
			_set(STORE_DEVICE_DATA_PLATFORM, platform);
		}

		public static void _set_zumobibuild(string zumobibuild)
		{
			_set(STORE_DEVICE_DATA_ZUMOBIBUILD, zumobibuild);
		}
		public static void _set_osversion_platform(string osversion_platform)
		{
			_set(STORE_DEVICE_DATA_OSVERSIONPLATFORM, osversion_platform);
		}
		public static void _set_osversion_version(string osversion_version)
		{
			_set(STORE_DEVICE_DATA_OSVERSIONVERSION, osversion_version);
		}

		public static void _set_environment_version(string environment_version)
		{
			_set(STORE_DEVICE_DATA_ENVIRONMENTVERSION, environment_version);
		}

		public static string _get_oeminfo()
		{
			return _get(STORE_DEVICE_DATA_OEMINFO);
		}

		public static string _get_manufacturer()
		{
			return _get(STORE_DEVICE_DATA_MANUFACTURER);
		}
		public static string _get_platform()
		{
			return _get(STORE_DEVICE_DATA_PLATFORM);
		}

		public static string _get_zumobibuild()
		{
			return _get(STORE_DEVICE_DATA_ZUMOBIBUILD);
		}

		public static string _get_osversion_platform()
		{
			return _get(STORE_DEVICE_DATA_OSVERSIONPLATFORM);
		}

		public static string _get_osversion_version()
		{
			return _get(STORE_DEVICE_DATA_OSVERSIONVERSION);
		}

		public static string _get_environment_version()
		{
			return _get(STORE_DEVICE_DATA_ENVIRONMENTVERSION);
		}

		/// <summary>
		/// Returns an empty string, never null, when the key or its value is missing or reading
		/// fails.
		/// </summary>
		private static string _get(string key) {
			string rc = string.Empty;
			try {
				if (_sp != null)
				{
					// Reading uses FindKey and checks for null, while _set goes through OpenKey.
					IStorageProvider sp = _sp.FindKey(key);
					if (sp != null && sp.Value != null)
						rc = (string)sp.Value;
				}
			}
			catch (Exception e) {
				ValsaVio.Diagnostics.LOG.WARN(e, "Failed to get DeviceMapping dat from the store: " + key);
			}
			return rc;
		}

		private static void _set(string key, string value)
		{
			try
			{
				// When _sp is null the value is dropped with no warning logged, unlike a failed
				// write, which is logged.
				if (_sp != null)
					_sp.OpenKey(key).Value = value;
			}
			catch(System.Exception e) {
				ValsaVio.Diagnostics.LOG.WARN(e, "Failed to persist DeviceMapping to the store: " + key);
			}
		}

		/// <summary>
		/// Unlike _get, a missing value returns null and a non-string value throws uncaught.
		/// </summary>
		public static string  _get_distributor()
		{
			// Looked up again from the root on every call, with no caching.
			IStorageProvider spdist = ClientStore._Root.FindKey (STORE_DISTRIBUTOR);
			if (spdist != null)
				return (string)spdist.Value;
			else
				return string.Empty;
		}
	}
}
