/*
 * Lets ISignableExtensions read, clear and restore a Signature string on any response.
 */
namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
    public interface ISignable
    {
        //
        // Summary:
        //     Security
        string Signature { get; set; }
    }
}
