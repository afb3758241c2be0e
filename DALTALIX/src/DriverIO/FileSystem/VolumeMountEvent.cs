/*
 * Holds one volume mount or unmount record and formats it as multi-line log text, pairing the
 * device type's tag with its raw number.
 */
using System;

namespace DALTALIX.DriverIO.FileSystem
{
	public class VolumeMountEvent
	{
		public const UInt32 MOUNT = 1;
		public const UInt32 UNMOUNT = 0;

		public DateTime QueuedTime;
		public Int32 DeviceType;
		public String DeviceName;
		/// <summary>
		/// Holds MOUNT (1) or UNMOUNT (0); ToString prints the raw number, not a word.
		/// </summary>
		public UInt32 IsMountEvent;
		public String MountPoint;

	    public VolumeMountEvent()
		{
			this.QueuedTime = DateTime.MinValue;
			this.DeviceType = -1;
		}

		public override string ToString()
		{
			return String.Format("Volume Mount:{0}\tQueued Time: {1}{0}" + 
								"\tMount: {2}{0}\tDeviceType: {3}, {4}{0}" + 
								"\tDeviceName: {5}{0}" + 
								"\tMountPoint: {6}",
									Environment.NewLine,
									this.QueuedTime,
									this.IsMountEvent,

									TagList.Find( CONST.DeviceTypeTags, this.DeviceType ),
									this.DeviceType,
									this.DeviceName,
									this.MountPoint);
		}
	}
}
