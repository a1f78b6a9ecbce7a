/*
 * Backs the main window of a WPF launcher with bindable state: sign-in and connection health, the
 * ordered list of user applications, which panels are open, update-check flags, and text summaries
 * of download folder, hardware id and web proxy settings. Many properties are computed on each
 * read from shared sources (UserAuthentication, LauncherSettings.Current, DebugSettings.Current,
 * HardwareId, registered connection clients) and store nothing. Such properties cannot raise their
 * own change events, so InitializeListeners subscribes to those sources and re-raises the
 * dependent property names through Notify. Stored properties raise PropertyChanged only when the
 * value actually changes, and also re-raise the computed properties that read them.
 */
using Hardcodet.Wpf.TaskbarNotification;
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.AuthLib.Authentication;
using Alnolix.Common.Authorization.AuthLib.Debugging;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Updates.UpdatesLib;
using VelreTro.Debugging;
using VelreTro.Local;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace VelreTro.UI.ViewModel
{
    class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Must run before bindings can follow outside changes. The handlers are anonymous lambdas,
        /// so they cannot be detached, and each further call adds another full set of
        /// subscriptions.
        /// </summary>
        public void InitializeListeners()
        {
            // Every property that reads UserAuthentication is re-raised. The connection properties
            // are included because an Offline status counts as a connection issue and shows as
            // "Auth" failing.
            UserAuthentication.OnSignInStatusUpdated += (s, e) =>
            {
                Notify("IsSignedIn");
                Notify("CanRefreshStatus");

                Notify("UserStatusText");

                Notify("HasConnectionIssues");
                Notify("ConnectionStatusText");
                Notify("ConnectionStatusSymbols");
            };

            // A PropertyName of "*" is treated as "everything changed", so each branch also
            // accepts it. A bulk reload of the settings then refreshes every dependent property.
            LauncherSettings.Current.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(LauncherSettings.UseDefaultDownloadsDir)
                    || e.PropertyName == nameof(LauncherSettings.CustomDownloadsDir)
                    || e.PropertyName == "*")
                {
                    Notify("DownloadsFolderStatusText");
                }

                if (e.PropertyName == nameof(LauncherSettings.AppsOrder)
                    || e.PropertyName == "*")
                {
                    // DefaultAppName is re-raised with OrderedApplications because it is the first
                    // element of that ordering.
                    Notify("OrderedApplications");
                    Notify("DefaultAppName");
                }

                if (e.PropertyName == nameof(LauncherSettings.AutoUpdatesChannel)
                    || e.PropertyName == "*")
                {
                    Notify("ShowUpdateChannelsWarning");
                }

                // Matches any setting whose name contains "proxy" in any letter case, so proxy
                // settings added later refresh the text without editing this list. A null
                // PropertyName makes the ?? yield false.
                if ((e.PropertyName?.ToLower().Contains("proxy") ?? false)
                    || e.PropertyName == "*")
                {
                    Notify("WebProxyStatusText");
                }
            };

            // Only an IsDevMode notification is handled. Copying the value through the
            // ShowDevUpdateChannels setter is what raises that property's change event.
            DebugSettings.Current.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(DebugSettings.IsDevMode))
                {
                    ShowDevUpdateChannels = DebugSettings.Current.IsDevMode;
                }
            };
        }

        public LauncherSettings CurrentSettings => LauncherSettings.Current;

        private bool _isInitializing;
        private bool _isRunningOperation;
        private bool _canCancelOperation;
        private bool _isCancelledByUser;
        private bool _isQuitting;

        /// <summary>
        /// Depends on IsSignedIn and IsRunningOperation. This is why both the sign-in listener and
        /// the IsRunningOperation setter notify CanRefreshStatus.
        /// </summary>
        public bool CanRefreshStatus => IsSignedIn && !IsRunningOperation;
        /// <summary>
        /// True while either the About or the Settings panel is open. Both of those setters
        /// re-raise it.
        /// </summary>
        public bool CanGoBack => ShowAbout || ShowSettings;

        private bool _showMenu;
        private bool _showSettings;
        private bool _showAdvancedSettings;
        private bool _showAbout;

        public IEnumerable<AppViewModel> UserApplications
        {
            get => _userApplications;
            // Uses a reference comparison, so only assigning a different collection notifies.
            // Changing the contents of the current collection raises nothing. The setter also
            // refreshes the three properties derived from the list.
            set
            {
                if (this._userApplications != value)
                {
                    _userApplications = value;
                    Notify("UserApplications");
                    Notify("HasAnyApplications");
                    Notify("OrderedApplications");
                    Notify("DefaultAppName");
                }
            }
        }
        private IEnumerable<AppViewModel> _userApplications
            = Enumerable.Empty<AppViewModel>();

        /// <summary>
        /// Sorts by each app's Id position in AppsOrder. A list IndexOf gives -1 for an id not in
        /// the order, so such apps sort ahead of ordered ones. OrderBy is stable, so they keep
        /// their original relative order. Example: with AppsOrder [B, A] and apps A, B, C, the
        /// result is C (-1), B (0), A (1). The query is lazy and is evaluated again on every
        /// enumeration.
        /// </summary>
        public IEnumerable<AppViewModel> OrderedApplications
            => _userApplications?.OrderBy(
                appVM => LauncherSettings.Current.AppsOrder.IndexOf(appVM.App.Id)
            );
        /// <summary>
        /// Filters on IsExpanded at the moment of enumeration, not when the property is read.
        /// </summary>
        public IEnumerable<AppViewModel> ExpandedApplications => _userApplications?.Where(app => app.IsExpanded);
        public bool HasAnyApplications => _userApplications?.Any() ?? false;
        /// <summary>
        /// With no applications, or a null list, it falls back to the placeholder text.
        /// </summary>
        public string DefaultAppName => OrderedApplications?.FirstOrDefault()?.App.Name ?? "No applications available...";

        public bool IsInitializing
        {
            get { return _isInitializing; }
            set
            {
                if (_isInitializing != value)
                {
                    _isInitializing = value;
                    Notify("IsInitializing");
                }
            }
        }

        public bool IsRunningOperation
        {
            get { return _isRunningOperation; }
            set
            {
                if (_isRunningOperation != value)
                {
                    _isRunningOperation = value;
                    Notify("IsRunningOperation");
                    Notify("CanRefreshStatus");
                }
            }
        }

        public bool CanCancelOperation
        {
            get { return _canCancelOperation; }
            set
            {
                if (_canCancelOperation != value)
                {
                    _canCancelOperation = value;
                    Notify("CanCancelOperation");
                }
            }
        }

        public bool IsCancelledByUser
        {
            get { return _isCancelledByUser; }
            set
            {
                if (_isCancelledByUser != value)
                {
                    _isCancelledByUser = value;
                    Notify("IsCancelledByUser");
                }
            }
        }

        private string _operationStatusText = "";
        public string OperationStatusText
        {
            get => _operationStatusText;
            set
            {
                if (_operationStatusText != value)
                {
                    _operationStatusText = value;
                    Notify("OperationStatusText");
                }
            }
        }

        public bool IsQuitting
        {
            get { return _isQuitting; }
            set
            {
                if (_isQuitting != value)
                {
                    _isQuitting = value;
                    Notify("IsQuitting");
                }
            }
        }

        public bool ShowMenu
        {
            get { return _showMenu; }
            set
            {
                if (_showMenu != value)
                {
                    _showMenu = value;
                    Notify("ShowMenu");
                }
            }
        }

        public bool ShowSettings
        {
            get { return _showSettings; }
            set
            {
                if (_showSettings != value)
                {
                    _showSettings = value;
                    Notify("ShowSettings");
                    Notify("CanGoBack");

                    // Closing Settings also clears ShowAdvancedSettings, so the next time Settings
                    // opens it shows the basic panel. This check reads the property after the
                    // field has been assigned, so it sees the new value.
                    if (!ShowSettings)
                    {
                        ShowAdvancedSettings = false;
                    }
                }
            }
        }

        public bool ShowAdvancedSettings
        {
            get { return _showAdvancedSettings; }
            set
            {
                if (_showAdvancedSettings != value)
                {
                    _showAdvancedSettings = value;
                    Notify("ShowAdvancedSettings");
                }
            }
        }

        public bool ShowAbout
        {
            get { return _showAbout; }
            set
            {
                if (_showAbout != value)
                {
                    _showAbout = value;
                    Notify("ShowAbout");
                    Notify("CanGoBack");
                }
            }
        }

        /// <summary>
        /// Re-raised by the settings listener when UseDefaultDownloadsDir or CustomDownloadsDir
        /// changes.
        /// </summary>
        public string DownloadsFolderStatusText
        {
            get
            {
                if (LauncherSettings.Current.UseDefaultDownloadsDir)
                {
                    return "Default";
                }
                else
                {
                    return "Custom: " + LauncherSettings.Current.CustomDownloadsDir;
                }
            }
        }

        /// <summary>
        /// HasFixedId and FixedIdStatusText read HardwareId directly, and nothing listens to it.
        /// Code that creates or clears the fixed id must call UpdateFixedIdStatus for the UI to
        /// refresh.
        /// </summary>
        public bool HasFixedId => HardwareId.FixedId != null;

        public string FixedIdStatusText
        {
            get
            {
                if (HardwareId.FixedId != null)
                {
                    return $"Generated on {HardwareId.FixedIdTimestamp}";
                }
                else
                {
                    return "Not generated";
                }
            }
        }

        public void UpdateFixedIdStatus()
        {
            Notify("HasFixedId");
            Notify("FixedIdStatusText");
        }

        /// <summary>
        /// True for every status except NotSignedIn, including Offline. An offline user therefore
        /// counts as signed in and can still refresh.
        /// </summary>
        public bool IsSignedIn => UserAuthentication.Status != AuthenticationStatuses.NotSignedIn;

        public string UserStatusText
        {
            get
            {
                if (IsSignedIn)
                {
                    // Reached only when IsSignedIn is true, so it assumes UserInfo is populated
                    // for every status other than NotSignedIn.
                    return UserAuthentication.UserInfo.Email;
                }
                else
                {
                    return "Not signed in";
                }
            }
        }

        private bool _isShowingCachedApps;
        /// <summary>
        /// Showing cached apps counts as a connection issue and marks "Apps" as failed in the
        /// status strings, so the setter re-raises all three connection properties.
        /// </summary>
        public bool IsShowingCachedApps
        {
            get => _isShowingCachedApps;
            set
            {
                if (_isShowingCachedApps != value)
                {
                    _isShowingCachedApps = value;
                    Notify("IsShowingCachedApps");
                    Notify("HasConnectionIssues");
                    Notify("ConnectionStatusText");
                    Notify("ConnectionStatusSymbols");
                }
            }
        }

        /// <summary>
        /// Each registered client adds one entry to the connection status strings. Each client's
        /// ConnectionName must differ from the others and from "Auth" and "Apps". Otherwise
        /// Dictionary.Add in GetConnectionStatusString throws an ArgumentException while the status
        /// text is being built.
        /// </summary>
        private List<IConnectionClient> _connectionClients = new List<IConnectionClient>();
        public void RegisterConnectionClient(IConnectionClient client)
        {
            _connectionClients.Add(client);
            Notify("HasConnectionIssues");
            Notify("ConnectionStatusText");
            Notify("ConnectionStatusSymbols");

            client.PropertyChanged += ConnectionClient_PropertyChanged;
        }

        /// <summary>
        /// The handler is detached before removal. List.Remove takes out only the first matching
        /// entry and does nothing if the client is absent.
        /// </summary>
        public void RemoveConnectionClient(IConnectionClient client)
        {
            client.PropertyChanged -= ConnectionClient_PropertyChanged;
            _connectionClients.Remove(client);
            Notify("HasConnectionIssues");
            Notify("ConnectionStatusText");
            Notify("ConnectionStatusSymbols");
        }

        /// <summary>
        /// Any property change on any client recomputes all three connection properties, whichever
        /// property changed.
        /// </summary>
        private void ConnectionClient_PropertyChanged(object source, PropertyChangedEventArgs e)
        {
            Notify("HasConnectionIssues");
            Notify("ConnectionStatusText");
            Notify("ConnectionStatusSymbols");
        }

        /// <summary>
        /// True if authentication is Offline, if cached apps are being shown, or if any registered
        /// client's last call failed.
        /// </summary>
        public bool HasConnectionIssues
        {
            get
            {
                return UserAuthentication.Status == AuthenticationStatuses.Offline
                    || IsShowingCachedApps
                    || _connectionClients.Any(c => c.LastCallFailed);
            }
        }

        /// <summary>
        /// Builds one summary in two styles from the same data. Example: authentication online,
        /// cached apps shown, and one client named "Updates" whose last call failed gives "Auth:+
        /// Apps:- Updates:-" here. The symbol version puts each entry on its own line.
        /// </summary>
        public string ConnectionStatusText => GetConnectionStatusString("+", "-", " ");
        public string ConnectionStatusSymbols => GetConnectionStatusString("✔", "❌", "\n");

        /// <summary>
        /// Each entry maps a name to true when that connection is healthy. There are two fixed
        /// entries, Auth and Apps, plus one per registered client, rendered as name, colon, then
        /// trueText or falseText, joined by separator.
        /// </summary>
        private string GetConnectionStatusString(string trueText, string falseText, string separator)
        {
            Dictionary<string, bool> statuses = new Dictionary<string, bool>
            {
                { "Auth", UserAuthentication.Status != AuthenticationStatuses.Offline },
                { "Apps", !_isShowingCachedApps }
            };
            foreach (var client in _connectionClients)
            {
                statuses.Add(client.ConnectionName, !client.LastCallFailed);
            }

            return string.Join(separator,
                statuses.Select(x => x.Key + ":" + (x.Value ? trueText : falseText))
            );
        }

        private string _signInTryAgainText = "";
        public string SignInTryAgainText
        {
            get => _signInTryAgainText;
            set
            {
                if (_signInTryAgainText != value)
                {
                    _signInTryAgainText = value;
                    Notify("SignInTryAgainText");
                }
            }
        }

        private string _getAppsTryAgainText = "";
        public string GetAppsTryAgainText
        {
            get => _getAppsTryAgainText;
            set
            {
                if (_getAppsTryAgainText != value)
                {
                    _getAppsTryAgainText = value;
                    Notify("GetAppsTryAgainText");
                }
            }
        }

        /// <summary>
        /// True for any channel other than Normal. The settings listener re-raises it when
        /// AutoUpdatesChannel changes.
        /// </summary>
        public bool ShowUpdateChannelsWarning
            => CurrentSettings.AutoUpdatesChannel != UpdateChannels.Normal;

        private bool _showDevUpdateChannels;
        public bool ShowDevUpdateChannels
        {
            get => _showDevUpdateChannels;
            set
            {
                if (_showDevUpdateChannels != value)
                {
                    _showDevUpdateChannels = value;
                    Notify("ShowDevUpdateChannels");
                }
            }
        }

        private string _autoUpdatesStatus = "not checked";
        public string AutoUpdatesStatus
        {
            get => _autoUpdatesStatus;
            set
            {
                if (this._autoUpdatesStatus != value)
                {
                    this._autoUpdatesStatus = value;
                    Notify("AutoUpdatesStatus");
                }
            }
        }

        private bool _hasPendingUpdate = false;
        /// <summary>
        /// Setting this also re-raises ShowCheckUpdates, which hides the check action while an
        /// update is pending.
        /// </summary>
        public bool HasPendingUpdate
        {
            get => _hasPendingUpdate;
            set
            {
                if (this._hasPendingUpdate != value)
                {
                    this._hasPendingUpdate = value;
                    Notify("HasPendingUpdate");
                    Notify("ShowCheckUpdates");
                }
            }
        }

        private bool _isCheckingUpdates = false;
        /// <summary>
        /// Setting this also re-raises ShowCheckUpdates, which hides the check action while a check
        /// is running.
        /// </summary>
        public bool IsCheckingUpdates
        {
            get => _isCheckingUpdates;
            set
            {
                if (this._isCheckingUpdates != value)
                {
                    this._isCheckingUpdates = value;
                    Notify("IsCheckingUpdates");
                    Notify("ShowCheckUpdates");
                }
            }
        }

        public bool ShowCheckUpdates => !IsCheckingUpdates && !HasPendingUpdate;

        public string WebProxyStatusText
        {
            get
            {
                // Shows host and port only when a custom proxy is enabled; otherwise it shows "OS
                // default".
                string proxyAddrStr = LauncherSettings.Current.UseCustomProxy
                    ? $"{LauncherSettings.Current.ProxyHost}:{LauncherSettings.Current.ProxyPort}"
                    : "OS default";

                // For example, a custom proxy with CredentialManager reads "host:8080 (auth: CM)". Modes
                // not listed add nothing.
                string proxyAuthStr = (LauncherSettings.Current.ProxyAuthenticationMode switch
                {
                    WebProxyAuthenticationModes.CredentialManager => " (auth: CM)",
                    WebProxyAuthenticationModes.CustomCredentials => " (auth: ***/***)",
                    _ => ""
                });

                return proxyAddrStr + proxyAuthStr;
            }
        }

        private bool _webProxyInitFailed;
        public bool WebProxyInitFailed
        {
            get => _webProxyInitFailed;
            set
            {
                if (this._webProxyInitFailed != value)
                {
                    this._webProxyInitFailed = value;
                    Notify("WebProxyInitFailed");
                }
            }
        }

        #region Property notification
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event with the name exactly as given, without checking it. The string must
        /// match a property name for WPF bindings to refresh. The null check skips raising when no
        /// one has subscribed.
        /// </summary>
        public void Notify(string pName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(pName));
            }
        }
        #endregion
    }
}
