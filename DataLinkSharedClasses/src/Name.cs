/*
 * Stores one person's name as many overlapping string parts such as first, given, family and
 * surname. Nothing links or derives them, so setting one leaves the others null. Person keeps one
 * instance under key full.
 */
namespace DataLinkSharedClasses
{
    public class Name
    {
        public string first { get; set; }
        public string last { get; set; }
        public string middle { get; set; }
        public string formattedName { get; set; }
        public string family { get; set; }
        public string given { get; set; }
        public string initials { get; set; }
        public string maternal { get; set; }
        public string nickname { get; set; }
        public string particale { get; set; }
        public string partilineal { get; set; }
        public string prefix { get; set; }
        public string suffix { get; set; }
        public string surname { get; set; }
    }
}
