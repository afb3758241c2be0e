/*
 * Collects USB constants, GUIDs, IOCTL codes and XML names shared across the USB code. It also
 * holds the tag lists that map USBAccess and USBBusAccess values to text, and a few small rules
 * for resolving access. All values are plain consts except the tag lists and InterfaceGuid, which
 * are static fields initialized before the class is first used.
 */
using System;

using DALTALIX.HDC;
using DALTALIX.HDC.Devices;
using DALTALIX.Log;

namespace DALTALIX.USB
{
    #region Constant values from header file

    public static class CONST
    {
        #region USB Device Class

        /// <summary>
        /// Typed as byte so they compare directly with USBInterface.DeviceClass, for example
        /// InList(list, 0, USB_DEVICE_CLASS_STORAGE).
        /// </summary>
        public const byte
            USB_DEVICE_CLASS_RESERVED = 0x00,
            USB_DEVICE_CLASS_AUDIO = 0x01,
            USB_DEVICE_CLASS_COMMUNICATIONS = 0x02,
            USB_DEVICE_CLASS_HUMAN_INTERFACE = 0x03,
            USB_DEVICE_CLASS_MONITOR = 0x04,
            USB_DEVICE_CLASS_PHYSICAL_INTERFACE = 0x05,
            USB_DEVICE_CLASS_POWER = 0x06,
            USB_DEVICE_CLASS_PRINTER = 0x07,
            USB_DEVICE_CLASS_STORAGE = 0x08,
            USB_DEVICE_CLASS_HUB = 0x09,
            USB_DEVICE_CLASS_VENDOR_SPECIFIC = 0xFF
            ;

        #endregion

        #region USB Descriptor Type

        /// <summary>
        /// Values of a descriptor's bDescriptorType field; those from 0x21 up are class-specific
        /// types such as HID and class interface or endpoint descriptors.
        /// </summary>
        public const byte
            USB_UNKNOWN_DESCRIPTOR_TYPE = 0x00,
            USB_DEVICE_DESCRIPTOR_TYPE = 0x01,
            USB_CONFIGURATION_DESCRIPTOR_TYPE = 0x02,
            USB_STRING_DESCRIPTOR_TYPE = 0x03,
            USB_INTERFACE_DESCRIPTOR_TYPE = 0x04,
            USB_ENDPOINT_DESCRIPTOR_TYPE = 0x05,
            USB_DEVICE_QUALIFIER_DESCRIPTOR_TYPE = 0x06,
            USB_CONFIG_POWER_DESCRIPTOR_TYPE = 0x07,
            USB_INTERFACE_POWER_DESCRIPTOR_TYPE = 0x08,
            USB_BOS_DESCRIPTOR_TYPE = 0x0F,

            // constants from USBSPEC
            USB_HID_DESCRIPTOR_TYPE = 0x21,
            USB_REPORT_DESCRIPTOR_TYPE = 0x22,
            USB_REPORT_PHYSICAL_DESCRIPTOR_TYPE = 0x23,
            USB_CS_INTERFACE__DESCRIPTOR_TYPE = 0x24,
            USB_CS_ENPOINT_DESCRIPTOR_TYPE = 0x25
            ;

        #endregion

        #region USB Request Codes

        /// <summary>
        /// bRequest values for standard USB control requests; numbers not listed have no constant
        /// here.
        /// </summary>
        public const byte
            USB_REQUEST_GET_STATUS = 0x00,
            USB_REQUEST_CLEAR_FEATURE = 0x01,
            USB_REQUEST_SET_FEATURE = 0x03,
            USB_REQUEST_SET_ADDRESS = 0x05,
            USB_REQUEST_GET_DESCRIPTOR = 0x06,
            USB_REQUEST_SET_DESCRIPTOR = 0x07,
            USB_REQUEST_GET_CONFIGURATION = 0x08,
            USB_REQUEST_SET_CONFIGURATION = 0x09,
            USB_REQUEST_GET_INTERFACE = 0x0A,
            USB_REQUEST_SET_INTERFACE = 0x0B,
            USB_REQUEST_SYNC_FRAME = 0x0C,

            USB_REQUEST_SET_SEL = 0x30,
            USB_REQUEST_ISOCH_DELAY = 0x31
            ;

        #endregion

        #region Power attribute in configuration descriptor

        /// <summary>
        /// Bits of bmAttributes in a configuration descriptor. Masking with 0xC0 isolates the two
        /// power bits: for bmAttributes 0xE0, 0xE0 &amp; 0xC0 gives 0xC0, so both the bus-powered
        /// and self-powered bits are set, and 0xE0 &amp; 0x20 is non-zero, so remote wakeup is
        /// supported.
        /// </summary>
        public const int
            USB_CONFIG_POWERED_MASK = 0xC0,
            USB_CONFIG_BUS_POWERED = 0x80,
            USB_CONFIG_SELF_POWERED = 0x40,
            USB_CONFIG_REMOTE_WAKEUP = 0x20
            ;

        #endregion

        #region EndPointDescriptor bEndpointAddress and bmAttributes bit fields

        /// <summary>
        /// bmAttributes &amp; 0x03 gives the transfer type; for example, 0x02 &amp; 0x03 = 2 means
        /// bulk. In bEndpointAddress the top bit gives the direction: 0x81 &amp; 0x80 is non-zero,
        /// so that endpoint is IN, while 0x02 is OUT.
        /// </summary>
        public const int
            USB_ENDPOINT_TYPE_MASK = 0x03,
            USB_ENDPOINT_TYPE_CONTROL = 0,
            USB_ENDPOINT_TYPE_ISOCHRONOUS = 1,
            USB_ENDPOINT_TYPE_BULK = 2,
            USB_ENDPOINT_TYPE_INTERRUPT = 3,

            USB_ENDPOINT_DIRECTION_IN = 0x80
            ;

        #endregion

        /// <summary>
        /// The same interface GUID as InterfaceGuid, written in the hex-prefixed form that the Guid
        /// constructor accepts; change both together.
        /// </summary>
        public const string
            DEVINTERFACE_USB_DEVICE = "{0xA5DCBF10, 0x6530, 0x11D2, {0x90, 0x1F, 0x00, 0xC0, 0x4F, 0xB9, 0x51, 0xED}}"
            ;

        public static Guid InterfaceGuid = new Guid("{0xA5DCBF10, 0x6530, 0x11D2, {0x90, 0x1F, 0x00, 0xC0, 0x4F, 0xB9, 0x51, 0xED}}");

        #region Defines related to working with USBDEVICE_INFO structures

        public const int IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;

        #endregion

        #region GUIDS used for device and disk notification

        public const string GUID_DEVINTERFACE_DISK = "53f56307-b6bf-11d0-94f2-00a0c91efb8b";

        #endregion

        #region USBIOCTL.h

        #region IOCTL_GET_HCD_DRIVERKEY_NAME

        public const int IOCTL_GET_HCD_DRIVERKEY_NAME = 0x220424;

        #endregion

        #region IOCTL_USB_GET_ROOT_HUB_NAME

        public const int IOCTL_USB_GET_ROOT_HUB_NAME = 0x220408;

        #endregion

        #region IOCTL_USB_GET_NODE_INFORMATION

        public const int IOCTL_USB_GET_NODE_INFORMATION = 0x220408;

        #endregion

        #region IOCTL_USB_GET_NODE_CONNECTION_INFORMATION
        
        public const int IOCTL_USB_GET_NODE_CONNECTION_INFORMATION = 0x22040C;

        #endregion

        #region IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX


        public const int IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX = 0x220448;

        #endregion

        #region IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION

        public const int IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION = 0x220410;

        #endregion

        #region IOCTL_USB_GET_NODE_CONNECTION_NAME

        public const int IOCTL_USB_GET_NODE_CONNECTION_NAME = 0x220414;

        #endregion

        #region IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME

        public const int IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME = 0x220420;

        #endregion

        #region MAXIMUM_USB_STRING_LENGTH

        public const int MAXIMUM_USB_STRING_LENGTH = 255;

        #endregion

        #endregion

        #region HUBSCAN.H

        #region GUID_DEVINTERFACE_HUBCONTROLLER

        public const string GUID_DEVINTERFACE_HUBCONTROLLER = "3abf6f2d-71c4-462a-8a92-1e6861e6af27";

        #endregion

        #endregion

        #region HIDPI.H

        public const string REGSTR_KEY_USB = "USB";

        #endregion

        #region DBT - device events

        #region DBT_DEVICEARRIVAL

        /// <summary>
        /// 0x7FFFFFFF equals int.MaxValue and serves as a not-set marker for int values.
        /// </summary>
        public const int NOT_SET = 0x7FFFFFFF;

        #endregion
       
        #endregion

        public const string Unknown = "<unknown>";

        #region Event Filter management

        /// <summary>
        /// Pairs each USBAccess value with its enum name. The text is built with ToString, so
        /// renaming an enum member also changes the text here.
        /// </summary>
        public static TagList[] USBAccessList = new TagList[]
        {
            new TagList((int) USBAccess.Inherit, USBAccess.Inherit.ToString()),
            new TagList((int) USBAccess.Default_Access, USBAccess.Default_Access.ToString()),
            new TagList((int) USBAccess.Block, USBAccess.Block.ToString()),
            new TagList((int) USBAccess.Allow, USBAccess.Allow.ToString()),
            new TagList((int) USBAccess.Always_Allow, USBAccess.Always_Allow.ToString()),
            new TagList((int) USBAccess.Always_Block, USBAccess.Always_Block.ToString())
        };

        /// <summary>
        /// The same values with shorter camel-case text; for example, Always_Block becomes
        /// alwaysBlock.
        /// </summary>
        public static TagList[] USBAccessReportList = new TagList[]
        {
            new TagList((int) USBAccess.Inherit, "inherit"),
            new TagList((int) USBAccess.Default_Access, "default"),
            new TagList((int) USBAccess.Block, "block"),
            new TagList((int) USBAccess.Allow, "allow"),
            new TagList((int) USBAccess.Always_Allow, "alwaysAllow"),
            new TagList((int) USBAccess.Always_Block, "alwaysBlock")
        };

        /// <summary>
        /// Three-way bus access (Inherit, Deny, Allow), named after the enum members.
        /// </summary>
        public static TagList[] USBBusAccessList = new TagList[]
        {
            new TagList((int) USBBusAccess.Inherit, USBBusAccess.Inherit.ToString()),
            new TagList((int) USBBusAccess.Deny, USBBusAccess.Deny.ToString()),
            new TagList((int) USBBusAccess.Allow, USBBusAccess.Allow.ToString())
        };

        /// <summary>
        /// Same entries and text as USBBusAccessList, kept as a separate array.
        /// </summary>
        public static TagList[] Policy110USBBusAccessList = new TagList[]
        {
            new TagList((int) USBBusAccess.Inherit, USBBusAccess.Inherit.ToString()),
            new TagList((int) USBBusAccess.Deny, USBBusAccess.Deny.ToString()),
            new TagList((int) USBBusAccess.Allow, USBBusAccess.Allow.ToString())
        };

        /// <summary>
        /// Maps the same USBAccess values to different text: Always_Block becomes DenyAllAccess,
        /// Always_Allow becomes AllowAllAccess, Block becomes Deny and Default_Access becomes
        /// DefaultAccess. Text written with one list therefore differs from text written with the
        /// other.
        /// </summary>
        public static TagList[] Policy110USBAccessList = new TagList[]
        {
            new TagList((int) USBAccess.Inherit, USBAccess.Inherit.ToString()),
            new TagList((int) USBAccess.Default_Access, "DefaultAccess"),
            new TagList((int) USBAccess.Always_Block, "DenyAllAccess"),
            new TagList((int) USBAccess.Always_Allow, "AllowAllAccess"),
            new TagList((int) USBAccess.Block, "Deny"),
            new TagList((int) USBAccess.Allow, "Allow")
        };

        /// <summary>
        /// Treats Allow, Always_Allow, Inherit and Default_Access as allowed, tested with In, and
        /// every other value, such as Block and Always_Block, as denied. Inherit counts as allowed
        /// here without being resolved first.
        /// </summary>
        public static bool Allowed(USBAccess access)
        {
            if (access.In(USBAccess.Allow, USBAccess.Always_Allow, USBAccess.Inherit, USBAccess.Default_Access))
                return true;
            return false;
        }

        /// <summary>
        /// Resolves Inherit to newAccess and otherwise keeps the current value. Example: Inherit
        /// with Block gives Block; Allow with Block stays Allow.
        /// </summary>
        public static USBAccess InheritAccess(USBAccess curAccess, USBAccess newAccess)
        {
            if (curAccess == USBAccess.Inherit)
                return newAccess;
            return curAccess;
        }

        /// <summary>
        /// Ignores curAccess and always returns newAccess, so the later value wins.
        /// </summary>
        public static USBAccess CalcAccess(USBAccess curAccess, USBAccess newAccess)
        {
            return newAccess;
        }

        /// <summary>
        /// Unlike InheritAccess, this returns newAccess even when curAccess is not Inherit.
        /// </summary>
        public static USBBusAccess InheritBusAccess(USBBusAccess curAccess, USBBusAccess newAccess)
        {
            return newAccess;
        }

        /// <summary>
        /// Element and attribute names for USB control and filter XML. Each string is the literal
        /// name, so altering one changes which name is written and matched.
        /// </summary>
        public const string
            XML_USB_CONTROL_LIST = "USBControlList",
            XML_USB_CONTROL = "USBControl",
            XML_CONTROL_LIST = "FilterList",
            XML_CONTROL = "Filter",

            XML_ATTR_BUS_ACCESS = "BusAccess",
            XML_ATTR_MANUFACTURER = "manufacturer",
            XML_ATTR_PRODUCT = "product",
            XML_ATTR_SERIAL_NUMBER = "serialNumber",
            XML_ATTR_USB_VERSION = "usbVersion",
            XML_ATTR_DEVICE_CLASS = "deviceClass",
            XML_ATTR_DEVICE_SUBCLASS = "deviceSubClass",
            XML_ATTR_DEVICE_PROTOCOL = "deviceProtocol",
            XML_ATTR_VENDOR_ID = "idVendor",
            XML_ATTR_PRODUCT_ID = "idProduct",
            XML_ATTR_BCD_DEVICE = "bcdDevice",

            XML_ATTR_OS_DESCRIPTION = "osDescription",
            XML_ATTR_OS_DEVICE_CLASS = "osDeviceClass",
            XML_ATTR_OS_DEVICE_ID = "osDeviceID",
            XML_ATTR_OS_DEVICE_PARENT_ID = "osDeviceParentID",

            XML_ATTR_COMMENT = "Comment",
            XML_ATTR_USB_CONFIGURATION = "usbConfiguration",
            XML_ATTR_USB_INTERFACE = "usbInterface",
            XML_ATTR_DEFAULT_ACCESS = "DefaultAccess",
            XML_ATTR_HID_ACCESS = "HIDAccess",
            XML_ATTR_MASS_STORAGE = "MassStorageAccess",
            XML_ATTR_PRINTING_ACCESS = "PrintingAccess",
            XML_ATTR_IMAGING_ACCESS = "ImagingAccess"
            ;
        #endregion EventFilter
    }
    #endregion
}
