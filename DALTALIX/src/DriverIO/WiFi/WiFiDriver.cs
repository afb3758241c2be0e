/*
 * Sends DeviceIoControl requests to a kernel wireless filter driver, and every request follows the
 * same pattern: StartIOCtl, then a loop that builds an IOCTL structure, has Driver.Auth fill its
 * leading AUTHENTICATION block using the driver GUID read from the registry, opens the device,
 * sends the request, frees the unmanaged buffers and closes the handle, and finally CompleteIOCtl.
 * A status of 170 is treated as busy and retried after WaitTime until StopIOCtl says to give up;
 * other failures surface as WiFiException. The driver and NDIS versions are fetched once into
 * statics, and these pick the structure layouts and parsers for adapter records, access-point
 * lists, SSIDs, BSSIDs and excluded addresses. Events flow from RegisterForEvents through
 * WaitForEvent to HandleEvents, which drains GetEvent into the registered handlers. Static members
 * install, verify, enable, disable and remove the driver according to OS edition.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using DALTALIX.DriverIO.Firewall;
using DALTALIX.Native;
using DALTALIX.Primitives;
using DALTALIX.WiFi;
using System.Text;
using System.IO;
using System.Collections.Generic;
using DALTALIX.Interfaces.Primitives;
using DALTALIX.Log;

namespace DALTALIX.DriverIO.WiFi
{
    /// <summary>
    /// Each instance owns one Driver wrapper and an optional event handle. IOCTL methods open the
    /// device on demand through Control and close it in their finally blocks, so no handle stays
    /// open between calls except while HandleEvents drains events. m_tryCount and the current IOCTL
    /// name are per-instance state, so one instance runs only one IOCTL sequence at a time.
    /// </summary>
    public class WiFiDriver: ILogSource, IWiFiDriver, IDisposable
    {
        #region Private Members

        /// <summary>
        /// Chosen by OS edition in the constructor; it also builds the registry Parameters key from
        /// which the GUID is read.
        /// </summary>
        private string      m_driverName;
        private string      m_deviceName;
        /// <summary>
        /// Static, but every constructor rewrites m_subKey. The value depends only on the OS
        /// edition, so all instances write the same string.
        /// </summary>
        static private string      m_HKLM_Root = "HKEY_LOCAL_MACHINE";
        static private string      m_subKey = null;
        private string      m_keyName;
        /// <summary>
        /// Optional callback that is told when an IOCTL starts, on each busy retry, and when it
        /// completes. When it is present, its return value alone decides whether StopIOCtl gives
        /// up, and MaxAttempts is ignored.
        /// </summary>
        private ContinueOnBusyDelegate m_ContinueOnBusy = null;
        /// <summary>
        /// Reset to zero by StartIOCtl and incremented once per busy failure by StopIOCtl; it is
        /// passed to the callback so the callback can count attempts.
        /// </summary>
        private int         m_tryCount;
        /// <summary>
        /// UInt32.MaxValue marks "not yet read". GetVersion fills g_version and g_ndisVersion on
        /// its first success, and from then on every instance in the process reuses them.
        /// </summary>
        private static uint g_version = UInt32.MaxValue;
        private static uint g_ndisVersion = UInt32.MaxValue;
        /// <summary>
        /// Read from the registry in the constructor. Auth and AuthBuffer refuse to run with error
        /// 13 while it is empty, so no authenticated IOCTL can succeed without it.
        /// </summary>
        private string      m_szGuid;
        private Driver      m_driver;
        /// <summary>
        /// Created lazily by RegisterForEvents, waited on by WaitForEvent and closed in Dispose.
        /// </summary>
        private IntPtr      m_hEvent;
        private bool        disposed;
        /// <summary>
        /// Multicast delegate invoked by HandleEvents for each drained event.
        /// </summary>
        private EventHandlerDelegate m_EventHandler;
        /// <summary>
        /// How many times GetAdapterOID may enlarge its output buffer after a 234 status before it
        /// throws.
        /// </summary>
        private const int   MAX_MEM_INCREASES = 3;

        /// <summary>
        /// Must stay declared above NDIS60ControlRegistryKeysToRemove. Static field initializers
        /// run in text order and the list concatenates this name, so moving the list above it would
        /// build the keys while the name is still null.
        /// </summary>
        public static string  NDIS60_DRIVER_NAME = "DaltalixWIFI";
        /// <summary>
        /// Each entry pairs a parent registry path with a key name. UninstallCleanup hands the
        /// whole list to Driver.CleanRegistryControlSets.
        /// </summary>
        public static List<TaggedString> NDIS60ControlRegistryKeysToRemove = new List<TaggedString>()
        {
            new TaggedString("Enum\\Root", "LEGACY_" + NDIS60_DRIVER_NAME),
            new TaggedString("Services\\EventLog\\System", NDIS60_DRIVER_NAME),
            new TaggedString("Services", NDIS60_DRIVER_NAME)
        };
        /// <summary>
        /// A result listed here makes InstallDriver set retryOnError. The unchecked cast is needed
        /// because the constant is above Int32.MaxValue, so it is stored as the int with the same
        /// bit pattern, which is how it will appear in the int result.
        /// </summary>
        private static List<int> RetryOnErrorList = new List<int>() { unchecked((int)0x800F0203) };
        /// <summary>
        /// Regular expression text. After C# escaping, the doubled backslash matches one literal
        /// backslash and the escaped dot matches a literal dot, so it matches an INF line such as
        /// ServiceBinary = %12%\ZESWIFI.sys. It is used to find, report and remove OEM INF copies.
        /// </summary>
        public static string InfMatch = "ServiceBinary.*=.*%12%\\\\ZESWIFI\\.sys";
        #endregion

        /// <summary>
        /// Compares OS.Edition as integers, so it depends on PlatformEdition values rising with
        /// newer Windows releases. Windows 7 and earlier get the older name and everything newer
        /// gets NDIS60_DRIVER_NAME; the device path, the registry key and the install checks all
        /// derive from this choice.
        /// </summary>
        public static string DetermineDriverName
        {
            get
            {
                if ((int)OS.Edition <= (int)PlatformEdition.Windows7)
                {
                    return "ZESNDISIM";
                }
                else
                {
                    return NDIS60_DRIVER_NAME;
                }
            }
        }
        /// <summary>
        /// Repeats the static constructor's probe on demand to refresh IsResponding. A busy status
        /// of 170 still shows that the driver answered, so only other errors clear the flag.
        /// Because the probe goes through GetVersion, once the version is cached no IOCTL is sent
        /// and the flag is set true without contacting the driver.
        /// </summary>
        public static void WiFiDriverIsResponding()
        {
            using (WiFiDriver driver = new WiFiDriver(null, "static WifiDriver initializer"))
            {
                try
                {
                    driver.GetVersion();
                    IsResponding = true;
                }
                catch (WiFiException e)
                {
                    if (e.ErrorCode == 170)
                    {
                        IsResponding = true;
                    }
                    else
                    {
                        IsResponding = false;
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs once, before the first use of the class and after all static field initializers,
        /// and probes the driver so IsResponding starts out meaningful. A successful probe also
        /// caches both version values. Any exception other than WiFiException escaping from here
        /// would leave the type unusable for the rest of the process, because every later access
        /// raises TypeInitializationException.
        /// </summary>
        static WiFiDriver()
        {
            using (WiFiDriver driver = new WiFiDriver(null, "static WifiDriver initializer"))
            {
                try
                {
                    driver.GetVersion();
                    IsResponding = true;
                }
                catch (WiFiException e)
                {
                    if (e.ErrorCode == 170)
                    {
                        IsResponding = true;
                    }
                    else
                    {
                        IsResponding = false;
                    }
                }
            }
        }

        /// <summary>
        /// Win32 device-namespace path, for example \\.\DaltalixWIFI on editions newer than Windows 7.
        /// It is used to open the device, and InUse and LogInUseDrivers use it to look up
        /// registered Driver objects.
        /// </summary>
        public static string DeviceName
        {
            get
            {
                return "\\\\.\\" + DetermineDriverName;
            }
        }
        #region Internal Variables
        /// <summary>
        /// Milliseconds slept between busy retries, and also once after each buffer resize in
        /// GetAPFilter and GetAdapterOID, because those retries pass through the same loop tail.
        /// </summary>
        private int         m_waitTime = 500;
        /// <summary>
        /// Number of busy retries allowed when no ContinueOnBusy callback is set. StopIOCtl lets
        /// MaxAttempts + 1 attempts run in total.
        /// </summary>
        private int         m_MaxAttempts = 5;
        /// <summary>
        /// Lower bound in bytes for the block that SetExcludedMacAddresses sends, and the
        /// Header.Size it reports.
        /// </summary>
        private int         MIN_EXCLUDE_STRUCT_SIZE = 20;
        #endregion

        #region Construction/Destruction
        /// <summary>
        /// ObjectName must be set before the Driver is created, because it is passed as that
        /// driver's description. The GUID is looked up under a key such as
        /// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\DaltalixWIFI\Parameters. If the lookup
        /// leaves it empty, construction still succeeds, but every authenticated IOCTL then fails
        /// with error 13. A null ContinueOnBusy leaves retry control to MaxAttempts.
        /// </summary>
        public WiFiDriver(ContinueOnBusyDelegate ContinueOnBusy, string description)
        {
            ObjectName = description;
            m_driverName = DetermineDriverName;
            m_deviceName = DeviceName;
            m_subKey = "SYSTEM\\CurrentControlSet\\Services\\" + m_driverName + "\\Parameters";
            m_keyName = m_HKLM_Root + "\\" + m_subKey;
            m_driver = new Driver(ObjectName, m_deviceName);
            m_hEvent = IntPtr.Zero;

            Driver.GetGuidForDriver(m_keyName, ref m_szGuid);

            if (ContinueOnBusy != null)
            {
                m_ContinueOnBusy += ContinueOnBusy;
            }
        }
        ~WiFiDriver()
        {
            Dispose(false);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region IDisposable Support
        /// <summary>
        /// The disposed flag makes repeated calls do nothing. The Driver wrapper is released only
        /// on the disposing path, while the event handle created by RegisterForEvents is closed on
        /// both paths.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (m_driver != null)
                    {
                        m_driver.Dispose();
                        m_driver = null;
                    }
                } 
                // Release unmanaged resources. If disposing is false, 
                // only the following code is executed.
                Native.Win32.kernel.CloseHandle(m_hEvent);
                // Note disposing has been done.
                disposed = true;
            }
        }
        #endregion 

        /// <summary>
        /// General control function to support IOCtols to the driver
        /// </summary>
        protected int Control(uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned)
        {
            // Every IOCTL opens the device here, and each caller closes it in its own finally
            // block, so a handle lives only for one request. The returned value is the status from
            // Driver.Control, where 0 means success and 170 is handled as busy by the callers.
            Open();
            return m_driver.Control(dwIoControlCode, lpInBuffer, nInBufferSize, lpOutBuffer, nOutBufferSize, ref lpBytesReturned);
        }
        #region ILogSource Members

        /// <summary>
        /// Used in log lines through ILogSource and passed to the Driver as its description.
        /// </summary>
        public string ObjectName {get; set;}

        public LogCat LCat
        {
            get { return LogCat.Driver; }
        }

        public LogCat LCat2
        {
            get { return LogCat.General; }
        }

        public eSensitivity Sensitivity
        {
            get { return eSensitivity.High; }
        }

        #endregion

        #region COMPLETED DLL Interface - Open/Close DLL

        public void Dispose()
        {
            Dispose(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Control calls this before each request; callers close the device afterwards through
        /// m_driver.Close.
        /// </summary>
        public void Open()
        {
            m_driver.Open(m_deviceName);
        }
        public void Close()
        {
            m_driver.Close();
        }
        #endregion
        #region COMPLETED DLL Interface REST API wrapper routines

        #region IOCtl Utility routines
        /// <summary>
        /// Begins one logical IOCTL: resets the busy counter, records the name in the Driver
        /// wrapper and tells the callback that the operation started. The callback's return value
        /// is ignored here and only StopIOCtl acts on it. Every caller pairs this call with
        /// CompleteIOCtl in a finally block.
        /// </summary>
        private void StartIOCtl(string curIOCtl)
        {
            Service.Log.Write(LogSeverity.Detail, this, "Starting: {0}", curIOCtl);
            m_tryCount = 0;
            m_driver.StartIOCtl(curIOCtl);
            if (m_ContinueOnBusy != null)
            {
                m_ContinueOnBusy(m_driver.CurIOCtl, m_tryCount, false);
            }
        }

        /// <summary>
        /// Read after each busy failure; true means give up and rethrow. Without a callback it
        /// counts attempts: with MaxAttempts at 5, failures one to five return false and the caller
        /// sleeps and retries, and the sixth returns true. That makes six attempts and five waits,
        /// or 2.5 seconds at the default 500 ms. The getter has side effects, so it must be read
        /// exactly once per failure.
        /// </summary>
        private bool StopIOCtl
        {
            get
            {
                Service.Log.Write(LogSeverity.Detail, this, "Continuing: {0} - {1}", m_driver.CurIOCtl, m_tryCount);
                m_tryCount++;
                if (m_ContinueOnBusy != null)
                {
                    return m_ContinueOnBusy(m_driver.CurIOCtl, m_tryCount, false);
                }
                else if (m_tryCount > MaxAttempts)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Runs from finally blocks, so the callback sees complete = true even when the IOCTL
        /// threw. The tryCount it receives is the number of busy retries made.
        /// </summary>
        private void CompleteIOCtl()
        {
            Service.Log.Write(LogSeverity.Detail, this, "Complete: {0}", m_driver.CurIOCtl);
            if (m_ContinueOnBusy != null)
            {
                m_ContinueOnBusy(m_driver.CurIOCtl, m_tryCount, true);
            }
            m_driver.CompleteIOCtl();
        }
        #endregion
        public int MaxAttempts
        {
            get { return m_MaxAttempts; }
            set { m_MaxAttempts = value; }
        }

        public int WaitTime
        {
            get { return m_waitTime; }
            set { m_waitTime = value; }
        }

        /// <summary>
        /// Shared by all instances. It is set by the static probe, by WiFiDriverIsResponding and by
        /// IsBusy, cleared by UninstallDriver, and read by EnableDriver without a fresh probe.
        /// </summary>
        public static bool IsResponding
        {
            get;
            set;
        }

        /// <summary>
        /// Set by UninstallDriver and DisableDriver. Only EnableDriver clears it, and only on
        /// editions newer than Windows 7 while the driver is responding.
        /// </summary>
        public static bool IsDisabled
        {
            get;
            private set;
        }

        /// <summary>
        /// DisableDriver sets it true, and so does a successful EnableDriver on newer editions;
        /// EnableDriver on Windows 7 or earlier sets it false.
        /// </summary>
        public static bool EnforceBindingState
        {
            get;
            private set;
        }

        /// <summary>
        /// Every IOCTL structure begins with an AUTHENTICATION block. The bytes after it, from
        /// offset sizeof(AUTHENTICATION) to the end of the structure, are copied out and passed
        /// with the GUID to Driver.Auth, which fills auth; a 100-byte structure with a 36-byte
        /// block, for example, has 64 bytes covered. The caller passes a reference to its own
        /// structure's Authentication field, so it must set every payload field before this call
        /// and marshal the structure only afterwards.
        /// </summary>
        private void Auth(object ioctl, Type ioctlType, ref AUTHENTICATION auth)
        {
            if (String.IsNullOrEmpty(m_szGuid))
            {
                throw new WiFiException("Auth - missing WiFi guid, ", 13);
            }
            int authSize = Marshal.SizeOf(ioctlType) - Marshal.SizeOf(typeof(AUTHENTICATION));
            byte[] header = new byte[authSize];

            Conversion.UnManagedToBytes(ioctl, ioctlType, Marshal.SizeOf(typeof(AUTHENTICATION)), Marshal.SizeOf(ioctlType) - Marshal.SizeOf(typeof(AUTHENTICATION)), header);
            Driver.Auth(m_szGuid, header, 0, authSize, Driver.SUGGESTED_WAIT_TIME, ref auth);
        }

        /// <summary>
        /// Variant for variable-length requests that are assembled in a byte array. The caller
        /// picks the range, normally everything after the leading AUTHENTICATION block, and
        /// afterwards writes the filled header structure back over the start of its unmanaged
        /// buffer.
        /// </summary>
        private void AuthBuffer(byte[] buffer, int offset, int length, ref AUTHENTICATION auth)
        {
            if (String.IsNullOrEmpty(m_szGuid))
            {
                throw new WiFiException("Auth - missing WiFi guid, ", 13);
            }
            Driver.Auth(m_szGuid, buffer, offset, length, Driver.SUGGESTED_WAIT_TIME, ref auth);
        }


        /// <summary>
        /// Sends the version IOCTL only while g_version still holds the UInt32.MaxValue sentinel;
        /// after the first success every instance returns the cached value. A failure throws and
        /// leaves the sentinel in place, so the next call tries again. GetAdapterInfo compares the
        /// result with 0x4108 to choose the adapter record layout.
        /// </summary>
        public uint GetVersion()
        {
            if (g_version == UInt32.MaxValue)
            {
                // we have to call get version here. We call it too many times
                // creating too many artificial events
                uint ver           = UInt32.MaxValue;
                uint ndisVersion   = UInt32.MaxValue;
                try
                {
                    StartIOCtl("GetVersion");
                    while (true)
                    {
                        try
                        {
                            // A fresh input structure is built and authenticated on every pass, so
                            // each retry sends a newly authenticated request.
                            IOCTL.INPUT_GET_VERSION inputVer = new IOCTL.INPUT_GET_VERSION();
                            IOCTL.OUTPUT_GET_VERSION outputVer = new IOCTL.OUTPUT_GET_VERSION();
                            int inBufSize = Marshal.SizeOf(inputVer);
                            int outBufSize = Marshal.SizeOf(outputVer);
                            Auth(inputVer, inputVer.GetType(), ref inputVer.Authentication);


                            IntPtr inBuf = IntPtr.Zero;
                            IntPtr outBuf = IntPtr.Zero;
                            ver = Int32.MaxValue;
                            try
                            {
                                inBuf = Marshal.AllocHGlobal(inBufSize);
                                Marshal.StructureToPtr(inputVer, inBuf, false);
                                outBuf = Marshal.AllocHGlobal(outBufSize);
                                int returnSize = 0;
                                int result = Control(IOCTL.WIFI_GET_VERSION, inBuf, inBufSize, outBuf, outBufSize, ref returnSize);
                                if (result != 0)
                                {
                                    throw new WiFiException("GetVersion.DeviceIOControl", result);
                                }
                                outputVer = (IOCTL.OUTPUT_GET_VERSION)Marshal.PtrToStructure(outBuf, typeof(IOCTL.OUTPUT_GET_VERSION));

                                ver = outputVer.DriverVersion;
                                ndisVersion = outputVer.NDISVersion;
                            }
                            finally
                            {
                                if (inBuf != IntPtr.Zero)
                                {
                                    Marshal.FreeHGlobal(inBuf);
                                }
                                if (outBuf != IntPtr.Zero)
                                {
                                    Marshal.FreeHGlobal(outBuf);
                                }
                                // Closing inside each attempt means that a busy retry reopens the
                                // device through Control on the next pass.
                                m_driver.Close();
                            }
                            break;  // success
                        }
                        catch (WiFiException e)
                        {
                            // Only busy is retried. Any other code, including 13 from a missing
                            // GUID, propagates at once, and the outer finally still runs
                            // CompleteIOCtl.
                            if (e.ErrorCode == 170)
                            {
                                if (StopIOCtl)
                                {
                                    throw;
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }
                        System.Threading.Thread.Sleep(WaitTime);
                    }
                }
                finally
                {
                    CompleteIOCtl();
                }
                // Reached only after a successful attempt, because every failure path rethrows, so
                // the cache never stores a failed read.
                g_version = ver;
                g_ndisVersion = ndisVersion;
            }
            return g_version;
        }

        /// <summary>
        /// NOTES - The structures for this IOCTL changed in NDIS 6.0, 
        /// so we have a method NDISVersion to determine if the OS is using NDIS 5 or 6
        /// </summary>
        public uint GetNDISVersion()
        {
            // Calling GetVersion guarantees that g_ndisVersion is filled. Most callers treat
            // anything other than 0x05010000 as the 6.0 layout, but WIFIAdapters, the access-point
            // parsers and the excluded-address calls accept only the exact values 0x06000000 or
            // 0x05010000.
            GetVersion();
            return g_ndisVersion;
        }
        /// <summary>
        /// Used to set one of three different options on the driver that determine if messages are displayed.
        /// <para />
        /// This affects IOCTL and control packet message types.
        /// </summary>
        /// <param name="DeviceName">Name of the target adapter</param>
        /// <param name="control">The desired message control</param>
        public void SetMessageControl(string DeviceName, uint control)
        {
            try
            {
                StartIOCtl("MessageControl");
                while (true)
                {
                    try
                    {
                        // MSG_CONTROL carries the adapter name and the control value, and both are
                        // set before Auth so the authentication covers them.
                        IOCTL.MSG_CONTROL msg = new IOCTL.MSG_CONTROL();
                        int inBufLen = Marshal.SizeOf(msg);
                        msg.DeviceName = DeviceName;
                        msg.MessageControl = control;

                        Auth(msg, msg.GetType(), ref msg.Authentication);


                        int returnSize = 0;
                        IntPtr inBuf = IntPtr.Zero;
                        try
                        {
                            inBuf = Marshal.AllocHGlobal(inBufLen);
                            Marshal.StructureToPtr(msg, inBuf, false);
                            // No output buffer is passed, so success is judged only by the status
                            // code.
                            int result = Control(IOCTL.WIFI_SET_MSG_CONTROL, inBuf, inBufLen, IntPtr.Zero, 0, ref returnSize);
                            if (result != 0)
                            {
                                throw new WiFiException("SetMessageControl.DeviceIOControl", result);
                            }
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            m_driver.Close();
                        }
                        break;  // success
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }
        /// <summary>
        /// The getter version of the SetMessageControl.
        /// </summary>
        public uint GetMessageControl(string deviceName)
        {
            uint control = 0;
            try
            {
                StartIOCtl("GetMessageControl");
                while (true)
                {
                    try
                    {
                        IOCTL.MSG_CONTROL msg = new IOCTL.MSG_CONTROL();
                        int inBufLen = Marshal.SizeOf(msg);
                        // The driver answers with a whole MSG_CONTROL structure, so the output
                        // buffer has the same size as the input.
                        int outBufLen = inBufLen;  
                        msg.DeviceName = deviceName;
                        msg.MessageControl = 0;

                        Auth(msg, msg.GetType(), ref msg.Authentication);

                        IntPtr inBuf = IntPtr.Zero;
                        IntPtr outBuf = IntPtr.Zero;
                        int returnSize = 0;
                        byte[] messageControl = new byte[outBufLen];

                        try
                        {
                            inBuf = Marshal.AllocHGlobal(inBufLen);
                            Marshal.StructureToPtr(msg, inBuf, false);

                            outBuf = Marshal.AllocHGlobal(outBufLen);
                            int result = Control(IOCTL.WIFI_GET_MSG_CONTROL, inBuf, inBufLen, outBuf, outBufLen, ref returnSize);
                            if (result != 0)
                            {
                                throw new WiFiException("GetMessageControl.DeviceIOControl", result);
                            }
                            // Only the returnSize bytes the driver wrote are copied. The rest of
                            // messageControl stays zero, so a short reply decodes as zero fields.
                            Conversion.IntPtrToBytes(outBuf, returnSize, 0, returnSize, messageControl);
                            control = ((IOCTL.MSG_CONTROL)Conversion.RawDataToObject(messageControl, typeof(IOCTL.MSG_CONTROL))).MessageControl;
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            if (outBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(outBuf);
                            }
                            m_driver.Close();
                        }
                        break;  // success
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
            return control;
        }
        /// <summary>
        /// This function provides a way for our filter driver to indicate to our protocol driver that we should use the NDIS 5.1 link layer
        /// to have the protocol driver reject non-EAPOL, non-802.1X packets, or reject all but specific packets when 802.1X is on.
        /// </summary>
        /// <param name="flags">The global flags to set</param>
        public void SetGlobalFlags(uint flags)
        {
            try
            {
                StartIOCtl("SetGlobalFlags");
                while (true)
                {
                    try
                    {
                        IOCTL.INPUT_SET_GLOBAL_FLAGS flagBuf  = new IOCTL.INPUT_SET_GLOBAL_FLAGS();
                        int inBufLen        = Marshal.SizeOf(flagBuf);
                        flagBuf.GlobalFlags = flags;

                        Auth(flagBuf, flagBuf.GetType(), ref flagBuf.Authentication);



                        int returnSize = 0;
                        IntPtr inBuf = IntPtr.Zero;
                        try
                        {
                            inBuf = Marshal.AllocHGlobal(inBufLen);
                            Marshal.StructureToPtr(flagBuf, inBuf, false);
                            // Write-only request: there is no output buffer, and a nonzero status
                            // becomes a WiFiException that the busy handler then judges.
                            int result = Control(IOCTL.WIFI_SET_GLOBAL_FLAGS, inBuf, inBufLen, IntPtr.Zero, 0, ref returnSize);
                            if (result != 0)
                            {
                                throw new WiFiException("SetGlobalFlags.DeviceIOControl", result);
                            }
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            m_driver.Close();
                        }
                        break;  // success
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        public uint GetGlobalFlags()
        {
            uint flags = 0;
            try
            {
                StartIOCtl("GetGlobalFlags");
                while (true)
                {
                    try
                    {
                        IOCTL.INPUT_GET_GLOBAL_FLAGS flagBuf  = new IOCTL.INPUT_GET_GLOBAL_FLAGS();
                        int inBufLen        = Marshal.SizeOf(flagBuf);
                        int outBufLen       = Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_GLOBAL_FLAGS));

                        Auth(flagBuf, flagBuf.GetType(), ref flagBuf.Authentication);

                        IntPtr inBuf = IntPtr.Zero;
                        IntPtr outBuf = IntPtr.Zero;
                        int returnSize = 0;
                        byte[] buffer;
                        try
                        {
                            inBuf = Marshal.AllocHGlobal(inBufLen);
                            Marshal.StructureToPtr(flagBuf, inBuf, false);

                            outBuf = Marshal.AllocHGlobal(outBufLen);
                            int result = Control(IOCTL.WIFI_GET_GLOBAL_FLAGS, inBuf, inBufLen, outBuf, outBufLen, ref returnSize);
                            if (result != 0)
                            {
                                throw new WiFiException("GetGlobalFlags.DeviceIOControl", result);
                            }
                            buffer = new byte[outBufLen];
                            // As in GetMessageControl, only the bytes actually returned are copied
                            // into a zeroed array before decoding, so a short reply leaves the
                            // remaining fields zero.
                            Conversion.IntPtrToBytes(outBuf, returnSize, 0, returnSize, buffer);
                            IOCTL.OUTPUT_GET_GLOBAL_FLAGS outBuffer = (IOCTL.OUTPUT_GET_GLOBAL_FLAGS)Conversion.RawDataToObject(buffer, typeof(IOCTL.OUTPUT_GET_GLOBAL_FLAGS));
                            flags = outBuffer.GlobalFlags;
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            if (outBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(outBuf);
                            }
                            m_driver.Close();
                        }
                        break;  // success
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
            return flags;
        }

        /// <summary>
        /// Probe used by IsBusy. It sends the adapter-count request once, without the busy retry
        /// loop, and returns the raw status instead of throwing, so 170 reaches the caller as a
        /// plain value. The count written to outBuf is discarded. Auth can still throw, for example
        /// 13 when no GUID was found, and IsBusy turns that exception into its return code.
        /// </summary>
        public int IsBusyCheck()
        {
            int ret = 0;
            try
            {
                StartIOCtl("IsBusyCheck");
                IOCTL.INPUT_GUID ic = new IOCTL.INPUT_GUID();
                int inBufSize       = Marshal.SizeOf(ic);
                int outBufSize      = Marshal.SizeOf(typeof(int));
                // get the count, we use this to throw things to the net service
                Helper.ZeroBuffer(ic.Guid);
                Auth(ic, ic.GetType(), ref ic.Authentication);

                IntPtr inBuf = IntPtr.Zero;
                IntPtr outBuf = IntPtr.Zero;
                try
                {
                    inBuf = Marshal.AllocHGlobal(inBufSize);
                    Marshal.StructureToPtr(ic, inBuf, false);
                    outBuf = Marshal.AllocHGlobal(outBufSize);
                    int returnSize = 0;

                    ret = Control(IOCTL.WIFI_GETADAPTERCOUNT, inBuf, inBufSize, outBuf, outBufSize, ref returnSize);
                }
                finally
                {
                    if (inBuf != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(inBuf);
                    }
                    if (outBuf != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(outBuf);
                    }
                    m_driver.Close();
                }
            }
            finally
            {
                CompleteIOCtl();
            }
            return ret;
        }
        /// <summary>
        /// Returns the number of EAS Wi-Fi adapters in the system, 0 if no adapters
        /// </summary>
        public int GetAdapterCount()
        {
            // The -1 is never returned: success overwrites it with the driver's count and every
            // failure throws.
            int ret = -1;
            try
            {
                StartIOCtl("AdapterCount");
                while (true)
                {
                    try
                    {
                        int result = 0;
                        IOCTL.INPUT_GUID ic = new IOCTL.INPUT_GUID();
                        int inBufSize = Marshal.SizeOf(ic);
                        int outBufSize = Marshal.SizeOf(typeof(int));
                        // get the count, we use this to throw things to the net service
                        Helper.ZeroBuffer(ic.Guid);
                        Auth(ic, ic.GetType(), ref ic.Authentication);

                        IntPtr inBuf = IntPtr.Zero;
                        IntPtr outBuf = IntPtr.Zero;
                        try
                        {
                            inBuf = Marshal.AllocHGlobal(inBufSize);
                            Marshal.StructureToPtr(ic, inBuf, false);
                            outBuf = Marshal.AllocHGlobal(outBufSize);
                            int returnSize = 0;

                            result = Control(IOCTL.WIFI_GETADAPTERCOUNT, inBuf, inBufSize, outBuf, outBufSize, ref returnSize);
                            if (result != 0)
                            {
                                throw new WiFiException("AdapterCount.DeviceIOControl", result);
                            }
                            // The reply is a single int read straight from outBuf; returnSize is
                            // not checked before the read.
                            ret = (int)Marshal.PtrToStructure(outBuf, typeof(int));
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            if (outBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(outBuf);
                            }
                            m_driver.Close();
                        }
                        break;  // success
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
            return ret;
        }

        /// <summary>
        /// Populates the members of WiFiAdapterInfo with lists of all EAS Wi-Fi adapters
        /// and the friendly name of each adapter
        /// </summary>
        public void GetAdapterInfo(out WiFiAdapterInfo[] adapterInfo)
        {
            // The version is read first because it decides the record layout, and the count sizes
            // the output buffer. A count of zero returns with adapterInfo null and sends no info
            // request.
            uint ver = GetVersion();
            adapterInfo = null;
            int cnt = GetAdapterCount();
            if (cnt == 0) return;

            try
            {
                StartIOCtl("AdapterInfo multiple");
                while (true)
                {
                    try
                    {
                        IOCTL.GETADAPTERINFO ic  = new IOCTL.GETADAPTERINFO();
                        int inBufSize            = Marshal.SizeOf(ic);
                        int outItemSize;

                        // Driver versions below 0x4108 reply with ADAPTERINFO107 records, later
                        // ones with ADAPTERINFO, and the record size computed here must match what
                        // the driver writes.
                        if (ver < 0x4108)
                        {
                            outItemSize          = Marshal.SizeOf(typeof(IOCTL.ADAPTERINFO107));
                        }
                        else
                        {
                            outItemSize          = Marshal.SizeOf(typeof(IOCTL.ADAPTERINFO));
                        }
                        // One spare record is allocated beyond the count. With a count of 2 and
                        // 600-byte records the buffer is 1800 bytes. A 1200-byte reply yields two
                        // adapters, and a 1300-byte reply still yields two, because integer
                        // division drops the partial record.
                        int outBufSize           = outItemSize * (cnt + 1);
                        int actualAdapters       = 0;

                        Auth(ic, ic.GetType(), ref ic.Authentication);

                        IntPtr inBuf = IntPtr.Zero;
                        IntPtr outBuf = IntPtr.Zero;
                        int returnSize = 0;
                        byte[] buffer = new byte[outItemSize];
                        try
                        {
                            inBuf = Marshal.AllocHGlobal(inBufSize);
                            Marshal.StructureToPtr(ic, inBuf, false);
                            outBuf = Marshal.AllocHGlobal(outBufSize);
                            int result = Control(IOCTL.WIFI_GETADAPTERINFO, inBuf, inBufSize, outBuf, outBufSize, ref returnSize);
                            if (result != 0)
                            {
                                throw new WiFiException("AdapterInfo.DeviceIOControl", result);
                            }
                            actualAdapters =  returnSize / outItemSize;
                            // The upper bound equals the buffer's capacity including the spare
                            // record. Anything outside it is treated as corrupt and reported with
                            // code 13, which is not retried.
                            if ((actualAdapters < 0) ||(actualAdapters > (cnt + 1)) )
                            {
                                throw new WiFiException("AdapterInfo OutputDiag size", 13);
                            }
                            // Returning with no records leaves adapterInfo null, the same result
                            // as a zero count.
                            if (actualAdapters == 0)
                            {
                                return;
                            }
                                
                            adapterInfo = new WiFiAdapterInfo[actualAdapters];
                            int curOffset = 0;
                            // The two branches differ only in the structure type used to decode
                            // each record; offsets advance by outItemSize from the start of the
                            // reply.
                            if (ver < 0x4108)
                            {
                                IOCTL.ADAPTERINFO107 ioctl107 = new IOCTL.ADAPTERINFO107();
                                for (int actualCount = 0; (actualCount < actualAdapters) && ((curOffset + outItemSize) <= returnSize); curOffset += outItemSize, actualCount++)
                                {
                                    adapterInfo[actualCount] = new WiFiAdapterInfo();
                                    Conversion.IntPtrToBytes(outBuf, returnSize, curOffset, outItemSize, buffer);
                                    ioctl107 = (IOCTL.ADAPTERINFO107)Conversion.RawDataToObject(buffer, typeof(IOCTL.ADAPTERINFO107));

                                    adapterInfo[actualCount].FilterState = (uint)ioctl107.FilterState;
                                    // AdapterId is the device name without its first eight
                                    // characters. A name of eight characters or fewer only raises
                                    // an assertion and leaves AdapterId unset, while DeviceName
                                    // and FriendlyName are still copied.
                                    if (ioctl107.DeviceName.Length > 8)
                                    {
                                        adapterInfo[actualCount].AdapterId = ioctl107.DeviceName.Substring(8);
                                    }
                                    else
                                    {
                                        Service.Assert(ioctl107.DeviceName.Length > 8, this, "ioctl.DeviceName '{0}'.Length = {1} is not > 8", ioctl107.DeviceName, ioctl107.DeviceName.Length);
                                    }
                                    adapterInfo[actualCount].DeviceName = ioctl107.DeviceName;
                                    adapterInfo[actualCount].FriendlyName = ioctl107.FriendlyName;
                                }
                            }
                            else
                            {
                                IOCTL.ADAPTERINFO ioctl = new IOCTL.ADAPTERINFO();
                                for (int actualCount = 0; (actualCount < actualAdapters) && ((curOffset + outItemSize) <= returnSize); curOffset += outItemSize, actualCount++)
                                {
                                    adapterInfo[actualCount] = new WiFiAdapterInfo();
                                    Conversion.IntPtrToBytes(outBuf, returnSize, curOffset, outItemSize, buffer);
                                    ioctl = (IOCTL.ADAPTERINFO)Conversion.RawDataToObject(buffer, typeof(IOCTL.ADAPTERINFO));

                                    adapterInfo[actualCount].FilterState = (uint)ioctl.FilterState;
                                    if (ioctl.DeviceName.Length > 8)
                                    {
                                        adapterInfo[actualCount].AdapterId = ioctl.DeviceName.Substring(8);
                                    }
                                    else
                                    {
                                        Service.Assert(ioctl.DeviceName.Length > 8, this, "ioctl.DeviceName '{0}'.Length = {1} is not > 8", ioctl.DeviceName, ioctl.DeviceName.Length);
                                    }
                                    adapterInfo[actualCount].DeviceName = ioctl.DeviceName;
                                    adapterInfo[actualCount].FriendlyName = ioctl.FriendlyName;
                                }
                            }
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            if (outBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(outBuf);
                            }
                            m_driver.Close();
                        }

                        break;  // success
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            } 
        }
        /// <summary>
        /// Populates the members of WiFiAdapterInfo with a single element of all EAS Wi-Fi adapters
        /// and the friendly name
        /// </summary>
        public void GetAdapterInfo(string deviceName, out WiFiAdapterInfo adapterInfo)
        {
            // Sends the same IOCTL for one named adapter, with room for exactly one record. A
            // reply shorter than a record gives adapterInfo null, and more than one record is
            // rejected with 13.
            uint ver = GetVersion();
            try
            {
                StartIOCtl("Adapter Info Single");
                while (true)
                {
                    try
                    {
                        IOCTL.GETADAPTERINFO ic = new IOCTL.GETADAPTERINFO();
                        int inBufSize           = Marshal.SizeOf(ic);
                        int outBufSize;

                        if (ver < 0x4108)
                        {
                            outBufSize          = Marshal.SizeOf(typeof(IOCTL.ADAPTERINFO107));
                        }
                        else
                        {
                            outBufSize          = Marshal.SizeOf(typeof(IOCTL.ADAPTERINFO));
                        }

                        adapterInfo = null;
                        ic.DeviceName = deviceName;

                        Auth(ic, ic.GetType(), ref ic.Authentication);

                        IntPtr inBuf = IntPtr.Zero;
                        IntPtr outBuf = IntPtr.Zero;
                        int returnSize = 0;
                        byte[] buffer = new byte[outBufSize];
                        try
                        {
                            inBuf = Marshal.AllocHGlobal(inBufSize);
                            Marshal.StructureToPtr(ic, inBuf, false);
                            outBuf = Marshal.AllocHGlobal(outBufSize);
                            int result = Control(IOCTL.WIFI_GETADAPTERINFO, inBuf, inBufSize, outBuf, outBufSize, ref returnSize);
                            if(result != 0)
                            {
                                throw new WiFiException("AdapterInfo.DeviceIOControl", result);
                            }
                            int actualAdapters = returnSize / outBufSize;
                            if (actualAdapters > 1)
                            {
                                throw new WiFiException("AdapterInfo Output size", 13);
                            }
                            
                            if (actualAdapters == 0)
                            {
                                return;
                            }
                            int curOffset = 0;
                            adapterInfo = new WiFiAdapterInfo();
                            // actualAdapters is 1 only when the reply fills the whole one-record
                            // buffer, so this copy always covers exactly one record.
                            Conversion.IntPtrToBytes(outBuf, returnSize, curOffset, returnSize, buffer);
                            if (ver < 0x4108)
                            {
                                IOCTL.ADAPTERINFO107 ioctl107 = new IOCTL.ADAPTERINFO107();
                                ioctl107 = (IOCTL.ADAPTERINFO107)Conversion.RawDataToObject(buffer, typeof(IOCTL.ADAPTERINFO107));
                                adapterInfo.FilterState = (uint)ioctl107.FilterState;
                                adapterInfo.AdapterId = ioctl107.DeviceName.Substring(8);
                                adapterInfo.DeviceName = ioctl107.DeviceName;
                                adapterInfo.FriendlyName = ioctl107.FriendlyName;
                            }
                            else
                            {
                                IOCTL.ADAPTERINFO ioctl = new IOCTL.ADAPTERINFO();
                                ioctl = (IOCTL.ADAPTERINFO)Conversion.RawDataToObject(buffer, typeof(IOCTL.ADAPTERINFO));
                                adapterInfo.FilterState = (uint)ioctl.FilterState;
                                adapterInfo.AdapterId = ioctl.DeviceName.Substring(8);
                                adapterInfo.DeviceName = ioctl.DeviceName;
                                adapterInfo.FriendlyName = ioctl.FriendlyName;
                            }
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            if (outBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(outBuf);
                            }
                            m_driver.Close();
                        }
                        break;  // success
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }


        /// <summary>
        /// Appends to the caller's list without clearing it. Under NDIS 6.0 every adapter the
        /// driver reports is added. Under NDIS 5.1 each adapter's physical medium is queried
        /// through a FirewallDriver and only wireless LAN and native 802.11 media are kept. For any
        /// other NDIS version nothing is added.
        /// </summary>
        public void WIFIAdapters(List<WiFiAdapterInfo> list)
        {
            WiFiAdapterInfo[] aiArray;

            GetAdapterInfo(out aiArray);
            if (aiArray != null)
            {
                uint ndis = GetNDISVersion();
                if (ndis == 0x06000000)
                {
                    foreach (WiFiAdapterInfo info in aiArray)
                    {
                        list.Add(info);
                    }
                    return;
                }
                if (ndis == 0x05010000)
                {
                    /*
                     * When we moved to our own driver, we had an issue where the EAS wireless adapter
                     * was still sending packets when the adapter was disabled in the settings.
                     * By filtering the list of wireless adapters based on the NDIS media type, 
                     * we can prevent this from occurring.  The NDIS physical medium types can be found at 
                     * http://msdn2.microsoft.com/en-us/library/ms794874.aspx 
                     * This appears to be consistent across different windows versions.
                     * Sample names for different physical mediums:
                     * 
                     * NdisPhysicalMediumUnspecified    = 0, EAS PC Overall Workstation Control
                     * NdisPhysicalMediumWirelessLan    = 1, FAS 01 Intel PRO/Wireless 3945ABG Network Connection
                     * NdisPhysicalMediumCableModem     = 2,
                     * NdisPhysicalMediumPhoneLine      = 3,
                     * NdisPhysicalMediumPowerLine      = 4,
                     * NdisPhysicalMediumDSL            = 5,
                     * NdisPhysicalMediumFibreChannel   = 6,
                     * NdisPhysicalMedium1394           = 7,
                     * NdisPhysicalMediumWirelessWan    = 8,
                     * NdisPhysicalMediumNative802_11   = 9,  FAS 02 Example Wireless Media Device
                     * NdisPhysicalMediumBluetooth       = 10,
                     * NdisPhysicalMediumInfiniband      = 11,
                     * NdisPhysicalMediumWiMax           = 12,
                     * NdisPhysicalMediumUWB             = 13,
                     * NdisPhysicalMedium802_3           = 14,  FAS 03 Broadcom NetXtreme Gigabit Ethernet
                     * NdisPhysicalMedium802_5           = 15,
                     * NdisPhysicalMediumIrda            = 16,
                     * NdisPhysicalMediumWiredWAN        = 17,
                     * NdisPhysicalMediumWiredCoWan      = 18,
                     * NdisPhysicalMediumOther           = 19
                    
                    Sample names for different wireless adapters:
                    FAS 01 Intel PRO/Wireless 3945ABG Network Connection
                    FAS 02 Example Wireless Media Device
                    FAS 03 Broadcom NetXtreme Gigabit Ethernet
                    */
                    using (FirewallDriver fdriver = new FirewallDriver(null, "WiFi Adapters"))
                    {
                        // One FirewallDriver serves every medium query in this loop and is
                        // disposed when the loop ends.
                        foreach (WiFiAdapterInfo info in aiArray)
                        {
                            Firewall.CONST.NDIS_PHYSICAL_MEDIUM medium;
                            fdriver.AdapterPhysicalMedium(info.DeviceName, out medium);
                            if ((medium == Firewall.CONST.NDIS_PHYSICAL_MEDIUM.WirelessLan) || (medium == Firewall.CONST.NDIS_PHYSICAL_MEDIUM.Native802_11))
                            {
                                list.Add(info);
                            }
                        }
                    }
                }
            }
        }

        #region FirewallDriver access - used to determine wireless media type...

        /// <summary>
        /// Bridges to the FirewallDriver busy callback. It copies the delegate to a local so that a
        /// concurrent removal between the null test and the call cannot raise
        /// NullReferenceException, and it answers false when no callback is registered.
        /// </summary>
        private bool AdapterMgmtContinueOnBusy(string ioctlName, int tryCount, bool complete)
        {
            ContinueOnBusyDelegate temp = m_ContinueOnBusy;
            if (temp == null) return false;
            return temp(ioctlName, tryCount, complete);
        }

        /// <summary>
        /// NOTES - RWSFIREWALL HOOK - The Security Team wanted to know the link speed.
        /// This was on the NIS so, we will do it here too.
        /// </summary>
        /// <param name="DeviceName">Name of the wifi adapter.</param>
        /// <param name="speed">Current speed of wifi adapter</param>
        public int AdapterLinkSpeed(string DeviceName, out uint speed)
        {
            // Each adapter query creates and disposes its own FirewallDriver, named after this
            // driver's description, and passes this instance's busy policy along through
            // AdapterMgmtContinueOnBusy. The status code is returned unchanged.
            using (FirewallDriver driver = new FirewallDriver(new FirewallDriver.ContinueOnBusyDelegate(AdapterMgmtContinueOnBusy), "Adapter Mgmt: " + m_driver.UserDescription + ": AdapterLinkSpeed"))
            {
                return driver.AdapterLinkSpeed(DeviceName, out speed);
            }
        }

        /// <summary>
        /// NOTES - RWSFIREWALL HOOK - The Security Team wanted to know the Connection State.
        /// This was on the NIS so, we will do it here too.
        /// </summary>
        /// <param name="DeviceName">Name of the wifi adapter.</param>
        /// <param name="state">Connected, Disconnected, Unknown</param>
        public int AdapterConnectionStatus(string DeviceName, out Firewall.CONST.NDIS_MEDIA_STATE state)
        {
            using (FirewallDriver driver = new FirewallDriver(new FirewallDriver.ContinueOnBusyDelegate(AdapterMgmtContinueOnBusy), "Adapter Mgmt: " + m_driver.UserDescription + ": AdapterConnectionStatus"))
            {
                return driver.AdapterConnectionStatus(DeviceName, out state);
            }
        }

        /// <summary>
        /// NOTES - RWSFIREWALL HOOK - The Security Team wanted to know network card type to prevent forwarding
        /// for non Wireless types.
        /// This was on the NIS so, we will do it here too.
        /// </summary>
        /// <param name="DeviceName">Wifi Network interface card name.</param>
        /// <param name="medium">type of the NIC</param>
        public int AdapterPhysicalMedium(string DeviceName, out Firewall.CONST.NDIS_PHYSICAL_MEDIUM medium)
        {
            using (FirewallDriver driver = new FirewallDriver(new FirewallDriver.ContinueOnBusyDelegate(AdapterMgmtContinueOnBusy), "Adapter Mgmt: " + m_driver.UserDescription + ": AdapterPhysicalMedium"))
            {
                return driver.AdapterPhysicalMedium(DeviceName, out medium);
            }
        }

        /// <summary>
        /// Same pass-through pattern as the other adapter queries; pa is whatever
        /// FirewallDriver.AdapterCurrentAddress produces.
        /// </summary>
        public int AdapterCurrentAddress(string DeviceName, out PhysicalAddress pa)
        {
            using (FirewallDriver driver = new FirewallDriver(new FirewallDriver.ContinueOnBusyDelegate(AdapterMgmtContinueOnBusy), "Adapter Mgmt: " + m_driver.UserDescription + ": AdapterCurrentAddress"))
            {
                return driver.AdapterCurrentAddress(DeviceName, out pa);
            }
        }
        #endregion

        /// <summary>
        /// Contract for access-point parsers: the delegate receives the NDIS version, the whole
        /// reply and the offset where the list data starts, and returns 0 on success. Callers raise
        /// any nonzero value as a WiFiException carrying that code.
        /// </summary>
        public delegate int APReader(uint ndisVersion, byte[] buffer, int offset);

        /// <summary>
        /// Starts with room for the reply header plus 4096 bytes. A status of 234 means the data
        /// did not fit. BytesRequired from the header plus 1024 bytes becomes the next size, and
        /// the loop repeats at once without counting a busy attempt. For example, a first reply
        /// asking for 9000 bytes leads to a second request of header + 10024. Status 0 with only a
        /// header means no access points and the reader is not called; otherwise the reader gets
        /// the whole reply, with its offset just past the header.
        /// </summary>
        public void UnfilteredAPList(string deviceName, APReader apReader)
        {
            uint ndisVersion = GetNDISVersion();
            int bufferSize = 4096;

            try
            {
                StartIOCtl("UnfilteredAPList for " + deviceName);
                while (true) // handle ERROR_BUSY
                {
                    try
                    {
                        IOCTL.INPUT_UNFILTERED_APS input = new IOCTL.INPUT_UNFILTERED_APS();
                        int inBufSize = Marshal.SizeOf(input);
                        int outBufInitSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_UNFILTERED_APS));
                        int outBufSize = outBufInitSize + bufferSize;

                        input.DeviceName = deviceName;

                        Auth(input, input.GetType(), ref input.Authentication);

                        IntPtr inBuf = IntPtr.Zero;
                        IntPtr outBuf = IntPtr.Zero;
                        int returnSize = 0;
                        try
                        {
                            inBuf = Marshal.AllocHGlobal(inBufSize);
                            Marshal.StructureToPtr(input, inBuf, false);

                            outBuf = Marshal.AllocHGlobal(outBufSize);
                            int result = Control(IOCTL.WIFI_UNFILTERED_AP_LIST, inBuf, inBufSize, outBuf, outBufSize, ref returnSize);
                            switch (result)
                            {
                                case 0:
                                case 234:
                                    // got the data
                                    if (returnSize < outBufInitSize)
                                    {
                                        throw new WiFiException("UnfilteredAPList.DeviceIOControl", "return size to small for header");
                                    }
                                    byte[] buffer = new byte[outBufInitSize];
                                    int offset = 0;
                                    IOCTL.OUTPUT_UNFILTERED_APS returnData = new IOCTL.OUTPUT_UNFILTERED_APS();
                                    Conversion.IntPtrToBytes(outBuf, returnSize, offset, outBufInitSize, buffer);
                                    returnData = (IOCTL.OUTPUT_UNFILTERED_APS)Conversion.RawDataToObject(buffer, typeof(IOCTL.OUTPUT_UNFILTERED_APS));

                                    offset += outBufInitSize;
                                    if (result == 0)    // no more data
                                    {
                                        if (returnSize !=  outBufInitSize)
                                        {
                                            // send it on to the reader
                                            buffer = new byte[returnSize];
                                            Conversion.IntPtrToBytes(outBuf, returnSize, 0, returnSize, buffer);
                                            // The reader sees the header bytes too, but starts
                                            // parsing at outBufInitSize; its nonzero result is
                                            // raised with that code.
                                            result = apReader(ndisVersion, buffer, outBufInitSize);
                                            if (result != 0)
                                            {
                                                throw new WiFiException("UnfilteredAPList.apReader", result);
                                            }
                                        }
                                        return;
                                    }
                                    bufferSize = (int)returnData.BytesRequired + 1024;  // some slop
                                    // continue skips the sleep at the loop tail. The finally block
                                    // still frees both buffers and closes the device before the
                                    // larger request is built.
                                    continue;
                                default:
                                    // Any other status, busy included, is thrown here and then
                                    // judged by the catch below, so a returned 170 is retried like
                                    // one thrown from Auth.
                                    throw new WiFiException("UnfilteredAPList.DeviceIOControl", result);
                            }

                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            if (outBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(outBuf);
                            }
                            m_driver.Close();
                        }
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Turns the raw access-point buffer into BSSIDInfo entries appended to m_list, which the
        /// caller points at its own list before use. iLog is used only for timestamp warnings.
        /// </summary>
        private class APReaderHelper
        {
            public List<BSSIDInfo> m_list;
            public ILogSource iLog;

            public APReaderHelper(ILogSource log)
            {
                this.iLog = log;
            }

            /// <summary>
            /// Dispatches on the exact NDIS version. Any other version returns 1, which the list
            /// methods turn into a WiFiException.
            /// </summary>
            public int apReader(uint ndisVersion, byte[] buffer, int offset)
            {
                if (ndisVersion == 0x06000000)
                {
                    return Parse60(buffer, offset);
                }
                if (ndisVersion == 0x05010000)
                {
                    return Parse51(buffer, offset);
                }
                return 1;
            }

            /// <summary>
            /// Maps the last byte of a cipher suite selector to a SecurityLevel. Selector 0 returns
            /// defaultSecurity, so each caller decides what it means: unsecured for an RSN group
            /// cipher, the group level for an RSN pairwise suite, secure for a WPA multicast suite
            /// and unsecured for a WPA unicast suite. Bytes of 6 and above give unsecured.
            /// </summary>
            private SecurityLevel CipherSuiteSecurity(byte b, SecurityLevel defaultSecurity)
            {
                SecurityLevel secLevel = SecurityLevel.unsecured;
                switch (b)
                {
                    case 0: // aka 00-0f-ac-different
                        secLevel = defaultSecurity;
                        break;
                    case 1: // aka 00-0f-ac-wep-40
                        secLevel = SecurityLevel.wep;
                        break;
                    case 2: // aka 00-0f-ac-tkip
                        secLevel = SecurityLevel.wpa;
                        break;
                    case 3: // aka 00-0f-ac-different
                        secLevel = SecurityLevel.wpa2;
                        break;
                    case 4: // aka 00-0f-ac-wep-128
                        secLevel = SecurityLevel.wpa2;
                        break;
                    case 5: // aka 00-0f-ac-wep-104
                        secLevel = SecurityLevel.wep;
                        break;
                }
                return secLevel;
            }
            /// <summary>
            /// Walks type-length-value information elements from ieOffset up to maxieOffset: read a
            /// header, check that the body fits, decode the body, move on. The first SSID element
            /// wins. An RSN element (48) or a WPA vendor element (221) can set the multicast and
            /// unicast levels, but only when privacy is on. Elements that do not fit end the walk
            /// quietly and the method still returns 0; only BufferCopy's range check throws.
            /// </summary>
            private int ParseIE(byte[] inBuffer, int maxieOffset, int ieOffset, bool privacy, out string ssid, ref SecurityLevel multicastSecurity, ref SecurityLevel unicastSecurity)
            {
                int headerSize = Marshal.SizeOf(typeof(NDIS60.DOT11_IETLV));
                byte[] buffer;
                Service.Log.Write(LogSeverity.Error, LogCat.Driver, "ParseIE: inBuffer: {0}, maxieOffset: {1}, offset: {2}", inBuffer.Length, maxieOffset, ieOffset);
                ssid = string.Empty;
                while (ieOffset < maxieOffset)
                {
                    NDIS60.DOT11_IETLV ieStruct;
                    Service.Log.Write(LogSeverity.Error, LogCat.Driver, "ParseIE: offset: {0}, maxOffset: {1}", ieOffset, maxieOffset);
                    // A header that does not fit ends the walk. For example, with a 2-byte header
                    // and one byte left, parsing stops with whatever has been found so far.
                    if ((maxieOffset - ieOffset) < headerSize)
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.Driver, "ParseIE: offset: {0}, maxOffset: {1}, buffer to small for new type", ieOffset, maxieOffset);
                        break;
                    }
                    buffer = new byte[headerSize];
                    BufferCopy("ParseIE: Header", inBuffer, ieOffset, maxieOffset, headerSize, buffer);

                    ieStruct = (NDIS60.DOT11_IETLV)Conversion.RawDataToObject(buffer, typeof(NDIS60.DOT11_IETLV));
                    Service.Log.Write(LogSeverity.Error, LogCat.Driver, "ParseIE: ieType: {0}", ieStruct.Type);

                    // An element whose declared length exceeds what remains also ends the walk
                    // rather than throwing.
                    if ((maxieOffset - ieOffset - headerSize) < ieStruct.Length)
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.Driver, "ParseIE: ieType: {0}, buffer to small: Length: {1}, ieOffset: {2}, maxieOffset: {3}", ieStruct.Type, ieStruct.Length, ieOffset, maxieOffset);
                        break;
                    }
                    ieOffset += headerSize;
                    buffer = new byte[ieStruct.Length];
                    BufferCopy("ParseIE: IE, " + ieStruct.Type.ToString(), inBuffer, ieOffset, maxieOffset, buffer.Length, buffer);
                    switch (ieStruct.Type)
                    {
                        case 0: // SSID
                            // Keeps the first SSID element and ignores later ones. Bytes are
                            // decoded as ASCII one at a time, and a zero byte ends the name early.
                            if (string.IsNullOrEmpty(ssid))
                            {
                                StringBuilder sb = new StringBuilder();
                                for (int i = 0; i < buffer.Length; i++)
                                {
                                    if (buffer[i] == 0)
                                    {
                                        break;
                                    }
                                    sb.Append(Encoding.ASCII.GetChars(buffer, i, 1)[0]);
                                }
                                ssid = sb.ToString();
                            }
                            break;
                        // RSN body as read here: a header with the version and group cipher, then
                        // the pairwise suite count at bytes 6 and 7, then 4-byte suites starting
                        // at byte 8. Only suites under OUI 00-0F-AC count, and the greatest
                        // SecurityLevel value among them wins.
                        case 48:    // RSNA
                            SecurityLevel multi = SecurityLevel.secure;
                            SecurityLevel unicast = SecurityLevel.unsecured;
                            // only do RSN suites if privacy is on
                            if (privacy && (ieStruct.Length >= 6))
                            {
                                // first look at the RSNHeader to set the multi-cast security
                                NDIS60.DOT11_IE_RSN_HEADER rsnHeader = (NDIS60.DOT11_IE_RSN_HEADER)Conversion.RawDataToObject(buffer, typeof(NDIS60.DOT11_IE_RSN_HEADER));
                                // If the version or the group OUI does not match, the outputs are
                                // still overwritten, with secure for multicast and unsecured for
                                // unicast, because the assignments below sit outside this test.
                                if ((rsnHeader.version == 1) && (rsnHeader.groupCipher[0] == 0) 
                                        && (rsnHeader.groupCipher[1] == 0x0f) && (rsnHeader.groupCipher[2] == 0xac))
                                {
                                    multi = CipherSuiteSecurity(rsnHeader.groupCipher[3], SecurityLevel.unsecured);
                                    // For a body with group suite 00-0F-AC-4, a count of 2 and
                                    // pairwise suites 00-0F-AC-2 and 00-0F-AC-4, multi becomes
                                    // wpa2 and unicast ends as the greater of wpa and wpa2.
                                    if (ieStruct.Length > 8)
                                    {
                                        byte[] count = new byte[2];
                                        byte[] ouiArray = new byte[4];
                                        count[0] = buffer[6];
                                        count[1] = buffer[7];
                                        ushort cipherCount = (ushort)Conversion.RawDataToObject(count, typeof(UInt16));
                                        int coffset = 8;
                                        for (int j = 0; j < cipherCount; j++)
                                        {
                                            // Stops as soon as a suite would run past the element
                                            // body, even if cipherCount promises more.
                                            if (ieStruct.Length < (coffset + 4))
                                            {
                                                break;
                                            }
                                            if ((buffer[coffset] == 0) && (buffer[coffset + 1] == 0x0f) && (buffer[coffset + 2] == 0xac))
                                            {
                                                SecurityLevel temp = CipherSuiteSecurity(buffer[coffset + 3], multi);
                                                if (temp > unicast)
                                                {
                                                    unicast = temp;
                                                }
                                            }
                                            coffset += 4;
                                        }
                                    }
                                }
                                multicastSecurity = multi;
                                unicastSecurity = unicast;
                            }
                            break;
                        // A WPA element must start with OUI 00-50-F2, type 1 and version 1.
                        // Element order matters: RSN overwrites both levels, while this branch can
                        // replace multicast and only lowers unicast. An unsecured unicast value is
                        // replaced by the first suite and then lowered by any weaker one, so an
                        // earlier RSN result of wpa2 followed by a WPA element listing a wpa suite
                        // ends as wpa.
                        case 221: // Vendor specific - WPA
                            if (privacy && (ieStruct.Length > 10))
                            {
                                int offset = ieOffset;
                                NDIS60.DOT11_IE_211 ie211 = (NDIS60.DOT11_IE_211)Conversion.RawDataToObject(buffer, typeof(NDIS60.DOT11_IE_211));
                                if ((ie211.version == 1) && (ie211.oui[0] == 0x00) && (ie211.oui[1] == 0x50) && (ie211.oui[2] == 0xf2) && (ie211.oui[3] == 1))
                                {
                                    if ((ie211.multicast[0] == 0x00) && (ie211.multicast[1] == 0x50) && (ie211.multicast[2] == 0xf2))
                                    {
                                        multicastSecurity = CipherSuiteSecurity(ie211.multicast[3], SecurityLevel.secure);
                                    }
                                    // A length above 12 is taken to mean that a unicast list
                                    // follows; its entries are read from inBuffer just after the
                                    // fixed DOT11_IE_211 part, bounded by maxieOffset rather than
                                    // by the element length.
                                    if (ieStruct.Length > 12)
                                    {
                                        SecurityLevel level = SecurityLevel.unsecured;
                                        offset += Marshal.SizeOf(typeof(NDIS60.DOT11_IE_211));
                                        buffer = new byte[Marshal.SizeOf(typeof(NDIS60.DOT11_IE_211_UNICAST))];
                                        for (int i = 0; i < ie211.unicastCount; i++)
                                        {
                                            BufferCopy("ParseIE: IE, Type: 211", inBuffer, offset, maxieOffset, buffer.Length, buffer);
                                            NDIS60.DOT11_IE_211_UNICAST unicastOui = (NDIS60.DOT11_IE_211_UNICAST)Conversion.RawDataToObject(buffer, typeof(NDIS60.DOT11_IE_211_UNICAST));
                                            level = SecurityLevel.unsecured;
                                            if ((unicastOui.oui[0] == 0x00) && (unicastOui.oui[1] == 0x50) && (unicastOui.oui[2] == 0xf2))
                                            {
                                                level = CipherSuiteSecurity(unicastOui.oui[3], SecurityLevel.unsecured);
                                            }

                                            if (unicastSecurity == SecurityLevel.unsecured)
                                            {
                                                unicastSecurity = level;
                                            }
                                            else if (unicastSecurity > level)
                                            {
                                                unicastSecurity = level;
                                            }
                                            offset += buffer.Length;
                                        }
                                    }
                                }
                            }
                            break;
                    }
                    // Moves past the body; ieOffset already moved past the header earlier in this
                    // iteration.
                    ieOffset = ieOffset + ieStruct.Length;
                }
                return 0;
            }
            /// <summary>
            /// Copies length bytes from source at offset into dest starting at index 0, after
            /// checking that the range ends at or before maxOffset. dest must hold at least length
            /// bytes. The ArgumentOutOfRangeException thrown on failure is not a WiFiException, so
            /// the IOCTL busy handlers do not catch it and it reaches the caller.
            /// </summary>
            private void BufferCopy(string reason, byte[] source, int offset, int maxOffset, int length, byte[] dest)
            {
                try
                {
                    int i = offset;
                    if ((offset + length) > maxOffset)
                    {
                        throw new ArgumentOutOfRangeException(string.Format("{0}: offset + length exceeds maxOffset, offset: {1}, length: {2}, maxOffset: {3}", reason, offset, length, maxOffset));
                    }
                    for (int j = 0; j < length; j++)
                    {
                        dest[j] = source[i];
                        i++;
                    }
                }
                catch (Exception e)
                {
                    e.ToString();
                    throw;
                }
            }
            /// <summary>
            /// Layout: a DOT11_BYTE_ARRAY header whose uNumOfBytes bounds the entry area, then
            /// entries, each a fixed DOT11_BSS_ENTRY followed by uBufferLength bytes of information
            /// elements. An area or an entry running past its bound returns 13, which becomes a
            /// WiFiException; entries parsed before that point stay in m_list.
            /// </summary>
            private int Parse60(byte[] inBuffer, int offset)
            {
                int inSize = inBuffer.Length;
                int headerSize = Marshal.SizeOf(typeof(NDIS60.DOT11_BYTE_ARRAY));
                byte[] buffer = new byte[headerSize];
                BufferCopy("Parse60: Header", inBuffer, offset, inBuffer.Length, headerSize, buffer);

                NDIS60.DOT11_BYTE_ARRAY dt = (NDIS60.DOT11_BYTE_ARRAY)Conversion.RawDataToObject(buffer, typeof(NDIS60.DOT11_BYTE_ARRAY));
                offset += headerSize;
                // long keeps the sum of an int offset and an unsigned byte count from overflowing.
                // For example, data starting at 16 with uNumOfBytes 500 ends at 516, which must
                // not exceed inSize.
                long maxOffset = offset + dt.uNumOfBytes;
                if (maxOffset > inSize)
                {
                    return 13;
                }
                while (offset < maxOffset)
                {
                    BSSIDInfo info = new BSSIDInfo();
                    NDIS60.DOT11_BSS_ENTRY daBssEntry;
                    int entrySize = Marshal.SizeOf(typeof(NDIS60.DOT11_BSS_ENTRY));
                    SecurityLevel multicastSecurity = SecurityLevel.unsecured;
                    SecurityLevel unicastSecurity = SecurityLevel.unsecured;
                    buffer = new byte[entrySize];
                    BufferCopy("Parse60: DOT11 Entry Header", inBuffer, offset, inBuffer.Length, entrySize, buffer);
                    daBssEntry = (NDIS60.DOT11_BSS_ENTRY)Conversion.RawDataToObject(buffer, typeof(NDIS60.DOT11_BSS_ENTRY));
                    offset += entrySize;
                    // Bit 0x10 of the capability field is stored as Privacy, and it also decides
                    // whether ParseIE looks at RSN and WPA elements.
                    info.Privacy = (((daBssEntry.usCapabilityInformation & 0x10) != 0) ? true : false);
                    switch (daBssEntry.dot11BSSType)
                    {
                        case NDIS60.DOT11_BSS_TYPE.any:
                            info.infrastructure = InfrastructureMode.any;
                            break;
                        case NDIS60.DOT11_BSS_TYPE.independent:
                            info.infrastructure = InfrastructureMode.independent;
                            break;
                        case NDIS60.DOT11_BSS_TYPE.infrastructure:
                            info.infrastructure = InfrastructureMode.infrastructure;
                            break;
                        default:
                            info.infrastructure = InfrastructureMode.unknown;
                            break;
                    }
                    info.mac = new PhysicalAddress(daBssEntry.dot11BSSID.addr);
                    info.RSSI = daBssEntry.lRSSI;
                    try
                    {
                        // The host timestamp is read as a UTC FILETIME. A value outside DateTime's
                        // range is logged as a warning and Timestamp keeps its default.
                        info.Timestamp = DateTime.FromFileTimeUtc((long)daBssEntry.ullHostTimestamp);
                    }
                    catch (Exception e)
                    {
                        Service.Log.Write(LogSeverity.Warning, iLog, e, "UllHostTimeStamp: {0} - ", daBssEntry.ullHostTimestamp);
                    }
                    // with privacy on, start out as secure; the IEs may refine it
                    if ((daBssEntry.usCapabilityInformation & 0x10) != 0)
                    {
                        multicastSecurity = SecurityLevel.secure;
                    }
                    string ssid;
                    // neofset marks the end of this entry's elements, which start at offset, just
                    // after the fixed part.
                    int neofset = offset + daBssEntry.uBufferLength;
                    if (neofset > maxOffset)
                    {
                        return 13;
                    }
                    int ret = ParseIE(inBuffer, neofset, offset, ((daBssEntry.usCapabilityInformation & 0x10) != 0), out ssid, ref multicastSecurity, ref unicastSecurity);
                    if (ret != 0)
                    {
                        return ret;
                    }
                    offset += (int)daBssEntry.uBufferLength;
                    info.SSID = ssid;
                    info.multicastSecurity = multicastSecurity;
                    info.unicastSecurity = unicastSecurity;
                    m_list.Add(info);


                }
                return 0;
            }
            /// <summary>
            /// Layout: an NDIS_802_11_BSSID_LIST_EX header with NumberOfItems, then entries whose
            /// Length covers the fixed NDIS_WLAN_BSSID_EX part plus its elements. The loop stops at
            /// NumberOfItems or at the buffer end. The SSID comes from the entry's own Ssid field,
            /// and Timestamp is DateTime.MinValue because this layout carries no host time.
            /// </summary>
            private int Parse51(byte[] inBuffer, int offset)
            {
                long inSize = inBuffer.Length;
                int headerSize = Marshal.SizeOf(typeof(NDIS51.NDIS_802_11_BSSID_LIST_EX));
                byte[] buffer = new byte[headerSize];
                BufferCopy("Parse51: Header", inBuffer, offset, inBuffer.Length, headerSize, buffer);

                NDIS51.NDIS_802_11_BSSID_LIST_EX header = (NDIS51.NDIS_802_11_BSSID_LIST_EX)Conversion.RawDataToObject(buffer, typeof(NDIS51.NDIS_802_11_BSSID_LIST_EX));

                offset += headerSize;
                int now = 0;
                Service.Log.Write(LogSeverity.Error, LogCat.Driver, "Parse5: number of items: {0}, maxOffset: {1}, starting offset: {2}", header.NumberOfItems, inSize, offset);
                while ((offset < inSize) && (now < header.NumberOfItems))
                {
                    now++;
                    BSSIDInfo info = new BSSIDInfo();
                    int eOffset = offset;
                    int entrySize = Marshal.SizeOf(typeof(NDIS51.NDIS_WLAN_BSSID_EX));
                    buffer = new byte[entrySize];
                    BufferCopy("Parse51: BSSID Ex", inBuffer, eOffset, inBuffer.Length, entrySize, buffer);

                    NDIS51.NDIS_WLAN_BSSID_EX entry = (NDIS51.NDIS_WLAN_BSSID_EX)Conversion.RawDataToObject(buffer, typeof(NDIS51.NDIS_WLAN_BSSID_EX));
                    // An entry claiming more bytes than remain, or fewer than its fixed part,
                    // returns 13.
                    long lEOffset = eOffset + entry.Length;
                    if (lEOffset > inSize)
                    {
                        return 13;
                    }
                    if (entrySize > entry.Length)
                    {
                        return 13;
                    }

                    // The SSID stops at SsidLength or at the first zero byte, whichever comes
                    // first.
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < entry.Ssid.SsidLength; i++)
                    {
                        if (entry.Ssid.Ssid[i] == 0)
                        {
                            break;
                        }
                        sb.Append(Encoding.ASCII.GetChars(entry.Ssid.Ssid, i, 1)[0]);
                    }
                    info.SSID = sb.ToString();
                    eOffset += entrySize;
                    int fixedIESize = Marshal.SizeOf(typeof(NDIS51.NDIS_802_11_FIXED_IES));
                    // Privacy alone starts multicast at secure; ParseIE may refine both levels
                    // when elements are present.
                    SecurityLevel multi = (entry.Privacy == 0) ? SecurityLevel.unsecured : SecurityLevel.secure;
                    SecurityLevel unicast = SecurityLevel.unsecured;
                    // Elements are parsed only when the entry extends past the fixed IEs. IELength
                    // counts from the start of the fixed IEs, so the element area ends at that
                    // start plus IELength. For example, fixed IEs at 200, IELength 60 and a
                    // 12-byte fixed part put the variable elements from 212 to 260. The SSID that
                    // ParseIE finds is discarded.
                    if ((eOffset + fixedIESize) < lEOffset)
                    {
                        int ieMaxOffset = eOffset + (int)entry.IELength;
                        buffer = new byte[fixedIESize];
                        BufferCopy("Parse51: FIXED_IES", inBuffer, eOffset, inBuffer.Length, fixedIESize, buffer);

                        NDIS51.NDIS_802_11_FIXED_IES fixIE = (NDIS51.NDIS_802_11_FIXED_IES)Conversion.RawDataToObject(buffer, typeof(NDIS51.NDIS_802_11_FIXED_IES));
                        eOffset += fixedIESize;
                        Service.Log.Write(LogSeverity.Error, LogCat.Driver, "Parse5: fixedIE {0}: SSID: {1}, entry length: {2}, eOffset: {3}", now, info.SSID, entry.IELength, eOffset);
                        string ieSsid = string.Empty;
                        int ret = ParseIE(inBuffer, ieMaxOffset, eOffset, ((entry.Privacy == 0) ? false : true), out ieSsid, ref multi, ref unicast);
                        if (ret != 0)
                        {
                            return ret;
                        }
                    }
                    info.Privacy = ((entry.Privacy == 0) ? false : true);
                    info.RSSI = entry.Rssi;
                    info.Timestamp = System.DateTime.MinValue;
                    info.multicastSecurity = multi;
                    info.unicastSecurity = unicast;
                    info.mac = new PhysicalAddress(entry.MacAddress.addr);
                    switch (entry.InfrastructureMode)
                    {
                        case NDIS51.NETWORK_INFRASTRUCTURE.IBSS:
                            info.infrastructure = InfrastructureMode.independent;
                            break;
                        case NDIS51.NETWORK_INFRASTRUCTURE.Infrastructure:
                            info.infrastructure = InfrastructureMode.infrastructure;
                            break;
                        case NDIS51.NETWORK_INFRASTRUCTURE.AutoUnknown:
                            info.infrastructure = InfrastructureMode.any;
                            break;
                        default:
                            info.infrastructure = InfrastructureMode.unknown;
                            break;
                    }
                    m_list.Add(info);
                    // Advancing by entry.Length, not by the parsed size, keeps the walk aligned
                    // with the driver's own entry boundaries.
                    offset += (int)entry.Length;
                    Service.Log.Write(LogSeverity.Error, LogCat.Driver, "Parse5 {0}: SSID: {1}, mac: {2}, next offset: {3}", now, info.SSID, Helper.PhysicalAddressToString(info.mac), offset);
                }
                return 0;
            }
        }

        /// <summary>
        /// The helper appends straight into infoList. An out parameter refers to the caller's
        /// variable, so entries parsed before a failure are already in the caller's list when the
        /// exception arrives.
        /// </summary>
        public void UnfilteredAPList(string deviceName, out List<BSSIDInfo> infoList)
        {
            infoList = new List<BSSIDInfo>();
            APReaderHelper helper = new APReaderHelper(this);

            helper.m_list = infoList;
            UnfilteredAPList(deviceName, new APReader(helper.apReader));
        }

        /// <summary>
        /// bufferSize counts filter records, not bytes, and starts at 0, so the first request has
        /// room for the header and one record. On status 234 the header's NumberOfItems becomes the
        /// new count and the request repeats after the WaitTime sleep, with room for that many
        /// records plus one; three filters, for example, lead to a second request sized for four.
        /// On status 0 the states and records are read, stopping early if a record would pass
        /// returnSize.
        /// </summary>
        public void GetAPFilter(string deviceName, out uint filterState, out uint connectState, out List<APFilter> filterList)
        {
            // set defaults
            filterState = 0x00009002;
            connectState = 0x00009002;
            filterList = new List<APFilter>();
            int bufferSize = 0;

            try
            {
                StartIOCtl("GetAPFilter " + deviceName);
                while (true) // handle ERROR_BUSY
                {
                    try
                    {
                        IOCTL.GET_AP_FILTER_INPUT input      = new IOCTL.GET_AP_FILTER_INPUT();
                        int inBufSize           = Marshal.SizeOf(input);
                        int outItemSize         = Marshal.SizeOf(typeof(IOCTL.AP_FILTER_DATA)); 
                        int outBufHeaderSize    = Marshal.SizeOf(typeof(IOCTL.GET_AP_FILTER_OUTPUT_HEADER));
                        int outBufSize          = outBufHeaderSize + (outItemSize * (bufferSize + 1));

                        input.DeviceName = deviceName;

                        Auth(input, input.GetType(), ref input.Authentication);

                        IntPtr inBuf = IntPtr.Zero;
                        IntPtr outBuf = IntPtr.Zero;
                        int returnSize = 0;
                        try
                        {
                            inBuf = Marshal.AllocHGlobal(inBufSize);
                            Marshal.StructureToPtr(input, inBuf, false);

                            outBuf = Marshal.AllocHGlobal(outBufSize);
                            int result = Control(IOCTL.WIFI_GET_AP_FILTER_STATE, inBuf, inBufSize, outBuf, outBufSize, ref returnSize);
                            switch(result)
                            {
                                case 0:
                                case 234:
                                    if (returnSize < outBufHeaderSize)
                                    {
                                        throw new WiFiException("GetAPFilter return size", 13);
                                    }
                                    int offset = 0;
                                    byte[] buffer = new byte[outItemSize];
                                    // The header is copied into a buffer sized for one record,
                                    // which assumes a record is at least as large as the header.
                                    Conversion.IntPtrToBytes(outBuf, returnSize, offset, outBufHeaderSize, buffer);
                                    IOCTL.GET_AP_FILTER_OUTPUT_HEADER outHeader = (IOCTL.GET_AP_FILTER_OUTPUT_HEADER)Conversion.RawDataToObject(buffer, typeof(IOCTL.GET_AP_FILTER_OUTPUT_HEADER));
                                    offset += outBufHeaderSize;
                                    if (result == 0)
                                    {
                                        filterState = outHeader.APFilterState;
                                        connectState = outHeader.APConnectState;
                                        // The loop bound takes the smaller of the count claimed in
                                        // the header and the number of whole records actually
                                        // returned.
                                        for (int i = 0; (i < outHeader.NumberOfItems) && ((offset + outItemSize) <= returnSize); i++)
                                        {
                                            APFilter filter = new APFilter();
                                            Conversion.IntPtrToBytes(outBuf, returnSize, offset, outItemSize, buffer);
                                            IOCTL.AP_FILTER_DATA afData = (IOCTL.AP_FILTER_DATA)Conversion.RawDataToObject(buffer, typeof(IOCTL.AP_FILTER_DATA));
                                            offset += outItemSize;
                                            filter.matchFlags = afData.flags;
                                            // Either bit of 0x101 means the record carries an
                                            // SSID, and either bit of 0x202 means it carries a MAC
                                            // address; otherwise the field is set to empty or to
                                            // PhysicalAddress.None. SSID bytes become chars
                                            // directly up to SsidLength, with no stop at a zero
                                            // byte.
                                            if ((filter.matchFlags & 0x101) != 0)
                                            {
                                                StringBuilder sb = new StringBuilder();
                                                for (int j = 0; j < afData.Ssid.SsidLength; j++)
                                                {
                                                    sb.Append((char)afData.Ssid.Ssid[j]);
                                                }
                                                filter.ssid = sb.ToString();
                                            }
                                            else
                                            {
                                                filter.ssid = string.Empty;
                                            }
                                            if ((filter.matchFlags & 0x202) != 0)
                                            {
                                                filter.mac = new PhysicalAddress(afData.MacAddress.MACAddress);
                                            }
                                            else
                                            {
                                                filter.mac = PhysicalAddress.None;
                                            }
                                            filterList.Add(filter);
                                        }
                                        return;
                                    }
                                    // break, not continue, so the larger request is sent only
                                    // after the sleep at the loop tail, and no busy attempt is
                                    // counted.
                                    bufferSize = (int)outHeader.NumberOfItems;
                                    break;
                                default:
                                    throw new WiFiException("GetAPFilter.DeviceIOControl", result);
                            }
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            if (outBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(outBuf);
                            }
                            m_driver.Close();
                        }
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Builds one variable-length request: the SET_AP_FILTER header with adapter name, states
        /// and item count, followed by one AP_FILTER_DATA per filter. The whole buffer after the
        /// AUTHENTICATION block is authenticated, and the header is then copied back so the driver
        /// sees the filled Authentication. A null list sends zero records.
        /// </summary>
        public void SetAPFilter(string deviceName, uint filterState, uint connectState, List<APFilter> filterList)
        {
            try
            {
                StartIOCtl("SetAPFilter");
                while (true)
                {
                    try
                    {
                        IOCTL.SET_AP_FILTER sendInput = new IOCTL.SET_AP_FILTER();
                        if (filterList != null)
                        {
                            sendInput.NumberOfItems = (uint)filterList.Count;
                        }

                        int inBufHeaderSize = Marshal.SizeOf(sendInput);
                        int inItemSize = Marshal.SizeOf(typeof(IOCTL.AP_FILTER_DATA));
                        // Sized for the header, four extra bytes and one record more than the list
                        // holds, so two filters reserve space for three records. The unused tail
                        // is authenticated and sent as well, because the full mem.Size is passed.
                        int inBufSize = inBufHeaderSize + Marshal.SizeOf(typeof(UInt32)) + (inItemSize * ((int)sendInput.NumberOfItems + 1));
                        int authenticationSize = Marshal.SizeOf(typeof(AUTHENTICATION));
                        int offset = 0;

                        ASCIIEncoding asciEncoding = new ASCIIEncoding();
                        UnmanagedMemory mem = new UnmanagedMemory(inBufSize);
                        try
                        {
                            byte[] inBuffer = new byte[inBufSize];
                            sendInput.DeviceName = deviceName;
                            sendInput.APFilterState = filterState;
                            sendInput.APConnectState = connectState;

                            mem.CopyObject(sendInput, offset);
                            offset += inBufHeaderSize;
                            if (filterList != null)
                            {
                                foreach (APFilter filter in filterList)
                                {
                                    IOCTL.AP_FILTER_DATA afData = new IOCTL.AP_FILTER_DATA();
                                    afData.flags = filter.matchFlags;
                                    // The SSID is copied as ASCII into the fixed Ssid array; a name
                                    // longer than that array throws IndexOutOfRangeException, which
                                    // the busy handling does not catch. The MAC is written only when
                                    // bit 0x2 is set.
                                    if ((afData.flags & 0x101) != 0)
                                    {
                                        byte[] buffer = asciEncoding.GetBytes(filter.ssid);
                                        for (int i = 0; i < buffer.Length; i++)
                                        {
                                            afData.Ssid.Ssid[i] = buffer[i];
                                        }
                                        afData.Ssid.SsidLength = (uint)buffer.Length;
                                    }
                                    if ((afData.flags & 0x2) != 0)
                                    {
                                        afData.MacAddress.MACAddress = filter.mac.GetAddressBytes();
                                    }
                                    mem.CopyObject(afData, offset);
                                    offset += inItemSize;
                                }
                            }

                            // Order matters here. The payload must be complete in mem before it is
                            // copied out for AuthBuffer, and the header must be rewritten afterwards,
                            // or the driver receives the unauthenticated header.
                            mem.CopyToBuffer(inBuffer);
                            AuthBuffer(inBuffer, authenticationSize, inBuffer.Length - authenticationSize, ref sendInput.Authentication);

                            mem.CopyObject(sendInput, 0);
                        }
                        catch
                        {
                            mem.Dispose();
                            throw;
                        }

                        int returnSize = 0;

                        try
                        {                            
                            // Input only, with no output buffer; mem is disposed in finally
                            // whatever the status.
                            int result = Control(IOCTL.WIFI_SET_AP_FILTER_STATE, mem.Buffer, mem.Size, IntPtr.Zero, 0, ref returnSize);
                            if (result != 0)
                            {
                                throw new WiFiException("SetAPFilter.DeviceIOControl", result);
                            }
                        }
                        finally
                        {
                            mem.Dispose();
                            m_driver.Close();
                        }
                        break;  // success
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }
        #region wifi event handling
        /// <summary>
        /// HandleEvents invokes these handlers. At least one must be registered before events are
        /// handled, because the delegate is called without a null check.
        /// </summary>
        public void RegisterEventHandler(EventHandlerDelegate handler)
        {
            m_EventHandler += handler;
        }
        public void DeregisterEventHandler(EventHandlerDelegate handler)
        {
            m_EventHandler -= handler;
        }

        /// <summary>
        /// Register to receive WiFi events. 
        /// <para />
        /// When this function is called, the filter driver registers us as a consumer
        /// of Wi-Fi events. When events occur, the filter driver will notify us by signalling 
        /// an event. Then whether or not we call RegisterForEvents again, each
        /// occurance of an event will result in the event being signaled.  So, Windows will
        /// have an opportunity to obtain events. Once there are no (we can assume no) more
        /// events, it is appropriate to call DeregisterForEvents.
        /// </summary>
        public void RegisterForEvents()
        {
            try
            {
                StartIOCtl("RegisterForEvents");
                while (true) // handle ERROR_BUSY
                {
                    try
                    {
                        // The event is created once per instance and reused on later
                        // registrations. bManualReset is false, so each successful wait consumes
                        // one signal.
                        if (m_hEvent == IntPtr.Zero)
                        {
                            m_hEvent = Native.Win32.kernel.CreateEvent(IntPtr.Zero, false, false, null);
                            if (m_hEvent == IntPtr.Zero)
                            {
                                throw new WiFiException("RegisterForEvents.CreateEvent", Marshal.GetLastWin32Error());
                            }
                        }

                        IOCTL.REGISTEREVENT inNFO = new IOCTL.REGISTEREVENT();
                        int inBufSize = Marshal.SizeOf(typeof(IOCTL.REGISTEREVENT));

                        // The driver receives the raw handle value and signals it when it has
                        // events queued.
                        inNFO.hEventHandle = m_hEvent;

                        Auth(inNFO, typeof(IOCTL.REGISTEREVENT), ref inNFO.Authentication);

                        IntPtr inBuf = IntPtr.Zero;
                        try
                        {
                            inBuf = Marshal.AllocHGlobal(inBufSize);
                            Marshal.StructureToPtr(inNFO, inBuf, false);
                            int returnSize = 0;

                            int ret = Control(IOCTL.WIFI_REGISTEREVENT, inBuf, inBufSize, IntPtr.Zero, 0, ref returnSize);
                            if (ret != 0)
                            {
                                throw new WiFiException("RegisterForEvents.DeviceIOControl", ret);
                            }
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            m_driver.Close();
                        }
                        break;  // success
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// To de-register for Events so we won't be flooded with events. See comments in RegisterForEvents
        /// <para />
        /// This instructs the filter driver to stop delivering events by
        /// signaling the handle provided in RegisterForEvents.
        /// </summary>
        public void DeregisterForEvents()
        {
            try
            {
                StartIOCtl("DeRegisterForEvents");
                while (true) // handle ERROR_BUSY
                {
                    try
                    {
                        // Only the authenticated input block is sent. The event handle stays open
                        // and is still closed by Dispose, so a later RegisterForEvents reuses it.
                        IOCTL.INPUT_GUID inNFO = new IOCTL.INPUT_GUID();
                        int inBufSize = Marshal.SizeOf(typeof(IOCTL.INPUT_GUID));
                        Auth(inNFO, typeof(IOCTL.INPUT_GUID), ref inNFO.Authentication);

                        IntPtr inBuf = IntPtr.Zero;
                        int returnSize = 0;
                        try
                        {
                            inBuf = Marshal.AllocHGlobal(inBufSize);
                            Marshal.StructureToPtr(inNFO, inBuf, false);

                            int ret = Control(IOCTL.WIFI_DEREGISTEREVENT, inBuf, inBufSize, IntPtr.Zero, 0, ref returnSize);
                            if (ret != 0)
                            {
                                throw new WiFiException("DeRegisterForEvents.DeviceIOControl", ret);
                            }
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            m_driver.Close();
                        }
                        break;  // success
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        }
        /// <summary>
        /// This function will fill the supplied event with an event
        /// that has occurred on an adapter. If multiple events
        /// happened, this function will have to be called
        /// until it reports that no event was returned.
        /// <para />
        /// This function is called to obtain an event. When all
        /// events have been retrieved, the driver returns an
        /// error and no event is handed back.
        /// </summary>
        /// <param name="wifiEvent">The event, or null if there was none</param>
        /// <returns>true if an event was returned</returns>
        private bool GetEvent(out WiFiEvent wifiEvent)
        {
            bool hadEvent = false;
            try
            {
                StartIOCtl("GetEvent");
                while (true) // handle ERROR_BUSY
                {
                    try
                    {
                        // Unlike the other IOCTL methods, this one does not close the device, so
                        // HandleEvents can drain several events through one open handle and close
                        // it once at the end.
                        IOCTL.GET_EVENT_INPUT input  = new IOCTL.GET_EVENT_INPUT();
                        IOCTL.WIFI_EVENT returnedEvent;
                        int inBufSize       = Marshal.SizeOf(input);
                        int outBufSize      = Marshal.SizeOf(typeof(IOCTL.WIFI_EVENT));
                        byte[] buffer       = new byte[outBufSize];

                        hadEvent     = false;
                        wifiEvent    = null;

                        Auth(input, typeof(IOCTL.GET_EVENT_INPUT), ref input.Authentication);

                        IntPtr inBuf = IntPtr.Zero;
                        IntPtr outBuf = IntPtr.Zero;
                        try
                        {
                            inBuf   = Marshal.AllocHGlobal(inBufSize);
                            Marshal.StructureToPtr(input, inBuf, false);

                            int returnSize = 0;

                            outBuf  = Marshal.AllocHGlobal(outBufSize);

                            int ret = Control(IOCTL.WIFI_GETEVENT, inBuf, inBufSize, outBuf, outBufSize, ref returnSize);
                            switch(ret)
                            {
                                case 0:
                                    // we got an event
                                    Conversion.IntPtrToBytes(outBuf, returnSize, 0, returnSize, buffer);
                                    returnedEvent = (IOCTL.WIFI_EVENT)Conversion.RawDataToObject(buffer, typeof(IOCTL.WIFI_EVENT));

                                    hadEvent     = true;
                                    wifiEvent    = new WiFiEvent();
                                    wifiEvent.eventType = returnedEvent.Type;
                                    wifiEvent.Reason = returnedEvent.Reason;
                                    wifiEvent.PortType = returnedEvent.PortType;
                                    wifiEvent.Port = returnedEvent.Port;
                                    wifiEvent.RequiredKeyLength = returnedEvent.RequiredKeyLength;
                                    wifiEvent.SpecifiedKeyLength = returnedEvent.SpecifiedKeyLength;                            
                                    wifiEvent.DeviceName = returnedEvent.DeviceName;
                                    wifiEvent.FriendlyName = returnedEvent.FriendlyName;
                                    // The SSID is decoded as ASCII up to SsidLength or the first
                                    // zero byte; a zero length gives an empty string.
                                    if (returnedEvent.CurrentSsid.SsidLength != 0)
                                    {
                                        StringBuilder sb = new StringBuilder();
                                        for (int i = 0; i < returnedEvent.CurrentSsid.SsidLength; i++)
                                        {
                                            if (returnedEvent.CurrentSsid.Ssid[i] == 0)
                                            {
                                                break;
                                            }
                                            sb.Append(Encoding.ASCII.GetChars(returnedEvent.CurrentSsid.Ssid, i, 1)[0]);
                                        }
                                        wifiEvent.currentSid = sb.ToString();
                                    }
                                    else
                                    {
                                        wifiEvent.currentSid = string.Empty;
                                    }
                                    break;
                                // These statuses, busy included, end the drain quietly: hadEvent
                                // stays false and no exception is raised, so the busy retry loop
                                // never handles them.
                                case 1168:
                                case 31:
                                case 2:
                                case 170:
                                    hadEvent = false;
                                    break;
                                default:
                                    Service.Log.Write(LogSeverity.Error, this, "Get Events: Error: 0x{0:x}", ret);
                                    throw new WiFiException("GetEvent.DeviceIOControl", ret);
                            }
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            if (outBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(outBuf);
                            }
                        }
                        break;  // success
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
            return hadEvent;
        }

        /// <summary>
        /// Call this routine to wait for a new event. This happens if someone calls
        /// RegistereForEvents and driver signals the event in the system
        /// </summary>
        public bool WaitForEvent(int timeout)
        {
            // Returns true only for a wait result of 0, meaning the event was signalled; a
            // timeout, an abandon or a failure returns false. timeout is in milliseconds, and the
            // handle comes from RegisterForEvents.
            int ret = Native.Win32.kernel.WaitForSingleObjectEx(m_hEvent, timeout, false);
            if (ret == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handle any events the device has queued
        /// </summary>
        public void HandleEvents()
        {
            // Loops until GetEvent reports no event and passes each event to the registered
            // handlers in turn. A handler exception or a GetEvent failure stops the loop, but the
            // finally block still closes the device.
            bool more = true;
            try
            {
                while (more)
                {
                    WiFiEvent wifiEvent;
                    more = GetEvent(out wifiEvent);
                    if (wifiEvent != null)
                    {
                        m_EventHandler(wifiEvent);
                    }
                }
            }
            finally
            {
                m_driver.Close();
            }
        }
        #endregion
        #region oid processing

        /// <summary>
        /// Copies len bytes and returns the offset just past them; outOffset 10 with len 6 returns
        /// 16, so calls can be chained.
        /// </summary>
        private int CopyBuffer(byte[] outputBuf, int outOffset, byte[] buffer, int start, int len)
        {
            for (int i = 0; i < len; i++)
            {
                outputBuf[outOffset + i] = buffer[start + i];
            }
            return outOffset + len;
        }
        /// <summary>
        /// Queries one adapter OID. outBufSize is the expected payload size, and the request adds
        /// room for the OUTPUT_ADAPTER_OID header. Status 22 is returned to the caller rather than
        /// thrown, with buffer null. Status 0 returns 0, with buffer holding the payload or an
        /// empty array. Anything else throws. Callers treat a nonzero return as "no value" and log
        /// it.
        /// </summary>
        public int GetAdapterOID(string deviceName, uint oidType, int outBufSize, out byte[] buffer)
        {
            try
            {
                StartIOCtl(string.Format("GetAdapterOID - 0x{0:x}", oidType));
                // Counts buffer enlargements. With MAX_MEM_INCREASES at 3, the fourth 234 throws.
                int tryTwo = 0;
                int headerSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_ADAPTER_OID));

                int outBufferSize = headerSize + outBufSize;
                byte[] outHeader = new byte[headerSize];
                int result = 0;
                buffer = null;
                while (true) // handle ERROR_BUSY
                {
                    try
                    {
                        IOCTL.INPUT_ADAPTER_OID input = new IOCTL.INPUT_ADAPTER_OID();
                        int nInBufferSize = Marshal.SizeOf(typeof(IOCTL.INPUT_ADAPTER_OID));
                        input.DeviceName = deviceName;
                        input.Type = oidType;
                        input.BytesAvailable = 0;

                        Auth(input, typeof(IOCTL.INPUT_ADAPTER_OID), ref input.Authentication);

                        IOCTL.OUTPUT_ADAPTER_OID outfo;
                        IntPtr inBuf = IntPtr.Zero;
                        IntPtr outBuf = IntPtr.Zero;
                        // Recomputed on every pass so that an enlargement made on the previous
                        // pass takes effect.
                        outBufferSize = headerSize + outBufSize;

                        try
                        {
                            inBuf = Marshal.AllocHGlobal(nInBufferSize);
                            Marshal.StructureToPtr(input, inBuf, false);

                            result = 0;

                            outBuf = Marshal.AllocHGlobal(outBufferSize);
                            // result receives the number of bytes the driver wrote; ret is the
                            // status code.
                            int ret = Control(IOCTL.WIFI_ADAPTER_OID, inBuf, nInBufferSize, outBuf, outBufferSize, ref result);
                            switch (ret)
                            {
                                case 0:
                                case 234:
                                case 22:
                                    break;
                                default:
                                    throw new WiFiException(string.Format("GetAdapterOID.DeviceIOControl(0x{0:x})", oidType), ret);
                            }
                            if (ret != 22)
                            {
                                // Both 0 and 234 must return at least the header, because
                                // BytesRequired is read from it.
                                if (result < headerSize)
                                {
                                    throw new WiFiException(string.Format("GetAdapterOID (0x{0:x})", oidType), string.Format("Invalid return size: {0}", result));
                                }
                                Conversion.IntPtrToBytes(outBuf, result, 0, headerSize, outHeader);
                                outfo = (IOCTL.OUTPUT_ADAPTER_OID)Conversion.RawDataToObject(outHeader, typeof (IOCTL.OUTPUT_ADAPTER_OID));
                                if (ret == 234)
                                {
                                    if (tryTwo < MAX_MEM_INCREASES)
                                    {
                                        // Grows the payload room to BytesRequired plus 1024; a
                                        // first request for 6 bytes answered with BytesRequired
                                        // 2000 is repeated with 3024. The buffer is freed and
                                        // zeroed here so the finally block does not free it twice,
                                        // and the loop repeats after the WaitTime sleep.
                                        outBufSize = (int)outfo.BytesRequired + 1024;
                                        tryTwo += 1;
                                        if (outBuf != IntPtr.Zero)
                                        {
                                            Marshal.FreeHGlobal(outBuf);
                                        }
                                        outBuf = IntPtr.Zero;
                                    }
                                    else
                                    {
                                        throw new WiFiException(
                                            string.Format("GetAdapterOID.DeviceIOControl(0x{0:x})", oidType),
                                            ret);
                                    }
                                }
                                else
                                {
                                    // The payload is whatever follows the header. An empty payload
                                    // is accepted only when BytesRequired equals the header size,
                                    // meaning nothing more was wanted; otherwise it is reported as
                                    // 13.
                                    if ((result - headerSize) > 0)
                                    {
                                        int outBytes = result - headerSize;
                                        buffer = new byte[outBytes];
                                        Conversion.IntPtrToBytes(outBuf, result, headerSize, outBytes, buffer);
                                    }
                                    else
                                    {
                                        if (outfo.BytesRequired == headerSize)
                                        {
                                            // this means, there is no more data
                                            // and our buffer is not too small
                                            // and the result was 0 bytes returned
                                            // which is good
                                            buffer = new byte[0];
                                        }
                                        else
                                        {
                                            throw new WiFiException(string.Format("GetAdapterOID (0x{0:x}) - should have received ERROR_NO_MORE_DATA: {1} - {2}, return size = {3}", oidType, outfo.BytesRequired, headerSize, result), 13);
                                        }
                                    }
                                    break;// Success
                                }
                            }
                            else
                            {
                                // Status 22 bypasses the data handling; the finally blocks and
                                // CompleteIOCtl still run.
                                return ret;
                            }
                        }
                        finally
                        {
                            if (inBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(inBuf);
                            }
                            if (outBuf != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(outBuf);
                            }
                            m_driver.Close();
                        }
                    }
                    catch (WiFiException e)
                    {
                        if (e.ErrorCode == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    System.Threading.Thread.Sleep(WaitTime);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
            return 0;
        }
        /// <summary>
        /// Sends the INPUT_ADAPTER_OID header followed by the payload in one unmanaged block, with
        /// BytesAvailable set to the payload length; a null buffer sends the header alone. On a
        /// normal return the value is always 0, because busy is retried through StopIOCtl and every
        /// other nonzero status throws.
        /// </summary>
        public int SetAdapterOID(string deviceName, uint oidType, byte[] buffer)
        {
            int result = 0;
            int ret = 0;
            UnmanagedMemory mem = null;
            try
            {
                StartIOCtl(string.Format("SetAdapterOID - 0x{0:x}", oidType));
                while (true) // retry while the device is busy
                {
                    int bufferSize = (buffer == null) ? 0 : buffer.Length;

                    IOCTL.INPUT_ADAPTER_OID input = new IOCTL.INPUT_ADAPTER_OID();
                    int headerSize = Marshal.SizeOf(typeof(IOCTL.INPUT_ADAPTER_OID));
                    int nInBufferSize = headerSize + bufferSize;
                    if (mem != null) { mem.Dispose(); mem = null; }
                    mem = new UnmanagedMemory(nInBufferSize);
                    int authenticationSize = Marshal.SizeOf(typeof(AUTHENTICATION));
                    int offset = 0;

                    input.DeviceName = deviceName;
                    input.Type = oidType;
                    input.BytesAvailable = (uint)bufferSize;
                    mem.CopyObject(input, offset);
                    offset += headerSize;
                    if (buffer != null)
                    {
                        mem.FillBuffer(offset, buffer, 0, bufferSize);
                    }

                    byte[] inBuffer = new byte[nInBufferSize];
                    mem.CopyToBuffer(inBuffer);
                    // Authentication covers the header after its AUTHENTICATION block plus the
                    // whole payload. The header is then copied back so the block in mem carries
                    // the filled value.
                    AuthBuffer(inBuffer, authenticationSize, inBuffer.Length - authenticationSize, ref input.Authentication);
                    mem.CopyObject(input, 0);

                    try
                    {
                        result = 0;
                        ret = Control(IOCTL.WIFI_ADAPTER_OID, mem.Buffer, nInBufferSize, IntPtr.Zero, 0, ref result);
                    }
                    finally
                    {
                        m_driver.Close();
                    }

                    // Here busy comes back as a returned status rather than an exception, so the
                    // retry decision is made inline with the same StopIOCtl policy.
                    if (ret == 170)
                    {
                        if (StopIOCtl)
                        {
                            throw new WiFiException(string.Format("SetAdapterOID.DeviceIOControl(0x{0:x})", oidType), ret);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(WaitTime);
                        }
                    }
                    else
                    {
                        break;
                    }                    
                }
                // The loop leaves only on a non-busy status, so anything other than 0 here is a
                // real failure.
                if (ret != 0)
                {
                    throw new WiFiException(string.Format("SetAdapterOID.DeviceIOControl(0x{0:x})", oidType), ret);
                }
            }
            finally
            {
                if (mem != null) mem.Dispose();
                CompleteIOCtl();
            }

            return ret;
        }

        /// <summary>
        /// Same request, built from caller-owned unmanaged memory: memSize bytes from its start are
        /// copied after the header, and the caller keeps and disposes mem. The using statement
        /// allocates and frees the header block once per attempt.
        /// </summary>
        public int SetAdapterOID(string deviceName, uint oidType, UnmanagedMemory mem, int memSize)
        {
            int result = 0;
            int ret = 0;
            try
            {
                StartIOCtl(string.Format("SetAdapterOID - UnmanageMemory: 0x{0:x}", oidType));
                while (true) // retry while the device is busy
                {
                    IOCTL.INPUT_ADAPTER_OID input = new IOCTL.INPUT_ADAPTER_OID();
                    int headerSize = Marshal.SizeOf(typeof(IOCTL.INPUT_ADAPTER_OID));
                    int nInBufferSize = headerSize + memSize;
                    using (UnmanagedMemory header = new UnmanagedMemory(nInBufferSize))
                    {
                        int authenticationSize = Marshal.SizeOf(typeof(AUTHENTICATION));
                        int offset = 0;

                        input.DeviceName = deviceName;
                        input.Type = oidType;
                        input.BytesAvailable = (uint)memSize;
                        header.CopyObject(input, offset);
                        offset += headerSize;
                        header.FillBuffer(offset, mem, 0, memSize);

                        byte[] inBuffer = new byte[nInBufferSize];
                        header.CopyToBuffer(inBuffer);
                        AuthBuffer(inBuffer, authenticationSize, inBuffer.Length - authenticationSize, ref input.Authentication);
                        header.CopyObject(input, 0);

                        try
                        {
                            result = 0;
                            ret = Control(IOCTL.WIFI_ADAPTER_OID, header.Buffer, nInBufferSize, IntPtr.Zero, 0, ref result);
                        }
                        finally
                        {
                            m_driver.Close();
                        }

                        if (ret == 170)
                        {
                            if (StopIOCtl)
                            {
                                throw new WiFiException(string.Format("SetAdapterOID.DeviceIOControl(0x{0:x})", oidType), ret);
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(WaitTime);
                            }
                        }
                        else
                        {
                            // break leaves both the using block, which disposes the header block,
                            // and the retry loop.
                            break;
                        }
                    }
                }
                if (ret != 0)
                {
                    throw new WiFiException(string.Format("SetAdapterOID.DeviceIOControl(0x{0:x})", oidType), ret);
                }
            }
            finally
            {
                CompleteIOCtl();
            }
            return ret;
        }
        #endregion

 
        #region network access rest calls

        /// <summary>
        /// Tells NDIS to disconnect from the current access point. 
        /// <para />
        /// Returns an NDIS style status code indicating the operation result.
        /// </summary>
        /// <param name="deviceName">Specifies the name of the target device</param>
        public int Disassociate(string deviceName)
        {
            // Sends OID 0x7013 with no payload. SetAdapterOID throws on failure, so the adapter's
            // entry in FirewallDriver's adapter-specific cache is removed only after a zero
            // status.
            int ret = SetAdapterOID(deviceName, 0x7013, null);
            if (ret == 0)
            {
                FirewallDriver.RemoveFromAdapterSpecificCache(deviceName);
            }
            return ret;
        }

        public void GetBSSID(string deviceName, out PhysicalAddress address)
        {
            address = PhysicalAddress.None;
            // Reads OID 0x7001 into a MAC structure chosen by NDIS version; every version other
            // than 5.1 uses the 6.0 type.
            uint ndisVersion = GetNDISVersion();
            int outBuffSize;
            if (ndisVersion == 0x05010000)
            {
                // sizeof(NDIS_802_11_MAC_ADDR) == 6
                outBuffSize = Marshal.SizeOf(typeof(NDIS51.NDIS_802_11_MAC_ADDRESS));
            }
            else
            {
                // sizeof(DOT11_MAC_ADDRESS) == 6
                outBuffSize = Marshal.SizeOf(typeof(NDIS60.DOT11_MAC_ADDRESS));
            }
    
            byte[] macBuffer;
            int ret = GetAdapterOID(deviceName, 0x7001, outBuffSize, out macBuffer);
            if (ret == 0)
            {
                // A payload shorter than the structure throws, while status 22 only logs and
                // leaves PhysicalAddress.None.
                if ((macBuffer == null) || (macBuffer.Length < outBuffSize))
                {
                    throw new WiFiException("GetBSSID", string.Format("Invalid return size: {0}, Device: {1}", (macBuffer == null) ? 0 : macBuffer.Length, deviceName));
                }
                if (ndisVersion == 0x05010000)
                {
                    NDIS51.NDIS_802_11_MAC_ADDRESS macAddress = (NDIS51.NDIS_802_11_MAC_ADDRESS)Conversion.RawDataToObject(macBuffer, typeof(NDIS51.NDIS_802_11_MAC_ADDRESS));
                    address = new PhysicalAddress(macAddress.addr);
                }
                else
                {
                    NDIS60.DOT11_MAC_ADDRESS macAddress = (NDIS60.DOT11_MAC_ADDRESS)Conversion.RawDataToObject(macBuffer, typeof(NDIS60.DOT11_MAC_ADDRESS));
                    address = new PhysicalAddress(macAddress.addr);
                }
            }
            else
            {
                address = PhysicalAddress.None;
                Service.Log.Write(LogSeverity.Error, this, "GetBSSID: Device: {0}, Error 0x{1:x}, returning empty BSSID", deviceName, ret);
            }
        }
        /// <summary>
        /// Returns the current service set identifier (SSID) the wireless port 
        /// is associated with.
        /// <para />
        /// Use this to see if the wireless port is associated with a wireless 
        /// network or which wireless ntwork the port is associated with if that network 
        /// is hidden or closed (not transmitting its SSID). If a wireless
        /// device is not associated with any wireless neworks, this function will
        /// return an empty string.
        /// </summary>
        public void GetSSID(string deviceName, out string ssid)
        {
            ssid = string.Empty;
            // Reads OID 0x7003 into the NDIS 5.1 or 6.0 SSID structure. Status 22 only logs and
            // leaves the empty string, while a payload shorter than the structure throws.
            uint ndisVersion = GetNDISVersion();
            int outBuffSize;
            if (ndisVersion == 0x05010000)
            {
                outBuffSize = Marshal.SizeOf(typeof(NDIS51.NDIS_802_11_SSID));
            }
            else
            {
                outBuffSize = Marshal.SizeOf(typeof(NDIS60.DOT11_SSID));
            }

            byte[] ssidBuffer;
            int ret = GetAdapterOID(deviceName, 0x7003, outBuffSize, out ssidBuffer);
            if (ret == 0)
            {
                if ((ssidBuffer == null) || (ssidBuffer.Length < outBuffSize))
                {
                    throw new WiFiException("GetSSID", string.Format("Invalid return size: {0}, Device: {1}", (ssidBuffer == null) ? 0 : ssidBuffer.Length, deviceName));
                }
                byte[] buffer = null;
                int len = 0;
                if (ndisVersion == 0x05010000)
                {
                    NDIS51.NDIS_802_11_SSID ssidStruct = (NDIS51.NDIS_802_11_SSID)Conversion.RawDataToObject(ssidBuffer, typeof(NDIS51.NDIS_802_11_SSID));
                    buffer = ssidStruct.Ssid;
                    len = (int)ssidStruct.SsidLength;
                }
                else
                {
                    NDIS60.DOT11_SSID ssidStruct = (NDIS60.DOT11_SSID)Conversion.RawDataToObject(ssidBuffer, typeof(NDIS60.DOT11_SSID));
                    buffer = ssidStruct.ucSSID;
                    len = (int)ssidStruct.uSSIDLength;
                }
                // The length field bounds the decode: a length of 4 over the bytes of "home"
                // followed by padding gives "home".
                StringBuilder sb = new StringBuilder();
                // Note: there could have been been a length after the Ssid, so we have to check for that
                // and this indicates the end of the SSID.
                for (int i = 0; i < len; i++)
                {
                    if (buffer[i] == 0)
                    {
                        break;
                    }
                    sb.Append(Encoding.ASCII.GetChars(buffer, i, 1)[0]);
                }
                ssid = sb.ToString();
            }
            else
            {
                Service.Log.Write(LogSeverity.Error, this, "GetSSID: Device: {0}, Error 0x{1:x}, returning empty SSID", deviceName, ret);
            }
        }

        public void GetInfrastructureMode(string deviceName, out InfrastructureMode mode)
        {
            // Reads OID 0x700C as a four-byte int whose meaning depends on the NDIS version. 1
            // means infrastructure in both, but 2 means any under 5.1 and independent under 6.0,
            // and 0 is independent only under 5.1. Status 22 leaves unknown.
            int buffSz = Marshal.SizeOf(typeof(int));
            byte[] buffer;
            uint ndisVersion = GetNDISVersion();
            mode = InfrastructureMode.unknown;
            int ret = GetAdapterOID(deviceName, 0x700C, buffSz, out buffer);
            if (ret == 0)
            {
                if ((buffer == null) || (buffer.Length < buffSz))
                {
                    throw new WiFiException("GetInfrastructureMode", string.Format("Invalid return size: {0}, Device: {1}", (buffer == null) ? 0 : buffer.Length, deviceName));
                }
                int val = (int)Conversion.RawDataToObject(buffer, typeof(int));
                if (ndisVersion == 0x05010000)
                {
                    switch (val)
                    {
                        case 0: // IBSS
                            mode = InfrastructureMode.independent;
                            break;
                        case 1: // infrastructure
                            mode = InfrastructureMode.infrastructure;
                            break;
                        case 2: // auto unknown
                            mode = InfrastructureMode.any;
                            break;
                        default:
                            mode = InfrastructureMode.unknown;
                            break;
                    }
                }
                else
                {
                    switch (val)
                    {
                        case 3: // dot11_BSS_type_any
                            mode = InfrastructureMode.any;
                            break;
                        case 2: // dot11_BSS_type_independent
                            mode = InfrastructureMode.independent;
                            break;
                        case 1: // dot11_BSS_type_infrastructure
                            mode = InfrastructureMode.infrastructure;
                            break;
                        default:
                            mode = InfrastructureMode.unknown;
                            break;
                    }
                }
            }
            else
            {
                Service.Log.Write(LogSeverity.Error, this, "GetInfrastructureMode: Device: {0} Error 0x{1:x}, returning unknown", deviceName, ret);
            }
        }

        public void FilteredAPList(string deviceName, APReader apReader)
        {
            // Reads OID 0x700A with 4096 bytes of initial room, and GetAdapterOID enlarges the
            // buffer on 234. The OID payload has no IOCTL header in front, so the reader starts at
            // offset 0, unlike UnfilteredAPList.
            uint ndisVersion = GetNDISVersion();
            int inBuffSize = 4096;
            byte[] buffer;
            int ret = GetAdapterOID(deviceName, 0x700A, inBuffSize, out buffer);
            if (ret == 0)
            {
                // On status 0, GetAdapterOID always supplies a non-null buffer, so only an empty
                // payload skips the reader.
                if (buffer.Length != 0)
                {
                    ret = apReader(ndisVersion, buffer, 0);
                    if (ret != 0)
                    {
                        throw new WiFiException("FilteredAPList.apReader", ret);
                    }
                }
            }
            else
            {
                Service.Log.Write(LogSeverity.Error, this, "FilteredAPList: Device: {0}, Error 0x{1:x}", deviceName, ret);
            }
        }
        /// <summary>
        /// Always true here.
        /// </summary>
        public bool HasFilteredApList
        {
            get { return true; }
        }

        /// <summary>
        /// Same helper arrangement as the unfiltered variant: entries are appended straight into
        /// infoList.
        /// </summary>
        public void FilteredAPList(string deviceName, out List<BSSIDInfo> infoList)
        {
            infoList = new List<BSSIDInfo>();
            APReaderHelper helper = new APReaderHelper(this);

            helper.m_list = infoList;
            FilteredAPList(deviceName, new APReader(helper.apReader));
        }

        /// <summary>
        /// NOTES - this told PRIV.sys if there were any authentication issues
        /// to only allow EAP packets...
        /// </summary>
        public int GetExtSTACapability(string deviceName, out EXTSTA_CAPABILITY capability)
        {
            // Works only under NDIS 6.0; any other version returns 50 without sending a request. A
            // WiFiException from the query becomes its error code, so failures come back as a
            // return value with capability null. Status 22 also leaves capability null and is
            // returned.
            int ret = 0;
            capability = null;
            try
            {
                if (GetNDISVersion() == 0x06000000)
                {
                    NDIS60.DOT11_EXTSTA_CAPABILITY ioctlCapability;

                    int outBuffSize = Marshal.SizeOf(typeof(NDIS60.DOT11_EXTSTA_CAPABILITY));
                    byte[] buffer;
                    ret = GetAdapterOID(deviceName, 0x7100, outBuffSize, out buffer);
                    if (ret == 0)
                    {
                        if ((buffer == null) || (buffer.Length < outBuffSize))
                        {
                            throw new WiFiException("GetExtCapability", string.Format("Invalid return size: {0}, Device: {1}", (buffer == null) ? 0 : buffer.Length, deviceName));
                        }
                        ioctlCapability = (NDIS60.DOT11_EXTSTA_CAPABILITY)Conversion.RawDataToObject(buffer, typeof(NDIS60.DOT11_EXTSTA_CAPABILITY));

                        capability = new EXTSTA_CAPABILITY();
                        capability.uDefaultKeyTableSize = ioctlCapability.uDefaultKeyTableSize;
                        capability.uDesiredBSSIDListSize = ioctlCapability.uDesiredBSSIDListSize;
                        capability.uDesiredSSIDListSize = ioctlCapability.uDesiredSSIDListSize;
                        capability.uExcludedMacAddressListSize = ioctlCapability.uExcludedMacAddressListSize;
                        capability.uKeyMappingTableSize = ioctlCapability.uKeyMappingTableSize;
                        capability.uMaxNumPerSTADefaultKeyTables = ioctlCapability.uMaxNumPerSTADefaultKeyTables;
                        capability.uPMKIDCacheSize = ioctlCapability.uPMKIDCacheSize;
                        capability.uPrivacyExemptionListSize = ioctlCapability.uPrivacyExemptionListSize;
                        capability.uScanSSIDListSize = ioctlCapability.uScanSSIDListSize;
                        capability.uWEPKeyValueMaxLength = ioctlCapability.uWEPKeyValueMaxLength;

                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Error, this, "GetExtCapability: Device: {0}, Error 0x{1:x}, returning empty struct", deviceName, ret);
                    }
                }
                else
                {
                    // we need the newer NDIS version
                    ret = 50;
                }
            }
            catch (WiFiException e)
            {
                ret = e.ErrorCode;
            }
            return ret;
        }
        /// <summary>
        /// To exclude a set of devices from access
        /// The AP devices from which the STA is excluded. 
        /// The STA can not automatically associate with any of the excluded APs, 
        /// and is restricted from manual attempts to associate with them
        /// </summary>
        public int SetExcludedMacAddresses(string deviceName, List<PhysicalAddress> macList)
        {
            // Returns 50 unless the NDIS version is 6.0. The list is cut to the adapter's
            // uExcludedMacAddressListSize, so a capacity of 4 with 10 addresses sends the first 4.
            // The block is the list header plus one MAC structure per address, raised to
            // MIN_EXCLUDE_STRUCT_SIZE when smaller, so an empty list still sends a zeroed minimum
            // block with no entries. Errors, WiFiException included, come back as the return
            // value.
            int ret = 50;
            if (GetNDISVersion() != 0x06000000)
            {
                // we need the newer NDIS version
                return ret;
            }
            EXTSTA_CAPABILITY capability;
            int sizeOfOne = Marshal.SizeOf(typeof(NDIS60.DOT11_MAC_ADDRESS));
            int headerSize = Marshal.SizeOf(typeof(NDIS60.DOT11_MAC_ADDRESS_LIST));
            try
            {
                ret = GetExtSTACapability(deviceName, out capability);
                if (ret != 0)
                {
                    return ret;
                }
                // Any failure to read the capability returns early, so the cap below always comes
                // from a successful read.
                int num = (int)capability.uExcludedMacAddressListSize;
                if (num > macList.Count)
                {
                    num = macList.Count;
                }

                // the size of uMacAddrs should be at least 20 bytes
                int structSize = headerSize + (num * sizeOfOne);

                // on newer devices this could go to zero,
                // so we set the minimum to MIN_EXCLUDE_STRUCT_SIZE
                if (structSize < MIN_EXCLUDE_STRUCT_SIZE)
                {
                    structSize = MIN_EXCLUDE_STRUCT_SIZE;
                }
                

                using (UnmanagedMemory memory = new UnmanagedMemory(structSize))
                {
                    // Zeroing first makes the padding up to the minimum size, and any unused tail,
                    // read as zero.
                    memory.ZeroMemory();
                    NDIS60.DOT11_MAC_ADDRESS_LIST fullStruct = new NDIS60.DOT11_MAC_ADDRESS_LIST();
                    // Type and Revision fill the object header; Size is fixed below whatever the
                    // entry count.
                    fullStruct.Header.Type = 0x80;
                    fullStruct.Header.Revision = 1;
                    // OS requirements, it must be at least 20 bytes
                    fullStruct.Header.Size = (ushort)MIN_EXCLUDE_STRUCT_SIZE;
                    fullStruct.uNumOfEntries = (uint)num;
                    fullStruct.uTotalNumOfEntries = (uint)num;
                    int offset = 0;
                    memory.CopyObject(fullStruct, offset);
                    offset += headerSize;
                    for (int i = 0; i < num; i++)
                    {
                        NDIS60.DOT11_MAC_ADDRESS macStruct = new NDIS60.DOT11_MAC_ADDRESS();
                        macStruct.addr = macList[i].GetAddressBytes();
                        memory.CopyObject(macStruct, offset);
                        // Six bytes per entry, matching the DOT11_MAC_ADDRESS size; addresses are
                        // taken in list order.
                        offset += 6;

                    }
                    ret = SetAdapterOID(deviceName, 0x7106, memory, structSize);
                }
            }
            catch (WiFiException e)
            {
                ret = e.ErrorCode;
            }
            return ret;
        }
        /// <summary>
        /// Reads the list of excluded access point addresses.
        /// </summary>
        public int GetExcludedMacAddresses(string deviceName, out List<PhysicalAddress> macList)
        {
            // Returns 50 unless the NDIS version is 6.0. Reads OID 0x7105 with 2048 bytes of
            // initial room and decodes uNumOfEntries addresses that follow the list header. A
            // payload no larger than the header gives an empty list. The status is returned, so 22
            // also yields an empty list.
            macList = new List<PhysicalAddress>();
            if (GetNDISVersion() != 0x06000000)
            {
                // we need the newer NDIS version
                return 50;
            }
            int result;
            int itemSize = Marshal.SizeOf(typeof(NDIS60.DOT11_MAC_ADDRESS));
            int headerSize = Marshal.SizeOf(typeof(NDIS60.DOT11_MAC_ADDRESS_LIST));
            int buffSize = 2048;
            byte[] buffer;
            result = GetAdapterOID(deviceName, 0x7105, buffSize, out buffer);
            if ((result == 0) && (buffer.Length > headerSize))
            {
                NDIS60.DOT11_MAC_ADDRESS_LIST macList60 = (NDIS60.DOT11_MAC_ADDRESS_LIST)Conversion.RawDataToObject(buffer, typeof(NDIS60.DOT11_MAC_ADDRESS_LIST));
                int offset = headerSize;
                for (int i = 0; i < macList60.uNumOfEntries; i++)
                {
                    byte[] onebuffer = new byte[itemSize];
                    for (int j = 0; j < itemSize; j++)
                    {
                        onebuffer[j] = buffer[offset++];
                    }
                    PhysicalAddress pa = new PhysicalAddress(onebuffer);
                    macList.Add(pa);
                }
            }
            return result;
        }

        #endregion
        #endregion

        #region fileList
        static public List<string> FileList
        {
            get
            {
                List<string> list = new List<string>();

                // Only Windows 8 and later list the driver binary; earlier editions get an empty
                // list.
                if ((int)OS.Edition >= (int)PlatformEdition.Windows8)
                {
                    list.Add(NDIS60_DRIVER_NAME + ".sys");
                }
                return list;
            }
        }

        static public int GroupTag
        {
            get
            {
                return 0x0306;
            }
        }

        static public List<string> DefenseResourceFiles
        {
            get
            {
                List<string> list = new List<string>();
                // Editions newer than Windows 7 add one resource name; older editions get an empty
                // list.
                if ((int)OS.Edition > (int)PlatformEdition.Windows7)
                {
                    list.Add("RWSWiFi_xml");
                }
                return list;
            }
        }
        #endregion
        #region Static driver manager calls
        /// <summary>
        /// Static to see if anyone has registered the filter
        /// as a driver
        /// </summary>
        static public bool InUse
        {
            get
            {
                // True when Driver reports at least one registered Driver object for DeviceName;
                // LogInUseDrivers lists the same objects.
                if (Driver.DriverCount(DeviceName) == 0)
                {
                    return false;
                }
                return true;
            }
        }

        static public void LogInUseDrivers()
        {
            foreach (Driver driver in Driver.DriverList(DeviceName))
            {
                Service.Log.Write(LogSeverity.Failure, LogCat.Driver, "Driver: {0} - {1}", driver.Name, driver.UserDescription);
            }
        }
        /// <summary>
        /// This is a check to see if CM has set a driver that it needs cleanup
        /// (uninstall/install before it's useful
        /// </summary>
        static public bool DriverNeedsCleanup
        {
            get
            {
                return Driver.IsPartialInstall(LogCat.Driver, "DriverNeedsCleanup", DetermineDriverName);
            }
        }

        static public bool IsInstalled
        {
            get
            {
                return Driver.IsServiceInstalled(LogCat.Driver, "IsInstalled", DetermineDriverName);
            }
        }

        static public bool IsLoaded
        {
            get
            {
                bool loaded = false;
                // A failed status query reports false, the same as a driver that is not running.
                if (Driver.IsDriverRunning(LogCat.Driver, DetermineDriverName, out loaded) == 0)
                {
                    return loaded;
                }
                return false;
            }
        }

        /// <summary>
        /// This routine does double duty. Get the count to see if the driver is valid,
        /// and resets our State (this means that if our state was IsDisabled, and a wakeup call was made, things
        /// are functioning for our purposes)
        /// We call an IOCTL and see if we're busy.
        /// </summary>
        static public int IsBusy
        {
            // Uses a fresh instance with no busy callback, and IsBusyCheck sends a single request
            // without retrying, so this returns quickly with the raw status. Both 0 and 170 set
            // IsResponding, because a busy answer still shows the driver is reachable. A
            // WiFiException, such as 13 for a missing GUID, becomes the return value and clears
            // the flag.
            get
            {
                int lastError;
                using (WiFiDriver driver = new WiFiDriver(null, "Is Busy"))
                {
                    try
                    {
                        lastError = driver.IsBusyCheck();
                    }
                    catch (WiFiException e)
                    {
                        lastError = e.ErrorCode;
                    }

                    if ((lastError == 0) || (lastError == 170)) // no error, or only busy. At this point
                    {
                        // we know we're insallable, running, etc.
                        IsResponding = true;
                    }
                    else
                    {
                        IsResponding = false;
                    }
                }
                return lastError;
            }
        }

        /// <summary>
        /// Sends messages from the network configuration helper into the driver log during install
        /// and uninstall.
        /// </summary>
        static private void SNetCFGShowMessage(string format, params object[] args)
        {
            Service.Log.Write(LogSeverity.Failure, LogCat.Driver, format, args);
        }

        /// <summary>
        /// Acts only on editions newer than Windows 7: it deletes the registry keys in
        /// NDIS60ControlRegistryKeysToRemove and cleans up the installed network service files for
        /// the INF.
        /// </summary>
        static public void UninstallCleanup()
        {
            if ((int)OS.Edition > (int)PlatformEdition.Windows7)
            {
                Driver.CleanRegistryControlSets(LogCat.Driver, NDIS60ControlRegistryKeysToRemove);
                Driver.CleanupNetworkServiceFiles(LogCat.Driver, "Cleanup DaltalixWiFi", NDIS60_DRIVER_NAME, "zeswifi.inf");
            }
        }


        /// <summary>
        /// On editions newer than Windows 7 the driver name is DaltalixWIFI. The packaged image is
        /// therefore Drivers\DaltalixWIFI.sys.x64, or .x86 on 32-bit, under the executable path, and the
        /// installed copy is system32\drivers\DaltalixWIFI.sys under the Windows path. If either file is
        /// absent the name goes into both lists; if both exist but differ it goes into failedVerify
        /// only. On Windows 7 and earlier nothing is checked and the result is true.
        /// </summary>
        static public bool VerifyFiles(out List<string> filesNotfound, out List<string> failedVerify)
        {
            Service.Log.Write(LogSeverity.Failure, LogCat.Driver, "Verify WIFI Driver Files called");
            filesNotfound = new List<string>();
            failedVerify = new List<string>();

            if ((int)OS.Edition > (int)PlatformEdition.Windows7)
            {
                string executablePath = Path.Combine(Service.Directories.ExecPath, "Drivers");
                string fileToTest;
                string systemDriversPath = Path.Combine(Service.Directories.WindowsPath, "system32\\drivers");
                string fileName;
                string driverName = DetermineDriverName;
                string sysName = Path.ChangeExtension(driverName, "sys");
                fileName = driverName + ".sys";

                if (OS.Is32Bit)
                {
                    fileToTest = sysName + ".x86";
                }
                else
                {
                    fileToTest = sysName + ".x64";
                }
                string execImage = Path.Combine(executablePath, fileToTest);
                string driverFile = Path.Combine(systemDriversPath, fileName);

                if (!File.Exists(execImage) || !File.Exists(driverFile))
                {
                    filesNotfound.Add(driverName);
                    failedVerify.Add(driverName);
                }
                else
                {
                    FileInfo fi1 = new FileInfo(execImage);
                    FileInfo fi2 = new FileInfo(driverFile);
                    // Compared by content rather than by timestamp or size alone.
                    if (!Helper.FilesContentsAreEqual(fi1, fi2))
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
        /// An existing service is removed first; that also sets IsDisabled and clears IsResponding,
        /// and its return code is ignored. Only newer editions install anything, so on Windows 7 or
        /// earlier the result is 0 with nothing installed. A result found in RetryOnErrorList sets
        /// retryOnError, every nonzero result is logged, and the result itself is always returned.
        /// </summary>
        static public int InstallDriver(out bool retryOnError)
        {
            retryOnError = false;
            int result = 0;
            if (IsInstalled)
            {
                Service.Log.Write(LogSeverity.Failure, LogCat.Driver, "InstallDriver: Service is already installed");

                UninstallDriver();
            }

            if ((int)OS.Edition > (int)PlatformEdition.Windows7)
            {
                result = Driver.InstallNetworkService(new csnetcfg.snetcfgDisplay.ShowMessageDelegate(SNetCFGShowMessage), LogCat.Driver, "Install DaltalixWiFi", NDIS60_DRIVER_NAME, "zeswifi.inf", "Novell_DALTALIXWiFi");
                if (RetryOnErrorList.Contains(result))
                {
                    retryOnError = true;
                    Service.Log.Write(LogSeverity.Failure, LogCat.Error, "InstallDriver: error 0x{0:x} was in retry list ", result);
                }
                else if (result != 0)
                {
                    Service.Log.Write(LogSeverity.Failure, LogCat.Error, "InstallDriver: error 0x{0:x} was not in retry list ", result);
                }
            }

            return result;
        }

        /// <summary>
        /// IsDisabled and IsResponding change before any work is done, so they change even when the
        /// uninstall fails. Cleanup runs only after a zero result. On Windows 7 or earlier the
        /// result stays 0 and UninstallCleanup is called, but it does nothing on those editions.
        /// </summary>
        static public int UninstallDriver()
        {
            Service.Log.Write(LogSeverity.Failure, LogCat.Driver, "Uninstall Driver called");
            int result = 0;

            IsDisabled = true;
            IsResponding = false;

            if ((int)OS.Edition > (int)PlatformEdition.Windows7)
            {
                result = Driver.UninstallNetworkService(new csnetcfg.snetcfgDisplay.ShowMessageDelegate(SNetCFGShowMessage), LogCat.Driver, "Uninstall DaltalixWiFi", "Novell_DALTALIXWiFi");
                Service.Log.Write(LogSeverity.Failure, LogCat.Driver, "UninstallDriver: UninstallNetworkService returning: 0x{0:x}", result);
            }
            if (result == 0)
            {
                UninstallCleanup();
            }
            Service.Log.Write(LogSeverity.Failure, LogCat.Driver, "UninstallDriver: returning: 0x{0:x}", result);
            return result;
        }

        /// <summary>
        /// On newer editions the start type is set to system start, and success is then judged from
        /// the cached IsResponding flag, not from a new probe; only a responding driver clears
        /// IsDisabled and turns on EnforceBindingState. On Windows 7 or earlier the service is left
        /// alone, EnforceBindingState is turned off and IsResponding is returned. reboot is always
        /// false.
        /// </summary>
        static public bool EnableDriver(out bool reboot)
        {
            reboot = false;
            bool loaded = false;

            if ((int)OS.Edition > (int)PlatformEdition.Windows7)
            {
                Driver.SetStartType(LogCat.Driver, DetermineDriverName, ServiceControl.SERVICE_START_TYPES.SYSTEM_START);
                loaded = IsResponding;
                if (loaded)
                {
                    EnforceBindingState = true;
                    IsDisabled = false;
                }
            }
            else
            {
                loaded = IsResponding;
                EnforceBindingState = false;
            }
            return loaded;
        }

        /// <summary>
        /// The registry change happens only when setRegistry is true and the edition is newer than
        /// Windows 7, but both flags are set in every case.
        /// </summary>
        static public void DisableDriver(bool setRegistry)
        {
            if (setRegistry && ((int)OS.Edition > (int)PlatformEdition.Windows7))
            {
                Driver.DisableDriver(LogCat.Driver, DetermineDriverName);
            }
            EnforceBindingState = true;
            IsDisabled = true;
        }

        static public void CurrentOEMInfo(out string componentName, out string description, out string infName)
        {
            // Asks Driver for the installed component name, description and INF file of the
            // edition's driver.
            Driver.CurrentOEMInfo(DetermineDriverName, out componentName, out description, out infName);
        }


        static public List<string> OEMInfFiles()
        {
            // Returns what Driver.FindOEMInfFiles finds for the InfMatch pattern.
            return Driver.FindOEMInfFiles(InfMatch);
        }

        static public void RemoveOldOEMInfFiles()
        {
            // Removes the OEM INF files that Driver matches with InfMatch.
            Driver.RemoveOldOEMInfFiles(LogCat.Driver, InfMatch, string.Empty);
        }

        #endregion

    }
}
