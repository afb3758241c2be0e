/*
 * Holds one device-to-mount-point mapping in a sequential Unicode layout for marshalling, and
 * formats it as multi-line text showing the device type's tag beside its number.
 */
using System;
using System.Runtime.InteropServices;


namespace DALTALIX.DriverIO.FileSystem
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] 
	public class MountPointMapEvent
	{
		public DateTime QueuedTime;
		public Int32 DeviceType;
		/// <summary>
		/// Inline fixed-width buffer, so the record's marshalled size stays constant.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public String DeviceName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public String MountPoint;

		public MountPointMapEvent() 
		{
			this.QueuedTime = DateTime.MinValue;
			this.DeviceType = -1;
		}

		public override string ToString()
		{
			return String.Format("Mount Point Map:{0}\tQueued Time: {1}{0}" +
									"\tDeviceType: {2}, {3}{0}" +
									"\tDeviceName: {4}{0}\tMountPoint: {5}",
									Environment.NewLine,
									 this.QueuedTime,
									TagList.Find( CONST.DeviceTypeTags, this.DeviceType ),
									this.DeviceType,
									this.DeviceName,
									this.MountPoint);
		}
	}
}
