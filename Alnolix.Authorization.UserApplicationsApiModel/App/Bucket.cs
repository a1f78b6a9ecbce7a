/*
 * A versioned set of files, typed as application or add-on; Files starts empty rather than null,
 * while Version starts null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnolix.Authorization.UserApplicationsApiModel.App
{
    public class Bucket
    {
        public Guid Id { get; set; }

        public string Version { get; set; } = null!;

        public BucketTypes Type { get; set; }

        public IEnumerable<AppFile> Files { get; set; } = Enumerable.Empty<AppFile>();
    }
}
