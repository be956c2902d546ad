/*
 * Main calls Initialize before Application.Run and Stop after it returns. Initialize scans the
 * executable's folder by reflection and picks the first type that implements an interface named
 * IDeviceTestServer and has a parameterless constructor. It applies an optional "port" argument
 * and hooks the form's Load. On Load, the API is created and the server started once, then
 * "FormLoad" is fired; Stop stops both.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using ValsaVio.Client;

namespace ValsaVio.Test.Client{
    /// <summary>
    /// Singleton that looks for a test server in Welreto.Test.Client*.dll next to the executable
    /// and, if one is found, starts it with a ClientTestAPI once the main form loads.
    /// </summary>
    sealed class TestFacility {
        private static readonly TestFacility _instance;

        private bool _isRunning;

        private ValsaVioForm _mainForm;

        private ClientTestAPI _testApi;

        private IDeviceTestServer _testServer;

        private TestFacility() {}

        /// <summary>
        /// The static constructor creates the single instance before any static member is used.
        /// </summary>
        static TestFacility() { _instance = new TestFacility(); }

        internal static void Initialize(ValsaVioForm mainForm, CommandLine cmdLine) {
            _instance._Initialize(mainForm, cmdLine);
        }

        internal static void Stop() { _instance._Stop(); }

        private void _Initialize(ValsaVioForm mainForm, CommandLine cmdLine) {
            if (null == mainForm)
                throw new ArgumentNullException("mainForm");

            _mainForm = mainForm;

            if (null == cmdLine)
                throw new ArgumentNullException("cmdLine");

            // This only throws once a Load has already created the API.
            if (null != _testApi)
                throw new InvalidOperationException();

            string s = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            // CodeBase is a URI-style path; stripping the file:\ prefix leaves a directory that
            // Directory.GetFiles accepts.
            if (s.StartsWith(@"file:\"))
                s = s.Substring(@"file:\".Length);

            string ifaceName = typeof(IDeviceTestServer).Name;
            foreach (string testDLLName in Directory.GetFiles(s, "Welreto.Test.Client*.dll")) {
                Assembly testAssembly = Assembly.LoadFrom(testDLLName);
                foreach (Type t in testAssembly.GetTypes()) {
                    foreach (Type iface in t.GetInterfaces()) {
                        // Interfaces are compared by simple Name, so a same-named interface from
                        // any assembly also matches.
                        if (ifaceName == iface.Name) {
                            ConstructorInfo ctor = t.GetConstructor(new Type[0]);
                            if (null != ctor) {
                                _testServer = ctor.Invoke(null) as IDeviceTestServer;
                                // This and the two breaks below stop the search at the first
                                // constructible match across all types and files.
                                break;
                            }
                        }
                    }
                    if (null != _testServer)
                        break;
                }
                if (null != _testServer)
                    break;
            }

            if (null != _testServer) {
                if (cmdLine.ContainsArguement("port")) {
                    try {
                        // A non-numeric port is ignored and the server keeps its own Port; a
                        // number outside the int range throws OverflowException, which this catch
                        // does not handle.
                        _testServer.Port = Int32.Parse(cmdLine["port"], CultureInfo.CurrentUICulture);
                    }
                    catch (FormatException) {}
                }
            }

            // Starting waits for Load, so ClientTestAPI is built on the UI thread it records.
            _mainForm.Load += new EventHandler(_MainForm_Load);
        }

        #region event handlers

        private void _MainForm_Load(object sender, EventArgs e) {
            _Start();
            if (null != _testApi)    //added for device
                ((IEventSource)_testApi).FireEvent("FormLoad", new object[0]);
        }

        #endregion

        private void _Start() {
            if (!_isRunning) {
                if (null != _testServer) {
                    _testApi = new ClientTestAPI(_mainForm);
                    _testServer.Start(_testApi);
                }
                // Set even when no server was found, so any later Load does nothing.
                _isRunning = true;
            }
        }

        private void _Stop() {
            // Does nothing if Load never fired; a found server and its API are both stopped.
            if (_isRunning) {
                if (null != _testServer)
                    _testServer.Stop();
                if (null != _testApi)
                    ((IEventSource)_testApi).Stop();
            }
        }
    }
}
