/*
 * Outcome of a request; 0 is OK, so an unset status reads as OK.
 */
namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public enum ResponseStatusCodes
    {
        OK = 0,
        Error = 1
    }
}
