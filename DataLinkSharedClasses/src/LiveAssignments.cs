namespace DataLinkSharedClasses
{
    public class LiveAssignments
    {
        //task base api id this data is coming from
        public string organizationID { get; set; }
        //id of the assignment being recored
        public string assignmentID { get; set; }
        //id of the section the assignment was assigned in
        public string sectionID { get; set; }
    }
}
