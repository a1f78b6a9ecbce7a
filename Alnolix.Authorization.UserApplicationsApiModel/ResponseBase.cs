/*
 * Common fields of the response types: status code, error text, user message and a UTC time.
 * Signed responses include all of these in their signature.
 */
using System;

namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public class ResponseBase
    {
        public ResponseStatusCodes Status { get; set; }
        public string ErrorMessage { get; set; }
        public string UserMessage { get; set; }
        public DateTime UtcTime { get; set; }
    }
}
