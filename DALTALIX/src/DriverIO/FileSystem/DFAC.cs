/*
 * Entries of the driver's file access control lists, as the add, remove and query requests carry
 * them: DFACFile for a file rule, DFACProcess for a rule bound to a process. Both are value
 * layouts embedded in the request records, so Set copies another entry into one.
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX.DriverIO.FileSystem
{
	/// <summary>
	/// Action the driver takes for one kind of access to a protected file.
	/// </summary>
	public enum FileProtectionAction
	{
		NotSet = 0,
		Allow = 1,
		Deny = 2,
	}

	/// <summary>
	/// What a rule's name stands for: a file, a path, a directory, a directory with its subtree,
	/// or a whole device.
	/// </summary>
	public enum FileProtectionPolicyScope
	{
		Invalid = 0,
		File = 1,
		Path = 2,
		Directory = 3,
		Subtree = 4,
		SingleDevice = 5,
	}

	[Flags]
	public enum DFACEntryFlags : uint
	{
		None = 0,
		/// <summary>
		/// The entry is kept by the driver across restarts.
		/// </summary>
		FLAG_FPEntryPersist = 0x00000001,
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct DFACFile
	{
		public UInt32 ClientContext;
		public UInt32 GroupTag;
		public UInt32 EntryFlags;
		public UInt32 EntryType;
		public UInt32 ReportMask;
		public Int32 DeviceType;
		public UInt32 ReadAccessAction;
		public UInt32 WriteAccessAction;
		public UInt32 ExecuteAccessAction;
		public UInt32 OtherAccessAction;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string DeviceName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string Name;

		public void Set(DFACFile other)
		{
			this = other;
		}
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct DFACProcess
	{
		public UInt32 ClientContext;
		public UInt32 GroupTag;
		public UInt32 EntryFlags;
		public UInt32 EntryType;
		public UInt32 ReportMask;
		public Int32 DeviceType;
		public UInt32 ReadAccessAction;
		public UInt32 WriteAccessAction;
		public UInt32 ExecuteAccessAction;
		public UInt32 OtherAccessAction;
		public Int32 ProcessId;
		public Int32 ProcessLoadDeviceType;
		public UInt32 ProcessLoadPathType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string DeviceName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string Name;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string ProcessLoadDevice;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string ProcessLoadPath;

		public void Set(DFACProcess other)
		{
			this = other;
		}
	}

	/// <summary>
	/// Settings record of the driver's global settings diagnostic; no caller reads its fields.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DIAG_GLOBAL_SETTINGS
	{
	}

	/// <summary>
	/// Per-drive record of the driver's drive diagnostic; no caller reads its fields.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DriveSettings
	{
	}

	/// <summary>
	/// Reply body of an application callback; no caller fills its fields.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct GUSResponse
	{
	}
}
