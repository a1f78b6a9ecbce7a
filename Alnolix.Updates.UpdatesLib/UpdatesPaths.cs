using System;
using System.IO;

namespace Alnolix.Updates.UpdatesLib
{
    /// <summary>
    /// The folders the launcher and the Updater share, in Alnolix\Updates under the user's local
    /// application data. They are worked out anew on each use.
    /// </summary>
    public static class UpdatesPaths
    {
        private static string Root => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alnolix", "Updates");

        /// <summary>
        /// The downloaded update waiting to be installed: its zip and manifest.json.
        /// </summary>
        public static string Pending => Path.Combine(Root, "Pending");

        /// <summary>
        /// The program as it was before the last update, as a package the Updater can restore.
        /// </summary>
        public static string Backup => Path.Combine(Root, "Backup");

        /// <summary>
        /// The Updater's logs.
        /// </summary>
        public static string Logs => Path.Combine(Root, "Logs");
    }
}
