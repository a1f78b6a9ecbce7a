namespace Alnolix.Common.Logger
{
    using Alnolix.Common.Logger.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    // Log writer (default instance)
    public class Log
    {
        // Instance

        public static Log Instance { get; private set; } = new Log();


        // Properties

        public LogWriteDelegate DefaultWriteDelegate
        {
            // The delegate is built on each get, so two reads never compare equal and cannot be
            // used to unsubscribe a stored handler.
            get => (text, level) => Write(text, level);
        }


        // Constructors

        public Log()
        {
            // Append start time to log
            this._logStartTime = DateTime.Now;
            // The start message is stored before any log file is set; it reaches the file later
            // because setting LogFile does a full flush from index zero.
            this.Write($"log start time: {this._logStartTime}", LogLevels.Standard);

            // Init
            this._lastFlushTime = DateTime.MinValue;
        }


        // Subscriptions

        public event EventHandler<LogMessage> MessageAdded;


        // Basic methods - write new log messages

        // Write a message to messages list and to the log file
        public void Write(string text, LogLevels logLevel = LogLevels.Standard)
        {
            // Messages are kept for the life of the instance, so memory grows with every call.
            var m = new LogMessage()
            {
                Level = logLevel,
                Timestamp = DateTime.Now,
                Text = text,
            };
            // Writers on several threads add and flush one at a time, so no message is lost or
            // written twice. Flushing runs before the event is raised, so listeners see the
            // message after the file write was attempted.
            lock (this._messages)
            {
                this._messages.Add(m);
                this.TryFlushToFile();
            }

            // Raise event
            this.MessageAdded?.Invoke(this, m);
        }


        // Writing log utilities

        // Write an action header
        public void WriteAction(string action, LogLevels logLevel = LogLevels.Standard) => this.Write($@"ACTION: {action}", logLevel);

        // Write a file reference
        public void WriteFile(string filePath, LogLevels logLevel = LogLevels.Standard) => this.Write($@"FILE: {filePath}", logLevel);

        // Write an exception
        public void WriteException(Exception ex, string header, LogLevels logLevel = LogLevels.Standard)
        {
            // If the exception supports custom logging, write it's simpler log
            if (ex is ICustomLoggedException iex && iex.ShortLogMessage != null)
            {
                // A non-null ShortLogMessage replaces the whole report, including the Debug trace
                // entry.
                this.Write($"--- Exception ({header}): {iex.ShortLogMessage} ---", logLevel);
                return;
            }

            // Compose the exception header message
            var sb = new StringBuilder();
            sb.AppendLine($"--- Exception ({header})");
            sb.AppendLine($"{ex.GetType()}: {ex.Message}");
            sb.AppendLine("------");

            // Add extra log data
            if (ex is ICustomLoggedException customEx && customEx.ExtraLogDetails != null)
            {
                sb.AppendLine(customEx.ExtraLogDetails);
                sb.AppendLine("------");
            }

            // Write
            this.Write(sb.ToString().Trim(), logLevel);

            // Write trace separately
            sb.Clear();
            // The full trace goes out as a second message at Debug, so filtering to Standard keeps
            // only the short header.
            sb.AppendLine($@"--- Exception trace ({header})");
            sb.AppendLine(ex.ToString());
            sb.AppendLine("------");
            this.Write(sb.ToString().Trim(), LogLevels.Debug);
        }

        // Write a serialized object json
        public void WriteSerializedObject(object obj, string header, LogLevels logLevel = LogLevels.Verbose)
        {
            // Compose
            var json = $"--- Object ({header})\n";
            // Indented serialization can span many lines, all stored as one message.
            json += obj != null ? Newtonsoft.Json.JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.Indented) : "null";
            json += "\n------";

            // Write
            this.Write(json, logLevel);
        }

        // Write a simple text header (newline + custom header text)
        public void WriteHeader(string text, LogLevels logLevel = LogLevels.Standard)
        {
            // The blank line is written at the same level as the header so filtering never
            // separates them.
            this.WriteNewline(logLevel);
            this.Write($@"******** {text} ********", logLevel);
        }

        // Write a block group separator
        public void WriteSeparator(LogLevels logLevel = LogLevels.Standard) => this.Write($@"----------------", logLevel);

        // Write an empty line
        public void WriteNewline(LogLevels logLevel = LogLevels.Standard) => this.Write($@"", logLevel);


        // Logging helper methods

        // Write a start + wrapped body + finish (single thread)
        public void RunBlockWithLogging(string header, Action<LogWriteDelegate> block)
        {
            // Log wrapper write method
            LogWriteDelegate writeToLog = (text, logLevel) => this.Write($"{header}: {text}", logLevel);
            // If the block throws, "ok" is never written, so a lone "start" marks a failed block.
            writeToLog.Invoke("start");
            block.Invoke(writeToLog);
            writeToLog.Invoke("ok");
        }

        // Write a start + wrapped body + finish (async, single thread)
        public async Task RunAsyncBlockWithLogging(string header, Func<LogWriteDelegate, Task> block)
        {
            // Log wrapper write method
            LogWriteDelegate writeToLog = (text, logLevel) => this.Write($"{header}: {text}", logLevel);
            writeToLog.Invoke("start");
            // An exception from the awaited task skips the "ok" line just like the synchronous
            // version.
            await block.Invoke(writeToLog);
            writeToLog.Invoke("ok");
        }

        
        // File helpers

        // Default log file name
        public string GetDefaultLogFileName(string prefix, DateTime? time = null)
        {
            // Add underscore
            if (!string.IsNullOrWhiteSpace(prefix))
                prefix += "_";

            // Return
            return prefix + (time ?? this._logStartTime).ToString("yyyy-MM-dd_HH-mm-ss") + ".log.txt";
        }

        // Get all text from log messages entries
        public string GetAllText(LogLevels logLevel = LogLevels.Trace)
        {
            // Levels are ordered by detail, so the default Trace includes every message and
            // Standard only the least detailed.
            lock (this._messages)
            {
                return string.Join(Environment.NewLine, this._messages.Where(m => m.Level <= logLevel));
            }
        }

        // Log all messages not yet written to the file
        private void TryFlushToFile(bool fullFlush = false)
        {
            // Any failure, including a missing directory or a locked file, is caught and only
            // counted, so logging never throws to callers.
            try
            {
                // Check if a log file is set
                if (this._logFile == null)
                    return;

                // Check delay
                if (this._failedFlushesCount > 0)
                    if ((DateTime.Now - this._lastFlushTime).TotalSeconds < this.GetFlushDelaySeconds())
                        return;

                // Save flush time
                this._lastFlushTime = DateTime.Now;

                // Delete previous logs
                if (fullFlush)
                {
                    // A full flush rewrites the file from the first message, so a newly chosen
                    // file gets the whole history, not just later entries.
                    File.Delete(this._logFile);
                    this._flushIndex = 0;
                }

                // Get all lines not flushed yet
                var messagesToFlush = this._messages.GetRange(this._flushIndex, this._messages.Count - this._flushIndex);

                // Write
                File.AppendAllLines(this._logFile, messagesToFlush.Select(m => m.ToString()));
                // The index moves only after a successful append; on failure the same range is
                // retried later.
                this._flushIndex = this._messages.Count;
                this._failedFlushesCount = 0;
            }
            catch (Exception ex)
            {
                // The failure is logged through Write, which calls back here; the delay check
                // stops that call from retrying at once.
                this._failedFlushesCount++;

                this.WriteException(ex, $"flushing log ({this._failedFlushesCount})");
                // After 1, 2, 3 failures the next attempt waits 2, 4, 8 seconds.
                this.Write($"log flush delay: {this.GetFlushDelaySeconds()}s");
            }
        }

        // Get the flush delay in seconds
        private int GetFlushDelaySeconds() => (int)Math.Pow(2, this._failedFlushesCount);


        // Properties and internal vars

        public string LogFile
        {
            get => this._logFile;
            set
            {
                lock (this._messages)
                {
                    if (this._logFile != value)
                    {
                        this._logFile = value;
                        this._failedFlushesCount = 0;
                        // The counter is reset first so the new file is tried immediately instead
                        // of waiting out the old delay.
                        this.TryFlushToFile(true);
                    }
                }
            }
        }
        private string _logFile;

        private DateTime _logStartTime;
        private DateTime _lastFlushTime;
        private int _flushIndex;

        private List<LogMessage> _messages = new List<LogMessage>();

        private int _failedFlushesCount;
    }
}
