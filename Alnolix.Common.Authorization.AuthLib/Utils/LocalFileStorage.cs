using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Alnolix.Common.Logger;

namespace Alnolix.Common.Authorization.AuthLib.Utils
{
    /// <summary>
    /// Per-user, per-machine file encrypted with DPAPI; the file and key names are hashes, so the
    /// stored content cannot be identified by name.
    /// </summary>
    public class LocalFileStorage
    {
        #region private vars ===========================================================================================

        /// <summary>
        /// Shared by every instance; set it before constructing any storage, since names are
        /// resolved against it on each access.
        /// </summary>
        public static string DataDir { get; set; } = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

        private static Random _rand = Random.Shared;

        private static object _parentLock = new object();
        /// <summary>
        /// One lock object per path, kept for the process lifetime.
        /// </summary>
        private static Dictionary<string, object> _locks = new Dictionary<string, object>();

        protected Guid _storageId;
        protected bool _writeTraceLogs;

        private string _fileName;
        private string _keyName;
        private byte[] _entropy;
        FileSystemWatcher _watcher;

        #endregion
        #region init ===================================================================================================

        public LocalFileStorage(Guid storageId, bool notifyWhenDeleted = false, bool writeTraceLogs = false)
        {
            _storageId = storageId;
            _writeTraceLogs = writeTraceLogs;

            var sha = SHA256.Create();

            // create the file name/key name/entropy
            #region create unique key name

            // combine id, machine and user data that will determine the key name
            var keyNameBytes = System.Text.Encoding.UTF8.GetBytes(
                _storageId.ToString() + System.Environment.MachineName + EnvironmentUtils.GetWindowsUsername());

            // hash the id+machine+user
            var keyNameHash = sha.ComputeHash(keyNameBytes);

            // get string from key name hash
            _keyName = LibUtils.GetHashString(keyNameHash);
            #endregion

            #region load or create encryption key

            // when entropy is the same, then the key can be decrypted
            // try to load entropy from file or create new one
            byte[] entropyBaseBytes;
            // A missing key file generates new entropy, after which any older data file can no
            // longer be located or decrypted; a key file that exists but cannot be read throws.
            if (!TryLoadKey(out entropyBaseBytes))
            {
                // create new key file
                // create a new partial entropy from a hash of a new guid
                var newGuid = Guid.NewGuid();
                var entropyFileKeyBytes = System.Text.Encoding.UTF8.GetBytes(newGuid.ToString());
                entropyBaseBytes = sha.ComputeHash(entropyFileKeyBytes);

                // store in a unique file
                SaveKey(entropyBaseBytes);
            }
            #endregion
            #region final file name/entropy

            // 
            // entropy must be unique, but always reproducible for this user
            // if the key is lost, the encrypted data in the main file is lost
            // the key wasn't always saved in previous versions, so can't be depended on existing
            // so, combine id, machine and user data, and existing entropy string to derive unique entropy
            //

            // combine id+machine+user with partial entropy to create final entropy (reproducible on machine/user)
            _entropy = sha.ComputeHash(
                entropyBaseBytes.Concat(keyNameBytes).ToArray());

            // hash the entropy+id+machine+user to get the final deterministic file name
            var fileNameHash = sha.ComputeHash(_entropy);

            // get string from file name hash
            _fileName = LibUtils.GetHashString(fileNameHash);

            #endregion
            #region notifications

            if (notifyWhenDeleted)
            {
                // The constructor throws if DataDir does not exist.
                _watcher = new FileSystemWatcher(DataDir)
                {
                    Filter = _fileName,
                    EnableRaisingEvents = true
                };

                _watcher.Deleted += (s, e) =>
                {
                    Deleted?.Invoke(s, e);
                };
            }
            #endregion
            #region debugging

            if (_writeTraceLogs)
            {
                Log.Instance.Write(
                    $"TRACE storage init {_storageId}, keyFile: {_keyName}", LogLevels.Info);

                Log.Instance.Write(
                    $"TRACE storage init {_storageId}, file: {_fileName}", LogLevels.Info);
            }
            #endregion
        }

        #endregion
        #region events =================================================================================================

        public event FileSystemEventHandler Deleted;

        #endregion
        #region public methods ========================================================================================

        //
        // throws exceptions!
        // when throwErrors is false, callers must handle null result
        //
        public byte[] LoadBytes(bool checkExists = false, bool throwErrors = true)
        {
            try
            {
                if (checkExists)
                {
                    if (!File.Exists(FilePath))
                    {
                        return null;
                    }
                }
                // A missing file throws here unless checkExists is set.
                var encryptedBytes = this.AccessFileSecurely(FilePath, () =>
                {
                    return File.ReadAllBytes(FilePath);
                });
                // Decryption succeeds only for the same Windows user and the same entropy used in
                // SaveBytes.
                var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, _entropy, DataProtectionScope.CurrentUser);
                return decryptedBytes;
            }
            catch (Exception ex)
            {
                if (throwErrors)
                {
                    throw;
                }
                Log.Instance.WriteException(ex, $"CAUGHT load local file storage: {_storageId}", LogLevels.Warning);
            }
            return null;
        }

        public bool SaveBytes(byte[] bytes, bool throwErrors = true)
        {
            byte[] encryptedBytes;
            try
            {
                // Encryption happens outside the file lock; only the write is retried.
                encryptedBytes = ProtectedData.Protect(bytes, _entropy, DataProtectionScope.CurrentUser);

                this.AccessFileSecurely(FilePath, () =>
                {
                    File.WriteAllBytes(FilePath, encryptedBytes);
                });

                return true;
            }
            catch (Exception ex)
            {
                if (throwErrors)
                {
                    throw;
                }
                Log.Instance.WriteException(ex, $"CAUGHT save local file storage: {_storageId}", LogLevels.Warning);
            }

            return false;
        }

        public bool Delete(bool throwErrors = true)
        {
            try
            {
                this.AccessFileSecurely(FilePath, () =>
                {
                    File.Delete(FilePath);
                });

                return true;
            }
            catch (Exception ex)
            {
                if (throwErrors)
                {
                    throw;
                }
                Log.Instance.WriteException(ex, $"CAUGHT delete local file storage: {_storageId}", LogLevels.Warning);
            }

            return false;
        }

        public bool Exists() => File.Exists(FilePath);

        /// <summary>
        /// Local write time of the file; null when it does not exist.
        /// </summary>
        public DateTime? GetLastSaveTime()
        {
            if (File.Exists(FilePath))
            {
                return this.AccessFileSecurely(FilePath, () => File.GetLastWriteTime(FilePath));
            }
            return null;
        }

        public string GetNamesInfo() => "f:" + _fileName + ", k:" + _keyName;

        #endregion
        #region private properties =====================================================================================

        private string FilePath => Path.Combine(DataDir, _fileName);

        private string KeyFilePath => Path.Combine(DataDir, _keyName);

        #endregion
        #region private methods ========================================================================================

        private bool TryLoadKey(out byte[] key)
        {
            try
            {
                if (File.Exists(KeyFilePath))
                {
                    key = this.AccessFileSecurely(KeyFilePath, () =>
                    {
                        return File.ReadAllBytes(KeyFilePath);
                    });
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException(ex, $"load local file storage key: {_storageId}", LogLevels.Warning);
                throw;
            }

            key = null;
            return false;
        }

        private void SaveKey(byte[] key)
        {
            this.AccessFileSecurely(KeyFilePath, () =>
            {
                File.WriteAllBytes(KeyFilePath, key);
            });
        }

        private void AccessFileSecurely(string path, Action action)
        {
            AccessFileSecurely(path, () =>
            {
                action();
                return true;
            });
        }

        // sometimes a file gets locked and peoples cant run alnolix
        private T AccessFileSecurely<T>(string path, Func<T> action, int retryCount = 0)
        {
            // The lock is held across the sleeps and the recursive retries, and Monitor is
            // re-entrant, so the nested call does not deadlock.
            lock (GetLock(path))
            {
                try
                {
                    return action();
                }
                catch (IOException)
                {
                    if (retryCount == 2) // final call
                    {
                        throw;
                    }
                    else if (retryCount == 1)
                    {
                        Thread.Sleep(_rand.Next(500, 1000));
                    }
                    else
                    {
                        Thread.Sleep(_rand.Next(125, 250));
                    }
                    return AccessFileSecurely(path, action, retryCount + 1);
                }
            }
        }

        //
        // for caller specific paths (eg dll)
        //
        private object GetLock(string path)
        {
            // The dictionary is not thread-safe, so every lookup and insert is serialised.
            lock (_parentLock)
            {
                if (!_locks.ContainsKey(path))
                {
                    _locks.Add(path, new object());
                }
                return _locks[path];
            }
        }
        #endregion
    }
}
