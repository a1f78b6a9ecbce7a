namespace Alnolix.Common.Logger
{
    // An exception that the log runner can convert in a custom log message
    public interface ICustomLoggedException
    {
        // A single line, without the exception class name, to be logged on the first log line
        string ShortLogMessage { get; }

        // An output multi-line extra log to be attached to the parsed message
        string ExtraLogDetails { get; }
    }
}
