/*
 * Hosts the launcher's main window and runs its session: startup initialization, sign-in and
 * status refresh, loading the user's applications, keeping their files current, starting their
 * processes, opening files, diagnostics, and self-update checks. Window_Loaded sets up shared
 * services and then calls RefreshStatus, which checks sign-in state and reloads applications
 * through UpdateApplications. All window-level work goes through StartOperation and
 * _operationCancellation. Each application's work instead uses its own OperationCancellation and
 * IsRunningOperation flags on its AppViewModel. Launched processes are tracked in a locked list so
 * they can be checked before file updates and re-invoked with new log file paths. Launcher updates
 * run on a 24-hour thread-pool timer and through manual checks.
 */
using Hardcodet.Wpf.TaskbarNotification;
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.AuthLib.Authentication;
using Alnolix.Common.Authorization.AuthLib.Debugging;
using Alnolix.Common.Authorization.AuthLib.Exceptions;
using Alnolix.Common.Authorization.AuthLib.Utils;
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;
using Alnolix.Common.Logger;
using Alnolix.Diagnostics.Lib.Utils;
using VelreTro.Debugging;
using VelreTro.Downloads;
using VelreTro.Exceptions;
using VelreTro.Local;
using VelreTro.UI.Dialogs;
using VelreTro.UI.ViewModel;
using VelreTro.Utils;
using Alnolix.Updates.UpdatesLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;

namespace VelreTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Routed command that brings the window back from the tray. The tray balloon, sign-in and
        /// other callers run it with a string parameter that is written to the log.
        /// </summary>
        public static readonly RoutedUICommand RestoreFromTrayCmd = new RoutedUICommand();
        /// <summary>
        /// Routed command that opens or activates the single log browser window. Ctrl+Alt+L reaches
        /// it through ViewLog_MouseDown.
        /// </summary>
        public static readonly RoutedUICommand ViewLogCmd = new RoutedUICommand();

        /// <summary>
        /// True until the first timer-driven update check has been dispatched. That first check
        /// runs silently; every later periodic check runs in interactive mode and opens the About
        /// tab.
        /// </summary>
        private bool _firstAutoUpdateCheck = true;
        /// <summary>
        /// View model bound as DataContext. Handlers on both the UI thread and the thread pool read
        /// and write its status flags.
        /// </summary>
        private MainWindowViewModel _model;
        /// <summary>
        /// Created during Window_Loaded and disposed in Window_Closing. It builds each app's
        /// pending download items, downloads and deletes files, and fetches app icons.
        /// </summary>
        private AppFilesUpdater _appFilesUpdater; // used to download app files, not to check for Launcher updates
        /// <summary>
        /// API client for applications, hardware ID transfer and server messages. It is created in
        /// Window_Loaded, so handlers that run before initialization completes would see null.
        /// </summary>
        private AuthApiClient _apiClient;
        /// <summary>
        /// Fires RefreshStatus every 2 hours. RefreshStatus stops it on entry and
        /// OnRefreshStatusFinished restarts it, so a refresh never overlaps a tick.
        /// </summary>
        private DispatcherTimer _refreshStatusTimer;
        /// <summary>
        /// Thread-pool timer that schedules launcher update checks. Its callback runs off the UI
        /// thread.
        /// </summary>
        private Timer? _autoUpdateCheckTimer;
        /// <summary>
        /// Processes started by this window. It is used as its own lock object because
        /// StartAppProcess runs from thread-pool tasks while other code reads the list. Entries
        /// whose process has exited are pruned on every read.
        /// </summary>
        private List<AppProcess> _runningAppProcesses = new List<AppProcess>();
        /// <summary>
        /// Cancellation for the current window-level operation (sign-in, status check, app
        /// loading). It is set to null once each operation's using block ends, so
        /// CancelOperation_Click and CancelAllOperations check for null.
        /// </summary>
        private CancellationTokenSource? _operationCancellation;
        /// <summary>
        /// Counts top bar clicks toward enabling dev mode. It only advances while dev mode is off.
        /// </summary>
        private int _devModeClickCount;
        /// <summary>
        /// Created lazily on the first update check and then reused by every later check and
        /// package download.
        /// </summary>
        private HttpClient? _updatesHttpClient;
        /// <summary>
        /// Source for the update check in progress, kept so CancelCheckingUpdates_MouseDown can
        /// cancel it from the UI.
        /// </summary>
        private CancellationTokenSource? _updateCheckCancellation;

        // constructor
        public MainWindow()
        {
            // Builds the XAML tree before DataContext is set, so bindings resolve against the
            // model as soon as it is assigned.
            InitializeComponent();
            Log.Instance.Write("window init: view model");
            // IsInitializing starts true so App_PropertyChanged ignores incoming files until
            // Window_Loaded finishes. Files queued earlier are handled later by
            // OnWindowLoadedSuccessfully.
            _model = new MainWindowViewModel { IsInitializing = true };
            DataContext = _model;
        }

        // event handlers - binding required
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the whole startup sequence inside a logged block. Each log call marks a step,
            // so a failure can be traced to the last step reached.
            await Log.Instance.RunAsyncBlockWithLogging("window init", async log =>
            {
                // Outer try catches any startup failure, shows it, and terminates the process with
                // exit code 1. In that case OnWindowLoadedSuccessfully is never reached.
                try
                {
                    // Inner try/finally clears the busy and initializing flags whether startup
                    // succeeds or throws. Without it, the UI would stay in the initializing state
                    // while the error dialog is shown.
                    try
                    {
                        // The startup operation cannot be cancelled; the status text is shown
                        // while IsRunningOperation is true.
                        StartOperation(false, "Initializing...");

                        log("debug settings sync");
                        // Debug settings are synchronized first because later steps read
                        // FileSynchronizedSettings<DebugSettings>.Current, such as IsDevMode here
                        // and AddTestApps in UpdateApplications.
                        await FileSynchronizedSettings<DebugSettings>.StartFileSync(DebugSettings.FilePath);

                        log("web proxy");
                        // The proxy is configured before the auth library and HTTP clients are
                        // created, so those clients pick up the replaced default proxy. A failure
                        // is recorded on the model rather than aborting startup.
                        TryInitializeWebProxy(LauncherSettings.Current);

                        log("auth lib");
                        await AuthLibInitializer.Initialize(LauncherAuthLibOptions.Instance);

                        log("file hashes cache");
                        FileHashesCache.Initialize();

                        log("listeners");
                        // From here on, files passed in by another instance raise
                        // App_PropertyChanged, which opens them once IsInitializing is false.
                        App.Instance.PropertyChanged += App_PropertyChanged;
                        _model.InitializeListeners();

                        log("model update");
                        // AutoUpdateFailed is set by RestartApplyUpdate or CancelPendingUpdate
                        // when installing or cancelling an update failed, and is checked again
                        // here after a restart.
                        if (App.Instance.AutoUpdateFailed) // update failed after restart
                            _model.AutoUpdatesStatus = $"Failed to install update, see log for details";
                        // Dev update channels are shown in dev mode, or whenever the saved channel
                        // sorts after TechnicalSupport in UpdateChannels, so a user already on
                        // such a channel still sees it listed.
                        _model.ShowDevUpdateChannels = FileSynchronizedSettings<DebugSettings>.Current.IsDevMode || LauncherSettings.Current.AutoUpdatesChannel > UpdateChannels.TechnicalSupport;
                        _model.UpdateFixedIdStatus();

                        log("api client");
                        // The client name is built from the application name and version. The
                        // staging flag and address from the command line select the service
                        // endpoints.
                        _apiClient = new AuthApiClient($"{App.Instance.Name} {App.Instance.Version}", App.Instance.CommandLineOptions.UseStagingServices, App.Instance.CommandLineOptions.StagingApiAddress, AppUtils.GetHttpClient());
                        // Server user messages can arrive off the UI thread, so the message box is
                        // marshalled through Dispatcher.Invoke.
                        _apiClient.OnUserMessageReceived += (s, message) => Dispatcher.Invoke(() => MessageBox.Show(message, "User Message", MessageBoxButton.OK, MessageBoxImage.Information));
                        // Both this client and the files updater are registered with the model,
                        // which derives the connection status from them.
                        _model.RegisterConnectionClient(_apiClient);

                        log("files updater");
                        _appFilesUpdater = new AppFilesUpdater();
                        _model.RegisterConnectionClient(_appFilesUpdater);

                        log("downloads folder check");
                        // Runs before the first refresh so the downloads folder is writable before
                        // UpdateApplications creates app folders in it. The dialog keeps reopening
                        // until the folder is valid.
                        CheckAndEditDownloadsFolder();

                        log("refresh status");
                        // The timer is created but not started here. The first RefreshStatus call
                        // starts it in OnRefreshStatusFinished, so its first tick comes 2 hours
                        // after that refresh ends.
                        _refreshStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(2) };
                        _refreshStatusTimer.Tick += async (s, e) => await RefreshStatus(false);
                        // Initial status refresh: checks the sign-in state and, when signed in,
                        // loads the application list before the window leaves the initializing
                        // state.
                        await RefreshStatus(false);
                    }
                    finally
                    {
                        _model.IsRunningOperation = false;
                        _model.IsInitializing = false;
                    }
                }
                catch (Exception ex)
                {
                    AppUtils.LogAndShowError(ex, "Main window intialization", this);
                    Environment.Exit(1);
                }
            });

            try
            {
                // Runs outside the logged block and only after startup succeeded. Errors here are
                // shown but do not close the window.
                OnWindowLoadedSuccessfully();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Main window initialization sucess", this);
            }
        }

        /// <summary>
        /// Writes the proxy settings to the log and replaces the process-wide
        /// HttpClient.DefaultProxy, passing in the current default. It returns false and flags the
        /// model on failure instead of throwing, so both startup and EditProxy_Click can continue.
        /// </summary>
        private bool TryInitializeWebProxy(IWebProxySettings settings)
        {
            try
            {
                settings.WriteProxySettingsToLog();
                HttpClient.DefaultProxy = settings.CreateWebProxyInstance(HttpClient.DefaultProxy);
                _model.WebProxyInitFailed = false;
                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException(ex, "Initializing web proxy");
                _model.WebProxyInitFailed = true;
                return false;
            }
        }

        /// <summary>
        /// Starts a System.Threading.Timer with zero due time and a 24-hour period. Each tick
        /// starts CheckAndPrepareUpdates on the thread pool and does not wait for it to finish.
        /// </summary>
        private void InitializeAutoUpdateChecks()
        {
            // schedule timer to run once, immediately after launch, and then
            // periodically every 24 hours
            _autoUpdateCheckTimer = new Timer((s) => {
                // Skips the tick when auto updates are disabled, or when a check (manual or
                // automatic) is still running.
                if(!LauncherSettings.Current.EnableAutoUpdates || _model.IsCheckingUpdates)
                    return;

                // Example: the first tick sees first = true and calls
                // CheckAndPrepareUpdates(false, false), so it shows no dialogs. The tick 24 hours
                // later sees false and passes true, true, which prompts the user and switches to
                // the About tab.
                var first = _firstAutoUpdateCheck; // capture for use in lambda

                Log.Instance.Write("auto checking for launcher updates");
                Task.Run(() => CheckAndPrepareUpdates(!first, !first));

                _firstAutoUpdateCheck = false;
            }, null, TimeSpan.Zero, TimeSpan.FromHours(24));
        }

        /// <summary>
        /// Post-startup work. Files passed on launch take priority; the default application is only
        /// auto-executed when there are no files to open.
        /// </summary>
        private async void OnWindowLoadedSuccessfully()
        {
            // auto update checks
            InitializeAutoUpdateChecks();

            // open any supplied files...
            if (App.Instance.HasFilesToOpen)
            {
                Log.Instance.Write("opening files passed as arguments");
                // These files arrived before initialization finished, when App_PropertyChanged was
                // still ignoring them.
                await OpenFiles(App.Instance.GetFilesToOpen());
            }
            // ...or execute the default app
            else if (_model.HasAnyApplications && LauncherSettings.Current.AutoExecuteDefaultApp)
            {
                try
                {
                    Log.Instance.Write("auto executing default app");
                    // The default application is the first entry in OrderedApplications.
                    // HasAnyApplications guarantees that First() has an element here.
                    await ExecuteApplication(_model.OrderedApplications.First());
                }
                catch (Exception ex)
                {
                    AppUtils.LogAndShowError(ex, "Auto executing default application", this);
                }
            }
        }

        /// <summary>
        /// Handles files forwarded to the running window. It reacts only when HasFilesToOpen
        /// changes to true after initialization.
        /// </summary>
        private async void App_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // handle event from another instance - open files
            if (e.PropertyName == nameof(App.Instance.HasFilesToOpen) && App.Instance.HasFilesToOpen && !_model.IsInitializing)
            {
                Log.Instance.Write("opening files passed to Launcher");
                await OpenFiles(App.Instance.GetFilesToOpen());
            }
        }

        /// <summary>
        /// Close handler. It minimizes instead of closing unless the user chose Quit. Otherwise it
        /// ends the diagnostic session, optionally signs out, saves the hashes cache, and releases
        /// clients and timers. Each cleanup error is logged silently so closing still continues.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // minimize instead of closing if minimize on close is set
                if (LauncherSettings.Current.MinimizeOnClose && !_model.IsQuitting)
                {
                    // Cancelling the close keeps the process alive. Quit_Click sets IsQuitting
                    // first, which bypasses this branch.
                    WindowState = WindowState.Minimized;
                    e.Cancel = true;
                    return;
                }

                // finish diagnostic session
                if (App.Instance.HasDiagnosticSession)
                {
                    try
                    {
                        App.Instance.FinishDiagnosticSession();
                    }
                    catch (Exception ex)
                    {
                        AppUtils.LogAndShowError(ex, "End diagnostic session (exit)", silent: true);
                    }
                    finally
                    {
                        // Runs even when finishing the session fails, so tracked running apps are
                        // re-invoked with the log path computed after the session.
                        UpdateLogFilesInRunningApps();
                    }
                }

                // cleanup resources
                if (LauncherSettings.Current.SignOutOnClose)
                {
                    try
                    {
                        Log.Instance.Write("Auto sign out on close...");
                        // Blocks the closing handler until sign-out completes, because the window
                        // is about to close and an awaited continuation might never run.
                        Task.WaitAll(UserAuthentication.SignOut());
                    }
                    catch (Exception ex)
                    {
                        AppUtils.LogAndShowError(ex, "Auto sign out on close", silent: true);
                    }
                }

                // Saved before AuthLibInitializer and the clients are disposed; the cache is
                // written regardless of sign-out success.
                FileHashesCache.TrySave();

                _apiClient?.Dispose();
                _appFilesUpdater?.Dispose();
                AuthLibInitializer.Dispose();
                _autoUpdateCheckTimer?.Dispose();
                // The refresh timer is only stopped, not disposed; a stopped DispatcherTimer
                // raises no further ticks.
                _refreshStatusTimer?.Stop();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Main window closing", silent: true);
            }
        }

        /// <summary>
        /// Window-wide keyboard shortcuts. F5 refreshes, Ctrl+S/A/Q open settings, about or quit,
        /// Back/Escape step back out of the menu, pages and expanded apps, and Ctrl+Alt+L/D open
        /// the log or start diagnostics.
        /// </summary>
        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // refresh status
                if(e.Key == Key.F5 && _model.CanRefreshStatus)
                {
                    // There is no return after the F5 refresh, so the same key press is then also
                    // checked against the modifier branches below.
                    await RefreshStatus(true);
                }
                
                // The Back/Escape and Ctrl+Alt branches are else-branches of this test, so they
                // are only evaluated when this modifier check fails.
                if (AppUtils.IsPressed(ModifierKeys.Control, true))
                {
                    // ctrl + s
                    if (e.Key == Key.S)
                    {
                        Settings_Click(null, null);
                        return;
                    }
                    // ctrl + a
                    if (e.Key == Key.A)
                    {
                        About_Click(null, null);
                        return;
                    }
                    // ctrl + q
                    if (e.Key == Key.Q)
                    {
                        Quit_Click(null, null);
                        return;
                    }
                }
                
                // back/cancel
                else if (e.Key == Key.Back || e.Key == Key.Escape)
                {
                    // closing menu
                    if (_model.ShowMenu)
                    {
                        // Back/Escape closes one layer per key press: first the menu, then the
                        // settings or about page, then any expanded app cards.
                        _model.ShowMenu = false;
                        return;
                    }
                    
                    // quitting back to apps list
                    if (_model.ShowSettings || _model.ShowAbout)
                    {
                        _model.ShowSettings = false;
                        _model.ShowAbout = false;
                        return;
                    }
                    
                    // close about box
                    if (_model.ShowAbout)
                    {
                        _model.ShowAbout = false;
                        return;
                    }
                    
                    // close settings
                    if (_model.ShowSettings)
                    {
                        _model.ShowSettings = false;
                        return;
                    }

                    // close expanded apps
                    if (_model.ExpandedApplications.Any())
                    {
                        // Collapses every expanded app card at once.
                        foreach (var appVM in _model.ExpandedApplications)
                            appVM.IsExpanded = false;
                        return;
                    }
                }

                // other key combinations
                else if (AppUtils.IsPressed(ModifierKeys.Control | ModifierKeys.Alt, true))
                {
                    // ctrl + alt + l
                    if (e.Key == Key.L)
                    {
                        ViewLog_MouseDown(null, null);
                        return;
                    }
                    // ctrl + alt + d
                    if (e.Key == Key.D)
                    {
                        StartDiagnostics_Click(null, null);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Main Window key down", this);
            }
        }

        /// <summary>
        /// When minimizing with MinimizeToTray on, hides the taskbar button, shows the tray icon
        /// and a balloon. Any other state change restores the taskbar button and hides the tray
        /// icon.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            try
            {
                // change UI according to minimized status
                if (WindowState == WindowState.Minimized && LauncherSettings.Current.MinimizeToTray)
                {
                    TaskbarIcon.Visibility = Visibility.Visible;
                    ShowInTaskbar = false;

                    // The balloon is posted through the dispatcher so it appears after the state
                    // change has been processed. Its own errors are logged silently because the
                    // window is already minimized.
                    Dispatcher.BeginInvoke(async () =>
                    {
                        try
                        {
                            // Shows the custom balloon resource for 3000 ms when it exists.
                            // Otherwise it shows the standard tip and hides it after 5 seconds.
                            if (FindResource("TrayIconBaloon") is UIElement fe)
                                TaskbarIcon.ShowCustomBalloon(fe, PopupAnimation.Slide, 3000);
                            else
                            {
                                TaskbarIcon.ShowBalloonTip("VelreTro", "The VelreTro was minimized to system tray. Click the icon to restore.", BalloonIcon.Info);
                                await Task.Delay(TimeSpan.FromSeconds(5));
                                TaskbarIcon.HideBalloonTip();
                            }
                        }
                        catch (Exception ex)
                        {
                            AppUtils.LogAndShowError(ex, "Show tray icon balloon", silent: true);
                        }
                    });
                }
                else
                {
                    TaskbarIcon.Visibility = Visibility.Collapsed;
                    ShowInTaskbar = true;
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Main window state changed", silent: true);
            }
        }

        /// <summary>
        /// Clicking the balloon closes it and restores the window through the same command the tray
        /// icon uses, passing a parameter that is logged.
        /// </summary>
        private void TrayBaloon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                TaskbarIcon.CloseBalloon();
                RestoreFromTrayCmd.Execute("baloon", this);
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Tray icon click", this);
            }
        }

        /// <summary>
        /// Restores a minimized window and brings it to the front. Setting Topmost on and then off
        /// raises the window above others without leaving it pinned on top.
        /// </summary>
        private void RestoreFromTray_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction($"Restore from tray ({e.Parameter})", LogLevels.Debug);

                // if minimized
                if(WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
                Topmost = true;  // important
                Topmost = false; // important
                Focus();         // important
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Restore from tray", this);
            }
        }

        private void Menu_Opened(object sender, RoutedEventArgs e)
        {
            // ignore errors
            try { Log.Instance.WriteAction("Show menu", LogLevels.Debug); } catch { }
        }

        /// <summary>
        /// Resets the window's operation state for a new operation: closes the menu, clears the
        /// user-cancel flag, and sets whether Cancel is offered. IsRunningOperation is set last,
        /// after the status text.
        /// </summary>
        private void StartOperation(bool canCancel, string statusText)
        {
            _model.ShowMenu = false;
            _model.IsCancelledByUser = false;
            _model.CanCancelOperation = canCancel;
            _model.OperationStatusText = statusText;
            _model.IsRunningOperation = true;
        }

        /// <summary>
        /// Cancels the current window-level operation if one has a live token source.
        /// IsCancelledByUser is then set, so the sign-in handler can tell a user cancel from a
        /// timeout.
        /// </summary>
        private void CancelOperation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Cancel current operation");
                if (_operationCancellation != null && !_operationCancellation.IsCancellationRequested)
                    _operationCancellation.Cancel();
                _model.IsCancelledByUser = true;
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Cancel current operation", this);
            }
        }

        /// <summary>
        /// Interactive sign-in through the browser. It waits on a timed token, then restores the
        /// window and refreshes status. Timeout, user cancel and errors each leave a different
        /// retry message, and the busy flag is always cleared in finally.
        /// </summary>
        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Sign in");
                // The retry text is cleared at the start so a message from a previous attempt does
                // not linger during a new one.
                _model.SignInTryAgainText = "";

                // timeout only applies to an abandoned browser window, not to processing the callback or showing error pages
                // no low timeout because some sites take a while to load
                // (also, if they use passwordless sign-in, they might need to dig the email confirmation and all that...)
                using (_operationCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(AppUtils.AdjustTimeout(5, 10))))
                {
                    StartOperation(true, "Waiting for browser to confirm your sign in...");
                    // The window handle is passed to the sign-in call.
                    await UserAuthentication.SignIn(new WindowInteropHelper(this).Handle, _operationCancellation.Token);
                }

                _operationCancellation = null;
                // Brings the launcher back to the front after the browser step finishes.
                RestoreFromTrayCmd.Execute("sign_in", this);
                await RefreshStatus();
            }
            catch (OperationCanceledException)
            {
                // No retry message is shown when the user pressed Cancel; the same exception
                // caused by the timeout gets the "took too long" text. The return still runs the
                // finally block.
                if(!_model.IsCancelledByUser)
                    _model.SignInTryAgainText = "The sign in process took too long. Please try again";

                return;
            }
            catch (Exception ex)
            {
                // catch any other exception
                AppUtils.LogAndShowError(ex, "Sign in", this);
                _model.SignInTryAgainText = "An error occurred while signing in. Please try again.";
            }
            finally
            {
                _model.IsRunningOperation = false;
            }
        }

        /// <summary>
        /// Signs out on the thread pool, then always refreshes status. The refresh clears the busy
        /// flag and, when no user is signed in, empties the app list and purges the offline apps
        /// cache.
        /// </summary>
        private async void SignOutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Sign out");
                StartOperation(false, "Signing out...");
                await Task.Run(() => UserAuthentication.SignOut());
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Sign out", this);
            }
            finally
            {
                await RefreshStatus();
            }
        }

        /// <summary>
        /// Opens the settings page, closing the menu and the about page so only one page is shown.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Show settings", LogLevels.Debug);
                _model.ShowMenu = false;
                _model.ShowAbout = false;
                _model.ShowSettings = true;
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Show settings", this);
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Show about", LogLevels.Debug);
                _model.ShowMenu = false;
                _model.ShowAbout = true;
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Show about", this);
            }
        }

        /// <summary>
        /// Setting IsQuitting before Close makes Window_Closing skip the minimize-on-close branch
        /// and run the full cleanup.
        /// </summary>
        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Quit");
                _model.IsQuitting = true;
                Close();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Quit", this);
            }
        }

        /// <summary>
        /// Central refresh. It stops the timer, cancels running operations and waits 1 second,
        /// checks sign-in state, and when signed in reloads applications with a separate timeout.
        /// OnRefreshStatusFinished always runs afterward and restarts the timer.
        /// </summary>
        private async Task RefreshStatus(bool explicitAction = false)
        {
            try
            {
                _refreshStatusTimer.Stop();
                // Cancelling first keeps an older operation from writing to _operationCancellation
                // or the app list while this refresh replaces them. The 1-second delay is only
                // applied when something was actually cancelled.
                await CancelAllOperations(delayAfterCancel: true);

                if(explicitAction)
                    Log.Instance.WriteAction("Refresh");

                Log.Instance.Write("Refreshing status...");
                // The checks run on the thread pool; model updates made inside rely on the view
                // model's own handling of cross-thread changes.
                await Task.Run(async () =>
                {
                    _model.SignInTryAgainText = "";
                    _model.GetAppsTryAgainText = "";

                    // where timeout isn't really possible, the cancellation token is only useful for offline checks
                    using (_operationCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(AppUtils.AdjustTimeout(1, 10))))
                    {
                        StartOperation(false, "Checking user status...");
                        await UserAuthentication.UpdateSignInStatus(_operationCancellation.Token);
                    }

                    _operationCancellation = null;

                    if (_model.IsSignedIn)
                    {
                        // Forces a UI update before loading applications.
                        AppUtils.ForceUpdateUI();

                        using (_operationCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(AppUtils.AdjustTimeout(2, 10))))
                        {
                            StartOperation(false, "Loading user applications...");
                            await UpdateApplications(_operationCancellation.Token);
                        }
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // The timeout is attributed by sign-in state. Signed in means the app load step
                // timed out; otherwise the status check did.
                if (_model.IsSignedIn)
                    _model.GetAppsTryAgainText = "Loading user applications tool too long. Please try again";
                else
                    _model.SignInTryAgainText = "Checking user status took too long. Please try again";

                return;
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Refresh status", this);
            }
            finally
            {
                OnRefreshStatusFinished();
            }
        }

        /// <summary>
        /// Post-refresh bookkeeping, run from RefreshStatus's finally block. It restarts the 2-hour
        /// timer, clears the operation state, and when no user is signed in removes the app list
        /// and purges the offline apps cache.
        /// </summary>
        private void OnRefreshStatusFinished()
        {
            try
            {
                _refreshStatusTimer.Start();
                _operationCancellation = null;
                _model.IsRunningOperation = false;

                if (!_model.IsSignedIn)
                {
                    // Signed-out users see no applications, and their cached list is deleted so it
                    // cannot be shown offline later.
                    _model.UserApplications = Enumerable.Empty<AppViewModel>();
                    OfflineApplicationsCache.Purge();
                }

                Log.Instance.Write("Connection status: " + _model.ConnectionStatusText);
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Refresh status finished", this);
            }
        }

        /// <summary>
        /// Cancels the window operation and every app operation that is running. It returns
        /// immediately when delayAfterCancel is false, even if something was cancelled.
        /// </summary>
        private async Task CancelAllOperations(bool delayAfterCancel = false)
        {
            var anyCancelled = false;

            if(_model.IsRunningOperation)
            {
                _operationCancellation?.Cancel();
                anyCancelled = true;
            }

            // Each app keeps its own cancellation source; apps not running an operation are
            // skipped.
            foreach(var appVM in _model.UserApplications.Where(appVM => appVM.IsRunningOperation))
            {
                appVM.OperationCancellation?.Cancel();
                anyCancelled = true;
            }

            // give time for any operations to be cancelled
            if (anyCancelled && delayAfterCancel)
                await Task.Delay(1000);
        }

        private async void RefreshStatus_Click(object sender, RoutedEventArgs e)
        {
            await RefreshStatus(true);
        }

        private async void RefreshStatus_MouseDown(object sender, MouseButtonEventArgs e)
        {
            await RefreshStatus(true);
        }

        /// <summary>
        /// Runs the clicked card's application on the thread pool. The card's AppViewModel comes
        /// from the button's DataContext through GetItemModel.
        /// </summary>
        private async void ExecuteApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var appVM = GetItemModel<AppViewModel>(sender);
                Log.Instance.WriteAction("Execute application: " + appVM.App.Name);
                await Task.Run(() => ExecuteApplication(appVM));
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Execute application", this);
            }
        }

        /// <summary>
        /// The run button's context menu (dev-only options) is suppressed unless dev mode is on;
        /// marking the event handled prevents it from opening.
        /// </summary>
        private void ExecuteApp_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if(!FileSynchronizedSettings<DebugSettings>.Current.IsDevMode)
                e.Handled = true;
        }

        private async void ExecuteAppNoUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Execute application (no update)");
                var appVM = GetItemModel<AppViewModel>(sender);
                // Skips file verification and download, and launches the local executable as it
                // is.
                await Task.Run(() => ExecuteApplication(appVM, null, true));
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Execute application (no update)", this);
            }
        }

        /// <summary>
        /// Requests a hardware ID transfer for the clicked application. Cached (offline) lists are
        /// refused because the transfer needs the server.
        /// </summary>
        private async void TransferApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Transfer application");

                if (_model.IsShowingCachedApps)
                {
                    MessageBox.Show("Can't transfer applications loaded from offline cache. Please refresh your connection status [F5] and try again.", "VelreTro", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var appVM = GetItemModel<AppViewModel>(sender);
                await Task.Run(() => TransferApplication(appVM));
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Transfer application", this);
            }
        }

        private void CancelAppOperation_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Cancel application operation");
                // Cancels only this card's operation. GetItemModel throws when the sender has no
                // AppViewModel context.
                GetItemModel<AppViewModel>(sender).OperationCancellation.Cancel();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Cancel application operation", this);
            }
        }

        /// <summary>
        /// Toggles one app's info panel so at most one is expanded. Collapsing others first and
        /// expanding at Background priority lets the collapse take effect before the new panel
        /// opens.
        /// </summary>
        private async void AppInfo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Toggle app info", LogLevels.Debug);
                var senderVM = GetItemModel<AppViewModel>(sender);

                // Clicking an already expanded card only collapses it.
                if (senderVM.IsExpanded)
                {
                    senderVM.IsExpanded = false;
                    return;
                }

                foreach (var otherAppVM in _model.UserApplications)
                    otherAppVM.IsExpanded = false;

                await Dispatcher.BeginInvoke(() => senderVM.IsExpanded = true, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Toggle app info", this);
            }
        }

        /// <summary>
        /// Generates a new fixed ID after confirmation; AdjustFixedId then refreshes because app
        /// licenses are tied to the ID.
        /// </summary>
        private async void GenerateFixedId_Click(object sender, RoutedEventArgs e)
        {
            Log.Instance.WriteAction("Generate fixed ID");
            await AdjustFixedId(() => HardwareId.GenerateNewFixedId());
        }

        private async void DeleteFixedId_Click(object sender, RoutedEventArgs e)
        {
            Log.Instance.WriteAction("Delete fixed ID");
            await AdjustFixedId(() => HardwareId.DeleteFixedId());
        }

        /// <summary>
        /// Shared flow for fixed ID changes: confirm, apply the action, refresh status so apps
        /// reflect the new ID, then update the fixed ID status shown by the model. Answering No
        /// changes nothing.
        /// </summary>
        private async Task AdjustFixedId(Action adjustAction)
        {
            try
            {
                if (MessageBox.Show("After changing the Fixed ID your applications will have to be transferred. Are you sure you want to continue?", "Fixed ID", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    return;

                adjustAction();
                await RefreshStatus();
                _model.UpdateFixedIdStatus();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Adjust fixed ID", this);
            }
        }

        /// <summary>
        /// Reads the view model bound to a UI element. It throws LauncherException when the sender
        /// is not a FrameworkElement or its DataContext is not of type T.
        /// </summary>
        private T GetItemModel<T>(object itemElement)
        {
            if (itemElement is FrameworkElement fe && fe.DataContext is T modelObj)
                return modelObj;
            
            throw new LauncherException($"object {itemElement} doesn't have the requested DataContext type ({typeof(T)})");
        }

        /// <summary>
        /// Result of GetUserApplications. Both collections are always set by that method, empty
        /// when nothing could be loaded.
        /// </summary>
        private class GetUserApplicationsWrapper
        {
            public IEnumerable<UserApplication>? Applications;
            public IEnumerable<Bucket>? Buckets;

            public bool IsOffline { get; set; }
        }

        /// <summary>
        /// Rebuilds the application list. It remembers which cards were expanded, disposes the old
        /// view models, fetches apps from the server or the offline cache, prepares folders and
        /// download items, records order, and publishes the new list. Icons are only fetched
        /// online.
        /// </summary>
        private async Task UpdateApplications(CancellationToken cancelToken = default)
        {
            // reload list of applications
            var infoIDs = new List<Guid?>();
            // Expansion state is saved by app ID before the old view models are disposed, so it
            // can be restored on the new ones.
            foreach(var appVM in _model.UserApplications)
            {
                if(appVM.IsExpanded)
                    infoIDs.Add(appVM.App.Id);
            }
            foreach(var appVM in _model.UserApplications)
                appVM.Dispose();

            // The list is cleared before fetching, so the UI shows no stale apps while loading.
            _model.UserApplications = Enumerable.Empty<AppViewModel>();
            _model.IsShowingCachedApps = false;

            var result = await GetUserApplications(cancelToken);
            if (FileSynchronizedSettings<DebugSettings>.Current.AddTestApps)
                result.Applications = result.Applications.Concat(DebugUtils.GetTestAppsWithLifetime(TimeSpan.FromMinutes(1))).ToArray();

            // Buckets are registered before UpdateDownloadItems runs below, which computes each
            // app's pending files.
            _appFilesUpdater.AddBuckets(result.Buckets);

            // map API objects into VM objects
            var apps = result.Applications.Select(app => new AppViewModel(app)).ToArray();

            // update download items and icon
            foreach (var appVM in apps)
            {
                foreach (var folder in appVM.AllLocalFolders)
                    Directory.CreateDirectory(folder);
                _appFilesUpdater.UpdateDownloadItems(appVM);

                // add new apps to order
                if(!LauncherSettings.Current.AppsOrder.Contains(appVM.App.Id))
                    LauncherSettings.Current.AppsOrder.Add(appVM.App.Id);

                // re-expand apps that had the info window expanded
                if (infoIDs.Contains(appVM.App.Id))
                    appVM.IsExpanded = true;

                // Icons are only downloaded online. Offline lists keep going without them.
                if (!result.IsOffline)
                    await _appFilesUpdater.UpdateAppIcon(appVM, cancelToken);
            }

            // The new list is published only after every app is prepared.
            _model.UserApplications = apps;
            _model.IsShowingCachedApps = result.IsOffline;

            LogApplicationsStatus();
        }

        /// <summary>
        /// Writes the loaded app list to the log, with version, folders and download status. For
        /// apps needing downloads it lists pending files grouped by bucket.
        /// </summary>
        private void LogApplicationsStatus()
        {
            var log = Log.Instance;
            log.Write($"APPS: {_model.UserApplications.Count()}, (cache:{_model.IsShowingCachedApps})");

            foreach (var appVM in _model.UserApplications)
            {
                log.Write($"{appVM.App.Name}");
                log.Write($"version: {appVM.App.Version}");
                log.Write($"requested version: {appVM.RequestedVersion}");
                if (appVM.App.Addons?.Any() == true)
                    log.Write($"addons: {string.Join(", ", appVM.App.Addons?.Select(a => a.Name))}");
                log.Write($"folder: {appVM.LocalFolder}");
                log.Write($"download status: {appVM.DownloadStatusText}");
                if (appVM.IsDownloadRequired)
                {
                    log.Write($"----- Pending download items:", LogLevels.Debug);
                    foreach (var group in appVM.PendingDownloadItems.GroupBy(item => item.Bucket))
                    {
                        log.Write($"Bucket {group.Key}");
                        log.Write("--");
                        foreach (var item in group)
                        {
                            var localCopyInfo = item.IsLocalCopy ? $"(LOCAL COPY: {item.LocalCopySourcePath}" : string.Empty;
                            // Sizes are converted from bytes to MB with one decimal; for example
                            // 5242880 bytes logs as 5.0MB.
                            log.Write($"{item.RemoteFile.Path}, size: {item.RemoteFile.Size / 1024.0 / 1024.0:0.0}MB {localCopyInfo}", LogLevels.Verbose);
                            log.Write($"remote: {item.RemoteFile.Hash}, local: {item.LocalHash}", LogLevels.Verbose);
                            log.Write($"--", LogLevels.Verbose);
                        }
                    }
                    log.Write($"-----", LogLevels.Debug);
                }
                log.Write("----------");
            }
        }

        /// <summary>
        /// Fetches applications from the API. On a ConnectionException it falls back to the offline
        /// cache and flags the result as offline. A missing cache becomes empty collections, so
        /// callers never get null lists.
        /// </summary>
        private async Task<GetUserApplicationsWrapper> GetUserApplications(CancellationToken cancelToken = default)
        {
            var isOffline = false;
            GetApplicationsResponse? result;

            try
            {
                result = await _apiClient.GetUserApplications(LauncherSettings.Current.AppVersions, true, cancelToken);

                // Only responses received while the client's API time is valid are written to the
                // offline cache.
                if (_apiClient.IsApiTimeValid)
                    OfflineApplicationsCache.TrySave(result);
            }
            catch(ConnectionException)
            {
                isOffline = true;
                // Returns null when nothing was cached; that case is logged and turned into empty
                // collections below.
                result = OfflineApplicationsCache.GetApplications();
                if(result == null)
                    Log.Instance.Write("No apps in offline cache");
            }

            if (result != null)
                return new GetUserApplicationsWrapper()
                {
                    Applications = result.Applications,
                    Buckets = result.Buckets,
                    IsOffline = isOffline,
                };
            else
                return new GetUserApplicationsWrapper()
                {
                    Applications = Enumerable.Empty<UserApplication>(),
                    Buckets = Enumerable.Empty<Bucket>(),
                    IsOffline = isOffline,
                };
        }

        /// <summary>
        /// Asks the API to move an app's license to this machine's hardware ID. It runs as the
        /// app's own cancellable operation and refreshes status afterward. A cancel ends quietly;
        /// other errors go to the caller.
        /// </summary>
        private async Task TransferApplication(AppViewModel appVM)
        {
            try
            {
                using var cancellation = new CancellationTokenSource();
                appVM.IsRunningOperation = true;
                appVM.OperationCancellation = cancellation;
                appVM.OperationStatusText = "Requesting transfer...";
                // A progress value of -1 is also used for "Opening..." in ExecuteApplication.
                appVM.OperationProgress = -1;
                
                // (can take time because of timeout when no network connection, keep the passed token to allow canceling this operation)
                await _apiClient.UpdateHardwareId(appVM.App.Id, true, cancellation.Token);

                // update connection status: transfer might fail during this user operation
                await RefreshStatus();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                appVM.OperationCancellation = null;
                appVM.IsRunningOperation = false;
                Log.Instance.Write("Connection status: " + _model.ConnectionStatusText);
            }
        }

        /// <summary>
        /// Launches an application. It checks executability, verifies and downloads files unless
        /// ignoreUpdate is set, optionally continues offline, starts the process, then re-invokes
        /// it once if more files were added within 2 seconds. The finally block always clears the
        /// app's operation state and pending files.
        /// </summary>
        private async Task ExecuteApplication(AppViewModel appVM, IEnumerable<string>? filesToOpen = null, bool ignoreUpdate = false)
        {
            try
            {
                Log.Instance.Write("executing application: " + appVM.App.Name);

                // Apps that cannot execute are reported with their status warning, and nothing
                // else is done.
                if (!appVM.CanExecute)
                {
                    Log.Instance.Write($"can't execute, app status: {appVM.App.Status}");
                    MessageBox.Show($"{appVM.App.Name} cannot be executed:\n\n{appVM.StatusWarningText}", "VelreTro", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only warns; execution continues even when the app doesn't support the lowercase
                // profile name option.
                if(LauncherSettings.Current.UseLowercaseProfileName && !appVM.App.Manifest.SupportsLowercaseProfileNameOption)
                {
                    Log.Instance.Write("WARNING: app doesn't support lowercase username switch");
                    MessageBox.Show($"This version of {appVM.App.Name} does not support normalized Windows profile names. License validation may fail.", "VelreTro", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                using var cancellation = new CancellationTokenSource();
                appVM.IsRunningOperation = true;
                appVM.IsExecuting = true;
                appVM.OperationCancellation = cancellation;
                appVM.OperationStatusText = "Verifying application files...";
                appVM.OperationProgress = -1;

                if (!ignoreUpdate)
                {
                    // verify/update local files
                    _appFilesUpdater.UpdateDownloadItems(appVM);
                    // Files cannot be replaced under a running copy of the same executable, so the
                    // launch stops when files are pending and the exe is in the tracked process
                    // list.
                    if (appVM.PendingDownloadItems.Any() && IsAppProcessRunning(appVM.LocalExePath))
                    {
                        MessageBox.Show("Files need to be updated, but the application is already running. Please close the application, then try again.", "Execute application", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    try
                    {
                        // These debug settings can skip downloading outdated files and deleting
                        // unlisted files.
                        if (!FileSynchronizedSettings<DebugSettings>.Current.IgnoreOutdatedFiles)
                        {
                            await _appFilesUpdater.UpdateAppFiles(appVM, (totalFiles, downloadedMB, totalMB) =>
                            {
                                // Progress is a percentage; for example 12.5 of 50 MB downloaded
                                // gives 25.
                                appVM.OperationProgress = downloadedMB / totalMB * 100;
                                appVM.OperationStatusText = $"Downloading {totalFiles} files ({downloadedMB:0.0} of {totalMB:0.0} MB)...";
                            }, cancellation.Token);
                        }
                        if (!FileSynchronizedSettings<DebugSettings>.Current.IgnoreUnlistedFiles)
                        {
                            // Runs after downloads complete, removing files in the app folders
                            // that are not in the file list.
                            _appFilesUpdater.DeleteUnlistedFiles(appVM);
                        }
                    }
                    catch (ConnectionException ex)
                    {
                        AppUtils.LogAndShowError(ex, "Downloading app files", silent: true);
                        Log.Instance.Write("Connection status: " + _model.ConnectionStatusText);
                        // A connection failure during download is only fatal when the user
                        // declines; choosing Yes goes on to launch with the files already on disk.
                        if (MessageBox.Show($"Unable to download application files due to connection issues. Do you want to try executing the application anyway?", "Execute application", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                            return;
                    }
                }

                // Checked after the update step, because a first launch that failed to download
                // has no executable yet.
                if(!File.Exists(appVM.LocalExePath))
                {
                    Log.Instance.Write("Can't execute app. File not found: " + appVM.LocalExePath);
                    MessageBox.Show("Can't run the application: the executable file does not exist.", "VelreTro", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                appVM.OperationStatusText = "Opening...";
                appVM.OperationProgress = -1;

                // set files to open. Note that adding files is permitted to allow opening files after
                // the Launcher has verified/updated files or in case the app was busy when the
                // files getting opened
                if (filesToOpen != null)
                    appVM.AddFilesToOpen(filesToOpen);

                // files to open aren't removed on single instance support because a new invocation could occur
                // right after the duplicate is closed but before the already running app gets them
                var filesCount = appVM.FilesToOpen.Count;

                // execute application
                StartAppProcess(appVM);

                // give 2 seconds in case extra files are added
                await Task.Delay(2000);

                // check if extra files were added and execute again (without the initial files)
                if (appVM.FilesToOpen.Count > filesCount)
                {
                    for (var i = 0; i < filesCount; i++)
                        appVM.FilesToOpen.RemoveAt(0);

                    Log.Instance.Write("extra files added, executing again");
                    StartAppProcess(appVM);
                }

                if(LauncherSettings.Current.MinimizeOnExecute)
                {
                    // Posted to the dispatcher because this method usually runs on the thread
                    // pool.
                    Dispatcher.BeginInvoke(() => WindowState = WindowState.Minimized);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                appVM.OperationCancellation = null;
                // Pending files are cleared in every outcome, so a failed launch doesn't carry
                // files into the next one.
                appVM.FilesToOpen.Clear();
                appVM.IsRunningOperation = false;
                appVM.IsExecuting = false;
            }
        }

        /// <summary>
        /// Builds the app's command-line arguments, including the log file argument value, and
        /// starts its executable.
        /// </summary>
        private void StartAppProcess(AppViewModel appVM)
        {
            // if there's an active diagnostic session set the log file,
            // otherwise use the log file setting (apps will use defaults when no value is provided)
            var logFile = GetAppLogFileArgumentValue(appVM.App.Name);
            var args = appVM.GetExecuteArguments(logFile);

            StartAppProcess(appVM.LocalExePath, args, appVM.App.Id, appVM.App.Name);
        }

        /// <summary>
        /// Starts a process and, when Process.Start returns one, records its ID, app and exe path
        /// in the locked tracking list.
        /// </summary>
        private void StartAppProcess(string exePath, string arguments, Guid appId, string appName)
        {
            Log.Instance.Write("executing: " + exePath, LogLevels.Debug);
            Log.Instance.Write("arguments: " + arguments, LogLevels.Debug);

            var appProcess = Process.Start(exePath, arguments);
            if (appProcess != null)
            {
                lock (_runningAppProcesses)
                    _runningAppProcesses.Add(new AppProcess()
                    {
                        ProcessID = appProcess.Id,
                        AppId = appId,
                        AppName = appName,
                        ExePath = exePath
                    });
            }
        }

        /// <summary>
        /// Under the lock, drops entries whose process is no longer running, then returns a
        /// snapshot array so callers can enumerate without holding the lock.
        /// </summary>
        private AppProcess[] GetRunningAppProcesses()
        {
            lock (_runningAppProcesses)
            {
                _runningAppProcesses.RemoveAll(p => p.IsRunning() == false);
                return _runningAppProcesses.ToArray();
            }
        }

        private bool IsAppProcessRunning(Guid appId)
        {
            return GetRunningAppProcesses().Any(p => p.AppId == appId);
        }

        private bool IsAppProcessRunning(string exePath)
        {
            return GetRunningAppProcesses().Any(p => p.ExePath == exePath);
        }

        /// <summary>
        /// Re-invokes each tracked running app with its app ID and the current log file path, used
        /// when a diagnostic session starts or ends. Each relaunch is itself added to the tracking
        /// list. Per-process errors are logged and the loop continues.
        /// </summary>
        private void UpdateLogFilesInRunningApps()
        {
            try
            {
                var runningProcesses = GetRunningAppProcesses();
                if (runningProcesses.Any())
                {
                    Log.Instance.Write("updating log file paths in running apps");
                    foreach (var p in runningProcesses)
                    {
                        try
                        {
                            // Only the app ID and log file are passed; the quoted path keeps paths
                            // with spaces as one argument.
                            var arguments = string.Join(' ', new string[]
                            {
                                $"--AppId {p.AppId}",
                                $"--LogFile \"{GetAppLogFileArgumentValue(p.AppName)}\"",
                            });

                            StartAppProcess(p.ExePath, arguments, p.AppId, p.AppName);
                        }
                        catch (Exception ex)
                        {
                            AppUtils.LogAndShowError(ex, $"update log file in running app process: {p.ProcessID}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Updating log files in running apps", this, silent: true);
            }
        }

        /// <summary>
        /// Picks the log file argument: the diagnostic session's per-app path first, else a file in
        /// the logs folder named for the app and the current time when StoreLogsOnDisk is set, else
        /// an empty string.
        /// </summary>
        private string GetAppLogFileArgumentValue(string appName)
        {
            if(App.Instance.HasDiagnosticSession)
                return App.Instance.DiagnosticSession.GenerateAppLogFilePath(appName);
            else if(LauncherSettings.Current.StoreLogsOnDisk)
                return Path.Combine(LocalFolders.Logs, Log.Instance.GetDefaultLogFileName(appName, DateTime.Now));
            else
                return string.Empty;
        }

        private void TempAccess_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Show temp access dialog");
                new TempAccessDialog().ShowDialog(this);
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Show temp access dialog", this);
            }
        }

        private void ViewLogCmd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("View log", LogLevels.Debug);

                // SingleOrDefault keeps one log window: an existing one is restored and activated,
                // otherwise a new one is shown.
                var logViewer = Application.Current.Windows.OfType<LogBrowserWindow>().SingleOrDefault();
                if(logViewer != null)
                {
                    if (logViewer.WindowState == WindowState.Minimized)
                        logViewer.WindowState = WindowState.Normal;
                    logViewer.Activate();
                }
                else
                    new LogBrowserWindow().Show();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "View log", this);
            }
        }

        private void ViewLog_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewLogCmd.Execute(null, this);
        }

        private void RegisterInvCloud_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Registers this application as the handler for the invcloud: protocol. Success and
            // failure both produce an information box.
            if (AppUtils.TryRegisterInvCloudProtocolHandler())
                MessageBox.Show("The VelreTro was successfully registered as the default invcloud: protocol handler app", "Register invcloud: protocol handler", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("An error occurred while registering invcloud: protocol handler, please check app logs for details.", "Register invcloud: protocol handler", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void EditDownloadsFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Edit downloads folder");

                // The folder cannot change while any app operation is running, since that
                // operation may be writing into the current folder.
                if (_model.UserApplications.Any(appVM => appVM.IsRunningOperation))
                {
                    MessageBox.Show("The Downloads Folder cannot be changed because an application is currently being updated. Please try again later.", "Edit Downloads Folder", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // this method will show the dialog if forced edit or if there's an error with the current folder
                CheckAndEditDownloadsFolder(true);
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Edit downloads folder", this);
            }
        }

        /// <summary>
        /// Loops until the downloads folder setting is valid. An invalid folder shows a warning and
        /// then the dialog; forceEdit shows the dialog once even for a valid folder, and validity
        /// is then rechecked.
        /// </summary>
        private void CheckAndEditDownloadsFolder(bool forceEdit = false)
        {
            while (true)
            {
                // If the dialog is closed without fixing an invalid folder, the warning and dialog
                // repeat; the loop only exits once the setting is valid and forceEdit is false.
                if (!LocalFolders.IsValidDownloadsDirSetting(LauncherSettings.Current))
                    MessageBox.Show("Can't write to the current custom downloads folder. Please specify a different folder or switch to the default downloads folder", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                else if (!forceEdit)
                    break;

                forceEdit = false; // force edit only happens once
                new DownloadsFolderDialog().ShowDialog(this);
            }
        }

        /// <summary>
        /// Opens files with the first ordered app that supports all their extensions. It launches
        /// the app if idle, appends the files if it is already executing, and only logs if it is
        /// busy otherwise. No supporting app shows the file names in a warning.
        /// </summary>
        private async Task OpenFiles(string[] files)
        {
            try
            {
                await Log.Instance.RunAsyncBlockWithLogging("open files", async log =>
                {
                    // Apps come from the server, so nothing can be opened before sign-in and
                    // loading.
                    if (!_model.IsSignedIn || !_model.HasAnyApplications)
                    {
                        log("can't open, not signed in or no apps loaded");
                        return;
                    }
                    
                    // Extensions are lowercased and made distinct here because
                    // GetAppSupportingFiles compares them directly with the manifest lists.
                    IEnumerable<string> extensions = files.Select(f => Path.GetExtension(f).ToLower()).Distinct();
                    log($"{files.Length} file(s), extensions: {string.Join(", ", extensions)}", LogLevels.Debug);
                    if (extensions.Any())
                    {
                        var appVM = GetAppSupportingFiles(extensions);
                        if (appVM != null)
                        {
                            log("selected app: " + appVM.App.Name);

                            // not busy or executing already - start with the supplied files
                            if (!appVM.IsRunningOperation)
                            {
                                // Started on the thread pool like a normal launch, with these
                                // files as the initial files to open.
                                await Task.Run(() => ExecuteApplication(appVM, filesToOpen: files));
                            }
                            // executing already - just append extra files and wait for app to get them
                            // note that this doesn't work when the app executes other apps based on the supplied files
                            // (i.e. builder executing runtime, or "open project" from editor that runs builder)
                            else if (appVM.IsExecuting)
                            {
                                log("app executing, adding files to list");
                                // ExecuteApplication's 2-second wait picks these up and re-invokes
                                // the app with them.
                                appVM.AddFilesToOpen(files);
                            }
                            // busy doing something else (i.e. downloading files) - nothing can be done
                            else
                            {
                                log("app busy, can't execute");
                            }
                        }
                        else
                        {
                            log("can't find app");
                            var fileNames = string.Join(Environment.NewLine, files.Select(f => Path.GetFileName(f)));
                            MessageBox.Show($"Can't find an application that supports the following files:\n\n{fileNames}", "VelreTro", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Handling files to open", this);
            }
        }

        /// <summary>
        /// Returns the first app in display order whose manifest lists every given extension; apps
        /// with no extension list are skipped. Example: for extensions .x and .y, an app listing
        /// only .x is skipped, and the first one listing both is chosen.
        /// </summary>
        private AppViewModel? GetAppSupportingFiles(IEnumerable<string> extensions)
        {
            // extensions should be already lowered
            foreach (var appVM in _model.OrderedApplications)
            {
                if (appVM.App.Manifest.SupportedFileExtensions != null
                    && extensions.Any(ext => !appVM.App.Manifest.SupportedFileExtensions.Contains(ext)) == false)
                {
                    return appVM;
                }
            }

            return null;
        }

        /// <summary>
        /// Dropped files are handed to the app's queue instead of being opened directly, so they
        /// take the same path as files from another instance.
        /// </summary>
        private async void Window_Drop(object sender, DragEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Main window data drop");
                Activate();

                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    Log.Instance.Write("files dropped to window");
                    var files = (string[]) e.Data.GetData(DataFormats.FileDrop);
                    App.Instance.QueueFilesToOpen(files, null);
                    // results in call to OpenFiles
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Main window data drop", this);
            }
        }

        /// <summary>
        /// Shows the app order dialog. A refresh follows only when the dialog reports one is
        /// needed.
        /// </summary>
        private async void EditDefaultApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Show app order dialog");

                var dialog = new AppOrderDialog(_model.OrderedApplications, _apiClient, false);
                dialog.ShowDialog(this);
                if (dialog.IsRefreshRequired)
                    await RefreshStatus();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Show app order dialog", this);
            }
        }

        /// <summary>
        /// Enables dev mode on the 8th top bar click; the counter only increments while dev mode is
        /// off because of the short-circuit.
        /// </summary>
        private void TopBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // enable dev mode after repeated clicks
                if (!FileSynchronizedSettings<DebugSettings>.Current.IsDevMode && ++_devModeClickCount == 8)
                {
                    Log.Instance.WriteAction("enable dev mode");
                    FileSynchronizedSettings<DebugSettings>.Current.IsDevMode = true;
                    _devModeClickCount = 0;
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Dev mode click", this);
            }
        }

        /// <summary>
        /// After confirmation, deletes the downloads folder recursively, recreates it empty, and
        /// refreshes so every app recomputes its pending downloads. Nothing happens if the folder
        /// doesn't exist.
        /// </summary>
        private async void PurgeDownloadsFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Purge downloads folder");
                if (MessageBox.Show("Purging your downloads folder will force a full new download when executing applications again. Are you sure you want to continue?", "Purge Downloads Folder", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    Log.Instance.WriteAction("purge downloads folder");
                    if (Directory.Exists(LocalFolders.Downloads))
                    {
                        Directory.Delete(LocalFolders.Downloads, true);
                        Directory.CreateDirectory(LocalFolders.Downloads);
                        await RefreshStatus();
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Purge downloads folder", this);
            }
        }

        /// <summary>
        /// Creates the debug settings file from the current values if it doesn't exist, then opens
        /// Explorer with the file selected.
        /// </summary>
        private void EditDebugSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Edit debug settings");
                if(!File.Exists(DebugSettings.FilePath))
                {
                    Log.Instance.Write("creating debug settings file: " + DebugSettings.FilePath);
                    File.WriteAllText(DebugSettings.FilePath, JsonConvert.SerializeObject(FileSynchronizedSettings<DebugSettings>.Current, Formatting.Indented));
                }
                Process.Start("explorer.exe", "/select, \"" + DebugSettings.FilePath + "\"");
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Edit debug settings", this);
            }
        }

        /// <summary>
        /// Checks for a launcher update. It downloads the manifest for the chosen channel and, when
        /// the version differs, checks the required runtime, confirms in interactive mode,
        /// downloads the package, and prepares a pending update. Interactive mode restarts at once;
        /// otherwise the update waits. Status text reports each outcome.
        /// </summary>
        private async Task CheckAndPrepareUpdates(bool interactiveMode = false, bool showAboutTab = false)
        {
            try
            {
                await Log.Instance.RunAsyncBlockWithLogging("Update check", async log =>
                {
                    using var cancellation = new CancellationTokenSource();
                    // The source is stored for CancelCheckingUpdates_MouseDown; the using
                    // declaration disposes it when the logged block ends.
                    _updateCheckCancellation = cancellation;
                    _model.AutoUpdatesStatus = "Checking for updates...";
                    _model.IsCheckingUpdates = true;
                    _model.HasPendingUpdate = false;

                    // Prepares the updates directory before each check;
                    // CancelPendingUpdate_MouseDown uses the same call to remove pending update
                    // files.
                    UpdatesHelper.PrepareUpdatesDir();

                    _updatesHttpClient = _updatesHttpClient ?? AppUtils.GetHttpClient();
                    var updatesUrl = "https://updates.launcher.example/launcher/updates/";

                    log($"checking updates at: {updatesUrl}, channel: {LauncherSettings.Current.AutoUpdatesChannel}");
                    // Checks a debug setting and may throw before the manifest is downloaded; the
                    // exception lands in the generic error handler.
                    FileSynchronizedSettings<DebugSettings>.Current.ThrowIfForceOffline(nameof(DebugSettings.ForceUpdatesOffline));
                    var manifest = await UpdatesHelper.DownloadCurrentManifest(updatesUrl, LauncherSettings.Current.AutoUpdatesChannel, cancellation.Token, _updatesHttpClient);
                    Log.Instance.WriteSerializedObject(manifest, "update package", LogLevels.Debug);

                    // update found - ask for confirmation, download and create update job file
                    if (manifest.Version != App.Instance.Version)
                    {
                        log($"Update available: v{manifest.Version}");
                        if (showAboutTab)
                        {
                            _model.ShowMenu = false;
                            _model.ShowAbout = true;
                        }

                        // check installed runtime version
                        if (manifest.MinimumRuntimeVersion != null && LauncherSettings.Current.VerifyRuntimeVersion)
                        {
                            // Looks up the highest installed x64 runtime with the manifest's major
                            // version. Finding none, or an older one, stops the update with a
                            // status message.
                            var installedVersion = DiagnosticsUtils.GetLatestInstalledRuntimeVersion(Log.Instance, "x64", manifest.MinimumRuntimeVersion.Major);
                            if (installedVersion == null || installedVersion < manifest.MinimumRuntimeVersion)
                            {
                                _model.AutoUpdatesStatus = $"Missing .NET runtime: {manifest.MinimumRuntimeVersion} (installed: {installedVersion})";
                                if (interactiveMode)
                                    MessageBox.Show(
                                        $"An update of the VelreTro is available, but you don't have the required runtime:" +
                                        $"\n\n.NET Desktop Runtime v{manifest.MinimumRuntimeVersion}" +
                                        "\n\nPlease install the runtime and try again, or contact Alnolix Technical Support for assistance.",
                                        "VelreTro Updates", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }

                        // Non-interactive checks skip the confirmation and download straight away.
                        if (interactiveMode)
                        {
                            var msg = "An update of the VelreTro is available!";
                            msg += $"\n\nCurrent version: {App.Instance.Version}";
                            msg += $"\nUpdate version: {manifest.Version}";
                            if (manifest.Version < App.Instance.Version)
                                msg += " (downgrade)";
                            msg += "\n\nDo you want to download and apply the update now?";

                            if (MessageBox.Show(msg, "VelreTro Updates", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                            {
                                log("user cancel");
                                _model.AutoUpdatesStatus = $"Update available: v{manifest.Version}";
                                return;
                            }
                        }

                        _model.AutoUpdatesStatus = "Downloading update package...";
                        FileSynchronizedSettings<DebugSettings>.Current.ThrowIfForceOffline(nameof(DebugSettings.ForceStorageOffline));
                        var zipFile = await UpdatesHelper.DownloadPackageZip(manifest, updatesUrl, cancellation.Token, _updatesHttpClient);

                        _model.AutoUpdatesStatus = $"Preparing update installation...";
                        // Creating the pending update from the zip runs on the thread pool.
                        await Task.Run(async () =>
                        {
                            await UpdatesHelper.CreatePendingUpdate(manifest, zipFile);
                        });

                        if (interactiveMode)
                        {
                            MessageBox.Show($"The Launcher will now restart in order to apply the update: v{manifest.Version}.", "VelreTro Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                            // In interactive mode the user was told about the restart, and
                            // RestartApplyUpdate installs right away. If that fails, the status
                            // lines below still mark the update as pending.
                            RestartApplyUpdate(interactiveMode);
                        }

                        _model.HasPendingUpdate = true;
                        _model.AutoUpdatesStatus = $"Restart to apply update: v{manifest.Version}";
                    }
                    else
                        _model.AutoUpdatesStatus = $"Up to date: v{App.Instance.Version}";
                });
            }
            catch (OperationCanceledException)
            {
                _model.AutoUpdatesStatus = "Cancelled";
            }
            catch (Exception ex)
            {
                _model.AutoUpdatesStatus = "Error while checking for updates";
                // Errors are only shown in a dialog for interactive checks; automatic checks log
                // them silently.
                AppUtils.LogAndShowError(ex, "Update check", this, silent: !interactiveMode);
            }
            finally
            {
                // Always cleared, so the timer callback can start the next check.
                _model.IsCheckingUpdates = false;
                Log.Instance.Write("Update check status: " + _model.AutoUpdatesStatus);
            }
        }

        private void CancelCheckingUpdates_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Cancel update check");
                // Cancels only when the check's token source still exists and hasn't already been
                // cancelled.
                if (_updateCheckCancellation != null && !_updateCheckCancellation.IsCancellationRequested)
                    _updateCheckCancellation.Cancel();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Cancel update check", this);
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Hyperlink hyperlink)
                AppUtils.NavigateToHyperlink(hyperlink, this);
        }

        private void EditProxy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Edit web proxy settings");
                // The dialog returns true only when settings changed; the proxy is then
                // re-applied, and a restart is still advised on success.
                if (new WebProxyDialog().ShowDialog(this) == true)
                {
                    // result is true only if the settings changed
                    Log.Instance.Write("reconfiguring web proxy");
                    if (TryInitializeWebProxy(LauncherSettings.Current))
                        MessageBox.Show("Please restart the VelreTro for the new proxy settings to take effect.", "Edit web proxy settings", MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        MessageBox.Show("An error occurred when applying new proxy settings. Please make sure proxy details were entered correctly.", "Edit web proxy settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Edit web proxy settings", this);
            }
        }

        private void ShowLicense_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Toggles the license text of a credits entry; other senders are ignored.
            if (sender is FrameworkElement fe && fe.DataContext is CreditsEntry credit)
            {
                try
                {
                    Log.Instance.WriteAction("Toggle show license: " + credit.Name);
                    credit.ShowLicense = !credit.ShowLicense;
                }
                catch (Exception ex)
                {
                    AppUtils.LogAndShowError(ex, "Toggle show license: " + credit.Name, this);
                }
            }
        }

        private void PurgeOfflineApps_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Purge offline cache (apps)");
                // Passes throwErrors: true so a failed purge reaches the error dialog instead of
                // being ignored.
                OfflineApplicationsCache.Purge(throwErrors: true);
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Purge offline cache (apps)", this);
            }
        }

        private void PurgeOfflineAuth_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Purge offline cache (auth)");
                UserAuthentication.PurgeOfflineCache(throwErrors: true);
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Purge offline cache (auth)", this);
            }
        }

        /// <summary>
        /// Installs the prepared update. The failure flag is cleared first and set again on
        /// failure. A false result without an error becomes a "no pending update found" exception.
        /// </summary>
        private void RestartApplyUpdate(bool interactiveMode = false)
        {
            try
            {
                Log.Instance.WriteAction("Restart and update");
                App.Instance.AutoUpdateFailed = false;
                if (!UpdatesHelper.TryInstallPendingUpdate(out var error, null))
                    throw error ?? new UpdatesException("no pending update found");
            }
            catch(Exception ex)
            {
                _model.AutoUpdatesStatus = "Failed to install update, see log for details";
                App.Instance.AutoUpdateFailed = true;
                AppUtils.LogAndShowError(ex, "Restart and update", this, silent: !interactiveMode);
            }
        }

        private void RestartApplyUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation, then installs in interactive mode so failures are shown to
            // the user.
            if (MessageBox.Show("Press OK to restart the Launcher now and apply the pending update.", "Apply Launcher update", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
                return;

            RestartApplyUpdate(interactiveMode: true);
        }

        private void RestartApplyUpdate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            RestartApplyUpdate_Click(sender, e);
        }

        private void CancelPendingUpdate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Cancel pending update");
                // On failure the status reports the error and AutoUpdateFailed is set, which
                // Window_Loaded reads after a restart.
                UpdatesHelper.PrepareUpdatesDir(); // removes any pending update files
                _model.HasPendingUpdate = false;
                _model.AutoUpdatesStatus = $"Update cancelled";
            }
            catch(Exception ex)
            {
                _model.AutoUpdatesStatus = "Error while cancelling pending update, see log for details";
                App.Instance.AutoUpdateFailed = true;
                AppUtils.LogAndShowError(ex, "Cancel pending update", this);
            }
        }

        private void Account_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Chooses the account management page according to the staging services
                // command-line flag; ProcessStartInfo with UseShellExecute opens it in the default
                // handler.
                var url = App.Instance.CommandLineOptions.UseStagingServices
                    ? "https://accounts.staging.example/manage/my-account"
                    : "https://accounts.launcher.example/manage/my-account";

                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                e.Handled = true;
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Open accounts page", this);
            }
        }

        private void ShowAdvancedSettings_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Show advanced settings", LogLevels.Debug);
                _model.ShowAdvancedSettings = true;
                // Scrolling is posted to the dispatcher so the newly shown advanced section is
                // laid out before it is brought into view.
                Dispatcher.BeginInvoke(() =>
                {
                    SettingsScrollViewer.ScrollToBottom();
                    AdvancedSettingsWarning.BringIntoView();
                });
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Show advanced settings", this);
            }
        }

        private async void ResetSettings_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation before resetting settings.
            if (MessageBox.Show("Are you sure you want to reset Launcher settings to factory defaults?", "Reset settings", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                Log.Instance.WriteAction("Reset settings");

                // A fixed ID is handled separately: Cancel aborts the whole reset, Yes deletes the
                // ID, and No keeps it but still resets the other settings.
                if (HardwareId.FixedId != null)
                {
                    var result = MessageBox.Show($"Do you want to reset the Fixed ID generated on {HardwareId.FixedIdTimestamp}? This might lock you out of your applications until they're transferred to a new ID.", "Reset Fixed ID", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                    if (result == MessageBoxResult.Cancel)
                    {
                        Log.Instance.WriteAction("Reset settings: cancel");
                        // Returning here still runs the finally block, so status is refreshed even
                        // when the reset is cancelled.
                        return;
                    }

                    if (result == MessageBoxResult.Yes)
                    {
                        Log.Instance.WriteAction("Reset settings: delete fixed ID");
                        HardwareId.DeleteFixedId();
                        _model.UpdateFixedIdStatus();
                    }
                }

                LauncherSettings.Reset();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Reset settings", this);
            }
            finally
            {
                // Refreshes after every outcome so apps and connection state reflect the reset
                // settings.
                await RefreshStatus();
            }
        }

        private async void CheckUpdates_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Log.Instance.WriteAction("Update check");
            // Manual checks are interactive but keep the current page.
            await CheckAndPrepareUpdates(true);
        }

        private void OpenPackageWebsite_Click(object sender, RoutedEventArgs e)
        {
            var button = e.Source as Button;
            // The button's Tag holds the address to open through the shell.
            Process.Start(new ProcessStartInfo(button!.Tag!.ToString()) { UseShellExecute = true });
            e.Handled = true;
        }

        private void CopyExecuteArgs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the exact command-line arguments a launch would use, including the
                // current log file value, and shows them.
                var appVM = GetItemModel<AppViewModel>(sender);
                Log.Instance.WriteAction("Copy execute args: " + appVM.App.Name);
                var logFile = GetAppLogFileArgumentValue(appVM.App.Name);
                var executeArgs = appVM.GetExecuteArguments(logFile);
                Clipboard.SetText(executeArgs);
                MessageBox.Show($"Copied to clipboard:\n\n{executeArgs}");
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Copy execute args", this);
            }
        }

        private void CrashTest_Click(object sender, RoutedEventArgs e)
        {
            // Throws on purpose with no catch here, so the exception leaves the click handler.
            throw new Exception("crash test");
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Back to aplications", LogLevels.Debug);
                _model.ShowSettings = false;
                _model.ShowAbout = false;
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Back to aplications", this);
            }
        }

        private async void StartDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // Only one diagnostic session at a time; clicking while one exists does nothing.
            if(App.Instance.HasDiagnosticSession)
                return;

            try
            {
                Log.Instance.WriteAction("Start diagnostic session");
                // UpdateLogFilesInRunningApps is passed as a callback, so running apps can be
                // pointed to the session's log paths.
                await App.Instance.StartDiagnosticSession(UpdateLogFilesInRunningApps);

                // Sets the status text only when the session exists and isn't already finishing.
                if (App.Instance.DiagnosticSession?.IsFinishing == false)
                    App.Instance.DiagnosticSession.StatusText = "Collecting output logs... [click Finish to complete]";
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Start diagnostic session", this);
            }
        }

        private async void EndDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("End diagnostic session");
                // Finishing runs on the thread pool; running apps are then re-invoked in finally
                // with the log path used after the session, even if finishing failed.
                await Task.Run(() => App.Instance.FinishDiagnosticSession());
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "End diagnostic session", this);
            }
            finally
            {
                UpdateLogFilesInRunningApps();
            }
        }

        private void OpenDiagnosticsFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("Open diagnostics folder");
                AppUtils.OpenLocation(App.Instance.DiagnosticSession.OutputFolder);
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Open diagnostics folder", this);
            }
        }

        private void AppDevModeIcon_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the icon's context menu on a normal click by placing it at the icon;
                // marking the event handled stops the click from reaching the parent.
                var icon = sender as PackIcon;
                icon!.ContextMenu!.PlacementTarget = icon;
                icon.ContextMenu.IsOpen = true;
                e.Handled = true;
            }
            catch(Exception ex)
            {
                AppUtils.LogAndShowError(ex, "dev mode app options", this);
            }
        }

        private void AppFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the clicked app's bucket folder in the shell.
                var appVM = (sender as MenuItem)?.DataContext as AppViewModel;
                Process.Start(new ProcessStartInfo(LocalFolders.GetBucketFolder(appVM.AppBucket)) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "open app bucket folder", this);
            }
        }

        private void AddonFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var addon = (sender as MenuItem)?.DataContext as AppAddon;
                // Builds the bucket key from the addon's bucket ID and version with the Addon
                // bucket type, then opens that folder.
                Process.Start(new ProcessStartInfo(LocalFolders.GetBucketFolder(new BucketKey(addon.BucketId, addon.Version, BucketTypes.Addon))) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "open addon bucket folder", this);
            }
        }

        private void UseLowercaseProfileName_Checked(object sender, RoutedEventArgs e)
        {
            // The restart hint appears only when the box was checked by the mouse, not when a
            // binding sets it while the page loads.
            if(((CheckBox)sender).IsMouseOver)
                LowercaseProfileRestartIcon.Visibility = Visibility.Visible;
        }

        private async void AppChannelsMenuItem_ChannelChanged(object sender, AppChannels e)
        {
            // A channel change alters which app versions are served, so the list is reloaded.
            await RefreshStatus();
        }

        private async void AppChannelsMenuItem_FixedVersionRequested(object sender, AppViewModel e)
        {
            try
            {
                // Refreshes only when the version dialog returns true.
                var dialog = new AppVersionDialog(e, this._apiClient);
                if (dialog.ShowDialog(this) == true)
                    await RefreshStatus();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Main window: fixed version", this);
            }
        }
    }
}
