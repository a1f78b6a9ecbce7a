/*
 * Lists version strings and maps channels to current version strings; both collections start
 * empty, not null.
 */
using System.Collections.Generic;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
#pragma warning disable CA2227

    public class GetVersionsResponse : ResponseBase
    {
        public IEnumerable<string> Versions { get; set; } = [];

        public Dictionary<AppChannels, string> CurrentVersions { get; set; } = [];
    }
#pragma warning restore CA2227
}
