/*
 * Keeps one shared settings instance per T in sync with a JSON file on disk. StartFileSync
 * replaces any earlier watcher, loads the file once, then watches its directory filtered to the
 * file name, so every change, delete or rename triggers another load. A load copies the file's
 * values into the existing Current object under a lock, or resets it to a fresh T's values when
 * the file is gone, so holders of Current see updates without fetching it again.
 */
using Alnolix.Authorization.Logger;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Alnolix.Authorization.AuthLib.Debugging
{
	public class FileSynchronizedSettings<T> where T : new()
	{
		static Random _rand = Random.Shared;
		static readonly object _populateLock = new object();

		/// <summary>
		/// Never replaced; loads change this object in place, and statics exist once per closed T.
		/// </summary>
		public static T Current { get; } = new T();

		private static FileSystemWatcher _watcher;
		private static string _watchedFile;

		public static async Task StartFileSync(string path)
		{
			Log.Instance.Write("start file sync: " + path, LogLevels.Verbose);

			if (_watcher != null)
			{
				try
				{
					_watcher.EnableRaisingEvents = false;
					_watcher.Dispose();
				}
				catch (Exception ex)
				{
					Log.Instance.WriteException(ex, "disposing previous file sync: " + _watchedFile, LogLevels.Info);
				}
			}

			try
			{
				_watchedFile = path;

				await LoadFromFile();
			}
			catch (Exception ex)
			{
				Log.Instance.WriteException(ex, "start file sync: " + path, LogLevels.Verbose);
			}

			try
			{
				_watcher = new FileSystemWatcher(Path.GetDirectoryName(path));
				_watcher.Filter = Path.GetFileName(path);
				_watcher.EnableRaisingEvents = true;
				_watcher.Changed += (s, e) => OnSyncedFileChanged("synced file changed: " + _watchedFile);
				_watcher.Deleted += (s, e) => OnSyncedFileChanged("synced file removed: " + _watchedFile);
				_watcher.Renamed += (s, e) => OnSyncedFileChanged("synced file removed: " + _watchedFile);
			}
			catch (Exception ex)
			{
				Log.Instance.WriteException(ex, "start file sync: " + _watchedFile, LogLevels.Verbose);
			}
		}

		private static async void OnSyncedFileChanged(string logMessage)
		{
			try
			{
				Log.Instance.Write(logMessage, LogLevels.Verbose);

				await LoadFromFile();
			}
			catch (Exception ex)
			{
				Log.Instance.WriteException(ex, logMessage, LogLevels.Verbose);
			}
		}

		private static async Task<bool> LoadFromFile()
		{
			if (File.Exists(_watchedFile))
			{
				var strSettings = await DelayFileRead();

				lock (_populateLock) Newtonsoft.Json.JsonConvert.PopulateObject(strSettings, Current);
				return true;
			}

			Log.Instance.Write("sync file doesn't exist: " + _watchedFile, LogLevels.Info);

			// Round-trips a new T through JSON so every property returns to its default, raising
			// change notifications for values that differ.
			lock (_populateLock) Newtonsoft.Json.JsonConvert.PopulateObject(Newtonsoft.Json.JsonConvert.SerializeObject(new T()), Current);
			return false;
		}

		private static async Task<string> DelayFileRead(bool retry = true)
		{
			try
			{
				// The first attempt waits 500–999 ms so the writer can finish; the single retry
				// after an IOException waits 0–249 ms, and a second IOException propagates.
				await Task.Delay(retry ? _rand.Next(500, 1000) : _rand.Next(0, 250));
				return File.ReadAllText(_watchedFile);
			}
			catch (IOException)
			{
				if (retry)
				{
					return await DelayFileRead(false);
				}
				else
				{
					throw;
				}
			}
		}
	}
}
