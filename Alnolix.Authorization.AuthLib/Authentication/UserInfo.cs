/*
 * Holds the user's name, email and two IDs read from ID-token claims.
 */
namespace Alnolix.Authorization.AuthLib.Authentication
{
    public class UserInfo
    {
        public string FullName { get; set; }
        public string Email { get; set; }
        public string AlnolixId { get; set; }
        public string CompanyId { get; set; }
    }
}
