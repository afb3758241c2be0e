/*
 * A USB device (or one configuration of it) as the USB device store keeps it: its identity and
 * descriptors, the access it was given, when it was seen, and the rule matching and XML of the
 * store. USBManagedDevice implements it.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace DALTALIX.USB
{
    public interface IUSBStoredDevice
    {
        string ReportId { get; set; }
        string osDeviceID { get; set; }
        string osDeviceParentID { get; set; }
        Guid osDeviceClass { get; set; }
        string osDescription { get; set; }
        string PDOName { get; set; }
        bool Active { get; set; }
        int Connected { get; set; }
        DateTime FirstSeen { get; set; }
        DateTime LastSeen { get; set; }
        USBAccess Access { get; set; }

        List<USBInterface> InterfaceList { get; }
        List<string> AssociationList { get; set; }
        List<string> NetworkCardList { get; }
        string CompatibleIDs { get; set; }
        string HardwareIDs { get; set; }
        int VendorID { get; set; }
        int ProductID { get; set; }
        int ProductVersion { get; set; }
        int USBVersion { get; set; }
        int usbConfiguration { get; set; }
        List<LangString> SerialNumber { get; set; }
        List<LangString> Manufacturer { get; set; }
        List<LangString> Product { get; set; }

        bool Matched(USBControl control);
        XmlNode ToXml(XmlNode parent);
        object Clone();
    }
}
