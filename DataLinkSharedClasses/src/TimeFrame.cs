/*
 * Begin, end and adminperiod strings plus a restrict flag that defaults to false.
 */
namespace DataLinkSharedClasses
{
    public class TimeFrame
    {
        public string begin { get; set; }
        public string end { get; set; }
        public bool restrict { get; set; }
        public string adminperiod { get; set; }
    }
}
