namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
    /// <summary>
    /// Ordinal OK is zero, the default for an unset status.
    /// </summary>
    public enum ResponseStatusCodes
    {
        //
        // Summary:
        //     Status code OK.
        OK,
        //
        // Summary:
        //     There were errors and response isn't valid.
        Error
    }
}
