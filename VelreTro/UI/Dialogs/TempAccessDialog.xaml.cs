/*
 * Lets a user unlock temporary offline access by entering an access code that answers a random
 * request code shown in the dialog. The code can be typed, dropped as a file or loaded from a
 * file. Apply parses the code, checks its signature, checks that it answers the current request
 * code and checks that its expiry is not too far ahead, then stores it through
 * OfflineApplicationsCache. A new request code is drawn at construction and on each Refresh click,
 * so a code answering an older request is rejected.
 */
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Authorization.UserApplicationsApiModel.TempAccess;
using VelreTro.Utils;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using Alnolix.Common.Logger;

namespace VelreTro.UI.Dialogs
{
	public partial class TempAccessDialog: Window
	{
		#region VIEW MODELS
		private class ViewModel: System.ComponentModel.INotifyPropertyChanged
		{
			private string _requestCode = null;
			public string RequestCode
			{
				get { return _requestCode; }
				set
				{
					if (_requestCode != value)
					{
						_requestCode = value;
						Notify("RequestCode");
					}
				}
			}


			private string _accessCode = null;
			public string AccessCode
			{
				get { return _accessCode; }
				set
				{
					if (_accessCode != value)
					{
						_accessCode = value;
						Notify("AccessCode");
					}
				}
			}



			private void Notify(string pName)
			{
				if (this.PropertyChanged != null)
					this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(pName));
			}

			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		}
		#endregion VIEW MODELS


		private ViewModel _model = new ViewModel();
		

		public TempAccessDialog()
		{
			this.InitializeComponent();

			// request code
			Refresh_MouseDown(null, null);

			// The first request code is already set by this point, so the binding shows it at
			// once.
			this.DataContext = _model;

			// Deferred through the dispatcher so the focus request runs after construction, when
			// the controls can take focus.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				// move the focus to the access code
				this.CodeBox.Focus();
			}));
		}


		private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Setting DialogResult closes the dialog, so Return leaves without applying the code.
			if (e.Key == Key.Return)
			{
				// cancel
				this.DialogResult = false;
			}
		}

		private void Apply_Click(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(_model.AccessCode))
			{
				MessageBox.Show("Please type in the Access Code obtained from Alnolix Technical Support.",
					"Temp Access", MessageBoxButton.OK, MessageBoxImage.Information);

				return;
			}

			Log.Instance.WriteAction("Temp access: apply");

			TempAccessToken token = null;
			try
			{
				// parse the access token
				token = TempAccessToken.ParseCode(_model.AccessCode);

				// validate the response code
				if (!token.HasValidSignature(Alnolix.Common.Authorization.AuthLib.Utils.AlnolixAuthKeyHelper.RSA, out string errMsg))
					throw new Exception("can't verify signature: " + errMsg);

				// The token must answer the request code shown now, so drawing a new request code
				// invalidates earlier access codes.
				if (token.RequestCode != _model.RequestCode)
					throw new Exception("invalid request code (got: " + token.RequestCode + ", exp: " + _model.RequestCode);

				// Rejects tokens whose expiry lies further ahead than MaxDuration. For example, a
				// token valid for 10 more days passes only if MaxDuration is at least 10 days.
				if (token.ValidUntil - DateTimeOffset.UtcNow > TempAccessToken.MaxDuration)
					throw new Exception($"invalid duration: {token.ValidUntil}, now: {DateTime.UtcNow} (UTC)");
			}
			catch (Exception ex)
			{
				// Every parse or check failure is logged without a popup and reported to the user
				// with one generic message.
				AppUtils.LogAndShowError(ex, "Temp access: parse", silent: true);
				MessageBox.Show("The specified Access Code is invalid.",
					"Temp Access", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			try
			{
				// save the token
				if (OfflineApplicationsCache.TrySave(token))
				{
					MessageBox.Show($"Temporary offline access has been granted until:\n{token.ValidUntil.ToLocalTime()}.",
						"Temp Access", MessageBoxButton.OK, MessageBoxImage.Information);

					// A true DialogResult closes the dialog and signals that access was granted.
					// If TrySave returns false, the dialog stays open.
					this.DialogResult = true;
				}
				else
				{
					MessageBox.Show("Can't apply the Access Code. Please try again.");
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Temp access: apply", this);
			}
		}

		private void Refresh_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Log.Instance.WriteAction("Temp access: new request code");
				// GetInt32(1000000) yields 0 to 999999, and D6 pads the result to six digits, so
				// 42 becomes 000042.
				_model.RequestCode = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000000).ToString("D6");
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Temp access: new request code", this);
			}
		}

		private void CodeBox_PreviewDragOver(object sender, DragEventArgs e)
		{
			// Marking drag-over as handled keeps the text box's own drag handling from taking
			// over, so the Drop handler below can receive files.
			e.Handled = true;
		}

		private void CodeBox_Drop(object sender, DragEventArgs e)
		{
			try
			{
				Log.Instance.WriteAction("Temp access: data drop");

				if (e.Data.GetDataPresent(DataFormats.FileDrop))
				{
					// Only the first dropped file is read, and its whole text replaces the access
					// code; parsing waits until Apply.
					var path = (e.Data.GetData(DataFormats.FileDrop) as string[])[0];
					string _access = File.ReadAllText(path);

					_model.AccessCode = _access;
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Temp access: data drop", this);
			}
		}

		private void FromFile_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Log.Instance.WriteAction("Temp access: load from file");

				var dialog = new OpenFileDialog();
				if (dialog.ShowDialog() == true)
				{
					_model.AccessCode = File.ReadAllText(dialog.FileName);
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Temp access: load from file", this);
			}
		}

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			var hyperLink = sender as System.Windows.Documents.Hyperlink;
			if (hyperLink != null)
				AppUtils.NavigateToHyperlink(hyperLink, this);
		}
	}
}
