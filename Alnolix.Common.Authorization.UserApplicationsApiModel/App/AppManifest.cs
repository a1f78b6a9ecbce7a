/*
 * Carries per-application settings: supported file extensions, an executable path, a
 * lowercase-profile-name flag, and version ranges keyed by Guid.
 */
using System;
using System.Collections.Generic;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel.App
{
    public class AppManifest
    {
        public IEnumerable<string> SupportedFileExtensions { get; set; }

        public IDictionary<Guid, VersionRequirement> AddonVersionRequirements { get; set; }

        public string ExePath { get; set; }

        public bool SupportsLowercaseProfileNameOption { get; set; }
    }
}
