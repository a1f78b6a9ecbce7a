using System;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
#pragma warning disable CA2227
    /// <summary>
    /// Result of a hardware id update, with revalidation end time.
    /// </summary>
    public class UpdateHardwareIdResponse : ResponseBase
    {
        //
        // Summary:
        //     A timestamp of a session revalidation.
        public DateTimeOffset? IsRevalidatingUntil { get; set; }
    }
#pragma warning restore CA2227
}
