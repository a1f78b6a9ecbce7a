/*
 * Usage states of a user application; explicit values fix the number each state serializes as.
 */
namespace Alnolix.Authorization.UserApplicationsApiModel.App
{
    public enum AppStatuses
    {
        OK = 0,
        Expired = 1,
        NeedsRevalidation = 2,
        IsRevalidating = 3
    }
}
