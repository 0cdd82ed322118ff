namespace DataLinkSharedClasses
{
    public class LiveAttendance
    {
        //organizationId this record is associated with
        private string organizationID { get; set; }
        //id of the student who has attendance being recorded for
        private string studentID { get; set; }
        //source id of the section the attendance is being recorded in
        private string sectionID { get; set; }
        //date attendance record is being recorded fo
        private string date { get; set; }
        //category of this attendance record
        private string category { get; set; }
        //description of the attendance being recorded
        private string description { get; set; }
    }
}
