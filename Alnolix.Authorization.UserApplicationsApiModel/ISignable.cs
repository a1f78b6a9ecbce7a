/*
 * A message holding its own Base64 RSA signature, which ISignableExtensions writes and checks.
 */
namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public interface ISignable
    {
        string? Signature { get; set; }
    }
}
