/*
 * Removes the agent's registry entries from HKLM: service keys, vendor software keys, logon notify
 * and credential provider entries, COM class and type-library registrations, uninstall and
 * installer-component records, and an environment variable. It can also point the Windows logon
 * library back at msgina.dll. The entry methods name where to clean and pass fixed key lists, or
 * lists from RegistryData, to a few generic helpers. Each helper opens a root key writable and
 * deletes whole subtrees chosen by name, by a matching switch, by value data, by value name or by
 * a value in a nested subkey. Optional add-on entries are touched only when Util.shouldRemoveCasa
 * is true. Every step writes to Util.Log, and each helper increments Util's shared error count
 * itself when it fails.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;

namespace AgentCleanup
{
    /// <summary>
    /// Holds no instance state: all members are static, and the arrays below are the fixed key
    /// names the entry methods pass to the helpers.
    /// </summary>
    class RegistryHandler
    {
        /// <summary>
        /// Service key names under SYSTEM\CurrentControlSet\Services. removeServiceRegistryEntries
        /// always deletes these, with their whole subtrees.
        /// </summary>
        public static string[] serviceRegistryEntries = { "dfmirage",
                                                            "Novell ZENworks Agent Service",
                                                            "nzwinvnc", 
                                                            "ZENPreAgent", 
                                                            "Novell ZENworks Image-Safe Data Service",
                                                            "ZENworksUpdaterService" };
        /*
         * services based on switches
         */

        public static string[,] serviceRegistryEntries_switch = {   { "Novell Identity Store", "casa" } };


        /// <summary>
        /// Subkey names under the vendor key in SOFTWARE, deleted by removeOtherRegistryData.
        /// </summary>
        public static string[] softwareN = {     "Zenworks",
                                                    "ZCM"   };
        /*
         * CurrentVersion\Winlogon\Notify
         */

        public static string[] CVWinlogonNotify = { "nzrNotifier" };
        /*
         * DLLs based on switches
         */
        public static string[,] CVWinlogonNotify_switch = { { "LCredMgr", "casa" } };

        /// <summary>
        /// CLSID deleted from both the Credential Providers key and the Credential Provider Filters
        /// key, but only when shouldRemoveCasa is true.
        /// </summary>
        public static string[] ZenCredentialProvider = { "{692D4DB6-7E51-4370-A9AE-AE95848DBF1E}" };


        /// <summary>
        /// Deletes the fixed service keys first. When the add-on is selected, it then deletes the
        /// switch rows whose second column equals the switch string passed here.
        /// </summary>
        public static void removeServiceRegistryEntries(out bool isSuccess)
        {
            Util.Log(">>>HKLM\\SYSTEM\\CurrentControlSet\\Services");
            isSuccess = true;
            try
            {
                removeKeys("HKLM", "SYSTEM\\CurrentControlSet\\Services", serviceRegistryEntries, out isSuccess);
                if (Util.shouldRemoveCasa())
                {
                    Util.Log(">>>HKLM\\SYSTEM\\CurrentControlSet\\Services --CASA");
                    bool casaSuccess;
                    removeKeys_switch("HKLM", "SYSTEM\\CurrentControlSet\\Services", serviceRegistryEntries_switch, new string[] { "casa" }, out casaSuccess);
                    isSuccess &= casaSuccess;

                }
            }
            catch (Exception e)
            {
                Util.Log("Exception in removeServiceRegistryEntries " + e);
                isSuccess = false;
            }
        }

        /// <summary>
        /// Sets Winlogon's GinaDLL back to msgina.dll unless a value name under the vendor's
        /// SharedGina key shows that another client still shares the logon library. Returns true
        /// only when the Winlogon write succeeds. isSuccess separately reports whether reading any
        /// value name failed.
        /// </summary>
        internal static bool restoreMSGINADll(out bool isSuccess)
        {
            isSuccess = true;
            try
            {

                // If opening or enumerating fails, the outer catch returns false before Winlogon
                // is touched.
                RegistryKey mainsubkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Novell\\", true);
                RegistryKey memberSubKey = mainsubkey.OpenSubKey("SharedGina");
                string[] valuenames = memberSubKey.GetValueNames();
                foreach (string valueName in valuenames)
                {
                    try
                    {
                        Util.Log("value is: " + valueName);
                        string lower = valueName.ToLowerInvariant();
                        // Case-insensitive substring test, since both sides are lowered with the
                        // invariant culture. A value name that contains the marker text in any
                        // case stops the restore.
                        if (lower.Contains(("Novell Client").ToLowerInvariant()))
                        {
                            Util.Log("Found Novell client, not removing GINA");
                            Util.Log("Found Novell client: " + memberSubKey + " : " + valueName);
                            // Returning here leaves GinaDLL unchanged. The caller gets the same
                            // false it gets for a failure.
                            memberSubKey.Close();
                            mainsubkey.Close();
                            return false;
                        }                        
                    }
                    catch (Exception e)
                    {
                        Util.Log("Exception in searchRemoveSubkeysBasedOnStringvalueData " + e);
                        isSuccess = false;
                        // A failure on one value name is counted, and the loop goes on with the
                        // next name.
                        Util.updateErrorCount();
                    }

                }
                memberSubKey.Close();
                mainsubkey.Close();
            }
            catch (Exception)
            {
                return false;
            }
            // Reached only when no value name matched the marker.
            try
            {
                RegistryKey mainsubkey1 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\", true);
                RegistryKey memberSubKey1 = mainsubkey1.OpenSubKey("Winlogon", true);
                // SetValue writes a string value and replaces whatever library was configured
                // before.
                memberSubKey1.SetValue("GinaDLL", "msgina.dll");
                memberSubKey1.Close();
                mainsubkey1.Close();
                Util.Log("restored msgina.dll");
                return true;
            }
            catch (Exception e)
            {
                Util.Log("Exception while restoring msgina" + e);
                return false;
            }
        }



        /// <summary>
        /// Deletes the vendor's software subkeys and the fixed Winlogon Notify entry. When the
        /// add-on is selected, it also deletes the add-on's Notify row and the credential provider
        /// CLSID from both provider lists.
        /// </summary>
        internal static void removeOtherRegistryData(out bool isSuccess)
        {           
            isSuccess = true;
            try
            {
                removeKeys("HKLM", "SOFTWARE\\Novell\\", softwareN, out isSuccess);
                bool stepSuccess;
                Util.Log(">>>HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\Notify\\");
                removeKeys("HKLM", "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\Notify\\", CVWinlogonNotify, out stepSuccess);
                isSuccess &= stepSuccess;
                if (Util.shouldRemoveCasa())
                {
                    Util.Log(">>>HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\Notify\\ --CASA");
                    removeKeys_switch("HKLM", "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\Notify\\", CVWinlogonNotify_switch, new string[] { "casa" }, out stepSuccess);
                    isSuccess &= stepSuccess;
                    // The same one-element list feeds both provider keys. A CLSID missing from
                    // either key is logged as missing, not counted as an error.
                    removeKeys("HKLM", @"Software\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers", ZenCredentialProvider, out stepSuccess);
                    isSuccess &= stepSuccess;
                    removeKeys("HKLM", @"Software\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters", ZenCredentialProvider, out stepSuccess);
                    isSuccess &= stepSuccess;


                }

            }
            catch (Exception e)
            {
                Util.Log("Exception in removeOtherRegistryData " + e);
                isSuccess = false;
            }
        }
        /// <summary>
        /// Deletes by fixed name, using lists held in RegistryData: COM classes, type libraries,
        /// class keys and uninstall records. When the add-on is selected it also deletes the
        /// add-on's installer assemblies. It finishes with the value-data search of installer
        /// components.
        /// </summary>
        internal static void cleanupRegistry(out bool isSuccess)
        {
            Util.Log(">>>HKLM\\SOFTWARE\\Classes\\CLSID\\");
            isSuccess = true;
            try
            {
                removeKeys("HKLM", "SOFTWARE\\Classes\\CLSID\\", RegistryData.clsids, out isSuccess);
                bool stepSuccess;
                Util.Log(">>>HKLM\\SOFTWARE\\Classes\\TypeLib\\");
                removeKeys("HKLM", "SOFTWARE\\Classes\\TypeLib\\", RegistryData.typelibs, out stepSuccess);
                isSuccess &= stepSuccess;
                Util.Log(">>>HKLM\\SOFTWARE\\Classes");
                removeKeys("HKLM", "SOFTWARE\\Classes", RegistryData.classes, out stepSuccess);
                isSuccess &= stepSuccess;
                // getOSArchitecture returns 64 unless the OS's architecture starts with x86. So
                // on a 64-bit system only the Wow6432Node uninstall records are cleared, and on a
                // 32-bit system only the native Uninstall key is cleared.
                int result = Util.getOSArchitecture();
                if (result == 64)
                {
                    Util.Log(">>>HKLM\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\");
                    removeKeys("HKLM", "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", RegistryData.uninstallinfo, out stepSuccess);
                    isSuccess &= stepSuccess;
                }
                else
                {
                    Util.Log(">>>HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\");
                    removeKeys("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", RegistryData.uninstallinfo, out stepSuccess);
                    isSuccess &= stepSuccess;
                }
                if (Util.shouldRemoveCasa())
                {
                    Util.Log(">>>HKLM\\SOFTWARE\\Classes\\Installer\\Assemblies --CASA");
                    // The architecture decides which of the two assembly lists is used. Both lists
                    // are deleted by row switch under the same Installer\Assemblies root.
                    int res = Util.getOSArchitecture();
                    if (res == 64)
                    {
                        removeKeys_switch("HKLM", "SOFTWARE\\Classes\\Installer\\Assemblies", RegistryData.casa_installer_assemblies_64, new string[] { "casa" }, out stepSuccess);
                        isSuccess &= stepSuccess;
                    }
                    else
                    {
                        removeKeys_switch("HKLM", "SOFTWARE\\Classes\\Installer\\Assemblies", RegistryData.casa_installer_assemblies, new string[] { "casa" }, out stepSuccess);
                        isSuccess &= stepSuccess;
                    }

                }
                //do the search
                cleanupRegistrybySearch(out stepSuccess);
                isSuccess &= stepSuccess;
            }
            catch (Exception e)
            {
                Util.Log("Exception in cleanupRegistry " + e);
                isSuccess = false;
            }
        }

        /// <summary>
        /// Scans every component record under the installer UserData key for the LocalSystem SID
        /// (S-1-5-18). It deletes each record that has a string value containing one of the agent's
        /// install subfolder paths. The add-on's folders are searched only when the add-on is
        /// selected. Each call lists and scans all components again, so a component that matches
        /// two folders is deleted by the first call and no longer seen by the later ones.
        /// </summary>
        internal static void cleanupRegistrybySearch(out bool isSuccess)
        {
            isSuccess = true;
            try
            {
                Util.Log(">>>Searching in HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\");
                bool stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\bin\\", out isSuccess);
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\cache\\", out stepSuccess); isSuccess &= stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\conf\\", out stepSuccess); isSuccess &= stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\help\\", out stepSuccess); isSuccess &= stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\lang\\", out stepSuccess); isSuccess &= stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\lib\\", out stepSuccess); isSuccess &= stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\logs\\", out stepSuccess); isSuccess &= stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\Personality Migration\\", out stepSuccess); isSuccess &= stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\resources\\", out stepSuccess); isSuccess &= stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\share\\", out stepSuccess); isSuccess &= stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\temp\\", out stepSuccess); isSuccess &= stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\work\\", out stepSuccess); isSuccess &= stepSuccess;
                searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\ZENWORKS\\zpm\\", out stepSuccess); isSuccess &= stepSuccess;
                if (Util.shouldRemoveCasa())
                {
                    Util.Log(">>>Searching in HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\ --CASA");
                    searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\CASA\\bin\\", out stepSuccess); isSuccess &= stepSuccess;
                    searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\CASA\\doc\\", out stepSuccess); isSuccess &= stepSuccess;
                    searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\CASA\\etc\\", out stepSuccess); isSuccess &= stepSuccess;
                    searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\CASA\\help\\", out stepSuccess); isSuccess &= stepSuccess;
                    searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\CASA\\images\\", out stepSuccess); isSuccess &= stepSuccess;
                    searchRemoveSubkeysBasedOnStringvalueData("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", "Novell\\CASA\\lib\\", out stepSuccess); isSuccess &= stepSuccess;
                }
            }
            catch (Exception e)
            {
                isSuccess = false;
                Util.Log("Exception in cleanupRegistrybySearch " + e);
            }

        }

        /// <summary>
        /// Opens rootkey writable under HKLM or HKU and deletes each named subkey with its whole
        /// tree. A missing subkey is logged and skipped. Any other failure is logged, sets
        /// isSuccess to false and moves on to the next name.
        /// </summary>
        public static void removeKeys(string hive, string rootkey, string[] keylist, out bool isSuccess)
        {
            try
            {
                RegistryKey tempkey = null;
                isSuccess = true;
                // Only "HKLM" and "HKU" are recognised. For any other hive, or for a rootkey that
                // does not exist, tempkey stays null and every name is skipped without an error.
                if (hive.Equals("HKLM")) { tempkey = Registry.LocalMachine.OpenSubKey(rootkey, true); }
                else if (hive.Equals("HKU")) { tempkey = Registry.Users.OpenSubKey(rootkey, true); }

                foreach (string key in keylist)
                {
                    try
                    {
                        if (tempkey != null)
                        {
                            // DeleteSubKeyTree removes the key with all its subkeys and values in
                            // one call.
                            tempkey.DeleteSubKeyTree(key);
                            Util.Log("Deleted registry key: " + rootkey + "\\" + key);
                        }
                    }
                    catch (ArgumentException axe)
                    {
                        // DeleteSubKeyTree throws ArgumentException when the subkey is absent. The
                        // exception text is what separates that case from other argument errors,
                        // so a name that is already gone counts as done.
                        if (!axe.ToString().Contains("subkey does not exist"))
                        {
                            Util.Log("exception while deleting registry key: " + rootkey + "\\" + key + "\n" + axe);
                            isSuccess = false;
                        }
                        else
                        {
                            Util.Log("The subkey " + rootkey + "\\" + key + " does not exist, continue");
                        }
                    }
                    catch (Exception e)
                    {
                        Util.Log("exception while deleting registry key: " + rootkey + "\\" + key + "\n" + e);
                        isSuccess = false;
                    }
                }
                if (tempkey != null)
                {
                    tempkey.Close();
                }
            }
            catch (Exception e)
            {
                Util.Log("Exception in removekeys " + e);
                isSuccess = false;
            }
            // Counted once per call, however many names failed. For example, three failed names
            // add 1 to the error count.
            if (!isSuccess) { Util.updateErrorCount(); }

        }
        /**
         * keylist has 2 data entries:
         * <keyname,switch>
         * switch decides whether the key needs to be removed
         */

        public static void removeKeys_switch(string hive, string rootkey, string[,] keylist, string[] switches, out bool isSuccess)
        {
            // Each row of keylist is <keyname, switch>. A key is deleted only when its switch
            // column equals, ignoring case, one of the entries in switches. For example, row
            // {"LCredMgr", s} with s in switches deletes LCredMgr. A row whose switch is null or
            // not in the list is left in place.
            isSuccess = true;

            try
            {
                RegistryKey tempkey = null;
                isSuccess = true;
                if (hive.Equals("HKLM")) { tempkey = Registry.LocalMachine.OpenSubKey(rootkey, true); }
                else if (hive.Equals("HKU")) { tempkey = Registry.Users.OpenSubKey(rootkey, true); }

                //iterate rows
                for (int i = 0; i <= keylist.GetUpperBound(0); i++)
                {
                    // GetUpperBound(0) is the index of the last row. A one-row table therefore
                    // runs the loop only for i = 0.
                    string keyname = keylist[i, 0];
                    string casaswitch = keylist[i, 1];
                    try
                    {
                        // Rows with a null switch column are never deleted.
                        if (casaswitch != null && tempkey != null)
                        {
                            //iterate switches
                            foreach (string s in switches)
                            {
                                if (s.Equals(casaswitch, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    try
                                    {
                                        tempkey.DeleteSubKeyTree(keyname);
                                        Util.Log("Deleted registry key: " + rootkey + "\\" + keyname);
                                    }
                                    catch (ArgumentException axe)
                                    {
                                        if (axe.ToString().Contains("subkey does not exist"))
                                        {
                                            Util.Log("The subkey " + rootkey + "\\" + keyname + " does not exist, continue");
                                            // continue moves on to the next switch, not the next
                                            // row. If the same switch is listed twice, the second
                                            // match only logs that the key is gone.
                                            continue;
                                        }
                                        else
                                        {
                                            // Other argument errors are wrapped and fall through
                                            // to the row's catch, which logs them, marks failure
                                            // and goes on with the next row.
                                            throw new Exception(axe.ToString());
                                        }
                                    }

                                }
                            }

                        }

                    }
                    catch (Exception e)
                    {
                        Util.Log("exception while deleting registry key: " + rootkey + "\\" + keyname + "\n" + e);
                        isSuccess = false;
                    }
                }
                if (tempkey != null) { tempkey.Close(); }
            }
            catch (Exception e)
            {
                Util.Log("Exception in removekeys " + e);
                isSuccess = false;
            }
            // Counted once per call, just as in removeKeys.
            if (!isSuccess) { Util.updateErrorCount(); }

        }

        /// <summary>
        /// Deletes every direct subkey of rootkey that holds a value whose data contains compareto,
        /// ignoring case. Value names are not checked, and one matching value is enough to delete
        /// the whole subkey.
        /// </summary>
        public static void searchRemoveSubkeysBasedOnStringvalueData(string hive, string rootkey, string compareto, out bool isSuccess)
        {
            RegistryKey tempkey = null;
            isSuccess = true;
            if (hive.Equals("HKLM")) { tempkey = Registry.LocalMachine.OpenSubKey(rootkey, true); }
            else if (hive.Equals("HKU")) { tempkey = Registry.Users.OpenSubKey(rootkey, true); }
            // Opening and listing the root sit outside any try, so a failure there reaches the
            // caller's catch. The name array is a snapshot, so deleting subkeys inside the loop
            // does not disturb the iteration.
            string[] subkeynames = tempkey.GetSubKeyNames();
            foreach (string subkeyName in subkeynames)
            {
                try
                {
                    bool foundNovell = false;
                    // Opened read-only for scanning. The deletion goes through the writable parent
                    // tempkey.
                    RegistryKey memberSubKey = tempkey.OpenSubKey(subkeyName);

                    string[] valuenames = memberSubKey.GetValueNames();
                    foreach (string valueName in valuenames)
                    {
                        try
                        {
                            // The per-value try means one unreadable value is logged and marks
                            // failure, but the other values are still scanned.
                            string data = (string)memberSubKey.GetValue(valueName);
                            if (data != null)
                            {
                                data = data.ToLower();
                                // Both sides are lowered, which makes this a case-insensitive
                                // substring match. For example, data holding a full file path
                                // anywhere below the searched folder matches, whatever the drive
                                // letter or case.
                                if (data.Contains(compareto.ToLower()))
                                {
                                    foundNovell = true;
                                    Util.Log("Found key: " + rootkey + " : " + valueName);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Util.Log("Exception in searchRemoveSubkeysBasedOnStringvalueData " + e);
                            isSuccess = false;
                        }

                    }
                    // The child handle is closed before its tree is deleted through the parent.
                    memberSubKey.Close();

                    if (foundNovell)
                    {
                        Util.Log("deleting : " + subkeyName);
                        try
                        {
                            tempkey.DeleteSubKeyTree(subkeyName);
                        }
                        catch (ArgumentException axe)
                        {
                            if (!axe.ToString().Contains("subkey does not exist"))
                            {
                                Util.Log("Exception in searchRemoveSubkeysBasedOnStringvalueData " + axe);
                                isSuccess = false;
                            }
                            else
                            {
                                Util.Log("Exception in searchRemoveSubkeysBasedOnStringvalueData. The subkey does not exist, continue");
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    Util.Log("Exception in searchRemoveSubkeysBasedOnStringvalueData " + e);
                    isSuccess = false;
                }
            }
            // Counted once per call, before the root handle is closed.
            if (!isSuccess) { Util.updateErrorCount(); }
            tempkey.Close();
        }


        /// <summary>
        /// Removes the machine-wide environment variable by deleting its value from the Session
        /// Manager Environment key.
        /// </summary>
        internal static void removeEnvVariables(out bool isSuccess)
        {
            isSuccess = true;
            try
            {
                RegistryHandler.removeRegValue("HKLM", "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment\\", "ZENWORKS_HOME", out isSuccess);

            }
            catch (Exception e)
            {
                isSuccess = false;
                Util.Log("Exception in removeEnvVariables " + e);
            }
            // removeRegValue does not count errors itself, so the count is incremented here.
            if (!isSuccess) Util.updateErrorCount();
        }

        /// <summary>
        /// Deletes one named value from a key under HKLM or HKU. A missing key is logged and still
        /// reported as success.
        /// </summary>
        public static void removeRegValue(string hive, string key, string value, out bool isSuccess)
        {
            isSuccess = true;
            try
            {
                RegistryKey tempkey = null;
                if (hive.Equals("HKLM")) { tempkey = Registry.LocalMachine.OpenSubKey(key, true); }
                else if (hive.Equals("HKU")) { tempkey = Registry.Users.OpenSubKey(key, true); }
                if (tempkey != null)
                {
                    // Passing false makes a missing value a no-op instead of an exception, so
                    // running the cleanup again does not report an error.
                    tempkey.DeleteValue(value, false);
                    tempkey.Close();
                }
                else
                {
                    Util.Log("RegKey is NULL- continue");
                }
            }
            catch (Exception e)
            {
                Util.Log("Exception in removeRegValue " + e);
                isSuccess = false;
            }
        }
        /// <summary>
        /// Deletes every direct subkey of rootkey that holds a value whose name equals, ignoring
        /// case, an entry in keyValues. Value data is never read. For example, keyValues {"Foo"}
        /// matches a subkey with a value named "FOO".
        /// </summary>
        public static void removeKeybasedonValue(string hive, string rootkey, string[] keyValues, out bool isSuccess)
        {
            RegistryKey tempkey = null;
            isSuccess = true;
            if (hive.Equals("HKLM")) { tempkey = Registry.LocalMachine.OpenSubKey(rootkey, true); }
            else if (hive.Equals("HKU")) { tempkey = Registry.Users.OpenSubKey(rootkey, true); }
            // As in the data search, the subkey names are a snapshot taken before any deletion,
            // and a failure opening the root propagates to the caller.
            string[] subkeynames = tempkey.GetSubKeyNames();
            foreach (string subkeyName in subkeynames)
            {
                try
                {
                    bool foundKey = false;
                    RegistryKey memberSubKey = tempkey.OpenSubKey(subkeyName);

                    string[] valuenames = memberSubKey.GetValueNames();
                    foreach (string valueName in valuenames)
                    {
                        foreach (string keyvalue in keyValues)
                        {
                            if (string.Compare(valueName, keyvalue, true) == 0)
                            {
                                foundKey = true;
                                Util.Log("[RKBOV]Found key: " + rootkey + "\\" + (subkeyName) + " with a value named : " + valueName);
                                // break leaves only the inner loop. foundKey stays set, and the
                                // remaining value names are still checked, with each further match
                                // logged.
                                break;
                            }
                        }
                    }
                    memberSubKey.Close();

                    if (foundKey)
                    {
                        Util.Log("[RKBOV]deleting : " + subkeyName);
                        try
                        {
                            // The subkey is deleted through the writable root after its read-only
                            // handle is closed.
                            tempkey.DeleteSubKeyTree(subkeyName);
                        }
                        catch (ArgumentException axe)
                        {
                            if (!axe.ToString().Contains("subkey does not exist"))
                            {
                                Util.Log("[RKBOV]Exception in removeKeybasedonValue " + axe);
                                isSuccess = false;
                            }
                            else
                            {
                                Util.Log("Exception in removeKeybasedonValue. The subkey does not exist, continue");
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    Util.Log("[RKBOV]Exception in removeKeybasedonValue " + e);
                    isSuccess = false;
                }
            }
            if (!isSuccess) { Util.updateErrorCount(); }
            tempkey.Close();
        }

        /// <summary>
        /// For each subkey S of searchrootKey, reads the string value keyvalue from S\subTree. When
        /// that data equals, ignoring case, an entry in searchValues, the whole of S is deleted.
        /// Returns the names actually deleted; an empty array means nothing was deleted.
        /// </summary>
        internal static string[] removeKeysBasedOnSubtreeValueInAList(string hive, string searchrootKey, string subTree, string keyvalue, string[] searchValues, out bool isSuccess)
        {
            List<string> items = new List<string>();
            RegistryKey tempkey = null;
            isSuccess = true;
            if (hive.Equals("HKLM")) { tempkey = Registry.LocalMachine.OpenSubKey(searchrootKey, true); }
            else if (hive.Equals("HKU")) { tempkey = Registry.Users.OpenSubKey(searchrootKey, true); }
            string[] subkeynames = tempkey.GetSubKeyNames();
            foreach (string subkeyName in subkeynames)
            {
                try
                {
                    bool foundKey = false;
                    RegistryKey memberSubKey = tempkey.OpenSubKey(subkeyName + "\\" + subTree);
                    if (memberSubKey == null) { continue; }
                    try
                    {
                        // Reads only the one named value. Its absence gives null, and the subkey
                        // is then skipped.
                        string data = (string)memberSubKey.GetValue(keyvalue);
                        if (data != null)
                        {
                            // Lowering only changes the data written to the log, because the
                            // comparison already ignores case.
                            data = data.ToLower();
                            foreach (string searchvalue in searchValues)
                            {
                                // Whole-string equality, unlike the substring test in
                                // searchRemoveSubkeysBasedOnStringvalueData. For example, "abc"
                                // matches "ABC" but not "abcd".
                                if (string.Compare(searchvalue, data, true) == 0)
                                {
                                    foundKey = true;
                                    Util.Log("[RKBSVIL]Found key: " + searchrootKey + subkeyName + "/" + subTree + " value/data: " + keyvalue + "/" + data);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Util.Log("[RKBSVIL]Exception in removeKeysBasedOnSubtreeValueInAList " + e);
                        isSuccess = false;
                    }
                    memberSubKey.Close();

                    if (foundKey)
                    {
                        Util.Log("[RKBSVIL]deleting : " + subkeyName);
                        try
                        {
                            tempkey.DeleteSubKeyTree(subkeyName);
                            // Added only after a successful delete. A subkey that is already gone
                            // is logged but left out of the result.
                            items.Add(subkeyName);
                        }
                        catch (ArgumentException axe)
                        {
                            if (!axe.ToString().Contains("subkey does not exist"))
                            {
                                Util.Log("[RKBSVIL]Exception in removeKeysBasedOnSubtreeValueInAList " + axe);
                                isSuccess = false;
                            }
                            else
                            {
                                Util.Log("Exception in removeKeysBasedOnSubtreeValueInAList. The subkey does not exist, continue");
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    Util.Log("[RKBSVIL]Exception in removeKeysBasedOnSubtreeValueInAList " + e);
                    isSuccess = false;
                }
            }
            tempkey.Close();
            // One error-count increment per call, whatever the number of failed subkeys.
            if (!isSuccess) { Util.updateErrorCount(); }
            return items.ToArray();
        }
    }
}
