/*
 * Wraps a kernel driver connection so callers can read its version, subscribe to process start and
 * stop events, look up image names and file handles, and find or kill processes by name. Every
 * driver request follows the same path: StartIOCtl logs and marks it, an IOCTL input object is
 * filled, Auth writes its block, and the object is copied to HGlobal memory. Control then opens
 * the device and sends it, the result code is checked, and a finally block frees buffers, closes
 * the device and calls CompleteIOCtl. Events flow from RegisterForEvents, which hands an
 * auto-reset event to the driver, through WaitForEvent to HandleEvents, which drains them into an
 * IPWReportEvent.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

using DALTALIX.Interfaces;
using DALTALIX.Log;
using DALTALIX.Native.Win32;
using DALTALIX.Primitives;

// Driver diagnostics:	Use Process Monitor for Driver IO statistics

namespace DALTALIX.DriverIO.ProcessWatch
{
    /// <summary>
    /// Instances share the static InUse flag and m_subKey. Each instance owns its Driver and its
    /// event handle, both released by Dispose.
    /// </summary>
    public class ProcessWatch : ILogSource, IDisposable
    {
        /// <summary>
        /// UInt32.MaxValue marks the version as not yet read. GetVersion replaces it with the
        /// driver's reply after the first successful request and returns the cached value from then
        /// on.
        /// </summary>
        private uint m_version { get; set; }

        ///<summary>
        /// Constructor takes a description used in log messages.
        ///</summary>
        public ProcessWatch(string description)
        {
            m_version = UInt32.MaxValue;
            m_description = description;
            m_deviceName = "\\\\.\\DaltalixNetAccess";
            m_subKey = "SYSTEM\\CurrentControlSet\\Services\\DaltalixNetAccess\\Parameters";

            // The full key path is the root name, a backslash and m_subKey. GetGuidForDriver uses
            // that path to fill m_szGuid.
            m_keyName = m_HKLM_Root + "\\" + m_subKey;

            m_driver = new Driver(m_description, m_deviceName);

            // If no guid is found, m_szGuid stays empty and every later request fails in Auth with
            // code 6 before reaching the driver; IsRunning reports this as false.
            Driver.GetGuidForDriver(m_keyName, ref m_szGuid);

            // No event exists until RegisterForEvents creates one. A WaitForEvent before that
            // waits on a zero handle, which fails, so it returns false.
            m_hProcessEvent = IntPtr.Zero;
        } // ProcessWatch()

        ///<summary>
        /// Finalizer which releases the process event handle.
        ///</summary>
        ~ProcessWatch()
        {
            // Passing false skips the managed Driver, which may already be finalized, and releases
            // only the raw event handle.
            Dispose(false);
        } // ~ProcessWatch()

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes later calls from either path do nothing, so the handle is
            // closed at most once.
            if (!disposed)
            {
                if (disposing && (m_driver != null))
                {
                    m_driver.Dispose();
                }

                // The event handle is unmanaged and owned here, so it is closed on both paths.
                // DeRegisterForEvents leaves it open, which makes this the only place it is
                // released.
                if (IntPtr.Zero != m_hProcessEvent)
                {
                    kernel.CloseHandle(m_hProcessEvent);
                    m_hProcessEvent = IntPtr.Zero;
                }
                disposed = true;
            }
        } // Dispose()

        /// <summary>
        /// Opens the device before every request and returns the underlying result code, 0 on
        /// success. Callers close the device in their finally blocks, except GetProcessEvent: it
        /// leaves the device open so HandleEvents can repeat requests and close once at the end.
        /// </summary>
        protected int Control(uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned)
        {
            Open();

            return m_driver.Control(dwIoControlCode, lpInBuffer, nInBufferSize, lpOutBuffer, nOutBufferSize, ref lpBytesReturned);
        } // Control()

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        } // Dispose()

        public void Open()
        {
            // InUse is set only after a successful open and is never cleared.
            if (m_driver.Open(m_deviceName))
                InUse = true;
        }

        public void Close()
        {
            m_driver.Close();
        }

        private void StartIOCtl(string curIOCtl)
        {
            Service.Log.Write(LogSeverity.Info, this, "Starting: {0} - {1}", curIOCtl, m_description);
            m_driver.StartIOCtl(curIOCtl);
        }

        private void CompleteIOCtl()
        {
            // Logs before completing so that m_driver.CurIOCtl still holds the name that was given
            // to StartIOCtl.
            Service.Log.Write(LogSeverity.Info, this, "Complete: {0} : {1}", m_driver.CurIOCtl, m_description);
            m_driver.CompleteIOCtl();
        }

        /// <summary>
        /// A failed request that throws ProcessWatchException yields false; other exception types
        /// propagate to the caller. Once GetVersion has cached a version, this returns true without
        /// contacting the driver again.
        /// </summary>
        public bool IsRunning()
        {
            try
            {
                GetVersion();
            }
            catch (ProcessWatchException)
            {
                return false;
            }
            return true;
        } // IsRunning()

        /// <summary>
        /// Fills the authentication block of an IOCTL input object from the rest of that object.
        /// Data_Size is the marshalled size of the whole class minus the block, and
        /// UnManagedToBytes copies those bytes from offset auth_size into dataBytes. Driver.Auth
        /// then writes the block through the ref, which points straight at the object's own field.
        /// Callers must set every other field before this call and marshal the object only
        /// afterwards, or the block will not match the bytes sent. For INPUT_GET_PROCESS_IMAGE_NAME
        /// the covered bytes are MagicNumber and ProcessId.
        /// </summary>
        private void Auth(object ioctl, Type ioctlType, ref AUTHENTICATION auth)
        {
            // Checked first so a missing guid fails before any copying. The text lands in the
            // method-name slot of ProcessWatchException, with code 6.
            if (string.IsNullOrEmpty(m_szGuid))
                throw new ProcessWatchException("ProcessWatch: Driver guid is missing", 6); // ERROR_INVALID_HANDLE

            int auth_size = Marshal.SizeOf(typeof(AUTHENTICATION));
            int Data_Size = Marshal.SizeOf(ioctlType) - auth_size;

            byte[] dataBytes = new byte[Data_Size];

            DALTALIX.Primitives.Conversion.UnManagedToBytes(ioctl, ioctlType, auth_size, Data_Size, dataBytes);
            Driver.Auth(m_szGuid, dataBytes, 0, Data_Size, Driver.SUGGESTED_WAIT_TIME, ref auth);
        }

        ///<summary>
        ///Get the version number of the process watch driver.
        ///</summary>
        public uint GetVersion()
        {
            uint version = UInt32.MaxValue;

            // Only the first call, or a call after a failed one, reaches the driver. An exception
            // leaves m_version at UInt32.MaxValue, so the next call retries.
            if (m_version == UInt32.MaxValue)
            {
                version = UInt32.MaxValue;
		
                StartIOCtl("GetVersion");

                IOCTL.INPUT_GET_VERSION input = new IOCTL.INPUT_GET_VERSION();
                IOCTL.OUTPUT_GET_VERSION output = new IOCTL.OUTPUT_GET_VERSION();

                int inSize = Marshal.SizeOf(input);
                int outSize = Marshal.SizeOf(output);

                // Auth must run before StructureToPtr so that the copied buffer holds the finished
                // block.
                Auth(input, input.GetType(), ref input.Authentication);

                IntPtr lpIn = IntPtr.Zero, lpOut = IntPtr.Zero;

                try
                {
                    version = UInt32.MaxValue;

                    // Set up the input buffer for Marshalling

                    lpIn    = Marshal.AllocHGlobal(inSize);
                    // false is correct for freshly allocated memory, which holds no earlier
                    // structure that would need freeing.
                    Marshal.StructureToPtr(input,  lpIn,  false);

                    lpOut   = Marshal.AllocHGlobal(outSize);

                    int BytesReturned = 0;

                    int result = Control(
                        IOCTL.GET_PROCESS_WATCH_VERSION,
                        lpIn,           // Get a pointer to an INPUT_DATA_BUFFER packet.
                        inSize,         //     Length of input buffer in bytes.
                        lpOut,          // Get a pointer to the output buffer.
                        outSize,        //     Length of output buffer in bytes.
                        ref BytesReturned);   //     Bytes placed in the output buffer.

                    // Any nonzero result throws. The finally block still frees both buffers,
                    // closes the device and completes the request log.
                    if (result != 0)
                        throw new ProcessWatchException("GetVersion.DeviceIOControl", result);

                    // OUTPUT_GET_VERSION marshals as a single uint, so outSize is 4 and only
                    // DriverVersion is read back.
                    version = ((IOCTL.OUTPUT_GET_VERSION)Marshal.PtrToStructure(lpOut, typeof(IOCTL.OUTPUT_GET_VERSION))).DriverVersion;
                }
                finally
                {
                    if (lpIn != IntPtr.Zero)
                        Marshal.FreeHGlobal(lpIn);

                    if (lpOut != IntPtr.Zero)
                        Marshal.FreeHGlobal(lpOut);

                    m_driver.Close();
                    CompleteIOCtl();
                }
                // Reached only when no exception was thrown, so a failure never caches a value.
                m_version = version;
            }
            return m_version;
        } // GetVersion()

        /// <summary>
        /// Fetches one queued event and passes it to the handler. It returns false when the driver
        /// answers ERROR_NOT_FOUND, in which case the handler is not called, or when the handler
        /// itself returns false. HandleEvents stops on either. Unlike the other requests, the
        /// device is not closed here.
        /// </summary>
        public bool GetProcessEvent(IPWReportEvent handler)
        {
            StartIOCtl("GetProcessEvent");

            IOCTL.INPUT_PROCESS_EVENT input = new IOCTL.INPUT_PROCESS_EVENT();
            IOCTL.PW_PROCESS_INFO output = new IOCTL.PW_PROCESS_INFO();

            int inSize  = Marshal.SizeOf(typeof(IOCTL.INPUT_PROCESS_EVENT));
            int outSize = Marshal.SizeOf(typeof(IOCTL.PW_PROCESS_INFO));

            byte[] outData = new byte[outSize];
            bool   result  = true;

            Auth(input, typeof(IOCTL.INPUT_PROCESS_EVENT), ref input.Authentication);

            IntPtr lpIn = IntPtr.Zero, lpOut = IntPtr.Zero;
            try
            {
                lpIn  = Marshal.AllocHGlobal(inSize);
                Marshal.StructureToPtr(input, lpIn, false);

                int BytesReturned = 0;
                lpOut = Marshal.AllocHGlobal(outSize);
                int iRet = Control(
                    IOCTL.GET_PROCESS_EVENT,
                    lpIn,           // Get a pointer to an INPUT_DATA_BUFFER packet.
                    inSize,         //     Length of input buffer in bytes.
                    lpOut,			// Get a pointer to the output buffer.
                    outSize,		//     Length of output buffer in bytes.
                    ref BytesReturned);   //     Bytes placed in the output buffer.

                if (iRet != 0)
                {
                    // The early return still runs the finally block, so buffers are freed and
                    // CompleteIOCtl is logged.
                    if (iRet == 1168) // ERROR_NOT_FOUND
                    {
                        result = false;
                        return result;
                    }
                    throw new ProcessWatchException("GetProcessEvent.DeviceIOControl", iRet);
                }

                bool final = true;

                // The reply is copied into a managed array of the full structure size, with
                // BytesReturned as the copy length, and converted from there.
                Conversion.IntPtrToBytes(lpOut, BytesReturned, 0, BytesReturned, outData);
                output = (IOCTL.PW_PROCESS_INFO)Conversion.RawDataToObject(outData, typeof(IOCTL.PW_PROCESS_INFO));

                // Each branch stores the handler's answer. An unrecognised EventType is passed raw
                // to Unknown rather than being dropped.
                switch (output.EventType)
                {
                    case PW_PROCESS_EVENT_TYPE.PW_PROCESS_CREATED:
                        final = handler.ProcessCreated(output.ProcessId, output.ParentId, output.FullyQualifiedName);
                        break;

                    case PW_PROCESS_EVENT_TYPE.PW_PROCESS_TERMINATED:
                        final = handler.ProcessTerminated(output.ProcessId, output.ParentId);
                        break;

                    default:
                        final = handler.Unknown(output.EventType, output.ProcessId, output.ParentId, output.FullyQualifiedName);
                        break;
                } // switch
                if (!final) result = false;
            } // try
            finally
            {
                if (lpIn != IntPtr.Zero)
                    Marshal.FreeHGlobal(lpIn);

                if (lpOut != IntPtr.Zero)
                    Marshal.FreeHGlobal(lpOut);

                CompleteIOCtl();
            } // finally

            return result;
        } // GetProcessEvent()

        /// <summary>
        /// WaitForSingleObjectEx returns 0, WAIT_OBJECT_0, only when the event is signalled; a
        /// timeout or a failed wait gives false. The event is auto-reset, so a successful wait also
        /// clears it, and one signal may stand for several queued events.
        /// </summary>
        public bool WaitForEvent(int timeout)
        {
            int iRet = kernel.WaitForSingleObjectEx(m_hProcessEvent, timeout, false);

            if (iRet == 0)return true;
            return false;
        } // WaitForEvent()

        /// <summary>
        /// Drains queued events by calling GetProcessEvent until it returns false or maxEvents
        /// calls have been made. The count includes the final call that found nothing. For example,
        /// with maxEvents 10 and three queued events, four calls are made and 4 is logged. The
        /// limit is checked after each call, so a maxEvents of 0 or less still makes one call.
        /// </summary>
        public void HandleEvents(IPWReportEvent handler, int maxEvents)
        {
            Service.Log.Write(LogSeverity.Verbose, this, "Handle Events - {0}", m_description);

            bool bRet = true;

            int count = 0;

            while (bRet)
            {
                bRet = GetProcessEvent(handler);
                count++;

                if (count >= maxEvents) break;
            }

            if (count > 1)
                Service.Log.Write(LogSeverity.Verbose, this, "{0} - EventCount {1}", m_description, count);


            // GetProcessEvent leaves the device open between calls, so it is closed once here.
            m_driver.Close();
        } // HandleEvents()

        /// <summary>
        /// Creates the event on the first call and reuses it afterwards, so calling again sends a
        /// new mask with the same handle. The outer finally makes CompleteIOCtl run even when
        /// CreateEvent or Auth throws.
        /// </summary>
        public void RegisterForEvents(uint eventMask)
        {
            try
            {
                StartIOCtl("RegisterForEvents");

                if (m_hProcessEvent == IntPtr.Zero)
                {
                    // Creates an unnamed, auto-reset, initially unsignalled event. This handle is
                    // the one passed to the driver and the one WaitForEvent waits on.
                    m_hProcessEvent = kernel.CreateEvent(IntPtr.Zero, false, false, null);
                    if (m_hProcessEvent == IntPtr.Zero)
                        throw new ProcessWatchException("RegisterForEvents.CreateEvent", Marshal.GetLastWin32Error());
                }

                IOCTL.REGISTER_EVENT input = new IOCTL.REGISTER_EVENT();

                int inSize = Marshal.SizeOf(typeof(IOCTL.REGISTER_EVENT));

                // Both fields are set before Auth because Auth covers every byte after the block.
                input.hEventHandle = m_hProcessEvent;
                input.EventMask = eventMask;

                Auth(input, typeof(IOCTL.REGISTER_EVENT), ref input.Authentication);

                IntPtr lpIn = IntPtr.Zero;
                try
                {
                    lpIn = Marshal.AllocHGlobal(inSize);
                    Marshal.StructureToPtr(input, lpIn, false);

                    int BytesReturned = 0;

                    // No output buffer is passed, so success is judged only by the result code.
                    int result = Control(
                        IOCTL.REGISTER_PROCESS_EVENT,
                        lpIn,           // Get a pointer to an INPUT_DATA_BUFFER packet.
                        inSize,         //     Length of input buffer in bytes.
                        IntPtr.Zero,    // Get a pointer to the output buffer.
                        0,              //     Length of output buffer in bytes.
                        ref BytesReturned);   //     Bytes placed in the output buffer.

                    if (result != 0)
                        throw new ProcessWatchException("RegisterForEvents.DeviceIOControl", result);
                }
                finally
                {
                    if (lpIn != IntPtr.Zero)
                        Marshal.FreeHGlobal(lpIn);

                    m_driver.Close();
                }
            }
            finally
            {
                CompleteIOCtl();
            }
        } // RegisterForEvents()

        /// <summary>
        /// Sends the same handle that RegisterForEvents registered. The handle stays open
        /// afterwards and is reused by a later RegisterForEvents until Dispose closes it.
        /// </summary>
        public void DeRegisterForEvents()
        {
            StartIOCtl("DeRegisterForEvents");

            IOCTL.INPUT_DEREGISTER_EVENT input = new IOCTL.INPUT_DEREGISTER_EVENT();

            int inSize = Marshal.SizeOf(typeof(IOCTL.INPUT_DEREGISTER_EVENT));

            input.hEventHandle = m_hProcessEvent;

            Auth(input, typeof(IOCTL.INPUT_DEREGISTER_EVENT), ref input.Authentication);

            IntPtr lpIn = IntPtr.Zero;
            try
            {
                lpIn = Marshal.AllocHGlobal(inSize);
                Marshal.StructureToPtr(input, lpIn, false);

                int BytesReturned = 0;

                int result = Control(
                    IOCTL.DEREGISTER_PROCESS_EVENT,
                    lpIn,           // Get a pointer to an INPUT_DATA_BUFFER packet.
                    inSize,         //     Length of input buffer in bytes.
                    IntPtr.Zero,    // Get a pointer to the output buffer.
                    0,              //     Length of output buffer in bytes.
                    ref BytesReturned);   //     Bytes placed in the output buffer.

                if (result != 0)
                    throw new ProcessWatchException("DeRegisterForEvents.DeviceIOControl", result);
            }
            finally
            {
                if (lpIn != IntPtr.Zero)
                    Marshal.FreeHGlobal(lpIn);

                m_driver.Close();
                CompleteIOCtl();
            }
        } // DeRegisterForEvents()

        /// <summary>
        /// Returns the driver's fully qualified image name for pid, or null when the driver answers
        /// ERROR_INVALID_PARAMETER, and throws on any other failure. Callers must therefore handle
        /// a null result separately from an exception.
        /// </summary>
        public string GetImageName(int pid)
        {
            StartIOCtl("GetImageName");

            IOCTL.INPUT_GET_PROCESS_IMAGE_NAME input = new IOCTL.INPUT_GET_PROCESS_IMAGE_NAME();
            IOCTL.OUTPUT_GET_PROCESS_IMAGE_NAME output = new IOCTL.OUTPUT_GET_PROCESS_IMAGE_NAME();

            int inSize  = Marshal.SizeOf(input);
            int outSize = Marshal.SizeOf(output);

            string ret = string.Empty;

            // Set before Auth so the pid is among the bytes the block covers.
            input.ProcessId = pid;

            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr lpIn = IntPtr.Zero, lpOut = IntPtr.Zero;
            try
            {
                // Set up the input buffer for Marshalling

                lpIn  = Marshal.AllocHGlobal(inSize);
                Marshal.StructureToPtr(input,  lpIn,  false);

                lpOut = Marshal.AllocHGlobal(outSize);

                int BytesReturned = 0;

                int result = Control(
                    IOCTL.GET_PROCESS_IMAGE_NAME,
                    lpIn,           // Get a pointer to an INPUT_DATA_BUFFER packet.
                    inSize,         //     Length of input buffer in bytes.
                    lpOut,          // Get a pointer to the output buffer.
                    outSize,        //     Length of output buffer in bytes.
                    ref BytesReturned);   //     Bytes placed in the output buffer.

                if (result != 0)
                {

                    if (result == 87) // ERROR_INVALID_PARAMETER
                    {
                        Service.Log.Write(LogSeverity.Verbose, this, "Invalid parameter in GetImageName: process id {0} probably no longer exists", pid);
                        return null;
                    }
                    // The message records the request code, buffer addresses, sizes and byte count
                    // alongside the result code.
                    throw new ProcessWatchException(
                        string.Format("GetImageName.DeviceIOControl({0}, {1}, {2}, {3}, {4}, {5})",
                        IOCTL.GET_PROCESS_IMAGE_NAME, lpIn, inSize, lpOut, outSize, BytesReturned),
                        result);
                }

                ret = ((IOCTL.OUTPUT_GET_PROCESS_IMAGE_NAME)Marshal.PtrToStructure(lpOut, typeof(IOCTL.OUTPUT_GET_PROCESS_IMAGE_NAME))).FullyQualifiedName;
            }
            finally
            {
                if (lpIn != IntPtr.Zero)
                    Marshal.FreeHGlobal(lpIn);

                if (lpOut != IntPtr.Zero)
                    Marshal.FreeHGlobal(lpOut);

                m_driver.Close();
                CompleteIOCtl();
            }

            return ret;
        } // GetImageName()

        /// <summary>
        /// Asks the driver for a file handle for process pid and returns it with three forms of the
        /// name. All out values are preset to null or zero before any request, so a false return or
        /// an exception leaves them at those defaults. On success the caller holds fileHandle and
        /// hands it back, with the same pid, to CloseProcessFileHandle.
        /// </summary>
        public bool GetProcessNames(uint pid, out string fqname, out string longname, out string shortname, out IntPtr fileHandle)
        {
            StartIOCtl("GetProcessNames");

            IOCTL.INPUT_OPEN_PLP_FILEHANDLE  input = new IOCTL.INPUT_OPEN_PLP_FILEHANDLE();
            IOCTL.OUTPUT_OPEN_PLP_FILEHANDLE output = null;

            int inSize  = Marshal.SizeOf(typeof(IOCTL.INPUT_OPEN_PLP_FILEHANDLE));
            int outSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_OPEN_PLP_FILEHANDLE));

            fqname = longname = shortname = null;
            fileHandle = IntPtr.Zero;

            input.ProcessId = pid;

            Auth(input, input.GetType(), ref input.Authentication);

            IntPtr lpIn = IntPtr.Zero, lpOut = IntPtr.Zero;
            try
            {
                lpIn  = Marshal.AllocHGlobal(inSize);
                Marshal.StructureToPtr(input,  lpIn,  false);

                lpOut = Marshal.AllocHGlobal(outSize);

                int BytesReturned = 0;

                int result = Control(
                    IOCTL.OPEN_PLP_FILEHANDLE,
                    lpIn,           // Get a pointer to an INPUT_DATA_BUFFER packet.
                    inSize,         //     Length of input buffer in bytes.
                    lpOut,          // Get a pointer to the output buffer.
                    outSize,        //     Length of output buffer in bytes.
                    ref BytesReturned);   //     Bytes placed in the output buffer.

                // Codes 3, 161 and 87 are treated as an expected lookup failure and return false,
                // 0 copies the reply out, and anything else throws.
                switch (result)
                {
                    case 3:   // ERROR_PATH_NOT_FOUND
                    case 161: // ERROR_BAD_PATHNAME: Cannot open the file
                    case 87:  // ERROR_INVALID_PARAMETER
                        Service.Log.Write(LogSeverity.Verbose, this, "Invalid parameter in GetProcessNames: process id {0} probably no longer exists or is a system level process", pid);
                        return false;

                    case 0:
                        output     = (IOCTL.OUTPUT_OPEN_PLP_FILEHANDLE)Marshal.PtrToStructure(lpOut, typeof(IOCTL.OUTPUT_OPEN_PLP_FILEHANDLE));
                        fqname     = output.FullyQualifiedName;
                        longname   = output.Filename;
                        shortname  = output.ShortFilename;
                        fileHandle = output.FileHandle;
                        break;

                    default:
                        throw new ProcessWatchException(
                            string.Format("GetProcessNames.DeviceIOControl(PID:{0}, {1}, {2}, {3}, {4}, {5}, {6})",  pid, IOCTL.OPEN_PLP_FILEHANDLE, lpIn, inSize, lpOut, outSize, BytesReturned),
                            result);
                }
            } // try
            finally
            {
                // FreeHGlobal does nothing for IntPtr.Zero, so these calls need no check even when
                // an allocation never happened.
                Marshal.FreeHGlobal(lpIn);
                Marshal.FreeHGlobal(lpOut);

                m_driver.Close();
                CompleteIOCtl();
            }
            return true;
        } // GetProcessNames()

        /// <summary>
        /// Does nothing for a zero handle, so the fileHandle left by a failed GetProcessNames can
        /// be passed straight in.
        /// </summary>
        public void CloseProcessFileHandle(uint processID, IntPtr fileHandle)
        {
            if (fileHandle != IntPtr.Zero)
            {
                StartIOCtl("CloseProcessFileHandle");

                IOCTL.INPUT_CLOSE_PLP_FILEHANDLE input = new IOCTL.INPUT_CLOSE_PLP_FILEHANDLE();

                input.ProcessId  = processID;
                input.FileHandle = fileHandle;

                int inSize  = Marshal.SizeOf(typeof(IOCTL.INPUT_CLOSE_PLP_FILEHANDLE));

                IntPtr lpIn   = IntPtr.Zero;
                Auth(input, input.GetType(), ref input.Authentication);
                try
                {
                    lpIn  = Marshal.AllocHGlobal(inSize);
                    Marshal.StructureToPtr(input,  lpIn,  false);

                    int BytesReturned = 0;

                    int result = Control(
                        IOCTL.CLOSE_PLP_FILEHANDLE,
                        lpIn,           // Get a pointer to an INPUT_DATA_BUFFER packet.
                        inSize,         //     Length of input buffer in bytes.
                        IntPtr.Zero,    // Get a pointer to the output buffer.
                        0,              //     Length of output buffer in bytes.
                        ref BytesReturned);   //     Bytes placed in the output buffer.
                } // try
                finally
                {
                    Marshal.FreeHGlobal(lpIn);

                    m_driver.Close();
                    CompleteIOCtl();
                } // finally
            }// if
        } // CloseProcessFileHandle()

        /// <summary>
        /// Scans every running process for one whose name or loaded module path contains
        /// processName or processFilename; String.Contains is ordinal and case-sensitive. A name
        /// match counts as found only when bStopService is set and the process is killed.
        /// Otherwise, while nothing has been found yet, the module paths are checked, and a match
        /// marks the process found and kills it if bStopService is set. Errors on one process, such
        /// as being refused access to Modules, are caught so the scan moves on to the next.
        /// </summary>
        public static bool CheckProcessByName(string processName, string processFilename, int loopCount, bool bStopService)
        {
            bool ProcessFound = false;

            try
            {
                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(processName);

                processes = System.Diagnostics.Process.GetProcesses();

                if (processes.Length > 0)
                {
                    foreach (System.Diagnostics.Process proc in processes)
                    {
                        try
                        {
                            // ProcessName carries no file extension, so a processName of "svc"
                            // matches processes named "svc" and "mysvc" alike.
                            if (proc.ProcessName.Contains(processName) || proc.ProcessName.Contains(processFilename))
                            {
                                if (bStopService)
                                {
                                    proc.Kill();
                                    ProcessFound = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.DoNothing();
                        }

                        try
                        {
                            if (!ProcessFound)
                            {
                                if (!proc.HasExited)
                                {
                                    foreach (System.Diagnostics.ProcessModule temp in proc.Modules)
                                    {
                                        if (temp.FileName.Length > 0)
                                        {
                                            if (temp.FileName.Contains(processName) || temp.FileName.Contains(processFilename))
                                            {
                                                ProcessFound = true;

                                                if (bStopService) proc.Kill();
                                            }
                                        }
                                        else
                                            break;
                                    }
                                }
                                else
                                    continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.DoNothing();
                        }
                    }
                }
            }
            catch (System.InvalidOperationException ex)
            {
                ex.DoNothing();
            }
            return ProcessFound;
        } // CheckProcessByName()

		/// <summary>
		/// Set once the process watch driver has been opened.
		/// </summary>
        public static bool InUse
		{
            get { return m_inUse; }
            set {
                          if (value)
                              m_inUse = true;
                      }
        } // InUse

        private static string m_HKLM_Root   = "HKEY_LOCAL_MACHINE";
        private        string m_deviceName  ;
        /// <summary>
        /// Static but assigned in every constructor, so all instances share the value written last.
        /// </summary>
        private static string m_subKey      ;
        private        string m_keyName     ;
        private        string m_description ;     
        private static bool   m_inUse       = false;

        /// <summary>
        /// Owned by this instance: created by RegisterForEvents and closed only by Dispose.
        /// </summary>
        IntPtr m_hProcessEvent;
        /// <summary>
        /// Filled by the constructor's registry lookup. If it is empty or null, Auth throws before
        /// any request is sent.
        /// </summary>
        string m_szGuid;

        private Driver  m_driver;
        private bool    disposed;


        /// <summary>
        /// Falls back to a fixed name when no description was given.
        /// </summary>
        public string ObjectName { get { return string.IsNullOrEmpty(m_description) ? "ProcessWatch" : m_description; } }
        public LogCat LCat  { get { return LogCat._ProcessWatch; } }
        public LogCat LCat2 { get { return LogCat._None        ; } }
        public eSensitivity Sensitivity { get { return eSensitivity.Error; } }
    } // ProcessWatch class

	/// <summary>
	/// Win32Exception subclass whose Message names the failing request alongside the system text
	/// for its code.
	/// </summary>
	public class ProcessWatchException : System.ComponentModel.Win32Exception
	{
		private string _methodName;
		private string _reason;

		/// <summary>
		/// NativeErrorCode holds the Win32 code, while _reason stays null and is formatted as empty
		/// text.
		/// </summary>
		public ProcessWatchException(string methodName, int win32ErrorCode)
			: base(win32ErrorCode)
		{
			_methodName = methodName;
		}

		/// <summary>
		/// Code 1 is used when only a text reason is known.
		/// </summary>
		public ProcessWatchException(string methodName, string reason)
			:base(1) // ERROR_INVALID_FUNCTION
		{
			_methodName = methodName;
			_reason		= reason;
		}

		public override string Message
		{
			// For example, a result of 5 from GetVersion gives "Process Watch driver request
			// GetVersion.DeviceIOControl failed :  : " followed by the system message for code 5.
			get { return string.Format("Process Watch driver request {0} failed : {1} : {2}", _methodName, _reason, base.Message); }
		}
	}

	/// <summary>
	/// Prints each event to the console and always returns true, so HandleEvents keeps going until
	/// no event is left or maxEvents is reached.
	/// </summary>
	public class PWPrintReport: IPWReportEvent
	{
		public bool ProcessCreated(Int32 ProcessId, Int32 ParentId, string FullyQualifiedName)
		{
            Console.WriteLine("Process Created: PID: {0}, Parent: {1}, Name: {2}",
				ProcessId, ParentId, FullyQualifiedName);
			return true;
		}
		public bool ProcessTerminated(Int32 ProcessId, Int32 ParentId)
		{
            Console.WriteLine("Process Terminated: PID: {0}, Parent: {1}",
				ProcessId, ParentId);
            return true;
        }

        public bool Unknown(uint type, Int32 ProcessId, Int32 ParentId, string FullyQualifiedName)
        {
            Console.WriteLine("Process Unkown: type: {0}, PID: {1}, Parent: {2}, Name: {3}", 
                type, ProcessId, ParentId, FullyQualifiedName);
            return true;
        } 
	}
}
