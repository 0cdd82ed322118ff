/*
 * Plain data holder for one postal address. Every member is a string auto-property with no logic,
 * defaults or validation, so each stays null until set. Person creates one empty instance for each
 * address type key in its addresses dictionary.
 */
namespace DataLinkSharedClasses
{
    public class Addresses
    {
        public string postcode { get; set; }
        public string statePr { get; set; }
        public string city { get; set; }
        /// <summary>
        /// The four numbered lines are independent strings; nothing ties them to the split street,
        /// apartment or PO box fields below.
        /// </summary>
        public string nonfieldedStreetAddress1 { get; set; }
        public string nonfieldedStreetAddress2 { get; set; }
        public string nonfieldedStreetAddress3 { get; set; }
        public string nonfieldedStreetAddress4 { get; set; }
        public string streetNumber { get; set; }
        public string streetPrefix { get; set; }
        public string streetName { get; set; }
        public string streetType { get; set; }
        public string streetSuffix { get; set; }
        public string apartmentType { get; set; }
        public string apartmentNumber { get; set; }
        public string apartmentNumberPrefix { get; set; }
        public string apartmentNumberSuffix { get; set; }
        public string locality { get; set; }
        public string region { get; set; }
        public string country { get; set; }
        public string timezone { get; set; }
        public string geo { get; set; }
        public string poBox { get; set; }
    }
}
