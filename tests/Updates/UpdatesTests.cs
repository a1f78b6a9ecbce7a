/*
 * Tests the update library on the real file system. A stub server serves a JSON manifest per
 * channel and the zip it names. UpdatesHelper downloads them into the Pending folder under the
 * local application data path, and installs run against a small installed program in a temp
 * folder. Each test gets a new instance: the constructor builds the folders and the server, and
 * Dispose stops the server, restores XDG_DATA_HOME and deletes the root folder. Publish and
 * MakePending create packages, and Snapshot records the installed files so failure cases can prove
 * nothing changed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Alnolix.Updates.UpdatesLib;
using Servers;
using Xunit;

namespace VelreTro.Tests.Updates
{
    /// <summary>
    /// The launcher's update jobs through the update library: an updates folder served by stubs/Servers,
    /// the shared folders under a local application data folder (XDG_DATA_HOME) of the test's own, an installed program in a temp folder.
    /// </summary>
    public sealed class UpdatesTests : IDisposable
    {
        /// <summary>
        /// Holds the server files, app data and installed program, so Dispose can delete everything
        /// at once.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("updates-").FullName;
        /// <summary>
        /// Saved so Dispose can restore the variable that the constructor overrides.
        /// </summary>
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _serverFolder;
        private readonly string _installDir;
        private readonly StubServers _servers;
        private readonly HttpClient _http = new HttpClient();
        private readonly string _updatesUrl;

        public UpdatesTests()
        {
            // made first: a folder that does not exist would give an empty local application data path
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "appdata")).FullName);
            // Files under server/launcher/updates are served at base address plus
            // launcher/updates, which gives the updates URL.
            _serverFolder = Directory.CreateDirectory(Path.Combine(_root, "server", "launcher", "updates")).FullName;
            _servers = StubServers.Start(0, Path.Combine(_root, "server"));
            _updatesUrl = _servers.BaseAddress + "launcher/updates";

            _installDir = Directory.CreateDirectory(Path.Combine(_root, "installed")).FullName;
            // The installed files hold "old ..." text, while MakeZip writes "new " plus the entry
            // name, so tests can tell old from new.
            File.WriteAllText(Path.Combine(_installDir, "VelreTro.exe"), "old program");
            Directory.CreateDirectory(Path.Combine(_installDir, "lang"));
            File.WriteAllText(Path.Combine(_installDir, "lang", "de.txt"), "old strings");
        }

        public void Dispose()
        {
            // The server is stopped before the folder it serves is deleted.
            _servers.Dispose();
            _http.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            // Recursive delete removes every file the tests made, including Pending and Backup
            // under the app data folder.
            Directory.Delete(_root, true);
        }

        private static void MakeZip(string path, params string[] entries)
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var entry in entries)
            {
                // Each entry holds "new " plus its own path: entry lang/de.txt contains "new
                // lang/de.txt".
                using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                writer.Write("new " + entry);
            }
        }

        /// <summary>A package on the server: the channel's manifest and the zip it names.</summary>
        private void Publish(string channel, string version, params string[] zipEntries)
        {
            // The manifest is named after the channel, for example Beta.json, and names a zip
            // built from the version, such as VelreTro-2.0.0.0.zip.
            var zipFile = $"VelreTro-{version}.zip";
            MakeZip(Path.Combine(_serverFolder, zipFile), zipEntries);
            File.WriteAllText(Path.Combine(_serverFolder, channel + ".json"),
                $"{{ \"Version\": \"{version}\", \"ZipFile\": \"{zipFile}\", \"Executable\": \"VelreTro.exe\", \"MinimumRuntimeVersion\": \"10.0.0\" }}");
        }

        /// <summary>A package in Pending as the launcher leaves it, without going through the server.</summary>
        private static void MakePending(params string[] zipEntries)
        {
            var manifest = new UpdatePackageManifest { Version = new Version(3, 0, 0, 0), ZipFile = "package.zip", Executable = "VelreTro.exe" };
            Directory.CreateDirectory(UpdatesPaths.Pending);
            MakeZip(Path.Combine(UpdatesPaths.Pending, manifest.ZipFile), zipEntries);
            File.WriteAllText(Path.Combine(UpdatesPaths.Pending, "manifest.json"), Newtonsoft.Json.JsonConvert.SerializeObject(manifest));
        }

        /// <summary>Every file of the installed program with its content, and every folder.</summary>
        private string Snapshot() => string.Join("\n", Directory.GetFileSystemEntries(_root, "*", SearchOption.AllDirectories)
            .Where(p => p.StartsWith(_installDir))
            .OrderBy(p => p, StringComparer.Ordinal)
            .Select(p => p.Substring(_root.Length) + (File.Exists(p) ? " = " + File.ReadAllText(p) : "/")));

        [Fact]
        public async Task CheckForUpdate_ReadsTheManifestOfTheChannel()
        {
            Publish("Normal", "1.0.0.0", "VelreTro.exe");
            Publish("Beta", "2.0.0.0", "VelreTro.exe");

            var manifest = await UpdatesHelper.DownloadCurrentManifest(_updatesUrl, UpdateChannels.Beta, CancellationToken.None, _http);

            Assert.Equal(new Version(2, 0, 0, 0), manifest.Version);
            Assert.Equal("VelreTro-2.0.0.0.zip", manifest.ZipFile);
            Assert.Equal("VelreTro.exe", manifest.Executable);
            // "10.0.0" parses to a three-part Version.
            Assert.Equal(new Version(10, 0, 0), manifest.MinimumRuntimeVersion);
        }

        [Fact]
        public async Task CheckForUpdate_MissingManifestBadManifestAndCancelReachTheCaller()
        {
            // no manifest for the channel
            await Assert.ThrowsAsync<HttpRequestException>(() => UpdatesHelper.DownloadCurrentManifest(_updatesUrl, UpdateChannels.TechnicalSupport, CancellationToken.None, _http));

            // a manifest that names no executable
            File.WriteAllText(Path.Combine(_serverFolder, "Normal.json"), "{ \"Version\": \"1.0\", \"ZipFile\": \"a.zip\" }");
            // A manifest with no Executable is refused with an UpdatesException naming the
            // channel.
            var bad = await Assert.ThrowsAsync<UpdatesException>(() => UpdatesHelper.DownloadCurrentManifest(_updatesUrl, UpdateChannels.Normal, CancellationToken.None, _http));
            Assert.Contains("Normal", bad.Message);

            // cancelled by the user
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => UpdatesHelper.DownloadCurrentManifest(_updatesUrl, UpdateChannels.Beta, new CancellationToken(true), _http));
        }

        [Fact]
        public async Task PrepareUpdate_DownloadedPackageBecomesPendingUntilTheUpdatesDirIsPrepared()
        {
            Publish("Normal", "1.2.0.0", "VelreTro.exe", "lang/de.txt");
            // Prepared before the download; the second call below shows that preparing clears
            // Pending.
            UpdatesHelper.PrepareUpdatesDir();
            var manifest = await UpdatesHelper.DownloadCurrentManifest(_updatesUrl, UpdateChannels.Normal, CancellationToken.None, _http);

            // The zip is downloaded, but Pending stays empty until CreatePendingUpdate gets it.
            var zip = await UpdatesHelper.DownloadPackageZip(manifest, _updatesUrl, CancellationToken.None, _http);
            Assert.Null(UpdatesHelper.LoadPackageManifestFromFolder(UpdatesPaths.Pending)); // downloaded, not yet pending
            await UpdatesHelper.CreatePendingUpdate(manifest, zip);

            var pending = UpdatesHelper.LoadPackageManifestFromFolder(UpdatesPaths.Pending);
            // Serializing both sides compares every manifest field at once.
            Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(manifest), Newtonsoft.Json.JsonConvert.SerializeObject(pending));
            // The zip in Pending is byte for byte the one served.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_serverFolder, manifest.ZipFile)), File.ReadAllBytes(Path.Combine(UpdatesPaths.Pending, pending.ZipFile)));
            // The validation error is used as the assertion message, so a failure shows the
            // reason.
            Assert.True(UpdatesHelper.ValidatePackage(pending, UpdatesPaths.Pending, out var error), error);

            // Preparing again removes the pending package.
            UpdatesHelper.PrepareUpdatesDir();
            Assert.Null(UpdatesHelper.LoadPackageManifestFromFolder(UpdatesPaths.Pending));
        }

        [Fact]
        public async Task PrepareUpdate_InvalidDownloadDoesNotBecomePending()
        {
            // The zip lacks the manifest's executable, so CreatePendingUpdate refuses it and names
            // the missing file.
            Publish("Normal", "1.2.0.0", "readme.txt");
            var manifest = await UpdatesHelper.DownloadCurrentManifest(_updatesUrl, UpdateChannels.Normal, CancellationToken.None, _http);
            var zip = await UpdatesHelper.DownloadPackageZip(manifest, _updatesUrl, CancellationToken.None, _http);

            var ex = await Assert.ThrowsAsync<UpdatesException>(() => UpdatesHelper.CreatePendingUpdate(manifest, zip));
            Assert.Contains("VelreTro.exe", ex.Message);
            Assert.Null(UpdatesHelper.LoadPackageManifestFromFolder(UpdatesPaths.Pending));
        }

        [Fact]
        public void Validation_RefusesMissingDamagedOrIncompleteZipWithTheReason()
        {
            // The executable path uses a backslash, yet the zip below with bin/VelreTro.exe
            // validates, so the separators are matched.
            var manifest = new UpdatePackageManifest { Version = new Version(1, 0), ZipFile = "package.zip", Executable = "bin\\VelreTro.exe" };
            var zipPath = Path.Combine(_root, manifest.ZipFile);

            // No zip exists yet, so the reason says "not found".
            Assert.False(UpdatesHelper.ValidatePackage(manifest, _root, out var error));
            Assert.Contains("not found", error);

            MakeZip(zipPath, "bin/VelreTro.exe", "lang/de.txt");
            Assert.True(UpdatesHelper.ValidatePackage(manifest, _root, out error), error);

            var bytes = File.ReadAllBytes(zipPath);
            // Keeping only the first half of the bytes leaves an unreadable zip, reported as
            // damaged.
            File.WriteAllBytes(zipPath, bytes.Take(bytes.Length / 2).ToArray());
            Assert.False(UpdatesHelper.ValidatePackage(manifest, _root, out error));
            Assert.Contains("damaged", error);

            File.Delete(zipPath);
            // A sound zip without the executable is refused, with the executable's path in the
            // reason.
            MakeZip(zipPath, "lang/de.txt");
            Assert.False(UpdatesHelper.ValidatePackage(manifest, _root, out error));
            Assert.Contains("bin\\VelreTro.exe", error);
        }

        [Fact]
        public void Install_FailingPackageLeavesTheInstalledProgramAsItWas()
        {
            // The installed files and their contents before any attempt, compared after each
            // failure.
            var before = Snapshot();

            // a missing zip: nothing is touched, not even the backup
            Assert.False(UpdatesHelper.TryRunUpdateCmdAndExit(Path.Combine(_root, "missing.zip"), out var error, "VelreTro.exe", _installDir));
            // A missing zip gives FileNotFoundException, and no backup is written.
            Assert.IsType<FileNotFoundException>(error);
            Assert.Equal(before, Snapshot());
            Assert.Null(UpdatesHelper.LoadPackageManifestFromFolder(UpdatesPaths.Backup));

            // a zip without the executable: unpacked over the program, then the program is put back
            var zipPath = Path.Combine(_root, "package.zip");
            // lang/fr.txt and other.exe would be new files. An equal snapshot proves they are
            // removed again and lang/de.txt gets its old text back.
            MakeZip(zipPath, "lang/de.txt", "lang/fr.txt", "other.exe");
            // On failure it returns false with the error, and the test goes on running.
            Assert.False(UpdatesHelper.TryRunUpdateCmdAndExit(zipPath, out error, "VelreTro.exe", _installDir));
            Assert.IsType<UpdatesException>(error);
            Assert.Equal(before, Snapshot());

            // the program as it was is saved as a package the Updater can restore
            var backup = UpdatesHelper.LoadPackageManifestFromFolder(UpdatesPaths.Backup);
            Assert.Equal("VelreTro.exe", backup.Executable);
            Assert.True(UpdatesHelper.ValidatePackage(backup, UpdatesPaths.Backup, out var reason), reason);
            using var zip = ZipFile.OpenRead(Path.Combine(UpdatesPaths.Backup, backup.ZipFile));
            // Only files are compared, with separators normalized and folder entries dropped. The
            // backup holds exactly the two original files.
            Assert.Equal(new[] { "VelreTro.exe", "lang/de.txt" }, zip.Entries.Select(e => e.FullName.Replace('\\', '/')).Where(n => !n.EndsWith("/")).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void InstallPending_NothingPendingIsNoErrorAndABadPackageIsOne()
        {
            // With nothing pending the result is false with no error, even with a null install
            // folder.
            Assert.False(UpdatesHelper.TryInstallPendingUpdate(out var error, null));
            Assert.Null(error);

            MakePending("readme.txt");
            // A pending package without the executable fails validation before anything is
            // installed.
            Assert.False(UpdatesHelper.TryInstallPendingUpdate(out error, _installDir));
            Assert.Contains("validation failed", Assert.IsType<UpdatesException>(error).Message);

            // a valid package, but no Updater installed with the program
            UpdatesHelper.PrepareUpdatesDir();
            MakePending("VelreTro.exe");
            Assert.False(UpdatesHelper.TryInstallPendingUpdate(out error, _installDir));
            // A valid package still fails because the install folder has no Updater, which the
            // error names, and the old executable stays in place.
            Assert.Contains("Alnolix.Updates.Updater", Assert.IsType<UpdatesException>(error).Message);
            Assert.Equal("old program", File.ReadAllText(Path.Combine(_installDir, "VelreTro.exe")));
        }
    }
}
