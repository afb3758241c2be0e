/*
 * Holds one blocked-write record naming the device, file and process involved, and formats it as
 * multi-line log text with the device type's tag beside its number.
 */
using System;

namespace DALTALIX.DriverIO.FileSystem
{
	public class WriteBlockedEvent
	{
		public DateTime QueuedTime;
		public Int32 DeviceType;
		public String DeviceName;
		public String Filename;
		public Int32 ProcessId;
		public String ProcessLoadPath;

		public WriteBlockedEvent()
		{
			this.QueuedTime = DateTime.MinValue;
			this.DeviceType = -1;
		}

		public override string ToString()
		{
			// The final line shows the process id, then its load path, separated by a comma.
			return String.Format("Write Blocked:{0}\tQueued Time: {1}{0}" + 
									"\tDeviceType: {2}, {3}{0}" + 
									"\tDeviceName: {4}{0}" + 
									"\tFilename: {5}{0}" + 
									"\tProcess: {6}, {7}",
									Environment.NewLine,
										this.QueuedTime,
										TagList.Find(CONST.DeviceTypeTags, this.DeviceType),
										this.DeviceType,
										this.DeviceName,
										this.Filename,
										this.ProcessId, this.ProcessLoadPath);
		}
	}
}
