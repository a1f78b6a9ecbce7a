/*
 * A user's entitlement to one application: identity, bucket and version, an optional manifest and
 * icon, a usage status with expiry times, and its add-ons.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnolix.Authorization.UserApplicationsApiModel.App
{
    public class UserApplication
    {
        public Guid Id { get; set; }
        public Guid BucketId { get; set; }
        public string Name { get; set; } = null!;
        public string Version { get; set; } = null!;

        /// <summary>
        /// Null when absent, so check it before reading ExePath or extensions from it.
        /// </summary>
        public AppManifest? Manifest { get; set; }

        public AppFile? Icon { get; set; }
        public AppStatuses Status { get; set; }
        public DateTimeOffset? CanUseUntil { get; set; }

        public DateTimeOffset? IsRevalidatingUntil { get; set; }

        public bool IsSessionRequired { get; set; }

        public string CountryCode { get; set; } = null!;

        /// <summary>
        /// Obsolete; AppManifest carries its own ExePath. Unlike the other strings, this one has no
        /// initializer.
        /// </summary>
        [Obsolete]
        public string ExePath { get; set; }

        [Obsolete]
        public IEnumerable<string> SupportedFileExtensions { get; set; } = Enumerable.Empty<string>();

        public IEnumerable<AppAddon> Addons { get; set; } = Enumerable.Empty<AppAddon>();
    }
}
