/*
 * Gathers network diagnostics for each adapter into five XML area documents: adapters, virtual
 * adapters, device records, registry and bindings. It then either raises these documents as events
 * or writes them to the diagnostics folder. work builds one NIC node for every adapter that is not
 * loopback or tunnel, and records the adapter's GUID with that node in a device_map list. Every
 * later section writer takes that list and writes its own section. When an entry's GUID matches a
 * recorded adapter, the writer also adds a second copy under that adapter's NIC node, so every NIC
 * node must exist before any section writer runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using NetCfg;
using System.Net.NetworkInformation;
using System.Net;

using DALTALIX.HDC;
using DALTALIX.HDC.Devices;
using DALTALIX.HDC.DevInterfaces;
using DALTALIX.Network;
using DALTALIX.DriverIO;
using DALTALIX.DriverIO.Firewall;

using DALTALIX.Native.Win32;

namespace DALTALIX.Diagnostics {

    /// <summary>
    /// Diagnostics step whose work method produces the network reports. All per-run state lives in
    /// locals of work, so the helper methods share only the device_map list and the XML nodes
    /// passed to them.
    /// </summary>
    public class DiagNetAdapters : DiagProcess {

        /// <summary>
        /// Splits a device interface path into tokens. '-' is not a separator, so a GUID inside
        /// braces stays one token that the Guid constructor can parse.
        /// </summary>
        private static readonly char[] separators = new char[] { '\\', '?', '*', '#', '{', '}', ',', ' ', '&' };
        /// <summary>
        /// Links an adapter GUID to the NIC element built for it in work, so section writers can
        /// attach a second copy of matching entries under that adapter.
        /// </summary>
        private class device_map {

            public device_map() {
            }

            public System.Xml.XmlNode node { get; set; }
            public System.Guid guid { get; set; }

            /// <summary>
            /// Linear search that returns the first entry whose guid equals g, or null when none
            /// does. Adapters whose Id would not parse are stored with Guid.Empty, so a lookup for
            /// Guid.Empty returns the first of those.
            /// </summary>
            static public device_map Find(List<device_map> list, System.Guid g) {
                foreach (device_map item in list) {
                    if (g.CompareTo(item.guid) == 0) {
                        return item;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Settings supplied by the caller, kept for the lifetime of this step.
        /// </summary>
        private DiagSettings m_settings;

        public DiagNetAdapters(DiagSettings settings, ComponentManagerAbstract mgr, DALTALIX.Event.IEventProducer producer, DALTALIX.Event.XmlEvent eventArg)
            : base(mgr, producer, eventArg) {
                m_settings = settings;
        }

        /// <summary>
        /// Appends FileName so that log and failure text name this step.
        /// </summary>
        public override string ObjectName { get { return base.ObjectName + ": " + FileName; } }

        /// <summary>
        /// Also the base name of the failure text file written by work, which appends ".txt" to it.
        /// </summary>
        public string FileName {
            get { return "Network Adapter Info.Txt"; }
        }

        /// <summary>
        /// Builds the documents in a fixed order: component lists first, then one NIC node per
        /// adapter, then the section writers, which depend on the complete dmList. The finally
        /// block runs whether or not an exception was caught, so all five documents are always
        /// emitted, possibly only partly filled.
        /// </summary>
        public
        override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo) {
            DALTALIX.Service.Log.Write(DALTALIX.Log.LogSeverity.Low, DALTALIX.Log.LogCat.Diagnostics, "Started DiagNetAdapters");
            List<device_map> dmList = new List<device_map>();

            // deviceList drives the physical/virtual decision for each NIC. driverList is narrowed
            // into selectList, which filters the bindings mirrored under NIC nodes and feeds the
            // final binding pass.
            List<BindingInfo> deviceList = new List<BindingInfo>();
            List<BindingInfo> driverList = new List<BindingInfo>();
            List<BindingInfo> allList = new List<BindingInfo>();
            List<BindingInfo> selectList = new List<BindingInfo>();

            // The first class GUID is the same one that AddDevice_NetAdapters and the inner
            // AddNetComponents use. The second supplies the components to be filtered below.
            // Return codes are ignored, so a failure just leaves a list empty.
            NetComponentsList(new Guid("{4D36E972-E325-11CE-BFC1-08002BE10318}"), false, deviceList);
            NetComponentsList(new Guid("{4D36E974-E325-11CE-BFC1-08002BE10318}"), false, driverList);

            // Keeps only components whose Id contains the fixed prefix below, compared
            // case-insensitively. If selectList ends up empty, no NIC node receives any lower or
            // upper binding paths and the final loop does nothing.
            foreach (BindingInfo item in driverList) {
                if (item.Id.IndexOf("novell_", StringComparison.InvariantCultureIgnoreCase) >= 0) {
                    selectList.Add(item);
                }
            }

            XmlDocument xNAdapterDoc;
            XmlNode xNAdapterNode;
            // Each call creates a separate document; the out node is where that area's content is
            // appended.
            XmlHelper.CreateAreaDocument("Diagnostics", "Network Adapters", out xNAdapterDoc, out xNAdapterNode);

            XmlDocument xNAdapterVirtDoc;
            XmlNode xNAdapterVirtNode;
            XmlHelper.CreateAreaDocument("Diagnostics", "Network Virtual Adapters", out xNAdapterVirtDoc, out xNAdapterVirtNode);

            XmlDocument xNBindingDoc;
            XmlNode xNBindingNode;
            XmlHelper.CreateAreaDocument("Diagnostics", "Network Bindings", out xNBindingDoc, out xNBindingNode);

            XmlDocument xNRegistryDoc;
            XmlNode xNRegistryNode;
            XmlHelper.CreateAreaDocument("Diagnostics", "Network Registry", out xNRegistryDoc, out xNRegistryNode);

            XmlDocument xNHdcDoc;
            XmlNode xNHdcNode;
            XmlHelper.CreateAreaDocument("Diagnostics", "Network HDC", out xNHdcDoc, out xNHdcNode);

            try {
                // Any exception from here on, including one from a section writer, skips the
                // remaining sections and lands in the catch below.
                List<I_NIC> nicList = DALTALIX.Network.NICInformation.GetAllNICs();

                // Physical or unmatched adapters go under nicRoot in the adapter document, and the
                // rest go under uRoot in the virtual-adapter document.
                XmlNode nicRoot = XmlHelper.AddElement("NICList", string.Empty, xNAdapterNode);
                XmlNode uRoot = XmlHelper.AddElement("NICList", string.Empty, xNAdapterVirtNode);

                foreach (I_NIC item in nicList) {
                    // Loopback and tunnel interfaces get no NIC node, so no later section can
                    // mirror anything to them.
                    if (item.NetworkInterfaceType == NetworkInterfaceType.Loopback
                        || item.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                        ) {
                        continue;
                    }
                    // An Id that is not GUID-shaped leaves id as Guid.Empty. The NIC is still
                    // reported, but it is compared as Guid.Empty, and if nothing in deviceList has
                    // that GUID it is filed as physical.
                    Guid id = new Guid();
                    try {
                        id = new Guid(item.Id);
                    } catch {
                    }

                    BindingInfo info = null;
                    foreach (BindingInfo bi in deviceList) {
                        if (id.CompareTo(bi.IdGuid) == 0) {
                            info = bi;
                            break;
                        }
                    }
                    XmlNode vNode = null;
                    // Filed as physical when no configuration component matched, or when the
                    // matched one carries NCF_PHYSICAL. Only a matched component without that flag
                    // goes to the virtual document.
                    if (info == null || (info.Flags & NetCfgCOMPBindFlags.NCF_PHYSICAL) != 0) {
                        vNode = XmlHelper.AddElement("NIC", string.Empty, nicRoot);
                    } else {
                        vNode = XmlHelper.AddElement("NIC", string.Empty, uRoot);
                    }
                    // Registering the node before the later sections run is what lets them attach
                    // copies under this NIC.
                    device_map m = new device_map();
                    m.guid = id;
                    m.node = vNode;
                    dmList.Add(m);
                    {
                        XmlNode xNode = XmlHelper.AddElement("Item", string.Empty, vNode);

                        XmlHelper.AddAttribute<string>("Name", "Id", xNode);
                        XmlHelper.AddAttribute<string>("Value", item.Id, xNode);

                        xNode = XmlHelper.AddElement("Item", string.Empty, vNode);

                        XmlHelper.AddAttribute<string>("Name", "Name", xNode);
                        XmlHelper.AddAttribute<string>("Value", item.Name, xNode);

                        xNode = XmlHelper.AddElement("Item", string.Empty, vNode);

                        XmlHelper.AddAttribute<string>("Name", "Description", xNode);
                        XmlHelper.AddAttribute<string>("Value", item.Description, xNode);

                        // OS-level data is written before the driver queries, and each helper adds
                        // its own child element under vNode.
                        OSNICInfo(item, vNode);
                        IOCTLInfo(item, vNode);
                    }
                }

                // The order of these writers only affects element order, since each one needs
                // dmList to be complete already. Modem and dial-up data go to the adapter
                // document; device and interface records go to the HDC document.
                AddModemInformation(xNAdapterNode);
                Add_Ports(xNHdcNode, dmList);
                AddDevice_NetAdapters(xNHdcNode, dmList);
                AddNetworkCardInterfaces(xNHdcNode, dmList);
                AddComPortInterfaces(xNHdcNode, dmList);

                AddAdapterRegistry(xNRegistryNode, dmList);
                AddNetComponents(xNBindingNode, dmList);
                // selectList is passed as the filter, so binding copies under NIC nodes keep only
                // paths that pass through a selected component. The bindings document itself gets
                // every path.
                AddComponentsBindings(xNBindingNode, dmList, selectList);

                // Writes each selected component's paths into the adapter document. Because the
                // filter is null, both that copy and any copy under a matching NIC node keep every
                // path.
                foreach (BindingInfo item in selectList) {
                    AddBindingPathsOfComponent(xNAdapterNode, item, dmList, null);
                }

                DALTALIX.Service.Log.Write(DALTALIX.Log.LogSeverity.Low, DALTALIX.Log.LogCat.Diagnostics, "Finished DiagNetAdapters");
            } catch (Exception e) {
                // The failure text goes to its own file in the diagnostics folder. Returning here
                // still lets finally emit whatever was collected.
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0} failed: general catch, {1}", ObjectName, e.ToString());
                Helper.WriteUTF8File(Helper.MakeFilePath(FileName + ".txt", DALTALIX.Service.Directories.DiagPath), sb.ToString());
                return;
            } finally {
                // In display mode each formatted document is handed to the event callback, and
                // only the last call passes true. Otherwise the five documents are written as
                // files and the base class's work runs afterwards.
                if (Display) {
                    m_event.applied.Invoke(m_producer, this, m_event, XmlHelper.FormatOutput(xNAdapterDoc), false);
                    m_event.applied.Invoke(m_producer, this, m_event, XmlHelper.FormatOutput(xNAdapterVirtDoc), false);
                    m_event.applied.Invoke(m_producer, this, m_event, XmlHelper.FormatOutput(xNHdcDoc), false);
                    m_event.applied.Invoke(m_producer, this, m_event, XmlHelper.FormatOutput(xNRegistryDoc), false);
                    m_event.applied.Invoke(m_producer, this, m_event, XmlHelper.FormatOutput(xNBindingDoc), true);
                } else {
                    Helper.WriteUTF8File(Helper.MakeFilePath("Network Adapter.xml", DALTALIX.Service.Directories.DiagPath), XmlHelper.FormatOutput(xNAdapterDoc));
                    Helper.WriteUTF8File(Helper.MakeFilePath("Network Virtual Adapter.xml", DALTALIX.Service.Directories.DiagPath), XmlHelper.FormatOutput(xNAdapterVirtDoc));
                    Helper.WriteUTF8File(Helper.MakeFilePath("Network HDC.xml", DALTALIX.Service.Directories.DiagPath), XmlHelper.FormatOutput(xNHdcDoc));
                    Helper.WriteUTF8File(Helper.MakeFilePath("Network Registry.xml", DALTALIX.Service.Directories.DiagPath), XmlHelper.FormatOutput(xNRegistryDoc));
                    Helper.WriteUTF8File(Helper.MakeFilePath("Network Bindings.xml", DALTALIX.Service.Directories.DiagPath), XmlHelper.FormatOutput(xNBindingDoc));
                    base.work(mgr, obj, threadInfo);
                }
            }
        }

        /// <summary>
        /// Writes interface type, status, speed, MAC, unicast addresses and optional server lists
        /// under an OS element. Only NetworkInformationException is caught; it is recorded on the
        /// OS element, and any items added before the failure are kept. Other exceptions reach
        /// work's catch.
        /// </summary>
        static
        void OSNICInfo(I_NIC nic, XmlNode parent) {
            XmlNode root = XmlHelper.AddElement("OS", string.Empty, parent);
            try {
                XmlNode node = XmlHelper.AddElement("Item", string.Empty, root);
                XmlHelper.AddAttribute<string>("Name", "Interface Type", node);
                // Enum values are written both as a number and as their name, so either can be
                // read from the report.
                XmlHelper.AddAttributeAsInt("Value", (int)nic.NetworkInterfaceType, node);
                XmlHelper.AddAttribute<string>("ValueType", nic.NetworkInterfaceType.ToString(), node);

                node = XmlHelper.AddElement("Item", string.Empty, root);
                XmlHelper.AddAttribute<string>("Name", "Operation Status", node);
                XmlHelper.AddAttributeAsInt("Value", (int)nic.OperationalStatus, node);
                XmlHelper.AddAttribute<string>("ValueType", nic.OperationalStatus.ToString(), node);

                node = XmlHelper.AddElement("Item", string.Empty, root);
                XmlHelper.AddAttribute<string>("Name", "Speed", node);
                XmlHelper.AddAttributeAsLong("Value", nic.Speed, node);

                PhysicalAddress mac = nic.GetCurrentPhysicalAddress();
                node = XmlHelper.AddElement("Item", string.Empty, root);
                XmlHelper.AddAttribute<string>("Name", "Physical Address", node);
                XmlHelper.AddAttribute<string>("Value", Helper.PhysicalAddressToString(mac), node);

                // Every unicast address gets an Address element, even for families other than
                // IPv4.
                XmlNode addressRoot = XmlHelper.AddElement("AddressList", string.Empty, root);
                foreach (NICUnicastAddress item in nic.UnicastAddresses) {
                    XmlNode addressNode = XmlHelper.AddElement("Address", string.Empty, addressRoot);
                    // IPv4 entries also get the subnet mask, while other families get only value,
                    // source and family. Any prefix origin other than Dhcp, such as WellKnown or
                    // Manual, is labelled Static.
                    if (item.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                        XmlHelper.AddAttribute<string>("Value", item.Address.ToString(), addressNode);
                        XmlHelper.AddAttribute<string>("subnet", item.IPv4Mask.ToString(), addressNode);
                        XmlHelper.AddAttribute<string>("source", item.PrefixOrigin == PrefixOrigin.Dhcp ? "DHCP" : "Static", addressNode);
                        XmlHelper.AddAttribute<string>("family", item.Address.AddressFamily.ToString(), addressNode);
                    } else {
                        XmlHelper.AddAttribute<string>("Value", item.Address.ToString(), addressNode);
                        XmlHelper.AddAttribute<string>("source", item.PrefixOrigin == PrefixOrigin.Dhcp ? "DHCP" : "Static", addressNode);
                        XmlHelper.AddAttribute<string>("family", item.Address.AddressFamily.ToString(), addressNode);
                    }
                }

                // The suffix item and each server list below appear only when there is something
                // to show, so readers of the report must treat them as optional.
                if (!string.IsNullOrEmpty(nic.DnsSuffix)) {
                    node = XmlHelper.AddElement("Item", string.Empty, root);
                    XmlHelper.AddAttribute<string>("Name", "DNS Suffix", node);
                    XmlHelper.AddAttribute<string>("Value", nic.DnsSuffix, node);
                }

                if (nic.Gateways.Count > 0) {
                    addressRoot = XmlHelper.AddElement("GatewayList", string.Empty, root);
                    foreach (IPAddress item in nic.Gateways) {
                        XmlNode addressNode = XmlHelper.AddElement("Address", string.Empty, addressRoot);
                        XmlHelper.AddAttribute<string>("Value", item.ToString(), addressNode);
                    }
                }
                if (nic.DHCP.Count > 0) {
                    addressRoot = XmlHelper.AddElement("DHCPList", string.Empty, root);
                    foreach (IPAddress item in nic.DHCP) {
                        XmlNode addressNode = XmlHelper.AddElement("Address", string.Empty, addressRoot);
                        XmlHelper.AddAttribute<string>("Value", item.ToString(), addressNode);
                    }
                }

                if (nic.DNS.Count > 0) {
                    addressRoot = XmlHelper.AddElement("DNSList", string.Empty, root);
                    foreach (IPAddress item in nic.DNS) {
                        XmlNode addressNode = XmlHelper.AddElement("Address", string.Empty, addressRoot);
                        XmlHelper.AddAttribute<string>("Value", item.ToString(), addressNode);
                    }
                }
                if (nic.Wins.Count > 0) {
                    addressRoot = XmlHelper.AddElement("WinsList", string.Empty, root);
                    foreach (IPAddress item in nic.Wins) {
                        XmlNode addressNode = XmlHelper.AddElement("Address", string.Empty, addressRoot);
                        XmlHelper.AddAttribute<string>("Value", item.ToString(), addressNode);
                    }
                }
            } catch (NetworkInformationException nix) {
                XmlHelper.AddAttribute<string>("Exception", nix.ToString(), root);
            }
        }
        /// <summary>
        /// Queries the driver directly for the current and permanent MAC, the physical medium, the
        /// media state and the link state, using the device name derived from the adapter Id. Each
        /// query has its own Item and try block. A nonzero return adds an ErrorCode attribute, an
        /// exception adds an Exception attribute, and either way the remaining queries still run.
        /// </summary>
        static
        void IOCTLInfo(I_NIC nic, XmlNode parent) {
            XmlNode root = XmlHelper.AddElement("IOCTL", string.Empty, parent);
            PhysicalAddress mac;
            DirectAdapterInfo dai = new DirectAdapterInfo("Network Diagnostics");
            // The device name is written first so that error entries below can be traced to the
            // name that was queried.
            string devName = Driver.IDToDeviceName(nic.Id);

            XmlNode node;
            {
                node = XmlHelper.AddElement("Item", string.Empty, root);

                XmlHelper.AddAttribute<string>("Name", "Device Name", node);
                XmlHelper.AddAttribute<string>("Value", devName, node);
            }
            node = XmlHelper.AddElement("Item", string.Empty, root);
            XmlHelper.AddAttribute<string>("Name", "Current Mac Address", node);
            int errorCode;
            try {
                // mac is reused as the out target for both address queries, and only a 0 return is
                // treated as a valid address.
                errorCode = dai.CurrentMacAddress(devName, out mac);
                if (errorCode == 0) {
                    XmlHelper.AddAttribute<string>("Value", Helper.PhysicalAddressToString(mac), node);
                } else {
                    XmlHelper.AddAttributeAsInt("ErrorCode", errorCode, node);
                }
            } catch (Exception e) {
                XmlHelper.AddAttribute<string>("Exception", e.ToString(), node);
            }
            node = XmlHelper.AddElement("Item", string.Empty, root);
            XmlHelper.AddAttribute<string>("Name", "Permanent Mac Address", node);
            try {
                errorCode = dai.PermanentAddress(devName, out mac);
                if (errorCode == 0) {
                    XmlHelper.AddAttribute<string>("Value", Helper.PhysicalAddressToString(mac), node);
                } else {
                    XmlHelper.AddAttributeAsInt("ErrorCode", errorCode, node);
                }
            } catch (Exception e) {
                XmlHelper.AddAttribute<string>("Exception", e.ToString(), node);
            }
            node = XmlHelper.AddElement("Item", string.Empty, root);
            XmlHelper.AddAttribute<string>("Name", "Physical Medium", node);
            try {
                DALTALIX.DriverIO.Firewall.CONST.NDIS_PHYSICAL_MEDIUM mediumType;
                errorCode = dai.PhysicalMedium(devName, out mediumType);
                if (errorCode == 0) {
                    XmlHelper.AddAttributeAsInt("Value", (int)mediumType, node);
                    // TagList.Find turns the numeric medium into text using the tag table defined
                    // with the firewall constants.
                    XmlHelper.AddAttribute<string>("ValueType", TagList.Find(DALTALIX.DriverIO.Firewall.CONST.NDISPhysicalMediumTagList, (int)mediumType), node);
                } else {
                    XmlHelper.AddAttributeAsInt("ErrorCode", errorCode, node);
                }
            } catch (Exception e) {
                XmlHelper.AddAttribute<string>("Exception", e.ToString(), node);
            }

            node = XmlHelper.AddElement("Item", string.Empty, root);
            XmlHelper.AddAttribute<string>("Name", "Media/Connection State", node);
            try {
                DALTALIX.DriverIO.Firewall.CONST.NDIS_MEDIA_STATE mediumState;
                errorCode = dai.ConnectionStatus(devName, out mediumState);
                if (errorCode == 0) {
                    XmlHelper.AddAttributeAsInt("Value", (int)mediumState, node);
                    // Same pattern as the medium: the raw enum number plus its text from the
                    // media-state tag table.
                    XmlHelper.AddAttribute<string>("ValueType", TagList.Find(DALTALIX.DriverIO.Firewall.CONST.NDISMediaStateTagList, (int)mediumState), node);
                } else {
                    XmlHelper.AddAttributeAsInt("ErrorCode", errorCode, node);
                }
            } catch (Exception e) {
                XmlHelper.AddAttribute<string>("Exception", e.ToString(), node);
            }
            node = XmlHelper.AddElement("Item", string.Empty, root);
            XmlHelper.AddAttribute<string>("Name", "Link State", node);
            try {
                NetworkUtils.NDIS_LINK_STATE mediumState;
                errorCode = dai.LinkStatus(devName, out mediumState);
                if (errorCode == 0) {
                    // All six link fields go through the long writer, including the enum fields,
                    // which are first cast to int.
                    XmlHelper.AddAttributeAsLong("Receive_Speed", (long)mediumState.RcvLinkSpeed, node);
                    XmlHelper.AddAttributeAsLong("Transmit_Speed", (long)mediumState.XmitLinkSpeed, node);
                    XmlHelper.AddAttributeAsLong("Connect_State", (int)mediumState.MediaConnectState, node);
                    XmlHelper.AddAttributeAsLong("Duplex_State", (int)mediumState.MediaDuplexState, node);
                    XmlHelper.AddAttributeAsLong("Pause_Function", (int)mediumState.PauseFunctions, node);
                    XmlHelper.AddAttributeAsLong("Auto_Negotiation_Flags", (long)mediumState.AutoNegotiationFlags, node);
                } else {
                    XmlHelper.AddAttributeAsInt("ErrorCode", errorCode, node);
                }
            } catch (Exception e) {
                XmlHelper.AddAttribute<string>("Exception", e.ToString(), node);
            }
        }

        /// <summary>
        /// Lists active dial-up connections under a Connections element, with the status of each
        /// read through RasGetConnectStatus. When the enumeration itself fails, only a single Error
        /// item is written and there is no Count attribute.
        /// </summary>
        static
        public void AddDialupConnections(XmlNode parent) {
            XmlNode root = XmlHelper.AddElement("Connections", string.Empty, parent);
            XmlNode node;
            List<ModemEnv.RASCONN> items;
            int error = ModemEnv.GetRASConnections(out items);
            if (error == 0) {
                XmlHelper.AddAttributeAsInt("Count", items.Count, root);
                // dwSize must hold the structure's marshalled size before RasGetConnectStatus is
                // called. The same status structure is reused for every connection, so the size is
                // set once here.
                ModemEnv.RASCONNSTATUS rcStatus = new ModemEnv.RASCONNSTATUS();
                rcStatus.dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(rcStatus);

                foreach (ModemEnv.RASCONN item in items) {
                    XmlNode nRoot = XmlHelper.AddElement("Connection", string.Empty, root);

                    node = XmlHelper.AddElement("Item", string.Empty, nRoot);
                    XmlHelper.AddAttribute<string>("Name", "Device Name", node);
                    XmlHelper.AddAttribute<string>("Value", item.DeviceName, node);

                    node = XmlHelper.AddElement("Item", string.Empty, nRoot);
                    XmlHelper.AddAttribute<string>("Name", "Device Type", node);
                    XmlHelper.AddAttribute<string>("Value", item.DeviceType, node);

                    node = XmlHelper.AddElement("Item", string.Empty, nRoot);
                    XmlHelper.AddAttribute<string>("Name", "Entry Name", node);
                    XmlHelper.AddAttribute<string>("Value", item.EntryName, node);

                    node = XmlHelper.AddElement("Item", string.Empty, nRoot);
                    XmlHelper.AddAttribute<string>("Name", "Phonebook", node);
                    XmlHelper.AddAttribute<string>("Value", item.Phonebook, node);

                    // A nonzero return writes a Status element holding only an Error item with
                    // that code, instead of the status fields.
                    error = (int)ModemEnv.RasGetConnectStatus(item.Handle, ref rcStatus);
                    if (error == 0) {
                        XmlNode cRoot = XmlHelper.AddElement("Status", string.Empty, nRoot);

                        node = XmlHelper.AddElement("Item", string.Empty, cRoot);
                        XmlHelper.AddAttribute<string>("Name", "Phone Number", node);
                        XmlHelper.AddAttribute<string>("Value", rcStatus.PhoneNumber, node);
                        node = XmlHelper.AddElement("Item", string.Empty, cRoot);
                        XmlHelper.AddAttribute<string>("Name", "Device Name", node);
                        XmlHelper.AddAttribute<string>("Value", rcStatus.DeviceName, node);
                        node = XmlHelper.AddElement("Item", string.Empty, cRoot);
                        XmlHelper.AddAttribute<string>("Name", "Device Type", node);
                        XmlHelper.AddAttribute<string>("Value", rcStatus.DeviceType, node);

                        node = XmlHelper.AddElement("Item", string.Empty, cRoot);
                        XmlHelper.AddAttribute<string>("Name", "Error", node);
                        // On success, the status structure's own Error field is still recorded; it
                        // is separate from the call's return code.
                        XmlHelper.AddAttributeAsUInt("Value", rcStatus.Error, node);
                    } else {
                        XmlNode cRoot = XmlHelper.AddElement("Status", string.Empty, nRoot);
                        node = XmlHelper.AddElement("Item", string.Empty, cRoot);
                        XmlHelper.AddAttribute<string>("Name", "Error", node);
                        XmlHelper.AddAttributeAsUInt("Value", (uint)error, node);
                    }
                }
            } else {
                node = XmlHelper.AddElement("Item", string.Empty, root);
                XmlHelper.AddAttribute<string>("Name", "Error", node);
                XmlHelper.AddAttributeAsInt("Value", (int)error, node);
            }
        }

        /// <summary>
        /// Writes each modem's identifiers under a Modems element, then always appends the dial-up
        /// connections under the same element, even when listing modems threw. An exception is
        /// recorded as an Exception item, placed after any modems already written.
        /// </summary>
        public static void AddModemInformation(XmlNode parent) {
            ModemInterface[] items;
            XmlNode root = XmlHelper.AddElement("Modems", string.Empty, parent);
            XmlNode node;
            try {
                ModemEnv.GetModemList(out items);
                XmlHelper.AddAttributeAsInt("Count", items.Length, root);
                foreach (ModemInterface item in items) {
                    XmlNode mRoot = XmlHelper.AddElement("Modem", string.Empty, root);
                    node = XmlHelper.AddElement("Item", string.Empty, mRoot);
                    XmlHelper.AddAttribute<string>("Name", "PnpId", node);
                    XmlHelper.AddAttribute<string>("Value", item.PnpId, node);
                    node = XmlHelper.AddElement("Item", string.Empty, mRoot);
                    XmlHelper.AddAttribute<string>("Name", "Manufacture", node);
                    XmlHelper.AddAttribute<string>("Value", item.Manufacturer, node);
                    node = XmlHelper.AddElement("Item", string.Empty, mRoot);
                    XmlHelper.AddAttribute<string>("Name", "Friendly Name", node);
                    XmlHelper.AddAttribute<string>("Value", item.FriendlyName, node);
                    node = XmlHelper.AddElement("Item", string.Empty, mRoot);
                    XmlHelper.AddAttribute<string>("Name", "Physical Device Object", node);
                    XmlHelper.AddAttribute<string>("Value", item.PDOName, node);
                }
            } catch (Exception e) {
                node = XmlHelper.AddElement("Item", string.Empty, root);
                XmlHelper.AddAttribute<string>("Name", "Exception", node);
                XmlHelper.AddAttribute<string>("Value", e.ToString(), node);
            }
            AddDialupConnections(root);
        }

        //Software\Microsoft\Windows NT\CurrentVersion\NetworkCards
        private void AddAdapterRegistry(XmlNode parent, List<device_map> dList) {
            // Each subkey becomes a Card element. Values are read again through RegHelper using
            // the key's full name, and missing values default to empty. Count covers every subkey
            // opened, whether or not it matched a NIC.
            XmlNode root = XmlHelper.AddElement("Registry_NetworkCards", string.Empty, parent);
            XmlNode node;
            int count = 0;

            using (Microsoft.Win32.RegistryKey keyCards = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\NetworkCards")) {
                foreach (string keyString in keyCards.GetSubKeyNames()) {
                    using (Microsoft.Win32.RegistryKey key = keyCards.OpenSubKey(keyString)) {
                        count++;
                        XmlNode vRoot = XmlHelper.AddElement("Card", string.Empty, root);

                        string serviceName = RegHelper.GetRegistryString(key.Name, "ServiceName", string.Empty);
                        string description = RegHelper.GetRegistryString(key.Name, "Description", string.Empty);

                        node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                        XmlHelper.AddAttribute<string>("Name", "ServiceName", node);
                        XmlHelper.AddAttribute<string>("Value", serviceName, node);

                        node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                        XmlHelper.AddAttribute<string>("Name", "Description", node);
                        XmlHelper.AddAttribute<string>("Value", description, node);

                        node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                        XmlHelper.AddAttribute<string>("Name", "Key", node);
                        XmlHelper.AddAttribute<string>("Value", key.Name, node);

                        // ServiceName is compared as a GUID string. A value that does not parse is
                        // swallowed, and that card simply gets no copy under a NIC node.
                        device_map m = null;
                        try { 
                            Guid g = new Guid(serviceName);
                            m = device_map.Find(dList, g);
                        } catch {
                        }
                        if (m != null) {
                            // The mirrored copy repeats the same three items under the matching
                            // NIC, in a differently named element so it can be told apart from the
                            // section entry.
                            vRoot = XmlHelper.AddElement("Registry_Network_Card", string.Empty, m.node);
                            
                            node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                            XmlHelper.AddAttribute<string>("Name", "ServiceName", node);
                            XmlHelper.AddAttribute<string>("Value", serviceName, node);

                            node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                            XmlHelper.AddAttribute<string>("Name", "Description", node);
                            XmlHelper.AddAttribute<string>("Value", description, node);

                            node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                            XmlHelper.AddAttribute<string>("Name", "Key", node);
                            XmlHelper.AddAttribute<string>("Value", key.Name, node);

                        }
                    }
                }
            }
            XmlHelper.AddAttributeAsInt("Count", count, root);
            // Second section: connection entries enumerated by RegConnectionInfo, each mirrored
            // into the NIC whose GUID equals the entry's Id.
            List<RegConnectionInfo> items = new List<RegConnectionInfo>();
            RegConnectionInfo.Enumerate(ref items);
            root = XmlHelper.AddElement("Registry_Connections", string.Empty, parent);
            XmlHelper.AddAttributeAsInt("Count", items.Count, root);
            foreach (RegConnectionInfo item in items) {
                XmlNode vRoot = XmlHelper.AddElement("Connection", string.Empty, root);
                node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                XmlHelper.AddAttribute<string>("Name", "Id", node);
                XmlHelper.AddAttribute<string>("Value", item.Id, node);

                node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                XmlHelper.AddAttribute<string>("Name", "Name", node);
                XmlHelper.AddAttribute<string>("Value", item.Name, node);

                node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                XmlHelper.AddAttribute<string>("Name", "MediaSubType", node);
                XmlHelper.AddAttributeAsInt("Value", item.MediaSubType, node);

                node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                XmlHelper.AddAttribute<string>("Name", "PnpId", node);
                XmlHelper.AddAttribute<string>("Value", item.PnpId, node);

                node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                XmlHelper.AddAttribute<string>("Name", "Key", node);
                XmlHelper.AddAttribute<string>("Value", item.Key, node);

                // As with cards, an Id that is not a GUID only suppresses the mirrored copy; the
                // section entry above is already written.
                device_map m = null;
                try { 
                    Guid g = new Guid(item.Id);
                    m = device_map.Find(dList, g);
                } catch {
                }
                if (m != null) {
                    vRoot = XmlHelper.AddElement("Registry_Connection", string.Empty, m.node);

                    node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                    XmlHelper.AddAttribute<string>("Name", "Id", node);
                    XmlHelper.AddAttribute<string>("Value", item.Id, node);

                    node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                    XmlHelper.AddAttribute<string>("Name", "Name", node);
                    XmlHelper.AddAttribute<string>("Value", item.Name, node);

                    node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                    XmlHelper.AddAttribute<string>("Name", "MediaSubType", node);
                    XmlHelper.AddAttributeAsInt("Value", item.MediaSubType, node);

                    node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                    XmlHelper.AddAttribute<string>("Name", "PnpId", node);
                    XmlHelper.AddAttribute<string>("Value", item.PnpId, node);

                    node = XmlHelper.AddElement("Item", string.Empty, vRoot);
                    XmlHelper.AddAttribute<string>("Name", "Key", node);
                    XmlHelper.AddAttribute<string>("Value", item.Key, node);
                }
            }
        }

        /// <summary>
        /// Writes one device's SetupAPI properties as an element named nodeName and returns it, so
        /// AddDevice can nest the parent device beneath it. Optional properties appear only when
        /// present, so the element layout varies from device to device.
        /// </summary>
        private XmlNode AddDeviceXml(Device device, string nodeName, XmlNode parent) {
            int nSize = 0;
            StringBuilder className = new StringBuilder();
            Guid g = device.ClassGuid;
            // get string size
            setupapi.SetupDiClassNameFromGuid(ref g, className, nSize, ref nSize);

            // The first SetupDiClassNameFromGuid call passes a zero-sized buffer only to learn the
            // required length in nSize. If nSize stays 0, the class name is written as an empty
            // string.
            if (nSize > 0) {
                className = new StringBuilder(nSize);
                setupapi.SetupDiClassNameFromGuid(ref g, className, nSize, ref nSize);
            }

            XmlNode dRoot = XmlHelper.AddElement(nodeName, string.Empty, parent);
            XmlNode node;
            {
                node = XmlHelper.AddElement("Item", string.Empty, dRoot);

                XmlHelper.AddAttribute<string>("Name", "PnpId", node);
                XmlHelper.AddAttribute<string>("Value", device.PNPID, node);
            }
            {
                node = XmlHelper.AddElement("Item", string.Empty, dRoot);

                XmlHelper.AddAttribute<string>("Name", "Description", node);
                XmlHelper.AddAttribute<string>("Value", device.Description, node);
            }

            {
                node = XmlHelper.AddElement("Item", string.Empty, dRoot);

                XmlHelper.AddAttribute<string>("Name", "Friendly Name", node);
                XmlHelper.AddAttribute<string>("Value", device.FriendlyName, node);
            }

            {
                node = XmlHelper.AddElement("Item", string.Empty, dRoot);
                XmlHelper.AddAttribute<string>("Name", "Status", node);
                // The status is written as its number and, through the device status tag table, as
                // text.
                XmlHelper.AddAttributeAsInt("Value", (int)device.DeviceStatus, node);
                XmlHelper.AddAttributeAsTag(Device.DeviceStatusTags, "ValueType", (int)device.DeviceStatus, node); 
            }
            {
                node = XmlHelper.AddElement("Item", string.Empty, dRoot);

                XmlHelper.AddAttribute<string>("Name", "Status Error", node);
                XmlHelper.AddAttributeAsInt("Value", device.DeviceStatusError, node);
            }

            // Each tag whose bits overlap flags adds a true attribute named by that tag's
            // description. A tag spanning several bits is listed if any one of them is set. The
            // StatusFlags element is omitted entirely when flags is 0.
            int flags = device.DeviceStatusFlag;
            if (0 != flags) {
                XmlNode statusFlagGroup = XmlHelper.AddElement("StatusFlags", string.Empty, dRoot);
                foreach (TagList t in cfgmgr.DN_FLAG_Tags) {
                    if ((t.Tag & flags) != 0) {
                        XmlHelper.AddAttributeAsBool(t.Description, true, statusFlagGroup);
                    }
                }
            }

            {
                node = XmlHelper.AddElement("Item", string.Empty, dRoot);

                XmlHelper.AddAttribute<string>("Name", "Capabilities", node);
                XmlHelper.AddAttributeAsInt("Value", device.Capabilities, node);
            }

            {
                node = XmlHelper.AddElement("Item", string.Empty, dRoot);

                XmlHelper.AddAttribute<string>("Name", "Class", node);
                XmlHelper.AddAttribute<string>("Value", device.ClassGuid.ToString("B"), node);
                XmlHelper.AddAttribute<string>("ValueType", className.ToString(), node);
            }
            if (!string.IsNullOrEmpty(device.Driver)) {
                node = XmlHelper.AddElement("Item", string.Empty, dRoot);

                XmlHelper.AddAttribute<string>("Name", "Driver", node);
                XmlHelper.AddAttribute<string>("Value", device.Driver, node);
            }
            // Has Address is written only when true, so its absence means false.
            if (device.HasAddress) {
                node = XmlHelper.AddElement("Item", string.Empty, dRoot);

                XmlHelper.AddAttribute<string>("Name", "Has Address", node);
                XmlHelper.AddAttributeAsBool("Value", device.HasAddress, node);
            }
            if (!string.IsNullOrEmpty(device.NetCfgInstanceId)) {
                node = XmlHelper.AddElement("Item", string.Empty, dRoot);

                XmlHelper.AddAttribute<string>("Name", "NetCfgInstanceId", node);
                XmlHelper.AddAttribute<string>("Value", device.NetCfgInstanceId, node);
            }
            if (!string.IsNullOrEmpty(device.PhyiscalDeviceName)) {
                node = XmlHelper.AddElement("Item", string.Empty, dRoot);

                XmlHelper.AddAttribute<string>("Name", "Physical Device Object", node);
                XmlHelper.AddAttribute<string>("Value", device.PhyiscalDeviceName, node);
            }
            // The ID lists are written only when non-empty, but the filter lists are written
            // whenever they are non-null, so an empty filter list still produces its element.
            if (device.HardwareIds != null && device.HardwareIds.Count > 0) {
                StringListHelper.AddXml(device.HardwareIds, dRoot, "HardwareIds");
            }
            if (device.CompatibleIds != null && device.CompatibleIds.Count > 0) {
                StringListHelper.AddXml(device.CompatibleIds, dRoot, "CompatibleIds");
            }
            if (device.UpperFilters != null) {
                StringListHelper.AddXml(device.UpperFilters, dRoot, "UpperFilters");
            }

            if (device.LowerFilters != null) {
                StringListHelper.AddXml(device.LowerFilters, dRoot, "LowerFilters");
            }
            return dRoot;
        }
        /// <summary>
        /// Writes the device, then mirrors a plain copy under the NIC whose GUID equals its
        /// NetCfgInstanceId. It then recurses on the parent PnP ID, so the ancestor chain nests as
        /// HDCDeviceParent elements. Recursion stops at a device with no ParentPNPID. Ancestors are
        /// checked for NIC matches too, but the mirrored copy itself carries no ancestors.
        /// </summary>
        private void AddDevice(Device device, XmlNode parent, string nodeName, List<device_map> dmList) {
            XmlNode dRoot = AddDeviceXml(device, nodeName, parent);

            if (!string.IsNullOrEmpty(device.NetCfgInstanceId)) {
                device_map m = null;
                try {
                    Guid g = new Guid(device.NetCfgInstanceId);
                    m = device_map.Find(dmList, g);
                } catch { }
                if (m != null) {
                    AddDeviceXml(device, nodeName, m.node);
                }
            }
            if (!string.IsNullOrEmpty(device.ParentPNPID)) {
                AddDevicePnpId(device.ParentPNPID, dRoot, "HDCDeviceParent", dmList);
            }
        }

        /// <summary>
        /// Builds a Device from a PnP ID and handles it like an enumerated one, including its own
        /// parent chain.
        /// </summary>
        private void AddDevicePnpId(string pnpid, XmlNode parent, string nodeName, List<device_map> dmList) {
            Device device = new Device(pnpid);
            AddDevice(device, parent, nodeName, dmList);
        }

        /// <summary>
        /// Enumerates the devices of one setup class. On failure nothing is written and the code is
        /// returned unchanged. On success it writes an HDCList with the count and class name before
        /// the devices.
        /// </summary>
        private int AddDeviceByGuid(Guid guid, XmlNode parent, List<device_map> dmList) {
            List<Device> list;
            int errorCode = DALTALIX.HDC.Devices.Device.EnumerateDevices(guid, out list);
            if (HR.SUCCEEDED(errorCode)) {
                XmlNode root = XmlHelper.AddElement("HDCList", string.Empty, parent);
                XmlHelper.AddAttributeAsInt("Count", list.Count, root);
                int nSize = 0;
                StringBuilder className = new StringBuilder();
                Guid g = guid;
                // get string size
                setupapi.SetupDiClassNameFromGuid(ref g, className, nSize, ref nSize);

                if (nSize > 0) {
                    className = new StringBuilder(nSize);
                    setupapi.SetupDiClassNameFromGuid(ref g, className, nSize, ref nSize);
                }

                XmlNode node = XmlHelper.AddElement("Item", string.Empty, root);

                XmlHelper.AddAttribute<string>("Name", "Class", node);
                XmlHelper.AddAttribute<string>("Value", guid.ToString("B"), node);
                XmlHelper.AddAttribute<string>("ValueType", className.ToString(), node);

                // Every enumerated device is written through AddDevice, so each brings its full
                // ancestor chain with it.
                foreach (Device item in list) {
                    AddDevice(item, root, "HDCDevice", dmList);
                }
            }
            return errorCode;
        }

        private void AddDevice_NetAdapters(XmlNode parent, List<device_map> dmList) {
            // The same class GUID that work passes for deviceList, written in the braced field
            // form that GUID.value parses.
            Guid deviceGuid = DALTALIX.HDC.GUID.value("{0x4d36e972, 0xe325, 0x11ce, {0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18}}");
            AddDeviceByGuid(deviceGuid, parent, dmList);
        }

        private void Add_Ports(XmlNode parent, List<device_map> dmList) {
            // Enumerated in the same way as the adapter class, so a port device reaches a NIC node
            // only through its NetCfgInstanceId.
            Guid devicePortGuid = DALTALIX.HDC.GUID.value("{0x4d36e978, 0xe325, 0x11ce, {0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18}}");
            AddDeviceByGuid(devicePortGuid, parent, dmList);
        }
        /// <summary>
        /// Writes one interface's path, optional device number, instance value and class, using the
        /// same two-call class-name lookup as AddDeviceXml.
        /// </summary>
        private void AddDeviceInterfaceXml(DevInterface inf, XmlNode parent) {
            int nSize = 0;
            StringBuilder className = new StringBuilder();
            Guid g = inf.ClassGuid;
            // get string size
            setupapi.SetupDiClassNameFromGuid(ref g, className, nSize, ref nSize);

            if (nSize > 0) {
                className = new StringBuilder(nSize);
                setupapi.SetupDiClassNameFromGuid(ref g, className, nSize, ref nSize);
            }

            XmlNode iNode = XmlHelper.AddElement("Interface", string.Empty, parent);

            XmlNode node = XmlHelper.AddElement("Item", string.Empty, iNode);
            XmlHelper.AddAttribute<string>("Name", "Device Path", node);
            XmlHelper.AddAttribute<string>("Value", inf.DevicePath, node);

            if (inf.DeviceNumber != null) {
                node = XmlHelper.AddElement("Item", string.Empty, iNode);
                XmlHelper.AddAttribute<string>("Name", "Device Number", node);
                XmlHelper.AddAttributeAsUInt("Type", inf.DeviceNumber.DeviceType, node);
                XmlHelper.AddAttributeAsUInt("Number", inf.DeviceNumber.DeviceNumber, node);
                XmlHelper.AddAttributeAsUInt("Partition", inf.DeviceNumber.PartitionNumber, node);
            }

            node = XmlHelper.AddElement("Item", string.Empty, iNode);
            XmlHelper.AddAttribute<string>("Name", "Device Instance", node);
            XmlHelper.AddAttributeAsUInt("Value", inf.DevInst, node);

            node = XmlHelper.AddElement("Item", string.Empty, iNode);

            XmlHelper.AddAttribute<string>("Name", "Class", node);
            XmlHelper.AddAttribute<string>("Value", inf.ClassGuid.ToString("B"), node);
            XmlHelper.AddAttribute<string>("ValueType", className.ToString(), node);
        }
        /// <summary>
        /// Finds the NIC for an interface by scanning its path tokens from the end and taking the
        /// first token that parses as a GUID. Only that token is looked up; once one parses, the
        /// loop stops whether or not a NIC matched. For example, if the last two tokens A and B are
        /// both GUID-shaped, only B is tried.
        /// </summary>
        private void AddDeviceInterface(DevInterface inf, XmlNode parent, List<device_map> dmList) {
            AddDeviceInterfaceXml(inf, parent);
            string[] tmp = inf.DevicePath.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            device_map m = null;
            // i-- > 0 visits indexes Length-1 down to 0, and tokens that fail to parse fall
            // through to continue.
            for (int i = tmp.Length; i-- > 0; ) {
                try {
                    string guidStr = tmp[i];
                    Guid g = new Guid(guidStr);
                    m = device_map.Find(dmList, g);
                } catch {
                    continue;
                }
                break;
            }
            if (m != null) {
                AddDeviceInterfaceXml(inf, m.node);
            }
        }

        /// <summary>
        /// Writes an Interfaces element naming the interface class, then one entry per interface.
        /// The count is known only after iterating, so it is attached last.
        /// </summary>
        private void AddDeviceInterfaceByGuid(Guid guid, XmlNode parent, List<device_map> dmList) {
            DevInterfaceList list = new DevInterfaceList();
            list.Enumerate(guid);
            XmlNode root = XmlHelper.AddElement("Interfaces", string.Empty, parent);

            XmlNode node = XmlHelper.AddElement("Item", string.Empty, root);

            XmlHelper.AddAttribute<string>("Name", "Interface", node);
            XmlHelper.AddAttribute<string>("Value", guid.ToString("B"), node);

            int i = 0;
            foreach (DevInterface item in list) {
                AddDeviceInterface(item, root, dmList);
                i++;
            }
            XmlHelper.AddAttributeAsInt("Count", i, root);
        }

        private void AddNetworkCardInterfaces(XmlNode parent, List<device_map> dmList) {
            // An interface-class GUID. Interfaces found under it reach a NIC node only through a
            // GUID in their device path.
            Guid deviceGuid = DALTALIX.HDC.GUID.value("{0xad498944, 0x762f, 0x11d0, { 0x8d, 0xcb, 0x00, 0xc0, 0x4f, 0xc3, 0x35, 0x8c}}");
            AddDeviceInterfaceByGuid(deviceGuid, parent, dmList);
        }

        private void AddComPortInterfaces(XmlNode parent, List<device_map> dmList) {
            // Handled exactly like the network-card interfaces, so any of these interfaces is
            // mirrored only if its path holds a matching adapter GUID.
            Guid deviceGuid = DALTALIX.HDC.GUID.value("{0x86e0d1e0, 0x8089, 0x11d0, {0x9c, 0xe4, 0x08, 0x00, 0x3e, 0x30, 0x1f, 0x73}}");
            AddDeviceInterfaceByGuid(deviceGuid, parent, dmList);
        }

        /// <summary>
        /// Writes a ComponentList for every class in the snetcfgDisplay name and GUID arrays, which
        /// are paired by index. One INetCfg is shared by all classes and released at the end. The
        /// value returned is the release result; per-class results are dropped.
        /// </summary>
        private int AddNetComponents(XmlNode parent, List<device_map> dmList) {
            int hr = 0;

            NetCfg.INetCfg pnc;
            hr = csnetcfg.snetcfg.HrGetINetCfg(out pnc);
            if (HR.SUCCEEDED(hr)) {
                for (int i = 0; i < csnetcfg.snetcfgDisplay.networkClassName.Length; i++) {
                    XmlNode cRoot = XmlHelper.AddElement("ComponentList", string.Empty, parent);

                    XmlNode node = XmlHelper.AddElement("Item", string.Empty, cRoot);
                    XmlHelper.AddAttribute<string>("Name", "Class", node);
                    XmlHelper.AddAttribute<string>("Value", csnetcfg.snetcfgDisplay.networkClassName[i], node);
                    Guid guid = DALTALIX.HDC.GUID.value(csnetcfg.snetcfgDisplay.networkClassGuid[i]);
                    XmlHelper.AddAttribute<string>("ValueType", guid.ToString("B"), node);

                    AddNetComponents(pnc, guid, cRoot, false, dmList);
                }
                hr = csnetcfg.snetcfg.HrReleaseINetCfg(pnc);
            }
            return hr;
        }

        /// <summary>
        /// Enumerates one class's components, writing each as a Component and mirroring it under a
        /// NIC whose GUID equals the component's IdGuid. The physical-only filter applies only when
        /// the class is the adapter GUID, and the only caller here passes false.
        /// </summary>
        private int AddNetComponents(INetCfg pnc, Guid guidClass, XmlNode parent, bool phyiscalOnly, List<device_map> dmList) {
            int hr = 0;
            object o;
            hr = pnc.QueryNetCfgClass(ref guidClass, ref NetCfg.GUID.IID_INetCfgClass, out o);
            if (HR.SUCCEEDED(hr)) {
                object e;
                IEnumNetCfgComponent pencc;
                int fetched;
                Guid guidDevice = DALTALIX.HDC.GUID.value("{0x4d36e972, 0xe325, 0x11ce, {0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18}}");

                INetCfgClass pncc = (INetCfgClass)o;
                hr = pncc.EnumComponents(out e);
                pencc = (IEnumNetCfgComponent)e;
                // The class object is released as soon as the enumerator is obtained; the
                // enumerator itself is released after the loop.
                csnetcfg.snetcfg.ReleaseObj(pncc);

                // Each fetched component resets hr to 0, so the loop ends only on a result from
                // the enumerator that HR.SUCCEEDED does not accept. A final value of 1, COM's
                // S_FALSE, is returned as 0.
                while (HR.SUCCEEDED(hr)) {
                    object ex;
                    hr = pencc.Next(1, out ex, out fetched);
                    if (HR.SUCCEEDED(hr)) {
                        INetCfgComponent pnccCur = (INetCfgComponent)ex;
                        BindingInfo bi = new BindingInfo(pnccCur);
                        csnetcfg.snetcfg.ReleaseObj(pnccCur);

                        if (guidDevice == guidClass && phyiscalOnly) {
                            if (HR.FAILED(hr) || (bi.Flags & NetCfgCOMPBindFlags.NCF_PHYSICAL) == 0) {
                                hr = 0;
                                csnetcfg.snetcfg.ReleaseObj(pnccCur);
                                continue;
                            }
                        }
                        bi.AddXml(parent, "Component");
                        device_map m = null;
                        try {
                            m = device_map.Find(dmList, bi.IdGuid);
                        } catch {
                        }
                        if (m != null) {
                            bi.AddXml(m.node, "Component");
                        }
                        hr = 0;
                    }
                }
                csnetcfg.snetcfg.ReleaseObj(pencc);
            }
            if (1 == hr)
                hr = 0;
            return hr;
        }

        /// <summary>
        /// Opens its own INetCfg, fills idList for one class and releases it. A listing error takes
        /// precedence over the release error in the return value. If opening fails, that code is
        /// returned and idList is untouched.
        /// </summary>
        public static int NetComponentsList(Guid guid, bool physicalOnly, List<BindingInfo> idList) {
            int errorCode = 0;
            int hr;
            INetCfg pnc;
            hr = csnetcfg.snetcfg.HrGetINetCfg(out pnc);
            if (HR.SUCCEEDED(hr)) {
                hr = NetComponentsList(pnc, guid, physicalOnly, idList);
                errorCode = csnetcfg.snetcfg.HrReleaseINetCfg(pnc);
            }
            if (hr != 0)
                return hr;
            return errorCode;
        }

        /// <summary>
        /// Appends to idList rather than clearing it, so callers pass a fresh list. With
        /// physicalOnly, a component is skipped when its BindingInfo reports a failed error or
        /// lacks NCF_PHYSICAL.
        /// </summary>
        public static int NetComponentsList(NetCfg.INetCfg pnc, Guid guidClass, bool physicalOnly, List<BindingInfo> idList) {
            int hr = 0;
            object o;
            hr = pnc.QueryNetCfgClass(ref guidClass, ref NetCfg.GUID.IID_INetCfgClass, out o);
            if (HR.SUCCEEDED(hr)) {
                INetCfgClass pncc = (INetCfgClass)o;
                object e;
                IEnumNetCfgComponent pencc;
                int fetched;
                hr = pncc.EnumComponents(out e);
                pencc = (IEnumNetCfgComponent)e;
                csnetcfg.snetcfg.ReleaseObj(pncc);

                while (HR.SUCCEEDED(hr)) {
                    object ex;
                    hr = pencc.Next(1, out ex, out fetched);
                    if (HR.SUCCEEDED(hr)) {
                        INetCfgComponent pnccCur = (INetCfgComponent)ex;
                        BindingInfo bi = new BindingInfo(pnccCur);
                        csnetcfg.snetcfg.ReleaseObj(pnccCur);

                        if (physicalOnly) {
                            if (HR.FAILED(bi.error) || (bi.Flags & NetCfgCOMPBindFlags.NCF_PHYSICAL) == 0) {
                                hr = 0;
                                continue;
                            }
                        }
                        idList.Add(bi);
                        hr = 0;
                    }
                }
                csnetcfg.snetcfg.ReleaseObj(pencc);
            }
            if (1 == hr)
                hr = 0;
            return hr;
        }

        /// <summary>
        /// For every class, lists its components on the shared INetCfg and writes each component's
        /// binding paths into a BindingClass element. driverList is forwarded only to filter the
        /// copies placed under NIC nodes.
        /// </summary>
        private int AddComponentsBindings(XmlNode parent, List<device_map> dmList, List<BindingInfo> driverList) {
            int hr = 0;

            NetCfg.INetCfg pnc;
            hr = csnetcfg.snetcfg.HrGetINetCfg(out pnc);
            if (HR.SUCCEEDED(hr)) {
                for (int i = 0; i < csnetcfg.snetcfgDisplay.networkClassName.Length; i++) {
                    XmlNode cRoot = XmlHelper.AddElement("BindingClass", string.Empty, parent);

                    XmlNode node = XmlHelper.AddElement("Item", string.Empty, cRoot);
                    XmlHelper.AddAttribute<string>("Name", "Class", node);
                    XmlHelper.AddAttribute<string>("Value", csnetcfg.snetcfgDisplay.networkClassName[i], node);
                    Guid guid = DALTALIX.HDC.GUID.value(csnetcfg.snetcfgDisplay.networkClassGuid[i]);
                    XmlHelper.AddAttribute<string>("ValueType", guid.ToString("B"), node);

                    List<BindingInfo> deviceList = new List<BindingInfo>();
                    // The return code is ignored, so a class that fails to list just leaves its
                    // BindingClass element with the class item only.
                    NetComponentsList(pnc, guid, false, deviceList);
                    foreach (BindingInfo item in deviceList) {
                        AddBindingPathsOfComponent(cRoot, item, dmList, driverList);
                    }
                }
                hr = csnetcfg.snetcfg.HrReleaseINetCfg(pnc);
            }
            return hr;
        }
        /// <summary>
        /// Opens a separate INetCfg for each component and looks the component up by Id. Only an
        /// exact 0 result proceeds; any other code leaves nothing written. It collects every path
        /// below and then every path above, each as the list of components LoadBindingPath gathers,
        /// and drops empty lists.
        /// </summary>
        private int AddBindingPathsOfComponent(XmlNode parent, BindingInfo bi, List<device_map> dmList, List<BindingInfo> driverList) {
            int hr = 0;
            INetCfg pnc = null;
            hr = csnetcfg.snetcfg.HrGetINetCfg(out pnc);
            if (HR.SUCCEEDED(hr)) {
                object o;
                hr = pnc.FindComponent(bi.Id, out o);
                if (0 == hr) {
                    INetCfgComponent pncc = (INetCfgComponent)o;
                    INetCfgBindingPath pncbp = null;
                    List<List<BindingInfo>> aboveList = new List<List<BindingInfo>>();
                    List<List<BindingInfo>> belowList = new List<List<BindingInfo>>();
                    while (hr == 0) {
                        List<BindingInfo> list = new List<BindingInfo>();
                        // Each path is released right after it is read. A nonzero result from
                        // either the path iterator or LoadBindingPath ends the below loop.
                        hr = csnetcfg.snetcfg.HrGetNextBindingPath(pncc, csnetcfg.BINDING_PATHS_FLAGS.EBP_BELOW, out pncbp);
                        if (0 == hr) {
                            hr = LoadBindingPath(pncc, pncbp, true, list);
                            csnetcfg.snetcfg.ReleaseObj(pncbp);
                            if (list.Count > 0) {
                                belowList.Add(list);
                            }
                        }
                    }
                    // Reset so that the above loop starts even though the below loop ended on a
                    // nonzero code.
                    hr = 0;
                    while (hr == 0) {
                        List<BindingInfo> list = new List<BindingInfo>();
                        hr = csnetcfg.snetcfg.HrGetNextBindingPath(pncc, csnetcfg.BINDING_PATHS_FLAGS.EBP_ABOVE, out pncbp);
                        if (0 == hr) {
                            hr = LoadBindingPath(pncc, pncbp, false, list);
                            csnetcfg.snetcfg.ReleaseObj(pncbp);
                            if (list.Count > 0) {
                                aboveList.Add(list);
                            }
                        }
                    }
                    if (1 == hr)
                        hr = 0;
                    csnetcfg.snetcfg.ReleaseObj(pncc);
                    // The section copy is always unfiltered; only the copy under a matching NIC
                    // uses driverList.
                    AddBindingXml(parent, bi, aboveList, belowList, null);

                    device_map m = null;
                    try {
                        m = device_map.Find(dmList, bi.IdGuid);
                    } catch {
                    }
                    if (m != null) {
                        AddBindingXml(m.node, bi, aboveList, belowList, driverList);
                    }
                }
                csnetcfg.snetcfg.HrReleaseINetCfg(pnc);
            }
            return hr;
        }

        /// <summary>
        /// Writes the component as Parent, then the kept paths. With a null driverList every path
        /// is kept. Otherwise a path is kept when any component on it has the IdGuid of any
        /// driverList entry. Example: with driverList {A} and below paths [B,C] and [A,D], there is
        /// one LowerPath containing only the second Path.
        /// </summary>
        private void AddBindingXml(XmlNode parent, BindingInfo bi, List<List<BindingInfo>> aboveList, List<List<BindingInfo>> belowList, List<BindingInfo> driverList) {
            XmlNode root = XmlHelper.AddElement("Binding", string.Empty, parent);
            bi.AddXml(root, "Parent");
            if (belowList.Count > 0) {
                XmlNode bRoot = null;
                foreach (List<BindingInfo> item in belowList) {
                    bool fullcount = false;
                    if (driverList == null) {
                        fullcount = true;
                    } else {
                        // The nested loops stop at the first match, so a path is scanned only up
                        // to its first selected component.
                        foreach (BindingInfo item1 in item) {
                            foreach (BindingInfo item2 in driverList) {
                                if (item2.IdGuid.CompareTo(item1.IdGuid) == 0) {
                                    fullcount = true;
                                    break;
                                }
                            }
                            if (fullcount)
                                break;
                        }
                    }
                    if (fullcount) {
                        // LowerPath is created on the first kept path, so it is absent when no
                        // path passes the filter.
                        if (bRoot == null) {
                            bRoot = XmlHelper.AddElement("LowerPath", string.Empty, root);
                        }
                        XmlNode nRoot = XmlHelper.AddElement("Path", string.Empty, bRoot);
                        foreach (BindingInfo item1 in item) {
                            item1.AddXml(nRoot, "Below");
                        }
                    }
                }
            }
            if (aboveList.Count > 0) {
                XmlNode bRoot = null;
                foreach (List<BindingInfo> item in aboveList) {
                    bool fullcount = false;
                    if (driverList == null) {
                        fullcount = true;
                    } else {
                        foreach (BindingInfo item1 in item) {
                            foreach (BindingInfo item2 in driverList) {
                                if (item2.IdGuid.CompareTo(item1.IdGuid) == 0) {
                                    fullcount = true;
                                    break;
                                }
                            }
                            if (fullcount)
                                break;
                        }
                    }

                    if (fullcount) {
                        // AbovePath follows the same rule: it is created lazily, so it is missing
                        // when no upper path is kept.
                        if (bRoot == null) {
                            bRoot = XmlHelper.AddElement("AbovePath", string.Empty, root);
                        }
                        XmlNode nRoot = XmlHelper.AddElement("Path", string.Empty, bRoot);
                        foreach (BindingInfo item1 in item) {
                            item1.AddXml(nRoot, "Above");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the interfaces of one binding path in order. For each interface it takes the lower
        /// component (when showLower) or the upper component, and appends it to list. The first
        /// interface and later ones are handled the same way.
        /// </summary>
        public static int LoadBindingPath(NetCfg.INetCfgComponent parentPNCC, NetCfg.INetCfgBindingPath pncbp, bool showLower, List<BindingInfo> list) {
            int hr = 0;
            INetCfgBindingInterface pncbi;
            bool first = true;

            string pszIdParent;
            hr = parentPNCC.GetId(out pszIdParent);
            while (HR.SUCCEEDED(hr)) {
                hr = csnetcfg.snetcfg.HrGetNextBindingInterface(pncbp, out pncbi);
                if (0 == hr) {
                    if (first) {
                        first = false;
                        object o;
                        if (showLower) {
                            hr = pncbi.GetLowerComponent(out o);
                        } else {
                            hr = pncbi.GetUpperComponent(out o);
                        }
                        if (HR.SUCCEEDED(hr)) {
                            INetCfgComponent pnccCur = (INetCfgComponent)o;
                            BindingInfo bi = new BindingInfo(pnccCur);
                            csnetcfg.snetcfg.ReleaseObj(pnccCur);
                            // The walk ends when the fetched component is the starting component
                            // itself, with Ids compared case-insensitively, so that component is
                            // never listed. Example: for fetched components X, then the start,
                            // then Y, the list ends as [X].
                            if (string.Compare(bi.Id, pszIdParent, true) == 0) {
                                csnetcfg.snetcfg.ReleaseObj(pncbi);
                                break;
                            }
                            list.Add(bi);
                        }
                    } else if (HR.SUCCEEDED(hr)) {
                        object o;
                        if (showLower) {
                            hr = pncbi.GetLowerComponent(out o);
                        } else {
                            hr = pncbi.GetUpperComponent(out o);
                        }
                        if (HR.SUCCEEDED(hr)) {
                            INetCfgComponent pnccCur = (INetCfgComponent)o;
                            BindingInfo bi = new BindingInfo(pnccCur);
                            csnetcfg.snetcfg.ReleaseObj(pnccCur);
                            if (string.Compare(bi.Id, pszIdParent, true) == 0) {
                                csnetcfg.snetcfg.ReleaseObj(pncbi);
                                break;
                            }
                            list.Add(bi);
                        }
                    }
                    // Each interface is released once its component has been read, before the next
                    // one is fetched.
                    csnetcfg.snetcfg.ReleaseObj(pncbi);
                }
            }

            // A final 1 (S_FALSE) is returned as 0, so callers treat reaching the end of the path
            // as success.
            if (1 == hr)
                hr = 0;
            return hr;
        }
    }
}
