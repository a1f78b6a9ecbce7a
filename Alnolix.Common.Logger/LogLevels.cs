/*
 * Ranks verbosity by number, lower meaning more important; the log's text filter keeps messages
 * whose level is at most the threshold.
 */
namespace Alnolix.Common.Logger
{
    // Message verbosity level
    public enum LogLevels
    {
        Off = -5,
        Error = -4,
        Warning = -3,
        Info = -2,
        Navigation = -1,
        /// <summary>
        /// Standard is 0, so the levels after it count up to 5.
        /// </summary>
        Standard,
        Verbose,
        Debug,
        Trace,
        Fine,
        FineExceptWarnings
    }

    // Generic log writer delegate
    public delegate void LogWriteDelegate(string text, LogLevels logLevel = LogLevels.Standard);
}
