/*
 * One log entry as a single line, e.g. a Warning is written as "-2 [time] text" both in the file
 * and in GetAllText.
 */
using System;

namespace Alnolix.Authorization.Logger
{
    public class LogMessage
    {
        public LogLevels Level { get; set; }
        public DateTime Timestamp { get; set; }
        public string Text { get; set; }

        public override string ToString() => $"{(int)Level} [{Timestamp.ToLongTimeString()}] {Text}";
    }
}
