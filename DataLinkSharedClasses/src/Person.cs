/*
 * Gathers everything held about one person: identifiers, names, addresses, contacts, demographics,
 * agents, roles and extensions. The constructor prefills the dictionaries so common keys can be
 * written without checks. names has key full, addresses has one empty entry per listed type, and
 * demographics has key primary; agents and roles start empty.
 */
using System.Collections.Generic;

namespace DataLinkSharedClasses
{
    public class Person
    {
        public Person()
        {
            // Fifteen keys: seven primary types and eight secondary ones, with billing present
            // only in the secondary set.
            List<string> addressTypes = new List<string>() { "campusPrimary", "homePrimary", "mailingPrimary", "permanentPrimary", "privatePrimary", "temporaryPrimary", "workPrimary", "billingSecondary", "campusSecondary", "homeSecondary", "mailingSecondary", "permanentSecondary", "privateSecondary", "temporarySecondary", "workSecondary"};
            this.sourcedId = new SourcedId();
            this.names = new Dictionary<string, Name>();
            this.names["full"] = new Name();
            this.addresses = new Dictionary<string, Addresses>();
            foreach(string type in addressTypes)
            {
                this.addresses[type] = new Addresses();
            }
            this.contacts = new Contacts();
            this.demographics = new Dictionary<string, Demographics>();
            this.demographics["primary"] = new Demographics();
            this.agents = new Dictionary<string, Agents>();
            this.roles = new Dictionary<string, Role>();

            this.extensions = new List<Extensions>();
        }

        public SourcedId sourcedId { get; set; }
        public Dictionary<string, Name> names { get; set; }
        public Dictionary<string, Addresses> addresses { get; set; }
        public Contacts contacts { get; set; }
        public Dictionary<string, Demographics> demographics { get; set; }
        public Dictionary<string, Agents> agents { get; set; }
        public Dictionary<string, Role> roles { get; set; }
        public List<Extensions> extensions { get; set; }

    }
}
