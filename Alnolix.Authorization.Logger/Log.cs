/*
 * Keeps a process-wide log in memory and can mirror it to a file. Each Write adds a message while
 * holding the lock on the message list, appends any unflushed messages to the log file, then
 * raises MessageAdded. Setting LogFile to a new path deletes that file and rewrites every held
 * message into it. _flushIndex counts the messages already in the current file, so later flushes
 * append only the newer ones. The exception, JSON, header and start/ok block helpers all go
 * through Write.
 */
using Alnolix.Authorization.Logger.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace Alnolix.Authorization.Logger
{
    public delegate void LogWriteDelegate(string text, LogLevels logLevel = LogLevels.Standard);

    public class Log
    {
        /// <summary>
        /// The static initializer creates this shared instance, but the constructor is public, so
        /// other instances with their own buffers can exist.
        /// </summary>
        public static Log Instance { get; private set; } = new Log();

        public event EventHandler<LogMessage> MessageAdded;

        /// <summary>
        /// Each read returns a new delegate bound to this instance's Write.
        /// </summary>
        public LogWriteDelegate DefaultWriteDelegate => new LogWriteDelegate((text, level) => Write(text, level));

        public string LogFile
        {
            get
            {
                return _logFile;
            }
            set
            {
                // Reassigning the same path does nothing. The notice is written before the switch,
                // so it reaches the old file and is then included in the full rewrite.
                if (_logFile != value)
                {
                    Write("setting log file: " + (value ?? "none"));
                    // Takes the same lock as Write, so no message can arrive between the path
                    // change and the rewrite.
                    lock (_messages)
                    {
                        _logFile = value;
                        // Deletes any file at the new path and writes every held message, e.g. 40
                        // messages give a 40-line file and _flushIndex 40.
                        TryFlushToFile(true);
                    }
                }
            }
        }
        string _logFile;

        DateTime _logStartTime;
        /// <summary>
        /// Never trimmed; the file rewrite and GetAllText both read the whole list.
        /// </summary>
        List<LogMessage> _messages = new List<LogMessage>();

        int _flushIndex;
        /// <summary>
        /// Counts consecutive failed flushes and is reset on success.
        /// </summary>
        int _failedFlushesCount;

        public Log()
        {
            _logStartTime = DateTime.Now;
            // No file is set yet, so this message stays in memory until LogFile is assigned.
            Write($"log start time: {_logStartTime}");
        }

        public void Write(string text, LogLevels logLevel = LogLevels.Standard)
        {
            var m = new LogMessage { Level = logLevel, Timestamp = DateTime.Now, Text = text };
            // Writers on several threads add and flush one at a time, so no message is lost or
            // written twice. Flushing happens before listeners are notified, so a handler that
            // writes to the log appends after this message.
            lock (_messages)
            {
                _messages.Add(m);
                TryFlushToFile();
            }
            // Handlers run synchronously on the thread that called Write.
            MessageAdded?.Invoke(this, m);
        }

        public void WriteAction(string action, LogLevels logLevel = LogLevels.Standard) => Write("ACTION: " + action, logLevel);

        public void WriteException(Exception ex, string header, LogLevels logLevel = LogLevels.Standard)
        {
            // A non-null short message replaces both the detail block and the Debug trace with one
            // line.
            if (ex is ICustomLoggedException iex && iex.ShortLogMessage != null)
            {
                Write($"--- Exception ({header}): {iex.ShortLogMessage} ---", logLevel);
                return;
            }

            var sb = new System.Text.StringBuilder();

            sb.AppendLine($"--- Exception ({header})");
            sb.AppendLine($"{ex.GetType()}: {ex.Message}");
            sb.AppendLine("------");

            if (ex is ICustomLoggedException customEx && customEx.ExtraLogDetails != null)
            {
                sb.AppendLine(customEx.ExtraLogDetails);
                sb.AppendLine("------");
            }

            // Write with logLevel supplied
            Write(sb.ToString().Trim(), logLevel);
            // Cleared so the trace block does not repeat the summary.
            sb.Clear();

            // Write full exception trace at debug logLevel
            sb.AppendLine($"--- Exception trace ({header})");
            sb.AppendLine(ex.ToString());
            sb.AppendLine("------");
            // The trace is always written at Debug, so GetAllText(Standard) shows only the
            // summary.
            Write(sb.ToString().Trim(), LogLevels.Debug);
        }

        public void WriteSerializedObject(object obj, string header, LogLevels logLevel = LogLevels.Verbose)
        {
            var txt = $"--- Object ({header})\n";
            // A null object is written as the literal "null" and is not serialized.
            txt += obj != null ? JsonConvert.SerializeObject(obj, Formatting.Indented) : "null";
            txt += "\n------";
            Write(txt, logLevel);
        }

        public void WriteHeader(string text, LogLevels logLevel = LogLevels.Standard)
        {
            WriteNewline(logLevel);
            Write("******** " + text + " ********", logLevel);
        }

        public void WriteSeparator(LogLevels logLevel = LogLevels.Standard) => Write("----------------", logLevel);

        public void WriteNewline(LogLevels logLevel = LogLevels.Standard) => Write("", logLevel);

        /// <summary>
        /// "ok" is written only if the block returns without throwing, so "start" without "ok"
        /// marks a failure.
        /// </summary>
        public void RunBlockWithLogging(string header, Action<LogWriteDelegate> block)
        {
            var writeToLog = new LogWriteDelegate((string text, LogLevels logLevel) => Write(header + ": " + text, logLevel));
            writeToLog("start");
            block(writeToLog);
            writeToLog("ok");
        }

        public async Task RunAsyncBlockWithLogging(string header, Func<LogWriteDelegate, Task> block)
        {
            var writeToLog = new LogWriteDelegate((string text, LogLevels logLevel) => Write(header + ": " + text, logLevel));
            writeToLog("start");
            // "ok" follows only if the awaited task completes without throwing.
            await block(writeToLog);
            writeToLog("ok");
        }

        public string GetDefaultLogFileName(string prefix, DateTime? time = null)
        {
            // A null or whitespace prefix gets no underscore; "app" becomes "app_" followed by the
            // time and ".log.txt".
            if (!string.IsNullOrWhiteSpace(prefix))
                prefix += "_";

            // Without a time, every call uses the log start time and returns the same name.
            return prefix + (time ?? _logStartTime).ToString("yyyy-MM-dd_HH-mm-ss") + ".log.txt";
        }

        public string GetAllText(LogLevels logLevel = LogLevels.Trace)
        {
            // Lower values are more severe, so the default Trace keeps everything, while Standard
            // keeps Warning, Info and Standard.
            lock (_messages)
                return string.Join(Environment.NewLine, _messages.Where(m => m.Level <= logLevel));
        }

        /// <summary>
        /// Both callers hold the lock on _messages while calling this.
        /// </summary>
        void TryFlushToFile(bool fullFlush = false)
        {
            // No log file = no flushing
            if (_logFile == null)
                return;

            try
            {
                if (fullFlush)
                {
                    // Delete file, reset index of last item flushed
                    File.Delete(_logFile);
                    _flushIndex = 0;
                }

                // New log files only write from remembered _flushIndex
                // Get the range of items starting from _flushIndex
                var messagesToFlush = _messages.GetRange(_flushIndex, _messages.Count - _flushIndex);
                // If the append throws, _flushIndex stays put and the same messages are retried on
                // the next Write.
                File.AppendAllLines(_logFile, messagesToFlush.Select(m => m.ToString()));

                // Remember the last flushed index for new log files
                _flushIndex = _messages.Count;
                _failedFlushesCount = 0;
            }
            catch (Exception ex)
            {
                _failedFlushesCount++;
                // Only the second consecutive failure is logged. WriteException re-enters Write
                // under the reentrant lock, and its flushes fail again to counts 3 and 4, which
                // log nothing more.
                if (_failedFlushesCount == 2)
                    WriteException(ex, "flushing log");
            }
        }
    }
}
