using System.Collections.Generic;
using DataLinkSharedClasses;
using Xunit;

namespace DataLink.Tests
{
    public class FlexObjectTests
    {
        // OneRoster hands getFlexFile a List<object>: the columns must still be the row class's,
        // with dictionaries as JSON and unset values empty.
        [Fact]
        public void GetFlexFileTakesColumnsFromTheRowsOwnType()
        {
            var course = new FlexObject.FlexCourse { organizationid = "7", courseid = "MATH1" };
            course.extras["sourcedId"] = "c-1";
            List<object> rows = FlexObject.getFlexFile(new List<object> { course });
            Assert.Equal(new object[] { "organizationid", "organizationinternalID", "courseid", "name", "description", "credits", "extras" }, (object[])rows[0]);
            Assert.Equal(new object[] { "7", "", "MATH1", "", "", "", "{\"sourcedId\":\"c-1\"}" }, (object[])rows[1]);
            Assert.Equal(2, rows.Count);
        }
    }
}
