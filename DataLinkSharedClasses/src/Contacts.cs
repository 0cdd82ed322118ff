/*
 * Bag of contact strings for a person: telephone, fax, mobile, pager, email, web, instant and sms
 * entries. Each variant sits in its own independent property with no defaults, so unset entries
 * stay null. Person builds one empty instance in its constructor and exposes it through its
 * contacts property.
 */
namespace DataLinkSharedClasses
{
    public class Contacts
    {
        /// <summary>
        /// The plain telephone, facsimile and mobile entries sit beside their home and work
        /// variants; nothing copies a value between them.
        /// </summary>
        public string telephone { get; set; }
        public string telephoneHome { get; set; }
        public string telephoneWork { get; set; }
        public string telephonePrimary { get; set; }
        public string telephoneSecondary { get; set; }
        public string telephoneHomePrimary { get; set; }
        public string telephoneHomeSecondary { get; set; }
        public string telephoneWorkPrimary { get; set; }
        public string telephoneWorkSecondary { get; set; }
        public string facsimile { get; set; }
        public string facsimileHome { get; set; }
        public string facsimileWork { get; set; }
        public string mobile { get; set; }
        public string mobileHome { get; set; }
        public string mobileWork { get; set; }
        public string mobileHomePrimary { get; set; }
        public string mobileWorkPrimary { get; set; }
        public string mobileHomeSecondary { get; set; }
        public string mobileWorkSecondary { get; set; }
        public string pager { get; set; }
        /// <summary>
        /// Email has no plain entry, only primary and secondary slots split by home, work, personal
        /// and school.
        /// </summary>
        public string emailPrimary { get; set; }
        public string emailHomePrimary { get; set; }
        public string emailWorkPrimary { get; set; }
        public string emailSecondary { get; set; }
        public string emailHomeSecondary { get; set; }
        public string emailWorkSecondary { get; set; }
        public string emailPersonalPrimary { get; set; }
        public string emailPersonalSecondary { get; set; }
        public string emailSchoolPrimary { get; set; }
        public string emailSchoolSecondary { get; set; }
        public string web { get; set; }
        public string instant { get; set; }
        public string sms { get; set; }
    }
}
