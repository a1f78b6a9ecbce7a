/*
 * Holds one log entry, rendered for the log file as numeric level, long time and text; a Standard
 * entry starts "0 [".
 */
namespace Alnolix.Common.Logger
{
    using System;

    // Single log message entry
    public class LogMessage
    {
        public LogLevels Level { get; set; }
        public DateTime Timestamp { get; set; }
        public string Text { get; set; }

        public override string ToString() => $"{(int)this.Level} [{this.Timestamp.ToLongTimeString()}] {this.Text}";
    }
}
