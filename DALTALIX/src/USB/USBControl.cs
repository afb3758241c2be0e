/*
 * Every identifier of a rule is optional: integers use Int32.MaxValue, strings use null or empty,
 * and the OS class uses Guid.Empty to mean not set, and every method keys on those same markers.
 * Same demands exact equality of every identifier, while IsSubsetOf treats the unset identifiers
 * of this rule as wildcards and its string identifiers as case-insensitive substrings of the
 * device's values. AddXml writes one Filter element holding only the set identifiers, and ReadXml,
 * called per element by ReadXmlList, turns missing attributes back into the markers, so a write
 * followed by a read restores the same identifier values. Access may stay Inherit through loading
 * until FinalizeAccess resolves it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace DALTALIX.USB
{
    /// <summary>
    /// ICloneable is met through the copy constructor, which also hands the source to the Ordering
    /// base as an IOrdering.
    /// </summary>
    public class USBControl : Ordering, ICloneable
    {
        // -- Attributes
        // USB Common
        public string Name { get; set; }
        /// <summary>
        /// Access starts as Inherit and changes to Default_Access only through FinalizeAccess;
        /// AddPolicy prints it by its tag name and hex value.
        /// </summary>
        public USBAccess Access { get; set; }

        // USB Device Descriptor
        public string Manufacturer { get; set; }
        /// <summary>
        /// Manufacturer and Product are matched by IsSubsetOf as substrings, so a short value here
        /// matches every device whose text contains it.
        /// </summary>
        public string Product { get; set; }
        /// <summary>
        /// Unlike the other strings, a set SerialNumber must equal the device's value entirely,
        /// ignoring case.
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// Int32.MaxValue in this and the integer fields below means not set; IsSubsetOf skips such
        /// fields, and AddXml and AddPolicy leave them out.
        /// </summary>
        public int USBVersion { get; set; }
        /// <summary>
        /// DeviceClass, DeviceSubClass and DeviceProtocol are tested independently, so a rule can
        /// set only the class and accept any subclass or protocol.
        /// </summary>
        public int DeviceClass { get; set; }
        public int DeviceSubClass { get; set; }
        public int DeviceProtocol { get; set; }
        public int VendorID { get; set; }
        public int ProductID { get; set; }
        /// <summary>
        /// AddPolicy labels this value Product Version.
        /// </summary>
        public int bcdDevice { get; set; }

        // OS device attributes
        public string osDescription { get; set; }
        /// <summary>
        /// Guid.Empty marks this as not set; when set, AddXml and AddPolicy write it in the braced,
        /// hyphenated B format.
        /// </summary>
        public Guid osDeviceClass { get; set; }
        /// <summary>
        /// osDeviceID and osDeviceParentID are matched by IsSubsetOf as case-insensitive substrings
        /// of the device's values.
        /// </summary>
        public string osDeviceID { get; set; }
        public string osDeviceParentID { get; set; }

        // Associated Comment
        public string Comment { get; set; }

        // Configuration Descriptor
        public int usbConfiguration { get; set; }   // Configuration value - corresponding bConfigurationValue field in the Configuration Descriptor

        // Interface Descriptor
        public int usbInterface { get; set; }       // Interface number - corresponding to bInterfaceNumber field in the Interface Descriptor

        // Version 1.1 Control communitcation/device protocol description lines: Backward compatibility support
        public PolicyConflictResolution ConflictResolution { get; set; }

        // Version 1.1 Policy compatibility
        public PolicyType PolicyType { get; set; }

        /// <summary>
        /// Starts at Int32.MaxValue like the unset identifiers; the copy constructor carries it
        /// over, but Same and IsSubsetOf ignore it.
        /// </summary>
        public int Order { get; set; }

        // Constructors
        public USBControl()
        {
            // Name starts empty rather than null, so on a new object ReadPolicy110Xml leaves it
            // empty when no NameDesc child is found.
            Name = string.Empty;
            Access = USBAccess.Inherit;

            // Initialize unset values
            USBVersion = Int32.MaxValue;
            // Every identifier starts at its unset marker (strings null, the Guid empty), so a new
            // rule with nothing filled in matches any non-null device in IsSubsetOf.
            DeviceClass = Int32.MaxValue;
            DeviceSubClass = Int32.MaxValue;
            DeviceProtocol = Int32.MaxValue;
            VendorID = Int32.MaxValue;
            ProductID = Int32.MaxValue;
            bcdDevice = Int32.MaxValue;
            usbConfiguration = Int32.MaxValue;
            usbInterface = Int32.MaxValue;

            // ConflictResolution and PolicyType are copied by the copy constructor but play no
            // part in comparing, matching or the XML this class writes.
            ConflictResolution = PolicyConflictResolution.any;

            PolicyType = PolicyType.device;
   
            Order = Int32.MaxValue;
        }
        // Constructors
        public USBControl(USBControl source) : base((IOrdering)source)
        {
            // Copies every property one by one; a property added to the class must also be added
            // here, or Clone will drop it.
            Name = source.Name;
            Access = source.Access;

            Manufacturer = source.Manufacturer;
            Product = source.Product;
            SerialNumber = source.SerialNumber;

            USBVersion = source.USBVersion;
            DeviceClass = source.DeviceClass;
            DeviceSubClass = source.DeviceSubClass;
            DeviceProtocol = source.DeviceProtocol;
            VendorID = source.VendorID;
            ProductID = source.ProductID;
            bcdDevice = source.bcdDevice;

            osDescription = source.osDescription;
            osDeviceID = source.osDeviceID;
            osDeviceParentID = source.osDeviceParentID;
            osDeviceClass = source.osDeviceClass;

            Comment = source.Comment;

            usbConfiguration = source.usbConfiguration;
            usbInterface = source.usbInterface;

            // These are copied even though Same ignores them, so a clone carries them along.
            ConflictResolution = source.ConflictResolution;
            PolicyType = source.PolicyType;
            Order = source.Order;
        }
        // Copier
        public object Clone()
        {
            // The clone is a separate object, so changing an integer or the Guid on it leaves this
            // rule untouched; strings are shared, but they are immutable.
            return new USBControl(this);
        }
    
        //
        // Finalize when changes are completed
        //
        public void FinalizeAccess()
        {
            // Only Inherit is replaced and any explicit access is kept, so calling this twice
            // changes nothing more.
            if (Access == USBAccess.Inherit)
                Access = USBAccess.Default_Access;
        }

        //
        // Compare
        //
        public bool Same(USBControl control)
        {
            // An exact identity test over device identifiers only: Name, Access, Comment,
            // ConflictResolution, PolicyType and Order are not compared. A null argument gives
            // false rather than an exception.
            if (control == null)
                return false;

            // string.Compare with ignoreCase true treats null as less than any string, so a null
            // value and an empty one count as different here, while ABC and abc count as the same.
            if (string.Compare(Manufacturer, control.Manufacturer, true) != 0)
                return false;
            if (string.Compare(Product, control.Product, true) != 0)
                return false;

            if (string.Compare(SerialNumber, control.SerialNumber, true) != 0)
                return false;


            if (string.Compare(osDescription, control.osDescription, true) != 0)
                return false;

            // Guids are compared by value, so two rules that both hold Guid.Empty agree here.
            if (osDeviceClass != control.osDeviceClass)
                return false;

            if (string.Compare(osDeviceID, control.osDeviceID, true) != 0)
                return false;

            if (string.Compare(osDeviceParentID, control.osDeviceParentID, true) != 0)
                return false;

            // Integers are compared as stored, so an unset Int32.MaxValue equals only another
            // unset value; unlike in IsSubsetOf, the marker is no wildcard here.
            if (USBVersion != control.USBVersion)
                return false;

            if (DeviceClass != control.DeviceClass)
                return false;

            if (DeviceSubClass != control.DeviceSubClass)
                return false;

            if (DeviceProtocol != control.DeviceProtocol)
                return false;

            if (VendorID != control.VendorID)
                return false;

            if (ProductID != control.ProductID)
                return false;

            if (bcdDevice != control.bcdDevice)
                return false;

            if (usbConfiguration != control.usbConfiguration)
                return false;

            if (usbInterface != control.usbInterface)
                return false;

            return true;
        }

        /// <summary>
        /// Determined whether 'this' is a subset of 'that'
        /// </summary>
        public bool IsSubsetOf(USBControl that)
        {
            // A null device never matches. Each test below rejects only when this rule sets a
            // field and the device disagrees, and true comes back only if no test rejects. For
            // strings, a null or empty rule value becomes an empty string, and IndexOf of an empty
            // string returns 0, so it matches anything; a rule Product of flash matches a device
            // Product of USB Flash Drive because the case-insensitive IndexOf finds it at 4.
            if (that == null)
                return false;

            // If the Manufacturer is not found within supplied device's Manufacturer string, return false
            if ((that.Manufacturer ?? "").IndexOf(Manufacturer ?? "", 0, StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;
            // If the Product is not found within supplied device's Product string, return false
            if ((that.Product ?? "").IndexOf(Product ?? "", 0, StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;
            // if not match check serial number, if not equal return false
            if (!String.IsNullOrEmpty(SerialNumber) && string.Compare(SerialNumber, that.SerialNumber, StringComparison.InvariantCultureIgnoreCase) != 0)
                return false;


            // if not match check friendly name, if not equal return false
            if ((that.osDescription ?? "").IndexOf(osDescription ?? "", 0, StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;
            // If the test Guid is not Guid.Empty and not equal
            if (osDeviceClass != Guid.Empty && osDeviceClass != that.osDeviceClass)
                return false;

            // Device ID
            if ((that.osDeviceID ?? "").IndexOf(osDeviceID ?? "", 0, StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;
            // Parent Device ID
            if ((that.osDeviceParentID ?? "").IndexOf(osDeviceParentID ?? "", 0, StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;

            // USB Version
            if (USBVersion != Int32.MaxValue && USBVersion != that.USBVersion)
                return false;

            // Integer fields follow one pattern: Int32.MaxValue on the rule skips the test, and
            // any other value needs an exact match. For example, a rule DeviceClass of 8 rejects a
            // device reporting 3, while a rule left at Int32.MaxValue accepts both.
            if (DeviceClass != Int32.MaxValue && DeviceClass != that.DeviceClass)
                return false;

            if (DeviceSubClass != Int32.MaxValue && DeviceSubClass != that.DeviceSubClass)
                return false;

            if (DeviceProtocol != Int32.MaxValue && DeviceProtocol != that.DeviceProtocol)
                return false;

            if (VendorID != Int32.MaxValue && VendorID != that.VendorID)
                return false;

            if (ProductID != Int32.MaxValue && ProductID != that.ProductID)
                return false;

            if (bcdDevice != Int32.MaxValue && bcdDevice != that.bcdDevice)
                return false;

            if (usbConfiguration != Int32.MaxValue && usbConfiguration != that.usbConfiguration)
                return false;

            if (usbInterface != Int32.MaxValue && usbInterface != that.usbInterface)
                return false;

            return true;
        }

        //
        // XML processing 
        // (Caller must supply the surrounding tag.)
        //
        // Write XML section
        public XmlNode AddXml(XmlNode parentNode, bool addAccessAttribute = true)
        {
            // The new Filter element is appended under parentNode and returned; the caller owns
            // the surrounding list element, which ReadXmlList later walks for Filter children.
            // Each identifier is written only when set, under the attribute name ReadXml looks
            // for, so absent attributes read back as the unset markers. With addAccessAttribute
            // false, Access is left out, and a later ReadXml falls back to the defaultAccess it is
            // given.
            XmlNode node = XmlHelper.AddElement("Filter", "", parentNode);

            // Access (Enum)
            if (addAccessAttribute)
                XmlHelper.AddAttributeAsTag(CONST.USBAccessList, "Access", (int)Access, node); 

            // Manufacturer
            if (!String.IsNullOrEmpty(Manufacturer)) XmlHelper.AddAttribute("manufacturer", Manufacturer, node);
            // Product
            if (!String.IsNullOrEmpty(Product)) XmlHelper.AddAttribute("product", Product, node);
            // SerialNumber
            if (!String.IsNullOrEmpty(SerialNumber)) XmlHelper.AddAttribute("serialNumber", SerialNumber, node);
            // USB Version
            if (USBVersion != Int32.MaxValue) XmlHelper.AddAttributeAsInt("usbVersion", USBVersion, node);
            // Device Class
            if (DeviceClass != Int32.MaxValue) XmlHelper.AddAttributeAsInt("deviceClass", DeviceClass, node);
            // Device SubClass
            if (DeviceSubClass != Int32.MaxValue) XmlHelper.AddAttributeAsInt("deviceSubClass", DeviceSubClass, node);
            // Device Protocol
            if (DeviceProtocol != Int32.MaxValue) XmlHelper.AddAttributeAsInt("deviceProtocol", DeviceProtocol, node);
            // Vendor ID
            if (VendorID != Int32.MaxValue) XmlHelper.AddAttributeAsInt("idVendor", VendorID, node);
            // Product ID
            if (ProductID != Int32.MaxValue) XmlHelper.AddAttributeAsInt("idProduct", ProductID, node);
            // bcdDevice
            if (bcdDevice != Int32.MaxValue) XmlHelper.AddAttributeAsInt("bcdDevice", bcdDevice, node);

            // osDescription
            if (!String.IsNullOrEmpty(osDescription)) XmlHelper.AddAttribute("osDescription", osDescription, node);
            // osDeviceID
            if (!String.IsNullOrEmpty(osDeviceID)) XmlHelper.AddAttribute("osDeviceID", osDeviceID, node);
            // osDeviceClass
            if (osDeviceClass != Guid.Empty) XmlHelper.AddAttribute("osDeviceClass", osDeviceClass.ToString("B"), node);
            // osDeviceParentID
            if (!String.IsNullOrEmpty(osDeviceParentID)) XmlHelper.AddAttribute("osDeviceParentID", osDeviceParentID, node);
            
            // Name
            if (!String.IsNullOrEmpty(Name)) XmlHelper.AddAttribute("Name", Name, node);

            // Comment
            if (!String.IsNullOrEmpty(Comment)) XmlHelper.AddAttribute("Comment", Comment, node);

            // Configuration
            if (usbConfiguration != Int32.MaxValue) XmlHelper.AddAttributeAsInt("usbConfiguration", usbConfiguration, node);
            // Interface
            if (usbInterface != Int32.MaxValue) XmlHelper.AddAttributeAsInt("usbInterface", usbInterface, node);

            //Version 1.1 support
            AddOrderXml(node);

            return node;
        }
        // Read XML section - the reader should be sitting on the oppening tag of the seciton to read.
        public void ReadXml(XmlReader reader, USBAccess defaultAccess = USBAccess.Inherit)
        {
            // Tag
            Name = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty);

            // Access
            Access = (USBAccess)XmlHelper.ReadAttributeAsTag(reader, CONST.USBAccessList, "Access", (int)defaultAccess);

            // Manufacturer
            Manufacturer = XmlHelper.ReadAttributeAsString(reader, "manufacturer", null);
            // Product
            Product = XmlHelper.ReadAttributeAsString(reader, "product", null);

            // osDescription
            osDescription = XmlHelper.ReadAttributeAsString(reader, "osDescription", null);
            // SerialNumber
            SerialNumber = XmlHelper.ReadAttributeAsString(reader, "serialNumber", null);
            // USB Version
            USBVersion = XmlHelper.ReadAttributeAsInt(reader, "usbVersion", Int32.MaxValue);
            // Device Class
            DeviceClass = XmlHelper.ReadAttributeAsInt(reader, "deviceClass", Int32.MaxValue);
            // Device SubClass
            DeviceSubClass = XmlHelper.ReadAttributeAsInt(reader, "deviceSubClass", Int32.MaxValue);
            // Device Protocol
            DeviceProtocol = XmlHelper.ReadAttributeAsInt(reader, "deviceProtocol", Int32.MaxValue);
            // Vendor ID
            VendorID = XmlHelper.ReadAttributeAsInt(reader, "idVendor", Int32.MaxValue);
            // Product ID
            ProductID = XmlHelper.ReadAttributeAsInt(reader, "idProduct", Int32.MaxValue);
            // bcdDevice
            bcdDevice = XmlHelper.ReadAttributeAsInt(reader, "bcdDevice", Int32.MaxValue);

            // osDeviceClass
            osDeviceClass = XmlHelper.ReadAttributeAsGuid(reader, "osDeviceClass", Guid.Empty);
            // osDeviceID
            osDeviceID = XmlHelper.ReadAttributeAsString(reader, "osDeviceID", null);
            // osDeviceParentID
            osDeviceParentID = XmlHelper.ReadAttributeAsString(reader, "osDeviceParentID", null);

            // Comment
            Comment = XmlHelper.ReadAttributeAsString(reader, "Comment", null);

            // Configuration
            usbConfiguration = XmlHelper.ReadAttributeAsInt(reader, "usbConfiguration", Int32.MaxValue);
            // Interface
            usbInterface = XmlHelper.ReadAttributeAsInt(reader, "usbInterface", Int32.MaxValue);

            // Version 1.1 support
            ReadOrderElement(reader);
        }
        /// <summary>
        /// ReadPolicy110Xml - Read ZC 1.1.0 policy file
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="defaultAccess"></param>
        public void ReadPolicy110Xml(XmlReader reader, USBAccess defaultAccess = USBAccess.Inherit)
        {
            // Access (ZC 1.1 version)
            Access = (USBAccess)XmlHelper.ReadAttributeAsTag(reader, CONST.Policy110USBAccessList, "Access", (int)defaultAccess);

            // Manufacturer
            Manufacturer = XmlHelper.ReadAttributeAsString(reader, "manufacturer", null);
            // Product
            Product = XmlHelper.ReadAttributeAsString(reader, "product", null);

            // osDescription
            osDescription = XmlHelper.ReadAttributeAsString(reader, "friendlyName", null);

            // SerialNumber
            SerialNumber = XmlHelper.ReadAttributeAsString(reader, "serialNumber", null);
            // USB Version
            USBVersion = XmlHelper.ReadAttributeAsInt(reader, "usbVersion", Int32.MaxValue);
            // Device Class
            DeviceClass = XmlHelper.ReadAttributeAsInt(reader, "deviceClass", Int32.MaxValue);
            // Device SubClass
            DeviceSubClass = XmlHelper.ReadAttributeAsInt(reader, "deviceSubClass", Int32.MaxValue);
            // Device Protocol
            DeviceProtocol = XmlHelper.ReadAttributeAsInt(reader, "deviceProtocol", Int32.MaxValue);
            // Vendor ID
            VendorID = XmlHelper.ReadAttributeAsInt(reader, "idVendor", Int32.MaxValue);
            // Product ID
            ProductID = XmlHelper.ReadAttributeAsInt(reader, "idProduct", Int32.MaxValue);
            // bcdDevice
            bcdDevice = XmlHelper.ReadAttributeAsInt(reader, "bcdDevice", Int32.MaxValue);

            // osDeviceID
            osDeviceID = XmlHelper.ReadAttributeAsString(reader, "osDeviceID", null);
            // osDeviceClass
            osDeviceClass = XmlHelper.ReadAttributeAsGuid(reader, "osDeviceClass", Guid.Empty);
            // osDeviceParentID
            osDeviceParentID = XmlHelper.ReadAttributeAsString(reader, "osDeviceParentID", null);

            // Comment
            Comment = XmlHelper.ReadAttributeAsString(reader, "Comment", null);

            // Configuration
            usbConfiguration = XmlHelper.ReadAttributeAsInt(reader, "usbConfiguration", Int32.MaxValue);
            // Interface
            usbInterface = XmlHelper.ReadAttributeAsInt(reader, "usbInterface", Int32.MaxValue);

            // Version 1.1 (for backward compatibility)
            using (XmlReader subtree = reader.ReadSubtree())
            {
                // Unlike ReadXml, this older format takes Access from
                // CONST.Policy110USBAccessList, osDescription from a friendlyName attribute, and
                // Name from a NameDesc child element instead of a Name attribute. All attributes
                // are read before this point because walking the subtree moves the reader off the
                // element. The first Read places the subtree reader on the element itself, and the
                // loop then visits what lies inside it.
                if (subtree.Read())
                {
                    // Read the <USBControl..>
                    while (subtree.Read())
                    {
                        // Only elements matter; text, whitespace and end tags are passed over by
                        // the loop.
                        if (subtree.NodeType == XmlNodeType.Element)
                        {
                            // Any other element is skipped whole, because disposing the nested
                            // subtree reader leaves the reader on that element's end, so a
                            // NameDesc nested inside another element is never seen. If several
                            // NameDesc children appear, the last assignment wins; with none, Name
                            // keeps the value the object already held.
                            if (subtree.Name == "NameDesc")
                                Name = XmlHelper.ReadNameDesc(subtree);
                            else
                                using (subtree.ReadSubtree()) //skip
                                { }
                        }
                    }
                }
            }
        }

        //
        // Override Logging
        //
        public override string ToString()
        {
            // A throwaway document gives AddXml a parent node, so the text returned is the wrapper
            // with one Filter inside, such as <USBControl><Filter .../></USBControl>, holding only
            // the set identifiers.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<USBControl />");
            // LastChild is the USBControl root, because the loaded text has no declaration or
            // other top-level node.
            XmlNode n = doc.LastChild;

            AddXml(n);
            // This is the OuterXml of the root rather than of the Filter, so the wrapper tag
            // appears in the output.
            return n.OuterXml;
        }

        // Generic Predicate
        public static bool AlwaysTrue(USBControl c) { return true; }

        //
        // FINAL XML Output
        //
        public static void ReadXmlList(XmlReader reader, List<USBControl> list, USBAccess defaultAccess = USBAccess.Inherit)
        {
            // Create subtree ... So that it is not going to read beyond... for some reason it seems it will keep on reading.
            using (XmlReader subtree = reader.ReadSubtree())
            {
                // The subtree reader keeps the loop inside the list element: it starts before that
                // element, this Read moves onto it, and the loop ends at its closing tag instead
                // of running on through the rest of the file.
                subtree.Read();     // Read over the outer tag
                while (subtree.Read())
                {
                    if (subtree.NodeType == XmlNodeType.Element)
                    {
                        // Only Filter elements become rules; any other element is skipped together
                        // with its content by opening a nested subtree reader, reading it once and
                        // disposing it.
                        if (subtree.Name == "Filter")
                        {
                            // Each Filter gets a fresh rule, so attributes missing from the file
                            // keep the constructor's unset markers, and defaultAccess fills Access
                            // only where the Filter has no Access attribute. Rules are appended to
                            // the caller's list without clearing it or removing duplicates.
                            USBControl r = new USBControl();

                            // Read the element from the file.
                            r.ReadXml(subtree, defaultAccess);

                            // Add it to the list.
                                list.Add(r);
                        }
                        else
                            using (XmlReader s = subtree.ReadSubtree()) //skip
                            {s.Read(); }
                    }
                }
            }
        }

    
        /// <summary>
        /// Appends one Item element under group for each set field, holding the value as text and a
        /// Name attribute with a readable label, in a fixed order that differs from AddXml's. Unset
        /// fields produce no Item, so a rule with nothing set adds nothing unless includeAccess is
        /// true.
        /// </summary>
        public void AddPolicy(bool includeAccess, XmlNode group)
        {
            // item only holds the element just added so its Name attribute can be attached; its
            // final value is not used.
            XmlNode item = null;

            // Add Name
            if (!String.IsNullOrEmpty(Name))
            {
                item = XmlHelper.AddElement("Item", Name, group);
                XmlHelper.AddAttribute("Name", "Name", item);
            }
            // Add Access
            if (includeAccess)
            {
                // Access is shown as the text TagList.Find returns for it, followed by the value
                // as at least four lowercase hex digits, so a value of 2 ends in (0x0002).
                item = XmlHelper.AddElement("Item", string.Format("{0} (0x{1:x04})", TagList.Find(CONST.USBAccessList, (int)Access), (int)Access), group);
                XmlHelper.AddAttribute("Name", "Access", item);
            }
            // osDeviceID (ZC used to call it Alternative name)
            if (!String.IsNullOrEmpty(osDeviceID))
            {
                // These labels are for display and differ from the attribute names AddXml writes.
                item = XmlHelper.AddElement("Item", osDeviceID, group);
                XmlHelper.AddAttribute("Name", "OS Device Id", item);
            }
            // osDeviceClass (ZC used to call is Alternative Device Class)
            if (osDeviceClass != Guid.Empty)
            {
                item = XmlHelper.AddElement("Item", osDeviceClass.ToString("B"), group);
                XmlHelper.AddAttribute("Name", "OS Class Guid", item);
            }
            // osDescription (Friendly Name)
            if (!String.IsNullOrEmpty(osDescription))
            {
                item = XmlHelper.AddElement("Item", osDescription, group);
                XmlHelper.AddAttribute("Name", "Friendly Name", item);
            }
            // Vendor ID
            if (VendorID != Int32.MaxValue)
            {
                // Numbers appear in decimal, then in hex, from the same argument: a VendorID of
                // 1921 gives 1921 (0x781).
                item = XmlHelper.AddElement("Item", string.Format("{0} (0x{0:x})", VendorID), group);
                XmlHelper.AddAttribute("Name", "Vendor Id", item);
            }
            // Manufacturer
            if (!String.IsNullOrEmpty(Manufacturer))
            {
                item = XmlHelper.AddElement("Item", Manufacturer, group);
                XmlHelper.AddAttribute("Name", "Manufacturer", item);
            }
            // Product ID
            if (ProductID != Int32.MaxValue)
            {
                item = XmlHelper.AddElement("Item", string.Format("{0} (0x{0:x})", ProductID), group);
                XmlHelper.AddAttribute("Name", "Product Id", item);
            }
            // Product
            if (!String.IsNullOrEmpty(Product))
            {
                item = XmlHelper.AddElement("Item", Product, group);
                XmlHelper.AddAttribute("Name", "Product", item);
            }
            // Serial Number
            if (!String.IsNullOrEmpty(SerialNumber))
            {
                item = XmlHelper.AddElement("Item", SerialNumber, group);
                XmlHelper.AddAttribute("Name", "Serial Number", item);
            }
            // USB Version
            if (USBVersion != Int32.MaxValue)
            {
                item = XmlHelper.AddElement("Item", string.Format("{0} (0x{0:x})", USBVersion), group);
                XmlHelper.AddAttribute("Name", "USB Version", item);
            }
            // Device Class
            if (DeviceClass != Int32.MaxValue)
            {
                item = XmlHelper.AddElement("Item", string.Format("{0} (0x{0:x})", DeviceClass), group);
                XmlHelper.AddAttribute("Name", "Device Class", item);
            }
            // Device SubClass
            if (DeviceSubClass != Int32.MaxValue)
            {
                item = XmlHelper.AddElement("Item", string.Format("{0} (0x{0:x})", DeviceSubClass), group);
                XmlHelper.AddAttribute("Name", "Device Subclass", item);
            }
            // Device Protocol
            if (DeviceProtocol != Int32.MaxValue)
            {
                item = XmlHelper.AddElement("Item", string.Format("{0} (0x{0:x})", DeviceProtocol), group);
                XmlHelper.AddAttribute("Name", "Device Protocol", item);
            }
            // bcdDevice
            if (bcdDevice != Int32.MaxValue)
            {
                // Like the other numbers, bcdDevice is shown in decimal, then in hex: a stored 256
                // shows as 256 (0x100).
                item = XmlHelper.AddElement("Item", string.Format("{0} (0x{0:x})", bcdDevice), group);
                XmlHelper.AddAttribute("Name", "Product Version", item);
            }
            // Configuration
            if (usbConfiguration != Int32.MaxValue)
            {
                item = XmlHelper.AddElement("Item", string.Format("{0} (0x{0:x})", usbConfiguration), group);
                XmlHelper.AddAttribute("Name", "Configuration", item);
            }
            // Interface
            if (usbInterface != Int32.MaxValue)
            {
                item = XmlHelper.AddElement("Item", string.Format("{0} (0x{0:x})", usbInterface), group);
                XmlHelper.AddAttribute("Name", "Interface", item);
            }

            // Comment
            if (!String.IsNullOrEmpty(Comment))
            {
                // Comment is listed last, after all identifiers.
                item = XmlHelper.AddElement("Item", Comment, group);
                XmlHelper.AddAttribute("Name", "Comment", item);
            }
        }
    }
}
