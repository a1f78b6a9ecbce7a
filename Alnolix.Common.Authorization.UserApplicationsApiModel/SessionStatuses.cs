namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
    /// <summary>
    /// Ordinal Active is zero, so a default value reads as Active.
    /// </summary>
    public enum SessionStatuses
    {
        //
        // Summary:
        //     Session can be active only if user purchased an application and App.IsSessionRequired
        //     is true.
        Active,
        //
        // Summary:
        //     Session is inactive only in case when the user can use an application (trial or
        //     commercial) and App.IsSessionRequired is true.
        Inactive,
        //
        // Summary:
        //     Session is not required if App.IsSessionRequired is false.
        NotRequired
    }
}
