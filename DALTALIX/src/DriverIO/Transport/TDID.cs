/*
 * Wraps one kernel filter driver's device interface: each operation fills a fixed-layout input
 * struct, stamps its AUTHENTICATION block through Auth using the GUID read from the service's
 * Parameters registry key, and sends it through Control, which opens the device before every
 * request. Most operations close the device in their finally block, so the next call reopens it.
 * Events come in two phases: RegisterForEvents gives the driver a kernel event handle,
 * WaitForEvent blocks on that handle, and HandleEvents drains queued records through GetEvent into
 * an ITDIReportEvent handler. Static members install, verify, enable, disable and remove the
 * driver without needing an instance.
 */
using System;
using System.Collections.Generic;
using DALTALIX.Interfaces;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;
using DALTALIX.Log;
using DALTALIX.Utils;
using DALTALIX.LowLevel;
using DALTALIX.ServiceControl;
using DALTALIX.DriverIO.Transport;
using DALTALIX.Native.Win32;
using DALTALIX.Primitives;

namespace DALTALIX.DriverIO.Transport {
    /// <summary>
    /// Holds one Driver connection plus the device path, registry key and authentication GUID
    /// resolved in the constructor. It is disposable because it owns the event handle that
    /// RegisterForEvents creates.
    /// </summary>
    public class TDID : IDisposable {
        #region Declarations

        /// <summary>
        /// Serves as the service name, the device name after the \\.\ prefix, the Services registry
        /// key name and the base name of the installed .sys file.
        /// </summary>
        public const string DRIVER_NAME = "DaltalixNetAccess";

        /// <summary>
        /// Cached driver version. uint.MaxValue means it has not been fetched yet, so GetVersion
        /// sends its IOCTL only until one call succeeds.
        /// </summary>
        private uint m_version {
            get;
            set;
        }

        private static string m_HKLM_Root = "HKEY_LOCAL_MACHINE";
        private string m_deviceName;
        /// <summary>
        /// Static, yet the constructor assigns it, so every instance writes the same Parameters
        /// path into it.
        /// </summary>
        private static string m_subKey;
        /// <summary>
        /// Full path, such as
        /// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\&lt;DRIVER_NAME&gt;\Parameters,
        /// that the constructor hands to Driver.GetGuidForDriver.
        /// </summary>
        private string m_keyName;
        private string m_description;
        /// <summary>
        /// Shared by all instances through the static InUse property.
        /// </summary>
        private static bool m_inUse = false;

        /// <summary>
        /// Auto-reset event handle created by RegisterForEvents on first use. It stays zero until
        /// then and is closed only by Dispose.
        /// </summary>
        private IntPtr m_hEvent;
        /// <summary>
        /// Authentication GUID loaded once in the constructor. When it is null or empty, Auth
        /// throws, so every authenticated request fails.
        /// </summary>
        private string m_szGuid;
        private Driver m_driver;
        private bool disposed;
        #endregion


        /// <summary>
        /// The constructor only builds names and reads the GUID. It opens no device and creates no
        /// event; the first IOCTL opens the device through Control.
        /// </summary>
        public TDID(string description) {
            m_version = uint.MaxValue;
            m_description = description;
            // The verbatim \\.\ prefix addresses the Win32 device namespace, so the result is the
            // path used to open the driver's device object.
            m_deviceName = @"\\.\" + DRIVER_NAME;
            m_subKey = @"SYSTEM\CurrentControlSet\Services\" + DRIVER_NAME + @"\Parameters";
            m_keyName = m_HKLM_Root + "\\" + m_subKey;
            m_driver = new Driver(m_description, m_deviceName);
            // This runs after m_keyName is built, because the lookup uses that full key path.
            Driver.GetGuidForDriver(m_keyName, ref m_szGuid);
            m_hEvent = IntPtr.Zero;
        }

        #region Dispose Functions

        /// <summary>
        /// The finalizer passes false, so it skips the managed Driver object but still closes the
        /// event handle.
        /// </summary>
        ~TDID() {
            Dispose(false);
        }

        /// <summary>
        /// The disposed flag turns repeated Dispose calls into no-ops, so the handle is closed only
        /// once.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
                    // Release managed IDisposable objects here
                    if (m_driver != null) {
                        m_driver.Dispose();
                        m_driver = null;
                    }
                }
                // Always free unmanaged resources here
                kernel.CloseHandle(m_hEvent);
                // Clearing the field keeps WaitForEvent and RegisterForEvents from using a closed
                // handle value; RegisterForEvents would create a new event.
                m_hEvent = IntPtr.Zero;

                disposed = true;
            }
        }

        /// <summary>
        /// Every IOCTL in this class goes through here. The device is opened first because most
        /// operations closed it at the end of the previous call. The Win32 result code is returned,
        /// not thrown, so each caller decides what counts as failure.
        /// </summary>
        protected int Control(uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned) {
            Open();
            return m_driver.Control(dwIoControlCode, lpInBuffer, nInBufferSize, lpOutBuffer, nOutBufferSize, ref lpBytesReturned);
        }
        #endregion

        #region Static Properties
        /// <summary>
        /// Lists the file name as installed under system32\drivers, not the architecture-specific
        /// package names.
        /// </summary>
        public List<string> FileList {
            get { return new List<string>() { "DaltalixNetAccess.sys" }; }
        }

        // Group tag of traffic from the plugin
        public int GroupTag {
            get {
                return 775;
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Suppressing finalization after the full dispose stops the finalizer from running
        /// Dispose(false) a second time.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion


        #region Driver Operations

        /// <summary>
        /// Success sets the static InUse flag. Its setter ignores false, so the flag stays set for
        /// the process even after Close.
        /// </summary>
        public void Open() {
            if (m_driver.Open(m_deviceName)) {
                InUse = true;
            }
        }

        public void Close() {
            m_driver.Close();
        }

        /// <summary>
        /// Every public IOCTL method pairs this with CompleteIOCtl in a finally block. Driver
        /// records the operation name so the completion log line can repeat it.
        /// </summary>
        private void StartIOCtl(string curIOCtl) {
            Service.Log.Write(DALTALIX.Log.LogSeverity.Debug, Log.LogCat.TDIDriver, "Starting: {0} - {1}", curIOCtl, m_description);
            m_driver.StartIOCtl(curIOCtl);
        }

        private void CompleteIOCtl() {
            Service.Log.Write(DALTALIX.Log.LogSeverity.Debug, Log.LogCat.TDIDriver, "Complete: {0} : {1}", m_driver.CurIOCtl, m_description);
            m_driver.CompleteIOCtl();
        }

        /// <summary>
        /// Probes the driver by fetching its version. Only a TDIException counts as not running;
        /// other exceptions propagate. After one successful fetch the cached version makes this
        /// return true without contacting the driver.
        /// </summary>
        public bool IsRunning {
            get {
                try {
                    GetVersion();
                }
                catch (TDIException) {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Signs the struct's payload and writes the result into the caller's Authentication field
        /// through the ref parameter. The payload span is the marshaled size minus the
        /// AUTHENTICATION size; a 40-byte struct with a 16-byte block covers 24 bytes. The payload
        /// fields must therefore be set before this call, and StructureToPtr must run after it, or
        /// the buffer sent carries an empty or stale signature.
        /// </summary>
        private void Auth(object ioctl, Type ioctlType, ref AUTHENTICATION auth) {
            int distanceToLocation = Marshal.SizeOf(ioctlType) - Marshal.SizeOf(typeof(AUTHENTICATION));
            byte[] dataIn = new byte[distanceToLocation];
            // The ioctl object is a boxed copy made at the call, so the bytes hashed are those of
            // the fields as they were when Auth was called.
            Conversion.UnManagedToBytes(ioctl, ioctlType, Marshal.SizeOf(typeof(AUTHENTICATION)), (Marshal.SizeOf(ioctlType) - Marshal.SizeOf(typeof(AUTHENTICATION))), dataIn);
            if (!string.IsNullOrEmpty(m_szGuid)) {
                Driver.Auth(m_szGuid, dataIn, 0, distanceToLocation, Driver.SUGGESTED_WAIT_TIME, ref auth);
            }
            else {
                // A missing GUID raises TDIException, so IsRunning reports false when the registry
                // lacks it.
                throw new TDIException("Auth", "GUID not found");
            }
        }

        /// <summary>
        /// Fetches the version once and caches it in m_version. If the IOCTL fails, the exception
        /// leaves m_version at uint.MaxValue, so the next call tries again.
        /// </summary>
        public uint GetVersion() {
            if (m_version == uint.MaxValue) {
                IntPtr inBuffer = IntPtr.Zero;
                IntPtr outBuffer = IntPtr.Zero;
                uint driverVersion = uint.MaxValue;

                StartIOCtl("GetVersion");

                try {
                    IOCTL.INPUT_GET_VERSION inQuery = new IOCTL.INPUT_GET_VERSION();
                    IOCTL.OUTPUT_GET_VERSION outQuery = new IOCTL.OUTPUT_GET_VERSION();
                    int inBufferSz = Marshal.SizeOf(inQuery);
                    int outBufferSz = Marshal.SizeOf(outQuery);

                    // The input is signed before it is marshaled to unmanaged memory, so the
                    // buffer sent carries the filled Authentication field.
                    Auth(inQuery, inQuery.GetType(), ref inQuery.Authentication);

                    inBuffer = Marshal.AllocHGlobal(inBufferSz);
                    Marshal.StructureToPtr(inQuery, inBuffer, false);

                    outBuffer = Marshal.AllocHGlobal(outBufferSz);

                    int numBytesReturned = 0;
                    int retVal = this.Control(IOCTL.GET_VERSION, inBuffer, inBufferSz, outBuffer, outBufferSz, ref numBytesReturned);
                    if (retVal != (int)Win32ErrorCode.ERROR_SUCCESS) {
                        throw new TDIException("GetVersion.DeviceIOControl", retVal);
                    }
                    else {
                        IOCTL.OUTPUT_GET_VERSION outPut = (IOCTL.OUTPUT_GET_VERSION)Marshal.PtrToStructure(outBuffer, typeof(IOCTL.OUTPUT_GET_VERSION));
                        driverVersion = (uint)outPut.DriverVersion;
                    }
                }
                finally {
                    Marshal.FreeHGlobal(inBuffer);
                    Marshal.FreeHGlobal(outBuffer);
                    // The device is closed before CompleteIOCtl so that every version probe,
                    // including those made by IsRunning, leaves no open device.
                    m_driver.Close();
                    CompleteIOCtl();
                }
                m_version = driverVersion;
            }
            return m_version;
        }

        /// <summary>
        /// Reads one queued event and dispatches it to the handler. Returns false when the driver
        /// reports ERROR_NOT_FOUND, meaning nothing is queued, and true after a record was handed
        /// on. The device is not closed here; HandleEvents closes it once after its whole batch.
        /// </summary>
        public bool GetEvent(ITDIReportEvent handler) {
            StartIOCtl("GetEvent");

            IOCTL.INPUT_GET_EVENT inQuery = new IOCTL.INPUT_GET_EVENT();
            IOCTL.OUTPUT_GET_EVENT outQuery = new IOCTL.OUTPUT_GET_EVENT();
            int inBufferSz = Marshal.SizeOf(typeof(IOCTL.INPUT_GET_EVENT));
            int maxReportEventSize = IOCTL.MaxReportEventSize();
            // The output must hold the header plus the largest possible record. If
            // MaxReportEventSize returned 600 and the header were 8 bytes, the buffer would be 608
            // bytes.
            int outputBufferSize = maxReportEventSize + Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_EVENT));
            byte[] OutputHeader = new byte[Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_EVENT))];
            byte[] OutputData = new byte[maxReportEventSize];
            bool queryDispatched = true;

            // Tells the driver how large the output buffer is. It is set before Auth because the
            // signature covers this field.
            inQuery.BuffereSize = outputBufferSize;

            Auth(inQuery, typeof(IOCTL.INPUT_GET_EVENT), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            IntPtr outBuffer = IntPtr.Zero;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);

                int numBytesReturned = 0;

                outBuffer = Marshal.AllocHGlobal(outputBufferSize);
                int retVal = this.Control(IOCTL.GET_EVENT, Buffer, inBufferSz, outBuffer, outputBufferSize, ref numBytesReturned);
                // Returning inside the try still runs the finally block, so the buffers are freed
                // and the IOCTL is logged as complete.
                if (retVal == (int)Win32ErrorCode.ERROR_NOT_FOUND) {
                    queryDispatched = false;
                    return queryDispatched;
                }
                else if (retVal != (int)Win32ErrorCode.ERROR_SUCCESS) {
                    throw new TDIException("GetEvent.DeviceIOControl", retVal);
                }
                else {
                    // Splits the reply into the fixed header and the variable body. The body
                    // length is numBytesReturned minus the header size; a 208-byte reply with an
                    // 8-byte header leaves 200 body bytes.
                    Conversion.IntPtrToBytes(outBuffer, numBytesReturned, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_EVENT)), OutputHeader);
                    Conversion.IntPtrToBytes(outBuffer, numBytesReturned, Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_EVENT)),
                                                                        (numBytesReturned - Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_EVENT))),
                                                                        OutputData);
                    outQuery = (IOCTL.OUTPUT_GET_EVENT)Conversion.RawDataToObject(OutputHeader, typeof(IOCTL.OUTPUT_GET_EVENT));
                    uint EventType = outQuery.EventType;
                    // Type 1 is a query and hands the handler the record's DriverContext, the kind
                    // of value SendResponse sends back with a status. Types 2, 4 and 8 share the
                    // NETWORK_ACCESS_REPORT_EVENT layout and differ only in the handler method
                    // they call. Type 16 has no payload. Any other type goes to Unknown with its
                    // body length and raw bytes.
                    switch (EventType) {
                        case 1: {
                                IOCTL.QUERY_ACCESS_EVENT record = (IOCTL.QUERY_ACCESS_EVENT)Conversion.RawDataToObject(OutputData, typeof(IOCTL.QUERY_ACCESS_EVENT));
                                handler.Query(record.ClientContext, record.GroupTag, record.ProcessId, record.ApplicationName, record.DriverContext);
                            }
                            break;
                        case 2: {
                                IOCTL.NETWORK_ACCESS_REPORT_EVENT record = (IOCTL.NETWORK_ACCESS_REPORT_EVENT)Conversion.RawDataToObject(OutputData, typeof(IOCTL.NETWORK_ACCESS_REPORT_EVENT));
                                handler.NetworkAccessReport(record.ClientContext, record.GroupTag, record.ProcessId, record.ApplicationName, record.ActionTaken, record.TimesAccessed, record.FirstAccessTime, record.LastAccessTime);
                            }
                            break;
                        case 4: {
                                IOCTL.NETWORK_ACCESS_REPORT_EVENT record = (IOCTL.NETWORK_ACCESS_REPORT_EVENT)Conversion.RawDataToObject(OutputData, typeof(IOCTL.NETWORK_ACCESS_REPORT_EVENT));
                                handler.QueryAccessReport(record.ClientContext, record.GroupTag, record.ProcessId, record.ApplicationName, record.ActionTaken, record.TimesAccessed, record.FirstAccessTime, record.LastAccessTime);
                            }
                            break;
                        case 8: {
                                IOCTL.NETWORK_ACCESS_REPORT_EVENT record = (IOCTL.NETWORK_ACCESS_REPORT_EVENT)Conversion.RawDataToObject(OutputData, typeof(IOCTL.NETWORK_ACCESS_REPORT_EVENT));
                                handler.ProcessTerminated(record.ClientContext, record.GroupTag, record.ProcessId, record.ApplicationName, record.ActionTaken, record.TimesAccessed, record.FirstAccessTime, record.LastAccessTime);
                            }
                            break;
                        case 16:
                            handler.TimeOutReport();
                            break;
                        default:
                            handler.Unknown(outQuery.EventType, numBytesReturned - Marshal.SizeOf(typeof(IOCTL.OUTPUT_GET_EVENT)), OutputData);
                            break;
                    }
                }
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                Marshal.FreeHGlobal(outBuffer);
                CompleteIOCtl();
            }
            return queryDispatched;
        }

        /// <summary>
        /// Needs RegisterForEvents first, since m_hEvent is zero until then. A signaled wait
        /// returns WAIT_OBJECT_0, which is 0 like ERROR_SUCCESS. A timeout, an abandoned wait or a
        /// failure returns false. The wait is not alertable, so queued APCs do not end it early.
        /// </summary>
        public bool WaitForEvent(int timeout) {
            int retVal = kernel.WaitForSingleObjectEx(m_hEvent, timeout, false);
            if (retVal == (int)Win32ErrorCode.ERROR_SUCCESS) {
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Counts GetEvent calls, including the final call that found nothing. With maxEvents 10
        /// and three queued events there are four calls and the log shows 4. Because the check runs
        /// after the increment, maxEvents of 0 or 1 still makes exactly one call. The device stays
        /// open between calls and is closed once at the end.
        /// </summary>
        public void HandleEvents(ITDIReportEvent handler, int maxEvents) {
            Service.Log.Write(LogSeverity.Info, LogCat.TDIDriver, "HandleEvents({0})", m_description);
            bool queryDispatched = true;
            int numEvents = 0;
            while (queryDispatched) {
                queryDispatched = GetEvent(handler);
                numEvents++;
                if (numEvents >= maxEvents) {
                    break;
                }
            }
            Service.Log.Write(LogSeverity.Info, LogCat.TDIDriver, "HandleEvents({0}): {1} events", m_description, numEvents);
            m_driver.Close();
        }

        /// <summary>
        /// Answers a query event. Status and DriverContext are assigned before Auth so the
        /// signature covers them. There is no output buffer, and any code other than success
        /// throws.
        /// </summary>
        public void SendResponse(IntPtr driverContext, uint status) {
            StartIOCtl("SendResponse");
            IOCTL.INPUT_APPLICATION_ACCESS_CONTROL inQuery = new IOCTL.INPUT_APPLICATION_ACCESS_CONTROL();
            int inBufferSz = Marshal.SizeOf(inQuery.GetType());

            IntPtr Buffer = IntPtr.Zero;
            try {
                int AuthSize = Marshal.SizeOf(typeof(AUTHENTICATION));
                inQuery.Status = status;
                inQuery.DriverContext = driverContext;
                Auth(inQuery, typeof(IOCTL.INPUT_APPLICATION_ACCESS_CONTROL), ref inQuery.Authentication);
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);
                int numBytesReturned = 0;
                int retVal = this.Control(IOCTL.APPLICATION_ACCESS_CONTROL, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
                if (retVal != (int)Win32ErrorCode.ERROR_SUCCESS) {
                    throw new TDIException("SendResponse.DeviceIOControl", retVal);
                }
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                m_driver.Close();
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Creates the event once as auto-reset and initially unsignaled, then reuses it on later
        /// registrations. Its handle value is passed to the driver in the signed input. The outer
        /// try makes CompleteIOCtl run even when CreateEvent fails.
        /// </summary>
        public void RegisterForEvents() {
            try {
                StartIOCtl("RegisterForEvents");
                if (m_hEvent == IntPtr.Zero) {
                    m_hEvent = kernel.CreateEvent(IntPtr.Zero, false, false, null);
                    if (m_hEvent == IntPtr.Zero) {
                        throw new TDIException("RegisterForEvents.CreateEvent", Marshal.GetLastWin32Error());
                    }
                }
                IOCTL.INPUT_REGISTER_EVENT inQuery = new IOCTL.INPUT_REGISTER_EVENT();
                int inBufferSz = Marshal.SizeOf(typeof(IOCTL.INPUT_REGISTER_EVENT));
                inQuery.hEventHandle = m_hEvent;

                Auth(inQuery, typeof(IOCTL.INPUT_REGISTER_EVENT), ref inQuery.Authentication);
                IntPtr Buffer = IntPtr.Zero;
                try {
                    Buffer = Marshal.AllocHGlobal(inBufferSz);
                    Marshal.StructureToPtr(inQuery, Buffer, false);

                    int numBytesReturned = 0;
                    int retVal = this.Control(IOCTL.REGISTER_EVENT, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
                    if (retVal != (int)Win32ErrorCode.ERROR_SUCCESS) {
                        throw new TDIException("RegisterForEvents.DeviceIOControl", retVal);
                    }
                }
                finally {
                    Marshal.FreeHGlobal(Buffer);
                    m_driver.Close();
                }
            }
            finally {
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Sends the same handle value that was registered. The handle itself stays open until
        /// Dispose, so a later RegisterForEvents can register it again.
        /// </summary>
        public void DeRegisterForEvents() {
            StartIOCtl("DeRegisterForEvents");
            IOCTL.INPUT_DEREGISTER_EVENT inQuery = new IOCTL.INPUT_DEREGISTER_EVENT();
            int inBufferSz = Marshal.SizeOf(typeof(IOCTL.INPUT_DEREGISTER_EVENT));
            inQuery.hEventHandle = m_hEvent;

            Auth(inQuery, typeof(IOCTL.INPUT_DEREGISTER_EVENT), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);

                int numBytesReturned = 0;
                int retVal = this.Control(IOCTL.DEREGISTER_EVENT, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
                if (retVal != (int)Win32ErrorCode.ERROR_SUCCESS) {
                    throw new TDIException("DeRegisterForEvents.DeviceIOControl", retVal);
                }
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                m_driver.Close();
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// The mask is written before Auth so it is covered by the signature. A non-success result
        /// throws.
        /// </summary>
        public void SetEventMask(uint mask) {
            StartIOCtl("SetEventMask");
            IOCTL.INPUT_SET_SEND_EVENTS inQuery = new IOCTL.INPUT_SET_SEND_EVENTS();
            int inBufferSz = Marshal.SizeOf(typeof(IOCTL.INPUT_SET_SEND_EVENTS));
            inQuery.EventsMask = mask;

            Auth(inQuery, typeof(IOCTL.INPUT_SET_SEND_EVENTS), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);

                int numBytesReturned = 0;
                int retVal = this.Control(IOCTL.SET_EVENTS_MASK, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
                if (retVal != (int)Win32ErrorCode.ERROR_SUCCESS) {
                    throw new TDIException("SetEventMask.DeviceIOControl", retVal);
                }
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                m_driver.Close();
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Unlike the void operations, this method and the four list and timeout setters below
        /// return the raw Win32 code instead of throwing on failure, so callers must compare it
        /// with ERROR_SUCCESS. Exceptions from Auth or Control still propagate after the finally
        /// block runs.
        /// </summary>
        public int SetDefaultAccess(uint defaultAccess) {
            StartIOCtl("SetDefaultAccess");
            IOCTL.INPUT_SET_DEFAULT_NETWORK_ACCESS inQuery = new IOCTL.INPUT_SET_DEFAULT_NETWORK_ACCESS();
            int inBufferSz = Marshal.SizeOf(inQuery.GetType());
            inQuery.ApplicationAccess = defaultAccess;

            Auth(inQuery, inQuery.GetType(), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            int retVal;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);

                int numBytesReturned = 0;
                retVal = this.Control(IOCTL.SET_DEFAULT_NETWORK_ACCESS, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                m_driver.Close();
                CompleteIOCtl();
            }
            return retVal;
        }

        /// <summary>
        /// Same request pattern as SetDefaultAccess, carrying the timeout value in the signed
        /// input.
        /// </summary>
        public int SetIRPTimeout(uint irpTimeout) {
            StartIOCtl("SetIRPTimeout");
            IOCTL.INPUT_SET_IRP_TIMOUT_TIME inQuery = new IOCTL.INPUT_SET_IRP_TIMOUT_TIME();
            int inBufferSz = Marshal.SizeOf(inQuery.GetType());
            inQuery.TimeOutSetting = irpTimeout;

            Auth(inQuery, inQuery.GetType(), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            int retVal;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);

                int numBytesReturned = 0;
                retVal = this.Control(IOCTL.SET_IRP_TIMOUT_TIME, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                m_driver.Close();
                CompleteIOCtl();
            }
            return retVal;
        }

        /// <summary>
        /// Asks the driver to drop the list entries for one group tag and returns the raw result
        /// code.
        /// </summary>
        public int ClearAccessList(uint groupTag) {
            StartIOCtl("Clear Access List");
            IOCTL.INPUT_CLEAR_APPLICATION_LIST inQuery = new IOCTL.INPUT_CLEAR_APPLICATION_LIST();
            int inBufferSz = Marshal.SizeOf(inQuery.GetType());
            inQuery.GroupTag = groupTag;

            Auth(inQuery, inQuery.GetType(), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            int retVal;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);

                int numBytesReturned = 0;
                retVal = this.Control(IOCTL.CLEAR_APPLICATION_LIST, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                m_driver.Close();
                CompleteIOCtl();
            }
            return retVal;
        }

        /// <summary>
        /// The APPLICATION_INFO is copied into the input struct before signing, so it must be
        /// complete before the call.
        /// </summary>
        public int RemoveAccessItem(APPLICATION_INFO appInfo) {
            StartIOCtl("RemoveAccessItem");
            IOCTL.INPUT_REMOVE_APPLICATION_ENTRY inQuery = new IOCTL.INPUT_REMOVE_APPLICATION_ENTRY();
            int inBufferSz = Marshal.SizeOf(inQuery.GetType());
            inQuery.ApplicationInfo = appInfo;

            Auth(inQuery, inQuery.GetType(), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            int retVal;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);

                int numBytesReturned = 0;
                retVal = this.Control(IOCTL.REMOVE_APPLICATION_ENTRY, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                m_driver.Close();
                CompleteIOCtl();
            }
            return retVal;
        }

        /// <summary>
        /// Mirrors RemoveAccessItem with the add IOCTL code and returns the driver's code
        /// unchanged.
        /// </summary>
        public int AddAccessItem(APPLICATION_INFO appInfo) {
            StartIOCtl("AddAccessItem");
            IOCTL.INPUT_ADD_APPLICATION_ENTRY inQuery = new IOCTL.INPUT_ADD_APPLICATION_ENTRY();
            int inBufferSz = Marshal.SizeOf(inQuery.GetType());
            inQuery.ApplicationInfo = appInfo;

            Auth(inQuery, inQuery.GetType(), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            int retVal;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);

                int numBytesReturned = 0;
                retVal = this.Control(IOCTL.ADD_APPLICATION_ENTRY, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                m_driver.Close();
                CompleteIOCtl();
            }
            return retVal;
        }
        /// <summary>
        /// Asks for zero entries while leaving room for the header plus one APPLICATION_INFO, then
        /// reads only TotalEntries from the header. A reply shorter than the header throws
        /// ERROR_INVALID_DATA. NACQuery uses this count to size its own request.
        /// </summary>
        public int NACQueryCount(int groupTag) {
            StartIOCtl("NACQueryCount");
            IOCTL.INPUT_QUERY_APPLICATION_LIST inQuery = new IOCTL.INPUT_QUERY_APPLICATION_LIST();
            IOCTL.OUTPUT_QUERY_APPLICATION_LIST outQuery = new IOCTL.OUTPUT_QUERY_APPLICATION_LIST();
            int inBufferSz = Marshal.SizeOf(inQuery);
            int maxOutputQuery = Marshal.SizeOf(outQuery) + Marshal.SizeOf(typeof(APPLICATION_INFO));
            int totalEntries = 0;
            byte[] OutputHeader = new byte[Marshal.SizeOf(outQuery)];
            inQuery.ReturnMaxEntries = 0;
            inQuery.GroupTag = (uint)groupTag;
            Auth(inQuery, inQuery.GetType(), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            IntPtr outBuffer = IntPtr.Zero;
            int numBytesReturned = 0;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);
                outBuffer = Marshal.AllocHGlobal(maxOutputQuery);
                Control(IOCTL.QUERY_APPLICATION_LIST, Buffer, inBufferSz, outBuffer, maxOutputQuery, ref numBytesReturned);
                if (numBytesReturned < Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_APPLICATION_LIST))) {
                    throw new TDIException("NACQueryCount OutputDiag size", (int)Win32ErrorCode.ERROR_INVALID_DATA);
                }
                Conversion.IntPtrToBytes(outBuffer, numBytesReturned, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_APPLICATION_LIST)), OutputHeader);
                totalEntries = ((IOCTL.OUTPUT_QUERY_APPLICATION_LIST)Conversion.RawDataToObject(OutputHeader, typeof(IOCTL.OUTPUT_QUERY_APPLICATION_LIST))).TotalEntries;
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                Marshal.FreeHGlobal(outBuffer);
                CompleteIOCtl();
            }

            return totalEntries;
        }

        /// <summary>
        /// Fetches the list in two steps: first the count, then exactly that many entries. A count
        /// of zero returns with nacList null, not an empty array. If the list changes between the
        /// two requests, EntriesInBuffer differs from TotalEntries and TDIException is thrown, so
        /// the caller can retry.
        /// </summary>
        public void NACQuery(int groupTag, out APPLICATION_INFO[] nacList) {
            int countOfNACentries = NACQueryCount(groupTag);
            StartIOCtl("NACQuery");
            IOCTL.INPUT_QUERY_APPLICATION_LIST inQuery = new IOCTL.INPUT_QUERY_APPLICATION_LIST();
            IOCTL.OUTPUT_QUERY_APPLICATION_LIST outQuery = new IOCTL.OUTPUT_QUERY_APPLICATION_LIST();
            int inBufferSz = Marshal.SizeOf(typeof(IOCTL.INPUT_QUERY_APPLICATION_LIST));
            int fixedSizeOfAppInfo = Marshal.SizeOf(typeof(APPLICATION_INFO));
            // With 3 entries, a 12-byte header and 520-byte records, the request asks for 12 + 3 ×
            // 520 = 1572 bytes.
            int maxOutputQuery = Marshal.SizeOf(outQuery.GetType()) + (countOfNACentries * fixedSizeOfAppInfo);
            nacList = null;
            if (countOfNACentries == 0) {
                return;
            }

            byte[] OutputHeader = new byte[Marshal.SizeOf(outQuery.GetType())];
            byte[] OutputApps = new byte[countOfNACentries * fixedSizeOfAppInfo];

            inQuery.ReturnMaxEntries = countOfNACentries;
            inQuery.GroupTag = (uint)groupTag;

            Auth(inQuery, inQuery.GetType(), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            IntPtr outBuffer = IntPtr.Zero;
            int numBytesReturned = 0;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);
                outBuffer = Marshal.AllocHGlobal(maxOutputQuery);
                int retVal = this.Control(IOCTL.QUERY_APPLICATION_LIST, Buffer, inBufferSz, outBuffer, maxOutputQuery, ref numBytesReturned);
                if (retVal != (int)Win32ErrorCode.ERROR_SUCCESS) {
                    throw new TDIException("NACQuery.DeviceIOControl", retVal);
                }
                else if (numBytesReturned < Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_APPLICATION_LIST))) {
                    throw new TDIException("NACQuery Ouptut size", (int)Win32ErrorCode.ERROR_INVALID_DATA);
                }
                Conversion.IntPtrToBytes(outBuffer, numBytesReturned, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_APPLICATION_LIST)), OutputHeader);
                outQuery = (IOCTL.OUTPUT_QUERY_APPLICATION_LIST)Conversion.RawDataToObject(OutputHeader, typeof(IOCTL.OUTPUT_QUERY_APPLICATION_LIST));
                // A zero entry count also throws here, because the count request reported a
                // non-empty list.
                if ((outQuery.EntriesInBuffer == 0 || (outQuery.EntriesInBuffer != outQuery.TotalEntries))) {
                    throw new TDIException("NAC Query count changed", (int)Win32ErrorCode.ERROR_INVALID_DATA);
                }

                nacList = new APPLICATION_INFO[outQuery.EntriesInBuffer];

                int offset = Marshal.SizeOf(typeof(IOCTL.OUTPUT_QUERY_APPLICATION_LIST));
                // The loop stops at whichever limit is reached first: the reported entry count or
                // the bytes actually returned. Any slots it leaves unfilled keep their default
                // APPLICATION_INFO values. Records start right after the header and advance by the
                // fixed record size.
                for (int ndx = 0; (ndx < outQuery.EntriesInBuffer) && ((offset + fixedSizeOfAppInfo) <= numBytesReturned); offset += fixedSizeOfAppInfo, ndx++) {
                    Conversion.IntPtrToBytes(outBuffer, numBytesReturned, offset, fixedSizeOfAppInfo, OutputApps);
                    nacList[ndx] = (APPLICATION_INFO)Conversion.RawDataToObject(OutputApps, typeof(APPLICATION_INFO));
                }

            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                Marshal.FreeHGlobal(outBuffer);
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Sends a signed request with no payload besides the authentication block and expects no
        /// output. A non-success result throws.
        /// </summary>
        public void ClearCache() {
            StartIOCtl("ClearCache");
            IOCTL.INPUT_CLEAR_APPLICATION_ACCESS_CACHE inQuery = new IOCTL.INPUT_CLEAR_APPLICATION_ACCESS_CACHE();
            int inBufferSz = Marshal.SizeOf(typeof(IOCTL.INPUT_CLEAR_APPLICATION_ACCESS_CACHE));

            Auth(inQuery, typeof(IOCTL.INPUT_CLEAR_APPLICATION_ACCESS_CACHE), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);

                int numBytesReturned = 0;
                int retVal = this.Control(IOCTL.CLEAR_APPLICATION_ACCESS_CACHE, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
                if (retVal != (int)Win32ErrorCode.ERROR_SUCCESS) {
                    throw new TDIException("ClearCache.DeviceIOControl", retVal);
                }
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                m_driver.Close();
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// The driver returns no data on this call. Only the result code is checked, and a failure
        /// throws.
        /// </summary>
        public void RequestCacheReport() {
            StartIOCtl("RequestCacheReport");
            IOCTL.INPUT_APPLICATION_ACCESS_CACHE_REPORT inQuery = new IOCTL.INPUT_APPLICATION_ACCESS_CACHE_REPORT();
            int inBufferSz = Marshal.SizeOf(typeof(IOCTL.INPUT_APPLICATION_ACCESS_CACHE_REPORT));

            Auth(inQuery, typeof(IOCTL.INPUT_APPLICATION_ACCESS_CACHE_REPORT), ref inQuery.Authentication);
            IntPtr Buffer = IntPtr.Zero;
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);

                int numBytesReturned = 0;
                int retVal = this.Control(IOCTL.APPLICATION_ACCESS_CACHE_REPORT, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
                if (retVal != (int)Win32ErrorCode.ERROR_SUCCESS) {
                    throw new TDIException("RequestCacheReport.DeviceIOControl", retVal);
                }
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                m_driver.Close();
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Reads one fixed-size statistics struct straight from unmanaged memory with
        /// PtrToStructure. The out parameters are assigned only when the IOCTL succeeds; on failure
        /// the exception leaves them unset for the caller.
        /// </summary>
        public void Statistics(out uint eventMask, out uint eventHandler, out uint defaultAccess, out uint irpTimeout, out uint totalIRPTimeouts, out DRIVER_STATISTICS stats) {
            StartIOCtl("Statistics");
            IOCTL.INPUT_GET_DRIVER_STATISTICS inQuery = new IOCTL.INPUT_GET_DRIVER_STATISTICS();
            IOCTL.OUTPUT_GET_DRIVER_STATISTICS outQuery = new IOCTL.OUTPUT_GET_DRIVER_STATISTICS();
            int inBufferSz = Marshal.SizeOf(inQuery);
            int outputBufferSize = Marshal.SizeOf(outQuery);

            Auth(inQuery, inQuery.GetType(), ref inQuery.Authentication);
            IntPtr inBuffer = IntPtr.Zero;
            IntPtr outBuffer = IntPtr.Zero;
            try {
                inBuffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, inBuffer, false);
                outBuffer = Marshal.AllocHGlobal(outputBufferSize);

                int numBytesReturned = 0;
                int retVal = this.Control(IOCTL.GET_DRIVER_STATISTICS, inBuffer, inBufferSz, outBuffer, outputBufferSize, ref numBytesReturned);
                if (retVal != (int)Win32ErrorCode.ERROR_SUCCESS) {
                    throw new TDIException("Statistics.DeviceIOControl", retVal);
                }
                outQuery = (IOCTL.OUTPUT_GET_DRIVER_STATISTICS)Marshal.PtrToStructure(outBuffer, typeof(IOCTL.OUTPUT_GET_DRIVER_STATISTICS));
                eventMask = outQuery.EventMask;
                eventHandler = outQuery.EventHandler;
                irpTimeout = outQuery.IRPTimeOutSetting;
                totalIRPTimeouts = outQuery.TotalIRPTimeOuts;
                defaultAccess = outQuery.DefaultNetworkAccess;
                stats = outQuery.CacheStatistics;
            }
            finally {
                Marshal.FreeHGlobal(inBuffer);
                Marshal.FreeHGlobal(outBuffer);
                m_driver.Close();
                CompleteIOCtl();
            }
        }

        /// <summary>
        /// Sets fixed access, context and group values for one process ID through the per-PID cache
        /// IOCTL. The object initializer fills every payload field before Auth runs, so the
        /// signature covers them. A non-success result throws.
        /// </summary>
        public void TerminateNetAccess(int pid) {
            StartIOCtl("TerminateNetAccess");
            IOCTL.INPUT_ADD_SET_APP_ACCESS_CACHE_INFO_FOR_PID inQuery = new IOCTL.INPUT_ADD_SET_APP_ACCESS_CACHE_INFO_FOR_PID() {
                ProcessId = (uint)pid,
                ApplicationAccess = 18u,
                ClientContext = 0,
                GroupTag = 512u
            };
            int inBufferSz = Marshal.SizeOf(inQuery.GetType());
            IntPtr Buffer = IntPtr.Zero;

            Auth(inQuery, typeof(IOCTL.INPUT_ADD_SET_APP_ACCESS_CACHE_INFO_FOR_PID), ref inQuery.Authentication);
            try {
                Buffer = Marshal.AllocHGlobal(inBufferSz);
                Marshal.StructureToPtr(inQuery, Buffer, false);

                int numBytesReturned = 0;
                int retVal = this.Control(IOCTL.ADD_SET_APP_ACCESS_CACHE_INFO_FOR_PID, Buffer, inBufferSz, IntPtr.Zero, 0, ref numBytesReturned);
                if (retVal != (int)Win32ErrorCode.ERROR_SUCCESS) {
                    throw new TDIException("TerminateNetAccess.DeviceIOControl", retVal);
                }
            }
            finally {
                Marshal.FreeHGlobal(Buffer);
                m_driver.Close();
                CompleteIOCtl();
            }
        }

        #endregion

        #region Static Methods and Properties

        /// <summary>
        /// The setter only ever turns the flag on, so it records whether any instance in the
        /// process has opened the device.
        /// </summary>
        public static bool InUse {
            get {
                return m_inUse;
            }
            set {
                if (value) {
                    m_inUse = true;
                }
            }
        }

        /// <summary>
        /// Reports true when Driver.IsPartialInstall finds the service only partly installed.
        /// </summary>
        public static bool DriverNeedsCleanup {
            get {
                if (Driver.IsPartialInstall(LogCat.TDIDriver, "DriverNeedsCleanup", TDID.DRIVER_NAME)) {
                    return true;
                }
                return false;
            }
        }

        public static bool IsServiceInstalled {
            get {
                return Driver.IsServiceInstalled(LogCat.TDIDriver, "IsServiceInstalled", TDID.DRIVER_NAME);
            }
        }

        /// <summary>
        /// The running flag is trusted only when the status query returns 0. Any other return code
        /// reports not loaded, whatever isRunning holds.
        /// </summary>
        public static bool IsLoaded {
            get {
                bool isRunning = false; ;
                if (Driver.IsDriverRunning(LogCat.TDIDriver, DRIVER_NAME, out isRunning) == 0) {
                    return isRunning;
                }
                return false;
            }
        }

        /// <summary>
        /// Compares the packaged driver binary under ExecPath\Drivers with the installed copy under
        /// system32\drivers by file content. A missing file on either side adds the driver name to
        /// filesNotfound; differing contents add it to failedVerify. Both lists hold the name, not
        /// a path. Returns true only when both lists are empty.
        /// </summary>
        public static bool VerifyFiles(out List<string> filesNotfound, out List<string> failedVerify) {
            Service.Log.Write(LogSeverity.LowInfo, LogCat.BDService, "Verify DaltalixNetAccess Driver Files called");
            filesNotfound = new List<string>();
            failedVerify = new List<string>();
            string driverDir = Path.Combine(Service.Directories.ExecPath, "Drivers");
            string winDir = Path.Combine(Service.Directories.WindowsPath, "system32\\drivers");
            string fileName;

            string keyName = TDID.DRIVER_NAME;
            // ChangeExtension on an extensionless name appends .sys, giving the same text as
            // fileName.
            string file = Path.ChangeExtension(keyName, "sys");

            fileName = keyName + ".sys";
            string sFileName;
            if (OS.Is32Bit) {
                sFileName = file + ".x86";
            }
            else {
                sFileName = file + ".x64";
            }
            string driverPath = Path.Combine(driverDir, sFileName);
            string winpath = Path.Combine(winDir, fileName);
            if (!File.Exists(driverPath) || !File.Exists(winpath)) {
                filesNotfound.Add(keyName);
            }
            else {
                FileInfo source = new FileInfo(driverPath);
                FileInfo destination = new FileInfo(winpath);
                if (Helper.FilesContentsAreEqual(source, destination) == false) {
                    failedVerify.Add(keyName);
                }
            }
            if (failedVerify.Count > 0 || filesNotfound.Count > 0) {
                return false;
            }
            else {
                return true;
            }
        }

        /// <summary>
        /// Copies the architecture-specific package file (.sys.x86 or .sys.x64) from
        /// ExecPath\Drivers to system32\drivers\&lt;name&gt;.sys. Returns Helper.CopyFile's result,
        /// where 0 means success, and logs any other value with both paths.
        /// </summary>
        public static int InstallDriverFiles() {
            Service.Log.Write(LogSeverity.LowInfo, LogCat.TDIDriver, "Install Driver Files called");

            int retVal = 0;
            string filePath = Path.Combine(Service.Directories.ExecPath, "Drivers");
            string winFolder = Path.Combine(Service.Directories.WindowsPath, "system32\\drivers");
            string keyName = TDID.DRIVER_NAME;
            string fileName;
            string file = Path.ChangeExtension(keyName, "sys");

            fileName = keyName + ".sys";
            string sFileName;
            if (OS.Is32Bit) {
                sFileName = file + ".x86";
            }
            else {
                sFileName = file + ".x64";
            }

            string driverPath = Path.Combine(filePath, sFileName);
            string winpath = Path.Combine(winFolder, fileName);
            retVal = Helper.CopyFile(LogCat.TDIDriver, "DaltalixNetAccess Install", driverPath, winpath);
            if (retVal != 0) {
                Service.Log.Write(LogSeverity.Error, LogCat.TDIDriver, "Failed to Install file: source: {0}, destination: {1}, error: {2}", driverPath, winpath, retVal);
            }
            return retVal;
        }

        /// <summary>
        /// Writes a new random GUID in lowercase braced form as DeviceClass under the same
        /// Parameters key the constructor passes to Driver.GetGuidForDriver. CreateSubKey creates
        /// the key if needed, and its Name gives the full HKEY_LOCAL_MACHINE path that RegHelper
        /// expects. Any exception is logged and swallowed, so ERROR_SUCCESS is always returned.
        /// </summary>
        public static int UpdateDeviceClass() {
            int retVal = (int)Win32ErrorCode.ERROR_SUCCESS;
            try {
                string subKeyName = string.Format("SYSTEM\\CurrentControlSet\\services\\{0}\\Parameters", TDID.DRIVER_NAME);
                using (Microsoft.Win32.RegistryKey hklmRegistrySubKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKeyName)) {
                    string value = Guid.NewGuid().ToString("B").ToLower();
                    RegHelper.SetRegistryString(hklmRegistrySubKey.Name, "DeviceClass", value);
                }
            }
            catch (Exception e) {
                Service.Log.Write(LogSeverity.Error, LogCat.TDIDriver, e, "Error updating registry value \"DeviceClass\" for service entry {0}, driver will recreate on boot", TDID.DRIVER_NAME);
            }
            return retVal;
        }
        public static List<string> DefenseResourceFiles {
            get {
                return new List<string>() { "RWSTDI_xml" };
            }
        }
        /// <summary>
        /// Parent-path and subkey-name pairs under a control set that
        /// Driver.CleanRegistryControlSets removes during uninstall cleanup.
        /// </summary>
        public static List<TaggedString> ControlRegistryKeysToRemove = new List<TaggedString>()
        {
            new TaggedString("Enum\\Root", "LEGACY_DaltalixNetAccess"),
            new TaggedString(@"Services\EventLog\System", "DaltalixNetAccess"),
            new TaggedString(@"Services", "DaltalixNetAccess"),
        };
        /// <summary>
        /// Cleans the registry first, then deletes the installed .sys file only if it exists.
        /// Exceptions from File.Delete propagate to the caller.
        /// </summary>
        public static void UninstallCleanup() {
            Driver.CleanRegistryControlSets(LogCat.TDIDriver, ControlRegistryKeysToRemove);

            string file = Path.ChangeExtension(TDID.DRIVER_NAME, "sys");
            string winSys = Path.Combine(Path.Combine(Service.Directories.WindowsPath, "system32\\drivers"), file);
            if (File.Exists(winSys)) {
                File.Delete(winSys);
            }
        }

        /// <summary>
        /// Cleanup runs only when the service was deleted or did not exist. Any other result is
        /// logged and leaves the registry entries and the file in place.
        /// </summary>
        public static void UninstallDriver() {
            string keyName = TDID.DRIVER_NAME;
            Service.Log.Write(LogSeverity.LowInfo, LogCat.TDIDriver, "Uninstall {0} called", keyName);

            int retVal = SCManager.DeleteService(keyName);
            if ((retVal == (int)Win32ErrorCode.ERROR_SUCCESS) || (retVal == (int)Win32ErrorCode.ERROR_SERVICE_DOES_NOT_EXIST)) {
                UninstallCleanup();
            }
            else {
                Service.Log.Write(LogSeverity.LowInfo, LogCat.TDIDriver, "Failed to delete {0} service, error: {1}", TDID.DRIVER_NAME, retVal);
            }
        }

        /// <summary>
        /// The return value reflects whether the driver was running when the call began, before the
        /// start type changes. AUTO_START is recorded in RegistryMonitorValues before it is written
        /// to the service configuration. rebootRequired is always false on return.
        /// </summary>
        public bool EnableDriver(bool startDriver, out bool rebootRequired) {
            bool isStarted = false;
            rebootRequired = false;
            bool isRunning;
            Driver.IsDriverRunning(LogCat.TDIDriver, TDID.DRIVER_NAME, out isRunning);
            if (isRunning) {
                isStarted = true;
            }
            else {
                isStarted = false;
            }
            RegistryMonitorValues.Instance.TDIDriverStartState = (int)SERVICE_START_TYPES.AUTO_START;
            Driver.SetStartType(LogCat.TDIDriver, TDID.DRIVER_NAME, DALTALIX.ServiceControl.SERVICE_START_TYPES.AUTO_START);

            return isStarted;
        }

        /// <summary>
        /// Records DISABLED in RegistryMonitorValues before Driver.DisableDriver changes the
        /// service, in the same order EnableDriver uses.
        /// </summary>
        public void DisableDriver() {
            RegistryMonitorValues.Instance.TDIDriverStartState = (int)SERVICE_START_TYPES.DISABLED;
            Driver.DisableDriver(LogCat.TDIDriver, TDID.DRIVER_NAME);
        }

        #endregion
    }
}
