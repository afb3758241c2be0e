using System;
using System.Collections.Generic;
using System.Xml;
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
    }
}
