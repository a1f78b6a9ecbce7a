/*
 * Checks the offline cache of API answers, which is kept in the storage file under OfflineCacheId.
 * Entries are saved with random signatures, so every read must reject them. The tests then watch
 * the file: reading bad entries deletes it, and TimeChecker deletes it when the API time or the
 * stored time is off. Each test saves fresh entries first, because an earlier test may have
 * removed the file.
 */
using System;
using System.Security.Cryptography;
using Alnolix.Authorization.AuthLib;
using Alnolix.Authorization.AuthLib.Utils;
using Alnolix.Authorization.UserApplicationsApiModel;
using Alnolix.Authorization.UserApplicationsApiModel.App;
using Alnolix.Authorization.UserApplicationsApiModel.TempAccess;
using Xunit;

namespace VelreTro.Tests.Authorization
{
    public class OfflineCacheTests
    {
        private static LocalFileStorage CacheFile => AuthLibSetup.Storage(AuthLibSetup.OfflineCacheId);

        /// <summary>A signature-shaped value; nothing here holds a key that the library would accept.</summary>
        private static string SomeSignature => Convert.ToBase64String(RandomNumberGenerator.GetBytes(256));

        /// <summary>
        /// TrySave succeeds with a random signature; the signature is checked only when the cache
        /// is read back.
        /// </summary>
        private static void SaveAppList(Guid appId) => Assert.True(OfflineApplicationsCache.TrySave(
            new GetApplicationsResponse { Applications = new[] { new UserApplication { Id = appId } }, Signature = SomeSignature }));

        [Fact]
        public void SavedEntries_AreRefusedByThePlaceholderKey_AndPurged()
        {
            AuthLibSetup.EnsureInitialized();
            var appId = Guid.NewGuid();
            using var log = new LogCapture();

            SaveAppList(appId);
            Assert.True(OfflineApplicationsCache.TrySave(appId, new CanUseResponse { CanUseApplication = true, Signature = SomeSignature }));
            Assert.True(OfflineApplicationsCache.TrySave(new TempAccessToken
                { ValidUntil = DateTimeOffset.Now.AddHours(1), RequestCode = "R1", Signature = SomeSignature }));
            Assert.True(CacheFile.Exists());

            // Reading the app list checks all three saved entries (apps, can-use answer and temp
            // access), logs each failure and deletes the file, so the result is null.
            Assert.Null(OfflineApplicationsCache.GetApplications());

            Assert.False(CacheFile.Exists());
            Assert.Contains("invalid S (apps): invalid signature", log.Text);
            Assert.Contains($"invalid S (cu:{appId}): invalid signature", log.Text);
            Assert.Contains("invalid S (temp): invalid signature", log.Text);

            // Purge on a freshly saved file reports true and removes it.
            SaveAppList(appId);
            Assert.True(OfflineApplicationsCache.Purge());
            Assert.False(CacheFile.Exists());
        }

        [Fact]
        public void ApiTime_WithinAnHour_IsAccepted_AndFurtherOff_PurgesTheCache()
        {
            AuthLibSetup.EnsureInitialized();
            SaveAppList(Guid.NewGuid());

            // A server time 59 minutes behind is accepted and keeps the cache; one 61 minutes
            // ahead is refused and purges it.
            Assert.True(TimeChecker.Instance.CheckApiTime(DateTime.UtcNow.AddMinutes(-59)));
            Assert.True(CacheFile.Exists());

            Assert.False(TimeChecker.Instance.CheckApiTime(DateTime.UtcNow.AddMinutes(61)));
            Assert.False(CacheFile.Exists());
        }

        [Fact]
        public void StoredTime_MissingOrAhead_PurgesTheCacheAtStart()
        {
            AuthLibSetup.EnsureInitialized();
            var storedTime = new LocalFileJsonStorage<DateTime>(new Guid(AuthLibSetup.StoredTimeId));
            // Each run saves a new entry, then starts and disposes a TimeChecker of its own, so
            // only its Initialize decides whether the file survives.
            bool CacheSurvivesStart()
            {
                SaveAppList(Guid.NewGuid());
                var checker = new TimeChecker();
                checker.Initialize();
                checker.Dispose();
                return CacheFile.Exists();
            }

            // A stored time five minutes in the past keeps the cache, while a missing stored time
            // or one five minutes ahead purges it at start.
            storedTime.Save(DateTime.Now.AddMinutes(-5));
            Assert.True(CacheSurvivesStart());

            storedTime.Delete();
            Assert.False(CacheSurvivesStart());

            storedTime.Save(DateTime.Now.AddMinutes(5));
            Assert.False(CacheSurvivesStart());
        }
    }
}
