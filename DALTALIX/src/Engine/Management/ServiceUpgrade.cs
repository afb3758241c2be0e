/*
 * During an upgrade, moves secure-store files out of a shared folder under the Windows drivers
 * directory into separate service, ZID and common stores, then splits the legacy tagged-data file
 * into service and interface files. UpgradeStore runs the steps in a fixed order. The service and
 * ZID upgrades copy their files first, because the common-store upgrade later deletes the old
 * folder recursively. Each step checks a persisted upgrade version, so it copies files at most
 * once (the common store again after a copy that threw). Before copying, each step adds
 * file-filter allow rules under a shared tag so this process can reach the old folder, and the
 * tagged-data step clears those rules in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DALTALIX.Collections.Generic;
using DALTALIX.DriverIO.FileSystem;
using DALTALIX.Log;
using DALTALIX.Store;
using DALTALIX.Volumes;

namespace DALTALIX.Engine.Management
{
    /// <summary>
    /// Reports itself to the logging service through the ILogSource members, which return fixed
    /// values: the Update category, with General as the second category, at Internal sensitivity.
    /// </summary>
    public class ServiceUpgrade : ILogSource
    {
        private const string COMPONENT_NAME = "Service Upgrade";
        public string ObjectName
        {
            get
            {
                return COMPONENT_NAME;
            }
        }

        public DALTALIXFeature Feature
        {
            get
            {
                return DALTALIXFeature.DALTALIXFeature_SecureStore;
            }
        }

        public Log.LogCat LCat
        {
            get
            {
                return Log.LogCat.Update;
            }
        }

        public Log.LogCat LCat2
        {
            get
            {
                return Log.LogCat.General;
            }
        }
        public eSensitivity Sensitivity
        {
            get
            {
                return eSensitivity.Internal;
            }
        }

        /// <summary>
        /// Owners whose tagged-data items go to the service file during the split; items with any
        /// other owner go to the interface file.
        /// </summary>
        List<string> ServiceTOwners = new List<string> { "ZESM", "ReportUploaderOwner",
        "SES"};

        /// <summary>
        /// Returns whether the common store must be reloaded. As shown, UpgradeServiceStore and
        /// UpgradeZIDStore always return true, so the common upgrade always runs and the result is
        /// always true.
        /// </summary>
        public bool UpgradeStore()
        {
            bool wroteCommonStore = false;
            Service.Log.Write(LogSeverity.Trace, this, "Upgrade Secure Store called.");
            // Service and ZID files must be copied before UpgradeCommonStore runs, because that
            // method removes the old folder once its version is 1.
            if (UpgradeServiceStore())
            {
                if (UpgradeZIDStore())
                    wroteCommonStore = UpgradeCommonStore();
            }
            // The tagged-data split reads from the service store, so it needs the service upgrade
            // above to have finished first.
            if (wroteCommonStore)
                UpgradeTaggedDataStore();
            return wroteCommonStore;//if true reload common store
        }

        /// <summary>
        /// Copies every file in the old common store except those with service (ENC) or ZID
        /// extensions to a new hidden system folder at the system drive root. Unless copying threw,
        /// it then removes the old store and deletes the old folder. It always returns true.
        /// </summary>
        bool UpgradeCommonStore()
        {
            byte[] encStoreData = null;
            bool copyFailed = false;
            Service.Log.Write(LogSeverity.Trace, this, "Upgrade Common Store called.");
            // A version below 1 means the common store has not yet been moved; 1 or more skips the
            // copy and goes straight to removing any leftover folder.
            int commonStoreVersion = CommonStore.UpgradeVersion();
            if (commonStoreVersion < 1)
            {
                if (commonStoreVersion < 1)
                {
                    // This is the shared legacy location that all three upgrade methods read from.
                    string oldStore = Path.Combine(Path.Combine(Directories.Instance.WindowsPath,
                                "System32\\drivers"), "{4bb8218c-aebf-4113-882f-b10ae15c8218}");
                    // If the old folder is missing (for example on a fresh install), nothing is
                    // copied, but the version is still set to 1 below.
                    if (Directory.Exists(oldStore))
                    {
                        //make sure we have access to the store
                        EnsureStoreAccess(ServiceStore.AccessTag1, oldStore);
                        try
                        {
                            int processed = 0, failed = 0, ignored = 0;
                            // The new folder keeps the old folder name but sits at the root of the
                            // system drive, so a system directory of C:\Windows\system32 gives C:\
                            // plus that name.
                            string newCommonStorePath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "{4bb8218c-aebf-4113-882f-b10ae15c8218}");
                            Helper.MakeDirectory(newCommonStorePath);

                            //hide and make system folder
                            DirectoryInfo di = new DirectoryInfo(newCommonStorePath);
                            // The two flags are OR'd onto the existing attributes, so any
                            // attributes the folder already has are kept.
                            di.Attributes = di.Attributes | FileAttributes.Hidden | FileAttributes.System;

                            //clear set for common store
                            FSFD.ClearRegStorePath();//do not allow changing common path until finished converting
                            // The registered common path is emptied before cStore is opened with
                            // an empty path, so the registry value and the filter's stored path no
                            // longer point anywhere during the copy.
                            RegistryMonitorValues.Instance.CommonStorePath = string.Empty;
                            using (CommonStore cStore = new CommonStore("Upgrade Common Store", false, true, ""))
                            {
                                try
                                {
                                    //if not store or any files, move them over
                                    string[] files;
                                    // The list holds names with extensions. The ENC and ZID checks
                                    // below rely on those extensions to leave out files the other
                                    // two upgrades handle.
                                    cStore.List(out files);
                                    Service.Log.Write(LogSeverity.Trace, this, "Upgrading {0} Common Secure Store files. ", (files != null) ? files.Length : 0);
                                    if (files != null && files.Length > 0)
                                    {
                                        //create new store
                                        using (CommonStore newStore = new CommonStore("Upgrading Common Store to new place", true, false, newCommonStorePath))
                                        {
                                            foreach (string f in files)
                                            {
                                                // The checks are case-insensitive suffix matches on
                                                // the extension. "a.enc" and "b.Zid" are skipped,
                                                // while a name with no extension gets an empty
                                                // string and is copied.
                                                string ext = Path.GetExtension(f);
                                                if (ext.EndsWith("ENC", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    Service.Log.Write(LogSeverity.Trace, this, "Skipping Service file: {0} for Common Store", f);
                                                    ignored++;
                                                    continue;
                                                }

                                                if (ext.EndsWith("ZID", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    Service.Log.Write(LogSeverity.Trace, this, "Skipping ZID file: {0} for Common Store", f);
                                                    ignored++;
                                                    continue;
                                                }

                                                Service.Log.Write(LogSeverity.Trace, this, "Copying file: {0} for Common Store", f);
                                                // encStoreData is passed by ref and reused for every
                                                // file. A non-zero return from ReadFile or WriteFile
                                                // counts as a failure, and the loop moves on to the
                                                // next file.
                                                if (cStore.ReadFile(f, out encStoreData) == 0)
                                                {
                                                    if (newStore.WriteFile(f, encStoreData) == 0)
                                                        processed++;
                                                    else
                                                    {
                                                        failed++;
                                                        Service.Log.Write(LogSeverity.Trace, this, "Failed to write file: '{0}' to Common Store during upgrade", f);
                                                    }
                                                }
                                                else
                                                {
                                                    failed++;
                                                    Service.Log.Write(LogSeverity.Trace, this, "Failed to read file: {0} during Common Store upgrade", f);
                                                }
                                            }
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    // An exception here ends the whole loop, so files after the
                                    // failing one are neither copied nor counted.
                                    Service.Log.Write(LogSeverity.Trace, this, ex, "Driver Store failed upgrade Copy Files: ");
                                    copyFailed = true;
                                }
                                // Unless an exception cut the loop short, processed, failed and
                                // ignored add up to the number of listed files.
                                Service.Log.Write(LogSeverity.Trace, this, "Common Store upgraded, moved {0} files, with {1} errors, ignored {2} files", processed, failed, ignored);
                            }
                        }
                        catch (Exception ex)
                        {
                            Service.Log.Write(LogSeverity.Trace, this, ex, "Driver Store failed upgrade: ");
                            copyFailed = true;
                        }
                        // This is skipped when copying threw, so the old store stays for a later
                        // run. Otherwise the old store is removed whatever the copy results were.
                        if (!copyFailed)
                        using (FSFD fsfd = new FSFD("upgrade"))
                        {
                            try
                            {
                                fsfd.StoreDeleteAll(true);//removes old store name and key
                            }
                            catch (Exception ex)
                            {
                                Service.Log.Write(LogSeverity.Trace, this, ex, "Failed to remove old store: ");
                            }
                        }

                    }
                    //mark as done unless copying threw, so the old store is kept for a later run
                    if (!copyFailed)
                    {
                        CommonStore.WriteUpgradeVersion(1);
                        // Setting the local value lets the cleanup block below delete the old folder
                        // in this same run, right after the copy.
                        commonStoreVersion = 1;
                    }
                }
            }
            //cleanup old path if store version is right, but old path still there
            if (commonStoreVersion >= 1)
            {
                // Also reached on later runs when the version was already 1 but an earlier delete
                // left the folder behind.
                string oldStore = Path.Combine(Path.Combine(Directories.Instance.WindowsPath,
                            "System32\\drivers"), "{4bb8218c-aebf-4113-882f-b10ae15c8218}");
                //cleanup old common store path again if exists
                if (Directory.Exists(oldStore))
                {

                    try
                    {
                        // Deletes recursively, including any service or ZID files still there,
                        // which is why the other two upgrades must run before this method.
                        Directory.Delete(oldStore, true);
                        Service.Log.Write(LogSeverity.Trace, this, "Common Store already upgraded: attempting to delete old path again. {0}", oldStore);
                    }
                    catch (Exception ex)
                    {
                        Service.Log.Write(LogSeverity.Error, this, ex, "Failed remove old store path for driver store");
                    }
                }
            }
            // Callers treat true as a signal to reload the common store from its new location.
            return true;//caller must reload common store so it loads in new path if needed
        }

        /// <summary>
        /// Copies encrypted service files (ENC extension) from the old folder into a new
        /// ServiceStore. It skips the store's own key files and anything unencrypted, and as shown
        /// it always returns true.
        /// </summary>
        bool UpgradeServiceStore()
        {
            Service.Log.Write(LogSeverity.Trace, this, "Upgrade Service Store called.");
            byte[] encStoreData = null;
            int result;
            // Below 1 means not yet upgraded. After a run the version is 1 whether or not files
            // were copied, so this method copies at most once.
            int serviceStoreVersion = ServiceStore.UpgradeVersion();
            if (serviceStoreVersion < 1)
            {
                if (serviceStoreVersion < 1)
                {
                    string oldStore = Path.Combine(Path.Combine(Directories.Instance.WindowsPath, "System32\\drivers"), "{4bb8218c-aebf-4113-882f-b10ae15c8218}");
                    if (Directory.Exists(oldStore))
                    {
                        //make sure we have access to the store
                        EnsureStoreAccess(ServiceStore.AccessTag1, oldStore);

                        string serviceStore = Directories.Instance.GetStoreFilePath("Service", false);
                        Service.Log.Write(LogSeverity.Trace, this, "Upgrading Service Store from: '{0}' to '{1}'", oldStore, serviceStore);
                        int processed = 0, failed = 0, ignored = 0;
                        // The old store is opened with the flags (false, true) and the new one
                        // with (true, false). Both are disposed by their using blocks before the
                        // version is written.
                        using (ServiceStore sStore = new ServiceStore("Upgrade Service Store", false, true))
                        {
                            //if not store or any files, move them over
                            string[] files;
                            sStore.List(out files);
                            Service.Log.Write(LogSeverity.Trace, this, "Upgrading {0} Service Secure Store files. ", (files != null) ? files.Length : 0);
                            if (files != null && files.Length > 0)
                            {
                                //create new store
                                using (ServiceStore newStore = new ServiceStore("Copying old store to new files", true, false))
                                {
                                    // Each ENC file is copied by its name without extension, using
                                    // encrypted read and write. Any other extension is counted as
                                    // ignored.
                                    foreach (string f in files)
                                    {
                                        if (Path.GetExtension(f).EndsWith("ENC", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            string fName = Path.GetFileNameWithoutExtension(f);
                                            // The store's key files, named StoreKeyName or
                                            // StoreKeyName plus "2" and compared
                                            // case-insensitively, are not copied. For a key name
                                            // "K", both "K.enc" and "k2.ENC" are skipped.
                                            if (string.Compare(newStore.StoreKeyName, fName, true) == 0 ||
                                                    string.Compare(newStore.StoreKeyName + "2",
                                                    fName, true) == 0)
                                            {
                                                Service.Log.Write(LogSeverity.Trace, this, "Skipping key file: '{0}' for Service Store", f);
                                                ignored++;
                                                continue;
                                            }

                                            Service.Log.Write(LogSeverity.Trace, this, "Copying file: {0} for Service Store", f);
                                            // A non-zero result is a failure code. It is logged in
                                            // hex and counted as failed, and the file is not
                                            // written.
                                            result = sStore.ReadEncryptedFile(fName, ref encStoreData);

                                            if (result == 0)
                                            {
                                                // Writing under the same base name keeps each item
                                                // addressable by the name the old store used.
                                                result = newStore.WriteEncryptedFile(fName, encStoreData);
                                                if (result != 0)
                                                {
                                                    failed++;
                                                    Service.Log.Write(LogSeverity.Trace, this, "Failed write file: '{0}' to Service Store during upgrade, 0x{1:x}", f, result);
                                                }
                                                else
                                                    processed++;
                                            }
                                            else
                                            {
                                                failed++;
                                                Service.Log.Write(LogSeverity.Trace, this, "Failed to read encyrpted file: '{0}' during upgrade, 0x{1:x}", f, result);
                                            }
                                        }
                                        else
                                        {
                                            ignored++;
                                            Service.Log.Write(LogSeverity.Trace, this, "Skipping common file: '{0}' for Service Store", f);
                                        }
                                    }

                                    //remove config file for now (causes problems if it stays..)
                                    if (newStore.EncryptedFileExists("ConfigStore.xml") == 0)
                                    {
                                        // EncryptedFileExists returns 0 when the file is present,
                                        // so a config file that was just copied is deleted from
                                        // the new store again.
                                        Service.Log.Write(LogSeverity.Trace, this, "Remove config store over instead of upgrading");
                                        newStore.DeleteEncyrptedFile("ConfigStore.xml");
                                    }
                                }
                            }
                            // An exception thrown here is not caught in this method. It skips the
                            // version write and goes to the caller.
                            Service.Log.Write(LogSeverity.Trace, this, "Service Store upgrade complete, moved {0} files, with {1} errors, ignored {2} files", processed, failed, ignored);
                        }
                    }
                    //mark as done no matter what, to not lose data on old store if upgrade failed
                    ServiceStore.WriteUpgradeVersion(1);
                }
            }
            return true;
        }

        /// <summary>
        /// Moves encrypted ZID files from the old folder into a ZIDStore opened with the "ENC"
        /// suffix, so their data is written by the new store under its own format. As shown, it
        /// always returns true.
        /// </summary>
        bool UpgradeZIDStore()
        {
            Service.Log.Write(LogSeverity.Trace, this, "Upgrade ZID Store called.");
            byte[] encStoreData = null;
            int result;

            //determine if need to run by store version
            int ztoreVersion = ZIDStore.UpgradeVersion();
            // The same at-most-once version gate as the service upgrade: the version is written as
            // 1 even when the old folder does not exist.
            if (ztoreVersion < 1)
            {
                if (ztoreVersion < 1)
                {
                    string oldStore = Path.Combine(Path.Combine(Service.Directories.WindowsPath, "System32\\drivers"), "{4bb8218c-aebf-4113-882f-b10ae15c8218}");
                    if (Directory.Exists(oldStore))
                    {
                        //make sure we have access to the store
                        EnsureStoreAccess(ServiceStore.AccessTag1, oldStore);

                        Service.Log.Write(LogSeverity.Trace, this, "Upgrading ZID store to new format and location");
                        // The source store is opened with the "ZID" suffix so it can read the old
                        // files; the target uses "ENC".
                        using (ZIDStore oZIDStore = new ZIDStore("Upgrade ZID Store", false, true, "ZID"))
                        {
                            int processed = 0, failed = 0, ignored = 0;
                            //if not store or any files, move them over
                            string[] files;
                            oZIDStore.List(out files);
                            Service.Log.Write(LogSeverity.Trace, this, "Upgrading {0} ZID Secure Store files. ", (files != null) ? files.Length : 0);
                            if (files != null && files.Length > 0)
                            {
                                //create new store
                                using (ZIDStore newStore = new ZIDStore("Copying old store to new files", true, false, "ENC"))
                                {
                                    // Unlike the common-store copy, each file has its own try. An
                                    // exception skips only that file, and that file is added to
                                    // none of the counters.
                                    foreach (string f in files)
                                    {
                                        try
                                        {
                                            // Only files whose extension ends in ZID, in any case,
                                            // are copied. Key files named StoreKeyName or
                                            // StoreKeyName plus "2" are skipped, the same as in
                                            // the service upgrade.
                                            if (Path.GetExtension(f).EndsWith("ZID", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                string fName = Path.GetFileNameWithoutExtension(f);
                                                if (string.Compare(newStore.StoreKeyName, fName, true) == 0 ||
                                                    string.Compare(newStore.StoreKeyName + "2",
                                                    fName, true) == 0)
                                                {
                                                    Service.Log.Write(LogSeverity.Trace, this, "Skipping key file: '{0}' for ZID Store", f);
                                                    ignored++;
                                                    continue;
                                                }

                                                Service.Log.Write(LogSeverity.Trace, this, "Copying file: {0} for ZID Store", f);
                                                // Reads by base name without extension. A non-zero
                                                // result is counted as failed and logged in hex, and
                                                // nothing is written.
                                                result = oZIDStore.ReadEncryptedFile(fName, ref encStoreData);

                                                if (result == 0)
                                                {
                                                    result = newStore.WriteEncryptedFile(fName, encStoreData);
                                                    if (result != 0)
                                                    {
                                                        failed++;
                                                        Service.Log.Write(LogSeverity.Trace, this, "Failed to write file: '{0}' to ZID Store during upgrade, 0x{1:x}", f, result);
                                                    }
                                                    else
                                                        processed++;
                                                }
                                                else
                                                {
                                                    failed++;
                                                    Service.Log.Write(LogSeverity.Trace, this, "Failed to read encyrpted file: '{0}' during ZID Store upgrade, 0x{1:x}", f, result);
                                                }
                                            }
                                            else
                                            {
                                                ignored++;
                                                Service.Log.Write(LogSeverity.Trace, this, "Skipping unencrypted file: '{0}' for ZID Store", f);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Service.Log.Write(LogSeverity.Error, this, ex, "Failed to upgrade ZID Store file: '{0}' with exception: ", f);
                                        }
                                    }
                                }
                            }
                            // The counts may add up to fewer than the listed files when per-file
                            // exceptions were caught.
                            Service.Log.Write(LogSeverity.Trace,
                                this, "Upgrade of ZID Store complete, moved {0} files, with {1} errors, ignored {2} files", processed, failed, ignored);
                        }
                    }
                    //mark as done no matter what, to not lose data on old store if upgrade failed
                    ZIDStore.WriteUpgradeVersion(1);
                }
            }
            return true;
        }

        /// <summary>
        /// Adds filter allow rules under tag rule so that this executable can read, write, execute
        /// and otherwise access the folder given by accessPath on the store's volume. It returns
        /// false on the first rule the filter rejects. If the filter is not running or is older
        /// than the minimum version checked here, it adds nothing and returns true.
        /// </summary>
        private bool EnsureStoreAccess(int rule, string accessPath)
        {
            using (FSFD fsfd = new FSFD("Ensure Access"))
            {
                if (fsfd.IsRunning() && (fsfd.GetVersion() >= 0x110208u))
                {
                    int result;
                    // The filter's map from local volumes to device names. It turns both the store
                    // volume and the executable volume into every device name the filter may see
                    // them as.
                    List<TaggedString> LocalToVolumeMap = Helper.LoadFilterVolumeMap();


                    //enable process rule for other exes
                    Volume serviceCommonVolume;
                    string serviceCommonVolumeRelPath, serviceCommonFileName;
                    // Splits the store path into a volume and a path relative to that volume. The
                    // relative path becomes the rule's Name with a leading separator.
                    Volume.SplitPath(Directories.Instance.GetStoreFilePath(accessPath, true), out serviceCommonVolume,
                        out serviceCommonVolumeRelPath, out serviceCommonFileName);

                    //create a process access rule for every local volume
                    List<string> volumeList = Helper.VolumeToDeviceList(LocalToVolumeMap, serviceCommonVolume);

                    //create a process access rule for every local volume
                    string executableRelPath, executableVolumeProcessFileName, exePath;
                    // The rule matches on the process image path, so only this service's own
                    // executable is allowed.
                    using (Process currentProcess = Process.GetCurrentProcess())
                    {
                        exePath = currentProcess.MainModule.FileName;
                    }
                    Volume executableVolume;
                    Volume.SplitPath(exePath, out executableVolume, out executableRelPath, out executableVolumeProcessFileName);
                    List<string> executableVolumeList = Helper.VolumeToDeviceList(LocalToVolumeMap, executableVolume);
                    // One rule is added for each pair of executable device and store device. Two
                    // executable devices and one store device give two rules.
                    foreach (string executableVolumeDevice in executableVolumeList)
                    {
                         foreach (string volume in volumeList)
                        {
                            // Every access action is Allow, and the tag is the caller's rule
                            // value. ClearStoreAccess later removes rules by that same tag.
                            DFAC_Process_Rule processRule = new DFAC_Process_Rule()
                            {
                                RuleId = "22A28A4BA0D74446BFD3F55E382C4BE3",
                                RuleName = "Global Policy",
                                EntryFlags = (uint)1,
                                EntryType = (uint)DFAC_EntryType.ViewIORead,
                                Tag = rule,
                                DeviceName = volume,
                                Name = Path.DirectorySeparatorChar.ToString() + serviceCommonVolumeRelPath,
                                ProcessLoadType = (uint)DFAC_Processpath_LoadType.Device, //check device
                                ProcessLoadDeviceType = -1,
                                ProcessLoadDevice = executableVolumeDevice,
                                ProcessLoadPath = Path.DirectorySeparatorChar.ToString() + executableRelPath,
                                ReadAccessAction = (uint)DFAC_AccessAction.Allow,
                                WriteAccessAction = (uint)DFAC_AccessAction.Allow,
                                ExecuteAccessAction = (uint)DFAC_AccessAction.Allow,
                                OtherAccessAction = (uint)DFAC_AccessAction.Allow
                            };
                            // A non-zero result is a filter error. It is logged and ends the
                            // method at once, and rules already added stay in place.
                            result = fsfd.AddDFAC_ACL(processRule.ToFAC_ACL_File());
                            if (result != 0)
                            {
                                Service.Log.Write(LogSeverity.Trace, this, "EnsureServiceStoreAccess: failed to service process access control rule to service store: rule: {0}, path: {1}, error: 0x{2:x}, device: {3}",
                                    rule, accessPath, result, volume);
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Removes the rules under tag rule from both the filter's DFAC list and its process ACL
        /// list. If the first clear fails, the method returns without trying the second.
        /// </summary>
        private void ClearStoreAccess(int rule)
        {
            using (FSFD fsfd = new FSFD("Ensure Access"))
            {
                if (fsfd.IsRunning() && (fsfd.GetVersion() >= 0x110208u))
                {
                    int result;
                    List<TaggedString> LocalToVolumeMap = Helper.LoadFilterVolumeMap();

                    // The DFAC list is cleared first. A failure here is only logged, and the
                    // method returns early.
                    result = fsfd.ClearDFACList((uint)rule);
                    if (result != 0)
                    {
                        Service.Log.Write(LogSeverity.Trace, this, "ClearServiceStoreAccess: failed to clear dfac rules to store: rule: {0}, 0x{1:x}",
                            rule, result);
                        return;
                    }

                    // The ACL list holds the process rules EnsureStoreAccess added, so this
                    // removes the access granted for the upgrade.
                    result = fsfd.ClearDFAC_ACLList((uint)rule);
                    if (result != 0)
                    {
                        Service.Log.Write(LogSeverity.Trace, this, "ClearServiceStoreAccess: failed to clear dfac process acl rules to store: rule: {0}, 0x{1:x}",
                            rule, result);
                    }
                }
            }
        }

        /// <summary>
        /// Splits the legacy TaggedDataStore file into Service_ and Interface_ files by owner,
        /// writes both to the service store and to a ZID store, then deletes the legacy files. Its
        /// finally block removes the temporary access rules that all the upgrade steps added.
        /// </summary>
        private bool UpgradeTaggedDataStore()
        {
            Service.Log.Write(LogSeverity.Trace, this, "Upgrade Tagged Data Store called.");
            try
            {
                //allow access to new core store path
                string oldServiceStore = Directories.Instance.GetStoreFilePath("Service", true);

                // The same tag the earlier upgrade methods used, so the finally block clears their
                // rules as well.
                EnsureStoreAccess(ServiceStore.AccessTag1, oldServiceStore);

                // EncryptedFileExists returns non-zero when the file is missing. In that case the
                // method returns true, and the finally block still clears access.
                using (var store = new ServiceStore("Upgrade TaggedData", false, false))
                {
                    //no file, then its a new install
                    if (store.EncryptedFileExists("TaggedDataStore.xml") != 0)
                        return true;

                    //else upgrade TaggedData Store to new format
                    long readVersion;
                    // Store receives the loaded items. ServiceData and InterfaceData are rebuilt
                    // under keys from TaggedDataStore.GenKey(owner, tag).
                    NoThrowDictionary<string, TaggedDataStore.TaggedDataItem> Store;
                    NoThrowDictionary<string, TaggedDataStore.TaggedDataItem> ServiceData = new NoThrowDictionary<string, TaggedDataStore.TaggedDataItem>();
                    NoThrowDictionary<string, TaggedDataStore.TaggedDataItem> InterfaceData = new NoThrowDictionary<string, TaggedDataStore.TaggedDataItem>();

                    //load legacy file
                    TaggedDataStore.Instance.LoadFile(store, "TaggedDataStore", TaggedDataSource.DALTALIXService, out readVersion, out Store);
                    // An empty legacy store writes no new files, but the legacy files are still
                    // deleted below.
                    if (Store.Count != 0)
                    {
                        //for each item split it into service or ui
                        foreach (var item in Store)
                        {
                            //check for key name in list of service tagged data OWNERS
                            if (StringListHelper.InList(ServiceTOwners, item.Value.Owner))
                            {
                                // Each item's source is changed to match its new file before it is
                                // stored. Owners in ServiceTOwners become service items.
                                item.Value.ChangeSource(TaggedDataSource.DALTALIXService);
                                ServiceData.Add(TaggedDataStore.GenKey(item.Value.Owner, item.Value.Tag), item.Value);
                            }
                            else
                            {
                                //its a UI tagged data
                                item.Value.ChangeSource(TaggedDataSource.UI);
                                // Any owner not in ServiceTOwners is treated as interface (UI)
                                // data.
                                InterfaceData.Add(TaggedDataStore.GenKey(item.Value.Owner, item.Value.Tag), item.Value);
                            }
                        }

                        //save service data
                        TaggedDataStore.Instance.Write(store, "Service_TaggedDataStore", ServiceData, 1);
                        //save interface data
                        TaggedDataStore.Instance.Write(store, "Interface_TaggedDataStore", InterfaceData, 1);
                        //allow access to new store path
                        string oldInterfaceStore = Directories.Instance.GetStoreFilePath("Interface", true);
                        // When both stores use the same tag, the rules added earlier already cover
                        // this, so a second grant is only made when the tags differ.
                        if (ZIDStore.AccessTag1 != ServiceStore.AccessTag1)
                            EnsureStoreAccess(ZIDStore.AccessTag1, oldInterfaceStore);
                        // The same two files are written to the ZID store as well, each with the
                        // version argument 1.
                        using (var zidstore = new ZIDStore("Upgrade TaggedData", true, false, "ENC"))
                        {
                            TaggedDataStore.Instance.Write(zidstore, "Service_TaggedDataStore", ServiceData, 1);
                            TaggedDataStore.Instance.Write(zidstore, "Interface_TaggedDataStore", InterfaceData, 1);
                        }
       
                    }

                    // The legacy file and its "2" companion are deleted only after both writes
                    // return. If an exception is thrown, the legacy data stays for a later run.
                    store.DeleteEncyrptedFile("TaggedDataStore.xml");
                    store.DeleteEncyrptedFile("TaggedDataStore2.xml");
                }
            }
            finally
            {
                // Mirrors the grant condition above: the ZID tag is cleared separately only when
                // it differs from the service tag.
                if (ZIDStore.AccessTag1 != ServiceStore.AccessTag1)
                    ClearStoreAccess(ZIDStore.AccessTag1);
                // The finally block runs on success, on the early return and on exceptions, so the
                // temporary rules never outlive this method.
                ClearStoreAccess(ServiceStore.AccessTag1);
            }
            // Always true when reached; exceptions are not caught here and go to UpgradeStore's
            // caller.
            return true;
        }
    }
}
