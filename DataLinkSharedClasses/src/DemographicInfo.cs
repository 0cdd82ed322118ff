/*
 * Four plain strings of personal demographic detail, all null until set.
 */
namespace DataLinkSharedClasses
{
    public class DemographicInfo
    {
        public string placeOfBirth { get; set; }
        public string maritalStatus { get; set; }
        public string ethnicity { get; set; }
        public string nationality { get; set; }
    }
}
