/*
 * Response returning a URL alongside the common ResponseBase fields.
 */
namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public class SignUrlResponse : ResponseBase
    {
        public string Url { get; set; } = null!;
    }
}
