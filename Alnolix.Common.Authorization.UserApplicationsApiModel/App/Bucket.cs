/*
 * Groups AppFile entries into a Guid-identified, versioned bucket tagged Application or Addon;
 * Files starts empty, not null, when nothing assigns it.
 */
using System;
using System.Collections.Generic;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel.App
{
    public enum BucketTypes
    {
        Application,
        Addon
    }

#pragma warning disable CA2227
    public class Bucket
    {
        public Guid Id { get; set; }

        public string Version { get; set; }

        public IEnumerable<AppFile> Files { get; set; } = [];

        public BucketTypes Type { get; set; }
    }
#pragma warning restore CA2227
}
