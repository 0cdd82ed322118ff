/*
 * Holds the same two strings as SourcedGUID, declared in the opposite order.
 */
namespace DataLinkSharedClasses
{
    public class SourcedId
    {
        public string sourcedId { get; set; }
        public string refAgentInstanceId { get; set; }
    }
}
