/*
 * Holds runtime debug switches for trace logging and for forcing offline behaviour; each setter
 * raises PropertyChanged only when the value actually changes, and ThrowIfForceOffline turns the
 * offline switches into exceptions for callers that check before going online. Instances are
 * filled from JSON through the FileSynchronizedSettings base, whose population goes through these
 * setters.
 */
using Alnolix.Authorization.Logger.Exceptions;
using System.ComponentModel;

namespace Alnolix.Authorization.AuthLib.Debugging
{
	public class AuthLibDebugSettings : FileSynchronizedSettings<AuthLibDebugSettings>, IAuthLibDebugSettings, INotifyPropertyChanged
	{
		private bool _logB2CTraces;
		private bool _logTCTraces;

		private bool _forceAuthOffline;
		private bool _forceApiOffline;
		private bool _forceTimeOffline;
		private bool _forceFullOffline;

		public bool LogB2CTraces { get => _logB2CTraces; set { if (_logB2CTraces != value) { _logB2CTraces = value; Notify(nameof(LogB2CTraces)); } } }
		public bool LogTCTraces { get => _logTCTraces; set { if (_logTCTraces != value) { _logTCTraces = value; Notify(nameof(LogTCTraces)); } } }

		public bool ForceAuthOffline { get => _forceAuthOffline; set { if (_forceAuthOffline != value) { _forceAuthOffline = value; Notify(nameof(ForceAuthOffline)); } } }
		public bool ForceApiOffline { get => _forceApiOffline; set { if (_forceApiOffline != value) { _forceApiOffline = value; Notify(nameof(ForceApiOffline)); } } }
		public bool ForceTimeOffline { get => _forceTimeOffline; set { if (_forceTimeOffline != value) { _forceTimeOffline = value; Notify(nameof(ForceTimeOffline)); } } }
		public bool ForceFullOffline { get => _forceFullOffline; set { if (_forceFullOffline != value) { _forceFullOffline = value; Notify(nameof(ForceFullOffline)); } } }

		/// <summary>
		/// ForceFullOffline wins over any key and is reported under its own name; otherwise only
		/// the three matching property names can throw, so an unknown key never throws. Example:
		/// key "ForceTimeOffline" with only ForceTimeOffline set throws with that key.
		/// </summary>
		public void ThrowIfForceOffline(string key)
		{
			if (this.ForceFullOffline)
				throw new ForceOfflineException(nameof(this.ForceFullOffline));

			if (key == nameof(this.ForceApiOffline) && this.ForceApiOffline ||
				key == nameof(this.ForceAuthOffline) && this.ForceAuthOffline ||
				key == nameof(this.ForceTimeOffline) && this.ForceTimeOffline)
				throw new ForceOfflineException(key);
		}

		private void Notify(string pName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(pName));
		public event PropertyChangedEventHandler PropertyChanged;
	}
}
