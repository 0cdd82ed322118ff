using System;
using System.Collections.Generic;

namespace DataLinkSharedClasses
{
    /// <summary>
    /// The Reach export rows, written the same way as the Flex ones: properties are the columns,
    /// in declaration order.
    /// </summary>
    public class ReachObject
    {
        public enum Genders { M, F }

        public class ReachOrganization
        {
            public enum OrganizationTypes { ELEMENTARY, MIDDLE, HIGH }
            public string refschoolid { get; set; }
            public string name { get; set; }
            public OrganizationTypes? type { get; set; }
            public string contact { get; set; }

            /// <summary>
            /// Guessed from the school name as FlexOrganization.setOrganizationType does.
            /// </summary>
            public void setOrganizationType(string schoolName)
            {
                string n = schoolName.ToLower();
                if (n.Contains("elementary")) type = OrganizationTypes.ELEMENTARY;
                else if (n.Contains("middle") || n.Contains("junior") || n.Contains("jr")) type = OrganizationTypes.MIDDLE;
                else if (n.Contains("high")) type = OrganizationTypes.HIGH;
            }
        }

        public class ReachStudent
        {
            public string refschoolid { get; set; }
            public string refuserid { get; set; }
            public string loginid { get; set; }
            public string firstname { get; set; }
            public string lastname { get; set; }
            public string middlename { get; set; }
            public Genders? gender { get; set; }
            public DateTime? birthDate { get; set; }
            public string gradeLevel { get; set; }
            public string language { get; set; }
            public Dictionary<string, List<string>> emailAddresses { get; set; } = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Header row then one row per item, as FlexObject.getFlexFile.
        /// </summary>
        public static List<object> getReachFile<T>(List<T> items)
        {
            return FlexObject.getFlexFile(items);
        }
    }
}
