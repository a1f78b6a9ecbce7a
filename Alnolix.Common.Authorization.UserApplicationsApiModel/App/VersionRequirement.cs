/*
 * Holds an optional lower and upper System.Version bound.
 */
using System;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel.App
{
    public class VersionRequirement
    {
        public Version Min { get; set; }

        public Version Max { get; set; }
    }
}
