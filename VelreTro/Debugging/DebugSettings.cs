/*
 * Holds the launcher's debug switches as settings synchronized with a file, and exposes them to
 * the authorization library through IAuthLibDebugSettings. Six of the flags raise PropertyChanged
 * only when their value actually changes, so listeners see each real change once. The remaining
 * switches are plain auto-properties that change silently. Network code calls ThrowIfForceOffline
 * with a flag name before a request to simulate lost connectivity, as the downloader does with
 * "ForceStorageOffline".
 */
using Alnolix.Common.Authorization.AuthLib.Debugging;
using System.ComponentModel;
using System.IO;

namespace VelreTro.Debugging
{
    public class DebugSettings : FileSynchronizedSettings<DebugSettings>, IAuthLibDebugSettings, INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed JSON file location under the launcher data folder; being static readonly, it is
        /// computed once, when the type is first used.
        /// </summary>
        public static readonly string FilePath = Path.Combine(VelreTro.Local.LocalFolders.LauncherData, "debugsettings.json");

        private bool _isDevMode;
        private bool _ignoreOutdatedFiles;
        private bool _ignoreUnlistedFiles;
        private bool _addTestApps;
        private bool _forceUpdatesOffline;
        private bool _forceStorageOffline;

        public bool LogB2CTraces { get; set; }

        public bool LogTCTraces { get; set; }

        public bool IsDevMode
        {
            get { return _isDevMode; }
            set
            {
                // Comparing first means that assigning the current value raises no event; every
                // other backed setter below follows the same pattern.
                if (_isDevMode != value)
                {
                    _isDevMode = value;
                    Notify(nameof(IsDevMode));
                }
            }
        }

        public bool IgnoreOutdatedFiles
        {
            get { return _ignoreOutdatedFiles; }
            set
            {
                if (_ignoreOutdatedFiles != value)
                {
                    _ignoreOutdatedFiles = value;
                    Notify(nameof(IgnoreOutdatedFiles));
                }
            }
        }

        public bool IgnoreUnlistedFiles
        {
            get { return _ignoreUnlistedFiles; }
            set
            {
                if (_ignoreUnlistedFiles != value)
                {
                    _ignoreUnlistedFiles = value;
                    Notify(nameof(IgnoreUnlistedFiles));
                }
            }
        }

        public bool AddTestApps
        {
            get { return _addTestApps; }
            set
            {
                if (_addTestApps != value)
                {
                    _addTestApps = value;
                    Notify(nameof(AddTestApps));
                }
            }
        }

        public bool ForceUpdatesOffline
        {
            get { return _forceUpdatesOffline; }
            set
            {
                if (_forceUpdatesOffline != value)
                {
                    _forceUpdatesOffline = value;
                    Notify(nameof(ForceUpdatesOffline));
                }
            }
        }

        public bool ForceStorageOffline
        {
            get { return _forceStorageOffline; }
            set
            {
                if (_forceStorageOffline != value)
                {
                    _forceStorageOffline = value;
                    Notify(nameof(ForceStorageOffline));
                }
            }
        }

        /// <summary>
        /// Unlike the flags above, these four and the two trace switches are auto-properties that
        /// never raise PropertyChanged.
        /// </summary>
        public bool ForceAuthOffline { get; set; }
        
        public bool ForceApiOffline { get; set; }
        
        public bool ForceTimeOffline { get; set; }
        
        public bool ForceFullOffline { get; set; }

        /// <summary>
        /// The key must match one of the five flag names exactly (ordinal, case-sensitive), and any
        /// other key throws only when ForceFullOffline is set. For example, key
        /// "ForceStorageOffline" with only ForceApiOffline on returns normally. With
        /// ForceFullOffline on, it throws with "ForceFullOffline" whatever the key.
        /// </summary>
        public void ThrowIfForceOffline(string key)
        {
            if (ForceFullOffline)
                throw new Alnolix.Common.Logger.Exceptions.ForceOfflineException("ForceFullOffline");
            if ((key == "ForceApiOffline" && ForceApiOffline) ||
                (key == "ForceAuthOffline" && ForceAuthOffline) ||
                (key == "ForceTimeOffline" && ForceTimeOffline) ||
                (key == "ForceStorageOffline" && ForceStorageOffline) ||
                (key == "ForceUpdatesOffline" && ForceUpdatesOffline))
                throw new Alnolix.Common.Logger.Exceptions.ForceOfflineException(key);
        }

        private void Notify(string pName)
        {
            // The null-conditional call skips raising when nobody has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(pName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
