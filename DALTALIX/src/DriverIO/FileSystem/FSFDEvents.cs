/*
 * Managed forms of the file system driver's reports, built by the ToCurrent methods of the IOCTL
 * layouts of every driver version. The report header supplies QueuedTime, DeviceType and
 * DeviceName for the newer layouts; the V0 layouts carry them in the body. Fields a layout lacks
 * keep the defaults set here (DateTime.MinValue, device type -1).
 */
using System;

namespace DALTALIX.DriverIO.FileSystem
{
	public class DeviceBlockedEvent
	{
		public DateTime QueuedTime;
		public Int32 DeviceType;
		public String DeviceName;
		public UInt32 Operation;
		public String MountPoint;
		public Int32 ProcessID;
		public String ProcessLoadPath;

		public DeviceBlockedEvent()
		{
			this.QueuedTime = DateTime.MinValue;
			this.DeviceType = -1;
		}

		public override string ToString()
		{
			return String.Format("Device Blocked:{0}\tQueued Time: {1}{0}" +
									"\tDeviceType: {2}, {3}{0}" +
									"\tDeviceName: {4}{0}" +
									"\tOperation: {5}{0}" +
									"\tMountPoint: {6}{0}" +
									"\tProcess: {7}, {8}",
									Environment.NewLine,
										this.QueuedTime,
										TagList.Find(CONST.DeviceTypeTags, this.DeviceType),
										this.DeviceType,
										this.DeviceName,
										this.Operation,
										this.MountPoint,
										this.ProcessID, this.ProcessLoadPath);
		}
	}

	public class FACAccessEvent
	{
		public DateTime QueuedTime;
		public Int32 DeviceType;
		public String DeviceName;
		public String Filename;
		public UInt32 DesiredAccess;
		public UInt32 ActionTaken;
		public Int32 ClientContext;
		public Int32 GroupTag;
		public Int32 ProcessId;
		public String ProcessLoadPath;

		public FACAccessEvent()
		{
			this.QueuedTime = DateTime.MinValue;
			this.DeviceType = -1;
		}

		public override string ToString()
		{
			return String.Format("File Access:{0}\tQueued Time: {1}{0}" +
									"\tDeviceType: {2}, {3}{0}" +
									"\tDeviceName: {4}{0}" +
									"\tFilename: {5}{0}" +
									"\tDesiredAccess: 0x{6:x}, ActionTaken: 0x{7:x}{0}" +
									"\tContext: {8}, Group: {9}{0}" +
									"\tProcess: {10}, {11}",
									Environment.NewLine,
										this.QueuedTime,
										TagList.Find(CONST.DeviceTypeTags, this.DeviceType),
										this.DeviceType,
										this.DeviceName,
										this.Filename,
										this.DesiredAccess, this.ActionTaken,
										this.ClientContext, this.GroupTag,
										this.ProcessId, this.ProcessLoadPath);
		}
	}

	/// <summary>
	/// An open file's reads and writes as the driver counted them; FileContext identifies the open
	/// across the open-file, first-read and first-write reports of the same file.
	/// </summary>
	public class AllowedReadWriteEvent
	{
		public DateTime QueuedTime;
		public Int32 DeviceType;
		public String DeviceName;
		public UInt64 FileContext;
		public Int64 OpenFileTime;
		public Int64 LastAccessTime;
		public UInt64 BytesRead;
		public UInt64 BytesWritten;
		public String Filename;
		public UInt64 FileSize;
		public Int32 ProcessId;
		public UInt32 DesiredAccess;
		public UInt32 CreateOptions;
		public UInt32 CreateStatusInfo;
		public Int32 ClientContext;
		public Int32 GroupTag;
		public String ProcessLoadPath;

		public AllowedReadWriteEvent()
		{
			this.QueuedTime = DateTime.MinValue;
			this.DeviceType = -1;
		}

		public override string ToString()
		{
			return String.Format("Read/Write:{0}\tQueued Time: {1}{0}" +
									"\tDeviceType: {2}, {3}{0}" +
									"\tDeviceName: {4}{0}" +
									"\tFilename: {5}, Size: {6}{0}" +
									"\tRead: {7}, Written: {8}{0}" +
									"\tProcess: {9}, {10}",
									Environment.NewLine,
										this.QueuedTime,
										TagList.Find(CONST.DeviceTypeTags, this.DeviceType),
										this.DeviceType,
										this.DeviceName,
										this.Filename, this.FileSize,
										this.BytesRead, this.BytesWritten,
										this.ProcessId, this.ProcessLoadPath);
		}
	}

	/// <summary>
	/// A device of a controlled class arrived (IsAddDevice nonzero) or left, with the access the
	/// device access control driver applied to it.
	/// </summary>
	public class ZESDAC_AddRemoveDeviceEvent
	{
		public DateTime QueuedTime;
		public Int32 DeviceType;
		public int IsAddDevice;
		public String DeviceClassGUID;
		public String DeviceClassName;
		public String DeviceFriendlyName;
		public int CurrentHDCAccess;

		public override string ToString()
		{
			return String.Format("{0} Device:{1}\tClass: {2}, {3}{1}\tName: {4}{1}\tAccess: 0x{5:x}",
									this.IsAddDevice != 0 ? "Add" : "Remove",
									Environment.NewLine,
									this.DeviceClassName, this.DeviceClassGUID,
									this.DeviceFriendlyName,
									this.CurrentHDCAccess);
		}
	}

	/// <summary>
	/// Read/write report of the device access control driver; it carries no fields of its own yet.
	/// </summary>
	public class DACReadWriteEvent
	{
	}

	/// <summary>
	/// Text for the device type codes of the driver's reports (FSFD_Type).
	/// </summary>
	public static class CONST
	{
		/// <summary>
		/// Names of the access actions of a file access rule (FileProtectionAction).
		/// </summary>
		public static TagList[] DFACActionTags = new TagList[]
		{
			new TagList((int)FileProtectionAction.NotSet, "NotSet"),
			new TagList((int)FileProtectionAction.Allow, "Allow"),
			new TagList((int)FileProtectionAction.Deny, "Deny"),
		};

		/// <summary>
		/// Names of the scopes of a file access rule (FileProtectionPolicyScope).
		/// </summary>
		public static TagList[] DFACEntryTypeTags = new TagList[]
		{
			new TagList((int)FileProtectionPolicyScope.Invalid, "Invalid"),
			new TagList((int)FileProtectionPolicyScope.File, "file"),
			new TagList((int)FileProtectionPolicyScope.Path, "path"),
			new TagList((int)FileProtectionPolicyScope.Directory, "directory"),
			new TagList((int)FileProtectionPolicyScope.Subtree, "subtree"),
			new TagList((int)FileProtectionPolicyScope.SingleDevice, "device"),
		};

		public static TagList[] DeviceTypeTags = new TagList[]
		{
			new TagList(FSFD_Type.UNKNOWN, "Unknown"),
			new TagList(FSFD_Type.FIXED, "Fixed"),
			new TagList(FSFD_Type.CDROM, "CDROM"),
			new TagList(FSFD_Type.REMOVABLE, "Removable"),
			new TagList(FSFD_Type.FLOPPY_DISK, "Floppy"),
			new TagList(FSFD_Type.WPD, "Portable"),
			new TagList(FSFD_Type.MOUSE, "Mouse"),
			new TagList(FSFD_Type.KEYBOARD, "Keyboard"),
		};
	}

	/// <summary>
	/// Carries the failing step and the device access control driver's Win32 status.
	/// </summary>
	[Serializable]
	public class ZESDACException : Exception
	{
		public ZESDACException(string methodName, int win32ErrorCode)
			: base(String.Format("Device access control driver request failed: {0} [0x{1:x}]", methodName, win32ErrorCode))
		{
		}
	}

	/// <summary>
	/// Result codes of the file system driver's requests; 0 is success.
	/// </summary>
	public static class FSFDError
	{
		public const int Success = 0;
	}
}
