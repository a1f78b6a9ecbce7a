/*
 * Shared response fields: status, error and user messages, and a UTC timestamp; an unset Status
 * reads as OK, its zero value.
 */
using System;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
#pragma warning disable CA2227
    public class ResponseBase
    {
        public ResponseStatusCodes Status { get; set; }

        public string ErrorMessage { get; set; }

        public string UserMessage { get; set; }

        public DateTime UtcTime { get; set; }
    }
#pragma warning restore CA2227
}
