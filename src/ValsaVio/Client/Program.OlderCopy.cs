/*
 * Application entry point. Main first checks MemoryCheckForm.SufficientMemory and shows only that
 * dialog when memory is short. Otherwise it parses the command line, shows a splash screen, opens
 * the upgrade log and runs the platform and main form inside a try block. On a normal exit the
 * platform shuts down saving the store. On any exception it signals two named events, shuts an
 * initialized platform down without saving, shows an error box and rethrows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using ValsaVio.Diagnostics;
using ValsaVio.Repository;
using ValsaVio.Test.Client;
using ValsaVio.SelfUpgrade;

namespace ValsaVio.Client{
    sealed class Program {
        private static Form _splashForm;

        private Program() {}

        /// <summary>
        /// Reads a named image from the ValsaVioApp.Resource resources in the assembly that defines
        /// ValsaVioForm; a name that is not found yields null.
        /// </summary>
        internal static Bitmap GetBitmap(string name) {
            // A new ResourceManager is built on every call; the splash picture and the memory
            // dialog both load their image through here.
            System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ValsaVioApp.Resource", typeof(ValsaVioForm) .

    Assembly);
            object bmp = rm.GetObject(name);
            return (Bitmap) bmp;
        }

        /// <summary>
        /// Spash form takes the duty of closing the "Loading" image that ce displays.
        /// </summary>
        internal static Form SplashForm
        {
            get { return _splashForm; }
        }

        /// <summary>
        /// Only shows the message box and neither exits nor logs, so callers end the application
        /// themselves: Main rethrows, and the form's Activated handler calls Application.Exit.
        /// </summary>
        internal static void ExitError(Exception e) {
            string msgStr = "There was an internal error and Welreto will now exit.\n" +
                "This error has been logged and will be helpful in fixing the problem.  " +
                "After the program exits, you may restart it.\n\nError details:\n" + e.Message;
            MessageBox.Show(msgStr, "Welreto Internal Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation,
                            MessageBoxDefaultButton.Button1);
        }

        // The main entry point for the application.
        internal static void Main(string[] args){
            // When memory is short the dialog is the whole run: no command line, splash, log or
            // platform is set up.
            if (!MemoryCheckForm.SufficientMemory){
                MemoryCheckForm memCheck = new MemoryCheckForm();
                memCheck.ShowDialog();
            }
            else{
                CommandLine cmdLine = new CommandLine();
                cmdLine .

    Parse(args);
                // The splash stays up until ValsaVioForm's Load handler closes it through
                // SplashForm; DoEvents lets it paint before the long startup blocks this thread.
                _splashForm = new Form();
                _splashForm .

    Text = "Welreto";
                _splashForm .

    BackColor = Color.Black;
                PictureBox bgPicture = new PictureBox();
                bgPicture .

    SizeMode = PictureBoxSizeMode.StretchImage;
                bgPicture .

    ClientSize = _splashForm .

    ClientSize;
                bgPicture .

    Image = Program.GetBitmap("splash");
                _splashForm .

    Controls.Add(bgPicture);
                _splashForm .

    Show();
                Application .

    DoEvents();

                try {
                    UpgradeLog.WriteLine("POCKETPC: Welreto: starting up");
                    // The log file is opened with append set to true, so entries from earlier runs
                    // are kept; if opening fails, it is only logged and startup continues.
                    UpgradeLog.Writer = new System.IO.StreamWriter(@"\My Documents\My Welreto Store\AppUpgradeLog.txt", true);
                }
                catch (IOException e) {
                    LOG.WARN(e, @"Failed to open upgrade logfile at: \My Documents\My Welreto Store\AppUpgradeLog.txt");
                }
                UpgradeStub.ProcessUpdateCommandLineArgs(args);

                // platformInitialized is set only after Initialize returns, so the catch block
                // calls Shutdown only on a platform that was brought up.
                bool platformInitialized = false;
                ValsaVioForm valsavio = null;
                try {
                    LOG.INFO("POCKETPC: Initializing platform");
                    ValsaVioPlatform.Initialize(true);
                    platformInitialized = true;

                    LOG.INFO("POCKETPC: Creating form");
                    valsavio = new ValsaVioForm();
                    // TestFacility hooks the form's Load event here, which must happen before
                    // Application.Run shows the form.
                    TestFacility.Initialize(valsavio, cmdLine);

                    LOG.INFO("POCKETPC: Entering main application loop");
                    // Blocks until the main form closes or Application.Exit is called.
                    Application .

    Run(valsavio);
                    LOG.INFO("POCKETPC: Exited main application loop");

                    LOG.INFO("POCKETPC: Shutting down platform (saving store)");
                    // Saving shutdown is reached only when Run returned without an exception.
                    ValsaVioPlatform.Shutdown(true);
                    TestFacility.Stop();
                }
                catch (Exception e) {
                    #region FocusApp wakeup

                    // Set signals the event named "FocusApp Stop Event", and the using block
                    // disposes the wrapper straight afterwards.
                    LOG.INFO("App exception caught: " + e); LOG.INFO("POCKETPC: App exception caught: " + e); using (EventWrapper stopEvent = new EventWrapper(false, false, "FocusApp Stop Event")) {
                        LOG.INFO("POCKETPC: Signalling FocusApp to stop.");
                        stopEvent.Set();
                    }

                    #endregion FocusApp wakeup

                    #region Hopper wakeup

                    using (EventWrapper mttfMutex = new EventWrapper(false, false, "MTTF Test Mutex")) {
                        LOG.INFO("POCKETPC: Signalling Hopper to stop.");
                        mttfMutex.Set();
                    }

                    #endregion

                    if (platformInitialized) {
                        LOG.INFO("POCKETPC: Shutting down platform (not saving store)");
                        // Per its log text, Shutdown(false) skips saving the store, unlike the
                        // normal path.
                        ValsaVioPlatform.Shutdown(false);
                        TestFacility.Stop();
                    }
                    ExitError(e);
                    // The bare throw rethrows the original exception with its stack trace after
                    // the user has seen the message.
                    throw;
                }
                // Reached only when no exception escaped the try block.
                UpgradeLog.WriteLine("POCKETPC: Welreto: shutting down");
            }
        }
    }
}
