namespace DataLinkSharedClasses
{
    /// <summary>
    /// one student's grade for one section and scoring period
    /// </summary>
    public class LiveGrades
    {
        //id of the organization the information is coming from
        public string organizationID { get; set; }
        //id of the student contained with the record
        public string studentID { get; set; }
        //source id of the section
        public string sectionID { get; set; }
        //source id of the scoring period the grade was for
        public string termid { get; set; }
        //overallGrade for the student
        public string overallGrade { get; set; }
        /// <summary>
        /// percent is kept as a string, so nothing here enforces a numeric range
        /// </summary>
        public string percent { get; set; }
    }
}
