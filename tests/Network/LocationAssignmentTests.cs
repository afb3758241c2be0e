using System;
using System.Collections.Generic;
using System.Linq;
using DALTALIX;
using Xunit;

namespace Security.Tests.Network
{
    /// <summary>
    /// Location assignments delivered by two policies become one location list.
    /// </summary>
    public class LocationAssignmentTests
    {
        static LocationAssignmentTests()
        {
            NetworkTestEnv.Init();
        }

        private static PolicyName Policy(string id, int order)
        {
            return new PolicyName("zone", 110, "Location", false, true, string.Empty, "Policy " + id, id, "1",
                DateTime.UtcNow, null, PolicyConflictResolution.any, order);
        }

        [Fact]
        public void LocationsOfTwoPoliciesFoldIntoOneList()
        {
            List<LocationAssignment> list = new List<LocationAssignment>();
            LocationAssignment.LoadFrom110Xml(new TestProducer(), Policy("polA", 1),
                "<LocationList><Location ID='L1' Name='Office' IconID='3'/><Location ID='L2' Name='Home'/></LocationList>", list);
            LocationAssignment.LoadFrom110Xml(new TestProducer(), Policy("polB", 2),
                "<LocationList><Location ID='L1' Name='Office' AllowManualChange='true' MobileLocation='true'/><Location ID='L3' Name='Travel'/></LocationList>", list);

            Assert.Equal(new[] { "L1", "L2", "L3" }, list.Select(l => l.Id).OrderBy(id => id).ToArray());
            LocationAssignment office = list.Single(l => l.Id == "L1");
            Assert.Equal(3, office.IconId);
            Assert.True(office.Mobile);
            Assert.Equal(TriStateBool.tsTrue, office.AllowManualChange);
        }
    }
}
