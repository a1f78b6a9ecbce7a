namespace Alnolix.Common.Logger
{
    // Message verbosity level
    public enum LogLevels
    {
        /// <summary>
        /// Order matters: Log filters with &lt;=, so each later value includes all earlier ones.
        /// </summary>
        Standard,
        Verbose,
        Debug,
        Trace
    }

    // Generic log writer delegate
    public delegate void LogWriteDelegate(string text, LogLevels logLevel = LogLevels.Standard);
}
