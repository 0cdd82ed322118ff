/*
 * Holds one flag, primaryRoleType, which defaults to false.
 */
namespace DataLinkSharedClasses
{
    public class InstitutionRole
    {
        public bool primaryRoleType { get; set; }
    }
}
