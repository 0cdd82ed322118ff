/*
 * Holds an agent's id, domain and description as plain strings.
 */
namespace DataLinkSharedClasses
{
    public class Agents
    {
        public string agentId { get; set; }
        public string agentDomain { get; set; }
        public string description { get; set; }
    }
}
