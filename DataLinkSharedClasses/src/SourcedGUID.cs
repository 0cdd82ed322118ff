/*
 * Pairs a sourcedId string with a refAgentInstanceId string.
 */
namespace DataLinkSharedClasses
{
    public class SourcedGUID
    {
        public string refAgentInstanceId { get; set; }
        public string sourcedId { get; set; }
    }
}
