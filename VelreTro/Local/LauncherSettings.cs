/*
 * Keeps launcher preferences as a shared Current instance stored in a JSON file in the launcher
 * data folder, plus a Default instance that holds the initial field values. Initialize creates
 * both instances, loads the file into Current, writes it back, and then subscribes to Current's
 * change event. After that, each property change on Current rewrites the whole file. Each setter
 * raises PropertyChanged only when the new value differs from the old one, and that event is what
 * drives saving. Reset copies Default's values onto Current through a JSON round trip. Load and
 * save failures are logged and shown to the user rather than thrown.
 */
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Logger;
using Alnolix.Updates.UpdatesLib;
using VelreTro.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace VelreTro.Local
{
	public class LauncherSettings : IWebProxySettings, INotifyPropertyChanged
	{
		/// <summary>
		/// Only this instance gets the save handler in Initialize, so only its changes reach disk.
		/// </summary>
		public static LauncherSettings Current { get; set; }

		/// <summary>
		/// Never loaded from the file, so it keeps the field initializers and serves as the source
		/// for Reset.
		/// </summary>
		public static LauncherSettings Default { get; set; }

		/// <summary>
		/// Must run before Current or Default is read, since both are null until then; a second
		/// call replaces both instances and leaves any subscribers attached to the old Current.
		/// </summary>
		public static void Initialize()
		{
			Current = new();
			Default = new();

			// Saving right after loading creates the file when it was missing and rewrites an
			// existing one in the current serialized form.
			TryLoadCurrent();
			TrySaveCurrent();

			// Subscribed only after the load, so the Notify("*") raised inside TryLoadCurrent does
			// not trigger a save of its own.
			Current.PropertyChanged += delegate
			{
				TrySaveCurrent();
			};
		}

		/// <summary>
		/// Populates the existing Current in place rather than replacing it, so subscribers,
		/// including the auto-save handler, stay attached; each setter that sees a different value
		/// notifies, so one Reset can save several times.
		/// </summary>
		public static void Reset()
		{
			var data = JsonConvert.SerializeObject(Default);
			// Replace makes the serializer assign new dictionaries and lists instead of merging
			// Default's entries into Current's existing collections.
			JsonConvert.PopulateObject(data, Current,
					new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
		}

		private bool _extendConnectionTimeouts = false;
		public bool ExtendConnectionTimeouts
		{
			get => _extendConnectionTimeouts;
			set
			{
				if (_extendConnectionTimeouts != value)
				{
					_extendConnectionTimeouts = value;
					Notify(nameof(ExtendConnectionTimeouts));
				}
			}
		}

		private bool _enableAutoUpdates = true;
		public bool EnableAutoUpdates
		{
			get => _enableAutoUpdates;
			set
			{
				if (_enableAutoUpdates != value)
				{
					_enableAutoUpdates = value;
					Notify(nameof(EnableAutoUpdates));
				}
			}
		}

		private UpdateChannels _autoUpdatesChannel;
		public UpdateChannels AutoUpdatesChannel
		{
			get => _autoUpdatesChannel;
			set
			{
				if (_autoUpdatesChannel != value)
				{
					_autoUpdatesChannel = value;
					Notify(nameof(AutoUpdatesChannel));
				}
			}
		}

		private bool _verifyRuntimeVersion = true;
		public bool VerifyRuntimeVersion
		{
			get => _verifyRuntimeVersion;
			set
			{
				if (_verifyRuntimeVersion != value)
				{
					_verifyRuntimeVersion = value;
					Notify(nameof(VerifyRuntimeVersion));
				}
			}
		}

		/// <summary>
		/// Holds one entry per app id; SetAppVersion removes entries that request nothing.
		/// </summary>
		private Dictionary<Guid, RequestedAppVersion> _appVersions = [];
		public Dictionary<Guid, RequestedAppVersion> AppVersions
		{
			get => _appVersions;
			set
			{
				// This is a reference check: assigning another dictionary with equal contents
				// still notifies and saves, while edits made directly to the current dictionary
				// never pass through here.
				if (_appVersions != value)
				{
					_appVersions = value;
					Notify(nameof(AppVersions));
				}
			}
		}

		/// <summary>
		/// A version is stored only if it names a specific Version or a channel other than
		/// Undefined; a null version, or one with neither, removes the key instead, and removing a
		/// missing key does nothing. Notify is raised every time because the dictionary is changed
		/// in place, which the setter cannot detect.
		/// </summary>
		public void SetAppVersion(Guid appId, RequestedAppVersion version)
		{
			if (version is not null
				&& (version.Version is not null || version.Channel != AppChannels.Undefined))
				_appVersions[appId] = version;
			else
				_appVersions.Remove(appId);

			Notify(nameof(AppVersions));
		}

		/// <summary>
		/// Changes made through the getter's dictionary raise no notification, so they are saved
		/// only when some other property later changes.
		/// </summary>
		private Dictionary<Guid, string> _appArguments = [];
		public Dictionary<Guid, string> AppArguments
		{
			get => _appArguments;
			set
			{
				if (_appArguments != value)
				{
					_appArguments = value;
					Notify(nameof(AppArguments));
				}
			}
		}

		private bool _useDefaultDownloadsDir = true;
		public bool UseDefaultDownloadsDir
		{
			get => _useDefaultDownloadsDir;
			set
			{
				if (_useDefaultDownloadsDir != value)
				{
					_useDefaultDownloadsDir = value;
					Notify(nameof(UseDefaultDownloadsDir));
				}
			}
		}

		private string _customDownloadsDir = "";
		public string CustomDownloadsDir
		{
			get => _customDownloadsDir;
			set
			{
				if (_customDownloadsDir != value)
				{
					_customDownloadsDir = value;
					Notify(nameof(CustomDownloadsDir));
				}
			}
		}

		/// <summary>
		/// Same rule as the dictionaries: only assigning a different list reference notifies.
		/// </summary>
		private List<Guid> _appsOrder = [];
		public List<Guid> AppsOrder
		{
			get => _appsOrder;
			set
			{
				if (_appsOrder != value)
				{
					_appsOrder = value;
					Notify(nameof(AppsOrder));
				}
			}
		}

		private bool _autoExecuteDefaultApp = true;
		public bool AutoExecuteDefaultApp
		{
			get => _autoExecuteDefaultApp;
			set
			{
				if (_autoExecuteDefaultApp != value)
				{
					_autoExecuteDefaultApp = value;
					Notify(nameof(AutoExecuteDefaultApp));
				}
			}
		}

		private bool _backupUnlistedFiles = true;
		public bool BackupUnlistedFiles
		{
			get => _backupUnlistedFiles;
			set
			{
				if (_backupUnlistedFiles != value)
				{
					_backupUnlistedFiles = value;
					Notify(nameof(BackupUnlistedFiles));
				}
			}
		}

		private bool _minimizeToTray = true;
		public bool MinimizeToTray
		{
			get => _minimizeToTray;
			set
			{
				if (_minimizeToTray != value)
				{
					_minimizeToTray = value;
					Notify(nameof(MinimizeToTray));
				}
			}
		}

		private bool _minimizeOnExecute = true;
		public bool MinimizeOnExecute
		{
			get => _minimizeOnExecute;
			set
			{
				if (_minimizeOnExecute != value)
				{
					_minimizeOnExecute = value;
					Notify(nameof(MinimizeOnExecute));
				}
			}
		}

		private bool _signOutOnClose = false;
		public bool SignOutOnClose
		{
			get => _signOutOnClose;
			set
			{
				if (_signOutOnClose != value)
				{
					_signOutOnClose = value;
					Notify(nameof(SignOutOnClose));
				}
			}
		}
		
		private bool _minimizeOnClose = true;
		public bool MinimizeOnClose
		{
			get => _minimizeOnClose;
			set
			{
				if (_minimizeOnClose != value)
				{
					_minimizeOnClose = value;
					Notify(nameof(MinimizeOnClose));
				}
			}
		}

		private bool _storeLogsOnDisk = false;
		public bool StoreLogsOnDisk
		{
			get => _storeLogsOnDisk;
			set
			{
				if (_storeLogsOnDisk != value)
				{
					_storeLogsOnDisk = value;
					Notify(nameof(StoreLogsOnDisk));
				}
			}
		}
	

		private bool _deleteOldLogs = true;
		public bool DeleteOldLogs
		{
			get => _deleteOldLogs;
			set
			{
				if (_deleteOldLogs != value)
				{
					_deleteOldLogs = value;
					Notify(nameof(DeleteOldLogs));
				}
			}
		}

		private bool _useCustomProxy = false;
		public bool UseCustomProxy
		{
			get => _useCustomProxy;
			set
			{
				if (_useCustomProxy != value)
				{
					_useCustomProxy = value;
					Notify(nameof(UseCustomProxy));
				}
			}
		}

		private string _proxyHost;
		public string ProxyHost
		{
			get => _proxyHost;
			set
			{
				if (_proxyHost != value)
				{
					_proxyHost = value;
					Notify(nameof(ProxyHost));
				}
			}
		}

		private int _proxyPort;
		public int ProxyPort
		{
			get => _proxyPort;
			set
			{
				if (_proxyPort != value)
				{
					_proxyPort = value;
					Notify(nameof(ProxyPort));
				}
			}
		}

		private WebProxyAuthenticationModes _proxyAuthenticationMode = WebProxyAuthenticationModes.Default;
		public WebProxyAuthenticationModes ProxyAuthenticationMode
		{
			get => _proxyAuthenticationMode;
			set
			{
				if (_proxyAuthenticationMode != value)
				{
					_proxyAuthenticationMode = value;
					Notify(nameof(ProxyAuthenticationMode));
				}
			}
		}

		private string _proxyUsername;
		public string ProxyUsername
		{
			get => _proxyUsername;
			set
			{
				if (_proxyUsername != value)
				{
					_proxyUsername = value;
					Notify(nameof(ProxyUsername));
				}
			}
		}

		private string _proxyPassword;
		public string ProxyPassword
		{
			get => _proxyPassword;
			set
			{
				if (_proxyPassword != value)
				{
					_proxyPassword = value;
					Notify(nameof(ProxyPassword));
				}
			}
		}

		private bool _useLowercaseProfileName = true;
		public bool UseLowercaseProfileName
		{
			get => _useLowercaseProfileName;
			set
			{
				if (_useLowercaseProfileName != value)
				{
					_useLowercaseProfileName = value;
					Notify(nameof(UseLowercaseProfileName));
				}
			}
		}

		private bool _enableParallelFileDownloads = true;

		public bool EnableParallelFileDownloads
		{
			get => _enableParallelFileDownloads;
			set
			{
				if (_enableParallelFileDownloads != value)
				{
					_enableParallelFileDownloads = value;
					Notify(nameof(EnableParallelFileDownloads));
				}
			}
		}

		/// <summary>
		/// Has no getter, so it is never written out, but a key with this name is still read on
		/// load and mapped onto ProxyAuthenticationMode: true gives Default, false gives None.
		/// </summary>
		[Obsolete]
		public bool ProxyUseDefaultCredentials
		{
			set => ProxyAuthenticationMode = value
					? WebProxyAuthenticationModes.Default : WebProxyAuthenticationModes.None;
		}

		/// <summary>
		/// PopulateObject overlays the file's values onto the existing Current, so keys missing
		/// from the file keep their field initializers. "*" tells listeners that any property may
		/// have changed. Returns false when the file is absent or any step throws; Initialize
		/// ignores the result.
		/// </summary>
		static bool TryLoadCurrent()
		{
			try
			{
				Log.Instance.Write("load settings");
				if (File.Exists(FilePath))
				{
					var data = File.ReadAllText(FilePath);
					JsonConvert.PopulateObject(data, Current);
					Current.Notify("*");
					return true;
				}
				else
				{
					Log.Instance.Write("no launcher settings file");
					return false;
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Loading launcher settings");
				return false;
			}
		}

		/// <summary>
		/// Serializes all of Current, indented, and overwrites the file; it runs once per change
		/// notification.
		/// </summary>
		static bool TrySaveCurrent()
		{
			try
			{
				Log.Instance.Write("save settings");
				var data = JsonConvert.SerializeObject(Current, Formatting.Indented);

				File.WriteAllText(FilePath, data);
				return true;
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "Saving launcher settings");
				return false;
			}
		}

		/// <summary>
		/// Recomputed on every access, so it follows the current value of
		/// LocalFolders.LauncherData.
		/// </summary>
		static string FilePath => Path.Combine(LocalFolders.LauncherData, "launchersettings.json");

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Nothing is raised when no handler is subscribed, which is the case for Default and for
		/// Current until Initialize finishes loading.
		/// </summary>
		void Notify(string pName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(pName));
		}
	}
}
