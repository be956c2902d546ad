using System;
using System.IO;
using System.Reflection;

using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
	using Test = ValsaVio.Test.Client;

	/// <summary>
	/// Static holder for the optional test server and the test API it serves.
	/// </summary>
	sealed internal class ValsaVioTestFacility
	{
		///////////////////////////////////////////////////////////////////////////
		#region members

		private static Test.IDeviceTestServer _dts = null;
		private static Test.IClientTestAPI _testAPI = null;

		#endregion // members

		///////////////////////////////////////////////////////////////////////////
		#region constructors

		static ValsaVioTestFacility()
		{
			_dts = null;
			_testAPI = null;
		}

		private ValsaVioTestFacility()
		{
		}

		#endregion // constructors

		///////////////////////////////////////////////////////////////////////////
		#region public methods

		/// <summary>
		/// Entry point for this facility. Should be called early during 
		/// application initialization.
		/// </summary>
		/// <param name="mainForm">The application's Form instance.</param>
		static public void Initialize(ValsaVioForm mainForm)
		{
			// check first for the optional Test Server dll
			if (load_device_test_server())
			{
				// The port is assigned before the server is handed the API in Start.
				init_device_test_server();

				// A second Initialize keeps the existing test API rather than replacing it.
				if (null != _testAPI)
				{
					LOG.DEBUG("[TestFacility] Failed to start, already started.");
					return;
				}

				if (null == mainForm)
				{
					LOG.DEBUG(
						"[TestFacility] Failed to start, not initialized with " +
						"mainform.");
					return;
				}

				// ClientTestAPI records the current thread as the UI thread, so Initialize must be
				// called on the form's thread.
				_testAPI = new Test.ClientTestAPI(mainForm);

				LOG.DEBUG("[TestFacility] Initialized.");
			}
		}

		static public void Stop()
		{
			if (null != _testAPI)
			{
				((Test.IEventSource)_testAPI).Stop();
				_testAPI = null;
			}

			if (null != _dts)
			{
				_dts.Stop();
				_dts = null;
			}

			LOG.DEBUG("[TestFacility] Stopped.");
		}

		/// <summary>
		/// Entry point to start the testing facility. Should be called  
		/// post-initialization.
		/// </summary>
		static public void Start()
		{
			// Without a loaded server Start only logs. _testAPI is null here if Initialize
			// returned early.
			if (null != _dts)
			{
				_dts.Start(_testAPI);
			}

			LOG.DEBUG("[TestFacility] Started.");
		}

		static internal Test.IClientTestAPI ClientTestAPI
		{
			get { return _testAPI; }
		}

		#endregion // public methods

		///////////////////////////////////////////////////////////////////////////
		#region private methods

		/// <summary>
		/// Loads the type that implements the IDeviceTestServer interface, if 
		/// it is available on the device.
		/// </summary>
		private static bool load_device_test_server()
		{
			// Plugins are searched for in the directory this assembly was loaded from.
			string path = System.IO.Path.GetDirectoryName(
				Assembly.GetExecutingAssembly().Location);

			// look for any assemblies that match the search pattern
			foreach (string filepath in Directory.GetFiles(path, 
				"Welreto.Test.Client*.dll"))
			{
				// load up the assembly
				Assembly a = Assembly.LoadFrom(filepath);

				// look thru all types for the interface...
				foreach (Type type in a.GetTypes())
				{
					// Interfaces are matched by simple name only, in any namespace. The first type
					// found with a public parameterless constructor wins, and later types and
					// files are not examined.
					foreach (Type i in type.GetInterfaces())
					{
						if ("IDeviceTestServer".Equals(i.Name))
						{
							// An empty type array selects the public parameterless constructor;
							// types without one are skipped.
							ConstructorInfo c = 
								type.GetConstructor(new Type[]{});

							// we can now "create" an instance
							if (null != c)
							{
								_dts =
									c.Invoke(null) as Test.IDeviceTestServer;
								return true;
							}
						}
					}
				}
			}

			// No matching file or type: Initialize does nothing further and _dts stays null.
			return false;
		}

		private static void init_device_test_server()
		{
			// Fixed port the test server is configured with.
			_dts.Port = 9090;
		}

		#endregion // private methods
	}
}
