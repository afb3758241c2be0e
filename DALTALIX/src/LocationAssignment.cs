/*
 * Extends a location with the settings a client shows and uses: icon, mobile flag, whether a
 * manual change is allowed, whether it appears in the menu, an order and a modification date.
 * LoadFrom110Xml keeps one entry per ID, combining repeated IDs through the Inherit overload
 * below, which lays these extra fields on top of the base merge. LoadAssignmentList runs this over
 * the policy events in ascending order and stops at the first policy that does not inherit. It
 * then calls LoadNoLocationIfNeeded. That method makes sure exactly one location is marked mobile,
 * either by clearing the extra mobile flags or by loading a built-in default policy.
 * FinalizeInheritance turns any settings still left as inherit into the class defaults.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Utils;
using DALTALIX.Log;
using DALTALIX.Base;
using DALTALIX.Resource.Properties;



namespace DALTALIX
{
    public class LocationAssignment : LocationBase
    {

        /// <summary>
        /// Marker meaning no icon was set, so a merge or FinalizeInheritance decides the icon;
        /// these defaults are static and writable, and FinalizeInheritance reads them at call time.
        /// </summary>
        public static int INHERIT_ICON_ID = -1;
        public static int DEFAULT_ICON_ID = 0;
        public static bool DEFAULT_ALLOW_MANUAL_CHANGE = false;
        public static bool DEFAULT_SHOW_IN_MENU = false;
        public const string XML_ATTR_MOBILE = "MobileLocation";
        public const string XML_ATTR_MANUAL_CHANGE = "AllowManualChange";
        public const string XML_ATTR_ICON_ID = "IconID";

        /// <summary>
        /// The base constructor sets the ID; this Init only resets the added fields, so the ID is
        /// kept.
        /// </summary>
        public LocationAssignment( string id )
        : base(id)
        {
            Init();
        }

        public LocationAssignment()
        : base()
        {
            Init();
        }

        /// <summary>
        /// The base copy constructor copies the shared fields and lists; this one adds the
        /// assignment fields.
        /// </summary>
        public LocationAssignment( LocationAssignment source ) 
            : base(source)
        {
            IconId = source.IconId;
            Mobile = source.Mobile;
            AllowManualChange = source.AllowManualChange;
            ShowInMenu = source.ShowInMenu;
            Order = source.Order;
            DateModified = source.DateModified;
        }
        /// <summary>
        /// Every setting starts as inherit, so an unset value defers to another policy during
        /// Inherit and to the defaults in FinalizeInheritance.
        /// </summary>
        private void Init()
        {

            IconId = INHERIT_ICON_ID;
            Mobile = false;
            AllowManualChange = TriStateBool.inherit;
            ShowInMenu = TriStateBool.inherit;
            Order = SessionConst.ORDER_NOT_SET;
            DateModified = DateTime.MinValue;
        }

        public int IconId { get; set; }
        public bool Mobile { get; set; }
        public TriStateBool AllowManualChange { get; set; }
        public TriStateBool ShowInMenu { get; set; }
        public int Order { get; set; }
        public DateTime DateModified { get; set; }

        /// <summary>
        /// Only the one-argument overload is overridden, so AddXml(parent, bool) writes just the
        /// base attributes. IconID is left out while it is inherit, MobileLocation only appears
        /// when true, and Order is dropped at int.MaxValue, the value ReadAttributes falls back on.
        /// </summary>
        public override XmlNode AddXml(XmlNode parentNode)
        {
            XmlNode locNode = base.AddXml(parentNode);
            if (IconId != INHERIT_ICON_ID)
                XmlHelper.AddAttributeAsInt(XML_ATTR_ICON_ID, IconId, locNode);
            if(Mobile)
                XmlHelper.AddAttributeAsBool(XML_ATTR_MOBILE, Mobile, locNode);
            XmlHelper.AddAttributeAsTSBool(XML_ATTR_MANUAL_CHANGE, AllowManualChange, locNode);
            XmlHelper.AddAttributeAsTSBool("ShowInMenu", ShowInMenu, locNode);
            if(Order != int.MaxValue)
                XmlHelper.AddAttributeAsInt("Order", Order, locNode);
            XmlHelper.AddAttributeAsDate("DateModified", DateModified, locNode, false);
            // The local-time copy is built with ToString using the current culture, so its text
            // depends on the machine; ReadAttributes never reads it back.
            XmlHelper.AddAttribute<string>("DateModifiedLocal", DateModified.ToLocalTime().ToString(), locNode);
            return locNode;
        }

        /// <summary>
        /// Reads the added attributes and then the base ones. Because the method is virtual,
        /// ReadWholeNode and the LoadFrom110Xml below both go through this code.
        /// </summary>
        public override void ReadAttributes(XmlReader reader)
        {
            IconId = XmlHelper.ReadAttributeAsInt(reader, XML_ATTR_ICON_ID, INHERIT_ICON_ID);
            Mobile = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_MOBILE, false );
            AllowManualChange = XmlHelper.ReadAttributeAsTSBool( reader, XML_ATTR_MANUAL_CHANGE, TriStateBool.inherit);
            ShowInMenu = XmlHelper.ReadAttributeAsTSBool( reader, "ShowInMenu", TriStateBool.inherit );
            Order = XmlHelper.ReadAttributeAsInt(reader, "Order", int.MaxValue);
            DateModified = XmlHelper.ReadAttributeAsDate(reader, "DateModified", DateTime.MinValue);
            base.ReadAttributes(reader);
        }

        /// <summary>
        /// Expects the reader on a Location element; reads the attributes through the override,
        /// then the child elements.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            base.ReadWholeNode(reader);

        }

        /// <summary>
        /// Looks for the first Location element in the string and leaves the object as it was when
        /// there is none.
        /// </summary>
        public override void ReadXml( string xml )
        {

            XmlReader reader = null;
            bool readSomething;
            using (reader = XmlHelper.FindElement(xml, "Location", out readSomething))
            {

                if (readSomething)
                {
                    ReadXml(reader);
                }
            }
        }

        /// <summary>
        /// Resolves settings still left as inherit after all merges. With the current defaults, an
        /// inherited ShowInMenu and AllowManualChange both become FALSE and an IconId of -1 becomes
        /// 0. Values already set are kept.
        /// </summary>
        public void FinalizeInheritance()
        {
            if (ShowInMenu == TriStateBool.inherit)
                ShowInMenu = DEFAULT_SHOW_IN_MENU ? TriStateBool.TRUE : TriStateBool.FALSE;
            if (AllowManualChange == TriStateBool.inherit)
                AllowManualChange = DEFAULT_ALLOW_MANUAL_CHANGE ? TriStateBool.TRUE : TriStateBool.FALSE;
            if (IconId == INHERIT_ICON_ID)
                IconId = DEFAULT_ICON_ID;
        }

        /// <summary>
        /// Reads each Location as a whole assignment and keeps only those with a non-empty ID;
        /// repeated IDs are not merged. The return value only reports whether a LocationList was
        /// found, so it can be true with an empty list, which is logged as a warning.
        /// </summary>
        public static bool Load(string policy, out List<LocationAssignment> list)
        {
            list = new List<LocationAssignment>();
            XmlReader reader;
            bool readSomething;
            using (reader = XmlHelper.FindElement(policy, "LocationList", out readSomething))
            {
                if (readSomething)
                {
                    if (reader.ReadToDescendant("Location"))
                    {

                        do
                        {
                            LocationAssignment loc = new LocationAssignment();
                            // Each Location is read through its own subtree so that
                            // ReadToNextSibling resumes after the element whatever ReadXml
                            // consumed.
                            using (XmlReader sub = reader.ReadSubtree())
                            {
                                sub.Read();
                                loc.ReadXml(sub);
                                if (!String.IsNullOrEmpty(loc.Id))
                                {
                                    list.Add(loc);
                                }
                            }
                        } while (reader.ReadToNextSibling("Location"));
                    }
                }
            }

            if (list.Count == 0)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Policies, "Location:LoadInternal, no locations found: {0}", policy);
            }

            return readSomething;
        }

        /// <summary>
        /// Lays the assignment fields over the base merge, with precedence set by EnsureOrder.
        /// Tri-state settings go through ZESCONST.InheritTriState. The location is mobile if either
        /// source is. The smaller Order wins, so 3 against int.MaxValue gives 3.
        /// </summary>
        public static void Inherit(ILogSource iLog, LocationAssignment locA, LocationAssignment locB, LocationAssignment merge)
        {

            // inherit the order
            IOrdering first, second;
            locA.EnsureOrder(locB, out first, out second);
            LocationAssignment locFirst = (LocationAssignment)first;
            LocationAssignment locSecond = (LocationAssignment)second;


            // The base merge runs first and sets the ID, name, messages and merge list on merge.
            LocationBase.Inherit(iLog, locFirst, locSecond, merge);

            merge.AllowManualChange = ZESCONST.InheritTriState(locFirst.AllowManualChange, locSecond.AllowManualChange);
            merge.ShowInMenu = ZESCONST.InheritTriState(locFirst.ShowInMenu, locSecond.ShowInMenu);

            if (locFirst.Mobile || locSecond.Mobile)
                merge.Mobile = true;
            else
                merge.Mobile = false;

            if (locFirst.Order < locSecond.Order)
                merge.Order = locFirst.Order;
            else
                merge.Order = locSecond.Order;

            // Keeps the first location's date unless Helper.DateCompare reports it as earlier; on
            // a tie the first location's date is kept.
            if ( Helper.DateCompare(locFirst.DateModified, locSecond.DateModified) >= 0)
                merge.DateModified = locFirst.DateModified;
            else
                merge.DateModified = locSecond.DateModified;
            
            // The first location's icon wins when set; otherwise the second's is taken, which may
            // itself still be inherit.
            if (locFirst.IconId != LocationAssignment.INHERIT_ICON_ID)
                merge.IconId = locFirst.IconId;
            else
                merge.IconId = locSecond.IconId;
        }
        /// <summary>
        /// Like LocationBase.LoadFrom110Xml, but all attributes are read through ReadAttributes,
        /// and SetArrayOrder runs only for elements with a non-empty ID. A NameDesc child replaces
        /// the Name read from the attribute. Repeated IDs are merged with the assignment Inherit
        /// and the result is moved to the end of the list.
        /// </summary>
        public static void LoadFrom110Xml(ILogSource iLog,
            PolicyName pn, string xml,
            List<LocationAssignment> list)
        {
            // keep track of the array index
            int arrayOrder = 0;

            bool readSomething;
            using (XmlReader reader = XmlHelper.FindElement(xml, "LocationList", out readSomething))
            {
                if (readSomething)
                {
                    if (reader.ReadToDescendant("Location"))
                    {
                        do
                        {
                            LocationAssignment locA = new LocationAssignment();
                            // Reading the attributes here, while the reader is still on the
                            // Location element, must happen before ReadSubtree moves into its
                            // children.
                            locA.ReadAttributes(reader);

                            if (!String.IsNullOrEmpty(locA.Id))
                            {
                                locA.SetArrayOrder(pn, ref arrayOrder);

                                using (XmlReader subtree = reader.ReadSubtree())
                                {
                                    if (subtree.Read())
                                    {
                                        while (subtree.Read())
                                        {
                                            if (subtree.NodeType == XmlNodeType.Element)
                                            {
                                                if (subtree.Name == "NameDesc")
                                                {
                                                    locA.Name = XmlHelper.ReadNameDesc(subtree);
                                                }

                                                else if (subtree.Name == "MsgIdList")
                                                {
                                                    locA.MsgId = XmlHelper.ReadIDRefList(subtree);
                                                }

                                                else
                                                {
                                                    // we don't have to do anything, we just need to read the sub trees
                                                    using (XmlReader sub = subtree.ReadSubtree())
                                                    {
                                                        sub.Read();
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }

                                locA.AddToMergeList(pn);
                                LocationAssignment same = null;

                                // check and see if there is an existing location of the same ID.
                                // if there is, merge the locations
                                foreach (LocationAssignment locB in list)
                                {
                                    if (Helper.IdEqual(locA.Id, locB.Id))
                                    {
                                        same = locB;
                                        LocationAssignment merge = new LocationAssignment();
                                        // Both arguments are LocationAssignment, so this resolves
                                        // to the overload above and the assignment fields are
                                        // merged too.
                                        Inherit(iLog, locB, locA, merge);
                                        locA = merge;
                                        break;
                                    }
                                }

                                // remove the old location
                                if (same != null)
                                {
                                    list.Remove(same);
                                }
                                list.Add(locA);

                            }

                        } while (reader.ReadToNextSibling("Location"));
                    }
                }
            }
        }


        /// <summary>
        /// Puts every assignment under one LocationList element, writing each one through the
        /// overridden AddXml so the assignment attributes are included.
        /// </summary>
        public static void AddXml(List<LocationAssignment> locList, XmlNode parent)
        {

            XmlNode parentNode = XmlHelper.AddElement("LocationList", null, parent, null);


            foreach (LocationAssignment loc in locList)
            {
                loc.AddXml(parentNode);
            }
        }
        /// <summary>
        /// Linear search that returns the first assignment whose ID matches by Helper.IdEqual, or
        /// null.
        /// </summary>
        public static LocationAssignment Find(List<LocationAssignment> list, string id)
        {
            foreach (LocationAssignment loc in list)
            {
                if (Helper.IdEqual(loc.Id, id))
                    return loc;
            }
            return null;
        }

        public const string DefaultNEPolicyID = "0F9CAD85DC154433A50D72BA57FF25E4";
        /// <summary>
        /// The same ID as the single Location in noLocationPolicy, and DefaultLocationPolicyID
        /// matches that policy's ID, so code can recognise the built-in entry.
        /// </summary>
        public const string DefaultLocationID = "0725B020A60144F48115C12A3331CEC3";
        public const string DefaultLocationPolicyID = "1D8B58082B804d99B6276F5B26F3FE02";
        public const string DefaultLocationPolicyVersion = "2009-06-13T20:01:19-06:00";

        /// <summary>
        /// Built-in policy holding one location marked MobileLocation, shown in the menu and not
        /// manually changeable, used when no mobile location comes from the real policies.
        /// </summary>
        private const string noLocationPolicy = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<ESMPolicyGroup xmlns=\"http://www.novell.com/XSD/DALTALIX\" " +
        "        xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" SessionTag=\"Resource\"> <ESMPolicy ID=\"1D8B58082B804d99B6276F5B26F3FE02\" " +
         "         Version=\"2009-06-13T20:01:19-06:00\" " +
         "\t\t xsi:type=\"TCLocAssignmentPolicy\" " +
        "        DateCreated=\"2009-06-13T20:01:19-06:00\" " +
         "         DateModified=\"2009-06-13T22:21:20-06:00\" " +
         "         NameResourceID=\"Default_Location_Policy\" Name=\"Default Location Policy\">" +
         "     <LocationList>" +
         "        <Location xsi:type=\"TCLocationAssignment\" ID=\"0725B020A60144F48115C12A3331CEC3\" " +
         "                 AllowManualChange=\"false\" ShowInMenu=\"true\" MobileLocation=\"true\" " +
         "                 DateModified=\"2009-06-13T21:21:21-06:00\">" +
         "             <NameDesc>" +
         "                <Name ResourceID=\"Default_Location\">Default Location</Name>" +
         "                <Description ResourceID=\"Default_Location_Description\">Default Location used when no location has been assigned.</Description>" +
         "            </NameDesc>" +
         "        </Location>" +
         "    </LocationList> " +
        "</ESMPolicy>" +
        "</ESMPolicyGroup>";

        /// <summary>
        /// Makes sure exactly one location in locList is mobile. When several are mobile, the one
        /// EnsureOrder puts first stays mobile and each of the others is cleared, which leaves a
        /// single survivor after the scan. When none is mobile, the built-in policy is merged in.
        /// </summary>
        public static void LoadNoLocationIfNeeded(ILogSource iLog, List<LocationAssignment> locList )
        {
            LocationAssignment loc = null;
            foreach (LocationAssignment lo in locList)
            {
                if (lo.Mobile)
                {
                    if (loc == null)
                    {
                        loc = lo;
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Warning, iLog, "Mulitple Mobile Locations found. {0}/{1}, {2}/{3}", loc.Name, loc.Id, lo.Name, lo.Id);
                        
                        IOrdering first, second;
                        lo.EnsureOrder( loc, out first, out second);
                        LocationAssignment locFirst = (LocationAssignment)first;
                        LocationAssignment locSecond = (LocationAssignment)second;
                        loc = locFirst;
                        // Clearing the flag here keeps the later checks down to one candidate;
                        // with three mobile entries, two end up with Mobile set to false.
                        locSecond.Mobile = false;
                    }
                }
            }
            if (loc == null)
            {
                Service.Log.Write( LogSeverity.Warning, iLog, "No Mobile Location found");
                DateTime dt = XmlConvert.ToDateTime("2009-06-13T22:21:20-06:00",XmlDateTimeSerializationMode.Utc);
                // The PolicyName describes the built-in policy so that it is recorded in the
                // default location's merge list like any other source.
                PolicyName pn = new PolicyName("Resource",
                    4352L, "TCLocAssignmentPolicy",
                    false, false, string.Empty, Resources.Default_Location_Policy, LocationAssignment.DefaultLocationPolicyID,
                    LocationAssignment.DefaultLocationPolicyVersion, dt, null, PolicyConflictResolution.any, SessionConst.ORDER_NOT_SET);
                // Goes through the normal merge, so an existing entry with DefaultLocationID is
                // combined with the default rather than duplicated, and becomes mobile because
                // Inherit ORs the flag.
                LoadFrom110Xml(iLog, pn, noLocationPolicy, locList);
            }
        }
        /// <summary>
        /// Sorts the caller's pList in place, then merges the events in ascending order. The first
        /// event whose PN.Inherit is false is still loaded, but every later event is skipped. The
        /// mobile-location check runs last.
        /// </summary>
        public static void LoadAssignmentList(ILogSource iLog, 
            List<PolicyEvent> pList, List<LocationAssignment> locList)
        {
            pList.Sort(PolicyEvent.AscendingOrderSorter);
            foreach (PolicyEvent pe in pList)
            {
                PolicyName pn = new PolicyName(pe);
                LoadFrom110Xml(iLog, pn, pe.xml, locList);
                if (pe.PN.Inherit == false)
                    break;
            }
            LoadNoLocationIfNeeded(iLog, locList);
        }
    }
}
