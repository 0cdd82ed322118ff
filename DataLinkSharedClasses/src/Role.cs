/*
 * Holds a role's institution roles by key, an Enrollment and a UserID. The constructor creates all
 * three and leaves the institutionRole dictionary empty.
 */
using System.Collections.Generic;

namespace DataLinkSharedClasses
{
    public class Role
    {
        public Role()
        {
            this.institutionRole = new Dictionary<string, InstitutionRole>();
            this.enrollment = new Enrollment();
            this.userId = new UserID();
        }
        public Dictionary<string, InstitutionRole> institutionRole { get; set; }
        public Enrollment enrollment { get; set; }
        public UserID userId { get; set; }
    }
}
