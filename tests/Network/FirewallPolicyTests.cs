using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using DALTALIX;
using DALTALIX.Firewall;
using DALTALIX.Op.Firewall;
using Xunit;

namespace Security.Tests.Network
{
    /// <summary>
    /// Firewall policies as the policy XML carries them: loaded, merged, written back, and asked
    /// whether an address or port falls under a rule.
    /// </summary>
    public class FirewallPolicyTests
    {
        static FirewallPolicyTests()
        {
            NetworkTestEnv.Init();
        }

        private const string TwoPolicies =
            "<FirewallList>" +
            "<Firewall ID='fwA' Name='Office' State='Stateful' Order='2'>" +
            "<PortList><Port ID='p1' State='Open' PortType='TCP' Port='80'/></PortList>" +
            "<ACLList><ACL Type='Trusted' AddressType='IP' Value='10.0.0.1' ValueEnd='10.0.0.100'/></ACLList>" +
            "</Firewall>" +
            "<Firewall ID='fwB' Name='Base' State='Closed' Order='1'>" +
            "<PortList><Port ID='p2' State='Closed' PortType='TCP' Port='443'/><Port ID='p3' State='Open' PortType='UDP' Port='53'/></PortList>" +
            "</Firewall>" +
            "</FirewallList>";

        private static List<FirewallDef> Load(string xml)
        {
            List<FirewallDef> list = null;
            FirewallDef.LoadXmlList(xml, ref list);
            return list;
        }

        private static FWPort Port(FirewallDef fw, FWPortType type, ushort port)
        {
            return fw.GetPorts.FindRange(type, port);
        }

        [Fact]
        public void TwoPoliciesMergeAndWriteBack()
        {
            List<FirewallDef> list = Load(TwoPolicies);
            Assert.Equal(2, list.Count);

            FirewallDef merge;
            FirewallDef.Inherit(list[0], list[1], out merge);

            XmlDocument doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement("FirewallList"));
            merge.AddXml(root, false);
            FirewallDef back = Load(doc.OuterXml).Single();

            Assert.Equal(FWBehavior.open, Port(back, FWPortType.tcp, 80).Behavior);
            Assert.Equal(FWBehavior.closed, Port(back, FWPortType.tcp, 443).Behavior);
            Assert.Equal(FWBehavior.open, Port(back, FWPortType.udp, 53).Behavior);
            Assert.Equal(FWBehavior.inherit, Port(back, FWPortType.tcp, 81).Behavior);
            FWAcl acl = back.Acls.Single();
            Assert.Equal("10.0.0.1", acl.Value);
            Assert.Equal("10.0.0.100", acl.ValueEnd);
        }

        [Fact]
        public void PartlyOverlappingPortRangesKeepTheirBehaviorsThroughWriteBack()
        {
            List<FirewallDef> list = Load("<FirewallList>" +
                "<Firewall ID='fwA' Name='A' State='Closed'><PortList><Port State='Open' PortType='TCP' Port='8000' PortEnd='8100'/><Port State='Open' PortType='UDP' Port='9000' PortEnd='9100'/></PortList></Firewall>" +
                "<Firewall ID='fwB' Name='B' State='Closed'><PortList><Port State='Closed' PortType='TCP' Port='8050' PortEnd='8200'/><Port State='Open' PortType='UDP' Port='9050' PortEnd='9200'/></PortList></Firewall>" +
                "</FirewallList>");
            FirewallDef merge;
            FirewallDef.Inherit(list[0], list[1], out merge);

            XmlDocument doc = new XmlDocument();
            merge.AddXml(doc.AppendChild(doc.CreateElement("FirewallList")), false);
            foreach (FirewallDef fw in new[] { merge, Load(doc.OuterXml).Single() })
            {
                Assert.Equal(new[] { "8000-8049 " + FWBehavior.open, "8050-8200 " + FWBehavior.closed, "9000-9200 " + FWBehavior.open },
                    fw.GetPorts.Cast<FWPort>().Where(p => p.Behavior != FWBehavior.inherit)
                        .Select(p => p.PortStart + "-" + p.PortEnd + " " + p.Behavior).ToArray());
                Assert.Equal(FWBehavior.open, Port(fw, FWPortType.tcp, 8049).Behavior);
                Assert.Equal(FWBehavior.closed, Port(fw, FWPortType.tcp, 8200).Behavior);
                Assert.Equal(FWBehavior.inherit, Port(fw, FWPortType.tcp, 8201).Behavior);
                Assert.Equal(FWBehavior.open, Port(fw, FWPortType.udp, 9000).Behavior);
            }
        }

        [Fact]
        public void FirewallsReadBackFromTheirOwnXmlMerge()
        {
            XmlDocument doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement("FirewallList"));
            int order = 0;
            foreach (FirewallDef fw in Load(TwoPolicies.Replace("Port='443'", "Port='80'")))
            {
                PolicyName pn = new PolicyName("zone", 110, "Firewall", false, true, string.Empty, fw.Name, fw.Id, "1",
                    System.DateTime.UtcNow, null, PolicyConflictResolution.any, fw.Order);
                foreach (FWPort port in fw.GetPorts)
                    port.SetArrayOrder(pn, ref order);
                fw.AddXml(root, false);
            }
            List<FirewallDef> back = Load(doc.OuterXml);

            FirewallDef merge;
            FirewallDef.Inherit(back[0], back[1], out merge);
            Assert.Equal(FWBehavior.closed, Port(merge, FWPortType.tcp, 80).Behavior);
        }

        [Fact]
        public void PortsWrittenDirectlyUnderAnAddressRuleAreRead()
        {
            FirewallDef fw = Load("<FirewallList><Firewall ID='fwS' Name='Simple' State='Closed'><ACLList>" +
                "<ACL Type='PortDefined' AddressType='IP' Value='10.0.0.1'><Port State='Open' PortType='TCP' Port='22'/></ACL>" +
                "</ACLList></Firewall></FirewallList>").Single();
            FWAcl acl = fw.Acls.Single();
            Assert.Equal(new[] { "22-22 " + FWBehavior.open },
                acl.Where(p => p.PortType == FWPortType.tcp && p.Behavior != FWBehavior.inherit).Select(p => p.PortStart + "-" + p.PortEnd + " " + p.Behavior).ToArray());
        }

        [Fact]
        public void OverlappingAddressRulesAreCutAtTheirBounds()
        {
            FWAclList acls = new FWAclList();
            acls.Add(new FWAcl { AddrType = FWAddressType.ip, Behavior = FWAclBehavior.trusted, Value = "10.0.0.1", ValueEnd = "10.0.0.100" });
            acls.Add(new FWAcl { AddrType = FWAddressType.ip, Behavior = FWAclBehavior.nottrusted, Value = "10.0.0.50", ValueEnd = "10.0.0.60" });

            Assert.Equal(new[] { "10.0.0.1-10.0.0.49", "10.0.0.50-10.0.0.60", "10.0.0.61-10.0.0.100" },
                acls.Select(a => a.Value + "-" + a.ValueEnd).ToArray());
        }

        [Fact]
        public void HostNameRulesAreResolvedThroughTheAddressCache()
        {
            AddressCache cache = AddressCache.Instance;
            cache.SetAddressCache(new AddressCacheImpl(cache));
            Service.AddressCache = cache;
            try
            {
                FirewallDef fw = Load("<FirewallList><Firewall ID='fwN' Name='Names' State='Closed'><ACLList>" +
                    "<ACL Type='Trusted' AddressType='DNS' Value='localhost'/>" +
                    "<ACL Type='NotTrusted' AddressType='IP' Value='192.0.2.0/24'/>" +
                    "</ACLList></Firewall></FirewallList>").Single();
                fw.ExpandNames(cache.NewTag(0, "FirewallPolicyTests"));

                List<FWAcl> acls = new List<FWAcl>(fw.Acls);
                FWAcl local = acls.Single(a => a.Value == "127.0.0.1");
                Assert.Equal(FWAddressType.ip, local.AddrType);
                Assert.Equal(FWAclBehavior.trusted, local.Behavior);
                Assert.Contains(acls, a => a.Value == "192.0.2.0/24" && a.Behavior == FWAclBehavior.nottrusted);
                Assert.DoesNotContain(acls, a => a.AddrType == FWAddressType.dns);
            }
            finally
            {
                Service.AddressCache = null;
                cache.SetAddressCache(null);
            }
        }

        private static FWActivity Activity(bool exclude)
        {
            string xml =
                "<Activity ID='a1' Exclude='" + (exclude ? "true" : "false") + "'><AddressList>" +
                "<Address AddressType='IP' Value='10.0.0.1' ValueEnd='10.0.0.100'>" +
                "<PortList><Port State='Open' PortType='TCP' Port='80'/></PortList></Address>" +
                "</AddressList></Activity>";
            FWActivity activity = new FWActivity();
            using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(xml)))
            {
                reader.MoveToContent();
                activity.ReadXml(reader);
            }
            return activity;
        }

        [Fact]
        public void AddressAndPortAreFoundInTheRule()
        {
            FWActivity activity = Activity(false);

            FWActivityAddress found = activity.FindAddress(IPAddress.Parse("10.0.0.5"), FWPortType.tcp, 80);
            Assert.NotNull(found);
            Assert.Equal(FWBehavior.open, found.FindPort(FWPortType.tcp, 80).Behavior);
            Assert.Equal(FWBehavior.inherit, found.FindPort(FWPortType.tcp, 81).Behavior);
            Assert.Null(activity.FindAddress(IPAddress.Parse("10.0.1.5"), FWPortType.tcp, 80));
        }

        [Fact]
        public void ExcludedRangeMatchesEverythingElse()
        {
            FWActivity activity = Activity(true);

            Assert.Null(activity.FindAddress(IPAddress.Parse("10.0.0.5"), FWPortType.tcp, 443));
            Assert.NotNull(activity.FindAddress(IPAddress.Parse("10.0.1.5"), FWPortType.tcp, 443));
            Assert.NotNull(activity.FindAddress(IPAddress.Parse("10.0.0.0"), FWPortType.tcp, 443));
        }

        [Fact]
        public void ExcludedRangeUpToTheLastAddressOrOnlyHostNamesMatchTheRest()
        {
            FWActivity activity = new FWActivity { ExcludeList = true };
            activity.Add(new FWActivityAddress { AddrType = FWAddressType.ip, Value = "10.0.0.1", ValueEnd = "255.255.255.255" });

            Assert.NotNull(activity.FindAddress(IPAddress.Parse("10.0.0.0"), FWPortType.tcp, 443));
            Assert.Null(activity.FindAddress(IPAddress.Parse("10.0.0.5"), FWPortType.tcp, 443));

            FWActivity names = new FWActivity { ExcludeList = true };
            names.Add(new FWActivityAddress { AddrType = FWAddressType.dns, Value = "localhost" });
            Assert.NotNull(names.FindAddress(IPAddress.Parse("10.0.0.5"), FWPortType.tcp, 443));
        }

        [Fact]
        public void RemovedAddressNoLongerMatches()
        {
            FWActivity activity = Activity(false);
            Assert.NotNull(activity.FindAddress(IPAddress.Parse("10.0.0.5"), FWPortType.tcp, 80));

            activity.Remove(activity.IPAddressList.Single());
            Assert.Null(activity.FindAddress(IPAddress.Parse("10.0.0.5"), FWPortType.tcp, 80));
        }
    }
}
