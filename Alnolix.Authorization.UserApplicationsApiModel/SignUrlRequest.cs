/*
 * Request carrying one URL; Url starts null until assigned.
 */
namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public class SignUrlRequest
    {
        public string Url { get; set; } = null!;
    }
}
