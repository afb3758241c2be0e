/*
 * Queries a network adapter's driver directly for its permanent MAC address, media connection
 * state, physical medium and link state. Each public IAdapterInfo method converts the caller's id
 * with DriverIO.Driver.DeviceNameToID and passes it to the private NetworkUtils helpers. Those
 * helpers open \\.\<name> with CreateFile and send IOCTL_NDIS_QUERY_GLOBAL_STATS with a four-byte
 * OID as input. They then check the returned byte count and convert the output. Every helper opens
 * and closes its own handle, so calls share no state beyond the description used as the log object
 * name; helpers return 0 on success or a nonzero code, and log and rethrow unexpected exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Net.NetworkInformation;
using Microsoft.Win32.SafeHandles;
using DALTALIX.DriverIO.Firewall;

namespace DALTALIX
{
    /// <summary>
    /// Implements IAdapterInfo as a thin wrapper whose methods return 0 on success and a nonzero
    /// code otherwise. It also implements ILogSource so the helpers can log under this instance's
    /// name.
    /// </summary>
    public class DirectAdapterInfo : IAdapterInfo, IDisposable, ILogSource
    {
        /// <summary>
        /// Log name for this instance; ObjectName falls back to the class name when it is null or
        /// empty.
        /// </summary>
        string m_description = String.Empty;
        public DirectAdapterInfo(string description)
        {
            m_description = description;
        }

        #region IAdapterInfo interface
        #region Disposable
        /// <summary>
        /// Only sets the disposed flag. No handle is kept between calls, because each helper closes
        /// its own in a finally block, so there is nothing else to free.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        private bool disposed = false;	// To detect redundant calls
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // No finalizer is declared in this class, so this only affects derived classes that
            // add one.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Returns 0 and the adapter's permanent address on success. The result starts at 1 and the
        /// address at PhysicalAddress.None, so any exception other than Win32Exception leaves both
        /// unchanged. A Win32Exception's ErrorCode becomes the result instead.
        /// </summary>
        public int PermanentAddress(string id, out PhysicalAddress addr)
        {
            int result = 1;
            addr = PhysicalAddress.None;
            try
            {
                // The converted value is what NetworkUtils opens as \\.\<value>.
                string guid = DriverIO.Driver.DeviceNameToID(id);
                result = DirectAdapterInfo.NetworkUtils.GetPermanentMacAddress(this, guid, out addr);  
            }
            catch (Win32Exception e)
            {
                result = e.ErrorCode;
            }
            catch (Exception e)
            {
                // The exception is discarded; the caller sees only the result left at 1.
                e.ToString();
            }
            return result;
        }

        /// <summary>
        /// Same pattern as PermanentAddress: the result is 1 and the state Unknown unless the query
        /// runs. The helper maps the driver's raw value to Connected or Unknown.
        /// </summary>
        public int ConnectionStatus(string id, out CONST.NDIS_MEDIA_STATE state)
        {
            int result = 1;
            state = CONST.NDIS_MEDIA_STATE.Unknown;
            try
            {
                string guid = DriverIO.Driver.DeviceNameToID(id);
                result = DirectAdapterInfo.NetworkUtils.GetMediaConnectionState(this, guid, out state);
            }
            catch (Win32Exception e)
            {
                result = e.ErrorCode;
            }
            catch (Exception e)
            {
                e.ToString();
            }
            return result;
        }

        /// <summary>
        /// Unlike the two methods above, a Win32Exception is not singled out here: every exception
        /// leaves the result at 1 and the medium at Unspecified.
        /// </summary>
        public int PhysicalMedium(string id, out CONST.NDIS_PHYSICAL_MEDIUM medium)
        {
            int result = 1;
            medium = CONST.NDIS_PHYSICAL_MEDIUM.Unspecified;
            try
            {
                int value;
                string guid = DriverIO.Driver.DeviceNameToID(id);
                result = DirectAdapterInfo.NetworkUtils.GetPhysicalMedum(this, guid, out value);
                // The raw 32-bit value is cast without a range check, so a number with no matching
                // member is kept as is. When the helper returns an error code before reading, the
                // cast receives 0.
                medium = (CONST.NDIS_PHYSICAL_MEDIUM)value;
            }
            catch (Exception e)
            {
                e.ToString();
            }
            return result;
        }
        #endregion
        #region ILogSource interface
        /// <summary>
        /// Uses the description passed to the constructor when set, otherwise "DirectAdapterInfo";
        /// for example, new DirectAdapterInfo("") logs as DirectAdapterInfo.
        /// </summary>
        public string ObjectName
        {
            get
            {
                if (!string.IsNullOrEmpty(m_description))
                {
                    return m_description;
                }
                return "DirectAdapterInfo";
            }
        }

        /// <summary>
        /// Fixed categories and sensitivity that apply whenever the helpers log through this
        /// source.
        /// </summary>
        public Log.LogCat LCat
        {
            get
            {
                return Log.LogCat.CATDI;
            }
        }

        public Log.LogCat LCat2
        {
            get
            {
                return Log.LogCat.DEFAULT;
            }
        }

        public eSensitivity Sensitivity
        {
            get
            {
                return eSensitivity.High;
            }
        }
        #endregion
        
        /// <summary>
        /// Private helpers that each perform one open, query and close cycle against the adapter's
        /// device file. They are static and keep no state between calls.
        /// </summary>
        private static class NetworkUtils
        {
            #region Public Methods
            /// <summary>
            /// Same query as GetPermanentMacAddress, but with the current-address OID.
            /// </summary>
            public static int GetCurrentMacAddress(ILogSource source, string guid, PhysicalAddress addr)
            {
                return NetworkUtils.GetMacAddress(source, guid, NetworkUtils.SafeNativeMethods.NdisOids.OID_802_3_CURRENT_ADDRESS, out addr);
            }

            public static int GetPermanentMacAddress(ILogSource source, string guid, out PhysicalAddress addr)
            {
                return NetworkUtils.GetMacAddress(source, guid, NetworkUtils.SafeNativeMethods.NdisOids.OID_802_3_PERMANENT_ADDRESS, out addr);
            }

            /// <summary>
            /// Shared by both address queries; only the OID differs. It returns 0 with the six
            /// bytes as a PhysicalAddress, or the last Win32 error when opening or the ioctl fails.
            /// It returns 31 when the driver reports any byte count other than 6. On every nonzero
            /// return addr stays PhysicalAddress.None.
            /// </summary>
            private static int GetMacAddress(ILogSource source, string guid, NetworkUtils.SafeNativeMethods.NdisOids oid, out PhysicalAddress addr)
            {
                addr = PhysicalAddress.None;
                Service.Log.Write(Log.LogSeverity.Debug1, source, "Retrieving MAC address for network adapter: {0}", guid);
                SafeFileHandle safeFileHandle = null;
                try
                {
                    // Open the adapter.
                    int error;
                    // The escapes produce \\.\ followed by the id in the Win32 device namespace;
                    // for example, id X opens \\.\X.
                    string adapterName = string.Format("\\\\.\\{0}", guid);
                    Service.Log.Write(Log.LogSeverity.Debug1, source, "Opening network adapter driver: {0}", adapterName);
                    // Read access with read and write sharing lets others keep the adapter open
                    // while it is queried. The literal 0 converts implicitly to FileAttributes.
                    safeFileHandle = NetworkUtils.SafeNativeMethods.CreateFile(adapterName, NetworkUtils.SafeNativeMethods.FileAccess.GenericRead, NetworkUtils.SafeNativeMethods.ShareMode.Read | NetworkUtils.SafeNativeMethods.ShareMode.Write, IntPtr.Zero, NetworkUtils.SafeNativeMethods.CreationDisposition.OpenExisting, 0, IntPtr.Zero);
                    // Read straight after CreateFile so the saved code belongs to that call.
                    // SetLastError on the import makes the marshaler keep it.
                    error = Marshal.GetLastWin32Error();
                    if (safeFileHandle.IsInvalid)
                    {
                        Service.Log.Write(Log.LogSeverity.Debug1, source, "CreateFile('{0}') failed with error code {1}", adapterName, error);
                        return error;
                    }

                    // Call the ioctrl to fill the struct.
                    Service.Log.Write(Log.LogSeverity.Debug1, source, "Calling DeviceIoControl on network adapter driver: {0}", adapterName);
                    // The OID is boxed as a uint and pinned, so its four bytes have a fixed
                    // address the driver can read as the input buffer. The handle must be freed
                    // once the call returns.
                    GCHandle gch = GCHandle.Alloc((uint)oid, GCHandleType.Pinned);
                    IntPtr pInBuffer = gch.AddrOfPinnedObject();
                    byte[] MacAddress = new byte[6]; // length of MAC address
                    // Unmanaged output buffer sized for exactly six bytes; each return path below
                    // frees it itself.
                    IntPtr pOutBuffer = Marshal.AllocHGlobal(MacAddress.Length);
                    uint bytesReturned;
                    bool result = NetworkUtils.SafeNativeMethods.DeviceIoControl(safeFileHandle, NetworkUtils.SafeNativeMethods.IOControlCode.IOCTL_NDIS_QUERY_GLOBAL_STATS, pInBuffer, (uint)Marshal.SizeOf(typeof(uint)), pOutBuffer, (uint)MacAddress.Length, out bytesReturned, IntPtr.Zero);
                    error = Marshal.GetLastWin32Error();
                    gch.Free();
                    if (!result)
                    {
                        Marshal.FreeHGlobal(pOutBuffer);
                        Service.Log.Write(Log.LogSeverity.Debug1, source, "DeviceIoControl failed with error code {0}", error);
                        return error;
                    }
                    // A successful call that writes any other count is rejected; for example, 8
                    // bytes returned against 6 expected gives 31 and no address.
                    if (bytesReturned != MacAddress.Length)
                    {
                        Marshal.FreeHGlobal(pOutBuffer);
                        Service.Log.Write(Log.LogSeverity.Debug1, source, "DeviceIoControl() returned unexpected size: {0} (expected was: {1}", bytesReturned, MacAddress.Length);
                        return 31;
                    }

                    // Clean up and return the MAC address.
                    Marshal.Copy(pOutBuffer, MacAddress, 0, MacAddress.Length);
                    Marshal.FreeHGlobal(pOutBuffer);
                    PhysicalAddress dst = new PhysicalAddress(MacAddress);
                    Service.Log.Write(Log.LogSeverity.Debug1, source, "Retrieved MAC address {0} for network adapter: {1}", dst, guid);
                    addr = dst;
                    return 0;
                }
                catch (Exception e)
                {
                    Service.Log.Write(Log.LogSeverity.Debug1, source, e, "Failed to retrieve MAC address for network adapter: {0}", guid);
                    // Rethrown after logging, so the public wrappers' catch blocks decide the
                    // final result.
                    throw;
                }
                finally
                {
                    // Runs on every exit, including early error returns and rethrown exceptions. A
                    // failed CreateFile still yields a non-null but invalid SafeFileHandle, and
                    // closing it releases nothing.
                    if (safeFileHandle != null)
                        safeFileHandle.Close();
                }
            }

            /// <summary>
            /// Reads the link state into an NDIS_LINK_STATE using the same open, pin, ioctl, size
            /// check and free sequence as GetMacAddress. The expected size is Marshal.SizeOf of the
            /// class, and a size mismatch returns 13. state stays null on every nonzero return, and
            /// the open and failure messages go to the console rather than the service log.
            /// </summary>
            public static int GetLinkStatus(ILogSource source, string guid, out NDIS_LINK_STATE state)
            {
                state = null;
                Service.Log.Write(Log.LogSeverity.Debug1, source, "Retrieving Link Status address for network adapter: {0}", guid);
                SafeFileHandle safeFileHandle = null;
                try
                {
                    // Open the adapter.
                    string adapterName = string.Format("\\\\.\\{0}", guid);
                    Console.WriteLine("Opening network adapter driver: {0}", adapterName);
                    safeFileHandle = NetworkUtils.SafeNativeMethods.CreateFile(adapterName, NetworkUtils.SafeNativeMethods.FileAccess.GenericRead, NetworkUtils.SafeNativeMethods.ShareMode.Read | NetworkUtils.SafeNativeMethods.ShareMode.Write, IntPtr.Zero, NetworkUtils.SafeNativeMethods.CreationDisposition.OpenExisting, 0, IntPtr.Zero);
                    if (safeFileHandle.IsInvalid)
                    {
                        // Read inside the invalid-handle branch, before any other P/Invoke that
                        // saves a last error.
                        int error = Marshal.GetLastWin32Error();
                        Service.Log.Write(Log.LogSeverity.Debug1, source, "CreateFile('{0}') failed with error code {1}", adapterName, error);
                        return error;
                    }

                    // Call the ioctrl to fill the struct.
                    Service.Log.Write(Log.LogSeverity.Debug1, source, "Calling DeviceIoControl on network adapter driver: {0}", adapterName);
                    GCHandle gch = GCHandle.Alloc((uint)NetworkUtils.SafeNativeMethods.NdisOids.OID_GEN_LINK_STATE, GCHandleType.Pinned);
                    IntPtr pInBuffer = gch.AddrOfPinnedObject();
                    // Marshaled size of the class's sequential layout; the driver must return
                    // exactly this many bytes.
                    int LinkStateSize = Marshal.SizeOf(typeof(NDIS_LINK_STATE));
                    IntPtr pOutBuffer = Marshal.AllocHGlobal(LinkStateSize);
                    uint bytesReturned;
                    bool result = NetworkUtils.SafeNativeMethods.DeviceIoControl(safeFileHandle, NetworkUtils.SafeNativeMethods.IOControlCode.IOCTL_NDIS_QUERY_GLOBAL_STATS, pInBuffer, (uint)Marshal.SizeOf(typeof(uint)), pOutBuffer, (uint)LinkStateSize, out bytesReturned, IntPtr.Zero);
                    gch.Free();
                    if (!result)
                    {
                        int error = Marshal.GetLastWin32Error();
                        Marshal.FreeHGlobal(pOutBuffer);
                        Service.Log.Write(Log.LogSeverity.Debug1, source, "DeviceIoControl failed with error code {0}", error);
                        return error;
                    }
                    if (bytesReturned != LinkStateSize)
                    {
                        Marshal.FreeHGlobal(pOutBuffer);
                        Service.Log.Write(Log.LogSeverity.Debug1, source, "DeviceIoControl() returned unexpected size: {0} (expected was: {1}", bytesReturned, LinkStateSize);
                        return 13;
                    }

                    // Clean up and return the Link State.
                    NDIS_LINK_STATE LinkState = (NDIS_LINK_STATE)Marshal.PtrToStructure(pOutBuffer, typeof(NDIS_LINK_STATE));
                    Marshal.FreeHGlobal(pOutBuffer);
                    state = LinkState;
                    return 0;
                }
                catch (Exception e)
                {
                    Console.WriteLine(string.Format("Failed to retrieve Link State for network adapter: {0}", guid), e);
                    throw;
                }
                finally
                {
                    if (safeFileHandle != null)
                        safeFileHandle.Close();
                }
            }
            #endregion
            #region Other
            /// <summary>
            /// Returns the driver's raw 32-bit physical-medium value; the enum conversion happens
            /// in PhysicalMedium.
            /// </summary>
            public static int GetPhysicalMedum(ILogSource source, string guid, out int medium)
            {
                return GetIntValue(source, guid, NetworkUtils.SafeNativeMethods.NdisOids.OID_GEN_PHYSICAL_MEDIUM, out medium);
            }

            /// <summary>
            /// A raw value of 0 from a successful query maps to Connected, and anything else maps
            /// to Unknown. The helper's return code is passed through unchanged.
            /// </summary>
            public static int GetMediaConnectionState(ILogSource source, string guid, out CONST.NDIS_MEDIA_STATE status)
            {
                int connStatus;
                int result = GetIntValue(source, guid, NetworkUtils.SafeNativeMethods.NdisOids.OID_GEN_MEDIA_CONNECT_STATUS, out connStatus);
                if (result == 0 && connStatus == 0)
                    status = CONST.NDIS_MEDIA_STATE.Connected;
                else
                    status = CONST.NDIS_MEDIA_STATE.Unknown;
                return result;
            }

            /// <summary>
            /// Generic four-byte OID query. It returns 0 with the value, the last Win32 error when
            /// opening or the ioctl fails, or 31 when the returned count is not 4. value stays 0 on
            /// every nonzero return, and unexpected exceptions are logged and rethrown.
            /// </summary>
            private static int GetIntValue(ILogSource source, string guid, NetworkUtils.SafeNativeMethods.NdisOids oid, out int value)
            {
                value = 0;
                // TagList.Find looks the OID up in NdisOidsTags so the log line carries a readable
                // name.
                Service.Log.Write(Log.LogSeverity.Debug1, source, "Retrieving oid: 0x{0:x} for network adapter: {1}, id: {2}", oid, TagList.Find(SafeNativeMethods.NdisOidsTags, (int)oid), guid);
                SafeFileHandle safeFileHandle = null;
                try
                {
                    // Open the adapter.
                    string adapterName = string.Format("\\\\.\\{0}", guid);
                    Service.Log.Write(Log.LogSeverity.Debug1, source, "Opening network adapter driver: {0}", adapterName);
                    safeFileHandle = NetworkUtils.SafeNativeMethods.CreateFile(adapterName, NetworkUtils.SafeNativeMethods.FileAccess.GenericRead, NetworkUtils.SafeNativeMethods.ShareMode.Read | NetworkUtils.SafeNativeMethods.ShareMode.Write, IntPtr.Zero, NetworkUtils.SafeNativeMethods.CreationDisposition.OpenExisting, 0, IntPtr.Zero);
                    if (safeFileHandle.IsInvalid)
                    {
                        int error = Marshal.GetLastWin32Error();
                        Service.Log.Write(Log.LogSeverity.Debug1, source, "CreateFile('{0}') failed with error code {1}", adapterName, error);
                        return error;
                    }

                    // Call the ioctrl to fill the struct.
                    Service.Log.Write(Log.LogSeverity.Debug1, source, "Calling DeviceIoControl on network adapter driver: {0}", adapterName);
                    GCHandle gch = GCHandle.Alloc((uint)oid, GCHandleType.Pinned);
                    IntPtr pInBuffer = gch.AddrOfPinnedObject();
                    // The output buffer is 100 bytes so the driver has room, but only a four-byte
                    // answer is accepted below.
                    const int  BUF_SZ = 100;
                    byte[] buffer = new byte[BUF_SZ];
                    IntPtr pOutBuffer = Marshal.AllocHGlobal(buffer.Length);
                    uint bytesReturned;
                    bool result = NetworkUtils.SafeNativeMethods.DeviceIoControl(safeFileHandle, NetworkUtils.SafeNativeMethods.IOControlCode.IOCTL_NDIS_QUERY_GLOBAL_STATS, pInBuffer, (uint)Marshal.SizeOf(typeof(uint)), pOutBuffer, (uint)buffer.Length, out bytesReturned, IntPtr.Zero);
                    gch.Free();
                    if (!result)
                    {
                        int error = Marshal.GetLastWin32Error();
                        Marshal.FreeHGlobal(pOutBuffer);
                        Service.Log.Write(Log.LogSeverity.Debug1, source, "DeviceIoControl failed with error code {0}", error);
                        return error;
                    }
                    // Exactly four bytes are required; for example, an answer of 4 bytes yields
                    // its Int32, while 0 or 8 bytes gives 31.
                    if (bytesReturned != 4)
                    {
                        Marshal.FreeHGlobal(pOutBuffer);
                        Service.Log.Write(Log.LogSeverity.Debug1, source, "DeviceIoControl() returned unexpected size: {0} (expected was: {1}", bytesReturned, buffer.Length);
                        return 31;
                    }

                    // Clean up and return the value.
                    value = Marshal.ReadInt32(pOutBuffer);
                    Marshal.FreeHGlobal(pOutBuffer);
                    Service.Log.Write(Log.LogSeverity.Debug1, source, "Retrieved value {0} for network adapter: {1}", value, guid);
                    return 0;
                }
                catch (Exception e)
                {
                    Service.Log.Write(Log.LogSeverity.Debug1, source, e, "Failed to retrieve oid ({0}) for network adapter: {1}", TagList.Find(SafeNativeMethods.NdisOidsTags, (int)oid), guid);
                    throw;
                }
                finally
                {
                    if (safeFileHandle != null)
                        safeFileHandle.Close();
                }
            }
            #endregion
            #region SafeNativeMethods class

            /// <summary>
            /// P/Invoke declarations plus only the constant values these helpers pass to them.
            /// </summary>
            private static class SafeNativeMethods
            {
                #region Native structs, enums and constants

                [Flags]
                public enum FileAccess : uint
                {
                    GenericRead = 0x80000000,
                }

                [Flags]
                public enum ShareMode : uint
                {
                    Read = 0x00000001,
                    Write = 0x00000002,
                }

                public enum CreationDisposition : uint
                {
                    OpenExisting = 0x00000003,
                }

                [Flags]
                public enum FileAttributes : uint
                {
                    None = 0x00000000,
                }

                [Flags]
                private enum DeviceTypes : uint
                {
                    PhysicalNetcard = 0x00000017,
                }

                [Flags]
                private enum Methods : uint
                {
                    OutDirect = 2,
                }

                [Flags]
                public enum IOControlCode : uint
                {
                    IOCTL_NDIS_QUERY_GLOBAL_STATS = 0x00170002,
                }

                /// <summary>
                /// OIDs sent as the four-byte input buffer of IOCTL_NDIS_QUERY_GLOBAL_STATS. Each
                /// has an NdisOidsTags entry so log lines can show its name.
                /// </summary>
                public enum NdisOids : uint
                {
                    OID_GEN_MEDIA_CONNECT_STATUS    = 0x00010114,// hex value for: 0x00010114
                    OID_GEN_PHYSICAL_MEDIUM         = 0x00010202,	// hex value for: 0x00010202
                    OID_GEN_LINK_STATE              = 0x00010207,	// hex value for: 0x00010207
                    OID_802_3_PERMANENT_ADDRESS     = 0x01010101,	// hex value for: 0x01010101
                    OID_802_3_CURRENT_ADDRESS       = 0x01010102,	// hex value for: 0x01010102
                }

                public static TagList[] NdisOidsTags =
                {
                    new TagList((int) NdisOids.OID_GEN_MEDIA_CONNECT_STATUS, "Connection Status"),  // hex value for: 0x00010114
                    new TagList((int) NdisOids.OID_GEN_PHYSICAL_MEDIUM, "Physical Medium"),     // hex value for: 0x00010202
                    new TagList((int) NdisOids.OID_GEN_LINK_STATE, "Link State"),            // hex value for: 0x00010207
                    new TagList((int) NdisOids.OID_802_3_PERMANENT_ADDRESS, "Permanent Address"),   // hex value for: 0x01010101
                    new TagList((int) NdisOids.OID_802_3_CURRENT_ADDRESS, "Current Address"),     // hex value for: 0x01010102
                };
                #endregion

                #region Native methods
                /// <summary>
                /// SetLastError = true makes the marshaler save the Win32 error for
                /// Marshal.GetLastWin32Error. A failed open comes back as an invalid SafeFileHandle
                /// rather than null, which is why callers test IsInvalid.
                /// </summary>
                [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
                internal static extern SafeFileHandle CreateFile(
                    string lpFileName,
                    FileAccess dwDesiredAccess,
                    ShareMode dwShareMode,
                    IntPtr SecurityAttributes,
                    CreationDisposition dwCreationDisposition,
                    FileAttributes dwFlagsAndAttributes,
                    IntPtr hTemplateFile);

                /// <summary>
                /// The handle is passed as a SafeFileHandle so it stays valid for the duration of
                /// the call. The input and output buffers are raw pointers that the caller
                /// allocates, pins and frees.
                /// </summary>
                [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
                [return: MarshalAsAttribute(UnmanagedType.Bool)]
                public static extern bool DeviceIoControl(
                    SafeFileHandle hDevice,
                    [MarshalAs(UnmanagedType.U4)] 
                    IOControlCode dwIoControlCode,
                    IntPtr lpInBuffer,
                    [MarshalAs(UnmanagedType.U4)] 
                    uint nInBufferSize,
                    IntPtr lpOutBuffer,
                    [MarshalAs(UnmanagedType.U4)] 
                    uint nOutputBufferSize,
                    [MarshalAs(UnmanagedType.U4)] 
                    out uint pBytesReturned,
                    IntPtr pOverlapped);
                #endregion
            }
            #endregion

            // http://msdn.microsoft.com/en-us/library/ms802986.aspx#wirelesslan_portalsworkwirelessly_topic26
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public class NDIS_OBJECT_HEADER
            {
                public byte Type;
                public byte Revision;
                public UInt16 Size;
            }

            /// <summary>
            /// Managed mirror of the driver's link-state output. The field order and types make up
            /// the sequential layout that Marshal.SizeOf measures and PtrToStructure fills, so any
            /// change alters the size GetLinkStatus expects.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public class NDIS_LINK_STATE
            {
                public NDIS_OBJECT_HEADER Header;
                public media_connect_state MediaConnectState;
                public media_duplex_state MediaDuplexState;
                public UInt64 XmitLinkSpeed;
                public UInt64 RcvLinkSpeed;
                public supported_pause_functions PauseFunctions;
                public UInt32 AutoNegotiationFlags;

                /// <summary>
                /// Creates the header so a new instance never has a null Header.
                /// </summary>
                public NDIS_LINK_STATE()
                {
                    Header = new NDIS_OBJECT_HEADER();
                }
            }

            /// <summary>
            /// Implicit values 0, 1 and 2 follow declaration order, so reordering members would
            /// change how raw values from the driver are read.
            /// </summary>
            public enum media_connect_state
            {
                Unknown, // NdisMediaStateUnknown
                Connected, // NdisMediaStateConnected
                Disconnected, // NdisMediaStateDisconnected
            }

            public enum media_duplex_state
            {
                Unknown,// MediaDuplexStateUnknown
                Half,	// MediaDuplexStateHalf
                Full,	// MediaDuplexStateFull
            }

            /// <summary>
            /// Values run in declaration order from 0 for Unsupported to 4 for Unknown.
            /// </summary>
            public enum supported_pause_functions
            {
                Unsupported,	// NdisPauseFunctionsUnsupported
                SendOnly,	// NdisPauseFunctionsSendOnly		
                ReceiveOnly,	// NdisPauseFunctionsReceiveOnly
                SendAndReceive,	// NdisPauseFunctionsSendAndReceive	
                Unknown,	// NdisPauseFunctionsUnknown
            }
        }
    }
}
