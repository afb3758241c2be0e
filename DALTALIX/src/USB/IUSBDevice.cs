/*
 * A USB device present on the machine, as the USB cache reports it: its Plug and Play identity,
 * its descriptors (strings per language) and the interfaces of each configuration.
 * InterfaceList returns 0 with the interfaces of the configuration, or an error code.
 */
using System.Collections.Generic;

namespace DALTALIX.USB
{
	public interface IUSBDevice
	{
		string InstanceID { get; }
		string PDOName { get; }
		string[] ChildInstanceIdList { get; }
		string ClassGUID { get; }
		string SerialNumber { get; }
		string FriendlyName { get; set; }
		string DriverDescription { get; }
		string CompatibleIDs { get; }
		string HardwareIDs { get; }

		byte CurrentConfig { get; }
		byte NumConfigs { get; }
		byte DeviceClass { get; }
		byte DeviceSubClass { get; }
		byte DeviceProtocol { get; }
		int VendorID { get; }
		int ProductID { get; }
		int ProductVersion { get; }
		int USBVersion { get; }
		List<LangString> ManufacturerStrings { get; }
		List<LangString> ProductStrings { get; }
		List<LangString> SerialNumberStrings { get; }

		int InterfaceList(byte configNum, out List<USBInterface> interfaces);
	}
}
