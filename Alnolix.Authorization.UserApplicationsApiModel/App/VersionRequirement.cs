/*
 * Minimum and maximum as System.Version, so bounds are purely numeric with no suffix; both start
 * null.
 */
using System;

namespace Alnolix.Authorization.UserApplicationsApiModel.App
{
    public class VersionRequirement
    {
        public Version Min { get; set; } = null!;
        public Version Max { get; set; } = null!;
    }
}
