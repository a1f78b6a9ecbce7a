using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel.App
{
#pragma warning disable CA2227
    /// <summary>
    /// Application the user is licensed for, with license and session timing and its add-ons.
    /// </summary>
    public class UserApplication
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Identifies the bucket in the response's Buckets that holds this application's files.
        /// </summary>
        public Guid BucketId { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        //
        // Summary:
        //     Timestamp of license expiration.
        public DateTimeOffset? CanUseUntil { get; set; }

        //
        // Summary:
        //     Timestamp of session revalidation process expiration.
        public DateTimeOffset? IsRevalidatingUntil { get; set; }

        //
        // Summary:
        //     It's False if the user need to be connnected only once to receive licenses and
        //     then can use the app completely offiline.
        public bool IsSessionRequired { get; set; }

        /// <summary>
        /// NeedsRevalidation and IsRevalidating pair with IsRevalidatingUntil; Expired pairs with
        /// CanUseUntil.
        /// </summary>
        public AppStatuses Status { get; set; }

        public AppFile Icon { get; set; }

        //
        // Summary:
        //     Empty if user from non-restricted country.
        public string CountryCode { get; set; }

        public IEnumerable<AppAddon> Addons { get; set; } = [];

        // Obsolete properties are moved to App.AppManifest
        [Obsolete]
        public IEnumerable<string> SupportedFileExtensions { get; set; } = [];

        /// <summary>
        /// Kept for older clients; new data belongs in Manifest.
        /// </summary>
        [Obsolete]
        public string ExePath { get; set; }

        /// <summary>
        /// May be null when the server sends none, since it has no default.
        /// </summary>
        public AppManifest Manifest { get; set; }
    }
#pragma warning restore CA2227
}
