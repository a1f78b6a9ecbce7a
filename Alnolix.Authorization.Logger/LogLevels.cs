/*
 * Severity levels ordered so that filters keep values at or below a threshold.
 */
namespace Alnolix.Authorization.Logger
{
    public enum LogLevels
    {
        Warning = -2,
        Info = -1,
        Standard,
        Verbose,
        Debug,
        Trace
    }
}
