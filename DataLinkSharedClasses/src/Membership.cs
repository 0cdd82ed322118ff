/*
 * Ties a collection, identified by a SourcedGUID, to one Member. The constructor builds all four
 * object members. Because Member in turn adds a default role, a new membership already holds a
 * member with one role.
 */
using System.Collections.Generic;

namespace DataLinkSharedClasses
{
    public class Membership
    {
        public Membership()
        {
            this.collectionSourcedId = new SourcedGUID();
            this.member = new Member();
            this.sourcedId = new SourcedId();
            this.extensions = new List<Extensions>();
        }
        public SourcedId sourcedId { get; set; }
        public SourcedGUID collectionSourcedId { get; set; }
        public string membershipType { get; set; }
        public string dataSource { get; set; }
        public Member member { get; set; }
        public List<Extensions> extensions { get; set; }
    }
}
