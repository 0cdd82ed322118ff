/*
 * Group data held in public fields rather than properties. The constructor creates timeFrame, org,
 * sourcedId and extensions, while the string fields start null.
 */
namespace DataLinkSharedClasses
{
    using System.Collections.Generic;
    
    public class Group
    {
        public string groupType;
	    public string email;
	    public string url;
	    /// <summary>
	    /// Unlike CourseSection, a group holds a single TimeFrame, not a list.
	    /// </summary>
	    public TimeFrame timeFrame;
	    public string relationship;
	    public string description;
	    public Org org;
	    public SourcedId sourcedId;
	    public string dataSource;
	    public List<Extensions> extensions;

        public Group()
        {
            this.timeFrame = new TimeFrame();
            this.org = new Org();
            this.sourcedId = new SourcedId();
            this.extensions = new List<Extensions>();
        }


    }
}
