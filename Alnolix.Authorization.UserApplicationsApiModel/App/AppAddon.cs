/*
 * Describes an add-on of a user application by bucket id, name and version.
 */
using System;

namespace Alnolix.Authorization.UserApplicationsApiModel.App
{
    public class AppAddon
    {
        public Guid BucketId { get; set; }
        public string Name { get; set; } = null!;
        public string Version { get; set; } = null!;
    }
}
