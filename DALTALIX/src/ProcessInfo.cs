/*
 * Turns a running process into name and version details and a usable executable path.
 * GetProcessInfo gets the fully qualified, long and short names and an open file handle from
 * ProcessWatch, then reads version fields from that handle. PIDToExePath builds on it and
 * translates NT device paths into UNC or drive-letter paths. It tries fixed network prefixes
 * first, then prefix maps shared through Service.VolumeCache, then a Toolhelp module snapshot; a
 * path found by snapshot is used to learn a new map for later calls. The other static helpers walk
 * Toolhelp snapshots for parent, name and module data, or terminate a process with retries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using DALTALIX.DriverIO.ProcessWatch;
using DALTALIX.Log;
using DALTALIX.Native.Win32;
using DALTALIX.Primitives;
using DALTALIX.Volumes;






namespace DALTALIX
{
    /// <summary>
    /// Wraps the FileVersionInfo for a process, and adds a process' name info.
    /// </summary>
    public partial class ProcessInfo
    {
        /// <summary>
        /// Version flag bits, where each Is* property below tests one bit; a value of 0x5 makes
        /// IsDebug and IsPatched true and the rest false.
        /// </summary>
        int mFlags;

        #region versionSetters
        /// <summary>
        /// Pairs each version-resource string name with a setter for the matching property, so a
        /// value found under a name is stored through one table lookup; names not listed here have
        /// no property to receive them.
        /// </summary>
        static readonly KeyValuePair<string, Action<ProcessInfo, string>>[] versionSetters = new KeyValuePair<string, Action<ProcessInfo, string>>[] {
             new KeyValuePair<string, Action<ProcessInfo, string>>("CompanyName", (pvi,value) => pvi.CompanyName = value),
             new KeyValuePair<string, Action<ProcessInfo, string>>("FileDescription", (pvi, value) => pvi.FileDescription = value),
             new KeyValuePair<string, Action<ProcessInfo, string>>("FileVersion", (pvi, value) => pvi.FileVersion = value),
             new KeyValuePair<string, Action<ProcessInfo, string>>("InternalName", (pvi, value) => pvi.InternalName = value),
             new KeyValuePair<string, Action<ProcessInfo, string>>("LegalCopyright", (pvi, value) => pvi.LegalCopyright = value),
             new KeyValuePair<string, Action<ProcessInfo, string>>("OriginalFilename", (pvi, value) => pvi.OriginalFilename = value),
             new KeyValuePair<string, Action<ProcessInfo, string>>("ProductName", (pvi, value) => pvi.ProductName = value),
             new KeyValuePair<string, Action<ProcessInfo, string>>("ProductVersion", (pvi, value) => pvi.ProductVersion = value),
             new KeyValuePair<string, Action<ProcessInfo, string>>("Comments", (pvi, value) => pvi.Comments = value),
             new KeyValuePair<string, Action<ProcessInfo, string>>("LegalTrademarks", (pvi, value) => pvi.LegalTrademarks = value),
             new KeyValuePair<string, Action<ProcessInfo, string>>("PrivateBuild", (pvi, value) => pvi.PrivateBuild = value),
             new KeyValuePair<string, Action<ProcessInfo, string>>("SpecialBuild", (pvi, value) => pvi.SpecialBuild = value),
        };
        #endregion //versionSetters

        /// <summary>
        /// Private, so instances come only from GetProcessInfo, which sets the name properties
        /// before version data is read.
        /// </summary>
        private ProcessInfo() { }

        /// <summary>
        /// Gets the fully qualified name of the application.
        /// </summary>
        public String Filename
        {
            // Same value as FullyQualifiedName; there is no separate backing field.
            get { return FullyQualifiedName; }
        }

        public String FullyQualifiedName { get; private set; }
        /// <summary>
        /// Universal Naming Convention[UNC] path
        /// </summary>
        public String LongFilename { get; private set; }
        /// <summary>
        /// This may contain a Device path
        /// </summary>
        public String ShortFilename { get; private set; }

        /// <summary>
        /// Gets the internal name of the file, if one exists.
        /// </summary>
        public String InternalName { get; private set; }
        /// <summary>
        /// Gets the original name of the file, if one exists.
        /// </summary>
        public String OriginalFilename { get; private set; }
        /// <summary>
        /// Gets the comments associated with the file.
        /// </summary>
        public String Comments { get; private set; }
        /// <summary>
        /// Gets the name of the company that created the file.
        /// </summary>
        public String CompanyName { get; private set; }
        /// <summary>
        /// Gets the name of the product the file is a part of.
        /// </summary>
        public String ProductName { get; private set; }
        /// <summary>
        /// Gets the description of the file.
        /// </summary>
        public String FileDescription { get; private set; }
        /// <summary>
        /// Gets the version of the file.
        /// </summary>
        public String FileVersion { get; private set; }
        /// <summary>
        /// Gets the natural language name of the file.
        /// </summary>
        public String Language { get; private set; }
        /// <summary>
        /// Gets the copyright information for the file.
        /// </summary>
        public String LegalCopyright { get; private set; }
        /// <summary>
        /// Gets the trademark information for the file.
        /// </summary>
        public String LegalTrademarks { get; private set; }
        /// <summary>
        /// Gets informartion about a private version of the file.
        /// </summary>
        public String PrivateBuild { get; private set; }
        /// <summary>
        /// Gets the product version of the file.
        /// </summary>
        public String ProductVersion { get; private set; }
        /// <summary>
        /// Gets information about how this version of the file differs 
        /// from the standard version.
        /// </summary>
        public String SpecialBuild { get; private set; }

        /// <summary>
        /// Gets the <see cref="P:ProductMajorPart"/>
        /// </summary>
        public int FileMajorPart { get; private set; }

        /// <summary>
        /// Gets the <see cref="P:ProductMinorPart"/>
        /// </summary>
        public int FileMinorPart { get; private set; }

        /// <summary>
        /// Gets the <see cref="P:ProductBuildPart"/>
        /// </summary>
        public int FileBuildPart { get; private set; }

        /// <summary>
        /// Gets the <see cref="P:ProductPrivatePart"/>
        /// </summary>
        public int FilePrivatePart { get; private set; }

        /// <summary>
        /// Gets the <see cref="P:ProductMajorPart"/> that was used to create the file.
        /// </summary>
        public int ProductMajorPart { get; private set; }

        /// <summary>
        /// Gets the <see cref="P:ProductMinorPart"/> that was used to create the file.
        /// </summary>
        public int ProductMinorPart { get; private set; }

        /// <summary>
        /// Gets the <see cref="P:ProductBuildPart"/> that was used to create the file.
        /// </summary>
        public int ProductBuildPart { get; private set; }

        /// <summary>
        /// Gets the <see cref="P:ProductPrivatePart"/> that was used to create the file.
        /// </summary>
        public int ProductPrivatePart { get; private set; }

        /// <summary>
        /// Gets a value that specifies whether the file contains debugging
        /// information or is compiled with debugging features enabled.
        /// </summary>
        public bool IsDebug
        {
            get { return (mFlags & 0x1) != 0; }
        }

        /// <summary>
        /// Gets a value that specifies whether the file has been modified
        /// and is not identical to the original shipping file of the same version
        /// number.
        /// </summary>
        public bool IsPatched
        {
            get { return (mFlags & 0x4) != 0; }
        }

        /// <summary>
        /// Gets a value that specifies whether the file is a development version,
        /// not a commercially released product.
        /// </summary>
        public bool IsPreRelease
        {
            get { return (mFlags & 0x2) != 0; }
        }

        /// <summary>
        /// Gets a value that specifies whether the file was not built
        /// using standard release procedures.
        /// </summary>
        public bool IsPrivateBuild
        {
            get { return (mFlags & 0x8) != 0; }
        }

        /// <summary>
        /// Gets a value that specifies whether the file is a special build.
        /// </summary>
        public bool IsSpecialBuild
        {
            get { return (mFlags & 0x20) != 0; }
        }

        /// <summary>
        /// On Windows DirectorySeparatorChar is the backslash, so both arrays split on the same
        /// character; deviceSepArray stays fixed for NT device paths, which always use backslashes.
        /// </summary>
        static char[] pathSepArray = new char[] { Path.DirectorySeparatorChar };
        static char[] deviceSepArray = new char[] { '\\' };
        /// <summary>
        /// Network redirector device prefixes. PIDToExePath strips them case-insensitively and puts
        /// one backslash in front, so \Device\Mup\srv\share\a.exe becomes \\srv\share\a.exe.
        /// </summary>
        const string DEVICE_MUP = @"\DEVICE\MUP";
        const string DEVICE_LANMAN = @"\Device\LanmanRedirector";

        /// <summary>
        /// Returns null when ProcessWatch cannot supply the names; otherwise returns an instance
        /// whose version fields come from the executable's open file handle.
        /// </summary>
        public static ProcessInfo GetProcessInfo(uint processID)
        {
            ProcessInfo result = null;

            // The watch is disposed at the end of the block, after the file handle it handed out
            // has been closed.
            using (ProcessWatch watch = new ProcessWatch("GetProcessInfo"))
            {
                string fullyQualifiedName, longFileName, shortName;
                IntPtr fileHandle;
                if (watch.GetProcessNames(processID, out fullyQualifiedName, out longFileName, out shortName, out fileHandle))
                {
                    result = new ProcessInfo() { FullyQualifiedName = fullyQualifiedName, LongFilename = longFileName, ShortFilename = shortName };
                    // The handle is closed in finally so a failure while reading version data does
                    // not leak it; the exception still reaches the caller.
                    try
                    {
                        result.GetVersionFromHandle(fileHandle, processID);
                    }
                    finally
                    {
                        watch.CloseProcessFileHandle(processID, fileHandle);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Return the pid's executable path.
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        static public int ExecPath(int pid, out string exePath)
        {
            // Returns 1 when the snapshot cannot be taken or enumerated and 0 when pid is found.
            // When the walk ends with no match it returns the last Win32 error left by
            // Process32Next. exePath stays empty unless pid is found.
            int hr = 1;
            kernel.PROCESSENTRY32 procEntry = new kernel.PROCESSENTRY32();
            exePath = string.Empty;

            // A snapshot of every process in the system; the process id argument is ignored for
            // this snapshot kind.
            IntPtr hSnap = kernel.CreateToolhelp32Snapshot(kernel.SnapshotFlags.Process, 0);
            // INVALID_HANDLE_VALUE (-1) signals failure; nothing was opened, so no handle needs
            // closing.
            if (Conversion.IntPtrCompare(hSnap, -1) == 0)
            {
                return hr;
            }
            try
            {
                // dwSize must hold the structure size before Process32First is called, or the call
                // fails.
                procEntry.dwSize = (uint)Marshal.SizeOf(procEntry);

                if (kernel.Process32First(hSnap, ref procEntry) == false)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.ProcessHJWF, "ParentPID:ProcessId Process32First error: {0}", Marshal.GetLastWin32Error());
                    return hr;
                }
                bool found = false;
                // hr becomes 0 only once enumeration has started; it is replaced below if the loop
                // runs out without a match.
                hr = 0;
                do
                {
                    if (procEntry.th32ProcessID == pid)
                    {
                        // szExeFile is the executable file name recorded in the snapshot entry.
                        exePath = procEntry.szExeFile;
                        found = true;
                        break;
                    }
                } while (kernel.Process32Next(hSnap, ref procEntry));
                if (!found)
                {
                    hr = Marshal.GetLastWin32Error();
                }
            }
            finally
            {
                // Just in case
                kernel.CloseHandle(hSnap);
            }
            return hr;
        }

        /// <summary>
        /// Return the pid's parent pid.
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        static public int ParentProcessId(int pid)
        {
            // Returns 0 for every failure and for a pid that is not in the snapshot, so callers
            // cannot tell those cases from a real parent id of 0.
            int ppid = 0;
            kernel.PROCESSENTRY32 procEntry = new kernel.PROCESSENTRY32();

            IntPtr hSnap = kernel.CreateToolhelp32Snapshot(kernel.SnapshotFlags.Process, 0);
            if (Conversion.IntPtrCompare(hSnap, -1) == 0)
            {
                return 0;
            }
            try
            {
                procEntry.dwSize = (uint)Marshal.SizeOf(procEntry);

                if (kernel.Process32First(hSnap, ref procEntry) == false)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.ProcessHJWF, "ParentPID:ProcessId Process32First error: {0}", Marshal.GetLastWin32Error());
                    return 0;
                }
                do
                {
                    if (procEntry.th32ProcessID == pid)
                    {
                        // The parent id is the one recorded when the process was created; that
                        // parent may have exited since.
                        ppid = procEntry.th32ParentProcessID;
                        break;
                    }
                } while (kernel.Process32Next(hSnap, ref procEntry));

            }
            finally
            {
                // Just in case
                kernel.CloseHandle(hSnap);
            }
            return ppid;
        }


        /// <summary>
        /// Via pid, return the modules name and the full path to its location.
        /// </summary>
        /// <param name="pid"></param>
        /// <param name="modName"></param>
        /// <param name="exePath"></param>
        /// <returns></returns>
        static public int ModuleInfo(int pid, out string modName, out string exePath)
        {
            kernel.MODULEENTRY32 entry = new kernel.MODULEENTRY32();
            modName = null;
            exePath = null;

            // A module snapshot for pid, whose first entry is the process's main executable
            // module, which is why only Module32First is called. On failure the Win32 error is
            // returned directly, unlike ExecPath, which returns 1.
            IntPtr hSnap = kernel.CreateToolhelp32Snapshot(kernel.SnapshotFlags.Module, pid);
            if (Conversion.IntPtrCompare(hSnap, -1) == 0)
            {
                return Marshal.GetLastWin32Error();
            }
            try
            {
                entry.dwSize = (uint)Marshal.SizeOf(entry);

                if (kernel.Module32First(hSnap, ref entry) == false)
                {
                    // The error code goes back to the caller; PIDToExePath retries on 18 and 299
                    // coming from here.
                    int hr = Marshal.GetLastWin32Error();
                    Service.Log.Write(LogSeverity.Error, LogCat.ProcessHJWF, "ModuleInfo:Module32First error: {0}", hr);
                    return hr;
                }
                modName = entry.module;
                exePath = entry.exePath;
            }
            finally
            {
                kernel.CloseHandle(hSnap);
            }
            // A return of 0 means modName and exePath hold the first module's values; on any
            // failure both stay null.
            return 0;
        }

        /// <summary>
        /// Attempt to terminate pid.
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        public static int Terminate(int pid)
        {
            IntPtr hProc;
            // Up to five attempts, 75 ms apart; the loop ends early on the first attempt that both
            // opens and terminates the process.
            int maxRetries = 0;
            int hr = 0;
            try
            {
                do
                {
                    // hr is reset on each attempt, so the value returned is the error from the
                    // last failed attempt, or 0 on success.
                    hr = 0;
                    hProc = kernel.OpenProcess((uint)Kernel.DisAccessRights.PROCESS_TERMINATE, false, pid);
                    if (hProc == IntPtr.Zero)
                    {
                        hr = Marshal.GetLastWin32Error();
                    }
                    else
                    {
                        // The exit code passed is 0, and the handle is closed whether or not
                        // termination succeeded.
                        if (kernel.TerminateProcess(hProc, 0) == false)
                            hr = Marshal.GetLastWin32Error();

                        kernel.CloseHandle(hProc);
                    }

                    if (hr == 0)
                        break;

                    Thread.Sleep(75);
                    maxRetries++;
                } while (maxRetries < 5);
            }
            catch (InvalidOperationException e)
            {
                // An InvalidOperationException ends the attempts, and the current hr is returned.
                e.DoNothing();
            }
            return hr;
        }

        /// <summary>
        /// Fills exePath with a drive-letter or UNC path for pid. The ref name arguments are
        /// overwritten only when fqPath arrives empty and GetProcessInfo succeeds, and sessionID is
        /// -1 when the session cannot be read. Sources are tried in order: network prefixes, cached
        /// maps, the module snapshot (which also learns a map), then fqPath itself.
        /// </summary>
        public static void PIDToExePath(ILogSource logger, int pid, ref string fqPath, out string exePath, out int sessionID, ref string longFilename, ref string shortFilename, ref string originalName, ref string internalName)
        {
            sessionID = -1;
            exePath = string.Empty;
            string[] devicePathParts = null;

            // Obtain the terminalSessionID?
            try
            {
                // A false return sets sessionID to -1, the same marker it keeps when the call
                // throws.
                if (!kernel.ProcessIdToSessionId(pid, ref sessionID))
                    sessionID = -1;
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, logger, eSensitivity.ExtendedLogging, ex,
                    "{0}: ProcessIdToSessionId: {1}", MethodInfo.GetCurrentMethod().Name, pid);
            }

            // if no path provided, use the PID to obtain it.
            if (string.IsNullOrEmpty(fqPath))
            {
                try
                {
                    // Called only when no path was supplied; an exception is logged and the method
                    // carries on with whatever fqPath holds.
                    ProcessInfo pi = ProcessInfo.GetProcessInfo((uint)pid);
                    if (pi != null)
                    {
                        fqPath = pi.FullyQualifiedName;
                        longFilename = pi.LongFilename;
                        shortFilename = pi.ShortFilename;
                        originalName = pi.OriginalFilename;
                        internalName = pi.InternalName;
                    }
                }
                catch (Exception ex)
                {
                    Service.Log.Write(LogSeverity.Error, logger, ex, "{0}: GetProcessInfo - {1}",
                        MethodInfo.GetCurrentMethod().Name, pid);
                }
            }

            // Only NT device-style paths are translated here; a path already in DOS or UNC form
            // goes straight to the module-snapshot step below.
            if (!string.IsNullOrEmpty(fqPath) && fqPath.StartsWith(@"\Device\", StringComparison.InvariantCultureIgnoreCase))
            {
                //looks like MUP - just map the beginning of the UNC,
                if (fqPath.StartsWith(DEVICE_MUP, StringComparison.InvariantCultureIgnoreCase))
                {
                    exePath = @"\" + fqPath.Substring(DEVICE_MUP.Length);
                }
                //redirector?
                else if (fqPath.StartsWith(DEVICE_LANMAN, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Stripped the same way as MUP: \Device\LanmanRedirector\srv\share\a.exe
                    // becomes \\srv\share\a.exe.
                    exePath = @"\" + fqPath.Substring(DEVICE_LANMAN.Length);
                }
                else
                {
                    //first, split path into parts for evaluation below.
                    devicePathParts = fqPath.Split(deviceSepArray);

                    //is paths mapped?  map them.
                    List<PathMap> pathMapCache;
                    // The leading backslash makes the first split part empty:
                    // \Device\HarddiskVolume2\Apps\x.exe splits into "", Device, HarddiskVolume2,
                    // Apps, x.exe. devicePathParts stays set even when no map matches, which tells
                    // the step below to learn a new map.
                    Service.VolumeCache.CurrentPathMapList(out pathMapCache);

                    // Maps are matched by case-insensitive prefix, and the first match wins.
                    foreach (PathMap map in pathMapCache)
                    {
                        if (fqPath.StartsWith(map.DevicePrefix, StringComparison.InvariantCultureIgnoreCase)
                            && (fqPath.Length == map.DevicePrefix.Length || fqPath[map.DevicePrefix.Length] == '\\'))
                        {
                            // With RootPath C:, DevicePrefix \Device\HarddiskVolume2 and
                            // DevicePrefixCnt 3, the parts from index 3 on are appended: C:\ plus
                            // Apps plus x.exe gives C:\Apps\x.exe.
                            exePath = map.RootPath + "\\";
                            for (int i = map.DevicePrefixCnt; i < devicePathParts.Length; i++)
                            {
                                exePath = Path.Combine(exePath, devicePathParts[i]);
                            }
                            // Reports the hit back to the shared cache before leaving the loop.
                            Service.VolumeCache.PathMapUsed(map);
                            break;
                        }
                    }
                }
            }

            // Validate the fqpath and expand a relative path if so.
            if (string.IsNullOrEmpty(exePath))
            {
                // Runs whenever no prefix or map produced a path, including for paths that were
                // never device paths.
                int hr;
                int tryCount = 0;
                try
                {
                    while (true)
                    {
                        string moduleName;
                        // Each attempt takes a fresh module snapshot, and a non-empty exePath ends
                        // the loop whatever hr is.
                        hr = ProcessInfo.ModuleInfo((int)pid, out moduleName, out exePath);
                        if (!string.IsNullOrEmpty(exePath))
                            break;

                        switch (hr)
                        {
                            case 18:    // The name you tried to select was too long!
                            case 299:   // Partial copy read error - Noval with WPF apps.  Not a true error
                                // Errors 18 and 299 are retried, with up to ten attempts and a 250
                                // ms pause after each failure. On the tenth, the inner break
                                // leaves the switch and the outer break ends the loop.
                                ++tryCount;
                                Thread.Sleep(250);
                                if (tryCount < 10)
                                    continue;
                                break;
                            default:
                                // Any other error is not retried and tryCount stays unchanged, so
                                // the TryCount log below appears only after a retryable error.
                                Service.Log.Write(LogSeverity.Error, logger, "Process: root: {0}, res: {1}, assume terminated", pid, hr);
                                break;
                        }
                        break;
                    }

                    if (tryCount > 0)
                    {
                        Service.Log.Write(LogSeverity.Error, logger, "TryCount: {0}, res: {1}", tryCount, hr);
                    }

                    if (!string.IsNullOrEmpty(exePath))
                    {
                        // Non-null only when fqPath was a device path that no cached map matched,
                        // so the new DOS path can be compared with it to learn a map.
                        if (devicePathParts != null)
                        {
                            //split path into parts - leveraging spaces and slashes is too defensive

                            string[] exePathParts = exePath.Split(pathSepArray);
                            //reverse search, evaluating path parts to find the root part of the fqPath
                            //path.map and root will not be the same until parts are encountered that do
                            //not match!
                            int rootCnt = 0, prefixCnt = 0;
                            // Walks both part lists from the end while names match, stopping at
                            // the first differing pair. Example: C:, Apps, x.exe against "",
                            // Device, HarddiskVolume2, Apps, x.exe matches x.exe and Apps, then
                            // differs at C: versus HarddiskVolume2, giving rootCnt 1 and prefixCnt
                            // 3.
                            for (int p = exePathParts.Length, t = devicePathParts.Length; p > 0 && t > 0; p--, t--)
                            {
                                if (string.Compare(exePathParts[p - 1], devicePathParts[t - 1], StringComparison.InvariantCultureIgnoreCase) != 0)
                                {
                                    rootCnt = p;
                                    prefixCnt = t;
                                    break;
                                }
                            }
                            string rootPath = string.Empty;
                            string devicePrefix = string.Empty;

                            // Rebuilds the root from the parts before the mismatch, giving C: in
                            // the example.
                            for (int i = 0; i < rootCnt; i++)
                            {
                                rootPath = Path.Combine(rootPath, exePathParts[i]);
                            }

                            for (int i = 0; i < prefixCnt; i++)
                            {
                                // The empty first part left by the leading backslash is skipped,
                                // and each kept part gets a backslash in front, so the example
                                // yields \Device\HarddiskVolume2.
                                if (string.IsNullOrEmpty(devicePathParts[i]) && i == 0)
                                    continue;
                                devicePrefix = devicePrefix + @"\" + devicePathParts[i];
                            }
                            // The new map starts with one match and goes into the shared cache, so
                            // the next path under the same device prefix is translated by the map
                            // loop above without a snapshot.
                            PathMap pathMap = new PathMap();
                            pathMap.RootPath = rootPath;
                            pathMap.DevicePrefixCnt = prefixCnt;
                            pathMap.DevicePrefix = devicePrefix;
                            pathMap.MatchCount = 1;
                            Service.VolumeCache.PathMapAdd(pathMap);
                        }
                    }
                    else
                    {
                        // fallback
                        exePath = fqPath;
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is logged with whatever exePath held at that moment, and the
                    // method still goes on to the tsclient rewrite.
                    Service.Log.Write(LogSeverity.Error, logger, ex, "{0}: ExePath Expansion: {1}, exePath: {2}",
                        MethodInfo.GetCurrentMethod().Name, pid, exePath);
                }
            }

            // Applied last so it covers paths from every branch above.
            FixTsClientPrefix(ref exePath, sessionID);
        }

        /// <summary>
        /// Replaces the tsclient host with the session's client name read through WTS, so
        /// \\tsclient\c\x.exe becomes \\NAME\c\x.exe for a client named NAME. Paths with any other
        /// host, and a null exePath, are left unchanged.
        /// </summary>
        static void FixTsClientPrefix(ref string exePath, int sessionID)
        {
            if (exePath != null && exePath.StartsWith(@"\\tsclient\", StringComparison.InvariantCultureIgnoreCase))
            {
                // Special case.  \\tsclient\c is acutally a redirected local drive.
                // replce the host name with the the client system that has is redirecting it's drive,
                string clientName = DALTALIX.Native.Win32.wtsapi.QueryWTSSessionInformationAsString(IntPtr.Zero, sessionID, DALTALIX.Native.Win32.wtsapi.WTS_INFO_CLASS.WTSClientName);
                exePath = @"\\" + clientName + @"\" + exePath.Substring(@"\\tsclient\".Length);
            }
        }

    }
}
