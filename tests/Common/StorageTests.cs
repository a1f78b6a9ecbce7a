using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;
using Alnolix.Common.Authorization.UserApplicationsApiModel.TempAccess;
using Alnolix.Common.Logger;
using VelreTro.Tests.Authorization;
using Xunit;

namespace VelreTro.Tests.Common
{
    public class CommonStorageTests
    {
        /// <summary>
        /// The same id as AuthLibSetup.OfflineCacheId, so this is the file OfflineApplicationsCache
        /// writes.
        /// </summary>
        private static readonly LocalFileStorage OfflineCacheFile = new(new Guid(AuthLibSetup.OfflineCacheId));

        [Fact]
        public void LocalFileStorage_KeepsBytesEncryptedUnderItsOwnId_AndTheJsonStorageDeletes()
        {
            CommonSetup.EnsureInitialized();
            var id = Guid.NewGuid();
            // For an id with no file, checkExists gives null instead of throwing.
            Assert.Null(new LocalFileStorage(id).LoadBytes(checkExists: true));
            new LocalFileStorage(id).SaveBytes(Encoding.UTF8.GetBytes("secret value"));

            Assert.Equal("secret value", Encoding.UTF8.GetString(new LocalFileStorage(id).LoadBytes()));
            // No file in the data folder contains the plain text, so the bytes are not stored as
            // given.
            Assert.DoesNotContain(Directory.GetFiles(CommonSetup.DataDir), f => File.ReadAllText(f).Contains("secret value"));

            // the file under another storage id's name: that id's entropy does not open it
            var other = new LocalFileStorage(Guid.NewGuid());
            File.Copy(FilePath(new LocalFileStorage(id)), FilePath(other));
            Assert.ThrowsAny<CryptographicException>(() => other.LoadBytes());
            Assert.Null(other.LoadBytes(throwErrors: false));

            var json = new LocalFileJsonStorage<Dictionary<string, Version>>(Guid.NewGuid());
            json.Save(new() { ["app"] = new Version(1, 2, 3) });
            Assert.Equal(new Version(1, 2, 3), json.Load()["app"]);
            Assert.True(json.Delete());
            Assert.Null(json.Load(checkExists: true));
        }

        [Fact]
        public void LocalFileStorage_WhoseKeyFileCannotBeRead_ThrowsAndKeepsTheKey()
        {
            CommonSetup.EnsureInitialized();
            var id = Guid.NewGuid();
            new LocalFileStorage(id).SaveBytes(Encoding.UTF8.GetBytes("kept"));
            // The key file name is everything after "k:" in the names info.
            var keyPath = Path.Combine(LocalFileStorage.DataDir, new LocalFileStorage(id).GetNamesInfo().Split("k:")[1]);

            // another program holds the key file until the storage has given up reading it
            var locked = File.Open(keyPath, FileMode.Open, FileAccess.Read, FileShare.None);
            // The lock is released only when the storage logs loading this id's key. The
            // constructor must throw, and it must not replace the key.
            void Release(object s, LogMessage m) { if (m.Text.Contains($"load local file storage key: {id}")) locked.Dispose(); }
            Log.Instance.MessageAdded += Release;
            try
            {
                Assert.ThrowsAny<IOException>(() => new LocalFileStorage(id));
            }
            finally
            {
                Log.Instance.MessageAdded -= Release;
                // Disposed again in case the log message never came; a second Dispose does
                // nothing.
                locked.Dispose();
            }
            // The failed load left the key in place, so the bytes saved earlier still decrypt.
            Assert.Equal("kept", Encoding.UTF8.GetString(new LocalFileStorage(id).LoadBytes()));
        }

        private static string FilePath(LocalFileStorage storage) =>
            Path.Combine(LocalFileStorage.DataDir, storage.GetNamesInfo().Split(',')[0].Substring("f:".Length));

        [Fact]
        public void HardwareId_FixedIdStandsInForTheDefaultUntilDeleted()
        {
            CommonSetup.EnsureInitialized();
            // A fixed id left by another test would make Current differ from DefaultId, so it is
            // deleted first.
            HardwareId.DeleteFixedId();
            var defaultId = HardwareId.DefaultId;
            Assert.False(string.IsNullOrEmpty(defaultId));
            Assert.Equal(defaultId, HardwareId.Current);

            HardwareId.GenerateNewFixedId();
            Assert.NotEqual(defaultId, HardwareId.Current);

            HardwareId.DeleteFixedId();
            Assert.Equal(defaultId, HardwareId.Current);
        }

        [Fact]
        public void OfflineCache_IsEmptyWithoutAFile_AndRefusesWhatThePlaceholderKeyCannotVerify()
        {
            CommonSetup.EnsureInitialized();
            OfflineApplicationsCache.Purge();
            Assert.Null(OfflineApplicationsCache.GetApplications());

            // A signature that fails verification, used for both the app list and the temp token.
            var signature = Convert.ToBase64String(new byte[256]);
            Assert.True(OfflineApplicationsCache.TrySave(new GetApplicationsResponse
            {
                Applications = new[] { new UserApplication { Id = Guid.NewGuid(), Status = AppStatuses.OK } },
                Signature = signature,
            }));
            Assert.True(OfflineCacheFile.Exists());
            // The read refuses the app list, deletes the file and logs the refusal.
            Assert.Null(OfflineApplicationsCache.GetApplications());
            Assert.False(OfflineCacheFile.Exists());
            Assert.Contains("invalid S (apps): invalid signature", Log.Instance.GetAllText());

            // a forged temp access token
            var token = new TempAccessToken { ValidUntil = DateTimeOffset.UtcNow.AddHours(24), RequestCode = "REQ-42", Signature = signature };
            Assert.True(OfflineApplicationsCache.TrySave(token));
            // The temp token is refused the same way when the cache is read.
            Assert.Null(OfflineApplicationsCache.GetApplications());
            Assert.Contains("invalid S (temp): invalid signature", Log.Instance.GetAllText());
        }

        [Fact]
        public void TimeChecker_AtStart_PurgesTheOfflineCacheWhenTheStoredTimeIsAhead()
        {
            CommonSetup.EnsureInitialized();
            var storedTime = new LocalFileJsonStorage<DateTime>(new Guid(AuthLibSetup.StoredTimeId));
            // A stored time five minutes in the past keeps the cache. One a day ahead means the
            // clock went back, so start-up logs the invalid check and purges.
            foreach (var (time, setBack) in new[] { (DateTime.Now.AddMinutes(-5), false), (DateTime.Now.AddDays(1), true) })
            {
                storedTime.Save(time);
                // An empty response is enough to create the file that start-up may purge.
                OfflineApplicationsCache.TrySave(new GetApplicationsResponse());
                // Only log text from this restart is checked.
                var logged = Log.Instance.GetAllText().Length;

                // the launcher starts again
                AuthLibInitializer.Dispose();
                AuthLibInitializer.IsInitialized = false;
                CommonSetup.EnsureInitialized();

                Assert.Equal(setBack, Log.Instance.GetAllText().Substring(logged).Contains("TC:INVALID, str check invalid"));
                Assert.Equal(!setBack, OfflineCacheFile.Exists());
            }
        }
    }
}
