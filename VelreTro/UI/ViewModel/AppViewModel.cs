/*
 * Presents one licensed application to the launcher UI: it derives status, license-transfer,
 * download, folder and version-channel values from the wrapped UserApplication and the shared
 * LauncherSettings, and raises PropertyChanged so bindings refresh. Mutable state (running
 * operation, progress, pending downloads, files to open) is set from outside; each setter raises a
 * notification only when the value really changes, and also notifies any computed properties that
 * depend on it. GetExecuteArguments turns the app, launcher settings, startup options and queued
 * files into the command line for starting the app. Dispose detaches the handler that the
 * constructor attaches to FilesToOpen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.AuthLib.Data;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;
using Alnolix.Common.Authorization.UserApplicationsApiModel.Utils;
using Alnolix.Common.Logger;
using VelreTro.Debugging;
using VelreTro.Downloads;
using VelreTro.Local;

namespace VelreTro.UI.ViewModel;

public class AppViewModel: INotifyPropertyChanged, IDisposable
{
    public ObservableCollection<string> FilesToOpen { get; } = new ObservableCollection<string>();
    
    /// <summary>
    /// The requested-version check runs only once, here, and only when a specific version is
    /// requested; with none requested, IsRequestedVersionUnavailable stays false.
    /// </summary>
    public AppViewModel(UserApplication app)
    {
        this.App = app;
        
        if (RequestedVersion.Version != null)
        {
            this.IsRequestedVersionUnavailable = RequestedVersion.Version != this.App.Version;
        }

        FilesToOpen.CollectionChanged += FilesToOpen_CollectionChanged;
    }

    public void Dispose()
    {
        FilesToOpen.CollectionChanged -= FilesToOpen_CollectionChanged;
    }

    /// <summary>
    /// Each added file raises this separately, so adding three files sends six notifications.
    /// </summary>
    private void FilesToOpen_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Notify(nameof(HasFilesToOpen));
        Notify(nameof(FilesToOpenStatusText));
    }
    
    public UserApplication App { get; }
    /// <summary>
    /// LocalExePath uses ExePath with a null-forgiving operator, so it should be read only when
    /// this is true.
    /// </summary>
    public bool IsExecutable => !string.IsNullOrEmpty(this.App.Manifest.ExePath);
    public bool HasAddons => this.App.Addons?.Any() ?? false;
    public bool CanExecute => this.IsExecutable && this.App.Status == AppStatuses.OK;
    
    public bool NeedsTransfer => this.App.Status == AppStatuses.NeedsRevalidation;
    
    public bool ShowStatusWarning => this.App.Status != AppStatuses.OK;
    
    /// <summary>
    /// OK and any status not listed map to an empty string. ShowStatusWarning is still true for an
    /// unlisted status other than OK.
    /// </summary>
    public string StatusWarningText => this.App.Status switch {
        AppStatuses.Expired => "Expired license",
        AppStatuses.NeedsRevalidation => "License activated on another computer",
        AppStatuses.IsRevalidating =>
            $"License being transferred ({TransferTimeLeftText})",
        _ => "",
    };

    public bool ShowWarningRefresh =>
        this.App.Status == AppStatuses.IsRevalidating;
    
    /// <summary>
    /// Whole hours and minutes are rounded up by truncating and adding one, while seconds are only
    /// truncated. For example, 2.5 hours gives "3 hours left" and 90 seconds gives "2 minutes
    /// left". Exactly one hour is not over 1 hour, so it reaches the minutes branch and shows "61
    /// minutes left". Because the value depends on DateTime.UtcNow, it changes only when a binding
    /// reads it again.
    /// </summary>
    public string TransferTimeLeftText
    {
        get
        {
            if (!this.App.IsRevalidatingUntil.HasValue) return "";
            
            var timeLeft = this.App.IsRevalidatingUntil.Value - DateTime.UtcNow;

            if (timeLeft < TimeSpan.Zero) return "press F5 to update status";

            if (timeLeft.TotalHours > 1) return $"{(int)timeLeft.TotalHours + 1} hours left";
            if (timeLeft.TotalMinutes > 1) return $"{(int)timeLeft.TotalMinutes + 1} minutes left";
            return $"{(int)timeLeft.TotalSeconds} seconds left";
        }
    }
    private bool _isExecuting;
    public bool IsExecuting
    {
        get => _isExecuting;
        set
        {
            if (_isExecuting != value)
            {
                _isExecuting = value;
                Notify(nameof(IsExecuting));
            }
        }
    }

    private bool _isRunningOperation;
    public bool IsRunningOperation
    {
        get => _isRunningOperation;
        set
        {
            if (_isRunningOperation != value)
            {
                _isRunningOperation = value;
                Notify(nameof(IsRunningOperation));
            }
        }
    }

    /// <summary>
    /// Held for whoever starts a long operation on this app. This class never creates, cancels or
    /// disposes it.
    /// </summary>
    public CancellationTokenSource? OperationCancellation { get; set; } = null;

    private double _operationProgress = 0;
    public double OperationProgress
    {
        get => _operationProgress;
        set
        {
            if (_operationProgress != value)
            {
                _operationProgress = value;
                Notify(nameof(OperationProgress));
            }
        }
    }

    private string? _operationStatusText;
    public string? OperationStatusText
    {
        get => _operationStatusText;
        set
        {
            if (_operationStatusText != value)
            {
                _operationStatusText = value;
                Notify(nameof(OperationStatusText));
            }
        }
    }

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded != value)
            {
                _isExpanded = value;
                Notify(nameof(IsExpanded));
            }
        }
    }

    private IEnumerable<DownloadItem> _pendingDownloadItems = Enumerable.Empty<DownloadItem>(); 
    /// <summary>
    /// The equality check compares references, so assigning a new sequence with the same items
    /// still notifies. The derived properties below enumerate the sequence again on every read.
    /// </summary>
    public IEnumerable<DownloadItem> PendingDownloadItems
    {
        get => _pendingDownloadItems;
        set
        {
            if (_pendingDownloadItems != value)
            {
                _pendingDownloadItems = value;
                
                Notify(nameof(PendingDownloadItems));
                Notify(nameof(IsDownloadRequired));
                Notify(nameof(DownloadFilesCount));
                Notify(nameof(DownloadSizeMB));
                Notify(nameof(DownloadStatusText));
            }
        }
    }

    public bool IsDownloadRequired => PendingDownloadItems.Any();
    public int DownloadFilesCount => PendingDownloadItems.Count();
    /// <summary>
    /// Size is treated as bytes: 3,145,728 bytes gives 3.0, shown as "3.0 MB" in
    /// DownloadStatusText.
    /// </summary>
    public double DownloadSizeMB => PendingDownloadItems.Sum(item => item.RemoteFile.Size) / 1024.0 / 1024.0;
    public string DownloadStatusText => $"{DownloadFilesCount} files ({DownloadSizeMB:0.0} MB)";

    private string _filesStatusText = "not verified";

    public string FilesStatusText
    {
        get => _filesStatusText;
        set
        {
            if (_filesStatusText != value)
            {
                _filesStatusText = value;
                Notify(nameof(FilesStatusText));
            }
        }
    }
    
    public BucketKey AppBucket => new BucketKey(this.App.BucketId, this.App.Version,
        BucketTypes.Application);

    public IEnumerable<BucketKey> AddonBuckets =>
        this.App.Addons?.Select(adn =>
            new BucketKey(adn.BucketId, adn.Version, BucketTypes.Addon)
        ) ?? Enumerable.Empty<BucketKey>();
    
    public IEnumerable<BucketKey> AllBuckets => new[] { AppBucket }.Concat(AddonBuckets);

    public string LocalIconPath => LocalFolders.GetAppIconPath(this.App.Id);
    public string LocalExePath => Path.Combine(LocalFolder, this.App.Manifest.ExePath!);
    /// <summary>
    /// Uses the version-specific folder when it exists on disk and otherwise falls back to the
    /// bucket's current folder, so the result can change after files are installed.
    /// </summary>
    public string LocalFolder
    {
        get
        {
            var verFolder = LocalFolders.GetBucketVersionFolder(AppBucket);
            
            if (Directory.Exists(verFolder)) return verFolder;
		    
            return LocalFolders.GetBucketCurrentFolder(AppBucket);
        }
    }
    /// <summary>
    /// Unlike LocalFolder, addons resolve to their bucket folder directly, without checking for a
    /// version folder. AllLocalFolders places the app folder first.
    /// </summary>
    public IEnumerable<string> LocalAddonFolders =>
        AddonBuckets.Select(b => LocalFolders.GetBucketFolder(b));
    
    public IEnumerable<string> AllLocalFolders =>
        new[] {LocalFolder}.Concat(LocalAddonFolders);

    /// <summary>
    /// Reads the shared settings on every call. No change notification is raised on its own, so
    /// whoever edits AppArguments must call NotifyCustomArgumentsChanged.
    /// </summary>
    public string CustomExecuteArguments => 
        LauncherSettings.Current.AppArguments.ContainsKey(App.Id)
            ? LauncherSettings.Current.AppArguments[App.Id]
            : "";

    public bool HasCustomExecuteArguments =>
        !string.IsNullOrWhiteSpace(CustomExecuteArguments);

    public void NotifyCustomArgumentsChanged()
    {
        Notify(nameof(CustomExecuteArguments));
        Notify(nameof(HasCustomExecuteArguments));
    }

    /// <summary>
    /// Runs lazily, so Directory.GetDirectories throws only on first enumeration if the bucket
    /// folder is missing. The current folder is skipped by exact string comparison. Folder names
    /// that do not parse as an AppVersion are logged and skipped.
    /// </summary>
    public IEnumerable<AppVersion> GetAllLockedAppVersions()
    {
        var bucketFolder = LocalFolders.GetBucketFolder(AppBucket);
        var currentFolder = LocalFolders.GetBucketCurrentFolder(AppBucket);
        
        foreach (var versionFolder in Directory.GetDirectories(bucketFolder))
        {
            if (versionFolder == currentFolder) continue;

            if (AppVersion.TryParse(Path.GetFileName(versionFolder), out var version))
                yield return version;
            else Log.Instance.Write("invalid version folder: " + versionFolder, LogLevels.Error);
        }
    }

    /// <summary>
    /// Switch names come from CommandLineOptions property names through nameof, so renaming one of
    /// those properties changes the argument the started app receives.
    /// </summary>
    public string GetExecuteArguments(string? logFile = null)
    {
        var args = new List<string> {
            $"--{nameof(CommandLineOptions.AppId)}=\"{this.App.Id}\"",
            $"--{nameof(CommandLineOptions.DataDir)}=\"{LocalFolders.LauncherData}\"",
            $"--{nameof(CommandLineOptions.AddonsDir)}=\"{LocalFolders.Addons}\"",
            $"--{nameof(CommandLineOptions.DebugSettingsFile)}=\"{DebugSettings.FilePath}\"",
        };

        if (!string.IsNullOrEmpty(logFile))
            args.Add($"--{nameof(CommandLineOptions.LogFile)}=\"{logFile}\"");
        if (VelreTro.App.Instance.CommandLineOptions.UseStagingServices)
            args.Add($"--{nameof(CommandLineOptions.UseStagingServices)}");
        if (VelreTro.App.Instance.CommandLineOptions.StagingApiAddress != null)
            args.Add($"--{nameof(CommandLineOptions.StagingApiAddress)}=\"{VelreTro.App.Instance.CommandLineOptions.StagingApiAddress}\"");
        
        if (!this.App.IsSessionRequired)
            args.Add($"--{nameof(CommandLineOptions.NoSession)}");

        if (!string.IsNullOrWhiteSpace(this.App.CountryCode))
            args.Add($"--{nameof(CommandLineOptions.CountryCode)}=\"{this.App.CountryCode}\"");
        
        if (LauncherSettings.Current.ExtendConnectionTimeouts)
            args.Add($"--{nameof(CommandLineOptions.ExtendConnectionTimeouts)}");
        
        if (LauncherSettings.Current.UseCustomProxy)
        {
            args.Add($"--{nameof(CommandLineOptions.UseCustomProxy)}");
            args.Add($"--{nameof(CommandLineOptions.ProxyHost)}=\"{LauncherSettings.Current.ProxyHost}\"");
            args.Add($"--{nameof(CommandLineOptions.ProxyPort)}=\"{LauncherSettings.Current.ProxyPort}\"");
        }
        
        if (LauncherSettings.Current.ProxyAuthenticationMode != WebProxyAuthenticationModes.Default)
            args.Add($"--{nameof(CommandLineOptions.ProxyAuthenticationMode)}=\"{LauncherSettings.Current.ProxyAuthenticationMode}\"");
        
        // Only the username and password pass through EscapeQuoted; the other quoted values are
        // inserted as they are. Every mode other than CustomCredentials, Default included, adds
        // the default-credentials switch.
        if (LauncherSettings.Current.ProxyAuthenticationMode == WebProxyAuthenticationModes.CustomCredentials)
        {
            args.Add($"--{nameof(CommandLineOptions.ProxyUsername)}=\"{EscapeQuoted(LauncherSettings.Current.ProxyUsername)}\"");
            args.Add($"--{nameof(CommandLineOptions.ProxyPassword)}=\"{EscapeQuoted(LauncherSettings.Current.ProxyPassword)}\"");
        }
        else args.Add($"--{nameof(CommandLineOptions.ProxyUseDefaultCredentials)}");
        
        if (EnvironmentUtils.UseLowercaseUsername)
            args.Add($"--{nameof(CommandLineOptions.UseLowercaseProfileName)}");

        // Appended unquoted, so one setting can carry several switches.
        if (!string.IsNullOrWhiteSpace(CustomExecuteArguments))
            args.Add(CustomExecuteArguments);

        // Queued files come last, each wrapped in quotes, in the order they were added.
        foreach (var file in FilesToOpen)
            args.Add("\"" + file + "\"");
        
        return string.Join(' ', args);
    }

    /// <summary>
    /// The value as it goes between quotes on a command line: each quote is escaped and the
    /// backslashes before a quote or at the end are doubled, so the started app reads it unchanged.
    /// </summary>
    private static string EscapeQuoted(string? value) =>
        Regex.Replace(Regex.Replace(value ?? "", @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1");

    /// <summary>
    /// Contains uses the default ordinal, case-sensitive string comparison, so the same path
    /// written with different casing is queued twice.
    /// </summary>
    public void AddFilesToOpen(IEnumerable<string> files)
    {
        foreach (var file in files)
            if (!FilesToOpen.Contains(file)) FilesToOpen.Add(file);
    }
    
    public bool HasFilesToOpen => FilesToOpen.Any();
    public string FilesToOpenStatusText => string.Join(", ", FilesToOpen.Select(f => Path.GetFileName(f)));

    /// <summary>
    /// A missing AppVersions dictionary turns the null-conditional into null, which ?? turns into
    /// true, so both a null dictionary and an absent app id yield a fresh Stable request.
    /// </summary>
    public RequestedAppVersion RequestedVersion
    {
        get
        {
            if (!LauncherSettings.Current.AppVersions?.ContainsKey(App.Id) ?? true)
                return new RequestedAppVersion {Channel = AppChannels.Stable};

            return LauncherSettings.Current.AppVersions[App.Id];
        }
    }
    
    private bool _isRequestedVersionUnavailable;

    public bool IsRequestedVersionUnavailable
    {
        get => _isRequestedVersionUnavailable;
        set
        {
            if (_isRequestedVersionUnavailable != value)
            {
                _isRequestedVersionUnavailable = value;
                Notify(nameof(IsRequestedVersionUnavailable));
            }
        }
    }
    
    /// <summary>
    /// Relies on the numeric order of AppChannels: the warning appears only for a channel more than
    /// one step above Stable.
    /// </summary>
    public bool ShowChannelWarning => RequestedVersion.Channel > AppChannels.Stable + 1;

    /// <summary>
    /// Clears the unavailable flag instead of comparing against App.Version again, as the
    /// constructor does.
    /// </summary>
    public void OnRequestedVersionChanged()
    {
        this.IsRequestedVersionUnavailable = false;
        Notify(nameof(RequestedVersion));
        Notify(nameof(ShowChannelWarning));
    }

    void Notify(string pName)
    {    
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(pName));    
    }    
    
    public event PropertyChangedEventHandler? PropertyChanged;    
}
