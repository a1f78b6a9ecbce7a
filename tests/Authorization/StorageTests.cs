/*
 * Exercises the library's local file storage. It checks typed JSON save, load and delete, and
 * shows that bytes saved under one storage id fail to decrypt when read under another id. It also
 * checks that the hardware id uses a fixed value kept in its own storage slot when there is one,
 * and the default otherwise. Each storage uses a new Guid, so tests do not share files, and every
 * test first calls AuthLibSetup.EnsureInitialized so the data folder is set before any storage is
 * used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Alnolix.Authorization.AuthLib.Utils;
using Xunit;

namespace VelreTro.Tests.Authorization
{
    public class LocalStorageTests
    {
        [Fact]
        public void JsonStorage_SavesLoadsAndDeletes()
        {
            AuthLibSetup.EnsureInitialized();
            // A Version inside a dictionary must come back equal after the JSON round trip.
            var storage = new LocalFileJsonStorage<Dictionary<string, Version>>(Guid.NewGuid());

            storage.Save(new() { ["app"] = new Version(1, 2, 3) });
            Assert.Equal(new Version(1, 2, 3), storage.Load()["app"]);

            Assert.True(storage.Delete());
            Assert.False(storage.Exists());
            // After Delete the load variants differ: checkExists gives null, a plain Load throws
            // FileNotFoundException, and throwErrors: false turns the error into null.
            Assert.Null(storage.Load(checkExists: true));
            Assert.Throws<FileNotFoundException>(() => storage.Load());
            Assert.Null(storage.Load(throwErrors: false));
        }

        [Fact]
        public void AnotherStorageId_CannotReadTheBytes()
        {
            AuthLibSetup.EnsureInitialized();
            var mine = new LocalFileStorage(Guid.NewGuid());
            var other = new LocalFileStorage(Guid.NewGuid());
            mine.SaveBytes(Encoding.UTF8.GetBytes("secret"));

            // My file under the other id's name: its entropy does not open it.
            File.Copy(FilePath(mine), FilePath(other));
            // The wrong id's entropy makes decryption throw a CryptographicException subtype,
            // hence ThrowsAny.
            Assert.ThrowsAny<CryptographicException>(() => other.LoadBytes());
            Assert.Null(other.LoadBytes(throwErrors: false));
            // The failed read of the copy leaves the original readable.
            Assert.Equal("secret", Encoding.UTF8.GetString(mine.LoadBytes()));
        }

        /// <summary>
        /// GetNamesInfo gives comma-separated entries; the first one minus its "f:" prefix is the
        /// file name in DataDir, so "f:abc,..." maps to DataDir/abc.
        /// </summary>
        private static string FilePath(LocalFileStorage storage) =>
            Path.Combine(LocalFileStorage.DataDir, storage.GetNamesInfo().Split(',')[0].Substring("f:".Length));
    }

    public class HardwareIdTests
    {
        [Fact]
        public void FixedId_TakesOverFromTheDefault_IsReadBackFromStorage_AndDeleteRestoresTheDefault()
        {
            AuthLibSetup.EnsureInitialized();
            // The default is what Current returns when no fixed id is stored.
            var defaultId = HardwareId.DefaultId;
            Assert.False(string.IsNullOrEmpty(defaultId));

            // Generating a fixed id stores it, and Current then returns it instead of the default.
            HardwareId.GenerateNewFixedId();
            try
            {
                var fixedId = HardwareId.Current;
                Assert.NotEqual(defaultId, fixedId);

                // Deleted, it gives way to the default; its bytes stored again (as a later run finds them) give it back.
                var stored = AuthLibSetup.Storage(AuthLibSetup.FixedHardwareIdId);
                var bytes = stored.LoadBytes();
                HardwareId.DeleteFixedId();
                Assert.Equal(defaultId, HardwareId.Current);
                // Writing the same bytes straight into the slot, without HardwareId, is enough for
                // Current to give the fixed id again.
                stored.SaveBytes(bytes);
                Assert.Equal(fixedId, HardwareId.Current);
            }
            finally
            {
                // Deleted again so later tests see the default id.
                HardwareId.DeleteFixedId();
            }
        }
    }
}
