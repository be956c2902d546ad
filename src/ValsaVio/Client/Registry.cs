namespace ValsaVio.Client
{
	using System;

	/// <summary>
	/// Reads values from the device registry; here over Mono's Microsoft.Win32.Registry.
	/// </summary>
	public class Registry
	{
		public static readonly UIntPtr HKCU = new UIntPtr(0x80000001);
		public static readonly UIntPtr HKLM = new UIntPtr(0x80000002);

		/// <summary>
		/// Returns 0 and sets value (a DWORD as its decimal text) when found; 2 (file not found)
		/// leaves value unchanged.
		/// </summary>
		public static int GetStringValue(UIntPtr root, string subKey, string name, ref string value)
		{
			Microsoft.Win32.RegistryKey hive = (root == HKLM) ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
			using (Microsoft.Win32.RegistryKey key = hive.OpenSubKey(subKey))
			{
				object result = (key == null) ? null : key.GetValue(name);
				if (result == null)
					return 2;
				value = result.ToString();
				return 0;
			}
		}
	}
}
