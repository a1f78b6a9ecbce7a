/*
 * Checks the library's one-time start-up and its logger. Initialization is process-wide, so the
 * first test looks at the state AuthLibSetup left and shows that a second Initialize, even with
 * another data folder, only logs. The logger test uses a Log instance of its own.
 */
using System.IO;
using System.Threading.Tasks;
using Alnolix.Authorization.AuthLib;
using Alnolix.Authorization.AuthLib.Utils;
using Alnolix.Authorization.Logger;
using Xunit;

namespace VelreTro.Tests.Authorization
{
    public class InitializationTests
    {
        [Fact]
        public async Task Initialize_CompletesOnce_AndASecondCallReturnsEarly()
        {
            AuthLibSetup.EnsureInitialized();
            Assert.True(AuthLibInitializer.IsInitialized);
            Assert.Equal(AuthLibSetup.DataDir, LocalFileStorage.DataDir);
            Assert.NotNull(AlnolixAuthKeyHelper.RSA);

            // A second call with a different DataDir must not move LocalFileStorage.DataDir; the
            // log line is the only sign that the call was seen.
            var other = Directory.CreateTempSubdirectory("authlib-other-").FullName;
            using (var log = new LogCapture())
            {
                await AuthLibInitializer.Initialize(new TestAuthOptions { DataDir = other });
                Assert.Contains("auth lib init: already initialized", log.Text);
            }
            Assert.Equal(AuthLibSetup.DataDir, LocalFileStorage.DataDir);
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void Log_FiltersByLevel_AndANewLogFileGetsEveryMessage()
        {
            var log = new Log();
            log.Write("standard line");
            log.Write("trace line", LogLevels.Trace);
            log.Write("warning line", LogLevels.Warning);

            var standard = log.GetAllText(LogLevels.Standard);
            Assert.Contains("standard line", standard);
            Assert.Contains("warning line", standard);
            Assert.DoesNotContain("trace line", standard);
            Assert.Contains("trace line", log.GetAllText());

            // Setting LogFile after three writes must still put every earlier line in the file
            // below a start-time header. This includes the trace line, which starts with "3 ",
            // even though GetAllText(Standard) hides it.
            var file = Path.Combine(Directory.CreateTempSubdirectory("log-").FullName, "a.log.txt");
            log.LogFile = file;
            log.Write("after file set");

            var lines = File.ReadAllLines(file);
            Assert.Contains("log start time:", lines[0]);
            Assert.Contains(lines, l => l.EndsWith("] standard line"));
            Assert.Contains(lines, l => l.StartsWith("3 ") && l.EndsWith("] trace line"));
            Assert.Contains(lines, l => l.EndsWith("] after file set"));
        }
    }
}
