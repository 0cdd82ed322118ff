/*
 * One name, type and value triple, all kept as strings.
 */
namespace DataLinkSharedClasses
{
    public class ExtensionField
    {
        public string fieldName { get; set; }
        public string fieldType { get; set; }
        public string fieldValue { get; set; }
    }
}
