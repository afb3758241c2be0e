/*
 * Converts server collections between XML and a dictionary that maps a group key to a list of
 * servers, each server being a list of address strings. Loading walks ServerCollection,
 * ServerGroup, Server and Address elements with one subtree reader per level, dropping empty
 * addresses, servers and groups, while AddXmlList writes the same nesting without filtering.
 * CollectionToPreferredServers parses each address as a URI to build PreferredServer entries with
 * a host and a TCP port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DALTALIX.Op.Firewall;
using DALTALIX.Log;

namespace DALTALIX
{
    /// <summary>
    /// Server collections hold groups keyed by name; each group holds
    /// servers, and each server holds a list of addresses.
    /// </summary>
    public static class ZMDServerList
    {
        public const string XML_ADDRESS = "Address";
        public const string XML_SERVER = "Server";
        public const string XML_SERVER_GROUP = "ServerGroup";
        public const string XML_SERVER_COLLECTION = "ServerCollection";
        public const string XML_ATTR_ADDRESS = "Address";
        public const string XML_ATTR_KEY = "Key";

        /// <summary>
        /// Consumes the reader to the end of its current subtree, collecting the Address attribute
        /// of each Address element; empty values and other elements are ignored.
        /// </summary>
        private static void ZmdServerAddrLoad(XmlReader reader, List<string> addrList)
        {
            while (reader.Read())
            {

                if (reader.NodeType == XmlNodeType.Element)
                {
                    using (XmlReader nreader = reader.ReadSubtree())
                    {
                        nreader.Read();
                        if (nreader.Name == XML_ADDRESS)
                        {
                            string address = XmlHelper.ReadAttributeAsString(nreader, XML_ATTR_ADDRESS, string.Empty);
                            if (!string.IsNullOrEmpty(address))
                            {
                                addrList.Add(address);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A group without a Key attribute is skipped whole. Servers left with no addresses are
        /// dropped, and the group is added only when at least one server remains. A second group
        /// with a key already present makes Dictionary.Add throw an ArgumentException.
        /// </summary>
        private static void ZmdServersLoad(XmlReader reader, Dictionary<string, List<List<string>>> dict)
        {
            // Key is required.
            string key = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_KEY, string.Empty);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            List<List<string>> list = new List<List<string>>();
            while (reader.Read())
            {

                if (reader.NodeType == XmlNodeType.Element)
                {
                    using (XmlReader nreader = reader.ReadSubtree())
                    {
                        nreader.Read();
                        if (nreader.Name == XML_SERVER)
                        {
                            List<string> addrList = new List<string>();
                            ZmdServerAddrLoad(nreader, addrList);
                            if (addrList.Count > 0)
                            {
                                list.Add(addrList);
                            }

                        }
                    }
                }
            }
            if (list.Count > 0)
            {
                dict.Add(key, list);
            }
        }

        /// <summary>
        /// Only ServerGroup children are passed on, each through its own subtree reader so one
        /// group's reading cannot run into the next group.
        /// </summary>
        private static void ZmdServerGroupLoad(XmlReader reader, Dictionary<string, List<List<string>>> dict)
        {
            while (reader.Read())
            {

                if (reader.NodeType == XmlNodeType.Element)
                {
                    using (XmlReader nreader = reader.ReadSubtree())
                    {
                        nreader.Read();
                        if (nreader.Name == XML_SERVER_GROUP)
                        {

                            ZmdServersLoad(nreader, dict);

                        }
                    }
                }
            }
        }


        /// <summary>
        /// serverList is always a new dictionary, empty when the XML has no ServerCollection
        /// element.
        /// </summary>
        public static void LoadZmdServers(string xml, out Dictionary<string, List<List<string>>> serverList)
        {
            serverList = new Dictionary<string, List<List<string>>>();
            bool exists;
            using (XmlReader serviceReader = XmlHelper.FindElement(xml, XML_SERVER_COLLECTION, out exists))
            {
                if (exists)
                {
                    ZmdServerGroupLoad(serviceReader, serverList);
                }
            }
        }

        /// <summary>
        /// Writes every group, server and address as given, with no filtering; empty groups or
        /// servers written here are dropped again by LoadZmdServers, so such a round trip does not
        /// reproduce them.
        /// </summary>
        public static void AddXmlList(Dictionary<string, List<List<string>>> serverCollection, XmlNode parent)
        {
            XmlNode collectionNode = XmlHelper.AddElement(XML_SERVER_COLLECTION, null, parent, null);
            foreach (KeyValuePair<string, List<List<string>>> kvp in serverCollection)
            {
                XmlNode groupNode = XmlHelper.AddElement(XML_SERVER_GROUP, null, collectionNode, null);
                XmlHelper.AddAttribute(XML_ATTR_KEY, kvp.Key, groupNode);
                foreach (List<string> addrList in kvp.Value)
                {
                    XmlNode serverNode = XmlHelper.AddElement(XML_SERVER, null, groupNode, null);
                    foreach (string address in addrList)
                    {
                        XmlNode addrNode = XmlHelper.AddElement(XML_ADDRESS, null, serverNode, null);
                        XmlHelper.AddAttribute(XML_ATTR_ADDRESS, address, addrNode);
                    }
                }
            }

        }

        // Convert a server collection into a preferred server list.
        public static void CollectionToPreferredServers(ILogSource iLog, Dictionary<string, List<List<string>>> serverCollection, List<PreferredServer> preferredList)
        {
            // A null collection adds nothing. Each inner address list becomes one PreferredServer,
            // and the group key appears only in error messages. A DNS host goes to NameList, an
            // IPv4 or IPv6 host to AddressList, and whenever parsing succeeds the URI port becomes
            // a single-port open TCP rule: an IPv4 URI with port 8080 yields one address and a
            // rule from 8080 to 8080.
            if (serverCollection != null)
            {
                foreach (KeyValuePair<string, List<List<string>>> kvp in serverCollection)
                {
                    foreach (List<string> addrList in kvp.Value)
                    {
                       PreferredServer ps = new PreferredServer();
                       foreach (string address in addrList)
                       {
                            // Lookup the port number indicated by the uri
                           UriBuilder b;
                           // A failure for one address is logged with the group key and skips only
                           // that address.
                           try
                           {
                               b = new UriBuilder(address);

                               if (b.Uri.HostNameType == UriHostNameType.Dns)
                               {
                                   ps.NameList.Add(b.Uri.DnsSafeHost);
                               }
                               else if ((b.Uri.HostNameType == UriHostNameType.IPv4)
                                       || (b.Uri.HostNameType == UriHostNameType.IPv6))
                               {
                                   ps.AddressList.Add(b.Uri.Host);
                               } 
                               FWPort fwPort = new FWPort(string.Empty, FWPortType.tcp, FWBehavior.open, (UInt16)b.Port, (UInt16)b.Port);
                               ps.PortList.AddPort(fwPort);
                           }
                           catch(Exception exp)
                           {
                               Service.Log.Write(LogSeverity.Error, iLog, exp, "Collection -> Preferred Server: failed {0}: {1}", kvp.Key, address);
                           }

                       }
                       // The server is added even if every address failed, in which case its lists
                       // stay empty.
                       preferredList.Add(ps);
                    }
                }
            }
        }

    }
}
