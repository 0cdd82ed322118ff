/*
 * Describes one role a member holds. The constructor creates timeFrame, recordInfo and extension,
 * so they start non-null. The strings start null, and creditHours is an int, so an unset value
 * reads as zero.
 */
namespace DataLinkSharedClasses
{
    public class MemberRole
    {
        public MemberRole()
        {
            this.timeFrame = new TimeFrame();
            this.recordInfo = new MetaData();
            this.extension = new IMSExtension();
        }
        public string roleType { get; set; }
        public string subRole { get; set; }
        public TimeFrame timeFrame { get; set; }
        public string status { get; set; }
        public string dateTime { get; set; }
        public int creditHours { get; set; }
        public string dataSource { get; set; }
        public MetaData recordInfo { get; set; }
        public IMSExtension extension { get; set; }
    }
}
