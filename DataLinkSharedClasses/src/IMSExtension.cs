/*
 * Two vocabulary strings plus one ExtensionField, which the constructor creates so a new extension
 * starts with a field to fill.
 */
namespace DataLinkSharedClasses
{
    public class IMSExtension
    {
        public IMSExtension()
        {
            this.extensionField = new ExtensionField();
        }
        public string extensionNameVocabulary { get; set; }
        public string extensionTypeVocabulary { get; set; }
        public ExtensionField extensionField { get; set; }
    }
}
