/*
 * A WPF dialog for choosing which version of one application to request, and which versions to
 * keep as separate "locked" folders on disk. On load it fetches the bucket's version list from the
 * auth API, or falls back to the versions already locked locally when that call fails. Each item
 * is marked selected if it matches the saved requested version, and locked if its version folder
 * exists. Lock toggles only change in-memory flags; Save first makes the disk match them and then
 * stores the selected version in launcher settings. Dev mode lives in shared debug settings, which
 * are watched from construction until close, and it changes which versions and channels are shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.AuthLib.Debugging;
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;
using Alnolix.Common.Authorization.UserApplicationsApiModel.Utils;
using Alnolix.Common.Logger;
using VelreTro.Utils;
using VelreTro.Local;
using VelreTro.UI.ViewModel;
using VelreTro.Debugging;
using VelreTro.Downloads;

namespace VelreTro.UI.Dialogs
{
    public partial class AppVersionDialog : Window
    {
        /// <summary>
        /// Applies only when locking another version, and counts locked items in AvailableVersions,
        /// so locked folders of versions missing from the list are not counted.
        /// </summary>
        private const int MaxLockedVersions = 5;
        /// <summary>
        /// Number of logo clicks that turns dev mode on; the counter is never reset, so clicks add
        /// up over the dialog's lifetime.
        /// </summary>
        private const int onDevModeEnableClickCount = 8;

        private ViewModel _model;
        private AuthApiClient _apiClient;
        /// <summary>
        /// Incremented only while dev mode is off; see AppLogo_MouseDown.
        /// </summary>
        private int _devModeClickCount = 0;

        public AppVersionDialog(AppViewModel appVM, AuthApiClient apiClient)
        {
            InitializeComponent();
            _apiClient = apiClient;
            _model = new ViewModel { AppVM = appVM };
            DataContext = _model;
            // The settings object is shared, so this handler is removed in Window_Closed;
            // otherwise the event would keep a reference to the closed dialog and keep calling it.
            FileSynchronizedSettings<DebugSettings>.Current.PropertyChanged += DebugSettings_PropertyChanged;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            FileSynchronizedSettings<DebugSettings>.Current.PropertyChanged -= DebugSettings_PropertyChanged;
        }

        private void DebugSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // VisibleVersions hides suffixed versions unless dev mode is on, so bindings must
            // re-read it when that flag flips.
            if (e.PropertyName == nameof(DebugSettings.IsDevMode))
            {
                _model.FireVisibleVersionsChanged();
            }
        }

        /// <summary>
        /// Being async void, this handler catches everything itself, because an exception could not
        /// reach any caller; the finally clears the busy overlay on success and on failure.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _model.OperationText = "Loading...";
                _model.IsRunningOperation = true;

                // Read before the await so the saved request is taken as it stood when the window
                // loaded.
                var requestedVersion = GetCurrentRequestedVersion(_model.AppVM.App.Id);
                var items = await GetAvailableVersions();
                foreach (var item in items)
                {
                    // Keys are built from the version's string form, the same way Lock,
                    // RemoveOldVersions and UpdateVersionFolders build them, so all of them
                    // address the same folder.
                    var bucketKey = new BucketKey(_model.AppVM.App.BucketId, item.Value.ToString(), BucketTypes.Application);
                    item.IsSelected = bucketKey.Version == requestedVersion?.Version;
                    // Locked state is taken straight from disk: a version counts as locked exactly
                    // when its version folder exists.
                    item.IsLocked = Directory.Exists(LocalFolders.GetBucketVersionFolder(bucketKey));
                }
                _model.AvailableVersions = items;

                // Must run after AvailableVersions is set, because GetOldLockedVersions compares
                // against that list; against the initial empty list every locked version would
                // count as old.
                _model.ShowOldLockedVersionsWarning = GetOldLockedVersions().Any();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "App versions: load", this);
            }
            finally
            {
                _model.IsRunningOperation = false;
            }
        }

        /// <summary>
        /// Returns the app's saved request, or a Stable-channel request carrying no explicit
        /// version when none is saved.
        /// </summary>
        private RequestedAppVersion GetCurrentRequestedVersion(Guid appId)
        {
            if (LauncherSettings.Current.AppVersions.ContainsKey(_model.AppVM.App.Id))
            {
                return LauncherSettings.Current.AppVersions[_model.AppVM.App.Id];
            }
            return new RequestedAppVersion { Channel = AppChannels.Stable };
        }

        /// <summary>
        /// Returns items sorted newest first. Remote items carry the channels whose current version
        /// string equals the item's string; for example, with CurrentVersions {Stable: "1.2", Beta:
        /// "1.3"}, the 1.3 item gets Beta. Offline items carry no channels.
        /// </summary>
        private async Task<IEnumerable<VersionItem>> GetAvailableVersions()
        {
            IEnumerable<VersionItem> result;

            try
            {
                var response = await _apiClient.GetBucketVersions(_model.AppVM.App.BucketId, true);
                // ToArray fixes the item objects; a lazy query would build new VersionItems on
                // every enumeration and lose the IsSelected and IsLocked values set later.
                result = response.Versions.Select(v => AppVersion.Parse(v)).OrderByDescending(v => v.FullValue).Select(v =>
                        new VersionItem
                        {
                            Value = v,
                            Channels = response.CurrentVersions.Where(cv => cv.Value == v.ToString()).Select(cv => cv.Key)
                        })
                    .ToArray();
            }
            catch (Exception exc)
            {
                // The user is told by the message box below, and RemoteVersionsNotAvailable is set
                // for the bindings.
                AppUtils.LogAndShowError(exc, "App versions: get available versions", silent: true);
                _model.RemoteVersionsNotAvailable = true;
                MessageBox.Show("Can't get the list of available application versions. Please check your Internet connection.", "Select Application Version", MessageBoxButton.OK, MessageBoxImage.Warning);

                // In this fallback the list is built from the locked versions themselves, so
                // GetOldLockedVersions finds nothing right after load.
                result = _model.AppVM.GetAllLockedAppVersions().OrderByDescending(v => v.Value)
                    .Select(v => new VersionItem { Value = v })
                    .ToArray();
            }

            return result;
        }

        /// <summary>
        /// Toggles a row's lock on double-click. Locking is capped and needs confirmation, while
        /// unlocking is not; nothing touches the disk until Save.
        /// </summary>
        private void Lock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("App versions: toggle version lock", LogLevels.Off);

                // Single clicks are ignored; only the second click of a double-click acts.
                if (e.ClickCount == 2)
                {
                    var item = ((sender as PackIcon).DataContext as VersionItem);
                    if (!item.IsLocked)
                    {
                        // For example, with five listed items already locked a sixth lock is
                        // refused, but any of the five can still be unlocked.
                        if (_model.AvailableVersions.Count(x => x.IsLocked) >= MaxLockedVersions)
                        {
                            MessageBox.Show(this, $"To avoid excessive disk usage, you can’t have more than {MaxLockedVersions} versions locked at the same time. Remove one or more previously locked versions, then try locking this one again.", "Lock application version", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        var result = MessageBox.Show(this, $"Locking version files preserves them on your disk even if you're not actually using this version of the application anymore. This can lead to excessive disk space usage. Are you sure you want to continue?", "Lock application files", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (result == MessageBoxResult.No)
                        {
                            return;
                        }
                    }

                    item.IsLocked = !item.IsLocked;

                    // With ShowOnlyLocked on, a newly unlocked item must drop out of the filtered
                    // list unless it is the selected one, so the list is refreshed.
                    if (_model.ShowOnlyLocked)
                    {
                        _model.FireVisibleVersionsChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "App versions: toggle version lock", this);
            }
        }

        /// <summary>
        /// Unlike lock toggles, this deletes folders at once instead of waiting for Save. The
        /// finally recomputes the warning from disk after success, cancel or error.
        /// </summary>
        private void RemoveOldVersions_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("App versions: remove old", LogLevels.Off);

                // A snapshot, so the versions listed in the prompt are exactly the ones deleted.
                var toRemove = GetOldLockedVersions().ToArray();
                if (toRemove.Any())
                {
                    var versionsText = string.Join("\n", toRemove.Select(v => v.ToString()));
                    if (MessageBox.Show("The following locked versions will be removed:\n" + versionsText + "\n\nDo you want to continue?", "Remove Old Versions",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        foreach (var v in toRemove)
                        {
                            // Recursive delete; if one fails the loop stops, the remaining folders
                            // stay, and the error is shown by the catch.
                            Directory.Delete(LocalFolders.GetBucketVersionFolder(new BucketKey(_model.AppVM.App.BucketId, v.ToString(), BucketTypes.Application)), true);
                        }
                    }
                    else
                    {
                        Log.Instance.WriteAction("App versions: cancel remove old", LogLevels.Off);
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "App versions: remove old", this);
            }
            finally
            {
                _model.ShowOldLockedVersionsWarning = GetOldLockedVersions().Any();
            }
        }

        /// <summary>
        /// Locked versions on disk whose FullValue matches no listed item, i.e. locked versions the
        /// server no longer offers.
        /// </summary>
        private IEnumerable<AppVersion> GetOldLockedVersions()
        {
            return _model.AppVM.GetAllLockedAppVersions().Where(version => !_model.AvailableVersions.Any(item => item.Value.FullValue == version.FullValue));
        }

        /// <summary>
        /// Folders are reconciled first; if that throws, the settings are not changed and the
        /// dialog stays open. When no item is selected, the result is false and the saved request
        /// is left as it was.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("App versions: save", LogLevels.Off);

                await UpdateVersionFolders();

                var selected = _model.GetSelectedVersion();
                if (selected != null)
                {
                    // The request is saved as an explicit version with no channel. Setting
                    // DialogResult closes a window shown with ShowDialog.
                    LauncherSettings.Current.SetAppVersion(_model.AppVM.App.Id, new RequestedAppVersion { Version = selected.Value.ToString() });
                    DialogResult = true;
                }
                else
                {
                    DialogResult = false;
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "App versions: save", this);
            }
        }

        /// <summary>
        /// Makes disk match the lock flags for listed items only; folders of versions not in the
        /// list are left alone. A newly locked version gets a folder filled with a copy of the
        /// bucket's current folder, and an unlocked version's folder is deleted recursively.
        /// </summary>
        private async Task UpdateVersionFolders()
        {
            try
            {
                _model.OperationText = "Updating folders...";
                _model.IsRunningOperation = true;

                var currentDir = LocalFolders.GetBucketCurrentFolder(_model.AppVM.AppBucket);
                foreach (var item in _model.AvailableVersions)
                {
                    var versionDir = LocalFolders.GetBucketVersionFolder(new BucketKey(_model.AppVM.App.BucketId, item.Value.ToString(), BucketTypes.Application));
                    if (item.IsLocked)
                    {
                        if (!Directory.Exists(versionDir))
                        {
                            Log.Instance.Write("creating locked version folder: " + versionDir, LogLevels.Off);
                            Directory.CreateDirectory(versionDir);
                            // With no current folder the new version folder stays empty, and it
                            // still counts as locked at the next load.
                            if (Directory.Exists(currentDir))
                            {
                                await AppUtils.TryCopyFolderContents(currentDir, versionDir);
                            }
                        }
                    }
                    else
                    {
                        if (Directory.Exists(versionDir))
                        {
                            Log.Instance.Write("deleting locked version folder: " + versionDir, LogLevels.Off);
                            Directory.Delete(versionDir, true);
                        }
                    }
                }
            }
            finally
            {
                // Clears the busy overlay even when file work fails; the exception itself goes up
                // to Save_Click.
                _model.IsRunningOperation = false;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("App versions: cancel", LogLevels.Off);
                // Closes the dialog with a false result; folder and settings changes are not
                // applied.
                DialogResult = false;
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "App versions: cancel", this);
            }
        }

        private void AppLogo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Once dev mode is on, clicks do nothing. Setting IsDevMode raises the settings'
                // PropertyChanged, which refreshes VisibleVersions through
                // DebugSettings_PropertyChanged.
                if (!FileSynchronizedSettings<DebugSettings>.Current.IsDevMode)
                {
                    if (++_devModeClickCount == onDevModeEnableClickCount)
                    {
                        Log.Instance.WriteAction("enable dev mode", LogLevels.Off);
                        FileSynchronizedSettings<DebugSettings>.Current.IsDevMode = true;
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "App versions dev mode click", this);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Null arguments are fine because Cancel_Click does not read them.
                Cancel_Click(null, null);
            }
        }

        /// <summary>
        /// Bindable state for the dialog. Setters raise PropertyChanged only on a real change,
        /// comparing references for objects and values for bools and strings.
        /// </summary>
        private class ViewModel : INotifyPropertyChanged
        {
            private AppViewModel _appVM;
            private IEnumerable<VersionItem> _availableVersions = Enumerable.Empty<VersionItem>();
            private bool _remoteVersionsNotAvailable;
            private bool _isRunningOperation;
            private string _operationText;
            private bool _showOnlyLocked;
            private bool _showOldLockedVersionsWarning;

            public AppViewModel AppVM
            {
                get => _appVM;
                set
                {
                    if (!ReferenceEquals(_appVM, value))
                    {
                        _appVM = value;
                        Notify(nameof(AppVM));
                    }
                }
            }

            public bool RemoteVersionsNotAvailable
            {
                get => _remoteVersionsNotAvailable;
                set
                {
                    if (_remoteVersionsNotAvailable != value)
                    {
                        _remoteVersionsNotAvailable = value;
                        Notify(nameof(RemoteVersionsNotAvailable));
                    }
                }
            }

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

            public string OperationText
            {
                get => _operationText;
                set
                {
                    if (_operationText != value)
                    {
                        _operationText = value;
                        Notify(nameof(OperationText));
                    }
                }
            }

            public bool ShowOnlyLocked
            {
                get => _showOnlyLocked;
                set
                {
                    if (_showOnlyLocked != value)
                    {
                        _showOnlyLocked = value;
                        // Announces VisibleVersions, the list whose filter reads this flag.
                        Notify(nameof(VisibleVersions));
                    }
                }
            }

            /// <summary>
            /// An item is hidden when it is not selected and either it is unlocked while
            /// ShowOnlyLocked is on, or it has a suffix while dev mode is off.
            /// For example, an unselected suffixed version stays visible only in dev mode, and the
            /// selected item is always kept.
            /// </summary>
            public IEnumerable<VersionItem> VisibleVersions => AvailableVersions?.Where(v =>
                v.IsSelected || !(ShowOnlyLocked && !v.IsLocked
                    || !FileSynchronizedSettings<DebugSettings>.Current.IsDevMode && v.Value.HasSuffix));

            /// <summary>
            /// VisibleVersions is recomputed on each read and has no setter, so bindings re-read it
            /// only when this is raised, for example after a lock toggle or a dev mode change.
            /// </summary>
            public void FireVisibleVersionsChanged()
            {
                Notify(nameof(VisibleVersions));
            }

            public IEnumerable<VersionItem> AvailableVersions
            {
                get => _availableVersions;
                set
                {
                    // Both names are raised because VisibleVersions is derived from this list.
                    if (!ReferenceEquals(_availableVersions, value))
                    {
                        _availableVersions = value;
                        Notify(nameof(AvailableVersions));
                        Notify(nameof(VisibleVersions));
                    }
                }
            }

            /// <summary>
            /// Returns the first selected item, or null when none is selected or nothing has been
            /// loaded yet.
            /// </summary>
            public VersionItem GetSelectedVersion() => _availableVersions.FirstOrDefault(v => v.IsSelected);

            public bool ShowOldLockedVersionsWarning
            {
                get => _showOldLockedVersionsWarning;
                set
                {
                    if (_showOldLockedVersionsWarning != value)
                    {
                        _showOldLockedVersionsWarning = value;
                        Notify(nameof(ShowOldLockedVersionsWarning));
                    }
                }
            }

            /// <summary>
            /// Raises the event synchronously on the calling thread.
            /// </summary>
            private void Notify(string pName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(pName));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// One version row, with bindable selection and lock flags and the channels that currently
        /// point at this version.
        /// </summary>
        private class VersionItem : INotifyPropertyChanged
        {
            private AppVersion _value;
            private bool _isSelected;
            private bool _isLocked;
            private IEnumerable<AppChannels> _channels = Enumerable.Empty<AppChannels>();

            public AppVersion Value
            {
                get => _value;
                set
                {
                    if (!ReferenceEquals(_value, value))
                    {
                        _value = value;
                        Notify(nameof(Value));
                    }
                }
            }

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        Notify(nameof(IsSelected));
                    }
                }
            }

            public bool IsLocked
            {
                get => _isLocked;
                set
                {
                    if (_isLocked != value)
                    {
                        _isLocked = value;
                        Notify(nameof(IsLocked));
                    }
                }
            }

            /// <summary>
            /// Channel names joined with ", "; outside dev mode any channel whose value is Internal
            /// or higher is left out. It is computed on read and re-announced only when Channels is
            /// replaced.
            /// </summary>
            public string ChannelStatusText => string.Join(", ", Channels.Where(c => FileSynchronizedSettings<DebugSettings>.Current.IsDevMode || c < AppChannels.Internal));
            public IEnumerable<AppChannels> Channels
            {
                get => _channels;
                set
                {
                    if (!ReferenceEquals(_channels, value))
                    {
                        _channels = value;
                        Notify(nameof(Channels));
                        // ChannelStatusText derives from Channels, so it is announced too.
                        Notify(nameof(ChannelStatusText));
                    }
                }
            }

            private void Notify(string pName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(pName));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
