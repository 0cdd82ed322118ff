using System.Collections.Generic;

namespace DataLinkSharedClasses
{
    /// <summary>
    /// The OneRoster 1.1 JSON objects that OneRosterExecuter reads. A reference inside a record
    /// (a user's orgs, a class's school and course, an enrollment's user, class and school) is a
    /// GUIDRef of which only sourcedId is read, so it is typed as the object it points at.
    /// </summary>
    public class OneRosterDataObjects
    {
        /// <summary>
        /// One page of a collection endpoint: the list named after the collection is filled and
        /// the others stay null (students answer in "users", terms in "academicSessions").
        /// </summary>
        public class RootObject
        {
            public List<User> users { get; set; }
            public List<Org> orgs { get; set; }
            public List<Course> courses { get; set; }
            public List<Class> classes { get; set; }
            public List<Enrollment> enrollments { get; set; }
            public List<AcademicSession> academicSessions { get; set; }
        }

        public class User
        {
            public string sourcedId { get; set; }
            public string status { get; set; }
            public string username { get; set; }
            public string userId { get; set; }
            public string givenName { get; set; }
            public string familyName { get; set; }
            public string email { get; set; }
            public string phone { get; set; }
            public List<Org> orgs { get; set; }
        }

        public class Org
        {
            public string sourcedId { get; set; }
            public string identifier { get; set; }
        }

        public class Course
        {
            public string sourcedId { get; set; }
            public string status { get; set; }
            public string title { get; set; }
            public string courseCode { get; set; }
            public Org org { get; set; }
        }

        public class Class
        {
            public string sourcedId { get; set; }
            public string status { get; set; }
            public string location { get; set; }
            public Course course { get; set; }
            public Org school { get; set; }
        }

        public class Enrollment
        {
            public string status { get; set; }
            public string role { get; set; }
            public User user { get; set; }
            public Class @class { get; set; }
            public Org school { get; set; }
        }

        public class AcademicSession
        {
            public string sourcedId { get; set; }
        }
    }
}
