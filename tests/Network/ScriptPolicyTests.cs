using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX;
using DALTALIX.Script;
using DALTALIX.Triggers;
using Xunit;

namespace Security.Tests.Network
{
    /// <summary>
    /// A script policy as the agent stores it: its triggers and scripts read from XML and written
    /// back.
    /// </summary>
    public class ScriptPolicyTests
    {
        static ScriptPolicyTests()
        {
            NetworkTestEnv.Init();
        }

        private const string Policy =
            "<System><Triggers>" +
            "<Trigger Type='day' Name='morning' Context='System'>" +
            "<DayTimer Hour='8' Minute='30' LocalTime='true'><Day Day='Monday'/><Day Day='Friday'/></DayTimer>" +
            "</Trigger>" +
            "<Trigger Type='within' Name='soon' Context='System'/>" +
            "</Triggers>" +
            "<Scripts><Script Language='VBScript' Context='System'><Text><![CDATA[If a < b Then x = 1]]></Text></Script></Scripts>" +
            "</System>";

        private static void Read(string xml, out List<Trigger> triggers, out List<ScriptPolicy> scripts)
        {
            triggers = new List<Trigger>();
            scripts = new List<ScriptPolicy>();
            ScriptPolicy.ReadXmlPolicyList(xml, "System", triggers, new List<ScriptVariable>(), scripts);
        }

        [Fact]
        public void TriggersAndScriptLoadFromXml()
        {
            List<Trigger> triggers;
            List<ScriptPolicy> scripts;
            Read(Policy, out triggers, out scripts);

            Assert.Equal(new[] { TriggerType.TimeOfDay, TriggerType.WithinTime }, triggers.ConvertAll(t => t.tType).ToArray());
            TriggerDayTimer timer = Assert.IsType<TriggerDayTimer>(triggers[0].Data);
            Assert.Equal(8, timer.Hour);
            Assert.Equal(30, timer.Minute);
            Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Friday }, timer.Days.ToArray());

            ScriptPolicy script = Assert.Single(scripts);
            Assert.Equal(ScriptLanguage.VBScript, script.Language);
            Assert.Equal(ScriptContext.System, script.Context);
            Assert.Equal("If a < b Then x = 1", script.Text);
        }

        [Fact]
        public void TimerDaysSurviveWriteAndRead()
        {
            List<Trigger> triggers;
            List<ScriptPolicy> scripts;
            Read(Policy, out triggers, out scripts);

            XmlDocument doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement("Policy"));
            ScriptPolicy.AddXmlPolicyList(root, "System", triggers, new List<ScriptVariable>(), scripts);
            Read(doc.OuterXml, out triggers, out scripts);

            TriggerDayTimer timer = Assert.IsType<TriggerDayTimer>(triggers[0].Data);
            Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Friday }, timer.Days.ToArray());
            Assert.Equal("If a < b Then x = 1", Assert.Single(scripts).Text);
        }

        [Fact]
        public void AdjacentDaysOfWeekLoadAndSurviveWriteAndRead()
        {
            List<Trigger> triggers = new List<Trigger>();
            Trigger.LoadFromPolicy110(new TestProducer(), "s1", new PolicyInfo(),
                "<Script><Triggers><Trigger Type='TimeOfDay'><TimeOfDay Hour='7'>" +
                "<DayOfWeek>Monday</DayOfWeek><DayOfWeek>Tuesday</DayOfWeek><DayOfWeek>Wednesday</DayOfWeek>" +
                "</TimeOfDay></Trigger></Triggers></Script>",
                new PolicyName(), new List<LocationAssignment>(), new List<LocationBase>(), triggers);

            XmlDocument doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement("Policy"));
            ScriptPolicy.AddXmlPolicyList(root, "System", triggers, new List<ScriptVariable>(), new List<ScriptPolicy>());
            List<ScriptPolicy> scripts;
            Read(doc.OuterXml, out triggers, out scripts);

            TriggerDayTimer timer = Assert.IsType<TriggerDayTimer>(Assert.Single(triggers).Data);
            Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday }, timer.Days.ToArray());
        }

        [Fact]
        public void AssignedLocationChangeLoadsWithTheResolvedLocationIds()
        {
            List<LocationAssignment> locations = new List<LocationAssignment>();
            LocationAssignment.LoadFrom110Xml(new TestProducer(), new PolicyName("zone", 110, "Location", false, true, string.Empty,
                "Policy", "polA", "1", DateTime.UtcNow, null, PolicyConflictResolution.any, 1),
                "<LocationList><Location ID='L1' Name='Office'/><Location ID='L2' Name='Home'/></LocationList>", locations);
            List<Trigger> triggers = new List<Trigger>();
            Trigger.LoadFromPolicy110(new TestProducer(), "s1", new PolicyInfo(),
                "<Script><Triggers><Trigger Type='AssignedLocationChange'><LocationFilter>" +
                "<From All='false'><IDItem IDRef='office'/></From><To All='false'><IDItem IDRef='L2'/></To>" +
                "</LocationFilter></Trigger></Triggers></Script>",
                new PolicyName(), locations, new List<LocationBase>(), triggers);

            Trigger trigger = Assert.Single(triggers);
            Assert.Equal(TriggerType.AssignedLocationChange, trigger.tType);
            TriggerLocationFilter filter = Assert.IsType<TriggerLocationFilter>(trigger.Data);
            Assert.Equal(new[] { "L1" }, filter.SwitchFrom.ToArray());
            Assert.Equal(new[] { "L2" }, filter.SwitchTo.ToArray());
        }

        [Fact]
        public void PolicyChangeNamesSurviveWriteAndRead()
        {
            TriggerPolicyFilter filter = new TriggerPolicyFilter();
            filter.PolicyFilter.AddRange(new[] { "polA", "polB" });
            Trigger trigger = new Trigger { tType = TriggerType.PolicyChange, Data = filter };

            XmlDocument doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement("Policy"));
            ScriptPolicy.AddXmlPolicyList(root, "System", new List<Trigger> { trigger }, new List<ScriptVariable>(), new List<ScriptPolicy>());
            List<Trigger> triggers;
            List<ScriptPolicy> scripts;
            Read(doc.OuterXml, out triggers, out scripts);

            TriggerPolicyFilter back = Assert.IsType<TriggerPolicyFilter>(Assert.Single(triggers).Data);
            Assert.Equal(new[] { "polA", "polB" }, back.PolicyFilter.ToArray());
        }
    }
}
