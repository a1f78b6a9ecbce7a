using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Alnolix.Updates.UpdatesLib
{
    /// <summary>
    /// Describes one update package. It is stored as JSON beside the package zip: in Pending and Backup
    /// as manifest.json, on the updates server as &lt;channel&gt;.json. Versions are written as
    /// strings with all four parts, e.g. "1.2.0.0".
    /// </summary>
    public class UpdatePackageManifest
    {
        [JsonConverter(typeof(VersionConverter))]
        public Version Version { get; set; }

        /// <summary>
        /// File name of the package zip, in the same folder as the manifest.
        /// </summary>
        public string ZipFile { get; set; }

        /// <summary>
        /// Path of the program to start, relative to the root of the zip.
        /// </summary>
        public string Executable { get; set; }

        /// <summary>
        /// The .NET runtime the package needs, or null when it needs no particular one.
        /// </summary>
        [JsonConverter(typeof(VersionConverter))]
        public Version MinimumRuntimeVersion { get; set; }
    }
}
