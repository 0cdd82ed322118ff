/*
 * User id, id type, password, encryption and authentication type, all held as plain strings with
 * no checks.
 */
namespace DataLinkSharedClasses
{
    public class UserID
    {
        public string userId { get; set; }
        public string userIdType { get; set; }
        public string password { get; set; }
        public string pwEncryption { get; set; }
        public string authenticationType { get; set; }
    }
}
