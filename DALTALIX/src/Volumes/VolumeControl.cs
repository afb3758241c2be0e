/*
 * Holds one device-control rule for a USB storage volume with its identifying criteria, converts
 * it to and from policy XML, and decides whether a connected device matches it. Readers such as
 * LoadInternal and ReadListFrom110Policy build rules through ReadXml or LoadFrom110Policy and
 * append them to a caller's list, while AddXml and AddList write them back out. AddToList merges a
 * rule into a list: it uses Equal or IsSubsetOf to find a clash and the inherited ordering to pick
 * the winner. Matches tests a live device against every criterion the rule sets, and reads the
 * stored USB device record for the fields only that record carries.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using DALTALIX.Log;
using DALTALIX.Xml.Schema;
using DALTALIX.Primitives;

using DALTALIX.LocalPolicyValues;
using DALTALIX.Resource;
using DALTALIX.USB;

namespace DALTALIX.Volumes
{
    /// <summary>
    /// A null or blank match field acts as a wildcard; ordering data comes from the Ordering base
    /// and is written and compared alongside the fields.
    /// </summary>
    public class VolumeControl : Ordering
    {
        public VolumeControl() { }

        /// <summary>
        /// Labels the rule; it is written to and read from XML but takes no part in Equal,
        /// IsSubsetOf or Matches.
        /// </summary>
        public String Name { get; set; } // required
        public String SerialNumber { get; set; }
        public String FriendlyName { get; set; }

        /// <summary>
        /// Read as -1 when the Access attribute is missing.
        /// </summary>
        public VolumeAccess Access { get; set; } // required
        public String Comment { get; set; }

        // The following are used to determine a "match"
        public String Manufacturer { get; set; }
        public String Product { get; set; }     // product name
        /// <summary>
        /// Numeric USB identifiers; null means the rule places no constraint on that value.
        /// </summary>
        public Int32? ProductID { get; set; }
        public Int32? VendorID { get; set; }
        /// <summary>
        /// Class, subclass and protocol are checked only against the stored device's interfaces or
        /// compatible IDs.
        /// </summary>
        public Int32? DeviceClass { get; set; }
        public Int32? DeviceSubClass { get; set; }
        public Int32? DeviceProtocol { get; set; }
        /// <summary>
        /// Compared with the stored device's ProductVersion.
        /// </summary>
        public Int32? BCDDevice { get; set; }

        /// <summary>
        /// Written in braced "B" format; it matches if either the stored device's class or the
        /// device's own class GUID equals it.
        /// </summary>
        public Guid? OSDeviceClass { get; set; }
        /// <summary>
        /// Matched as a case-insensitive substring of the stored device's osDeviceID.
        /// </summary>
        public String OSDeviceID { get; set; }

        public Int32? USBVersion { get; set; }

        /// <summary>
        /// True only when Equal and the inherited SameOrder both agree; Equal runs first, so a null
        /// argument returns false before SameOrder is called.
        /// </summary>
        public bool Same(VolumeControl control)
        {
            if (this.Equal(control) == true
                && this.SameOrder(control) == true)
                return true;

            return false;
        }

        /// <summary>
        /// True when every criterion set on this rule is also met by that rule: identifiers must be
        /// equal, and each text field of this rule must appear, ignoring case, inside the same
        /// field of that rule.
        /// </summary>
        public bool IsSubsetOf(VolumeControl that)
        {
            if (that == null)
                return false;

            // a "generic VolumeControl" set name="*", which won't have a serial number.
            if (string.IsNullOrEmpty(this.SerialNumber) == false)
                if (String.Compare(this.SerialNumber, that.SerialNumber,
                    StringComparison.InvariantCultureIgnoreCase) != 0)
                    return false;

            // Null or empty text here becomes "", which IndexOf finds at position 0, so an unset
            // field always passes; e.g. FriendlyName "Disk" passes against "USB Disk 2", but "Disk
            // 3" fails.
            if ((that.FriendlyName ?? "").IndexOf(
				   this.FriendlyName ?? "", 0,
                StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;

            if ((that.Manufacturer ?? "").IndexOf(
				   this.Manufacturer ?? "", 0,
                StringComparison.InvariantCultureIgnoreCase)  < 0)
                return false;

            if ((that.Product ?? "").IndexOf(
				   this.Product ?? "", 0,
                StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;

            if (this.VendorID != null)
                if (this.VendorID != that.VendorID)
                    return false;

            // A set ProductID must equal that rule's ProductID; e.g. ProductID 5 against 7 fails.
            if (this.ProductID != null)
                if (this.ProductID != that.ProductID)
                    return false;

            if (this.DeviceClass != null)
                if (this.DeviceClass != that.DeviceClass)
                    return false;

            if (this.DeviceSubClass != null)
                if (this.DeviceSubClass != that.DeviceSubClass)
                    return false;

            if (this.DeviceProtocol != null)
                if (this.DeviceProtocol != that.DeviceProtocol)
                    return false;

            if (this.BCDDevice != null)
                if (this.BCDDevice != that.BCDDevice)
                    return false;

            // Nullable comparison: a set value here against null there counts as different.
            if (this.OSDeviceClass != null
                && this.OSDeviceClass != that.OSDeviceClass)
                return false;

            if ((that.OSDeviceID ?? "").IndexOf(
				   this.OSDeviceID ?? "" , 0,
                StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;

            if (this.USBVersion != null
                && this.USBVersion != that.USBVersion)
                return false;

            return true;
        }

        /// <summary>
        /// Serializes through a scratch XmlDocument, so the result is the wrapper with the rule
        /// inside it, e.g. &lt;VolumeControl&gt;&lt;Volume .../&gt;&lt;/VolumeControl&gt;, not a
        /// bare Volume element.
        /// </summary>
        public override string ToString()
        {
            XmlDocument ownerDoc = new XmlDocument();
            XmlNode root = null;

            ownerDoc.LoadXml("<VolumeControl />");
            // After LoadXml the root element is the document's only child, so LastChild returns
            // it.
            root = ownerDoc.LastChild;

            AddXml(root);

            return root.OuterXml;
        }

        #region From PolicyFileUtility

        /// <summary>
        /// Appends one Volume element under parent. Optional fields become attributes only when
        /// set, so an absent attribute reads back as a wildcard. Ordering data is appended last by
        /// AddOrderXml.
        /// </summary>
        public void AddXml(XmlNode parent)
        {
            XmlNode node = XmlHelper.AddElement("Volume", null, parent, null);

            // Access is always written, as the enum's integer value passed with the access tag
            // table.
            XmlHelper.AddAttributeAsTag(RuleCommon.VolumePolicyAccessTag, "Access", (Int32)this.Access, node);
            if (!this.Comment.IsBlank())
                XmlHelper.AddAttribute("Comment", (this.Comment as String), node);
            if (!this.FriendlyName.IsBlank())
                XmlHelper.AddAttribute("FriendlyName", (this.FriendlyName as String), node);
            if (!this.Manufacturer.IsBlank())
                XmlHelper.AddAttribute("Manufacturer", (this.Manufacturer as String), node);
            if (!this.Name.IsBlank())
                XmlHelper.AddAttribute("Name", (this.Name as String), node);
            if (!this.Product.IsBlank())
                XmlHelper.AddAttribute("Product", (this.Product as String), node);
            if(this.ProductID != null)
                XmlHelper.AddAttributeAsInt("ProductID", (Int32)this.ProductID, node);
            if (!this.SerialNumber.IsBlank())
                XmlHelper.AddAttribute("SerialNumber", (this.SerialNumber as String), node);
            if(this.VendorID != null)
                XmlHelper.AddAttributeAsInt("VendorID", (Int32)this.VendorID, node);
            if(this.DeviceClass != null)
                XmlHelper.AddAttributeAsInt("DeviceClass", (Int32)this.DeviceClass, node);
            if(this.DeviceSubClass != null)
                XmlHelper.AddAttributeAsInt("DeviceSubClass", (Int32)this.DeviceSubClass, node);
            if(this.DeviceProtocol != null)
                XmlHelper.AddAttributeAsInt("DeviceProtocol", (Int32)this.DeviceProtocol, node);
            if(this.BCDDevice != null)
                XmlHelper.AddAttributeAsInt("BCDDevice", (Int32)this.BCDDevice, node);
            // "B" writes the GUID enclosed in braces with hyphens.
            if(this.OSDeviceClass != null)
                XmlHelper.AddAttribute("OSDeviceClass", ((Guid)this.OSDeviceClass).ToString("B"), node);
            if (!this.OSDeviceID.IsBlank())
                XmlHelper.AddAttribute("OSDeviceID", (this.OSDeviceID as String), node);
            if(this.USBVersion != null)
                XmlHelper.AddAttributeAsInt("USBVersion", (Int32)this.USBVersion, node);

            this.AddOrderXml(node);
        }

        /// <summary>
        /// An empty list writes nothing, not even the list element, so readers must allow that
        /// element to be absent; a null list throws on Count.
        /// </summary>
        public static void AddList(string listName, List<VolumeControl> list, XmlNode parent)
        {
            if (list.Count == 0)
                return;

            XmlNode tail = XmlHelper.AddElement(listName, null, parent, null);

            foreach (VolumeControl control in list)
                control.AddXml(tail);
        }

        /// <summary>
        /// Fills every field from the attributes of the element the reader is on. Missing strings
        /// become empty, and missing numbers and GUIDs become null, which Matches treats as unset.
        /// </summary>
        public void ReadXml(XmlReader reader, bool readOrderElement = true)
        {
            this.Access = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.VolumePolicyAccessTag, "Access", -1);
            this.Comment = XmlHelper.ReadAttributeAsString(reader, "Comment", String.Empty);
            // Falls back to a Description attribute and then to empty, so policies that store the
            // name under Description still load.
            this.FriendlyName = XmlHelper.ReadAttributeAsString(reader, "FriendlyName", XmlHelper.ReadAttributeAsString(reader, "Description", String.Empty));
            this.Manufacturer = XmlHelper.ReadAttributeAsString(reader, "Manufacturer", String.Empty);
            this.Name = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty);
            this.Product = XmlHelper.ReadAttributeAsString(reader, "Product", String.Empty);
            this.ProductID = XmlHelper.ReadAttributeAsInt(reader, "ProductID", null);
            this.SerialNumber = XmlHelper.ReadAttributeAsString(reader, "SerialNumber", String.Empty);
            this.VendorID = XmlHelper.ReadAttributeAsInt(reader, "VendorID", null);
            this.DeviceClass = XmlHelper.ReadAttributeAsInt(reader, "DeviceClass", null);
            this.DeviceSubClass = XmlHelper.ReadAttributeAsInt(reader, "DeviceSubClass", null);
            this.DeviceProtocol = XmlHelper.ReadAttributeAsInt(reader, "DeviceProtocol", null);
            this.BCDDevice = XmlHelper.ReadAttributeAsInt(reader, "BCDDevice", null);
            this.OSDeviceClass = XmlHelper.ReadAttributeAsGuid(reader, "OSDeviceClass", null);
            this.OSDeviceID = XmlHelper.ReadAttributeAsString(reader, "OSDeviceID", String.Empty);
            this.USBVersion = XmlHelper.ReadAttributeAsInt(reader, "USBVersion", null);

            // LoadFrom110Policy passes false; in that path ReadListFrom110Policy sets the order
            // afterwards through SetArrayOrder.
            if (readOrderElement)
                this.ReadOrderElement(reader);
        }

		/// <summary>
		/// Walks the children of the list element the reader is on and appends a VolumeControl for
		/// each Volume child, ignoring other rule tags; the caller's list is added to, never
		/// cleared.
		/// </summary>
		public static void LoadInternal(XmlReader policy, List<VolumeControl> list)
		{
			// volume policy
			using (XmlReader subtree = policy.ReadSubtree())
			{
				// The first Read lands on the container element itself; the loop then sees what
				// lies inside it.
				if (subtree.Read() == true) // read <Devices>
				{
					while (subtree.Read() == true)
					{
						if (subtree.NodeType == XmlNodeType.Element)
						{
							// Disposing this inner subtree reader moves the outer one to the end
							// of the rule element, so elements nested inside a rule are never
							// taken for rules.
							using (XmlReader sibling = subtree.ReadSubtree())
							{
                                sibling.Read(); // rule tag <Device>,<Volume>, instruction set...
                                if (sibling.Name == "Volume")
                                {
                                    VolumeControl vc = new VolumeControl();

                                    // Called with the reader on the rule's start tag, where its
                                    // attributes are available.
                                    vc.ReadXml(sibling);

                                    list.Add(vc);
                                }
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// Reads a VolumeControl object generated by an older 110-style policy:
        /// the rule's attributes, then Name and FriendlyName from its NameDesc element.
        /// </summary>
        /// <param name="reader">Pointing at a "Rule" element</param>
        public bool LoadFrom110Policy(XmlReader reader)
        {
            // Attributes are read without the order element; any NameDesc found below then
            // overwrites the Name and FriendlyName they gave.
            ReadXml(reader, false);

            using (XmlReader st1 = reader.ReadSubtree())
            {
                // Every descendant is scanned, so if several NameDesc elements exist the last one
                // wins.
                while (st1.Read())
                {
                    if (st1.NodeType == XmlNodeType.Element &&
                        st1.Name == "NameDesc")
                    {
                        String name, desc;

                        XmlHelper.ReadNameDesc(st1, out name, out desc);

                        this.Name = name;
                        this.FriendlyName = desc;
                    }
                }
            }

            // Always returns true.
            return true;
        }

        /// <summary>
        /// Compares Access and every match criterion but ignores Name, Comment and ordering, so two
        /// rules that differ only in name are equal. Strings compare case-insensitively, and
        /// String.Compare orders null before "", so null and empty count as different.
        /// </summary>
        public bool Equal(VolumeControl vpA)
        {
            if (vpA == null)
                return false;

            if (this.Access != vpA.Access)
                return false;

            if (String.Compare(this.FriendlyName, vpA.FriendlyName,
                StringComparison.InvariantCultureIgnoreCase) != 0)
                return false;

            if (String.Compare(this.Manufacturer, vpA.Manufacturer,
                StringComparison.InvariantCultureIgnoreCase) != 0)
                return false;

            if (String.Compare(this.Product, vpA.Product,
                StringComparison.InvariantCultureIgnoreCase) != 0)
                return false;

            // Nullable equality: two nulls are equal, null and a value are not.
            if (this.ProductID != vpA.ProductID)
                return false;

            if (String.Compare(this.SerialNumber, vpA.SerialNumber,
                StringComparison.InvariantCultureIgnoreCase) != 0)
                return false;

            if (this.VendorID != vpA.VendorID)
                return false;

            if (this.DeviceClass != vpA.DeviceClass)
                return false;

            if (this.DeviceSubClass != vpA.DeviceSubClass)
                return false;

            if (this.DeviceProtocol != vpA.DeviceProtocol)
                return false;

            if (this.BCDDevice != vpA.BCDDevice)
                return false;

            if (this.OSDeviceClass != vpA.OSDeviceClass)
                return false;

            if (String.Compare(this.OSDeviceID, vpA.OSDeviceID,
                StringComparison.InvariantCultureIgnoreCase) != 0)
                return false;

            if (this.USBVersion != vpA.USBVersion)
                return false;

            return true;
        }

        /// <summary>
        /// Lists of the same count are equal when each entry of list1 finds an Equal entry in
        /// list2. The matching is not one-to-one, so [A, A] against [A, B] gives true. Two null
        /// lists are equal by the reference check.
        /// </summary>
        public static bool Equal(List<VolumeControl> list1, List<VolumeControl> list2)
        {
            if (list1 == list2)
                return true;

            if (list1 == null || list2 == null || list1.Count != list2.Count)
                return false;

            foreach (VolumeControl vp1 in list1)
            {
                VolumeControl vp2 = list2.Find(delegate(VolumeControl vp)
                {
                    return vp1.Equal(vp);
                });

                if (vp2 == null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the Device children of the DevIDMatch element the reader is on, appending one rule
        /// per Device and numbering the rules through SetArrayOrder for policy pn; other elements
        /// are skipped whole.
        /// </summary>
        public static void ReadListFrom110Policy(PolicyName pn, XmlReader reader, List<VolumeControl> vcList)
        {
            using (XmlReader st1 = reader.ReadSubtree())
            {
                st1.Read(); // read <DevIDMatch>

                // Shared counter passed by ref, so each SetArrayOrder call continues from the
                // value the previous one left.
                int order = 0;
                while (st1.Read())
                {
                    if (st1.NodeType == XmlNodeType.Element)
                    {
                        if (st1.Name == "Device")
                        {
                            using (XmlReader st2 = st1.ReadSubtree())
                            {
                                // Moves onto the Device start tag so LoadFrom110Policy sees its
                                // attributes.
                                st2.Read();

                                VolumeControl vc = new VolumeControl();

                                vc.LoadFrom110Policy(st2);
                                vc.SetArrayOrder(pn, ref order);
                                vcList.Add(vc);
                            }

                            continue;
                        }

                        // Opening and disposing a subtree reader skips a non-Device element
                        // together with all its content.
                        using (XmlReader st2 = st1.ReadSubtree())
                        {
                            st2.Read();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds control unless an existing rule is Equal to it or, when checkSubset is set,
        /// IsSubsetOf it; EnsureOrder then picks the winner. loser is null after a plain add, and
        /// otherwise holds whichever rule lost, which may be control itself.
        /// </summary>
        public static void AddToList(List<VolumeControl> list, VolumeControl control, out VolumeControl loser, Boolean checkSubset)
        {
            loser = null;
            // Only the first clashing rule found is resolved; any further clashing rules stay in
            // the list.
            VolumeControl existing = list.Find(delegate(VolumeControl vc)
            {
                return vc.Equal(control) || (checkSubset && vc.IsSubsetOf(control));
            });

            // if it's already in here, update it if this is better
            // otherwise skip it
            if (existing == null)
                list.Add(control);
            else
            {
                IOrdering better, worse;

                existing.EnsureOrder(control, out better, out worse);

                VolumeControl keep = (VolumeControl)better;
                loser = (VolumeControl)worse;

                // if we lose, pull the loser out
                if (loser == existing)
                {
                    // The winner is appended at the end, not put in the loser's former position.
                    list.Remove(loser);
                    list.Add(keep);
                }
            }
        }
		#endregion

		#region Matching
		/// <summary>
		/// Returns true only if the device meets every criterion the rule sets. Unset fields are
		/// skipped, and most set fields also need the stored USB record, so they fail when none is
		/// found; e.g. a rule with only FriendlyName can match a device with no record, but a rule
		/// with VendorID cannot.
		/// </summary>
		public Boolean Matches(ManagedDevice device)
		{
			if (device == null)
				return false;

			Boolean match = false;
			String tstr1;

			IUSBStoredDevice sd = null;

			// Get corresponding stored USB device, if it is possible
			if (device.deviceUSB != null)
				sd = USBDeviceStore.Instance.FindByInstanceID(device.deviceUSB.InstanceID);

			// The finally block logs the result on every exit; early returns leave match false, so
			// they log false.
			try
			{
				// VendorID
				if (VendorID != null)
				{
					if (sd == null)
						return false;

					Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "Comparing VolumeControl.VendorID: '{0}' to sd.VendorID: '{1}'", VendorID, sd.VendorID);

					if (VendorID != sd.VendorID)
						return false;
				}

				// ProductID
				if (ProductID != null)
				{
					if (sd == null)
						return false;

					Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "Comparing VolumeControl.ProductID: '{0}' to sd.ProductID: '{1}'", ProductID, sd.ProductID);

					if (ProductID != sd.ProductID)
						return false;
				}

				// ok, let's see if the serial number matches
				// if so, we know for sure this is the thumb drive
				if (SerialNumber.IsBlank() == false)
				{
					Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "Comparing VolumeControl.SerialNumber: '{0}' to device.SerialNumber: '{1}'", SerialNumber, device.SerialNumber);

					// The rule's serial is trimmed but the device's is not; on a mismatch, the
					// stored record's trimmed serial strings get a second chance.
					if (String.Compare(SerialNumber.Trim(), device.SerialNumber, StringComparison.InvariantCultureIgnoreCase) != 0)
					{
						if (sd == null)
							return false;

						Boolean snMatch = false;

						tstr1 = SerialNumber.Trim();

						// The stored record may hold several serial strings; any one equal
						// ignoring case is enough.
						foreach (LangString rr in sd.SerialNumber)
						{
							String tstr2 = rr.langString.Trim();

							Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "Comparing VolumeControl.SerialNumber: '{0}' to sd.SerialNumber: '{1}'", tstr1, tstr2);

							if (String.Compare(tstr1, tstr2, StringComparison.InvariantCultureIgnoreCase) == 0)
							{
								snMatch = true;
								break;
							}
						}
						if (snMatch == false)
							return false;
					}
				}

				// Manufacturer
				if (Manufacturer.IsBlank() == false)
				{
					if (sd == null)
						return false;

					Boolean manuMatch = false;

					tstr1 = Manufacturer.Trim();

					foreach (LangString m in sd.Manufacturer)
					{
						Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "Comparing VolumeControl.Manufacturer: '{0}' to sd.Manufacturer: '{1}'", tstr1, m.langString);

						// Containment, not equality: a rule Manufacturer "Corp" matches a stored
						// "Example Corp".
						if (m.langString.IndexOf(tstr1, StringComparison.InvariantCultureIgnoreCase) >= 0)
						{
							manuMatch = true;
							break;
						}
					}
					if (!manuMatch)
					{
						match = false;
						return match;
					}
				}

				// Product
				if (Product.IsBlank() == false)
				{
					if (sd == null)
						return false;

					Boolean productMatch = false;

					tstr1 = Product.Trim();

					foreach (LangString p in sd.Product)
					{
						Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "Comparing VolumeControl.Product: '{0}' to sd.Product: '{1}'", tstr1, p.langString);

						if (p.langString.IndexOf(tstr1, StringComparison.InvariantCultureIgnoreCase) >= 0)
						{
							productMatch = true;
							break;
						}
					}
					if (productMatch == false)
						return false;
				}

				// friendlyName
				if (FriendlyName.IsBlank() == false)
				{
					tstr1 = FriendlyName.Trim();
					// Joins the device name, caption and stored description, then trims ':' and
					// spaces from both ends; e.g. "Disk" with an empty caption and no record gives
					// "Disk: : " and then "Disk", while all-empty parts give "", which fails.
					String tstr2 = String.Format("{0}: {1}: {2}", 
								device.FriendlyName, device.Caption, 
								(sd != null) ? sd.osDescription : "").Trim(new char[] { ':', ' ' });

					Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "Comparing VolumeControl.FriendlyName: '{0}' to composed friendly name: '{1}'", tstr1, tstr2);

					if (tstr2.IsBlank() == true || tstr2.IndexOf(tstr1, StringComparison.InvariantCultureIgnoreCase) < 0)
						return false;
				}

				// BCDDevice
				if (BCDDevice != null)
				{
					if (sd == null)
						return false;

					Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "Comparing VolumeControl.BCDDevice: '{0}' to sd.ProductVersion: '{1}'", BCDDevice, sd.ProductVersion);

					if (BCDDevice != sd.ProductVersion)
						return false;
				}

				// OSDeviceClass
				if (OSDeviceClass != null)
				{
					if (sd == null)
						return false;

					Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "Comparing VolumeControl.OSDeviceClass: '{0}' to sd.osDeviceClass: '{1}'", OSDeviceClass, sd.osDeviceClass);

					if (OSDeviceClass != sd.osDeviceClass)
					{
						// Falls back to the class GUID the device itself reports, so either source
						// can satisfy the rule.
						if (device.DeviceClassGuid != OSDeviceClass)
							return false;
					}
				}

				// OSDeviceId
				if (!OSDeviceID.IsBlank())
				{
					if (sd == null)
						return false;

					Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "Comparing VolumeControl.OSDeviceID: '{0}' to sd.osDeviceID: '{1}'", OSDeviceID, sd.osDeviceID);

					// The rule's OSDeviceID is trimmed and must appear inside the stored ID; an
					// empty stored ID fails.
					if (String.IsNullOrEmpty(sd.osDeviceID)
						|| sd.osDeviceID.IndexOf(OSDeviceID.Trim(), 0, StringComparison.InvariantCultureIgnoreCase) < 0)
					{
						return false;
					}
				}

				// USBVersion
				if (USBVersion != null)
				{
					if (sd == null)
						return false;

					Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "Comparing VolumeControl.USBVersion: '{0}' to sd.USBVersion: '{1}'", USBVersion, sd.USBVersion);

					if (USBVersion != sd.USBVersion)
						return false;
				}

				// Interface class data is only available from the stored USB device
				if ((DeviceClass != null || DeviceSubClass != null || DeviceProtocol != null) && (sd == null))
					return false;

				// compare interface classes
				if (sd != null)
				{
					// Needs one interface that matches all set class fields, and with none set any
					// interface matches. If no interface matches, the compatible IDs are tried;
					// with no class fields set that check returns true, so even an empty interface
					// list passes.
					bool interfaceFound = false;

					foreach (USBInterface inf in sd.InterfaceList)
					{
						if (InterfaceMatch(inf))
						{
							interfaceFound = true;
							break;
						}
					}

					// Device class String1, String2, String3 might not be present in interface classes.
					// USB might consider a device to be in class, based on compatible ids List
					// Even though interface classes might not have device class information.
					if (!interfaceFound && !CompatibleIDsMatch(sd.CompatibleIDs))
						return false;
				}

				match = true;

				return match;
			}
			finally
			{
				Service.Log.Write(LogSeverity.Verbose, LogCat.PolicyMatching, "VolumeControl.Matches() = '{0}'", match);
			}
		}

		/// <summary>
		/// Null fields are wildcards, and every set field must equal the interface's; e.g.
		/// DeviceClass 7 with the rest null matches any interface of class 7.
		/// </summary>
		public bool InterfaceMatch(USBInterface inf)
		{
			// DeviceClass
			if (DeviceClass != null && DeviceClass != inf.DeviceClass)
				return false;
			
			// DeviceSubClass
			if (DeviceSubClass != null && DeviceSubClass != inf.DeviceSubClass)
				return false;

			// DeviceProtocol
			if (DeviceProtocol != null && DeviceProtocol != inf.DeviceProtocol)
				return false;

			return true;
		}

		/// <summary>
		/// Each set field must be found by USBControlList.HasCompatibleID, at index 0, 1 or 2 for
		/// class, subclass and protocol. Unset fields are skipped, so with none set the result is
		/// true.
		/// </summary>
		public bool CompatibleIDsMatch(string compatibleIDs)
		{
			if (DeviceClass != null)
			{	if (!USBControlList.HasCompatibleID(compatibleIDs, 0, (Int32)DeviceClass)) return false;	}
			if (DeviceSubClass != null)
			{	if (!USBControlList.HasCompatibleID(compatibleIDs, 1, (Int32)DeviceSubClass)) return false;	}
			if (DeviceProtocol != null)
			{	if (!USBControlList.HasCompatibleID(compatibleIDs, 2, (Int32)DeviceProtocol)) return false; }

			return true;
		}
		#endregion
	}
}
