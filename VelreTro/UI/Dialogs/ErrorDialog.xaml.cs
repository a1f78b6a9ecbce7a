/*
 * Shows an error with an optional header, a message for the user and the full exception text, all
 * bound through a private ViewModel whose Has* properties let the XAML hide empty parts. The
 * dialog closes on OK or Escape, can open the log through the main window's ViewLogCmd, and opens
 * clicked hyperlinks.
 */
using Alnolix.Common.Logger.Exceptions;
using VelreTro.Utils;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace VelreTro.UI.Dialogs
{
	/// <summary>
	/// Interaction logic for ErrorDialog.xaml
	/// </summary>
	public partial class ErrorDialog : Window
	{
		private class ViewModel : INotifyPropertyChanged
		{
			private string _header;
			private string _userMessage;
			private string _exceptionText;


			public string Header
			{
				get => _header;
				set
				{
					if (_header != value)
					{
						_header = value;
						Notify(nameof(Header));
						// HasHeader is derived from _header, so it is announced together with
						// Header.
						Notify(nameof(HasHeader));
					}
				}
			}

			public bool HasHeader => !string.IsNullOrWhiteSpace(_header);

			public string UserMessage
			{
				get => _userMessage;
				set
				{
					if (_userMessage != value)
					{
						_userMessage = value;
						Notify(nameof(UserMessage));
					}
				}
			}

			public bool HasUserMessage => !string.IsNullOrWhiteSpace(_userMessage);

			public string ExceptionText
			{
				get => _exceptionText;
				set
				{
					if (_exceptionText != value)
					{
						_exceptionText = value;
						Notify(nameof(ExceptionText));
						Notify(nameof(HasExceptionText));
					}
				}
			}

			public bool HasExceptionText => !string.IsNullOrWhiteSpace(_exceptionText);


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


		public ErrorDialog(string header, Exception exception, string userMessage = null)
		{
			InitializeComponent();

			// All values are set in the initializer before DataContext is assigned, so the
			// bindings read them once when the model is attached.
			var model = new ViewModel()
			{
				Header = header,
				ExceptionText = exception?.ToString(),
				UserMessage = string.Join("\n\n", userMessage, (exception as UserMessageException)?.Message).Trim()
			};

			DataContext = model;
		}


		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Close();
			}
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void ViewLog_MouseDown(object sender, MouseButtonEventArgs e)
		{
			MainWindow.ViewLogCmd.Execute(null, App.Instance.MainWindow);
		}


		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			if (sender is Hyperlink hyperlink)
			{
				hyperlink.NavigateToHyperlink(this);
			}
		}
	}
}
