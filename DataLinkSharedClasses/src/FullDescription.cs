/*
 * Media mode, content reference type and MIME type strings, null until set.
 */
namespace DataLinkSharedClasses
{
    public class FullDescription
    {
        public string mediaMode { get; set; }
        public string contentRefType { get; set; }
        public string mimeType { get; set; }
    }
}
