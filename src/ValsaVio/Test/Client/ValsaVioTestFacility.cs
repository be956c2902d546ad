/*
 * Hosts a device test server inside the client. Start wraps the main form in a client test API,
 * then searches the assembly's own folder for matching DLLs and creates the first type found that
 * implements an interface named IDeviceTestServer and has a parameterless constructor. Ready then
 * starts that server with the API, and Stop shuts both down. MainForm must be set before Start,
 * since the API is built from it then.
 */
using System;
using System.IO;
using System.Reflection;
using System.Globalization;
using ValsaVio.Client;

namespace ValsaVio.Test.Client
{
	internal sealed class ValsaVioTestFacility
	{
		private static IDeviceTestServer _dts = null;
		private static IClientTestAPI _testAPI = null;
		private static ValsaVioForm _mainForm;

		private ValsaVioTestFacility() {}

		public static ValsaVioForm MainForm
		{
			get { return _mainForm; }
			set { _mainForm = value; }
		}

		public static void Ready()
		{
			if (_dts != null)
				_dts.Start(_testAPI);
		}

		/// <summary>Launch ValsaVio.Test.Client.ValsaVioTestFacility</summary>
		/// <remarks>Launch ValsaVio.Test.Client.ValsaVioTestFacility</remarks>
		public static void Start()
		{
			Start(CommandLine.Empty);
		}

		/// <summary>Terminates ValsaVio.Test.Client.ValsaVioTestFacility</summary>
		/// <remarks>Terminates ValsaVio.Test.Client.ValsaVioTestFacility</remarks>
		public static void Stop()
		{
			if (_testAPI != null)
			{
				_testAPI.Stop();
				_testAPI = null;
			}
			if (_dts != null)
			{
				_dts.Stop();
				_dts = null;
			}
		}

		#region Properties
		internal static IClientTestAPI ClientTestAPI
		{
			get { return _testAPI; }
		}
		#endregion

		#region Public Members
		internal static void Start(CommandLine cmdLine)
		{
			// Start may run only once until Stop clears the API; a second call throws.
			if (_testAPI != null) throw new InvalidOperationException();

			_testAPI = new ClientTestAPI(_mainForm);

			string baseDirectory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
			foreach (string filename in Directory.GetFiles(baseDirectory, "Welreto.Test.Client*.dll"))
			{
				Assembly testAssembly = Assembly.LoadFrom(filename);
				foreach (Type type in testAssembly.GetTypes())
				{
					foreach (Type intface in type.GetInterfaces())
					{
						// Matching uses the simple interface name only, not the full type
						// identity.
						if ("IDeviceTestServer" != intface.Name)
							continue;

						ConstructorInfo ctor = type.GetConstructor(Type.EmptyTypes);
						if (ctor == null)
							continue;

						// If the cast fails, _dts stays null and the search goes on; this break
						// leaves only the interface loop, so the checks below exit the outer
						// loops.
						_dts = ctor.Invoke(null) as IDeviceTestServer;
						break;
					}

					if (_dts != null)
					{
						break;
					}
				}
				
				if (_dts != null)
				{
					break;
				}
			}

			if (_dts != null && cmdLine.ContainsArguement("port"))
			{
				//parse port number
				try
				{
					// A non-numeric port value is ignored, leaving Port unchanged.
					_dts.Port = Int32.Parse(cmdLine["port"], CultureInfo.CurrentUICulture);
				}
				catch (FormatException) {}
			}
		}

		#endregion
	}
}
