/*
 * Edits the launcher's web proxy settings through a bound view model that is filled from
 * LauncherSettings.Current when the dialog opens. Save checks the host and port only when a custom
 * proxy is chosen, then writes every field back and closes with a true result. Cancel and the
 * Return key close without writing anything. Derived properties control which parts of the form
 * are visible or editable, and the setters raise change notifications for them too.
 */
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Logger;
using VelreTro.Local;
using VelreTro.Utils;
using System;
using System.Windows;
using System.Windows.Controls;

namespace VelreTro.UI.Dialogs
{
	public partial class WebProxyDialog: Window
	{
		private class ViewModel: System.ComponentModel.INotifyPropertyChanged
		{
			private bool _useCustom = false;
			public bool UseCustom
			{
				get { return _useCustom; }
				set
				{
					if (_useCustom != value)
					{
						_useCustom = value;
						Notify("UseCustom");
						// DefaultAuthText is computed from UseCustom, so its notification is
						// raised again here for its binding to refresh.
						Notify("DefaultAuthText");
					}
				}
			}

			private string _host = null;
			public string Host
			{
				get { return _host; }
				set
				{
					if (_host != value)
					{
						_host = value;
						Notify("Host");
					}
				}
			}


			private string _port = null;
			public string Port
			{
				get { return _port; }
				set
				{
					if (_port != value)
					{
						_port = value;
						Notify("Port");
					}
				}
			}


			private int _authenticationMode = 0;
			/// <summary>
			/// Index into the combo box items, cast to and from WebProxyAuthenticationModes; the
			/// item order must match the enum values, and the first item stands for Default
			/// without a custom proxy.
			/// </summary>
			public int AuthenticationMode
			{
				get { return _authenticationMode; }
				set
				{
					if (_authenticationMode != value)
					{
						_authenticationMode = value;
						Notify("AuthenticationMode");
						// CanEditCredentials and ShowCMInfo are computed from this index and would
						// go stale without these notifications.
						Notify("CanEditCredentials");
						Notify("ShowCMInfo");
					}
				}
			}


			private string _username = null;
			public string Username
			{
				get { return _username; }
				set
				{
					if (_username != value)
					{
						_username = value;
						Notify("Username");
					}
				}
			}


			private string _password = null;
			public string Password
			{
				get { return _password; }
				set
				{
					if (_password != value)
					{
						_password = value;
						Notify("Password");
					}
				}
			}


			public bool ShowCMInfo => _authenticationMode == (int)WebProxyAuthenticationModes.CredentialManager;


			public bool CanEditCredentials => _authenticationMode == (int)WebProxyAuthenticationModes.CustomCredentials;


			/// <summary>
			/// Label for the first combo item: Default without a custom proxy, None with one.
			/// </summary>
			public string DefaultAuthText => _useCustom ? "None" : "Default";


			private void Notify(string pName)
			{
				if (this.PropertyChanged != null)
					this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(pName));
			}

			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		}


		ViewModel _model;


		public WebProxyDialog()
		{
			this.InitializeComponent();

			// A negative stored authentication mode is clamped to 0, the first combo item. The
			// port is held as text so the box can show whatever the user types.
			_model = new ViewModel()
			{
				UseCustom = LauncherSettings.Current.UseCustomProxy,
				Host = LauncherSettings.Current.ProxyHost,
				Port = LauncherSettings.Current.ProxyPort.ToString(),
				AuthenticationMode = Math.Max(0, (int)LauncherSettings.Current.ProxyAuthenticationMode),
				Username = LauncherSettings.Current.ProxyUsername,
				Password = LauncherSettings.Current.ProxyPassword,
			};

			this.DataContext = _model;
		}

		private void Save_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Log.Instance.WriteAction("Web proxy: save");

				if (_model.UseCustom)
				{
					// A host or port that is only whitespace counts as empty.
					if (string.IsNullOrWhiteSpace(_model.Host) || string.IsNullOrWhiteSpace(_model.Port))
					{
						MessageBox.Show("Please specify proxy host address and port number.",
							"Web Proxy Settings", MessageBoxButton.OK, MessageBoxImage.Warning);

						return;
					}

					// Only a whole number that fits in an int passes; 8080 is accepted, while 80a
					// shows this message instead of throwing.
					if (!int.TryParse(_model.Port, out int port))
					{
						MessageBox.Show("Invalid port number.",
							"Web Proxy Settings", MessageBoxButton.OK, MessageBoxImage.Warning);

						return;
					}
				}

				// Runs even when the custom proxy is off; a blank or non-numeric port then throws
				// and is reported by the catch below, before any setting is changed.
				LauncherSettings.Current.ProxyPort = int.Parse(_model.Port);
				LauncherSettings.Current.UseCustomProxy = _model.UseCustom;
				LauncherSettings.Current.ProxyHost = _model.Host;
				// Index 0 becomes Default only when no custom proxy is used; otherwise the index
				// is cast straight to the enum, which relies on the combo item order.
				LauncherSettings.Current.ProxyAuthenticationMode = _model.AuthenticationMode == 0 && !_model.UseCustom ? WebProxyAuthenticationModes.Default : (WebProxyAuthenticationModes)_model.AuthenticationMode;
				// Credentials are stored as typed, even when the chosen mode does not use them.
				LauncherSettings.Current.ProxyUsername = _model.Username;
				LauncherSettings.Current.ProxyPassword = _model.Password;

				// Reached only after every setting is written; a true DialogResult closes the
				// dialog.
				this.DialogResult = true;
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Web proxy: save", this);
			}
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Log.Instance.WriteAction("Web proxy: cancel");

				this.DialogResult = false;
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Web proxy: cancel", this);
			}
		}

		/// <summary>
		/// Return is routed to Cancel, so Enter closes the dialog without saving.
		/// </summary>
		private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// enter key
			if (e.Key == System.Windows.Input.Key.Return)
				Cancel_Click(null, null);
		}
	}
}
