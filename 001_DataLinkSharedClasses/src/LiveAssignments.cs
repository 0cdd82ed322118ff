namespace DataLinkSharedClasses
{
    public class LiveAssignments
    {
        //task base api id this data is coming from
        private string organizationID { get; set; }
        //id of the assignment being recored
        private string assignmentID { get; set; }
        //id of the section the assignment was assigned in
        private string sectionID { get; set; }
    }
}
