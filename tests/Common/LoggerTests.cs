using System.IO;
using System.Threading;
using Alnolix.Common.Logger;
using Xunit;

namespace VelreTro.Tests.Common
{
    public class CommonLoggerTests
    {
        [Fact]
        public void Log_FiltersByDetail_WithTheLevelsTheCallersUse()
        {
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
            log.LogFile = Path.Combine(dir, "missing", "a.log.txt");
            log.Write("written during back-off");

            // one failure, then no retry until its delay has passed
            var text = log.GetAllText(LogLevels.Standard);
            Assert.Contains("flushing log (1)", text);
            Assert.Contains("log flush delay: 2s", text);
            Assert.DoesNotContain("flushing log (2)", text);

            Thread.Sleep(2100);
            log.Write("after the delay");
            Assert.Contains("log flush delay: 4s", log.GetAllText(LogLevels.Standard));

            var file = Path.Combine(dir, "b.log.txt");
            log.LogFile = file;
            var lines = File.ReadAllLines(file);
            Assert.Contains("log start time:", lines[0]);
            Assert.Contains(lines, l => l.EndsWith("] written during back-off"));
            Assert.Contains(lines, l => l.EndsWith("] after the delay"));
        }
    }
}
