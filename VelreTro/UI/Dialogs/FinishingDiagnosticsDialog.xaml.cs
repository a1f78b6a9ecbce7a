/*
 * Collects files for the user to attach when finishing a diagnostic session, plus an optional
 * comment. A ViewModel holds one FileViewModel per file, all selected at first. It listens both to
 * the collection and to each item, so TotalSize is re-announced whenever a file is added or its
 * selection changes. Files come from the constructor, from an open-file dialog or from drag and
 * drop; the last two pass through AddFile's duplicate check. Finishing checks the selected size
 * against the limit and publishes SelectedFiles. Closing any other way asks for confirmation while
 * files are still selected, and OnClosed detaches the handlers.
 */
using Alnolix.Common.Logger;
using VelreTro.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace VelreTro.UI.Dialogs
{
	/// <summary>
	/// Interaction logic for FinishingDiagnosticsDialog.xaml
	/// </summary>
	public partial class FinishingDiagnosticsDialog : Window
	{
		private class ViewModel : INotifyPropertyChanged, IDisposable
		{
			/// <summary>
			/// Same unit as TotalSize: megabytes of 1024 × 1024 bytes.
			/// </summary>
			public double MaxTotalSize
			{
				get => 20;  // MB
			}


			public ViewModel(IEnumerable<string> filePaths)
			{
				AttachedFiles = new ObservableCollection<FileViewModel>();
				// Subscribed before the initial files are added, so every add below already raises
				// the notifications.
				AttachedFiles.CollectionChanged +=
					Items_CollectionChanged;

				// A null or empty sequence leaves the list empty.
				if (filePaths != null && filePaths.Any())
				{
					foreach (var attachedFilePath in filePaths)
					{
						AddAttachedFile(new FileInfo(attachedFilePath));
					}
				}
			}

			public void AddAttachedFile(FileInfo fileInfo)
			{
				var item = new FileViewModel(fileInfo);
				// This handler lets toggling a single file refresh TotalSize; Dispose removes it
				// again.
				item.PropertyChanged +=
					FileViewModel_PropertyChanged;
				AttachedFiles.Add(item);
			}

			private void FileViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(FileViewModel.IsSelected))
				{
					Notify(nameof(TotalSize));
				}
			}

			private void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
			{
				Notify(nameof(AttachedFiles));
				Notify(nameof(TotalSize));
			}


			public ObservableCollection<FileViewModel> AttachedFiles
			{
				get;
				set;
			}

			public double TotalSize
			{
				// Sums the byte lengths of the selected files and converts them to megabytes; for
				// example, selected files of 10,485,760 and 5,242,880 bytes give 15.0.
				get => AttachedFiles.Where(f => f.IsSelected)
					.Sum(f => f.File.Length) / 1024.0 / 1024.0;
			}


			private string _userComment;
			public string UserComment
			{
				get => _userComment;
				set
				{
					if (_userComment != value)
					{
						_userComment = value;
						Notify(nameof(UserComment));
					}
				}
			}


			/// <summary>
			/// Detaches only the handlers this ViewModel added; called from OnClosed.
			/// </summary>
			public void Dispose()
			{
				foreach (var item in AttachedFiles)
				{
					item.PropertyChanged -=
						FileViewModel_PropertyChanged;
				}
				AttachedFiles.CollectionChanged -=
					Items_CollectionChanged;
			}


			#region INotifyPropertyChanged implementation
			public event PropertyChangedEventHandler PropertyChanged;

			private void Notify(string propertyName)
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
			}
			#endregion
		}


		/// <summary>
		/// One row of the list; FileSize uses the same megabyte conversion, so 5,242,880 bytes
		/// shows as 5.0.
		/// </summary>
		private class FileViewModel : INotifyPropertyChanged
		{
			public FileViewModel(FileInfo file)
			{
				// Set through the field because nothing can be subscribed yet, so no notification
				// is needed.
				_isSelected = true;
				File = file;
			}

			private bool _isSelected;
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

			public FileInfo File { get; }

			public string FileName
			{
				get => File.Name;
			}

			public string FilePath
			{
				get => File.FullName;
			}

			public double FileSize
			{
				get => File.Length / 1024.0 / 1024.0;
			}


			#region INotifyPropertyChanged implementation

			public event PropertyChangedEventHandler PropertyChanged;


			private void Notify(string propertyName)
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
			}

			#endregion
		}


		private ViewModel _model;


		/// <summary>
		/// Starts as an empty array, so a caller reading it after a cancelled dialog gets no files
		/// rather than null.
		/// </summary>
		public FileInfo[] SelectedFiles
		{
			get;
			private set;
		} = new FileInfo[0];


		public FinishingDiagnosticsDialog(IEnumerable<string> filePaths)
		{
			// The model exists and is the DataContext before InitializeComponent, so the bindings
			// find it when the XAML loads.
			_model = new ViewModel(filePaths);
			DataContext = _model;

			InitializeComponent();
		}

		/// <summary>
		/// Exposes the comment the user typed, for reading after the dialog closes.
		/// </summary>
		public string UserComment => _model.UserComment;

		private void FinishButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Exactly 20.0 MB is accepted; for example, 12 MB and 9 MB selected give 21, which
				// shows the warning and keeps the dialog open.
				if (_model.TotalSize > _model.MaxTotalSize)
				{
					MessageBox.Show(
						$"Total size of selected attachments exceeds the limit. Please unselect some of the files - you can email them separately.",
						"Finishing Diagnostic Session",
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
					return;
				}

				SelectedFiles = _model.AttachedFiles
					.Where(f => f.IsSelected)
					.Select(f => f.File)
					.ToArray();

				// Setting DialogResult closes the window, and OnClosing then sees true and skips
				// its confirmation.
				DialogResult = true;
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Confirm finish diagnostic session", null, false, LogLevels.Debug);
			}

		}


		private void AddFile(FileInfo file)
		{
			try
			{
				// Files are compared by FullName with plain string equality, so only an identical
				// path string counts as already listed.
				if (_model.AttachedFiles.Any(x =>
					x.FilePath == file.FullName))
				{
					MessageBox.Show(
						"The file is already on the list:\n" + file.FullName,
						"Finishing Diagnostic Session",
						MessageBoxButton.OK,
						MessageBoxImage.Information);
					return;
				}

				_model.AddAttachedFile(file);
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Attach file to diagnostic session", null, false, LogLevels.Debug);
			}
		}


		private void AddFilesButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var diag = new OpenFileDialog
				{
					Multiselect = true,
				};
				if (diag.ShowDialog() == true)
				{
					foreach (var filePath in diag.FileNames)
					{
						AddFile(new FileInfo(filePath));
					}
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Browse files to attach to diagnostic session", null, false, LogLevels.Debug);
			}
		}


		private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				foreach (var att in _model.AttachedFiles)
				{
					// Each change raises IsSelected, so TotalSize is re-announced once for every
					// file.
					att.IsSelected = false;
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Clear attachments selection", null, false, LogLevels.Debug);
			}

		}


		private void Window_Drop(object sender, DragEventArgs e)
		{
			try
			{
				if (e.Data.GetDataPresent(DataFormats.FileDrop))
				{
					var files = (string[])e.Data.GetData(DataFormats.FileDrop);
					// Only files are attached; a dropped folder is skipped.
					foreach (var filePath in files.Where(File.Exists))
					{
						AddFile(new FileInfo(filePath));
					}
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Drop files to attach to diagnostic session", null, false, LogLevels.Debug);
			}
		}


		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Escape)
				{
					Close();
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Close dialog", null, false, LogLevels.Debug);
			}
		}


		private void SelectAllButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				foreach (var att in _model.AttachedFiles)
				{
					att.IsSelected = true;
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Select all attachments", null, false, LogLevels.Debug);
			}

		}

		private void AttachedFile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// The clicked element's DataContext is the file row, so each click flips that
				// file's selection.
				if ((sender as FrameworkElement).DataContext is FileViewModel f)
				{
					f.IsSelected = !f.IsSelected;
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Select file to attach", null, false, LogLevels.Debug);
			}

		}


		protected override void OnClosed(EventArgs e)
		{
			try
			{
				_model.Dispose();
				base.OnClosed(e);
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Dialog closed", null, false, LogLevels.Debug);
			}
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			try
			{
				// Every way of closing other than Finish arrives here with DialogResult not true.
				// With no file selected the dialog closes without asking; otherwise any answer but
				// Yes cancels the close.
				if (DialogResult != true)
				{
					if (_model.AttachedFiles.Any(f => f.IsSelected)
						&& MessageBox.Show(
								"Are you sure you want to finish diagnostics without attaching the selected files?",
								"Finishing Diagnostic Session",
								MessageBoxButton.YesNo,
								MessageBoxImage.Warning) != MessageBoxResult.Yes)
					{
						e.Cancel = true;
						return;
					}
				}
				base.OnClosing(e);
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Dialog closing", null, false, LogLevels.Debug);
				// If the check itself fails, the window stays open rather than closing without
				// confirmation.
				e.Cancel = true;
			}
		}
	}
}
