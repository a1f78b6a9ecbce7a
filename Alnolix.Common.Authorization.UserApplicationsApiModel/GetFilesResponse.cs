using System.Collections.Generic;
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
#pragma warning disable CA2227

    /// <summary>
    /// Signed list of buckets with their files, without application data.
    /// </summary>
    public class GetFilesResponse : ResponseBase, ISignable
    {
        public IEnumerable<Bucket> Buckets { get; set; } = [];


        //
        // Summary:
        //     The client can use this field to validate the response was sent by the server.
        //     To generate the signature on the client use <see cref="M:ISignableExtensions.Sign(Alnolix.Common.Authorization.UserApplicationsApiModel.ISignable,System.Security.Cryptography.RSA)" />.
        //     To check the signature use <see cref="M:ISignableExtensions.HasValidSignature(Alnolix.Common.Authorization.UserApplicationsApiModel.ISignable,System.Security.Cryptography.RSA,System.String@)" />.
        public string Signature { get; set; }
    }
#pragma warning restore CA2227
}
