/*
 * Carries a single Url string as the request payload.
 */
namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
    public class SignUrlRequest
    {
        public string Url { get; set; }
    }
}
