/*
 * Tests the Common library's option handling. It covers building a web proxy from
 * CommandLineOptions, masking proxy credentials in command-line text, and following the debug
 * settings file that can force parts of the library offline. It also covers parsing command lines
 * written the way the launcher writes them. The debug file test writes
 * CommonSetup.DebugSettingsFile, which the shared settings object picks up without being called.
 * It therefore polls with AuthLibSetup.Until, and it deletes the file in finally so the default
 * comes back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Alnolix.Common.Authorization.AuthLib;
using Alnolix.Common.Authorization.AuthLib.Data;
using Alnolix.Common.Authorization.AuthLib.Debugging;
using Alnolix.Common.Authorization.AuthLib.Exceptions;
using Alnolix.Common.Logger.Exceptions;
using VelreTro.Tests.Authorization;
using Xunit;

namespace VelreTro.Tests.Common
{
    public class CommonWebProxyTests
    {
        [Fact]
        public void CreateWebProxyInstance_KeepsTheDefault_OrMakesTheCustomProxyWithItsCredentials()
        {
            // With UseCustomProxy off, the passed proxy comes back as the same instance, and no
            // credentials are put on it.
            var systemProxy = new WebProxy("http://127.0.0.1:3128");
            var options = new CommandLineOptions();
            Assert.Same(systemProxy, options.CreateWebProxyInstance(systemProxy));
            Assert.Null(systemProxy.Credentials);

            options.UseCustomProxy = true;
            options.ProxyHost = "127.0.0.1";
            options.ProxyPort = 8080;
            options.ProxyAuthenticationMode = WebProxyAuthenticationModes.None;
            var custom = Assert.IsType<WebProxy>(options.CreateWebProxyInstance(systemProxy));
            Assert.Equal(new Uri("http://127.0.0.1:8080/"), custom.Address);
            Assert.True(custom.BypassProxyOnLocal);
            Assert.Null(custom.Credentials);

            options.ProxyAuthenticationMode = WebProxyAuthenticationModes.CustomCredentials;
            options.ProxyUsername = "john";
            options.ProxyPassword = "p w";
            // With CustomCredentials, the username and password go into a NetworkCredential, and
            // the call works without a proxy argument.
            var credentials = Assert.IsType<NetworkCredential>(options.CreateWebProxyInstance().Credentials);
            Assert.Equal(("john", "p w"), (credentials.UserName, credentials.Password));
        }

        [Fact]
        public void HideWebProxyCredentials_MasksQuotedAndPlainValues()
        {
            // Quoted values, spaces included, become "***" with their quotes kept; other
            // arguments, such as the quoted log file, stay as they are.
            Assert.Equal("--UseCustomProxy --ProxyUsername=\"***\" --ProxyPassword=\"***\" --LogFile=\"a b\"",
                "--UseCustomProxy --ProxyUsername=\"john doe\" --ProxyPassword=\"p w\" --LogFile=\"a b\"".HideWebProxyCredentials());
            // Unquoted values are masked up to the next space.
            Assert.Equal("--ProxyUsername=*** --ProxyPassword=*** file", "--ProxyUsername=john --ProxyPassword=secret file".HideWebProxyCredentials());
            // An empty quoted value is left unchanged.
            Assert.Equal("--ProxyUsername=\"\" --NoSession", "--ProxyUsername=\"\" --NoSession".HideWebProxyCredentials());
        }
    }

    public class CommonDebugSettingsTests
    {
        [Fact]
        public async Task DebugSettingsFile_IsFollowed_AndCanForceTheApiOffline()
        {
            await CommonSetup.SignIn();
            var settings = FileSynchronizedSettings<AuthLibDebugSettings>.Current;
            File.WriteAllText(CommonSetup.DebugSettingsFile, "{ \"ForceApiOffline\": true }");
            try
            {
                // Waits until the shared settings reflect the file.
                Assert.True(await AuthLibSetup.Until(() => settings.ForceApiOffline));
                using var client = new AuthApiClient("VelreTro 1.0.0", true, CommonSetup.Options.StagingApiAddress);
                // The forced offline state is wrapped as FailedApiCallException, with
                // ForceOfflineException as its HTTP exception and a fixed short log message.
                var ex = await Assert.ThrowsAsync<FailedApiCallException>(() => client.GetUserApplications());
                Assert.IsType<ForceOfflineException>(ex.HttpException);
                Assert.Equal("Debug: ForceApiOffline", ex.ShortLogMessage);
            }
            finally
            {
                File.Delete(CommonSetup.DebugSettingsFile);
                // Deleting the file switches the setting back, and the wait keeps later code from
                // seeing the API forced offline.
                await AuthLibSetup.Until(() => !settings.ForceApiOffline);
            }
            Assert.False(settings.ForceApiOffline);
        }

        [Fact]
        public void ThrowIfForceOffline_ThrowsForItsOwnSwitch_AndForEverySwitchWhenFullyOffline()
        {
            // ThrowIfForceOffline looks only at the named switch: with only ForceAuthOffline set,
            // asking about ForceApiOffline returns normally.
            var settings = new AuthLibDebugSettings { ForceAuthOffline = true };
            settings.ThrowIfForceOffline(nameof(AuthLibDebugSettings.ForceApiOffline));
            Assert.Equal("ForceAuthOffline", Assert.Throws<ForceOfflineException>(() => settings.ThrowIfForceOffline("ForceAuthOffline")).Message);

            // ForceFullOffline makes any switch throw, and the message then names ForceFullOffline
            // rather than the switch that was asked about.
            settings.ForceFullOffline = true;
            Assert.Equal("ForceFullOffline", Assert.Throws<ForceOfflineException>(() => settings.ThrowIfForceOffline("ForceTimeOffline")).Message);
        }
    }

    public class CommonCommandLineTests
    {
        /// <summary>Splits a command line into arguments as Windows does for quoted values.</summary>
        private static string[] Split(string line) =>
            Regex.Matches(line, "(?:\"[^\"]*\"|[^\\s\"])+").Select(m => m.Value.Replace("\"", "")).ToArray();

        /// <summary>
        /// Split treats each run of quoted parts or non-space characters as one argument and drops
        /// the quotes, so --LogFile="/logs/app 1.log.txt" becomes --LogFile=/logs/app 1.log.txt.
        /// </summary>
        [Fact]
        public void CommandLine_WrittenAsTheLauncherWritesIt_ReadsBackAsTheSameOptions()
        {
            // as AppViewModel.GetExecuteArguments writes it, with a file to open
            var options = CommandLineOptions.Parse(Split("--LogFile=\"/logs/app 1.log.txt\" --UseStagingServices \"/files/a b.txt\""));
            // The trailing file path does not disturb the named options.
            Assert.Equal(("/logs/app 1.log.txt", true), (options.LogFile, options.UseStagingServices));

            // An AppId that is not a GUID makes Parse throw ArgumentException.
            Assert.Throws<ArgumentException>(() => CommandLineOptions.Parse(Split("--AppId=\"not a guid\"")));
        }
    }
}
