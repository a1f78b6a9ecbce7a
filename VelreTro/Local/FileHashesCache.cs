/*
 * Caches Base64 MD5 hashes of files, keyed by path, and rehashes a file only when it was written
 * after its entry was made. Initialize loads the cache from local JSON storage. Get reads or fills
 * the cache. TrySave drops entries outside the downloads folder or for missing files, then writes
 * the rest back. TrySave does nothing until Initialize has created the storage.
 */
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Logger;
using Alnolix.Updates;
using VelreTro.Downloads;
using VelreTro.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace VelreTro.Local
{
    public class FileHashesCache
    {
        private class FileHash
        {
            public string? Value { get; set; }
            public DateTime Timestamp { get; set; }
        }

        private static Dictionary<string, FileHash> _hashes = [];
        private static MD5 _md5 = new MD5CryptoServiceProvider();
        private static LocalFileJsonStorage<Dictionary<string, FileHash>>? _localStorage;

        public static string? Get(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    // The stored timestamp is when the hash was taken, so a file written after
                    // that time compares newer and gets rehashed.
                    if (_hashes.ContainsKey(filePath) && _hashes[filePath].Timestamp >= File.GetLastWriteTime(filePath))
                    {
                        return _hashes[filePath].Value;
                    }

                    using (FileStream fileStream = File.OpenRead(filePath))
                    {
                        var hash = Convert.ToBase64String(_md5.ComputeHash(fileStream));
                        _hashes[filePath] = new FileHash() { Value = hash, Timestamp = DateTime.Now };
                        return hash;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException(ex, "get file hash: " + filePath, LogLevels.Fine);
            }

            // A missing file and a failed read both return null.
            return null;
        }

        public static void Initialize()
        {
            _localStorage = new(new Guid("89405AB6-4098-4AFA-A2C6-AD9062691224"), false, false);

            var hashes = _localStorage.Load(true, false);
            if (hashes != null)
                _hashes = hashes;
        }

        public static void TrySave()
        {
            try
            {
                if (_hashes == null || _localStorage == null)
                    return;

                // ToArray takes a copy of the keys first, because removing entries from the
                // dictionary while enumerating it would throw.
                foreach (var key in _hashes.Keys.Where(filePath => !filePath.StartsWith(LocalFolders.Downloads) || !File.Exists(filePath)).ToArray())
                {
                    _hashes.Remove(key);
                }

                _localStorage.Save(_hashes, true);
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "save file hashes", silent: true);
            }
        }
    }
}
