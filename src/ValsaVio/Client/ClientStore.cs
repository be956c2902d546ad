using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    /**
     * <summary>
     * Provices a static singleton with access to the primary welreto client storage repository.
     * </summary>
	 */
    public sealed class ClientStore 
    {
        // Storage root stripped put in place of the store root node.
        private const string _WELRETO_ROOT_STORE_NAME_ = "welreto"; 

        /**
         * <summary>
         * Provides the key to the code that initializes the temporary store.
         * </summary>
         * 
         * <remarks>
         * The temporary store is the area that the client application 
         * updates, inside the application while it is running.
         * </remarks>
         */
        private const string BASE_SDK = @"\InitialStore";

        private static Storage _staticInstance = null;

        private static string _storePath;

        private static string _installPath;

        /**
         * <summary>
         * Ensure that it is physically impossible to create an instance of ZenUIStore.
         * </summary>
         */
        private ClientStore()
        {
        }
        
        /// <summary>
        /// Works out both paths once, before first use; the store itself is only created by Start.
        /// </summary>
        static ClientStore()
        {
            string path = string.Empty;
            // A nonzero code means the registry value could not be read, so the device root is
            // used as the install path.
            int errorCode = Registry.GetStringValue(Registry.HKLM, @"Software\Apps\Welreto", "InstallDir", ref path);
            if (errorCode != 0)
                _installPath = @"\";
            else { 
                _installPath = path;
                // A trailing backslash is added so that the root check below and later path joins
                // see one form.
                if (!_installPath.EndsWith(@"\"))
                    _installPath += @"\";
            }

            // An install path of the root, whether from a read failure or the registry, sends the
            // store to the device's Program Files folder.
            if (_installPath.Equals(@"\"))
                _storePath = StoreLocator.GetProgramFilesPath();
            else
                _storePath = System.IO.Path.Combine(_installPath, @"Program Files");

            // For example, an install dir of "\Storage Card" gives "\Storage Card\Program
            // Files\Welreto\My Welreto Store".
            _storePath = System.IO.Path.Combine(_storePath, @"Welreto\My Welreto Store");

            LOG.DEBUG(@"Store Path set to: " + _storePath);
            LOG.DEBUG(@"Install Path set to: " + _installPath);
        }

        /**
         * <summary>
         * Gets a reference to the ZenUIStore singleton.
         * </summary>
         */
        public static StorageNode Root
        {
            get
            {
                // Has no state check, so reading this before Start throws a NullReferenceException
                // instead of InvalidOperationException.
                return _staticInstance.Root;
            }
        }

        /**
         * <summary>
         * Gets a reference to the Storage node.  Used by StoreBrowser.
         * </summary>
         */
        public static StorageProviderReference _Root
        {
            get
            {
                return _staticInstance._Root;
            }
        }

        /**
         * <summary>
         * Gets the root path to the ZenUI store on this device.
         * </summary>
         */
        public static string RootStorePath
        {
            get
            {
                return _storePath;
            }
        }

        /**
         * <summary>
         * Gets the root path to the ZenUI application.
         * </summary>
         */
        public static string RootInstallPath
        {
            get
            {
                return _installPath;
            }
        }

        /**
         * <summary>
         * Gets the underlying storage object.
         * </summary>
         * <remarks>
         * This is used by the StorageBrowser.  Should not be accessed within the current runtime.
         * </remarks>
         */
        public static Storage Store
        {
            get
            {
                // Returns null before Start, with no state check.
                return _staticInstance;
            }
        }

        /**
         * <summary>
         * Initializes and attaches a new tilespace to the store root node.
         * <remarks>
         * This method will insure that a tilespace of a particular name is created
         * and add it to the store if one does not exist.  
         * </remarks>
         * </summary>
         * 
         * <param name="tileName">The name of the tilespace to open or create.</param>
         * <returns>The tilespace node object.</returns>
         */
        public static StorageNode OpenTilespace(string tileName)
        {
            // Every operation but Start first demands that Start has created the shared storage.
            _ValidateState();
            return _staticInstance.OpenTilespace(tileName);
        }

        /**
         * <summary>
         * Allows explicit loading of the ZenUIStore.
         * </summary>
         * 
         * <remarks>
         * Any previous data in the store is lost.
         * </remarks>
         */
        public static void Load()
        {
            _ValidateState();            
            _staticInstance.Load();            
        }

        /**
         * <summary>
         * Allows explicit reload of the ZenUIStore.
         * </summary>
         * 
         * <remarks>
         * Loads most up-to-date copy of the store from disk.
         * Previous non-saved data in the store is lost.
         * </remarks>
         */
        internal static void Reinitialize()
        {
            _ValidateState();
            _staticInstance.Reinitialize();
        }

        /**
         * <summary>
         * Allows explicit saving of the ZenUIStore.
         * </summary>
         * 
         * <remarks>
         * The store must already be open.
         * </remarks>
         */
        public static void Save()
        {
            _ValidateState();
            _staticInstance.Save();            
        }

        /**
         * <summary>
         * Officially opens the system's ZenUI Store. 
         * </summary>
         * 
         * <remarks>
         * Main entry point for any ZenUI client application
         * to open the storage system
         * 
         * Any content in the ZenUI Store will be available
         * for the system to open or close, at the user's will
         * </remarks>
         */
        public static void Start(bool autoLoad)
        {
            // The storage is created and registered with GlobalStore only on the first call; later
            // calls just restart the same instance.
            if (_staticInstance == null) {
                _staticInstance = new Storage(RootStorePath, _WELRETO_ROOT_STORE_NAME_);
                GlobalStore.Initialize(_staticInstance.Root, NullStorageNode.Instance);

                // Opens the system key right after creation, so it exists before Start loads.
                IStorageProvider system = _staticInstance.OpenSystemKey(".");
            }

            // Runs on every call, so calling Start again passes autoLoad to the existing storage.
            _staticInstance.Start(autoLoad);
        }

        /**
         * <summary>
         * Officially closes the system's ZenUI Store. 
         * </summary>
         */
        public static void Stop(bool autoSave)
        {
            _ValidateState();
            _staticInstance.Stop(autoSave);
        }

        private static void _ValidateState()
        {
            if (_staticInstance == null)
                throw new InvalidOperationException("The store has not been started.");
        }


        /// <summary>
        /// Finds the Program Files folder through the Windows CE shell call in coredll.dll.
        /// </summary>
        private class StoreLocator
        {
            private const int MaxPath = 260;
            private enum ceFolders
            {
                PROGRAM_FILES = 38
            }

            [DllImport("coredll.dll", SetLastError = true)]
            private static extern bool SHGetSpecialFolderPath(int hwndOwner,
                StringBuilder lpszPath, ceFolders nFolder, bool fCreate);

            public static string GetProgramFilesPath()
            {
                // The buffer holds MaxPath characters, the longest path the shell call writes.
                StringBuilder pth = new StringBuilder(MaxPath);
                // fCreate is true, so the folder is created if it is absent; a failure throws with
                // the last Win32 error.
                if (!SHGetSpecialFolderPath(0, pth, ceFolders.PROGRAM_FILES, true))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                return pth.ToString();
            }
        }
    }
}
