/*
 * Records named event dates such as birth, enrolment, expiry and graduation, each as a raw string.
 * Nothing here parses or checks them, so any text format is accepted and the dates are never
 * compared or ordered.
 */
namespace DataLinkSharedClasses
{
    public class EventDate
    {
        public string birth { get; set; }
        public string award { get; set; }
        public string create { get; set; }
        public string death { get; set; }
        public string deleted { get; set; }
        public string effective { get; set; }
        public string enroll { get; set; }
        public string expiry { get; set; }
        public string finish { get; set; }
        public string join { get; set; }
        public string publish { get; set; }
        public string renewal { get; set; }
        public string start { get; set; }
        public string update { get; set; }
        public string graduate { get; set; }
        public string expel { get; set; }
        public string withdraw { get; set; }
        public string military { get; set; }
    }
}
