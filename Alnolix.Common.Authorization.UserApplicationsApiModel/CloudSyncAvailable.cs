/*
 * Three-state cloud sync answer; Available is the default zero value.
 */
namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
    public enum CloudSyncAvailable
    {
        Available,
        NotAvailable,
        Pending
    }
}
