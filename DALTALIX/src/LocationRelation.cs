/*
 * Models a location as an ID plus a weight, a mobile flag, an order, a modification date and a
 * list of ordered network references, and moves it between policy XML and objects. LoadFromPolicy
 * reads "LocationList" elements from one policy. It numbers unordered entries from a running
 * counter and merges any entry whose ID is already in the target list. LoadFromPolicyList passes
 * that counter through several policies. Load and ReadXml parse the "RelationList" form that
 * AddXml writes, and both sides use the same attribute names and defaults. Throughout,
 * Int32.MaxValue in Order means no order was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DALTALIX.Log;
using DALTALIX.Interface;

namespace DALTALIX
{
    /// <summary>
    /// Location Relation.   IDRefList is a list of networks for this location
    /// </summary>
    public class LocationRelation : LocationBase
    {
        /// <summary>
        /// Element and attribute names shared by the writer (AddXml) and the readers; renaming one
        /// breaks reading of XML written with the old name.
        /// </summary>
        public const string XML_RELATION_LIST = "RelationList";
        public const string XML_NETWORK_ENV_REF_LIST = "NetworkEnvironmentRelationList";
        public const string XML_ATTR_MOBILE = "IsUnknownLocation";
        public const string XML_ATTR_MANUAL_CHANGE = "AllowManualChange";
        /// <summary>
        /// Initialize
        /// </summary>
        void Init()
        {
            // These defaults match the defaults the readers use for missing attributes, so a fresh
            // object writes the same XML as one loaded from a bare element. Order of
            // Int32.MaxValue is the "unordered" marker that LoadFromPolicy replaces from its
            // counter.
            Weight = 0;
            Mobile = false;
            Order = int.MaxValue;
            IDRefList = new List<OrderedIDRef>();
            DateModified = DateTime.MinValue;
        }
        public LocationRelation()
            : base()
        {
            Init();
        }
        public LocationRelation(string id)
            : base(id)
        {
            Init();
        }
        /// <summary>
        /// Id is assigned through the property after the implicit base constructor, unlike the
        /// string constructor, which hands it to base.
        /// </summary>
        public LocationRelation(Int32 order, string id)
        {
            Init();
            Order = order;
            Id = id;
        }
        public LocationRelation(Int32 order)
        {
            Init();
            Order = order;
        }
        /// <summary>
        /// Builds a new OrderedIDRef from each source entry, so adding to or removing from the
        /// copy's list leaves the source's list unchanged.
        /// </summary>
        public LocationRelation(LocationRelation source)
        {
            Weight = source.Weight;
            Mobile = source.Mobile;
            Order = source.Order;
            Id = source.Id;
            DateModified = source.DateModified;
            IDRefList = new List<OrderedIDRef>();
            foreach (OrderedIDRef item in source.IDRefList)
            {
                OrderedIDRef newIDRefItem = new OrderedIDRef(item);
                IDRefList.Add(newIDRefItem);
            }
        }

        public DateTime DateModified { get; set; }

        /// <summary>
        /// The higher weight decides the merged Order when two relations with the same ID are
        /// combined in Merge.
        /// </summary>
        public Int32 Weight { get; set; }

        public Boolean Mobile { get; set; }

        /// <summary>
        /// Lower values win weight ties in Merge; Int32.MaxValue means none was given.
        /// </summary>
        public Int32 Order { get; set; }

        /// <summary>
        /// ReadXml and LoadFromPolicy append to this list without creating it, which relies on
        /// every constructor having set it.
        /// </summary>
        public List<OrderedIDRef> IDRefList { get; set; }

        /// <summary>
        /// Add a location relation entry to the AuthTokens.xml file.  This is called 
        /// when the command shell wants to update a location tuple.  This would happen whenever
        /// the user changes the name of the location or the list of network environment
        /// items assigned to the location tuple.
        /// </summary>
        /// <param name="parentNode">Parent node in the document</param>
        /// <returns>Node created</returns>
        public override XmlNode AddXml(XmlNode parentNode)
        {
            // Mobile is written only when true and Order only when set, and ReadXml's defaults
            // (false, Int32.MaxValue) restore exactly those values, so omitted attributes
            // round-trip unchanged.
            XmlNode locationNode = base.AddXml(parentNode);
            XmlHelper.AddAttributeAsDate("DateModified", DateModified, locationNode, false);
            // The local-time copy is for readers of the XML only; ReadXml reads back just
            // "DateModified".
            XmlHelper.AddAttribute<string>("DateModifiedLocal", DateModified.ToLocalTime().ToString(), locationNode);
            XmlHelper.AddAttributeAsInt("Weight", Weight, locationNode);
            if (Mobile)
            {
                XmlHelper.AddAttributeAsBool(XML_ATTR_MOBILE, Mobile, locationNode);
            }
            if (Order != Int32.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("Order", Order, locationNode);
            }
            OrderedIDRef.AddXmlList(IDRefList, locationNode);
            return locationNode;
        }

        /// <summary>
        /// Read the location relation out of the policy 
        /// </summary>
        /// <param name="reader">An XML Reader positioned on the XmlNode to load</param>
        public void ReadXml(XmlReader reader)
        {
            // Attributes are read first because the reader is still positioned on the element; the
            // loop below moves it forward and they can no longer be read afterwards.
            DateModified = XmlHelper.ReadAttributeAsDate(reader, "DateModified", DateTime.MinValue);
            Weight = XmlHelper.ReadAttributeAsInt(reader, "Weight", 0);
            Mobile = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_MOBILE, false);
            Order = XmlHelper.ReadAttributeAsInt(reader, "Order", Int32.MaxValue);

            ReadAttributes(reader);

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // An element the base class accepts is treated as handled; only the network
                    // list is parsed here, and any other element is stepped through by the outer
                    // Read loop.
                    if (ReadXmlSubNode(reader))
                    {
                        continue;
                    }
                    else if (reader.Name == XML_NETWORK_ENV_REF_LIST)
                    {
                        using (XmlReader networkReader = reader.ReadSubtree())
                        {
                            // This first Read puts the subtree reader on the list element itself,
                            // so the loop sees only its children; each "IDItem" is appended in
                            // document order with no duplicate check.
                            networkReader.Read();
                            while (networkReader.Read())
                            {
                                if (networkReader.NodeType == XmlNodeType.Element && networkReader.Name == "IDItem")
                                {
                                    OrderedIDRef IDRef = new OrderedIDRef();
                                    IDRef.ReadXml(networkReader);
                                    IDRefList.Add(IDRef);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes an xml string of a relation tree node content and converts it to a class.
        /// This is really just used in the CmdShell application, which takes in a relation triad string
        /// to read it out.
        /// </summary>
        /// <param name="xml">XML string</param>
        public override void ReadXml(string xml)
        {
            Boolean found;
            using (XmlReader relationReader = XmlHelper.FindElement(xml, XML_RELATION_LIST, out found))
            {
                // If "RelationList" is missing nothing is read and the object keeps its current
                // values.
                if (found)
                {
                    ReadXml(relationReader);
                }
            }
        }

        /// <summary>
        /// Returns whether "RelationList" existed, not whether any location was read, so true with
        /// an empty list is possible. Locations with an empty Id are dropped, and an empty result
        /// logs the whole policy text at Error severity.
        /// </summary>
        public static Boolean Load(string policy, out List<LocationRelation> list)
        {
            list = new List<LocationRelation>();
            Boolean found;
            using (XmlReader child = XmlHelper.FindElement(policy, XML_RELATION_LIST, out found))
            {
                if (found && child.ReadToDescendant("Location"))
                {
                    do
                    {
                        LocationRelation item = new LocationRelation();
                        using (XmlReader reader = child.ReadSubtree())
                        {
                            // Moves the subtree reader onto the Location element so ReadXml sees
                            // its attributes.
                            reader.Read();
                            item.ReadXml(reader);

                            if (!String.IsNullOrEmpty(item.Id))
                            {
                                list.Add(item);
                            }
                        }
                    } while (child.ReadToNextSibling("Location"));
                }
            }

            if (list.Count == 0)
            {
                Service.Log.Write(DALTALIX.Log.LogSeverity.Error, LogCat.Policy, "LocationRelation: LoadInternal, no locations found: {0}", policy);
            }
            return found;
        }

        /// <summary>
        /// calls LocationBase Inherit,  then puts other pieces back
        /// </summary>
        /// <param name="iLog"></param>
        /// <param name="locA"></param>
        /// <param name="locB"></param>
        /// <param name="merge"></param>
        protected static void Merge(ILogSource iLog, LocationRelation locA, LocationRelation locB, LocationRelation merge)
        {
            //  base properties  
            LocationBase.Inherit(iLog, locA, locB, merge );
            merge.Weight = Math.Max(locA.Weight, locB.Weight);
            //  location relation specifics
            if (locA.Weight > locB.Weight)
            {
                // Order follows the heavier relation; on equal weight the lower Order wins.
                // Example: A with weight 2 and order 7 against B with weight 1 and order 3 gives
                // 7; with equal weights it gives 3.
                merge.Order = locA.Order;
            }
            else if (locA.Weight == locB.Weight)
            {
                if (locA.Order < locB.Order)
                {
                    merge.Order = locA.Order;
                }
                else
                {
                    merge.Order = locB.Order;
                }
            }
            else
            {
                merge.Order = locB.Order;
            }

            //  OR. if this is mobile the merged location is mobile
            if (locA.Mobile || locB.Mobile)
            {
                merge.Mobile = true;
            }
            else
            {
                merge.Mobile = false;
            }
            //  combine idrefs lists
            foreach (OrderedIDRef item in locA.IDRefList)
            {
                // locA's references go in first as the same objects, so the merged relation shares
                // them with locA rather than holding copies.
                merge.IDRefList.Add( item );
            }
            foreach (OrderedIDRef item in locB.IDRefList)
            {
                //  if the row is in locA, keep the one with the lowest order
                //  remove the old entry, add the new 
                OrderedIDRef cur = OrderedIDRef.Find(merge.IDRefList, item.ID);
                // Find searches the merged list, which already holds locB's earlier items, so
                // duplicate IDs inside locB are combined as well. A replaced entry is re-added at
                // the end, so list position says nothing about Order.
                if ( cur == null )
                {
                    merge.IDRefList.Add( item );
                }
                else
                {
                    OrderedIDRef best = OrderedIDRef.Merge(cur, item);
                    merge.IDRefList.Remove(cur);
                    merge.IDRefList.Add( best );
                }
            }

            //  DateModified
            if (Helper.DateCompare(locA.DateModified, locB.DateModified) > 0)
            {
                // locA's date is used only when strictly later by Helper.DateCompare; ties and
                // earlier dates take locB's.
                merge.DateModified = locA.DateModified;
            }
            else
            {
                merge.DateModified = locB.DateModified;
            }
        }

        /// <summary>
        /// Load Location List from a policy file.
        /// This is passed into LocationList creation
        /// </summary>
        /// <param name="orderBase">Controls the order value in the list, it is set to the last value + 1 when completed.</param>
        /// <param name="list">Pass the list to which to add from the file</param>
        public static void LoadFromPolicy(ILogSource iLog, string xml, ref Int32 orderBase, List<LocationRelation> list)
        {
            Boolean found;
            using (XmlReader extractedListReader = XmlHelper.FindElement(xml, "LocationList", out found))
            {
                if (found && extractedListReader.ReadToDescendant("Location"))
                {
                    do
                    {
                        // create location
                        LocationRelation item = new LocationRelation()
                        {
                            Weight = XmlHelper.ReadAttributeAsInt(extractedListReader, "Weight", 0),
                            Name = XmlHelper.ReadAttributeAsString(extractedListReader, "Name", string.Empty),
                            Id = XmlHelper.ReadAttributeAsString(extractedListReader, "ID", string.Empty),
                            Enabled = XmlHelper.ReadAttributeAsBool(extractedListReader, "isEnabled", true),
                            Mobile = XmlHelper.ReadAttributeAsBool(extractedListReader, LocationRelation.XML_ATTR_MOBILE, false),
                            DateModified = XmlHelper.ReadAttributeAsDate(extractedListReader, "DateModified", DateTime.MinValue),
                            Order = XmlHelper.ReadAttributeAsInt(extractedListReader, "Order", Int32.MaxValue),
                        };
                        // Locations without an Order take the next counter value, and the counter
                        // is shared with the network references below. Example: orderBase 5, a
                        // location with no Order and two IDItems with no Order get 5, 6 and 7, and
                        // orderBase comes back as 8.
                        if (item.Order == Int32.MaxValue)
                        {
                            item.Order = orderBase++;
                        }

                        // A location without an ID is skipped whole: its children are not read and
                        // it is not added, though it has already used a counter value if it had no
                        // Order.
                        if (!String.IsNullOrEmpty(item.Id))
                        {
                            // Add the id references from the extracted list.
                            using (XmlReader extractReader = extractedListReader.ReadSubtree())
                            {
                                // Positions the subtree reader on Location so the loop visits only
                                // its descendants.
                                extractReader.Read();
                                while (extractReader.Read())
                                {
                                    if (extractReader.NodeType == XmlNodeType.Element)
                                    {
                                        if (extractReader.Name == "NameDesc")
                                        {
                                            string nameDesc = XmlHelper.ReadNameDesc(extractReader);
                                            // NameDesc fills the name only when the Name attribute
                                            // was missing or empty.
                                            if (String.IsNullOrEmpty(item.Name))
                                            {
                                                item.Name = nameDesc;
                                            }
                                        }
                                        else if (extractReader.Name == "NetworkEnvironmentList")
                                        {
                                            // Both the "NetworkEnvironmentList" form and the
                                            // RelationList form below feed the same IDRefList and
                                            // number unordered items from the shared counter.
                                            using (XmlReader networksReader = extractReader.ReadSubtree())
                                            {
                                                networksReader.Read();
                                                while (networksReader.Read())
                                                {
                                                    if (networksReader.NodeType == XmlNodeType.Element && networksReader.Name == "IDItem")
                                                    {
                                                        OrderedIDRef IDRef = new OrderedIDRef();
                                                        IDRef.ReadXml(networksReader);
                                                        if (IDRef.Order == Int32.MaxValue)
                                                        {
                                                            IDRef.Order = orderBase++;
                                                        }

                                                        item.IDRefList.Add(IDRef);
                                                    }
                                                }
                                            }
                                        }
                                        else if (extractReader.Name == LocationRelation.XML_NETWORK_ENV_REF_LIST)
                                        {
                                            using (XmlReader networksReader = extractReader.ReadSubtree())
                                            {
                                                networksReader.Read();
                                                while (networksReader.Read())
                                                {
                                                    if (networksReader.NodeType == XmlNodeType.Element && networksReader.Name == "IDItem")
                                                    {
                                                        OrderedIDRef IDRef = new OrderedIDRef();
                                                        IDRef.ReadXml(networksReader);
                                                        if (IDRef.Order == Int32.MaxValue)
                                                        {
                                                            IDRef.Order = orderBase++;
                                                        }

                                                        item.IDRefList.Add(IDRef);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Disposing a subtree reader moves the outer reader to
                                            // the end of that element, so the content of
                                            // unrecognised elements is skipped as a block.
                                            using (XmlReader unknownReader = extractReader.ReadSubtree())
                                            {
                                                unknownReader.Read();
                                            }
                                        }
                                    }
                                }
                            }

                            //  is this id already part of the list
                            if (item.Enabled)
                            {
                                // Only enabled locations reach the list; a disabled one is dropped
                                // and leaves any earlier entry with its ID unchanged. On an ID
                                // match the existing entry is merged as locA with the new one as
                                // locB, so the new entry wins date ties, and the merged result
                                // replaces the old entry at the end of the list.
                                LocationRelation outItem = null;
                                foreach (LocationRelation inItem in list)
                                {
                                    if (Helper.IdEqual(item.Id, inItem.Id))
                                    {
                                        //  newer entry in list, remove inItem and insert the merged item
                                        LocationRelation merged = new LocationRelation();
                                        outItem = inItem;
                                        Merge(iLog, inItem, item, merged);
                                        item = merged;
                                        break;
                                    }
                                }
                                if (outItem != null)
                                {
                                    // Removal waits until after the loop because changing a List
                                    // while a foreach runs over it throws
                                    // InvalidOperationException.
                                    list.Remove(outItem);
                                }
                                list.Add(item);
                            }
                        }
                    } while (extractedListReader.ReadToNextSibling("Location"));
                }
            }
        }

        static void LoadFromPolicyEvent(ILogSource iLog, PolicyEvent pe, ref Int32 orderBase, List<LocationRelation> list)
        {
            LoadFromPolicy(iLog, pe.xml, ref orderBase, list);
        }
        /// <summary>
        /// Policies are applied in list order with one shared orderBase, so later policies merge
        /// into entries from earlier ones and unordered items keep numbering upward across
        /// policies.
        /// </summary>
        public static void LoadFromPolicyList(ILogSource iLog, List<PolicyEvent> pList, ref Int32 orderBase, List<LocationRelation> locList)
        {
            foreach (PolicyEvent item in pList)
            {
                LocationRelation.LoadFromPolicyEvent(iLog, item, ref orderBase, locList);
            }
        }

        /// <summary>
        /// Adds the list of location to the document.  Supplied so the callers can make
        /// a concise xml document of multiple locations.
        /// </summary>
        /// <param name="locList">LocationRelation list</param>
        /// <param name="parent">Parent Node to add the relation node to.</param>
        public static void AddXml(List<LocationRelation> locList, XmlNode parent)
        {
            // Writes one "RelationList" element with every relation under it, the shape Load and
            // ReadXml(string) search for.
            XmlNode relationListNode = XmlHelper.AddElement(LocationRelation.XML_RELATION_LIST, null, parent, null);

            foreach (LocationRelation item in locList)
            {
                item.AddXml(relationListNode);
            }
        }

        /// <summary>
        /// Returns the first relation whose ID matches by Helper.IdEqual, or null if none does.
        /// </summary>
        static public LocationRelation FindRelation(List<LocationRelation> list, string id)
        {
            foreach (var item in list)
            {
                if (Helper.IdEqual(item.Id, id))
                {
                    return item;
                }
            }
            return null;
        }
    }
}
