/*
 * Groups demographic strings with an EventDate and a DemographicInfo. The constructor creates both
 * nested objects, so only the strings start null. Person stores one instance under key primary.
 */
namespace DataLinkSharedClasses
{
    public class Demographics
    {
        public Demographics()
        {
            this.eventDate = new EventDate();
            this.demographicInfo = new DemographicInfo();
        }
        public string _grade { get; set; }
        public string representation { get; set; }
        public EventDate eventDate { get; set; }
        public string gender { get; set; }
        public DemographicInfo demographicInfo { get; set; }
        
    }
}
