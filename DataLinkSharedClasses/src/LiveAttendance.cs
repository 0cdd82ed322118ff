namespace DataLinkSharedClasses
{
    public class LiveAttendance
    {
        //organizationId this record is associated with
        public string organizationID { get; set; }
        //id of the student who has attendance being recorded for
        public string studentID { get; set; }
        //source id of the section the attendance is being recorded in
        public string sectionID { get; set; }
        //date attendance record is being recorded fo
        public string date { get; set; }
        //category of this attendance record
        public string category { get; set; }
        //description of the attendance being recorded
        public string description { get; set; }
    }
}
