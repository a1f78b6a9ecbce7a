/*
 * Keeps one shared instance of T per settings type in step with a JSON file. StartFileSync loads
 * the file once and then watches it, and every change, delete or rename reloads it. Loading
 * populates the existing Current object in place instead of replacing it, so references held
 * elsewhere stay valid. A missing file resets Current to T's defaults. Each read waits a random
 * delay and is retried once after an IOException.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Alnolix.Common.Logger;
using Newtonsoft.Json;

namespace Alnolix.Common.Authorization.AuthLib.Debugging
{
    public class FileSynchronizedSettings<T> where T : new()
    {
        /// <summary>
        /// Created once and never reassigned; only its properties change.
        /// </summary>
        public static T Current { get; } = new T();

        private static readonly Random _rand = Random.Shared;
        /// <summary>
        /// Serializes PopulateObject calls, since watcher events can arrive on different threads at
        /// the same time.
        /// </summary>
        private static readonly object _populateLock = new object();
        private static FileSystemWatcher _watcher;
        private static string _watchedFile;

        /// <summary>
        /// Calling this again disposes the previous watcher first. Load and watcher failures are
        /// only logged, so the method never throws for a bad path. The watcher covers the file's
        /// directory, filtered to the file name.
        /// </summary>
        public static async Task StartFileSync(string path)
        {
            Log.Instance.Write($"start file sync: {path}", LogLevels.Info);

            if (_watcher != null)
            {
                try
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                }
                catch (Exception e)
                {
                    Log.Instance.WriteException(e, $"disposing previous file sync: {_watchedFile}", LogLevels.Navigation);
                }
            }

            try
            {
                _watchedFile = path;
                await LoadFromFile();
            }
            catch (Exception e)
            {
                Log.Instance.WriteException(e, $"start file sync: {path}", LogLevels.Info);
            }

            try
            {
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path))
                {
                    Filter = Path.GetFileName(path),
                    EnableRaisingEvents = true
                };

                _watcher.Changed += (s, e) => OnSyncedFileChanged($"synced file changed: {_watchedFile}");
                _watcher.Deleted += (s, e) => OnSyncedFileChanged($"synced file removed: {_watchedFile}");
                _watcher.Renamed += (s, e) => OnSyncedFileChanged($"synced file removed: {_watchedFile}");
            }
            catch (Exception e)
            {
                Log.Instance.WriteException(e, $"start file sync: {_watchedFile}", LogLevels.Info);
            }
        }

        /// <summary>
        /// Because this is async void, every exception is caught here; nothing else could observe
        /// it.
        /// </summary>
        private static async void OnSyncedFileChanged(string logMessage)
        {
            try
            {
                Log.Instance.Write(logMessage, LogLevels.Info);
                await LoadFromFile();
            }
            catch (Exception e)
            {
                Log.Instance.WriteException(e, logMessage, LogLevels.Info);
            }
        }

        /// <summary>
        /// Returns true when the file was read. When the file is missing, populating from a
        /// serialized new T() resets every property: a flag set to true in the file goes back to
        /// T's default.
        /// </summary>
        private static async Task<bool> LoadFromFile()
        {
            if (File.Exists(_watchedFile))
            {
                var strSettings = await DelayFileRead();

                lock (_populateLock) JsonConvert.PopulateObject(strSettings, Current);
                return true;
            }

            Log.Instance.Write($"sync file doesn't exist: {_watchedFile}", LogLevels.Navigation);

            lock (_populateLock) JsonConvert.PopulateObject(JsonConvert.SerializeObject(new T()), Current);
            return false;
        }

        /// <summary>
        /// The first attempt waits 500 to 999 ms and the retry waits 0 to 249 ms, because Next's
        /// upper bound is exclusive. A second IOException propagates to the caller.
        /// </summary>
        private static async Task<string> DelayFileRead(bool retry = true)
        {
            try
            {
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
