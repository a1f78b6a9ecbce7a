using Alnolix.Common.Logger;
using System;
using System.ComponentModel;
using System.IO;

namespace VelreTro.Debugging
{
    /// <summary>
    /// A diagnostic session started from the launcher: the launcher and the applications it
    /// starts write their logs into OutputFolder until the session is finished.
    /// </summary>
    public class DiagnosticSession : INotifyPropertyChanged
    {
        public DiagnosticSession(string outputFolder)
        {
            OutputFolder = outputFolder;
        }

        public string OutputFolder { get; }

        /// <summary>
        /// Set once finishing starts; the status text is then left to the finishing steps.
        /// </summary>
        public bool IsFinishing { get; set; }

        private string _statusText;
        public string StatusText
        {
            get => _statusText;
            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A new log file in the output folder, named like the regular log files.
        /// </summary>
        public string GenerateAppLogFilePath(string appName) => Path.Combine(OutputFolder, Log.Instance.GetDefaultLogFileName(appName, DateTime.Now));
    }
}
