/*
 * A name, type and value string triple held in extension lists.
 */
namespace DataLinkSharedClasses
{
    public class Extensions
    {
        public string name { get; set; }
        public string type { get; set; }
        public string value { get; set; }
    }
}
