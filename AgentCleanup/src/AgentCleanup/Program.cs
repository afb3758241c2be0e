/*
 * Removes a device-management agent from a Windows machine in a fixed sequence run by Main. Main
 * validates the switches, stores them in Util's static settings, picks the log file, requires an
 * administrator token, and then runs the agent's own uninstaller. After that it hands each removal
 * step to ProcessHandler, MSIActions, RegistryHandler and FileHandler in turn. Each step reports
 * through Util's log and error counter, and Main judges overall success from that counter rather
 * than from the isSuccess out values. The static helpers here resolve install paths from
 * environment variables and OS architecture, read the installed version, launch external
 * executables and reboot through WMI.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Management;
using Novell;
using System.Security.Principal;
using System.EnterpriseServices.Internal;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;
using System.Text;


namespace AgentCleanup
{
    /// <summary>
    /// All members are static; Main performs one complete cleanup run and calls the other methods
    /// as helpers along the way.
    /// </summary>
    class Program
    {
        internal static Hashtable switches = new Hashtable();

        static void Main(string[] args)
        {
            // The whole run sits in one try, so any exception that a step does not handle itself
            // ends the process with a console message and exit code 1.
            try
            {
                Arguments arguments = new Arguments(args);
                // Validation is an exact, case-sensitive comparison against this list, so
                // "-Silent", or "silent" without the dash, is rejected as invalid.
                string[] validargs = new string[8] { "-silent", "-vanish", "-skipZU", "-casa", "-restoregina", "-logpath", "-reboot", "-help" };
                // Validation runs on a copy of the arguments. Any entry containing "logpath", such
                // as -logpath="c:\removal.log", becomes the bare "-logpath" so its value part does
                // not fail the exact comparison. The Arguments object still parses the original
                // text.
                string[] modifiedargs = new string[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].Contains("logpath"))
                    {
                        modifiedargs[i] = "-logpath";
                    }
                    else
                    {
                        modifiedargs[i] = args[i];
                    }
                }
                // For each argument the inner loop stops at the first match. Reaching index 7, the
                // last entry, without a match means the argument is unknown, so usage is printed
                // and the process exits with code 1 before anything is logged or changed.
                for (int i = 0; i < modifiedargs.Length; i++)
                {
                    for (int j = 0; j < validargs.Length; j++)
                    {
                        if (modifiedargs[i] == validargs[j])
                        {
                            break;
                        }
                        // The literal 7 is tied to the eight-entry validargs array; adding a
                        // switch means updating both the array size and this index.
                        if (j == 7)
                        {
                            Console.WriteLine("Error: Invalid Arguments");
                            StringBuilder helpString1 = new StringBuilder();
                            helpString1.AppendLine("Usage:");
                            helpString1.AppendLine("AgentCleanup.exe [params]");
                            helpString1.AppendLine("Parameters:");
                            helpString1.AppendLine(" -silent");
                            helpString1.AppendLine("  No screen output");
                            helpString1.AppendLine(" -vanish");
                            helpString1.AppendLine("  Delete the AgentCleanup.exe file(this executable) after next reboot automatically");
                            helpString1.AppendLine(" -skipZU");
                            helpString1.AppendLine("  skip running the ZENworks Uninstall executable");
                            helpString1.AppendLine(" -casa");
                            helpString1.AppendLine("  remove casa files and registry keys");
                            helpString1.AppendLine(" -restoregina");
                            helpString1.AppendLine("  Restored msgina as the primary GINA. If novell client is also installed this parameter will not have any effect");
                            helpString1.AppendLine(" -logpath=filepath");
                            helpString1.AppendLine("  logs operations done to the specified file. If not specified, default log location is c:\\ZCMagentcleanup.txt.");
                            helpString1.AppendLine(" -reboot");
                            helpString1.AppendLine("  reboots after performing cleanup. If this switch is not specified will not reboot automatically. A reboot is still \trequired before you can install the agent again, to remove the locked files as these are marked to be deleted on \tnext reboot.");
                            helpString1.AppendLine("Example:");
                            helpString1.AppendLine("  AgentCleanup.exe -casa -logpath=\"c:\\removal.log\" -vanish -reboot");
                            Console.WriteLine(helpString1.ToString());
                            Console.WriteLine("Press Enter to exit");
                            Console.ReadLine();
                            Environment.Exit(1);
                        }
                    }
                }
                // The switches are copied into Util's static settings here and later steps read
                // them back through Util; only silent and reboot are still checked on arguments
                // directly further down.
                Util.setVanish(arguments.IsTrue("vanish"));
                Util.setRemoveCasa(arguments.IsTrue("casa"));
                Util.setSkipUninstall(arguments.IsTrue("skipZU"));
                Util.setSilent(arguments.IsTrue("silent"));
                Util.setRestoreGina(arguments.IsTrue("restoregina"));
                // A missing or empty -logpath value falls back to Constants.logpath. The log file
                // is chosen before the help check, but nothing is written to it until help has
                // been handled.
                if (arguments.Single("logpath") != null && !arguments.Single("logpath").Equals(""))
                {
                    Util.setLogFile(arguments.Single("logpath"));
                }
                else
                {
                    Util.setLogFile(Constants.logpath);
                }

                // A help request waits for Enter and then exits with code 1, so by exit code it
                // looks the same as a failed run.
                if (arguments.IsTrue("help") || arguments.IsTrue("h"))
                {
                    StringBuilder helpString = new StringBuilder();
                    helpString.AppendLine("Usage:");
                    helpString.AppendLine("AgentCleanup.exe [params]");
                    helpString.AppendLine("Parameters:");
                    helpString.AppendLine(" -silent");
                    helpString.AppendLine("  No screen output");
                    helpString.AppendLine(" -vanish");
                    helpString.AppendLine("  Delete the AgentCleanup.exe file(this executable) after next reboot automatically");
                    helpString.AppendLine(" -skipZU");
                    helpString.AppendLine("  skip running the ZENworks Uninstaller executable");
                    helpString.AppendLine(" -casa");
                    helpString.AppendLine("  remove casa files and registry keys");
                    helpString.AppendLine(" -restoregina");
                    helpString.AppendLine("  Restored msgina as the primary GINA. If novell client is also installed this parameter will not have any effect");
                    helpString.AppendLine(" -logpath=filepath");
                    helpString.AppendLine("  logs operations done to the specified file. If not specified logs to c: \\ ZCMagentcleanup.txt.");
                    helpString.AppendLine(" -reboot");
                    helpString.AppendLine("  reboots after performing cleanup. If this switch is not specified will not reboot automatically. A reboot is still \trequired before you can install the agent again, to remove the locked files as these are marked to be deleted on \tnext reboot.");
                    helpString.AppendLine("Example:");
                    helpString.AppendLine("  AgentCleanup.exe -casa -logpath=\"c:\\removal.log\" -vanish -reboot");
                    Console.WriteLine(helpString.ToString());
                    Console.WriteLine("Press Enter to exit");
                    Console.ReadLine();
                    Environment.Exit(1);
                }

                Util.Log("\n" + DateTime.Now + ": Start Logging for the AgentCleanupTool");
                Util.Log("Commandline " + Environment.CommandLine);

                bool isSuccess = true;
                // The administrator check runs after logging has started, so a refused run still
                // leaves its command line in the log. IsInRole tests the current token, so under
                // User Account Control a process that is not elevated normally gets false here.
                bool isAdminstratorLogged = IsUserAdministrator(out isSuccess);
                if (!isAdminstratorLogged)
                {
                    Util.Consoleout("Logged user is not Administrator");
                    Util.Consoleout("Exiting the Application");
                    Console.WriteLine("Press Enter to exit");
                    Console.ReadLine();
                    Environment.Exit(1);
                }
                // The returned path is discarded; the call only writes the resolved home folder to
                // the log.
                getZenHome();
                Util.Log("Starting agent cleanup\n");
                if (!Util.shouldSkipUninstall())
                {
                    Util.Consoleout("Launching zenworksuninstall --quiet. This may take a while ...");
                    // The uninstaller launch has its own try so that a failure there, including an
                    // exception from the DLL rename inside startZenUninstall, is logged and the
                    // manual cleanup below still runs.
                    try
                    {
                        startZenUninstall();

                    }
                    catch (Exception e)
                    {
                        Util.Log("Exception trying to launch ZENworksUninstall.exe " + e.ToString());
                        Util.Log("Continuing with the clean up");
                    }
                }
                Util.Consoleout("Stopping running processes");
                // From here each step overwrites the previous isSuccess value. Running processes
                // are stopped before the package, registry and file removals that follow.
                ProcessHandler.StopZenProcesses(out isSuccess);

                MSIActions.removeMSIS(out isSuccess);

                Util.Consoleout("Deleting Services Registry Entries");
                RegistryHandler.removeServiceRegistryEntries(out isSuccess);

                // remove novell registry entries
                Util.Consoleout("Removing Novell registry entries");
                RegistryHandler.removeOtherRegistryData(out isSuccess);
                
                if (Util.shouldRestoreGina())
                {
                    Util.Consoleout("Restoring MSGina");
                    RegistryHandler.restoreMSGINADll(out isSuccess);
                }

                // cleanupRegistry runs after the optional GINA restore, whatever that restore's
                // outcome.
                RegistryHandler.cleanupRegistry(out isSuccess);

                // Removal of the authentication component happens only with -casa. It deletes the
                // component's folder under the 32-bit program files location, also the native one
                // on 64-bit, then its shared assemblies and the installer's registry records of
                // them.
                if (Util.shouldRemoveCasa())
                {
                    Util.Log("removing casa from " + getCasaHome());
                    FileHandler.removeFile(getCasaHome(), out isSuccess);

                    // getOSArchitecture is compared only with 64; any other value is treated as
                    // 32-bit here and in the path helpers.
                    int osArch = Util.getOSArchitecture();
                    if (osArch == 64)
                    {
                        Util.Log("removing casa related files in programfiles as well");
                        Util.Log("removing casa from " + getCasaHome64());
                        FileHandler.removeFile(getCasaHome64(), out isSuccess);
                        Util.Log("Removed files from CasaHome64 ");

                    }

                    Util.Log("Deleting casa related files");
                    Util.Log("removing casa assemblies");
                    // The assembly and registry removals share one try. An exception from any
                    // GacRemove call therefore skips the remaining removals, including the
                    // registry values, but the overall cleanup continues.
                    try
                    {
                        Util.Log("Remove CASA from the global assembly cache-BEGIN");
                        string windir = Environment.GetEnvironmentVariable("windir");
                        // Publish.GacRemove is given the full path of each assembly file inside
                        // the global assembly cache folder under %windir%. The three calls cover
                        // one version of one assembly and two versions of another.
                        Publish publish = new Publish();
                        publish.GacRemove(windir + @"\assembly\GAC_MSIL\Novell.Casa.MiCasa\1.7.0.0__35accfbe728f56c2\Novell.Casa.MiCasa.dll");
                        publish.GacRemove(windir + @"\assembly\GAC_MSIL\Novell.Casa.Client.Auth\1.7.0.1__ed0eb71059ea593b\Novell.Casa.Client.Auth.dll");
                        publish.GacRemove(windir + @"\assembly\GAC_MSIL\Novell.Casa.Client.Auth\1.7.0.0__ed0eb71059ea593b\Novell.Casa.Client.Auth.dll");
                        Util.Log("Remove CASA from the global assembly cache- END");

                        Util.Log("Remove registry values which Windows Installer Created- BEGIN");
                        // The same three values are removed under the HKLM\SOFTWARE\Classes path
                        // and, through "HCR", under the classes root path, so both registry views
                        // of the Windows Installer's assembly records are cleared.
                        RegistryHandler.removeRegValue("HKLM", "SOFTWARE\\Classes\\Installer\\Assemblies\\Global\\", RegistryData.casa_micasa_assembly, out isSuccess);
                        RegistryHandler.removeRegValue("HKLM", "SOFTWARE\\Classes\\Installer\\Assemblies\\Global\\", RegistryData.casa_client_auth_assembly, out isSuccess);
                        RegistryHandler.removeRegValue("HKLM", "SOFTWARE\\Classes\\Installer\\Assemblies\\Global\\", RegistryData.casa_client_auth_assembly_ver_1_7_0, out isSuccess);
                        RegistryHandler.removeRegValue("HCR", "Installer\\Assemblies\\Global\\", RegistryData.casa_micasa_assembly, out isSuccess);
                        RegistryHandler.removeRegValue("HCR", "Installer\\Assemblies\\Global\\", RegistryData.casa_client_auth_assembly_ver_1_7_0, out isSuccess);
                        RegistryHandler.removeRegValue("HCR", "Installer\\Assemblies\\Global\\", RegistryData.casa_client_auth_assembly, out isSuccess);
                        Util.Log("Remove registry values which Windows Installer Created- END");

                    }
                    catch (Exception e)
                    {
                        Util.Log("Error while removing CASA assemblies. Exception: " + e.ToString());
                    }
                }


                // The version has to be read before the home folder is deleted below, because it
                // comes from version.txt in that folder. A missing or unreadable file gives 0,
                // which skips the folder step.
                float version = GetInstalledProductVersion();
                float threshold_version = (float)11.2;
                Util.Log("Checking if Agent version is greater than threshold version");
                // Only major.minor is compared. Version "11.3.2" parses to 11.3, which exceeds
                // 11.2 and triggers the cache and pstore cleanup, while "11.2.4" parses to 11.2,
                // which is not greater.
                if (version > threshold_version)
                {
                    Util.Log("Agent version is greater than threshold version");
                    string[] folderlist = { "cache", "pstore" };
                    for (int i = 0; i < folderlist.Length; i++)
                    {
                        try
                        {
                            Util.Consoleout("Trying to delete " + folderlist[i] + " folder");
                            // Each folder name is passed as given to DeleteDirectory.exe. A
                            // non-zero exit code is logged but does not stop the loop.
                            int result = cleanupInaccessibleDir(folderlist[i]);
                            if (result != 0)
                            {
                                Util.Log("Error while deleting folder " + folderlist[i]);
                            }
                        }
                        catch (Exception e)
                        {
                            Util.Log("Error while deleting files. Exception: " + e.ToString());
                            Util.Log(e.StackTrace);
                        }
                        Util.Log(folderlist[i] + " folder deleted");
                    }
                }


                Util.Consoleout("Trying to delete the zenworks home folder");
                Util.Log("Trying to delete the zenworks home folder");
                // The home folder and the agent's folder under the Windows directory are both
                // removed. The undeletedFiles list that FileHandler keeps is read only when it is
                // not null, and each entry is logged as scheduled for deletion at reboot.
                FileHandler.removeFile(getZenHome(), out isSuccess);
                FileHandler.removeFile(getPreAgentPath(), out isSuccess);
                Util.Log("Removed files from zenworks home folder");
                if (FileHandler.undeletedFiles != null)
                {
                    Util.Log("The following files/folders have been marked for deletion on reboot:");
                    foreach (string file in FileHandler.undeletedFiles)
                    {
                        Util.Log(file);
                    }
                }

                RegistryHandler.removeEnvVariables(out isSuccess);

                // Self-removal happens only with -vanish. The three file paths are built from
                // Environment.CurrentDirectory, so they point at the folder the process was
                // started from. The bin folder of the agent home is also handed to
                // removeFileInUse.
                if (Util.getVanish())
                {
                    Util.Log("Marking " + Path.Combine(Environment.CurrentDirectory, "AgentCleanup.exe") + " for deletion on reboot");
                    FileHandler.removeFileInUse(Path.Combine(Environment.CurrentDirectory, "AgentCleanup.exe"));
                    FileHandler.removeFileInUse(Path.Combine(Environment.CurrentDirectory, "MsiLib.dll"));
                    FileHandler.removeFileInUse(Path.Combine(Environment.CurrentDirectory, "DeleteDirectory.exe"));
                    string installPath = getZenHome();
                    FileHandler.removeFileInUse(Path.Combine(installPath, "bin"));
                }

                // Success or failure depends only on Util's error count. The Enter prompt is
                // skipped with -silent or -reboot so that unattended runs do not block.
                if (Util.gerErrorCount() > 0)
                {
                    Util.Log("Agent Cleanup Failed.");
                    Console.WriteLine("Agent Cleanup Failed. Please check the log for details.");
                    if (!arguments.IsTrue("silent") && !arguments.IsTrue("reboot"))
                    {
                        Console.WriteLine("Press Enter to exit");
                        Console.ReadLine();
                    }
                }
                else
                {
                    if (arguments.IsTrue("silent"))
                    {
                        Console.WriteLine(
                            "Successfully performed the agent cleanup.");
                        Console.WriteLine("Note: You must reboot your computer for the changes to take effect");
                    }
                    else
                    {
                        Console.WriteLine(
                            "Successfully performed the agent cleanup.");
                        Console.WriteLine("Note: You must reboot your computer for the changes to take effect");
                        Util.Log("Successfully performed the agent cleanup.");
                        // With -reboot the prompt is skipped so that the reboot step below is
                        // reached without input.
                        if (!arguments.IsTrue("reboot"))
                        {
                            Console.WriteLine("Press Enter to exit");
                            Console.ReadLine();
                        }
                    }
                }
                // The reboot runs after both a successful and a failed cleanup. MessageBox.Show
                // blocks until the user dismisses it, so the 30-second wait starts only then, and
                // the box appears even with -silent.
                if (arguments.IsTrue("reboot"))
                {
                    MessageBox.Show(" Restarts your computer in 30 seconds and will close all your programs ");
                    Thread.Sleep(30000);
                    rebootWorkstation();
                }

            }
            catch (UnauthorizedAccessException)
            {
                // Permission failures from any step end here with a hint, a prompt and exit code
                // 1.
                Console.WriteLine("UnauthorizedAccessException thrown while running the clean up tool.");
                Console.WriteLine("Make sure that you have sufficient permission to run this utility.");
                Console.WriteLine("Press Enter to exit");
                Console.ReadLine();
                Environment.Exit(1);
            }
            catch (Exception e)
            {
               
                // For any other exception, repeated arguments are reported instead of the
                // exception. Each argument is compared by exact text with all earlier ones, so
                // "-casa -casa" prints the duplicate message, while "-casa -CASA" falls through to
                // the full exception text.
                for (int i = 0; i < args.Length; i++)
                {
                    bool alreadyexists = false;
                    for (int j = 0; j < i; j++)
                    {
                        if (args[j] == args[i])
                        {
                            alreadyexists = true;
                            break;
                        }
                    }
                    if (alreadyexists)
                    {
                        Console.WriteLine("Error: Duplicate  Arguments");
                        Console.WriteLine("Press Enter to exit");
                        Console.ReadLine();
                        Environment.Exit(1);
                    }
                }
                Console.WriteLine("Error: Exception occured in AgentcleanupTool");
                Console.WriteLine("Exception : " + e.ToString());              
                Console.WriteLine("Press Enter to exit");
                Console.ReadLine();
                Environment.Exit(1);
            }
            // This completion entry is written only when the run reaches the end; every path that
            // calls Environment.Exit leaves no completion line in the log.
            Util.Log("\n" + DateTime.Now + ": AgentCleanupTool task completed");
        }
        
        /// <summary>
        /// Runs DeleteDirectory.exe by its bare file name, hidden, with the folder name as its only
        /// argument, and blocks until it exits. The exit code is returned unchanged, and the caller
        /// treats 0 as success. If the executable cannot be started, Process.Start throws and the
        /// caller's catch logs it.
        /// </summary>
        public static int cleanupInaccessibleDir( string dirname )
		{
			int retval;

			ProcessStartInfo pInfo = new ProcessStartInfo();
			pInfo.Arguments = dirname;
			pInfo.FileName = "DeleteDirectory.exe";
			pInfo.WindowStyle = ProcessWindowStyle.Hidden;
			pInfo.CreateNoWindow = true;
			using( Process proc = Process.Start( pInfo ) )
			{
				proc.WaitForExit();
				retval = proc.ExitCode;
			}

			return retval;
		}

        /// <summary>
        /// Returns the agent home from its environment variable when that variable is set and
        /// non-empty. Otherwise it returns the default folder under the 32-bit program files
        /// location, which is the (x86) folder on 64-bit Windows. Every call writes the result to
        /// the log.
        /// </summary>
        public static string getZenHome()
        {
            string installPath = Environment.GetEnvironmentVariable("ZENWORKS_HOME");
            if (installPath == null || "".Equals(installPath))
            {
                int osArch = Util.getOSArchitecture();
                if (osArch == 64)
                {
                    installPath = Environment.ExpandEnvironmentVariables("%PROGRAMFILES(x86)%") + "\\novell\\zenworks";

                }
                else
                {
                    installPath = Environment.ExpandEnvironmentVariables("%PROGRAMFILES%") + "\\novell\\zenworks";

                }
            }
            Util.Log("ZENWORKS_HOME : " + installPath);
            return installPath;
        }

        /// <summary>
        /// Always builds the default program files path, ignoring the home environment variable,
        /// with the same architecture choice as getZenHome. It then lowercases the whole path and
        /// swaps the agent's trailing folder segment for the component's, so the returned path is
        /// entirely lowercase.
        /// </summary>
        public static string getCasaHome()
        {
            string installPath = Environment.ExpandEnvironmentVariables("%PROGRAMFILES%") + "\\novell\\zenworks";
            int osArch = Util.getOSArchitecture();
            if (osArch == 64)
            {
                installPath = Environment.ExpandEnvironmentVariables("%PROGRAMFILES(x86)%") + "\\novell\\zenworks";            

            }
            installPath = installPath.ToLowerInvariant();
            installPath = installPath.Replace("novell\\zenworks", "novell\\casa");
            Util.Log("CASA_DIR : " + installPath);
            return installPath;
        }
        /// <summary>
        /// Same derivation as getCasaHome but always from %PROGRAMFILES% with no architecture
        /// check; Main calls it only on 64-bit as a second location.
        /// </summary>
        public static string getCasaHome64()
        {
            string installPath = Environment.ExpandEnvironmentVariables("%PROGRAMFILES%") + "\\novell\\zenworks";
            installPath = installPath.ToLowerInvariant();
            installPath = installPath.Replace("novell\\zenworks", "novell\\casa");
            Util.Log("CASA_DIR x64 : " + installPath);
            return installPath;
        }
        /// <summary>
        /// Reads every line of version.txt in the folder named by the home variable and joins them
        /// without separators. It keeps only the text around the first dot and parses it with the
        /// invariant culture, so "11.3.2" becomes 11.3 whatever the machine's decimal separator.
        /// Unlike getZenHome there is no fallback folder: an unset variable or missing file returns
        /// 0.
        /// </summary>
        public static float GetInstalledProductVersion()
        {
            string line;
            string data = null;
            float agentversion = 0;

            string strFilePath = System.Environment.GetEnvironmentVariable("ZENWORKS_HOME");
            Util.Log("FilePath : " + strFilePath);
            if (strFilePath != null)
            {
                strFilePath += "\\version.txt";
                Util.Log("File : " + strFilePath);

                if (File.Exists(strFilePath))
                {
                    try
                    {
                        using (System.IO.StreamReader file = new System.IO.StreamReader(strFilePath))
                        {
                            while ((line = file.ReadLine()) != null)
                            {
                                data += line;
                                Util.Log("data : " + data);
                            }
                        }
                        Util.Log("End of While loop (data): " + data);

                        string[] stringSeparators = new string[] { "." };
                        string[] result;
                        // A value with no dot, such as "11", has no result[1], and an empty file
                        // leaves data null. Both throw inside the try and are logged, and the
                        // method returns 0.
                        result = data.Split(stringSeparators, StringSplitOptions.None);
                        data = result[0] + "." + result[1];
                        Util.Log("GetInstalledProductVersion() Data: " + data);
                        agentversion = float.Parse(data, CultureInfo.InvariantCulture);

                    }
                    catch (Exception ex)
                    {
                        Util.Log("File could not be read : " + ex.Message);
                    }
                }
                else
                {
                    Util.Log("Version.txt file doesn't exist ");
                }
            }
            return agentversion;
        }
        /// <summary>
        /// Returns the agent's folder under the Windows directory, which Main deletes right after
        /// the home folder.
        /// </summary>
        public static string getPreAgentPath()
        {
            string windir = Environment.GetEnvironmentVariable("windir");

            string installPath = Environment.ExpandEnvironmentVariables("%windir%") + "\\novell\\zenworks";


            Util.Log("Preagent path : " + installPath);
            return installPath;
        }
        
        /// <summary>
        /// Launches the agent's uninstaller from its bin folder, with bin as the working directory,
        /// and waits for it.
        /// </summary>
        public static void startZenUninstall()
        {
            string zenHome = getZenHome();


            string modFileZU = zenHome + "\\bin\\modules\\UninstallAgent.dll";
            // If bin\modules\UninstallAgent.dll exists it is renamed before the launch. File.Move
            // throws when the new name already exists; that exception escapes to Main, which logs
            // it and skips the launch.
            if (File.Exists(modFileZU))           
            {
                string loopModFileZU = zenHome + "\\bin\\modules\\IUninstallAgent.dll";

                File.Move(modFileZU, loopModFileZU);
            }

            // The extra -a argument is added only when the authentication component is also being
            // removed.
            string arguments = Util.shouldRemoveCasa() ? "-c -i -j -a -q" : "-c -i -j -q";
            ProcessStartInfo pInfo = new ProcessStartInfo();
            pInfo.FileName = zenHome + "\\bin\\zenworksuninstall.exe";
            pInfo.Arguments = arguments;
            pInfo.WorkingDirectory = zenHome + "\\bin";

            try
            {
                Process p = System.Diagnostics.Process.Start(pInfo);
                Util.Log("Launching zenworksuninstall --quiet");
                Util.Log("Waiting for process to finish.");

                // WaitForExit has no timeout, so the cleanup does not continue until the
                // uninstaller exits.
                p.WaitForExit();

            }
            catch (Exception)
            {
                // A start failure is caught here and only printed; it is neither logged nor added
                // to the error count.
                Util.Consoleout("Could not start process.");
            }
        }
        /// <summary>
        /// Reboots through WMI's Win32_OperatingSystem class. EnablePrivileges asks WMI to enable
        /// the caller's privileges for the call, and Win32Shutdown is invoked on every instance the
        /// class returns. The Flags and Reserved parameters are given as strings.
        /// </summary>
        static internal void rebootWorkstation()
        {
            ManagementClass os = new ManagementClass("Win32_OperatingSystem");
            os.Get();
            os.Scope.Options.EnablePrivileges = true;
            ManagementBaseObject parameters = os.GetMethodParameters("Win32Shutdown");
            // 2 = reboot
            parameters["Flags"] = "2";
            parameters["Reserved"] = "0";
            foreach (ManagementObject obj in os.GetInstances())
            {
                obj.InvokeMethod("Win32Shutdown", parameters, null);
            }
        }
        /// <summary>
        /// Reports whether the current token is in the built-in Administrators role. Any exception
        /// yields false, sets isSuccess to false and prints the exception message.
        /// </summary>
        public static bool IsUserAdministrator(out bool isSuccess)
        {
            isSuccess = true;
            bool isAdmin;
            try
            {
                //get the currently logged in user
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                Util.Consoleout("Logged User:" + user.Name);
                WindowsPrincipal principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException ex)
            {
                isAdmin = false;
                isSuccess = false;
                Util.Consoleout(ex.Message + "\n");
            }
            catch (Exception ex)
            {
                isAdmin = false;
                isSuccess = false;
                Util.Consoleout(ex.Message + "\n");
            }
            return isAdmin;
        }
        
        private static void RemoveZSM()
        {
            string strCommand = "";
            try
            {
                strCommand = "msiexec /qn /x {D6C5BB8D-8A3A-495F-8252-DF4E0731209B} STRBR=ReallySuppress STUNINSTALL=1";
                if (ExecuteOnCommandLine(strCommand) != 0)
                {
                    Util.Log("Got a non zero exit code while removing esm");
                }
            }
            catch (Exception ex)
            {
                Util.Log("Got a non zero exit code while removing esm");
                Util.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Writes the command to a .bat file in the temp folder, named from the current tick count
        /// so each call gets a fresh name. It runs the file without a shell window, polls every 20
        /// ms until exit, logs the redirected standard output and the exit code, deletes the file
        /// and returns the exit code. Any exception returns 1.
        /// </summary>
        static int ExecuteOnCommandLine(string command)
        {
            try
            {
                string filename = Path.Combine(Path.GetTempPath(), DateTime.Now.Ticks.ToString());
                filename += ".bat";
                if (File.Exists(filename))
                    File.Delete(filename);

                FileStream fs = File.Create(filename);

                StreamWriter sw = new StreamWriter(fs);
                // Disposing the writer also closes the underlying FileStream, so the batch file is
                // fully written and closed before it is executed.
                using (sw)
                {
                    sw.WriteLine(command);
                }

                Process process = new Process();

                ProcessStartInfo info = new ProcessStartInfo(filename);
                info.CreateNoWindow = true;
                info.UseShellExecute = false;
                info.RedirectStandardError = true;
                info.RedirectStandardOutput = true;
                process.StartInfo = info;
                Util.Log("Executing on commandline - " + command);
                process.Start();
                Thread.Sleep(20);
                while (!process.HasExited)
                {
                    Thread.Sleep(20);
                }
                // Standard output is read only after the process has exited and goes to the log in
                // a single entry.
                StreamReader sr = process.StandardOutput;
                Util.Log("Standard Error returned - " + sr.ReadToEnd());
                Util.Log("Got exit code - " + process.ExitCode);
                if (process.ExitCode != 0)
                {
                    Util.Log("Commandline execution returned exitcode - " + process.ExitCode);
                }
                File.Delete(filename);
                return process.ExitCode;
            }
            catch (Exception)
            {
                Util.Log("Got an exception while executing command.");
                return 1;
            }

        }
    }
}
