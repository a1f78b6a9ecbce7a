/*
 * Tests the Log class, each test on a new instance. It checks that reading text back filters by
 * level, that failed flushes to an unusable log file back off with a doubling delay, and that
 * every buffered message is written once a working file is set. It also checks that writes from
 * parallel workers each reach the file exactly once.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnolix.Common.Logger;
using Xunit;

namespace VelreTro.Tests.Common
{
    public class CommonLoggerTests
    {
        [Fact]
        public void Log_FiltersByDetail_WithTheLevelsTheCallersUse()
        {
            // At Standard detail an Error line is included and a Trace line is left out.
            var log = new Log();
            log.Write("error line", LogLevels.Error);
            log.Write("trace line", LogLevels.Trace);

            var standard = log.GetAllText(LogLevels.Standard);
            Assert.Contains("error line", standard);
            Assert.DoesNotContain("trace line", standard);
        }

        [Fact]
        public void Log_FlushFailures_BackOffDoubling_AndANewFileGetsEveryMessage()
        {
            var log = new Log();
            var dir = Directory.CreateTempSubdirectory("common-log-").FullName;
            // The file's folder does not exist, so each flush attempt fails.
            log.LogFile = Path.Combine(dir, "missing", "a.log.txt");
            log.Write("written during back-off");

            // one failure, then no retry until its delay has passed
            var text = log.GetAllText(LogLevels.Standard);
            // Failures are logged into the log itself with an attempt counter and the next delay.
            Assert.Contains("flushing log (1)", text);
            Assert.Contains("log flush delay: 2s", text);
            Assert.DoesNotContain("flushing log (2)", text);

            // Sleeps just past the 2s delay. The next write retries, fails again and doubles the
            // delay to 4s.
            Thread.Sleep(2100);
            log.Write("after the delay");
            Assert.Contains("log flush delay: 4s", log.GetAllText(LogLevels.Standard));

            var file = Path.Combine(dir, "b.log.txt");
            // A writable file gets the whole log, starting with the header line, including
            // messages written while flushing failed.
            log.LogFile = file;
            var lines = File.ReadAllLines(file);
            Assert.Contains("log start time:", lines[0]);
            Assert.Contains(lines, l => l.EndsWith("] written during back-off"));
            Assert.Contains(lines, l => l.EndsWith("] after the delay"));
        }

        [Fact]
        public void Log_WritesFromParallelDownloadWorkers_ReachTheFileOnceEach()
        {
            var log = new Log();
            var file = Path.Combine(Directory.CreateTempSubdirectory("common-log-").FullName, "a.log.txt");
            log.LogFile = file;

            // 6 workers times 300 writes gives 1800 lines.
            Parallel.For(0, 6, worker => { for (var i = 0; i < 300; i++) log.Write($"worker {worker} file {i}"); });

            // Each line is cut from "] worker " on, dropping its prefix, so Distinct compares only
            // the message texts.
            var written = File.ReadAllLines(file).Where(l => l.Contains("] worker ")).Select(l => l.Substring(l.IndexOf("] worker "))).ToList();
            Assert.Equal(1800, written.Count);
            // A distinct count equal to the total means no message was written twice.
            Assert.Equal(1800, written.Distinct().Count());
        }
    }
}
