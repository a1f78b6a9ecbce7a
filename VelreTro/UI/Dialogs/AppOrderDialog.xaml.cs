/*
 * Reorders a list of apps in a modal dialog and saves the order. The constructor copies the given
 * sequence into an ObservableCollection, selects its first item and queues keyboard focus onto the
 * list. Up and Down move the selected app one place by removing and reinserting it. Save writes
 * the app Ids, in the current order, to LauncherSettings.Current.AppsOrder. The dialog can also
 * open the arguments and version dialogs for an app. A channel change, or an accepted fixed
 * version, sets IsRefreshRequired, which the caller reads apart from DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Logger;
using VelreTro.UI.ViewModel;
using static VelreTro.Utils.AppUtils;
using VelreTro.Local;
using VelreTro.Utils;

namespace VelreTro.UI.Dialogs
{
    public partial class AppOrderDialog : Window
    {
        /// <summary>
        /// Notifying binding source; changing SelectedApp also raises CanMoveUp and CanMoveDown,
        /// because both are computed from the selection's index.
        /// </summary>
        class ViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            private ObservableCollection<AppViewModel>? _apps;
            private AppViewModel? _selectedApp;

            public ObservableCollection<AppViewModel> Apps
            {
                get => _apps!;
                set
                {
                    if (_apps != value)
                    {
                        _apps = value;
                        Notify(nameof(Apps));
                    }
                }
            }

            public AppViewModel SelectedApp
            {
                get => _selectedApp!;
                set
                {
                    if (_selectedApp != value)
                    {
                        _selectedApp = value;
                        Notify(nameof(SelectedApp));
                        Notify(nameof(CanMoveUp));
                        Notify(nameof(CanMoveDown));
                    }
                }
            }

            /// <summary>
            /// With three apps, index 0 gives CanMoveUp false and index 2 gives CanMoveDown false
            /// (2 &lt; 2 fails); a null selection or a null list makes both false.
            /// </summary>
            public bool CanMoveUp => _selectedApp != null && _apps != null && _apps.IndexOf(_selectedApp) > 0;
            public bool CanMoveDown => _selectedApp != null && _apps != null && _apps.IndexOf(_selectedApp) < _apps.Count - 1;

            private void Notify(string pName)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(pName));
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Stays true once set, even if the dialog is then cancelled, because channel and version
        /// changes take effect outside Save.
        /// </summary>
        public bool IsRefreshRequired { get; private set; }
        private ViewModel? _model;
        private AuthApiClient? _apiClient;

        /// <summary>
        /// orderedApps is enumerated twice, once for the copy and once for First; an empty sequence
        /// makes First throw, so the constructor needs at least one app.
        /// </summary>
        public AppOrderDialog(IEnumerable<AppViewModel> orderedApps, AuthApiClient? apiClient, bool cachedApps = false)
        {
            InitializeComponent();
            _apiClient = apiClient;
            _model = new ViewModel
            {
                Apps = new ObservableCollection<AppViewModel>(orderedApps),
                SelectedApp = orderedApps.First()
            };
            DataContext = _model;
            // Focus is queued on the dispatcher, so it runs after the constructor has finished
            // rather than during it.
            Dispatcher.BeginInvoke((Action)(() => { TheBox.Focus(); }));
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("App order: save", LogLevels.Info);

                // Only the Ids are saved, in the collection's order at this moment, replacing the
                // stored list as a whole.
                LauncherSettings.Current.AppsOrder = _model!.Apps.Select((appVM) => appVM.App.Id).ToList();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, "App order: save", this);
            }
        }

        private void Cancel_Click(object? sender, RoutedEventArgs? e)
        {
            try
            {
                Log.Instance.WriteAction("App order: cancel", LogLevels.Info);

                DialogResult = false;
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, "App order: cancel", this);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Cancel_Click(null, null);
            }
        }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("App order: up", LogLevels.Debug);

                MoveApp(true);
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, "App order: up", this);
            }
        }

        private void Down_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("App order: down", LogLevels.Debug);

                MoveApp(false);
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, "App order: down", this);
            }
        }

        /// <summary>
        /// With [A,B,C] and B at index 1, moving up removes B to give [A,C] and inserts it at 0,
        /// giving [B,A,C]; moving down inserts it at 2, giving [A,C,B]. Bounds are not checked
        /// here, so moving the first item up asks Insert for index -1, which throws, and the click
        /// handler shows the error.
        /// </summary>
        private void MoveApp(bool up)
        {
            if (_model!.SelectedApp == null)
            {
                throw new Exception("no application selected");
            }

            var appVM = _model.SelectedApp;
            var i = _model.Apps!.IndexOf(appVM);
            _model.Apps.RemoveAt(i);
            _model.Apps.Insert(i + (up ? -1 : 1), appVM);
            // The moved item is set as the selection again; if the selection changed during the
            // remove, this also raises CanMoveUp and CanMoveDown for the new position.
            _model.SelectedApp = appVM;
        }

        private void EditArguments_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("App order: edit arguments", LogLevels.Info);

                // Opens the dialog for the selected app; its result is ignored because that dialog
                // saves the arguments itself.
                new AppArgumentsDialog(_model!.SelectedApp!).ShowDialog(this);
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, "App order: edit arguments", this);
            }
        }

        private void AppChannelsMenuItem_ChannelChanged(object sender, AppChannels e)
        {
            IsRefreshRequired = true;
        }

        private void AppChannelsMenuItem_FixedVersionRequested(object sender, AppViewModel e)
        {
            try
            {
                // Only a true result notifies the app and requests a refresh; false or null leaves
                // both unchanged.
                if (new AppVersionDialog(e, _apiClient!).ShowDialog(this) == true)
                {
                    e.OnRequestedVersionChanged();
                    IsRefreshRequired = true;
                }
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, "App order: fixed version", this);
            }
        }
    }
}
