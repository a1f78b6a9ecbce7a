/*
 * Launch settings for an application: handled file extensions, executable path, a profile-name
 * flag and version ranges keyed by add-on Guid. Every reference property starts null until
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace Alnolix.Authorization.UserApplicationsApiModel.App
{
    public class AppManifest
    {
        public IEnumerable<string> SupportedFileExtensions { get; set; } = null!;
        public IDictionary<Guid, VersionRequirement> AddonVersionRequirements { get; set; } = null!;
        public string ExePath { get; set; } = null!;

        public bool SupportsLowercaseProfileNameOption { get; set; }
    }
}
