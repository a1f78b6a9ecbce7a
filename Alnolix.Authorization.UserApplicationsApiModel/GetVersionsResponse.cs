/*
 * Lists available version strings and maps each channel to its current version. It is not
 * ISignable, so it carries no signature.
 */
using System.Collections.Generic;
using System.Linq;

namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public class GetVersionsResponse : ResponseBase
    {
        public IEnumerable<string> Versions { get; set; } = Enumerable.Empty<string>();
        public Dictionary<AppChannels, string> CurrentVersions { get; set; } =
            new Dictionary<AppChannels, string>();
    }
}
