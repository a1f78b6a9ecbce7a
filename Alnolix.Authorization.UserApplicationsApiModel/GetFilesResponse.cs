/*
 * Returns buckets of files alone. The signature covers them and the ResponseBase fields, so any
 * edit after signing fails verification.
 */
using Alnolix.Authorization.UserApplicationsApiModel.App;
using System.Collections.Generic;
using System.Linq;

namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public class GetFilesResponse : ResponseBase, ISignable
    {
        public IEnumerable<Bucket> Buckets { get; set; } = Enumerable.Empty<Bucket>();
        public string Signature { get; set; }
    }
}
