/*
 * Short and long description strings plus a FullDescription, which the constructor creates so it
 * starts non-null.
 */
namespace DataLinkSharedClasses
{
    public class Description
    {
        public Description()
        {
           this.fullDescription = new FullDescription();
        }
        public string shortDescription { get; set; }
        public string longDescription { get; set; }
        public FullDescription fullDescription { get; set; }
    }
}
