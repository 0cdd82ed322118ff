/*
 * Holds a course template's identifiers, strings and org. The constructor creates sourcedId, org
 * and extensions, but listofTopics and listofPrerequisites stay null until assigned, so callers
 * must create those lists before adding items.
 */
using System.Collections.Generic;

namespace DataLinkSharedClasses
{
    public class CourseTemplate
    {
        public CourseTemplate()
        {
            this.sourcedId = new SourcedId();
            this.extensions = new List<Extensions>();
            this.org = new Org();
        }
        public SourcedId sourcedId { get; set; }
        public string status { get; set; }
        public string label { get; set; }
        public string title { get; set; }
        public string defaultCredits { get; set; }
        public string courseNumber { get; set; }
        public Org org { get; set; }
        public List<string> listofTopics { get; set; }
        public List<string> listofPrerequisites {get;set;}
        public List<Extensions> extensions { get; set; }
    }
}
