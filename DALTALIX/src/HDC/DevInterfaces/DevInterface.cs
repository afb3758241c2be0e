/*
 * One device interface found by DevInterfaceList: the interface class it was enumerated under,
 * the setup class and device instance of the device that exposes it, and its device path.
 * DeviceNumber is filled later by callers that ask the storage stack for the device's number.
 */
using System;

namespace DALTALIX.HDC.DevInterfaces
{
	public class DevInterface
	{
		public DevInterface(Guid classGuid, Guid interfaceGuid, string devicePath, uint devInst)
		{
			ClassGuid = classGuid;
			InterfaceGuid = interfaceGuid;
			DevicePath = devicePath;
			DevInst = devInst;
		}

		public Guid ClassGuid { get; set; }
		public Guid InterfaceGuid { get; set; }
		public string DevicePath { get; set; }
		public uint DevInst { get; set; }
		/// <summary>
		/// Null until a caller reads it from the storage stack.
		/// </summary>
		public DALTALIX.Volumes.VolumeIO.STORAGE_DEVICE_NUMBER DeviceNumber { get; set; }
	}
}
