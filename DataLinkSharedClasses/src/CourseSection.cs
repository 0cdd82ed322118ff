/*
 * Describes a course section with identifiers, descriptive strings, student counts and nested
 * objects. The constructor gives every object-typed member a fresh instance, so a newly built
 * section has no null object members. Only the string members start null, and the two counts start
 * at zero.
 */
using System.Collections.Generic;

namespace DataLinkSharedClasses
{
    public class CourseSection
    {
        public CourseSection()
        {
            this.sourcedId = new SourcedGUID();
            this.catalogDescription = new Description();
            this.org = new Org();
            this.timeFrame = new List<TimeFrame>();
            // The list already holds one empty entry, so callers can write to timeFrame[0]
            // straight away; calling Add instead creates a second entry.
            this.timeFrame.Add(new TimeFrame());
            this.recordInfo = new MetaData();
            this.extension = new IMSExtension();
            this.extensions = new List<Extensions>();
        }
        public SourcedGUID sourcedId { get; set; }
        public string label { get; set; }
        public string title { get; set; }
        public string parentOfferingID { get; set; }
        public Description catalogDescription { get; set; }
        public string status { get; set; }
        public string defaultCredits { get; set; }
        public string category { get; set; }
        public int maxNumberOfStudents { get; set; }
        public int numberOfStudents { get; set; }
        public string academicSession { get; set; }
        public Org org { get; set; }
        public List<TimeFrame> timeFrame { get; set; }
        public string location { get; set; }
        public string notes { get; set; }
        public string meeting { get; set; }
        public string dataSource { get; set; }
        public MetaData recordInfo { get; set; }
        public IMSExtension extension { get; set; }
        public List<Extensions> extensions { get; set; }
    }
}
