/*
 * Two vocabulary strings and one ExtensionField, created by the constructor; CourseSection and
 * MemberRole use it as recordInfo.
 */
namespace DataLinkSharedClasses
{
    public class MetaData
    {
        public MetaData()
        {
            this.metadataField = new ExtensionField();
        }
        public string metadataNameVocabulary { get; set; }
        public string metadataTypeVocabulary { get; set; }
        public ExtensionField metadataField { get; set; }
    }
}
