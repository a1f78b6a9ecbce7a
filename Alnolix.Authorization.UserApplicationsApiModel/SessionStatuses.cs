/*
 * Session states; the zero value Active is what an unset field reads as.
 */
namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public enum SessionStatuses
    {
        Active = 0,
        Inactive = 1,
        NotRequired = 2
    }
}
