/*
 * Lets the user choose where downloads go, either the default location or a custom folder, and
 * writes that choice to LauncherSettings.Current. The constructor copies the two stored settings
 * into a private ViewModel that the XAML binds to. Select_Click fills CustomFolder from a folder
 * browser. Save_Click validates the choice and writes it back; when the resolved folder changes,
 * it awaits copying the old folder's contents and then closes with DialogResult true. Cancel and
 * Escape close with DialogResult false and leave the settings untouched.
 */
using Alnolix.Common.Logger;
using VelreTro.Local;
using VelreTro.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace VelreTro.UI.Dialogs
{
	/// <summary>
	/// Interaction logic for DownloadsFolderDialog.xaml
	/// </summary>
	public partial class DownloadsFolderDialog : Window
	{
		private class ViewModel : INotifyPropertyChanged
		{
			private bool _useDefault;
			private string _customFolder;
			/// <summary>
			/// True only while Save_Click awaits the folder copy; Save_Click's finally block resets
			/// it on every exit path, including the early returns.
			/// </summary>
			private bool _isSaving;


			public bool UseDefault
			{
				get => _useDefault;
				set
				{
					if (_useDefault != value)
					{
						_useDefault = value;
						Notify(nameof(UseDefault));
					}
				}
			}

			public string CustomFolder
			{
				get => _customFolder;
				set
				{
					if (_customFolder != value)
					{
						_customFolder = value;
						Notify(nameof(CustomFolder));
					}
				}
			}

			public bool IsSaving
			{
				get => _isSaving;
				set
				{
					if (_isSaving != value)
					{
						_isSaving = value;
						Notify(nameof(IsSaving));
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

			#region INotifyPropertyChanged implementation

			public event PropertyChangedEventHandler PropertyChanged;

			#endregion
		}
		private ViewModel _model = new ViewModel();


		public DownloadsFolderDialog()
		{
			InitializeComponent();

			// Runs before DataContext is set, so the bindings pick up the stored settings when the
			// model is attached.
			_model.UseDefault = LauncherSettings.Current.UseDefaultDownloadsDir;
			_model.CustomFolder = LauncherSettings.Current.CustomDownloadsDir;

			DataContext = _model;
		}


		private void Select_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Log.Instance.WriteAction("Downloads folder: select", LogLevels.Info);
				var dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
				{
					Description = "Select Downloads Folder",
					UseDescriptionForTitle = true,
					RootFolder = Environment.SpecialFolder.Desktop
				};
				// The chosen path replaces CustomFolder only when the browser returns true; it is
				// not checked here, only in Save_Click.
				if (dialog.ShowDialog() == true)
				{
					_model.CustomFolder = dialog.SelectedPath;
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Downloads folder: select", this, false, LogLevels.Debug);
			}
		}


		private async void Save_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Log.Instance.WriteAction("Downloads folder: save", LogLevels.Debug);

				// Resolved before the settings change below, because afterwards the same call
				// would give the new location; if the stored setting is not valid, no old folder
				// is known and nothing is copied.
				var existingFolder = LocalFolders.IsValidDownloadsDirSetting(Local.LauncherSettings.Current)
					? LocalFolders.ResolveDownloadsDirSetting(Local.LauncherSettings.Current)
					: null;

				if (_model.UseDefault)
				{
					// Choosing the default also clears the custom path, so the settings keep no
					// stale folder.
					LauncherSettings.Current.CustomDownloadsDir = "";
					LauncherSettings.Current.UseDefaultDownloadsDir = true;
				}
				else
				{
					// Both checks return before any setting is written, so an empty or rejected
					// folder leaves the settings as they were and keeps the dialog open.
					if (string.IsNullOrWhiteSpace(_model.CustomFolder))
					{
						MessageBox.Show(
							$"Please specify the custom folder.",
							Title,
							MessageBoxButton.OK,
							MessageBoxImage.Warning);
						return;
					}
					else if (!LocalFolders.IsValidDownloadsDirSetting(_model.UseDefault, _model.CustomFolder))
					{
						MessageBox.Show(
							$"Can't write to the specified folder. Please make sure you have the appropriate permissions or use a different folder.",
							Title,
							MessageBoxButton.OK,
							MessageBoxImage.Warning);
						return;
					}

					LauncherSettings.Current.CustomDownloadsDir = _model.CustomFolder;
					LauncherSettings.Current.UseDefaultDownloadsDir = false;
				}

				// Contents are copied only when an old folder was known and it differs from what
				// the new settings resolve to; the dialog closes only after the copy is awaited.
				if (existingFolder != null)
				{
					var newFolder = LocalFolders.ResolveDownloadsDirSetting(Local.LauncherSettings.Current);
					if (newFolder != existingFolder)
					{
						_model.IsSaving = true;
						await existingFolder.TryCopyFolderContents(newFolder);
					}
				}

				DialogResult = true;
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Downloads folder: save", this, false, LogLevels.Debug);
			}
			finally
			{
				_model.IsSaving = false;
			}
		}


		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Log.Instance.WriteAction("Downloads folder: cancel", LogLevels.Debug);
				DialogResult = false;
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Downloads folder: cancel", this, false, LogLevels.Debug);
			}
		}


		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				// Cancel_Click ignores its arguments, so nulls are passed.
				Cancel_Click(null, null);
			}
		}
	}
}
