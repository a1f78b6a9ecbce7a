/*
 * Keeps an application's local files in step with the file lists of its storage buckets. Bucket
 * metadata registered through AddBuckets is matched by hash against files on disk to build
 * download items. UpdateDownloadItems keeps the outdated ones on the view model, UpdateAppFiles
 * then copies or downloads them and rebuilds that list, and DeleteUnlistedFiles removes or backs
 * up files that no bucket lists. AddBuckets must therefore have supplied every bucket an
 * application uses before the other calls, or GetDownloadItems throws. LastCallFailed records HTTP
 * failures and raises PropertyChanged when it changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Alnolix.Common.Authorization.AuthLib.Debugging;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;
using VelreTro.Local;
using VelreTro.UI.ViewModel;
using VelreTro.Utils;

namespace VelreTro.Downloads
{
    public class AppFilesUpdater : IConnectionClient, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// One client serves icon and file requests, including concurrent ones from parallel
        /// downloads, and is released in Dispose.
        /// </summary>
        private HttpClient _httpClient;
        private bool _lastCallFailed;

        public AppFilesUpdater()
        {
            _httpClient = AppUtils.GetHttpClient();
            _buckets = new();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string ConnectionName => "Storage";

        /// <summary>
        /// Any failed HTTP call here sets it true; only a completed icon update sets it back to
        /// false.
        /// </summary>
        public bool LastCallFailed
        {
            get { return _lastCallFailed; }
            set
            {
                if (_lastCallFailed != value)
                {
                    _lastCallFailed = value;
                    Notify(nameof(LastCallFailed));
                }
            }
        }

        /// <summary>
        /// Entries are keyed by bucket key, so a bucket added again with the same key replaces the
        /// earlier one.
        /// </summary>
        public void AddBuckets(IEnumerable<Bucket> buckets)
        {
            foreach (var bucket in buckets)
            {
                _buckets[bucket.GetKey()] = bucket;
            }
        }

        /// <summary>
        /// Only outdated items are kept, and when two buckets map files to the same local path, the
        /// first item in enumeration order wins. A missing bucket or I/O error is logged and shown,
        /// and the previous pending list is left unchanged.
        /// </summary>
        public void UpdateDownloadItems(AppViewModel appVM)
        {
            try
            {
                appVM.PendingDownloadItems = GetDownloadItems(appVM)
                    .Where(item => !item.IsUpToDate)
                    .DistinctBy(item => item.LocalPath)
                    .ToArray();
            }
            catch(Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Update app download items");
            }
        }

        /// <summary>
        /// Downloads the icon only when it has a non-blank URL and the cached hash of the local
        /// icon differs from the listed one. A forced-offline or cancellation exception is logged
        /// and swallowed; only HttpRequestException is rethrown, wrapped as ConnectionException.
        /// </summary>
        public async Task UpdateAppIcon(AppViewModel appViewModel, CancellationToken cancelToken = default)
        {
            try
            {
                if ((!string.IsNullOrWhiteSpace(appViewModel.App.Icon?.URL) &&
                    (FileHashesCache.Get(appViewModel.LocalIconPath) != appViewModel.App.Icon.Hash)))
                {
                    Alnolix.Common.Logger.Log.Instance.Write($"Updating app icon: {appViewModel.App.Name}");

                    // This check comes after the hash comparison, so an icon that is already
                    // current needs no storage access even when offline is forced.
                    FileSynchronizedSettings<VelreTro.Debugging.DebugSettings>.Current.ThrowIfForceOffline("ForceStorageOffline");

                    // ResponseHeadersRead lets the body be streamed into the file instead of being
                    // buffered first.
                    using (var response = await _httpClient.GetAsync(appViewModel.App.Icon.URL,
                        HttpCompletionOption.ResponseHeadersRead, cancelToken))
                    {
                        // An error status keeps the stored icon and counts as a failed call, but
                        // does not stop the refresh of the other applications.
                        if (!response.IsSuccessStatusCode)
                        {
                            LastCallFailed = true;
                            return;
                        }
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            using (var fileStream = File.Open(appViewModel.LocalIconPath, FileMode.Create))
                            {
                                await contentStream.CopyToAsync(fileStream, cancelToken);
                            }
                        }
                    }
                    LastCallFailed = false;
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, $"Updating app icon: {appViewModel.App.Id}");

                if (ex is HttpRequestException)
                {
                    LastCallFailed = true;
                    throw new Alnolix.Common.Authorization.AuthLib.Exceptions.ConnectionException(ex as HttpRequestException);
                }
            }
        }
        public void DeleteUnlistedFiles(AppViewModel appVM)
        {
            try
            {
                // Materialized once, so the count and the loop share a single directory scan.
                var unlistedFiles = GetUnlistedLocalFiles(appVM).ToArray();

                if (unlistedFiles.Any())
                {
                    Alnolix.Common.Logger.Log.Instance.Write($"found {unlistedFiles.Count()} unlisted files, deleting (backup: {LauncherSettings.Current.BackupUnlistedFiles})");
                }

                foreach (var file in unlistedFiles)
                {
                    // Each file has its own try, so one locked or missing file does not stop the
                    // rest.
                    try
                    {
                        Alnolix.Common.Logger.Log.Instance.Write("unlisted: " + Path.GetFileName(file), Alnolix.Common.Logger.LogLevels.Debug);

                        if (LauncherSettings.Current.BackupUnlistedFiles)
                        {
                            // The Guid prefix keeps backups of files with the same name, from
                            // different folders or runs, from overwriting each other in the backup
                            // folder.
                            var filename = $"{Guid.NewGuid()}_{Path.GetFileName(file)}";
                            var dest = Path.Combine(LocalFolders.Bak, filename);
                            File.Move(file, dest);

                        }
                        else
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppUtils.LogAndShowError(ex, "Deleting unlisted file: " + file);
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Deleting unlisted files");
            }
        }

        /// <summary>
        /// Works only from appVM.PendingDownloadItems, so UpdateDownloadItems must have run first.
        /// Connection failures surface as ConnectionException, and cancellation or forced offline
        /// propagate. In every case the finally block rebuilds the pending list, so files already
        /// written drop out of it.
        /// </summary>
        public async Task UpdateAppFiles(AppViewModel appVM, UpdateDownloadStatusEvent updateDownloadStatusHandler = null, CancellationToken cancelToken = default)
        {
            try
            {
                if (appVM.PendingDownloadItems.Any())
                {
                    // Progress totals come from the view model; the split into downloads and local
                    // copies below only feeds the log.
                    int totalFiles = appVM.DownloadFilesCount;
                    double totalSizeMB = appVM.DownloadSizeMB;

                    var files = appVM.PendingDownloadItems.Where(i => !i.IsLocalCopy).ToArray();
                    var fileCount = files.Length;
                    var fileSize = files.Sum(i => i.RemoteFile.Size) / 1024.0 / 1024.0;

                    var localCopies = appVM.PendingDownloadItems.Where(i => i.IsLocalCopy).ToArray();
                    var localCopyFileCount = localCopies.Length;
                    var localCopySize = localCopies.Sum(i => i.RemoteFile.Size) / 1024.0 / 1024.0;

                    Alnolix.Common.Logger.Log.Instance.Write("folder: " + appVM.LocalFolder);
                    Alnolix.Common.Logger.Log.Instance.Write($"file update status: {totalFiles} files ({totalSizeMB:F1} MB)");
                    Alnolix.Common.Logger.Log.Instance.Write($"         downloads: {fileCount} files ({fileSize:F1} MB)");
                    Alnolix.Common.Logger.Log.Instance.Write($"      local copies: {localCopyFileCount} files ({localCopySize:F1} MB)");

                    // Shared byte counter for both copy and download progress; parallel workers
                    // update it with Interlocked.Add, so no increment is lost. For example, after
                    // 1,048,576 and then 2,097,152 bytes, the handler receives 3.0 MB.
                    long downloadedBytes = 0;

                    if (LauncherSettings.Current.EnableParallelFileDownloads)
                    {
                        // At most six items transfer at once; the token stops new items from
                        // starting and is passed to each transfer.
                        await Parallel.ForEachAsync(appVM.PendingDownloadItems, new ParallelOptions { CancellationToken = cancelToken, MaxDegreeOfParallelism = 6 }, async (item, ct) =>
                            {
                                await DownloadItem(item, ct);
                            });
                    }
                    else
                    {
                        foreach (var item in appVM.PendingDownloadItems)
                        {
                            await DownloadItem(item, cancelToken);
                        }
                    }


                    #region local functions
                    // Tries a local copy first and falls back to downloading when the copy fails,
                    // so a bad sibling copy costs only a network retry.
                    async Task DownloadItem(DownloadItem item, CancellationToken cancelToken)
                    {
                        cancelToken.ThrowIfCancellationRequested();

                        var type = item.Bucket.Type == BucketTypes.Addon ? "addon" : "app";

                        Alnolix.Common.Logger.Log.Instance.Write($"Updating {type} file: {item.RemoteFile.Path} (bucket: {item.Bucket})");

                        Directory.CreateDirectory(Path.GetDirectoryName(item.LocalPath));

                        if (item.IsLocalCopy && TryCopyLocalFile(item, out long fileSize))
                        {
                            // Report progress for local file copy
                            long bytes = Interlocked.Add(ref downloadedBytes, fileSize);
                            updateDownloadStatusHandler?.Invoke(totalFiles, bytes / 1024.0 / 1024.0, totalSizeMB);
                            return;
                        }

                        try
                        {
                            // Local copies return before this check, so forced storage offline
                            // still lets files be restored from sibling folders.
                            FileSynchronizedSettings<VelreTro.Debugging.DebugSettings>.Current.ThrowIfForceOffline("ForceStorageOffline");

                            // EnsureSuccessStatusCode turns an error status into
                            // HttpRequestException, which the catch below reports as a connection
                            // failure.
                            using (HttpResponseMessage response = await _httpClient.GetAsync(item.RemoteFile.URL,
                                HttpCompletionOption.ResponseHeadersRead, cancelToken))
                            using (Stream contentStream = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                            using (var fileStream = File.Open(item.LocalPath, FileMode.Create))
                            {
                                // The callback adds each reported chunk to the shared total, then
                                // reports totalFiles, megabytes done so far and total megabytes.
                                await AppUtils.CopyStreamWithProgress(contentStream, fileStream, (bytes, totalBytes) => { long total = Interlocked.Add(ref downloadedBytes, bytes); updateDownloadStatusHandler?.Invoke(totalFiles, total / 1024.0 / 1024.0, totalSizeMB); }, 131072L, cancelToken);
                            }
                        }
                        catch (HttpRequestException ex)
                        {
                            LastCallFailed = true;
                            throw new Alnolix.Common.Authorization.AuthLib.Exceptions.ConnectionException(ex);
                        }
                    }
                    #endregion

                }

            }
            finally
            {
                // Runs on success, failure and cancellation alike, re-reading local hashes so the
                // pending list shows only what is still outdated.
                UpdateDownloadItems(appVM);
            }
        }

        /// <summary>
        /// Overwrites the target and stamps it with the current time rather than the source's; the
        /// returned size is the copied file's length. Any failure is logged and returns false with
        /// size 0, leaving the caller to download instead.
        /// </summary>
        private bool TryCopyLocalFile(DownloadItem item, out long fileSize)
        {
            try
            {
                Alnolix.Common.Logger.Log.Instance.Write($"  copying local file: {item.LocalCopySourcePath}");
                File.Copy(item.LocalCopySourcePath, item.LocalPath, true);
                File.SetLastWriteTime(item.LocalPath, DateTime.Now);
                fileSize = new FileInfo(item.LocalPath).Length;
                return true;
            }
            catch (Exception ex)
            {
                Alnolix.Common.Logger.Log.Instance.Write("Local file copy failed: " + ex.Message);
                fileSize = 0;
                return false;
            }
        }

        /// <summary>
        /// Compares against all items, up-to-date or not, so only files that no bucket lists are
        /// reported. Paths must match exactly, case included.
        /// </summary>
        public IEnumerable<string> GetUnlistedLocalFiles(AppViewModel appVM)
        {
            var items = GetDownloadItems(appVM).ToArray();

            var unlistedFiles = new List<string>();

            foreach (var file in GetLocalFiles(appVM))
            {
                if (!items.Any(item => item.LocalPath == file))
                {
                    unlistedFiles.Add(file);
                }
            }

            return unlistedFiles;
        }

        /// <summary>
        /// Scans the application folder and every addon bucket folder recursively; a missing folder
        /// makes Directory.GetFiles throw when the result is enumerated.
        /// </summary>
        private IEnumerable<string> GetLocalFiles(AppViewModel appVM)
        {
            var folders = new List<string> { appVM.LocalFolder };
            folders.AddRange(appVM.AddonBuckets.Select(b => LocalFolders.GetBucketFolder(b)));

            return folders.SelectMany(f => Directory.GetFiles(f, "*", SearchOption.AllDirectories));
        }

        Dictionary<BucketKey, Bucket> _buckets;

        /// <summary>
        /// This is a lazy iterator, so the missing-bucket exception and directory errors appear
        /// only when the caller enumerates.
        /// </summary>
        private IEnumerable<DownloadItem> GetDownloadItems(AppViewModel appVM)
        {
            foreach (var bucketKey in appVM.AllBuckets)
            {
                if (!_buckets.ContainsKey(bucketKey))
                    throw new Exceptions.LauncherException($"files updater: missing bucket: {bucketKey}");

                var targetFolder = LocalFolders.GetBucketFolder(bucketKey);
                var localSourceFolders = new string[] { };

                // Under an application bucket folder, the app's own folder is the target and every
                // other subfolder is a possible copy source.
                if (bucketKey.Type == BucketTypes.Application)
                {
                    localSourceFolders = Directory.GetDirectories(targetFolder).Where(vf => !string.Equals(vf, appVM.LocalFolder, StringComparison.OrdinalIgnoreCase)).ToArray();
                    targetFolder = appVM.LocalFolder;
                }

                foreach (var file in _buckets[bucketKey].Files)
                {
                    // GetFullPath resolves any .. segments, so a listed path such as
                    // ..\other\x.dll ends up outside the target and is skipped below.
                    var localPath = Path.GetFullPath(Path.Combine(targetFolder, file.Path));

                    if (!IsInsideFolder(targetFolder, localPath))
                    {
                        Alnolix.Common.Logger.Log.Instance.Write($"files updater: skipping file outside of bucket folder: {file.Path} (bucket: {bucketKey})");
                        continue;
                    }

                    // A file counts as current only when its cached local hash equals the listed
                    // hash.
                    string localHash = FileHashesCache.Get(localPath);
                    var item = new DownloadItem
                    {
                        RemoteFile = file,
                        Bucket = bucketKey,
                        LocalPath = localPath,
                        LocalHash = localHash,
                        IsUpToDate = localHash == file.Hash
                    };

                    if (!item.IsUpToDate)
                    {
                        // The first sibling folder holding a file with the listed hash becomes the
                        // copy source; if there is none, LocalCopySourcePath stays unset.
                        foreach (var localSourceFolder in localSourceFolders)
                        {
                            var copyPath = Path.Combine(localSourceFolder, file.Path);

                            if (File.Exists(copyPath) && FileHashesCache.Get(copyPath) == file.Hash)
                            {
                                item.LocalCopySourcePath = copyPath;
                                break;
                            }
                        }
                    }

                    yield return item;
                }
            }
        }

        /// <summary>
        /// Appending a separator stops a sibling folder with a common prefix from passing. For
        /// folder C:\Apps\A the root is C:\Apps\A\, so C:\Apps\AB\f.dll fails while C:\Apps\A\f.dll
        /// passes. An empty folder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string fullPath)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!Path.EndsInDirectorySeparator(root))
                root += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
        private void Notify(string pName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(pName));
        }
    }
}
