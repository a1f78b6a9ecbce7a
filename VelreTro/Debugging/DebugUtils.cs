/*
 * Prepares two test application records for debugging and copies each app's build output into its
 * own bucket folder under the downloads folder. The first call to GetTestAppsWithLifetime runs
 * GetTestApps, which wipes and refills both bucket folders before building the records. Later
 * calls reuse the same cached array and only reset each record's expiry. GetAppFiles walks a
 * downloaded folder and yields relative paths with hashes taken from FileHashesCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;
using VelreTro.Local;

namespace VelreTro.Debugging
{
    public static class DebugUtils
    {
        /// <summary>
        /// Build output folders whose full contents are copied into the two bucket folders by
        /// SetupAppFolder.
        /// </summary>
        private static readonly string TestAppSourceFolder = @"C:\Users\devuser\stuff\src\VelreTro\Test\TestApp\bin\Debug";
        private static readonly string TestAppCoreSourceFolder = @"C:\Users\devuser\stuff\src\VelreTro\Test\TestAppCore\bin\Debug\net5.0-windows";

        /// <summary>
        /// App ids identify the records, while the bucket ids name the folders under Downloads that
        /// hold each app's files.
        /// </summary>
        private static readonly Guid TestAppID = new Guid("819f3065-1292-4849-b13c-f27f73384b6a");
        private static readonly Guid TestAppCoreID = new Guid("af2a83a4-131d-4ee7-9615-4ae625f7921d");
        private static readonly Guid TestAppBucketID = new Guid("AA9B76D9-46DC-4AE7-AE08-B1D150A6E291");
        private static readonly Guid TestAppCoreBucketID = new Guid("BE09AE25-BFB5-457D-B3AC-8114983D953E");

        /// <summary>
        /// The two apps differ in whether a session is required, so both settings can be exercised.
        /// </summary>
        private static readonly bool TestAppSessionRequired = true;
        private static readonly bool TestAppCoreSessionRequired = false;

        /// <summary>
        /// Stays null until the first call to GetTestAppsWithLifetime, then holds the same array
        /// for the rest of the process.
        /// </summary>
        private static UserApplication[] _testApps;

        public static UserApplication[] GetTestAppsWithLifetime(TimeSpan lifetime)
        {
            if (_testApps == null)
            {
                // The folder copy inside GetTestApps happens only here, so bucket folders are
                // refreshed once per process.
                _testApps = GetTestApps();
            }

            foreach (var app in _testApps)
            {
                // Mutates the cached objects, so arrays returned by earlier calls see the new
                // expiry too; a 2 hour lifetime at 10:00 UTC gives 12:00 UTC.
                app.CanUseUntil = DateTime.UtcNow + lifetime;
            }

            return _testApps;
        }

        private static UserApplication[] GetTestApps()
        {
            // Folders are filled before the records are returned, so the files exist by the time
            // the records are used.
            SetupAppFolder(TestAppBucketID, TestAppSourceFolder);
            SetupAppFolder(TestAppCoreBucketID, TestAppCoreSourceFolder);

            return new UserApplication[]
            {
                new UserApplication()
                {
                    Id = TestAppID,
                    BucketId = TestAppBucketID,
                    Name = "Test App (.NET Framework)",
                    Manifest = new AppManifest() { ExePath = "TestApp.exe"},
                    Version = "1.0",
                    Icon = new AppFile() { URL = "https://downloads.example/webinstall/test/alnolix.png", Hash = "NbVMPB3TM3kXarVxx+ovEA==" },
                    Status = AppStatuses.OK,
                    IsSessionRequired = TestAppSessionRequired
                },
                new UserApplication()
                {
                    Id = TestAppCoreID,
                    BucketId = TestAppCoreBucketID,
                    Name = "Test App (.NET 5)",
                    Manifest = new AppManifest() { ExePath = "TestApp.exe"},
                    Version = "1.0",
                    Icon = new AppFile() { URL = "https://downloads.example/webinstall/test/alnolix.png", Hash = "NbVMPB3TM3kXarVxx+ovEA==" },
                    Status = AppStatuses.OK,
                    IsSessionRequired = TestAppCoreSessionRequired
                }
            };
        }

        /// <summary>
        /// Debug folder structure: Downloads\bucket-id\current
        /// </summary>
        /// <param name="bucketId"></param>
        /// <param name="sourceFolder"></param>
        private static void SetupAppFolder(Guid bucketId, string sourceFolder)
        {
            // Files land in Downloads\{bucketId}\current, the Guid written in its default
            // hyphenated form.
            var destFolder = Path.Combine(LocalFolders.Downloads, bucketId.ToString(), "current");

            // destroy the existing folder
            if (Directory.Exists(destFolder))
                Directory.Delete(destFolder, true);
            // The folder is recreated empty, so files that are gone from the source don't linger.
            Directory.CreateDirectory(destFolder);

            // finally, copy the contents of the test folder
            var files = Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                // Keeps the subfolder layout, so source\x86\a.dll becomes current\x86\a.dll.
                var destFile = Path.Combine(destFolder, Path.GetRelativePath(sourceFolder, file)); 
                Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                // No overwrite flag is passed, but the destination was just emptied, so each
                // target is new.
                File.Copy(file, destFile);
            }
        }

        /// <summary>
        /// Iterator method: the folder isn't read until the result is first enumerated.
        /// </summary>
        private static IEnumerable<AppFile> GetAppFiles(Guid appId)
        {
            var localFolder = Path.Combine(LocalFolders.Downloads, appId.ToString(), "current");
            var localFiles = Directory.GetFiles(localFolder, "*", SearchOption.AllDirectories);

            foreach (var localFile in localFiles)
            {
                // Only Path and Hash carry real values, with Path relative to the current folder.
                yield return new AppFile()
                {
                    Path = Path.GetRelativePath(localFolder, localFile),
                    Hash = FileHashesCache.Get(localFile),
                    URL = "",
                    Size = 0,
                };
            }
        }
    }
}
