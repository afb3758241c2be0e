/*
 * Models a portal menu location, adding an icon id, a menu-visibility flag and a manual-change
 * flag to LocationBase, and moves it to and from XML. There are two load paths. LoadInternal reads
 * a plain LocationList into a new list. LoadFromPolicy folds one policy's locations into an
 * existing list and merges any entry whose id is already present. Applying several policies
 * therefore leaves one entry per id, where a flag stays true only if every policy set it. Find
 * does a linear lookup by id.
 */
using System.Collections.Generic;
using DALTALIX.Config;
using DALTALIX.Event;
using System.Xml;
using SR = System.Reflection;


namespace DALTALIX.Portal
{
    /// <summary>
    /// represents a simple location object for Portal menu 
    /// </summary>
    public class PortalLocation : LocationBase
    {
        #region xml declarations
        private const string XML_ATTR_MANUAL_CHANGE = "AllowManualChange";
        public const string XML_ATTR_ICON_ID = "IconID";
        #endregion

        #region constructor
        /// <summary>
        /// Both constructors give these defaults. The readers use other defaults for absent
        /// attributes: ReadXml sets AllowManualChange to false, and LoadFromPolicy sets both flags
        /// to false.
        /// </summary>
        public PortalLocation(string id)
            : base(id)
        {
            IconId = LocationAssignment.INHERIT_ICON_ID;
            ShowInMenu = true;
            AllowManualChange = true;
        }

        public PortalLocation()
        {
            IconId = LocationAssignment.INHERIT_ICON_ID;
            ShowInMenu = true;
            AllowManualChange = true;
        }
	#endregion

        #region xml public properties
        public int IconId { get; set; }
        public bool ShowInMenu { get; set; }
        public bool AllowManualChange { get; set; }
        #endregion

        #region add xml
        /// <summary>
        /// The base class creates the element and writes its own content first. The three
        /// attributes here are then added to the node it returns.
        /// </summary>
        public override XmlNode AddXml(XmlNode parentNode)
        {
            XmlNode node = base.AddXml(parentNode);
            XmlHelper.AddAttributeAsInt(XML_ATTR_ICON_ID, IconId, node);
            XmlHelper.AddAttributeAsBool("ShowInMenu", ShowInMenu, node);
            XmlHelper.AddAttributeAsBool(XML_ATTR_MANUAL_CHANGE, AllowManualChange, node);            
            return node;
        }
        #endregion 

        /// <summary>
        /// The reader must be positioned on a Location element. The three attributes are read after
        /// the base attributes and before the base reads the child nodes, while the reader is still
        /// on the element.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            ReadAttributes(reader);
            IconId = XmlHelper.ReadAttributeAsInt(reader, XML_ATTR_ICON_ID, LocationAssignment.INHERIT_ICON_ID);
            ShowInMenu = XmlHelper.ReadAttributeAsBool(reader, "ShowInMenu", true);
            AllowManualChange = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_MANUAL_CHANGE, false);
            ReadSubNodeAfterAttrs(reader);
        }

        /// <summary>
        /// new serializer routines
        /// </summary>
        /// <param name="list"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static XmlNode AddXml(List<PortalLocation> list, XmlNode parent)
        {
            // An empty list writes nothing and returns null, so no empty LocationList element is
            // ever produced.
            if (list.Count == 0)
                return null;

            XmlNode node = XmlHelper.AddElement("LocationList", null, parent, null);
            foreach (PortalLocation loc in list)
            {
                loc.AddXml(node);
            }
            return node;
        }

        /// <summary>
        /// Always replaces the out list with a new one. Locations whose Id is null are dropped, and
        /// a warning containing the whole policy text is logged when nothing was loaded.
        /// </summary>
        public static void LoadInternal(string policy,out List<PortalLocation> list)
        {
            list = new List<PortalLocation>();
            bool bFound;
            using (XmlReader locs = XmlHelper.FindElement(policy, "LocationList", out bFound))
            {
                if (bFound && locs.ReadToDescendant("Location"))
                {
                    do
                    {
                        PortalLocation loc = new PortalLocation();
                        // The subtree reader keeps each location's read inside its own element.
                        // Disposing it leaves locs on that element's end tag, so ReadToNextSibling
                        // then finds the next Location.
                        using (XmlReader reader = locs.ReadSubtree())
                        {
                            // This first Read places the subtree reader on the Location element
                            // itself, which is where ReadXml expects to start.
                            reader.Read();
                            loc.ReadXml(reader);
                            if (loc.Id != null)
                            {
                                list.Add(loc);
                            }
                        }
                    }
                    while (locs.ReadToNextSibling("Location"));
                }
            }

            if (list.Count == 0)
                Service.Log.Write(Log.LogSeverity.Warning, Log.LogCat.Policy, "LoadInternal, no locations found: {0}", policy);	    	    	    
        }



	#region Policy
	//  this function handles inheritance and merging of multiple locations
        protected static void Merge(ILogSource iLog, PortalLocation locA, PortalLocation locB, PortalLocation merge)
        {
            // AllowManualChange and ShowInMenu are decided here, and each stays true only
            // when both inputs are true: for example, true and false give false. IconId takes
            // locB's value unless it inherits, else locA's. All other fields
            // are left to LocationBase.Inherit.
            LocationBase.Inherit(iLog, locA, locB, merge);
            merge.IconId = locB.IconId != LocationAssignment.INHERIT_ICON_ID ? locB.IconId : locA.IconId;
            if (!locA.AllowManualChange || !locB.AllowManualChange)
                merge.AllowManualChange = false;
            else
                merge.AllowManualChange = true;
            if (!locA.ShowInMenu || !locB.ShowInMenu)
                merge.ShowInMenu = false;
            else
                merge.ShowInMenu = true;
        }
	#endregion
        #region new xml serializer methods
	//  this populates the merge list from a policy event    
        public static void LoadFromPolicy(ILogSource iLog, string xml, List<PortalLocation> list)
        {
            // The attributes are read straight from locs, which is still on the Location element.
            // Absent flags default to false here, unlike in the constructors. A location with a
            // missing or empty ID is skipped together with its children.
            bool bFound;
            using (XmlReader locs = XmlHelper.FindElement(xml, "LocationList", out bFound))
            {
                if (bFound && locs.ReadToDescendant("Location"))
                {
                    do
                    {
                        PortalLocation loc = new PortalLocation();
                        loc.Id = XmlHelper.ReadAttributeAsString(locs, "ID", string.Empty);
                        loc.AllowManualChange = XmlHelper.ReadAttributeAsBool(locs, PortalLocation.XML_ATTR_MANUAL_CHANGE, false);
                        loc.ShowInMenu = XmlHelper.ReadAttributeAsBool(locs, "ShowInMenu", false);
                        loc.IconId = XmlHelper.ReadAttributeAsInt(locs, PortalLocation.XML_ATTR_ICON_ID, LocationAssignment.INHERIT_ICON_ID);

                        if (!string.IsNullOrEmpty(loc.Id))
                        {
                            using (XmlReader reader = locs.ReadSubtree())
                            {
                                // The first Read moves onto the Location element, and the loop
                                // then walks its descendants. Only NameDesc elements are taken.
                                if (reader.Read())
                                {
                                    while (reader.Read())
                                    {
                                        if (reader.NodeType == XmlNodeType.Element)
                                        {
                                            if (reader.Name == "NameDesc")
                                            {
                                                loc.Name = XmlHelper.ReadNameDesc(reader);
                                            }
                                            else
                                            {
                                                // Opening and disposing a subtree reader on any
                                                // other element moves past its whole content, so its
                                                // children are never visited by the loop.
                                                using (XmlReader subReader = reader.ReadSubtree())
                                                {
                                                    subReader.Read();
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // check for duplicate ID
                            // if this is a dup, determine new in list member and remove it

                            PortalLocation locToRemove = null;
                            // If the list was built only through this method, ids are unique, so
                            // the first match is the only one. The old entry is replaced by a new
                            // merged object that is appended to the end. For example, an existing
                            // A with ShowInMenu true and an incoming A with false leave one A with
                            // false.
                            foreach (PortalLocation g in list)
                            {
                                if (Helper.IdEqual(loc.Id, g.Id))
                                {                                   
                                        // if the loc is a duplicate
                                        // merge the locs together
                                        PortalLocation merged = new PortalLocation();
                                        locToRemove = g;
                                        Merge(iLog , g, loc, merged);
                                        loc = merged;
                                    break;
                                }
                            }

                            if (locToRemove != null)
                                list.Remove(locToRemove);
                            list.Add(loc);
                        }
                    }
                    while (locs.ReadToNextSibling("Location"));
                }
            }
        }

	public static void LoadFromPolicyEvent(ILogSource iLog, PolicyEvent pe, List<PortalLocation> list)
	{
	    // The cast throws InvalidCastException for an event that is not an XmlEvent.
	    LoadFromPolicy(iLog, ((XmlEvent)pe).xml, list);
	}

        /// <summary>
        /// Policies are applied in list order. Because of the merge rule, a later policy can clear
        /// a flag but can never set again a flag that an earlier policy cleared.
        /// </summary>
        public static void LoadFromPolicyList(ILogSource iLog, List<PolicyEvent> pList, List<PortalLocation> locList)
        {
            foreach (PolicyEvent pe in pList)
            {
                LoadFromPolicyEvent(iLog, pe, locList);
            }
        }
        #endregion

        #region accessors
        /// <summary>
        /// Returns the first entry whose id matches under Helper.IdEqual. It returns null when the
        /// list is null or nothing matches.
        /// </summary>
        public static PortalLocation Find(List<PortalLocation> list, string id)
        {
            if (list != null)
            {
                foreach (PortalLocation nl in list)
                {
                    if (Helper.IdEqual(nl.Id, id))
                    {
                        return nl;
                    }
                }
            }
            return null;
	}
        #endregion        	
    }
}
