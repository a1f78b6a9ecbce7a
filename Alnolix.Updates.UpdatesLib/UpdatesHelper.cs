using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Alnolix.Updates.UpdatesLib
{
    /// <summary>
    /// Checks for, downloads, prepares and installs packages of the launcher.
    /// The updates server is a folder at the updates URL holding one manifest per channel, named after
    /// the channel (Normal.json, TechnicalSupport.json, Beta.json), beside the zips those manifests name.
    /// Locally a package is a folder holding manifest.json and the zip it names (UpdatesPaths.Pending,
    /// UpdatesPaths.Backup). The installed program is the folder the launcher and the Updater run from,
    /// unless a caller names another.
    /// </summary>
    public static class UpdatesHelper
    {
        private const string ManifestFileName = "manifest.json";
        private const string BackupZipFile = "backup.zip";
        private const string UpdaterExecutable = "Alnolix.Updates.Updater.exe";

        /// <summary>
        /// The manifest of the package the channel currently offers.
        /// </summary>
        public static async Task<UpdatePackageManifest> DownloadCurrentManifest(string updatesUrl, UpdateChannels channel, CancellationToken cancelToken, HttpClient httpClient)
        {
            using var response = await httpClient.GetAsync(GetFileUrl(updatesUrl, channel + ".json"), cancelToken);
            response.EnsureSuccessStatusCode();
            var manifest = JsonConvert.DeserializeObject<UpdatePackageManifest>(await response.Content.ReadAsStringAsync(cancelToken));
            if (manifest?.Version == null || string.IsNullOrEmpty(manifest.Executable) || string.IsNullOrEmpty(manifest.ZipFile) || Path.GetFileName(manifest.ZipFile) != manifest.ZipFile)
                throw new UpdatesException($"invalid manifest for channel {channel}");
            return manifest;
        }

        /// <summary>
        /// Downloads the manifest's zip into UpdatesPaths.Pending and returns its path. It becomes a
        /// pending update only through CreatePendingUpdate.
        /// </summary>
        public static async Task<string> DownloadPackageZip(UpdatePackageManifest manifest, string updatesUrl, CancellationToken cancelToken, HttpClient httpClient)
        {
            using var response = await httpClient.GetAsync(GetFileUrl(updatesUrl, manifest.ZipFile), HttpCompletionOption.ResponseHeadersRead, cancelToken);
            response.EnsureSuccessStatusCode();
            Directory.CreateDirectory(UpdatesPaths.Pending);
            var zipPath = Path.Combine(UpdatesPaths.Pending, manifest.ZipFile);
            using (var file = File.Create(zipPath))
                await response.Content.CopyToAsync(file, cancelToken);
            return zipPath;
        }

        /// <summary>
        /// Makes the zip that DownloadPackageZip wrote into UpdatesPaths.Pending the pending update by
        /// saving the manifest beside it. A package that fails validation is removed again and reported
        /// with an UpdatesException.
        /// </summary>
        public static Task CreatePendingUpdate(UpdatePackageManifest manifest, string zipFile) => Task.Run(() =>
        {
            if (!ValidatePackage(manifest, UpdatesPaths.Pending, out var error))
            {
                PrepareUpdatesDir();
                throw new UpdatesException("package validation failed: " + error);
            }
            SaveManifest(manifest, UpdatesPaths.Pending);
        });

        /// <summary>
        /// Empties UpdatesPaths.Pending, which removes any pending update.
        /// </summary>
        public static void PrepareUpdatesDir()
        {
            if (Directory.Exists(UpdatesPaths.Pending))
                Directory.Delete(UpdatesPaths.Pending, true);
            Directory.CreateDirectory(UpdatesPaths.Pending);
        }

        /// <summary>
        /// The manifest of the package in the folder, or null when the folder holds none.
        /// </summary>
        public static UpdatePackageManifest LoadPackageManifestFromFolder(string folder)
        {
            var path = Path.Combine(folder, ManifestFileName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<UpdatePackageManifest>(File.ReadAllText(path)) : null;
        }

        /// <summary>
        /// True when the folder holds the manifest's zip, the zip opens and it contains the Executable;
        /// otherwise false with the reason.
        /// </summary>
        public static bool ValidatePackage(UpdatePackageManifest manifest, string folder, out string error)
        {
            var zipPath = Path.Combine(folder, manifest.ZipFile);
            error = null;
            if (!File.Exists(zipPath))
                error = "zip file not found: " + zipPath;
            else
            {
                try
                {
                    using var zip = ZipFile.OpenRead(zipPath);
                    if (zip.GetEntry(manifest.Executable.Replace('\\', '/')) == null)
                        error = $"{manifest.Executable} is not in {manifest.ZipFile}";
                }
                catch (InvalidDataException ex)
                {
                    error = $"{manifest.ZipFile} is damaged: {ex.Message}";
                }
            }
            return error == null;
        }

        /// <summary>
        /// Starts the Updater, which is installed with the program (installDir, by default the folder of
        /// the running program), on the pending update and ends this process. False with no error when
        /// no update is pending; false with the error when the pending package is invalid or the Updater
        /// cannot be started.
        /// </summary>
        public static bool TryInstallPendingUpdate(out Exception error, string installDir)
        {
            error = null;
            try
            {
                var manifest = LoadPackageManifestFromFolder(UpdatesPaths.Pending);
                if (manifest == null)
                    return false;
                if (!ValidatePackage(manifest, UpdatesPaths.Pending, out var reason))
                    throw new UpdatesException("package validation failed: " + reason);
                StartProgram(installDir ?? AppContext.BaseDirectory, UpdaterExecutable);
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
            Environment.Exit(0);
            return true;
        }

        /// <summary>
        /// Installs the zip over the program in installDir (by default the folder of the running
        /// program), starts its executable and ends this process. The program as it was is first saved
        /// into UpdatesPaths.Backup, unless the zip is that backup. Its files are moved aside rather than
        /// overwritten, since files of a running program can be renamed but not replaced; when anything
        /// fails they are put back, and the result is false with the error.
        /// </summary>
        public static bool TryRunUpdateCmdAndExit(string zipPath, out Exception error, string executable, string installDir)
        {
            error = null;
            installDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir ?? AppContext.BaseDirectory));
            var previous = installDir + ".previous";
            string[] installed = null;
            var moving = false;
            try
            {
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    installed = Directory.GetFileSystemEntries(installDir);
                    if (Directory.Exists(previous))
                        Directory.Delete(previous, true);
                    if (Path.GetDirectoryName(Path.GetFullPath(zipPath)) != Path.TrimEndingDirectorySeparator(Path.GetFullPath(UpdatesPaths.Backup)))
                        BackUp(installDir, executable);
                    Directory.CreateDirectory(previous);
                    moving = true;
                    foreach (var entry in installed)
                        Move(entry, Path.Combine(previous, Path.GetFileName(entry)));
                    zip.ExtractToDirectory(installDir);
                }
                StartProgram(installDir, executable);
            }
            catch (Exception ex)
            {
                error = ex;
                if (moving)
                {
                    try
                    {
                        Restore(installDir, previous, installed);
                    }
                    catch (Exception restoreEx)
                    {
                        error = new AggregateException("installing failed and the installed files could not be restored from " + previous, ex, restoreEx);
                    }
                }
                return false;
            }
            try
            {
                Directory.Delete(previous, true);
            }
            catch
            {
                // files of a program still running stay until the next update deletes them
            }
            Environment.Exit(0);
            return true;
        }

        private static string GetFileUrl(string updatesUrl, string fileName) => updatesUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(fileName);

        private static void SaveManifest(UpdatePackageManifest manifest, string folder)
        {
            File.WriteAllText(Path.Combine(folder, ManifestFileName), JsonConvert.SerializeObject(manifest, Formatting.Indented));
        }

        private static void StartProgram(string folder, string executable)
        {
            var path = Path.Combine(folder, executable);
            if (!File.Exists(path))
                throw new UpdatesException("program not found: " + path);
            Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path) })?.Dispose();
        }

        /// <summary>
        /// Zips the installed program into UpdatesPaths.Backup, with the file version of its executable
        /// as the package version (0.0 when it has none).
        /// </summary>
        private static void BackUp(string installDir, string executable)
        {
            var exePath = Path.Combine(installDir, executable);
            Version.TryParse(File.Exists(exePath) ? FileVersionInfo.GetVersionInfo(exePath).FileVersion : null, out var version);
            if (Directory.Exists(UpdatesPaths.Backup))
                Directory.Delete(UpdatesPaths.Backup, true);
            Directory.CreateDirectory(UpdatesPaths.Backup);
            ZipFile.CreateFromDirectory(installDir, Path.Combine(UpdatesPaths.Backup, BackupZipFile));
            SaveManifest(new UpdatePackageManifest { Version = version ?? new Version(0, 0), ZipFile = BackupZipFile, Executable = executable }, UpdatesPaths.Backup);
        }

        /// <summary>
        /// Deletes what the failed install left (anything not installed before, and whatever stands in
        /// place of a moved entry) and moves the moved entries back.
        /// </summary>
        private static void Restore(string installDir, string previous, string[] installed)
        {
            foreach (var entry in Directory.GetFileSystemEntries(installDir))
            {
                var moved = Path.Combine(previous, Path.GetFileName(entry));
                if (!installed.Contains(entry) || File.Exists(moved) || Directory.Exists(moved))
                {
                    if (Directory.Exists(entry))
                        Directory.Delete(entry, true);
                    else
                        File.Delete(entry);
                }
            }
            foreach (var entry in Directory.GetFileSystemEntries(previous))
                Move(entry, Path.Combine(installDir, Path.GetFileName(entry)));
            Directory.Delete(previous);
        }

        private static void Move(string source, string target)
        {
            if (Directory.Exists(source))
                Directory.Move(source, target);
            else
                File.Move(source, target);
        }
    }
}
