/*
 * Links a person's SourcedGUID to a list of roles. The constructor adds one default MemberRole, so
 * role[0] exists on a new member.
 */
using System.Collections.Generic;

namespace DataLinkSharedClasses
{
    public class Member
    {
        public Member()
        {
            this.personSourcedId = new SourcedGUID();
            this.role = new List<MemberRole>();
            this.role.Add(new MemberRole());
        }
        public SourcedGUID personSourcedId { get; set; }
        public List<MemberRole> role { get; set; }
    }
}
