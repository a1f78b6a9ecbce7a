/*
 * Builds the launcher's folder layout under a data root, with the downloads folder movable by
 * settings. Initialize must run first: it sets DataRoot and creates the folders using the default
 * downloads location. InitializeWithSettings then applies the settings and subscribes to their
 * changes, which re-resolve Downloads or prune old logs. Bak, Addons and bucket paths are computed
 * from Downloads on each access, so they follow its current value.
 */
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;
using Alnolix.Common.Logger;
using VelreTro.Downloads;
using VelreTro.Utils;
using System;
using System.IO;
using System.Linq;

namespace VelreTro.Local
{
    public class LocalFolders
    {
        private static readonly string DefaultDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Alnolix");

        /// <summary>
        /// Both stay null until Initialize runs, and every derived path property reads them.
        /// </summary>
        public static string DataRoot { get; private set; } = null!;
        public static string Downloads { get; private set; } = null!;

        private static string DefaultDownloads => Path.Combine(DataRoot, "Downloads");
        public static string LauncherData => Path.Combine(DataRoot, "LauncherData");
        public static string Logs => Path.Combine(DataRoot, "Logs");
        public static string Bak => Path.Combine(Downloads, "bak");
        public static string Addons => Path.Combine(Downloads, "addons");

        public static void Initialize(string? customDataRoot = null)
        {
            DataRoot = customDataRoot ?? DefaultDataRoot;
            CreateFolder(DataRoot);

            Downloads = DefaultDownloads;
            CreateFolder(Downloads);

            CreateFolder(LauncherData);
            CreateFolder(Logs);
            CreateFolder(Bak);
            CreateFolder(Addons);
        }

        public static void InitializeWithSettings()
        {
            UpdateDownloadsFolder();
            TryDeleteOldLogs();

            LauncherSettings.Current.PropertyChanged += (s, e) =>
            {
                // A property name of "*" counts as a change to every setting, so both branches
                // run.
                if (e.PropertyName == nameof(LauncherSettings.UseDefaultDownloadsDir) ||
                    e.PropertyName == nameof(LauncherSettings.CustomDownloadsDir) ||
                    e.PropertyName == "*")
                {
                    UpdateDownloadsFolder();
                }

                if (e.PropertyName == nameof(LauncherSettings.DeleteOldLogs) ||
                    e.PropertyName == "*")
                {
                    TryDeleteOldLogs();
                }
            };
        }

        private static void UpdateDownloadsFolder()
        {
            Log.Instance.RunBlockWithLogging("downloads dir", (log) =>
            {
                if (LauncherSettings.Current.UseDefaultDownloadsDir)
                {
                    Downloads = DefaultDownloads;
                    log($"default: {Downloads}");
                }
                else if (IsValidDownloadsDirSetting(LauncherSettings.Current))
                {
                    Downloads = ResolveDownloadsDirSetting(LauncherSettings.Current);
                    log($"custom: {Downloads}");
                }
                else
                {
                    //invalid setting handling
                    Downloads = DefaultDownloads;
                    // This fallback keeps Downloads on a usable folder when the custom one fails
                    // the write-access check.
                    log($"invalid custom folder, using default: {Downloads}");
                }

                // Creating the folders here leaves a newly chosen downloads directory ready for
                // use.
                CreateFolder(Downloads);
                CreateFolder(Bak);
            });
        }

        private static void TryDeleteOldLogs()
        {
            if (!LauncherSettings.Current.DeleteOldLogs)
                return;

            try
            {
                Log.Instance.Write("deleting old log files");
                foreach (var logFilePath in Directory.GetFiles(Logs, "*.log.txt", SearchOption.TopDirectoryOnly))
                {
                    // Each file has its own try, so one file that can't be deleted doesn't stop
                    // the rest.
                    try
                    {
                        // For example, a log last written 14.5 days ago gives TotalDays 14.5 and
                        // is deleted, while one written 13.9 days ago is kept.
                        if ((DateTime.Now - File.GetLastWriteTime(logFilePath)).TotalDays > 14)
                        {
                            Log.Instance.Write($"deleting: {logFilePath}", LogLevels.FineExceptWarnings);
                            File.Delete(logFilePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppUtils.LogAndShowError(ex, "Deleting old log file: " + logFilePath, silent: true);
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Checking old log files", silent: true);
            }
        }

        private static void CreateFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                Log.Instance.Write($"creating folder: {path}");
                Directory.CreateDirectory(path);
            }
        }

        public static bool IsValidDownloadsDirSetting(LauncherSettings settings) => IsValidDownloadsDirSetting(settings.UseDefaultDownloadsDir, settings.CustomDownloadsDir);
        /// <summary>
        /// When useDefault is true the custom folder is ignored; otherwise the setting is valid
        /// only if AppUtils.HasWriteAccess accepts that folder.
        /// </summary>
        public static bool IsValidDownloadsDirSetting(bool useDefault, string? customFolder) => useDefault || AppUtils.HasWriteAccess(customFolder);

        public static string ResolveDownloadsDirSetting(LauncherSettings settings) => ResolveDownloadsDirSetting(settings.UseDefaultDownloadsDir, settings.CustomDownloadsDir);
        /// <summary>
        /// GetFullPath makes a relative custom folder absolute against the current working
        /// directory, and the null-forgiving operator takes customFolder as set whenever useDefault
        /// is false.
        /// </summary>
        public static string ResolveDownloadsDirSetting(bool useDefault, string? customFolder) => useDefault ? DefaultDownloads : Path.GetFullPath(customFolder!);

        public static string GetAppIconPath(Guid appId) => Path.Combine(Downloads, $"icon_{appId}");
        /// <summary>
        /// Addon buckets go under Addons and all others directly under Downloads, each in a folder
        /// named by the bucket ID.
        /// </summary>
        public static string GetBucketFolder(BucketKey key) => Path.Combine(key.Type == BucketTypes.Addon ? Addons : Downloads, key.Id.ToString());
        public static string GetBucketCurrentFolder(BucketKey key) => Path.Combine(GetBucketFolder(key), "current");
        /// <summary>
        /// Each version gets its own folder beside the bucket's "current" folder.
        /// </summary>
        public static string GetBucketVersionFolder(BucketKey key) => Path.Combine(GetBucketFolder(key), key.Version.ToString());
    }
}
