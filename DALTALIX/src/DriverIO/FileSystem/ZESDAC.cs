/*
 * Installs, verifies, enables, disables and removes a boot-start filter driver, and talks to the
 * loaded driver through authenticated device I/O control calls. Static members work only on files,
 * the registry and the service: they copy the packaged binary from the Drivers folder under the
 * executable path into system32\drivers, compare the two copies, edit class filter multi-string
 * values, and delete the service and its keys. The DAC-prefixed members use the lower-case service
 * name and the rest use the upper-case one. Instance members open the device path built by
 * SetupDriver, sign each input structure with the GUID read from the service's Parameters key,
 * send it through Control, and close the handle again. Event reporting runs in a fixed order:
 * RegisterForEvents hands the driver an event handle, WaitForReportEvent waits on it, and
 * HandleEvents drains queued reports into an IZESDACReportEvent handler.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DALTALIX;
using DALTALIX.Native.Win32;
using DALTALIX.Log;
using DALTALIX.Resource;
using DALTALIX.Primitives;
using DALTALIX.ServiceControl;

namespace DALTALIX.DriverIO.FileSystem
{
    /// <summary>
    /// One instance owns one Driver object and two native event handles, so it must be disposed or
    /// finalized to release them. Its static members share process-wide state (the InUse latch and
    /// the lock used by IsLoaded) with every instance.
    /// </summary>
    public class ZESDAC : IDisposable, ILogSource
    {
        public const uint DRIVER_VERSION = 1114890;
        /// <summary>
        /// Minimum driver version for the device-access, event-registration and report calls.
        /// ValidateDacVersion compares the driver's reported version against it with &gt;=.
        /// </summary>
        public const uint PORTALBE_SUPPORT_VERSION = 1508353;

        #region private fields

        string m_description = null;
        /// <summary>
        /// Device path built by SetupDriver from the driver name and passed to m_driver.Open on
        /// every Control call.
        /// </summary>
        string m_deviceName = null;
        string m_subKey = null;
        string m_keyName = null;
        /// <summary>
        /// Cached driver version. Zero means the driver has not been queried yet, so
        /// GetVersionInternal issues the control call again on its next use.
        /// </summary>
        uint m_driverVersion = 0;
        List<string> m_fileNames = null;
        List<string> m_dacFileNames = null;
        /// <summary>
        /// Filled from the registry at construction. Auth throws ERROR_INVALID_HANDLE while this is
        /// null or empty, so no signed call can succeed without it.
        /// </summary>
        string m_szGuid = null;
        Driver m_driver = null;
        /// <summary>
        /// Handle of the auto-reset event created by RegisterForEvents. WaitForReportEvent waits on
        /// it, and Dispose closes it.
        /// </summary>
        IntPtr m_hEvent = IntPtr.Zero;
        IntPtr m_hGUSEvent = IntPtr.Zero;

        /// <summary>
        /// Upper-case name used by the members without a DAC prefix and as the default for
        /// g_driverName. It resolves to the file ZESDAC.sys.
        /// </summary>
        public const string DRIVER_NAME = "ZESDAC";

        /// <summary>
        /// Lower-case name used by the DAC-prefixed members and written into the class filter
        /// values. It resolves to the file zesdac.sys.
        /// </summary>
        public const string ZESDAC_DRIVER_NAME = "zesdac";

        const string ZESDAC_DRIVER_KEY = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\zesdac";

        #endregion private fields

        #region static fields and properties

        /// <summary>
        /// Prefix that SetupDriver puts in front of m_subKey to form the full key name that
        /// Driver.GetGuidForDriver reads.
        /// </summary>
        static string m_HKLM_Root = "HKEY_LOCAL_MACHINE";

        /// <summary>
        /// IsLoaded is the only member that takes this lock, so it serializes IsLoaded calls with
        /// each other and nothing else.
        /// </summary>
        static object g_lock = new object();

        /// <summary>
        /// Driver name used by the public constructor and by IsLoaded.
        /// </summary>
        static string g_driverName = "ZESDAC";

        /// <summary>
        /// One-way latch behind InUse. Open sets it after a successful open, and the setter ignores
        /// false, so once true it stays true for the life of the process.
        /// </summary>
        static bool m_inUse = false;

        /// <summary>
        /// Sent to the driver as the maximum number of reports per call and also used to size the
        /// output buffer. Changing it changes both at once, which keeps the buffer large enough for
        /// the number requested.
        /// </summary>
        static public int MAX_REPORT_EVENTS = 40;

        /// <summary>
        /// Full registry paths paired with the filter value name. DACEnableDriver makes the driver
        /// the first entry of each value listed here.
        /// </summary>
        static TaggedString[] dacFilterList = new TaggedString[] {
            new TaggedString(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4D36E965-E325-11CE-BFC1-08002BE10318}",    "LowerFilters"),
            new TaggedString(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4D36E967-E325-11CE-BFC1-08002BE10318}",    "UpperFilters"),
            new TaggedString(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4D36E980-E325-11CE-BFC1-08002BE10318}",    "UpperFilters"),
            new TaggedString(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{EEC5AD98-8080-425F-922A-DABF3DE3F69A}",    "UpperFilters")
            };
        /// <summary>
        /// DACDisableDriver removes the driver from each value listed here. Its entries match
        /// dacFilterList, so enable and disable touch the same values only while the two lists are
        /// kept alike.
        /// </summary>
        static TaggedString[] dacFilterListLegacy = new TaggedString[] {
            new TaggedString(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4D36E965-E325-11CE-BFC1-08002BE10318}",    "LowerFilters"),
            new TaggedString(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4D36E967-E325-11CE-BFC1-08002BE10318}",    "UpperFilters"),
            new TaggedString(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4D36E980-E325-11CE-BFC1-08002BE10318}",    "UpperFilters"),
            new TaggedString(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{EEC5AD98-8080-425F-922A-DABF3DE3F69A}",    "UpperFilters")
            };

        /// <summary>
        /// Tag is a subkey path written without the SYSTEM\CurrentControlSet prefix, and Value is
        /// the key to delete beneath it. DACUninstallCleanup passes the list to
        /// Driver.CleanRegistryControlSets.
        /// </summary>
        public static List<TaggedString> DACControlRegistryKeysToRemove = new List<TaggedString>()
        {
            new TaggedString(@"Enum\Root",                  "LEGACY_zesdac"),
            new TaggedString(@"Services\EventLog\System",   DRIVER_NAME.ToLower()),
            new TaggedString(@"Services",                   DRIVER_NAME.ToLower())
        };

        /// <summary>
        /// Relative paths used by DACUninstallCleanup to strip the driver name from filter values.
        /// This list has one more entry than dacFilterList, a LowerFilters value that
        /// DACEnableDriver never writes.
        /// </summary>
        static TaggedString[] dacMSFilterList = new TaggedString[] {
            new TaggedString(@"Control\Class\{4D36E965-E325-11CE-BFC1-08002BE10318}", "LowerFilters"),
            new TaggedString(@"Control\Class\{4D36E967-E325-11CE-BFC1-08002BE10318}", "UpperFilters"),
            new TaggedString(@"Control\Class\{4D36E967-E325-11CE-BFC1-08002BE10318}", "LowerFilters"),
            new TaggedString(@"Control\Class\{4D36E980-E325-11CE-BFC1-08002BE10318}", "UpperFilters"),
            new TaggedString(@"Control\Class\{EEC5AD98-8080-425F-922A-DABF3DE3F69A}", "UpperFilters"),
            };

        /// <summary>****************************************************************************
        /// The resource files which are needed for DAC                                                         
        /// </summary>
        static public List<string> DACDefenseResourceFiles
        {
            get
            {
                // A new list is built on every get, so a caller that changes the returned list
                // affects no other caller.
                List<string> resourceFiles = new List<string>
                {
                    "RWSDAC_xml"
                };

                return resourceFiles;
            }
        }

        static public bool DACInUse
        {
            get
            {
                // True only when this process has opened the device at least once and the service
                // also reports that it is running.
                return (InUse && DACIsLoaded);
            }
        }

        static public bool DACDriverNeedsCleanup
        {
            get
            {
                if (Driver.IsPartialInstall(LogCat.Driver, "DACDriverNeedsCleanup", ZESDAC.ZESDAC_DRIVER_NAME))
                    return true;

                return false;
            }
        }

        static public bool DACIsLoaded
        {
            get
            {
                bool isRunning = false;

                // A nonzero result means the running query itself failed. The property then
                // reports false, whatever isRunning holds.
                if (Driver.IsDriverRunning(LogCat.Driver, ZESDAC.ZESDAC_DRIVER_NAME,
                    out isRunning) == 0)
                    return isRunning;

                return false;
            }
        }

        static public bool DACIsInstalled
        {
            get
            {
                bool found = Driver.IsServiceInstalled(LogCat.Driver, "DACIsInstalled",
                                ZESDAC.ZESDAC_DRIVER_NAME);
                return found;
            }
        }

        /// <summary>
        /// Checks that both the packaged source and the installed copy of zesdac.sys exist and have
        /// equal contents. The driver name goes into filesNotfound when either file is missing, or
        /// into failedVerify when the contents differ. The method returns true only when both lists
        /// are empty.
        /// </summary>
        static public bool VerifyDACFiles(out List<string> filesNotfound, out List<string> failedVerify)
        {
            Service.Log.Write(LogSeverity.Information, LogCat.Driver, "Verify DAC Files called");

            filesNotfound = new List<string>();   // possible empty list
            failedVerify = new List<string>();  // possible empty list
            string reSource;
            string reDestination;
            string drvSource;
            string srcDir = Path.Combine(Service.Directories.ExecPath, "Drivers");
            string dstDir = Path.Combine(Service.Directories.WindowsPath, @"system32\drivers");
            string driverName = ZESDAC.ZESDAC_DRIVER_NAME;
            {
                string fileName;
                // Path.ChangeExtension("zesdac", "sys") gives "zesdac.sys", the same string as
                // fileName below. The source name is then built from this value by appending a
                // suffix.
                string regDrvFile = Path.ChangeExtension(driverName, "sys");

                fileName = driverName + ".sys";

                if (OS.Is32Bit)
                {
                    drvSource = regDrvFile + ".x86";     // this has ".x86" extention
                }
                else
                {
                    drvSource = regDrvFile + ".x64";    // this has an .x64 extension
                }
                reSource = Path.Combine(srcDir, drvSource);
                reDestination = Path.Combine(dstDir, fileName);
                // When either file is absent, the contents are not compared at all. For example, a
                // missing system32\drivers\zesdac.sys adds "zesdac" to filesNotfound only.
                if (!File.Exists(reSource) || !File.Exists(reDestination))
                {
                    filesNotfound.Add(driverName);
                }
                else
                {
                    FileInfo fiReSource = new FileInfo(reSource);
                    FileInfo fiReDestination = new FileInfo(reDestination);

                    // A content mismatch means the installed binary differs from the one shipped
                    // in the Drivers folder.
                    if (!Helper.FilesContentsAreEqual(fiReSource, fiReDestination))
                    {
                        failedVerify.Add(driverName);
                    }
                }
            }
            if ((failedVerify.Count > 0) || (filesNotfound.Count > 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies Drivers\zesdac.sys.x86 or Drivers\zesdac.sys.x64, chosen by OS bitness, to
        /// system32\drivers\zesdac.sys. It touches neither the registry nor the service. It returns
        /// Helper.CopyFile's status, where 0 means success, and logs any other status before
        /// returning it.
        /// </summary>
        static public int DACInstallDriverFiles()
        {
            Service.Log.Write(LogSeverity.Information, LogCat.Driver, "Install DAC called");

            int status = 0;

            string srcDir = Path.Combine(Service.Directories.ExecPath, "Drivers");
            string dstDir = Path.Combine(Service.Directories.WindowsPath, @"system32\drivers");
            string drvSource;
            string fileDestination;
            string driverName = ZESDAC.ZESDAC_DRIVER_NAME;
            string regDrvFile = Path.ChangeExtension(driverName, "sys");
            fileDestination = driverName + ".sys";
            if (OS.Is32Bit)
            {
                drvSource = regDrvFile + ".x86";     // this has ".x86" extention
            }
            else
            {
                drvSource = regDrvFile + ".x64";    // this has an .x64 extension
            }

            string driverSource = Path.Combine(srcDir, drvSource);
            string driverDestination = Path.Combine(dstDir, fileDestination);

            // The label passed here, for example "zesdac Install", identifies the copy in
            // CopyFile's own logging.
            status = Helper.CopyFile(LogCat.Driver, string.Format("{0} Install", driverName),
                driverSource, driverDestination);
            if (status != 0)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Driver,
                    "Failed to Install file: source: {0}, destination: {1}, error: {2}",
                    driverSource, driverDestination, status);
            }
            return status;
        }

        /// <summary>
        /// Writes a newly generated GUID to the DeviceClass value under the service's Parameters
        /// key, so each call replaces the previous value with a different one. It returns 0 on
        /// every path, and a failure appears only in the log.
        /// </summary>
        static public int DACUpdateDeviceClass()
        {
            int status = 0;

            try
            {
                string subKey = string.Format(@"SYSTEM\CurrentControlSet\services\{0}\Parameters", DALTALIX.DriverIO.FileSystem.ZESDAC.ZESDAC_DRIVER_NAME);

                // CreateSubKey opens Parameters or creates it if missing. keyZESDAC.Name is the
                // full path starting with HKEY_LOCAL_MACHINE, which is the form the RegHelper
                // calls in this class take.
                using (RegistryKey keyZESDAC = Registry.LocalMachine.CreateSubKey(subKey))
                {
                    // enumerator is in lower case and with braces
                    string newGuid = Guid.NewGuid().ToString("B").ToLower();
                    //this is stored with braces, lower case, as specified
                    RegHelper.SetRegistryString(keyZESDAC.Name, "DeviceClass", newGuid);
                }
            }
            catch (Exception e)
            {
                // Any exception from opening the key or writing the value ends up here. The method
                // still returns 0 afterwards.
                Service.Log.Write(LogSeverity.Error, LogCat.Driver, e, "Error updating registry value \"DeviceClass\" for service entry {0}, driver will recreate on boot",
                    g_driverName);
            }

            return status;
        }

        /// <summary>
        /// Removes all traces of the lower-case driver in a fixed order: first its name from every
        /// filter value in dacMSFilterList, then the service, event-log and enum keys, then the
        /// installed .sys file. File.Delete is not wrapped in a try here, so an I/O failure on the
        /// file propagates to the caller after the registry work is done.
        /// </summary>
        static public void DACUninstallCleanup()
        {
            // Remove all filter listings
            foreach (TaggedString tsKey in dacMSFilterList)
            {
                Driver.CleanRegistryControlSetsMultiString(LogCat.Driver,
                    tsKey.Tag, tsKey.Value, ZESDAC.ZESDAC_DRIVER_NAME);
            }

            Driver.CleanRegistryControlSets(LogCat.Driver, DACControlRegistryKeysToRemove);

            string driverName = Path.ChangeExtension(ZESDAC.ZESDAC_DRIVER_NAME, "sys");
            string driverDest = Path.Combine(Path.Combine(Service.Directories.WindowsPath, @"system32\drivers"),
                driverName);
            if (File.Exists(driverDest))
            {
                File.Delete(driverDest);
            }

        }

        /// <summary>
        /// Deletes the service through the service control manager and runs DACUninstallCleanup
        /// only when the deletion succeeded or the service did not exist. Any other error is
        /// logged, and the registry entries and file stay in place.
        /// </summary>
        static public void DACUninstallDriver()
        {
            // This local has the same name and value as the class constant it copies.
            string ZESDAC_DRIVER_NAME = ZESDAC.ZESDAC_DRIVER_NAME;

            Service.Log.Write(LogSeverity.Information, LogCat.Driver,
                "Uninstall {0} called", ZESDAC_DRIVER_NAME);

            int err = SCManager.DeleteService(ZESDAC_DRIVER_NAME);
            if ((err == 0) ||
                (err == 1060))  //driver service does not exist
            {
                DACUninstallCleanup();
            }
            else
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Driver,
                    "Failed to delete {0} service, error: {1}", ZESDAC_DRIVER_NAME, err);
            }
        }

        /// <summary>
        /// Records the disabled start state with RegistryMonitorValues first, then rewrites every
        /// filter value that contains the driver so that it no longer does, and finally disables
        /// the service. Entries that are not the driver are kept in their order, with later
        /// case-insensitive duplicates dropped. For example, ["fltA","zesdac","FLTA","fltB"]
        /// becomes ["fltA","fltB"].
        /// </summary>
        public void DACDisableDriver()
        {
            RegistryMonitorValues.Instance.DACDriverStartState = ServiceControl.SCManager.SERVICE_DISABLED;

            // pull the driver out of the registry
            foreach (TaggedString tsTemp in dacFilterListLegacy)
            {
                string[] strList = RegHelper.GetRegistryMultiString(tsTemp.Tag, tsTemp.Value,
                    null);

                // Values that are missing, empty or without the driver are left unwritten and only
                // logged.
                if ((strList != null) && (strList.Length > 0) && StringListHelper.InList(strList,
                    ZESDAC.ZESDAC_DRIVER_NAME))
                {
                    // Starting at -1 makes count the zero-based index of the current entry, and
                    // that index is logged when the driver entry is removed.
                    int count = -1; // so first count will be 0
                    List<string> newList = new List<string>();
                    foreach (string sDrvName in strList)
                    {
                        count++;
                        if (0 == String.Compare(ZESDAC.ZESDAC_DRIVER_NAME, sDrvName, true))
                        {
                            Service.Log.Write(LogSeverity.Debug, LogCat.Driver,
                                "Removing ZESDAC from registry, removed from {0}/{1}, position: {2}",
                                tsTemp.Tag, tsTemp.Value, count);
                        }
                        else
                        {
                            if (!StringListHelper.InList(newList, sDrvName, true))
                            {
                                newList.Add(sDrvName);
                            }
                        }
                    }

                    // The value is written even when the driver was its only entry, leaving a
                    // multi-string with no elements.
                    RegHelper.SetRegistryMultiString(tsTemp.Tag, tsTemp.Value, newList.ToArray());

                    Service.Log.Write(LogSeverity.Debug, LogCat.Driver,
                        "Removing ZESDAC from registry, updated {0}/{1}", tsTemp.Tag, tsTemp.Value);
                }
                else
                {
                    Service.Log.Write(LogSeverity.Debug, LogCat.Driver,
                        "Removing ZESDAC from registry, not found in {0}/{1}", tsTemp.Tag, tsTemp.Value);
                }
            }

            Driver.DisableDriver(LogCat.Driver, ZESDAC.ZESDAC_DRIVER_NAME);
        }

        /// <summary>
        /// Returns true only when the running-state query succeeds. In that case it sets the
        /// service to boot start and puts the driver first in every filter value of dacFilterList.
        /// rebootRequired is true when the driver was not already running, since a boot-start
        /// filter that is not loaded now starts on the next boot. The start state in
        /// RegistryMonitorValues is set before the query, so it changes even when the method
        /// returns false.
        /// </summary>
        public bool DACEnableDriver(out bool rebootRequired)
        {
            rebootRequired = false;
            bool retVal = false;
            string ZESDAC_DRIVER_NAME = ZESDAC.ZESDAC_DRIVER_NAME;

            RegistryMonitorValues.Instance.DACDriverStartState = ServiceControl.SCManager.SERVICE_BOOTSTART;

            bool wasRunning = false;
            bool isRunning = false;
            // This error code decides both blocks below. A failed query leaves the start type and
            // all filter values unchanged.
            int err = Driver.IsDriverRunning(LogCat.Driver, ZESDAC_DRIVER_NAME, out isRunning);
            if (err == 0)
            {
                if (isRunning == true)
                {
                    wasRunning = true;
                }
                // set driver to autostart
                Driver.SetStartType(LogCat.Driver, ZESDAC_DRIVER_NAME,
                    SERVICE_START_TYPES.BOOT_START);
            }
            if (err == 0)
            {
                retVal = true;
                if (wasRunning == false)
                {
                    rebootRequired = true;
                }

                foreach (TaggedString tsTemp in dacFilterList)
                {
                    string[] strList = RegHelper.GetRegistryMultiString(tsTemp.Tag,
                        tsTemp.Value, null);
                    // A value is rewritten only when the driver is not already first.
                    // ["fltA","zesdac"] becomes ["zesdac","fltA"], while ["zesdac","fltA","fltA"]
                    // is left exactly as it is, duplicates included.
                    if ((strList == null) || (strList.Length < 1) || (0 != String.Compare(strList[0], ZESDAC.ZESDAC_DRIVER_NAME, true)))
                    {
                        List<string> newList = new List<string>();
                        newList.Add(ZESDAC.ZESDAC_DRIVER_NAME);
                        if (strList != null)
                        {
                            foreach (string registryDriverName in strList)
                            {
                                // Skipping the driver's own name here stops it from appearing
                                // twice after it has been added at the front.
                                if (0 != String.Compare(registryDriverName, ZESDAC.ZESDAC_DRIVER_NAME, true))
                                {
                                    if (!StringListHelper.InList(newList, registryDriverName, true))
                                    {
                                        newList.Add(registryDriverName);
                                    }
                                }
                            }
                        }
                        Service.Log.Write(LogSeverity.Information, this, "Add ZESDAC to {0}/{1}", tsTemp.Tag, tsTemp.Value);

                        // need to update registry
                        RegHelper.SetRegistryMultiString(tsTemp.Tag, tsTemp.Value, newList.ToArray());
                    }
                }
            }

            return retVal;
        }

        #endregion static fields and properties

        #region registry/file cleanup variables

        static public string InstallRegDriverFile
        {
            get
            {
                return "INSTALL_DAC.XML";
            }
        }
        /// <summary>
        /// The same list instance is returned on every get, so a caller that changes it changes it
        /// for every later caller.
        /// </summary>
        static List<string> uninstallList = new List<string>() { "INSTALL_DAC.XML" };

        static public List<string> UninstallRegDriverFiles
        {
            get
            {
                return uninstallList;
            }
        }

        /// <summary>
        /// Same shape as DACControlRegistryKeysToRemove but keyed on the upper-case name.
        /// UninstallCleanup passes this list to Driver.CleanRegistryControlSets.
        /// </summary>
        static public List<TaggedString> ControlRegistryKeysToRemove = new List<TaggedString>()
        {
            new TaggedString(@"Enum\Root",                  "LEGACY_ZESDAC"),
            new TaggedString(@"Services\EventLog\System",   DRIVER_NAME),
            new TaggedString(@"Services",                   DRIVER_NAME)
        };

        #endregion registry/file cleanup variables

        #region static/instance methods

        /// <summary>
        /// Same check as VerifyDACFiles, but for the upper-case name, so it compares the packaged
        /// source with system32\drivers\ZESDAC.sys.
        /// </summary>
        static public bool VerifyFiles(out List<string> filesNotfound, out List<string> failedVerify)
        {
            Service.Log.Write(LogSeverity.Information, LogCat.Driver, "Verify ZESDAC Files called");

            filesNotfound = new List<string>();   // possible empty list
            failedVerify = new List<string>();  // possible empty list
            string reSource;
            string reDestination;
            string drvSource;
            string srcDir = Path.Combine(Service.Directories.ExecPath, "Drivers");
            string dstDir = Path.Combine(Service.Directories.WindowsPath, @"system32\drivers");
            string driverName = ZESDAC.DRIVER_NAME;
            {
                string fileName;
                string regDrvFile = Path.ChangeExtension(driverName, "sys");

                fileName = driverName + ".sys";

                if (OS.Is32Bit)
                {
                    drvSource = regDrvFile + ".x86";     // this has ".x86" extention
                }
                else
                {
                    drvSource = regDrvFile + ".x64";    // this has an .x64 extension
                }
                reSource = Path.Combine(srcDir, drvSource);
                reDestination = Path.Combine(dstDir, fileName);
                if (!File.Exists(reSource) || !File.Exists(reDestination))
                {
                    filesNotfound.Add(driverName);
                }
                else
                {
                    FileInfo fiReSource = new FileInfo(reSource);
                    FileInfo fiReDestination = new FileInfo(reDestination);

                    if (!Helper.FilesContentsAreEqual(fiReSource, fiReDestination))
                    {
                        failedVerify.Add(driverName);
                    }
                }
            }
            if ((failedVerify.Count > 0) || (filesNotfound.Count > 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same copy as DACInstallDriverFiles, but for the upper-case name: Drivers\ZESDAC.sys.x86
        /// or .x64 goes to system32\drivers\ZESDAC.sys. The return value is CopyFile's status, and
        /// 0 means success.
        /// </summary>
        static public int InstallDriverFiles()
        {
            Service.Log.Write(LogSeverity.Information, LogCat.Driver, "Install Driver Files called");

            int status = 0;

            string srcDir = Path.Combine(Service.Directories.ExecPath, "Drivers");
            string dstDir = Path.Combine(Service.Directories.WindowsPath, @"system32\drivers");
            string drvSource;
            string fileDestination;
            string driverName = ZESDAC.DRIVER_NAME;
            string regDrvFile = Path.ChangeExtension(driverName, "sys");
            fileDestination = driverName + ".sys";
            if (OS.Is32Bit)
            {
                drvSource = regDrvFile + ".x86";     // this has ".x86" extention
            }
            else
            {
                drvSource = regDrvFile + ".x64";    // this has an .x64 extension
            }

            string driverSource = Path.Combine(srcDir, drvSource);
            string driverDestination = Path.Combine(dstDir, fileDestination);

            status = Helper.CopyFile(LogCat.Driver, string.Format("{0} Install", driverName),
                driverSource, driverDestination);
            if (status != 0)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Driver,
                    "Failed to Install file: source: {0}, destination: {1}, error: {2}",
                    driverSource, driverDestination, status);
            }
            return status;
        }

        /// <summary>
        /// Writes a newly generated lower-case braced GUID to DeviceClass under the upper-case
        /// service's Parameters key. It returns 0 on every path and only logs a failure.
        /// </summary>
        static public int UpdateDeviceClass()
        {
            int status = 0;

            try
            {
                string subKey = string.Format(@"SYSTEM\CurrentControlSet\services\{0}\Parameters", ZESDAC.DRIVER_NAME);

                using (RegistryKey keyZESDAC = Registry.LocalMachine.CreateSubKey(subKey))
                {
                    // enumerator is in lower case and with braces
                    string newGuid = Guid.NewGuid().ToString("B").ToLower();
                    //this is stored with braces, lower case, as specified
                    RegHelper.SetRegistryString(keyZESDAC.Name, "DeviceClass", newGuid);
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Driver, e, "Error updating registry value \"DeviceClass\" for service entry {0}, driver will recreate on boot",
                    DALTALIX.DriverIO.FileSystem.ZESDAC.DRIVER_NAME);
            }

            return status;
        }

        /// <summary>
        /// Deletes the service, event-log and enum keys for the upper-case name and then the
        /// installed file. Unlike DACUninstallCleanup, it leaves the filter values alone and
        /// catches and logs a failure to delete the file instead of throwing.
        /// </summary>
        static public void UninstallCleanup()
        {
            Driver.CleanRegistryControlSets(LogCat.Driver, ControlRegistryKeysToRemove);

            string driverName = Path.ChangeExtension(ZESDAC.DRIVER_NAME, "sys");
            string driverDest = Path.Combine(Path.Combine(Service.Directories.WindowsPath, @"system32\drivers"),
                driverName);
            try
            {
                if (File.Exists(driverDest))
                {
                    File.Delete(driverDest);
                }
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Driver, ex, "Failed to cleanup file for uninstall: {0}", driverDest);
            }
        }

        /// <summary>
        /// Runs UninstallCleanup only when deleting the service succeeded or the service was
        /// already gone. Other errors are logged and the cleanup is skipped.
        /// </summary>
        static public void UninstallDriver()
        {
            Service.Log.Write(LogSeverity.Information, LogCat.Driver,
                "Uninstall {0} called", ZESDAC.DRIVER_NAME);

            int err = SCManager.DeleteService(ZESDAC.DRIVER_NAME);
            if ((err == 0) ||
                (err == 1060))  //driver service does not exist
            {
                UninstallCleanup();
            }
            else
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Driver,
                    "Failed to delete {0} service, error: {1}", ZESDAC.DRIVER_NAME, err);
            }
        }

        /// <summary>
        /// The return value reports whether the driver was running before the start type changed,
        /// not whether enabling worked. The result code of the running query is ignored, and the
        /// answer comes from isRunning as the callee left it. rebootRequired is always false, and
        /// the method never touches the filter values.
        /// </summary>
        public bool EnableDriver(bool startDriver, out bool rebootRequired)
        {
            bool driverEnabled = false;
            rebootRequired = false;

            bool isRunning;
            Driver.IsDriverRunning(LogCat.Driver, ZESDAC.DRIVER_NAME, out isRunning);

            if(isRunning==false)
            {
                driverEnabled = false;    
            }
            else
            {
                driverEnabled = true;
            }

            // The boot-start state is recorded and applied whether or not the driver was running.
            RegistryMonitorValues.Instance.DACDriverStartState = ServiceControl.SCManager.SERVICE_BOOTSTART;

            Driver.SetStartType(LogCat.Driver, ZESDAC.DRIVER_NAME,
                SERVICE_START_TYPES.BOOT_START);

            return driverEnabled;
        }

        public void DisableDriver()
        {
            string driverName = ZESDAC.DRIVER_NAME;

            // DRIVER_NAME is a non-empty constant, so this block runs on every call.
            if (!string.IsNullOrEmpty(driverName))
            {
                RegistryMonitorValues.Instance.DACDriverStartState = SCManager.SERVICE_DISABLED;

                Driver.DisableDriver(LogCat.Driver, driverName);
            }
        }

        #endregion static/instance methods

        #region overrides

        #region private methods

        /// <summary>
        /// Builds every name the instance needs from driverName. For "ZESDAC" this gives the device
        /// path \\.\ZESDAC and the key
        /// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\ZESDAC\Parameters. The Driver
        /// object is created here, but no handle is opened until Open.
        /// </summary>
        private void SetupDriver(string description, string driverName)
        {
            m_description = description;
            m_deviceName = string.Format(@"\\.\{0}", driverName);
            m_subKey = string.Format(@"SYSTEM\CurrentControlSet\Services\{0}\Parameters", driverName);
            m_fileNames = new List<string>();
            m_fileNames.Add(string.Format(@"{0}.sys", driverName));
            m_dacFileNames = new List<string>();
            m_dacFileNames.Add(ZESDAC_DRIVER_NAME + @".sys");
            m_keyName = m_HKLM_Root + @"\" + m_subKey;
            m_driver = new Driver(m_description, m_deviceName);
            m_hEvent = IntPtr.Zero;
            m_hGUSEvent = IntPtr.Zero;

            // The GUID is read once at construction, so a value changed later in the registry is
            // not seen by this instance. If nothing is found, m_szGuid keeps its earlier value,
            // and every call through Auth then throws.
            Driver.GetGuidForDriver(m_keyName, ref m_szGuid);
        }

        private ZESDAC(string description, string driverName)
        {
            SetupDriver(description, driverName);
        }

        /// <summary>
        /// Binds the instance to g_driverName, which is the upper-case service name.
        /// </summary>
        public ZESDAC(string description)
        {
            SetupDriver(description, g_driverName);
        }

        /// <summary>
        /// The finalizer passes false, so only the native event handles are closed. The Driver
        /// object is left to its own finalization.
        /// </summary>
        ~ZESDAC()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal for readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Logs the label and records it as m_driver's current IOCTL. It must be paired with
        /// CompleteIOCtl, which logs the label that m_driver still holds.
        /// </summary>
        void StartIOCtl(string curIOCtl)
        {
            Service.Log.Write(LogSeverity.Diag, this, "Starting: {0}", curIOCtl);

            m_driver.StartIOCtl(curIOCtl);
        }

        void CompleteIOCtl()
        {
            Service.Log.Write(LogSeverity.Diag, this, "Complete: {0}", m_driver.CurIOCtl);

            m_driver.CompleteIOCtl();
        }

        #endregion private methods

        #region ILogSource Members

        /// <summary>
        /// Used as the source name for log lines written with this instance.
        /// </summary>
        public string ObjectName
        {
            get { return "ZESDACDriver: " + m_description; }
        }

        public LogCat LCat
        { get { return LogCat.Driver; } }
        public LogCat LCat2
        { get { return LogCat.none; } }

        public eSensitivity Sensitivity
        { get { return eSensitivity.Device; } }

        #endregion ILogSource Members

        #region IsRunning Memeber

        /// <summary>
        /// Probes the driver with the version call and maps the three expected failure types to
        /// false. Other exception types propagate. After the first successful probe the version is
        /// cached, so later calls return true without contacting the driver again.
        /// </summary>
        public bool IsRunning()
        {
            try
            {
                GetVersionInternal();
            }
            catch (Win32Exception)
            {
                return false;
            }
            catch (ZESDACException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }

            return true;
        }

        #endregion IsRunning Memeber

        #region InUse

        static public bool InUse
        {
            get { return m_inUse; }
            // The setter can only turn the latch on. Assigning false leaves it unchanged.
            set
            {
                if (value)
                    m_inUse = true;
            }
        }

        #endregion InUse

        #region DriverNeedsCleanup

        static public bool DriverNeedsCleanup
        {
            get
            {
                if (Driver.IsPartialInstall(LogCat.Driver, "DriverNeedsCleanup", ZESDAC.DRIVER_NAME))
                    return true;

                return false;
            }
        }

        #endregion DriverNeedsCleanup

        #region IsInstalled

        static public bool IsInstalled
        {
            get
            {
                bool found = Driver.IsServiceInstalled(LogCat.Driver, "IsInstalled",
                    ZESDAC.DRIVER_NAME);
                return found;
            }
        }

        #endregion IsInstalled

        /// <summary>
        /// Only checks that the packaged binary for this bitness exists in the Drivers folder. It
        /// says nothing about whether the driver is installed or loaded.
        /// </summary>
        static public bool IsMiniFilterAvailable
        {
            get
            {
                string driversDir = Path.Combine(Directories.Instance.ExecPath, "Drivers");
                string driverFile = string.Empty;

                if (OS.Is32Bit)
                {
                    driverFile = Path.Combine(driversDir, "ZESDAC.sys.x86");
                }
                else
                {
                    driverFile = Path.Combine(driversDir, "ZESDAC.sys.x64");
                }

                return File.Exists(driverFile);
            }
        }

        static public bool IsMiniFilterRunning
        {
            get
            {
                bool isRunning;

                // A failed running query is reported as not running.
                if (Driver.IsDriverRunning(LogCat.Driver, DRIVER_NAME, out isRunning) != 0)
                    return false;

                return isRunning;
            }
        }

        static public bool IsLoaded
        {
            get
            {
                // The lock keeps concurrent IsLoaded calls from querying the service at the same
                // time.
                lock (g_lock)
                {
                    bool isRunning;

                    if (Driver.IsDriverRunning(LogCat.Driver, g_driverName, out isRunning) == 0)
                        return isRunning;

                    return false;
                }
            }
        }

        /// <summary>****************************************************************************
        /// See if the ZESDAC Service is available on this system
        /// </summary>
        /// <returns>TRUE if the ZESDAC Service is available, FALSE otherwise</returns>
        static public bool IsServiceInstalled
        {
            // Any nonzero result from the service-state query, including a missing service, yields
            // false and is logged in hex at Diag level.
            get
            {
                {
                    const string DRIVER_NAME = ZESDAC.DRIVER_NAME;

                    SERVICE_STATE state;
                    int error = SCManager.ServiceState(DRIVER_NAME, out state);
                    if (error == 0)
                    {
                        return true;
                    }
                    Service.Log.Write(LogSeverity.Diag, LogCat.Driver,
                        "IsServiceInstalled: Service State: {0} failed: 0x{1:x}, proceeding to legacy driver",
                        DRIVER_NAME, error);

                    return false;
                }
            }
        }

        #region public methods

        #endregion public methods

        #region protected virtual methods

        /// <summary>
        /// Standard dispose pattern. The managed Driver object is released only when disposing is
        /// true, while the native event handles are closed on both paths. m_disposed makes later
        /// calls do nothing, which prevents closing the same handle twice because the handle fields
        /// are not cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    if (m_driver != null)
                    {
                        m_driver.Dispose();
                        m_driver = null;
                    }
                }
                if (m_hEvent != IntPtr.Zero)
                    kernel.CloseHandle(m_hEvent);
                if (m_hGUSEvent != IntPtr.Zero)
                    kernel.CloseHandle(m_hGUSEvent);
                m_disposed = true;
            }
        }

        /// <summary>
        /// Opens the device before every control call and returns m_driver.Control's code
        /// unchanged. The call is still made when Open returns false. Callers close the handle
        /// again in their finally blocks, so each control call normally runs on its own open
        /// handle.
        /// </summary>
        protected int Control(uint dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            ref Int32 lpBytesReturned)
        {
            Open();
            return m_driver.Control(dwIoControlCode,
                lpInBuffer, nInBufferSize,
                lpOutBuffer, nOutBufferSize,
                ref lpBytesReturned);
        }

        #endregion protected virtual methods

        #region IDisposable

        private bool m_disposed = false;

        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already closed the handles, so the finalizer is suppressed.
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable

        #region public methods

        /// <summary>
        /// Open device access to ZESDAC Driver, which can be used by driver and 
        /// device tiers for sending IOCTLs to the driver
        /// </summary>
        public void Open()
        {
            // A successful open also sets the process-wide InUse latch.
            if (m_driver.Open(m_deviceName))
                InUse = true;
        }

        /// <summary>
        /// Close device access to ZESDAC driver, which can be used by tiers 
        /// to clean up when they are already set to IDLE,  Cleaning these 
        /// handles ensure the driver is able to unload if required during 
        /// certain unfortunate reinstallation scenarios where the driver 
        /// may have been left loaded when it should not have 
        /// </summary>
        public void Close()
        {
            m_driver.Close();
        }

        /// <summary>
        /// Signs the input structure's payload: it marshals the whole structure and takes the bytes
        /// after the leading AUTHENTICATION block. With a 72-byte structure and a 32-byte
        /// AUTHENTICATION, for example, bytes 32 to 71 (40 bytes) are signed. This relies on
        /// AUTHENTICATION being the first field. The bytes are copied when Auth runs, so callers
        /// must set every other field before calling it, because a field changed afterwards is not
        /// covered by the result written into auth.
        /// </summary>
        void Auth(object ioctl, Type ioctlType, ref AUTHENTICATION auth)
        {
            if (string.IsNullOrEmpty(m_szGuid))
            {
                throw new Win32Exception((int)Win32ErrorCode.ERROR_INVALID_HANDLE, "ZESDAC: Driver guid is missing");
            }
            int bufSize = Marshal.SizeOf(ioctlType) - Marshal.SizeOf(typeof(AUTHENTICATION));
            byte[] buffer = new byte[bufSize];
            Conversion.UnManagedToBytes(ioctl, ioctlType,
                Marshal.SizeOf(typeof(AUTHENTICATION)), Marshal.SizeOf(ioctlType) - Marshal.SizeOf(typeof(AUTHENTICATION)),
                buffer);
            Driver.Auth(m_szGuid, buffer, 0, bufSize, Driver.SUGGESTED_WAIT_TIME, ref auth);
        }

        void AuthBuffer(byte[] buffer, int offset, int length, ref AUTHENTICATION auth)
        {
            if (string.IsNullOrEmpty(m_szGuid))
            {
                throw new Win32Exception((int)Win32ErrorCode.ERROR_INVALID_HANDLE, "ZESDAC: Driver guid is missing");
            }
            Driver.Auth(m_szGuid, buffer, offset, length, Driver.SUGGESTED_WAIT_TIME, ref auth);
        }


        public int QueryDeviceType(string deviceName, out int deviceType)
        {
            deviceType = 0;

            // Validate the Driver has the setting of the device access that is required to work
            if (!ValidateDacVersion(PORTALBE_SUPPORT_VERSION))
            {
                return HResult.E_NOTIMPL;
            }

            StartIOCtl("QueryDeviceType: " + deviceName);

            IOCTL.INPUT_QUERY_DEVICE_TYPE input = new IOCTL.INPUT_QUERY_DEVICE_TYPE();
            IOCTL.OUTPUT_QUERY_DEVICE_TYPE output = new IOCTL.OUTPUT_QUERY_DEVICE_TYPE();
            int cbInput = Marshal.SizeOf(input);
            int cbOutput = Marshal.SizeOf(output);
            int err = 1;
            byte[] outputBuffer = new byte[Marshal.SizeOf(output)];

            //********** Set Input Buffer Values ***********
            input.DeviceName = deviceName;
            Auth(input, input.GetType(), ref input.Authentication);

            // Initialize input and output pointers to unmanaged memory locations
            IntPtr inputPtr = IntPtr.Zero;
            IntPtr outputPtr = IntPtr.Zero;
            int bytesOut = 0;
            try
            {
                inputPtr = Marshal.AllocHGlobal(cbInput);
                Marshal.StructureToPtr(input, inputPtr, false);
                // Make room in unmanaged memory
                outputPtr = Marshal.AllocHGlobal(cbOutput);


                if (err == 0)
                {
                    if (bytesOut < Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DEVICE_TYPE)))
                    {
                        err = (int)Win32ErrorCode.ERROR_INVALID_DATA;
                    }
                    else
                    {
                        Conversion.IntPtrToBytes(outputPtr, bytesOut, 0,
                            Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DEVICE_TYPE)), outputBuffer);
                        output = (IOCTL.OUTPUT_QUERY_DEVICE_TYPE)Conversion.RawDataToObject(outputBuffer, typeof(IOCTL.OUTPUT_QUERY_DEVICE_TYPE));
                        deviceType = (int)output.DeviceType;
                    }
                }
            }
            finally
            {
                // Free the unmanaged memory.
                if (inputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputPtr);
                }
                if (outputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outputPtr);
                }
                Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Reads the driver's current state through a signed call with no payload fields. A nonzero
        /// control result throws ZESDACException carrying that code. The finally block still frees
        /// both buffers, closes the handle and completes the IOCTL.
        /// </summary>
        public uint CheckState()
        {
            StartIOCtl("CheckState");

            IOCTL.INPUT_CHECK_STATE input = new IOCTL.INPUT_CHECK_STATE();
            IOCTL.OUTPUT_CHECK_STATE output = new IOCTL.OUTPUT_CHECK_STATE();
            int cbInput = Marshal.SizeOf(typeof(IOCTL.INPUT_CHECK_STATE));
            int cbOutput = Marshal.SizeOf(typeof(IOCTL.OUTPUT_CHECK_STATE));

            //********** Set Input Buffer Values ***********
            Auth(input, typeof(IOCTL.INPUT_CHECK_STATE), ref input.Authentication);

            // Initialize input and output pointers to unmanaged memory locations
            IntPtr inputPtr = IntPtr.Zero;
            IntPtr outputPtr = IntPtr.Zero;
            uint state = uint.MaxValue;
            try
            {
                inputPtr = Marshal.AllocHGlobal(cbInput);
                Marshal.StructureToPtr(input, inputPtr, false);
                // Make room in unmanaged memory
                outputPtr = Marshal.AllocHGlobal(cbOutput);

                // Make I/O Control call
                int bytesOut = 0;

                // The output buffer is exactly one OUTPUT_CHECK_STATE, and its contents are read
                // straight back from unmanaged memory.
                int err = Control(IOCTL.ZESDAC_GET_DRIVER_STATE, inputPtr, cbInput, outputPtr, cbOutput, ref bytesOut);
                if (err != HResult.S_OK)
                {
                    throw new ZESDACException("CheckState.DeviceIOControl", err);
                }
                output = (IOCTL.OUTPUT_CHECK_STATE)Marshal.PtrToStructure(outputPtr, typeof(IOCTL.OUTPUT_CHECK_STATE));
                state = output.CurrentState;
            }
            finally
            {
                // Free the unmanaged memory.
                if (inputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputPtr);
                }
                if (outputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outputPtr);
                }
                Close();
                CompleteIOCtl();
            }
            return state;
        }

        /// <summary>
        /// Returns the cached version when it is nonzero. Otherwise it sends the version call and
        /// caches the result. A failed call throws before the cache is updated, so the next call
        /// tries again. A driver that reported version 0 would be queried on every call. This
        /// method does not record an IOCTL label itself: GetVersion wraps it with StartIOCtl and
        /// CompleteIOCtl, while IsRunning calls it directly.
        /// </summary>
        public uint GetVersionInternal()
        {
            if (m_driverVersion != 0)
            {
                return m_driverVersion;
            }
            IOCTL.INPUT_GET_VERSION input = new IOCTL.INPUT_GET_VERSION();
            IOCTL.OUTPUT_GET_VERSION output = new IOCTL.OUTPUT_GET_VERSION();
            int cbInput = Marshal.SizeOf(typeof(IOCTL.INPUT_GET_VERSION));
            int cbOutput = Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_VERSION));

            //********** Set Input Buffer Values ***********
            Auth(input, typeof(IOCTL.INPUT_GET_VERSION), ref input.Authentication);

            // Initialize input and output pointers to unmanaged memory locations
            IntPtr inputPtr = IntPtr.Zero;
            IntPtr outputPtr = IntPtr.Zero;
            uint version = uint.MaxValue;
            try
            {
                inputPtr = Marshal.AllocHGlobal(cbInput);
                Marshal.StructureToPtr(input, inputPtr, false);
                // Make room in unmanaged memory
                outputPtr = Marshal.AllocHGlobal(cbOutput);

                // Make I/O Control call
                int bytesOut = 0;

                int err = Control(IOCTL.ZESDAC_GET_VERSION, inputPtr, cbInput, outputPtr, cbOutput, ref bytesOut);
                if (err != HResult.S_OK)
                {
                    throw new ZESDACException("GetVersion.DeviceIOControl", err);
                }
                output = (IOCTL.OUTPUT_GET_VERSION)Marshal.PtrToStructure(outputPtr, typeof(IOCTL.OUTPUT_GET_VERSION));
                version = output.DriverVersion;
            }
            finally
            {
                // Free the unmanaged memory.
                if (inputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputPtr);
                }
                if (outputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outputPtr);
                }
                // The handle is closed here, and the finally block runs even when the control call
                // throws.
                Close();
            }
            m_driverVersion = version;
            return version;
        }

        /// <summary>
        /// reason only labels the IOCTL in the log. A cache hit returns at once without logging or
        /// contacting the driver.
        /// </summary>
        public uint GetVersion(string reason)
        {
            if (m_driverVersion != 0)
            {
                return m_driverVersion;
            }
            StartIOCtl("Version: " + reason);

            GetVersionInternal();

            CompleteIOCtl();

            return m_driverVersion;
        }
        public uint GetVersion()
        {
            return GetVersion("External");
        }


        /// <summary>
        /// Compares the driver's version, cached after the first query, against expectedVersion. A
        /// driver reporting 1600000 passes a check for 1508353, while a lower version fails and is
        /// logged at Diag level. Any exception from GetVersion propagates to the caller.
        /// </summary>
        public bool ValidateDacVersion(uint expectedVersion)
        {
            bool retVal = false;

            uint uiDACVersion = GetVersion();
            if (uiDACVersion >= expectedVersion)
                retVal = true;
            else
                Service.Log.Write(LogSeverity.Diag, this, "Unexpected DAC Version: Expected: " + expectedVersion + " Found: " + uiDACVersion);

            return retVal;
        }



        /// <summary>
        /// Sends a device name and access mask to the driver. It returns E_NOTIMPL for drivers
        /// older than PORTALBE_SUPPORT_VERSION. Otherwise it returns the control call's code
        /// directly instead of throwing, so callers must check the result themselves.
        /// </summary>
        public int SetDacDeviceAccess(string deviceName, uint accessMask)
        {
            // Validate the Driver has the setting of the device access that is required to work
            if (!ValidateDacVersion(PORTALBE_SUPPORT_VERSION))
            {
                return HResult.E_NOTIMPL;
            }


            StartIOCtl("SetDeviceAccess: " + deviceName);

            IOCTL.ZESDAC_INPUT_SET_DEVICE_ACCESS input = new IOCTL.ZESDAC_INPUT_SET_DEVICE_ACCESS();
            
            int cbInput = Marshal.SizeOf(typeof(IOCTL.ZESDAC_INPUT_SET_DEVICE_ACCESS));



            //********** Set Input Buffer Values ***********
            input.DeviceName = deviceName;
            input.HDCAccessMask = accessMask;
            Auth(input, typeof(IOCTL.ZESDAC_INPUT_SET_DEVICE_ACCESS), ref input.Authentication);


            // Initialize input and output pointers to unmanaged memory locations
            IntPtr inputPtr = IntPtr.Zero;
            int err;
            try
            {
                inputPtr = Marshal.AllocHGlobal(cbInput);
                Marshal.StructureToPtr(input, inputPtr, false);

                // Make I/O Control call
                int bytesOut = 0;

                // This call has no output buffer: a null pointer with size 0 is passed.
                err = Control(IOCTL.ZESDAC_SET_DEVICE_ACCESS, inputPtr, cbInput, IntPtr.Zero, 0, ref bytesOut);
            }
            finally
            {
                // Free the unmanaged memory.
                if (inputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputPtr);
                }
                Close();

                CompleteIOCtl();
            }
            return err;



        }




        /// <summary>
        /// Does nothing for drivers older than PORTALBE_SUPPORT_VERSION. Otherwise it creates the
        /// event once and hands its handle to the driver through a signed call. The outer try makes
        /// sure CompleteIOCtl runs even when event creation or the control call throws.
        /// </summary>
        public void RegisterForEvents()
        {
            // Validate the Driver has the setting of the device access that is required to work
            if (!ValidateDacVersion(PORTALBE_SUPPORT_VERSION))
            {
                return;
            }
            try
            {
                StartIOCtl("RegisterForEvents");

                if (m_hEvent == IntPtr.Zero)
                {
                    // Arguments are default security, auto-reset, initially non-signaled and
                    // unnamed. Because it is auto-reset, a successful wait in WaitForReportEvent
                    // consumes the signal. The handle is kept and reused if registration is
                    // repeated.
                    m_hEvent = kernel.CreateEvent(IntPtr.Zero, false, false, null);
                    if (m_hEvent == IntPtr.Zero)
                    {
                        throw new ZESDACException("RegisterForEvents.CreateEvent",
                            Marshal.GetLastWin32Error());
                    }
                }

                IOCTL.ZESDAC_REGISTER_EVENT input = new IOCTL.ZESDAC_REGISTER_EVENT();
                int cbInput = Marshal.SizeOf(typeof(IOCTL.ZESDAC_REGISTER_EVENT));
                // The driver receives the raw handle value, so the handle must stay open for as
                // long as the driver may signal it.
                input.hEventHandle = m_hEvent;
                input.DesiredReports = 16;
                Auth(input, typeof(IOCTL.ZESDAC_REGISTER_EVENT), ref input.Authentication);

                // Initialize input and output pointers to unmanaged memory locations
                IntPtr inputPtr = IntPtr.Zero;
                try
                {
                    inputPtr = Marshal.AllocHGlobal(cbInput);
                    Marshal.StructureToPtr(input, inputPtr, false);

                    // Make I/O Control call
                    int bytesOut = 0;
                    int err = Control(IOCTL.ZESDAC_REGISTEREVENT, inputPtr, cbInput, IntPtr.Zero, 0, ref bytesOut);
                    if (err != HResult.S_OK)
                    {
                        throw new ZESDACException("ZESDAC_RegisterForEvents.DeviceIOControl", err);
                    }
                }
                finally
                {
                    // Free the unmanaged memory.
                    if (inputPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(inputPtr);
                    }

                    Close();
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Removes the driver's event registration through a signed call. It returns E_NOTIMPL for
        /// older drivers and throws ZESDACException on any nonzero result, so a normal return
        /// carries S_OK. The event handle itself stays open until Dispose.
        /// </summary>
        public int DeRegisterForEvents()
        {
            // This default is overwritten by the control call on every path that reaches the
            // return below.
            int err = (int)Win32ErrorCode.ERROR_NOT_SUPPORTED;
            // Validate the Driver has the setting of the device access that is required to work
            if (!ValidateDacVersion(PORTALBE_SUPPORT_VERSION))
            {
                return HResult.E_NOTIMPL;
            }

            StartIOCtl("DeRegisterForEvents");

            IOCTL.ZESDAC_DEREGISTER_EVENT input = new IOCTL.ZESDAC_DEREGISTER_EVENT();
            int cbInput = Marshal.SizeOf(typeof(IOCTL.ZESDAC_DEREGISTER_EVENT));
            Auth(input, typeof(IOCTL.ZESDAC_DEREGISTER_EVENT), ref input.Authentication);


            // Initialize input and output pointers to unmanaged memory locations
            IntPtr inputPtr = IntPtr.Zero;
            try
            {
                inputPtr = Marshal.AllocHGlobal(cbInput);
                Marshal.StructureToPtr(input, inputPtr, false);

                // Make I/O Control call
                int bytesOut = 0;
                err = Control(IOCTL.ZESDAC_DEREGISTEREVENT, inputPtr, cbInput, IntPtr.Zero, 0, ref bytesOut);
                if (err != HResult.S_OK)
                {
                    throw new ZESDACException("ZESDAC_DeRegisterForEvents.DeviceIOControl", err);
                }
            }
            finally
            {
                // Free the unmanaged memory.
                if (inputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputPtr);
                }
                Close();

                CompleteIOCtl();
            }
            return err;
        }


        public void SetReporting(uint reports)
        {
            StartIOCtl("SetReporting");

            IOCTL.SET_REPORTING input = new IOCTL.SET_REPORTING();
            int cbInput = Marshal.SizeOf(typeof(IOCTL.SET_REPORTING));
            input.DesiredReports = reports;
            Auth(input, typeof(IOCTL.SET_REPORTING), ref input.Authentication);


            // Initialize input and output pointers to unmanaged memory locations
            IntPtr inputPtr = IntPtr.Zero;
            try
            {
                inputPtr = Marshal.AllocHGlobal(cbInput);
                Marshal.StructureToPtr(input, inputPtr, false);

                int err = 0;
                if (err != HResult.S_OK)
                {
                    throw new ZESDACException("SetReporting.DeviceIOControl", err);
                }
            }
            finally
            {
                // Free the unmanaged memory.
                if (inputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputPtr);
                }
                Close();
                CompleteIOCtl();
            }
        }


        /// <summary>
        /// Fetches one batch of up to MAX_REPORT_EVENTS reports and passes each one to handler.
        /// moreCount starts at 1 and is replaced by the driver's count of reports still queued. The
        /// output buffer holds an OUTPUT_ZESDAC_GET_EVENT_VA header followed by fixed-size records,
        /// each made of a ZESDAC_REPORTING_EVENT_VA header plus eventSize payload bytes. The device
        /// handle is left open, and HandleEvents closes it after its loop.
        /// </summary>
        private void GetReportEvent_VA(uint version,
            IZESDACReportEvent handler, out int processCount, out ulong moreCount)
        {
            moreCount = 1;  //assume the worst
            processCount = 0;
            // Validate the Driver has the setting of the device access that is required to work
            if (!ValidateDacVersion(PORTALBE_SUPPORT_VERSION))
            {
                moreCount = 0;
                return;
            }

            StartIOCtl("GetZESDAC_ReportEvent_VA");

            IOCTL.INPUT_ZESDAC_GET_EVENT_VA input = new IOCTL.INPUT_ZESDAC_GET_EVENT_VA();
            IOCTL.OUTPUT_ZESDAC_GET_EVENT_VA output = new IOCTL.OUTPUT_ZESDAC_GET_EVENT_VA();
            int cbInput = Marshal.SizeOf(typeof(IOCTL.INPUT_ZESDAC_GET_EVENT_VA));

            moreCount = 1;  //assume the worst
            processCount = 0;
            uint eventSize = (uint)IOCTL.ZESDAC_MaxReportEventSize_VA();
            int maxReportBufSize = Marshal.SizeOf(typeof(IOCTL.ZESDAC_REPORTING_EVENT_VA));
            // Every record takes the same space whatever its type. With a 16-byte output header,
            // 80-byte record headers and 600-byte payloads, record i starts at 16 + i*680, and 40
            // records need 27216 bytes.
            int maxReportSize = maxReportBufSize + (int)eventSize;
            int cbOutput = Marshal.SizeOf(typeof(IOCTL.OUTPUT_ZESDAC_GET_EVENT_VA));
            int outputMaxSize = (maxReportSize * MAX_REPORT_EVENTS) +
                Marshal.SizeOf(typeof(IOCTL.OUTPUT_ZESDAC_GET_EVENT_VA));

            byte[] outputBuffer = new byte[cbOutput];
            byte[] maxReportBuffer = new byte[maxReportBufSize];
            byte[] maxSizeBuffer = new byte[eventSize];

            input.ReturnMaxEvents = (uint)MAX_REPORT_EVENTS;
            Auth(input, typeof(IOCTL.INPUT_ZESDAC_GET_EVENT_VA), ref input.Authentication);

            // Initialize input and output pointers to unmanaged memory locations
            IntPtr inputPtr = IntPtr.Zero;
            IntPtr outputPtr = IntPtr.Zero;

            try
            {
                inputPtr = Marshal.AllocHGlobal(cbInput);
                Marshal.StructureToPtr(input, inputPtr, false);
                int bytesOut = 0;
                outputPtr = Marshal.AllocHGlobal(outputMaxSize);

                int err = Control(IOCTL.ZESDAC_GET_EVENT, inputPtr, cbInput,
                    outputPtr, outputMaxSize, ref bytesOut);

                if (err != HResult.S_OK)
                {
                    CompleteIOCtl();
                    // These two codes are treated as an empty queue: moreCount becomes 0 so the
                    // caller stops looping, and QueueMaintance(0, 0) still runs.
                    if ((err == (int)Win32ErrorCode.ERROR_NOT_FOUND) ||
                        (err == (int)Win32ErrorCode.ERROR_INTERNAL_ERROR))
                    {
                        moreCount = 0;  //no call back
                        // but call queue maintance so will call discardqueue
                        handler.QueueMaintance(0, 0);
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Driver,
                            "Driver returned error code: " + err);

                        Driver.AddIOCtlToSummary(m_driver, string.Format("ZESDAC ReportEvent: Control Error {0:x}", err),
                            DateTime.Now, DateTime.Now);

                        // This exception is caught by the outer catch below and only logged, so it
                        // never leaves the method. moreCount is set to 0 so the caller stops looping.
                        moreCount = 0;
                        throw new ZESDACException("ZESDAC GetReportEvent_VA.DeviceIOControl",
                           err);
                    }
                }
                else
                {
                    try
                    {
                        CompleteIOCtl();

                        Conversion.IntPtrToBytes(outputPtr, bytesOut, 0,
                            cbOutput, outputBuffer);
                        output = (IOCTL.OUTPUT_ZESDAC_GET_EVENT_VA)Conversion.RawDataToObject(outputBuffer, typeof(IOCTL.OUTPUT_ZESDAC_GET_EVENT_VA));
                        // This value decides whether HandleEvents asks for another batch.
                        moreCount = output.ReportsStillInQue;
                        handler.QueueMaintance(output.ReportsReturned, output.ReportsStillInQue);
                        // Records start right after the fixed output header.
                        int position = cbOutput;
                        for (int i = 0; i < output.ReportsReturned; i++)
                        {
                            // Parsing stops at the first record that would run past the returned
                            // bytes. For example, with bytesOut 1000, 16 header bytes and 680-byte
                            // records, record 0 fits but record 1 at position 696 does not. The
                            // handler then gets the offending index and position.
                            if (bytesOut - position < maxReportSize)
                            {
                                handler.Error(outputPtr, bytesOut, i, position,
                                    string.Format("ZESDAC Parsing mis-match, expected: {0} left",
                                    maxReportSize),
                                    (int)Win32ErrorCode.ERROR_INVALID_DATA);
                                break;
                            }
                            Conversion.IntPtrToBytes(outputPtr, bytesOut, position,
                                maxReportBufSize, maxReportBuffer);
                            // The record header supplies the event type, device name, device type
                            // and queue time for the dispatch below.
                            IOCTL.ZESDAC_REPORTING_EVENT_VA header = (IOCTL.ZESDAC_REPORTING_EVENT_VA)Conversion.RawDataToObject(maxReportBuffer, typeof(IOCTL.ZESDAC_REPORTING_EVENT_VA));
                            position += maxReportBufSize;
                            // The payload bytes go into maxSizeBuffer, which is reused for every
                            // record, so the handler must not keep the array after the call
                            // returns.
                            Conversion.IntPtrToBytes(outputPtr, bytesOut, position,
                                (int)eventSize, maxSizeBuffer);

                            position += (int)eventSize;

                            CompleteIOCtl();
                            GetReportHandle_VA(handler, i, output.ReportsReturned, header, maxSizeBuffer, (int)eventSize);
                            processCount++;
                        }
                    }
                    catch (Exception parseException)
                    {
                        // Parsing and handler exceptions are logged here, and the remaining
                        // records of the batch are skipped.
                        Service.Log.Write(LogSeverity.Error, LogCat.Driver,
                            "Unknown Exception 1 occurred calling DAC: " +
                            parseException);
                        Service.Log.Write(LogSeverity.Error, LogCat.Driver,
                            "StackTrace: " + parseException.StackTrace);
                    }
                }
            }
            catch (Exception genericException)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Driver,
                    "Unknown Exception 2 occurred calling DAC: " +
                    genericException);
                Service.Log.Write(LogSeverity.Error, LogCat.Driver,
                    "StackTrace: " + genericException.StackTrace);
            }
            finally
            {
                // Free the unmanaged memory.
                if (inputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputPtr);
                }
                if (outputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outputPtr);
                }

                // The IOCTL is completed here only if m_driver still reports a current IOCTL name,
                // so a path that already completed it does not complete it a second time.
                if (!string.IsNullOrEmpty(m_driver.CurIOCtl))
                {
                    CompleteIOCtl();
                }
            }
        }

        /// <summary>
        /// Turns one raw record into a handler call based on its event type and adds a timing entry
        /// to m_driver's IOCTL summary. position and maxPosition are the record index and the count
        /// returned in the batch.
        /// </summary>
        private void GetReportHandle_VA(IZESDACReportEvent handler, int position, int maxPosition,
            IOCTL.ZESDAC_REPORTING_EVENT_VA header, byte[] rptBuffer, int rptBufSize)
        {
            DateTime startProcessTime = DateTime.Now;
            // QuedTime is a FILETIME, converted here as UTC.
            DateTime queuedTime = DateTime.FromFileTimeUtc(header.QuedTime);

            string szDeviceName = header.DeviceName;
            int deviceType = (int)header.DeviceType;
            uint eventType = header.EventType;
            switch (eventType)
            {
                // Each of these single-bit type values carries the same add/remove device
                // structure, so they share one parsing path.
                case 1:
                case 2:
                case 4:
                case 8:
                case 16:
                case 32:
                case 64:
                    {
                        int bufSize = Marshal.SizeOf(typeof(IOCTL.ZESDAC_REPORT_ADD_REMOVE_DEVICE_EVENT));
                        // A payload smaller than the add/remove structure goes to handler.Unknown
                        // with ERROR_INVALID_DATA and is not parsed.
                        if (rptBufSize < bufSize)
                        {
                            handler.Unknown((uint)eventType, queuedTime, deviceType, szDeviceName, rptBuffer, rptBufSize,
                                "ZESDAC_AddRemoveDevice: return size insufficient",
                                (int)Win32ErrorCode.ERROR_INVALID_DATA);
                        }
                        else
                        {
                            IOCTL.ZESDAC_REPORT_ADD_REMOVE_DEVICE_EVENT rpt = 
                                (IOCTL.ZESDAC_REPORT_ADD_REMOVE_DEVICE_EVENT)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.ZESDAC_REPORT_ADD_REMOVE_DEVICE_EVENT));
                            // ToCurrent builds the handler's event type from the raw record. The
                            // device type and queue time come from the record header, not from the
                            // payload.
                            ZESDAC_AddRemoveDeviceEvent currentHeader = rpt.ToCurrent();
                            currentHeader.QueuedTime = queuedTime;
                            currentHeader.DeviceType = deviceType;
                            currentHeader.CurrentHDCAccess = rpt.CurrentHDCAccess;
                            currentHeader.DeviceClassGUID = rpt.DeviceClassGUID;
                            currentHeader.DeviceClassName = rpt.DeviceClassName;
                            currentHeader.DeviceFriendlyName = rpt.DeviceFriendlyName;
                            handler.ZESDAC_AddRemoveDeviceEvent(currentHeader, szDeviceName);
                            Driver.AddIOCtlToSummary(m_driver, "ZESDAC ReportEvent: ZESDAC_AddRemoveDevice",
                            startProcessTime, DateTime.Now);
                        }
                        break;
                    }
                // Event type 1536 carries a queue-timeout payload. Its two FILETIME fields are
                // converted as UTC, like the header's queue time.
                case 1536:
                    {
                        IOCTL.EVENT_QUEUE_TIMEOUT_EVENT evtQT =
                            (IOCTL.EVENT_QUEUE_TIMEOUT_EVENT)Conversion.RawDataToObject(rptBuffer,
                                typeof(IOCTL.EVENT_QUEUE_TIMEOUT_EVENT)); 
                        handler.QueueTimeout(queuedTime, 
                            evtQT.EventsDropped, DateTime.FromFileTimeUtc(evtQT.OldestEventOnQueueTime),
                            DateTime.FromFileTimeUtc(evtQT.QueueTimeoutTime));
                        Driver.AddIOCtlToSummary(m_driver, "ZESDAC ReportEvent: Queue Timeout",
                            startProcessTime, DateTime.Now);
                        break;
                    }
                default:
                    // Unrecognized types still reach the handler, with their raw payload and an
                    // error code of 0.
                    handler.Unknown(header.EventType, queuedTime, deviceType, szDeviceName, rptBuffer, rptBufSize,
                        "ZESDAC VA: unsupported type",
                        0);
                    Driver.AddIOCtlToSummary(m_driver, "ZESDAC ReportEvent: Unknown",
                        startProcessTime, DateTime.Now);
                    break;
            }
        }

        /// <summary>
        /// timeout is in milliseconds. Only a return of 0, meaning the event was signaled, gives
        /// true; a timeout, an abandoned wait or a failure all give false. The event is auto-reset,
        /// so a true result consumes the signal.
        /// </summary>
        public bool WaitForReportEvent(int timeout)
        {
            int retVal = kernel.WaitForSingleObjectEx(m_hEvent, timeout, false);

            if (retVal == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fetches batches until at least maxEvents reports have been counted or the driver reports
        /// an empty queue. The GetVersion call caches the driver version for the version checks
        /// made by each batch. The device handle that the batches leave open is closed once at the
        /// end.
        /// </summary>
        public void HandleEvents(IZESDACReportEvent handler, int maxEvents)
        {
            uint version = GetVersion("HandleEvents");

            ulong moreCount = 0;
            int processCount = 0;
            int currentCount = 0;
            do
            {
                GetReportEvent_VA(version, handler, out processCount, out moreCount);
                currentCount += processCount;
            } while ((currentCount < maxEvents) && (moreCount > 0));

            m_driver.Close();
        }

        #endregion public methods

        #endregion overrides
    }
}
