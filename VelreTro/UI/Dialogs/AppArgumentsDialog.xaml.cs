/*
 * Edits the custom launch arguments of one app in a modal dialog. The constructor copies the app's
 * current CustomExecuteArguments into a private notifying model, which becomes the DataContext.
 * Save stores the edited text in LauncherSettings.Current.AppArguments under the app's Id, tells
 * the app view model about the change and returns true. Cancel, or Escape, returns false and
 * writes nothing. Any exception is logged and shown rather than thrown out of a click handler.
 */
using System;
using System.Windows;
using System.Windows.Input;
using VelreTro.UI.ViewModel;
using Alnolix.Common.Logger;
using static VelreTro.Utils.AppUtils;
using VelreTro.Local;

namespace VelreTro.UI.Dialogs
{
    public partial class AppArgumentsDialog : Window
    {
        /// <summary>
        /// Binding source for the dialog; each setter raises PropertyChanged only when the new
        /// value differs from the stored one.
        /// </summary>
        private class ViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            private AppViewModel? _appVM;
            private string? _arguments;

            public AppViewModel? AppVM
            {
                get => _appVM;
                set
                {
                    if (_appVM != value)
                    {
                        _appVM = value;
                        Notify(nameof(AppVM));
                    }
                }
            }

            public string? Arguments
            {
                get => _arguments;
                set
                {
                    if (_arguments != value)
                    {
                        _arguments = value;
                        Notify(nameof(Arguments));
                    }
                }
            }

            private void Notify(string pName)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(pName));
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }

        private ViewModel _model;

        public AppArgumentsDialog(AppViewModel appVM)
        {
            InitializeComponent();

            // Arguments starts as a copy of the app's value, so edits live only in this model
            // until Save and Cancel leaves the settings as they were.
            _model = new ViewModel
            {
                AppVM = appVM,
                Arguments = appVM.CustomExecuteArguments
            };

            DataContext = _model;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Instance.WriteAction("App arguments: save", LogLevels.Info);

                // AppVM is always set by the constructor, so the null-forgiving operator here
                // relies on that; the text is stored under the app's Id and the view model is told
                // about it next.
                LauncherSettings.Current.AppArguments[_model.AppVM!.App.Id] = _model.Arguments;
                _model.AppVM.NotifyCustomArgumentsChanged();

                // DialogResult is set only after both steps succeed, so if either throws, the
                // dialog stays open and does not report success.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, "App arguments: save", this);
            }
        }

        private void Cancel_Click(object? sender, RoutedEventArgs? e)
        {
            try
            {
                Log.Instance.WriteAction("App arguments: cancel", LogLevels.Info);

                DialogResult = false;
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, "App arguments: cancel", this);
            }
        }

        /// <summary>
        /// PreviewKeyDown lets the window see Escape before the focused control does; it calls the
        /// cancel handler with null arguments, which is why that handler's parameters are nullable.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Cancel_Click(null, null);
            }
        }
    }
}
