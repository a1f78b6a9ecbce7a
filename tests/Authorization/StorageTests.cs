using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Alnolix.Authorization.AuthLib.Utils;
using DeviceId.Encoders;
using Xunit;

namespace VelreTro.Tests.Authorization
{
    public class LocalStorageTests
    {
        [Fact]
        public void JsonStorage_SavesLoadsAndDeletes()
        {
            AuthLibSetup.EnsureInitialized();
            var storage = new LocalFileJsonStorage<Dictionary<string, Version>>(Guid.NewGuid());

            storage.Save(new() { ["app"] = new Version(1, 2, 3) });
            Assert.Equal(new Version(1, 2, 3), storage.Load()["app"]);

            Assert.True(storage.Delete());
            Assert.False(storage.Exists());
            Assert.Null(storage.Load(checkExists: true));
            Assert.Throws<FileNotFoundException>(() => storage.Load());
            Assert.Null(storage.Load(throwErrors: false));
        }

        [Fact]
        public void AnotherStorageIdOrAnotherUser_CannotReadTheBytes()
        {
            AuthLibSetup.EnsureInitialized();
            var mine = new LocalFileStorage(Guid.NewGuid());
            var other = new LocalFileStorage(Guid.NewGuid());
            mine.SaveBytes(Encoding.UTF8.GetBytes("secret"));

            // My file under the other id's name: its entropy does not open it.
            File.Copy(FilePath(mine), FilePath(other));
            Assert.ThrowsAny<CryptographicException>(() => other.LoadBytes());
            Assert.Null(other.LoadBytes(throwErrors: false));

            // Another user has another DPAPI master key (the stand-in keeps it in local app data).
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("other-user-").FullName);
            try
            {
                Assert.ThrowsAny<CryptographicException>(() => mine.LoadBytes());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
            Assert.Equal("secret", Encoding.UTF8.GetString(mine.LoadBytes()));
        }

        private static string FilePath(LocalFileStorage storage) =>
            Path.Combine(LocalFileStorage.DataDir, storage.GetNamesInfo().Split(',')[0].Substring("f:".Length));
    }

    public class HardwareIdTests
    {
        [Fact]
        public void FixedId_TakesOverFromTheDefault_IsReadBackFromStorage_AndDeleteRestoresTheDefault()
        {
            AuthLibSetup.EnsureInitialized();
            var defaultId = HardwareId.DefaultId;
            Assert.False(string.IsNullOrEmpty(defaultId));
            Assert.Equal(defaultId, HardwareId.DefaultId);

            HardwareId.GenerateNewFixedId();
            try
            {
                var fixedId = HardwareId.Current;
                Assert.NotEqual(defaultId, fixedId);
                Assert.Equal(fixedId, HardwareId.FixedId);
                // A new process reads the same id through its own storage object.
                var bytes = AuthLibSetup.Storage(AuthLibSetup.FixedHardwareIdId).LoadBytes();
                Assert.Equal(fixedId, new Base64UrlByteArrayEncoder().Encode(bytes));
            }
            finally
            {
                HardwareId.DeleteFixedId();
            }
            Assert.Equal(defaultId, HardwareId.Current);
        }
    }
}
