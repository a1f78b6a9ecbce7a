/*
 * Shows the application log in a text box, filtered by a level chosen through the bound view
 * model, and follows new messages as they arrive. A level change reloads the whole text, while
 * each new message is appended only if it passes the filter. The constructor subscribes to the log
 * and the view model, and closing the window drops both subscriptions. The full log can also be
 * saved to a file and opened.
 */
using Alnolix.Common.Logger;
using VelreTro.Utils;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace VelreTro.UI.Dialogs
{
	public partial class LogBrowserWindow: Window
	{
		#region View Models
		/// <summary>
		/// Bound as the DataContext. LogLevel sets the filter, and AutoScroll decides whether the
		/// box follows new text.
		/// </summary>
		private class ViewModel: System.ComponentModel.INotifyPropertyChanged
		{
			private LogLevels _logLevel = LogLevels.Debug;
			public LogLevels LogLevel
			{
				get { return _logLevel; }
				set
				{
					if (_logLevel != value)
					{
						_logLevel = value;
						Notify("LogLevel");
					}
				}
			}


			private bool _autoScroll = true;
			public bool AutoScroll
			{
				get { return _autoScroll; }
				set
				{
					if (_autoScroll != value)
					{
						_autoScroll = value;
						Notify("AutoScroll");
					}
				}
			}


			private void Notify(string pName)
			{
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(pName));
			}

			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		}
		#endregion View Models


		private ViewModel _model;
		
		
		public LogBrowserWindow()
		{
			this.InitializeComponent();

			_model = new ViewModel();
			_model.PropertyChanged += Model_PropertyChanged;
			this.DataContext = _model;

			// The first fill uses the default Debug level; later level changes arrive through
			// Model_PropertyChanged.
			this.TheBox.Text = Log.Instance.GetAllText(_model.LogLevel);

			Log.Instance.MessageAdded += OnLogMessageAdded;
		}


		private void Window_Closed(object sender, EventArgs e)
		{
			// Unhooking from the shared Log instance stops it from calling into this closed
			// window.
			Log.Instance.MessageAdded -= OnLogMessageAdded;
			_model.PropertyChanged -= Model_PropertyChanged;
		}

		private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// enter key
			if (e.Key == System.Windows.Input.Key.Return)
				this.Close();
		}

		private void Model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "LogLevel")
			{
				// Lines already appended were filtered by the old level, so the text is rebuilt
				// from the full log.
				this.TheBox.Text = Log.Instance.GetAllText(_model.LogLevel);
			}
		}

		private void OnLogMessageAdded(object sender, LogMessage e)
		{
			// Only messages whose level does not exceed the selected one are shown. The append is
			// queued on the window's dispatcher, so the text box is changed on its own thread
			// whatever thread raised the event.
			if (_model.LogLevel >= e.Level)
			{
				this.Dispatcher.BeginInvoke(new Action(() =>
					{
						this.TheBox.AppendText("\n" + e.ToString());
					}));
			}
		}

		private void TheBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_model.AutoScroll)
			{
				// Queued at Render priority so the scroll runs after the changed text is
				// processed.
				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					this.TheBox.ScrollToEnd();
				}), System.Windows.Threading.DispatcherPriority.Render);
			}
		}


		private void Save_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Log.Instance.WriteAction("Log browser: save to file");

				var dialog = new SaveFileDialog();
				dialog.FileName = Log.Instance.GetDefaultLogFileName("VelreTro");
				dialog.Filter = "Log Files | *.log.txt";
				dialog.DefaultExt = "log.txt";

				if (dialog.ShowDialog(this) == true)
				{
					// always save the whole log
					string logText = Log.Instance.GetAllText(LogLevels.Trace);
					// The written file is then opened through the shell with its associated
					// program.
					File.WriteAllText(dialog.FileName, logText);

					// show in windows
					System.Diagnostics.Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Log browser: save to file", this);
			}
		}
	}
}
