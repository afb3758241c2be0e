/*
 * Wraps one kernel filter driver's control device and the install steps around it. Each public
 * request fills an input struct and signs its payload with the GUID read from the driver's
 * registry Parameters key. It then copies the struct to unmanaged memory and sends it through
 * Control, which opens the device first; a finally block frees the memory, closes the handle and
 * ends the logged request. Static members choose between two driver names, caching the choice in
 * g_driverName under g_lock, and copy, verify, enable, disable and remove driver files and
 * registry entries. Reading events follows a register, wait, drain order: a Register method hands
 * the driver a kernel event, a WaitFor method blocks on it, and HandleEvents or HandleGUSEvents
 * loops the fetch requests and passes each record to a handler interface. The driver version from
 * GetVersion selects between the V0 and VA record layouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using DALTALIX.Log;
using DALTALIX.Native.Win32;
using DALTALIX.Primitives;
using DALTALIX.ServiceControl;

namespace DALTALIX.DriverIO.FileSystem
{

    #region FSFDException Class
    /// <summary>
    /// Carries the failing step name and the driver result in its message; the int form shows the
    /// code both as text from PrintableErrorCodes and in hex, so errCode 5 gives "Name.return:
    /// &lt;text&gt; [0x5]".
    /// </summary>
    [Serializable]
    public class FSFDException : Exception
    {
        public FSFDException(string szMethod, int errCode)
            : base(szMethod + ".return: " + PrintableErrorCodes.FSFDErrorToString(errCode) + " " + string.Format("[0x{0}]", (errCode).ToString("x")))
        {
        }

        /// <summary>
        /// Used when the failure is not a numeric driver code, such as a reply shorter than its
        /// header or a driver version that lacks a request.
        /// </summary>
        public FSFDException(string szMethod, string szReturn)
            : base(szMethod + ".return: " + szReturn)
        {
        }
    }
    #endregion

    /// <summary>
    /// One instance wraps one device path and owns a Driver object plus up to two native event
    /// handles, all released by Dispose; the static members share the cached driver name and the
    /// process-wide InUse flag.
    /// </summary>
    public class FSFD : IDisposable, ILogSource
    {
        // Only public device driver
        public const UInt32 DRIVER_VERSION = 0x11030A;	/* The version number of the driver */

        private static string m_HKLM_Root = "HKEY_LOCAL_MACHINE";
        /// <summary>
        /// Serialises DetermineDriverName and IsLoaded so that only one thread probes the devices
        /// and writes g_driverName.
        /// </summary>
        private static object g_lock = new object();
        /// <summary>
        /// Driver name shared by all instances; empty until DetermineDriverName finds a running or
        /// shipped driver, and this file only ever sets it to one of the two driver names, never
        /// back to empty.
        /// </summary>
        private static string g_driverName = string.Empty;

        private string m_description;
        private string m_deviceName;
        private string m_subKey;
        private string m_keyName;
        /// <summary>
        /// Cached result of GetVersionInternal; zero means not yet read, so after one successful
        /// reply each instance answers version questions without device I/O.
        /// </summary>
        private UInt32 m_driverVersion;
        private List<string> m_fileNames;
        private List<string> m_dacFileNames;
        /// <summary>
        /// Signing key for Auth and AuthBuffer, read from the driver's Parameters key in
        /// SetupDriver; when it is null or empty every signed request throws before any device I/O.
        /// </summary>
        private string m_szGuid = null;
        private Driver m_driver;
        /// <summary>
        /// Auto-reset event handed to the driver by RegisterForEvents and waited on by
        /// WaitForReportEvent; created at most once per instance and closed in Dispose.
        /// </summary>
        private IntPtr m_hEvent;
        /// <summary>
        /// Same role as m_hEvent for the user-query channel: created by RegisterForGUSEvents,
        /// waited on by WaitForReportGUSEvent, closed in Dispose.
        /// </summary>
        private IntPtr m_hGUSEvent;
        /// <summary>
        /// Process-wide flag set the first time any instance opens its device; the InUse setter
        /// ignores false, so the flag only ever goes from false to true.
        /// </summary>
        private static bool m_inUse = false;

        /// <summary>
        /// Derives every per-driver name from one driver name, so "ZESFSMF" gives device
        /// \\.\ZESFSMF, subkey SYSTEM\CurrentControlSet\Services\ZESFSMF\Parameters and file list
        /// ZESFSMF.sys; the GUID lookup comes last because it needs m_keyName.
        /// </summary>
        private void SetupDriver(string description, string driverName)
        {
            // Description for the public device driver
            m_description = description;
            // Win32 device namespace path opened by Driver.Open for each request.
            m_deviceName = string.Format(@"\\.\{0}", driverName); /* Device name for the public device driver */
            // Relative to Registry.LocalMachine; ClearRegStorePath removes a value from this key.
            m_subKey = string.Format("SYSTEM\\CurrentControlSet\\Services\\{0}\\Parameters", driverName);
            m_fileNames = new List<string>();
            m_fileNames.Add(string.Format("{0}.sys", driverName));

            m_dacFileNames = new List<string>();
            // The DAC file list is fixed and does not depend on driverName.
            m_dacFileNames.Add("zesdac.sys");

            // Full path including the hive name, the form Driver.GetGuidForDriver is given, unlike
            // m_subKey.
            m_keyName = m_HKLM_Root + @"\" + m_subKey;
            m_driver = new Driver(m_description, m_deviceName);

            // The events are created lazily by the Register methods; zero here lets Dispose tell
            // whether there is a handle to close.
            m_hEvent = IntPtr.Zero;
            m_hGUSEvent = IntPtr.Zero;
            // Fills m_szGuid by ref; if nothing is found it stays null and Auth later throws.
            Driver.GetGuidForDriver(m_keyName, ref m_szGuid);
        }

        #region Constructors
        /// <summary>
        /// Lets DetermineDriverName probe a named driver directly; the public constructor would
        /// call DetermineDriverName again and re-enter it.
        /// </summary>
        private FSFD(string description, string driverName)
        {
            SetupDriver(description, driverName);
        }

        /// <summary>
        /// Uses whatever DetermineDriverName picks; when neither driver is running or shipped the
        /// name is empty and the device path becomes \\.\ with no name after it.
        /// </summary>
        public FSFD(string description)
        {
            string driverName = DetermineDriverName;
            SetupDriver(description, driverName);
        }

        /// <summary>
        /// Runs only when Dispose was not called; it closes the native event handles but leaves
        /// m_driver alone, since managed objects may already have been finalized.
        /// </summary>
        ~FSFD()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// Logs the request name and makes it the Driver's current request; each StartIOCtl below
        /// is paired with a CompleteIOCtl, normally in a finally block.
        /// </summary>
        private void StartIOCtl(string curIOCtl)
        {
            Service.Log.Write(LogSeverity.Info, this, "Starting: {0}", curIOCtl);
            m_driver.StartIOCtl(curIOCtl);
        }

        private void CompleteIOCtl()
        {
            Service.Log.Write(LogSeverity.Info, this, "Complete: {0}", m_driver.CurIOCtl);
            m_driver.CompleteIOCtl();
        }

        #region Properties
        public string ObjectName
        {
            get { return "FSFDDriver: " + m_description; }
        }
        public LogCat LCat { get { return LogCat.WinFS; } }

        public LogCat LCat2 { get { return LogCat.None; } }

        public eSensitivity Sensitivity { get { return eSensitivity.Mandatory; } }

        /// <summary>
        /// Picks the driver in priority order and caches it: a running mini-filter, then a running
        /// legacy driver, then a mini-filter binary present in the Drivers folder, then a legacy
        /// binary. Probing a running driver means sending a signed version request through a
        /// throw-away instance. When nothing matches, an empty string is returned and the next call
        /// probes again.
        /// </summary>
        public static string DetermineDriverName
        {
            get
            {
                lock (g_lock)
                {
                    if (string.IsNullOrEmpty(g_driverName))
                    {
                        // check for the mini-filter driver running
                        using (FSFD fsfd = new FSFD("DetermineAvailability", MINI_FILTER_DRIVER_NAME))
                        {
                            if (fsfd.IsRunning())
                            {
                                g_driverName = MINI_FILTER_DRIVER_NAME;
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(g_driverName))
                    {
                        // look for the legacy driver running
                        using (FSFD fsfd = new FSFD("DetermineAvailability", LEGACY_DRIVER_NAME))
                        {
                            if (fsfd.IsRunning())
                            {
                                g_driverName = LEGACY_DRIVER_NAME;
                            }
                        }
                    }
                    // Neither device answered, so the choice falls back to the binaries shipped on
                    // disk; the mini-filter wins when both are present.
                    if (string.IsNullOrEmpty(g_driverName))
                    {
                        // check availability
                        if (IsMiniFilterAvailable)
                        {
                            g_driverName = FSFD.MINI_FILTER_DRIVER_NAME;
                        }
                        else if (IsLegacyDriverAvailable)
                        {
                            g_driverName = FSFD.LEGACY_DRIVER_NAME;
                        }
                    }
                    return g_driverName;
                }
            }
        }

        /// <summary>
        /// Checks only that the packaged binary exists; the suffix follows OS.Is32Bit, so on 64-bit
        /// Windows it looks for Drivers\ZESFSMF.sys.x64 under the executable path.
        /// </summary>
        public static bool IsMiniFilterAvailable
        {
            get
            {
                string path1 = System.IO.Path.Combine(Directories.Instance.ExecPath, "Drivers");
                string filePath = string.Empty;
                if (DALTALIX.Primitives.OS.Is32Bit)
                {
                    filePath = System.IO.Path.Combine(path1, string.Format("{0}.sys.x86", FSFD.MINI_FILTER_DRIVER_NAME));
                }
                else
                {
                    filePath = System.IO.Path.Combine(path1, string.Format("{0}.sys.x64", FSFD.MINI_FILTER_DRIVER_NAME));
                }
                return System.IO.File.Exists(filePath);
            }
        }
        /// <summary>
        /// Asks the service layer rather than the device; when the query itself fails the result is
        /// false.
        /// </summary>
        public static bool IsMiniFilterRunning
        {
            get
            {
                bool isRunning;
                if (Driver.IsDriverRunning(LogCat.WinFS, MINI_FILTER_DRIVER_NAME, out isRunning) != 0)
                {
                    return false;
                }
                return isRunning;
            }
        }

        /// <summary>
        /// The legacy binary has no bitness suffix, so a single Drivers\ZESFSFD.sys is looked for
        /// on both 32-bit and 64-bit systems.
        /// </summary>
        public static bool IsLegacyDriverAvailable
        {
            get
            {
                return System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.Combine(Directories.Instance.ExecPath, "Drivers"), string.Format("{0}.sys", FSFD.LEGACY_DRIVER_NAME)));
            }
        }

        /// <summary>
        /// Same service-layer query as IsMiniFilterRunning, for the legacy name; a failed query
        /// counts as not running.
        /// </summary>
        public static bool IsLegacyDriverRunning
        {
            get
            {
                bool isRunning;
                if (Driver.IsDriverRunning(LogCat.WinFS, LEGACY_DRIVER_NAME, out isRunning) != 0)
                {
                    return false;
                }
                return isRunning;
            }
        }

        /// <summary>
        /// Resolves the driver name first, which may itself probe both devices, then reports
        /// whether that service is running; a failed query gives false.
        /// </summary>
        public static bool IsLoaded
        {
            get
            {
                lock (g_lock)
                {
                    bool isLoaded;
                    if (Driver.IsDriverRunning(LogCat.WinFS, DetermineDriverName, out isLoaded) != 0)
                    {
                        return false;
                    }
                    return isLoaded;
                }
            }
        }

        /// <summary>
        /// The temporary instance exists only to get m_subKey for the current driver name; the
        /// value removed is the one named by REGISTRY_KEY.
        /// </summary>
        public static void ClearRegStorePath()
        {
            try
            {
                using (FSFD fsfd = new FSFD("Clear Registry Store Path"))
                {
                    RegHelper.RemoveRegistryValue(Registry.LocalMachine, fsfd.m_subKey, REGISTRY_KEY);
                }
            }
            catch (Exception e)
            {
                e.ToString();
            }
        }

        /// <summary>
        /// Treats a successful signed version request as proof that the device answers. A missing
        /// GUID (Win32Exception), a driver error (FSFDException) or an ArgumentException all mean
        /// not running, while any other exception still reaches the caller. A version already
        /// cached on this instance makes this return true with no I/O.
        /// </summary>
        public bool IsRunning()
        {
            try
            {
                GetVersionInternal();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
            catch (FSFDException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        public static bool InUse { get { return m_inUse; } set { if (value) { m_inUse = true;} } }

        /// <summary>
        /// True when either driver's service is only partly installed, so both names are checked
        /// whatever DetermineDriverName would choose.
        /// </summary>
        public static bool DriverNeedsCleanup
        {
            get
            {
                if (Driver.IsPartialInstall(LogCat.WinFS, "DriverNeedsCleanup", FSFD.MINI_FILTER_DRIVER_NAME) ||
                    Driver.IsPartialInstall(LogCat.WinFS, "DriverNeedsCleanup", FSFD.LEGACY_DRIVER_NAME))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True when either driver's service exists, independent of which one is running or
        /// shipped.
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                if (Driver.IsServiceInstalled(LogCat.WinFS, "IsInstalled", MINI_FILTER_DRIVER_NAME) ||
                    Driver.IsServiceInstalled(LogCat.WinFS, "IsInstalled", LEGACY_DRIVER_NAME))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the service control manager directly: any successful state query counts as
        /// installed, whatever the state. The mini-filter is tried first, and each failure is
        /// logged with its hex code before the next step.
        /// </summary>
        public static bool IsServiceInstalled
        {
            get
            {
                SERVICE_STATE serviceState;
                int err = SCManager.ServiceState(FSFD.MINI_FILTER_DRIVER_NAME, out serviceState);
                if (err == 0)
                {
                    return true;
                }
                Service.Log.Write(LogSeverity.Info, LogCat.WinFS, "IsServiceInstalled: Service State: {0} failed: 0x{1:x}, proceeding to legacy driver", FSFD.MINI_FILTER_DRIVER_NAME, err);
                err = SCManager.ServiceState(FSFD.LEGACY_DRIVER_NAME, out serviceState);
                if (err == 0)
                {
                    return true;
                }
                Service.Log.Write(LogSeverity.Info, LogCat.WinFS, "IsServiceInstalled: Service State: {0} failed: 0x{1:x}", FSFD.LEGACY_DRIVER_NAME, err);
                return false;
            }
        }
        #endregion

        #region Dispose Pattern and Finalizer

        private bool m_disposed = false;

        /// <summary>
        /// The Driver object is disposed only on the explicit Dispose path, while the native event
        /// handles are closed on both paths. The handle fields are not reset to zero, so the
        /// m_disposed flag is what keeps a second call from closing them again.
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
                {
                    kernel.CloseHandle(m_hEvent);
                }
                if (m_hGUSEvent != IntPtr.Zero)
                {
                    kernel.CloseHandle(m_hGUSEvent);
                }
                m_disposed = true;
            }
        }

        /// <summary>
        /// Every request goes through here so the device is opened on demand; callers close it in
        /// their finally blocks, so no handle stays open between requests. Callers treat a zero
        /// result as success and anything else as a driver error code.
        /// </summary>
        protected int Control
            (
            UInt32 dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            ref int lpBytesReturned
            )
        {
            Open();
            return m_driver.Control(dwIoControlCode, lpInBuffer,
                nInBufferSize, lpOutBuffer, nOutBufferSize, ref
                lpBytesReturned);
        }

        /// <summary>
        /// Implemented interface method for Dispose Pattern 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Sets the process-wide InUse flag only when the open succeeds; a failed open leaves it as
        /// it was.
        /// </summary>
        public void Open()
        {
            if (m_driver.Open(m_deviceName))
            {
                InUse = true;
            }
        }

        public void Close()
        {
            m_driver.Close();
        }

        public List<string> FileList { get { return m_fileNames; } }
        public int GroupTag { get { return 771; } }
        public List<string> DACFileList { get { return m_dacFileNames; } }
        public int DACGroupTag { get { return 772; } }

        /// <summary>
        /// Signs everything in the request struct after its leading AUTHENTICATION header and
        /// writes the signature into that header through the ref. For a 64-byte struct with a
        /// 24-byte header, bytes 24 to 63 (40 bytes) are signed. The struct must be fully filled
        /// before this call, because only the bytes present at signing time are covered.
        /// </summary>
        private void Auth(object ioctl, Type ioctlType, ref AUTHENTICATION auth)
        {
            if (string.IsNullOrEmpty(m_szGuid))
            {
                throw new System.ComponentModel.Win32Exception(6, "FSFD: Driver guid is missing");
            }

            // Payload length is the marshalled struct size minus the header, and the same value is
            // passed as the length to copy out of the struct.
            int bufferSize = Marshal.SizeOf(ioctlType) - Marshal.SizeOf(typeof(AUTHENTICATION));
            byte[] buffer = new byte[bufferSize];
            Conversion.UnManagedToBytes(ioctl, ioctlType, Marshal.SizeOf(typeof(AUTHENTICATION)), (Marshal.SizeOf(ioctlType) - Marshal.SizeOf(typeof(AUTHENTICATION))), buffer);
            Driver.Auth(m_szGuid, buffer, 0, bufferSize, Driver.SUGGESTED_WAIT_TIME, ref auth);
        }
        /// <summary>
        /// Used by requests whose payload runs past a fixed struct: the caller has already laid out
        /// the whole block, copied it to a managed array, and passes the byte range to sign.
        /// </summary>
        private void AuthBuffer(byte[] buffer, int offset, int length, ref AUTHENTICATION auth)
        {
            if (string.IsNullOrEmpty(m_szGuid))
            {
                throw new System.ComponentModel.Win32Exception(6, "FSFD: Driver guid is missing");
            }

            Driver.Auth(m_szGuid, buffer, offset, length, Driver.SUGGESTED_WAIT_TIME, ref auth);
        }

        /// <summary>
        /// Each request below follows the same sequence: StartIOCtl, fill and sign the struct,
        /// marshal it into HGlobal memory, call Control, then free the memory, close the device and
        /// CompleteIOCtl in finally, so cleanup also happens when the driver call throws. Here a
        /// non-zero driver code throws FSFDException.
        /// </summary>
        public void SetDebugging(UInt32 flags)
        {
            StartIOCtl("SetDebugging");

            IOCTL.INPUT_DEBUGGING input = new IOCTL.INPUT_DEBUGGING();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_DEBUGGING));

            input.DebuggingValue = flags;
            Auth(input, typeof(IOCTL.INPUT_DEBUGGING), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure whose references would need freeing.
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                // No output buffer is passed; the returned code alone tells success from failure.
                int err = Control(IOCTL.STFSFD_DEBUGGING, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
                if (err != 0)
                {
                    throw new FSFDException("SetDebugging.DeviceIOControl", err);
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                // Closing here rather than in Dispose means the device handle is held only for the
                // length of one request.
                m_driver.Close();

                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Fetches the global diagnostics record; the reply is an OUTPUT_DIAGS header followed
        /// directly by exactly one DIAG_GLOBAL_SETTINGS record, which is returned through settings.
        /// </summary>
        public void GlobalSettings(ref DIAG_GLOBAL_SETTINGS settings)
        {
            StartIOCtl("GlobalSettings");

            IOCTL.INPUT_DIAGS input = new IOCTL.INPUT_DIAGS();
            IOCTL.OUTPUT_DIAGS output = new IOCTL.OUTPUT_DIAGS();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_DIAGS));
            int settingSize = Marshal.SizeOf(typeof(DIAG_GLOBAL_SETTINGS));
            // The output buffer has room for three settings records, the header and the
            // Driver.OVERAGE margin, although only one record is read back.
            int returnSize = (3 * settingSize) + (Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)) + Driver.OVERAGE);
            byte[] buffer = new byte[Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS))];
            byte[] settingBuf = new byte[settingSize];

            input.DiagType = (uint)IOCTL.eDiagnostics.DIAG_GLOBAL_SETTINGS;
            Auth(input, typeof(IOCTL.INPUT_DIAGS), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;
                pOutputBuff = Marshal.AllocHGlobal(returnSize);

                int err = Control(IOCTL.STFSFD_DIAGNOSTICS, pInputBuff, inputSize, pOutputBuff, returnSize, ref packSize);
                if (err != 0)
                {
                    throw new FSFDException("GlobalHDCSettings.DeviceIOControl", err);
                }

                // Rejects replies too short to hold the header plus one record before any bytes
                // are copied out.
                if (packSize < (Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)) + Marshal.SizeOf(typeof(DIAG_GLOBAL_SETTINGS))))
                {
                    throw new FSFDException("GlobalHDCSettings OutputDiag size", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }
                // Header and record are copied into separate managed arrays so each can be
                // converted on its own; the record starts right after the header.
                Conversion.IntPtrToBytes(pOutputBuff, packSize, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)), buffer);
                Conversion.IntPtrToBytes(pOutputBuff, packSize, Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)), settingSize, settingBuf);
                output = (IOCTL.OUTPUT_DIAGS)Conversion.RawDataToObject(buffer, typeof(IOCTL.OUTPUT_DIAGS));
                // bSupported of zero means the driver does not serve this diagnostic; any record
                // count other than exactly one is treated as malformed data.
                if (output.bSupported == 0 || output.iNumberOfStructs != 1)
                {
                    throw new FSFDException("GlobalHDCSettings OutputDiag", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }
                settings = (DIAG_GLOBAL_SETTINGS)Conversion.RawDataToObject(settingBuf, typeof(DIAG_GLOBAL_SETTINGS));
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
        }

        /// <summary>
        /// First half of a two-call pattern: asks the driver how many bytes one diagnostic type
        /// needs, so Attachments and DriveSettings can allocate exactly that much for the second
        /// call.
        /// </summary>
        UInt32 DiagRequestSize(UInt32 type)
        {
            StartIOCtl(string.Format("DiagRequestSize - 0x{0:x}", type));

            IOCTL.INPUT_DIAGS input = new IOCTL.INPUT_DIAGS();
            IOCTL.OUTPUT_DIAGS output = new IOCTL.OUTPUT_DIAGS();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_DIAGS));
            // Only the header is expected back, plus the Driver.OVERAGE margin.
            int returnSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)) + Driver.OVERAGE;
            UInt32 requested = 0;
            byte[] buffer = new byte[Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS))];

            input.DiagType = type;
            Auth(input, typeof(IOCTL.INPUT_DIAGS), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;
                pOutputBuff = Marshal.AllocHGlobal(returnSize);

                int err = Control(IOCTL.STFSFD_DIAGNOSTICS, pInputBuff, inputSize, pOutputBuff, returnSize, ref packSize);
                if (err != 0)
                {
                    throw new FSFDException("DiagRequestSize.DeviceIOControl", err);
                }

                // A reply shorter than the header throws ERROR_INVALID_DATA before it is decoded.
                if (packSize < Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)))
                {
                    throw new FSFDException("DiagRequestSize OutputDiag size", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }
                Conversion.IntPtrToBytes(pOutputBuff, packSize, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)), buffer);
                output = (IOCTL.OUTPUT_DIAGS)Conversion.RawDataToObject(buffer, typeof(IOCTL.OUTPUT_DIAGS));
                // A diagnostic the driver does not serve is reported as ERROR_CALL_NOT_IMPLEMENTED
                // rather than invalid data, and no size is returned.
                if (output.bSupported == 0)
                {
                    throw new FSFDException("DiagRequestSize OutputDiag", (int)ERROR_TYPE.ERROR_CALL_NOT_IMPLEMENTED);
                }
                requested = output.iBytesRequired;
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return requested;
        }

        /// <summary>
        /// Two requests: DiagRequestSize sizes the buffer, then the same diagnostic is fetched and
        /// its fixed-size records are walked. The driver state can change between the two calls, so
        /// the loop also stops when the next record would run past the bytes actually returned.
        /// </summary>
        public void Attachments(out string[] attachments)
        {
            int requested = (int)this.DiagRequestSize((uint)IOCTL.eDiagnostics.DIAG_ALL_ATTACHMENTS);

            StartIOCtl("Attachments");

            IOCTL.INPUT_DIAGS input = new IOCTL.INPUT_DIAGS();
            IOCTL.OUTPUT_DIAGS output = new IOCTL.OUTPUT_DIAGS();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_DIAGS));
            int structureSize = Marshal.SizeOf(typeof(IOCTL.DIAG_SPECIFIC_ALL_ATTACHMENTS));
            byte[] buffer = new byte[Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS))];
            byte[] structureBuffer = new byte[structureSize];

            input.DiagType = (uint)IOCTL.eDiagnostics.DIAG_ALL_ATTACHMENTS;
            Auth(input, typeof(IOCTL.INPUT_DIAGS), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            int returnSize = 0;
            attachments = null;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                // The buffer is exactly the size the driver reported in the first call, with no
                // extra margin.
                pOutputBuff = Marshal.AllocHGlobal(requested);

                int err = Control(IOCTL.STFSFD_DIAGNOSTICS, pInputBuff, inputSize, pOutputBuff, requested, ref returnSize);
                if (err != 0)
                {
                    throw new FSFDException("Attachments.DeviceIOControl", err);
                }

                if (returnSize < Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)))
                {
                    throw new FSFDException("Attachments OutputDiag size", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }
                Conversion.IntPtrToBytes(pOutputBuff, returnSize, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)), buffer);
                output = (IOCTL.OUTPUT_DIAGS)Conversion.RawDataToObject(buffer, typeof(IOCTL.OUTPUT_DIAGS));
                // Besides support, checks that the reply echoes the diagnostic type that was asked
                // for.
                if (output.bSupported == 0 || output.DiagType != (uint)IOCTL.eDiagnostics.DIAG_ALL_ATTACHMENTS)
                {
                    throw new FSFDException("Attachments OutputDiag", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }

                attachments = new string[output.iNumberOfStructs];
                IOCTL.DIAG_SPECIFIC_ALL_ATTACHMENTS attachment;
                int currentPos = Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS));
                // With a 16-byte header, 532-byte records, 3 records and 1612 bytes returned,
                // records are read at offsets 16, 548 and 1080; a fourth at 1612 would fail the
                // bound. When the bound stops the loop early, the remaining array slots are left
                // null.
                for (int ii = 0; ii < output.iNumberOfStructs && currentPos + structureSize <= returnSize; ii++)
                {
                    Conversion.IntPtrToBytes(pOutputBuff, returnSize, currentPos, structureSize, structureBuffer);
                    attachment = (IOCTL.DIAG_SPECIFIC_ALL_ATTACHMENTS)Conversion.RawDataToObject(structureBuffer, typeof(IOCTL.DIAG_SPECIFIC_ALL_ATTACHMENTS));
                    currentPos += Marshal.SizeOf(typeof(IOCTL.DIAG_SPECIFIC_ALL_ATTACHMENTS));
                    attachments[ii] = attachment.DeviceName;
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Same two-call pattern as Attachments, but each record is decoded as a whole
        /// DriveSettings struct and the records are returned as they are.
        /// </summary>
        public void DriveSettings(out DriveSettings[] driveSettings)
        {
            int requested = (int)this.DiagRequestSize((uint)IOCTL.eDiagnostics.DIAG_SPECIFIIC_DRIVE);

            StartIOCtl("Drive Settings");

            IOCTL.INPUT_DIAGS input = new IOCTL.INPUT_DIAGS();
            IOCTL.OUTPUT_DIAGS output = new IOCTL.OUTPUT_DIAGS();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_DIAGS));
            int structureSize = Marshal.SizeOf(typeof(DriveSettings));
            byte[] buffer = new byte[Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS))];
            byte[] structureBuffer = new byte[structureSize];

            input.DiagType = (uint)IOCTL.eDiagnostics.DIAG_SPECIFIIC_DRIVE;
            Auth(input, typeof(IOCTL.INPUT_DIAGS), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            int returnSize = 0;
            driveSettings = null;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                pOutputBuff = Marshal.AllocHGlobal(requested);

                int err = Control(IOCTL.STFSFD_DIAGNOSTICS, pInputBuff, inputSize, pOutputBuff, requested, ref returnSize);
                if (err != 0)
                {
                    throw new FSFDException("DriveSettings.DeviceIOControl", err);
                }

                if (returnSize < Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)))
                {
                    throw new FSFDException("DriveSettings OutputDiag size", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }
                Conversion.IntPtrToBytes(pOutputBuff, returnSize, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS)), buffer);
                output = (IOCTL.OUTPUT_DIAGS)Conversion.RawDataToObject(buffer, typeof(IOCTL.OUTPUT_DIAGS));
                if (output.bSupported == 0 || output.DiagType != (uint)IOCTL.eDiagnostics.DIAG_SPECIFIIC_DRIVE)
                {
                    throw new FSFDException("DriveSettings OutputDiag", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }
                // The array length follows the count the driver reports, and the loop fills only
                // slots whose whole record lies inside the returned bytes.
                driveSettings = new DriveSettings[output.iNumberOfStructs];
                DriveSettings settings;
                int currentPos = Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS));
                for (int ii = 0; ii < output.iNumberOfStructs && currentPos + structureSize <= returnSize; currentPos += Marshal.SizeOf(typeof(DriveSettings)), ii++)
                {
                    Conversion.IntPtrToBytes(pOutputBuff, returnSize, currentPos, structureSize, structureBuffer);
                    settings = (DriveSettings)Conversion.RawDataToObject(structureBuffer, typeof(DriveSettings));
                    driveSettings[ii] = settings;
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
        }


        /// <summary>
        /// Unlike most requests this returns the driver code instead of throwing. deviceType stays
        /// 0 unless a complete reply arrives, and a short reply turns a driver success into
        /// ERROR_INVALID_DATA.
        /// </summary>
        public int QueryDeviceType(string deviceName, out int deviceType)
        {
            StartIOCtl("QueryDeviceType: " + deviceName);

            IOCTL.INPUT_QUERY_DEVICE_TYPE input = new IOCTL.INPUT_QUERY_DEVICE_TYPE();
            IOCTL.OUTPUT_QUERY_DEVICE_TYPE output = new IOCTL.OUTPUT_QUERY_DEVICE_TYPE();
            int inputSize = Marshal.SizeOf(input);
            int outputSize = Marshal.SizeOf(output);
            int err = 1;
            deviceType = 0;
            byte[] buffer = new byte[Marshal.SizeOf(output)];

            input.DeviceName = deviceName;
            // input.GetType() yields the same struct type as typeof here, since the value is boxed
            // for the call.
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            int returnSize = 0;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                pOutputBuff = Marshal.AllocHGlobal(outputSize);

                err = Control(IOCTL.ZESFSFD_QUERY_DEVICE_TYPE, pInputBuff, inputSize, pOutputBuff, outputSize, ref returnSize);
                if (err == 0)
                {
                    // The whole output struct must come back before DeviceType is read.
                    if (returnSize < Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DEVICE_TYPE)))
                    {
                        err = (int)ERROR_TYPE.ERROR_INVALID_DATA;
                    }
                    else
                    {
                        Conversion.IntPtrToBytes(pOutputBuff, returnSize, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DEVICE_TYPE)), buffer);
                        output = (IOCTL.OUTPUT_QUERY_DEVICE_TYPE)Conversion.RawDataToObject(buffer, typeof(IOCTL.OUTPUT_QUERY_DEVICE_TYPE));
                        deviceType = (int)output.DeviceType;
                    }
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Returns the driver's current state value; a non-zero driver code throws FSFDException
        /// instead.
        /// </summary>
        public UInt32 CheckState()
        {
            StartIOCtl("CheckState");

            IOCTL.INPUT_CHECK_STATE input = new IOCTL.INPUT_CHECK_STATE();
            IOCTL.OUTPUT_CHECK_STATE output = new IOCTL.OUTPUT_CHECK_STATE();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_CHECK_STATE));
            int outputSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_CHECK_STATE));

            Auth(input, typeof(IOCTL.INPUT_CHECK_STATE), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            UInt32 state = UInt32.MaxValue;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                pOutputBuff = Marshal.AllocHGlobal(outputSize);
                int returnSize = 0;

                int err = Control(IOCTL.STFSFD_CHECK_STATE, pInputBuff, inputSize, pOutputBuff, outputSize, ref returnSize);
                if (err != 0)
                {
                    throw new FSFDException("CheckState.DeviceIOControl", err);
                }
                output = (IOCTL.OUTPUT_CHECK_STATE) Marshal.PtrToStructure(pOutputBuff, typeof(IOCTL.OUTPUT_CHECK_STATE));
                state = output.CurrentState;
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }

                m_driver.Close();

                CompleteIOCtl();
            }
            return state;

        }

        /// <summary>
        /// Core version query without StartIOCtl logging, so IsRunning and GetVersion can wrap it
        /// in their own way. A failure throws before m_driverVersion is written, so only a
        /// successful reply is cached and a later call tries again.
        /// </summary>
        public UInt32 GetVersionInternal()
        {
            if (m_driverVersion != 0)
            {
                return m_driverVersion;
            }

            IOCTL.INPUT_GET_VERSION input = new IOCTL.INPUT_GET_VERSION();
            IOCTL.OUTPUT_GET_VERSION output = new IOCTL.OUTPUT_GET_VERSION();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_GET_VERSION));
            int outputSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_VERSION));

            Auth(input, typeof(IOCTL.INPUT_GET_VERSION), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            UInt32 version = UInt32.MaxValue;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);

                pOutputBuff = Marshal.AllocHGlobal(outputSize);
                int returnSize = 0;

                int err = Control(IOCTL.STFSFD_GET_VERSION, pInputBuff, inputSize, pOutputBuff, outputSize, ref returnSize);
                if (err != 0)
                {
                    throw new FSFDException("GetVersion.DeviceIOControl", err);
                }
                output = (IOCTL.OUTPUT_GET_VERSION) Marshal.PtrToStructure(pOutputBuff, typeof(IOCTL.OUTPUT_GET_VERSION));
                version = output.DriverVersion;
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }

                m_driver.Close();
            }
            // From here on GetVersion and GetVersionInternal return this value without talking to
            // the driver.
            m_driverVersion = version;

            return version;
        }

        /// <summary>
        /// Only the first uncached call on an instance is logged as a request; later calls return
        /// the cached value with no device I/O.
        /// </summary>
        public UInt32 GetVersion(string reason)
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

        public UInt32 GetVersion()
        {
            return GetVersion("External");
        }

        /// <summary>
        /// Sets the access and report masks and the size thresholds for one device and returns the
        /// driver code instead of throwing.
        /// </summary>
        public int SetDeviceAccess(string deviceName, UInt32 accessMask, UInt32 reportMask, UInt64 readThreshold, UInt64 writeThreshold)
        {
            StartIOCtl("SetDeviceAccess: " + deviceName);

            IOCTL.INPUT_SET_DEVICE_ACCESS input = new IOCTL.INPUT_SET_DEVICE_ACCESS();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_SET_DEVICE_ACCESS));

            input.DeviceName = deviceName;
            input.HDCAccessMask = accessMask;
            input.AccessReportMask = reportMask;
            // A read threshold of 0 is raised to 1, so 0 is never sent; the write threshold is
            // passed unchanged.
            if (readThreshold < 1)
            {
                readThreshold = 1;
            }
            input.ReadSizeThreshold = readThreshold;
            input.WriteSizeThreshold = writeThreshold;
            Auth(input, typeof(IOCTL.INPUT_SET_DEVICE_ACCESS), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            int err;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.STFSFD_SET_DEVICE_ACCESS, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Sets per-device-type action and report masks in one request, with the same
        /// read-threshold floor as SetDeviceAccess; returns the driver code.
        /// </summary>
        public int SetGlobalAccess(UInt32[] accessMask, UInt32[] reportMask, UInt64 readThreshold, UInt64 writeThreshold)
        {
            StartIOCtl("SetGlobalAccess");

            IOCTL.INPUT_SET_HDC_DEVICE_TYPES input = new IOCTL.INPUT_SET_HDC_DEVICE_TYPES();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_SET_HDC_DEVICE_TYPES));
            input.DeviceControlActions = accessMask;
            input.AccessReportMasks = reportMask;
            if (readThreshold < 1)
            {
                readThreshold = 1;
            }
            input.ReadSizeThreshold = readThreshold;
            input.WriteSizeThreshold = writeThreshold;
            Auth(input, typeof(IOCTL.INPUT_SET_HDC_DEVICE_TYPES), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            int err;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.STFSFD_SET_HDC_DEVICE_TYPES, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }


        /// <summary>
        /// The flag is sent as a 32-bit 1 or 0; the driver code is returned unchanged.
        /// </summary>
        public int EnableControl(bool bEnable)
        {
            StartIOCtl("EnableControl");

            IOCTL.INPUT_ENABLE_HW_CONTROL input = new IOCTL.INPUT_ENABLE_HW_CONTROL();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_ENABLE_HW_CONTROL));

            input.EnableOrDisable = (UInt32) (bEnable ? 1 : 0);
            Auth(input, typeof(IOCTL.INPUT_ENABLE_HW_CONTROL), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            int err;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.STFSFD_ENABLE_HW_CONTROL, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Gives the driver the handle of an auto-reset event that starts unsignalled;
        /// WaitForReportEvent waits on the same handle. The event is created once per instance, so
        /// a second registration reuses it. The outer try makes sure CompleteIOCtl runs even when
        /// CreateEvent fails.
        /// </summary>
        public void RegisterForEvents()
        {
            try
            {
                StartIOCtl("RegisterForEvents");

                if (m_hEvent == IntPtr.Zero)
                {
                    m_hEvent = kernel.CreateEvent(IntPtr.Zero, false, false, null);
                    if (m_hEvent == IntPtr.Zero)
                    {
                        throw new FSFDException("RegisterForEvents.CreateEvent", Marshal.GetLastWin32Error());
                    }
                }

                IOCTL.REGISTER_EVENT input = new IOCTL.REGISTER_EVENT();
                int inputSize = Marshal.SizeOf(typeof(IOCTL.REGISTER_EVENT));

                // The raw handle value is part of the signed payload, so it has to be set before
                // Auth.
                input.hEventHandle = m_hEvent;
                Auth(input, typeof(IOCTL.REGISTER_EVENT), ref input.Authentication);

                IntPtr pInputBuff = IntPtr.Zero;
                try
                {
                    pInputBuff = Marshal.AllocHGlobal(inputSize);
                    Marshal.StructureToPtr(input, pInputBuff, false);
                    int packSize = 0;

                    int err = Control(IOCTL.STFSFD_REGISTEREVENT, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
                    if (err != 0)
                    {
                        throw new FSFDException("RegisterForEvents.DeviceIOControl", err);
                    }
                }
                finally
                {
                    if (pInputBuff != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pInputBuff);
                    }
                    // The device is closed here, before the outer finally completes the logged
                    // request.
                    m_driver.Close();
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// The request carries nothing but authentication; the event handle stays open and is
        /// closed only by Dispose, so registering again later reuses it.
        /// </summary>
        public void DeRegisterForEvents()
        {
            StartIOCtl("DeRegisterForEvents");

            IOCTL.DEREGISTER_EVENT input = new IOCTL.DEREGISTER_EVENT();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.DEREGISTER_EVENT));

            Auth(input, typeof(IOCTL.DEREGISTER_EVENT), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                int err = Control(IOCTL.STFSFD_DEREGISTEREVENT, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
                if (err != 0)
                {
                    throw new FSFDException("DeRegisterForEvents.DeviceIOControl", err);
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Passes the DesiredReports value unchanged; a non-zero driver code throws.
        /// </summary>
        public void SetReporting(UInt32 reports)
        {
            StartIOCtl("SetReporting");

            IOCTL.SET_REPORTING input = new IOCTL.SET_REPORTING();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.SET_REPORTING));

            input.DesiredReports = reports;
            Auth(input, typeof(IOCTL.SET_REPORTING), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                int err = Control(IOCTL.STFSFD_SET_REPORTING, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
                if (err != 0)
                {
                    throw new FSFDException("SetReporting.DeviceIOControl", err);
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Fetches one event in the older layout: a REPORTING_EVENT_V0 header followed by a body
        /// whose type is given in the header. Returns whether the driver says more events remain.
        /// ERROR_NOT_FOUND or ERROR_INTERNAL_ERROR end the drain quietly with false; any other code
        /// throws.
        /// </summary>
        private bool GetReportEvent_V0(UInt32 version, IFSFDReportEvent handler)
        {
            StartIOCtl("GetReportEvent_V0");
            IOCTL.INPUT_GET_EVENT_V0 input = new IOCTL.INPUT_GET_EVENT_V0();
            IOCTL.REPORTING_EVENT_V0 returnStruct = new IOCTL.REPORTING_EVENT_V0();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_GET_EVENT_V0));
            int maxSize = IOCTL.MaxReportEventSize_V0();
            // The reply buffer holds the header plus the largest V0 body that
            // MaxReportEventSize_V0 reports.
            int returnSize = maxSize + Marshal.SizeOf(typeof(IOCTL.REPORTING_EVENT_V0));
            byte[] returnMem = new byte[Marshal.SizeOf(typeof(IOCTL.REPORTING_EVENT_V0))];
            byte[] buffer = new byte[maxSize];
            bool more = true;

            Auth(input, typeof(IOCTL.INPUT_GET_EVENT_V0), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pReturnBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;
                pReturnBuff = Marshal.AllocHGlobal(returnSize);

                int err = Control(IOCTL.STFSFD_GETEVENT, pInputBuff, inputSize, pReturnBuff, returnSize, ref packSize);
                if (err != 0)
                {
                    // The request is completed before the error summary is added, so the summary
                    // covers only the failed call. The finally block completes it again only while
                    // CurIOCtl is still set, which covers an exception thrown before either branch
                    // runs.
                    CompleteIOCtl();
                    Driver.AddIOCtlToSummary(m_driver, string.Format("ReportEvent: Control Error {0:x}", err), DateTime.Now, DateTime.Now);
                    if (err == (int)ERROR_TYPE.ERROR_NOT_FOUND || err == (int)ERROR_TYPE.ERROR_INTERNAL_ERROR)
                    {
                        more = false;
                    }
                    else
                    {
                        throw new FSFDException("GetReportEvent.DeviceIOControl", err);
                    }
                }
                else
                {
                    CompleteIOCtl();
                    // Body size is the bytes returned minus the header; 300 bytes returned with a
                    // 40-byte header leave 260 bytes for the body.
                    int buffer2Size = packSize - Marshal.SizeOf(typeof(IOCTL.REPORTING_EVENT_V0));
                    Conversion.IntPtrToBytes(pReturnBuff, packSize, 0, Marshal.SizeOf(typeof(IOCTL.REPORTING_EVENT_V0)), returnMem);
                    Conversion.IntPtrToBytes(pReturnBuff, packSize, Marshal.SizeOf(typeof(IOCTL.REPORTING_EVENT_V0)), buffer2Size, buffer);
                    returnStruct = (IOCTL.REPORTING_EVENT_V0)Conversion.RawDataToObject(returnMem, typeof(IOCTL.REPORTING_EVENT_V0));
                    // The request is completed before the handler runs, so the handler's time is
                    // not counted in the request's log entry.
                    more = returnStruct.bMore == 0 ? false : true;
                    GetReportHandle_V0(handler, returnStruct, buffer, buffer2Size);
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pReturnBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pReturnBuff);
                }

                if (!string.IsNullOrEmpty(m_driver.CurIOCtl))
                {
                    CompleteIOCtl();
                }
            }
            return more;
        }

        /// <summary>
        /// Each case first checks that the body is at least as large as the V0 struct it will be
        /// decoded into. A short body goes to handler.Unknown with ERROR_INVALID_DATA. Otherwise
        /// the body is converted to the current event class, dispatched, and the time spent is
        /// added to the summary.
        /// </summary>
        private void GetReportHandle_V0(IFSFDReportEvent handler, IOCTL.REPORTING_EVENT_V0 outIoctl, byte[] buffer2, int buffer2Size)
        {
            DateTime start = DateTime.Now;
            switch (outIoctl.StructureType)
            {
                case (uint)IOCTL.EventType.DeviceBlocked:
                    {
                        if (buffer2Size < Marshal.SizeOf(typeof(IOCTL.DEVICE_BLOCKED_EVENT_V0)))
                        {
                            // V0 events carry no queue time, device type or device name in a
                            // header, so Unknown receives DateTime.MinValue, 0 and an empty name.
                            handler.Unknown(outIoctl.StructureType, DateTime.MinValue, 0, string.Empty, buffer2, buffer2Size, "V0: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.DEVICE_BLOCKED_EVENT_V0 handoff_v0 = (IOCTL.DEVICE_BLOCKED_EVENT_V0)Conversion.RawDataToObject(buffer2, typeof(IOCTL.DEVICE_BLOCKED_EVENT_V0));
                        DeviceBlockedEvent handoff = handoff_v0.ToCurrent();
                        handler.DeviceBlocked(handoff);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: DeviceBlocked", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.WriteBlocked:
                    {
                        if (buffer2Size < Marshal.SizeOf(typeof(IOCTL.WRITE_BLOCKED_EVENT_V0)))
                        {
                            handler.Unknown(outIoctl.StructureType, DateTime.MinValue, 0, string.Empty, buffer2, buffer2Size, "V0: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.WRITE_BLOCKED_EVENT_V0 handoff_v0 = (IOCTL.WRITE_BLOCKED_EVENT_V0)Conversion.RawDataToObject(buffer2, typeof(IOCTL.WRITE_BLOCKED_EVENT_V0));
                        WriteBlockedEvent handoff = handoff_v0.ToCurrent();
                        handler.ROWrite(handoff);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Blocked Write", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.FACAccessed:
                    {
                        if (buffer2Size < Marshal.SizeOf(typeof(IOCTL.FAC_ACCESSED_EVENT_V0)))
                        {
                            handler.Unknown(outIoctl.StructureType, DateTime.MinValue, 0, string.Empty, buffer2, buffer2Size, "V0: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.FAC_ACCESSED_EVENT_V0 handoff_v0 = (IOCTL.FAC_ACCESSED_EVENT_V0)Conversion.RawDataToObject(buffer2, typeof(IOCTL.FAC_ACCESSED_EVENT_V0));
                        FACAccessEvent handoff = handoff_v0.ToCurrent();
                        handler.AppAccessed(handoff);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: FAC Access", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.VolumeMounted:
                    {
                        if (buffer2Size < Marshal.SizeOf(typeof(IOCTL.VOL_MOUNTED_EVENT_V0)))
                        {
                            handler.Unknown(outIoctl.StructureType, DateTime.MinValue, 0, string.Empty, buffer2, buffer2Size, "V0: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.VOL_MOUNTED_EVENT_V0 handoff_v0 = (IOCTL.VOL_MOUNTED_EVENT_V0)Conversion.RawDataToObject(buffer2, typeof(IOCTL.VOL_MOUNTED_EVENT_V0));
                        VolumeMountEvent handoff = handoff_v0.ToCurrent();
                        handler.VolumeMount(handoff);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Volume Mount", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.MountPointMapped:
                    {
                        if (buffer2Size < Marshal.SizeOf(typeof(IOCTL.MOUNT_POINT_MAP_EVENT_V0)))
                        {
                            handler.Unknown(outIoctl.StructureType, DateTime.MinValue, 0, string.Empty, buffer2, buffer2Size, "V0: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.MOUNT_POINT_MAP_EVENT_V0 handoff_v0 = (IOCTL.MOUNT_POINT_MAP_EVENT_V0)Conversion.RawDataToObject(buffer2, typeof(IOCTL.MOUNT_POINT_MAP_EVENT_V0));
                        MountPointMapEvent handoff = handoff_v0.ToCurrent();
                        handler.MountPointMapped(handoff);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Mount Point Mapped", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.AllowedReadWrite:
                    {
                        int size = Marshal.SizeOf(typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_V0));
                        if (buffer2Size < size)
                        {
                            handler.Unknown(outIoctl.StructureType, DateTime.MinValue, 0, string.Empty, buffer2, buffer2Size, "V0: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.ALLOWED_READ_WRITE_EVENT_V0 handoff_v0 = (IOCTL.ALLOWED_READ_WRITE_EVENT_V0)Conversion.RawDataToObject(buffer2, typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_V0));
                        // This type is converted through a static ToCurrent that takes the struct,
                        // unlike the instance converters in the other cases.
                        AllowedReadWriteEvent handoff = IOCTL.ALLOWED_READ_WRITE_EVENT_V0.ToCurrent(handoff_v0);
                        handler.AllowedRW(handoff);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Allowed Read Write", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.OpenFile:
                    {
                        // OpenFile reuses the allowed read/write layout and converter; only the
                        // handler method it reaches differs.
                        if (buffer2Size < Marshal.SizeOf(typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_V0)))
                        {
                            handler.Unknown(outIoctl.StructureType, DateTime.MinValue, 0, string.Empty, buffer2, buffer2Size, "V0: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.ALLOWED_READ_WRITE_EVENT_V0 handoff_v0 = (IOCTL.ALLOWED_READ_WRITE_EVENT_V0)Conversion.RawDataToObject(buffer2, typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_V0));
                        AllowedReadWriteEvent handoff = IOCTL.ALLOWED_READ_WRITE_EVENT_V0.ToCurrent(handoff_v0);
                        handler.OpenFile(handoff);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Open File", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.VolumeNotMapped:
                    {
                        MountPointMapEvent handoff = (MountPointMapEvent)Conversion.RawDataToObject(buffer2, typeof(MountPointMapEvent));
                        handler.VolumeNotMapped(handoff);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Volume Not Mapped", start, DateTime.Now);
                        return;
                    }
                default:
                    // Unrecognised types are passed on with ERROR_SUCCESS, so the handler can tell
                    // them apart from known types whose body was too short.
                    handler.Unknown(outIoctl.StructureType, DateTime.MinValue, 0, string.Empty, buffer2, buffer2Size, "V0: unsupported type", (int)ERROR_TYPE.ERROR_SUCCESS);
                    Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Unknown", start, DateTime.Now);
                    break;
            }
        }

        /// <summary>
        /// Newer batch protocol that asks for up to MAX_REPORT_EVENTS events at once. The reply is
        /// an OUTPUT_GET_EVENT_VA header with counts, then ReportsReturned fixed-size slots. Each
        /// slot holds a REPORTING_EVENT_VA header and a body area that is always
        /// MaxReportEventSize_VA bytes, whatever the event type. processCount and moreCount tell
        /// HandleEvents how many events were handled and how many are still queued.
        /// </summary>
        private void GetReportEvent_VA(UInt32 version, IFSFDReportEvent handler, out int processCount, out UInt64 moreCount)
        {
            StartIOCtl("GetReportEvent_VA");
            IOCTL.INPUT_GET_EVENT_VA input = new IOCTL.INPUT_GET_EVENT_VA();
            IOCTL.OUTPUT_GET_EVENT_VA output = new IOCTL.OUTPUT_GET_EVENT_VA();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_GET_EVENT_VA));
            // Starting moreCount at 1 means a caller that reads it after an exception would not
            // treat the queue as empty.
            moreCount = 1;
            processCount = 0;
            int maxSize = IOCTL.MaxReportEventSize_VA();
            int structSize = Marshal.SizeOf(typeof(IOCTL.REPORTING_EVENT_VA));
            int eventSize = structSize + maxSize;
            int headerSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_EVENT_VA));
            // With a 16-byte reply header, 48-byte slot header, 1000-byte maximum body and 40
            // events the buffer is (48 + 1000) * 40 + 16 = 41936 bytes.
            int returnSize = (eventSize * MAX_REPORT_EVENTS) + Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_EVENT_VA));
            byte[] returnMem = new byte[headerSize];
            byte[] evtHeader = new byte[structSize];
            byte[] buffer = new byte[maxSize];

            // The batch size is part of the signed payload and also sizes the reply buffer, so
            // both come from the same value.
            input.ReturnMaxEvents = (UInt32)MAX_REPORT_EVENTS;
            Auth(input, typeof(IOCTL.INPUT_GET_EVENT_VA), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pReturnBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;
                pReturnBuff = Marshal.AllocHGlobal(returnSize);

                int err = Control(IOCTL.STFSFD_GETEVENT, pInputBuff, inputSize, pReturnBuff, returnSize, ref packSize);
                if (err != 0)
                {
                    CompleteIOCtl();
                    Driver.AddIOCtlToSummary(m_driver, string.Format("ReportEvent: Control Error {0:x}", err), DateTime.Now, DateTime.Now);
                    if (err == (int)ERROR_TYPE.ERROR_NOT_FOUND || err == (int)ERROR_TYPE.ERROR_INTERNAL_ERROR)
                    {
                        // An empty or unavailable queue still reports zero counts to the handler
                        // before returning.
                        moreCount = 0;
                        handler.QueueMaintance(0, 0);
                        return;
                    }
                    else
                    {
                        throw new FSFDException("GetReportEvent_VA.DeviceIOControl", err);
                    }
                }
                else
                {
                    CompleteIOCtl();
                    DateTime processed = DateTime.Now;
                    Conversion.IntPtrToBytes(pReturnBuff, packSize, 0, headerSize, returnMem);
                    output = (IOCTL.OUTPUT_GET_EVENT_VA)Conversion.RawDataToObject(returnMem, typeof(IOCTL.OUTPUT_GET_EVENT_VA));
                    moreCount = output.ReportsStillInQue;
                    processCount = output.ReportsReturned;
                    // The handler hears the counts before any event in the batch is dispatched.
                    handler.QueueMaintance(output.ReportsReturned, output.ReportsStillInQue);
                    int currentPosition = headerSize;
                    for (int ii = 0; ii < output.ReportsReturned; ii++)
                    {
                        // Each slot must be whole; a short tail stops parsing and hands the raw
                        // buffer, slot index and offset to handler.Error, leaving the remaining
                        // events undispatched while processCount still holds ReportsReturned.
                        if ((packSize - currentPosition) < eventSize)
                        {
                            handler.Error(pReturnBuff, packSize, ii, currentPosition, string.Format("Parsing mis-match, expected: {0} left", eventSize), (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        Conversion.IntPtrToBytes(pReturnBuff, packSize, currentPosition, structSize, evtHeader);
                        IOCTL.REPORTING_EVENT_VA structptr = (IOCTL.REPORTING_EVENT_VA)Conversion.RawDataToObject(evtHeader, typeof(IOCTL.REPORTING_EVENT_VA));
                        currentPosition += structSize;
                        // The whole maximum-size body is always copied and the position advanced
                        // by maxSize, so the next slot starts at the right offset even when this
                        // event's body is smaller.
                        Conversion.IntPtrToBytes(pReturnBuff, packSize, currentPosition, maxSize, buffer);
                        currentPosition += maxSize;

                        GetReportHandle_VA(handler, ii, output.ReportsReturned, structptr, buffer, maxSize);
                    }
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pReturnBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pReturnBuff);
                }

                if (!string.IsNullOrEmpty(m_driver.CurIOCtl))
                {
                    CompleteIOCtl();
                }
            }
        }

        /// <summary>
        /// VA bodies are converted to the current event class, then the queue time, device name and
        /// device type from the slot header are set on the result. The queue time is read as a UTC
        /// FILETIME. Each case checks the body size first and sends short bodies to handler.Unknown
        /// with the header data attached.
        /// </summary>
        private void GetReportHandle_VA(IFSFDReportEvent handler, int position, int maxPostion, IOCTL.REPORTING_EVENT_VA header, byte[] rptBuffer, int rptBufSize)
        {
            DateTime start = DateTime.Now;
            DateTime queued = DateTime.FromFileTimeUtc((long)header.QuedTime);
            string name = header.DeviceName;
            int type = (int)header.DeviceType;
            switch (header.StructureType)
            {
                case (uint)IOCTL.EventType.DeviceBlocked:
                    {
                        if (rptBufSize < Marshal.SizeOf(typeof(IOCTL.DEVICE_BLOCKED_EVENT_VA)))
                        {
                            handler.Unknown(header.StructureType, queued, type, name, rptBuffer, rptBufSize, "VA: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.DEVICE_BLOCKED_EVENT_VA structptr = (IOCTL.DEVICE_BLOCKED_EVENT_VA)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.DEVICE_BLOCKED_EVENT_VA));
                        DeviceBlockedEvent current = structptr.ToCurrent();
                        current.QueuedTime = queued;
                        current.DeviceType = type;
                        current.DeviceName = name;
                        handler.DeviceBlocked(current);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: DeviceBlocked", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.WriteBlocked:
                    {
                        if (rptBufSize < Marshal.SizeOf(typeof(IOCTL.WRITE_BLOCKED_EVENT_VA)))
                        {
                            handler.Unknown(header.StructureType, queued, type, name, rptBuffer, rptBufSize, "VA: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.WRITE_BLOCKED_EVENT_VA structptr = (IOCTL.WRITE_BLOCKED_EVENT_VA)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.WRITE_BLOCKED_EVENT_VA));
                        WriteBlockedEvent current = structptr.ToCurrent();
                        current.QueuedTime = queued;
                        current.DeviceType = type;
                        current.DeviceName = name;
                        handler.ROWrite(current);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Blocked Write", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.FACAccessed:
                    {
                        if (rptBufSize < Marshal.SizeOf(typeof(IOCTL.FAC_ACCESSED_EVENT_VA)))
                        {
                            handler.Unknown(header.StructureType, queued, type, name, rptBuffer, rptBufSize, "VA: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.FAC_ACCESSED_EVENT_VA structptr = (IOCTL.FAC_ACCESSED_EVENT_VA)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.FAC_ACCESSED_EVENT_VA));
                        FACAccessEvent current = structptr.ToCurrent();
                        current.QueuedTime = queued;
                        current.DeviceType = type;
                        current.DeviceName = name;
                        // When an explorer process opens fvecpl.dll, a user notification is also
                        // sent through the portal before the normal AppAccessed dispatch. The
                        // payload is the file name and process id joined by a semicolon, such as
                        // "...\fvecpl.dll;1234". Both Contains checks are case-sensitive, so a
                        // path spelled in other letter case does not match.
                        if (current.ProcessLoadPath.Contains("explorer") &&
                            current.Filename.Contains("fvecpl.dll"))
                        {
                            Service.Log.Write(LogSeverity.Always, LogCat.Encryption, eSensitivity.Mandatory, "Blocked Bitlocker App {0} and sending user notification.", current.Filename);
                            string viewItem = "AlwaysWarnUserThatBitLockerAppWasBlocked";
                            string temp = current.Filename;
                            temp = temp + ";" + current.ProcessId;
                            string viewDataItem = PortalRequest.PortalDialogRequest(eSensitivity.Mandatory, "MSEncryptionUserNotify", string.Empty, viewItem, temp);
                            Service.PortalSend(eSensitivity.Mandatory, viewDataItem, true);
                        }
                        handler.AppAccessed(current);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: FAC Access", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.VolumeMounted:
                    {
                        if (rptBufSize < Marshal.SizeOf(typeof(IOCTL.VOL_MOUNTED_EVENT_VA)))
                        {
                            handler.Unknown(header.StructureType, queued, type, name, rptBuffer, rptBufSize, "VA: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.VOL_MOUNTED_EVENT_VA structptr = (IOCTL.VOL_MOUNTED_EVENT_VA)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.VOL_MOUNTED_EVENT_VA));
                        VolumeMountEvent current = structptr.ToCurrent();
                        current.QueuedTime = queued;
                        current.DeviceType = type;
                        current.DeviceName = name;
                        handler.VolumeMount(current);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Volume Mount", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.MountPointMapped:
                    {
                        if (rptBufSize < Marshal.SizeOf(typeof(IOCTL.MOUNT_POINT_MAP_EVENT_VA)))
                        {
                            handler.Unknown(header.StructureType, queued, type, name, rptBuffer, rptBufSize, "VA: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.MOUNT_POINT_MAP_EVENT_VA structptr = (IOCTL.MOUNT_POINT_MAP_EVENT_VA)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.MOUNT_POINT_MAP_EVENT_VA));
                        MountPointMapEvent current = structptr.ToCurrent();
                        current.QueuedTime = queued;
                        current.DeviceType = type;
                        current.DeviceName = name;
                        handler.MountPointMapped(current);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Mount Point Mapped", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.AllowedReadWrite:
                    {
                        if (rptBufSize < Marshal.SizeOf(typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_VA)))
                        {
                            handler.Unknown(header.StructureType, queued, type, name, rptBuffer, rptBufSize, "VA: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.ALLOWED_READ_WRITE_EVENT_VA write = (IOCTL.ALLOWED_READ_WRITE_EVENT_VA)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_VA));
                        AllowedReadWriteEvent current = write.ToCurrent();
                        current.QueuedTime = queued;
                        current.DeviceType = type;
                        current.DeviceName = name;
                        handler.AllowedRW(current);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Allowed Read Write", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.OpenFile:
                    {
                        if (rptBufSize < Marshal.SizeOf(typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_VA)))
                        {
                            handler.Unknown(header.StructureType, queued, type, name, rptBuffer, rptBufSize, "VA: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.ALLOWED_READ_WRITE_EVENT_VA write = (IOCTL.ALLOWED_READ_WRITE_EVENT_VA)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_VA));
                        AllowedReadWriteEvent current = write.ToCurrent();
                        current.QueuedTime = queued;
                        current.DeviceType = type;
                        current.DeviceName = name;
                        try
                        {
                            if (!string.IsNullOrEmpty(write.Filename))
                            {
                                string directory = Path.GetDirectoryName(write.Filename);
                                string root = Path.GetPathRoot(write.Filename);
                                string res = directory.Substring(root.Length - 1);
                            }
                        }
                        catch (Exception e)
                        {
                            Service.Log.Write(LogSeverity.Warning, this, e, "Failed to parse open file, {0}, positioin: {1} of {2}", write.Filename, position, maxPostion);
                        }
                        handler.OpenFile(current);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Open File", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.VolumeNotMapped:
                    {
                        if (rptBufSize < Marshal.SizeOf(typeof(IOCTL.MOUNT_POINT_MAP_EVENT_VA)))
                        {
                            handler.Unknown(header.StructureType, queued, type, name, rptBuffer, rptBufSize, "VA: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.MOUNT_POINT_MAP_EVENT_VA structptr = (IOCTL.MOUNT_POINT_MAP_EVENT_VA)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.MOUNT_POINT_MAP_EVENT_VA));
                        MountPointMapEvent current = structptr.ToCurrent();
                        current.QueuedTime = queued;
                        current.DeviceType = type;
                        current.DeviceName = name;
                        handler.VolumeNotMapped(current);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Volume Not Mapped", start, DateTime.Now);
                        return;
                    }
                // First-read and first-write events share the allowed read/write body layout; only
                // the handler method differs.
                case (uint)IOCTL.EventType.FirstRead:
                    {
                        if (rptBufSize < Marshal.SizeOf(typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_VA)))
                        {
                            handler.Unknown(header.StructureType, queued, type, name, rptBuffer, rptBufSize, "VA: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.ALLOWED_READ_WRITE_EVENT_VA readevt = (IOCTL.ALLOWED_READ_WRITE_EVENT_VA)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_VA));
                        AllowedReadWriteEvent current = readevt.ToCurrent();
                        current.QueuedTime = queued;
                        current.DeviceType = type;
                        current.DeviceName = name;
                        handler.FirstRead(current);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: First Read", start, DateTime.Now);
                        return;
                    }
                case (uint)IOCTL.EventType.FirstWrite:
                    {
                        if (rptBufSize < Marshal.SizeOf(typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_VA)))
                        {
                            handler.Unknown(header.StructureType, queued, type, name, rptBuffer, rptBufSize, "VA: return size insufficient", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            return;
                        }
                        IOCTL.ALLOWED_READ_WRITE_EVENT_VA write = (IOCTL.ALLOWED_READ_WRITE_EVENT_VA)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.ALLOWED_READ_WRITE_EVENT_VA));
                        AllowedReadWriteEvent current = write.ToCurrent();
                        current.QueuedTime = queued;
                        current.DeviceType = type;
                        current.DeviceName = name;
                        handler.FirstWrite(current);
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: First Write", start, DateTime.Now);
                        return;
                    }
                // The handler receives the slot's queue time, the number of dropped events, and
                // the oldest-event and timeout times, both converted from UTC FILETIME values.
                case (uint)IOCTL.EventType.QueueMaintance:
                    {
                        IOCTL.EVENT_QUEUE_TIMEOUT_EVENT maintance = (IOCTL.EVENT_QUEUE_TIMEOUT_EVENT)Conversion.RawDataToObject(rptBuffer, typeof(IOCTL.EVENT_QUEUE_TIMEOUT_EVENT));

                        handler.QueueTimeout(queued, maintance.EventsDropped, DateTime.FromFileTimeUtc(maintance.OldestEventOnQueueTime), DateTime.FromFileTimeUtc(maintance.QueueTimeoutTime));
                        Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Queue Timeout", start, DateTime.Now);
                        return;
                    }
                default:
                    handler.Unknown(header.StructureType, queued, type, name, rptBuffer, rptBufSize, "VA: unsupported type", (int)ERROR_TYPE.ERROR_SUCCESS);
                    Driver.AddIOCtlToSummary(m_driver, "ReportEvent: Unknown", start, DateTime.Now);
                    break;
            }
        }

        /// <summary>
        /// Batch size for each VA request; as a mutable static it is read on every call, so a
        /// change applies from the next request in every instance.
        /// </summary>
        public static int MAX_REPORT_EVENTS = 40;

        /// <summary>
        /// Needs RegisterForEvents to have created m_hEvent first. Returns true only when the wait
        /// ends because the event was signalled; a timeout or a failed wait gives false. Comparing
        /// with ERROR_SUCCESS works because WAIT_OBJECT_0 is also zero.
        /// </summary>
        public bool WaitForReportEvent(int timeout)
        {
            int err = kernel.WaitForSingleObjectEx(m_hEvent, timeout, false);
            if (err == (int)ERROR_TYPE.ERROR_SUCCESS)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drains the queue with the protocol the driver version selects, capped by maxEvents so a
        /// slow consumer does not keep this loop running. For V0 the cap counts requests; for VA it
        /// counts events returned, so with maxEvents 50 and full batches of 40, two batches (80
        /// events) are read before the loop stops. Both loops make at least one request, even when
        /// maxEvents is 0.
        /// </summary>
        public void HandleEvents(IFSFDReportEvent handler, int maxEvents)
        {
            UInt32 version = GetVersion("HandleEvents");
            // Drivers older than Version_VA only understand the one-event-per-call V0 request.
            if (version < (uint)IOCTL.eVersion.Version_VA)
            {
                bool more = true;
                int i = 0;
                while (more)
                {
                    more = GetReportEvent_V0(version, handler);
                    i++;
                    if (i >= maxEvents) //loop for events, case the caller is too slow empyting the queue
                    {
                        break;
                    }
                }
            }
            else
            {
                UInt64 more = 0;
                int count = 0;
                int totalProcessed = 0;
                do
                {

                    // The VA loop stops when the driver reports nothing left in the queue, or once
                    // the running total reaches maxEvents.
                    GetReportEvent_VA(version, handler, out count, out more);
                    totalProcessed += count;

                } while (totalProcessed < maxEvents && more > 0);
            }
            m_driver.Close();
        }

        /// <summary>
        /// Asks the driver to queue open-file reports for one device, either for every open file or
        /// only for those of the blocked trigger type; a non-zero driver code throws.
        /// </summary>
        public void TriggerOpenFileReport(string deviceName, bool retrieveAll)
        {
            StartIOCtl("TriggerOpenFileReport");

            IOCTL.INPUT_TRIGGER_OPEN_FILE_REPORT input = new IOCTL.INPUT_TRIGGER_OPEN_FILE_REPORT();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_TRIGGER_OPEN_FILE_REPORT));
            input.DeviceName = deviceName;
            if (retrieveAll)
            {
                input.TriggerType = (uint)IOCTL.eOpenFileTrigger.TriggerTypeAll;
            }
            else
            {
                input.TriggerType = (uint)IOCTL.eOpenFileTrigger.TriggerTypeBlocked;
            }
            Auth(input, typeof(IOCTL.INPUT_TRIGGER_OPEN_FILE_REPORT), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                int err = Control(IOCTL.ZESFSFD_TRIGGER_OPEN_FILE_REPORTING, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
                if (err != 0)
                {
                    throw new FSFDException("TriggerOpenFileReport.DeviceIOControl", err);
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Tells the driver a device's mount point and whether it is the system volume, sent as a
        /// 16-bit 1 or 0; returns the driver code.
        /// </summary>
        public int SetVolumeInfo(string deviceName, bool bSystem, string mountPoint)
        {
            StartIOCtl("Set Volume Info: " + deviceName);

            IOCTL.INPUT_SET_VOLUME_INFO input = new IOCTL.INPUT_SET_VOLUME_INFO();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_SET_VOLUME_INFO));
            int err = 0;

            input.DeviceName = deviceName;
            input.bSystemVolume = (UInt16)(bSystem ? 1 : 0);
            input.MountPoint = mountPoint;
            Auth(input, typeof(IOCTL.INPUT_SET_VOLUME_INFO), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.STFSFD_SET_VOLUME_INFO, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Removes every file entry in one group tag and returns the driver code.
        /// </summary>
        public int ClearDFACList(UInt32 groupTag)
        {
            StartIOCtl("Clear DFAC List");
            // LogStack is set, so this log entry also records the call stack that asked for the
            // clear.
            Service.Log.Write(new LogEventArgs() { Category = DALTALIX.Log.LogCat.WinFS, Severity = DALTALIX.Log.LogSeverity.Info, Message = string.Format("Clearing FAC {0:x}", groupTag), LogStack = true });

            IOCTL.INPUT_CLEAR_DFAC_LIST input = new IOCTL.INPUT_CLEAR_DFAC_LIST();
            int inputSize = Marshal.SizeOf(input.GetType());

            input.GroupTag = groupTag;
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            int err = 0;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.ZESFSFD_CLEAR_DFAC_LIST, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// The entry is copied into the request's fac field with Set before signing, because the
        /// signature has to cover it; returns the driver code.
        /// </summary>
        public int RemoveDFAC(DFACFile fac)
        {
            StartIOCtl("RemoveDFAC");

            IOCTL.INPUT_REMOVE_DFAC_ENTRY input = new IOCTL.INPUT_REMOVE_DFAC_ENTRY();
            int inputSize = Marshal.SizeOf(input.GetType());

            input.fac.Set(fac);
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            int err = 0;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.ZESFSFD_REMOVE_DFAC_ENTRY, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Mirror of RemoveDFAC with the add request; the entry is likewise set before signing.
        /// </summary>
        public int AddDFAC(DFACFile fac)
        {
            StartIOCtl("AddDFAC");

            IOCTL.INPUT_ADD_DFAC_ENTRY input = new IOCTL.INPUT_ADD_DFAC_ENTRY();
            int inputSize = Marshal.SizeOf(input.GetType());

            input.fac.Set(fac);
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            int err = 0;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.ZESFSFD_ADD_DFAC_ENTRY, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Asks for zero entries, so the reply holds only the header with TotalEntries; the buffer
        /// still leaves room for one DFACFile.
        /// </summary>
        public UInt32 DFACQueryCount(UInt32 groupTag)
        {
            StartIOCtl("DFACQueryCount");

            IOCTL.INPUT_QUERY_DFAC_LIST input = new IOCTL.INPUT_QUERY_DFAC_LIST();
            IOCTL.OUTPUT_QUERY_DFAC_LIST output = new IOCTL.OUTPUT_QUERY_DFAC_LIST();
            int inputSize = Marshal.SizeOf(input);
            int returnSize = Marshal.SizeOf(output) + Marshal.SizeOf(typeof(DFACFile));
            UInt32 entryCount = 0;
            byte[] outBuf = new byte[Marshal.SizeOf(output)];

            input.ReturnMaxFileEntries = 0;
            input.GroupTag = groupTag;
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            int realBytes = 0;

            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                pOutputBuff = Marshal.AllocHGlobal(returnSize);

                int err = Control(IOCTL.ZESFSFD_QUERY_DFAC_LIST, pInputBuff, inputSize, pOutputBuff, returnSize, ref realBytes);
                if (err != 0)
                {
                    throw new FSFDException("DFACQueryCount", err);
                }
                if (realBytes < Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DFAC_LIST)))
                {
                    throw new FSFDException("DFACQueryCount OutputDiag size", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }

                Conversion.IntPtrToBytes(pOutputBuff, realBytes, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DFAC_LIST)), outBuf);
                output = (IOCTL.OUTPUT_QUERY_DFAC_LIST)Conversion.RawDataToObject(outBuf, typeof(IOCTL.OUTPUT_QUERY_DFAC_LIST));
                entryCount = output.TotalEntries;
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return entryCount;

        }

        /// <summary>
        /// Count first, then fetch: the buffer is sized from the count, so 5 entries of 600 bytes
        /// plus a 12-byte header need 3012 bytes. If the list changed between the two calls,
        /// EntriesInBuffer no longer equals TotalEntries and the call throws, leaving the retry to
        /// the caller.
        /// </summary>
        public void DFACQuery(UInt32 groupTag, out DFACFile[] facFiles)
        {
            UInt32 entryCount = DFACQueryCount(groupTag);
            StartIOCtl("DFACQuery");

            IOCTL.INPUT_QUERY_DFAC_LIST input = new IOCTL.INPUT_QUERY_DFAC_LIST();
            IOCTL.OUTPUT_QUERY_DFAC_LIST output = new IOCTL.OUTPUT_QUERY_DFAC_LIST();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_QUERY_DFAC_LIST));
            int entrySize = Marshal.SizeOf(typeof(DFACFile));
            int returnSize = Marshal.SizeOf(output.GetType()) + (int)(entryCount * entrySize);
            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            int realBytes = 0;

            try
            {
                facFiles = null;
                // A zero count returns a null array without a second request; the finally block
                // still closes the device and completes the logged request.
                if (entryCount == 0)
                {
                    return;
                }
                byte[] outBuf = new byte[Marshal.SizeOf(output.GetType())];
                byte[] entryBuf = new byte[(long)entryCount * entrySize];

                input.ReturnMaxFileEntries = entryCount;
                input.GroupTag = groupTag;
                Auth(input, input.GetType(), ref input.Authentication);


                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);

                pOutputBuff = Marshal.AllocHGlobal(returnSize);

                int err = Control(IOCTL.ZESFSFD_QUERY_DFAC_LIST, pInputBuff, inputSize, pOutputBuff, returnSize, ref realBytes);
                if (err != 0)
                {
                    throw new FSFDException("DFACQuery.DeviceIOControl", err);
                }
                if (realBytes < Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DFAC_LIST)))
                {
                    throw new FSFDException("DFACQuery Ouptut size", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }

                Conversion.IntPtrToBytes(pOutputBuff, realBytes, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DFAC_LIST)), outBuf);
                output = (IOCTL.OUTPUT_QUERY_DFAC_LIST)Conversion.RawDataToObject(outBuf, typeof(IOCTL.OUTPUT_QUERY_DFAC_LIST));
                if (output.EntriesInBuffer == 0 || (output.EntriesInBuffer != output.TotalEntries))
                {
                    throw new FSFDException("DFAC Query count changed", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }

                // Entries are read in order after the header, and the loop stops early if the next
                // entry would run past the bytes returned.
                facFiles = new DFACFile[output.EntriesInBuffer];
                int pos = Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DFAC_LIST));
                for (int ii = 0; ii < output.EntriesInBuffer && (pos + entrySize) <= realBytes; pos += Marshal.SizeOf(typeof(DFACFile)), ii++)
                {
                    Conversion.IntPtrToBytes(pOutputBuff, realBytes, pos, entrySize, entryBuf);
                    facFiles[ii] = (DFACFile)Conversion.RawDataToObject(entryBuf, typeof(DFACFile));
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }

                m_driver.Close();

                CompleteIOCtl();
            }

        }

        /// <summary>
        /// Same clear-by-group request as ClearDFACList, applied to the process ACL list, and also
        /// logged with the call stack.
        /// </summary>
        public int ClearDFAC_ACLList(UInt32 groupTag)
        {
            StartIOCtl("Clear DFAC ACL List");
            Service.Log.Write(new LogEventArgs() { Category = DALTALIX.Log.LogCat.WinFS, Severity = DALTALIX.Log.LogSeverity.Info, Message = string.Format("Clearing ACL {0:x}", groupTag), LogStack = true });

            IOCTL.INPUT_CLEAR_DFAC_ACL_LIST input = new IOCTL.INPUT_CLEAR_DFAC_ACL_LIST();
            int inputSize = Marshal.SizeOf(input.GetType());

            input.GroupTag = groupTag;
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            int err = 0;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.ZESFSFD_CLEAR_FAC_ACL_LIST, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Removes one process ACL entry; like RemoveDFAC the entry is copied in before signing.
        /// </summary>
        public int RemoveDFAC_ACL(DFACProcess fac)
        {
            StartIOCtl("Remove DFAC ACL");

            IOCTL.INPUT_REMOVE_DFAC_ACL_ENTRY input = new IOCTL.INPUT_REMOVE_DFAC_ACL_ENTRY();
            int inputSize = Marshal.SizeOf(input.GetType());

            input.fac.Set(fac);
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            int err = 0;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.ZESFSFD_REMOVE_FAC_ACL_ENTRY, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Adds one process ACL entry; returns the driver code.
        /// </summary>
        public int AddDFAC_ACL(DFACProcess fac)
        {
            StartIOCtl("Add DFAC ACL");

            IOCTL.INPUT_ADD_DFAC_ACL_ENTRY input = new IOCTL.INPUT_ADD_DFAC_ACL_ENTRY();
            int inputSize = Marshal.SizeOf(input.GetType());

            input.fac.Set(fac);
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            int err = 0;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.ZESFSFD_ADD_FAC_ACL_ENTRY, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Count request for the ACL list; zero entries are asked for, so only the header with
        /// TotalEntries is expected.
        /// </summary>
        public UInt32 DFAC_ACL_QueryCount(UInt32 groupTag)
        {
            StartIOCtl("DFAC ACL Query Count");

            IOCTL.INPUT_QUERY_DFAC_ACL_LIST input = new IOCTL.INPUT_QUERY_DFAC_ACL_LIST();
            IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST output = new IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST();
            int inputSize = Marshal.SizeOf(input);
            int returnSize = Marshal.SizeOf(output) + Marshal.SizeOf(typeof(DFACProcess));
            UInt32 entryCount = 0;
            byte[] outBuf = new byte[Marshal.SizeOf(output)];

            input.ReturnMaxFileEntries = 0;
            input.GroupTag = groupTag;
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            int realBytes = 0;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                pOutputBuff = Marshal.AllocHGlobal(returnSize);

                int err = Control(IOCTL.ZESFSFD_QUERY_FAC_ACL_LIST, pInputBuff, inputSize, pOutputBuff, returnSize, ref realBytes);
                if (err != 0)
                {
                    throw new FSFDException("DFAC ACL Query Count", err);
                }
                if (realBytes < Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST)))
                {
                    throw new FSFDException("DFAC ACL Query Count OutputDiag size", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }
                Conversion.IntPtrToBytes(pOutputBuff, realBytes, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST)), outBuf);
                output = (IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST)Conversion.RawDataToObject(outBuf, typeof(IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST));
                entryCount = output.TotalEntries;
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return entryCount;
        }

        /// <summary>
        /// Same count-then-fetch pattern as DFACQuery, for DFACProcess entries; a change in the
        /// list between the two calls throws.
        /// </summary>
        public void DFAC_ACL_Query(UInt32 groupTag, out DFACProcess[] facFiles)
        {
            UInt32 entryCount = DFAC_ACL_QueryCount(groupTag);
            StartIOCtl("DFAC ACL Query");

            IOCTL.INPUT_QUERY_DFAC_ACL_LIST input = new IOCTL.INPUT_QUERY_DFAC_ACL_LIST();
            IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST output = new IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_QUERY_DFAC_ACL_LIST));
            int entrySize = Marshal.SizeOf(typeof(DFACProcess));
            int returnSize = Marshal.SizeOf(output.GetType()) + (int)(entryCount * entrySize);
            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            int realBytes = 0;

            try
            {
                facFiles = null;
                // With no entries the array stays null and no second request is sent.
                if (entryCount == 0)
                {
                    return;
                }
                byte[] outBuf = new byte[Marshal.SizeOf(output.GetType())];
                byte[] entryBuf = new byte[(long)entryCount * entrySize];

                input.ReturnMaxFileEntries = entryCount;	/* Max number of entries to return */
                input.GroupTag = groupTag;
                Auth(input, input.GetType(), ref input.Authentication);


                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);

                pOutputBuff = Marshal.AllocHGlobal(returnSize);

                int err = Control(IOCTL.ZESFSFD_QUERY_FAC_ACL_LIST, pInputBuff, inputSize, pOutputBuff, returnSize, ref realBytes);
                if (err != 0)
                {
                    throw new FSFDException("DFAC_ACL_Query.DeviceIOControl", err);
                }
                if (realBytes < Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST)))
                {
                    throw new FSFDException("DFAC_ACL_Query Ouptut size", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }

                Conversion.IntPtrToBytes(pOutputBuff, realBytes, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST)), outBuf);
                output = (IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST)Conversion.RawDataToObject(outBuf, typeof(IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST));
                if (output.EntriesInBuffer == 0 || (output.EntriesInBuffer != output.TotalEntries))
                {
                    throw new FSFDException("DFAC ACL Query count changed", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }

                facFiles = new DFACProcess[output.EntriesInBuffer];
                int pos = Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_DFAC_ACL_LIST));
                for (int ii = 0; ii < output.EntriesInBuffer && (pos + entrySize) <= realBytes; pos += Marshal.SizeOf(typeof(DFACProcess)), ii++)
                {
                    Conversion.IntPtrToBytes(pOutputBuff, realBytes, pos, entrySize, entryBuf);
                    facFiles[ii] = (DFACProcess)Conversion.RawDataToObject(entryBuf, typeof(DFACProcess));
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }

                m_driver.Close();

                CompleteIOCtl();
            }

        }

        /// <summary>
        /// Computes the SHA-1 digest of the whole file, which is 20 bytes, the length WriteHashFile
        /// and ReadHashFileInternal require. FileStream's default FileShare.Read applies, so a file
        /// another process holds open for writing fails to open.
        /// </summary>
        public static void HashFile(string filePath, out byte[] hashValue)
        {
            using (HashAlgorithm sha1 = HashAlgorithm.Create("SHA1"))
            {
                // HashAlgorithm.Create returns null for a name it does not recognise, which is
                // turned into an exception here.
                if (sha1 == null)
                {
                    throw new InvalidOperationException("SHA1 Not Supported");
                }
                using (Stream pStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    hashValue = sha1.ComputeHash(pStream);
                }
            }
        }

        /// <summary>
        /// Stores a file in the protected store together with its expected hash. The file data is
        /// not copied into the request: only the pointer memory.Buffer and bufferSize are sent, so
        /// memory must stay allocated until Control returns. Returns the driver code.
        /// </summary>
        public int WriteHashFile(string fileName, byte[] hashValue, int bufferSize, UnmanagedMemory memory)
        {
            StartIOCtl("WriteHashFile");

            IOCTL.INPUT_WRITE_SS_WITH_HASH input = new IOCTL.INPUT_WRITE_SS_WITH_HASH();
            int inputSize = Marshal.SizeOf(input.GetType());
            int err = 0;
            // Any hash whose length is not 20 bytes is rejected with ERROR_INVALID_PARAMETER
            // before the request is built.
            if (hashValue.Length != 20)
            {
                throw new FSFDException("WriteHashFile.HashSize", (int)ERROR_TYPE.ERROR_INVALID_PARAMETER);
            }
            hashValue.CopyTo(input.HashValue, 0);
            input.FileName = fileName;
            input.iBufferSize = (uint)bufferSize;
            input.pFileData = memory.Buffer;
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.STFSFD_SS_WRITE_WITH_HASH, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// One request serves three callers, told apart by which arguments are null. A hash with no
        /// memory compares only (CheckHashFile); neither asks for the size (SizeHashFile); memory
        /// with no hash reads the data into the caller's buffer (ReadHashFile). A null hash is sent
        /// as zero bytes, and null memory as size 0 with a null pointer.
        /// </summary>
        void ReadHashFileInternal(string fileName, byte[] hashValue, UnmanagedMemory memory, out IOCTL.OUTPUT_READ_SS_WITH_HASH outIoctl)
        {
            StartIOCtl("ReadHashFileInternal");

            IOCTL.INPUT_READ_SS_WITH_HASH input = new IOCTL.INPUT_READ_SS_WITH_HASH();
            int inputSize = Marshal.SizeOf(input.GetType());
            int outSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_READ_SS_WITH_HASH));
            byte[] outBuf = new byte[outSize];
            outIoctl = new IOCTL.OUTPUT_READ_SS_WITH_HASH();
            if (hashValue != null)
            {
                if (hashValue.Length != 20)
                {
                    throw new FSFDException("ReadHashFileInternal.HashSize", (int)ERROR_TYPE.ERROR_INVALID_PARAMETER);
                }
                hashValue.CopyTo(input.HashValue, 0);
            }
            else
            {
                Helper.ZeroBuffer(input.HashValue);
            }
            if (memory != null)
            {
                input.iBufferSize = (uint)memory.Size;
                input.pFileData = memory.Buffer;
            }
            else
            {
                input.iBufferSize = 0;
                input.pFileData = IntPtr.Zero;
            }
            input.FileName = fileName;

            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pOutputBuff = IntPtr.Zero;
            int realBytes = 0;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                pOutputBuff = Marshal.AllocHGlobal(outSize);

                int err = Control(IOCTL.STFSFD_SS_READ_WITH_HASH, pInputBuff, inputSize, pOutputBuff, outSize, ref realBytes);
                if (err != 0)
                {
                    throw new FSFDException("ReadHashFileInternal.DeviceIOControl", err);
                }
                // The whole output struct must come back; a shorter reply throws
                // ERROR_INVALID_DATA.
                if (realBytes < outSize)
                {
                    throw new FSFDException("ReadHashFileInternal Ouptut size", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                }
                Conversion.IntPtrToBytes(pOutputBuff, realBytes, 0, realBytes, outBuf);
                outIoctl = (IOCTL.OUTPUT_READ_SS_WITH_HASH)Conversion.RawDataToObject(outBuf, typeof(IOCTL.OUTPUT_READ_SS_WITH_HASH));
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pOutputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputBuff);
                }
                m_driver.Close();


                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Returns the driver's hash comparison result for the stored file; driver errors throw.
        /// </summary>
        public UInt32 CheckHashFile(string fileName, byte[] hashValue)
        {
            IOCTL.OUTPUT_READ_SS_WITH_HASH outIoctl;
            ReadHashFileInternal(fileName, hashValue, null, out outIoctl);
            return outIoctl.HashCompareResult;
        }

        /// <summary>
        /// The size comes from the same read request, sent with no hash and no buffer.
        /// </summary>
        public int SizeHashFile(string fileName)
        {
            IOCTL.OUTPUT_READ_SS_WITH_HASH outIoctl;
            ReadHashFileInternal(fileName, null, null, out outIoctl);
            return (int)outIoctl.FileSize;
        }

        /// <summary>
        /// Two requests: SizeHashFile learns the length, then an UnmanagedMemory of that size is
        /// allocated for the driver to fill. The caller owns the returned buffer and must dispose
        /// it.
        /// </summary>
        public UInt32 ReadHashFile(string fileName, out UnmanagedMemory buffer)
        {
            IOCTL.OUTPUT_READ_SS_WITH_HASH outIoctl;
            int size = this.SizeHashFile(fileName);
            buffer = new UnmanagedMemory(size);
            ReadHashFileInternal(fileName, null, buffer, out outIoctl);
            return outIoctl.HashCompareResult;
        }

        /// <summary>
        /// Removes one entry from the hash-checked store by name; returns the driver code.
        /// </summary>
        public int DeleteHashFile(string fileName)
        {
            StartIOCtl("DeleteFileHash");

            IOCTL.INPUT_DELETE_SS_WITH_HASH input = new IOCTL.INPUT_DELETE_SS_WITH_HASH();
            int inputSize = Marshal.SizeOf(input.GetType());
            int err = 0;
            input.FileName = fileName;
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.STFSFD_SS_DELETE_WITH_HASH, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        //return an enhanecd character that is within the character range of original one.
        char UnConvertChar(char Original, int Offset, int iStrlength)
        {
            // Digits, lower-case and upper-case letters are shifted within their own range, and
            // every other character is returned unchanged. cIterateMax and iRange describe that
            // range, such as '9' and 10 for digits or 'z' and 26 for lower case.
            char cIterateMax;
            int iRange;

            //Enhance it
            if (Original >= '0' && Original <= '9')
            {
                cIterateMax = '9';
                iRange = 10;
            }
            else if (Original >= 'a' && Original <= 'z')
            {
                cIterateMax = 'z';
                iRange = 26;
            }
            else if (Original >= 'A' && Original <= 'Z')
            {
                cIterateMax = 'Z';
                iRange = 26;
            }
            else
            {
                return (Original);
            }

            //Get offset to be added to Original
            Offset += iStrlength;
            // The table index depends on the character's position and on the string length, so the
            // same character shifts differently in names of different lengths; position 3 in a
            // 99-character name uses index (3 + 99) % 100 = 2.
            Offset = Offset % TABLE_SIZE;

            //Enhance
            char enhanced = (char)(Original - ConversionTable[Offset]);
            // Lifts the result back into the range by whole range steps until it rises above the
            // character just below the range start; subtracting 15 from '4' gives a code 11 below
            // '0', and two steps of 10 bring it to '9'.
            while (enhanced <= (cIterateMax - iRange))
            {
                enhanced = (char)(enhanced + iRange);
            }
            return (enhanced);
        }

        /// <summary>
        /// Applies UnConvertChar to each character, with its index and the total length; the output
        /// always has the same length as the input.
        /// </summary>
        public void UnConvertName(string name, out string convertedName)
        {
            int iStrlength = name.Length;
            StringBuilder converted = new StringBuilder(iStrlength);

            for (int ii = 0; ii < iStrlength; ii++)
            {
                converted.Append(UnConvertChar(name[ii], ii, iStrlength));
            }
            convertedName = converted.ToString();
        }

        /// <summary>
        /// Resolves the protected-store directory on the Windows drive. Drivers at or below
        /// Version_SSPath cannot be asked, so their subdirectory is fixed by version. Newer drivers
        /// report it, and the result is joined to the parent of the Windows directory, so
        /// C:\Windows gives C:\ plus the subdirectory.
        /// </summary>
        public int GetSSPath(out string path)
        {
            string subDir = string.Empty;
            path = string.Empty;
            int err = 0;

            UInt32 driverVersion = GetVersion("GetSSPath");
            if (driverVersion <= (uint)IOCTL.eVersion.Version_SSPath)
            {
                if (driverVersion <= 0x00004000)
                {
                    subDir = @"windows\system32\drivers\stss";
                }
                else
                {
                    subDir = @"windows\system32\drivers\" + FSFD.REGISTRY_KEY;
                }
            }
            else
            {
                path = string.Empty;
                StartIOCtl("GetSSPath");

                IOCTL.INPUT_GET_SECURE_STORE_PATH input = new IOCTL.INPUT_GET_SECURE_STORE_PATH();
                int inputSize = Marshal.SizeOf(input.GetType());
                int pathSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_SECURE_STORE_PATH));
                UnmanagedMemory outBuf = new UnmanagedMemory(pathSize);

                Auth(input, input.GetType(), ref input.Authentication);

                IntPtr pInputBuff = IntPtr.Zero;
                try
                {
                    pInputBuff = Marshal.AllocHGlobal(inputSize);
                    Marshal.StructureToPtr(input, pInputBuff, false);
                    int packSize = 0;

                    err = Control(IOCTL.ZESFSFD_GET_SECURE_STORE_PATH, pInputBuff, inputSize, outBuf.Buffer, outBuf.Size, ref packSize);
                    // On a driver error the code is returned and subDir stays empty, so path
                    // becomes just the Windows drive root.
                    if (err == 0)
                    {
                        if (packSize < pathSize)
                        {
                            // A short reply throws rather than reading a partial structure.
                            throw new FSFDException("GetSSPath.DeviceIOControl", string.Format("return size less than headerSize: {0}", packSize));
                        }
                        IOCTL.OUTPUT_GET_SECURE_STORE_PATH output = (IOCTL.OUTPUT_GET_SECURE_STORE_PATH)Marshal.PtrToStructure(outBuf.Buffer, typeof(IOCTL.OUTPUT_GET_SECURE_STORE_PATH));
                        // An empty answer means the store lives in the default REGISTRY_KEY
                        // folder, matching what SetSSPath sends for that name.
                        if (string.IsNullOrEmpty(output.DirectoryPath))
                        {
                            subDir = FSFD.REGISTRY_KEY;
                        }
                        else if ((output.DirectoryPath.Length >= 1) && (output.DirectoryPath[0] == @"\"[0]))
                        {
                            // A leading backslash is stripped, because Path.Combine would
                            // otherwise treat the subdirectory as rooted and drop the drive part.
                            subDir = output.DirectoryPath.Substring(1);
                        }
                        else
                        {
                            subDir = output.DirectoryPath;
                        }
                    }
                }
                finally
                {
                    outBuf.Dispose();

                    if (pInputBuff != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pInputBuff);
                    }

                    m_driver.Close();

                    CompleteIOCtl();
                }
            }

            string windrive = Path.GetDirectoryName(Directories.Instance.WindowsPath);
            path = Path.Combine(windrive, subDir);
            return err;
        }

        /// <summary>
        /// Only drivers newer than Version_SSPath accept a store path; older ones throw before any
        /// request is logged. Returns the driver code.
        /// </summary>
        public int SetSSPath(string directory)
        {
            int err = 0;
            UInt32 driverVersion = GetVersion("SetSSPath");
            if (driverVersion <= (uint)IOCTL.eVersion.Version_SSPath)
            {
                throw new FSFDException("SetSSPath: Version Check", string.Format("return version: {0} <= {1}, function not available", driverVersion, (uint)IOCTL.eVersion.Version_SSPath));
            }

            StartIOCtl("SetSSPath");

            IOCTL.INPUT_SET_SECURE_STORE_PATH input = new IOCTL.INPUT_SET_SECURE_STORE_PATH();
            int inputSize = Marshal.SizeOf(input.GetType());

            //	Hack until the driver befone 0x4001 is refreshed.
            if (string.Compare(directory, FSFD.REGISTRY_KEY, true) == 0)
            {
                // The default folder name is sent as an empty path, which GetSSPath reads back as
                // that same folder, so the two methods round-trip.
                input.DirectoryPath = string.Empty;
            }
            else
            {
                input.DirectoryPath = directory;
            }
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.ZESFSFD_SET_SECURE_STORE_PATH, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Sends the Operation value unchanged and returns the driver code.
        /// </summary>
        public int SetSSState(UInt32 state)
        {
            StartIOCtl("SetSSState");

            IOCTL.SET_FSFD_STATE input = new IOCTL.SET_FSFD_STATE();
            int inputSize = Marshal.SizeOf(input.GetType());
            int err = 0;
            input.Operation = state;

            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.STFSFD_SET_FSFD_STATE, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Builds a variable-length request in one unmanaged block: the INPUT_SPECIAL_FILE struct
        /// without its last two UInt32 fields, followed by the file data. A 560-byte struct and 100
        /// bytes of data give 552 + 100 = 652 bytes. Data shorter than 8 bytes still gets the full
        /// struct size, so the block is never smaller than the struct.
        /// </summary>
        public int StoreFileWrite(string fileName, int bufferSize, UnmanagedMemory memory)
        {
            StartIOCtl("StoreFileWrite");

            IOCTL.INPUT_SPECIAL_FILE input = new IOCTL.INPUT_SPECIAL_FILE();
            int inputSize = Marshal.SizeOf(input.GetType());
            int headerSize = inputSize - (2 * Marshal.SizeOf(typeof(UInt32)));
            int entireSize = headerSize + bufferSize;
            if (bufferSize < 2 * Marshal.SizeOf(typeof(UInt32)))
            {
                entireSize = inputSize;
            }

            int authSize = Marshal.SizeOf(typeof(AUTHENTICATION));
            int err = 0;

            // encapsulate first to protect against the driver screwing with the authencation.
            UnmanagedMemory pInputBuf = new UnmanagedMemory(entireSize);
            byte[] authBuf = new byte[entireSize];
            try
            {
                input.Name = fileName;
                // NameLen is the length of the name in characters, not in bytes.
                input.NameLen = fileName.Length;
                input.Operation = (uint)IOCTL.SPECIAL_OPERATION.SPECIAL_WRITE;
                input.Buflen = bufferSize;
                // Writes only the first headerSize bytes of the struct; the data follows directly
                // after them.
                pInputBuf.CopyObject(input, 0, headerSize, 0);

                pInputBuf.FillBuffer(headerSize, memory, bufferSize);

                // The block is signed from a managed copy of the assembled bytes, and then the
                // header is written again so that it carries the new signature.
                pInputBuf.CopyToBuffer(authBuf);
                AuthBuffer(authBuf, authSize, inputSize - authSize, ref input.Authentication);
                // Rewrites only the header, so the data already placed after it is kept.
                pInputBuf.CopyObject(input, 0, headerSize, 0);

                int packSize = 0;

                err = Control(IOCTL.STFSFD_SPECIAL_FILE, pInputBuf.Buffer, pInputBuf.Size, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                pInputBuf.Dispose();
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Sends a read with a zero-length buffer. The reply's OUTPUT_SPECIAL_FILE carries the
        /// stored size in Buflen, so BUFFER_TO_LARGE counts as success here and is mapped to 0. Any
        /// other code is returned as it is, with fileSize left at 0.
        /// </summary>
        public int StoreFileSize(string fileName, out int fileSize)
        {
            StartIOCtl("StoreFileSize");

            IOCTL.INPUT_SPECIAL_FILE input = new IOCTL.INPUT_SPECIAL_FILE();
            int inputSize = Marshal.SizeOf(input.GetType());
            int authSize = Marshal.SizeOf(typeof(AUTHENTICATION));
            int err = 0;

            // encapsulate first to protect against the driver screwing with the authencation.
            UnmanagedMemory pInputBuf = new UnmanagedMemory(inputSize);
            byte[] authBuf = new byte[inputSize];

            int headerSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_SPECIAL_FILE)) + Driver.OVERAGE;
            UnmanagedMemory outBuf = new UnmanagedMemory(headerSize);
            fileSize = 0;
            try
            {
                int packSize = 0;

                input.Name = fileName;
                input.NameLen = fileName.Length;
                input.Operation = (uint)IOCTL.SPECIAL_OPERATION.SPECIAL_READ;
                input.Buflen = 0;

                pInputBuf.CopyObject(input, 0);
                pInputBuf.CopyToBuffer(authBuf);
                AuthBuffer(authBuf, authSize, authBuf.Length - authSize, ref input.Authentication);
                pInputBuf.CopyObject(input, 0);

                err = Control(IOCTL.STFSFD_SPECIAL_FILE, pInputBuf.Buffer, pInputBuf.Size, outBuf.Buffer, outBuf.Size, ref packSize);
                if ((err == 0) || (err == (int)IOCTL.eDriverReturnValues.BUFFER_TO_LARGE))
                {
                    if (packSize < Marshal.SizeOf(typeof(IOCTL.OUTPUT_SPECIAL_FILE)))
                    {
                        throw new FSFDException("StoreFileSize.DeviceIOControl", string.Format("return size less than headerSize: {0}", packSize));
                    }
                    IOCTL.OUTPUT_SPECIAL_FILE output = (IOCTL.OUTPUT_SPECIAL_FILE)Marshal.PtrToStructure(outBuf.Buffer, typeof(IOCTL.OUTPUT_SPECIAL_FILE));
                    fileSize = output.Buflen;
                    err = 0;
                }
            }
            finally
            {
                pInputBuf.Dispose();
                outBuf.Dispose();
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Read loop that starts with START_SIZE total bytes; 4096 with a 16-byte reply header
        /// leaves 4080 for data. A BUFFER_TO_LARGE reply carries the needed size in Buflen, so the
        /// buffer is reallocated to header plus that size and the request is signed and sent again.
        /// Success copies Buflen bytes after the header into a new UnmanagedMemory that the caller
        /// must dispose.
        /// </summary>
        public int StoreFileRead(string fileName, out UnmanagedMemory memory)
        {
            StartIOCtl("StoreFileRead");

            IOCTL.INPUT_SPECIAL_FILE input = new IOCTL.INPUT_SPECIAL_FILE();
            int inputSize = Marshal.SizeOf(input.GetType());
            int authSize = Marshal.SizeOf(typeof(AUTHENTICATION));
            int err = 0;

            // encapsulate first to protect against the driver screwing with the authencation.
            UnmanagedMemory pInputBuf = new UnmanagedMemory(inputSize);
            byte[] authBuf = new byte[inputSize];

            int headerSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_SPECIAL_FILE));
            UnmanagedMemory outBuf = null;
            int bufferSize = START_SIZE - headerSize;
            try
            {
                while (true)
                {
                    // Reset on each pass, so memory is null on every path that does not finish the
                    // read.
                    memory = null;
                    try
                    {
                        outBuf = new UnmanagedMemory(headerSize + bufferSize);

                        input.Name = fileName;
                        input.NameLen = fileName.Length;
                        input.Operation = (uint)IOCTL.SPECIAL_OPERATION.SPECIAL_READ;
                        input.Buflen = bufferSize;

                        pInputBuf.CopyObject(input, 0);
                        pInputBuf.CopyToBuffer(authBuf);
                        AuthBuffer(authBuf, authSize, authBuf.Length - authSize, ref input.Authentication);
                        pInputBuf.CopyObject(input, 0);

                        int packSize = 0;

                        err = Control(IOCTL.STFSFD_SPECIAL_FILE, pInputBuf.Buffer, pInputBuf.Size, outBuf.Buffer, outBuf.Size, ref packSize);
                        // Code 2 is returned straight away with memory null; the outer finally
                        // still closes the device and completes the request.
                        if (err == 2)
                        {
                            return err;
                        }
                        switch (err)
                        {
                            default:
                                throw new FSFDException("StoreFileRead.DeviceIOControl", err);
                            case 0:
                            case (int)IOCTL.eDriverReturnValues.BUFFER_TO_LARGE:
                                {
                                    if (packSize < headerSize)
                                    {
                                        throw new FSFDException("StoreFileRead.DeviceIOControl", string.Format("return size less than headerSize: {0}", packSize));
                                    }
                                    IOCTL.OUTPUT_SPECIAL_FILE output = (IOCTL.OUTPUT_SPECIAL_FILE)Marshal.PtrToStructure(outBuf.Buffer, typeof(IOCTL.OUTPUT_SPECIAL_FILE));
                                    // Only a successful reply holds data; BUFFER_TO_LARGE only
                                    // reports the size needed for the next pass.
                                    if (err != (int)IOCTL.eDriverReturnValues.BUFFER_TO_LARGE)
                                    {
                                        memory = new UnmanagedMemory(output.Buflen);
                                        memory.FillBuffer(outBuf, headerSize, output.Buflen);
                                    }
                                    else
                                    {
                                        bufferSize = output.Buflen;
                                    }
                                    break;
                                }
                        }
                    }
                    finally
                    {
                        // The reply buffer is freed on every pass, because the data has already
                        // been copied into memory by then.
                        if (outBuf != null)
                        {
                            outBuf.Dispose();
                        }
                    }
                    // Any result other than BUFFER_TO_LARGE ends the loop, so at most one resize
                    // happens for each size the driver reports.
                    if (err != (int)IOCTL.eDriverReturnValues.BUFFER_TO_LARGE)
                    {
                        break;
                    }
                }
            }
            finally
            {
                pInputBuf.Dispose();
                m_driver.Close();

                CompleteIOCtl();
            }

            return err;
        }

        /// <summary>
        /// Same signed single-struct layout as StoreFileSize with the delete operation; returns the
        /// driver code as it is.
        /// </summary>
        public int StoreFileDelete(string fileName)
        {
            StartIOCtl("StoreFileDelete");

            IOCTL.INPUT_SPECIAL_FILE input = new IOCTL.INPUT_SPECIAL_FILE();
            int inputSize = Marshal.SizeOf(input.GetType());
            int authSize = Marshal.SizeOf(typeof(AUTHENTICATION));
            int err = 0;

            // encapsulate first to protect against the driver screwing with the authencation.
            UnmanagedMemory pInputBuf = new UnmanagedMemory(inputSize);
            byte[] authBuf = new byte[inputSize];

            UnmanagedMemory outBuf = new UnmanagedMemory(Marshal.SizeOf(typeof(IOCTL.OUTPUT_SPECIAL_FILE)));
            try
            {
                input.Name = fileName;
                input.NameLen = fileName.Length;
                input.Operation = (uint)IOCTL.SPECIAL_OPERATION.SPECIAL_DELETE;
                input.Buflen = 0;

                pInputBuf.CopyObject(input, 0);
                pInputBuf.CopyToBuffer(authBuf);
                AuthBuffer(authBuf, authSize, authBuf.Length - authSize, ref input.Authentication);
                pInputBuf.CopyObject(input, 0);

                int packSize = 0;

                err = Control(IOCTL.STFSFD_SPECIAL_FILE, pInputBuf.Buffer, pInputBuf.Size, outBuf.Buffer, outBuf.Size, ref packSize);
            }
            finally
            {
                pInputBuf.Dispose();
                outBuf.Dispose();
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Clears the whole store in one request; bUninstall is sent as a 16-bit 1 or 0.
        /// </summary>
        public int StoreDeleteAll(bool bUninstall)
        {
            StartIOCtl("StoreDeleteAll");

            IOCTL.INPUT_DELETE_ALL input = new IOCTL.INPUT_DELETE_ALL();
            int inputSize = Marshal.SizeOf(input.GetType());
            int err = 0;
            input.bUninstall = (ushort)(bUninstall ? 1 : 0);
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                err = Control(IOCTL.STFSFD_SPECIAL_DELETE_ALL, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        #region GUS methods
        /// <summary>
        /// Sets the driver's TimeOutSetting to the given seconds; a non-zero driver code throws.
        /// </summary>
        public void SetGUSTimeout(uint seconds)
        {
            StartIOCtl("SetGUSTimeout");

            IOCTL.INPUT_SET_GUS_TIMEOUT_TIME input = new IOCTL.INPUT_SET_GUS_TIMEOUT_TIME();
            int inputSize = Marshal.SizeOf(input);

            input.TimeOutSetting = seconds;
            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            int returnSize = 0;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);

                int err = Control(IOCTL.ZESFSFD_SET_GUS_TIMEOUT_TIME, pInputBuff, inputSize, IntPtr.Zero, 0, ref returnSize);
                if (err != 0)
                {
                    throw new FSFDException("SetGUSTimeout", err);
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                m_driver.Close();

                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Separate auto-reset event for the user-query channel, independent of the report event;
        /// created once per instance and passed to the driver as a raw handle value.
        /// </summary>
        public void RegisterForGUSEvents()
        {
            StartIOCtl("RegisterForGUSEvents");

            if (m_hGUSEvent == IntPtr.Zero)
            {
                m_hGUSEvent = kernel.CreateEvent(IntPtr.Zero, false, false, null);
                if (m_hGUSEvent == IntPtr.Zero)
                {
                    throw new FSFDException("RegisterForGUSEvents.CreateEvent", Marshal.GetLastWin32Error());
                }
            }

            IOCTL.REGISTER_GUS_EVENT input = new IOCTL.REGISTER_GUS_EVENT();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.REGISTER_GUS_EVENT));

            input.hEventHandle = m_hGUSEvent;
            Auth(input, typeof(IOCTL.REGISTER_GUS_EVENT), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                int err = Control(IOCTL.STFSFD_REGISTER_GUS_EVENT, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
                if (err != 0)
                {
                    throw new FSFDException("RegisterForGUSEvents.DeviceIOControl", err);
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Carries only authentication; the event handle stays open until Dispose.
        /// </summary>
        public void DeRegisterForGUSEvents()
        {
            StartIOCtl("DeRegisterForGUSEvents");

            IOCTL.DEREGISTER_GUS_EVENT input = new IOCTL.DEREGISTER_GUS_EVENT();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.DEREGISTER_GUS_EVENT));

            Auth(input, typeof(IOCTL.DEREGISTER_GUS_EVENT), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;

                int err = Control(IOCTL.STFSFD_DEREGISTER_GUS_EVENT, pInputBuff, inputSize, IntPtr.Zero, 0, ref packSize);
                if (err != 0)
                {
                    throw new FSFDException("DeRegisterForGUSEvents.DeviceIOControl", err);
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }
                m_driver.Close();

                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Pulls one user query. Status GUS_REPLY_EVENT means a query is present and is dispatched
        /// by layout version; GUS_COMPLETED means the queue is empty; any other status is logged
        /// and ends the drain. Returns true only when a query was dispatched and the handler did
        /// not ask to stop.
        /// </summary>
        public bool GetReportGUSEvent(IGUSReportEvent handler)
        {
            UInt32 version = GetVersion("GetReportGUSEvent");
            StartIOCtl("GetReportGUSEvent");
            IOCTL.INPUT_GUS_TO_USER input = new IOCTL.INPUT_GUS_TO_USER();
            IOCTL.OUTPUT_GUS_TO_USER output = new IOCTL.OUTPUT_GUS_TO_USER();
            int inputSize = Marshal.SizeOf(typeof(IOCTL.INPUT_GUS_TO_USER));
            int maxSize = IOCTL.MaxGUSEventSize();
            int returnSize = maxSize + Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER));
            byte[] returnMem = new byte[Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER))];
            byte[] buffer = new byte[maxSize];
            bool more = true;

            // Tells the driver how much reply space is available, header included.
            input.BufferSize = (uint)returnSize;
            Auth(input, typeof(IOCTL.INPUT_GUS_TO_USER), ref input.Authentication);

            IntPtr pInputBuff = IntPtr.Zero;
            IntPtr pReturnBuff = IntPtr.Zero;
            try
            {
                pInputBuff = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(input, pInputBuff, false);
                int packSize = 0;
                pReturnBuff = Marshal.AllocHGlobal(returnSize);

                int err = Control(IOCTL.STFSFD_GUS_TO_USER, pInputBuff, inputSize, pReturnBuff, returnSize, ref packSize);
                if (err != 0)
                {
                    CompleteIOCtl();
                    Driver.AddIOCtlToSummary(m_driver, string.Format("GUSReportEvent: Control Error: 0x{0:x}", err), DateTime.Now, DateTime.Now);
                    // These two codes end the drain quietly with false; any other code throws.
                    if (err == (int)ERROR_TYPE.ERROR_NOT_FOUND || err == (int)ERROR_TYPE.ERROR_INTERNAL_ERROR)
                    {
                        more = false;
                        return more;
                    }
                    throw new FSFDException("GetReportGUSEvent.DeviceIOControl", err);
                }
                else
                {
                    bool bStop = false;
                    CompleteIOCtl();
                    Conversion.IntPtrToBytes(pReturnBuff, packSize, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER)), returnMem);
                    output = (IOCTL.OUTPUT_GUS_TO_USER)Conversion.RawDataToObject(returnMem, typeof(IOCTL.OUTPUT_GUS_TO_USER));
                    if (output.Status == (uint)IOCTL.GUS_STATUS.GUS_REPLY_EVENT)
                    {
                        if (version < (uint)IOCTL.eVersion.Version_VA)
                        {
                            bStop = GUSQuery_V0(handler, output, buffer, pReturnBuff, packSize, bStop);
                        }
                        else
                        {
                            bStop = GUSQuery_VA(handler, output, buffer, pReturnBuff, packSize, bStop);
                        }
                        if (bStop)
                        {
                            more = false;
                        }
                    }
                    else if (output.Status != (uint)IOCTL.eDriverReturnValues.GUS_COMPLETED)
                    {
                        Driver.AddIOCtlToSummary(m_driver, string.Format("ReportEvent: GUS Status {0:x}", output.Status), DateTime.Now, DateTime.Now);
                        Service.Log.Write(LogSeverity.Info, this, "GUS Handle Event Error: 0x{0:x}", output.Status);
                        more = false;
                    }
                    else
                    {
                        Driver.AddIOCtlToSummary(m_driver, string.Format("ReportEvent: Queue Empty", err), DateTime.Now, DateTime.Now);
                        more = false;
                    }
                }
            }
            finally
            {
                if (pInputBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInputBuff);
                }

                if (pReturnBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pReturnBuff);
                }

                if (!string.IsNullOrEmpty(m_driver.CurIOCtl))
                {
                    CompleteIOCtl();
                }
            }
            return more;
        }

        /// <summary>
        /// Returns the handler's stop flag; the incoming bStop is always replaced by whichever
        /// branch runs.
        /// </summary>
        private bool GUSQuery_V0(IGUSReportEvent handler, IOCTL.OUTPUT_GUS_TO_USER outIoctl, byte[] buffer2, IntPtr outBuf, int returnSize, bool bStop)
        {
            DateTime start = DateTime.Now;
            switch (outIoctl.Operation)
            {
                case (UInt32)IOCTL.DFAC_Action:
                    {
                        // Copies everything after the reply header into buffer2, then checks that
                        // length against the V0 access record before decoding it.
                        Conversion.IntPtrToBytes(outBuf, returnSize, Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER)), returnSize - Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER)), buffer2);
                        int newLen = returnSize - Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER));
                        if (newLen < Marshal.SizeOf(typeof(IOCTL.FAC_ACCESSED_EVENT_V0)))
                        {
                            bStop = handler.Unknown(this, outIoctl.Operation, outIoctl.DriverContext, buffer2, newLen, "Return Buffer size", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            Driver.AddIOCtlToSummary(m_driver, "GUSReportEvent_V0: Query DFAC action, invalid data", start, DateTime.Now);
                        }
                        else
                        {
                            IOCTL.FAC_ACCESSED_EVENT_V0 query_v0 = (IOCTL.FAC_ACCESSED_EVENT_V0)Conversion.RawDataToObject(buffer2, typeof(IOCTL.FAC_ACCESSED_EVENT_V0));
                            FACAccessEvent handoff = query_v0.ToCurrent();
                            bStop = handler.AppCBEvent(this, outIoctl.Operation, outIoctl.DriverContext, handoff);
                            Driver.AddIOCtlToSummary(m_driver, "GUSReportEvent_V0: Query DFAC action", start, DateTime.Now);
                        }
                        break;
                    }
                case (UInt32)IOCTL.GUS_REPLY_WITH_LONG_FILE_NAME:
                    {
                        // The long file name is read as a null-terminated UTF-16 string starting
                        // right after the reply header in unmanaged memory.
                        string longFileName = Marshal.PtrToStringUni(Conversion.IntPtrPlusOffset(outBuf, Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER))));
                        bStop = handler.LongFileName(this, outIoctl.Operation, outIoctl.DriverContext, longFileName);
                        Driver.AddIOCtlToSummary(m_driver, "GUSReportEvent_V0: LongFileName", start, DateTime.Now);
                        break;
                    }
                case (UInt32)IOCTL.TIMEOUT_EVENT:
                    {
                        bStop = handler.TimeOut(this, outIoctl.Operation, outIoctl.DriverContext);
                        Driver.AddIOCtlToSummary(m_driver, "GUSReportEvent_V0: Timeout", start, DateTime.Now);
                    }
                    break;
                default:
                    bStop = handler.Unknown(this, outIoctl.Operation, outIoctl.DriverContext, buffer2, returnSize - Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER)), string.Empty, (int)ERROR_TYPE.ERROR_SUCCESS);
                    Driver.AddIOCtlToSummary(m_driver, string.Format("GUSReportEvent_V0: unknown {0}", outIoctl.Operation), start, DateTime.Now);
                    break;
            }
            return bStop;
        }

        /// <summary>
        /// VA replies hold a QUERY_FAC_ACTION_VA, which is copied field by field into a
        /// FACAccessEvent. QueuedTime is set to DateTime.MinValue because this reply carries no
        /// queue time.
        /// </summary>
        private bool GUSQuery_VA(IGUSReportEvent handler, IOCTL.OUTPUT_GUS_TO_USER outIoctl, byte[] buffer2, IntPtr outBuf, int returnSize, bool bStop)
        {
            DateTime start = DateTime.Now;
            switch (outIoctl.Operation)
            {
                case (UInt32)IOCTL.DFAC_Action:
                    {
                        Conversion.IntPtrToBytes(outBuf, returnSize, Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER)), returnSize - Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER)), buffer2);
                        int newLen = returnSize - Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER));
                        if (newLen < Marshal.SizeOf(typeof(IOCTL.QUERY_FAC_ACTION_VA)))
                        {
                            bStop = handler.Unknown(this, outIoctl.Operation, outIoctl.DriverContext, buffer2, newLen, "Return Buffer size", (int)ERROR_TYPE.ERROR_INVALID_DATA);
                            Driver.AddIOCtlToSummary(m_driver, "GUSReportEvent_VA: Query DFAC action, invalid data", start, DateTime.Now);
                        }
                        else
                        {
                            IOCTL.QUERY_FAC_ACTION_VA query_v0 = (IOCTL.QUERY_FAC_ACTION_VA)Conversion.RawDataToObject(buffer2, typeof(IOCTL.QUERY_FAC_ACTION_VA));
                            FACAccessEvent handoff = new FACAccessEvent()
                            {
                                ActionTaken = query_v0.ActionTaken,
                                ClientContext = query_v0.ClientContext,
                                DesiredAccess = query_v0.DesiredAccess,
                                DeviceName = query_v0.DeviceName,
                                DeviceType = query_v0.DeviceType,
                                Filename = query_v0.Filename,
                                GroupTag = (int)query_v0.GroupTag,
                                ProcessId = query_v0.ProcessId,
                                ProcessLoadPath = query_v0.ProcessLoadPath,
                                QueuedTime = DateTime.MinValue
                            };
                            bStop = handler.AppCBEvent(this, outIoctl.Operation, outIoctl.DriverContext, handoff);
                            Driver.AddIOCtlToSummary(m_driver, "GUSReportEvent_VA: Query DFAC action", start, DateTime.Now);
                        }
                        break;
                    }
                case (UInt32)IOCTL.GUS_REPLY_WITH_LONG_FILE_NAME:
                    {
                        string longFileName = Marshal.PtrToStringUni(Conversion.IntPtrPlusOffset(outBuf, Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER))));
                        bStop = handler.LongFileName(this, outIoctl.Operation, outIoctl.DriverContext, longFileName);
                        Driver.AddIOCtlToSummary(m_driver, "GUSReportEvent_VA: LongFileName", start, DateTime.Now);
                        break;
                    }
                case (UInt32)IOCTL.TIMEOUT_EVENT:
                    {
                        bStop = handler.TimeOut(this, outIoctl.Operation, outIoctl.DriverContext);
                        Driver.AddIOCtlToSummary(m_driver, "GUSReportEvent_VA: Timeout", start, DateTime.Now);
                    }
                    break;
                default:
                    bStop = handler.Unknown(this, outIoctl.Operation, outIoctl.DriverContext, buffer2, returnSize - Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_USER)), string.Empty, (int)ERROR_TYPE.ERROR_SUCCESS);
                    Driver.AddIOCtlToSummary(m_driver, string.Format("GUSReportEvent_VA: unknown {0}", outIoctl.Operation), start, DateTime.Now);
                    break;
            }
            return bStop;
        }

        /// <summary>
        /// Needs RegisterForGUSEvents first; like WaitForReportEvent it returns true only when the
        /// wait ends because the event was signalled.
        /// </summary>
        public bool WaitForReportGUSEvent(int timeout)
        {
            int err = kernel.WaitForSingleObjectEx(m_hGUSEvent, timeout, false);
            if (err == (int)ERROR_TYPE.ERROR_SUCCESS)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops on the first false from GetReportGUSEvent or after maxEvents requests; at least
        /// one request is always made, even when maxEvents is 0 or negative.
        /// </summary>
        public void HandleGUSEvents(IGUSReportEvent handler, int maxEvents)
        {
            bool more = true;
            int i = 0;
            while (more)
            {
                more = GetReportGUSEvent(handler);
                i++;
                if (i >= maxEvents) //loop for events, case the caller is too slow empyting the queue
                {
                    break;
                }
            }
            m_driver.Close();
        }

        /// <summary>
        /// Answers the user query identified by driverContext. The request is the INPUT_GUS_TO_DRVR
        /// struct followed by the payload; a null or shorter payload is replaced by 8 zero bytes.
        /// Everything after the authentication header, payload included, is signed: a 32-byte
        /// struct with a 24-byte header and an 8-byte payload signs 16 bytes.
        /// </summary>
        public int GUSResponse(UInt32 status, IntPtr driverContext, byte[] buffer, int length)
        {
            StartIOCtl("GUSResponse");

            IOCTL.INPUT_GUS_TO_DRVR input = new IOCTL.INPUT_GUS_TO_DRVR();
            int inputSize = Marshal.SizeOf(input.GetType());
            int outSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_GUS_TO_DRVR));
            UnmanagedMemory bufferWork = null;
            // Two UInt32 values, 8 bytes, is the smallest payload ever sent.
            int returnBufferSize = 2 * Marshal.SizeOf(typeof(UInt32));
            if (buffer == null || length < returnBufferSize)
            {
                length = returnBufferSize;
                buffer = new byte[length];
                Helper.ZeroBuffer(buffer);
            }
            int entireSize = inputSize + length;

            int authSize = Marshal.SizeOf(typeof(AUTHENTICATION));
            int err = 0;

            UnmanagedMemory pInputBuf = null;
            try
            {
                byte[] authBuf = new byte[entireSize];
                pInputBuf = new UnmanagedMemory(entireSize);
                bufferWork = new UnmanagedMemory(outSize);
                input.Status = status;
                input.DriverContext = driverContext;
                input.BufferSize = (uint)length;
                // The struct is written first and the payload directly after it, so BufferSize and
                // the bytes that follow agree.
                pInputBuf.CopyObject(input, 0, inputSize, 0);
                if (length > 0)
                {
                    pInputBuf.FillBuffer(inputSize, buffer, 0, length);
                }
                // Signing happens on a managed copy of the finished block; the header is then
                // rewritten with the signature, leaving the payload untouched.
                pInputBuf.CopyToBuffer(authBuf);
                AuthBuffer(authBuf, authSize, pInputBuf.Size - authSize, ref input.Authentication);
                pInputBuf.CopyObject(input, 0, inputSize, 0);

                int packSize = 0;

                err = Control(IOCTL.STFSFD_GUS_TO_DRVR, pInputBuf.Buffer, pInputBuf.Size, bufferWork.Buffer, bufferWork.Size, ref packSize);
            }
            finally
            {
                if (bufferWork != null)
                {
                    bufferWork.Dispose();
                }
                if (pInputBuf != null)
                {
                    pInputBuf.Dispose();
                }
                m_driver.Close();

                CompleteIOCtl();
            }
            return err;
        }

        /// <summary>
        /// Encodes the name as UTF-16 and appends two zero bytes as the terminator, so "ab" becomes
        /// 4 + 2 = 6 bytes. A null or empty name sends the default 8 zero bytes through
        /// GUSResponse.
        /// </summary>
        public int GUSLongFileNameResponse(UInt32 status, IntPtr driverContext, string longName)
        {
            if (!string.IsNullOrEmpty(longName))
            {
                byte[] temp = Encoding.Unicode.GetBytes(longName);
                byte[] expandedbyte = new byte[temp.Length + 2];
                int ii = 0;
                for (; ii < temp.Length; ii++)
                {
                    expandedbyte[ii] = temp[ii];
                }
                expandedbyte[ii] = (byte)0;
                expandedbyte[ii + 1] = (byte)0;
                return this.GUSResponse(status, driverContext, expandedbyte, expandedbyte.Length);
            }
            return this.GUSResponse(status, driverContext, null, 0);
        }

        /// <summary>
        /// Serialises the GUSResponse struct to its marshalled size and sends it as the payload.
        /// </summary>
        public int GUSAppCBResponse(UInt32 status, IntPtr driverContext, GUSResponse response)
        {
            int length = Marshal.SizeOf(typeof(GUSResponse));
            byte[] buffer = new byte[length];
            Conversion.ObjectToBytes(response, length, 0, length, buffer);
            return this.GUSResponse(status, driverContext, buffer, length);
        }
        #endregion

        /// <summary>
        /// Builds a new list on every call, so changes a caller makes are not seen elsewhere.
        /// </summary>
        public static List<string> DACDefenseResourceFiles
        {
            get
            {
                return new List<string>() { "RWSDAC_xml" };
            }
        }

        /// <summary>
        /// InUse is process-wide, so this is true once any instance has opened its device and the
        /// DAC service is running.
        /// </summary>
        public static bool DACInUse { get { return InUse && DACIsLoaded; } }

        /// <summary>
        /// Checks only the DAC service for a partial install.
        /// </summary>
        public static bool DACDriverNeedsCleanup
        {
            get
            {
                if (Driver.IsPartialInstall(LogCat.WinFS, "DACDriverNeedsCleanup", FSFD.ZESDAC_DRIVER_NAME))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// A failed running-state query counts as not loaded.
        /// </summary>
        public static bool DACIsLoaded
        {
            get
            {
                bool isLoaded = false;
                if (Driver.IsDriverRunning(LogCat.WinFS, FSFD.ZESDAC_DRIVER_NAME, out isLoaded) == 0)
                {
                    return isLoaded;
                }
                return false;
            }
        }

        public static bool DACIsInstalled
        {
            get
            {
                return Driver.IsServiceInstalled(LogCat.WinFS, "DACIsInstalled", FSFD.ZESDAC_DRIVER_NAME);
            }
        }
        /// <summary>
        /// Length of ConversionTable and the modulus UnConvertChar applies to its index.
        /// </summary>
        private const int TABLE_SIZE = 100;
        /// <summary>
        /// Initial total reply size for StoreFileRead, reply header included.
        /// </summary>
        private const int START_SIZE = 4096;
        // Conversion offsets (placeholder values)
        private static char[] ConversionTable = new char[TABLE_SIZE];
        #region DAC methods
        public const string ZESDAC_DRIVER_NAME = "zesdac";
        private const string ZESDAC_DRIVER_KEY = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\zesdac";
        /// <summary>
        /// Filter values that DACEnableDriver makes sure list zesdac first; each Tag is a full
        /// HKEY_LOCAL_MACHINE key path and each Value is the multi-string value name.
        /// </summary>
        private static TaggedString[] dacFilterList = new TaggedString[]
    	{
            new TaggedString("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E965-E325-11CE-BFC1-08002BE10318}", "LowerFilters"),
            new TaggedString("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E967-E325-11CE-BFC1-08002BE10318}", "UpperFilters"),
            new TaggedString("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E980-E325-11CE-BFC1-08002BE10318}", "UpperFilters"),
            new TaggedString("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{EEC5AD98-8080-425F-922A-DABF3DE3F69A}", "UpperFilters")
    	};
        /// <summary>
        /// Same entries as dacFilterList; DACDisableDriver walks this copy to remove zesdac.
        /// </summary>
        private static TaggedString[] dacFilterListLegacy = new TaggedString[]
        {
            new TaggedString("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E965-E325-11CE-BFC1-08002BE10318}", "LowerFilters"),
            new TaggedString("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E967-E325-11CE-BFC1-08002BE10318}", "UpperFilters"),
            new TaggedString("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E980-E325-11CE-BFC1-08002BE10318}", "UpperFilters"),
            new TaggedString("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{EEC5AD98-8080-425F-922A-DABF3DE3F69A}", "UpperFilters")
        };

        /// <summary>
        /// Paths relative to a control set that Driver.CleanRegistryControlSets removes on DAC
        /// uninstall: the enum, event-log and service keys.
        /// </summary>
        public static List<TaggedString> DACControlRegistryKeysToRemove =
        new List<TaggedString>  {
			            new TaggedString("Enum\\Root", "LEGACY_zesdac"),
                        new TaggedString("Services\\EventLog\\System", FSFD.ZESDAC_DRIVER_NAME),
			            new TaggedString("Services", FSFD.ZESDAC_DRIVER_NAME),
            };
        /// <summary>
        /// Relative paths used when uninstalling; this list has one more value than the full-path
        /// lists, a LowerFilters entry under a class that the others name only as UpperFilters.
        /// </summary>
        private static TaggedString[] dacMSFilterList = new TaggedString[]
        {
            new TaggedString("Control\\Class\\{4D36E965-E325-11CE-BFC1-08002BE10318}", "LowerFilters"),
            new TaggedString("Control\\Class\\{4D36E967-E325-11CE-BFC1-08002BE10318}", "UpperFilters"),
            new TaggedString("Control\\Class\\{4D36E967-E325-11CE-BFC1-08002BE10318}", "LowerFilters"),
            new TaggedString("Control\\Class\\{4D36E980-E325-11CE-BFC1-08002BE10318}", "UpperFilters"),
            new TaggedString("Control\\Class\\{EEC5AD98-8080-425F-922A-DABF3DE3F69A}", "UpperFilters")
        };

        /// <summary>
        /// Compares the packaged DAC binary with the copy in system32\drivers byte for byte. A
        /// missing file goes to filesNotfound and a content mismatch to failedVerify; the result is
        /// true only when both lists are empty.
        /// </summary>
        public static bool VerifyDACFiles(out List<string> filesNotfound, out List<string> failedVerify)
        {
            Service.Log.Write(LogSeverity.Always, LogCat.WinFS, "Verify DAC Files called");
            filesNotfound = new List<string>();
            failedVerify = new List<string>();

            string driverPath = Path.Combine(Service.Directories.ExecPath, "Drivers");
            string registryDriver;
            string systemDriver = Path.Combine(Service.Directories.WindowsPath, @"system32\drivers");
            string driverName;
            // Path.ChangeExtension adds the extension to a name that has none, so this gives
            // zesdac.sys.
            driverName = Path.ChangeExtension(FSFD.ZESDAC_DRIVER_NAME, "sys");
            if (DALTALIX.Primitives.OS.Is32Bit)
            {
                registryDriver = driverName + ".x86";
            }
            else
            {
                registryDriver = driverName + ".x64";
            }
            string systemRegistry = Path.Combine(driverPath, registryDriver);
            string systemFile = Path.Combine(systemDriver, FSFD.ZESDAC_DRIVER_NAME + ".sys");
            if (!File.Exists(systemRegistry) || !File.Exists(systemFile))
            {
                filesNotfound.Add(FSFD.ZESDAC_DRIVER_NAME);
            }
            else
            {
                FileInfo registry = new FileInfo(systemRegistry);
                FileInfo file = new FileInfo(systemFile);
                if (!Helper.FilesContentsAreEqual(registry, file))
                {
                    failedVerify.Add(FSFD.ZESDAC_DRIVER_NAME);
                }
            }
            if (failedVerify.Count > 0 || filesNotfound.Count > 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the bitness-specific package, such as Drivers\zesdac.sys.x64 on 64-bit, to
        /// system32\drivers\zesdac.sys; the copy result is returned and is also logged on failure.
        /// </summary>
        public static int DACInstallDriverFiles()
        {
            Service.Log.Write(LogSeverity.Always, LogCat.WinFS, "Install DAC called");
            int err = 0;
            string driverPath = Path.Combine(Service.Directories.ExecPath, "Drivers");
            string systemDriver = Path.Combine(Service.Directories.WindowsPath, @"system32\drivers");
            string registryDriver, systemDriver2;
            string driverName;
            driverName = Path.ChangeExtension(FSFD.ZESDAC_DRIVER_NAME, "sys");
            systemDriver2 = FSFD.ZESDAC_DRIVER_NAME + ".sys";
            if (DALTALIX.Primitives.OS.Is32Bit)
            {
                registryDriver = driverName + ".x86";
            }
            else
            {
                registryDriver = driverName + ".x64";
            }

            string source = Path.Combine(driverPath, registryDriver);
            string destination = Path.Combine(systemDriver, systemDriver2);
            err = Helper.CopyFile(LogCat.WinFS, string.Format("{0} Install", FSFD.ZESDAC_DRIVER_NAME), source, destination);
            if (err != 0)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.WinFS, "Failed to Install file: source: {0}, destination: {1}, error: {2}", source, destination, err);
            }
            return err;
        }
        /// <summary>
        /// Writes a new lower-case braced GUID as the DeviceClass value under zesdac's Parameters
        /// key on every call, creating the key if it is missing; errors are caught and logged.
        /// </summary>
        public static int DACUpdateDeviceClass()
        {
            int err = 0;
            try
            {
                string Key = string.Format("SYSTEM\\CurrentControlSet\\services\\{0}\\Parameters", FSFD.ZESDAC_DRIVER_NAME);
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(Key))
                {
                    string Value = Guid.NewGuid().ToString("B").ToLower();
                    RegHelper.SetRegistryString(rk.Name, "DeviceClass", Value);
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.WinFS, e, "Error updating registry value \"DeviceClass\" for service entry {0}, driver will recreate on boot", FSFD.DetermineDriverName);
            }
            return err;
        }
        /// <summary>
        /// Removes zesdac from each filter multi-string in the control sets, deletes its service,
        /// enum and event-log keys, and then deletes the system32 driver file. There is no catch
        /// here, so an exception from the file delete reaches the caller.
        /// </summary>
        public static void DACUninstallCleanup()
        {
            foreach (TaggedString keyname in dacMSFilterList)
            {
                Driver.CleanRegistryControlSetsMultiString(LogCat.WinFS, keyname.Tag, keyname.Value, ZESDAC_DRIVER_NAME);
            }
            Driver.CleanRegistryControlSets(LogCat.WinFS, FSFD.DACControlRegistryKeysToRemove);
            
            string driverName = Path.ChangeExtension(FSFD.ZESDAC_DRIVER_NAME, "sys");
            string systemDriver = Path.Combine(Path.Combine(Service.Directories.WindowsPath, @"system32\drivers"), driverName);
            if (File.Exists(systemDriver))
            {
                File.Delete(systemDriver);
            }
        }
        /// <summary>
        /// Cleanup runs only when the service was deleted or was already missing, so a failed
        /// delete leaves the registry entries and the file in place.
        /// </summary>
        public static void DACUninstallDriver()
        {
            string driverName = FSFD.ZESDAC_DRIVER_NAME;
            Service.Log.Write(LogSeverity.Always, LogCat.WinFS, "Uninstall {0} called", driverName);
            int err = SCManager.DeleteService(driverName);
            if ((err == 0) || (err == (int)ERROR_TYPE.ERROR_SERVICE_DOES_NOT_EXIST))
            {
                DACUninstallCleanup();
            }
            else
            {
                Service.Log.Write(LogSeverity.Always, LogCat.WinFS, "Failed to delete {0} service, error: {1}", driverName, err);
            }
        }

        /// <summary>
        /// Records the disabled start state in RegistryMonitorValues first, then removes zesdac
        /// from each filter value and disables the service. Each list is rebuilt without zesdac,
        /// skipping names that StringListHelper.InList reports as already added.
        /// </summary>
        public void DACDisableDriver()
        {
            RegistryMonitorValues.Instance.DACDriverStartState = (int)SERVICE_START_TYPES.DISABLED;

            foreach (TaggedString item in dacFilterListLegacy)
            {
                // A null or empty value is logged as not found and is not written back.
                string[] tags = RegHelper.GetRegistryMultiString(item.Tag, item.Value, null);
                if (tags != null && tags.Length > 0 && StringListHelper.InList(tags, ZESDAC_DRIVER_NAME))
                {
                    int ii = -1;
                    List<string> newTags = new List<string>();
                    foreach (string tag in tags)
                    {
                        ii++;
                        // Matching is case-insensitive, so "ZESDAC" is removed as well.
                        if (string.Compare(ZESDAC_DRIVER_NAME, tag, true) == 0)
                        {
                            Service.Log.Write(LogSeverity.Verbose, LogCat.WinFS, "Removing ZESDAC from registry, removed from {0}/{1}, position: {2}", item.Tag, item.Value, ii);
                            continue;
                        }
                        if (!StringListHelper.InList(newTags, tag, true))
                        {
                            newTags.Add(tag);
                        }
                    }
                    RegHelper.SetRegistryMultiString(item.Tag, item.Value, newTags.ToArray());
                    Service.Log.Write(LogSeverity.Verbose, LogCat.WinFS, "Removing ZESDAC from registry, updated {0}/{1}", item.Tag, item.Value);
                }
                else
                {
                    Service.Log.Write(LogSeverity.Verbose, LogCat.WinFS, "Removing ZESDAC from registry, not found in {0}/{1}", item.Tag, item.Value);
                }
            }
            Driver.DisableDriver(LogCat.WinFS, FSFD.ZESDAC_DRIVER_NAME);
        }

        /// <summary>
        /// Sets boot start and makes zesdac the first entry in every dacFilterList value. If the
        /// running-state query fails nothing is changed and false is returned. Otherwise the result
        /// is true, and rebootRequired is set when the driver is not running yet.
        /// </summary>
        public bool DACEnableDriver(out bool rebootRequired)
        {
            rebootRequired = false;

            bool enabled = false;
            string driverName = FSFD.ZESDAC_DRIVER_NAME;
            // The boot start state is recorded in RegistryMonitorValues before anything else, even
            // if the later steps do not run.
            RegistryMonitorValues.Instance.DACDriverStartState = (int)SERVICE_START_TYPES.BOOT_START;
            bool driverRunning = false;

            bool isRunning = false;
            int err = Driver.IsDriverRunning(LogCat.WinFS, driverName, out isRunning);
            if (err == 0)
            {
                //if driver is running must be boot started to persist
                if (isRunning)
                {
                    driverRunning = true;
                }
                Driver.SetStartType(LogCat.WinFS, driverName, SERVICE_START_TYPES.BOOT_START);
            }
            if (err == 0)
            {
                enabled = true;

                if (!driverRunning)
                {
                    rebootRequired = true;
                }

                // just to be safe
                foreach (TaggedString item in dacFilterList)
                {
                    string[] tags = RegHelper.GetRegistryMultiString(item.Tag, item.Value, null);
                    // A value is rewritten only when zesdac is not already first, so
                    // {"a","zesdac"} becomes {"zesdac","a"}, while {"zesdac","a"} is left
                    // unchanged.
                    if (tags == null || tags.Length < 1 || string.Compare(tags[0], ZESDAC_DRIVER_NAME, true) != 0)
                    {
                        // Make sure our driver is loaded first when the system is boot
                        List<string> newTags = new List<string>();
                        newTags.Add(ZESDAC_DRIVER_NAME);
                        if (tags != null)
                        {
                            foreach (string tag in tags)
                            {
                                if (string.Compare(tag, ZESDAC_DRIVER_NAME, true) != 0)
                                {
                                    if (!StringListHelper.InList(newTags, tag, true))
                                    {
                                        newTags.Add(tag);
                                    }
                                }
                            }
                        }
                        Service.Log.Write(LogSeverity.Always, this, "Add ZESDAC to {0}/{1}", item.Tag, item.Value);
                        RegHelper.SetRegistryMultiString(item.Tag, item.Value, newTags.ToArray());
                    }
                }
            }
            return enabled;
        }
        #endregion

        #region Legacy methods
        public const string MINI_FILTER_DRIVER_NAME = "ZESFSMF";
        public const string LEGACY_DRIVER_NAME = "ZESFSFD";
        /// <summary>
        /// Folder name of the default protected store, and the name of the registry value
        /// ClearRegStorePath removes.
        /// </summary>
        public const string REGISTRY_KEY = "{4bb8218c-aebf-4113-882f-b10ae15c8218}";
        /// <summary>
        /// Lists the service, enum and event-log keys of both drivers, so cleanup removes both
        /// whichever one was in use.
        /// </summary>
        public static List<TaggedString> ControlRegistryKeysToRemove =
        new List<TaggedString>  {
                        new TaggedString("Enum\\Root", string.Format("LEGACY_{0}", LEGACY_DRIVER_NAME)),
                        new TaggedString("Enum\\Root", string.Format("LEGACY_{0}", MINI_FILTER_DRIVER_NAME)),
                        new TaggedString("Services\\EventLog\\System", LEGACY_DRIVER_NAME),
                        new TaggedString("Services\\EventLog\\System", MINI_FILTER_DRIVER_NAME),
                        new TaggedString("Services", LEGACY_DRIVER_NAME),
                        new TaggedString("Services", MINI_FILTER_DRIVER_NAME),
            };
        private static List<string> uninstallList = new List<string>() { "INSTALL_FSFD.XML", "INSTALL_FSMF.XML" };

        /// <summary>
        /// Any name other than the legacy one, including an empty name, selects the mini-filter
        /// resource.
        /// </summary>
        public static List<string> DefenseResourceFiles
        {
            get
            {
                List<string> defenses = new List<string>();
                if (string.Compare(DetermineDriverName, LEGACY_DRIVER_NAME, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    defenses.Add("RWSFSFD_xml");
                }
                else
                {
                    defenses.Add("RWSFSMF_xml");
                }

                return defenses;
            }
        }
        /// <summary>
        /// Same selection as DefenseResourceFiles: the legacy descriptor only when the legacy
        /// driver is chosen.
        /// </summary>
        public static string InstallRegDriverFile
        {
            get
            {
                if (string.Compare(DetermineDriverName, LEGACY_DRIVER_NAME, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return "INSTALL_FSFD.XML";
                }
                return "INSTALL_FSMF.XML";
            }
        }
        /// <summary>
        /// Returns the shared static list itself, so both install descriptors are covered on
        /// uninstall whichever driver was used.
        /// </summary>
        public static List<string> UninstallRegDriverFiles
        {
            get
            {
                return uninstallList;
            }
        }
        /// <summary>
        /// Same byte-for-byte check as VerifyDACFiles for the driver DetermineDriverName picks; an
        /// empty name gives paths that do not exist, so it lands in filesNotfound.
        /// </summary>
        public static bool VerifyFiles(out List<string> filesNotfound, out List<string> failedVerify)
        {
            Service.Log.Write(LogSeverity.Always, LogCat.WinFS, "Verify FSFD Files called");
            filesNotfound = new List<string>();
            failedVerify = new List<string>();

            string driverPath = Path.Combine(Service.Directories.ExecPath, "Drivers");
            string registryDriver;
            string systemDriver = Path.Combine(Service.Directories.WindowsPath, @"system32\drivers");
            string driverName;
            driverName = DetermineDriverName;
            string sysDriverName = Path.ChangeExtension(driverName, "sys");
            string systemDriverName = driverName + ".sys";
            if (DALTALIX.Primitives.OS.Is32Bit)
            {
                registryDriver = sysDriverName + ".x86";
            }
            else
            {
                registryDriver = sysDriverName + ".x64";
            }
            string systemRegistry = Path.Combine(driverPath, registryDriver);
            string systemFile = Path.Combine(systemDriver, systemDriverName);
            if (!File.Exists(systemRegistry) || !File.Exists(systemFile))
            {
                filesNotfound.Add(driverName);
            }
            else
            {
                FileInfo registry = new FileInfo(systemRegistry);
                FileInfo file = new FileInfo(systemFile);
                if (!Helper.FilesContentsAreEqual(registry, file))
                {
                    failedVerify.Add(driverName);
                }
            }
            if (failedVerify.Count > 0 || filesNotfound.Count > 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the bitness-specific package of the chosen driver, such as
        /// Drivers\ZESFSMF.sys.x64, to system32\drivers\ZESFSMF.sys; the copy result is returned
        /// and also logged on failure.
        /// </summary>
        public static int InstallDriverFiles()
        {
            Service.Log.Write(LogSeverity.Always, LogCat.WinFS, "Install Driver Files called");
            int err = 0;
            string driverPath = Path.Combine(Service.Directories.ExecPath, "Drivers");
            string systemDriver = Path.Combine(Service.Directories.WindowsPath, @"system32\drivers");
            string driverName;
            string registryDriver, systemDriver2;
            driverName = DetermineDriverName;
            string sysDriverName = Path.ChangeExtension(driverName, "sys");
            systemDriver2 = driverName + ".sys";
            if (DALTALIX.Primitives.OS.Is32Bit)
            {
                registryDriver = sysDriverName + ".x86";
            }
            else
            {
                registryDriver = sysDriverName + ".x64";
            }

            string source = Path.Combine(driverPath, registryDriver);
            string destination = Path.Combine(systemDriver, systemDriver2);
            err = Helper.CopyFile(LogCat.WinFS, string.Format("{0} Install", driverName), source, destination);
            if (err != 0)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.WinFS, "Failed to Install file: source: {0}, destination: {1}, error: {2}", source, destination, err);
            }
            return err;
        }

        /// <summary>
        /// Writes a new lower-case braced GUID as DeviceClass under the chosen driver's Parameters
        /// key, creating the key if it is missing; errors are caught and logged.
        /// </summary>
        public static int UpdateDeviceClass()
        {
            int err = 0;
            try
            {
                string Key = string.Format("SYSTEM\\CurrentControlSet\\services\\{0}\\Parameters", FSFD.DetermineDriverName);
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(Key))
                {
                    string Value = Guid.NewGuid().ToString("B").ToLower();
                    RegHelper.SetRegistryString(rk.Name, "DeviceClass", Value);
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.WinFS, e, "Error updating registry value \"DeviceClass\" for service entry {0}, driver will recreate on boot", FSFD.DetermineDriverName);
            }
            return err;
        }

        /// <summary>
        /// Cleans registry entries for both drivers and deletes both system32 binaries. Each delete
        /// has its own try, so a failure on the mini-filter file does not stop removal of the
        /// legacy one.
        /// </summary>
        public static void UninstallCleanup()
        {
            Driver.CleanRegistryControlSets(LogCat.WinFS, ControlRegistryKeysToRemove);

            string driverName = Path.ChangeExtension(MINI_FILTER_DRIVER_NAME, "sys");
            string systemDriver = Path.Combine(Path.Combine(Service.Directories.WindowsPath, @"system32\drivers"), driverName);
            try
            {
                if (File.Exists(systemDriver))
                {
                    File.Delete(systemDriver);
                }
            }
            catch (Exception e)
            {
                DALTALIX.Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.WinFS, e, "Failed to cleanup file for uninstall: {0}", systemDriver);
            }

            driverName = Path.ChangeExtension(LEGACY_DRIVER_NAME, "sys");
            systemDriver = Path.Combine(Path.Combine(Service.Directories.WindowsPath, @"system32\drivers"), driverName);
            try
            {
                if (File.Exists(systemDriver))
                {
                    File.Delete(systemDriver);
                }
            }
            catch (Exception e)
            {
                DALTALIX.Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.WinFS, e, "Failed to cleanup legacy file for uninstall: {0}", systemDriver);
            }
        }

        /// <summary>
        /// Deletes only the service that DetermineDriverName picks, but on success cleanup removes
        /// the files and keys of both drivers.
        /// </summary>
        public static void UninstallDriver()
        {
            string driverName = DetermineDriverName;
            Service.Log.Write(LogSeverity.Always, LogCat.WinFS, "Uninstall {0} called", driverName);
            int err = SCManager.DeleteService(driverName);
            if ((err == 0) || (err == (int)ERROR_TYPE.ERROR_SERVICE_DOES_NOT_EXIST))
            {
                UninstallCleanup();
            }
            else
            {
                Service.Log.Write(LogSeverity.Always, LogCat.WinFS, "Failed to delete {0} service, error: {1}", DetermineDriverName, err);
            }
        }

        /// <summary>
        /// Sets boot start for the chosen driver and records it in RegistryMonitorValues; the
        /// return value says only whether the driver is running now. If no driver can be
        /// determined, it falls back to the mini-filter when its binary is shipped and otherwise to
        /// the legacy name.
        /// </summary>
        public bool EnableDriver(bool startDriver, out bool rebootRequired)
        {
            bool enabled = false;
            rebootRequired = false;
            string driverName = DetermineDriverName;
            if (string.IsNullOrEmpty(driverName))
            {
                // check availability
                if (IsMiniFilterAvailable)
                {
                    driverName = MINI_FILTER_DRIVER_NAME;
                }
                else
                {
                    driverName = LEGACY_DRIVER_NAME;
                }
            }

            bool isRunning;
            Driver.IsDriverRunning(LogCat.WinFS, driverName, out isRunning);
            if (!isRunning)
            {
                enabled = false;
            }
            else
            {
                enabled = true;
            }

            RegistryMonitorValues.Instance.FSFDDriverStartState = (int)SERVICE_START_TYPES.BOOT_START;
            Driver.SetStartType(LogCat.WinFS, driverName, SERVICE_START_TYPES.BOOT_START);
            return enabled;
        }

        /// <summary>
        /// Does nothing when no driver name can be determined; otherwise it records the disabled
        /// start state and disables that service.
        /// </summary>
        public void DisableDriver()
        {
            string driverName = DetermineDriverName;
            if (!string.IsNullOrEmpty(driverName))
            {
                RegistryMonitorValues.Instance.FSFDDriverStartState = (int)SERVICE_START_TYPES.DISABLED;
                Driver.DisableDriver(LogCat.WinFS, driverName);
            }
        }
        #endregion
    }
}
