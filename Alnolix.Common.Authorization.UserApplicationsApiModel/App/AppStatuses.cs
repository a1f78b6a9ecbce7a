namespace Alnolix.Common.Authorization.UserApplicationsApiModel.App
{
    /// <summary>
    /// License state of an application for this user.
    /// </summary>
    public enum AppStatuses
    {
        //
        // Summary:
        //     User can use the app.
        OK,
        //
        // Summary:
        //     User can't use this app anymore.
        Expired,
        //
        // Summary:
        //     A valid session not found and server requires user to authenticate.
        NeedsRevalidation,
        //
        // Summary:
        //     Revalidation is in progress
        IsRevalidating
    }
}
