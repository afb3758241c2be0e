/*
 * Queries an NDIS network adapter driver directly for a MAC address, the link state or a single
 * 32-bit value. Every query repeats the same steps: open the device path \\.\ plus the adapter
 * GUID with CreateFile, pin the 4-byte OID and pass it as input to DeviceIoControl with
 * IOCTL_NDIS_QUERY_GLOBAL_STATS, check that the driver returned exactly the expected number of
 * bytes, then copy the result out of an unmanaged buffer. A query returns 0 on success, the Win32
 * error code when opening or the control call fails, or a DriverIO error code when the size is
 * wrong. Exceptions are logged and rethrown, and the device handle is closed in every case.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using DALTALIX.Log;

namespace DALTALIX.Diagnostics
{
	/// <summary>
	/// Holds no state; every query opens its own device handle, so calls for different adapters do
	/// not depend on each other.
	/// </summary>
	public static class NetworkUtils
	{
		#region - Public Methods -
		/// <summary>
		/// Retrieves the adapter's current MAC address.
		/// </summary>
		/// <param name="guid">the GUID of the the device driver</param>
		/// <param name="addr">receives the current MAC address</param>
		/// <returns>an error value</returns>
		public static int GetCurrentMacAddress(string guid, out PhysicalAddress addr)
		{
			// Both public MAC methods only choose the OID; GetMacAddress opens the device, sends
			// the query and checks the reply.
			return GetMacAddress(guid,
								 SafeNativeMethods.NdisOids.OID_802_3_CURRENT_ADDRESS,
				out addr);
		}

		/// <summary>
		/// Retrieves the adapter's permanent MAC address.
		/// </summary>
		/// <param name="guid">the GUID of the the device driver</param>
		/// <param name="addr">receives the permanent MAC address</param>
		/// <returns>an error value</returns>
		public static int GetPermanentMacAddress(string guid, out PhysicalAddress addr)
		{
			return GetMacAddress(guid,
								 SafeNativeMethods.NdisOids.OID_802_3_PERMANENT_ADDRESS,
								 out addr);
		}
		#endregion
		#region - Native Methods -
		/// <summary>
		/// WARNING: Only use the methods in this class in a safe calling context!
		/// </summary>
		private static class SafeNativeMethods
		{
			// The maximum size of a Media Access Control (MAC) address.
			internal const int MaxilenEthAddr = 6;

			#region Win32
			/// <summary>
			/// SetLastError makes the runtime keep this call's Win32 error, which the queries read
			/// with Marshal.GetLastWin32Error when the returned handle is invalid.
			/// </summary>
			[DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true, CharSet = CharSet.Auto)]
			internal static extern SafeFileHandle CreateFile(string lpFileName,
															 FileAccess dwDesiredAccess,
															 ShareMode dwShareMode,
															 IntPtr SecurityAttributes,
															 CreationDisposition dwCreationDisposition,
															 FileAttributes dwFlagsAndAttributes,
															 IntPtr hTemplateFile);

			/// <summary>
			/// Both buffers are passed as raw pointers that the caller owns and frees, and
			/// pBytesReturned tells how much of the output buffer the driver filled.
			/// </summary>
			[DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true, CharSet = CharSet.Auto)]
			public static extern Boolean DeviceIoControl(SafeFileHandle hDevice,
														 [MarshalAs(UnmanagedType.U4)] IOControlCode dwIoControlCode,
														 IntPtr lpInBuffer,
														 [MarshalAs(UnmanagedType.U4)] uint nInBufferSize,
														 IntPtr lpOutBuffer,
														 [MarshalAs(UnmanagedType.U4)] uint nOutputBufferSize,
														 [MarshalAs(UnmanagedType.U4)] out uint pBytesReturned,
														 IntPtr pOverlapped);

			#endregion
			#region Win32 Enums
			/// <summary>
			/// These enums hold only the single values the queries pass to CreateFile.
			/// </summary>
			[Flags]
			public enum FileAccess : uint
			{
				GenericRead = 0x80000000,
			}

			[Flags]
			public enum ShareMode : uint
			{
				Read = 0x1,
				Write = 0x2,
			}

			public enum CreationDisposition : uint
			{
				OpenExisting = 3,
			}

			[Flags]
			public enum FileAttributes : uint
			{
				None = 0x00000000,
			}

			[Flags]
			private enum DeviceTypes : uint
			{
				PhysicalNetcard = 23,
			}

			[Flags]
			private enum Methods : uint
			{
				OutDirect = 2,
			}

			[Flags]
			public enum IOControlCode : uint
			{
				/// <summary>
				/// Worked from DeviceTypes and Methods: PhysicalNetcard 23 is 0x17, shifted left by
				/// 16 gives 0x170000, and OR-ing OutDirect 2 gives 0x170002.
				/// </summary>
				IOCTL_NDIS_QUERY_GLOBAL_STATS = 0x170002, //0x170002 = (FILE_DEVICE_PHYSICAL_NETCARD<<16) | (0<<2) | METHOD_OUT_DIRECT.
			}

			/// <summary>
			/// The values are written in decimal and match the hex in each summary, for example
			/// 65812 is 0x10114; each is cast to uint and pinned as the 4-byte input buffer.
			/// </summary>
			public enum NdisOids : uint
			{
				/// <summary>
				/// ndis.h:
				/// OID_GEN_MEDIA_CONNECT_STATUS - Type: NDIS_MEDIA_STATE - Returns whether an NDIS miniport is connected to medium. - End Windows 98 -
				/// Value 0x00010114
				/// </summary>
				OID_GEN_MEDIA_CONNECT_STATUS = 65812u,
				/// <summary>
				/// ntddndis.h:
				/// The medium type input tells the NDIS driver what type of media-specific capabilities are to be reported in response to the Query.
				/// The Query operation itself returns a single uint specifying the type of physical medium, Value 0x00010202
				/// </summary>
				OID_GEN_PHYSICAL_MEDIUM = 66050u,
				/// <summary>
				/// Retrieves link status
				/// Value 0x00010207
				/// </summary>
				OID_GEN_LINK_STATE = 66055u,
				/// <summary>
				/// OID_802_3_PERMANENT_ADDRESS
				/// Value 0x01010101
				/// </summary>
				OID_802_3_PERMANENT_ADDRESS = 16843009u,
				/// <summary>
				/// OID_802_3_CURRENT_ADDRESS
				/// Value 0x01010102
				/// </summary>
				OID_802_3_CURRENT_ADDRESS = 16843010u,
			}

			/// <summary>
			/// Labels that GetIntValue looks up for its log messages; each uint OID is cast to int,
			/// and all of them are below int.MaxValue, so the cast keeps the value.
			/// </summary>
			public static TagList[] NdisOidsTags = { 
				new TagList((int)NdisOids.OID_GEN_MEDIA_CONNECT_STATUS, "Connection Status"),
				new TagList((int)NdisOids.OID_GEN_PHYSICAL_MEDIUM, "Physical Medium"),
				new TagList((int)NdisOids.OID_GEN_LINK_STATE, "Link State"),

				new TagList((int)NdisOids.OID_802_3_PERMANENT_ADDRESS, "Permanent Address"),
				new TagList((int)NdisOids.OID_802_3_CURRENT_ADDRESS, "Current Address")};
			#endregion
		}
		#endregion
		#region - Core Methods -
		/// <summary>
		/// Retrieves the mac address.
		/// </summary>
		/// <param name="guid">The GUID.</param>
		/// <param name="oid">The oid.</param>
		/// <returns></returns>
		private static int GetMacAddress(string guid, SafeNativeMethods.NdisOids oid, out PhysicalAddress addr)
		{
			// Default to an empty PhysicalAddress.
			addr = PhysicalAddress.None;

			Service.Log.Write(LogSeverity.Information, LogCat.Diag,
				"Retrieving MAC address for network adapter: {0}", guid);

			SafeFileHandle deviceHandle = null;
			try
			{
				// Example:
				// guid = "{8649BE33-F0C5-4694-B6A5-6A7BA3AFD70A}";
				string deviceName = string.Format("\\\\.\\{0}", guid);
				Service.Log.Write(LogSeverity.Information, LogCat.Diag,
					"Opening network adapter driver: {0}", deviceName);
				// Opens for read only, shares read and write with other openers, and uses
				// OpenExisting, so the call fails rather than creating anything when no device of
				// that name exists.
				deviceHandle = SafeNativeMethods.CreateFile(deviceName,
															SafeNativeMethods.FileAccess.GenericRead,
															SafeNativeMethods.ShareMode.Read |
															SafeNativeMethods.ShareMode.Write,
															IntPtr.Zero,
															SafeNativeMethods.CreationDisposition.OpenExisting,
															SafeNativeMethods.FileAttributes.None,
															IntPtr.Zero);
				if (deviceHandle.IsInvalid)
				{
					// The error is read right after CreateFile and before the log call, so the
					// code returned is the one CreateFile set.
					int win32Error = Marshal.GetLastWin32Error();
					Service.Log.Write(LogSeverity.Information, LogCat.Diag,
						"CreateFile('{0}') failed with error code {1}", deviceName, win32Error);

					return win32Error;
				}

				Service.Log.Write(LogSeverity.Information, LogCat.Diag,
					"Calling DeviceIoControl on network adapter driver: {0}", deviceName);
				// The OID is boxed and pinned so the driver reads from an address the garbage
				// collector cannot move during the call; its input size is sizeof(uint), 4 bytes.
				GCHandle pinnedOid = GCHandle.Alloc((uint)oid, GCHandleType.Pinned);
				IntPtr pinnedOidPtr = pinnedOid.AddrOfPinnedObject();

				byte[] outBuffer = new byte[SafeNativeMethods.MaxilenEthAddr];
				// The driver writes into unmanaged memory of MaxilenEthAddr bytes, 6, which each
				// return path below releases with FreeHGlobal.
				IntPtr outBufferPointer = Marshal.AllocHGlobal(outBuffer.Length);

				// Send OID->Driver and recieve our data
				uint returnedByteCount;
				// lpOverlapped is zero and the handle was opened without overlapped flags, so the
				// call blocks until the driver answers.
				bool success = SafeNativeMethods.DeviceIoControl(deviceHandle,
																 SafeNativeMethods.IOControlCode.IOCTL_NDIS_QUERY_GLOBAL_STATS,
																 pinnedOidPtr, (uint)Marshal.SizeOf(typeof(uint)),
																 outBufferPointer, (uint)outBuffer.Length, out returnedByteCount, IntPtr.Zero);
				// The pin is released before the result checks, so none of the early returns below
				// leaves the OID pinned.
				pinnedOid.Free();

				if (!success)
				{
					int win32Error = Marshal.GetLastWin32Error();
					Marshal.FreeHGlobal(outBufferPointer);
					Service.Log.Write(LogSeverity.Information, LogCat.Diag,
						"DeviceIoControl failed with error code {0}", win32Error);

					return win32Error;
				}

				// Only exactly 6 bytes is accepted; a shorter reply gives FILE_FAULTYSIZE and addr
				// stays None.
				if (returnedByteCount != outBuffer.Length)
				{
					Marshal.FreeHGlobal(outBufferPointer);
					Service.Log.Write(LogSeverity.Information, LogCat.Diag,
						"DeviceIoControl() returned unexpected size: {0} (expected was: {1}",
						returnedByteCount, outBuffer.Length);

					return (int)DALTALIX.DriverIO.Errors.FILE_FAULTYSIZE;
				}

				// The bytes are copied to the managed array before the unmanaged buffer is freed,
				// and PhysicalAddress keeps them in the order the driver wrote them.
				Marshal.Copy(outBufferPointer, outBuffer, 0, outBuffer.Length);
				Marshal.FreeHGlobal(outBufferPointer);

				PhysicalAddress result = new PhysicalAddress(outBuffer);
				Service.Log.Write(LogSeverity.Information, LogCat.Diag,
					"Retrieved MAC address {0} for network adapter: {1}", result, guid);
				addr = result;
				return 0;
			}
			catch (Exception ex)
			{
				Service.Log.Write(LogSeverity.Information, LogCat.Diag, ex,
					"Failed to retrieve MAC address for network adapter: {0}", guid);

				// A plain throw keeps the original stack; the DirectAdapterInfo wrappers catch it
				// and turn it into an error code.
				throw;
			}
			finally
			{
				// Runs after every return and after the rethrow; deviceHandle is null only if
				// CreateFile itself threw.
				if (deviceHandle != null)
					deviceHandle.Close();
			}
		}
		#endregion
		#region - Link Status OIDs -
		/// <summary>
		/// Classes with sequential layout so Marshal.PtrToStructure can fill an existing instance;
		/// bytes are mapped in field order, and this header takes 1 + 1 + 2 = 4 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public class NDIS_OBJECT_HEADER
		{
			public byte Type;
			public byte Revision;
			public ushort Size;
		}

		/// <summary>
		/// Field order and sizes must match the driver's reply: after the header come two int-sized
		/// enums, two 8-byte speeds, one int-sized enum and a 4-byte flag word. Marshal.SizeOf of
		/// this class sets both the buffer size and the exact byte count the driver must return.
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
			/// Header is allocated here so the instance already has a header object when
			/// PtrToStructure fills it.
			/// </summary>
			public NDIS_LINK_STATE()
			{
				this.Header = new NDIS_OBJECT_HEADER();
			}
		}

		/// <summary>
		/// These numbers are compared against what the driver wrote, so renumbering them would
		/// misread the reply.
		/// </summary>
		public enum media_connect_state
		{
			Unknown = 0,
			Connected = 1,
			Disconnected = 2
		}

		public enum media_duplex_state
		{
			Unknown = 0,
			Half = 1,
			Full = 2
		}

		public enum supported_pause_functions
		{
			Unsupported = 0,
			SendOnly = 1,
			ReceiveOnly = 2,
			SendAndReceive = 3,
			Unknown = 4
		}

		/// <summary>
		/// Retrieves link state of an adapter
		/// </summary>
		/// <param name="guid">name of driver</param>
		/// <param name="state">value to return</param>
		/// <returns>an error value</returns>
		public static int GetLinkStatus(string guid, out NDIS_LINK_STATE state)
		{
			// state stays null on every non-zero return.
			state = null;

			Service.Log.Write(LogSeverity.Information, LogCat.Diag,
				"Retrieving Link Status address for network adapter: {0}", guid);

			SafeFileHandle deviceHandle = null;
			try
			{
				// Example:
				// guid = "{8649BE33-F0C5-4694-B6A5-6A7BA3AFD70A}";
				string deviceName = string.Format("\\\\.\\{0}", guid);
				Service.Log.Write(LogSeverity.Information, LogCat.Diag,
					"Opening network adapter driver: {0}", deviceName);
				deviceHandle = SafeNativeMethods.CreateFile(deviceName,
															SafeNativeMethods.FileAccess.GenericRead,
															SafeNativeMethods.ShareMode.Read |
															SafeNativeMethods.ShareMode.Write,
															IntPtr.Zero,
															SafeNativeMethods.CreationDisposition.OpenExisting,
															SafeNativeMethods.FileAttributes.None,
															IntPtr.Zero);
				if (deviceHandle.IsInvalid)
				{
					int win32Error = Marshal.GetLastWin32Error();
					Service.Log.Write(LogSeverity.Information, LogCat.Diag,
						"CreateFile('{0}') failed with error code {1}", deviceName, win32Error);

					return win32Error;
				}

				Service.Log.Write(LogSeverity.Information, LogCat.Diag,
					"Calling DeviceIoControl on network adapter driver: {0}", deviceName);
				// Same open and pin steps as GetMacAddress, with the OID fixed to
				// OID_GEN_LINK_STATE.
				GCHandle pinnedOid = GCHandle.Alloc((uint)SafeNativeMethods.NdisOids.OID_GEN_LINK_STATE, GCHandleType.Pinned);
				IntPtr pinnedOidPtr = pinnedOid.AddrOfPinnedObject();

				// The output buffer is exactly the marshaled size of NDIS_LINK_STATE, so the
				// driver cannot write more than the structure holds.
				int bsize = Marshal.SizeOf(typeof(NDIS_LINK_STATE));

				IntPtr outBufferPointer = Marshal.AllocHGlobal(bsize);

				// Send OID->Driver and recieve our data
				uint returnedByteCount;
				bool success = SafeNativeMethods.DeviceIoControl(deviceHandle,
																 SafeNativeMethods.IOControlCode.IOCTL_NDIS_QUERY_GLOBAL_STATS,
																 pinnedOidPtr, (uint)Marshal.SizeOf(typeof(uint)),
																 outBufferPointer, (uint)bsize, out returnedByteCount, IntPtr.Zero);
				pinnedOid.Free();

				if (!success)
				{
					int win32Error = Marshal.GetLastWin32Error();
					Marshal.FreeHGlobal(outBufferPointer);
					Service.Log.Write(LogSeverity.Information, LogCat.Diag,
						"DeviceIoControl failed with error code {0}", win32Error);

					return win32Error;
				}

				if (returnedByteCount != bsize)
				{
					Marshal.FreeHGlobal(outBufferPointer);
					Service.Log.Write(LogSeverity.Information, LogCat.Diag,
						"DeviceIoControl() returned unexpected size: {0} (expected was: {1}",
						returnedByteCount, bsize);

					// A size mismatch here returns FILE_NOT_ACCEPTED, not the FILE_FAULTYSIZE
					// returned by the other two queries.
					return (int)DALTALIX.DriverIO.Errors.FILE_NOT_ACCEPTED;
				}

				NDIS_LINK_STATE result = new NDIS_LINK_STATE();
				// Copies the buffer field by field into the new object before the buffer is freed.
				Marshal.PtrToStructure(outBufferPointer, result);

				Marshal.FreeHGlobal(outBufferPointer);

				state = result;
				return 0;
			}
			catch (Exception ex)
			{
				Service.Log.Write(LogSeverity.Information, LogCat.Diag, ex,
					"Failed to retrieve Link State for network adapter: {0}", guid);

				throw;
			}
			finally
			{
				if (deviceHandle != null)
					deviceHandle.Close();
			}
		}
		#endregion
		#region - PHYSICAL MEDIA OID -
		/// <summary>
		/// Returns the type of physical medium for the adapter identified by guid.
		/// </summary>
		/// <param name="guid">name of driver</param>
		/// <param name="medium">value to return</param>
		/// <returns>an error value</returns>
		public static int GetPhysicalMedum(string guid, out int medium)
		{
			// !OID_GEN_PHYSICAL_MEDIUM_EX
			return GetIntValue(guid, SafeNativeMethods.NdisOids.OID_GEN_PHYSICAL_MEDIUM, out medium);
		}

		/// <summary>
		/// Retrieves the media state of an adapter
		/// </summary>
		/// <param name="guid">name of driver</param>
		/// <param name="status">value to return</param>
		/// <returns>an error value</returns>
		public static int GetMediaConnectionState(string guid, out DALTALIX.DriverIO.Firewall.CONST.NDIS_MEDIA_STATE status)
		{
			int value;
			int result = GetIntValue(guid, SafeNativeMethods.NdisOids.OID_GEN_MEDIA_CONNECT_STATUS, out value);
			// Only a raw 0 from a successful query is mapped to Connected; any other value, for
			// example 1, maps to Unknown, so Disconnected is never produced here. The driver result
			// code is returned unchanged alongside it.
			if (result == 0 && value == 0)
			{
				status = DALTALIX.DriverIO.Firewall.CONST.NDIS_MEDIA_STATE.Connected;
				return result;
			}

			status = DALTALIX.DriverIO.Firewall.CONST.NDIS_MEDIA_STATE.Unknown;
			return result;
		}
		/// <summary>
		/// Retrieves an int value from the driver.
		/// </summary>
		/// <param name="guid">The GUID.</param>
		/// <param name="oid">The oid.</param>
		/// <returns></returns>
		private static int GetIntValue(string guid, SafeNativeMethods.NdisOids oid, out int value)
		{
			// Default to zero.
			value = 0;

			Service.Log.Write(LogSeverity.Information, LogCat.Diag,
				"Retrieving oid: 0x{0:x} ({1}) for network adapter: {2}", oid,
				TagList.Find(SafeNativeMethods.NdisOidsTags, (int)oid), guid);

			SafeFileHandle deviceHandle = null;
			try
			{
				// Example:
				// guid = "{8649BE33-F0C5-4694-B6A5-6A7BA3AFD70A}";
				string deviceName = string.Format("\\\\.\\{0}", guid);
				Service.Log.Write(LogSeverity.Information, LogCat.Diag,
					"Opening network adapter driver: {0}", deviceName);
				deviceHandle = SafeNativeMethods.CreateFile(deviceName,
															SafeNativeMethods.FileAccess.GenericRead,
															SafeNativeMethods.ShareMode.Read |
															SafeNativeMethods.ShareMode.Write,
															IntPtr.Zero,
															SafeNativeMethods.CreationDisposition.OpenExisting,
															SafeNativeMethods.FileAttributes.None,
															IntPtr.Zero);
				if (deviceHandle.IsInvalid)
				{
					int win32Error = Marshal.GetLastWin32Error();
					Service.Log.Write(LogSeverity.Information, LogCat.Diag,
						"CreateFile('{0}') failed with error code {1}", deviceName, win32Error);

					return win32Error;
				}

				Service.Log.Write(LogSeverity.Information, LogCat.Diag,
					"Calling DeviceIoControl on network adapter driver: {0}", deviceName);
				GCHandle pinnedOid = GCHandle.Alloc((uint)oid, GCHandleType.Pinned);
				IntPtr pinnedOidPtr = pinnedOid.AddrOfPinnedObject();

				// The driver may write up to 100 bytes, but only a reply of exactly sizeof(int), 4
				// bytes, passes the size check below.
				byte[] outBuffer = new byte[100];
				IntPtr outBufferPointer = Marshal.AllocHGlobal(outBuffer.Length);

				// Send OID->Driver and recieve our data
				uint returnedByteCount;
				bool success = SafeNativeMethods.DeviceIoControl(deviceHandle,
																 SafeNativeMethods.IOControlCode.IOCTL_NDIS_QUERY_GLOBAL_STATS,
																 pinnedOidPtr, (uint)Marshal.SizeOf(typeof(uint)),
																 outBufferPointer, (uint)outBuffer.Length, out returnedByteCount, IntPtr.Zero);
				pinnedOid.Free();

				if (!success)
				{
					int win32Error = Marshal.GetLastWin32Error();
					Marshal.FreeHGlobal(outBufferPointer);
					Service.Log.Write(LogSeverity.Information, LogCat.Diag,
						"DeviceIoControl failed with error code {0}", win32Error);

					return win32Error;
				}

				// The check uses sizeof(int), not the buffer length, so an 8-byte reply into the
				// 100-byte buffer is rejected with FILE_FAULTYSIZE.
				if (returnedByteCount != sizeof(int))
				{
					Marshal.FreeHGlobal(outBufferPointer);
					Service.Log.Write(LogSeverity.Information, LogCat.Diag,
						"DeviceIoControl() returned unexpected size: {0} (expected was: {1}",
						returnedByteCount, outBuffer.Length);

					return (int)DALTALIX.DriverIO.Errors.FILE_FAULTYSIZE;
				}

				// Reads the first four bytes as a native-endian Int32 before the buffer is freed.
				value = Marshal.ReadInt32(outBufferPointer);

				Marshal.FreeHGlobal(outBufferPointer);

				Service.Log.Write(LogSeverity.Information, LogCat.Diag,
					"Retrieved value {0} for network adapter: {1}", value, guid);
				return 0;
			}
			catch (Exception ex)
			{
				Service.Log.Write(LogSeverity.Information, LogCat.Diag, ex,
					"Failed to retrieve oid ({0}) for network adapter: {1}", TagList.Find(SafeNativeMethods.NdisOidsTags, (int)oid), guid);

				throw;
			}
			finally
			{
				if (deviceHandle != null)
					deviceHandle.Close();
			}
		}
		#endregion
	}
}
