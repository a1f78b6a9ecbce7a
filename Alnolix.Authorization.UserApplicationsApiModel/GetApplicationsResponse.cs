/*
 * Lists the user's applications and buckets of files. The signature covers both lists and the
 * ResponseBase fields, so neither may change after signing.
 */
using Alnolix.Authorization.UserApplicationsApiModel.App;
using System.Collections.Generic;
using System.Linq;

namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public class GetApplicationsResponse : ResponseBase, ISignable
    {
        public IEnumerable<UserApplication> Applications { get; set; } = Enumerable.Empty<UserApplication>();
        public IEnumerable<Bucket> Buckets { get; set; } = Enumerable.Empty<Bucket>();
        public string Signature { get; set; }
    }
}
