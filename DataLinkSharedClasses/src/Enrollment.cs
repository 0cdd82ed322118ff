/*
 * Four academic strings (degree, major, minor and title), held by a Role.
 */
namespace DataLinkSharedClasses
{
    public class Enrollment
    {
        public string academicDegree { get; set; }
        public string academicMajor { get; set; }
        public string academicMinor { get; set; }
        public string academicTitle { get; set; }
    }
}
