/*
 * Organisation name, unit, type and id strings, with no logic.
 */
namespace DataLinkSharedClasses
{
    public class Org
    {
        public string orgName { get; set; }
        public string orgUnit { get; set; }
        public string type { get; set; }
        public string id { get; set; }
    }
}
