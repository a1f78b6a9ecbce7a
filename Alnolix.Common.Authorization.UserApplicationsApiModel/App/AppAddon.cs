/*
 * Data holder naming an add-on by bucket Guid, name and version string.
 */
using System;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel.App
{
    public class AppAddon
    {
        public Guid BucketId { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }
    }
}
