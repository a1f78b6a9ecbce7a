/*
 * Lets the user install a pending update package or reinstall a backup package and records what
 * happens. The nested ViewModel is the window's DataContext: it holds both manifests, their
 * version text, a busy flag and a timestamped log, and raises change notifications for each. On
 * load both package folders are checked on background threads. Each button runs InstallPackage on
 * the thread pool, which validates the package and then hands its zip and executable to
 * UpdatesHelper. On closing, the accumulated log text is written to a file.
 */
using Alnolix.Updates.UpdatesLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Threading.Tasks;
using System.ComponentModel;

namespace Alnolix.Updates.Updater
{
    public partial class MainWindow : Window
    {
        #region ViewModel

        /// <summary>
        /// Bindable state for the window. Each setter notifies and acts only when the value really
        /// changes, so assigning the same value again neither raises PropertyChanged nor adds a log
        /// line.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            private UpdatePackageManifest _updateManifest = null;
            public UpdatePackageManifest UpdateManifest
            {
                get => _updateManifest;
                set
                {
                    if (_updateManifest != value)
                    {
                        _updateManifest = value;
                        // CanUpdate is computed from this manifest, so its change is announced
                        // here as well.
                        Notify("UpdateManifest");
                        Notify("CanUpdate");
                    }
                }
            }

            private String _updateInfo;
            public String UpdateInfo
            {
                get => _updateInfo;
                set
                {
                    if (_updateInfo != value)
                    {
                        _updateInfo = value;
                        Notify("UpdateInfo");
                        // Each new info text is also appended to the log with a prefix saying
                        // which package it describes.
                        LogMessage("Update package: " + value);
                    }
                }
            }

            /// <summary>
            /// True only when an update manifest is loaded and no install is running.
            /// </summary>
            public Boolean CanUpdate => UpdateManifest != null && !IsWorking;

            private UpdatePackageManifest _backupManifest = null;
            public UpdatePackageManifest BackupManifest
            {
                get => _backupManifest;
                set
                {
                    if (_backupManifest != value)
                    {
                        _backupManifest = value;
                        Notify("BackupManifest");
                        Notify("CanRestore");
                    }
                }
            }

            private String _backupInfo;
            public String BackupInfo
            {
                get => _backupInfo;
                set
                {
                    if (_backupInfo != value)
                    {
                        _backupInfo = value;
                        Notify("BackupInfo");
                        LogMessage("Backup package: " + value);
                    }
                }
            }
            /// <summary>
            /// Same rule as CanUpdate, applied to the backup manifest.
            /// </summary>
            public Boolean CanRestore => BackupManifest != null && !IsWorking;

            private Boolean _isWorking = false;
            public Boolean IsWorking
            {
                get => _isWorking;
                set
                {
                    if (_isWorking != value)
                    {
                        _isWorking = value;
                        Notify("IsWorking");
                        Notify("CanUpdate");
                        // Both computed flags depend on IsWorking, so both are re-announced
                        // whenever it flips.
                        Notify("CanRestore");
                    }
                }
            }

            private String _statusText;
            public String StatusText
            {
                get => _statusText;
                set
                {
                    if (_statusText != value)
                    {
                        _statusText = value;
                        Notify("StatusText");
                        // Status changes go into the log too, so the saved file keeps the full
                        // sequence of steps.
                        LogMessage("STATUS: " + value);
                    }
                }
            }

            /// <summary>
            /// Starts empty rather than null so the first append gives no leading text, and the
            /// whole log is what Window_Closing saves.
            /// </summary>
            private String _log = "";
            public String Log
            {
                get => _log;
                set
                {
                    if (_log != value)
                    {
                        _log = value;
                        Notify("Log");
                    }
                }
            }

#region Logging

            public void LogMessage(String msg)
            {
                // Each call builds a new string containing all earlier text and assigns it through
                // the Log setter, which raises the change notification.
                Log += DateTime.Now.ToLongTimeString() + ": " + msg + "\n";
            }

            public void LogError(Exception ex)
            {
                // The block is passed to LogMessage, so its first line reads as the timestamp
                // followed by ERROR, with the detail lines below it.
                String txt = "ERROR\n";
                txt += "    Type: " + ex.GetType().ToString() + "\n";
                txt += "    Message: " + ex.Message + "\n";
                // Only one level of inner exception is written; deeper ones are left out.
                if (ex.InnerException != null)
                {
                    txt += "    Inner type: " + ex.InnerException.GetType().ToString() + "\n";
                    txt += "    Inner message: " + ex.InnerException.Message + "\n";
                }

                // The stack trace is set between dashed lines to separate it from the surrounding
                // log lines.
                txt += "    Stack:\n" + "----" + ex.StackTrace + "\n----\n";
                LogMessage(txt);
            }

#endregion


            public event PropertyChangedEventHandler PropertyChanged;

            private void Notify(String pName)
            {
                // Nothing is raised while no handler is subscribed.
                if (PropertyChanged != null)
                {
                    PropertyChanged.Invoke(
                        this,
                        new PropertyChangedEventArgs(pName)
                    );
                }
            }
        }
        
#endregion

        private ViewModel _model;
        public MainWindow()
        {
            InitializeComponent();

            _model = new ViewModel();
            // Setting the DataContext makes the view model the source for the window's bindings.
            DataContext = _model;
        }

        /// <summary>
        /// An async void handler has no caller to receive an exception, so every failure is caught
        /// here and shown as status text plus a log entry.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await CheckAvailablePackages();
                
                // Runs after both package checks have ended, whether they succeeded or not.
                _model.StatusText = "Click one of the buttons above to start";
            } catch (Exception ex)
            {
                _model.StatusText = "ERROR: unknown initialization error";
                _model.LogError(ex);
            }
        }

        /// <summary>
        /// The two checks sit in separate try blocks, so a failure reading the pending package
        /// still lets the backup package be checked.
        /// </summary>
        private async Task CheckAvailablePackages()
        {
            try
            {
                _model.StatusText = "Checking update package";
                // The manifest is loaded on the thread pool; after the await the assignment runs
                // back in the calling context, and a null result counts as no package.
                _model.UpdateManifest = await Task.Run(() => UpdatesHelper.LoadPackageManifestFromFolder(UpdatesPaths.Pending));
                _model.UpdateInfo = _model.UpdateManifest != null ? "version " + _model.UpdateManifest.Version : "Not available";
            } catch (Exception ex)
            {
                _model.LogError(ex);
                // Reset to null after an error so CanUpdate turns false and no half-loaded
                // manifest can be installed.
                _model.UpdateManifest = null;
                _model.UpdateInfo = "ERROR while loading package";
            }

            try
            {
                _model.StatusText = "Checking backup package";
                _model.BackupManifest = await Task.Run(() => UpdatesHelper.LoadPackageManifestFromFolder(UpdatesPaths.Backup));
                _model.BackupInfo = _model.BackupManifest != null ? "version " + _model.BackupManifest.Version : "Not available";
            } catch (Exception ex)
            {
                _model.LogError(ex);
                // Same reset for the backup side, which turns CanRestore false.
                _model.BackupManifest = null;
                _model.BackupInfo = "ERROR while loading package";
            }
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _model.StatusText = "Installing pending update...";
                // If no manifest is loaded, an error status is shown and nothing is passed on.
                if(_model.UpdateManifest != null)
                {
                    // The install runs on the thread pool so the window stays responsive during
                    // validation and the call to UpdatesHelper.
                    await Task.Run(() => InstallPackage(_model.UpdateManifest, UpdatesPaths.Pending));
                }
                else
                {
                    _model.StatusText = "ERROR: update package not available";
                }
            } catch (Exception ex)
            {
                _model.StatusText = "ERROR: error while installing update";
                _model.LogError(ex);
            }
        }

        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _model.StatusText = "Restoring from backup...";
                if (_model.BackupManifest != null)
                {
                    // The backup is installed the same way as an update, using the backup folder
                    // as the source.
                    await Task.Run(() => InstallPackage(_model.BackupManifest, UpdatesPaths.Backup));
                }
                else
                {
                    _model.StatusText = "ERROR: backup package not available";
                }
            } catch (Exception ex)
            {
                _model.StatusText = "ERROR: error while restoring backup";
                _model.LogError(ex);
            }
        }

        /// <summary>
        /// Runs on a pool thread. IsWorking is true for the whole call, and the finally block
        /// clears it on every exit path.
        /// </summary>
        private void InstallPackage(UpdatePackageManifest manifest, String sourceFolder)
        {
            try
            {
                _model.IsWorking = true;
                String error;
                if(!UpdatesHelper.ValidatePackage(manifest, sourceFolder, out error))
                {
                    // A failed validation becomes an exception that reaches the click handler,
                    // which sets the error status and logs it.
                    throw new UpdatesException("package validation failed: " + error);
                }
                // The zip path is the manifest's ZipFile name combined with the source folder, so
                // both must refer to the same package.
                if (!UpdatesHelper.TryRunUpdateCmdAndExit(
                    Path.Combine(sourceFolder, manifest.ZipFile),
                    out Exception ex,
                    manifest.Executable,
                    null))
                {
                    // A false result is only logged through the exception the call gives back; no
                    // exception is thrown and the status text stays as it was.
                    _model.LogError(ex);
                }
            } finally
            {
                _model.IsWorking = false;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                if (!Directory.Exists(UpdatesPaths.Logs))
                {
                    Directory.CreateDirectory(UpdatesPaths.Logs);
                }

                // The current time is formatted with en-US culture so the format is the same on
                // every machine, and slashes, spaces and colons become underscores so the text can
                // be used as a file name.
                String fileName = "Update_" + DateTime.Now.ToString(
                    new System.Globalization.CultureInfo("en-US")
                ).Replace("/", "_").Replace(" ", "_").Replace(":", "_") + ".txt";
                // Any exception while saving is swallowed by the empty catch, and Cancel is never
                // set, so the window always closes.
                File.WriteAllText(
                Path.Combine(UpdatesPaths.Logs, fileName), 
                _model.Log);
            }
            catch { }
        }
    }
}
