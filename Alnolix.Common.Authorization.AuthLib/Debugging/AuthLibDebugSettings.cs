/*
 * Holds debug switches for trace logging and for simulating offline conditions, extending a
 * generic settings base class and raising PropertyChanged so listeners can react when a switch
 * flips. Each setter writes its backing field and notifies only when the value actually changes.
 * Callers pass a switch's property name to ThrowIfForceOffline to have a ForceOfflineException
 * thrown when that switch, or the full-offline switch, is on.
 */
using Alnolix.Common.Logger.Exceptions;
using System.ComponentModel;

namespace Alnolix.Common.Authorization.AuthLib.Debugging
{
    /// <summary>
    /// Settings that are to be used for debugging and testing purposes only.
    /// Please DO NOT include this class on any PROD version!!
    /// </summary>
    public class AuthLibDebugSettings : FileSynchronizedSettings<AuthLibDebugSettings>, IAuthLibDebugSettings, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the two trace-logging switches; all switches start false.
        /// </summary>
        private bool _logB2CTraces;
        private bool _logTCTraces;

        /// <summary>
        /// Backing fields for the offline-forcing switches; ThrowIfForceOffline identifies each one
        /// by its property name.
        /// </summary>
        private bool _forceAuthOffline;
        private bool _forceApiOffline;
        private bool _forceTimeOffline;
        private bool _forceFullOffline;

        #region Logger group switches

        public bool LogB2CTraces
        {
            get { return _logB2CTraces; }
            set
            {
                // Writing the value a switch already holds raises no notification, so repeated
                // assignments do not wake listeners.
                if (_logB2CTraces != value)
                {
                    _logB2CTraces = value;
                    Notify(nameof(LogB2CTraces));
                }
            }
        }

        public bool LogTCTraces
        {
            get { return _logTCTraces; }
            set
            {
                if (_logTCTraces != value)
                {
                    _logTCTraces = value;
                    Notify(nameof(LogTCTraces));
                }
            }
        }

        #endregion Logger group switches

        #region Offline forcing

        public bool ForceAuthOffline
        {
            get
            {
                return _forceAuthOffline;
            }
            set
            {
                if (_forceAuthOffline != value)
                {
                    _forceAuthOffline = value;
                    Notify(nameof(ForceAuthOffline));
                }
            }
        }

        public bool ForceApiOffline
        {
            get
            {
                return _forceApiOffline;
            }
            set
            {
                if (_forceApiOffline != value)
                {
                    _forceApiOffline = value;
                    Notify(nameof(ForceApiOffline));
                }
            }
        }

        public bool ForceTimeOffline
        {
            get
            {
                return _forceTimeOffline;
            }
            set
            {
                if (_forceTimeOffline != value)
                {
                    _forceTimeOffline = value;
                    Notify(nameof(ForceTimeOffline));
                }
            }
        }

        /// <summary>
        /// Overrides the three specific offline switches: when true, ThrowIfForceOffline throws
        /// whatever key is passed.
        /// </summary>
        public bool ForceFullOffline
        {
            get
            {
                return _forceFullOffline;
            }
            set
            {
                if (_forceFullOffline != value)
                {
                    _forceFullOffline = value;
                    Notify(nameof(ForceFullOffline));
                }
            }
        }

        public void ThrowIfForceOffline(string key)
        {
            // The full-offline check runs first, so the exception names ForceFullOffline even when
            // the switch for the given key is also on.
            if (ForceFullOffline)
            {
                throw new ForceOfflineException(nameof(ForceFullOffline));
            }
            else
            {
                // The key must equal a property name exactly, as nameof produces it. An unknown
                // key, or a known key whose switch is false, returns without throwing. For
                // example, key "ForceApiOffline" with only ForceApiOffline true throws with
                // "ForceApiOffline".
                if ((key == nameof(ForceApiOffline) && ForceApiOffline)
                    || (key == nameof(ForceAuthOffline) && ForceAuthOffline)
                    || (key == nameof(ForceTimeOffline) && ForceTimeOffline))
                {
                    // The exception carries the caller's key, so it reports which switch forced
                    // the failure.
                    throw new ForceOfflineException(key);
                }
            }
        }

        #endregion Offline forcing

        #region Mechanism

        /// <summary>
        /// Raise the property change notification for the given property.
        /// </summary>
        private void Notify(string pName)
        {
            // Notify flag change (always)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(pName));
        }

        #endregion Mechanism

        #region INotifyPropertyChanged

        /// <summary>
        /// Event raised when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;        

        #endregion
    }

}
