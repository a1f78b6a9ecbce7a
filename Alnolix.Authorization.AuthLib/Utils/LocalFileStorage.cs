/*
 * Stores a byte blob in a file under DataDir, encrypted with Windows DPAPI for the current user.
 * The constructor derives a key-file name from the storage id, machine name and Windows user,
 * loads or creates a random key there, and mixes key and id into entropy whose hash names the data
 * file, so file names show neither the id nor the content. Every file access goes through one lock
 * per path with a short retry on IOException.
 */
using Alnolix.Authorization.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Alnolix.Authorization.AuthLib.Utils
{
	public class LocalFileStorage
	{
		private static Random _rand = Random.Shared;
		private static object _parentLock = new object(); 
		private static Dictionary<string, object> _locks = new Dictionary<string, object>();

		/// <summary>
		/// Shared by every instance; changing it moves where later paths resolve, since paths are
		/// built on each use.
		/// </summary>
		public static string DataDir { get; set; } = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

		protected Guid _storageId;
		protected bool _writeTraceLogs;

		private string _fileName;
		private string _keyName;
		private byte[] _entropy;

		private FileSystemWatcher _watcher;

		public LocalFileStorage(Guid storageId, bool notifyWhenDeleted = false, bool writeTraceLogs = false)
		{
			_storageId = storageId;
			_writeTraceLogs = writeTraceLogs;

			var sha256 = SHA256.Create();

			// The same id, machine and user always give the same key-file name, so each storage
			// finds its key again across runs.
			var idBytes = Encoding.UTF8.GetBytes(_storageId.ToString() + Environment.MachineName + EnvironmentUtils.GetWindowsUsername());
			var idHash = sha256.ComputeHash(idBytes);

			_keyName = idHash.GetHashString();

			// A missing key file makes a new key, and any existing data file becomes unreachable
			// under its new name; a key file that exists but cannot be read throws.
			if (TryLoadKey(out var key))
			{
				// key ok
			}
			else
			{
				// generate key
				var keyGuid = Guid.NewGuid();

				var keyBytes = Encoding.UTF8.GetBytes(keyGuid.ToString());
				key = sha256.ComputeHash(keyBytes);

				SaveKey(key);
			}

			// Entropy is also passed to ProtectedData, so the data cannot be decrypted without the
			// same key file.
			_entropy = sha256.ComputeHash(key.Concat(idBytes).ToArray());

			var fileBytes = sha256.ComputeHash(_entropy);

			_fileName = fileBytes.GetHashString();

			if (notifyWhenDeleted)
			{
				_watcher = new FileSystemWatcher(LocalFileStorage.DataDir);
				_watcher.Filter = _fileName;
				_watcher.EnableRaisingEvents = true;
				// Only deletion of the data file is reported; the key file is not watched.
				_watcher.Deleted += (s, e) => this.Deleted?.Invoke(s, e);
			}

			if (_writeTraceLogs)
			{
				Log.Instance.Write($"TRACE storage init {_storageId}, keyFile: {_keyName}", LogLevels.Debug);
				Log.Instance.Write($"TRACE storage init {_storageId}, file: {_fileName}", LogLevels.Debug);
			}
		}

		public event FileSystemEventHandler Deleted;

		public byte[] LoadBytes(bool checkExists = false, bool throwErrors = true)
		{
			try
			{
				// With checkExists false a missing file throws from the read instead of returning
				// null.
				if (checkExists && !File.Exists(this.FilePath))
					return null;

				var encryptedBytes = AccessFileSecurely(this.FilePath, () => File.ReadAllBytes(this.FilePath));
				// Decryption needs the same Windows user and the same entropy as when the data was
				// saved.
				return ProtectedData.Unprotect(encryptedBytes, _entropy, DataProtectionScope.CurrentUser);
			}
			catch (Exception ex)
			{
				if (throwErrors)
					throw;
				else
					Log.Instance.WriteException(ex, $"CAUGHT load local file storage: {_storageId}", LogLevels.Verbose);
			}

			return null;
		}

		public bool SaveBytes(byte[] bytes, bool throwErrors = true)
		{
			try
			{
				var encryptedBytes = ProtectedData.Protect(bytes, _entropy, DataProtectionScope.CurrentUser);

				AccessFileSecurely(this.FilePath, () => File.WriteAllBytes(this.FilePath, encryptedBytes));

				return true;
			}
			catch (Exception ex)
			{
				if (throwErrors)
					throw;
				else
					Log.Instance.WriteException(ex, $"CAUGHT save local file storage: {_storageId}", LogLevels.Verbose);
			}

			return false;
		}

		public bool Delete(bool throwErrors = true)
		{
			try
			{
				AccessFileSecurely(this.FilePath, () => File.Delete(this.FilePath));

				return true;
			}
			catch (Exception ex)
			{
				if (throwErrors)
					throw;
				else
					Log.Instance.WriteException(ex, $"CAUGHT delete local file storage: {_storageId}", LogLevels.Verbose);
			}

			return false;
		}

		public bool Exists()
		{
			return File.Exists(this.FilePath);
		}

		public DateTime? GetLastSaveTime()
		{
			// Null when no data file exists; otherwise the file's local last-write time.
			return File.Exists(this.FilePath)
				? this.AccessFileSecurely(this.FilePath, () => File.GetLastWriteTime(this.FilePath))
				: (DateTime?)null;
		}

		public string GetNamesInfo() => "f:" + _fileName + ", k:" + _keyName;


		private string FilePath => Path.Combine(LocalFileStorage.DataDir, _fileName);
		private string KeyFilePath => Path.Combine(LocalFileStorage.DataDir, _keyName);

		private bool TryLoadKey(out byte[] key)
		{
			try
			{
				if (File.Exists(this.KeyFilePath))
				{
					key = AccessFileSecurely(this.KeyFilePath, () => File.ReadAllBytes(this.KeyFilePath));

					return true;
				}
			}
			catch (Exception ex)
			{
				Log.Instance.WriteException(ex, $"load local file storage key: {_storageId}", LogLevels.Verbose);
				throw;
			}

			key = null;
			return false;
		}

		private void SaveKey(byte[] key)
		{
			AccessFileSecurely(this.KeyFilePath, () => File.WriteAllBytes(this.KeyFilePath, key));
		}

		private void AccessFileSecurely(string path, Action action)
		{
			AccessFileSecurely(path, () => { action(); return true; });
		}

		private T AccessFileSecurely<T>(string path, Func<T> action, int retryCount = 0)
		{
			// Monitor locks are re-entrant, so the recursive retry takes the same lock again; the
			// lock stays held through the sleeps.
			lock (GetLock(path))
			{
				try
				{
					return action();
				}
				catch (IOException)
				{
					// Three attempts in total: the first retry follows 125–249 ms, the second
					// 500–999 ms, then the IOException propagates. Other exceptions are not
					// retried.
					if (retryCount == 2)
						throw;

					if (retryCount == 1)
						Thread.Sleep(_rand.Next(500, 1000));
					else
						Thread.Sleep(_rand.Next(125, 250));

					return AccessFileSecurely(path, action, retryCount + 1);
				}
			}
		}

		private object GetLock(string path)
		{
			// Guards the dictionary so concurrent callers get the same lock object for the same
			// path string.
			lock (_parentLock)
			{
				if (!_locks.ContainsKey(path))
					_locks.Add(path, new object());

				return _locks[path];
			}
		}
	}
}
