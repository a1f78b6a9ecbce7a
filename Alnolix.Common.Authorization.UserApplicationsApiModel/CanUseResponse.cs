using System;

using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
#pragma warning disable CA2227

    /// <summary>
    /// Response to a can-use check; signed, so any property changed after signing makes
    /// HasValidSignature fail.
    /// </summary>
    public class CanUseResponse : ResponseBase, ISignable
    {
        //
        // Summary:
        //     True if the user can use this app, false otherwise.
        public bool CanUseApplication { get; set; }
        //
        // Summary:
        //     Whether the user can use cloud sync.
        public CloudSyncAvailable CanUseCloudSync { get; set; }
        /// <summary>
        /// Keyed by add-on id; an add-on missing from the map has no entry rather than false, so
        /// callers must handle absent keys.
        /// </summary>
        public Dictionary<Guid, bool> CanUseAddon { get; set; } = [];

        //
        // Summary:
        //     A timestamp of expiration date.
        public DateTimeOffset? CanUseUntil { get; set; }
        //
        // Summary:
        //     The client can use this field to validate the response was sent by the server.
        //     To generate the signature on the client use <see cref="M:ISignableExtensions.Sign(Alnolix.Common.Authorization.UserApplicationsApiModel.ISignable,System.Security.Cryptography.RSA)" />.
        //     To check the signature use <see cref="M:ISignableExtensions.HasValidSignature(Alnolix.Common.Authorization.UserApplicationsApiModel.ISignable,System.Security.Cryptography.RSA,System.String@)" />.
        public string Signature { get; set; }
    }
#pragma warning restore CA2227
}
