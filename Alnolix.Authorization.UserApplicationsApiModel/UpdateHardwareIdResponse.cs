using System;

namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public class UpdateHardwareIdResponse : ResponseBase
    {
        /// <summary>
        /// Nullable; null means the response carries no revalidation end time.
        /// </summary>
        public DateTimeOffset? IsRevalidatingUntil { get; set; }
    }
}
