/*
 * Returns a Url string alongside the shared ResponseBase status and message fields.
 */
namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
#pragma warning disable CA2227
    public class SignUrlResponse
        : ResponseBase
    {
        public string Url { get; set; }
    }
#pragma warning restore CA2227
}
