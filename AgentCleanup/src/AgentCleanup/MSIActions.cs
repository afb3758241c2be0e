/*
 * Finds installed Windows Installer products whose package file name starts with one of a set of
 * prefixes, then removes their registration from the registry. removeMSIS builds the prefix list
 * and adds the CASA prefixes only when Util.getRemoveCasa() is true. getInstalledPackages
 * enumerates products through MsiEnumProducts and MsiGetProductInfo and returns product codes and
 * package names at matching indexes. CleanupMSIRegsitry then deletes the Uninstall entries by
 * product code, and the Installer keys by the key names found through each product's SourceList
 * PackageName value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Youseful.Installer.WI;
using System.Linq;

namespace AgentCleanup
{
	class MSIActions
    {
        internal static void removeMSIS(out bool isSuccess)
        {
            isSuccess = true;
            // Prefixes are matched case-sensitively against the start of each package name, so
            // CASA and CasaAuthTokenServer are separate entries.
            var patterns = new List<string>() { "novell-zenworks", "novell-tftp", "novell-proxydhcp", "CasaAuthTokenServer" };

            //include CASA in the MSIs to remove if the switch was given
            if (Util.getRemoveCasa())
            {
                patterns.Add("CASA");
                patterns.Add("authtokenclient");
            }

            string[] productCodes = new String[0];
            string[] packageMSiNames = new String[0];
            isSuccess = true;

            // Returns the product codes and fills packageMSiNames with their package names in the
            // same order.
            productCodes = getInstalledPackages(patterns.ToArray(), ref packageMSiNames);

            // With no match, isSuccess stays true and the registry is not touched.
            if (productCodes.Length == 0)
            {
                Util.Log("Empty package list");
                return;
            }
            
            var infoLog = new StringBuilder("[RMSI] Packages to be uninstalled:");
            infoLog.AppendLine();
            foreach (var item in productCodes)
            {
                infoLog.AppendFormat("    {0}", item);
                infoLog.AppendLine();
            }
            Util.Log(infoLog.ToString());

            infoLog = new StringBuilder("[RMSI] MSIs to remove:");
            infoLog.AppendLine();
            foreach (var item in packageMSiNames)
            {
                infoLog.AppendFormat("    {0}", item);
                infoLog.AppendLine();
            }
            Util.Log(infoLog.ToString());

            Util.Consoleout("Cleaning up MSI Regsitry");
            Util.Consoleout("Cleaning up the MSI Database...");
            CleanupMSIRegsitry(productCodes, packageMSiNames, out isSuccess);
        }

        /// <summary>
        /// Order matters here. The Products step returns the names of the keys it removed, and the
        /// Features, UpgradeCodes, Components and UserData Products steps reuse those names,
        /// because these Installer keys are not named by the braced product codes used under
        /// Uninstall.
        /// </summary>
        private static void CleanupMSIRegsitry(string[] productCode, string[] packageMSiNames, out bool isSuccess)
        {
            isSuccess = true;
            bool stepOk;
            try
            {
                //Delete the registry keys under uninstall
                Util.Log("[CMSI]HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\");
                RegistryHandler.removeKeys(Constants.HKLM, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", productCode, out stepOk); isSuccess &= stepOk;

                //remove the products whose SourceList PackageName is in the list
                Util.Log("[CMSI]HKLM\\SOFTWARE\\Classes\\Installer\\Products\\");
                // Removes each Products subkey whose SourceList PackageName equals one of the
                // found package names, and the returned names drive every later step.
                string[] productCodeNames = RegistryHandler.removeKeysBasedOnSubtreeValueInAList(Constants.HKLM, "SOFTWARE\\Classes\\Installer\\Products\\", "SourceList\\", "PackageName", packageMSiNames, out stepOk); isSuccess &= stepOk;

                //Delete the registry keys for Installer
                Util.Log("[CMSI]HKLM\\SOFTWARE\\Classes\\Installer\\Features\\");
                RegistryHandler.removeKeys(Constants.HKLM, "SOFTWARE\\Classes\\Installer\\Features\\", productCodeNames, out stepOk); isSuccess &= stepOk;

                Util.Log("[CMSI]HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UpgradeCodes\\");
                RegistryHandler.removeKeybasedonValue(Constants.HKLM, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UpgradeCodes\\", productCodeNames, out stepOk); isSuccess &= stepOk;

                Util.Log("[CMSI]HKLM\\SOFTWARE\\Classes\\Installer\\UpgradeCodes\\");
                RegistryHandler.removeKeybasedonValue(Constants.HKLM, "SOFTWARE\\Classes\\Installer\\UpgradeCodes\\", productCodeNames, out stepOk); isSuccess &= stepOk;
                
                Util.Log("[CMSI]HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\");
                RegistryHandler.removeKeybasedonValue(Constants.HKLM, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\", productCodeNames, out stepOk); isSuccess &= stepOk;
                
                Util.Log("[CMSI]HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products\\");
                RegistryHandler.removeKeys(Constants.HKLM, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products\\", productCodeNames, out stepOk); isSuccess &= stepOk;
            }
            catch (Exception e)
            {
                // An exception skips every remaining step.
                isSuccess = false;
                Util.Log("Exception in CleanupMSIRegsitry " + e);
            }
        }
		
        /// <summary>
        /// Enumerates products by index from 0 until a call returns nonzero. A product whose
        /// package name cannot be read is skipped and the enumeration continues. Names containing
        /// novell-zenworks-migration are never selected.
        /// </summary>
        private static String[] getInstalledPackages(string[] seeds, ref string[] packageMSiNames)
        {


            var packageCodes = new List<string>();
            var packMSIN = new List<string>();

            // get the packages installeds matching our search criteria
            var msidll = new Msidll();

            int j = 0;
            int retVal = 0;
            try
            {
                while (retVal == 0)
                {
                    // The braces make a GUID 38 characters, and one more holds the terminating
                    // null.
                    string strProductCode = new string(' ', 39); //guid will be 32+4(-)
                    retVal = Msidll.MsiEnumProducts(j++, strProductCode);
                    if (retVal == 0)
                    {
                        string strInfo = new string(' ', 1024);
                        int bufferSize = 1024;
                        if (Msidll.MsiGetProductInfo(strProductCode, Msicodes.INSTALLPROPERTY_PACKAGENAME, strInfo, ref bufferSize) != 0) continue;

                        string pkgName = strInfo;
                        
                        // The buffer starts as 1024 spaces, so cutting at the first null drops the
                        // padding after a terminated name, for example "novell-tftp.msi\0   ..."
                        // becomes "novell-tftp.msi". If no null is found, trailing spaces are
                        // kept.
                        int index = pkgName.IndexOf("\0");
                        pkgName = index != -1 ? pkgName.Substring(0, index) : pkgName;
                        pkgName = pkgName.Trim('\0'); //trim any null character

                        foreach (var seed in seeds)
                        {
                            if (!pkgName.Contains("novell-zenworks-migration") && pkgName.StartsWith(seed))
                            {
                                packMSIN.Add(pkgName);
                                packageCodes.Add(strProductCode.TrimEnd('\0', ' '));
                                // Stops at the first matching prefix so a product is added only
                                // once even when several prefixes match it.
                                break;
                            }
                        }
                    }
                    
                }
                // This is assigned only after a full enumeration. If an exception occurs,
                // packageMSiNames keeps the caller's value while the codes found so far are still
                // returned.
                packageMSiNames = packMSIN.ToArray();
            }
            catch (Exception exe)
            {
                Util.Log("Exception in GIP " + exe);
            }

            return packageCodes.ToArray();
        }
    }
}
